using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Alligator;
using Xunit;

namespace Scanner.Tests
{
    // The measurement path of the window: spectrum files, the older .eqa engine, the TCP instrument link.
    public class MeasurementPathTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class and calls Dispose for every test, so each test has its own
        /// empty folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "measurement-" + Guid.NewGuid().ToString("N"));

        public MeasurementPathTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// The values go into both spect and the single row of l_spect, with ns set to 1.
        /// </summary>
        private static Spectra Scan(int nw, float sw, float ew, Func<int, float> f)
        {
            Spectra s = new Spectra { nw = nw, sw = sw, ew = ew, ns = 1, mn = "M1", sn = "M1", samplename = "wheat-1234567890", sampleid = "id 7" };
            s.spect = Enumerable.Range(0, nw).Select(f).ToArray();
            s.l_spect = new float[1, nw];
            for (int i = 0; i < nw; i++) s.l_spect[0, i] = s.spect[i];
            return s;
        }

        [Fact]
        public void IsiFileAppendsSpectraAndRefusesAnotherLength()
        {
            string f = Path.Combine(dir, "a.nir");
            // Five points from 1100 to 1108 nm give a 2 nm step, with values 0, 0.1, … 0.4.
            Spectra s = Scan(5, 1100, 1108, i => i * 0.1f);
            Assert.Equal(0, s.writeISI(f));
            // The second write appends to the same file, which is why the header then reports ns
            // 2.
            Assert.Equal(0, s.writeISI(f));
            Spectra head = new Spectra();
            Assert.Equal(0, head.readISIhead(f));
            Assert.Equal(2, head.ns);
            Assert.Equal(5, head.nw);
            Assert.Equal(1108f, head.ew);
            // A 7-point spectrum does not match the file's 5 points, so the write returns 5. The
            // next line checks that ns is still 2, so nothing was appended.
            Assert.Equal(5, Scan(7, 1100, 1112, i => 0).writeISI(f));
            Assert.Equal(2, new Spectra().readISIhead(f) == 0 ? ReadNs(f) : -1);
            // the last record ends with the spectrum
            byte[] b = File.ReadAllBytes(f);
            // The file ends with the last spectrum value, 0.4 from the second record.
            Assert.Equal(0.4f, BitConverter.ToSingle(b, b.Length - 4));
            Assert.Equal(-2, head.readISIhead(Write("x.nir", "not an ISI file")));
        }

        private static int ReadNs(string f) { Spectra h = new Spectra(); h.readISIhead(f); return h.ns; }

        private string Write(string name, string text) { string f = Path.Combine(dir, name); File.WriteAllText(f, text); return f; }

        [Fact]
        public void SpcFileHoldsTheSpectrumAndIsNotOverwritten()
        {
            string f = Path.Combine(dir, "a.spc");
            Spectra s = Scan(4, 1100, 1106, i => i + 0.5f);
            s.fileinfo = "SampleID=id 7\r\nSerial=M1\r\n";
            Assert.Equal(0, s.writeSPC(f));
            byte[] b = File.ReadAllBytes(f);
            // The fixed header offsets hold the point count (int at 4), the first and last x
            // (doubles at 8 and 16), and the y data from byte 544. The float at 544 + 12 is the
            // fourth point, 3 + 0.5.
            Assert.Equal(0x4B, b[1]);
            Assert.Equal(4, BitConverter.ToInt32(b, 4));
            Assert.Equal(1100.0, BitConverter.ToDouble(b, 8));
            Assert.Equal(1106.0, BitConverter.ToDouble(b, 16));
            Assert.Equal(3.5f, BitConverter.ToSingle(b, 544 + 12));
            // The int at 248 is the offset of the log block. The fileinfo text starts 64 bytes
            // after it and runs to the end of the file.
            int log = BitConverter.ToInt32(b, 248);
            Assert.Equal("SampleID=id 7\r\nSerial=M1\r\n", Encoding.ASCII.GetString(b, log + 64, b.Length - log - 64));
            // A second write to an existing file returns −1 instead of overwriting it.
            Assert.Equal(-1, s.writeSPC(f));
        }

        [Fact]
        public void CsvAndMatFilesCarryTheSpectrum()
        {
            string csv = Path.Combine(dir, "a.csv");
            Spectra s = Scan(3, 1100, 1104, i => i / 4f);
            // The first write adds the header row of wavelengths and the second appends only its
            // data row. A spectrum with another point count is refused with −1.
            Assert.Equal(0, s.writeCSV(csv, "wheat", "id 7"));
            Assert.Equal(0, s.writeCSV(csv, "rye", "id 8"));
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(new[] { "Sample name;Sample ID;1100;1102;1104", "wheat;id 7;0;0.25;0.5", "rye;id 8;0;0.25;0.5" }, lines);
            Assert.Equal(-1, Scan(4, 1100, 1106, i => 0).writeCSV(csv, "x", ""));

            string mat = Path.Combine(dir, "a.mat");
            Assert.Equal(0, s.writeMAT(mat));
            using (BinaryReader r = new BinaryReader(File.OpenRead(mat)))
            {
                string name = "";
                double[] values = null;
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    // Each MAT record is read as type, rows, cols, one skipped int, then a
                    // length-prefixed name and rows·cols doubles. samplename is stored as one
                    // double per character, and the last record must be the spectrum.
                    int type = r.ReadInt32(), rows = r.ReadInt32(), cols = r.ReadInt32(); r.ReadInt32();
                    name = Encoding.ASCII.GetString(r.ReadBytes(r.ReadInt32())).TrimEnd('\0');
                    values = Enumerable.Range(0, rows * cols).Select(_ => r.ReadDouble()).ToArray();
                    if (name == "samplename") Assert.Equal("wheat-1234567890", new string(values.Select(v => (char)v).ToArray()));
                }
                Assert.Equal("spectrum", name);
                Assert.Equal(new[] { 0, 0.25, 0.5 }, values);
            }
        }

        /// <summary>
        /// Invariant culture keeps the decimal point in the model files independent of the
        /// machine's culture.
        /// </summary>
        private static string Grid(float sw, float ew, int nw) => "grid " + sw.ToString(CultureInfo.InvariantCulture) + " " + ew.ToString(CultureInfo.InvariantCulture) + " " + nw;

        [Fact]
        public void PredictionOldPredictsWithEquationPcaAndStd()
        {
            // As the expected values below show, each constituent line holds an intercept and then
            // one coefficient per model wavelength (1100, 1102, 1104). Protein is therefore 1 +
            // 2·A(1100) and moisture is −5 + A(1104).
            string eqa = Write("m.eqa", "# two constituents on 1100..1104\nmn M1\nsn M0\n" + Grid(1100, 1104, 3) +
                "\nconstituent protein 1 2 0 0\nconstituent moisture -5 0 0 1\n");
            string pca = Write("m.pca", Grid(1100, 1104, 3) + "\nmean 0 0 0\nfactor 0.5 1 0 0\n");
            PredictionOld p = new PredictionOld();
            Assert.Equal(0, p.readEQA(eqa));
            Assert.Equal(0, p.readPCA(pca));
            Assert.Equal(new[] { "protein", "moisture" }, p.nameeqa);
            // the spectrum is finer than the model: 1100..1104 at 1 nm, absorbance = (wl - 1100) / 4 + 0.5
            Spectra s = Scan(5, 1100, 1104, i => i / 4f + 0.5f);
            // Row k of l_spect is the spectrum plus k, so row 6 gives protein 1 + 2·6.5 = 14 and
            // moisture −5 + 7.5 = 2.5.
            s.l_spect = new float[7, 5];
            for (int k = 0; k < 7; k++) for (int i = 0; i < 5; i++) s.l_spect[k, i] = s.spect[i] + k;
            s.ns = 7;
            Assert.Equal(0, p.checksnmn(s, ""));
            Assert.Equal(0, p.checknireqa(s));
            // With zeroing on, moisture's −3.5 is reported as 0.
            p.zeroing = true;
            Assert.Equal(0, p.calculate(s));
            Assert.Equal(2f, p.erg[0], 4);       // 1 + 2 * 0.5
            Assert.Equal(0f, p.erg[1], 4);       // -5 + 1.5 = -3.5, zeroed
            Assert.Equal(0.5f, p.H, 4);          // 0.5^2 / 0.5
            Assert.Equal(7, p.l_erg.GetLength(0));
            Assert.Equal(1 + 2 * (0.5f + 6), p.l_erg[6, 0], 3);
            Assert.Equal(-5 + 1.5f + 6, p.l_erg[6, 1], 3);

            // another instrument needs the STD file that maps it onto the model's master
            s.mn = "S9";
            // An instrument other than the model's gives −11 when no STD file is named.
            Assert.Equal(-11, p.checksnmn(s, ""));
            // With a = 0.1 and b = 1, A(1100) becomes 0.6, so protein rises to 1 + 2·0.6 = 2.2.
            string std = Write("m.std", "mns M1\nsns S9\n" + Grid(1100, 1104, 3) + "\na 0.1 0.1 0.1\nb 1 1 1\n");
            Assert.Equal(0, p.readSTD(std));
            Assert.Equal(0, p.checksnmn(s, "m.std"));
            Assert.Equal(0, p.calculate(s));
            Assert.Equal(2.2f, p.erg[0], 4);
            // S8 is not the sns in the STD file, so the check fails with −13.
            s.mn = "S8";
            Assert.Equal(0, p.readSTD(std));
            Assert.Equal(-13, p.checksnmn(s, "m.std"));

            // A spectrum from 1102 nm does not cover the model's 1100 nm, so both the check and
            // calculate refuse it.
            Spectra narrow = Scan(3, 1102, 1104, i => 0);
            Assert.Equal(-1, p.checknireqa(narrow));
            Assert.Equal(-2, p.calculate(narrow));
            Assert.Equal(-1, new PredictionOld().readEQA(Path.Combine(dir, "missing.eqa")));
            // A constituent line with fewer numbers than the grid needs makes readEQA fail.
            Assert.Equal(-1, new PredictionOld().readEQA(Write("bad.eqa", Grid(1100, 1104, 3) + "\nconstituent x 1 2\n")));
        }

        [Fact]
        public void TcpInstrumentStandInAnswersTheLink()
        {
            double[] wl = { 1100, 1300, 1500 }, abs = { 0.2, 0.4, 0.6 };
            var instrument = new TcpInstrument.Instrument(0, wl, abs);
            instrument.Start();
            try
            {
                var sock = InstrumentLink.Connect("127.0.0.1", instrument.Port);
                var link = new InstrumentLink(sock);
                float[] last = null;
                double[] energy = null;
                string failed = null, text = "";
                // Done or Failed signals this event. run clears the last spectrum, sends one
                // command and waits up to 5 s per command before returning what arrived.
                var done = new AutoResetEvent(false);
                link.Spectrum = v => last = v;
                link.Text = t => text += t;
                link.Energy = v => energy = v;
                link.Done = () => done.Set();
                link.Failed = m => { failed = m; done.Set(); };
                // A background thread cannot keep the test process alive if the socket never
                // closes.
                new Thread(link.Receive) { IsBackground = true }.Start();
                Func<string, float[]> run = cmd => { last = null; InstrumentLink.Send(sock, cmd); Assert.True(done.WaitOne(5000), cmd); return last; };

                run("set final wavelength 1100 1500");
                run("set rez 200");
                float[] start = run("rawscan");
                run("sampler refcup");
                float[] white = run("rawscan");
                Assert.Equal(white, start);
                run("sampler load");
                float[] sample = run("rawscan");
                Assert.Equal(3, white.Length);
                for (int i = 0; i < 3; i++) Assert.Equal(abs[i] * 0.997, Math.Log10(white[i] / sample[i]), 4);
                // lamp_diags: Ave, Max, Min of the white counts, Dark and DarkSD of the counts after a dump
                run("sampler dump");
                float[] dark = run("rawscan");
                // lamp_diags sends the white spectrum again and five energy values, compared with
                // statistics of the scans taken here.
                Assert.Equal(white, run("run lamp_diags"));
                float[] expected = { white.Average(), white.Max(), white.Min(), dark.Average(), 0 };
                for (int i = 0; i < 5; i++) Assert.Equal(expected[i], energy[i], 0.1);
                run("send params");
                Assert.Contains("wavelength = 0.0", text);
                Assert.Null(failed);
                // An unknown command is reported through Failed with its text, and the wait still
                // ends.
                run("fly away");
                Assert.Equal("unknown command fly away", failed);
                sock.Close();
            }
            finally
            {
                instrument.Stop();
            }
        }
    }
}
