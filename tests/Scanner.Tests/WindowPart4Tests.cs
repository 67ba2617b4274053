using System.IO;
using System.Text;
using Alligator;
using Xunit;

namespace Scanner.Tests
{
    // Window part 4: the spectra file a dropped ISI file is predicted from (OnPredict(string) reads it with readISI, the
    // rest of that job names WPF types and is checked by reading).
    public class WindowPart4Tests
    {
        static void Record(BinaryWriter w, string name, string id, int pc, long date, float[] y)
        {
            w.Write(name); w.Write(id); w.Write(""); w.Write(pc);
            w.Write(13); w.Write(12); w.Write(2026); w.Write(date);
            foreach (float v in y) w.Write(v);
        }

        [Fact]
        public void ReadISI_ReadsEverySpectrumOfTheFile()
        {
            string f = Path.Combine(Path.GetTempPath(), "part4-" + Path.GetRandomFileName() + ".nir");
            using (BinaryWriter w = new BinaryWriter(File.Create(f)))
            {
                w.Write(Encoding.ASCII.GetBytes("NIR1")); w.Write(2); w.Write(3); w.Write(1100f); w.Write(1104f);
                Record(w, "wheat 1", "a", 7, 1700000000, new float[] { 0.1f, 0.2f, 0.3f });
                Record(w, "wheat 2", "b", 7, 1700000060, new float[] { 0.4f, 0.5f, 0.6f });
            }
            Spectra s = new Spectra();
            Assert.Equal(0, s.readISI(f));
            Assert.Equal(2, s.ns);
            Assert.Equal(3, s.nw);
            Assert.Equal(1104f, s.ew);
            Assert.Equal(new[] { "wheat 1", "wheat 2" }, s.l_samplename);
            Assert.Equal("b", s.l_sampleid[1]);
            Assert.Equal(0.6f, s.l_spect[1, 2]);
            Assert.Equal(1700000060, s.ll_dates[1]);
            Assert.Equal(0, s.l_delete[1]);

            File.WriteAllText(f, "not an ISI file");
            Assert.Equal(-2, new Spectra().readISI(f));
            File.Delete(f);
        }
    }
}
