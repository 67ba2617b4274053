/*
 * Checks the Alligator prediction engine by building PredictionNew objects by hand. Each test
 * compares what the engine's calculate, predict, check, pretreatment, formula, spline,
 * serialisation and decryption methods give against values the test works out itself. Engine sizes
 * and fills one model per constituent, and Spc copies rows into a Spectra on a wavelength grid.
 * OneTerm and PlsModel build on Engine to set up a one-term MLR or a two-factor PLS model, and
 * tests then overwrite single fields before calling the engine. Results are read back from public
 * arrays such as l_erg, l_scores and l_H, indexed by sample first; the calculate, predict and
 * check calls here return 0 on success and a negative code for a rejected spectrum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Accord.MachineLearning.VectorMachines;
using Accord.Neuro;
using Accord.Statistics.Kernels;
using Alligator;
using Xunit;

namespace Scanner.Tests
{
    // The prediction engine (Alligator.PredictionNew) as the window uses it. The model classes can't be
    // made under Mono (their initialisers read MainWindow's statics), so each test fills the engine's
    // public fields the way Alligator.ReadModel does (Alligator.Prepare sizes them) from a model the
    // test computes.
    public class EngineTests
    {
        /// <summary>
        /// Default start wavelength and interval, shared by Engine and most Spc calls so that a
        /// spectrum lies on the model's own grid unless a test passes another one.
        /// </summary>
        const float Sw = 1100, Wi = 2;

        /// <summary>
        /// Every constituent gets the same grid of nw points from sw in steps of wi. With the
        /// defaults and nw = 12, ew = 1100 + 11 * 2 = 1122, which is the end wavelength predict is
        /// later given for 12 points.
        /// </summary>
        static PredictionNew Engine(int nc, int nw, float sw = Sw, float wi = Wi)
        {
            // Prepare sizes the per-constituent arrays for nc constituents; the loop only fills
            // them.
            PredictionNew p = Alligator.Alligator.Prepare(nc);
            for (int k = 0; k < nc; k++)
            {
                p.nw[k] = nw;
                p.sw[k] = sw;
                p.ew[k] = sw + (nw - 1) * wi;
                p.wi[k] = wi;
                // Every point is flagged with 1. The scatter means are left at zero, the slope at
                // 1, and the names are C0, C1 and so on, so the formula test can rename one.
                p.oi[k] = Enumerable.Repeat((char)1, nw).ToArray();
                p.mscmean[k] = new float[nw];
                p.emscmean[k] = new float[nw];
                p.slope[k] = 1;
                p.nameeqa[k] = "C" + k;
            }
            return p;
        }

        /// <summary>
        /// One row per params array, each copied into l_spect[sample, point]. The point count is
        /// taken from the first row, so all rows must have that length: a shorter row throws and a
        /// longer one is cut off. With no rows at all, rows[0] throws.
        /// </summary>
        static Spectra Spc(float sw, float wi, params float[][] rows)
        {
            Spectra s = new Spectra();
            s.ns = rows.Length;
            s.nw = rows[0].Length;
            s.sw = sw;
            s.wi = wi;
            // The end wavelength is derived the same way as in Engine, so a spectrum of nw points
            // at the same sw and wi covers exactly the model's grid.
            s.ew = sw + (s.nw - 1) * wi;
            s.l_spect = new float[s.ns, s.nw];
            for (int i = 0; i < s.ns; i++)
                for (int j = 0; j < s.nw; j++)
                    s.l_spect[i, j] = rows[i][j];
            return s;
        }

        // An MLR model of one term: the result is b0 + (x[dp-1] - mean) * b of the treated spectrum.
        static PredictionNew OneTerm(int nw, int dp, float b0 = 0, float b = 1, float mean = 0)
        {
            PredictionNew p = Engine(1, nw);
            p.fact[0] = 1;
            p.b0[0] = new[] { b0 };
            p.bs[0] = new[] { new[] { b } };
            // The term's point is 1-based: dp = 4 reads index 3 of the treated spectrum.
            p.dp = new[] { new[] { dp } };
            p.XMean = new[] { new[] { mean } };
            return p;
        }

        // Synthetic spectra from two components; the constituent is 5 + 2 c1 - c2.
        static float[] Spectrum(double c1, double c2, int nw = 12)
        {
            // Point j is 1 + 0.05 j + c1 sin(j/2) + c2 cos(j/3), for example 1 + c2 at j = 0.
            // Because the spectrum is linear in c1 and c2 and the constituent is too, a two-factor
            // PLS fitted on such spectra predicts new ones exactly.
            return Enumerable.Range(0, nw).Select(j => (float)(1 + 0.05 * j + c1 * Math.Sin(j / 2.0) + c2 * Math.Cos(j / 3.0))).ToArray();
        }

        // A two-factor PLS model fitted with the engine's own PLShome on 20 synthetic spectra, stored as
        // ReadModel stores a PLSModel (b0/bs per factor, weights, loadings, scores, 1/variance of scores).
        static PredictionNew PlsModel(int nc = 1)
        {
            // A fixed seed makes the 20 component pairs, each in [-0.5, 0.5), and hence the fitted
            // model the same on every run.
            var rnd = new Random(1);
            int n = 20, nw = 12, nf = 2;
            var c = Enumerable.Range(0, n).Select(i => new[] { rnd.NextDouble() - 0.5, rnd.NextDouble() - 0.5 }).ToArray();
            double[][] x = c.Select(ci => Spectrum(ci[0], ci[1]).Select(v => (double)v).ToArray()).ToArray();
            double[] y = c.Select(ci => 5 + 2 * ci[0] - ci[1]).ToArray();
            // X and y are centred on their training means before fitting; the means are kept to
            // build the intercepts and pls1mean below.
            double[] xm = Enumerable.Range(0, nw).Select(j => x.Average(r => r[j])).ToArray();
            double ym = y.Average();
            double[][] xc = x.Select(r => r.Select((v, j) => v - xm[j]).ToArray()).ToArray();
            double[][] yc = y.Select(v => new[] { v - ym }).ToArray();
            var pls = new PLShome(xc, yc, nf, 0);

            // Only constituent 0 is filled with the PLS model. The outer arrays are sized for nc,
            // so further constituents keep Engine's defaults for a test to set.
            PredictionNew p = Engine(nc, nw);
            p.eqa_ns[0] = n;
            p.eqa_mean[0] = (float)ym;
            p.fact[0] = nf;
            p.factor[0] = nf;
            p.pls1mean = new float[nc][];
            p.pls1mean[0] = xm.Select(v => (float)v).ToArray();
            p.b0[0] = new float[nf];
            p.bs[0] = new float[nf][];
            p.weights = new float[nc][][];
            p.loadings = new float[nc][][];
            p.cscores = new float[nc][][];
            p.r = new float[nc][];
            p.weights[0] = new float[nf][];
            p.loadings[0] = new float[nf][];
            p.cscores[0] = new float[nf][];
            p.r[0] = new float[nf];
            for (int f = 0; f < nf; f++)
            {
                // The regression vector of factor f is read point by point: the model's prediction
                // for the unit vector at point j, taken at factor f, serves as coefficient j.
                double[] b = Enumerable.Range(0, nw).Select(j => pls.Transform(new[] { Enumerable.Range(0, nw).Select(i => i == j ? 1.0 : 0).ToArray() }, f)[0][0]).ToArray();
                p.bs[0][f] = b.Select(v => (float)v).ToArray();
                // The intercept folds the centring in. b0 + sum of x_j b_j on a raw spectrum
                // equals ym + sum of (x_j - xm_j) b_j on the centred one.
                p.b0[0][f] = (float)(ym - Enumerable.Range(0, nw).Sum(j => xm[j] * b[j]));
                p.weights[0][f] = Enumerable.Range(0, nw).Select(j => (float)pls.Weights[j, f]).ToArray();
                p.loadings[0][f] = Enumerable.Range(0, nw).Select(j => (float)pls.Loadings[j, f]).ToArray();
                // Training scores of factor f are the centred spectra projected straight onto that
                // factor's weights, and r holds 1 over the mean square of those scores.
                p.cscores[0][f] = xc.Select(r => (float)Enumerable.Range(0, nw).Sum(j => r[j] * pls.Weights[j, f])).ToArray();
                p.r[0][f] = (float)(1 / p.cscores[0][f].Select(v => (double)v * v).Average());
            }
            return p;
        }

        [Fact]
        public void PlsModelSetPredictsHeldOutSampleAndFormulaConstituent()
        {
            // Constituent 0 is the PLS model named FAT; constituent 1 is turned into a formula
            // over it.
            PredictionNew p = PlsModel(2);
            p.nameeqa[0] = "FAT";
            p.eqa_ns[1] = 0;                 // a formula over the constituents before it
            p.fact[1] = 1;
            p.eqaformular[1] = "2*FAT+1";
            // For c1 = 0.3 and c2 = -0.7 the constituent is 5 + 0.6 + 0.7 = 6.3. The last index of
            // l_erg is the factor, so [0][0][1] is FAT at two factors, and the formula gives 2 *
            // 6.3 + 1 = 13.6 at [0][1][0].
            Assert.Equal(0, p.calculate(Spc(Sw, Wi, Spectrum(0.3, -0.7))));
            Assert.Equal(6.3, p.l_erg[0][0][1], 3);
            Assert.Equal(13.6, p.l_erg[0][1][0], 3);
            Assert.True(p.l_H[0][0][1] > 0);
        }

        // ReadModel gives the engine the chosen factor count ("No_of_factors_to_use") of a model stored with more
        // factors, and the window reads the result there. The model objects are made without their initialisers.
        [Fact]
        public void PlsModelIsPredictedAtItsChosenFactorCount()
        {
            // GetUninitializedObject makes the model objects without running any constructor or
            // field initialiser, so every field the engine reads is set by hand.
            Func<Type, object> bare = System.Runtime.Serialization.FormatterServices.GetUninitializedObject;
            var m = (PLSModel)bare(typeof(PLSModel));
            // Factor = 2 picks the second of the three stored factors. Ns = 3 matches the three
            // scores stored per factor.
            m.Nw = 4; m.Sw = Sw; m.Ew = Sw + 3 * Wi; m.Ns = 3; m.Factor = 2; m.Slope_adjustment = 1;
            m.Oi = new byte[] { 1, 1, 1, 1 }; m.XMean = new double[4]; m.Range = new float[6];
            m.factors = new System.Collections.ObjectModel.ObservableCollection<PLSFactor>();
            for (int f = 0; f < 3; f++)
            {
                var fa = (PLSFactor)bare(typeof(PLSFactor));
                // Each factor's B is all zeros, so a zero spectrum predicts exactly that factor's
                // B0: 1, 2 or 3 for factors 1 to 3.
                fa.B0 = f + 1; fa.B = new float[4]; fa.Weights = fa.Loadings = new double[4]; fa.Scores = new double[3];
                m.factors.Add(fa);
            }
            PredictionNew p = Alligator.Alligator.ReadModel(new System.Collections.ObjectModel.ObservableCollection<PLSModel> { m });
            Assert.Equal(0, p.calculate(Spc(Sw, Wi, new float[4])));
            Assert.Equal(2, p.l_erg[0][0][p.fact[0] - 1]);   // factor 2's b0
        }

        // Models up to 0.12.5.40 score every factor on the same spectrum; later ones deflate each score
        // out before the next. The version is compared as a whole (0.11.9.0 is older).
        [Theory]
        [InlineData("Alligator 0.11.9.0", false)]
        [InlineData("Alligator 0.12.5.40", false)]
        [InlineData("Alligator 0.12.6.0", true)]
        public void ScoreDeflationFollowsModelVersion(string version, bool deflated)
        {
            // The expected second score is built by hand. Centre the spectrum on pls1mean and
            // project it on weight 0 to get s0; for a deflated version, subtract s0 times loading
            // 0 first; then project on weight 1.
            PredictionNew p = PlsModel();
            p.Alligator_version[0] = version;
            float[] x = Spectrum(0.2, 0.1);
            p.calculate(Spc(Sw, Wi, x));
            double[] xc = x.Select((v, j) => (double)v - p.pls1mean[0][j]).ToArray();
            double s0 = xc.Select((v, j) => v * p.weights[0][0][j]).Sum();
            if (deflated)
                xc = xc.Select((v, j) => v - s0 * p.loadings[0][0][j]).ToArray();
            double s1 = xc.Select((v, j) => v * p.weights[0][1][j]).Sum();
            Assert.Equal(s1, p.l_scores[0][0][1], 4);
        }

        [Fact]
        public void PredictOverloadsUseSerialNumberAndDetectorChange()
        {
            // Model 0 is given instrument name M1 for the serial-number overloads below.
            PredictionNew p = PlsModel();
            p.mn[0] = "M1";
            float[] x = Spectrum(0.3, -0.7);
            // 1100 + 11 * 2 = 1122, the end of the 12-point model grid, so the spectrum passes the
            // grid check.
            float ew = Sw + 11 * Wi;
            Assert.Equal(0, p.predict(x, 12, Sw, ew, "", "", 1));
            Assert.Equal(6.3, p.results[0], 3);
            // One score per factor of the two-factor model.
            Assert.Equal(2, p.scores[0].Length);
            // the spectrum's serial number is the model's instrument: no transfer needed
            Assert.Equal(0, p.predict(x, 12, Sw, ew, "", "", "M1", "", 1));
            // A different serial number with no transfer file named is rejected with -11.
            Assert.Equal(-11, p.predict(x, 12, Sw, ew, "", "", "S9", "", 1));
            // a detector change at 1110 nm where the model has none
            Assert.Equal(-21, p.predict(x, 12, Sw, ew, 1110f, "", "", 1));
            // A detector change given at the start wavelength itself is accepted.
            Assert.Equal(0, p.predict(x, 12, Sw, ew, Sw, "", "", "", "", 1));
        }

        // An exception after the checks (here a chosen factor count beyond the stored factors) is
        // an error, not a result.
        [Fact]
        public void PredictReportsAnExceptionAfterTheChecksAsAnError()
        {
            PredictionNew p = PlsModel();
            // The chosen factor count 3 passes the checks but exceeds the two stored factors, so
            // the failure comes from the calculation and is reported as -1.
            p.factor[0] = 3;
            Assert.Equal(-1, p.predict(Spectrum(0.3, -0.7), 12, Sw, Sw + 11 * Wi, "", "", 1));
        }

        [Fact]
        public void MlrPredictsEverySampleAndUndoesLogPerModel()
        {
            // Two terms at 1-based points 3 and 7, that is s[2] and s[6], with means 0.1 and 0.2,
            // coefficients 2 and -1 and intercept 0.5. With logValue set the engine returns 10
            // raised to the model value.
            PredictionNew p = OneTerm(12, 3, b0: 0.5f, b: 2, mean: 0.1f);
            p.fact[0] = 2;
            p.bs[0] = new[] { new[] { 2f }, new[] { -1f } };
            p.dp[0] = new[] { 3, 7 };
            p.XMean[0] = new[] { 0.1f, 0.2f };
            p.logValue[0] = true;
            float[] a = Spectrum(0.1, 0.2), b = Spectrum(-0.3, 0.4);
            // Both spectra go in one Spectra, and each gets its own row of l_erg, [0] and [1].
            Assert.Equal(0, p.calculateMLR(Spc(Sw, Wi, a, b)));
            Func<float[], double> expect = s => Math.Pow(10, 0.5 + (s[2] - 0.1) * 2 - (s[6] - 0.2));
            Assert.Equal(expect(a), p.l_erg[0][0][0], 3);
            Assert.Equal(expect(b), p.l_erg[1][0][0], 3);
        }

        // Ratio terms: numerator first derivative (gap 1) at point 5 over the untreated point 5.
        [Fact]
        public void MlrRatioTermTreatsNumeratorAndDenominatorSeparately()
        {
            // With nr set, the numerator and the denominator each get their own derivative, gap
            // and smoothing settings. Only the numerator has a first derivative here.
            PredictionNew p = OneTerm(12, 5, b0: 1, b: 3);
            p.nr[0] = true;
            p.dndp = new[] { new[] { 5 } };
            p.nder = new[] { new[] { 1 } };
            p.ngap = new[] { new[] { 1 } };
            p.nsm = new[] { new[] { 0 } };
            p.dnder = new[] { new[] { 0 } };
            p.dngap = new[] { new[] { 1 } };
            p.dnsm = new[] { new[] { 0 } };
            float[] x = Enumerable.Range(0, 12).Select(j => 1f + 0.01f * j * j).ToArray();
            Assert.Equal(0, p.calculateMLR(Spc(Sw, Wi, x)));
            // x = 1 + 0.01 j^2, and point 5 is index 4. The numerator is the centred difference
            // (x[5] - x[3]) / 2 = (1.25 - 1.09) / 2 = 0.08 and the denominator is x[4] = 1.16, so
            // the result is 1 + 0.08 / 1.16 * 3, about 1.207.
            Assert.Equal(1 + (x[5] - x[3]) / 2 / x[4] * 3, p.l_erg[0][0][0], 4);
        }

        [Fact]
        public void PcaScoresAndHUseEachPointsMeanAndSd()
        {
            float[][] w = { new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0f }, new[] { 1f, -1f, 0f, 0f, 0.5f } };
            // PCAModel2nmdl turns the stored PCA model into engine fields, including pcamean and
            // pcasd, which the expected scores below read back.
            PredictionNew p = Alligator.Alligator.PCAModel2nmdl(new PCAModel { Name = "P", Nw = 5, Sw = Sw, Ew = Sw + 4 * Wi,
                Eigenvalues = new[] { 4f, 1f }, Loadings = w, XMean = new[] { 1f, 2f, 3f, 4f, 5f }, XSd = new[] { 1f, 2f, 1f, 2f, 1f },
                Mscmean = new float[5], Oi = new byte[] { 1, 1, 1, 1, 1 } });
            float[] s = { 2f, 2f, 5f, 6f, 5f };
            Assert.Equal(0, p.calculatePCA(Spc(Sw, Wi, s)));
            // Each point is centred and divided by its own sd: (2,2,5,6,5) gives (1,0,2,1,0).
            // Scores are 0.5 * 4 = 2 and 1 - 0 = 1, and H is the mean over both components of
            // score squared over eigenvalue, (4/4 + 1/1) / 2 = 1.
            double[] t = w.Select(v => Enumerable.Range(0, 5).Sum(d => (double)(s[d] - p.pcamean[d]) / p.pcasd[d] * v[d])).ToArray();
            Assert.Equal(t[0], p.l_scores[0][0][0], 4);
            Assert.Equal(t[1], p.l_scores[0][1][0], 4);
            Assert.Equal((t[0] * t[0] / 4 + t[1] * t[1]) / 2, p.l_H[0][1][0], 4);
        }

        // A spectrum wider than the model and its transfer grid is trimmed, and the trimmed part is what
        // gets transferred and scored.
        [Fact]
        public void PcaTransfersTheTrimmedSpectrum()
        {
            // The model covers 1110 to 1130, one component with every loading 1, mean 0 and sd 1,
            // so its score is the plain sum of the points it sees.
            PredictionNew p = Engine(1, 11, 1110);
            p.Eigenvalues = new[] { 1f };
            p.weights = new[] { Enumerable.Repeat(new[] { 1f }, 11).ToArray() };
            p.pcamean = new float[11];
            p.pcasd = Enumerable.Repeat(1f, 11).ToArray();
            // The transfer uses a = 0, b = 1 and c = 0, which maps each point to itself. Setting
            // std_flag afterwards makes calculatePCA apply it.
            Alligator.Alligator.TModel2Nmdl(new TModel { sws = 1110, ews = 1130, wis = 2, nws = 11, a = new float[21], b = Enumerable.Repeat(1f, 21).ToArray(), c = new float[21] }, p, 0);
            p.std_flag[0] = true;
            float[] s = Enumerable.Range(0, 21).Select(j => (float)j).ToArray();
            Assert.Equal(0, p.calculatePCA(Spc(1100, 2, s)));
            // The spectrum runs 1100 to 1140 with value j at point j. Trimmed to 1110..1130 it
            // keeps points 5 to 15, whose sum 110 is the expected score.
            Assert.Equal(Enumerable.Range(5, 11).Sum(), p.l_scores[0][0][0], 3);
        }

        [Fact]
        public void TransferModelMapsSlaveSpectrumOntoMaster()
        {
            // A one-term model on 1110..1130 reading 1-based point 4, with intercept 1 and
            // coefficient 2, belonging to instrument MASTER.
            PredictionNew p = OneTerm(11, 4, b0: 1, b: 2);
            p.sw[0] = 1110; p.ew[0] = 1130;
            p.mn[0] = "MASTER";
            var t = new TModel { sns = "SLAVE", mns = "MASTER", sws = 1110, ews = 1130, wis = 2, nws = 11,
                a = Enumerable.Repeat(0.5f, 11).ToArray(), b = Enumerable.Repeat(2f, 11).ToArray(), c = Enumerable.Repeat(0.1f, 11).ToArray() };
            // TModel2Nmdl copies the transfer model into the engine for constituent 0. From the
            // expected value, a point x maps to c x^2 + b x + a, here 0.1 x^2 + 2 x + 0.5.
            Alligator.Alligator.TModel2Nmdl(t, p, 0);
            Spectra s = Spc(1100, 2, Enumerable.Range(0, 21).Select(j => 0.1f * j).ToArray());
            s.mn = "SLAVE";
            // The spectrum's serial number matches the transfer's slave and the transfer's master
            // matches the model, so the check passes and switches the transfer on through
            // std_flag.
            Assert.Equal(0, p.checksnmn(0, s, "slave.std"));
            Assert.True(p.std_flag[0]);
            Assert.Equal(0, p.calculateMLR(s));
            // Trimming drops the first 5 points, so point 4 of the model is raw index 8 with value
            // 0.8. Transferred, that is 0.064 + 1.6 + 0.5 = 2.164, giving 1 + 2 * 2.164 = 5.328.
            float x = 0.1f * (5 + 3);          // point 4 of the spectrum trimmed to 1110..1130
            Assert.Equal(1 + 2 * (0.1 * x * x + 2 * x + 0.5), p.l_erg[0][0][0], 4);
        }

        [Fact]
        public void ChecksnmnRequiresMatchingTransferModel()
        {
            PredictionNew p = OneTerm(11, 4);
            p.mn[0] = "MASTER";
            Spectra s = Spc(Sw, Wi, new float[11]);
            s.mn = "MASTER";
            // Same instrument as the model: accepted with no transfer.
            Assert.Equal(0, p.checksnmn(0, s, ""));
            Assert.False(p.std_flag[0]);
            s.mn = "SLAVE";
            // Return codes by cause: -11 for a foreign serial number with no transfer file named,
            // -12 when the transfer's master is not the model's instrument, -13 when the
            // transfer's slave is not the spectrum's instrument.
            Assert.Equal(-11, p.checksnmn(0, s, ""));
            p.mns = "OTHER"; p.sns = "SLAVE";
            Assert.Equal(-12, p.checksnmn(0, s, "a.std"));
            p.mns = "MASTER"; p.sns = "THIRD";
            Assert.Equal(-13, p.checksnmn(0, s, "a.std"));
        }

        [Fact]
        public void ChecknireqaRejectsGridUnitsAndDetectorChange()
        {
            PredictionNew p = OneTerm(11, 4);
            p.xUnit[0] = "nm"; p.yUnit[0] = "log(1/R)";
            Func<Spectra> ok = () => { var s = Spc(Sw, Wi, new float[11]); s.xUnit = "nm"; s.yUnit = "absorbance"; return s; };
            // A model in log(1/R) accepts a spectrum in absorbance. A different x unit gives -10
            // and a different y unit -11.
            Assert.Equal(0, p.checknireqa(0, ok()));
            var u = ok(); u.xUnit = "cm-1";
            Assert.Equal(-10, p.checknireqa(0, u));
            u = ok(); u.yUnit = "reflectance";
            Assert.Equal(-11, p.checknireqa(0, u));
            // Nine points end at 1116, short of the model's 1120, giving -2.
            u = Spc(Sw, Wi, new float[9]); u.xUnit = "nm"; u.yUnit = "absorbance";
            Assert.Equal(-2, p.checknireqa(0, u));
            // A spectrum with a detector change at point 4 fails against a model without one (-21)
            // and passes once the model records the same one.
            u = ok(); u.nw1 = 4;
            Assert.Equal(-21, p.checknireqa(0, u));
            p.nw1[0] = 4;
            Assert.Equal(0, p.checknireqa(0, u));
            // Descending wavelengths: a spectrum reaching past both ends of the model is accepted.
            p.sw[0] = 1120; p.ew[0] = 1100; p.nw1[0] = 0;
            u = Spc(1124, Wi, new float[15]); u.xUnit = "nm"; u.yUnit = "absorbance"; u.ew = 1096;
            Assert.Equal(0, p.checknireqa(0, u));
        }

        // A spectrum on a finer grid is resampled onto the model's points by natural cubic spline.
        [Fact]
        public void FinerSpectrumIsSplinedOntoModelGrid()
        {
            PredictionNew p = OneTerm(12, 4);
            // The values are linear in wavelength on a 1 nm grid from 1100 to 1122, so the spline
            // reproduces the line. Model point 4 lies at 1106, giving 0.01 * 1106 - 10 = 1.06.
            float[] s = Enumerable.Range(0, 23).Select(j => 0.01f * (Sw + j) - 10).ToArray();
            Assert.Equal(0, p.calculateMLR(Spc(Sw, 1, s)));
            Assert.Equal(0.01 * 1106 - 10, p.l_erg[0][0][0], 4);
        }

        [Fact]
        public void SvmRegressionScoresReducedSpectrum()
        {
            PredictionNew p = Engine(1, 6);
            // With rf 2 the machine sees points 0, 2 and 4 of the six, that is (1, 0.5, 1); the
            // interleaved 9s are skipped.
            p.rf[0] = 2;
            p.eqa_mean[0] = 10;
            var sv = new[] { new double[] { 1, 0, 1 }, new double[] { 0, 1, 0 } };
            p.svm = new[] { new SupportVectorMachine<IKernel>(3, new Gaussian(1)) { SupportVectors = sv, Weights = new[] { 2.0, -1.0 }, Threshold = 0.5 } };
            float[] x = { 1, 9, 0.5f, 9, 1, 9 };
            Assert.Equal(0, p.calculateSVM(Spc(Sw, Wi, x)));
            double[] r = { 1, 0.5, 1 };
            // Gaussian(1) is exp(-0.5 d^2). Distances squared are 0.25 and 2.25, so the result is
            // 10 + 0.5 + 2 * 0.8825 - 0.3247, about 11.94, with eqa_mean added to the machine's
            // output.
            Func<double[], double> k = v => Math.Exp(-0.5 * v.Select((e, i) => (e - r[i]) * (e - r[i])).Sum());
            Assert.Equal(10 + 0.5 + 2 * k(sv[0]) - k(sv[1]), p.l_erg[0][0][0], 4);
        }

        [Fact]
        public void AnnRegressionScalesInputsAndOutput()
        {
            PredictionNew p = Engine(1, 2);
            var net = new ActivationNetwork(new SigmoidFunction(1), 2, 1);
            net.Layers[0].Neurons[0].Weights = new[] { 1.0, -1.0 };
            net.Layers[0].Neurons[0].Threshold = 0.2;
            p.network = new[] { net };
            // Each input is scaled by its own range: (1.5 - 0) / 2 = 0.75 and (1.5 - 1) / 2 =
            // 0.25. The sigmoid output is mapped back onto 10..20.
            p.Minx = new[] { new[] { 0.0, 1.0 } };
            p.Maxx = new[] { new[] { 2.0, 3.0 } };
            p.YMin = new[] { 10f };
            p.YMax = new[] { 20f };
            Assert.Equal(0, p.calculateANN(Spc(Sw, Wi, new[] { 1.5f, 1.5f })));
            double o = 1 / (1 + Math.Exp(-(0.75 - 0.25 + 0.2)));
            Assert.Equal(10 + 10 * o, p.l_erg[0][0][0], 4);
            // A coarser spectrum is splined onto the model's four points, and all four go to the network.
            p = Engine(1, 4);
            net = new ActivationNetwork(new SigmoidFunction(1), 4, 1);
            net.Layers[0].Neurons[0].Weights = new[] { 0.0, 0.0, 0.0, 1.0 };
            p.network = new[] { net };
            p.Minx = new[] { new[] { 0.0, 0.0, 0.0, 0.0 } };
            p.Maxx = new[] { new[] { 1.0, 1.0, 1.0, 1.0 } };
            p.YMin = new[] { 0f };
            p.YMax = new[] { 1f };
            // Three points at 1100, 1103 and 1106 with values 0.1 per nm from 1100 are splined
            // onto 1100, 1102, 1104 and 1106. Only the fourth input is weighted, and it reads 0.6
            // at 1106.
            Assert.Equal(0, p.calculateANN(Spc(Sw, 3, new[] { 0f, 0.3f, 0.6f })));
            Assert.Equal(1 / (1 + Math.Exp(-0.6)), p.l_erg[0][0][0], 4);
        }

        // Identification from PCA scores by a multiclass SVM; a point without spread (sd 0) is only
        // centred. The class index is named through the substitution lines.
        [Fact]
        public void IdentificationNamesTheDecidedClass()
        {
            PredictionNew p = Engine(1, 3);
            p.UID[0] = "PCA scores";
            p.subtype[0] = "SVM";
            // Substitution lines are separated by newlines; here each is name->short name->class
            // index.
            p.substitution = new[] { "Wheat->W->0\nRye->R->1" };
            p.Eigenvalues = new[] { 1f, 1f };
            p.pcaoi = new[] { (char)1, (char)1, (char)1 };
            p.pcamean = new[] { 0f, 1f, 0f };
            p.pcasd = new[] { 1f, 0f, 1f };
            // Component 0 has loadings (1,0,0) and component 1 has (0,1,1). The spectrum (0,2,1)
            // centred on (0,1,0) is (0,1,1), and point 1 with sd 0 is left undivided.
            p.weights = new[] { new[] { new[] { 1f }, new[] { 0f }, new[] { 0f } }, new[] { new[] { 0f }, new[] { 1f }, new[] { 1f } } };
            p.d3array = new[] { Enumerable.Range(0, 2).Select(c => Enumerable.Range(0, 2).Select(i => new double[] { -5, 0, 0, 0, 5 }).ToArray()).ToArray() };
            var mcs = new MulticlassSupportVectorMachine<Gaussian>(2, new Gaussian(1), 2);
            mcs.Models[0][0].SupportVectors = new[] { new double[] { 2, 0 }, new double[] { 0, 2 } };   // class 1 near (2, 0), class 0 near (0, 2)
            mcs.Models[0][0].Weights = new[] { 1.0, -1.0 };
            p.mcs = new[] { mcs };
            // Class 0 is decided, and its substitution line names it Wheat.
            Assert.Equal(0, p.calculateDA(Spc(Sw, Wi, new[] { 0f, 2f, 1f })));   // scores (0, 1 + 1)
            Assert.Equal(0, p.l_erg[0][0][0]);
            Assert.Equal("Wheat", p.l_Neighbor[0][0][0]);
            p.substitution = new[] { "Oats->0" };   // one arrow: name->class
            Assert.Equal(0, p.calculateDA(Spc(Sw, Wi, new[] { 0f, 2f, 1f })));
            Assert.Equal("Oats", p.l_Neighbor[0][0][0]);
        }

        [Fact]
        public void CalculatedConstituentsFromFormulas()
        {
            // Names and formulas line up from the end: the two formulas give the last two of the
            // four constituents, C and D, for each of 2 samples, written into erg in place.
            var p = new PredictionNew();
            float[][] erg = { new[] { 1f, 3f, 0f, 0f }, new[] { -10f, 3f, 0f, 0f } };
            p.calculateCalc(new List<string> { "A", "B", "C", "D" }, new List<string> { "A + B * 2", "if (C > 0) C else 0 - C" }, 2, 4, erg);
            // C = 1 + 3 * 2 = 7 is used by D's formula in the same row, so formulas are evaluated
            // in order. Row 2 gives C = -10 + 6 = -4 and D = 4.
            Assert.Equal(7f, erg[0][2]);
            Assert.Equal(7f, erg[0][3]);
            Assert.Equal(-4f, erg[1][2]);
            Assert.Equal(4f, erg[1][3]);
        }

        [Theory]
        [InlineData("2 ^ 3 ^ 2", 512)]
        [InlineData("(2 + 3) * -4", -20)]
        [InlineData("10 - 4 - 3", 3)]
        [InlineData("SQRT(16) + LOG(100) + LN(1)", 6)]
        [InlineData("-3 ^ 2", -9)]
        public void FormulaPrecedenceAndSigns(string formula, double expected)
        {
            var p = new PredictionNew();
            // A formula goes through SY_Prepare, then SY_PrepareIF, then SY_Execute. The cases
            // show that ^ groups from the right (2^9 = 512), minus groups from the left, a sign
            // may follow an operator, LOG is base 10 and ^ binds tighter than a leading minus.
            Assert.Equal(expected, p.SY_Execute(p.SY_PrepareIF(p.SY_Prepare(formula))), 10);
        }

        // calculateMLR on one point of the treated spectrum gives the treatment pretreat chose; it
        // must be the one its code names, applied to the untouched spectrum.
        [Theory]
        [InlineData(1, 0)] [InlineData(2, 0)] [InlineData(102, 0)] [InlineData(3, 0)] [InlineData(4, 0)]
        [InlineData(5, 0)] [InlineData(6, 0)] [InlineData(7, 0)] [InlineData(8, 0)]
        [InlineData(0, 1)] [InlineData(0, 2)] [InlineData(0, 3)]
        public void PretreatAppliesTheNamedTreatment(int scatt, int der)
        {
            int nw = 30;
            float[] x = Enumerable.Range(0, nw).Select(j => (float)(1 + 0.02 * j + 0.3 * Math.Sin(j / 3.0))).ToArray();
            float[] mean = Enumerable.Range(0, nw).Select(j => (float)(1 + 0.02 * j + 0.2 * Math.Sin(j / 3.0))).ToArray();
            float[] vec = Enumerable.Range(0, nw).Select(j => (float)(0.5 + 0.01 * j)).ToArray();
            // der[k, 0] names the derivative, der[k, 1..4] are its settings
            int[] d = der == 1 ? new[] { 1, 1, 2, 3, 1 } : der == 2 ? new[] { 2, 1, 2, 1, 0 } : der == 3 ? new[] { 3, 1, 2, 2, 2 } : new int[5];
            // A one-term model at 1-based point 15 with intercept 0, coefficient 1 and mean 0
            // returns the treated value of index 14 unchanged.
            PredictionNew p = OneTerm(nw, 15);
            p.scatt[0] = scatt;
            p.mscmean[0] = mean;
            p.emscmean[0] = vec;
            for (int i = 0; i < 5; i++) p.der[0, i] = d[i];
            float[] raw = (float[])x.Clone();
            Assert.Equal(0, p.calculateMLR(Spc(Sw, Wi, x)));

            var q = new PredictionNew();
            // Each reference treatment starts from a fresh copy of the untouched values, whatever
            // it does to its argument.
            Func<float[]> c = () => (float[])raw.Clone();
            float[] e =
                scatt == 1 ? q.detrend(q.snv(c(), nw), nw) : scatt == 2 ? q.snv(c(), nw) : scatt == 102 ? q.snvorig(c(), nw)
                : scatt == 3 ? q.detrend(c(), nw) : scatt == 4 ? q.msc(c(), mean, nw) : scatt == 5 ? q.emsc(c(), mean, vec, nw)
                : scatt == 6 ? q.cr(c(), nw) : scatt == 7 ? q.normalize(c(), nw) : scatt == 8 ? q.autoscale(c(), mean, vec, nw)
                : der == 1 ? q.ISIableit(c(), 1, 2, 3, 1, nw) : der == 2 ? q.NRableit(c(), 1, 2, 1, nw) : q.SG(c(), 1, 2, 2, 2, nw);
            Assert.Equal(e[14], p.l_erg[0][0][0], 4);
            // The point must really change, so a treatment that did nothing would fail here.
            Assert.NotEqual(raw[14], p.l_erg[0][0][0]);
        }

        // Third and fourth differences (gap 1) of x^n after 3-point smoothing: each point holds the
        // difference, or 0 where its reach meets an edge that the smoothing left at 0.
        [Theory]
        [InlineData(3, 6 / 27.0, 1)]
        [InlineData(4, 24 / 4.0, 5)]
        public void NrHigherDifferencesReadOnlySmoothedPoints(int n, double diff, int first)
        {
            int nw = 14;
            // x = (j - 7)^n over 14 points. The differences of such a power are constant away from
            // the edges.
            float[] x = Enumerable.Range(0, nw).Select(j => (float)Math.Pow(j - 7, n)).ToArray();
            float[] d = new PredictionNew().NRableit(x, n, 1, 1, nw);
            for (int j = 0; j < nw; j++)
                Assert.Equal(j >= first && j + n < nw - 1 ? diff : 0, d[j], 2);
        }

        // Savitzky-Golay with more points on one side than the other keeps a line as it is.
        [Fact]
        public void SavitzkyGolayWithUnequalSidesKeepsALine()
        {
            float[] x = Enumerable.Range(0, 12).Select(j => 1 + 0.5f * j).ToArray();
            float[] y = new PredictionNew().SG(x, 0, 1, 3, 1, 12);
            for (int i = 1; i < 9; i++)
                Assert.Equal(x[i], y[i], 3);
        }

        [Fact]
        public void PeakPositionBySpline()
        {
            // A Gaussian peak centred between samples at 1203.3, sampled every 2 nm from 1190 to
            // 1220. The spline has to place the peak within 0.2 nm of the true centre.
            float[] xs = Enumerable.Range(0, 16).Select(j => 1190f + 2 * j).ToArray();
            float[] ys = xs.Select(v => (float)Math.Exp(-(v - 1203.3) * (v - 1203.3) / 18)).ToArray();
            Assert.InRange(new PredictionNew().SpLinePeakPos(xs, ys, 1195, 1215, 2001), 1203.1, 1203.5);
        }

        // A smaller second peak after the main one: the position is the main peak's.
        [Fact]
        public void PeakPositionBySplineIsTheHighestPoint()
        {
            float[] xs = Enumerable.Range(0, 16).Select(j => 1190f + 2 * j).ToArray();
            // A peak at 1200 plus one of half height at 1214 in the same search range; the
            // reported position must be the taller one.
            float[] ys = xs.Select(v => (float)(Math.Exp(-(v - 1200) * (v - 1200) / 18) + 0.5 * Math.Exp(-(v - 1214) * (v - 1214) / 18))).ToArray();
            Assert.InRange(new PredictionNew().SpLinePeakPos(xs, ys, 1192, 1218, 1301), 1199.5, 1200.5);
        }

        [Fact]
        public void ObjectsWrittenAsXmlReadBack()
        {
            // A unique file name in the temp folder; the finally block deletes it even if an
            // assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "engine-tmodel-" + Guid.NewGuid() + ".xml");
            try
            {
                Alligator.Alligator.SerializeObject(path, new TModel { sns = "S1", mns = "M1", nws = 2, a = new[] { 1f, 2f } });
                var t = (TModel)Alligator.Alligator.DeSerializeObject(path, new TModel());
                Assert.Equal("M1", t.mns);
                Assert.Equal(new[] { 1f, 2f }, t.a);
            }
            finally { File.Delete(path); }
            // Once the file is gone, reading it back gives null rather than throwing.
            Assert.Null(Alligator.Alligator.DeSerializeObject(path, new TModel()));
        }

        // Encryption.SimpleDecrypt: Base64 of IV, AES-CBC cipher text and HMAC-SHA256 tag; a text that
        // was not made with the authentication key gives null. Keys here are random test keys.
        [Fact]
        public void SimpleDecryptChecksTheTagBeforeDecrypting()
        {
            // The message is laid out as a 16-byte IV, the AES cipher text and a 32-byte
            // HMAC-SHA256 tag computed over IV plus cipher text with the separate authentication
            // key.
            var rng = new RNGCryptoServiceProvider();
            byte[] key = new byte[32], auth = new byte[32], iv = new byte[16];
            rng.GetBytes(key); rng.GetBytes(auth); rng.GetBytes(iv);
            byte[] cipher;
            using (var aes = Aes.Create())
            using (var enc = aes.CreateEncryptor(key, iv))
            {
                byte[] plain = Encoding.UTF8.GetBytes("A1.B2.Test");
                cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
            }
            byte[] body = iv.Concat(cipher).ToArray();
            byte[] msg = body.Concat(new HMACSHA256(auth).ComputeHash(body)).ToArray();
            Assert.Equal("A1.B2.Test", Encryption.SimpleDecrypt(Convert.ToBase64String(msg), key, auth, 0));
            // Byte 20 lies in the cipher text just after the IV, so flipping one bit leaves the
            // tag unmatched and decryption gives null.
            msg[20] ^= 1;
            Assert.Null(Encryption.SimpleDecrypt(Convert.ToBase64String(msg), key, auth, 0));
        }
    }
}
