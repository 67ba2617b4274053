// Replacement for MQTTnet's broker (the served MQTTnet versions do not load in net48): a small MQTT 3.1.1 broker for
// the program's mqtt class (Scanner/MQTTServer.cs). CONNECT/CONNACK, SUBSCRIBE/SUBACK (filters with + and #, granted
// QoS 0), UNSUBSCRIBE, PUBLISH QoS 0 and 1 from clients and from the program, retained messages, PINGREQ, DISCONNECT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MQTTnet.Server
{
    public class MqttServer
    {
        private class Session
        {
            public TcpClient Client;
            public Stream Stream;
            public readonly List<string> Filters = new List<string>();
        }

        private TcpListener listener;
        private readonly List<Session> sessions = new List<Session>();
        private readonly Dictionary<string, byte[]> retained = new Dictionary<string, byte[]>();

        /// <summary>Listens on all interfaces; clients are served on their own threads.</summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            var l = listener;
            new Thread(() =>
            {
                try { while (true) { TcpClient c = l.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }
                catch (Exception) { }   // stopped
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (listener != null) listener.Stop();
            listener = null;
            lock (sessions)
            {
                foreach (var s in sessions) s.Client.Close();
                sessions.Clear();
            }
        }

        /// <summary>Sends the message to every matching subscriber; a retained message is kept for later ones.</summary>
        public void Publish(string topic, string payload, bool retain)
        {
            Publish(topic, Encoding.UTF8.GetBytes(payload ?? ""), retain);
        }

        private void Publish(string topic, byte[] payload, bool retain)
        {
            if (retain)
                lock (retained)
                {
                    if (payload.Length == 0) retained.Remove(topic);
                    else retained[topic] = payload;
                }
            Session[] all;
            lock (sessions) all = sessions.ToArray();
            foreach (var s in all)
            {
                bool match;
                lock (s.Filters) match = s.Filters.Any(f => Matches(f, topic));
                if (match) Send(s, PublishPacket(topic, payload, false));
            }
        }

        /// <summary>MQTT topic filter: '+' one level, '#' this level and all below.</summary>
        public static bool Matches(string filter, string topic)
        {
            string[] f = filter.Split('/'), t = topic.Split('/');
            for (int i = 0; i < f.Length; i++)
            {
                if (f[i] == "#") return true;
                if (i >= t.Length) return false;
                if (f[i] != "+" && f[i] != t[i]) return false;
            }
            return f.Length == t.Length;
        }

        private void Serve(TcpClient client)
        {
            var s = new Session { Client = client, Stream = client.GetStream() };
            try
            {
                while (true)
                {
                    int first = s.Stream.ReadByte();
                    if (first < 0) break;
                    byte[] body = ReadExactly(s.Stream, ReadLength(s.Stream));
                    int type = first >> 4, pos = 0;
                    if (type == 1)          // CONNECT
                    {
                        string protocol = ReadString(body, ref pos);
                        // Only protocol levels 4 and 3 are accepted, while MQTTnet's broker also
                        // takes MQTT 5. The connect flags, keep-alive, client id, credentials and
                        // will that follow are never read, so every such client is accepted and no
                        // will is ever sent.
                        bool ok = (protocol == "MQTT" && body[pos] == 4) || (protocol == "MQIsdp" && body[pos] == 3);
                        Send(s, new byte[] { 0x20, 2, 0, (byte)(ok ? 0 : 1) });
                        if (!ok) break;
                        lock (sessions) sessions.Add(s);
                    }
                    else if (type == 3)     // PUBLISH
                    {
                        // Any QoS above 0 is answered with PUBACK, QoS 2 included, and the message
                        // goes on to subscribers at QoS 0, where MQTTnet answers QoS 2 with PUBREC
                        // and forwards at the granted QoS.
                        int qos = (first >> 1) & 3;
                        string topic = ReadString(body, ref pos);
                        if (qos > 0)
                        {
                            Send(s, new byte[] { 0x40, 2, body[pos], body[pos + 1] });
                            pos += 2;
                        }
                        Publish(topic, body.Skip(pos).ToArray(), (first & 1) == 1);
                    }
                    else if (type == 8)     // SUBSCRIBE
                    {
                        pos = 2;
                        var granted = new List<byte>();
                        var filters = new List<string>();
                        while (pos < body.Length)
                        {
                            filters.Add(ReadString(body, ref pos));
                            pos++;          // requested QoS: granted 0
                            granted.Add(0);
                        }
                        var ack = new List<byte> { 0x90, (byte)(2 + granted.Count), body[0], body[1] };
                        ack.AddRange(granted);
                        Send(s, ack.ToArray());
                        // Filters are appended, so subscribing twice to one filter keeps two
                        // entries and one UNSUBSCRIBE leaves the other in force, where MQTTnet
                        // replaces a subscription to the same filter.
                        lock (s.Filters) s.Filters.AddRange(filters);
                        KeyValuePair<string, byte[]>[] kept;
                        lock (retained) kept = retained.ToArray();
                        foreach (var r in kept)
                            if (filters.Any(f => Matches(f, r.Key))) Send(s, PublishPacket(r.Key, r.Value, true));
                    }
                    else if (type == 10)    // UNSUBSCRIBE
                    {
                        pos = 2;
                        while (pos < body.Length) { string f = ReadString(body, ref pos); lock (s.Filters) s.Filters.Remove(f); }
                        Send(s, new byte[] { 0xB0, 2, body[0], body[1] });
                    }
                    else if (type == 12) Send(s, new byte[] { 0xD0, 0 });   // PINGREQ
                    else if (type == 14) break;                              // DISCONNECT
                }
            }
            catch (Exception) { }
            // Subscriptions last only as long as the connection, and nothing is kept for
            // clean-session 0 clients, unlike MQTTnet's persistent sessions.
            lock (sessions) sessions.Remove(s);
            client.Close();
        }

        private static byte[] PublishPacket(string topic, byte[] payload, bool retain)
        {
            byte[] t = Encoding.UTF8.GetBytes(topic);
            int length = 2 + t.Length + payload.Length;
            var p = new List<byte> { (byte)(0x30 | (retain ? 1 : 0)) };
            do { byte b = (byte)(length % 128); length /= 128; p.Add(length > 0 ? (byte)(b | 0x80) : b); } while (length > 0);
            p.Add((byte)(t.Length >> 8)); p.Add((byte)t.Length);
            p.AddRange(t);
            p.AddRange(payload);
            return p.ToArray();
        }

        private static void Send(Session s, byte[] packet)
        {
            try { lock (s) s.Stream.Write(packet, 0, packet.Length); }
            catch (Exception) { s.Client.Close(); }
        }

        private static int ReadLength(Stream stream)
        {
            int value = 0, mult = 1, b;
            do
            {
                b = stream.ReadByte();
                if (b < 0) throw new IOException("connection closed");
                value += (b & 0x7F) * mult;
                mult *= 128;
            } while ((b & 0x80) != 0);
            return value;
        }

        private static string ReadString(byte[] body, ref int pos)
        {
            int n = (body[pos] << 8) | body[pos + 1];
            string text = Encoding.UTF8.GetString(body, pos + 2, n);
            pos += 2 + n;
            return text;
        }

        private static byte[] ReadExactly(Stream s, int count)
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
    }
}
