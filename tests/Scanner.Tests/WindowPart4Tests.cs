using System.IO;
using Alligator;
using Xunit;

namespace Scanner.Tests
{
    // Window part 4: the spectra of a dropped ISI file (OnPredict(string) reads them with readISI; deleting samples
    // appends the kept ones anew with writeISI). The rest of those jobs names WPF types and is checked by reading.
    public class WindowPart4Tests
    {
        [Fact]
        public void ReadISI_ReadsEverySpectrumWriteISIAppended()
        {
            string f = Path.Combine(Path.GetTempPath(), "part4-" + Path.GetRandomFileName() + ".nir");
            Spectra one = new Spectra { nw = 3, sw = 1100, ew = 1104, pc = 7 };
            one.spect = new float[] { 0.1f, 0.2f, 0.3f }; one.samplename = "wheat 1"; one.sampleid = "a"; one.date = 1700000000;
            Assert.Equal(0, one.writeISI(f));
            one.spect = new float[] { 0.4f, 0.5f, 0.6f }; one.samplename = "wheat 2"; one.sampleid = "b"; one.date = 1700000060;
            Assert.Equal(0, one.writeISI(f));

            Spectra s = new Spectra();
            Assert.Equal(0, s.readISI(f));
            Assert.Equal(2, s.ns);
            Assert.Equal(3, s.nw);
            Assert.Equal(1104f, s.ew);
            Assert.Equal(new[] { "wheat 1", "wheat 2" }, s.l_samplename);
            Assert.Equal("b", s.l_sampleid[1]);
            Assert.Equal(7, s.l_pcode[1]);
            Assert.Equal(0.6f, s.l_spect[1, 2]);
            Assert.Equal(1700000060, s.ll_dates[1]);
            Assert.Equal(0, s.l_delete[1]);

            File.WriteAllText(f, "not an ISI file");
            Assert.Equal(-2, new Spectra().readISI(f));
            File.Delete(f);
        }
    }
}
