namespace BC_VUP_Cloud
{
    /// <summary>
    /// アプリケーション共通の定義
    /// </summary>
    public static class DEFINE
    {
        /// <summary>
        /// アプリケーション名 (ダイアログのタイトル)
        /// </summary>
        public const string ApplicationName = "BC_VUP_Cloud";
    }
}
