/*
 * Runs a console client that sends typed commands as UDP datagrams to a configured server, and
 * prints and logs every datagram that arrives on a local port. main_p takes a named mutex, opens
 * the log, and starts a console thread that reads commands and a receive thread that blocks on the
 * socket. It then sends a connect message and turns the online flag on. Both threads share the
 * UdpClient, the log writer and the flag command_on. Typing exit, or reaching the end of input,
 * sends disconnect, closes the socket to stop the receive thread, waits for that thread, then
 * closes the log and the mutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.IO;
using System.Reflection;

namespace 文書追跡管理ＲＣＭ
{
    class Program
    {
        
        static void Main(string[] args)
        {
            mainprocess process = new mainprocess();
            process.main_p();
        }
    }
    
    class mainprocess
    {
        /// <summary>
        /// These are read once, when the object is built. The settings defaults are receive port
        /// 2220, target port 2222 and target host docserver.example.
        /// </summary>
        readonly int 受信ポート = 文書追跡管理ＲＣＭ.Properties.Settings.Default.受信ポート;
        readonly int 送信先ポート = 文書追跡管理ＲＣＭ.Properties.Settings.Default.送信先ポート;
        readonly string 送信先サーバ = 文書追跡管理ＲＣＭ.Properties.Settings.Default.送信先サーバ;
        
        private IPEndPoint remoteEndPoint;
        private Queue<string> que = new Queue<string>();
        private string version;
        string pcname = System.Environment.MachineName;
        private string rectext;
        private Thread consolethread;// コンソールコマンドを遂行するスレッド
        private Thread messagethread;// メッセージを受信するスレッド
        private bool done;
        private bool 終わる = false;
        private UdpClient udp;
        private FileStream stm;
        private StreamWriter w;

        System.Threading.Mutex objMutex;
        private string 送信先;
        /// <summary>
        /// Online flag: while true, every command in the first switch is handled; while false, only
        /// help, exit and connect act. It stays false until main_p has sent its first connect.
        /// </summary>
        private bool command_on;

        public void main_p()
        {
            // コンソールの表示色を最初に初期化
            Console.ResetColor();
            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.White;
            Console.WindowWidth = Console.LargestWindowWidth - 10;
            // 多重起動防止
            objMutex = new System.Threading.Mutex(false, "doccmd");
            // A zero timeout makes WaitOne return at once. False means the mutex named doccmd is
            // already held, so this start prints a message, pauses briefly so it can be read, and
            // returns.
            if (objMutex.WaitOne(0, false) == false)
            {
                Console.WriteLine("すでにマネージャが起動しています。起動出来ません。");
                System.Threading.Thread.Sleep(1000);
                return;
            }
            // The first file carries the placeholder month 000000. log compares that with the
            // current year and month, so the first log call switches to the monthly file and
            // deletes this one.
            stm = new System.IO.FileStream(System.AppDomain.CurrentDomain.BaseDirectory + "commandLog" + "000000" + ".TXT", System.IO.FileMode.Append);
            w = new System.IO.StreamWriter(stm, Encoding.GetEncoding("Shift-Jis"));
            
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemName = myAssembly.GetName();
            version = assemName.Version.ToString();
            log("電子文書追跡管理サービス リモートコマンドマネージャ(ＲＣＭ) version {0} {1}", version, DateTime.Now);
            log("port number {0} Using. target server is {1}.", 受信ポート, 送信先サーバ);
            // コンソールスレッド初期起動
            consolethread = new Thread(new ThreadStart(consoleProcess));
            log("RCM console thread starting ..");
            consolethread.Start();
            // This socket is bound to the receive port and udpsend also sends from it, so replies
            // addressed to the sending port reach the receive thread.
            udp = new UdpClient(受信ポート);
            // Host and port are packed into one string joined by '+', for example
            // docserver.example+2222, which udpsend splits again.
            送信先 = 送信先サーバ + "+" + 送信先ポート.ToString();

            messagethread = new Thread(new ThreadStart(messagereceive));
            messagethread.Priority = ThreadPriority.AboveNormal;//通信優先
            messagethread.Start();

            // 接続した旨送信
            udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|connect");
            command_on = true;
            log("RCM is ready. main thread finished.");
           
        }
            

              
        public void messagereceive()
        {
            log("RCM receive thread started.");
            done = false;
            udp.EnableBroadcast = true;
            // Address Any with port 0 accepts datagrams from any sender, and each Receive
            // overwrites it with the sender's endpoint.
            remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

            // The console thread sets done only after exit, and Receive blocks until data arrives.
            // In practice the loop ends when udp.Close interrupts Receive.
            while (!done)
            {
                try
                {
                    Byte[] bytedata = udp.Receive(ref remoteEndPoint);
                    // The payload is decoded as UTF-8, matching udpsend. rectext keeps only the
                    // latest message.
                    rectext = Encoding.UTF8.GetString(bytedata, 0, bytedata.Length);
                    // Received text is shown in green and the colour is reset to white afterwards.
                    // The colour is console-wide, so another thread's output written in between is
                    // green as well.
                    Console.ForegroundColor = ConsoleColor.Green;
                    log(">{0}", rectext);
                    Console.ForegroundColor = ConsoleColor.White;
                }
                catch (SocketException socketEx)
                {
                    // A connection reset is what an ICMP port-unreachable reply to an earlier send
                    // can raise on a UDP socket; the loop keeps receiving. The interrupted call is
                    // raised when udp.Close in the console thread ends this thread.
                    if (socketEx.SocketErrorCode == SocketError.ConnectionReset) continue;
                    else if (socketEx.SocketErrorCode == SocketError.Interrupted) break;
                    log(socketEx.Message);
                    break;
                }
            }
            log("RCM receiving thread finished.");
        }
        /// <summary>
        /// コンソールからのコマンド遂行のスレッド
        /// </summary>
        private void consoleProcess()
        {
            log("RCM console thread started. Keyin HELP to list name of commands.");
            // 終了コマンドが入力されるまで無限ループを実行
            while (true)
            {
                // コンソールからの入力を取得
                string keybuff = Console.ReadLine() ?? "exit";// 入力の終わりは exit と同じ
                // Only the first space-separated word selects the command, and the whole line is
                // passed on for commands that take arguments. The word is also written straight to
                // the log file under the same monitor that the synchronized log method takes.
                string command = keybuff.Split(' ')[0];
                lock (this) w.WriteLine(command);
                // 入力を処理
                コマンド処理(command, keybuff);
                if (終わる == true)
                {
                    done = true;
                    break;
                }
            }
            // The order matters. Closing the socket breaks the blocking Receive, and Join waits
            // until the receive thread has logged its last line. Only then are the writer and
            // stream closed, so no thread writes through a closed writer.
            udp.Close();
            messagethread.Join();
            log("RCM console thread will finish.");
            w.Close();
            stm.Close();
            objMutex.Close();
            System.Threading.Thread.Sleep(300);
        }

        /// <summary>
        /// Chooses a switch by the online flag. Online, each known word sends its message to the
        /// server. terminate and abort first read one more console line and send, then go offline,
        /// only if that line matches a fixed value. Offline, only help, exit and connect act.
        /// </summary>
        private void コマンド処理(string command, string line)
        {
            if (command_on)
            {
                switch (command)
                {
                    
                    case "terminate":
                        log("常駐の文書追跡管理サービスプログラムを終了させます。良ければパスワードを入れてください。");
                        if (Console.ReadLine() == "kanri")
                        {
                            udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|terminate");
                            command_on = false;
                        }
                        break;
                    case "abort":
                        log("常駐の文書追跡管理サービスプログラムを異常終了させます。良ければパスワードを入れてください。");
                        if (Console.ReadLine() == "kanri")
                        {
                            udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|abort");
                            command_on = false;
                        }
                        break;
                    case "list":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|list");
                        break;
                    case "listkey":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|listkey");
                        break;
                    case "deldocumentinfo":
                        // Everything after the first space is sent as an argument, so
                        // "deldocumentinfo a b" sends "a b". With no space, IndexOf gives -1, so
                        // the whole line, the word included, is sent.
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|deldocumentinfo|" + line.Substring(line.IndexOf(' ') + 1));
                        break;
                    case "count":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|count");
                        break;
                    case "save":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|save");
                        break;
                    case "loginname":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|loginname");
                        break;
                    case "logincount":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|logincount");
                        break;
                    case "flush":
                        // The log file is flushed locally before the server is told to flush.
                        lock (this) w.Flush();
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|flush");
                        break;
                    case "version":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|version");
                        break;
                    case "purge":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|purge");
                        break;
                    case "exit":
                        // exit sends disconnect, not exit, and sets 終わる so the console loop stops
                        // after this call returns.
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|disconnect");
                        command_on = false;
                        終わる = true;
                        break;
                    case "disconnect":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|disconnect");
                        command_on = false;
                        break;
                    case "connect":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|connect");
                        command_on = true;
                        break;
                    case "help":
                        log("local command is only 'exit'");
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|help");
                        break;
                    case "stat":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|stat");
                        command_on = true;
                        break;
                    default:
                        log("そのようなコマンドはありません");
                        break;
                }
            }
            else
            {
                switch (command) 
                {
                    case "help":
                        log("offline now. only 'connect', 'exit', 'help' are allowed");
                        break;
                    case "exit":
                        // Exit while offline still sends disconnect to the server before the loop
                        // stops.
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|disconnect");
                        終わる = true;
                        break;
                    case "connect":
                        udpsend(送信先, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + pcname + "|COMND|" + version + "|connect");
                        command_on = true;
                        break;
                    default:
                        log("オフライン中です。connect が必要です。 ）");
                        break;

                }
            }     
        }

        /// <summary>
        /// Each call here passes a single string, so Join adds no separator; the pipes come from
        /// the callers. hostAndPort is split at '+' into host and port, and int.Parse throws if the
        /// part after '+' is not a number.
        /// </summary>
        private void udpsend(string hostAndPort, params string[] text)
        {          
             Byte[] sendBytes = Encoding.UTF8.GetBytes(String.Join("|", text));
             udp.Send(sendBytes, sendBytes.Length, hostAndPort.Split('+')[0], int.Parse(hostAndPort.Split('+')[1]));
        }

        /// <summary>
        /// Each line goes to the console and to the log file of the current month; the file name is
        /// checked on every call. The receive, console and main threads all log, so one call at a
        /// time holds the writer (lock (this) guards the other writes to it).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void log(string editstring, params object[] editvalue)
        {
            System.Console.WriteLine(editstring, editvalue);
            // stm.Name is the full path, and its last ten characters are the six-character month
            // tag plus ".TXT". For the placeholder file this tag is 000000. For a monthly file it
            // is the four-digit year followed by the two-digit month, for example the year then 03
            // for March. A mismatch means a new month has begun, or the placeholder file is still
            // open.
            if (stm.Name.Substring(stm.Name.Length - 10, 6) == DateTime.Today.Year.ToString() + DateTime.Today.Month.ToString("00"))
            {
                w.WriteLine(editstring, editvalue);
            }
            else
            {
                // 月が変わった
                w.WriteLine("RCM log file switched");
                // Disposing the writer flushes it, so the switch note lands in the old file before
                // that file is closed.
                w.Dispose();
                stm.Dispose();
                // Append mode keeps earlier lines when the program restarts within the same month.
                this.stm = new FileStream(System.AppDomain.CurrentDomain.BaseDirectory + "commandLog" + DateTime.Today.Year + DateTime.Today.Month.ToString("00") + ".TXT", FileMode.Append);
                this.w = new System.IO.StreamWriter(stm, Encoding.GetEncoding("Shift-Jis"));
                w.WriteLine(editstring, editvalue);
                // 前月のファイルと始めに作ったファイルは削除する
                System.IO.File.Delete(System.AppDomain.CurrentDomain.BaseDirectory + "commandLog" + DateTime.Today.AddMonths(-1).Year + DateTime.Today.AddMonths(-1).Month.ToString("00") + ".TXT");
                System.IO.File.Delete(System.AppDomain.CurrentDomain.BaseDirectory + "commandLog" + "000000" + ".TXT");
            }
        }
    }
}
