using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace Scanner
{
    /// <summary>
    /// The TCP instrument link (field sock of the window). The window sends ASCII command lines ending in CR LF;
    /// the instrument answers each line it acts on with lines of its own:
    ///   "OK"                    the command is done (clears busy_reading)
    ///   "ERROR &lt;text&gt;"          the command failed (sets error and errormessage)
    ///   "DATA &lt;n&gt; &lt;v1&gt; .. &lt;vn&gt;"  a spectrum of n points (rawscan: counts, into spc.l_spect row 0)
    ///   "ENERGY &lt;e0&gt; .. &lt;e4&gt;"   lamp energy figures (run lamp_diags, into energy)
    ///   any other line          text (appended to ausgabe, e.g. "wavelength = 1.2" for send params)
    /// Numbers are invariant culture. Receive runs until the socket closes.
    /// </summary>
    public class InstrumentLink
    {
        private readonly Socket sock;
        public Action<string> Text = t => { };
        public Action<float[]> Spectrum = v => { };
        public Action<double[]> Energy = v => { };
        public Action Done = () => { };
        public Action<string> Failed = m => { };

        public InstrumentLink(Socket sock)
        {
            this.sock = sock;
        }

        public static Socket Connect(string host, int port)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.Connect(host, port);
            return s;
        }

        /// <summary>Sends one command line (CR LF is added).</summary>
        public static void Send(Socket sock, string command)
        {
            byte[] b = Encoding.ASCII.GetBytes(command + "\r\n");
            sock.Send(b, b.Length, SocketFlags.None);
        }

        /// <summary>Reads lines until the socket closes and hands each to Line.</summary>
        public void Receive()
        {
            byte[] buf = new byte[65536];
            StringBuilder pending = new StringBuilder();
            try
            {
                int n;
                while ((n = sock.Receive(buf)) > 0)
                {
                    pending.Append(Encoding.ASCII.GetString(buf, 0, n));
                    string all = pending.ToString();
                    int nl;
                    while ((nl = all.IndexOf('\n')) >= 0)
                    {
                        Line(all.Substring(0, nl).TrimEnd('\r'));
                        all = all.Substring(nl + 1);
                    }
                    pending.Clear().Append(all);
                }
            }
            catch (SocketException e)
            {
                Failed(e.Message);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Line(string line)
        {
            string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) return;
            if (p[0] == "OK") Done();
            else if (p[0] == "ERROR") Failed(line.Length > 6 ? line.Substring(6).Trim() : "instrument error");
            else if (p[0] == "DATA" && p.Length > 1)
            {
                int count = int.Parse(p[1], CultureInfo.InvariantCulture);
                float[] v = new float[count];
                for (int i = 0; i < count && i + 2 < p.Length; i++) v[i] = float.Parse(p[i + 2], CultureInfo.InvariantCulture);
                Spectrum(v);
            }
            else if (p[0] == "ENERGY")
            {
                double[] v = new double[p.Length - 1];
                for (int i = 1; i < p.Length; i++) v[i - 1] = double.Parse(p[i], CultureInfo.InvariantCulture);
                Energy(v);
            }
            else Text(line + "\r\n");
        }
    }
}
