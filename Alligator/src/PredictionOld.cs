using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Alligator
{
    /// <summary>
    /// The older engine for ISI-style models: an equation file (.eqa) with one linear equation per constituent,
    /// its PCA file (.pca) for the global H distance, and an optional standardisation file (.std) that maps the
    /// spectra of this instrument onto the master instrument. All three are plain text, one item per line, numbers in
    /// invariant culture, '#' starts a comment:
    ///   .eqa  "mn &lt;master&gt;", "sn &lt;instrument the model was made on&gt;", "grid &lt;sw&gt; &lt;ew&gt; &lt;nw&gt;",
    ///         then per constituent "constituent &lt;name&gt; &lt;b0&gt; &lt;b1&gt; ... &lt;b_nw&gt;" (value = b0 + sum b_j * absorbance_j)
    ///   .pca  "grid &lt;sw&gt; &lt;ew&gt; &lt;nw&gt;", "mean &lt;nw values&gt;", per factor "factor &lt;variance&gt; &lt;nw loadings&gt;"
    ///         (H = mean over factors of score^2 / variance)
    ///   .std  "mns &lt;master&gt;", "sns &lt;source instrument&gt;", "grid &lt;sw&gt; &lt;ew&gt; &lt;nw&gt;", "a &lt;nw values&gt;", "b &lt;nw values&gt;"
    ///         (standardised absorbance = a_j + b_j * absorbance_j)
    /// Every read returns 0 on success and a negative number when the file is missing or malformed.
    /// </summary>
    public class PredictionOld
    {
        public int nc;                  // number of constituents
        public string[] nameeqa = new string[0];
        public float[] erg = new float[0];      // results for spc.spect
        public float[,] l_erg = new float[0, 0]; // results for the rows of spc.l_spect
        public float H;                 // global H of spc.spect
        public float[] l_H = new float[0];
        public string mn = "";          // master number of the model
        public string sn = "";          // instrument the model was made on
        public string mns = "";         // master number of the STD file
        public string sns = "";         // source instrument of the STD file
        public float sw, ew, wi;        // model grid
        public int nw;
        public bool std_flag;
        public bool zeroing;            // negative results become 0

        private float[] b0 = new float[0];
        private float[][] b = new float[0][];
        private float pcasw, pcaew; private int pcanw;
        private float[] pcamean;
        private List<float[]> pcaload = new List<float[]>();
        private List<float> pcavar = new List<float>();
        private float stdsw, stdew; private int stdnw;
        private float[] stda, stdb;

        private static string[] Lines(string path)
        {
            List<string> l = new List<string>();
            foreach (string line in File.ReadAllLines(path))
            {
                string t = line.Trim();
                if (t.Length > 0 && !t.StartsWith("#")) l.Add(t);
            }
            return l.ToArray();
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static float[] Values(string[] parts, int start, int count)
        {
            if (parts.Length - start != count) throw new FormatException("expected " + count + " values");
            float[] v = new float[count];
            for (int i = 0; i < count; i++) v[i] = F(parts[start + i]);
            return v;
        }

        private static void Grid(string[] p, out float s, out float e, out int n)
        {
            s = F(p[1]); e = F(p[2]); n = int.Parse(p[3], CultureInfo.InvariantCulture);
            if (n < 2) throw new FormatException("grid needs two points or more");
        }

        public int readEQA(string path)
        {
            try
            {
                List<string> names = new List<string>();
                List<float> bb0 = new List<float>();
                List<float[]> bb = new List<float[]>();
                nw = 0;
                foreach (string line in Lines(path))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p[0] == "mn") mn = p.Length > 1 ? p[1] : "";
                    else if (p[0] == "sn") sn = p.Length > 1 ? p[1] : "";
                    else if (p[0] == "grid") Grid(p, out sw, out ew, out nw);
                    else if (p[0] == "constituent")
                    {
                        names.Add(p[1]);
                        bb0.Add(F(p[2]));
                        bb.Add(Values(p, 3, nw));
                    }
                }
                if (nw == 0 || names.Count == 0) return -2;
                wi = (ew - sw) / (nw - 1);
                nc = names.Count;
                nameeqa = names.ToArray();
                b0 = bb0.ToArray();
                b = bb.ToArray();
                erg = new float[nc];
                std_flag = false;
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public int readPCA(string path)
        {
            try
            {
                pcaload.Clear(); pcavar.Clear(); pcamean = null; pcanw = 0;
                foreach (string line in Lines(path))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p[0] == "grid") Grid(p, out pcasw, out pcaew, out pcanw);
                    else if (p[0] == "mean") pcamean = Values(p, 1, pcanw);
                    else if (p[0] == "factor")
                    {
                        pcavar.Add(F(p[1]));
                        pcaload.Add(Values(p, 2, pcanw));
                    }
                }
                return pcamean == null || pcaload.Count == 0 ? -2 : 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public int readSTD(string path)
        {
            try
            {
                stda = stdb = null; stdnw = 0;
                foreach (string line in Lines(path))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p[0] == "mns") mns = p.Length > 1 ? p[1] : "";
                    else if (p[0] == "sns") sns = p.Length > 1 ? p[1] : "";
                    else if (p[0] == "grid") Grid(p, out stdsw, out stdew, out stdnw);
                    else if (p[0] == "a") stda = Values(p, 1, stdnw);
                    else if (p[0] == "b") stdb = Values(p, 1, stdnw);
                }
                if (stda == null || stdb == null) return -2;
                std_flag = true;
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 0 when the spectrum may be predicted: the spectrum's instrument (spc.mn) is the model's master, or the STD
        /// file maps it there. Otherwise -11 when no STD file was read, -12 when the STD's master is not the model's,
        /// -13 when the STD's source is not the spectrum's instrument. std_flag says whether the STD is applied.
        /// </summary>
        public int checksnmn(Spectra spc, string stdname)
        {
            bool std = std_flag;
            std_flag = false;
            if (mn.Length == 0 || mn == spc.mn) return 0;
            if (!std || stdname == null || stdname.Length < 4) return -11;
            if (mns != mn) return -12;
            if (sns != spc.mn) return -13;
            std_flag = true;
            return 0;
        }

        /// <summary>0 when the spectrum covers the model's wavelength range, -1 when it doesn't.</summary>
        public int checknireqa(Spectra spc)
        {
            float swi = Step(spc);
            float send = spc.sw + swi * (spc.nw - 1);
            if (sw < spc.sw - 0.01 || ew > send + 0.01) return -1;
            return 0;
        }

        private static float Step(Spectra spc) => spc.nw > 1 ? (spc.ew - spc.sw) / (spc.nw - 1) : 1;

        /// <summary>The spectrum resampled (linear) onto the grid sw0..ew0 with n points.</summary>
        private static float[] Resample(float[] x, Spectra spc, float sw0, float ew0, int n)
        {
            float step = Step(spc);
            float[] y = new float[n];
            for (int j = 0; j < n; j++)
            {
                double w = sw0 + (ew0 - sw0) * j / (n - 1);
                double pos = (w - spc.sw) / step;
                int k = (int)Math.Floor(pos);
                if (k < 0) { k = 0; pos = 0; }
                if (k >= spc.nw - 1) { k = spc.nw - 2; pos = spc.nw - 1; }
                double f = pos - k;
                y[j] = (float)(x[k] * (1 - f) + x[k + 1] * f);
            }
            return y;
        }

        private void Predict(float[] spect, Spectra spc, float[] res, out float h)
        {
            float[] x = Resample(spect, spc, sw, ew, nw);
            if (std_flag)
            {
                float[] a = Resample(stda, new Spectra { sw = stdsw, ew = stdew, nw = stdnw }, sw, ew, nw);
                float[] bb = Resample(stdb, new Spectra { sw = stdsw, ew = stdew, nw = stdnw }, sw, ew, nw);
                for (int j = 0; j < nw; j++) x[j] = a[j] + bb[j] * x[j];
            }
            for (int i = 0; i < nc; i++)
            {
                double v = b0[i];
                for (int j = 0; j < nw; j++) v += b[i][j] * x[j];
                if (zeroing && v < 0) v = 0;
                res[i] = (float)v;
            }
            h = 0;
            if (pcamean != null && pcaload.Count > 0)
            {
                float[] xp = Resample(spect, spc, pcasw, pcaew, pcanw);
                double sum = 0;
                for (int f = 0; f < pcaload.Count; f++)
                {
                    double t = 0;
                    for (int j = 0; j < pcanw; j++) t += (xp[j] - pcamean[j]) * pcaload[f][j];
                    sum += t * t / pcavar[f];
                }
                h = (float)(sum / pcaload.Count);
            }
        }

        /// <summary>
        /// Predicts spc.spect into erg and H, and the first spc.ns rows of spc.l_spect into l_erg and l_H.
        /// 0 on success, -1 without a model, -2 when the spectrum does not cover the model.
        /// </summary>
        public int calculate(Spectra spc)
        {
            if (nc == 0 || b.Length != nc) return -1;
            if (checknireqa(spc) < 0) return -2;
            try
            {
                erg = new float[nc];
                if (spc.spect != null && spc.spect.Length >= spc.nw) Predict(spc.spect, spc, erg, out H);
                int rows = spc.l_spect == null ? 0 : Math.Min(spc.ns, spc.l_spect.GetLength(0));
                l_erg = new float[rows, nc];
                l_H = new float[rows];
                float[] row = new float[spc.nw];
                float[] res = new float[nc];
                for (int s = 0; s < rows; s++)
                {
                    for (int j = 0; j < spc.nw; j++) row[j] = spc.l_spect[s, j];
                    Predict(row, spc, res, out l_H[s]);
                    for (int i = 0; i < nc; i++) l_erg[s, i] = res[i];
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
