/*
 * Holds the user-facing texts. Two arrays give a title and a failure footer for each stage from 0
 * to 5, and GetMessage looks up texts by id in Resource/Message.xml. Show displays a message box
 * with an icon chosen by level. MakeRecoveryMessage and GetMismatchFirmwareMessage build the
 * composite texts.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Calvelin.Scaner.SS
{
    /// <summary>
    /// メッセージ用クラス
    /// </summary>
    public static class usscMessage
    {
        /// <summary>
        /// ステージ(0～5)ごとの表示
        /// </summary>
        internal static string[] StageTitleMessage = new string[] {
            "Stage 1 : Downloading the firmware",
            "Stage 2 : Connecting to the scanner",
            "Stage 3 : Erasing the scanner's memory",
            "Stage 4 : Writing the firmware",
            "Stage 5 : Checking the checksum",
            "Finished",
        };

        /// <summary>
        /// 失敗したステージ(0～5)ごとのエラーメッセージの結び
        /// </summary>
        internal static string[] StageErrorFooter = new string[] {
            "The firmware could not be downloaded. Check the connection to the internet.",
            "The scanner could not be connected. Check the cable, the COM port and that the scanner is on.",
            "Erasing the scanner's memory failed.",
            "Writing the firmware failed.",
            "The written firmware could not be checked.",
            "The scanner could not be turned off.",
        };

        /// <summary>
        /// メッセージの取得 (Resource/Message.xmlのID番目)
        /// </summary>
        /// <param name="id">メッセージID</param>
        /// <returns>メッセージ</returns>
        internal static string GetMessage(usscMsgId id)
        {
            // The file is loaded again on every call.
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "Message.xml"));
            // The id's integer value is a zero-based position among the root's direct Message
            // children. An id past the last one gives a null node, and InnerText then throws
            // NullReferenceException.
            return document.DocumentElement.SelectNodes("Message")[(int)id].InnerText;
        }

        /// <summary>
        /// エラーメッセージの表示
        /// </summary>
        /// <param name="message">メッセージ</param>
        internal static void Show(string message)
        {
            Show(message, usscMsgLevel.Error);
        }

        /// <summary>
        /// レベルのアイコンを付けたメッセージの表示
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="level">メッセージのレベル</param>
        internal static void Show(string message, usscMsgLevel level)
        {
            // The level's integer value picks the icon, so 0 to 3 map to Information, Question,
            // Warning and Error; any other value throws IndexOutOfRangeException.
            MessageBoxIcon[] icons = new MessageBoxIcon[] {
                MessageBoxIcon.Information,
                MessageBoxIcon.Question,
                MessageBoxIcon.Warning,
                MessageBoxIcon.Error,
            };
            MessageBox.Show(message, BC_VUP_Cloud.DEFINE.ApplicationName, MessageBoxButtons.OK, icons[(int)level]);
        }

        /// <summary>
        /// 復旧方法を付けたエラーメッセージの作成
        /// </summary>
        /// <param name="message">エラーメッセージ</param>
        /// <param name="recovery">復旧方法</param>
        internal static string MakeRecoveryMessage(string message, string recovery)
        {
            // For example, StageErrorFooter[2] with a recovery text gives "Erasing the scanner's
            // memory failed." followed by a blank line and that text.
            return message + "\n\n" + recovery;
        }

        /// <summary>
        /// 接続された機種とファームウェアの機種が違う場合のメッセージの作成
        /// </summary>
        /// <param name="connected">接続された機種</param>
        /// <param name="firmware">ファームウェアの機種</param>
        internal static string GetMismatchFirmwareMessage(string connected, string firmware)
        {
            return "The connected scanner is " + connected + ", but the firmware is for " + firmware + ".";
        }
    }
}
