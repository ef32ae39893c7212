/*
 * Keeps a Modbus TCP link to one LL28 tester and watches it from a background thread, so that
 * callers can read isRunning as a live-link flag and read float results on demand. Connect opens
 * the link, Start launches the poll, Stop cancels it and Disconnect closes the socket. Every use
 * of client and every write of isRunning goes through clientLock, so a poll read never overlaps a
 * reconnect or a readFloatF2 call.
 */
using System;
using System.Threading;
using EasyModbus;

namespace SLC1_N.Helper
{
    /// <summary>
    /// One LL28 leak tester over Modbus TCP (port 502). While running, a background poll reads
    /// holding register 0 every 500 ms; the first failed read clears isRunning and ends the poll.
    /// </summary>
    public class LL28Client
    {
        private readonly object clientLock = new object();
        private ModbusClient client;
        private CancellationTokenSource poll;
        public volatile bool isRunning;

        public bool Connect(string ip)
        {
            lock (clientLock)
            {
                try
                {
                    client = new ModbusClient(ip, 502);
                    client.Connect();
                    return true;
                }
                catch (Exception ex)
                {
                    mxlLog.Instance.Error("LL28 " + ip + " 连接失败", ex);
                    return false;
                }
            }
        }

        public void Start()
        {
            lock (clientLock)
            {
                if (client == null || !client.Connected)
                    return;
                // Cancelling the previous token wakes an earlier poll thread from its wait and
                // ends it, instead of leaving it running beside the new one.
                poll?.Cancel();
                poll = new CancellationTokenSource();
                CancellationToken token = poll.Token;
                isRunning = true;
                new Thread(() => Poll(token)) { IsBackground = true }.Start();
            }
        }

        private void Poll(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    lock (clientLock)
                        client.ReadHoldingRegisters(0, 1);
                }
                catch (Exception ex)
                {
                    // Checked under the lock: once Stop or a later Start has cancelled this token,
                    // a late failure of this old poll must not clear a flag that now belongs to
                    // the newer state.
                    lock (clientLock)
                        if (!token.IsCancellationRequested)
                            isRunning = false;
                    mxlLog.Instance.Error("LL28 通讯中断", ex);
                    return;
                }
                // Waiting on the token's handle instead of sleeping lets Stop or Start end the
                // wait at once.
                token.WaitHandle.WaitOne(500);
            }
        }

        public void Stop()
        {
            lock (clientLock)
            {
                poll?.Cancel();
                isRunning = false;
            }
        }

        public void Disconnect()
        {
            lock (clientLock)
                client?.Disconnect();
        }

        /// <summary>
        /// Reads the float in two holding registers from address, high word first, as "F2" text.
        /// </summary>
        public string readFloatF2(int address)
        {
            int[] words;
            lock (clientLock)
                words = client.ReadHoldingRegisters(address, 2);
            // Example: words {0x3FA0, 0x0000} give the int 0x3FA00000, whose bytes read as a float
            // are 1.25, returned as "1.25". A prior Connect is needed, since client is used
            // directly.
            byte[] bytes = BitConverter.GetBytes(words[0] << 16 | words[1]);
            return BitConverter.ToSingle(bytes, 0).ToString("F2");
        }
    }
}
