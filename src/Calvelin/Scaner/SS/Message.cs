/*
 * Declares two enums whose members carry no explicit values, so each takes its position as its
 * number, starting at 0; code elsewhere looks up message text by these numbers.
 */
namespace Calvelin.Scaner.SS
{
    /// <summary>
    /// メッセージリソースのID番号
    /// </summary>
    /// <remarks>Resource/Message.xmlの並び順に従う</remarks>
    public enum usscMsgId
    {
        /// <summary>
        /// RemoteNotSelectedCom is 0 and each later member is one higher, so inserting or
        /// reordering a member renumbers every member after it and shifts which resource entry it
        /// selects.
        /// </summary>
        RemoteNotSelectedCom,               //COMポートが指定されていない
        DetectedComPort,                    //リモート接続に使用できるCOMポートを見つけた
        NoDetectComPort,                    //リモート接続に使用できるCOMポートを見つけられない
        NotingComPort,                      //リモート接続に使用できるCOMポートを見つけられない
        NotingFile,                         //指定されたファイルがない
        FormatErrorS0,                      //フォーマットエラー
        FormatErrorS9,                      //フォーマットエラー
        RemoteNoResponse,                   //リモート応答しない
        ErrorChecksum,                      //チェックサムエラー
        RemoteErrorResponse,                //リモート接続のエラー
        RemoteTimeout,                      //通信タイムアウト
        RemoteIncorrect,                    //期待していない受信データ
        SameVersion,                        //アップデートの必要がない (特定ファイルだけのアップデートの時に使用)
        NotSelectedModel,                   //機種が未選択
        NotSelectedVersion,                 //バージョンが未選択
        NotSelectedComPort,                 //COMポートが未選択
        NotSelectedBaudrate,                //ボーレートが未選択
        NotSelectedFirmware,                //ファームウェアが未選択
        BrokenBinFile,                      //binファイルが破損している
        BrohibitionWriteBoot_by_bin,        //バージョンアップを実行できない機種のbinファイルが選択された
    }


    /// <summary>
    /// メッセージのレベル
    /// </summary>
    public enum usscMsgLevel
    {
        /// <summary>
        /// Numbered in order of severity: Information is 0, Confirm 1, Warning 2 and Error 3.
        /// </summary>
        Information,
        Confirm,
        Warning,
        Error,
    }
}
