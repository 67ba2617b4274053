// Replacement for EasyModbus (not served): a Modbus-TCP server holding 65535 holding registers, with the members
// Scanner/Modbus.cs calls. Listens on all interfaces, a thread per connection, MBAP frames; FC3 and FC16, any other
// function code gets exception 1 (illegal function), a range beyond the table exception 2.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EasyModbus
{
    public class ModbusServer
    {
        private readonly short[] holdingRegisters = new short[65536];
        private TcpListener listener;
        private Thread listenerThread;

        public int Port { get; set; } = 502;
        public string LogFileFilename { get; set; }

        /// <summary>Starts listening and returns; connections are served on their own threads.</summary>
        public void Listen()
        {
            listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
            listenerThread = new Thread(AcceptLoop) { IsBackground = true };
            listenerThread.Start();
        }

        public void StopListening()
        {
            if (listener != null) listener.Stop();
            listener = null;
        }

        private void AcceptLoop()
        {
            var l = listener;
            try
            {
                while (true)
                {
                    TcpClient client = l.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }   // listener stopped
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream s = client.GetStream();
                    while (true)
                    {
                        byte[] header = ModbusClient.ReadExactly(s, 7);
                        int length = (header[4] << 8) | header[5];
                        byte[] pdu = ModbusClient.ReadExactly(s, length - 1);
                        byte[] answer = Handle(pdu);
                        byte[] frame = new byte[7 + answer.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((answer.Length + 1) >> 8); frame[5] = (byte)(answer.Length + 1);
                        frame[6] = header[6];
                        Array.Copy(answer, 0, frame, 7, answer.Length);
                        s.Write(frame, 0, frame.Length);
                    }
                }
                catch (Exception) { }   // client closed
            }
        }

        private byte[] Handle(byte[] pdu)
        {
            int fc = pdu[0];
            int start = pdu.Length >= 5 ? (pdu[1] << 8) | pdu[2] : 0;
            int quantity = pdu.Length >= 5 ? (pdu[3] << 8) | pdu[4] : 0;
            Log("FC" + fc + " start " + start + " quantity " + quantity);
            // Function codes 1, 2, 4, 5, 6, 15 and 23, which EasyModbus's server also serves, get
            // exception 1 here.
            if (fc != 3 && fc != 16) return new byte[] { (byte)(fc | 0x80), 1 };
            // Here a quantity of 0 or one past the table gets exception 2, where EasyModbus
            // answers a quantity outside 1 to 125 for FC3, or 1 to 123 for FC16, with exception 3
            // and keeps exception 2 for addresses beyond the table.
            if (quantity < 1 || start + quantity > 65536 || (fc == 16 && pdu.Length < 6 + 2 * quantity))
                return new byte[] { (byte)(fc | 0x80), 2 };
            lock (holdingRegisters)
            {
                if (fc == 3)
                {
                    byte[] answer = new byte[2 + 2 * quantity];
                    answer[0] = 3; answer[1] = (byte)(2 * quantity);
                    for (int i = 0; i < quantity; i++)
                    {
                        answer[2 + 2 * i] = (byte)(holdingRegisters[start + i] >> 8);
                        answer[3 + 2 * i] = (byte)holdingRegisters[start + i];
                    }
                    return answer;
                }
                for (int i = 0; i < quantity; i++)
                    holdingRegisters[start + i] = (short)((pdu[6 + 2 * i] << 8) | pdu[7 + 2 * i]);
                return new byte[] { 16, pdu[1], pdu[2], pdu[3], pdu[4] };
            }
        }

        private void Log(string text)
        {
            if (string.IsNullOrEmpty(LogFileFilename)) return;
            try { File.AppendAllText(LogFileFilename, DateTime.Now.ToString("yyyyMMdd-HHmmss ") + "ModbusServer: " + text + "\r\n"); }
            catch (Exception) { }
        }
    }
}
