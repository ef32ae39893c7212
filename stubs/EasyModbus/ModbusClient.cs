// Stand-in for the EasyModbus library, which NuGet does not serve here: a small Modbus TCP client
// with only the members SLC1_N calls (function 3, read holding registers; function 6, write single
// register). A Modbus exception reply, a dropped connection or use while not connected throws
// ConnectionException.
using System;
using System.IO;
using System.Net.Sockets;
using EasyModbus.Exceptions;

namespace EasyModbus
{
    public class ModbusClient
    {
        private readonly string ipAddress;
        private readonly int port;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private ushort transactionId;

        public ModbusClient(string ipAddress, int port)
        {
            this.ipAddress = ipAddress;
            this.port = port;
        }

        public bool Connected
        {
            get { return tcpClient != null && tcpClient.Connected; }
        }

        public void Connect()
        {
            Disconnect();
            TcpClient client = new TcpClient();
            IAsyncResult connecting = client.BeginConnect(ipAddress, port, null, null);
            try
            {
                if (!connecting.AsyncWaitHandle.WaitOne(1000))
                    throw new ConnectionException("connection to " + ipAddress + ":" + port + " timed out");
                client.EndConnect(connecting);
            }
            catch (Exception ex)
            {
                client.Close();
                throw ex as ConnectionException ?? new ConnectionException(ex.Message);
            }
            client.ReceiveTimeout = 1000;
            tcpClient = client;
            stream = client.GetStream();
        }

        public void Disconnect()
        {
            if (tcpClient != null)
                tcpClient.Close();
            tcpClient = null;
        }

        public void WriteSingleRegister(int address, int value)
        {
            Request(6, address, value);
        }

        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            byte[] data = Request(3, startingAddress, quantity);
            int[] values = new int[quantity];
            for (int i = 0; i < quantity; i++)
                values[i] = (data[2 + 2 * i] << 8) | data[3 + 2 * i];
            return values;
        }

        // Sends one request and returns the reply from its function code on.
        private byte[] Request(byte function, int address, int value)
        {
            if (!Connected)
                throw new ConnectionException("not connected");
            transactionId++;
            byte[] frame = { (byte)(transactionId >> 8), (byte)transactionId, 0, 0, 0, 6, 1, function,
                (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
            try
            {
                stream.Write(frame, 0, frame.Length);
                byte[] header = ReadExactly(7);
                byte[] reply = ReadExactly((header[4] << 8 | header[5]) - 1);
                // EasyModbus throws a separate exception type for each Modbus exception code; this
                // stub throws ConnectionException for all of them.
                if (reply[0] != function)
                    throw new ConnectionException("Modbus exception " + reply[1] + " for function " + function);
                return reply;
            }
            catch (IOException ex)
            {
                Disconnect();
                throw new ConnectionException(ex.Message);
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("connection closed by " + ipAddress);
                read += n;
            }
            return buffer;
        }
    }
}

namespace EasyModbus.Exceptions
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message)
        {
        }
    }
}
