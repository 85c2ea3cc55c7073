/*
 * Wraps one SerialPort for line-based request and reply traffic, where every line ends in a
 * carriage return. Open applies fixed settings and opens both the port and the log, and Close
 * shuts both down. Each Command overload goes through TransferPacket and then ReceivePacket, and
 * can check the reply against an expected string. The overloads that take a timeout change the
 * port's timeouts only for one exchange and restore them in a finally block. In half-duplex mode
 * every sent line comes back as an echo, and TransferPacket reads and drops it. Static helpers
 * list the ports and the baud-rate choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.ComponentModel;

namespace Calvelin.Scaner.SS
{
    /// <summary>
    /// リモート通信用クラス
    /// </summary>
    public class usscRemote
    {
        /// <summary>
        /// シリアルポートの定義
        /// </summary>
        SerialPort ComPort;

        /// <summary>
        /// 半二重通信かどうか
        /// </summary>
        bool bHalfDuplex;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="bHalfDuplex">半二重通信の場合はtrue</param>
        internal usscRemote(bool bHalfDuplex)
        {
            // The port is created here but not opened, so Open must run before any Command,
            // TransferPacket or ReceivePacket call.
            ComPort = new SerialPort();
            this.bHalfDuplex = bHalfDuplex;
        }

        /// <summary>
        /// シリアルポートのオープン
        /// </summary>
        /// <param name="PortName">ポート名</param>
        internal void Open(string PortName)
        {

            //不正な実行を回避
            if (String.IsNullOrEmpty(PortName))
            {
                // A null or empty name throws before any port setting is changed.
                throw new System.ApplicationException(usscMessage.GetMessage(usscMsgId.RemoteNotSelectedCom));
            }

            //シリアルポートの設定
            ComPort.PortName = PortName;            //通信する COM ポートを取得または設定します。
            // 9600 is only the default after opening; SetBaudrate can change it afterwards by
            // table index.
            ComPort.BaudRate = 9600;				//シリアル通信のボーレートを取得または設定します。
            // With "\r" as NewLine, WriteLine adds a CR to each packet, and ReadLine returns the
            // text before the next CR without the CR itself.
            ComPort.NewLine = "\r";                 //すべてのシリアル通信で解釈される値を取得または設定します。
            // If no complete line arrives within 500 ms, ReadLine throws a TimeoutException unless
            // a Command or ReceivePacket overload has set a different timeout for that call.
            ComPort.ReadTimeout = 500;              //回答が発生しない場合の、System.IO.Ports.SerialPort 入力操作のタイムアウトまでのミリ秒単位の時間を取得または設定します。
            ComPort.WriteTimeout = 500;             //回答が発生しない場合の、System.IO.Ports.SerialPort 出力操作のタイムアウトまでのミリ秒単位の時間を取得または設定します。
            ComPort.ReadBufferSize = 32768;
            ComPort.WriteBufferSize = 4194304;
            ComPort.Parity = Parity.None;           //System.IO.Ports.Parity 値の 1 つを取得または設定します。
            ComPort.Handshake = Handshake.XOnXOff;  //System.IO.Ports.Handshake 値を取得または設定します。
            ComPort.DataBits = 8;                   //シリアル ポート上の標準のバイトあたりのデータ ビット数を取得または設定します。
            ComPort.StopBits = StopBits.One;        //System.IO.Ports.StopBits 値の1つを取得または設定します。


            // Both control lines are set before Open, so they take effect as soon as the port
            // opens.
            if (bHalfDuplex)
            {
                ComPort.RtsEnable = false;          //RS485 データ送信開始信号. ”1”:データ送信開始　　”0”:データ送信完了
                ComPort.DtrEnable = true;           //RS485 データ受信開始信号. ”1”:受信動作停止　　　"0"受信動作開始
            }
            else
            {
                ComPort.RtsEnable = false;
                ComPort.DtrEnable = false;
            }

            //ポートのオープン
            ComPort.Open();

            //スイープログのオープン
            Library.usscLog.Open();
        }


        /// <summary>
        /// シリアルポートのクローズ
        /// </summary>
        internal void Close()
        {
            //ポートのクローズ        
            try
            {
                // An exception from closing the port is swallowed so that the log is still closed
                // after it.
                ComPort.Close();
            }
            catch (Exception)
            {
            }

            //スイープログのクローズ
            Library.usscLog.Close();
        }


        /// <summary>
        /// ボーレートの設定
        /// </summary>
        /// <param name="baudrate">ボーレートのIndex</param>
        internal void SetBaudrate(int baudrate)
        {
            int[] table = Baudrate.Baudrates;
            // An index past the end of the table is ignored and the current rate stays. For
            // example, 5 selects 115200, while 6 changes nothing.
            if (table.Length > baudrate)
            {
                ComPort.BaudRate = table[baudrate];
            }
        }

        /// <summary>
        /// 接続されたシリアルポートの一覧を取得する
        /// </summary>
        /// <param name="bMaskCom1">COM1を除く場合は「true」</param>
        /// <returns>ポート名の入った文字列配列</returns>
        internal static string[] GetSerialPorts(bool bMaskCom1)
        {
            //シリアルポートの一覧を取得
            string[] Ports = SerialPort.GetPortNames();

            //COMポート1を除く場合
            if(bMaskCom1){
                List<string> list = new List<string>();
                foreach (string port in Ports)
                {
                    // The name is upper-cased before the comparison, so "com1" is removed as well;
                    // the other ports keep their order.
                    if (port.ToUpper() != "COM1")
                    {
                        list.Add(port);
                    }
                }
                Ports = list.ToArray();
            }

            return Ports;
        }

        /// <summary>
        /// 通信用ボーレートの一覧を取得する
        /// </summary>
        /// <param name="min_number">リストのMinIndex</param>
        /// <param name="max_number">リストのMaxIndex</param>
        /// <returns>ボーレートの文字列配列</returns>
        internal static string[] GetBaudrates(int min_number, int max_number)
        {
            List<string> list = new List<string>();
            string[] table = Baudrate.GetStringTable();

            // Both bounds are included. For example, (1, 3) returns the strings for 9600, 19200
            // and 38400, and an index outside 0 to 5 throws.
            for (int loop = min_number; loop <= max_number; loop++)
            {
                list.Add(table[loop]);
            }

            return list.ToArray();
        }

        /// <summary>
        /// シリアルポートのオープンが可能かをチェック
        /// </summary>
        /// <param name="name">ポート名</param>
        /// <param name="error">オープンエラーの場合は結果が格納されます</param>
        /// <returns>返却値</returns>
        internal static bool CanOpen(string name, out string error)
        {
            //動的オブジェクトの初期化
            SerialPort port = null;

            // A temporary port with default settings is opened and closed to test whether the name
            // can be opened; on failure, the exception text goes into error.
            try
            {
                //ポートの設定（ポート名のみ設定）
                port = new SerialPort(name);

                //ポートのオープン
                port.Open();

                //ポートのクローズ
                port.Close();

                //エラーなし
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                //エラー発生
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// コマンドの送受信。タイムアウト時間を調整する場合はこちらを使う
        /// </summary>
        /// <param name="Request">送信パケット</param>
        /// <param name="Expectation">期待する回答</param>
        /// <param name="timeout">受信のタイムアウト</param>
        internal void Command(string Request, string Expectation, int timeout)
        {
            //これまでの設定値を確保
            int read_timeout = ComPort.ReadTimeout;
            // Both values are saved so the finally block can restore them even when the exchange
            // throws.
            int write_timeout = ComPort.WriteTimeout;

            try
            {
                //受信タイムアウトの設定
                ComPort.ReadTimeout = timeout;
                // The same limit covers writing the request, reading the half-duplex echo and
                // reading the reply.
                ComPort.WriteTimeout = timeout;

                //通信を実行
                Command(Request, Expectation);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                //これまでの設定値に戻す
                ComPort.ReadTimeout = read_timeout;
                ComPort.WriteTimeout = write_timeout;
            }

        }


        /// <summary>
        /// コマンドの送受信。タイムアウト時間を調整する場合はこちらを使う
        /// </summary>
        /// <param name="Request">送信パケット</param>
        /// <param name="Expectation">期待する回答</param>
        /// <param name="Response">取得した回答</param>
        /// <param name="timeout">受信のタイムアウト</param>
        internal void Command(string Request, string Expectation, out string Response, int timeout)
        {
            //これまでの設定値を確保
            int read_timeout = ComPort.ReadTimeout;
            // Same as the overload above, but it also passes out the reply that was received.
            int write_timeout = ComPort.WriteTimeout;

            try
            {
                //受信タイムアウトの設定
                ComPort.ReadTimeout = timeout;
                ComPort.WriteTimeout = timeout;

                //通信を実行
                Command(Request, Expectation, out Response);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                //これまでの設定値に戻す
                ComPort.ReadTimeout = read_timeout;
                ComPort.WriteTimeout = write_timeout;
            }

        }


        /// <summary>
        /// コマンドの送受信
        /// </summary>
        /// <param name="Request">送信パケット</param>
        /// <param name="Expectation">期待する回答</param>
        internal void Command(string Request, string Expectation)
        {
            //回答を破棄するので一時変数を使う 
            string Response;
            // The reply is discarded, but a mismatch with Expectation still throws.
            Command(Request, Expectation, out Response);
        }


        /// <summary>
        /// コマンドの送受信
        /// </summary>
        /// <param name="Request">送信パケット</param>
        /// <param name="Expectation">期待する回答</param>
        /// <param name="Response">取得した回答</param>
        internal void Command(string Request, string Expectation, out string Response)
        {

            //コマンドの送受信
            TransferPacket(Request);
            // The reply is the next CR-terminated line, read within the port's current
            // ReadTimeout.
            Response = ReceivePacket();

            //期待する回答でない場合はエラーとして扱う
            if ((!String.IsNullOrEmpty(Expectation)) && (Response != Expectation))
            {
                throw new System.ApplicationException(usscMessage.GetMessage(usscMsgId.RemoteIncorrect));
            }

        }


        /// <summary>
        /// パケットの送信 終端に"\r"を付けて送信する
        /// </summary>
        /// <param name="Packet">送信データ</param>
        internal void TransferPacket(string Packet)
        {
            //パケットの送信
            ComPort.WriteLine(Packet);
            // The packet is logged only after WriteLine returns, so a write timeout leaves no Tx
            // entry. In half-duplex mode the next line read is this packet's echo, and it is
            // dropped so that the following ReceivePacket gets the real reply.
            Library.usscLog.WriteLine("Tx", Packet);

            //半通話の場合はエコーバックを受信する
            if (bHalfDuplex)
            {
                //エコーバックを受信
                ComPort.ReadLine();
            }
        }

        /// <summary>
        /// パケットの受信
        /// </summary>
        /// <param name="timeout">受信のタイムアウト</param>
        /// <returns>受信データ</returns>
        internal string ReceivePacket(int timeout)
        {
            //これまでの設定値を確保
            int read_timeout = ComPort.ReadTimeout;

            string Packet = "";

            // Only ReadTimeout is overridden here, because this path does not write.
            try
            {
                //受信タイムアウトの設定
                ComPort.ReadTimeout = timeout;

                //受信開始
                Packet = ReceivePacket();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {

                //これまでの設定値に戻す
                ComPort.ReadTimeout = read_timeout;
            }

            return Packet;
        }


        /// <summary>
        /// パケットの受信
        /// </summary>
        /// <returns>受信したパケット</returns>
        internal string ReceivePacket()
        {
            // ReadLine drops the CR, so the logged and returned text holds no terminator.
            string Packet = ComPort.ReadLine();
            Library.usscLog.WriteLine("Rx", Packet);
            return Packet;
        }


        /// <summary>
        /// パケットの受信
        /// </summary>
        /// <param name="timeout">受信のタイムアウト</param>
        /// <returns>受信したパケット</returns>
        internal string ReceivePacket(BackgroundWorker Worker, DoWorkEventArgs Event, int timeout)
        {
            // Reads one character at a time, polling BytesToRead, so that cancellation and
            // progress reports can be handled between characters. The timeout runs from the start
            // of this method over the whole line, not per character.
            System.Text.StringBuilder stringbuilder = new System.Text.StringBuilder();
            int progress = 0;
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // c starts at '\0' so the loop keeps running until a CR has actually been read.
            char c = '\0';
            do
            {
                // On cancellation the method returns an empty string and sets Event.Cancel, which
                // tells that case apart from an empty line that was really received.
                if (Worker.CancellationPending)
                {
                    Event.Cancel = true;
                    return "";
                }

                if (timeout > 0)
                {
                    //丸め込みの都合上0.1%刻みにプログレスを進める
                    int i = ((int)sw.ElapsedMilliseconds * 1000 / timeout + 9) / 10;
                    // The elapsed time can pass the timeout before the check further down, so the
                    // value is capped at 100.
                    if (i > 100) { i = 100; }
                    // ReportProgress is called only when the percentage changes.
                    if (i != progress)
                    {
                        progress = i;
                        Worker.ReportProgress(progress);
                    }
                }

                // When no data is waiting, the loop goes straight round again with no pause.
                if (ComPort.BytesToRead > 0)
                {
                    c = (char)ComPort.ReadChar();
                    // CR and LF are both left out of the result, so "\nOK\r" returns "OK"; the CR
                    // also ends the loop.
                    if ((c != '\r') && (c != '\n'))
                    {
                        stringbuilder.Append(c);
                    }
                    // Every character is logged, including CR and LF.
                    Library.usscLog.WriteLine("Rx(char)", c.ToString());
                }

                // This check also runs after a CR has been read, so a terminator that arrives
                // after the limit still throws, here as an ArgumentException with the
                // RemoteTimeout message.
                if (sw.ElapsedMilliseconds > timeout)
                {
                    throw new System.ArgumentException(usscMessage.GetMessage(usscMsgId.RemoteTimeout));
                }
            } while (c != '\r');
            sw.Stop();

            return stringbuilder.ToString();
        }


        /// <summary>
        /// バッファ上に残ったデータをスキップ
        /// </summary>
        /// <returns>内容（ない場合はnull）</returns>
        internal string IgnoreReceived()
        {
            // Returns null when nothing is waiting; otherwise it reads everything already
            // buffered, which stops leftover data from being taken as the next reply.
            string str = null;
            if (ComPort.BytesToRead > 0)
            {
                str = ComPort.ReadExisting();
                Library.usscLog.WriteLine("Rx(Illegal Sequence)", str);
            }
            return str;
        }
    }


    /// <summary>
    /// ボーレートの定義
    /// </summary>
    static class Baudrate
    {
        /// <summary>
        /// 文字列に変換したボーレートの一覧を取得する
        /// </summary>
        /// <returns>文字列の配列</returns>
        internal static string[] GetStringTable()
        {
            List<string> list = new List<string>();

            //文字列配列を作成する
            foreach (int baud in Baudrates)
            {
                // "{0,6}" right-aligns the number in six characters, so 4800 becomes "  4800 bps"
                // and 115200 becomes "115200 bps", which keeps the list lined up.
                list.Add(String.Format("{0,6}", baud) + " bps");
            }

            return list.ToArray();
        }

        /// <summary>
        /// ボーレートの一覧
        /// </summary>
        internal static int[] Baudrates = new int[] {  4800
                                                      ,9600
                                                      ,19200
                                                     ,38400
                                                     ,57600
                                                     ,115200
                                                  };
    }
}
