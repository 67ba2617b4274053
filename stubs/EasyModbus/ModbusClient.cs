// Replacement for EasyModbus (not served): a Modbus-TCP client with the members Scanner/Modbus.cs calls.
// Real MBAP framing (transaction id, protocol 0, length, unit id 1); FC3 read holding registers, FC16 write multiple.
using System;
using System.IO;
using System.Net.Sockets;

namespace EasyModbus
{
    public class ModbusClient
    {
        private readonly string ipAddress;
        private readonly int port;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private ushort transactionId;

        public int ConnectionTimeout { get; set; } = 1000;
        public string LogFileFilename { get; set; }
        public bool Connected { get { return tcpClient != null && tcpClient.Connected; } }

        public ModbusClient(string ipAddress, int port)
        {
            this.ipAddress = ipAddress;
            this.port = port;
        }

        public void Connect()
        {
            Disconnect();
            var client = new TcpClient();
            try
            {
                var ar = client.BeginConnect(ipAddress, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ConnectionTimeout) || !client.Connected)
                    throw new Exceptions.ConnectionException("connection timed out");
                client.EndConnect(ar);
            }
            catch (Exception e) when (!(e is Exceptions.ConnectionException))
            {
                client.Close();
                throw new Exceptions.ConnectionException(e.Message);
            }
            catch
            {
                client.Close();
                throw;
            }
            tcpClient = client;
            stream = client.GetStream();
            stream.ReadTimeout = ConnectionTimeout;
            Log("connected to " + ipAddress + ":" + port);
        }

        public void Disconnect()
        {
            if (stream != null) stream.Close();
            if (tcpClient != null) tcpClient.Close();
            stream = null;
            tcpClient = null;
        }

        /// <summary>FC3. Registers come back as signed 16-bit values, as the package returns them.</summary>
        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            // Addresses and quantities are not range-checked here and only their low 16 bits are
            // sent, where EasyModbus throws ArgumentException for an address above 65535 or a
            // quantity above 125.
            byte[] pdu = { 3, (byte)(startingAddress >> 8), (byte)startingAddress, (byte)(quantity >> 8), (byte)quantity };
            byte[] answer = Request(pdu);
            int[] values = new int[quantity];
            for (int i = 0; i < quantity; i++)
                values[i] = (short)((answer[2 + 2 * i] << 8) | answer[3 + 2 * i]);
            return values;
        }

        /// <summary>FC16. Each value is sent as its low 16 bits.</summary>
        public void WriteMultipleRegisters(int startingAddress, int[] values)
        {
            byte[] pdu = new byte[6 + 2 * values.Length];
            pdu[0] = 16;
            pdu[1] = (byte)(startingAddress >> 8); pdu[2] = (byte)startingAddress;
            pdu[3] = (byte)(values.Length >> 8); pdu[4] = (byte)values.Length;
            pdu[5] = (byte)(2 * values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                pdu[6 + 2 * i] = (byte)(values[i] >> 8);
                pdu[7 + 2 * i] = (byte)values[i];
            }
            Request(pdu);
        }

        private byte[] Request(byte[] pdu)
        {
            if (!Connected) throw new Exceptions.ConnectionException("not connected");
            transactionId++;
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(transactionId >> 8); frame[1] = (byte)transactionId;
            frame[4] = (byte)((pdu.Length + 1) >> 8); frame[5] = (byte)(pdu.Length + 1);
            frame[6] = 1;
            Array.Copy(pdu, 0, frame, 7, pdu.Length);
            stream.Write(frame, 0, frame.Length);
            Log("send FC" + pdu[0] + ", " + frame.Length + " bytes");

            byte[] header = ReadExactly(stream, 7);
            int length = (header[4] << 8) | header[5];
            byte[] answer = ReadExactly(stream, length - 1);
            // An exception response throws IOException with the code in its text, where EasyModbus
            // throws per-code types from EasyModbus.Exceptions such as
            // StartingAddressInvalidException or QuantityInvalidException, so callers catching
            // those see none here.
            if ((answer[0] & 0x80) != 0)
                throw new IOException("Modbus exception code " + answer[1] + " for function " + (answer[0] & 0x7F));
            return answer;
        }

        internal static byte[] ReadExactly(Stream s, int count)
        {
            byte[] buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n == 0) throw new IOException("connection closed");
                got += n;
            }
            return buf;
        }

        private void Log(string text)
        {
            if (string.IsNullOrEmpty(LogFileFilename)) return;
            try { File.AppendAllText(LogFileFilename, DateTime.Now.ToString("yyyyMMdd-HHmmss ") + "ModbusClient: " + text + "\r\n"); }
            catch (Exception) { }
        }
    }
}

namespace EasyModbus.Exceptions
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message) { }
    }
}
