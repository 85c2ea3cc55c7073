/*
 * Downloads one file from the FtpServer setting with two FTP requests. A directory listing gives
 * the size used for percentages, and then a binary download is copied to disk in 4 KB blocks.
 * Progress goes to the BackgroundWorker only when the whole percentage changes, and a pending
 * cancellation stops the copy. Network and parse failures propagate to the caller as exceptions.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace Calvelin.Scaner.SS
{
    /// <summary>
    /// ファームウェアサーバー(Properties.Settings.FtpServer)からのダウンロード用クラス
    /// </summary>
    public class usscFtp
    {
        /// <summary>
        /// ファイルのダウンロード。失敗した場合は例外を投げる
        /// </summary>
        /// <param name="Source">サーバー上のファイル名</param>
        /// <param name="Destination">保存先のファイル名</param>
        /// <param name="Worker">進捗を報告する場合に指定</param>
        /// <param name="Event">中止を通知するイベント</param>
        internal void Download(string Source, string Destination, BackgroundWorker Worker, DoWorkEventArgs Event)
        {
            // Source resolves against the server URI by standard relative-URI rules. If the base
            // path lacks a trailing slash, its last segment is replaced rather than kept.
            Uri uri = new Uri(new Uri(BC_VUP_Cloud.Properties.Settings.Default.FtpServer), Source);

            // ファイルサイズは一覧の5番目の項目 (SIZEコマンドはASCIIモードで拒否するサーバーがある)
            string details;
            using (WebResponse response = CreateRequest(uri, WebRequestMethods.Ftp.ListDirectoryDetails).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                details = reader.ReadToEnd();
            }
            string[] tokens = details.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // In a Unix-style line (permissions, links, owner, group, size, ...) the size is the
            // fifth token. With fewer tokens the size is 0 and the progress stays 0; a non-numeric
            // fifth token makes long.Parse throw.
            long size = (tokens.Length > 4) ? long.Parse(tokens[4]) : 0;

            // GetFullPath gives a bare file name a directory, so the folder can always be created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Destination)));
            using (WebResponse response = CreateRequest(uri, WebRequestMethods.Ftp.DownloadFile).GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(Destination, FileMode.Create))
            {
                byte[] buffer = new byte[4096];
                long received = 0;
                int progress = 0;
                int length;
                while ((length = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, length);
                    received += length;

                    if (Worker != null)
                    {
                        // Cancellation is checked only after each written block.
                        if (Worker.CancellationPending)
                        {
                            // バックグラウンド処理が中止
                            Event.Cancel = true;
                            return;
                        }

                        // For example, with size 10000 and a first read of 4096 bytes, the
                        // progress is 40; a later read that still gives 40 is not reported again.
                        int percentage = (size > 0) ? (int)(received * 100 / size) : 0;
                        if (percentage != progress)
                        {
                            progress = percentage;
                            Worker.ReportProgress(progress);
                        }
                    }
                }
            }
        }

        private FtpWebRequest CreateRequest(Uri uri, string method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            // Binary mode is set for both requests, so the file bytes arrive unchanged.
            request.UseBinary = true;
            return request;
        }
    }
}
