// Stand-in for the NIR instrument on TCP, which can't be had here. It answers the command lines the window sends
// (CR LF terminated) with the replies InstrumentLink parses: "OK", "ERROR <text>", "DATA <n> <values>",
// "ENERGY <e0..e4>", text lines. Raw scans are computed: a lamp curve on the white standard, that curve times
// 10^-absorbance of the sample it is given while a sample is loaded, dark counts when the sampler is empty; with the
// wavelength standard in view (scanptcloud 3) the white counts carry its bands at the nominal peaks the window checks.
// It starts on the white standard. run lamp_diags answers average, maximum and minimum of the white counts and mean and
// standard deviation of the dark counts, the order the window stores them in (Ave, Max, Min, Dark, DarkSD).
// Start: mono TcpInstrument.exe <port> <sample.csv>   (sample.csv as Spectra.writeCSV writes it)
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TcpInstrument
{
    public class Instrument
    {
        private readonly double[] sampleWl, sampleAbs;
        private double first = 1100, last = 2500, rez = 2;     // the window's default grid (ssw, sew, data_res)
        private string position = "white";
        private int rotation;
        private bool standard;
        // bands of the wavelength standard, at the nominal peaks of the window's accuracy test
        private static readonly double[] standardPeaks = { 1132.9, 1260.82, 1320.2, 1534.15, 1681.26, 1757.6, 1847.3, 1935.77, 2005.77 };
        private readonly TcpListener listener;

        /// <summary>The sample: wavelengths (nm) and absorbances, interpolated onto the scan grid.</summary>
        public Instrument(int port, double[] wavelengths, double[] absorbance)
        {
            sampleWl = wavelengths;
            sampleAbs = absorbance;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Reads the first spectrum of a CSV file in the layout Spectra.writeCSV writes.</summary>
        public static Instrument FromCsv(int port, string file)
        {
            string[] lines = File.ReadAllLines(file);
            double[] wl = lines[0].Split(';').Skip(2).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            double[] a = lines[1].Split(';').Skip(2).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            return new Instrument(port, wl, a);
        }

        public static void Main(string[] args)
        {
            Instrument i = FromCsv(int.Parse(args[0]), args[1]);
            i.Start();
            Console.WriteLine("TCP instrument on 127.0.0.1:" + i.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Socket s;
                    try { s = listener.AcceptSocket(); } catch (Exception) { return; }
                    new Thread(() => Serve(s)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Stop();

        private void Serve(Socket s)
        {
            using (NetworkStream ns = new NetworkStream(s, true))
            using (StreamReader r = new StreamReader(ns, Encoding.ASCII))
            using (StreamWriter w = new StreamWriter(ns, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                string line;
                try
                {
                    while ((line = r.ReadLine()) != null)
                        foreach (string reply in Answer(line.Trim())) w.WriteLine(reply);
                }
                catch (IOException) { }
            }
        }

        private int Points => (int)Math.Round((last - first) / rez) + 1;

        private double Lamp(double wl) => 20000 + 180000 * Math.Exp(-Math.Pow((wl - 1600) / 900, 2));

        private double Absorbance(double wl)
        {
            int k = Array.BinarySearch(sampleWl, wl);
            if (k >= 0) return sampleAbs[k];
            k = ~k;
            if (k == 0) return sampleAbs[0];
            if (k >= sampleWl.Length) return sampleAbs[sampleWl.Length - 1];
            double f = (wl - sampleWl[k - 1]) / (sampleWl[k] - sampleWl[k - 1]);
            return sampleAbs[k - 1] * (1 - f) + sampleAbs[k] * f;
        }

        /// <summary>Counts at every grid point for the current sampler position.</summary>
        public double[] RawScan()
        {
            double[] v = new double[Points];
            for (int i = 0; i < v.Length; i++)
            {
                double wl = first + i * rez;
                if (position == "white" && standard) v[i] = Lamp(wl) * Math.Pow(10, -standardPeaks.Sum(c => 0.5 * Math.Exp(-0.5 * Math.Pow((wl - c) / 6, 2))));
                else if (position == "white") v[i] = Lamp(wl);
                else if (position == "sample") v[i] = Lamp(wl) * Math.Pow(10, -Absorbance(wl) * (1 + 0.001 * (rotation % 7 - 3)));
                else v[i] = 2400;     // dark: the detector's offset counts
            }
            return v;
        }

        private static string Data(double[] v) =>
            "DATA " + v.Length + " " + string.Join(" ", v.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));

        public string[] Answer(string cmd)
        {
            string[] p = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) return new string[0];
            try
            {
                if (cmd.StartsWith("set final wavelength"))
                {
                    first = double.Parse(p[3], CultureInfo.InvariantCulture);
                    last = double.Parse(p[4], CultureInfo.InvariantCulture);
                }
                else if (cmd.StartsWith("set rez")) rez = double.Parse(p[2], CultureInfo.InvariantCulture);
                else if (p[0] == "sampler")
                {
                    standard = false;
                    if (p[1] == "refcup") position = "white";
                    else if (p[1] == "load") { position = "sample"; rotation = 0; }
                    else if (p[1] == "rotate") rotation++;
                    else if (p[1] == "dump" || p[1] == "reject") position = "empty";
                    else return new[] { "ERROR unknown sampler command " + p[1] };
                }
                else if (p[0] == "rawscan") return new[] { Data(RawScan()), "OK" };
                else if (cmd == "send params") return new[] { "wavelength = 0.0", "OK" };
                else if (p[0] == "scanptcloud") standard = p.Length > 1 && p[1] == "3";
                else if (cmd == "run dark_diags") return new[] { "OK" };
                else if (cmd == "run lamp_diags")
                {
                    string before = position;
                    position = "empty";
                    double[] dark = RawScan();
                    position = "white";
                    double[] v = RawScan();
                    position = before;
                    double d = dark.Average();
                    string e = string.Join(" ", new[] { v.Average(), v.Max(), v.Min(), d, Math.Sqrt(dark.Sum(x => (x - d) * (x - d)) / (dark.Length - 1)) }
                        .Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
                    return new[] { "ENERGY " + e, Data(v), "OK" };
                }
                else if (!(p[0] == "set" || p[0] == "top_window_mode" || p[0] == "small_cup_mode" || p[0] == "bgtimer" || p[0] == "enable"
                    || p[0] == "disable" || p[0] == "userdefined"))
                    return new[] { "ERROR unknown command " + cmd };
                return new[] { "OK" };
            }
            catch (Exception ex)
            {
                return new[] { "ERROR " + ex.Message };
            }
        }
    }
}
