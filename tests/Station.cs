using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EasyModbus;
using SLC1_N;
using Xunit;

[CollectionDefinition("station")]
public class StationCollection : ICollectionFixture<Devices>
{
}

/// <summary>
/// The PLC and tester stand-ins (stubs/devices.py) for the whole run; tester 1 runs in a process of
/// its own, so that a test can take it down. Their output goes to devices.log beside the tests.
/// </summary>
public class Devices : IDisposable
{
    private readonly Process others;
    private Process tester1;

    public Devices()
    {
        others = Run("127.0.0.1 127.0.0.3 127.0.0.4 127.0.0.5");
        StartTester1();
        WaitListening("127.0.0.5");
    }

    public void StartTester1()
    {
        tester1 = Run("127.0.0.2");
        WaitListening("127.0.0.2");
    }

    public void StopTester1()
    {
        tester1.Kill();
        tester1.WaitForExit();
    }

    public void Dispose()
    {
        others.Kill();
        tester1.Kill();
    }

    private static Process Run(string hosts)
    {
        return Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec /usr/bin/python3 devices.py " + hosts + " >>devices.log 2>&1\"")
        {
            UseShellExecute = false,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        });
    }

    private static void WaitListening(string host)
    {
        Station.WaitFor(() =>
        {
            try
            {
                new TcpClient(host, 502).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        });
    }
}

/// <summary>
/// Builds Form1 as Program does and reaches its handlers and fields.
/// </summary>
public static class Station
{
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    private static int serial;

    /// <summary>
    /// Shows a new Form1 as Program does, closing the MES dialog; mes false then turns MES off.
    /// </summary>
    public static Form1 Open(bool mes)
    {
        Form1 form = null;
        CloseDialogs(() =>
        {
            form = new Form1();
            form.Show();
        });
        Set(form, "MESswitch", mes);
        return form;
    }

    /// <summary>
    /// Runs the action, closing each dialog it opens; returns how many were closed.
    /// </summary>
    public static int CloseDialogs(Action action)
    {
        int closed = 0;
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    dialog.Close();
                    closed++;
                }
            };
            timer.Start();
            action();
        }
        return closed;
    }

    public static T Get<T>(Form1 form, string name)
    {
        return (T)typeof(Form1).GetField(name, Members).GetValue(form);
    }

    public static void Set(Form1 form, string name, object value)
    {
        typeof(Form1).GetField(name, Members).SetValue(form, value);
    }

    public static string Text(Form1 form, string control)
    {
        return Get<Control>(form, control).Text;
    }

    public static void Tick(Form1 form, string handler)
    {
        typeof(Form1).GetMethod(handler, Members).Invoke(form, new object[] { null, EventArgs.Empty });
    }

    /// <summary>
    /// Sends the keys to the control as a keyboard-wedge scanner types them.
    /// </summary>
    public static void Type(Control control, string keys)
    {
        MethodInfo onKeyPress = typeof(Control).GetMethod("OnKeyPress", Members);
        foreach (char key in keys)
            onKeyPress.Invoke(control, new object[] { new KeyPressEventArgs(key) });
    }

    /// <summary>
    /// Waits up to 10 s for the condition, letting the window handle its messages meanwhile.
    /// </summary>
    public static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// A 10-character code that no other test uses.
    /// </summary>
    public static string NewCode()
    {
        return (DateTime.Now.Ticks / 10000 % 100000000).ToString("D8") + (++serial % 100).ToString("D2");
    }

    /// <summary>
    /// Runs the test with a server listening on 127.0.0.1 at the port.
    /// </summary>
    public static void Listen(int port, Action<TcpListener> test)
    {
        TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, port);
        listener.Start();
        try
        {
            test(listener);
        }
        finally
        {
            listener.Stop();
        }
    }

    public static int Register(int address, int? write = null)
    {
        ModbusClient plc = new ModbusClient("127.0.0.1", 502);
        plc.Connect();
        try
        {
            if (write.HasValue)
                plc.WriteSingleRegister(address, write.Value);
            return plc.ReadHoldingRegisters(address, 1)[0];
        }
        finally
        {
            plc.Disconnect();
        }
    }
}
