/*
 * Turns each spectrum in a Spectra object into predicted values for a list of components.
 * calculate, calculateMLR and calculatePCA first bring a sample onto the grid its model expects.
 * That means an optional stdspc standardization on the sws/ews/wis grid, then a spline resample or
 * a trim to the component grid sw/ew/nw, then pretreat's scatter and derivative filters. Results
 * go into the shared jagged arrays l_erg, l_H, l_nH and l_scores, indexed by sample, component and
 * factor count. Components with eqa_ns not above zero are evaluated from formulas that use earlier
 * components' results. PrepareSTD must size std_flag before checksnmn sets it and before
 * checknireqa and the calculate methods read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alligator;
using Microsoft.CSharp;
using MahApps.Metro.Controls.Dialogs;

namespace Scanner
{
    public partial class P1redictionNew
    {
        /// <summary>
        /// This class encapsulates all information and functions for predictions
        /// </summary>

        int j;

        /// <summary>
        /// Allocates wi, std_flag and TModel with i entries each, so it has to run before any
        /// method indexes std_flag for a component. Calling it again drops earlier flags and
        /// values.
        /// </summary>
        public void PrepareSTD(int i)
        {
                //dim. s-array
                wi = new float[i];

                std_flag = new bool[i];

                TModel = new Alligator.TModel[i];

        }
        public int checksnmn(int i, Spectra spc, string stdname)
        {
            

                // The flag is cleared first, so every non-zero return below leaves component i
                // unstandardized.
                std_flag[i] = false;

                // Only a non-empty mn[i] that differs from the spectrum's mn needs
                // standardization. A null, empty or equal mn[i] falls through to 0 with the flag
                // false. The three checks then run in order, and the first failure decides the
                // code.
                if ((mn[i] != null) && (mn[i] != spc.mn) && (mn[i].Length > 0))
                {
                    // A stdname shorter than four characters rejects the pair with -11 before
                    // mn[i] or spc.mn are compared with mns and sns.
                    if (stdname.Length < 4)
                    {
                        return -11;
                    }
                    if (mn[i] != mns)
                    {
                        return -12;
                    }
                    if (spc.mn != sns)
                    {
                        return -13;
                    }
                    // Reached only when mn[i] equals mns and spc.mn equals sns.
                    std_flag[i] = true;
                }

                return 0;
            

        }
        /// <summary>
        /// Returns -1 when a flagged component can't be standardized, -2 when the spectrum fails
        /// the component's grid check, and 0 otherwise. checksnmn must have set std_flag[i] first.
        /// </summary>
        public int checknireqa(int i, Spectra spc)
        {

            if (std_flag[i])
            {
                // A flagged component is accepted in two cases, which match paths 2 and 3 of
                // calculate. Either the spectrum spans sws to ews within 0.001 with a step below
                // wis, or the component's own grid equals the sws/ews/wis grid within 0.01. Every
                // other flagged case returns -1.
                if (((sws - spc.sw) > -0.001) && ((spc.ew - ews) > -0.001) && (spc.wi < wis))
                {

                }
                else if ((Math.Abs(sws - sw[i]) < 0.01) && (Math.Abs(ew[i] - ews) < 0.01) && (Math.Abs(wi[i] - wis) < 0.01))
                {

                }
                else if (((spc.sw < spc.ew) && ((sws - sw[i]) < 0.01) && ((ews - ew[i]) > 0.01)) || ((spc.sw < spc.ew) && ((sws - sw[i]) < 0.01) && ((ews - ew[i]) > 0.01)))
                {
                    return -1;
                }
                else
                {
                    return -1;
                }
            }

            // The component range must lie inside the spectrum range with 0.1 slack, tested in the
            // direction given by spc.sw versus spc.ew. The spectrum also needs at least nw[i]
            // points and a step at most 0.01 above wi[i]. Example, ascending: spc.ew 2500 and
            // ew[i] 2600 give spc.ew − ew[i] = −100, below −0.1, so -2.
            if ((((spc.sw < spc.ew) && (((sw[i] - spc.sw) < -0.1) || ((spc.ew - ew[i]) < -0.1))) || ((spc.sw > spc.ew) && (((spc.sw - sw[i]) < -0.1) || ((ew[i] - spc.ew) < -0.1))) || (spc.nw < nw[i])) || ((spc.wi - wi[i]) > 0.01))
            {
                return -2;

            }


            return 0;
            

        }


        /// <summary>
        /// Applies the per-point quadratic filestdc·x² + filestdb·x + filestd to the first nw
        /// values. For example, x 2 with coefficients 0.1, 1 and 0.5 gives 2.9. spect and the three
        /// coefficient arrays need at least nw entries, and the result is a new array of length nw.
        /// </summary>
        public float[] stdspc(float[] spect, float sw, float ew, int nw)
        {
            Int32 i;
            float[] calc = new float[nw];

            for (i = 0; i < nw; i++)
            {
                calc[i] = filestdc[i] * spect[i] * spect[i] + filestdb[i] * spect[i] + filestd[i];
            }

            return calc;

        }
        /// <summary>
        /// Pretreats a spectrum that may consist of two segments. With dc 0 this is one call of the
        /// overload below. Otherwise points [0, dc) and [dc, nw) are pretreated separately, each
        /// with its matching slice of mscmeanm and emscmeanm, and then joined. Example: nw 100 and
        /// dc 40 pretreat 40 and then 60 points, so no filter or derivative window reaches across
        /// the join.
        /// </summary>
        float[] pretreat(float[] spectin, int ns, int nw, int scatt, int der, int der0, int der1, int der2, int der3, int signal, float[] mscmeanm, float[] emscmeanm, int dc)
        {

            if (dc == 0)
            {
                return pretreat(spectin, ns, nw, scatt, der, der0, der1, der2, der3, signal, mscmeanm, emscmeanm);
            }
            else
            {
                float[] spectall = new float[nw];
                // A null reference mean stays null for both halves, so each call sees the same
                // null it would see without a split.
                float[] mscmeanm1 = mscmeanm == null ? null : new float[dc];
                float[] emscmeanm1 = emscmeanm == null ? null : new float[dc];


                for (int i = 0; i < dc; i++)
                {
                    if (mscmeanm1 != null) mscmeanm1[i] = mscmeanm[i];
                    if (emscmeanm1 != null) emscmeanm1[i] = emscmeanm[i];
                }

                float[] spectin1 = new float[dc];
                for (int i = 0; i < dc; i++)
                {
                    spectin1[i] = spectin[i];
                }

                // Only the first dc values of calc1 are copied into spectall, so the call must
                // return at least that many.
                float[] calc1 = pretreat(spectin1, ns, dc, scatt, der, der0, der1, der2, der3, signal, mscmeanm1, emscmeanm1);


                mscmeanm1 = mscmeanm == null ? null : new float[nw - dc];
                emscmeanm1 = emscmeanm == null ? null : new float[nw - dc];
                for (int i = 0; i < nw - dc; i++)
                {

                    if (mscmeanm1 != null) mscmeanm1[i] = mscmeanm[i + dc];
                    if (emscmeanm1 != null) emscmeanm1[i] = emscmeanm[i + dc];

                }

                spectin1 = new float[nw - dc];
                for (int i = dc; i < nw; i++)
                {
                    spectin1[i - dc] = spectin[i];
                }

                float[] calc2 = pretreat(spectin1, ns, nw - dc, scatt, der, der0, der1, der2, der3, signal, mscmeanm1, emscmeanm1);


                for (int i = 0; i < dc; i++)
                {
                    spectall[i] = calc1[i];
                }

                for (int i = 0; i < nw - dc; i++)
                {
                    // The second half is placed after the first, so spectall keeps the input's
                    // point order.
                    spectall[i + dc] = calc2[i];
                }

                return spectall;

            }
        }

        /// <summary>
        /// Applies one scatter correction chosen by scatt and then one derivative chosen by der.
        /// The scatter step replaces spec, so the derivative works on the corrected data. A scatt
        /// value not listed here leaves spec as given.
        /// </summary>
        float[] pretreat(float[] spec, int ns, int nw, int scatt, int der, int der0, int der1, int der2, int der3, int signal, float[] mscmeanm, float[] emscmeanm)
        {
            float[] erg = new float[nw];

            // preoffset is reset on every call. calculate reads it afterwards to decide how many
            // point marks to copy from oi.
            preoffset = 0;

            if (scatt == 0)
            {
            }
            else if (scatt == 1)
            {
                // Code 1 chains snv and detrend, so spec ends up detrended.
                erg = snv(spec, nw);
                spec = detrend(erg, nw);
            }
            else if (scatt == 2)
            {
                erg = snv(spec, nw);
                spec = erg;
            }
            else if (scatt == 102)
            {
                erg = snvorig(spec, nw);
                spec = erg;
            }
            else if (scatt == 3)
            {
                erg = detrend(spec, nw);
                spec = erg;
            }
            else if (scatt == 4)
            {
                // Codes 4 and 5 use the reference means passed in; when called from the split
                // overload, these are the halves' slices.
                erg = msc(spec, mscmeanm, nw);
                spec = erg;
            }
            else if (scatt == 5)
            {
                erg = emsc(spec, mscmeanm, emscmeanm, nw);
                spec = erg;
            }
            else if (scatt == 6)
            {
                erg = cr(spec, nw);
                spec = erg;
            }
            else if (scatt == 7)
            {
                erg = normalize(spec, nw);
                spec = erg;
            }
            else if (scatt == 8)
            {
                // Code 8 passes both reference arrays to autoscale, in the same slots that emsc
                // receives them.
                erg = autoscale(spec, mscmeanm, emscmeanm, nw);
                spec = erg;
            }


            // der 0 returns the scatter-corrected array itself, not a copy. der 1 and der 3 take
            // four parameters; NRableit is not given der3.
            if (der == 0)
            {
                erg = spec;
            }
            else if (der == 1)
            {
                erg = ISIableit(spec, der0, der1, der2, der3, nw);
            }
            else if (der == 2)
            {
                erg = NRableit(spec, der0, der1, der2, nw);
            }
            else if (der == 3)
            {
                erg = SG(spec, der0, der1, der2, der3, nw);
            }


            return erg;
        }

        /// <summary>
        /// For every sample kz and component k, this fills l_erg (the result per factor count), l_H
        /// (leverage averaged over factors) and l_nH (nearest calibration-sample distance averaged
        /// over factors). Components with eqa_ns[k] &gt; 0 are predicted from the spectrum. All
        /// others are formulas over components with lower indices, so formulas may only refer to
        /// components earlier in the list. Any exception leaves the arrays partly filled, and the
        /// method returns -201, as the engine's calculate does.
        /// </summary>
        public int calculate(Spectra spc)
        {

            int k, kz, t, i, ai;
            float um, up;
            float[] erb;

            float[] a;
            float[] spect1;

            int ibl, res;


            try
            {
                // a and spect1 are sized once by spc.nw and reused for every sample and component.
                // A resampled grid of nws or nw[k] points larger than spc.nw throws and ends in
                // -201.
                a = new float[spc.nw];
                spect1 = new float[spc.nw];

                // All five result arrays are replaced at the start, so results of an earlier call
                // are lost even when this call fails.
                l_erg = new float[spc.ns][][];
                l_H = new float[spc.ns][][];
                l_nH = new float[spc.ns][][];
                l_Neighbor = new string[spc.ns][][];
                l_scores = new float[spc.ns][][];

                for (kz = 0; kz < spc.ns; kz++)
                {
                    l_erg[kz] = new float[nc][];
                    l_H[kz] = new float[nc][];
                    l_nH[kz] = new float[nc][];
                    l_Neighbor[kz] = new string[nc][];
                    l_scores[kz] = new float[nc][];
                    // spect1 receives row kz of spc.l_spect, and a is rebuilt from it for each
                    // component.
                    for (t = 0; t < spc.nw; t++)
                    {
                        spect1[t] = spc.l_spect[kz, t];
                    }

                    for (k = 0; k < nc; k++)
                    {
                        um = 0;

                        // Each row has fact[k] slots, one per factor count. Formula components
                        // fill only slot 0 of l_erg and leave everything else at zero.
                        l_erg[kz][k] = new float[fact[k]];
                        l_H[kz][k] = new float[fact[k]];
                        l_nH[kz][k] = new float[fact[k]];
                        l_Neighbor[kz][k] = new string[fact[k]];
                        l_scores[kz][k] = new float[fact[k]];

                        if (eqa_ns[k] > 0)
                        {

                            erg = new float[fact[k]];

                            // startwave, endwave, stepwidth and t describe the grid of the data
                            // now in a. They are updated after each resample or trim, so the next
                            // step starts from them.
                            float startwave = spc.sw;
                            float endwave = spc.ew;
                            float stepwidth = spc.wi;
                            t = spc.nw;

                            // Check if standardization is needed
                            if (std_flag[k])
                            {
                                // Path 1: the spectrum already lies on the sws/ews/wis grid within
                                // 0.01, so stdspc is applied directly and its new array replaces
                                // a.
                                if ((Math.Abs(sws - spc.sw) < 0.01) && (Math.Abs(spc.ew - ews) < 0.01) && (Math.Abs(spc.wi - wis) < 0.01))
                                {
                                    // No processing needed, spectra already matches
                                    a = stdspc(spect1, spc.sw, spc.ew, spc.nw);
                                }
                                else if (((sws - spc.sw) > -0.001) && ((spc.ew - ews) > -0.001) && (spc.wi < wis))
                                {
                                    // Maybe cut spectra avaible but different stepwidth
                                    double[] ux = new double[spc.nw];
                                    // Path 2: the spectrum covers sws to ews with a finer step.
                                    // Its points sit at spc.sw + ai·spc.wi, and a natural cubic
                                    // spline evaluates them at the nws points sws + ai·wis, which
                                    // are then standardized.
                                    double[] uz = new double[spc.nw];

                                    double[] vc = new double[nws];
                                    for (ai = 0; ai < spc.nw; ai++)
                                    {
                                        ux[ai] = spc.sw + ai * spc.wi;
                                        uz[ai] = spect1[ai];
                                    }
                                    for (ai = 0; ai < nws; ai++)
                                    {
                                        vc[ai] = sws + ai * wis;
                                    }
                                    vc = NaturalCubicSpline(ux, uz, vc);
                                    for (ai = 0; ai < nws; ai++)
                                    {
                                        a[ai] = (float) (vc[ai]);
                                    }
                                    // The standardized values are copied back into a, so a keeps
                                    // its spc.nw length for the steps below.
                                    Array.Copy(stdspc(a, sws, ews, nws), a, nws);

                                    // From here the data in a is on the sws/ews/wis grid with nws
                                    // points.
                                    t = nws;
                                    startwave = sws;
                                    endwave = ews;
                                    stepwidth = wis;
                                }
                                else if ((Math.Abs(sws - sw[k]) < 0.01) && (Math.Abs(ew[k] - ews) < 0.01) && (Math.Abs(wi[k] - wis) < 0.01))
                                {
                                    // Maybe cut spectra available
                                    preskip = 0;
                                    // Path 3: the component grid equals the standardization grid,
                                    // so the spectrum is only trimmed to sw[k]..ew[k] and then
                                    // standardized.
                                    postskip = 0;
                                    // Trimming happens only when an end differs by at least one
                                    // step wi[k]; smaller offsets leave both counts 0 and the
                                    // spectrum whole.
                                    if ((Math.Abs(spc.ew - ew[k]) >= wi[k]) || (Math.Abs(sw[k] - spc.sw) >= wi[k]))
                                    {
                                        if (spc.sw < spc.ew)
                                        { 
                                            // The casts truncate toward zero. Example: spc.sw
                                            // 1000, sw[k] 1100 and wi[k] 2 give preskip 50; spc.ew
                                            // 2500 and ew[k] 2400 give postskip 50.
                                            preskip = (int)((sw[k] - spc.sw) / wi[k]);
                                            postskip = (int)((spc.ew - ew[k]) / wi[k]);
                                        }
                                        else
                                        {
                                            // When spc.sw is above spc.ew, the differences are
                                            // mirrored so both counts stay positive.
                                            preskip = (int)((spc.sw - sw[k]) / wi[k]);
                                            postskip = (int)((ew[k] - spc.ew) / wi[k]);
                                        }
                                    }

                                    if (preskip + postskip != 0)
                                    {
                                        // Moves the kept points to the start of a. With spc.nw 751
                                        // and 50 points skipped at each end, t becomes 651.
                                        for (ai =0; ai < spc.nw - preskip - postskip; ai++)
                                        {
                                            a[ai] = spect1[ai + preskip];
                                        }
                                        t = (spc.nw - preskip - postskip);
                                        startwave = sw[k];
                                        endwave = ew[k];

                                    }

                                    // This call passes the trimmed a when a cut was made and
                                    // spect1 otherwise, with the point count t from the cut.
                                    Array.Copy(stdspc(preskip + postskip != 0 ? a : spect1, startwave, endwave, t), a, t);


                                }
                                else if (((spc.sw < spc.ew) && ((sws - sw[k]) < 0.01) && ((ews - ew[k]) > 0.01)) || ((spc.sw < spc.ew) && ((sws - sw[k]) < 0.01) && ((ews - ew[k]) > 0.01)))
                                {

                                }
                            }
                            else
                            {
                                // Without standardization the whole spectrum is copied, and t is
                                // still spc.nw.
                                for (ai = 0; ai < t; ai++)
                                {
                                    a[ai] = spect1[ai];
                                }

                            }

                            // Now check if spectra has to be interpolated
                            if ((Math.Abs(sw[k] - startwave) < 0.01) && (Math.Abs(endwave - ew[k]) < 0.01) && (Math.Abs(stepwidth - wi[k]) < 0.01))
                            {
                                // No interpolation needed, all spectra align
                            }
                            else if (((sw[k] - startwave) >= -0.001) && ((endwave - ew[k]) >= -0.001) && (stepwidth < wi[k]))
                            {
                                // Interpolation available
                                double[] ux = new double[t];
                                // Resamples onto the component grid. The data in a sits at
                                // startwave + ai·stepwidth, and the spline is evaluated at sw[k] +
                                // ai·wi[k] for nw[k] points. This needs the current range to cover
                                // sw[k]..ew[k] within 0.001 and a step strictly finer than wi[k].
                                double[] uz = new double[t];

                                double[] vc = new double[nw[k]];
                                for (ai =0; ai < t; ai++)
                                {
                                    ux[ai] = startwave + ai * stepwidth;
                                    uz[ai] = a[ai];
                                }
                                for (ai = 0; ai < nw[k]; ai++) vc[ai] = sw[k] + ai * wi[k];
                                vc = NaturalCubicSpline(ux, uz, vc);
                                for (ai = 0; ai < nw[k]; ai++) a[ai] = (float)(vc[ai]);
                                t = nw[k];
                                startwave = sw[k];
                                endwave = ew[k];
                            }
                            else
                            {
                                // Maybe spectra larger than needed for calibration - try to cut spectra
                                preskip = 0;
                                // Otherwise the data is trimmed as in path 3. The offsets are now
                                // measured from startwave and endwave, while the direction still
                                // comes from spc.sw and spc.ew.
                                postskip = 0;
                                if ((Math.Abs(endwave - ew[k]) >= wi[k]) || (Math.Abs(sw[k] - startwave) >= wi[k]))
                                {
                                    if (spc.sw < spc.ew)
                                    {
                                        preskip = (int)((sw[k] - startwave) / wi[k]);
                                        postskip = (int)((endwave - ew[k]) / wi[k]);
                                    }
                                    else
                                    {
                                        preskip = (int)((startwave - sw[k]) / wi[k]);
                                        postskip = (int)((ew[k] - endwave) / wi[k]);
                                    }
                                }

                                if (preskip + postskip != 0)
                                {
                                    for (ai = 0; ai < t - preskip - postskip; ai++)
                                    {
                                        // This is an in-place forward copy. With preskip not
                                        // negative, each source ai + preskip is at or after ai, so
                                        // no value is overwritten before it is read.
                                        a[ai] = a[ai + preskip];
                                    }
                                    t = t - preskip - postskip;
                                    startwave = sw[k];
                                    endwave = ew[k];
                                }
                            }

                            // etest marks which of the t points enter the model. It starts as all
                            // '\0', so points left unmarked are skipped.
                            char[] etest = new char[t];

                            for (res = 0; res < t; res++)
                            {
                                etest[res] = '\0';
                            }

                            // spc.nw1 is passed as the split point, so a spectrum with a non-zero
                            // nw1 is pretreated in two halves.
                            erb = pretreat(a, 1, t, scatt[k], der[k, 0], der[k, 1], der[k, 2], der[k, 3], der[k, 4], signal[k], mscmean[k], emscmean[k], spc.nw1);

                            // Copies t − preoffset marks from oi[k], which must hold at least that
                            // many entries.
                            for (i = 0; i < t - preoffset; i++)
                            {
                                etest[i] = oi[k][i];
                            }

                            // tw gets one score per factor count. dist keeps one running weighted
                            // squared distance for each entry of cscores[k][0].
                            float[] tw = new float[fact[k]];
                            H = 0;
                            float[] dist = new float[cscores[k][0].Length];

                            for (ibl = 0; ibl < fact[k]; ibl++)
                            {
                                // Each factor count ibl has its own intercept b0[k][ibl] and
                                // coefficient row bs[k][ibl]. i counts only marked points, so the
                                // coefficient, mean and weight rows are packed to the marked
                                // points.
                                um = b0[k][ibl];
                                i = 0;


                                string v1 = "";


                                // The loop runs over nw[k] points and reads etest[pt], so t must
                                // be at least nw[k] here; a shorter t throws and ends in -201.
                                for (int pt = 0; pt < nw[k]; pt++)
                                {
                                    if (etest[pt] != 0)
                                    {

                                        um += erb[pt] * bs[k][ibl][i];

                                        // Each marked point is centered on pls1mean[k] and
                                        // weighted by weights[k][ibl]. tw[ibl] starts at zero from
                                        // its allocation and sums over the whole loop.
                                        tw[ibl] = tw[ibl] + (erb[pt] - (pls1mean[k][i])) * weights[k][ibl][i];
                                        i++;

                                    }

                                }


                                // Rotates the value about eqa_mean[k]: um·s − m·(s − 1) equals m +
                                // s·(um − m). Example: um 10, slope 1.1 and eqa_mean 8 give 10.2,
                                // and a bias of 0.3 makes it 10.5. A slope of 1 leaves um
                                // unchanged before the bias.
                                um = um * slope[k] - eqa_mean[k] * (slope[k] - 1);
                                um += (bias[k]);

                                // With zeroing set, a negative result becomes 0.0000001 instead.
                                if (zeroing == true && um < 0)
                                {
                                    um = 0.0000001f;
                                }


                                l_erg[kz][k][ibl] = um;

                                //HT
                                H = H + tw[ibl] * tw[ibl] * r[k][ibl];

                                // H sums tw²·r over the factors, and l_H stores its mean over the
                                // ibl + 1 factors so far. Example: tw 2 and 1 with r 0.5 and 1
                                // give H 2 and then 3, so l_H is 2 and then 1.5.
                                l_H[kz][k][ibl] = H / (ibl + 1);

                                // dist is not reset between factor counts, so each entry holds the
                                // weighted distance over factors 0..ibl.
                                for (i = 0; i < cscores[k][ibl].Length; i++)
                                    dist[i] = dist[i] + (tw[ibl] - cscores[k][ibl][i]) * (tw[ibl] - cscores[k][ibl][i]) * r[k][ibl];


                                // The minimum search starts at 10000, so if every distance exceeds
                                // 10000, 10000 is stored. Like l_H, the minimum is divided by ibl
                                // + 1.
                                up = 10000;
                                for (i = 0; i < cscores[k][ibl].Length; i++)
                                {
                                    if (dist[i] < up)
                                        up = dist[i];
                                }

                                l_nH[kz][k][ibl] = up / (ibl + 1);

                                // Every neighbor slot receives the empty string v1.
                                l_Neighbor[kz][k][ibl] = v1;
                            }

                        }
                        else
                        {
                            // Calculating
                            string w = eqaformular[k];
                            // Each earlier component's name, with a single space on both sides, is
                            // replaced by its result. A name that doesn't match stays in the text
                            // as it is.
                            w = SY_Prepare(w);

                            // factor[i] is 1-based, so factor[i] 3 reads slot 2 of component i's
                            // result row.
                            for (i = 0; i < k; i++)
                                 w = w.Replace(" " + nameeqa[i] + " ", " " + l_erg[kz][i][factor[i]-1].ToString() + " ");

                            w = SY_PrepareIF(w);
                      
                        

                            try
                            {
                                // Any exception from evaluation is replaced by 999.999, which then
                                // passes through slope, bias and zeroing like a computed result.
                                um = (float) SY_Execute(w);
                            }
                            catch (Exception)
                            {
                                um = (float)999.999;
                            }


                            um = um * slope[k] - eqa_mean[k] * (slope[k] - 1);
                            um += (bias[k]);

                            if (zeroing == true && um < 0)
                            {
                                um = 0.0000001f;
                            }

                            l_erg[kz][k][0] = um;
                        }

                        
                    }
                }

               
            }
            catch (Exception)
            {
                return -201;
            }

            return 0;

        }
        /// <summary>
        /// Computes scores and leverage for every sample against the stored Eigenvalues and
        /// weights. Each spectrum is prepared with component 0's standardization flag and grid,
        /// then pretreated with the pca settings. The same prepared spectrum feeds every
        /// eigenvector. Unlike calculate there is no try block, so exceptions reach the caller;
        /// otherwise it returns 0.
        /// </summary>
        public int calculatePCA(Spectra spc)
        {

            int k, kz, i, ai;

            float[] a = new float[spc.nw];
            float[] spect1 = new float[spc.nw];

            l_H = new float[spc.ns][][];



            // nw1 is used as the split point only when spc.numseg is above 1; otherwise pretreat
            // runs once over the whole range.
            int n1 = 0;
            if (spc.numseg > 1)  n1 = spc.nw1;


            // Each scores[kz] gets one entry per eigenvalue, starting at zero for the sums below.
            double[][] scores = new double[spc.ns][];
            l_H = new float[spc.ns][][];




            double[] tmpH;
            for (kz = 0; kz < spc.ns; kz++)
            {
                scores[kz] = new double[Eigenvalues.Length];
                l_H[kz] = new float[Eigenvalues.Length][];
                float[] spectglue = new float[spc.nw];
                for (i = 0; i < spc.nw; i++)
                {
                    spect1[i] = spc.l_spect[kz, i];
                }

                float startwave1 = spc.sw;
                float endwave1 = spc.ew;
                float stepwidth1 = spc.wi;
                int numPoints1 = spc.nw;

                // k is fixed at 0 here, so component 0's std_flag, sw, ew, wi and nw decide the
                // preparation. Later, k is reused as the eigenvector index.
                k = 0;
                //aus calculate:

                if (this.std_flag[k])
                {
                    if ((Math.Abs(sws - spc.sw) < 0.01) && (Math.Abs(spc.ew - ews) < 0.01) && (Math.Abs(spc.wi - wis) < 0.01))
                    {
                        a = stdspc(spect1, spc.sw, spc.ew, spc.nw);
                    }
                    else if (((sws - spc.sw) > -0.001) && ((spc.ew - ews) > -0.001) && (spc.wi < wis))
                    {
                        double[] ux = new double[spc.nw];
                        double[] uz = new double[spc.nw];

                        double[] vc = new double[nws];
                        for (ai = 0; ai < spc.nw; ai++)
                        {
                            ux[ai] = spc.sw + ai * spc.wi;
                            uz[ai] = spect1[ai];
                        }
                        for (ai = 0; ai < nws; ai++)
                        {
                            vc[ai] = sws + ai * wis;
                        }
                        vc = NaturalCubicSpline(ux, uz, vc);
                        for (ai = 0; ai < nws; ai++)
                        {
                            a[ai] = (float)(vc[ai]);
                        }
                        // Unlike calculate, a is replaced by stdspc's new nws-long array rather
                        // than copied into.
                        a = stdspc(a, sws, ews, nws);


                        startwave1 = sws;
                        endwave1 = ews;
                        stepwidth1 = wis;
                        numPoints1 = nws;
                    }
                    else if ((Math.Abs(sws - sw[k]) < 0.01) && (Math.Abs(ew[k] - ews) < 0.01) && (Math.Abs(wi[k] - wis) < 0.01))
                    {
                        preskip = 0;
                        postskip = 0;
                        if ((Math.Abs(spc.ew - ew[k]) >= wi[k]) || (Math.Abs(sw[k] - spc.sw) >= wi[k]))
                        {
                            if (spc.sw < spc.ew)
                            {
                                preskip = (int)((sw[k] - spc.sw) / wi[k]);
                                postskip = (int)((spc.ew - ew[k]) / wi[k]);
                            }
                            else
                            {
                                preskip = (int)((spc.sw - sw[k]) / wi[k]);
                                postskip = (int)((ew[k] - spc.ew) / wi[k]);
                            }
                        }

                        if (preskip + postskip != 0)
                        {
                            for (ai = 0; ai < spc.nw - preskip - postskip; ai++)
                            {
                                a[ai] = spect1[ai + preskip];
                            }
                            numPoints1 = spc.nw - preskip - postskip;
                            startwave1 = sw[k];
                            endwave1 = ew[k];
                        }
                        // Trims as in calculate's path 3, then standardizes either the trimmed a
                        // or the untouched spect1.
                        a = stdspc(preskip + postskip != 0 ? a : spect1, startwave1, endwave1, numPoints1);


                    }
                    else if (((spc.sw < spc.ew) && ((sws - sw[k]) < 0.01) && ((ews - ew[k]) > 0.01)) || ((spc.sw < spc.ew) && ((sws - sw[k]) < 0.01) && ((ews - ew[k]) > 0.01)))
                    {

                    }
                }
                else
                {
                    for (ai = 0; ai < numPoints1; ai++)
                    {
                        a[ai] = spect1[ai];
                    }

                }

                // This is the same resample-or-trim step as in calculate, applied to component 0's
                // grid.
                if ((Math.Abs(sw[k] - startwave1) < 0.01) && (Math.Abs(endwave1 - ew[k]) < 0.01) && (Math.Abs(stepwidth1 - wi[k]) < 0.01))
                {

                }


                else
                {
                    if (((sw[k] - startwave1) >= -0.001) && ((endwave1 - ew[k]) >= -0.001) && (stepwidth1 < wi[k]))
                    {

                        double[] ux = new double[numPoints1];
                        double[] uz = new double[numPoints1];

                        double[] vc = new double[nw[k]];
                        for (ai =0; ai < numPoints1; ai++)
                        {
                            ux[ai] = startwave1 + ai * stepwidth1;
                            uz[ai] = a[ai];
                        }

                        for (ai = 0; ai < nw[k]; ai++) vc[ai] = sw[k] + ai * wi[k];
                        vc = NaturalCubicSpline(ux, uz, vc);
                        for (ai = 0; ai < nw[k]; ai++) a[ai] = (float)(vc[ai]);
                        numPoints1 = nw[k];
                        startwave1 = sw[k];
                        endwave1 = ew[k];
                    }
                    else
                    {
                        preskip = 0;
                        postskip = 0;
                        if ((Math.Abs(endwave1 - ew[k]) >= wi[k]) || (Math.Abs(sw[k] - startwave1) >= wi[k]))
                        {
                            if (spc.sw < spc.ew)
                            {
                                preskip = (int)((sw[k] - startwave1) / wi[k]);
                                postskip = (int)((endwave1 - ew[k]) / wi[k]);
                            }
                            else
                            {
                                preskip = (int)((startwave1 - sw[k]) / wi[k]);
                                postskip = (int)((ew[k] - endwave1) / wi[k]);
                            }
                        }

                        if (preskip + postskip != 0)
                        {
                            for (ai = 0; ai < numPoints1 - preskip - postskip; ai++)
                            {
                                a[ai] = a[ai + preskip];
                            }
                            numPoints1 = numPoints1 - preskip - postskip;
                            startwave1 = sw[k];
                            endwave1 = ew[k];
                        }

                    }
                }


                // The pca settings pcascatt, pcader and pcamscmean take the place of the
                // component's own, and no emsc reference is passed.
                spectglue = pretreat(a, 1, numPoints1, pcascatt, pcader[0], pcader[1], pcader[2], pcader[3], pcader[4], signal[k], pcamscmean, null, n1);





                // For each eigenvector k, the score sums, over the marked points, the pretreated
                // value centered on pcamean, scaled by pcasd and multiplied by the weight. weights
                // is read here as [eigenvector][point][0], a different layout from the one
                // calculate uses.
                for (k = 0; k < Eigenvalues.Length; k++)
                {


                    l_H[kz][k] = new float[1];


                    i = 0;

                    for (ai = 0; ai < numPoints1; ai++)
                    {
                        // Both the character '0' and '\0' in pcaoi exclude a point. i advances
                        // only on included points, so the pcamean, pcasd and weights rows are
                        // packed.
                        if ((pcaoi[ai] != '0') && (pcaoi[ai] != 0))
                        {

                            // A pcasd of magnitude up to 0.0000001 counts as zero, and that point
                            // is only centered, so there is no division by it.
                            if (Math.Abs(pcasd[i]) > 0.0000001) scores[kz][k] = scores[kz][k] + ((spectglue[ai] - pcamean[i]) / pcasd[i]) * weights[k][i][0];
                            else scores[kz][k] = scores[kz][k] + ((spectglue[ai] - pcamean[i])) * weights[k][i][0];
                            i++;
                        }
                    }
                }
            }

            l_scores = new float[spc.ns][][];
            tmpH = new double[spc.ns];

            for (kz = 0; kz < spc.ns; kz++)
            {
                l_scores[kz] = new float[Eigenvalues.Length][];

                for (k = 0; k < Eigenvalues.Length; k++)
                {
                    l_scores[kz][k] = new float[1];
                    l_scores[kz][k][0] = (float)scores[kz][k];

                    // Leverage sums score²/eigenvalue over the first k + 1 eigenvectors and stores
                    // their mean. Example: scores 2 and 1 with eigenvalues 4 and 1 give sums 1 and
                    // 2, so l_H is 1 both times. A zero eigenvalue gives an infinite or NaN
                    // double, not an exception.
                    tmpH[kz] = tmpH[kz] + scores[kz][k] * scores[kz][k] / Eigenvalues[k];

                    l_H[kz][k][0] = (float)(tmpH[kz] / (k + 1));
                }

            }






            return 0;
        }

        /// <summary>
        /// Predicts one value per sample and component from models that read single points of the
        /// pretreated spectrum. Spectrum preparation matches calculate, and formula components are
        /// handled as there. There is no try block, so exceptions reach the caller.
        /// </summary>
        public int calculateMLR(Spectra spc)
        {

            int k, kz, i, ai;
            float um;

            float[] a = new float[spc.nw];
            float[] spect1 = new float[spc.nw];

            l_erg = new float[spc.ns][][];
            l_H = new float[spc.ns][][];

            float[] ucs;



            for (kz = 0; kz < spc.ns; kz++)
            {
                l_erg[kz] = new float[nc][];
                l_H[kz] = new float[nc][];
                // n1 goes to pretreat in the nr branch; the other branch passes spc.nw1 directly,
                // which is the same value.
                int n1 = spc.nw1;

                for (i = 0; i < spc.nw; i++)
                {
                    spect1[i] = spc.l_spect[kz, i];
                }


                for (k = 0; k < nc; k++)
                {
                    um = 0;

                    // Only slot 0 is used: each component has a single result and a single
                    // leverage here.
                    l_erg[kz][k] = new float[1];
                    l_H[kz][k] = new float[1];

                    if (eqa_ns[k] > 0)
                    {
                        float startwave = spc.sw;
                        float endwave = spc.ew;
                        float stepwidth = spc.wi;
                        int numPoints = spc.nw;

                        // Check if standardization is needed
                        if (std_flag[k])
                        {
                            if ((Math.Abs(sws - spc.sw) < 0.01) && (Math.Abs(spc.ew - ews) < 0.01) && (Math.Abs(spc.wi - wis) < 0.01))
                            {
                                // No processing needed, spectra already matches
                                a = stdspc(spect1, spc.sw, spc.ew, spc.nw);
                            }
                            else if (((sws - spc.sw) > -0.001) && ((spc.ew - ews) > -0.001) && (spc.wi < wis))
                            {
                                // Maybe cut spectra avaible but different stepwidth
                                double[] ux = new double[spc.nw];
                                double[] uz = new double[spc.nw];

                                double[] vc = new double[nws];
                                for (ai = 0; ai < spc.nw; ai++)
                                {
                                    ux[ai] = spc.sw + ai * spc.wi;
                                    uz[ai] = spect1[ai];
                                }
                                for (ai = 0; ai < nws; ai++)
                                {
                                    vc[ai] = sws + ai * wis;
                                }

                                vc = NaturalCubicSpline(ux, uz, vc);
                                for (ai = 0; ai < nws; ai++)
                                {
                                    a[ai] = (float)(vc[ai]);
                                }
                                Array.Copy(stdspc(a, sws, ews, nws), a, nws);

                                numPoints = nws;
                                startwave = sws;
                                endwave = ews;
                                stepwidth = wis;


                            }
                            else if ((Math.Abs(sws - sw[k]) < 0.01) && (Math.Abs(ew[k] - ews) < 0.01) && (Math.Abs(wi[k] - wis) < 0.01))
                            {
                                // Maybe cut spectra available
                                preskip = 0;
                                postskip = 0;
                                if ((Math.Abs(spc.ew - ew[k]) >= wi[k]) || (Math.Abs(sw[k] - spc.sw) >= wi[k]))
                                {
                                    if (spc.sw < spc.ew)
                                    {
                                        preskip = (int)((sw[k] - spc.sw) / wi[k]);
                                        postskip = (int)((spc.ew - ew[k]) / wi[k]);
                                    }
                                    else
                                    {
                                        preskip = (int)((spc.sw - sw[k]) / wi[k]);
                                        postskip = (int)((ew[k] - spc.ew) / wi[k]);
                                    }
                                }

                                if (preskip + postskip != 0)
                                {
                                    for (ai = 0; ai < spc.nw - preskip - postskip; ai++)
                                    {
                                        a[ai] = spect1[ai + preskip];
                                    }
                                    numPoints = spc.nw - preskip - postskip;
                                    startwave = sw[k];
                                    endwave = ew[k];

                                }

                                Array.Copy(stdspc(preskip + postskip != 0 ? a : spect1, startwave, endwave, numPoints), a, numPoints);
                            }
                            else if (((spc.sw < spc.ew) && ((sws - sw[k]) < 0.01) && ((ews - ew[k]) > 0.01)) || ((spc.sw < spc.ew) && ((sws - sw[k]) < 0.01) && ((ews - ew[k]) > 0.01)))
                            {
                            }
                            
                        }
                        else
                        {
                            for (ai = 0; ai < numPoints; ai++)
                            {
                                a[ai] = spect1[ai];
                            }
                        }




                        // Now check if spectra has to be interpolated
                        if ((Math.Abs(sw[k] - startwave) < 0.01) && (Math.Abs(endwave - ew[k]) < 0.01) && (Math.Abs(stepwidth - wi[k]) < 0.01))
                        {
                            // No interpolation needed, all spectra align
                        }
                        else if (((sw[k] - startwave) >= -0.001) && ((endwave - ew[k]) >= -0.001) && (stepwidth < wi[k]))
                        {
                            // Interpolation available
                            double[] ux = new double[numPoints];
                            double[] uz = new double[numPoints];

                            double[] vc = new double[nw[k]];
                            for (ai = 0; ai < numPoints; ai++)
                            {
                                ux[ai] = startwave + ai * stepwidth;
                                uz[ai] = a[ai];
                            }

                            for (ai = 0; ai < nw[k]; ai++) vc[ai] = sw[k] + ai * wi[k];
                            vc = NaturalCubicSpline(ux, uz, vc);
                            for (ai = 0; ai < nw[k]; ai++) a[ai] = (float)(vc[ai]);
                            numPoints = nw[k];
                            startwave = sw[k];
                            endwave = ew[k];
                        }
                        else
                        {
                            // Maybe spectra larger than needed for calibration - try to cut spectra
                            preskip = 0;
                            postskip = 0;
                            if ((Math.Abs(endwave - ew[k]) >= wi[k]) || (Math.Abs(sw[k] - startwave) >= wi[k]))
                            {
                                if (spc.sw < spc.ew)
                                {
                                    preskip = (int)(((sw[k] - startwave) / wi[k]));
                                    postskip = (int)(((endwave - ew[k]) / wi[k]));
                                }
                                else
                                {
                                    preskip = (int)(((startwave - sw[k]) / wi[k]));
                                    postskip = (int)(((ew[k] - endwave) / wi[k]));
                                }
                            }

                            if (preskip + postskip != 0)
                            {
                                for (ai = 0; ai < numPoints - preskip - postskip; ai++)
                                {
                                    a[ai] = a[ai + preskip];
                                }
                                numPoints = numPoints - preskip - postskip;
                                startwave = sw[k];
                                endwave = ew[k];
                            }
                        }


                        // es holds nw[k] zeros and is passed as the reference mean in the nr
                        // branch.
                        float[] es = new float[nw[k]];

                        // With nr[k] false, the model is linear in fact[k] selected points: um =
                        // b0 + Σ (pes[dp − 1] − XMean)·bs. dp holds 1-based indices, so dp 5 reads
                        // pes[4].
                        if (nr[k] == false)
                        {
                            float[] pes = pretreat(a, 1, numPoints, scatt[k], der[k, 0], der[k, 1], der[k, 2], der[k, 3], der[k, 4], signal[k], mscmean[k], emscmean[k], spc.nw1);



                            H = 0;

                            um = b0[k][0];

                            for (i = 0; i < fact[k]; i++)
                            {
                                um = um + (pes[dp[k][i] - 1] - XMean[k][i]) * bs[k][i][0];
                                // Each term adds its squared deviation divided by XSd squared.
                                // Terms whose XSd is missing or 0 add nothing, and l_H later
                                // divides by fact[k].
                                if ((XSd != null) && (XSd[k] != null) && (XSd[k][i] != 0))
                                    H += (pes[dp[k][i] - 1] - XMean[k][i]) * (pes[dp[k][i] - 1] - XMean[k][i]) / (XSd[k][i] * XSd[k][i]);
                            }

                        }
                        else
                        {


                            H = 0;
                            um = b0[k][0];

                            // With nr[k] set, each term divides one separately pretreated spectrum
                            // by another, read at dp and dndp. Both use derivative code 2, one
                            // with nder/ngap/nsm and the other with dnder/dngap/dnsm. H stays 0,
                            // so l_H is 0.
                            for (i = 0; i < fact[k]; i++)
                            {
                                ucs = pretreat(a, 1, numPoints, scatt[k], 2, nder[k][i], ngap[k][i], nsm[k][i], 0, 0, es, null, n1);
                                float[] erxb = pretreat(a, 1, numPoints, scatt[k], 2, dnder[k][i], dngap[k][i], dnsm[k][i], 0, 0, es, null, n1);



                                um += ucs[dp[k][i] - 1] / erxb[dndp[k][i] - 1] * bs[k][i][0];

                            }

                        }

                        // logValue is indexed by sample kz, not by component. When it is set, um
                        // becomes 10^um before slope and bias.
                        if (logValue[kz] == true)
                        {
                            um = (float)Math.Pow(10, um);
                        }

                        um = um * slope[k] - eqa_mean[k] * (slope[k] - 1);
                        um += (bias[k]);

                        if (zeroing == true && um < 0)
                        {
                            um = 0.0000001f;
                        }

                        l_erg[kz][k][0] = um;
                        // Dividing the float H by fact[k] 0 gives infinity or NaN rather than an
                        // exception.
                        l_H[kz][k][0] = (float)H / fact[k];
                    }

                    else
                    {
                        // Calculating
                        string w = eqaformular[k];
                        w = SY_Prepare(w);

                        // Each result row here holds one slot, so factor[i] must be 1 for
                        // factor[i] − 1 to read it.
                        for (i = 0; i < k; i++)
                            w = w.Replace(" " + nameeqa[i] + " ", " " + l_erg[kz][i][factor[i] - 1].ToString() + " ");

                        w = SY_PrepareIF(w);



                        try
                        {
                            um = (float)SY_Execute(w);
                        }
                        catch (Exception)
                        {
                            um = (float)999.999;
                        }

                        um = um * slope[k] - eqa_mean[k] * (slope[k] - 1);
                        um += (bias[k]);

                        if (zeroing == true && um < 0)
                        {
                            um = 0.0000001f;
                        }

                        l_erg[kz][k][0] = um;
                    }
                }
            }

            return 0;

        }


        /// <summary>
        /// Fills the last formular.Count columns of each ergb row from formulas, in column order,
        /// so a formula can use every column to its left, including earlier formula results.
        /// Example: ncc 5 with two formulas fills columns 3 and 4 from formulas 0 and 1. Only
        /// zeroing is applied, with no slope or bias, and it returns 0.
        /// </summary>
        public int calculateCalc(List<string> name, List<string> formular, int nss, int ncc, float[][] ergb)
        {
            // The local j hides the class field j within this method.
            int i, j, z;
            float um;
            string w;

            for (z = 0; z < nss; z++)
            {
                for (j = (ncc - formular.Count); j < (ncc); j++)
                {
                    um = 0;

                    // Subtracting ncc − formular.Count maps column j back to its formula index.
                    w = formular[j - (ncc - formular.Count)];
                    w = SY_Prepare(w);

                    // name needs an entry for every column left of j. Each space-delimited name is
                    // replaced by that column's value for sample z.
                    for (i = 0; i < j; i++)
                        w = w.Replace(" " + name[i] + " ", " " + ergb[z][i].ToString() + " ");

                    w = SY_PrepareIF(w);



                    try
                    {
                        um = (float) SY_Execute(w);
                    }
                    catch (Exception)
                    {
                        // A failing formula stores 999.999 in its column, and later formulas that
                        // use that column see that value.
                        um = (float)999.999;
                    }

                    if (zeroing == true && um < 0)
                    {
                        um = 0.0000001f;
                    }

                    ergb[z][j] = um;

                }
            }




            return 0;
        }


        /// <summary>
        /// Starts a background worker with spc as its argument and returns 0 at once. The work and
        /// its outcome arrive later through the worker41 handlers, so nothing is computed yet when
        /// this method returns.
        /// </summary>
        public int calculateLOCAL(Spectra spc)
        {

            // Hintergrund Worker
            System.ComponentModel.BackgroundWorker lwrk = new System.ComponentModel.BackgroundWorker();
            // Progress reporting has to be enabled before the worker starts; otherwise
            // ReportProgress calls throw InvalidOperationException.
            lwrk.WorkerReportsProgress = true;
            lwrk.DoWork += new System.ComponentModel.DoWorkEventHandler(worker41_DoWork);
            lwrk.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(worker41_ProgressChanged);
            lwrk.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(worker41_RunWorkerCompleted);
            // A new worker is created on each call, so a second call starts a second run alongside
            // any run still going.
            lwrk.RunWorkerAsync(spc);


            return 0;
        }

    }
}
