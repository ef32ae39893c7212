/*
 * Drives a live Form1 against the device simulators of the shared Devices fixture, reaching
 * private fields, controls and timer handlers by reflection through the Station helpers. Each test
 * opens its own form, mostly with MES off, and disposes it at the end. Because every test here
 * belongs to one xUnit collection, they run one after another, so their writes to the shared PLC
 * registers and tester 1's restarts do not interfere.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SLC1_N;
using Xunit;
using static Station;

/// <summary>
/// The collection gives each test instance the one Devices object created for the whole run.
/// </summary>
[Collection("station")]
public class StationTests
{
    private readonly Devices devices;

    public StationTests(Devices devices)
    {
        this.devices = devices;
    }

    [Fact]
    public void Start_ShowsFourChannelsOperatorAndMesState()
    {
        // Resetting hMes to 0 makes start-up meet an uninitialised handle. The test expects
        // exactly one modal dialog to be closed, and hMes to be 1 afterwards.
        Form1.hMes = 0;
        Form1 form = null;
        Assert.Equal(1, CloseDialogs(() =>
        {
            form = new Form1();
            form.Show();
        }));
        using (form)
        {
            // Sorting by caption keeps the check independent of the order in which the designer
            // added the group boxes.
            GroupBox[] channels = form.Controls.OfType<GroupBox>().OrderBy(g => g.Text).ToArray();
            Assert.Equal(new[] { "CH1", "CH2", "CH3", "CH4" }, channels.Select(g => g.Text));
            for (int n = 1; n <= 4; n++)
                Assert.Same(channels[n - 1], Get<Control>(form, "tb_CH" + n + "Code").Parent);
            Assert.Equal("操作员", Text(form, "lb_User"));
            Assert.Equal("MES在线", Text(form, "lb_MESswitch"));
            Assert.Equal(1, Form1.hMes);
        }
    }

    [Fact]
    public void Clock_ShowsTimeOfDay()
    {
        using (Form1 form = Open(mes: false))
        {
            Tick(form, "timer_nowTime_Tick");
            Assert.Matches(@"^\d\d:\d\d:\d\d$", Text(form, "lb_NowTime"));
            // Parsing a time-only string yields that time today, so a fresh tick should differ
            // from now by only a few seconds.
            Assert.True(Math.Abs((DateTime.Parse(Text(form, "lb_NowTime")) - DateTime.Now).TotalSeconds) < 5);
        }
    }

    [Fact]
    public void Timer1_BlanksMesStatusOnlyWhileOffline()
    {
        string[] labels = Enumerable.Range(1, 4).SelectMany(n => new[] { "lb_CH" + n + "MES_INstatus", "lb_CH" + n + "MES_OUTstatus" }).ToArray();
        using (Form1 form = Open(mes: true))
        {
            foreach (string label in labels)
                Get<Label>(form, label).Text = "PASS";
            Tick(form, "timer1_Tick");
            Assert.All(labels, label => Assert.Equal("PASS", Text(form, label)));
            // Only the label text changes here, not the MESswitch field, so the test expects
            // timer1_Tick to judge offline state by the label.
            Get<Label>(form, "lb_MESswitch").Text = "MES离线";
            Tick(form, "timer1_Tick");
            Assert.All(labels, label => Assert.Equal("", Text(form, label)));
        }
    }

    [Fact]
    public void Roles_OnlyVendorAndAdminEditLengths_VendorDropsToOperator()
    {
        using (Form1 form = Open(mes: false))
        {
            Label user = Get<Label>(form, "lb_User");
            Timer userClear = Get<Timer>(form, "UserClear");
            Func<bool> lengthsEnabled = () => Enumerable.Range(1, 4).All(n => Get<Control>(form, "tb_CH" + n + "codeLeng").Enabled);

            // Setting lb_User's text alone is expected to switch the role, with no login call.
            user.Text = "管理员";
            Assert.True(lengthsEnabled());
            Assert.False(userClear.Enabled);

            user.Text = "厂商";
            Assert.True(lengthsEnabled());
            Assert.True(userClear.Enabled);
            // 600000 ms is 10 minutes, after which a vendor login falls back to operator.
            Assert.Equal(600000, userClear.Interval);

            Tick(form, "UserClear_Tick");
            Assert.Equal("操作员", user.Text);
            Assert.False(Enumerable.Range(1, 4).Any(n => Get<Control>(form, "tb_CH" + n + "codeLeng").Enabled));
        }
    }

    [Fact]
    public void ClearButtons_EmptyTheirCodeBoxAndMarkWaiting()
    {
        using (Form1 form = Open(mes: false))
        {
            string[] buttons = { "bt_code1clear", "bt_code2clear", "bt_code3clear", "bt_code4clear" };
            for (int n = 1; n <= 4; n++)
            {
                Get<Control>(form, "tb_CH" + n + "Code").Text = NewCode();
                Get<Button>(form, buttons[n - 1]).PerformClick();
                Assert.Equal("", Text(form, "tb_CH" + n + "Code"));
                Assert.Equal("##", Text(form, "lb_CH" + n + "MES_INstatus"));
            }
        }
    }

    [Fact]
    public void OpenForm_SameNameTwice_KeepsOneOpenForm()
    {
        using (Form1 form = Open(mes: false))
        using (Form first = new Form { Name = "Probe" })
        {
            Form second = new Form { Name = "Probe" };
            form.OpenForm(first);
            form.OpenForm(second);
            Assert.Single(Application.OpenForms.Cast<Form>(), f => f.Name == "Probe");
            // The second form with the same name is expected to be disposed rather than shown,
            // leaving the first as the only "Probe".
            Assert.True(second.IsDisposed);
        }
    }

    [Fact]
    public void TesterMonitor_OkWhileUp_NgWhenDown_ReconnectsOnSixthTick()
    {
        using (Form1 form = Open(mes: false))
        {
            // The timer is stopped so that ticks raised during WaitFor's DoEvents cannot change
            // the reconnect counter; only the explicit calls below tick.
            Get<Timer>(form, "timer_yiqiRun").Stop();
            Func<string> status = () =>
            {
                Tick(form, "timer_yiqiRun_Tick");
                return Text(form, "lb_CH1Communication_status");
            };
            WaitFor(() => status() == "OK");

            devices.StopTester1();
            WaitFor(() => status() == "NG");
            // StartTester1 returns only once port 502 listens, so any NG after this comes from the
            // form not reconnecting.
            devices.StartTester1();

            Set(form, "ch1AutoConnect", false);
            // With auto-connect off, twelve ticks must all stay NG: a reachable tester alone does
            // not restore the link.
            for (int i = 0; i < 12; i++)
                Assert.Equal("NG", status());

            Set(form, "ch1AutoConnect", true);
            Set(form, "ch1ReconnectCount", 0);
            // With the counter at 0, six ticks still show NG and the seventh shows OK, after which
            // the counter is back at 0.
            for (int i = 1; i <= 6; i++)
                Assert.Equal("NG", status());
            Assert.Equal("OK", status());
            Assert.Equal(0, Get<int>(form, "ch1ReconnectCount"));
        }
    }

    [Fact]
    public void KeyboardWedge_FillsFirstEmptyBox_RotatesWhenFull_DropsStaleKeys()
    {
        using (Form1 form = Open(mes: false))
        {
            Control box = Get<Control>(form, "tb_CH2Code");
            Type(box, "X");
            // The pause makes the lone "X" stale. Had it been joined to the first code, that code
            // would have 11 characters and a length message would appear, which the last assertion
            // rules out.
            System.Threading.Thread.Sleep(300);
            string[] codes = Enumerable.Range(0, 5).Select(i => NewCode()).ToArray();
            foreach (string code in codes)
                Type(box, code + "\r\n");
            // All keys go to tb_CH2Code, yet codes[0] to codes[3] fill CH1 to CH4 in order. With
            // all four boxes full, codes[4] replaces CH1.
            Assert.Equal(codes[4], Text(form, "tb_CH1Code"));
            for (int n = 2; n <= 4; n++)
                Assert.Equal(codes[n - 1], Text(form, "tb_CH" + n + "Code"));
            Assert.Equal("", Text(form, "tb_CH1MainMessage") + Text(form, "tb_CH2MainMessage"));
        }
    }

    [Fact]
    public void TcpScanner_HandsOnCodesOfSetLength_RestartsAfterDrop()
    {
        Listen(9001, scanner =>
        {
            using (Form1 form = Open(mes: false))
            {
                // "1O" holds a letter O and 99999999999 exceeds the int range. The test goes on
                // only if the form survives both and still connects to the scanner on port 9001
                // once a valid 10 is set.
                Get<Control>(form, "tb_CH1codeLeng").Text = "1O";
                Get<Control>(form, "tb_CH2codeLeng").Text = "99999999999";
                Get<Control>(form, "tb_CH1codeLeng").Text = "10";
                WaitFor(scanner.Pending);
                string code = NewCode();
                using (TcpClient connection = scanner.AcceptTcpClient())
                using (StreamWriter writer = new StreamWriter(connection.GetStream()) { AutoFlush = true })
                {
                    // "12345" has 5 characters and must be dropped. The "\n" gives an empty line,
                    // and the final lone "\r" ends the real code, which SaomaClient's char-by-char
                    // reading passes on without waiting for more bytes.
                    writer.Write("12345\r\n" + code + "\r");
                    WaitFor(() => Text(form, "tb_CH1Code") == code);
                    Assert.Equal("", Text(form, "tb_CH1MainMessage"));
                }
                // Disposing the connection drops the scanner, and the form is expected to connect
                // again.
                WaitFor(scanner.Pending);
            }
        });
    }

    [Fact]
    public void CheckIn_WithoutMes_ReleasesEachChannelToItsRegister()
    {
        using (Form1 form = Open(mes: false))
        {
            for (int n = 1; n <= 4; n++)
            {
                // Register 9 + n maps CH1 to 10 through CH4 to 13. Writing 99 first proves that
                // the 10 read back came from this check-in.
                Register(9 + n, write: 99);
                Get<Control>(form, "tb_CH" + n + "Code").Text = NewCode();
                Assert.Equal(10, Register(9 + n));
            }
        }
    }

    [Fact]
    public void CheckIn_WithMes_PassesNewCode_RefusesItWhileCheckedIn()
    {
        using (Form1 form = Open(mes: true))
        {
            Label status = Get<Label>(form, "lb_CH1MES_INstatus");
            Action<string> scan = code =>
            {
                Register(10, write: 99);
                // "x" is a sentinel: the wait below ends only once the form has blanked this
                // label.
                Get<Label>(form, "lb_CH1MES_OUTstatus").Text = "x";
                // Busy pool workers hold the check-in task until the box has been cleared.
                System.Threading.ManualResetEventSlim hold = new System.Threading.ManualResetEventSlim();
                for (int i = 0; i < 64; i++)
                    System.Threading.ThreadPool.QueueUserWorkItem(s => hold.Wait());
                Get<Control>(form, "tb_CH1Code").Text = code;
                // Clearing the box right after the scan keeps the same code from being refused
                // later as a duplicate in the form's boxes, so the second refusal can only come
                // from MES.
                Get<Button>(form, "bt_code1clear").PerformClick();
                hold.Set();
                WaitFor(() => Text(form, "lb_CH1MES_OUTstatus") == "");
            };
            string unit = NewCode();
            scan(unit);
            // The first scan of a new unit is expected to pass in green and release channel 1 with
            // 10.
            Assert.Equal(("PASS", System.Drawing.Color.Green, 10), (status.Text, status.ForeColor, Register(10)));

            scan(unit);
            // The repeated scan of a unit already checked in is expected to show NG in red and
            // write 0 instead of releasing.
            Assert.Equal(("NG", System.Drawing.Color.Red, 0), (status.Text, status.ForeColor, Register(10)));
            Assert.StartsWith("CH1 入站NG:", Text(form, "tb_CH1MainMessage"));
        }
    }

    [Fact]
    public void CheckIn_WrongLengthOrDuplicate_ClearsBoxWithMessage()
    {
        using (Form1 form = Open(mes: false))
        {
            string code = NewCode();
            Get<Control>(form, "tb_CH4Code").Text = code;
            // CH3's register 12 is set to 99 after CH4 is filled, so an unchanged 99 at the end
            // shows that neither rejected code released channel 3.
            Register(12, write: 99);
            Control ch3 = Get<Control>(form, "tb_CH3Code");
            ch3.Text = "12345";
            Assert.Equal("", ch3.Text);
            ch3.Text = code;
            // The duplicate here is the code already in tb_CH4Code: a code may sit in only one
            // channel box.
            Assert.Equal("", ch3.Text);
            Assert.Equal(99, Register(12));
            // Messages of every channel, CH3 included, are expected in tb_CH1MainMessage.
            string messages = Text(form, "tb_CH1MainMessage");
            Assert.Contains("[CH3]当前条码长度5,限定10", messages);
            Assert.Contains("[CH3]当前条码重复", messages);
        }
    }

    [Fact]
    public void ClearMainMessage_TickEmptiesBothMessageBoxes()
    {
        using (Form1 form = Open(mes: false))
        {
            Get<TextBox>(form, "tb_CH1MainMessage").AppendText("a");
            Get<TextBox>(form, "tb_CH2MainMessage").AppendText("b");
            Assert.True(Get<Timer>(form, "timer_ClearMainMessage").Enabled);
            Tick(form, "timer_ClearMainMessage_Tick");
            Assert.Equal("", Text(form, "tb_CH1MainMessage") + Text(form, "tb_CH2MainMessage"));
        }
    }

    [Fact]
    public void TestButton_CountsNgThenOk_UploadsCountsToBoard()
    {
        Listen(9100, board =>
        {
            using (Form1 form = Open(mes: false))
            {
                Button test = Get<Button>(form, "bt_test");
                test.PerformClick();
                test.PerformClick();
                // Each click is expected to open its own connection to the board on port 9100 and
                // send one JSON line.
                JObject[] lines = Enumerable.Range(0, 2).Select(i =>
                {
                    WaitFor(board.Pending);
                    using (TcpClient client = board.AcceptTcpClient())
                        return JObject.Parse(new StreamReader(client.GetStream()).ReadLine());
                }).ToArray();
                // The first click counts NG: total 1, OK 0, NG 1, and a rate of 0.0.
                Assert.Equal(new object[] { 1, 0, 1, 0.0 }, new object[] { (int)lines[0]["Total"], (int)lines[0]["OK"], (int)lines[0]["NG"], (double)lines[0]["OKRate"] });
                // The second click counts OK: 1 OK of 2 parts is 1 * 100 / 2 = 50.0 percent.
                Assert.Equal(new object[] { 2, 1, 1, 50.0 }, new object[] { (int)lines[1]["Total"], (int)lines[1]["OK"], (int)lines[1]["NG"], (double)lines[1]["OKRate"] });
                Assert.Equal("L1", (string)lines[1]["LINE"]);
                Assert.False(string.IsNullOrEmpty((string)lines[1]["IP"]));
            }
        });
    }

    [Fact]
    public void HQMES_Init_SetsHandleOnce()
    {
        Form1.hMes = 0;
        try
        {
            // From hMes 0, the first init shows one dialog, returns true and sets a non-zero
            // handle.
            Assert.Equal(1, CloseDialogs(() => Assert.True(Form1.HQMES_Init())));
            Assert.NotEqual(0, Form1.hMes);
            Form1.hMes = 7;
            // A non-zero handle must be kept: 7 stays 7. Since this call is not wrapped in
            // CloseDialogs, a dialog here would block the test.
            Assert.True(Form1.HQMES_Init());
            Assert.Equal(7, Form1.hMes);
        }
        finally
        {
            // 1 is the value the start test sees after initialisation, so forms opened later in
            // the run find a non-zero handle.
            Form1.hMes = 1;
        }
    }

    [Fact]
    public void Chuzhan_PassesAfterCheckIn_FailsOtherwise()
    {
        using (Form1 form = Open(mes: true))
        {
            string code = NewCode();
            Assert.True(Form1.ruzhan(code, "LeakTest", "SLC1_N").normal);
            string mesLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "MES_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // Only log text written after this point is searched, so entries from earlier tests
            // cannot satisfy the check below.
            int logged = File.ReadAllText(mesLog).Length;
            Assert.Equal((true, "过站成功"), Form1.chuzhan(1, code, "LeakTest", "SLC1_N", Form1.G_CHECKFLOWID, true));
            // The check-out of a passing unit is expected to log a Csvall value of 1.25 in its MES
            // request.
            Assert.Contains("\"Csvall\":\"1.25\"", File.ReadAllText(mesLog).Substring(logged));

            // The same unit with an empty flow id must fail.
            Assert.False(Form1.chuzhan(1, code, "LeakTest", "SLC1_N", "", true).Item1);

            string failed = NewCode();
            Form1.ruzhan(failed, "LeakTest", "SLC1_N");
            // A unit checked in on channel 2 and reported with result false is expected to fail
            // with "测试NG".
            Assert.Equal((false, "测试NG"), Form1.chuzhan(2, failed, "LeakTest", "SLC1_N", Form1.G_CHECKFLOWID, false));
        }
    }
}
