/*
 * Tests Recipe and Spectra2 against inputs built here: each prediction test writes a scrambled
 * JSON model or a binary transfer file into a temporary directory, loads it through Recipe, and
 * checks predict_all's value and its H and nH figures against hand-worked numbers. The later tests
 * run single Spectra2 operations on small synthetic spectra. The helpers build a one-component
 * linear model, its treatment operations and its argument dictionaries, so each expected value
 * reduces to a sum over 20 points. xUnit creates a new instance for each test, so each test gets
 * its own directory, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Scanner.Tests
{
    // Recipe (.rcp/.stf) prediction and the Spectra2 operations, on recipes and spectra written here.
    // loadPRD, createOutput, writeLIMS and printOut name System.Windows.MessageBox and cannot run under Mono.
    public class RecipeTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps the directory of each test instance apart from every other.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "recipetests-" + Guid.NewGuid().ToString("N"));

        public RecipeTests() { Directory.CreateDirectory(dir); }

        /// <summary>
        /// The delete is recursive, so it also removes the .rcp and .stf files the test wrote.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        // Model grid of every recipe here: 1000..1038 nm in steps of 2 (20 points).
        static double[] Values(double start, double end, double inc, Func<double, double> f)
        {
            // Math.Round absorbs an inexact quotient; 1000..1038 by 2 gives 19 + 1 = 20 points,
            // and 990..1050 by 1 gives 61.
            int n = (int)Math.Round((end - start) / inc) + 1;
            return Enumerable.Range(0, n).Select(i => f(start + i * inc)).ToArray();
        }

        /// <summary>
        /// A one-hot vector; k must be below n or the assignment throws.
        /// </summary>
        static double[] Unit(int k, int n = 20)
        {
            var v = new double[n];
            v[k] = 1;
            return v;
        }

        /// <summary>
        /// The arguments come as name/value pairs; an odd count makes args[i + 1] throw.
        /// </summary>
        static SpectralMath2 Op(string operation, params string[] args)
        {
            var op = new SpectralMath2 { Operation = operation };
            for (int i = 0; i < args.Length; i += 2)
                op.AddArg(args[i], args[i + 1]);
            return op;
        }

        // y = 0.5 + 0.1 * sum of the 20 points; one PLS factor whose weight is the first point.
        static Recipe LinearRecipe(params SpectralMath2[] treatments)
        {
            var c = new Component { Name = "Protein" };
            c.AddAttr("WLSTART", "1000");
            c.AddAttr("WLEND", "1038");
            c.AddAttr("WLINC", "2");
            c.AddAttr("LABSKEW", "1");
            c.AddAttr("LABBIAS", "0");
            // With no treatments given, a single SEGMENT covers the whole grid.
            c.treatments = treatments.Length > 0 ? treatments : new[] { Op("SEGMENT", "Start", "1000", "End", "1038") };
            // B holds the intercept and then one coefficient per point, 21 values in all.
            c.setB(new[] { 0.5 }.Concat(Enumerable.Repeat(0.1, 20)).ToArray());
            c.AddReg("numFactors", 1);
            c.AddReg("numTSamples", 2);
            c.AddReg("Xweights", new[] { Unit(0) });
            c.AddReg("P", new[] { new double[20] });
            // These two training scores, 3 and 4, are the ones nH measures against.
            c.AddReg("T", new[] { new[] { 3.0 }, new[] { 4.0 } });
            c.AddReg("M", new[] { new[] { 0.25 } });
            return new Recipe { components = new[] { c } };
        }

        // The recipe as predict_all sees it: written to a .rcp and loaded, so its matrices are JSON arrays.
        Recipe Loaded(params SpectralMath2[] treatments)
        {
            // Each call overwrites the same model.rcp in this test's directory.
            return new Recipe().loadRecipe(WriteRcp(LinearRecipe(treatments)));
        }

        // Writes the recipe as a .rcp: its JSON in UTF-16, scrambled so that loadRecipeFromByteArray
        // restores it (the inverse of its four passes; the key in Recipe.cs is all zeros, so no rotation).
        string WriteRcp(Recipe recipe)
        {
            // UTF-16 gives two bytes per character, so the length is even and Mirror pairs every
            // byte.
            byte[] b = System.Text.Encoding.Unicode.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(recipe));
            int len = b.Length;
            // Running from the end, each byte is XORed with its already changed successor, so it
            // ends as the XOR of itself and every byte after it.
            for (int i = len - 2; i >= 0; i--) b[i] ^= b[i + 1];
            Mirror(b);
            // Running forward, each byte ends as the XOR of itself and every byte before it.
            for (int i = 0; i < len - 1; i++) b[i + 1] ^= b[i];
            Mirror(b);
            string path = Path.Combine(dir, "model.rcp");
            File.WriteAllBytes(path, b);
            return path;
        }

        /// <summary>
        /// This is not a plain reversal: the front byte of each pair gets the XOR of the pair and
        /// the back byte gets the old front; {1,2,3,4} becomes {5,1,2,1}.
        /// </summary>
        static void Mirror(byte[] b)
        {
            for (int i = 0; i < b.Length / 2; i++)
            {
                int j = b.Length - 1 - i;
                byte lower = b[i];
                b[i] = (byte)(b[j] ^ lower);
                b[j] = lower;
            }
        }

        // A version-6 transfer file as loadSTF reads it: s/n at 690, m/n at 1074, a, b, q from 1664.
        string WriteStf(byte version, byte second, float a, float b, float q, int n = 20)
        {
            // The 1664 header bytes are followed by three float arrays of n values; for n = 20
            // that is 1904 bytes.
            var buf = new byte[1664 + 12 * n];
            // loadSTF checks these fixed bytes; the refusal test changes the second byte or the
            // version to get -2.
            buf[0] = 0x55;
            buf[1] = second;
            buf[4] = version;
            System.Text.Encoding.Unicode.GetBytes("SLAVE01").CopyTo(buf, 690);
            System.Text.Encoding.Unicode.GetBytes("MASTER1").CopyTo(buf, 1074);
            // The point count goes in as a 4-byte int at 1108.
            BitConverter.GetBytes(n).CopyTo(buf, 1108);
            for (int i = 0; i < n; i++)
            {
                // The arrays a, b and q lie end to end; with n = 20, b starts at 1744 and q at
                // 1824.
                BitConverter.GetBytes(a).CopyTo(buf, 1664 + 4 * i);
                BitConverter.GetBytes(b).CopyTo(buf, 1664 + 4 * (n + i));
                BitConverter.GetBytes(q).CopyTo(buf, 1664 + 4 * (2 * n + i));
            }
            // The name carries the version and the second byte, so the refused variants do not
            // share a file.
            string path = Path.Combine(dir, "transfer" + version + second + ".stf");
            File.WriteAllBytes(path, buf);
            return path;
        }

        static Spectra2 Spectrum(Func<int, double> f, int n = 20)
        {
            // The grid ends at 1000 + 2(n - 1); for n = 10 that is 1018.
            return new Spectra2(1000, 1000 + 2 * (n - 1), 2, Enumerable.Range(0, n).Select(i => f(i)).ToArray());
        }

        static Dictionary<string, string> Args(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            // Where a key repeats, the later value wins.
            for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        [Fact]
        public void LoadRecipe_PredictAll_GivesTheModelValueAndH()
        {
            Recipe recipe = new Recipe().loadRecipe(WriteRcp(LinearRecipe()));
            // The point at 1000 + 2k has the value k + 1, so the points sum to 210.
            double[] x = Values(1000, 1038, 2, w => (w - 1000) / 2 + 1); // 1..20
            var results = new Dictionary<string, double>();
            string err = null;

            Assert.True(recipe.predict_all(1000, 1038, 2, x.Select(v => (float)v).ToArray(), ref results, ref err), err);
            Assert.Equal(21.5, results["Protein"], 5);
            Assert.Equal(0.5f, recipe.H[0], 5);   // |t| / sqrt(SS), t = first point = 1, SS = 1 / 0.25
            Assert.Equal(1.0f, recipe.nH[0], 5);  // nearest training score 3: |1 - 3| / 2

            // The double[] overload repeats the prediction and must give the same value as the
            // float[] call.
            Assert.True(recipe.predict_all(1000, 1038, 2, x, ref results, ref err), err);
            Assert.Equal(21.5, results["Protein"], 5);
        }

        [Fact]
        public void LoadRecipe_MissingOrMalformedFile_GivesNull()
        {
            Assert.Null(new Recipe().loadRecipe(Path.Combine(dir, "none.rcp")));
            Assert.Null(Recipe.loadRecipeFromByteArray(System.Text.Encoding.Unicode.GetBytes("{\"components\": [")));
        }

        [Fact]
        public void LoadStf_TransfersTheSpectrumBeforePrediction()
        {
            Recipe recipe = Loaded();
            // With a = b = q = 1, loadSTF returns 0 on success.
            Assert.Equal(0, recipe.loadSTF(WriteStf(6, 0x53, 1, 1, 1)));
            Assert.Equal("SLAVE01", recipe.sns);
            Assert.Equal("MASTER1", recipe.mns);

            float[] x = Values(1000, 1038, 2, w => (w - 1000) / 2 + 1).Select(v => (float)v).ToArray();
            var results = new Dictionary<string, double>();
            string err = null;
            Assert.True(recipe.predict_all(1000, 1038, 2, x, ref results, ref err), err);
            // Summed over x = 1..20 that is 20 + 210 + 2870 = 3100; times 0.1 plus 0.5 gives
            // 310.5.
            Assert.Equal(310.5, results["Protein"], 3); // each point becomes 1 + x + x^2
        }

        [Fact]
        public void LoadStf_RefusesWhatIsNotAVersion6TransferFile()
        {
            var recipe = new Recipe();
            // A missing file gives -1; a wrong second byte or a wrong version gives -2.
            Assert.Equal(-1, recipe.loadSTF(Path.Combine(dir, "none.stf")));
            Assert.Equal(-2, recipe.loadSTF(WriteStf(6, 0x4e, 0, 1, 0)));
            Assert.Equal(-2, recipe.loadSTF(WriteStf(5, 0x53, 0, 1, 0)));
            // Neither refused file sets the slave serial.
            Assert.Equal("", recipe.sns);
        }

        [Fact]
        public void PredictAll_SpectrumOnAnotherGrid_IsConformedToTheRecipe()
        {
            // BOUND resamples onto the recipe grid before SEGMENT takes its range.
            Recipe recipe = Loaded(Op("BOUND", "Start", "1000", "End", "1038", "Increment", "2"), Op("SEGMENT", "Start", "1000", "End", "1038"));
            var results = new Dictionary<string, double>();
            string err = null;
            // At 1000 + 2k the value is again k + 1, so the conformed spectrum matches the first
            // test and gives 21.5.
            double[] x = Values(990, 1050, 1, w => (w - 1000) / 2 + 1);

            Assert.True(recipe.predict_all(990, 1050, 1, x.Select(v => (float)v).ToArray(), ref results, ref err), err);
            Assert.Equal(21.5, results["Protein"], 4);

            // This spectrum starts at 1010, above the recipe's start of 1000, so predict_all
            // returns false.
            Assert.False(recipe.predict_all(1010, 1050, 1, Values(1010, 1050, 1, w => 1), ref results, ref err));
            Assert.StartsWith("Spectrum data not within required range", err);
        }

        [Fact]
        public void PredictAll_RunsTheOperationsOnEachSegmentAndSkipsUnknownOnes()
        {
            // A V whose arms are the two segments: detrending each segment leaves nothing, so y = intercept.
            Recipe recipe = Loaded(Op("SEGMENT", "Start", "1000", "End", "1018"), Op("SEGMENT", "Start", "1020", "End", "1038"),
                Op("PREDETREND"), Op("PREUNKNOWN"));
            var results = new Dictionary<string, double>();
            string err = null;

            // The points 1000..1018 run 19, 17, ..., 1 and the points 1020..1038 run 1..19, each
            // linear in its segment; PREUNKNOWN is passed over and the call still succeeds.
            Assert.True(recipe.predict_all(1000, 1038, 2, Values(1000, 1038, 2, w => Math.Abs(w - 1019)), ref results, ref err), err);
            Assert.Equal(0.5, results["Protein"], 6);
        }

        [Fact]
        public void PredictAll_WithPresetMatrices_SubtractsReferencesAndDeflatesForH()
        {
            // As loadPRD leaves a recipe: W, P, T, SS given; DSMN and MEANAVE carry their references as JSON text.
            string ones = "[" + string.Join(",", Enumerable.Repeat("1", 20)) + "]";
            Recipe recipe = Loaded(Op("SEGMENT", "Start", "1000", "End", "1038"),
                Op("DSMN", "Method", "1", "DsMnRefArray", "[" + ones + "," + ones + "]"),
                Op("MEANAVE", "MeanRefArray", ones.Replace("1", "2")));
            // Two factors: the first weighs the first point, the second weighs the first two
            // points.
            recipe.W = new[] { new[] { Unit(0).Select(v => (float)v).ToArray(), Unit(0).Zip(Unit(1), (a, b) => (float)(a + b)).ToArray() } };
            recipe.P = new[] { new[] { Unit(0).Select(v => (float)v).ToArray(), new float[20] } };
            recipe.T = new[] { new[] { new[] { -2f, 1f }, new[] { 0f, 0f } } };
            recipe.SS = new[] { new[] { 1f, 4f } };
            var results = new Dictionary<string, double>();
            string err = null;
            float[] x = Values(1000, 1038, 2, w => (w - 1000) / 2 + 1).Select(v => (float)v).ToArray();

            Assert.True(recipe.predict_all(1000, 1038, 2, x, ref results, ref err), err);
            // The sum of k - 2 over 0..19 is 190 - 40 = 150; times 0.1 plus 0.5 gives 15.5.
            Assert.Equal(15.5, results["Protein"], 4); // points k - 2 for k = 0..19
            Assert.Equal(1.25f, recipe.H[0], 4);       // t = (-2, -1): (2/1 + 1/2) / 2
            Assert.Equal(0.5f, recipe.nH[0], 4);       // nearest score (-2, 1): (0 + 2/2) / 2
        }

        [Fact]
        public void PredictAll_TooFewPointsLeft_ReportsNoFinalSpectrum()
        {
            // The only segment keeps 1000..1018, 10 of the 20 points the coefficients cover.
            Recipe recipe = Loaded(Op("SEGMENT", "Start", "1000", "End", "1018"));
            var results = new Dictionary<string, double>();
            string err = null;

            Assert.False(recipe.predict_all(1000, 1038, 2, Values(1000, 1038, 2, w => 1), ref results, ref err));
            Assert.Equal("no spectrum data in final results", err);
        }

        [Fact]
        public void Bound_TakesTheSubGrid()
        {
            // The grid 996..1042 has 24 points; the bound drops two at each end.
            var wide = new Spectra2(996, 1042, 2, Values(996, 1042, 2, w => w * w));
            Spectra2 bounded = wide.Bound(1000, 1038, 2);

            Assert.Equal(20, bounded.getnumWaves());
            for (int i = 0; i < 20; i++)
                Assert.Equal(Math.Pow(1000 + 2 * i, 2), bounded.getSpectraValue(i), 6);
        }

        // Where the new grid reaches past the spectrum, the end values are held.
        [Fact]
        public void Conform_InterpolatesAndHoldsTheEndValues()
        {
            // New point i lies at 995 + i, so at old index (i - 5) / 2, clamped to 0..19; for
            // example, i = 0 gives 1, i = 6 gives 1.5 and i = 48 gives 20.
            Spectra2 s = Spectrum(i => i + 1).Conform(995, 1043, 1);
            Assert.Equal(49, s.getnumWaves());
            for (int i = 0; i < 49; i++)
                Assert.Equal(Math.Min(Math.Max((i - 5) / 2.0, 0), 19) + 1, s.getSpectraValue(i), 6);
            // 1000 to 1001.9 in steps of 0.1: the quotient comes out just below 19.
            s = Spectrum(i => i).Conform(1000, 1001.9, 0.1);
            Assert.True(s.isInitialized());
            Assert.Equal(20, s.getnumWaves());
            // 1001.9 is 0.95 of the way from 1000 to 1002, between the values 0 and 1.
            Assert.Equal(0.95, s.getSpectraValue(19), 6);
        }

        [Fact]
        public void Snv_CentresAndDividesBySampleStandardDeviation()
        {
            Spectra2 s = Spectrum(i => i + 1, 10);
            var args = Args();
            Assert.True(s.SNV(ref args));
            // Values 1..10 have mean 5.5 and squared deviations summing to 82.5; divided by n - 1
            // = 9, that gives sd ≈ 3.03.
            double sd = Math.Sqrt(Enumerable.Range(1, 10).Sum(v => (v - 5.5) * (v - 5.5)) / 9);
            for (int i = 0; i < 10; i++)
                Assert.Equal((i + 1 - 5.5) / sd, s.getSpectraValue(i), 9);
        }

        /// <summary>
        /// Every point's validity flag is checked, but a value only where the point is valid.
        /// </summary>
        static void AssertValidPoints(Spectra2 s, Func<int, bool> valid, Func<int, double> value)
        {
            for (int i = 0; i < s.getnumWaves(); i++)
            {
                Assert.True(valid(i) == s.isValid(i), "point " + i);
                if (valid(i))
                    Assert.Equal(value(i), s.getSpectraValue(i), 6);
            }
        }

        [Fact]
        public void Derivative_Method1_GapDifferencesAndSmoothing()
        {
            Spectra2 s = Spectrum(i => i * i);
            // The second difference of i² is (i+1)² - 2i² + (i-1)² = 2; the points 0 and 19 lack a
            // neighbour and are invalid.
            var args = Args("Order", "2", "Gap", "1", "Smooth", "1", "Skip", "false", "Ddefuc", "false");
            Assert.True(s.Derivative(ref args));
            AssertValidPoints(s, i => i >= 1 && i <= 18, i => 2);

            s = Spectrum(i => i * i);
            // Order 0 with Smooth 3 is the mean of three neighbouring squares, i² + 2/3.
            args = Args("Order", "0", "Gap", "1", "Smooth", "3", "Skip", "false", "Ddefuc", "false");
            Assert.True(s.Derivative(ref args));
            AssertValidPoints(s, i => i >= 1 && i <= 18, i => i * i + 2.0 / 3);

            // Order 1 is the first point minus the one Gap further; Skip keeps every Gap-th point.
            s = Spectrum(i => 2 * i);
            args = Args("Order", "1", "Gap", "2", "Smooth", "1", "Skip", "true", "Ddefuc", "true");
            Assert.True(s.Derivative(ref args));
            // 2i - 2(i + 2) = -4 at each kept point.
            AssertValidPoints(s, i => i % 2 == 1 && i <= 17, i => -4);
        }

        [Fact]
        public void Derivative_Methods2And3_GiveTheSlope_UnknownMethodFails()
        {
            Spectra2 s = Spectrum(i => 3 * i + 1);
            // Method 2 with Gap 1 gives the slope 3 at 1..18.
            var args = Args("Order", "1", "Gap", "1", "Smooth", "0", "Skip", "false", "Ddefuc", "false", "Method", "2");
            Assert.True(s.Derivative(ref args));
            AssertValidPoints(s, i => i >= 1 && i <= 18, i => 3);

            s = Spectrum(i => 3 * i + 1);
            // Method 3 with Gap 2 loses two points at each end, leaving 2..17.
            args = Args("Order", "1", "Gap", "2", "Smooth", "0", "Skip", "false", "Ddefuc", "false", "Method", "3");
            Assert.True(s.Derivative(ref args));
            AssertValidPoints(s, i => i >= 2 && i <= 17, i => 3);

            s = Spectrum(i => 3 * i + 1);
            // Only Method changes and the other keys stay; the call fails and the spectrum is left
            // as it was.
            args["Method"] = "9";
            Assert.False(s.Derivative(ref args));
            AssertValidPoints(s, i => true, i => 3 * i + 1);
        }

        [Fact]
        public void Smooth_AveragesAndKeepsTheEnds()
        {
            Spectra2 s = Spectrum(i => i * i);
            var args = Args("Gap", "1");
            Assert.True(s.Smooth(ref args));
            // The interior points become i² + 2/3; the two end points keep their values.
            AssertValidPoints(s, i => true, i => i == 0 || i == 19 ? i * i : i * i + 2.0 / 3);
        }

        [Fact]
        public void Skip_KeepsEveryGapthPoint()
        {
            Spectra2 s = Spectrum(i => i);
            var args = Args("Gap", "3");
            Assert.True(s.Skip(ref args));
            // Gap 3 keeps 0, 3, ..., 18.
            AssertValidPoints(s, i => i % 3 == 0, i => i);

            s = Spectrum(i => i);
            args = Args("Gap", "1");
            Assert.True(s.Skip(ref args));
            AssertValidPoints(s, i => true, i => i);

            // A point a derivative left invalid stays out.
            s = Spectrum(i => 3 * i + 1);
            args = Args("Order", "1", "Gap", "1", "Smooth", "0", "Skip", "false", "Ddefuc", "false", "Method", "2");
            Assert.True(s.Derivative(ref args));
            args = Args("Gap", "2");
            Assert.True(s.Skip(ref args));
            // Only the even indices inside 1..18 survive both steps: 2, 4, ..., 18.
            AssertValidPoints(s, i => i % 2 == 0 && i >= 1 && i <= 18, i => 3);
        }

        [Fact]
        public void DsMn_ScalesByTheReferences_RefusesShortOrUnknown()
        {
            Spectra2 s = Spectrum(i => 2 * i + 1);
            string ref0 = "[" + string.Join(",", Enumerable.Repeat("1", 20)) + "]";
            var args = Args("Method", "4", "DsMnRefArray", "[" + ref0 + "," + ref0.Replace("1", "2") + "]");
            Assert.True(s.DsMn(ref args));
            // Each value 2i + 1 becomes i; for example, 11 becomes 5.
            AssertValidPoints(s, i => true, i => i);

            args = Args("Method", "7", "DsMnRefArray", "[" + ref0 + "]");
            // Method 7 is refused; below, a 3-value reference, shorter than the 20 points, is
            // refused by both DsMn and MeanCenter.
            Assert.False(s.DsMn(ref args));
            args = Args("Method", "1", "DsMnRefArray", "[[1,2,3]]");
            Assert.False(s.DsMn(ref args));
            args = Args("MeanRefArray", "[1,2,3]");
            Assert.False(s.MeanCenter(ref args));
            // The refused calls leave the values as DsMn set them.
            AssertValidPoints(s, i => true, i => i);
        }
    }
}
