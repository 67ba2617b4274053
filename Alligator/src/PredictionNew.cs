/*
 * Predicts constituent values for every spectrum in a series from stored calibration models, and
 * checks first whether a spectrum and a model fit together. Call PrepareSTD first so the
 * per-calibration spacing and flag arrays exist. Then call checksnmn, which sets std_flag for a
 * calibration when a transfer model is needed, and checknireqa, which reads that flag when it
 * tests units, range, spacing and detector-change position. calculate then runs each spectrum
 * through transfer alignment (matchstdspc), resampling onto the model grid (SpLine), a power
 * transform and pretreat. After that it applies either the PLS factors or a formula over earlier
 * constituents. Results go into the l_* arrays, and the preskip/postskip/preoffset fields are
 * shared state that the alignment and pretreatment steps overwrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using Accord;
using Accord.Neuro;
using Accord.MachineLearning;
using Accord.MachineLearning.VectorMachines;
using Accord.Statistics.Kernels;
using Accord.Statistics.Analysis;
//! File PredictionNew.cs
using Scanner;

namespace Alligator
{
    public partial class PredictionNew
    {

        /// <summary>
        /// When true, the methods write tracing of indices, units, ranges and grids to the console.
        /// </summary>
        public bool debug = false;

        private int j;

        /// <summary>
        /// nw, sw, ew and nw1 are indexed by calibration: point count, first and last x value, and
        /// detector-change index. The x position of the change is sw + nw1 * wi.
        /// </summary>
        public int[] nw;
        public int[] nw1;
        /// <summary>
        /// The x axis may be ascending or descending, so sw can be larger than ew; the range checks
        /// handle both directions.
        /// </summary>
        public float[] sw;
        public float[] ew;
        public float[] wi;
        public int nc; // number of calibrations
        public float swp;
        public float ewp;
        public float wip;
        /// <summary>
        /// nws, sws, ews and wis describe the transfer model's grid: point count, first and last x,
        /// and spacing. matchstdspc and checknireqa compare spectra against this grid.
        /// </summary>
        public int nws;
        public float sws;
        public float ews;
        public float wis;
        public string[] sn;
        /// <summary>
        /// When mn[i] is non-empty and differs from the spectrum's mn, checksnmn requires a
        /// transfer model before calibration i can be used.
        /// </summary>
        public string[] mn;
        /// <summary>
        /// nameeqa and eqaformular serve formula constituents; in calculate, each name surrounded
        /// by spaces is replaced in the formula by that calibration's prediction.
        /// </summary>
        public string[] nameeqa;
        public string[] eqaformular;
        public string[] unit;// unit of the estimated parameters
        /// <summary>
        /// eqa_ns[j] &gt; 0 marks calibration j as a PLS model and is the sample count in the
        /// leverage term; zero or less makes j a formula constituent.
        /// </summary>
        public int[] eqa_ns;
        public int[] eqa_nw;
        /// <summary>
        /// eqa_mean[j] is the pivot of the slope correction, so a slope of 1 leaves a prediction
        /// unchanged.
        /// </summary>
        public float[] eqa_mean;
        public float[] eqa_sd;
        /// <summary>
        /// Scatter-correction code per calibration, dispatched in pretreat (1, 2, 102, 3 to 8; 0 or
        /// any other code skips the step).
        /// </summary>
        public int[] scatt;
        public int[] scatt2;
        public int[] signal;
        public int[] signal2;
        public string[] ScatterDesc;
        public string[] Derivative;
        /// <summary>
        /// Per-calibration factor count; every per-factor result array in calculate is sized by it.
        /// </summary>
        public int[] fact;
        /// <summary>
        /// In calculate, a formula constituent reads each referenced earlier calibration's
        /// prediction at index factor[m] - 1.
        /// </summary>
        public int[] factor;// maximal number of factors per constituents
        public int[] StartFactor;
        public int[] StopFactor;
        public int[] FStartFactor;
        public int[] FStopFactor;
        public double[] TOutlier;
        public double[] HOutlier;
        /// <summary>
        /// Row j holds the derivative method in column 0 and its four parameters in columns 1 to 4,
        /// passed to pretreat in that order.
        /// </summary>
        public int[,] der;
        /// <summary>
        /// Reference spectra passed to msc, emsc and autoscale; pretreat slices them at the
        /// detector change.
        /// </summary>
        public float[][] mscmean;
        public float[][] emscmean;
        public int[,] der2;
        public float[][] mscmean2;
        public float[][] emscmean2;
        private float[] emscmean1;
        public float[][][] V;
        /// <summary>
        /// Per-calibration mask over data points: a non-zero char marks a point used in the
        /// regression and score sums.
        /// </summary>
        public char[][] oi;
        public int[] cvg;
        public bool[] nr;
        /// <summary>
        /// bias and slope correct each prediction as erg * slope - eqa_mean * (slope - 1) + bias.
        /// </summary>
        public float[] bias;
        public float[] slope;
        /// <summary>
        /// b0[j][f] is the intercept for factor count f + 1; bs[j][f][k] is the coefficient of the
        /// k-th masked point.
        /// </summary>
        public float[][] b0;
        public float[][] eqa_sec;
        public float[][] eqa_r2;
        public float[][] eqa_secv;
        /// <summary>
        /// Indexed [calibration][factor][masked point], like weights and loadings.
        /// </summary>
        public float[][][] bs;
        public int[][] dp;
        public int[][] dndp;
        public int[][] nder;
        public int[][] dnder;
        public int[][] ngap;
        public int[][] dngap;
        public int[][] nsm;
        public int[][] dnsm;
        public int[] rf;
        /// <summary>
        /// Set per calibration by checksnmn; true means the spectrum goes through the transfer
        /// model before prediction.
        /// </summary>
        public bool[] std_flag;
        /// <summary>
        /// Points cut from the start and end of a spectrum by the equal-spacing branch of
        /// matchstdspc.
        /// </summary>
        public int preskip;
        public int postskip;
        private int preskip_STD;
        private int postskip_STD;
        /// <summary>
        /// Reset to 0 on every pretreat call; calculate uses it to bound the mask copy.
        /// </summary>
        public int preoffset;
        public int postoffset;
        public bool PCA;
        public int pcascatt;
        public int fullwave;
        public int pcasamples;
        public int pcafactor;
        public float Hfactor;

        /// <summary>
        /// Per-calibration mean spectrum subtracted before projecting onto weights, indexed by
        /// masked point.
        /// </summary>
        public float[][] pls1mean;
        public char[] pcaoi;
        /// <summary>
        /// r[j][f] multiplies each squared score in the H, T2 and neighbour distance sums.
        /// </summary>
        public float[][] r;
        public float[] Eigenvalues;
        public float[][][] weights;
        public float[][][] loadings;
        /// <summary>
        /// cscores[j][f][m] is calibration sample m's score on factor f, used for the
        /// nearest-neighbour distance.
        /// </summary>
        public float[][][] cscores;
        public string[][] calsamples;
        public Serie[] database;
        public Spectra[] l_db;
        public Serie[] rserie;
        public float[] rfactor;
        public int[] NoSamples;
        public int[] SelectionRule;
        public int[] OutlierPasses;
        public double[] TOutl;
        public double[] HOutl;
        public double[] jinn;
        public float[] ablspecta;
        public float[] erg; //! predicted constituend
        /// <summary>
        /// Indexed [sample][calibration][factor]; formula constituents fill only index 0.
        /// </summary>
        public float[][][] l_erg; //! predicted constituend for a list of spectra
        public float H;
        /// <summary>
        /// l_H, l_nH, l_T2 and l_L use the same [sample][calibration][factor] layout, filled per
        /// factor in calculate.
        /// </summary>
        public float[][][] l_H; //! list of spectra
        public float[][][] l_nH; //! list of spectra
        public float[][][] l_T2; //! list of spectra
        public float[][][] l_L; //! list of spectra
        public string[][][] l_Neighbor; //! list of spectra
        public float[][][] l_scores; //! list of spectra
        public float[] results;
        public float[] gHs;
        public float[] nHs;
        public float[] T2s;
        public float[] Ls;
        public float[][] scores;
        /// <summary>
        /// When set, negative predictions are replaced by 0.0000001 in both the model and formula
        /// paths.
        /// </summary>
        public bool zeroing;
        public bool[] logValue;
        /// <summary>
        /// Per-calibration exponent applied to every point before pretreatment; an exponent of 1
        /// leaves the spectrum as it is.
        /// </summary>
        public float[] transx;
        public bool b_DetailedLOCALOutput;
        public bool GCflag;
        public bool SuppressHs;
        public bool running;
        public bool newdata;
        public SupportVectorMachine<IKernel>[] svm; //! saves a SVM model.
        public ActivationNetwork[] network;
        public string[] UID;
        public TModel[] TModel;
        public float[][] range;
        public float[][] XMean;
        public float[][] XSd;
        public float[][] XdeMean;
        public double[][] Minx;
        public double[][] Maxx;
        public float[] YMin;
        public float[] YMax;
        public string[] xUnit;
        public string[] yUnit;
        public double[][][][] d3array;
        public string[] substitution;
        public List<PrincipalComponentAnalysis>[] l_pca;
        public MulticlassSupportVectorMachine<Gaussian>[] mcs;
        /// <summary>
        /// Version string per calibration; calculate parses it to decide whether scores use
        /// deflated spectra.
        /// </summary>
        public string[] Alligator_version;
        public string[] subtype;

        /// <summary>
        /// Needs nc, sw, ew and nw already set; it replaces wi, std_flag and TModel, so any earlier
        /// flags are lost.
        /// </summary>
        public void PrepareSTD()
        {
            wi = new float[nc];
            std_flag = new bool[nc];
            TModel = new TModel[nc];
            for (int i = 0; i < nc; i++)
            {
                // Spacing is the range divided by intervals, e.g. sw 1100, ew 2500, nw 701 gives
                // 1400 / 700 = 2. A descending axis gives a negative spacing.
                wi[i] = (ew[i] - sw[i]) / (nw[i] - 1);
            }
        }

        /// <summary>
        /// Allocates the same three arrays for i calibrations but leaves every wi entry at 0, so
        /// the caller must fill the spacings.
        /// </summary>
        public void PrepareSTD(int i)
        {
            wi = new float[i];
            std_flag = new bool[i];
            TModel = new TModel[i];
        }

        /// <summary>
        /// Returns 0 when calibration i can use the spectrum directly or through the transfer
        /// model, or a negative code with errormessage set. std_flag[i] is true only in the
        /// transfer case.
        /// </summary>
        public int checksnmn(int i, Spectra spc, string stdname)
        {
            if (debug)
                System.Console.Out.WriteLine("i " + i + "\tmn: " + spc.mn + "\tmn[i]: " + mn[i] + "\tstdname: " + stdname);

            std_flag[i] = false;
            // No transfer is needed when the model has no instrument name or the names match; the
            // null test comes first so Length is not read on null.
            if (mn[i] != null && mn[i] != spc.mn && mn[i].Length > 0)
            {
                // A transfer name shorter than four characters counts as no transfer model loaded.
                if (stdname.Length < 4)
                {
                    errormessage = "transfer model required but missing";
                    return -11;
                }
                else if (mn[i] != mns)
                {
                    // The transfer must map from the spectrum's instrument (sns) to the model's
                    // instrument (mns); the target is checked here and the source next.
                    errormessage = "transfer model has deviating target " + mns + ", required " + mn[i];
                    return -12;
                }
                else if (spc.mn != sns)
                {
                    errormessage = "transfer model has deviating source " + sns + ", required " + spc.sn;
                    return -13;
                }
                else
                    std_flag[i] = true;
            }
            if (debug)
                System.Console.Out.WriteLine("std: " + std_flag[i]);
            return 0;
        }

        /// <summary>
        /// Returns 0 when the spectrum fits calibration i. Otherwise it returns -10 or -11 for unit
        /// mismatch, -2 for range, count or spacing, -1 for a transfer-range mismatch, -21 for a
        /// detector change at another position, and -100 on an exception. Needs PrepareSTD and
        /// checksnmn first.
        /// </summary>
        public int checknireqa(int i, Spectra spc)
        {
            try
            {
                if (debug)
                    System.Console.Out.WriteLine("\ni " + i + "\txUnit: "
                        + spc.xUnit + "\t " + xUnit[i]
                        + "\tyUnit: " + spc.yUnit + "\t " + yUnit[i]);
                if (debug)
                    System.Console.Out.WriteLine("sw: " + spc.sw + "\t " + sw[i] + "\t: " + sws);
                if (debug)
                    System.Console.Out.WriteLine("ew: " + spc.ew + "\t " + ew[i] + "\t: " + ews);
                if (debug)
                    System.Console.Out.WriteLine("nw: " + spc.nw + "\t " + nw[i] + "\t: " + nws);

                // An empty or null model unit accepts any spectrum unit.
                if (xUnit[i] != null && xUnit[i] != "" && spc.xUnit != xUnit[i])
                {
                    errormessage = "units of x axis of spectrum " + spc.xUnit + " deviates from unit of x axis in model " + xUnit[i];
                    return -10;
                }
                else if (yUnit[i] != null && yUnit[i] != "" && spc.yUnit != yUnit[i])
                {
                    // absorption, absorbance and log(1/R) are treated as one group, and reflection
                    // and reflectance as another. Because this is an else-if chain, an accepted
                    // unit difference skips the first range test and the transfer block, but the
                    // later range test still runs.
                    if ((spc.yUnit == "absorption" && (yUnit[i] == "absorbance" || yUnit[i] == "log(1/R)"))
                    ||  (spc.yUnit == "absorbance" && (yUnit[i] == "absorption" || yUnit[i] == "log(1/R)"))
                    ||  (spc.yUnit == "log(1/R)" && (yUnit[i] == "absorbance" || yUnit[i] == "absorption"))
                    ||  (yUnit[i] == "reflection" && spc.yUnit == "reflectance")
                    ||  (yUnit[i] == "reflectance" && spc.yUnit == "reflection"))
                    { //! nothing to do
                    }
                    else
                    {
                        errormessage = "units of y axis of spectrum " + spc.yUnit + " deviates from unit of y axis in model " + yUnit[i];
                        return -11;
                    }
                }
                else if ((spc.sw < spc.ew && (((spc.sw - sw[i]) > 0.01) || ((spc.ew - ew[i]) < -0.01)))
                     || (spc.sw > spc.ew && (((spc.sw - sw[i]) < -0.01) || ((spc.ew - ew[i]) > 0.01)))
                        || (spc.nw < nw[i])
                        || (spc.wi / wi[i] > 1))
                {
                    // Ascending example: model 1100 to 2500, a spectrum starting at 1100.5 exceeds
                    // the 0.01 tolerance and is rejected. This branch sets no errormessage.
                    return -2;
                }
                #region check transfer
                else if (std_flag[i])
                {
                    // Entered when the transfer grid starts before the spectrum, ends after it, or
                    // is not coarser than it. The case is accepted only when the transfer grid
                    // equals the model grid within 0.01.
                    if ((sws - spc.sw <= -0.001)
                       || (spc.ew - ews <= -0.001)
                       || (spc.wi >= wis))
                    {
                        if ((Math.Abs(sws - sw[i]) < 0.01)
                           && (Math.Abs(ew[i] - ews) < 0.01)
                           && (Math.Abs(wi[i] - wis) < 0.01))
                        { // OK
                        }
                        else if ((spc.sw < spc.ew && (((sws - sw[i]) < 0.01)) && ((ews - ew[i]) > 0.01))
                            || (spc.sw < spc.ew && (((sws - sw[i]) < 0.01)) && ((ews - ew[i]) > 0.01)))
                        {
                            // Both branches return -1; only this one sets a message.
                            errormessage = "transfer model does not match spectrum (data points, range)";
                            return -1;
                        }
                        else
                        {
                            return -1;
                        }
                    }
                }
                #endregion
                // Second range test with a 0.1 tolerance, reached for every spectrum, including
                // those whose unit difference was accepted. It also rejects a spectrum with fewer
                // points than the model or a spacing more than 0.01 coarser.
                if ((spc.sw < spc.ew && (((sw[i] - spc.sw) < -0.1) || ((spc.ew - ew[i]) < -0.1)))
                     || (spc.sw > spc.ew && (((spc.sw - sw[i]) < -0.1) || ((ew[i] - spc.ew) < -0.1)))
                        || (spc.nw < nw[i])
                        || (spc.wi - wi[i] > 0.01))
                {
                    errormessage = "first datapoint in spectrum " + spc.sw + " > first data point in model " + sw[i] + "\n";
                    errormessage += "or last datapoint in spectrum " + spc.ew + " < last data point in model " + ew[i];
                    return -2;
                }

                // Compares detector-change x positions exactly; e.g. sw 1100, nw1 300, wi 2 puts
                // the change at 1700. A spectrum without a change (nw1 0) is never rejected here.
                if (spc.nw1 > 0 && (spc.nw1 != nw1[i]) &&
                    (spc.sw + spc.nw1 * spc.wi) != (sw[i] + nw1[i] * wi[i]))
                {
                    // Accepted only when the model has no change and the spectrum's change lies
                    // before the model's first point, so it falls outside the used range.
                    if (nw1[i] == 0
                        && (spc.sw + spc.nw1 * spc.wi < sw[i]))
                    {
                    }
                    else
                    {
                        errormessage = "Spectra have a detector change at another position '" +
                            (spc.sw + spc.nw1 * spc.wi)
                            + "' than the model: " + (sw[i] + nw1[i] * wi[i]);
                        return -21;
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                // Any exception, such as an index beyond the per-calibration arrays, ends the
                // check with -100 after logging.
                return -100;
            }
            return 0;
        }

        /// <summary>
        /// Result of matchstdspc and SpLine: spectrum values, first x, last x, spacing, point count
        /// and detector-change index. SpLine fills only specta and dcj.
        /// </summary>
        public struct STDans
        {
            public float[] specta;
            public float ssw;
            public float sew;
            public float swi;
            public int wave;
            public int dcj;
        }

        /// <summary>
        /// Brings a spectrum onto the transfer grid and applies stdspc, in one of four cases tested
        /// in order. If no case matches, the zero-filled array of nwj points is returned with the
        /// passed grid values unchanged. wave, ssw, sew, swi and dcj come back through the result,
        /// not through the parameters.
        /// </summary>
        public STDans matchstdspc(float[] origspect, float swj, float ewj, float wij, int nwj,
                    int j, int wave, float ssw, float sew, float swi, int dcj)
        {
            STDans back = new STDans();
            float[] specta = new float[nwj];

            // Case 1: the spectrum grid equals the transfer grid within 0.01, so only the transfer
            // polynomial is applied.
            if ((Math.Abs(sws - swj) < 0.01)
                     && (Math.Abs(ewj - ews) < 0.01)
                     && (Math.Abs(wij - wis) < 0.01))
            { // Ok
                specta = stdspc(origspect, nwj);
            }
            else if (((swj < ewj && (((sws - swj) > 0.01)) && ((ews - ewj) < 0.01) && (sws - sw[j] < 0.01) && (ews - ew[j]) > -0.01)
                     || (swj > ewj && (((sws - swj) < 0.01)) && ((ews - ewj) > 0.01) && (sws - sw[j]) > -0.01 && (ews - ew[j]) < 0.01))
                     && Math.Abs(wij - wis) < 0.01)
            { // wij == wis
                if (swj < ewj)
                {
                    // Example: swj 1000, sws 1100, wij 2 gives preskip 50; ewj 2500, ews 2400
                    // gives postskip 50. Truncation drops a partial step.
                    preskip = (int)Math.Truncate((sws - swj) / wij);
                    postskip = (int)Math.Truncate((ewj - ews) / wij);
                }
                else
                {
                    preskip = (int)Math.Truncate((swj - sws) / wij);
                    postskip = (int)Math.Truncate((ews - ewj) / wij);
                }
                // With nwj 751 and 50 points cut at each end, 651 points are copied; the array
                // keeps its nwj length with zeros after them.
                for (int i = 0; i < nwj - preskip - postskip; i++)
                {
                    specta[i] = origspect[i + preskip];
                }
                wave = nwj - preskip - postskip;
                ssw = sws;
                sew = ews;
                // The detector index shifts left by preskip; e.g. 300 becomes 250, and a change at
                // or before the cut becomes 0.
                if (dcj == preskip)
                    dcj = 0;
                else if (dcj < preskip)
                    dcj = 0;
                else if (dcj > preskip)
                    dcj = dcj - preskip;

                specta = stdspc(specta, wave);
            }
            else if (Math.Abs(sws - swj) < 0.01
                 && Math.Abs(ews - ewj) < 0.01
                 && (wis / wi[j] <= 1.0)
                 && (wij / wis < 1.0))
            {
                // Case 3: same endpoints, but the spectrum is finer than the transfer grid and the
                // transfer grid is no coarser than the model's. The spectrum is resampled onto the
                // nws transfer points.
                double[] WL = new double[nwj];
                double[] SP = new double[nwj];
                double[] Xs = new double[nws];
                for (int i = 0; i < nwj; i++)
                {
                    WL[i] = swj + i * wij;
                    SP[i] = origspect[i];
                }
                for (int i = 0; i < nws; i++)
                {
                    Xs[i] = (sws + i * wis);
                }

                // NaturalCubicSpline evaluates the spline through (WL, SP) at each x in Xs and
                // returns the values in place of the positions.
                Xs = NaturalCubicSpline(WL, SP, Xs);
                for (int i = 0; i < nws; i++)
                {
                    specta[i] = (float)Xs[i];
                }
                specta = stdspc(specta, nws);
                // A change before the transfer start is dropped to 0. Otherwise the loop below
                // searches for the transfer point within 0.01 of the change's x. If none is found,
                // dcj keeps its original value.
                if (dcj * swi + ssw < sws) // detector change out of model but in spectrum
                {
                    dcj = 0;
                }
                else
                {
                    for (int i = 0; i < nws; i++)
                    {
                        if (Math.Abs(dcj * wij + swj - (sws + i * wis)) < 0.01)
                        {
                            dcj = i;
                            break;
                        }
                    }
                }

                wave = nws;
                ssw = sws;
                sew = ews;
                swi = wis;
            }
            else if ((swj < ewj && (((sws - swj) > 0.01)) && ((ews - ewj) < 0.01) && (sws - sw[j] < 0.01) && (ews - ew[j]) > -0.01)
                     || (swj > ewj && (((sws - swj) < 0.01)) && ((ews - ewj) > 0.01) && (sws - sw[j]) > -0.01 && (ews - ew[j]) < 0.01))
            {
                // Case 4: the spectrum covers more than the transfer range, which lies inside the
                // model range. It is resampled like case 3 only when its spacing is finer;
                // otherwise nothing changes and the zero array is returned.
                if ((wis / wi[j] <= 1.0) && (wij / wis) < 1.0)
                { // spectrum within std range and finer than std
                    double[] WL = new double[nwj];
                    double[] SP = new double[nwj];
                    double[] Xs = new double[nws];
                    for (int i = 0; i < nwj; i++)
                    {
                        WL[i] = swj + i * wij;
                        SP[i] = origspect[i];
                    }
                    for (int i = 0; i < nws; i++)
                    {
                        Xs[i] = (sws + i * wis);
                    }

                    Xs = NaturalCubicSpline(WL, SP, Xs);
                    for (int i = 0; i < nws; i++)
                    {
                        specta[i] = (float)Xs[i];
                    }
                    specta = stdspc(specta, nws);
                    if (dcj * swi + ssw < sws) // detector change out of model but in spectrum
                    {
                        dcj = 0;
                    }
                    else
                    {
                        for (int i = 0; i < nws; i++)
                        {
                            if (Math.Abs(dcj * wij + swj - (sws + i * wis)) < 0.01)
                            {
                                dcj = i;
                                break;
                            }
                        }
                    }

                    wave = nws;
                    ssw = sws;
                    sew = ews;
                    swi = wis;
                }
            }

            // ssw, swi and similar values were received by value, so the result struct is the only
            // way the updated grid reaches calculate.
            back.specta = specta;
            back.ssw = ssw;
            back.sew = sew;
            back.swi = swi;
            back.wave = wave;
            back.dcj = dcj;
            return back;
        }

        /// <summary>
        /// Resamples a spectrum from its own grid (ssw + i*swi, wave points) onto a target grid (sw
        /// + i*wi, nw points). It also maps the detector-change index onto the new grid. The caller
        /// sets the remaining grid values itself.
        /// </summary>
        public STDans SpLine(
            float[] specta, float ssw, float swi, int wave,
            float sw, float wi, int nw, int dcj)
        {
            STDans back = new STDans();
            double[] WL = new double[wave];
            double[] SP = new double[wave];
            double[] Xs = new double[nw];
            for (int i = 0; i < wave; i++)
            {
                WL[i] = (ssw + i * swi);
                SP[i] = specta[i];
            }
            for (int i = 0; i < nw; i++)
            {
                Xs[i] = (sw + i * wi);
            }
            // The target points should lie within the source range; the spline is only given
            // source points to fit.
            Xs = NaturalCubicSpline(WL, SP, Xs);
            specta = new float[nw];
            for (int i = 0; i < nw; i++)
            {
                specta[i] = (float)Xs[i];
            }

            // Example: index 300 on a grid from 1100 with step 2 is x 1700; on a target grid from
            // 1100 with step 4, the loop finds index 150.
            if (dcj * swi + ssw < sw) // detector change out of model but in spectrum
            {
                dcj = 0;
            }
            else
            {
                for (int i = 0; i < nw; i++)
                {
                    if (Math.Abs(dcj * swi + ssw - (sw + i * wi)) < 0.01)
                    {
                        dcj = i;
                        break;
                    }
                }
            }

            back.specta = specta;
            back.dcj = dcj;
            return back;
        }

        /// <summary>
        /// Applies the transfer as a quadratic per point: filestdc*x² + filestdb*x + filestd, with
        /// coefficient arrays indexed like the spectrum. On an exception the result keeps zeros
        /// from the failing point on.
        /// </summary>
        public float[] stdspc(float[] spect, int nw)
        {
            float[] spect2 = new float[nw];

            try
            {
                for (int i = 0; i < nw; i++)
                {
                    spect2[i] = filestdc[i] * spect[i] * spect[i] + filestdb[i] * spect[i] + filestd[i];
                }
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
            }
            return spect2;
        }

        /// <summary>
        /// Pretreats the two sides of a detector change separately, so scatter correction and
        /// derivatives never mix data across the change. The halves are then joined back into nw
        /// points. Returns null on an exception.
        /// </summary>
        private float[] pretreat(float[] spectin, int ns, int nw, int scatt, int der, int der0, int der1,
            int der2, int der3, int signal, float[] mscmeanm, float[] emscmeanm, int dc)
        {
            #region Check if Detector Change is between pre and post skip
            float[] back = null;
            try
            {
                // Index 0 means no detector change in the used range; the whole spectrum is
                // pretreated at once.
                if (dc == 0)
                    return pretreat(spectin, ns, nw, scatt, der, der0, der1, der2, der3, signal, mscmeanm, emscmeanm);
                float[] specta = new float[nw];

                // The reference means are sliced at the same index as the spectrum; a null
                // reference leaves zero-filled slices.
                float[] localmscmeanm = new float[dc];
                float[] localemscmeanm = new float[dc];
                for (int i = 0; i < dc; i++)
                {
                    if (mscmeanm != null)
                        localmscmeanm[i] = mscmeanm[i];
                    if (emscmeanm != null)
                        localemscmeanm[i] = emscmeanm[i];
                }
                float[] spectl = new float[dc];
                for (int i = 0; i < dc; i++)
                {
                    spectl[i] = spectin[i];
                }
                // Example: nw 700, dc 300 pretreats points 0 to 299 here and points 300 to 699
                // (400 points) below.
                float[] a1 =
                    pretreat(spectl, ns, dc, scatt, der, der0, der1, der2,
                    der3, signal, localmscmeanm, localemscmeanm);
                // post skip
                localmscmeanm = new float[nw - dc];
                localemscmeanm = new float[nw - dc];
                for (int i = 0; i < nw - dc; i++)
                {
                    if (mscmeanm != null)
                        localmscmeanm[i] = mscmeanm[i + dc];
                    if (emscmeanm != null)
                        localemscmeanm[i] = emscmeanm[i + dc];
                }

                // post skip
                spectl = new float[nw - dc];
                for (int i = dc; i < nw; i++)
                {
                    spectl[i - dc] = spectin[i];
                }
                float[] a2 = pretreat(spectl, ns, nw - dc, scatt, der, der0, der1, der2,
                    der3, signal, localmscmeanm, localemscmeanm);

                // Each half must come back with its own length; a shorter result from a derivative
                // would throw and yield null.
                for (int i = 0; i < dc; i++)
                {
                    specta[i] = a1[i];
                }
                for (int i = 0; i < nw - dc; i++)
                {
                    specta[i + dc] = a2[i];
                }
                back = specta;
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                back = null;
            }
            return back;
            #endregion
        }

        /// <summary>
        /// Applies one scatter correction, then one derivative, to a copy of nw points. On an
        /// exception it returns whatever back holds at that moment.
        /// </summary>
        private float[] pretreat(float[] spec, int ns, int nw, int scatt, int der, int der0, int der1,
                        int der2, int der3, int signal, float[] mscmeanm, float[] emscmeanm)
        {
            float[] back = new float[nw];

            try
            {
                // The treatments below work in place; a copy keeps the caller's spectrum as it is.
                spec = (float[])spec.Clone();
                #region Preskip to find the suitable position of the spectrum
                // Pretreatment here never shifts the spectrum, so the offset is always reset to 0
                // for calculate's mask copy.
                preoffset = 0;
                #endregion

                #region Scatter
                // Codes: 1 SNV then detrend, 2 SNV, 102 snvorig, 3 detrend, 4 MSC against
                // mscmeanm, 5 EMSC, 6 CR, 7 normalize, 8 autoscale.
                if (scatt != 0)
                {
                    if (scatt == 1)
                    {
                        back = snv(spec, nw);
                        spec = detrend(back, nw);
                    }
                    else if (scatt == 2)
                    {
                        back = snv(spec, nw);
                        spec = back;
                    }
                    else if (scatt == 102)
                    {
                        back = snvorig(spec, nw);
                        spec = back;

                    }
                    else if (scatt == 3)
                    {
                        back = detrend(spec, nw);
                        spec = back;
                    }
                    else if (scatt == 4)
                    {
                        back = msc(spec, mscmeanm, nw);
                        spec = back;
                    }
                    else if (scatt == 5) // EMSC
                    {
                        back = emsc(spec, mscmeanm, emscmeanm, nw);
                        spec = back;
                    }
                    else if (scatt == 6) // CR
                    {
                        back = cr(spec, nw);
                        spec = back;
                    }
                    else if (scatt == 7) // normalize
                    {
                        back = normalize(spec, nw);
                        spec = back;
                    }
                    else if (scatt == 8) // autoscale
                    {
                        back = autoscale(spec, mscmeanm, emscmeanm, nw);
                        spec = back;
                    }
                }
                #endregion

                #region Derivative
                // 0 none, 1 ISIableit with four parameters, 2 NRableit with three, 3 SG with four.
                // Any other value returns the scatter output, or the zero-filled array if no
                // scatter step ran.
                if (der == 0)
                    back = spec;
                else if (der == 1)
                    back = ISIableit(spec, der0, der1, der2, der3, nw);
                else if (der == 2)
                    back = NRableit(spec, der0, der1, der2, nw);
                else if (der == 3)
                    back = SG(spec, der0, der1, der2, der3, nw);
                #endregion
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
            }
            return back;
        }



        /// <summary>
        /// Fills the l_* arrays for every spectrum in spc and every calibration, in calibration
        /// order, so formulas can use earlier results. Returns 0 on success and -201 on any
        /// exception, leaving the arrays partly filled. Expects std_flag to be set by the checks.
        /// </summary>
        public int calculate(Spectra spc)
        {
            if (debug)
                System.Console.Out.WriteLine("calculate PLS");

            #region FShotgun
            try
            {
                float[] spect = new float[spc.nw];
                float[] spect2 = new float[spc.nw];

                // Each call replaces the previous result arrays, sized by the series' spectrum
                // count.
                l_erg = new float[spc.ns][][];
                l_H = new float[spc.ns][][];
                l_nH = new float[spc.ns][][];
                l_T2 = new float[spc.ns][][];
                l_L = new float[spc.ns][][];
                l_Neighbor = new string[spc.ns][][];
                l_scores = new float[spc.ns][][];

                // Each spectrum row is copied out of l_spect once and then copied again per
                // calibration, because alignment and the power transform replace temspect.
                for (int i = 0; i < spc.ns; i++)
                {
                    if (debug) System.Console.Out.WriteLine("sample " + (i + 1));

                    l_erg[i] = new float[nc][];
                    l_H[i] = new float[nc][];
                    l_nH[i] = new float[nc][];
                    l_T2[i] = new float[nc][];
                    l_L[i] = new float[nc][];
                    l_Neighbor[i] = new string[nc][];
                    l_scores[i] = new float[nc][];

                    //// load next spectrum of the Serie
                    for (int j = 0; j < spc.nw; j++)
                    {
                        spect[j] = spc.l_spect[i, j];
                    }

                    // j runs over calibrations; a formula constituent at j can only use
                    // predictions of calibrations before j.
                    for (int j = 0; j < nc; j++)
                    {
                        if (debug) System.Console.Out.WriteLine("constit " + (j + 1));
                        float erg = 0;

                        l_erg[i][j] = new float[fact[j]];
                        l_H[i][j] = new float[fact[j]];
                        if (debug) System.Console.Out.WriteLine("constit " + (j + 1));
                        l_nH[i][j] = new float[fact[j]];
                        l_T2[i][j] = new float[fact[j]];
                        l_L[i][j] = new float[fact[j]];
                        l_Neighbor[i][j] = new string[fact[j]];
                        l_scores[i][j] = new float[fact[j]];

                        float[] temspect = new float[spc.nw];
                        for (int m = 0; m < spc.nw; m++)
                        {
                            temspect[m] = spect[m];
                        }

                        bool AlligatorLarger012540 = false;
                        try
                        {
                            // Reads the model's version string from two characters before its
                            // first '.' and splits it into four numeric fields. The flag is set
                            // when the version is above 0.12.5.40, field by field; a missing field, a
                            // parse failure or a null version leaves it false, and the exception
                            // is swallowed.
                            string[] v = Alligator_version[j].Substring(Alligator_version[j].IndexOf(".") - 2)
                                .Trim().Split('.');
                            if (Int32.Parse(v[0]) > 0)
                                AlligatorLarger012540 = true;
                            else if (Int32.Parse(v[1]) > 12)
                                AlligatorLarger012540 = true;
                            else if (Int32.Parse(v[1]) == 12 && Int32.Parse(v[2]) > 5)
                                AlligatorLarger012540 = true;
                            else if (Int32.Parse(v[1]) == 12 && Int32.Parse(v[2]) == 5 && Int32.Parse(v[3]) > 40)
                                AlligatorLarger012540 = true;
                        }
                        catch (System.Exception e)
                        {
                        }


                        if (eqa_ns[j] > 0)
                        { // it's a model
                            if (debug) System.Console.Out.WriteLine("model ");
                            this.erg = new float[fact[j]];

                            // The working grid starts as the spectrum's own and is replaced step
                            // by step by transfer alignment and resampling.
                            int i_wave = spc.nw;
                            float i_ssw = spc.sw;
                            float i_sew = spc.ew;
                            float i_swi = spc.wi;

                            int i_nw1 = spc.nw1;
                            if (debug)
                                System.Console.Out.WriteLine("spc:   " + i_wave + "\t" + i_ssw + "\t" + i_sew + "\t"
                                    + wis + "\t" + i_nw1 + "\t" + preskip + "\t" + postskip);
                            if (debug)
                                System.Console.Out.WriteLine("model: " + nw[j] + "\t" + sw[j] + "\t" + ew[j] + "\t"
                                    + wi[j] + "\t" + i_nw1 + "\t" + preskip + "\t" + postskip);
                            if (debug && std_flag[j])
                                System.Console.Out.WriteLine("STD:   " + nws + "\t" + sws + "\t" + ews + "\t" + wis
                                    + "\t" + preskip_STD + "\t" + postskip_STD);

                            // The transfer step may crop or resample the spectrum onto the
                            // transfer grid before the model grid is considered.
                            if (std_flag[j])
                            { // transfer is required
                                STDans ai = matchstdspc(spect, spc.sw, spc.ew, spc.wi, spc.nw, j,
                                    i_wave, i_ssw, i_sew, i_swi, i_nw1);
                                temspect = ai.specta;
                                i_wave = ai.wave;
                                i_ssw = ai.ssw;
                                i_sew = ai.sew;
                                i_swi = ai.swi;
                                i_nw1 = ai.dcj;
                            }

                            // If the grid still differs from the model's by more than 0.01 in
                            // start, end or spacing, it is resampled onto exactly the model's nw
                            // points.
                            if (Math.Abs(sw[j] - i_ssw) > 0.01 ||
                                Math.Abs(i_sew - ew[j]) > 0.01 ||
                                Math.Abs(i_swi - wi[j]) > 0.01)
                            {
                                STDans ai = SpLine(temspect, i_ssw, i_swi, i_wave, sw[j], wi[j], nw[j], i_nw1);
                                temspect = ai.specta;
                                i_nw1 = ai.dcj;
                                i_wave = nw[j];
                                i_ssw = sw[j];
                                i_sew = ew[j];
                                i_swi = wi[j];
                            }
                            if (debug)
                                System.Console.Out.WriteLine("spc:   " + i_wave + "\t" + i_ssw + "\t" + i_sew + "\t"
                                    + i_swi + "\t" + i_nw1 + "\t" + preskip + "\t" + postskip);
                            if (debug)
                                System.Console.Out.WriteLine("Model: " + nw[j] + "\t" + sw[j] + "\t" + ew[j] + "\t"
                                    + wi[j] + "\t" + i_nw1 + "\t" + preskip + "\t" + postskip);

                            // detector change
                            i_nw1 = nw1[j];

                            // oj starts as all zeros, so any point beyond the copied mask stays
                            // excluded.
                            char[] oj = new char[i_wave];
                            for (int m = 0; m < i_wave; m++)
                            {
                                oj[m] = '\0';
                                // Raises each point to transx[j]; e.g. 0.5 takes square roots. The
                                // split below uses the model's detector index, not the one tracked
                                // during alignment.
                                temspect[m] = (float)(Math.Pow(temspect[m], transx[j]));
                            }
                            spect2 = pretreat(temspect, 1, i_wave, scatt[j], der[j, 0], der[j, 1], der[j, 2],
                                der[j, 3], der[j, 4], signal[j], mscmean[j], emscmean[j], i_nw1);

                            // preoffset is 0 here, so the whole mask for i_wave points is copied.
                            for (int m = 0; m < i_wave - preoffset; m++)
                            {
                                oj[m] = oi[j][m];
                            }

                            this.H = 0;
                            // spect3 is the working copy whose residual is deflated factor by
                            // factor, while spect2 stays unchanged for the regression sum.
                            float[] spect3 = new float[spc.nw];
                            for (int m = 0; m < i_wave; m++) // yes i_wave
                            {
                                spect3[m] = spect2[m];
                            }

                            // Holds, for each calibration sample, its weighted squared score
                            // distance summed over the factors so far.
                            float[] spect3Fact1 = new float[cscores[j][0].Length];
                            #region apply PLS2 sub models
                            System.Console.Out.WriteLine("AlligatorLarger012540  " + AlligatorLarger012540);
                            for (int f = 0; f < fact[j]; f++)
                            {
                                // Each factor count f has its own intercept and coefficients, so
                                // erg restarts from b0 rather than adding to the previous factor.
                                erg = b0[j][f];
                                int l_nw1;
                                l_nw1 = 0;

                                string jinnS = "";

                                // m walks all model points, while l_nw1 counts only masked ones,
                                // because coefficients, means and weights store masked points
                                // only.
                                for (int m = 0; m < nw[j]; m++)
                                {
                                    if (oj[m] != 0)
                                    {
                                        erg = erg + spect2[m] * bs[j][f][l_nw1];
                                        l_scores[i][j][f] += (spect3[m] - pls1mean[j][l_nw1]) * weights[j][f][l_nw1];
                                        l_nw1++;
                                    }
                                }
                                // For these versions the factor's contribution, score times
                                // loading, is removed from spect3. The next factor's score is then
                                // computed on the residual; older models project the unchanged
                                // spectrum each time.
                                if (AlligatorLarger012540)
                                {
                                    l_nw1 = 0;
                                    for (int m = 0; m < nw[j]; m++)
                                    {
                                        if (oj[m] != 0)
                                        {
                                            spect3[m] = spect3[m] - l_scores[i][j][f] * loadings[j][f][l_nw1];

                                            l_nw1++;
                                        }
                                    }
                                }
                                // Example: erg 12, slope 1.1, eqa_mean 10 gives 13.2 - 1 = 12.2,
                                // and bias is then added.
                                erg = erg * slope[j] - eqa_mean[j] * (slope[j] - 1);
                                erg = erg + bias[j];

                                if (zeroing)
                                {
                                    if (erg < 0) erg = 0.0000001f;
                                }

                                l_erg[i][j][f] = erg;

                                // Adds this factor's weighted squared difference between the
                                // sample's score and each calibration sample's score.
                                for (int m = 0; m < cscores[j][f].Length; m++)
                                {
                                    spect3Fact1[m] = (float)(spect3Fact1[m] + (Math.Pow((l_scores[i][j][f] -
                                        cscores[j][f][m]), 2) * r[j][f]));
                                }
                                // H accumulates score² * r over factors 1 to f + 1. l_T2 keeps the
                                // sum, and l_H divides it by the factor count.
                                this.H = this.H + l_scores[i][j][f] * l_scores[i][j][f] * r[j][f];
                                l_H[i][j][f] = this.H / (f + 1);
                                l_T2[i][j][f] = this.H;
                                // Leverage with the sample count; e.g. H 2, f 0, eqa_ns 51 gives
                                // 2*2/50 + 1/51 ≈ 0.0996.
                                l_L[i][j][f] = this.H * (f + 2) / (eqa_ns[j] - 1) + (float)1 / eqa_ns[j];
                                // The nearest neighbour is the smallest accumulated distance;
                                // starting at 10000 means larger distances are reported as 10000.
                                float jinn = 10000;
                                for (int m = 0; m < cscores[j][f].Length; m++)
                                {
                                    if (spect3Fact1[m] < jinn)
                                    {
                                        jinn = spect3Fact1[m];
                                    }
                                }
                                // Like l_H, the neighbour distance is divided by the number of
                                // factors summed.
                                l_nH[i][j][f] = jinn / (f + 1);
                                l_Neighbor[i][j][f] = jinnS;
                            }
                            #endregion
                        }
                        else
                        {
                            // math of constit
                            string xxxx = eqaformular[j];
                            // Names are only matched when surrounded by spaces, so the formula is
                            // passed through SY_Prepare before substitution.
                            xxxx = SY_Prepare(xxxx);
                            // Example: nameeqa[0] "fat" with l_erg[i][0][factor[0]-1] of 4.2 turns
                            // " fat " into " 4.2 ".
                            for (int m = 0; m < j; m++)
                            {
                                xxxx = xxxx.Replace(" " + nameeqa[m] + " ", " " + l_erg[i][m][factor[m] - 1] + " ");
                            }
                            xxxx = SY_PrepareIF(xxxx);
                            try
                            {
                                erg = (float)SY_Execute(xxxx);
                            }
                            catch (System.Exception e)
                            {
                                // A formula that fails to evaluate yields 999.999, which then
                                // still goes through the slope, bias and zeroing steps.
                                erg = 999.999f;
                            }

                            erg = erg * slope[j] - eqa_mean[j] * (slope[j] - 1);
                            erg = erg + bias[j];
                            if (zeroing)
                            {
                                if (erg < 0) erg = 0.0000001f;
                            }

                            // Formula constituents produce one value, stored at factor index 0;
                            // the other entries stay 0.
                            l_erg[i][j][0] = erg;

                        }
                    }
                }

            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine(e.Message + "\n" + e.StackTrace + "\n"
                    + (e.InnerException != null ? e.InnerException.StackTrace : ""));
                // Any exception, such as a grid or mask shorter than the model, stops the whole
                // series, not just one spectrum.
                return -201;
            }
            #endregion

            // Only 0 means every spectrum and calibration was processed; quality flags are read
            // from l_H, l_nH, l_T2 and l_L.
            return 0;
        }
    }
}
