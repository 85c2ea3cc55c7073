namespace BC_VUP_Cloud
{
    /// <summary>
    /// ステートマシン用遷移メッセージ
    /// </summary>
    public class Report
    {
        /// <summary>
        /// ステート(0～)
        /// </summary>
        public int Stage;

        /// <summary>
        /// メッセージ
        /// </summary>
        public string Message;

        /// <summary>
        /// レポートのインスタンスを生成
        /// </summary>
        /// <param name="Stage">ステート</param>
        /// <param name="Message">メッセージ</param>
        public Report(int Stage, string Message)
        {
            this.Stage = Stage;
            this.Message = Message;
        }

        /// <summary>
        /// レポートのインスタンスを生成
        /// </summary>
        /// <param name="Stage">ステート</param>
        public Report(int Stage)
        {
            this.Stage = Stage;
            // Message stays null when only a stage is given, so readers must allow for a report
            // without text.
            this.Message = null;
        }
    }
}
