using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Calvelin.Scaner.SS;

namespace BC_VUP_Cloud
{
    public class WritingDialogbox : Form
    { 
        private IContainer components;
        private ProgressBar progressBarStage;
        private ProgressBar progressBarTotal;
        private Label labelStage;
        private BackgroundWorker backgroundWorker1;
        private Label labelTitle;

        private Calvelin.Scaner.SS.bvcProperty AppProperty = null;
        private Calvelin.Scaner.SS.usscRemote hRemote = null;
        private bool bDispWritingMode = false;

        protected string[] TitleMes = null;
        protected string[] ErrorFooterMes = null;
        protected List<string> ProgressMessages = new List<string>();
        protected List<int> ProgressPercentages = new List<int>();

        private int CurrentStage = 0;
        private int CurrentOffset = 0;


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.progressBarStage = new System.Windows.Forms.ProgressBar();
            this.progressBarTotal = new System.Windows.Forms.ProgressBar();
            this.labelStage = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.labelTitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBarStage
            // 
            this.progressBarStage.Location = new System.Drawing.Point(24, 109);
            this.progressBarStage.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.progressBarStage.Name = "progressBarStage";
            this.progressBarStage.Size = new System.Drawing.Size(450, 18);
            this.progressBarStage.TabIndex = 8;
            // 
            // progressBarTotal
            // 
            this.progressBarTotal.Location = new System.Drawing.Point(24, 61);
            this.progressBarTotal.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.progressBarTotal.Name = "progressBarTotal";
            this.progressBarTotal.Size = new System.Drawing.Size(450, 18);
            this.progressBarTotal.TabIndex = 7;
            // 
            // labelStage
            // 
            this.labelStage.AutoSize = true;
            this.labelStage.Location = new System.Drawing.Point(21, 89);
            this.labelStage.Name = "labelStage";
            this.labelStage.Size = new System.Drawing.Size(93, 16);
            this.labelStage.TabIndex = 5;
            this.labelStage.Text = "Stage 1 : xxxx";
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Location = new System.Drawing.Point(24, 40);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(59, 16);
            this.labelTitle.TabIndex = 10;
            this.labelTitle.Text = "Model = ";
            // 
            // WritingDialogbox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(483, 184);
            this.ControlBox = false;
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.progressBarStage);
            this.Controls.Add(this.progressBarTotal);
            this.Controls.Add(this.labelStage);
            this.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WritingDialogbox";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.WritingDialogbox_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WritingDialogbox_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public WritingDialogbox(Calvelin.Scaner.SS.bvcProperty AppProperty)
        {
            InitializeComponent();

            this.AppProperty = AppProperty;
            this.hRemote = new usscRemote(AppProperty.HalfDuplex);
            bDispWritingMode = false;
        }

        private void WritingDialogbox_Load(object sender, EventArgs e)
        {
            this.Text = DEFINE.ApplicationName;
            labelTitle.Text = "Model = " + AppProperty.ModelName + "   Firmware = " + AppProperty.VersionName;

            TitleMes = Calvelin.Scaner.SS.usscMessage.StageTitleMessage;
            ErrorFooterMes = Calvelin.Scaner.SS.usscMessage.StageErrorFooter;

            int[] percentages;
            percentages = new int[] {
                AppProperty.ProgressFtp,
                AppProperty.ProgressConnect,
                AppProperty.ProgressErase,
                AppProperty.ProgressWrite,
                AppProperty.ProgressCheck,
                0
            };

            this.ProgressMessages.Clear();
            this.ProgressMessages.AddRange(TitleMes);
            this.ProgressPercentages.Clear();
            this.ProgressPercentages.AddRange(percentages);

            backgroundWorker1.RunWorkerAsync();
        }

        private void WritingDialogbox_FormClosing(object sender, FormClosingEventArgs e)
        {
            backgroundWorker1.CancelAsync();
        }

        /// <summary>
        /// バックグラウンド処理中に発生するイベントハンドラ
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Report userstate;

            if (e.UserState != null)
            {
                userstate = e.UserState as Report;
                CurrentStage = userstate.Stage;

                if (ProgressMessages.Count > CurrentStage)
                {
                    labelStage.Text = ProgressMessages[CurrentStage];
                    CurrentOffset = 0;
                    for (int i = 0; i < CurrentStage; i++)
                    {
                        CurrentOffset += ProgressPercentages[i];
                    }
                    if (CurrentOffset > 100)
                    {
                        CurrentOffset = 100;
                    }

                    progressBarTotal.Value = CurrentOffset;
                    if (CurrentOffset >= 100)
                    {
                        progressBarStage.Value = 100;
                    }
                    else
                    {
                        progressBarStage.Value = 0;
                    }
                }
            }
            else
            {
                int offset;
                int range;
                int position;

                offset = CurrentOffset;
                range = ProgressPercentages[CurrentStage];
                position = offset + (int)(range * e.ProgressPercentage / 100.0 + 0.5);
                if (position > 100)
                {
                    position = 100;
                }
                progressBarTotal.Value = position;

                position = e.ProgressPercentage;
                if (position > 100)
                {
                    position = 100;
                }
                progressBarStage.Value = position;
            }
        }

        /// <summary>
        /// バックグラウンド処理が完了した時に発生するイベントハンドラ
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                // キャンセルされていない場合の処理を記述
                string message = null;
                if ((e.Result != null) && (e.Result is string))
                {
                    message = e.Result as string;
                }

                if (message == null)
                {
                    string str = "Finished updating firmware.";

                    if (!String.IsNullOrEmpty(AppProperty.szComplete))
                    {
                        str = AppProperty.szComplete;
                    }

                    TopWindow();
                    usscMessage.Show(str, usscMsgLevel.Information);
                    this.DialogResult = DialogResult.OK;
                }
                else
                {
                    // エラーメッセージ作成
                    string ErrorMessage = "Updating firmware failed." + "\n\n" + message + "\n\n" + ErrorFooterMes[CurrentStage];
                    if (bDispWritingMode || (CurrentStage >= 2))
                    {
                        ErrorMessage = usscMessage.MakeRecoveryMessage(ErrorMessage, AppProperty.szRecovery);
                    }
                    TopWindow();
                    usscMessage.Show(ErrorMessage);
                    this.DialogResult = DialogResult.Cancel;
                }
            }
            else
            {
                // 中止した場合処理
                this.DialogResult = DialogResult.Cancel;
            }

            this.Close();
        }

        private void TopWindow()
        {
            bool top = this.TopMost;
            this.TopMost = true;
            this.TopMost = top;
        }

        /// <summary>
        /// バックグラウンド処理の設定
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker Worker = sender as BackgroundWorker;
            try
            {
                // バックグラウンド処理をしたい内容
                Background_Main(Worker, e);
            }
            catch (Exception error)
            {
                e.Result = error.Message;
                if (Worker.CancellationPending)
                {
                    e.Cancel = true;
                }
            }
        }


        private void Background_Main(BackgroundWorker Worker, DoWorkEventArgs e)
        {
            DownloadFirmwareMain(Worker, e);
            TransferMain(Worker, e);
            return;
        }
        
        private void DownloadFirmwareMain(BackgroundWorker Worker, DoWorkEventArgs e)
        {
            Worker.ReportProgress(0, new Report(0));

            string file = Path.GetFileName(AppProperty.PathName);
            string path = AppProperty.PathName;

            usscFtp Ftp = new usscFtp();
            Ftp.Download(file, path, Worker, e);
        }

        private void TransferMain(BackgroundWorker Worker, DoWorkEventArgs e)
        {
            try
            {
                Worker.ReportProgress(0, new Report(1));
                hRemote.Open(Properties.Settings.Default.ComPort);
                ChangeFirmwareWritingMode(Worker, e);
                TransferSetting(Worker, e);
                if (!AppProperty.bBinaryMode)
                {
                    TransferFile(Worker, e);
                }
                else
                {
                    TransferBinFile(Worker, e);
                }

                TransferClosing(Worker, e);
            }
            catch (Exception error)
            {
                throw error;
            }
            finally
            {
                hRemote.Close();
                Thread.Sleep(500);
            }
        }


        private void ChangeFirmwareWritingMode(BackgroundWorker Worker, DoWorkEventArgs Event)
        {
            Worker.ReportProgress(0, new Report(1));

            int baudrate_index;
            string rx_buff;
            for (baudrate_index = 0; baudrate_index < Baudrate.Baudrates.Length; baudrate_index++)
            {
                // ボーレート変更
                hRemote.SetBaudrate(baudrate_index);
                Thread.Sleep(AppProperty.IntervalBaudrate);

                try
                {
                    // プログラミングモードでなければ"ERR"が返る
                    hRemote.Command("", null);
                    hRemote.Command("", null, out rx_buff);
                    if (rx_buff.ToUpper() == "UNKNOWN COMMAND")
                    {
                        // 2017/7/11 BCDx6HP対応
                        // 2017/8/14 UBC125XLT対応
                        return;
                    }

                    if (rx_buff.ToUpper() == "ERR")
                    {
                        // 取消し
                        hRemote.Command("EPG", "EPG,OK");
                        hRemote.Command("PRG", "PRG,OK");
                        // パスワードの入力
                        hRemote.Command("MMM,2468", "MMM,OK");
                        hRemote.Command("FWM,Calvelin", "FWM,OK");

                        hRemote.Close();
                        WaitPowerOnTarget(Worker, Event, AppProperty.TimeoutReboot);
                        if (Worker.CancellationPending)
                        {
                            // バックグラウンド処理が中止
                            Event.Cancel = true;
                            return;
                        }

                        hRemote.Open(Properties.Settings.Default.ComPort);
                        hRemote.SetBaudrate(AppProperty.InitializedBaudrate);

                        return;
                    }

                }
                catch (Exception)
                {
                }
            }

            bDispWritingMode = true;
            throw new ApplicationException(usscMessage.GetMessage(usscMsgId.RemoteNoResponse));
        }

        private void WaitPowerOnTarget(BackgroundWorker Worker, DoWorkEventArgs Event, int timeout)
        {
            List<string> recvLines = new List<string>();
            long ElapsedMilliseconds;

            int oldPercentage = 0;

            Stopwatch sw = new Stopwatch();
            sw.Start();

            do
            {
                if (Worker.CancellationPending)
                {
                    // バックグラウンド処理が中止
                    Event.Cancel = true;
                    return;
                }

                ElapsedMilliseconds = sw.ElapsedMilliseconds;
                int percentage = 0;
                if (timeout > 0)
                {
                    percentage = (int)((ElapsedMilliseconds * 1000 / timeout + 9) / 10);
                    if (percentage > 100)
                    {
                        percentage = 100;
                    }
                }

                if (percentage != oldPercentage)
                {
                    oldPercentage = percentage;
                    Worker.ReportProgress(oldPercentage);
                }
            }
            while (ElapsedMilliseconds < timeout);
            sw.Stop();

            Worker.ReportProgress(100);
        }

        private void TransferSetting(BackgroundWorker Worker, DoWorkEventArgs Event)
        {
            // 受信バッファクリア
            hRemote.Command("", null);
            hRemote.IgnoreReceived();

            string rx_buff;

            // モデル名取得
            hRemote.Command("*MDL", null, out rx_buff);

            if (AppProperty.bScramble)
            {
                if (AppProperty.BootModelName != rx_buff)
                {
                    try
                    {
                        hRemote.Command("*OFF", "OK");
                    }
                    catch (Exception)
                    { }

                    string message = usscMessage.GetMismatchFirmwareMessage(rx_buff, AppProperty.ModelName);
                    throw new ApplicationException(message);
                }
            }

#if true
            // 手動転送対応 X6/USA-300非対応
            if (AppProperty.bManualMode && !AppProperty.bExistedSetting)
            {
                Boolean bSupport = false;
                hRemote.Command("*FDP", null, out rx_buff);

                string[] tokens = rx_buff.Split(' ');
                if (2 <= tokens.Length)
                {
                    decimal tempDecimal;
                    decimal.TryParse(tokens[1], out tempDecimal);

                    bSupport = (2.0m <= tempDecimal);
                }

                if (!bSupport)
                {
                    try
                    {
                        hRemote.Command("*OFF", "OK");
                    }
                    catch (Exception)
                    { }

                    throw new ApplicationException(DEFINE.ApplicationName + " does not support " + AppProperty.ModelName + ".\nUpdate is not possible.");
                }
            }
#endif
            // 2019/7/8  V1.0.8
            if (!AppProperty.FixBaudrate)
            {
                hRemote.Command("*SPD " + AppProperty.PrimaryBaudrate.ToString(), null);
                Thread.Sleep(500);
                hRemote.SetBaudrate(AppProperty.PrimaryBaudrate);
                Thread.Sleep(500);
            }

            if (AppProperty.bScramble)
            {
                // スクランブル有効

                hRemote.Command("*SCB 1", "SCB 1");
            }
            else
            {
                // スクランブル無効　リマスタ済みファームウェア

                hRemote.Command("*SCB 2", "SCB 2");
            }

            hRemote.Command("*WWS N", null, out rx_buff);
            AppProperty.SetHandshakeSize(rx_buff);

            // PGLの効果を無効にする
            if (!string.IsNullOrEmpty(AppProperty.CommandPgl))
            {
                    hRemote.Command("*PGL " + AppProperty.CommandPgl, "OK");
            }

            // F-ROMのユーザ領域を削除
            Worker.ReportProgress(0, new Report(2));
            hRemote.TransferPacket("*ULE");
            rx_buff = hRemote.ReceivePacket(Worker, Event, AppProperty.TimeoutErase);

            // ライセンスキーを削除
            if (AppProperty.PaymantUpdate)
            {
                if (!string.IsNullOrEmpty(AppProperty.ResistrationKey))
                {
                    hRemote.Command("*RMV " + AppProperty.ResistrationKey, null, out rx_buff);
                }
            }

            if (AppProperty.bBinaryMode)
            {
                hRemote.Command("*BIN N", "OK");
            }

            hRemote.Command("*PRG", "OK");
        }

        private void TransferClosing(BackgroundWorker Worker, DoWorkEventArgs Event)
        {
            string rx_buff;
            hRemote.Command("*OFF", null, out rx_buff);
        }

        private void TransferFile(BackgroundWorker Worker, DoWorkEventArgs Event)
        {
            string packet = null;
            int BlockSize = 0;
            int LineCount = 0;
            int LineProgress = 0;
            StreamReader file = null;

            ushort checksum_on_file;
            int NumLines;
            AnalyzeFirmware(AppProperty.PathName, out checksum_on_file, out NumLines);

            try
            {
                Worker.ReportProgress(0, new Report(3));

                string rx_buff;
                if (File.Exists(AppProperty.PathName))
                {
                    file = new StreamReader(AppProperty.PathName);

                    // 最終行まで繰り返す
                    while ((packet = file.ReadLine()) != null)
                    {
                        if (Worker.CancellationPending)
                        {
                            // バックグラウンド処理が中止
                            Event.Cancel = true;
                            return;
                        }

                        LineCount++;
                        int percentage = (LineCount * 1000 / NumLines + 5) / 10;
                        if (percentage > 100)
                        {
                            percentage = 100;
                        }

                        if (percentage != LineProgress)
                        {
                            LineProgress = percentage;
                            Worker.ReportProgress(LineProgress);
                        }

                        // A line shorter than a record type, such as a blank last line, holds no record and is not sent
                        if (packet.Length < 2)
                        {
                            continue;
                        }

                        if (!String.IsNullOrEmpty(rx_buff = hRemote.IgnoreReceived()))
                        {
                            if (AppProperty.bManualMode)
                            {
                                throw new ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteErrorResponse) + " (" + rx_buff.TrimEnd('\r') + ")");
                            }

                            throw new ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteErrorResponse));
                        }

                        // 機器に1行転送する
                        hRemote.TransferPacket(packet);
                        BlockSize += GetPayloadSize(packet);

                        if (AppProperty.HandshakeSize > 0)
                        {
                            if (BlockSize >= AppProperty.HandshakeSize)
                            {
                                rx_buff = hRemote.ReceivePacket(AppProperty.TimeoutAck);
                                if (rx_buff != "ACK")
                                {
                                    throw new ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteErrorResponse));
                                }

                                // 100バイト単位の受信確認でありすべて送信完了してないこともある
                                BlockSize -= AppProperty.HandshakeSize;
                            }
                        }
                    }
                }

                // 書き込み完了受信
                rx_buff = hRemote.ReceivePacket(5000);
                if (rx_buff != "PROGRAM END")
                {
                    if (AppProperty.bManualMode)
                    {
                        throw new ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteErrorResponse) + " (" + rx_buff.TrimEnd('\r') + ")");
                    }

                    throw new ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteErrorResponse));
                }
                Worker.ReportProgress(0, new Report(4));

                rx_buff = hRemote.ReceivePacket(Worker, Event, AppProperty.TimeoutChecksum);
                if (!CheckSum(rx_buff, checksum_on_file))
                {
                    throw new ArgumentException(usscMessage.GetMessage(usscMsgId.ErrorChecksum) + " (" + rx_buff + ")");
                }

                Worker.ReportProgress(0, new Report(5));
            }
            
            catch (Exception error)
            {
                throw error;
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                }
            }
        }


        private void AnalyzeFirmware(string FileName, out ushort checksum, out int lines)
        {
            int payload;
            StreamReader file = null;
            Boolean hasS0line = false;
            Boolean hasS9line = false;
            checksum = 0;
            lines = 0;

            try
            {
                file = new StreamReader(FileName);
                {
                    string packet;
                    while ((packet = file.ReadLine()) != null)
                    {
                        // レコードタイプ
                        string RecordType;
                        RecordType = (packet.Length < 2) ? "" : packet.Substring(0, 2).ToUpper();
                        switch (RecordType)
                        {
                            case "S0":
                                payload = packet.Length - 6;
                                if (payload >= 0)
                                {
                                    // Checksum抽出
                                    string CheckSum = packet.Substring(payload, 4);
                                    ushort.TryParse(CheckSum, System.Globalization.NumberStyles.HexNumber, null, out checksum);
                                    hasS0line = true;
                                }
                                break;

                            case "S7":
                            case "S8":
                            case "S9":
                                hasS9line = true;
                                break;
                            default:
                                break;
                        }

                        lines++;
                    }
                    if (!hasS0line) 
                    { 
                        throw new ApplicationException(usscMessage.GetMessage(usscMsgId.FormatErrorS0));
                    }
                    if (!hasS9line) 
                    { 
                        throw new ApplicationException(usscMessage.GetMessage(usscMsgId.FormatErrorS9));
                    }
                }
            }
            catch (Exception error)
            {
                throw error;
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                }
            }
        }

        private int GetPayloadSize(string packet)
        {
            if (packet.Length <= 4)
            {
                return 0;
            }

            int head_part = 0;
            string RecordType = packet.Substring(0, 2).ToUpper();
            string BlockSizeString = "0";
            switch (RecordType)
            {
                case "S1":
                    BlockSizeString = packet.Substring(2, 2);
                    head_part = 3;
                    break;
                case "S2":
                    BlockSizeString = packet.Substring(2, 2);
                    head_part = 4;
                    break;
                case "S3":
                    BlockSizeString = packet.Substring(2, 2);
                    head_part = 5;
                    break;
            }

            int BlockSize = 0;
            int.TryParse(BlockSizeString, System.Globalization.NumberStyles.HexNumber, null, out BlockSize);

            // レコードタイプとデータ長とチェックサムを除く
            BlockSize -= head_part;
            if (BlockSize < 0) { BlockSize = 0; }
            return BlockSize;
        }

        private bool CheckSum(string rx_buff, ushort checksum_on_file)
        {
            bool bClean = false;
            string[] tokens = rx_buff.Split('=');
            if (2 <= tokens.Length)
            {
                string tempstr = tokens[1].ToUpper();
                tempstr = tempstr.Trim();
                tempstr = tempstr.TrimEnd('H');

                if (4 >= tempstr.Length)
                {
                    ushort checksum;
                    if (ushort.TryParse(tempstr, System.Globalization.NumberStyles.HexNumber, null, out checksum))
                    {
                        if (checksum_on_file == checksum)
                        {
                            bClean = true;
                        }
                    }
                }
            }

            return bClean;
        }

        private void TransferBinFile(BackgroundWorker Worker, DoWorkEventArgs Event)
        {
            int intBlockSize = AppProperty.HandshakeSize;
            byte[] data = new byte[intBlockSize];
            int BlockSize = 0;
            int NumRead = 0;
            int NumUploaded = 0;
            int LineProgress = 0;
            FileStream file = null;
            int FileSize;

            ushort checksum_on_file;
            AnalyzeFirmwareBin(AppProperty.PathName, out checksum_on_file, out FileSize);

            try
            {
                Worker.ReportProgress(0, new Report(3));

                string rx_buff;
                if (File.Exists(AppProperty.PathName))
                {
                    file = new FileStream(AppProperty.PathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                    while ((NumRead = file.Read(data, 0, intBlockSize)) > 0)
                    {
                        if (NumUploaded >= (FileSize - AppProperty.FooterSize))
                        {
                            break;
                        }

                        if (Worker.CancellationPending)
                        {
                            Event.Cancel = true;
                            return;
                        }

                        if (!String.IsNullOrEmpty(rx_buff = hRemote.IgnoreReceived()))
                        {
                            if (AppProperty.bManualMode)
                            {
                                throw new ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteErrorResponse) + " (" + rx_buff.TrimEnd('\r') + ")");
                            }

                            throw new ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteErrorResponse));
                        }

                        // 数字文字列に変換
                        string send_string = BinToString(data, NumRead);
                        if (!string.IsNullOrEmpty(send_string))
                        {
                            // 機器に1行転送する
                            hRemote.TransferPacket(send_string);
                            BlockSize += NumRead;
                            NumUploaded += NumRead;

                            // 進捗取得
                            long LongPercentage = ((long)NumUploaded * 1000L / FileSize + 5) / 10;
                            if (LongPercentage > 100)
                            {
                                LongPercentage = 100;
                            }

                            if (LongPercentage != LineProgress)
                            {
                                LineProgress = (int)LongPercentage;
                                Worker.ReportProgress(LineProgress);
                            }

                            if (AppProperty.HandshakeSize > 0)
                            {
                                if (BlockSize >= AppProperty.HandshakeSize)
                                {
                                    rx_buff = hRemote.ReceivePacket(AppProperty.TimeoutAck);
                                    if (rx_buff != "ACK")
                                    {
                                        throw new ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteErrorResponse));
                                    }

                                    // 100バイト単位の受信確認でありすべて送信完了してないこともある
                                    BlockSize -= AppProperty.HandshakeSize;
                                }
                            }
                        }
                    }
                }

                // 書き込み完了受信
                rx_buff = hRemote.ReceivePacket(5000);
                if (rx_buff != "PROGRAM END")
                {
                    if (AppProperty.bManualMode)
                    {
                        throw new ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteErrorResponse) + " (" + rx_buff.TrimEnd('\r') + ")");
                    }

                    throw new ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteErrorResponse));
                }
                Worker.ReportProgress(0, new Report(4));

                rx_buff = hRemote.ReceivePacket(Worker, Event, AppProperty.TimeoutChecksum);
                if (AppProperty.FooterSize > 0)
                {
                    if (!CheckSum(rx_buff, checksum_on_file))
                    {
                        throw new ArgumentException(usscMessage.GetMessage(usscMsgId.ErrorChecksum) + " (" + rx_buff + ")");
                    }
                }
                Worker.ReportProgress(0, new Report(5));
            }

            catch (Exception error)
            {
                throw error;
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                }
            }
        }

        char[] convert_table = new char[] {
            '0', '1', '2', '3', '4', '5', '6', '7', 
            '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' 
        };

        private string BinToString(byte[] data, int size)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < size; i++)
            {
                byte b = data[i];
                int high;
                int low;

                high = ((b >> 4) & 0xf);
                low = (b & 0xf);
                sb.Append(convert_table[high]);
                sb.Append(convert_table[low]);
            }

            return sb.ToString();
        }

        private void AnalyzeFirmwareBin(string FileName, out ushort checksum, out int FileSize)
        {
            checksum = 0;
            byte[] newFileBytes = File.ReadAllBytes(FileName);
            FileSize = newFileBytes.Length;

            if (0 < AppProperty.FooterSize)
            {
                string modelNameFoundInFooter;
                if (0 < AppProperty.ModelNameInFooter)
                {
                    modelNameFoundInFooter = GetStringInFooter(newFileBytes, FileSize - AppProperty.ModelNameInFooter);
                    if (AppProperty.ModelName != modelNameFoundInFooter)
                    {
                        throw new ArgumentException(usscMessage.GetMessage(usscMsgId.BrokenBinFile));
                    }
                }

                if (0 < AppProperty.VersionInFooter)
                {
                    string tailVersion;
                    tailVersion = GetStringInFooter(newFileBytes, FileSize - AppProperty.VersionInFooter);
                }

                byte checksumH;
                byte checksumL;
                byte driveNumHigh;
                byte driveNumLow;
                checksumH = newFileBytes[FileSize - 4];
                checksumL = newFileBytes[FileSize - 3];
                driveNumHigh = newFileBytes[FileSize - 2];
                driveNumLow = newFileBytes[FileSize - 1];
                checksum = (ushort)(checksumH + checksumL * 256);

                uint CalcedChecksum = 0;
                for (uint i = 0; i < FileSize - 2; i++)
                {
                    CalcedChecksum += newFileBytes[i];
                    CalcedChecksum &= 0xFFFF;
                }
            }
        }

        private string GetStringInFooter(byte[] file, int index)
        {
            int fileSize = file.Length;
            List<byte> data = new List<byte>();
            while (index < fileSize)
            {
                byte ch = file[index++];
                ch ^= 0x55;
                if ((0x20 > ch) || (ch > 0x7e))
                {
                    // ASCII range
                    break;
                }
                data.Add(ch);
            }
            return Encoding.ASCII.GetString(data.ToArray());
        }
    }
}
