/*
 * Runs the main window of a four-channel station. Barcodes arrive from serial scanners, from two
 * optional TCP scanners, or from fast keyboard input; each one is checked for length and for
 * uniqueness across the four channels. With MES switched on, a checked code goes to ruzhan on a
 * worker task, and the result sets that channel's PLC holding register (10 to 13) to 10 for pass
 * or 0 for fail. The constructor reads appSettings, opens the serial ports and connects the PLC,
 * the four LL28 clients and the scanners, and Form1_Load then initialises the MES library. Timers
 * poll and reconnect the LL28 clients, start the TCP scanners, clear messages, trim memory and
 * show the clock, while PLC writes from every thread share one ModbusClient under plcLock.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EasyModbus;
using EasyModbus.Exceptions;
using Sunny.UI;
using SLC1_N.Helper;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;

namespace SLC1_N
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Static pointer to the running window, set in the constructor; UserClear_Tick reads the
        /// user label through it.
        /// </summary>
        public static Form1 f1;
        /// <summary>
        /// Handle filled by MesInit. Zero means the MES library is not initialised, and HQMES_Init
        /// uses that to decide whether to call MesInit again.
        /// </summary>
        public static int hMes;
        /// <summary>
        /// Holds the callback delegate passed to MesInit in a static field, so the garbage
        /// collector cannot reclaim it while native code may still call it.
        /// </summary>
        public static MESBackFunc tempFunc;
        public static string G_CHECKFLOWID;
        /// <summary>
        /// Line name from the LINE setting; UploadProductionData sends it with every production
        /// record.
        /// </summary>
        public static string m_LINE;
        /// <summary>
        /// Action and tool names from appSettings, passed unchanged to ruzhan for every channel.
        /// </summary>
        private string m_ActionName;
        private string m_Tools;
        /// <summary>
        /// Read once in the constructor. It decides whether a valid code goes through ruzhan before
        /// the PLC write or straight to the PLC.
        /// </summary>
        private bool MESswitch;
        /// <summary>
        /// Current role name; UserClear_Tick sets it back to the operator role.
        /// </summary>
        private string User = "操作员";
        private string ch1_oldcode = "";
        private string ch1ipaddress, ch2ipaddress, ch3ipaddress, ch4ipaddress;
        /// <summary>
        /// Per-channel flags from the CHn_AutoConnect settings. A missing key converts to false, so
        /// reconnect is off unless it is configured.
        /// </summary>
        private bool ch1AutoConnect, ch2AutoConnect, ch3AutoConnect, ch4AutoConnect;
        /// <summary>
        /// Counts consecutive NG ticks per channel in timer_yiqiRun_Tick. Each counter goes back to
        /// 0 as soon as its channel reports running.
        /// </summary>
        private int ch1ReconnectCount, ch2ReconnectCount, ch3ReconnectCount, ch4ReconnectCount;
        /// <summary>
        /// Last box filled by UpdateCodeBox, 1 to 4, or 0 before any fill. It picks the next box
        /// once all four hold text.
        /// </summary>
        private int lastUseCodebox;
        /// <summary>
        /// Serialises every WriteSingleRegister call on HCPLC_client. Writes come from the UI
        /// thread and from several Task.Run workers, and they share this one client.
        /// </summary>
        private readonly object plcLock = new object();
        /// <summary>
        /// Modbus TCP client to the PLC. It is created once and connected in the constructor, and
        /// each write first checks Connected.
        /// </summary>
        private ModbusClient HCPLC_client;
        private LL28Client LL28CH1client, LL28CH2client, LL28CH3client, LL28CH4client;
        /// <summary>
        /// TCP scanner clients for channels 1 and 2. They stay null unless TcpSaoma_Enabled is
        /// true, which is why every user checks for null.
        /// </summary>
        private SaomaClient saomaClient1, saomaClient2;
        /// <summary>
        /// Production counts fed only by bt_test_Click in this form, and sent on by
        /// UploadProductionData.
        /// </summary>
        private Production m_production = new Production();
        /// <summary>
        /// Click counter used by bt_test_Click to choose between an OK and an NG count.
        /// </summary>
        private int testCount;
        private bool tcpSaoma_Enabled;
        /// <summary>
        /// When true, key presses reaching the form are also collected as scanner input;
        /// chk_SaomaFocus sets it.
        /// </summary>
        private bool monitorAllInput;
        /// <summary>
        /// Time of the previous key seen by ProcessKeyPress. Its default is DateTime.MinValue, so
        /// the first key always starts a fresh buffer.
        /// </summary>
        private DateTime lastKeyTime;
        /// <summary>
        /// Longest gap, in milliseconds, between two keys of one scan. A slower key drops what was
        /// typed before it.
        /// </summary>
        private int timeoutMs = 100;
        /// <summary>
        /// Characters of the scan in progress; ProcessKeyPress empties it on Enter or after a gap
        /// longer than timeoutMs.
        /// </summary>
        private StringBuilder codeBuff = new StringBuilder();

        /// <summary>
        /// Native MES initialisation. len carries the capacity of the message buffer, and
        /// HQMES_Init sets both to 102400.
        /// </summary>
        [DllImport("MESHelper", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MesInit(MESBackFunc callback, ref int hMes, StringBuilder message, ref int len);

        /// <summary>
        /// Native MES start call for a serial number, action and tool. Like the other imports it
        /// uses the Cdecl convention and a StringBuilder for returned text.
        /// </summary>
        [DllImport("MESHelper", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MesStart(int hMes, string SN, string ActionName, string toolName, StringBuilder info, ref int len);

        /// <summary>
        /// Native MES end call that takes the serial number and its type, action, tool, error code
        /// and a data string, and returns text in info.
        /// </summary>
        [DllImport("MESHelper", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MesEnd2(int hMes, string SN, string SNType, string ActionName, string Tools, string ErrorCode, string AllData, StringBuilder info, ref int len);

        /// <summary>
        /// Win32 call used by FlushMemory. Passing -1 for both sizes asks Windows to trim the
        /// process working set.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize);

        /// <summary>
        /// Order matters in the constructor. InitializeComponent must create the controls before
        /// the settings fill them, and the length boxes must hold text before the TCP scanners copy
        /// their code lengths from them.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            // Published before any timer or handler can run, so static code can reach this window
            // through f1.
            f1 = this;
            NameValueCollection settings = ConfigurationManager.AppSettings;
            // Convert.ToBoolean returns false for a missing key but throws FormatException for
            // text other than True or False, which would stop the window from opening.
            MESswitch = Convert.ToBoolean(settings["MESswitch"]);
            m_ActionName = settings["ActionName"];
            m_Tools = settings["Tools"];
            m_LINE = settings["LINE"];
            ch1ipaddress = settings["CH1_IP"];
            ch2ipaddress = settings["CH2_IP"];
            ch3ipaddress = settings["CH3_IP"];
            ch4ipaddress = settings["CH4_IP"];
            ch1AutoConnect = Convert.ToBoolean(settings["CH1_AutoConnect"]);
            ch2AutoConnect = Convert.ToBoolean(settings["CH2_AutoConnect"]);
            ch3AutoConnect = Convert.ToBoolean(settings["CH3_AutoConnect"]);
            ch4AutoConnect = Convert.ToBoolean(settings["CH4_AutoConnect"]);
            tcpSaoma_Enabled = Convert.ToBoolean(settings["TcpSaoma_Enabled"]);
            // Parallel arrays so one loop handles all four channels: index 0 is CH1, index 3 is
            // CH4.
            UITextBox[] codeLengths = { tb_CH1codeLeng, tb_CH2codeLeng, tb_CH3codeLeng, tb_CH4codeLeng };
            SerialPort[] serialPorts = { SerialPort_CH1Saoma, SerialPort_CH2Saoma, SerialPort_CH3Saoma, SerialPort_CH4Saoma };
            for (int i = 0; i < 4; i++)
            {
                // Each length box holds the expected code length as text. The scan handlers
                // compare it as a string with the code's length after trimming, so "12" matches a
                // 12-character code.
                codeLengths[i].Text = settings["CH" + (i + 1) + "_CodeLength"];
                string portName = settings["CH" + (i + 1) + "_SerialPort"];
                // A channel with no port configured keeps its serial port closed and is skipped.
                if (string.IsNullOrEmpty(portName))
                    continue;
                // A port that fails to open is logged, and startup goes on with the other
                // channels.
                try
                {
                    serialPorts[i].PortName = portName;
                    serialPorts[i].Open();
                }
                catch (Exception ex)
                {
                    mxlLog.Instance.Error("CH" + (i + 1) + "串口扫码枪 " + portName + " 打开失败", ex);
                }
            }
            // The label text also serves as the MES offline flag, because timer1_Tick compares
            // against this exact string.
            lb_MESswitch.Text = MESswitch ? "MES在线" : "MES离线";

            // A missing PLC_Port converts to 0. A connection failure below is only logged, so
            // every later write is guarded by HCPLC_client.Connected.
            HCPLC_client = new ModbusClient(settings["PLC_IP"], Convert.ToInt32(settings["PLC_Port"]));
            try
            {
                HCPLC_client.Connect();
            }
            catch (Exception ex)
            {
                mxlLog.Instance.Error("PLC连接失败", ex);
            }

            // A tester that is down now shows NG and is retried by timer_yiqiRun_Tick.
            LL28CH1client = new LL28Client();
            LL28CH2client = new LL28Client();
            LL28CH3client = new LL28Client();
            LL28CH4client = new LL28Client();
            // Connect and Start run for all four channels even when an address is empty; the
            // channel then stays not running and shows NG on the next status tick.
            LL28CH1client.Connect(ch1ipaddress);
            LL28CH2client.Connect(ch2ipaddress);
            LL28CH3client.Connect(ch3ipaddress);
            LL28CH4client.Connect(ch4ipaddress);
            LL28CH1client.Start();
            LL28CH2client.Start();
            LL28CH3client.Start();
            LL28CH4client.Start();

            // The TCP scanners are started by timer_SaomaStart.
            if (tcpSaoma_Enabled)
            {
                // Ports go through Convert.ToInt32, so a missing key gives port 0 and non-numeric
                // text throws in the constructor.
                saomaClient1 = new SaomaClient(settings["Saoma1_IP"], Convert.ToInt32(settings["Saoma1_Port"]));
                saomaClient2 = new SaomaClient(settings["Saoma2_IP"], Convert.ToInt32(settings["Saoma2_Port"]));
                // Copies the length from the boxes the loop above filled. Non-numeric text there
                // throws FormatException here, and an empty string does the same.
                saomaClient1.codeLength = Convert.ToInt32(tb_CH1codeLeng.Text);
                saomaClient2.codeLength = Convert.ToInt32(tb_CH2codeLeng.Text);
                // CodeReceived may be raised off the UI thread. BeginInvoke queues the box update
                // without blocking the scanner, and setting the text then runs CH1Code_TextChanged
                // for validation.
                saomaClient1.CodeReceived += code => BeginInvoke(new Action(() => tb_CH1Code.Text = code));
                saomaClient2.CodeReceived += code => BeginInvoke(new Action(() => tb_CH2Code.Text = code));
            }
        }

        /// <summary>
        /// MES initialisation waits for Load so its message box appears over a window that exists.
        /// With MES off, ruzhan is never called from the code handlers.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            if (MESswitch)
            {
                HQMES_Init();
            }
        }

        /// <summary>
        /// Sets the label's text, and its colour when one is given, on the UI thread.
        /// </summary>
        private void SetLabelText(Label label, string text, Color? color)
        {
            // Called from Task.Run workers. Invoke runs the same method again on the UI thread and
            // blocks the caller until the label is updated; a null colour leaves ForeColor
            // unchanged.
            if (label.InvokeRequired)
            {
                label.Invoke(new Action(() => SetLabelText(label, text, color)));
                return;
            }
            label.Text = text;
            if (color.HasValue)
            {
                label.ForeColor = color.Value;
            }
        }

        /// <summary>
        /// Appends the message to the box as a new line, on the UI thread.
        /// </summary>
        private void SetUITextBox(UITextBox textBox, string message)
        {
            // Same marshalling as SetLabelText. The text is appended with a line break rather than
            // replaced, so earlier messages stay until timer_ClearMainMessage clears the box.
            if (textBox.InvokeRequired)
            {
                textBox.Invoke(new Action(() => SetUITextBox(textBox, message)));
                return;
            }
            textBox.AppendText(message + Environment.NewLine);
        }

        /// <summary>
        /// Sends the production counts as one JSON line to the production board server.
        /// </summary>
        private void UploadProductionData(int total, int ok, int ng, double okRate)
        {
            // Every failure is logged here and not rethrown, including a missing IPv4 address from
            // GetLocalIPv4, a bad port setting or a refused connection.
            try
            {
                // One flat JSON object per call. The local IPv4 and line name identify the
                // station, and the time is local time to the second.
                string json = JsonConvert.SerializeObject(new
                {
                    IP = GetLocalIPv4(),
                    LINE = m_LINE,
                    Total = total,
                    OK = ok,
                    NG = ng,
                    OKRate = okRate,
                    DateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                });
                NameValueCollection settings = ConfigurationManager.AppSettings;
                // A new TCP connection is made for every upload. The connection closes when the
                // using blocks dispose the writer and client, which also flushes the line.
                using (TcpClient client = new TcpClient(settings["ProductionServer_IP"], Convert.ToInt32(settings["ProductionServer_Port"])))
                using (StreamWriter writer = new StreamWriter(client.GetStream()))
                {
                    writer.WriteLine(json);
                }
            }
            catch (Exception ex)
            {
                mxlLog.Instance.Error("产量数据上传失败", ex);
            }
        }

        /// <summary>
        /// Starts the TCP scanner of a slot when it is not running; restart stops it first. Only
        /// slots 1 and 2 have a TCP scanner.
        /// </summary>
        private void Slot_SaomaStart(int slot, bool restart)
        {
            // Slots 3 and 4 map to null and return at once; they are served only by serial or
            // keyboard input.
            SaomaClient client = slot == 1 ? saomaClient1 : slot == 2 ? saomaClient2 : null;
            if (!tcpSaoma_Enabled || client == null)
            {
                return;
            }
            // A restart stops the client first, so the isRunning check below then starts it again.
            if (restart)
            {
                client.Stop();
            }
            // Without restart this only starts a stopped client. timer_SaomaStart_Tick relies on
            // that to bring a dropped scanner back without disturbing a running one.
            if (!client.isRunning)
            {
                client.Start();
            }
        }

        /// <summary>
        /// Turns a hex string such as "0A FF" into bytes. Spaces are removed first, so "0AFF" gives
        /// the same { 0x0A, 0xFF }.
        /// </summary>
        private static byte[] StrtoHexbyte(string hexstring)
        {
            hexstring = hexstring.Replace(" ", "");
            // Integer division sizes the array, so with an odd count of hex digits the final
            // single digit is not converted: "0AF" gives { 0x0A }.
            byte[] buff = new byte[hexstring.Length / 2];
            try
            {
                for (int i = 0; i < buff.Length; i++)
                {
                    buff[i] = Convert.ToByte(hexstring.Substring(i * 2, 2), 16);
                }
            }
            catch (Exception ex)
            {
                // Any pair that is not valid hex makes the whole conversion return null instead of
                // a partial array.
                return null;
            }
            return buff;
        }

        /// <summary>
        /// Each tick forces a full collection and working-set trim, then blanks all eight MES
        /// status labels while the station runs offline.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            FlushMemory();
            if (lb_MESswitch.Text == "MES离线")
            {
                lb_CH1MES_INstatus.Text = "";
                lb_CH2MES_INstatus.Text = "";
                lb_CH3MES_INstatus.Text = "";
                lb_CH4MES_INstatus.Text = "";

                lb_CH1MES_OUTstatus.Text = "";
                lb_CH2MES_OUTstatus.Text = "";
                lb_CH3MES_OUTstatus.Text = "";
                lb_CH4MES_OUTstatus.Text = "";
            }

        }

        /// <summary>
        /// Full blocking collection followed by a working-set trim. Its cost is paid on the UI
        /// thread each time timer1 ticks.
        /// </summary>
        public static void FlushMemory()
        {
            // GC 回收内存
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();

            // 收缩进程工作集
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Only attempted on Windows NT platforms, where the kernel32 import exists.
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
            }
        }

        //登录退化成操作员
        private void UserClear_Tick(object sender, EventArgs e)
        {
            // Drops a vendor login back to the operator role when UserClear fires. Admin and
            // operator logins are left alone.
            if (f1.lb_User.Text == "厂商")
            {

                lb_User.Text = "操作员";
                User = "操作员";
            }


        }

        /// <summary>
        /// Only the vendor and admin roles may edit the code-length boxes. Because this reacts to
        /// text changes, any change of role text updates the boxes at once.
        /// </summary>
        private void Admin_TextChanged(object sender, EventArgs e)
        {
            if (lb_User.Text == "厂商" || lb_User.Text == "管理员")
            {
                tb_CH1codeLeng.Enabled = true;
                tb_CH2codeLeng.Enabled = true;
                tb_CH3codeLeng.Enabled = true;
                tb_CH4codeLeng.Enabled = true;
            }
            else
            {
                tb_CH1codeLeng.Enabled = false;
                tb_CH2codeLeng.Enabled = false;
                tb_CH3codeLeng.Enabled = false;
                tb_CH4codeLeng.Enabled = false;
            }
        }

        /// <summary>
        /// A vendor login starts a 600000 ms timer, 10 minutes, after which UserClear_Tick drops
        /// the role to operator.
        /// </summary>
        private void Admin_TabIndexChanged(object sender, EventArgs e)
        {
            if (lb_User.Text == "厂商")
            {
                UserClear.Interval = 600000;
                UserClear.Start();
            }
        }

        /// <summary>
        /// Clearing the box sets the text to empty, so CH1Code_TextChanged returns at once without
        /// a PLC write. "##" marks the MES entry status as reset.
        /// </summary>
        private void bt_code1clear_Click(object sender, EventArgs e)
        {
            //清除条码
            tb_CH1Code.Text = "";
            ch1_oldcode = "";
            lb_CH1MES_INstatus.Text = "##";
        }

        private void bt_code2clear_Click(object sender, EventArgs e)
        {
            //清除条码
            tb_CH2Code.Text = "";
            ch1_oldcode = "";
            lb_CH2MES_INstatus.Text = "##";
        }

        private void bt_code3clear_Click(object sender, EventArgs e)
        {
            //清除条码
            tb_CH3Code.Text = "";
            ch1_oldcode = "";
            lb_CH3MES_INstatus.Text = "##";

        }

        private void bt_code4clear_Click(object sender, EventArgs e)
        {
            //清除条码
            tb_CH4Code.Text = "";
            ch1_oldcode = "";
            lb_CH4MES_INstatus.Text = "##";
        }

        //打开窗体
        public void OpenForm(Form frm, bool isStatic = false)
        {
            // When a form with the same Name is already open, the existing one is shown and
            // brought forward. The new instance passed in is disposed, so callers must not use frm
            // after this call.
            if (frm == null) return;
            //判断是否 是重复打开的窗体
            foreach (Form item in Application.OpenForms)
            {
                if (item.Name == frm.Name)
                {
                    item.Activate();
                    item.Show();
                    frm.Dispose();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    return;
                }
            }
            // Only a form not yet open reaches this point; it is shown modeless and centred on the
            // screen.
            frm.StartPosition = FormStartPosition.CenterScreen;
            frm.Show();

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Polls the four LL28 clients on every tick. A running channel shows a green OK and resets
        /// its counter; a stopped one shows a red NG and, with auto-connect on, is fully restarted
        /// on every sixth NG tick.
        /// </summary>
        private void timer_yiqiRun_Tick(object sender, EventArgs e)
        {
            try
            {
                // Channel 1 
                if (LL28CH1client != null && LL28CH1client.isRunning)
                {
                    lb_CH1Communication_status.Text = "OK";
                    lb_CH1Communication_status.ForeColor = System.Drawing.Color.Green;
                    // Resetting here means a channel that recovers starts its count again from
                    // zero the next time it drops.
                    ch1ReconnectCount = 0; // 重置重连计数器
                }
                else
                {
                    lb_CH1Communication_status.Text = "NG";
                    lb_CH1Communication_status.ForeColor = System.Drawing.Color.Red;

                    if (ch1AutoConnect) // 自动重连状态检查
                    {
                        // Only consecutive NG ticks raise the count. On the 6th, 12th, 18th and so
                        // on it reaches a multiple of 6, which paces retries to one every six
                        // ticks.
                        ch1ReconnectCount++;
                        // 每6次计数尝试重连一次
                        if (ch1ReconnectCount % 6 == 0)
                        {
                            // Stop and Disconnect come first so Connect and Start open a fresh
                            // session to the configured address.
                            LL28CH1client?.Stop();
                            LL28CH1client?.Disconnect();

                            // 简单处理释放连接后尝试常规重连
                            LL28CH1client?.Connect(ch1ipaddress);
                            LL28CH1client?.Start();
                        }
                    }
                }

                // Channel 2
                if (LL28CH2client != null && LL28CH2client.isRunning)
                {
                    // Same OK, NG and retry rules as channel 1, with channel 2's address, flag and
                    // counter.
                    lb_CH2Communication_status.Text = "OK";
                    lb_CH2Communication_status.ForeColor = System.Drawing.Color.Green;
                    ch2ReconnectCount = 0;
                }
                else
                {
                    lb_CH2Communication_status.Text = "NG";
                    lb_CH2Communication_status.ForeColor = System.Drawing.Color.Red;

                    if (ch2AutoConnect)
                    {
                        ch2ReconnectCount++;
                        if (ch2ReconnectCount % 6 == 0)
                        {
                            LL28CH2client?.Stop();
                            LL28CH2client?.Disconnect();
                            LL28CH2client?.Connect(ch2ipaddress);
                            LL28CH2client?.Start();
                        }
                    }
                }

                // Channel 3
                if (LL28CH3client != null && LL28CH3client.isRunning)
                {
                    // Same OK, NG and retry rules as channel 1, with channel 3's address, flag and
                    // counter.
                    lb_CH3Communication_status.Text = "OK";
                    lb_CH3Communication_status.ForeColor = System.Drawing.Color.Green;
                    ch3ReconnectCount = 0;
                }
                else
                {
                    lb_CH3Communication_status.Text = "NG";
                    lb_CH3Communication_status.ForeColor = System.Drawing.Color.Red;

                    if (ch3AutoConnect)
                    {
                        ch3ReconnectCount++;
                        if (ch3ReconnectCount % 6 == 0)
                        {
                            LL28CH3client?.Stop();
                            LL28CH3client?.Disconnect();
                            LL28CH3client?.Connect(ch3ipaddress);
                            LL28CH3client?.Start();
                        }
                    }
                }

                // Channel 4
                if (LL28CH4client != null && LL28CH4client.isRunning)
                {
                    // Same OK, NG and retry rules as channel 1, with channel 4's address, flag and
                    // counter.
                    lb_CH4Communication_status.Text = "OK";
                    lb_CH4Communication_status.ForeColor = System.Drawing.Color.Green;
                    ch4ReconnectCount = 0;
                }
                else
                {
                    lb_CH4Communication_status.Text = "NG";
                    lb_CH4Communication_status.ForeColor = System.Drawing.Color.Red;

                    if (ch4AutoConnect)
                    {
                        ch4ReconnectCount++;
                        if (ch4ReconnectCount % 6 == 0)
                        {
                            LL28CH4client?.Stop();
                            LL28CH4client?.Disconnect();
                            LL28CH4client?.Connect(ch4ipaddress);
                            LL28CH4client?.Start();
                        }
                    }
                }
            }
            catch (OverflowException)
            {
                // 计数溢出时重置计数器
                ch1ReconnectCount = 0;
                ch2ReconnectCount = 0;
                ch3ReconnectCount = 0;
                ch4ReconnectCount = 0;
            }
        }

        /// <summary>
        /// Puts a keyboard-collected code into the first empty box, CH1 to CH4 in that order. When
        /// all four are full it overwrites them in turn, and each write runs that box's TextChanged
        /// validation.
        /// </summary>
        private void UpdateCodeBox(string CODE)
        {
            // 1. 尝试填充空的文本框
            if (string.IsNullOrEmpty(tb_CH1Code.Text))
            {
                // A fill records its box so the rotation below continues from it. Filling box 2
                // then box 3 leaves lastUseCodebox at 3.
                tb_CH1Code.Text = CODE;
                lastUseCodebox = 1;
            }
            else if (string.IsNullOrEmpty(tb_CH2Code.Text))
            {
                tb_CH2Code.Text = CODE;
                lastUseCodebox = 2;
            }
            else if (string.IsNullOrEmpty(tb_CH3Code.Text))
            {
                tb_CH3Code.Text = CODE;
                lastUseCodebox = 3;
            }
            else if (string.IsNullOrEmpty(tb_CH4Code.Text))
            {
                tb_CH4Code.Text = CODE;
                lastUseCodebox = 4;
            }
            // 2. 如果都有内容了，就轮询
            else
            {
                // Worked example: with lastUseCodebox 4, (4 % 4) + 1 gives 1, and with 0 before
                // any fill it also gives 1, so the value always stays in 1 to 4.
                lastUseCodebox = (lastUseCodebox % 4) + 1; // 轮询 1→2→3→4→1
                switch (lastUseCodebox)
                {
                    case 1:
                        tb_CH1Code.Text = CODE;
                        break;
                    case 2:
                        tb_CH2Code.Text = CODE;
                        break;
                    case 3:
                        tb_CH3Code.Text = CODE;
                        break;
                    case 4:
                        tb_CH4Code.Text = CODE;
                        break;
                }
            }
        }

        /// <summary>
        /// SerialPort raises DataReceived on a worker thread. The handler reads the bytes there and
        /// switches to the UI thread to check and store the code.
        /// </summary>
        private void SerialPort_CH1Saoma_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The 50 ms pause lets the rest of a scan arrive, so one read usually gets the
                // whole code rather than the first few bytes.
                Thread.Sleep(50);
                int n = SerialPort_CH1Saoma.BytesToRead;
                // A single byte is ignored, so a trailing terminator read on its own does not
                // produce an empty code.
                if (n > 1)
                {
                    byte[] buff = new byte[n];
                    SerialPort_CH1Saoma.Read(buff, 0, n);
                    // Invoke blocks this worker until the UI thread has handled the code, which
                    // keeps the box reads and writes below on the UI thread.
                    this.Invoke(new Action(() =>
                    {
                        // Only an exact CR LF pair is removed. A lone CR or LF, or spaces, stay in
                        // the code and change its length.
                        string CODE = System.Text.Encoding.Default.GetString(buff).Replace("\r\n", "");
                        string CODELENG = CODE.Length.ToString();
                        Console.WriteLine("扫码枪1串口收到:" + CODE);

                        // The length is compared as text with the trimmed box value. For a
                        // 10-character code, "10" must match the length box exactly.
                        if (CODELENG == tb_CH1codeLeng.Text.Trim())
                        {
                            // A repeat scan of the code already in this box is reported, not
                            // re-entered, so the PLC write is not repeated.
                            if (CODE != tb_CH1Code.Text)
                            {
                                tb_CH1Code.Text = CODE;
                            }
                            else
                            {
                                SetUITextBox(tb_CH1MainMessage, "CH1条形码输入重复");
                            }
                        }
                        else
                        {
                            SetUITextBox(tb_CH1MainMessage, "CH1当前条形码长度为" + CODE.Length.ToString() + " 所设置的条码长度为" + tb_CH1codeLeng.Text);
                        }
                        // Any bytes left after the read are dropped so they cannot start a partial
                        // next code.
                        SerialPort_CH1Saoma.DiscardInBuffer();
                    }));
                }
                else { return; }

            }
            catch (Exception ex)
            {
                // The stack trace is logged in the message text as well as passed as the
                // exception.
                mxlLog.Instance.Error("串口扫码枪1接收函数 异常 ,行号" + ex.StackTrace + " ", ex);
            }
        }

        /// <summary>
        /// Same read as CH1, with the same CR LF stripping, length check and repeat message, for
        /// CH2's port and boxes.
        /// </summary>
        private void SerialPort_CH2Saoma_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                Thread.Sleep(50);
                int n = SerialPort_CH2Saoma.BytesToRead;
                if (n > 1)
                {
                    byte[] buff = new byte[n];
                    SerialPort_CH2Saoma.Read(buff, 0, n);
                    this.Invoke(new Action(() =>
                    {
                        string CODE = System.Text.Encoding.Default.GetString(buff).Replace("\r\n", "");
                        string CODELENG = CODE.Length.ToString();
                        Console.WriteLine("扫码枪2串口收到:" + CODE);

                        if (CODELENG == tb_CH2codeLeng.Text.Trim())
                        {
                            if (CODE != tb_CH2Code.Text)
                            {
                                tb_CH2Code.Text = CODE;

                            }
                            else
                            {
                                SetUITextBox(tb_CH2MainMessage, "CH2条形码输入重复");
                            }
                        }
                        else
                        {
                            SetUITextBox(tb_CH2MainMessage, "CH2当前条形码长度为" + CODE.Length.ToString() + " 所设置的条码长度为" + tb_CH2codeLeng.Text);
                        }
                        SerialPort_CH2Saoma.DiscardInBuffer();
                    }));
                }
                else { return; }

            }
            catch (Exception ex)
            {
                mxlLog.Instance.Error("CH2串口扫码枪接收函数 异常 ,行号" + ex.StackTrace + " ", ex);
            }
        }



        //CH3扫描到条码
        private void SerialPort_CH3Saoma_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // CH3 is stricter than CH1 and CH2 in how it cleans and rejects codes, and it silently
            // drops any code already in any of the four boxes.
            try
            {
                Thread.Sleep(50);
                int n = SerialPort_CH3Saoma.BytesToRead;
                if (n > 1)
                {
                    byte[] buff = new byte[n];
                    SerialPort_CH3Saoma.Read(buff, 0, n);
                    this.Invoke(new Action(() =>
                    {
                        // Every space, CR and LF is removed wherever it sits, not only a trailing
                        // CR LF pair.
                        string CODE = System.Text.Encoding.Default.GetString(buff).Replace(" ", "").Replace("\r", "").Replace("\n", "");
                        Console.WriteLine("扫码枪3串口收到:" + CODE);
                        // A code already in any channel is discarded without a message, so one
                        // part cannot be entered on two channels.
                        if (CODE == tb_CH1Code.Text || CODE == tb_CH2Code.Text || CODE == tb_CH3Code.Text || CODE == tb_CH4Code.Text)
                        {
                            SerialPort_CH3Saoma.DiscardInBuffer();
                            return;
                        }
                        // A wrong length is also dropped without a message, unlike CH1 and CH2.
                        if (CODE.Length.ToString() == tb_CH3codeLeng.Text.Trim())
                        {
                            tb_CH3Code.Text = CODE;
                        }
                        else { }
                        // Clearing the input buffer here covers the accepted and the wrong-length
                        // cases; the duplicate case clears it before returning.
                        SerialPort_CH3Saoma.DiscardInBuffer();

                    }));
                }
                else { return; }
            }
            catch (Exception ex)
            {
                mxlLog.Instance.Error("串口扫码枪3接收函数 异常 ,行号" + ex.StackTrace + " ", ex);
            }

        }

        //CH4扫描到条码
        private void SerialPort_CH4Saoma_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Same cleaning and silent duplicate or length rejection as CH3, for CH4's port and
            // boxes.
            try
            {
                Thread.Sleep(50);
                int n = SerialPort_CH4Saoma.BytesToRead;
                if (n > 1)
                {
                    byte[] buff = new byte[n];
                    SerialPort_CH4Saoma.Read(buff, 0, n);
                    this.Invoke(new Action(() =>
                    {
                        string CODE = System.Text.Encoding.Default.GetString(buff).Replace(" ", "").Replace("\r", "").Replace("\n", "");
                        Console.WriteLine("扫码枪4串口收到:" + CODE);
                        if (CODE == tb_CH1Code.Text || CODE == tb_CH2Code.Text || CODE == tb_CH3Code.Text || CODE == tb_CH4Code.Text)
                        {
                            SerialPort_CH4Saoma.DiscardInBuffer();
                            return;
                        }
                        if (CODE.Length.ToString() == tb_CH4codeLeng.Text.Trim())
                        {
                            tb_CH4Code.Text = CODE;
                        }
                        else { }
                        SerialPort_CH4Saoma.DiscardInBuffer();

                    }));
                }
                else { return; }

            }
            catch (Exception ex)
            {
                mxlLog.Instance.Error("串口扫码枪1接收函数 异常 ,行号" + ex.StackTrace + " ", ex);
            }
        }

        /// <summary>
        /// Every change to the CH1 code box ends up here. A valid code goes to MES and then the
        /// PLC, or straight to the PLC with MES off; an invalid one is reported and cleared.
        /// </summary>
        private void CH1Code_TextChanged(object sender, EventArgs e)
        {
            // Empty text returns at once. This is what stops the clear at the end of this method
            // from re-entering the checks.
            if (!tb_CH1Code.Text.IsNullOrEmpty())
            {
                // A length box holding non-numeric text can never match, so every code is then
                // rejected as the wrong length.
                bool lengthCorrect = tb_CH1Code.Text.Length.ToString() == tb_CH1codeLeng.Text.Trim();
                // Compared with the other three boxes as they are right now. An empty box differs
                // from any non-empty code, so it never counts as a duplicate.
                bool notDuplicate = (tb_CH1Code.Text != tb_CH2Code.Text) &&
                                   (tb_CH1Code.Text != tb_CH3Code.Text) &&
                                   (tb_CH1Code.Text != tb_CH4Code.Text);

                // Both checks must hold. A failure takes the else branch, which reports the length
                // failure first and otherwise the duplicate.
                if (lengthCorrect && notDuplicate)
                {
                    Console.WriteLine("CH1Code_TextChanged()");
                    if (MESswitch)
                    {
                        // The code is read here, on the UI thread, before the box can change.
                        string code = tb_CH1Code.Text;
                        // The MES call can block, so it runs off the UI thread. Labels and
                        // messages below therefore go through the Invoke helpers.
                        Task.Run(() =>
                        {

                            // result.normal picks pass or fail, and result.msg is shown only on
                            // fail.
                            var result = ruzhan(code, m_ActionName, m_Tools);
                            if (result.normal)
                            {

                                SetLabelText(lb_CH1MES_INstatus, "PASS", Color.Green);
                                // When the PLC is down, no write is attempted and only the MES
                                // status label shows the result.
                                if (HCPLC_client.Connected)
                                {
                                    // The lock keeps this write from overlapping with writes from
                                    // other channels' tasks or from the UI thread on the shared
                                    // client.
                                    lock (plcLock)
                                    {
                                        try
                                        {
                                            // Holding register 10 belongs to CH1. The value 10
                                            // marks a pass, and 0 below marks a fail.
                                            HCPLC_client.WriteSingleRegister(10, 10);
                                            mxlLog.Instance.Info("CH1入站 PLC写入10");
                                        }
                                        catch (Exception ex)
                                        {
                                            mxlLog.Instance.Error("CH1入站 PLC写入10异常 ,行号" + ex.StackTrace + " ", ex);
                                        }
                                    }
                                }
                            }
                            else
                            {
                              
                                SetLabelText(lb_CH1MES_INstatus, "NG", Color.Red);
                                SetUITextBox(tb_CH1MainMessage, "CH1 入站NG:" + result.msg);//消息不清空还是要用
                                if (HCPLC_client.Connected)
                                {
                                    lock (plcLock)
                                    {
                                        try
                                        {
                                            HCPLC_client.WriteSingleRegister(10, 0);
                                            mxlLog.Instance.Info("CH1入站 PLC写入0");
                                        }
                                        catch (Exception ex)
                                        {
                                            mxlLog.Instance.Error("CH1入站 PLC写入0异常 ,行号" + ex.StackTrace + " ", ex);
                                        }
                                    }
                                }
                            }

                            // The OUT status label is blanked for each new code, whatever the
                            // entry result.
                            SetLabelText(lb_CH1MES_OUTstatus, "", null);

                        });
                    }
                    else
                    {
                        // With MES off, every valid code counts as a pass and is written on the UI
                        // thread, still under plcLock.
                        if (HCPLC_client.Connected)
                        {
                            lock (plcLock)
                            {
                                try
                                {
                                    HCPLC_client.WriteSingleRegister(10, 10);
                                    mxlLog.Instance.Info("CH1入站 PLC写入10");
                                }
                                catch (Exception ex)
                                {
                                    mxlLog.Instance.Error("CH1入站 PLC写入10异常 ,行号" + ex.StackTrace + " ", ex);
                                }
                            }
                        }
                    }

                }
                else
                {
                    // 清空或提示错误
                    if (!lengthCorrect)
                        SetUITextBox(tb_CH1MainMessage, $"[CH1]当前条码长度{tb_CH1Code.Text.Length},限定{tb_CH1codeLeng.Text}");
                    else if (!notDuplicate)
                        SetUITextBox(tb_CH1MainMessage, $"[CH1]当前条码重复");
                    // Clearing fires this handler again, and it returns at the empty-text check.
                    tb_CH1Code.Text = "";
                }
            }
        }


        /// <summary>
        /// Same flow as CH1Code_TextChanged for CH2, writing holding register 11.
        /// </summary>
        private void CH2Code_TextChanged(object sender, EventArgs e)
        {
            if (!tb_CH2Code.Text.IsNullOrEmpty())
            {

                // Same length and duplicate rules as CH1, checked against boxes 1, 3 and 4.
                bool lengthCorrect = tb_CH2Code.Text.Length.ToString() == tb_CH2codeLeng.Text.Trim();
                bool notDuplicate = (tb_CH2Code.Text != tb_CH1Code.Text) &&
                                    (tb_CH2Code.Text != tb_CH3Code.Text) &&
                                    (tb_CH2Code.Text != tb_CH4Code.Text);

                if (lengthCorrect && notDuplicate)
                {

                    Console.WriteLine("CH2Code_TextChanged()");
                    if (MESswitch)
                    {
                        string code = tb_CH2Code.Text;
                        Task.Run(() =>
                        {
                            var result = ruzhan(code, m_ActionName, m_Tools);
                            if (result.normal)
                            {
                                SetLabelText(lb_CH2MES_INstatus, "PASS", Color.Green);
                                if (HCPLC_client.Connected)
                                {
                                    lock (plcLock)
                                    {
                                        try
                                        {
                                            // Holding register 11 is CH2's pass or fail slot: 10
                                            // for pass, 0 for fail.
                                            HCPLC_client.WriteSingleRegister(11, 10);
                                            mxlLog.Instance.Info("CH2入站 PLC写入10");
                                        }
                                        catch (Exception ex)
                                        {
                                            mxlLog.Instance.Error("CH2入站 PLC写入10异常 ,行号" + ex.StackTrace + " ", ex);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                SetLabelText(lb_CH2MES_INstatus, "NG", Color.Red);
                                SetUITextBox(tb_CH2MainMessage, "CH2 入站NG:" + result.msg);//消息不清空还是要用
                                if (HCPLC_client.Connected)
                                {
                                    lock (plcLock)
                                    {
                                        try
                                        {

                                            HCPLC_client.WriteSingleRegister(11, 0);
                                            mxlLog.Instance.Info("CH2入站 PLC写入0");
                                        }
                                        catch (Exception ex)
                                        {
                                            mxlLog.Instance.Error("CH2入站 PLC写入0异常 ,行号" + ex.StackTrace + " ", ex);
                                        }
                                    }
                                }
                            }

                            SetLabelText(lb_CH2MES_OUTstatus, "", null);
                        });
                    }
                    else
                    {
                        if (HCPLC_client.Connected)
                        {
                            lock (plcLock)
                            {
                                try
                                {

                                    HCPLC_client.WriteSingleRegister(11, 10);
                                    mxlLog.Instance.Info("CH2入站 PLC写入10");
                                }
                                catch (Exception ex)
                                {
                                    mxlLog.Instance.Error("CH2入站 PLC写入10异常 ,行号" + ex.StackTrace + " ", ex);
                                }
                            }

                        }
                    }

                }
                else
                {
                    // 清空或提示错误
                    if (!lengthCorrect)
                        SetUITextBox(tb_CH2MainMessage, $"[CH2]当前条码长度{tb_CH2Code.Text.Length},限定{tb_CH2codeLeng.Text}");
                    else if (!notDuplicate)
                        SetUITextBox(tb_CH2MainMessage, $"[CH2]当前条码重复");
                    tb_CH2Code.Text = "";
                }
            }
        }
        /// <summary>
        /// Same flow as CH1Code_TextChanged for CH3, writing holding register 12. Its messages are
        /// appended to the CH1 message box.
        /// </summary>
        private void CH3Code_TextChanged(object sender, EventArgs e)
        {
            if (!tb_CH3Code.Text.IsNullOrEmpty())
            {
                bool lengthCorrect = tb_CH3Code.Text.Length.ToString() == tb_CH3codeLeng.Text.Trim();
                bool notDuplicate = (tb_CH3Code.Text != tb_CH1Code.Text) &&
                                    (tb_CH3Code.Text != tb_CH2Code.Text) &&
                                    (tb_CH3Code.Text != tb_CH4Code.Text);
                if (lengthCorrect && notDuplicate)
                {
                    Console.WriteLine("CH3Code_TextChanged()");
                    if (MESswitch)
                    {
                        string code = tb_CH3Code.Text;
                        Task.Run(() =>
                        {


                            var result = ruzhan(code, m_ActionName, m_Tools);
                            if (result.normal)
                            {
                                SetLabelText(lb_CH3MES_INstatus, "PASS", Color.Green);
                                if (HCPLC_client.Connected)
                                {
                                    lock (plcLock)
                                    {
                                        try
                                        {
                                            // Holding register 12 is CH3's pass or fail slot: 10
                                            // for pass, 0 for fail.
                                            HCPLC_client.WriteSingleRegister(12, 10);
                                            mxlLog.Instance.Info("CH3入站 PLC写入10");
                                        }
                                        catch (Exception ex)
                                        {
                                            mxlLog.Instance.Error("CH3入站 PLC写入10异常 ,行号" + ex.StackTrace + " ", ex);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                SetLabelText(lb_CH3MES_INstatus, "NG", Color.Red);
                                SetUITextBox(tb_CH1MainMessage, "CH3 入站NG:" + result.msg);//消息不清空还是要用
                                if (HCPLC_client.Connected)
                                {
                                    lock (plcLock)
                                    {
                                        try
                                        {
                                            HCPLC_client.WriteSingleRegister(12, 0);
                                            mxlLog.Instance.Info("CH3入站 PLC写入0");
                                        }
                                        catch (Exception ex)
                                        {
                                            mxlLog.Instance.Error("CH3入站 PLC写入0异常 ,行号" + ex.StackTrace + " ", ex);
                                        }
                                    }
                                }
                            }

                            SetLabelText(lb_CH3MES_OUTstatus, "", null);
                        });
                    }
                    else
                    {
                        if (HCPLC_client.Connected)
                        {
                            lock (plcLock)
                            {
                                try
                                {
                                    HCPLC_client.WriteSingleRegister(12, 10);
                                    mxlLog.Instance.Info("CH3入站 PLC写入10");
                                }
                                catch (Exception ex)
                                {
                                    mxlLog.Instance.Error("CH3入站 PLC写入10异常 ,行号" + ex.StackTrace + " ", ex);
                                }
                            }

                        }
                    }

                }
                else
                {
                    // 清空或提示错误
                    if (!lengthCorrect)
                        SetUITextBox(tb_CH1MainMessage, $"[CH3]当前条码长度{tb_CH3Code.Text.Length},限定{tb_CH3codeLeng.Text}");
                    else if (!notDuplicate)
                        SetUITextBox(tb_CH1MainMessage, $"[CH3]当前条码重复");
                    tb_CH3Code.Text = "";
                }
            }
        }

        /// <summary>
        /// Same flow as CH1Code_TextChanged for CH4, writing holding register 13. Its messages are
        /// appended to the CH2 message box.
        /// </summary>
        private void CH4Code_TextChanged(object sender, EventArgs e)
        {
            if (!tb_CH4Code.Text.IsNullOrEmpty())
            {
                bool lengthCorrect = tb_CH4Code.Text.Length.ToString() == tb_CH4codeLeng.Text.Trim();
                bool notDuplicate = (tb_CH4Code.Text != tb_CH1Code.Text) &&
                                    (tb_CH4Code.Text != tb_CH2Code.Text) &&
                                    (tb_CH4Code.Text != tb_CH3Code.Text);
                if (lengthCorrect && notDuplicate)
                {
                    Console.WriteLine("CH4Code_TextChanged()");
                    if (MESswitch)
                    {
                        string code = tb_CH4Code.Text;
                        Task.Run(() =>
                        {

                            var result = ruzhan(code, m_ActionName, m_Tools);
                            if (result.normal)
                            {
                                SetLabelText(lb_CH4MES_INstatus, "PASS", Color.Green);
                                if (HCPLC_client.Connected)
                                {
                                    lock (plcLock)
                                    {
                                        try
                                        {
                                            // Holding register 13 is CH4's pass or fail slot: 10
                                            // for pass, 0 for fail.
                                            HCPLC_client.WriteSingleRegister(13, 10);
                                            mxlLog.Instance.Info("CH4入站 PLC写入10");
                                        }
                                        catch (Exception ex)
                                        {
                                            mxlLog.Instance.Error("CH4入站 PLC写入10异常 ,行号" + ex.StackTrace + " ", ex);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                SetLabelText(lb_CH4MES_INstatus, "NG", Color.Red);
                                SetUITextBox(tb_CH2MainMessage, "CH4 入站NG:" + result.msg);//消息不清空还是要用
                                if (HCPLC_client.Connected)
                                {
                                    lock (plcLock)
                                    {
                                        try
                                        {
                                            HCPLC_client.WriteSingleRegister(13, 0);
                                            mxlLog.Instance.Info("CH4入站 PLC写入0");
                                        }
                                        catch (Exception ex)
                                        {
                                            mxlLog.Instance.Error("CH4入站 PLC写入0异常 ,行号" + ex.StackTrace + " ", ex);
                                        }
                                    }
                                }
                            }

                            SetLabelText(lb_CH4MES_OUTstatus, "", null);
                        });
                    }
                    else
                    {
                        if (HCPLC_client.Connected)
                        {
                            lock (plcLock)
                            {
                                try
                                {
                                    HCPLC_client.WriteSingleRegister(13, 10);
                                    mxlLog.Instance.Info("CH4入站 PLC写入10");
                                }
                                catch (Exception ex)
                                {
                                    mxlLog.Instance.Error("CH4入站 PLC写入10异常 ,行号" + ex.StackTrace + " ", ex);
                                }
                            }

                        }
                    }

                }
                else
                {
                    // 清空或提示错误
                    if (!lengthCorrect)
                        SetUITextBox(tb_CH2MainMessage, $"[CH4]当前条码长度{tb_CH4Code.Text.Length},限定{tb_CH4codeLeng.Text}");
                    else if (!notDuplicate)
                        SetUITextBox(tb_CH2MainMessage, $"[CH4]当前条码重复");
                    // Clearing fires this handler again, and it returns at the empty-text check.
                    tb_CH4Code.Text = "";
                }
            }
        }

        //clear

        private void tb_CH1MainMessage_TextChanged(object sender, EventArgs e)
        {
            // Stop then Start restarts the countdown, so the boxes are cleared only after a full
            // interval with no new message.
            timer_ClearMainMessage.Stop();
            timer_ClearMainMessage.Start();
        }

        private void tb_CH2MainMessage_TextChanged(object sender, EventArgs e)
        {
            timer_ClearMainMessage.Stop();
            timer_ClearMainMessage.Start();
        }

        /// <summary>
        /// One shared timer clears both message boxes together. A message in either box keeps both
        /// visible until things go quiet.
        /// </summary>
        private void timer_ClearMainMessage_Tick(object sender, EventArgs e)
        {
            timer_ClearMainMessage.Stop();
            tb_CH1MainMessage.Clear();
            tb_CH2MainMessage.Clear();
        }

        /// <summary>
        /// Feeds a fixed pattern into the production counts and uploads the totals after every
        /// click.
        /// </summary>
        private void bt_test_Click(object sender, EventArgs e)
        {
            testCount++;
            // Clicks 1, 11, 21 and so on count as NG, and the other nine in each ten as OK. After
            // 10 clicks the totals are 10, 9 OK and 1 NG.
            if (testCount % 10 == 1)
            {
                m_production.AddNG();
            }
            else
            {
                m_production.AddOK();
            }
            // The upload runs on the UI thread and opens a TCP connection each time, so a slow
            // server delays the click.
            UploadProductionData(m_production.GetTotal(), m_production.GetOK(), m_production.GetNG(), m_production.GetOKRate());
        }

        /// <summary>
        /// Copies an edited CH1 length to the running TCP scanner. The null check covers calls
        /// before the constructor creates the client; the constructor copies the length itself
        /// afterwards.
        /// </summary>
        private void tb_CH1codeLeng_TextChanged(object sender, EventArgs e)
        {
            // Text that is not a whole number leaves the scanner's length as it was.
            if (tcpSaoma_Enabled && saomaClient1 != null && !tb_CH1codeLeng.Text.IsNullOrEmpty() && int.TryParse(tb_CH1codeLeng.Text, out int length))
            {
                saomaClient1.codeLength = length;
            }

        }

        /// <summary>
        /// Same as the CH1 handler for the CH2 length box and TCP scanner; non-numeric text leaves
        /// the scanner's length unchanged.
        /// </summary>
        private void tb_CH2codeLeng_TextChanged(object sender, EventArgs e)
        {
            if (tcpSaoma_Enabled && saomaClient2 != null && !tb_CH2codeLeng.Text.IsNullOrEmpty() && int.TryParse(tb_CH2codeLeng.Text, out int length))
            {
                saomaClient2.codeLength = length;
            }
        }

        /// <summary>
        /// Calls all four slots every tick. Slots 3 and 4 return at once, and slots 1 and 2 start
        /// only if not running, so this brings dropped TCP scanners back.
        /// </summary>
        private void timer_SaomaStart_Tick(object sender, EventArgs e)
        {
            Slot_SaomaStart(1, false);
            Slot_SaomaStart(2, false);
            Slot_SaomaStart(3, false);
            Slot_SaomaStart(4, false);
        }

        /// <summary>
        /// Updates the clock label to the local time with a 24-hour clock and seconds.
        /// </summary>
        private void timer_nowTime_Tick(object sender, EventArgs e)
        {
            string formattedTime = DateTime.Now.ToString("HH:mm:ss");
            lb_NowTime.Text = formattedTime;
        }

        /// <summary>
        /// Returns the first IPv4 address the host name resolves to. IPv6 entries are skipped, and
        /// with no IPv4 address it throws.
        /// </summary>
        private string GetLocalIPv4()
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            // The exception reaches UploadProductionData's catch, so that upload is logged as
            // failed rather than sent.
            throw new Exception("No IPv4 address found.");
        }

        /// <summary>
        /// Routes key presses into the scan buffer. For a UITextBox sender, or with monitorAllInput
        /// on, the key is marked handled, so typed characters are kept out of the box and the code
        /// arrives through UpdateCodeBox.
        /// </summary>
        private void tb_CHxCode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (monitorAllInput || sender is UITextBox)
            {
                ProcessKeyPress(e.KeyChar);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds a scan from fast keys. Keys less than 100 ms apart accumulate, a longer gap
        /// starts over, and CR or LF submits the trimmed buffer to UpdateCodeBox.
        /// </summary>
        private void ProcessKeyPress(char keyChar)
        {

            // Example: a scanner sending "AB12" then Enter at 10 ms intervals keeps its buffer. A
            // person pausing 300 ms between keys loses what came before the pause.
            if ((DateTime.Now - lastKeyTime).TotalMilliseconds > timeoutMs)
            {
                codeBuff.Clear();
            }
            // Stamped after the gap check, so every key, including Enter, restarts the 100 ms
            // window.
            lastKeyTime = DateTime.Now;

            // Either line ending submits. With CR LF, the LF arrives to an empty buffer and is
            // ignored because it trims to nothing.
            if (keyChar == '\r' || keyChar == '\n')
            {
                string scanned = codeBuff.ToString().Trim();
                if (!string.IsNullOrEmpty(scanned))
                {
                    // Empty or whitespace-only buffers are dropped so a bare Enter never fills a
                    // box.
                    UpdateCodeBox(scanned);
                }
                codeBuff.Clear();
            }
            else
            {
                codeBuff.Append(keyChar);
            }
        }
        /// <summary>
        /// Form-level path for scan input while monitorAllInput is on. The base call still runs, so
        /// any KeyPress subscribers on the form see the key after it is collected.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (monitorAllInput)
            {
                ProcessKeyPress(e.KeyChar);
                e.Handled = true;
            }
            // Called in both cases so normal form key handling is unchanged when monitoring is
            // off.
            base.OnKeyPress(e);
        }

        /// <summary>
        /// Turning monitoring on moves focus to the form so scanner keys reach OnKeyPress instead
        /// of a text box.
        /// </summary>
        private void chk_SaomaFocus_CheckedChanged(object sender, EventArgs e)
        {
            monitorAllInput = chk_SaomaFocus.Checked;
            if (monitorAllInput)
            {
                this.Focus();
            }
        }

        /// <summary>
        /// Callback handed to MesInit. It ignores the text it receives and returns 0.
        /// </summary>
        public static int WriteLogFile(StringBuilder data)
        {
            return 0;
        }
        /// <summary>
        /// Initialises the MES library once per process. It returns true when a handle already
        /// exists or MesInit returns 0, and false after a failed attempt, which leaves hMes at 0 so
        /// a later call can try again.
        /// </summary>
        public static bool HQMES_Init()
        {
            // The buffer capacity and len start equal, so MesInit is told exactly how much room
            // the message buffer has.
            int len = 102400; //单个json长度=102.4kb
            StringBuilder message = new StringBuilder(len);
            // A non-zero handle means an earlier call succeeded, and the else branch returns true
            // without calling native code.
            if (hMes == 0)
            {
                // Assigning the static field before the call keeps the delegate reachable for as
                // long as the native library may call it.
                tempFunc = WriteLogFile;
                if (MesInit(tempFunc, ref hMes, message, ref len) == 0)
                {
                    // On success the message is parsed as a JSON object. An H_MSG value is shown
                    // in the success box, and an empty string is shown when the key is absent.
                    JObject jo = (JObject)JsonConvert.DeserializeObject(message.ToString());
                    string h_msg = jo.GetValue("H_MSG") == null ? "" : jo.GetValue("H_MSG").ToString();
                    System.Windows.Forms.MessageBox.Show("初始化链接MES 成功 ！MEShelper版本：" + h_msg);
                    return true;
                }
                else
                {
                    // Resets the handle in case MesInit wrote to it before failing, so hMes stays
                    // 0 and the next call retries.
                    hMes = 0;
                    System.Windows.Forms.MessageBox.Show("初始化链接MES 失败！");
                    return false;
                }
            }
            else
            {
                return true;
            }

        }
    }
}
