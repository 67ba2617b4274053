/*
 * Turns one or more spectra into predictions using several model kinds: PCA scores with Hotelling
 * values, MLR regression, SVM regression, neural networks, group identification, and
 * formula-derived columns, plus a background-worker "local" path. Each calculate method walks
 * samples (spc.ns) and, for most kinds, models (nc), copying one sample row out of spc.l_spect.
 * That row is brought onto the model's wavelength grid, either by matching to a standard
 * (matchstdspc) and then splining (SpLine) or by cutting points off the ends, before pretreat
 * applies the model's pretreatment. Results go into shared jagged fields such as l_erg, l_H, l_nH
 * and l_Neighbor, indexed [sample][model][value], so each call replaces the previous call's
 * arrays. Most methods return 0 on success and -201 when they catch an exception.
 */
using System;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Management;
using System.IO.Compression;
using System.Collections.Generic;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Diagnostics;
using MathNet.Numerics.LinearAlgebra;
using Accord.Statistics;
using Accord.Statistics.Analysis;
using Accord.Statistics.Kernels;
using Accord.Neuro;
using Accord.MachineLearning;
using Accord.MachineLearning.VectorMachines;
using Accord.Math;

namespace Alligator
{
    public partial class PredictionNew
    {
        /*NEW TEST PCA */
        public int calculatePCA(Spectra spc)
        {
            // Projects each sample spectrum onto the stored PCA loadings and fills
            // l_scores[sample][component][0] and l_H[sample][component][0]. Grid alignment uses
            // only the first model's settings (k is fixed at 0), and the pretreatment uses the
            // PCA-specific fields (pcascatt, pcader, pcamscmean) rather than the per-model ones.
            try
            {
                /* VAR */
                float[] b = new float[spc.nw];
                float[] spect_stdn = new float[spc.nw];
                float[] spect_org = new float[spc.nw];
                

                int nwtemp = 0;
                if (spc.numseg > 1)
                {
                    nwtemp = spc.nw1;
                }

                // res collects raw component scores per sample; it is added into, so each row
                // starts at zero from the allocation. l_H is replaced here, so results of an
                // earlier call are lost.
                double[][] res = new double[spc.ns][]; // PCA
                l_H = new float[spc.ns][][];


                if (debug)
                {
                    Console.Out.WriteLine(" " + spc.ns + "\tmn: " + spc.mn);
                }
                /*****************/
                for (int j = 0; j < spc.ns; j++)
                {
                    /*****/
                    res[j] = new double[Eigenvalues.Length];
                    l_H[j] = new float[Eigenvalues.Length][];
                    /*****/

                    float[] spect_pre = new float[spc.nw];

                    for (int i = 0; i < spc.nw; i++)
                    {
                        // spect_org is reused for every sample and fully overwritten here, one row
                        // of the sample-by-wavelength matrix at a time.
                        spect_org[i] = spc.l_spect[j, i];
                    }

                    // ssw, sew, swi and swave describe the grid (start, end, interval, point
                    // count) of the spectrum currently being worked on; every later step reads
                    // them and updates them whenever it changes the grid.
                    float ssw = spc.sw;
                    float sew = spc.ew;
                    float swi = spc.wi;
                    int swave = spc.nw;
                    if (debug)
                    {
                        Console.Out.WriteLine(" " + spc.sw + " - " + spc.ew + ", " + spc.wi);
                    }

                    if (debug)
                    {
                        Console.Out.WriteLine(" " + sws + " - " + ews + ", " + wis);
                    }


                    if (debug)
                    {
                        Console.Out.WriteLine(" " + sw[0] + " - " + ew[0] + ", " + wi[0]);
                    }

                    // The PCA path always takes its grid, transform and reduction factor from
                    // model slot 0.
                    int k = 0;

                    /* SPECTRA */
                    if (std_flag[k])
                    {
                        // First case: the sample already sits on the standard grid (start, end and
                        // interval all within 0.01), so stdspc is applied directly with no
                        // resampling.
                        if (Math.Abs(sws - spc.sw) < 0.01 && Math.Abs(spc.ew - ews) < 0.01 && Math.Abs(spc.wi - wis) < 0.01)
                        {
                            spect_stdn = stdspc(spect_org, spc.nw);
                        }
                        else if (sws - spc.sw > -0.001 && spc.ew - ews > -0.001 && spc.wi < wis)
                        {
                            // Second case: the standard range lies inside the sample range and the
                            // sample interval is finer. The sample is splined onto the nws-point
                            // standard grid starting at sws with step wis, and the working grid
                            // becomes the standard grid.
                            double[] x = new double[spc.nw];
                            double[] y = new double[spc.nw];
                            double[] x2 = new double[nws];

                            for (int i = 0; i < spc.nw; i++)
                            {
                                x[i] = (double)spc.sw + i * spc.wi;
                                y[i] = (double)spect_org[i];
                            }
                            for (int i = 0; i < nws; i++)
                            {
                                x2[i] = (double)sws + i * wis;
                            }
                            x2 = NaturalCubicSpline(x, y, x2);
                            for (int i = 0; i < nws; i++)
                            {
                                spect_stdn[i] = (float)x2[i];
                            }
                            // The standardisation runs on the resampled values, over nws points
                            // instead of spc.nw.
                            spect_stdn = stdspc(spect_stdn, nws);
                            swave = nws;
                            ssw = sws;
                            sew = ews;
                            swi = wis;
                        }
                        /* ELSE */
                        else
                        {
                            // Third case: only handled when the model grid equals the standard
                            // grid. Points beyond the model range are cut off the ends before
                            // standardising; otherwise spect_stdn keeps its previous content.
                            if (Math.Abs(sws - sw[k]) < 0.01 && Math.Abs(ew[k] - ews) < 0.01 && Math.Abs(wi[k] - wis) < 0.01)
                            {
                                // The cut is only recomputed when either end differs by at least
                                // one model interval. preskip and postskip are class fields, so
                                // otherwise the values left from an earlier pass stay in force.
                                if (Math.Abs(spc.ew - ew[k]) >= wi[k] || Math.Abs(sw[k] - spc.sw) >= wi[k])
                                {
                                    if (spc.sw < spc.ew)
                                    {
                                        // Ascending grid example: spc.sw 1100, sw[k] 1110, wi[k] 2
                                        // gives preskip (1110-1100)/2 = 5 points dropped at the
                                        // start. The descending branch flips the subtraction so
                                        // the counts stay positive.
                                        preskip = (int)((sw[k] - spc.sw) / wi[k]);
                                        postskip = (int)((spc.ew - ew[k]) / wi[k]);
                                    }
                                    else
                                    {
                                        preskip = (int)((spc.sw - sw[k]) / wi[k]);
                                        postskip = (int)((ew[k] - spc.ew) / wi[k]);
                                    }
                                }

                                // Shifts the kept points to the front; with preskip 5 and postskip
                                // 3 on 200 points, 192 values starting at original index 5 are
                                // kept.
                                if (preskip + postskip != 0)
                                {
                                    for (int i = 0; i < spc.nw - preskip - postskip; i++)
                                        spect_stdn[i] = spect_org[i + preskip];
                                    swave = spc.nw - preskip - postskip;
                                    ssw = sw[k];
                                    sew = ew[k];
                                }
                                // Standardises the trimmed copy when something was cut, otherwise
                                // the untouched original.
                                spect_stdn = stdspc(preskip + postskip != 0 ? spect_stdn : spect_org, swave);

                            }
                        }
                    }
                    else
                    {
                        // Without a standard the spectrum is copied unchanged over the full spc.nw
                        // points.
                        for (int i = 0; i < swave; i++)
                        {
                            spect_stdn[i] = spect_org[i];
                        }
                    }

                    if (debug)
                    {
                        System.Console.Out.WriteLine(" 1 ");
                    }


                    /* SPLINE */
                    if (Math.Abs(sw[k] - ssw) < 0.01 && Math.Abs(sew - ew[k]) < 0.01 && Math.Abs(swi - wi[k]) < 0.01)
                    {
                    }
                    else if (sw[k] - ssw >= -0.001 && sew - ew[k] >= -0.001 && swi < wi[k])
                    {
                        // Model range lies within the working range and the working interval is
                        // finer, so the spectrum is splined onto the model's nw[k]-point grid, and
                        // swave becomes nw[k].
                        double[] x = new double[swave];
                        double[] y = new double[swave];
                        double[] x2 = new double[nw[k]];

                        for (int i = 0; i < swave; i++)
                        {
                            x[i] = (double)ssw + i * swi;
                            y[i] = (double)spect_stdn[i];
                        }
                        for (int i = 0; i < nw[k]; i++)
                        {
                            x2[i] = (double)sw[k] + i * wi[k];
                        }
                        x2 = NaturalCubicSpline(x, y, x2);
                        for (int i = 0; i < nw[k]; i++)
                        {
                            spect_stdn[i] = (float)x2[i];
                        }
                        swave = nw[k];
                        ssw = sw[k];
                        sew = ew[k];
                    }
                    else
                    {
                        // Otherwise the grid is reduced by dropping whole points at the ends. The
                        // direction test uses the original sample's sw and ew, and the counts use
                        // the model interval wi[k].
                        if (Math.Abs(sew - ew[k]) >= wi[k] || Math.Abs(sw[k] - ssw) >= wi[k])
                        {
                            if (spc.sw < spc.ew)
                            {
                                preskip = (int)((sw[k] - ssw) / wi[k]);
                                postskip = (int)((sew - ew[k]) / wi[k]);
                            }
                            else
                            {
                                preskip = (int)((ssw - sw[k]) / wi[k]);
                                postskip = (int)((ew[k] - sew) / wi[k]);
                            }

                        }
                        // In-place left shift: reading index i + preskip before writing index i is
                        // fine because preskip is never negative here in the ascending layout.
                        if (preskip + postskip != 0)
                        {
                            for (int i = 0; i < swave - preskip - postskip; i++)
                                spect_stdn[i] = spect_stdn[i + preskip];
                            swave = swave - preskip - postskip;
                            ssw = sw[k];
                            sew = ew[k];
                        }
                    }



                    if (debug)
                    {
                        System.Console.Out.WriteLine(" 2 ");
                    }


                    /* Pretreatment */

                    
                    nwtemp = nw1[k];


                    // Raises each point to the model's power transx[k]; a value of 1 leaves the
                    // spectrum unchanged.
                    for (int i = 0; i < swave; i++)
                    {
                        spect_stdn[i] = (float)Math.Pow(spect_stdn[i], transx[k]);
                    }



                    if (debug)
                    {
                        System.Console.Out.WriteLine(" 3 ");
                    }


                    // The spectrum gets the PCA's own scatter correction and derivative settings
                    // (five pcader values) and its MSC mean. The signal argument is 0 and the
                    // second mean argument is null.
                    spect_pre = pretreat(spect_stdn, 1, swave, pcascatt, pcader[0], pcader[1], pcader[2], pcader[3], pcader[4], 0, pcamscmean, null, nwtemp);

                    if (debug)
                    {
                        System.Console.Out.WriteLine(" 4 ");
                    }



                    // Each component score is a dot product of the standardised spectrum with that
                    // component's loading vector weights[i][*][0].
                    for (int i = 0; i < Eigenvalues.Length; i++)
                    {
                        l_H[j][i] = new float[1];

                        int d = 0;
                        // Only every rf[k]-th point from preoffset up to swave - postoffset is
                        // used. d counts the used points and indexes pcamean, pcasd and the
                        // loadings, so those arrays must have one entry per used point.
                        for (int xx = preoffset; xx < swave - postoffset; xx++)
                        {
                            if ((xx - preoffset) % rf[k] == 0)
                            {
                                // A near-zero standard deviation would blow up the division, so
                                // such variables are only mean-centred.
                                if (Math.Abs(pcasd[d]) > 0.0000001)
                                {
                                    // (x - avg)/stddev
                                    res[j][i] = res[j][i] + (spect_pre[xx] - pcamean[d]) / pcasd[d] * weights[i][d][0];
                                }
                                else
                                {
                                    res[j][i] = res[j][i] + (spect_pre[xx] - pcamean[d]) * weights[i][d][0];
                                }
                                d++;
                                System.Console.Out.WriteLine(d + " " + xx);
                            }
                        }



                    }
                }

                // Scores are copied into the shared l_scores field; l_H gets a running
                // Hotelling-style value.
                l_scores = new float[spc.ns][][];

                double[] temp = new double[spc.ns];
                for (int j = 0; j < spc.ns; j++)
                {
                    l_scores[j] = new float[Eigenvalues.Length][];

                    for (int i = 0; i < Eigenvalues.Length; i++)
                    {
                        l_scores[j][i] = new float[1];
                        l_scores[j][i][0] = (float)res[j][i];
                        // temp[j] sums score squared over eigenvalue, and l_H[j][i] is its mean
                        // over the first i+1 components. Example: scores 2 and 1 with eigenvalues
                        // 4 and 1 give 1/1 = 1, then (1+1)/2 = 1.
                        temp[j] = temp[j] + res[j][i] * res[j][i] / Eigenvalues[i];
                        l_H[j][i][0] = (float)(temp[j] / (i + 1));
                   }
                }

                /* PCA -- END */
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                // Any exception during the whole run (bad index, null array) is reported as -201,
                // and the fields may be left partly filled.
                return -201;
            }
            return 0;
        } // END new PCA

        /* EIGENE ROUTINE! */
        public int calculateMLR(Spectra spc)
        {
            // Multiple linear regression over every sample and model. It fills l_erg with
            // predicted values and l_H with a leverage-like score, both as [sample][model][0].
            if (debug)
            {
                System.Console.Out.WriteLine("calculate MLR");
            }
            try
            {
                /*-------------------------*/
                /* DEKLARATION VON VARIABLEN */
                float[] spect_stdn = new float[spc.nw];

                float[] spect_org = new float[spc.nw];

                float[] spect_pre = new float[spc.nw];

                // Both result fields are replaced for every call, sized from the spectra count.
                l_erg = new float[spc.ns][][];
                l_H = new float[spc.ns][][];
                if (debug)
                {
                    System.Console.Out.WriteLine("ns: " + spc.ns + "\t " + nc);
                }
                /*-----------------*/
                for (int j = 0; j < spc.ns; j++)
                {
                    // One single-value slot per model for this sample.
                    l_erg[j] = new float[nc][];
                    l_H[j] = new float[nc][];
                    for (int i = 0; i < spc.nw; i++)
                    {
                        spect_org[i] = spc.l_spect[j, i];
                    }


                    // SPC
                    /*-----------------*/
                    // IN NEW LOOP
                    for (int k = 0; k < nc; k++)
                    {
                        // spect_temp is a fresh copy for each model, so one model's resampling
                        // cannot affect the next model on the same sample.
                        float re = (float)0;
                        l_erg[j][k] = new float[1];
                        l_H[j][k] = new float[1];
                        float[] spect_temp = new float[spc.nw];
                        for (int i = 0; i < spc.nw; i++)
                        {
                            spect_temp[i] = spect_org[i];
                        }
                        /*-----------------*/


                        /* VAR 4 MATCH */
                        float ssw = spc.sw;
                        // Grid variables start from the sample's own grid and are narrowed step by
                        // step for model k.
                        float sew = spc.ew;
                        float swi = spc.wi;
                        int swave = spc.nw;
                        int nwtemp = spc.nw1;
                        if (debug)
                        {
                            System.Console.Out.WriteLine("spc:   " + swave + "\t" + ssw + "\t" + sew + "\t" + wis + "\t" + nwtemp + "\t" + preskip + "\t" + postskip);
                        }
                        if (debug) System.Console.Out.WriteLine("model: " + nw[j] + "\t" + sw[j] + "\t" + ew[j] + "\t" + wi[j] + "\t" + nwtemp + "\t" + preskip + "\t" + postskip);
                        if (debug && std_flag[j]) System.Console.Out.WriteLine("STD:   " + nws + "\t" + sws + "\t" + ews + "\t" + wis + "\t" + preskip_STD + "\t" + postskip_STD);

                        // With a standard, matchstdspc returns the standardised spectrum together
                        // with its new grid and a replacement nwtemp (dcj), and all of them are
                        // taken over.
                        if (std_flag[k])
                        {
                            STDans dummy = matchstdspc(spect_org, spc.sw, spc.ew, spc.wi, spc.nw, k, swave, ssw, sew, swi, nwtemp);
                            spect_temp = dummy.specta;
                            swave = dummy.wave;
                            ssw = dummy.ssw;
                            sew = dummy.sew;
                            swi = dummy.swi;
                            nwtemp = dummy.dcj;
                        }
                        // An empty branch means the grid already equals the model grid within
                        // 0.01, so no resampling is needed.
                        if (Math.Abs(sw[k] - ssw) < 0.01 && Math.Abs(sew - ew[k]) < 0.01 && Math.Abs(swi - wi[k]) < 0.01)
                        {
                        }
                        else
                        {
                            // SpLine moves the spectrum onto the model grid (nw[k] points from
                            // sw[k] step wi[k]); afterwards the working grid is the model grid
                            // exactly.
                            STDans dummy = SpLine(spect_temp, ssw, swi, swave, sw[k], wi[k], nw[k], nwtemp);
                            spect_temp = dummy.specta;
                            nwtemp = dummy.dcj;
                            swave = nw[k];
                            ssw = sw[k];
                            sew = ew[k];
                            swi = wi[k];
                        }
                        if (debug)
                        {
                            System.Console.Out.WriteLine("spc:   " + swave + "\t" + ssw + "\t" + sew + "\t" + swi + "\t" + nwtemp + "\t" + preskip + "\t" + postskip);
                        }
                        if (debug) System.Console.Out.WriteLine("Model: " + nw[j] + "\t" + sw[j] + "\t" + ew[j] + "\t" + wi[j] + "\t" + nwtemp + "\t" + preskip + "\t" + postskip);

                        // spect_TEMP is a zero-filled array of nw[k] values. It is only used by
                        // the ratio branch, in the slot where other calls pass mscmean[k].
                        float[] spect_TEMP = new float[nw[k]];
                        // nwtemp is replaced by the model's nw1[k] before pretreatment, whatever
                        // the standard or spline step produced.
                        nwtemp = nw1[k];

                        // nr[k] selects between a plain linear model on pretreated points and a
                        // model built on ratios of two differently pretreated values.
                        if (!nr[k])
                        {
                            /* TRANSFORM_X */
                            for (int i = 0; i < swave; i++)
                            {
                                // Power transform with exponent transx[k] applied before
                                // pretreatment, matching the PCA path.
                                spect_temp[i] = (float)Math.Pow(spect_temp[i], transx[k]);
                            }
                            spect_pre = spect_temp;
                            spect_pre = pretreat(spect_temp, 1, swave, scatt[k], der[k, 0], der[k, 1], der[k, 2], der[k, 3], der[k, 4], signal[k], mscmean[k], emscmean[k], nwtemp);
                            H = 0;
                            // Prediction is b0 + sum over fact[k] terms of (x[dp] - mean) *
                            // coefficient. dp holds 1-based positions, hence the -1.
                            re = b0[k][0];
                            for (int i = 0; i < fact[k]; i++)
                            {
                                re = re + (spect_pre[dp[k][i] - 1] - XMean[k][i]) * bs[k][i][0];
                                // H adds the squared standardised deviation of each used point;
                                // terms with zero or missing XSd are skipped, and H is later
                                // divided by fact[k].
                                if (XSd != null && XSd[k] != null)
                                    if (XSd[k][i] != 0)
                                        H = H + (spect_pre[dp[k][i] - 1] - XMean[k][i]) * (spect_pre[dp[k][i] - 1] - XMean[k][i]) / (XSd[k][i] * XSd[k][i]);
                            }



                        }
                        else
                        {
                            // Each factor uses two separate pretreatments (derivative, gap and
                            // smoothing from nder/ngap/nsm and dnder/dngap/dnsm) and takes the
                            // value at dp divided by the value at dndp.
                            H = 0;
                            re = b0[k][0];
                            for (int i = 0; i < fact[k]; i++)
                            {
                                float[] a1 = pretreat(spect_temp, 1, swave, scatt[k], 2, nder[k][i], ngap[k][i], nsm[k][i], 0, 0, spect_TEMP, null, nwtemp);
                                float[] a2 = pretreat(spect_temp, 1, swave, scatt[k], 2, dnder[k][i], dngap[k][i], dnsm[k][i], 0, 0, spect_TEMP, null, nwtemp);
                                // A zero at a2[dndp - 1] yields infinity or NaN in re, not an
                                // exception.
                                re = re + a1[dp[k][i] - 1] / a2[dndp[k][i] - 1] * bs[k][i][0];
                            }
                        }
                        // Models fitted on log10 values are converted back to the original scale.
                        if (logValue[k])
                        {
                            re = (float)Math.Pow(10, re);
                        }
                        // Equivalent to eqa_mean + slope * (re - eqa_mean): with slope 1.1, mean
                        // 10 and re 12 the result is 12.2, so slope stretches around the mean.
                        // bias is then added as an offset.
                        re = re * slope[k] - eqa_mean[k] * (slope[k] - 1);
                        re = re + bias[k];

                        // With zeroing on, negative predictions become a tiny positive value
                        // instead of 0.
                        if (zeroing)
                            if (re < 0)
                                re = (float)0.0000001;

                        l_erg[j][k][0] = re;
                        // H stays 0 on the ratio branch, so those models report 0 here.
                        l_H[j][k][0] = (float)H / fact[k];

                    } // END SPC

                    /*************************/

                } // END Anzahl product
            }
            catch (Exception e)
            {
                // An exception in any sample or model aborts the whole run with -201.
                Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                return -201;
            }
            return 0;
        } // END MLR

        /// <summary>
        /// Fills derived columns for each of nss samples. The last formular.Count of the ncc
        /// columns in ergb are computed from formulas that may refer to earlier columns by name,
        /// and results are written back into ergb in place.
        /// </summary>
        public int calculateCalc(List<string> name, List<string> formular, int nss, int ncc, float[][] ergb)
        {
            for (int j = 0; j < nss; j++)
            {
                // Example: ncc 5 and two formulas give k = 3 and 4, using formula k - 3, i.e. 0
                // and 1.
                for (int k = (ncc - formular.Count); k < ncc; k++)
                {
                    float re = 0;
                    string temp = formular[k - (ncc - formular.Count)];
                    // SY_Prepare turns the formula text into the form that the name substitution
                    // and SY_Execute expect.
                    temp = SY_Prepare(temp);
                    for (int l = 0; l < k; l++)
                    {
                        // Only columns before k are substituted, so a formula can use results of
                        // earlier formulas but not later ones. A name is only matched where it
                        // stands between spaces.
                        temp = temp.Replace(" " + name[l] + " ", " " + ergb[j][l] + " ");
                    }
                    // SY_PrepareIF runs after substitution, on text that already carries numeric
                    // values.
                    temp = SY_PrepareIF(temp);
                    try
                    {
                        // SY_Execute evaluates the prepared expression to a number.
                        re = (float)SY_Execute(temp);
                    }
                    catch (Exception)
                    {
                        // Any evaluation failure stores 999.999 instead of stopping the loop.
                        re = (float)999.999;
                    }
                    // Same zeroing rule as the model predictions: negatives become 0.0000001.
                    if (zeroing)
                        if (re < 0)
                            re = (float)0.0000001;
                    // Writing into ergb[j][k] makes this value visible to the later formulas of
                    // the same sample.
                    ergb[j][k] = re;
                }
            }
            return 0;
        }

        /* LOCAL CASE */

        public int calculateLOCAL(Spectra spc)
        {
            // Starts the local calculation on a BackgroundWorker and returns immediately. The work
            // and its results are handled by the worker41 event handlers, so 0 here does not mean
            // the calculation has finished.
            if (debug)
            {
                System.Console.Out.WriteLine("calculate LOCAL");
            }


            // Progress reporting is enabled so worker41_ProgressChanged can receive updates;
            // RunWorkerCompleted signals the end.
            BackgroundWorker myworker = new BackgroundWorker();
            myworker.WorkerReportsProgress = true;
            myworker.DoWork += new DoWorkEventHandler(worker41_DoWork);
            myworker.ProgressChanged += new ProgressChangedEventHandler(worker41_ProgressChanged);
            myworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker41_RunWorkerCompleted);

            // The Spectra object is passed as the worker argument.
            myworker.RunWorkerAsync(spc);
            return 0;
        } // END Local

        /* SVM START */

        public int calculateSVM(Spectra spc)
        {
            // Support-vector regression: each sample is aligned and pretreated per model, reduced
            // to every rf[k]-th point, scored by svm[k], and re-centred. Only l_erg receives
            // values; l_H, l_nH and l_Neighbor are just allocated.
            if (debug)
            {
                System.Console.Out.WriteLine("calculate SVM");
            }
            // running is set here and only reset in the catch path of this method.
            running = true;
            try
            {
                float[] spect_pre;
                float[] b = new float[spc.nw];
                float[] spect_org = new float[spc.nw];
                float[] spect_stdn = new float[spc.nw];

                /*********************/
                l_erg = new float[spc.ns][][];
                l_H = new float[spc.ns][][];
                l_nH = new float[spc.ns][][];
                l_Neighbor = new string[spc.ns][][];
                /*****************/
                for (int j = 0; j < spc.ns; j++)
                {
                    /*****/
                    l_erg[j] = new float[nc][];
                    l_H[j] = new float[nc][];
                    l_nH[j] = new float[nc][];
                    l_Neighbor[j] = new string[nc][];
                    /*****/
                    // SPC
                    for (int i = 0; i < spc.nw; i++)
                    {
                        spect_org[i] = spc.l_spect[j, i];
                    }
                    /*****************/

                    for (int k = 0; k < nc; k++)
                    {
                        /*****/
                        this.erg = new float[1];
                        // this.erg is reset for each model, while the local erg declared further
                        // down holds the score.
                        l_erg[j][k] = new float[1];
                        l_H[j][k] = new float[1];
                        l_nH[j][k] = new float[1];
                        l_Neighbor[j][k] = new string[1];

                        // Fresh copy per model, so resampling for one model does not leak into the
                        // next.
                        float[] spect_temp = new float[spc.nw];
                        for (int i = 0; i < spc.nw; i++)
                        {
                            spect_temp[i] = spect_org[i];
                        }
                        /*****/

                        /* VAR */
                        float ssw = spc.sw;
                        // Alignment follows the same standard-then-spline sequence as
                        // calculateMLR.
                        float sew = spc.ew;
                        float swi = spc.wi;
                        int swave = spc.nw;
                        int nwtemp = spc.nw1;

                        //STD
                        if (std_flag[k])
                        {
                            // matchstdspc supplies the standardised spectrum and its grid; the
                            // whole result replaces the working state.
                            STDans dummy = matchstdspc(spect_org, spc.sw, spc.ew, spc.wi, spc.nw, k, swave, ssw, sew, swi, nwtemp);
                            spect_temp = dummy.specta;
                            swave = dummy.wave;
                            ssw = dummy.ssw;
                            sew = dummy.sew;
                            swi = dummy.swi;
                            nwtemp = dummy.dcj;
                        }
                        //SPLINE
                        if (Math.Abs(sw[k] - ssw) < 0.01 && Math.Abs(sew - ew[k]) < 0.01 && Math.Abs(swi - wi[k]) < 0.01)
                        {
                        }
                        else
                        {
                            // SpLine resamples onto the model grid; afterwards swave, ssw, sew and
                            // swi equal the model's values.
                            STDans dummy = SpLine(spect_temp, ssw, swi, swave, sw[k], wi[k], nw[k], nwtemp);
                            spect_temp = dummy.specta;
                            nwtemp = dummy.dcj;
                            swave = nw[k];
                            ssw = sw[k];
                            sew = ew[k];
                            swi = wi[k];
                        }
                        /* SPECTRA */
                        nwtemp = nw1[k];
                        // Unlike MLR there is no transx power transform before pretreatment on
                        // this path.
                        spect_pre = pretreat(spect_temp, 1, swave, scatt[k], der[k, 0], der[k, 1], der[k, 2], der[k, 3], der[k, 4], signal[k], mscmean[k], emscmean[k], nwtemp);

                        double[] spect_MODIFIED = null;
                        // Counts the kept points: indexes from preoffset below swave - postoffset
                        // in steps of rf[k]. Example: swave 100, preoffset 2, postoffset 3, rf 5
                        // keeps 2, 7, ..., 92, so n = 19.
                        int n = 0;
                        for (int i = preoffset; i < swave; i++)
                        {
                            if ((i - preoffset) % rf[k] == 0 && i < swave - postoffset)
                            {
                                n++;
                            }
                        }
                        spect_MODIFIED = new double[n];
                        // Copies the kept points densely, so input i comes from spect_pre[i *
                        // rf[k] + preoffset].
                        for (int i = 0; i < (n); i++)
                        {
                            spect_MODIFIED[i] = spect_pre[(i * rf[k] + preoffset)];
                        }
                        // The SVM output is centred, so eqa_mean[k] is added back before the slope
                        // and bias correction.
                        double erg = svm[k].Score(spect_MODIFIED);
                        /*************************/
                        erg = erg + eqa_mean[k];
                        // Slope stretches around eqa_mean[k] as in MLR: result = mean + slope *
                        // (erg - mean). There is no zeroing on this path.
                        erg = erg * slope[k] - eqa_mean[k] * (slope[k] - 1);
                        erg = erg + bias[k];
                        /***************/
                        l_erg[j][k][0] = (float)erg;

                    } // END SPC
                }
            }
            catch (Exception e)
            {
                // running is cleared only when an exception ends the run.
                running = false;
                System.Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                return -201;
            }
            return 0;
        } // END SVM

        /* SVM END */

        /* ANN START */

        public int calculateANN(Spectra spc)
        {
            // Neural-network regression: same alignment, pretreatment and point reduction as the
            // SVM path, then inputs are scaled to 0..1, run through network[k], and the output is
            // scaled back to the target range. Only l_erg gets values.
            if (debug)
            {
                System.Console.Out.WriteLine("calculate ANN");
            }
            // running is set at the start and cleared only in the catch block.
            running = true;
            try
            {
                float[] spect_pre;
                float[] b = new float[spc.nw];
                float[] spect_org = new float[spc.nw];
                float[] spect_stdn = new float[spc.nw];
                /********************/
                l_erg = new float[spc.ns][][];
                l_H = new float[spc.ns][][];
                l_nH = new float[spc.ns][][];
                l_Neighbor = new string[spc.ns][][];
                /*****************/
                for (int j = 0; j < spc.ns; j++)
                {
                    /*****/
                    l_erg[j] = new float[nc][];
                    l_H[j] = new float[nc][];
                    l_nH[j] = new float[nc][];
                    l_Neighbor[j] = new string[nc][];
                    /*****/
                    // SPC
                    for (int i = 0; i < spc.nw; i++)
                    {
                        spect_org[i] = spc.l_spect[j, i];
                    }

                    /*****************/
                    for (int k = 0; k < nc; k++)
                    {
                        /*****/
                        this.erg = new float[1];
                        l_erg[j][k] = new float[1];
                        l_H[j][k] = new float[1];
                        l_nH[j][k] = new float[1];
                        l_Neighbor[j][k] = new string[1];

                        // Grid state starts from the sample's own grid for each model.
                        float ssw = spc.sw;
                        float sew = spc.ew;
                        float swi = spc.wi;
                        int swave = spc.nw;
                        int nwtemp = spc.nw1;
                        float[] spect_temp = new float[spc.nw];
                        for (int i = 0; i < spc.nw; i++)
                        {
                            spect_temp[i] = spect_org[i];
                        }
                        //STD
                        if (std_flag[k])
                        {
                            // Standard matching replaces the spectrum and all grid values, as in
                            // the other paths.
                            STDans dummy = matchstdspc(spect_org, spc.sw, spc.ew, spc.wi, spc.nw, k, swave, ssw, sew, swi, nwtemp);
                            spect_temp = dummy.specta;
                            swave = dummy.wave;
                            ssw = dummy.ssw;
                            sew = dummy.sew;
                            swi = dummy.swi;
                            nwtemp = dummy.dcj;
                        }
                        //SPLINE
                        if (Math.Abs(sw[k] - ssw) < 0.01 && Math.Abs(sew - ew[k]) < 0.01 && Math.Abs(swi - wi[k]) < 0.01)
                        {
                        }
                        else
                        {
                            // Resampling onto the model grid; the working grid equals the model
                            // grid afterwards.
                            STDans dummy = SpLine(spect_temp, ssw, swi, swave, sw[k], wi[k], nw[k], nwtemp);
                            spect_temp = dummy.specta;
                            nwtemp = dummy.dcj;
                            swave = nw[k];
                            ssw = sw[k];
                            sew = ew[k];
                            swi = wi[k];
                        }
                        // nwtemp is set to nw1[k] before pretreatment whatever the alignment steps
                        // produced.
                        nwtemp = nw1[k];
                        /* SPECTRA */

                        spect_pre = pretreat(spect_temp, 1, swave, scatt[k], der[k, 0], der[k, 1], der[k, 2], der[k, 3], der[k, 4], signal[k], mscmean[k], emscmean[k], nwtemp);

                        double[] spect_MODIFIED = null;
                        // Same reduction rule as the SVM path: every rf[k]-th point between
                        // preoffset and swave - postoffset.
                        int n = 0;
                        for (int i = preoffset; i < swave; i++)
                        {
                            if ((i - preoffset) % rf[k] == 0 && i < swave - postoffset)
                            {
                                n++;
                            }
                        }
                        
                        spect_MODIFIED = new double[n];
                        for (int i = 0; i < (n); i++)
                        {
                            spect_MODIFIED[i] = spect_pre[(i * rf[k] + preoffset)];
                        }


                        for (int i = 0; i < n; i++)
                        {
                            // Each input is mapped linearly from its training range [Minx, Maxx]
                            // to [0, 1]. Example: range 0.2..0.6 and value 0.5 gives 0.75. Values
                            // outside the training range land outside 0..1.
                            spect_MODIFIED[i] = Vector.Scale(spect_MODIFIED[i], new Accord.DoubleRange(Minx[k][i], Maxx[k][i]), new Accord.DoubleRange(0, 1));
                        }
                        // Compute returns the output layer; only the first output is used below.
                        double[] erg = network[k].Compute(spect_MODIFIED);
                        // The network's 0..1 output is mapped back to [YMin[k], YMax[k]], then
                        // corrected with slope and bias like the other models. There is no zeroing
                        // here.
                        erg = Vector.Scale(erg, new Accord.DoubleRange(0, 1), new Accord.DoubleRange(YMin[k], YMax[k]));
                        

                        /*************************/
                        erg[0] = erg[0] * slope[k] - eqa_mean[k] * (slope[k] - 1);
                        erg[0] = erg[0] + bias[k];

                        l_erg[j][k][0] = (float)erg[0];

                    } // END SPC
                }
            }
            catch (Exception e)
            {
                running = false;
                System.Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                return -201;
            }
            return 0;
        } // END ANN 

        /* ANN END */

        /* NIR IDENT START */

        public int calculateDA(Spectra spc)
        {
            // Identification: each sample is assigned a group index per model, either by a
            // multiclass SVM or by the PCA group whose Hotelling value is smallest. The group
            // number is then looked up in the substitution text to get a name. There is no try
            // block, so exceptions reach the caller.
            running = true;
            float[] spect_pre;
            float[] b = new float[spc.nw];
            float[] spect_org = new float[spc.nw];
            float[] spect_stdn = new float[spc.nw];

            /*****************/
            l_erg = new float[spc.ns][][];
            l_H = new float[spc.ns][][];
            l_nH = new float[spc.ns][][];
            l_Neighbor = new string[spc.ns][][];
            /*****************/

            string[][] zwi = new string[nc][];
            // Each model's substitution text is split into lines once, before the sample loop.
            for (int j = 0; j < nc; j++)
            {
                zwi[j] = substitution[j].Split('\n');
            }
            for (int j = 0; j < spc.ns; j++)
            {
                /*****/
                l_erg[j] = new float[nc][];
                l_H[j] = new float[nc][];
                l_nH[j] = new float[nc][];
                l_Neighbor[j] = new string[nc][];
                /*****/
                for (int i = 0; i < spc.nw; i++)
                {
                    spect_org[i] = spc.l_spect[j, i];
                }

                // For each model, l_H[j][k] gets one value per group (d3array[k].Length entries)
                // instead of a single value.
                for (int k = 0; k < nc; k++)
                {
                    /*****/
                    erg = new float[1];
                    // l_H[j][k] is not created here; each branch below sizes it by group count.
                    l_erg[j][k] = new float[1];
                    l_nH[j][k] = new float[1];
                    l_Neighbor[j][k] = new string[1];

                    /* VAR */
                    int swave = spc.nw;
                    float ssw = spc.sw;
                    float sew = spc.ew;
                    float swi = spc.wi;
                    int nwtemp = spc.nw1;
                    float[] spect_temp = new float[spc.nw];

                    for (int i = 0; i < spc.nw; i++)
                    {
                        spect_temp[i] = spect_org[i];
                    }
                    //START STD
                    if (std_flag[k])
                    {
                        // Standard matching and splining follow the same sequence as the
                        // regression paths.
                        STDans dummy = matchstdspc(spect_org, spc.sw, spc.ew, spc.wi, spc.nw, k, swave, ssw, sew, swi, nwtemp);
                        spect_temp = dummy.specta;
                        swave = dummy.wave;
                        ssw = dummy.ssw;
                        sew = dummy.sew;
                        swi = dummy.swi;
                        nwtemp = dummy.dcj;
                    }
                    if (Math.Abs(sw[k] - ssw) < 0.01 && Math.Abs(sew - ew[k]) < 0.01 && Math.Abs(swi - wi[k]) < 0.01)
                    {
                    }
                    else
                    {
                        // Resample onto the model grid when the working grid differs by 0.01 or
                        // more.
                        STDans dummy = SpLine(spect_temp, ssw, swi, swave, sw[k], wi[k], nw[k], nwtemp);
                        spect_temp = dummy.specta;
                        nwtemp = dummy.dcj;
                        swave = nw[k];
                        ssw = sw[k];
                        sew = ew[k];
                        swi = wi[k];
                    }
                    //ENDE STD

                    nwtemp = nw1[k];
                    // Pretreatment uses model k's scatter, derivative, signal and mean settings;
                    // no power transform is applied.
                    spect_pre = pretreat(spect_temp, 1, swave, scatt[k], der[k, 0], der[k, 1], der[k, 2], der[k, 3], der[k, 4], signal[k], mscmean[k], emscmean[k], nwtemp);


                    /* ONLY PCASCORE */
                    double[] input = null;
                    // Models whose UID starts with "PCA scores" take the shared PCA scores as
                    // input instead of raw points.
                    if (UID[k].StartsWith("PCA scores"))
                    {
                        /* SCORE AS EINGABE */
                        input = new double[Eigenvalues.Length];
                        // One input per component, computed like calculatePCA's projection but
                        // selecting points by the pcaoi mask instead of rf[k] steps.
                        for (int xx = 0; xx < Eigenvalues.Length; xx++)
                        {
                            int temp = 0;
                            for (int yy = 0; yy < spc.nw; yy++)
                            {
                                // Wavelengths are used where the mask entry is neither the
                                // character '0' nor zero; temp counts used wavelengths and indexes
                                // the means, deviations and loadings.
                                if(pcaoi[yy] != '0' && pcaoi[yy] != 0)
                                {
                                    // Near-zero standard deviations are not divided by, only
                                    // mean-centred.
                                    if (Math.Abs(pcasd[temp]) > 0.0000001)
                                        // (x - avg)/stddev
                                        input[xx] = input[xx] + ((double)spect_pre[yy] - pcamean[temp]) / pcasd[temp] * weights[xx][temp][0];
                                    else
                                        input[xx] = input[xx] + ((double)spect_pre[yy] - pcamean[temp]) * weights[xx][temp][0];
                                    temp++;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Raw-point input: every rf[k]-th pretreated point between the offsets,
                        // the same reduction as the SVM and ANN paths.
                        int n = 0;
                        for (int i = preoffset; i < swave; i++)
                        {
                            if ((i - preoffset) % rf[k] == 0 && i < swave - postoffset)
                            {
                                n++;
                            }
                        }
                        input = new double[n];
                        for (int i = 0; i < (n); i++)
                        {
                            input[i] = spect_pre[(i * rf[k] + preoffset)];
                        }
                    }

                    /* SVM? sonst PCA schätzung der Gruppe, also alle PCA der model groups ausrechnen*/
                    if (subtype[k] == "SVM")
                    {
                        // The SVM path takes Decide's class index as the result. LogLikelihoods
                        // and Probabilities are evaluated on the same input.
                        l_H[j][k] = new float[d3array[k].Length];
                        double value = mcs[k].Decide(input);
                        double[] v2 = mcs[k].LogLikelihoods(input);
                        double[] v3 = mcs[k].Probabilities(input);
                        // For each group, counts how many inputs lie below that group's value at
                        // index 0 or above its value at index 4; the count is stored as that
                        // group's l_H entry.
                        for (int xx = 0; xx < d3array[k].Length; xx++)
                        {
                            int temp = 0;
                            for (int yy = 0; yy < input.Length; yy++)
                            {
                                if (d3array[k][xx][yy][0] > input[yy])
                                {
                                    temp++;
                                }
                                if (d3array[k][xx][yy][4] < input[yy])
                                {
                                    temp++;
                                }
                            }
                            l_H[j][k][xx] = temp;
                        }
                        l_erg[j][k][0] = (float)value;
                    }
                    else
                    {
                        // PCA path: the input is projected into each group's PCA space, and the
                        // group with the smallest Hotelling value wins.
                        l_H[j][k] = new float[d3array[k].Length];
                        for (int m = 0; m < l_pca[k].Count; m++)
                        {
                            /* erg ist die Projection aller PCA Werte in den Raum */
                            double[] erg = new double[l_pca[k][m].Eigenvalues.Length];
                            // Scores are (input - group mean) dotted with each component vector
                            // over the first eqa_nw[k] inputs, so the input needs at least that
                            // many values.
                            for (int i = 0; i < l_pca[k][m].Eigenvalues.Length; i++)
                            {
                                for (int j2 = 0; j2 < eqa_nw[k]; j2++)
                                {
                                    erg[i] = erg[i] + (input[j2] - l_pca[k][m].Means[j2]) * l_pca[k][m].ComponentVectors[i][j2];
                                }
                            }
                            /* hotelling ausrechnen für  hotelling Test */
                            double tempH = 0;
                            // The Hotelling sum covers all but the last component and is divided
                            // by that count. Example: 4 components use 3 terms, averaged over 3.
                            for (int i = 0; i < l_pca[k][m].Eigenvalues.Length - 1; i++)
                            {
                                tempH = tempH + erg[i] * erg[i] / l_pca[k][m].Eigenvalues[i];
                            }
                            l_H[j][k][m] = (float)(tempH / (l_pca[k][m].Eigenvalues.Length - 1));
                        }
                        // Despite its name, maxpos ends up holding the index of the smallest
                        // Hotelling value; ties keep the earlier group.
                        int maxpos = 0;
                        for (int m = 1; m < l_pca[k].Count; m++)
                        {
                            if (l_H[j][k][m] < l_H[j][k][maxpos])
                            {
                                maxpos = m;
                            }
                        }
                        // The chosen group index is stored as a float in the same slot the SVM
                        // branch uses.
                        l_erg[j][k][0] = maxpos;
                    } // END NETN SVM
                    // The group number is truncated to an integer for the lookup in the
                    // substitution lines.
                    int erg2 = (int)(l_erg[j][k][0]);
                    l_Neighbor[j][k][0] = "";
                    // If no line matches, the neighbor name stays empty; if several match, the
                    // last one wins.
                    for (int xx = 0; xx < zwi[k].Length; xx++)
                    {
                        // Splitting on the characters '-' and '>' separately turns "name->3" into
                        // "name", "", "3", so index 2 holds the number after a single arrow.
                        string[] yy = zwi[k][xx].Split("->".ToCharArray());
                        // With exactly one "->" the number at index 2 is compared. Otherwise
                        // "a->b->3" splits into five parts and index 4 is compared. Int16.Parse
                        // throws on non-numeric text, and nothing here catches it.
                        if (yy.Length > 2 && zwi[k][xx].LastIndexOf("->") == zwi[k][xx].IndexOf("->"))
                        {
                            if (erg2 == Int16.Parse(yy[2]))
                            {
                                l_Neighbor[j][k][0] = yy[0];
                            }
                        }
                        else if (yy.Length > 3 && erg2 == Int16.Parse(yy[4]))
                        {
                            l_Neighbor[j][k][0] = yy[0];
                        }
                    }
                } // END SPC
            }
            // Always returns 0; failures surface as exceptions instead of -201.
            return 0;
        }
        /* NIR IDENT END */

        public int predict(float[] spect, int wave, float sw, float ew, string xUnit, string yUnit, int type)
        {
            // Short form: the start wavelength sw is also passed as dc, and sn and stdname are
            // empty strings.
            return predict(spect, wave, sw, ew, sw, xUnit, yUnit, "", "", type);
        }

        /* DEFAULT FALL - Wenn es STD ist muss dc gleich am Anfang sein */
        public int predict(float[] spect, int wave, float sw, float ew, string xUnit, string yUnit, string sn, string stdname, int type)
        {
            // Also passes sw as dc, keeping the given sample and standard names.
            return predict(spect, wave, sw, ew, sw, xUnit, yUnit, sn, stdname, type);
        }

        /* MAIN OHNE SN und STDNAME + DC */
        public int predict(float[] spect, int wave, float sw, float ew, float dc, string xUnit, string yUnit, int type)
        {
            // Takes an explicit dc and passes empty sn and stdname to the full overload.
            return predict(spect, wave, sw, ew, dc, xUnit, yUnit, "", "", type);
        }
    }
}
