/*
 * Turns serialized model collections into a filled PredictionNew engine and writes objects back as
 * XML. ReadModel(path) picks the model type from the lower-cased file extension, deserializes the
 * collection through DeSerializeObject and hands it to the typed ReadModel overload. Each overload
 * first calls Prepare to size the per-model arrays for nc models, then calls Common for the
 * settings shared by all model types, and then adds its own arrays. DeSerializeObject, the
 * ReadModel overloads and PCAModel2nmdl catch any exception, write it to the console and return
 * null, so callers test for null instead of catching.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Scanner;

namespace Alligator
{
    /// <summary>
    /// Reads model files and model sets into the prediction engine and writes or reads objects as
    /// XML. The read methods return null when the file cannot be read.
    /// </summary>
    public static class Alligator
    {
        /// <summary>Writes obj as XML to path.</summary>
        public static void SerializeObject(string path, object obj)
        {
            // The serializer is built from the runtime type of obj, not a declared type, so a
            // derived object is written with its own members.
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            // StreamWriter creates the file or overwrites an existing one; nothing is caught here,
            // so an unwritable path or a type XmlSerializer rejects reaches the caller as an
            // exception.
            using (StreamWriter writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, obj);
            }
        }

        /// <summary>Reads an object of the type of obj from the XML file path; null if that fails.</summary>
        public static object DeSerializeObject(string path, object obj)
        {
            // obj is used only for its runtime type; its contents are ignored and a new object is
            // returned. A missing file, malformed XML or a type mismatch all end in the catch and
            // give null.
            try
            {
                XmlSerializer serializer = new XmlSerializer(obj.GetType());
                using (StreamReader reader = new StreamReader(path))
                {
                    return serializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        public static ModelSet ReadModelset(string path)
        {
            // The as cast turns both a failed read (null) and an object of another type into null.
            return DeSerializeObject(path, new ModelSet()) as ModelSet;
        }

        /// <summary>Reads a .plsmodels or .mlrmodels file (plain or -enc) into an engine.</summary>
        public static PredictionNew ReadModel(string path)
        {
            // Matching uses the lower-cased path, so .PLSModels and .plsmodels are treated alike,
            // and the -enc variants go through the same DeSerializeObject call as the plain ones.
            // Any other extension returns null without opening the file.
            string name = path.ToLower();
            if (name.EndsWith(".plsmodels") || name.EndsWith(".plsmodels-enc"))
            {
                ObservableCollection<PLSModel> models = DeSerializeObject(path, new ObservableCollection<PLSModel>()) as ObservableCollection<PLSModel>;
                // A null collection means DeSerializeObject failed; an empty one still reaches
                // ReadModel and gives an engine with nc = 0.
                return models == null ? null : ReadModel(models);
            }
            if (name.EndsWith(".mlrmodels") || name.EndsWith(".mlrmodels-enc"))
            {
                ObservableCollection<MLRModel> models = DeSerializeObject(path, new ObservableCollection<MLRModel>()) as ObservableCollection<MLRModel>;
                return models == null ? null : ReadModel(models);
            }
            return null;
        }

        /// <summary>Sizes the per-model arrays that every model type fills.</summary>
        public static PredictionNew Prepare(int nc)
        {
            // Every array is indexed by model number k from 0 to nc - 1; numeric entries start at
            // 0 and strings and jagged rows at null until the typed ReadModel overloads fill them.
            PredictionNew p = new PredictionNew();
            p.nc = nc;
            p.nw = new int[nc];
            p.nw1 = new int[nc];
            p.sw = new float[nc];
            p.ew = new float[nc];
            p.sn = new string[nc];
            p.mn = new string[nc];
            p.UID = new string[nc];
            p.nameeqa = new string[nc];
            p.eqaformular = new string[nc];
            p.unit = new string[nc];
            p.eqa_ns = new int[nc];
            p.eqa_nw = new int[nc];
            p.eqa_mean = new float[nc];
            p.eqa_sd = new float[nc];
            p.scatt = new int[nc];
            p.scatt2 = new int[nc];
            p.signal = new int[nc];
            p.signal2 = new int[nc];
            p.ScatterDesc = new string[nc];
            p.Derivative = new string[nc];
            p.fact = new int[nc];
            p.factor = new int[nc];
            // Five derivative settings per model; Common copies at most five entries into each
            // row.
            p.der = new int[nc, 5];
            p.der2 = new int[nc, 5];
            // Only the outer dimension is allocated; each row is later set to the model's own
            // array, whose length can differ between models.
            p.mscmean = new float[nc][];
            p.emscmean = new float[nc][];
            p.mscmean2 = new float[nc][];
            p.emscmean2 = new float[nc][];
            p.oi = new char[nc][];
            p.cvg = new int[nc];
            p.nr = new bool[nc];
            p.bias = new float[nc];
            p.slope = new float[nc];
            p.logValue = new bool[nc];
            // transx and rf start at 1 rather than 0, so a model that never sets them keeps the
            // value 1.
            p.transx = Enumerable.Repeat(1f, nc).ToArray();
            p.rf = Enumerable.Repeat(1, nc).ToArray();
            p.xUnit = new string[nc];
            p.yUnit = new string[nc];
            p.Alligator_version = new string[nc];
            p.subtype = new string[nc];
            p.range = new float[nc][];
            p.TOutlier = new double[nc];
            p.HOutlier = new double[nc];
            p.OutlierPasses = new int[nc];
            p.b0 = new float[nc][];
            p.bs = new float[nc][][];
            p.PrepareSTD();
            return p;
        }

        /// <summary>The settings every model class carries under the same names.</summary>
        private static void Common(PredictionNew p, int k, string uid, string name, string unit, string mn, int nw, float sw, float ew,
            int eqa_nw, float mean, float sd, int scatter, int scatter2, int signal, int signal2, string scatterDesc, string derivative,
            int[] der, int[] der2, float[] mscmean, float[] emscmean, float[] mscmean2, float[] emscmean2, byte[] oi,
            double bias, double slope, bool logValue)
        {
            p.UID[k] = uid;
            p.nameeqa[k] = name;
            p.unit[k] = unit;
            p.mn[k] = mn;
            p.nw[k] = nw;
            p.sw[k] = sw;
            p.ew[k] = ew;
            // Point spacing of the model grid; for sw 1100, ew 2498 and nw 700 it is 1398 / 699 =
            // 2.
            p.wi[k] = (ew - sw) / (nw - 1);
            p.eqa_nw[k] = eqa_nw;
            p.eqa_mean[k] = mean;
            p.eqa_sd[k] = sd;
            p.scatt[k] = scatter;
            p.scatt2[k] = scatter2;
            p.signal[k] = signal;
            p.signal2[k] = signal2;
            p.ScatterDesc[k] = scatterDesc;
            p.Derivative[k] = derivative;
            // Copies at most five entries of each derivative setting; a null or shorter array
            // leaves the remaining slots at 0, and entries past the fifth are dropped.
            for (int i = 0; i < 5; i++)
            {
                if (der != null && i < der.Length) p.der[k, i] = der[i];
                if (der2 != null && i < der2.Length) p.der2[k, i] = der2[i];
            }
            // The arrays are stored by reference, so the engine and the model object share them.
            p.mscmean[k] = mscmean;
            p.emscmean[k] = emscmean;
            p.mscmean2[k] = mscmean2;
            p.emscmean2[k] = emscmean2;
            // Without oi the model gets nw characters of code 0; otherwise each byte becomes the
            // char with the same numeric code.
            p.oi[k] = oi == null ? new char[nw] : oi.Select(b => (char)b).ToArray();
            // The bias and slope adjustments are double in the model and are narrowed to float
            // here.
            p.bias[k] = (float)bias;
            p.slope[k] = (float)slope;
            p.logValue[k] = logValue;
        }

        public static PredictionNew ReadModel(ObservableCollection<PLSModel> models)
        {
            try
            {
                // A null collection, a null factors list or a null Weights, Loadings or Scores
                // array throws and ends in the catch, so one bad model makes the whole read return
                // null.
                int nc = models.Count;
                PredictionNew p = Prepare(nc);
                p.pls1mean = new float[nc][];
                p.weights = new float[nc][][];
                p.loadings = new float[nc][][];
                p.cscores = new float[nc][][];
                p.r = new float[nc][];
                p.eqa_sec = new float[nc][];
                p.eqa_r2 = new float[nc][];
                p.eqa_secv = new float[nc][];
                for (int k = 0; k < nc; k++)
                {
                    PLSModel m = models[k];
                    Common(p, k, m.UID, m.Name, m.Unit, m.Mn, m.Nw, m.Sw, m.Ew, m.Eqa_nw, m.Mean, m.Sd, m.Scatter, m.Scatter2,
                        m.Signal, m.Signal2, m.ScatterDesc, m.Derivative, m.Der, m.Der2, m.Mscmean, m.Emscmean, m.Mscmean2,
                        m.Emscmean2, m.Oi, m.Bias_adjustment, m.Slope_adjustment, m.LogValue);
                    p.eqa_ns[k] = m.Ns;
                    p.cvg[k] = m.Cvg;
                    p.range[k] = m.Range;
                    p.TOutlier[k] = m.TOutlier;
                    p.HOutlier[k] = m.HOutlier;
                    p.OutlierPasses[k] = m.OutlierPasses;
                    // XMean is narrowed element by element to float; a model without it keeps a
                    // null row.
                    p.pls1mean[k] = m.XMean == null ? null : m.XMean.Select(x => (float)x).ToArray();
                    // Every per-factor array of this model is sized by the number of stored
                    // factors nf, not by the chosen count in Factor.
                    int nf = m.factors.Count;
                    // calculate works out and the window reads the factors up to the chosen count
                    p.fact[k] = m.Factor;
                    // For PLS both fact and factor take the chosen count; the MLR overload sets
                    // fact to its term count instead.
                    p.factor[k] = m.Factor;
                    p.b0[k] = new float[nf];
                    p.bs[k] = new float[nf][];
                    p.weights[k] = new float[nf][];
                    p.loadings[k] = new float[nf][];
                    p.cscores[k] = new float[nf][];
                    p.r[k] = new float[nf];
                    p.eqa_sec[k] = new float[nf];
                    p.eqa_r2[k] = new float[nf];
                    p.eqa_secv[k] = new float[nf];
                    for (int f = 0; f < nf; f++)
                    {
                        PLSFactor fa = m.factors[f];
                        p.b0[k][f] = fa.B0;
                        p.bs[k][f] = fa.B;
                        p.weights[k][f] = fa.Weights.Select(x => (float)x).ToArray();
                        p.loadings[k][f] = fa.Loadings.Select(x => (float)x).ToArray();
                        p.cscores[k][f] = fa.Scores.Select(x => (float)x).ToArray();
                        // Scores are weighted by their inverse variance in H.
                        p.r[k][f] = fa.PLSSS > 0 ? (float)(1 / (fa.PLSSS * fa.PLSSS)) : 0;
                        p.eqa_sec[k][f] = fa.Sec;
                        p.eqa_r2[k][f] = fa.R2;
                        p.eqa_secv[k][f] = fa.Secv;
                    }
                }
                return p;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        public static PredictionNew ReadModel(ObservableCollection<MLRModel> models)
        {
            try
            {
                // As in the PLS overload, a null collection, a null nrterms, or a null terms list
                // in a model without ratio terms throws and makes the whole read return null.
                int nc = models.Count;
                PredictionNew p = Prepare(nc);
                p.dp = new int[nc][];
                p.dndp = new int[nc][];
                p.nder = new int[nc][];
                p.ngap = new int[nc][];
                p.nsm = new int[nc][];
                p.dnder = new int[nc][];
                p.dngap = new int[nc][];
                p.dnsm = new int[nc][];
                p.XMean = new float[nc][];
                p.XSd = new float[nc][];
                for (int k = 0; k < nc; k++)
                {
                    MLRModel m = models[k];
                    Common(p, k, m.UID, m.Name, m.Unit, m.Mn, m.Nw, m.Sw, m.Ew, m.Eqa_nw, m.Mean, m.Sd, m.Scatter, m.Scatter2,
                        m.Signal, m.Signal2, m.ScatterDesc, m.Derivative, m.Der, m.Der2, m.Mscmean, m.Emscmean, m.Mscmean2,
                        m.Emscmean2, m.Oi, m.Bias_adjustment, m.Slope_adjustment, m.LogValue);
                    p.eqa_ns[k] = m.Ns;
                    // An Rf of 0 or below falls back to 1, the value Prepare already placed there.
                    p.rf[k] = m.Rf > 0 ? m.Rf : 1;
                    p.range[k] = m.Range;
                    p.factor[k] = m.Factor;
                    // The intercept is stored as b0[k][0], a one-element row in the same jagged
                    // array the PLS overload fills per factor.
                    p.b0[k] = new float[] { m.B0 };
                    // Ratio (NR) terms when the model has them, plain terms otherwise.
                    p.nr[k] = m.nrterms.Count > 0;
                    // Only one list is read: when nrterms has entries, terms is ignored entirely.
                    int n = p.nr[k] ? m.nrterms.Count : m.terms.Count;
                    // Here fact is the number of terms, e.g. 4 ratio terms give fact 4, while
                    // factor keeps the model's Factor.
                    p.fact[k] = n;
                    p.bs[k] = new float[n][];
                    p.dp[k] = new int[n];
                    p.dndp[k] = new int[n];
                    p.nder[k] = new int[n];
                    p.ngap[k] = new int[n];
                    p.nsm[k] = new int[n];
                    p.dnder[k] = new int[n];
                    p.dngap[k] = new int[n];
                    p.dnsm[k] = new int[n];
                    p.XMean[k] = new float[n];
                    p.XSd[k] = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Ratio terms fill the numerator and denominator settings and leave XMean
                        // and XSd at 0; plain terms fill dp, XMean and XSd and leave the other
                        // settings at 0.
                        if (p.nr[k])
                        {
                            NRTerm t = m.nrterms[i];
                            // Each coefficient sits in a one-element row of bs, so bs[k][i][0] is
                            // the coefficient of term i.
                            p.bs[k][i] = new float[] { t.B };
                            p.dp[k][i] = t.NomDp;
                            p.nder[k][i] = t.NomDer;
                            p.ngap[k][i] = t.NomGap;
                            p.nsm[k][i] = t.NomSmooth;
                            p.dndp[k][i] = t.DenomDp;
                            p.dnder[k][i] = t.DenomDer;
                            p.dngap[k][i] = t.DenomGap;
                            p.dnsm[k][i] = t.DenomSmooth;
                        }
                        else
                        {
                            MLRTerm t = m.terms[i];
                            p.bs[k][i] = new float[] { t.B };
                            p.dp[k][i] = t.Dp;
                            p.XMean[k][i] = t.Mean;
                            p.XSd[k][i] = t.Sd;
                        }
                    }
                }
                return p;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// The settings of LOCAL models. The reference spectra databases (l_db, rserie) are not read
        /// here; the caller sets them before calculateLOCAL.
        /// </summary>
        public static PredictionNew ReadModel(ObservableCollection<LOCALModel> models)
        {
            try
            {
                // No coefficients are read here, so b0 and bs stay null for LOCAL models, and
                // every l_db and rserie slot allocated below starts null.
                int nc = models.Count;
                PredictionNew p = Prepare(nc);
                p.NoSamples = new int[nc];
                p.SelectionRule = new int[nc];
                p.StartFactor = new int[nc];
                p.StopFactor = new int[nc];
                p.FStartFactor = new int[nc];
                p.FStopFactor = new int[nc];
                p.rfactor = new float[nc];
                p.l_db = new Spectra[nc];
                p.rserie = new Serie[nc];
                for (int k = 0; k < nc; k++)
                {
                    LOCALModel m = models[k];
                    // The second scatter means are passed as null, so mscmean2 and emscmean2 stay
                    // null for LOCAL models.
                    Common(p, k, m.UID, m.Name, m.Unit, m.Mn, m.Nw, m.Sw, m.Ew, m.Eqa_nw, m.Mean, m.Sd, m.Scatter, m.Scatter2,
                        m.Signal, m.Signal2, m.ScatterDesc, m.Derivative, m.Der, m.Der2, m.Mscmean, m.Emscmean, null,
                        null, m.Oi, m.Bias_adjustment, m.Slope_adjustment, m.LogValue);
                    p.eqa_ns[k] = m.Ns;
                    p.rf[k] = m.Rf > 0 ? m.Rf : 1;
                    p.range[k] = m.Range;
                    p.NoSamples[k] = m.NoSamples;
                    p.OutlierPasses[k] = m.OutlierPasses;
                    p.TOutlier[k] = m.TOutlier;
                    p.HOutlier[k] = m.HOutlier;
                    p.StartFactor[k] = m.StartFactor;
                    p.StopFactor[k] = m.StopFactor;
                    p.FStartFactor[k] = m.FStartFactor;
                    p.FStopFactor[k] = m.FStopFactor;
                    p.rfactor[k] = m.RFactor;
                }
                return p;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        /// <summary>An engine for calculatePCA with the grid, math treatment and loadings of m.</summary>
        public static PredictionNew PCAModel2nmdl(PCAModel m)
        {
            try
            {
                // Uses a single model slot, index 0, and does not go through Common. A null
                // Eigenvalues or Loadings, or a null loading row, throws and gives null.
                PredictionNew p = Prepare(1);
                p.UID[0] = "PCA scores " + m.Name;
                p.nameeqa[0] = m.Name;
                p.mn[0] = m.Mn;
                p.nw[0] = m.Nw;
                p.nw1[0] = m.Nw1;
                p.sw[0] = m.Sw;
                p.ew[0] = m.Ew;
                // Same grid spacing as in Common: sw 1100, ew 2498 and nw 700 give 2.
                p.wi[0] = (m.Ew - m.Sw) / (m.Nw - 1);
                p.rf[0] = m.Rf > 0 ? m.Rf : 1;
                p.PCA = true;
                p.pcascatt = m.Scatter;
                p.pcader = m.Der;
                p.pcamscmean = m.Mscmean;
                p.pcamean = m.XMean;
                p.pcasd = m.XSd;
                p.pcaoi = m.Oi == null ? null : m.Oi.Select(b => (char)b).ToArray();
                p.Eigenvalues = m.Eigenvalues;
                // The number of PCA factors is the number of eigenvalues, not the number of
                // loading rows.
                p.pcafactor = m.Eigenvalues.Length;
                p.weights = new float[m.Loadings.Length][][];
                for (int i = 0; i < m.Loadings.Length; i++)
                {
                    // Each loading value is wrapped in its own one-element array, so Loadings[i] =
                    // {0.1, 0.2} becomes weights[i] = {{0.1}, {0.2}}.
                    p.weights[i] = m.Loadings[i].Select(x => new float[] { x }).ToArray();
                }
                return p;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Copies the transfer model into the engine for model k: source and target instrument, STD
        /// grid and the per-point coefficients. Nothing happens without a transfer model.
        /// </summary>
        public static void TModel2Nmdl(TModel t, PredictionNew p, int k)
        {
            if (t == null) return;
            // These fields are single values for the whole engine and share their arrays with t by
            // reference, so a later call for another k overwrites them for every model.
            p.sns = t.sns;
            p.mns = t.mns;
            p.nws = t.nws;
            p.sws = t.sws;
            p.ews = t.ews;
            p.wis = t.wis;
            p.filestd = t.a;
            p.filestdb = t.b;
            p.filestdc = t.c;
            // The per-model slot is set only when the TModel array exists and k is below its
            // length; the shared fields above are updated either way.
            if (p.TModel != null && k < p.TModel.Length) p.TModel[k] = t;
        }
    }
}
