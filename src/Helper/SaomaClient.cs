using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SLC1_N.Helper
{
    /// <summary>
    /// A barcode scanner on TCP. A background reader splits the stream into lines on CR or LF and
    /// hands on each trimmed code whose length equals codeLength; a dropped connection clears
    /// isRunning.
    /// </summary>
    public class SaomaClient
    {
        private readonly string ip;
        private readonly int port;
        private TcpClient tcpClient;
        public int codeLength;
        public volatile bool isRunning;

        public event Action<string> CodeReceived;

        public SaomaClient(string ip, int port)
        {
            this.ip = ip;
            this.port = port;
        }

        public void Start()
        {
            // Started from a UI timer: an absent scanner must not hold the window for long.
            TcpClient client = new TcpClient();
            try
            {
                IAsyncResult connecting = client.BeginConnect(ip, port, null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(1000))
                    throw new TimeoutException("connection timed out");
                client.EndConnect(connecting);
            }
            catch (Exception ex)
            {
                client.Close();
                mxlLog.Instance.Error("扫码枪 " + ip + ":" + port + " 连接失败", ex);
                return;
            }
            tcpClient = client;
            isRunning = true;
            new Thread(() => Read(client)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            isRunning = false;
            tcpClient?.Close();
        }

        private void Read(TcpClient client)
        {
            try
            {
                // Read char by char: ReadLine would wait for the next byte after a closing CR.
                StreamReader reader = new StreamReader(client.GetStream());
                StringBuilder line = new StringBuilder();
                int c;
                while ((c = reader.Read()) >= 0)
                {
                    if (c != '\r' && c != '\n')
                    {
                        line.Append((char)c);
                        continue;
                    }
                    string code = line.ToString().Trim();
                    line.Clear();
                    if (code.Length == codeLength)
                        CodeReceived?.Invoke(code);
                }
            }
            catch (Exception ex)
            {
                if (isRunning)
                    mxlLog.Instance.Error("扫码枪 " + ip + ":" + port + " 读取中断", ex);
            }
            if (client == tcpClient)
                isRunning = false;
        }
    }
}
