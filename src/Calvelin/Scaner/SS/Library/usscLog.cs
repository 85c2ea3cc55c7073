/*
 * Keeps one static append-only log writer. Open closes any earlier writer, creates the folder and
 * appends with AutoFlush, so each line reaches the file as soon as it is written. WriteLine and
 * Close do nothing while no writer is open, so callers can log without checking.
 */
using System;
using System.IO;

namespace Calvelin.Scaner.SS.Library
{
    /// <summary>
    /// 通信ログ。ポートのオープンからクローズまでの送受信を
    /// %LOCALAPPDATA%\BC_VUP_Cloud\Communication.log に追記する
    /// </summary>
    public static class usscLog
    {
        static StreamWriter Writer = null;

        /// <summary>
        /// ログファイルの名前
        /// </summary>
        internal static string FileName
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BC_VUP_Cloud.DEFINE.ApplicationName, "Communication.log");
            }
        }

        /// <summary>
        /// ログのオープン
        /// </summary>
        internal static void Open()
        {
            // Closing first writes a Close record for the earlier writer and releases its file
            // before the same file is opened again.
            Close();
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            Writer = new StreamWriter(FileName, true);
            Writer.AutoFlush = true;
            // Each line records only the time of day, so the date comes from this Open record.
            WriteLine("Open", DateTime.Now.ToString("yyyy/MM/dd"));
        }

        /// <summary>
        /// ログのクローズ。オープンしていない場合は何もしない
        /// </summary>
        internal static void Close()
        {
            if (Writer != null)
            {
                WriteLine("Close", "");
                Writer.Close();
                // Clearing the field makes later WriteLine calls skip and makes a second Close do
                // nothing.
                Writer = null;
            }
        }

        /// <summary>
        /// 1パケットの記録
        /// </summary>
        /// <param name="direction">"Tx", "Rx"など</param>
        /// <param name="text">パケット</param>
        internal static void WriteLine(string direction, string text)
        {
            if (Writer != null)
            {
                // Time, direction and text are separated by tabs, one packet per line.
                Writer.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + "\t" + direction + "\t" + text);
            }
        }
    }
}
