/*
 * Predicts one value per property for each sample spectrum, using a local PLS model built from the
 * reference spectra most similar to that sample; it runs as a BackgroundWorker job. For each
 * sample and property, the input spectrum is standardized, resampled or cut to the model grid,
 * then pretreated, decimated and windowed. Database spectra that have lab values go through
 * matching steps, are ranked by correlation with the input, and the best NoSamples[mk] train a
 * NIPALS PLS model, optionally augmented with group-centered repeat spectra. Outlier passes drop
 * poorly fitted or high-leverage samples and refit. Results go to the l_erg, l_H, l_nH and
 * l_Neighbor arrays and optionally to an Excel workbook, and a timing log becomes the worker
 * result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Runtime.InteropServices;

using NLog;
using Alligator;
using System.Windows;

using ClosedXML.Excel;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using Accord.Math.Optimization.Losses;

namespace Scanner
{
    public partial class P1redictionNew
    {
        /// <summary>
        /// e.Argument must be a Spectra holding the samples to predict. The method reads many class
        /// fields: nc, the model grids sw/ew/wi/nw, the standard grid sws/ews/wis/nws and
        /// per-property settings. It writes results into l_erg, l_H, l_nH and l_Neighbor, indexed
        /// [sample][property][factor]. Every exception inside is caught at the end and shown in a
        /// message box, so the worker completes without an error result.
        /// </summary>
        private void worker41_DoWork(object sender, DoWorkEventArgs e)
        {

            try
            {
                Console.Out.WriteLine("LOCAL prediction thread started");

                // running is checked only after each sample; clearing it elsewhere stops the loop
                // once the current sample is done.
                running = true;

                Spectra spin = (Spectra)e.Argument;
                // All working buffers are sized to the input point count spin.nw. Later steps
                // write resampled or cut spectra into spec, so the standard and model grids must
                // not have more points than the input.
                float[] spec = new float[spin.nw];
                float[] spec0 = new float[spin.nw];
                float[] spec1 = new float[spin.nw];
                float[] spec2 = new float[spin.nw];
                float[] wave2 = new float[spin.nw];

                // Only the sample level is allocated here; the per-property arrays are created
                // below, with one slot per latent factor up to FStopFactor[mk].
                l_erg = new float[spin.ns][][];
                l_H = new float[spin.ns][][];
                l_nH = new float[spin.ns][][];
                l_Neighbor = new string[spin.ns][][];

                // tam tracks how many points in spec are valid as it is cut or resampled; it is
                // reset to spin.nw for every property.
                int tam = spin.nw;

                // ss gathers a timing log with a line per sample, property, pass and PLS fit, and
                // is handed back as e.Result.
                string ss = "";

                DateTime tx = DateTime.Now;
                ss = "Start 0: " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n";

                // The file name carries the start time down to milliseconds, so successive runs
                // write separate files under the relative log folder.
                string wpath = "log\\LOCAL_detailed_output_" + string.Format("{0:yyyyMMdd-HHmmss-fff}", tx) + ".xlsx";
                XLWorkbook wbook = new XLWorkbook();

                // Sheet 1 is "Summary". Each property gets its own sheet at position mk+2, which
                // is created on the first sample and reused for later samples.
                ClosedXML.Excel.IXLWorksheet xlsheet = wbook.Worksheets.Add("Summary");

                for (int sampleno = 0; sampleno < spin.ns; sampleno++)
                {
                    tx = DateTime.Now;
                    ss += "Start Probe " + (sampleno + 1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\nread spectra from db\n";
                    // output builds a tab-separated line "k/N" followed by one rounded prediction
                    // per property.
                    string output = "\n" + (sampleno + 1) + "/" + spin.ns + "\t";
                    l_erg[sampleno] = new float[nc][];
                    l_H[sampleno] = new float[nc][];
                    l_nH[sampleno] = new float[nc][];
                    l_Neighbor[sampleno] = new string[nc][];

                    for (int i = 0; i < spin.nw; i++)
                    {
                        spec0[i] = spin.l_spect[sampleno, i];
                    }

                    //r2 analysis prepare
                    Spectra dbs = null;
                    // r2 and rspec2 hold the repeat series of the current property when rserie[mk]
                    // is set; they feed the repeat augmentation of the PLS training set.
                    Serie r2 = null;
                    float[,] rspec2 = null;

                    for (int mk = 0; mk < nc; mk++)
                    {

                        tx = DateTime.Now;
                        ss += "Start Merkmal " + (mk + 1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\nonly spectra with lab data from db\n";

                        // Worksheet(mk + 2) uses ClosedXML's 1-based sheet positions. A new sheet
                        // is added only while fewer than mk+2 sheets exist, which happens during
                        // sample 0.
                        if (wbook.Worksheets.Count < mk + 2) xlsheet = wbook.Worksheets.Add(nameeqa[mk]);
                        else xlsheet = wbook.Worksheet(mk + 2);
                        // Each sample takes a block of five columns starting at sampleno*5+1, so
                        // sample 2 uses columns 11 to 15. Rows 1 to 4 hold the header and the
                        // prediction, gH and nH results.
                        xlsheet.Cell(1, sampleno*5 + 1).Value = "To predict:";
                        xlsheet.Cell(1, sampleno*5 + 3).Value = "Ref:";
                        xlsheet.Cell(2, sampleno*5 + 3).Value = "Pre:";
                        xlsheet.Cell(3, sampleno*5 + 3).Value = "gH:";
                        xlsheet.Cell(4, sampleno*5 + 3).Value = "nH:";

                        xlsheet.Cell(2, sampleno*5 + 1).Value = spin.samplename;

                        erg = new float[FStopFactor[mk]];
                        // Slot kk of each factor array receives the result for kk+1 latent
                        // factors. Slot 0 is later overwritten with the final averaged and
                        // corrected prediction.
                        l_erg[sampleno][mk] = new float[FStopFactor[mk]];
                        l_H[sampleno][mk] = new float[FStopFactor[mk]];
                        l_nH[sampleno][mk] = new float[FStopFactor[mk]];
                        l_Neighbor[sampleno][mk] = new string[FStopFactor[mk]];

                        // swl, ewl and wil describe the grid (start, end, step) of the points now
                        // in spec. Every resampling or cut below updates them, so later wavelength
                        // tests are computed on the right grid. nw9 passes spin.nw1 on to
                        // pretreat.
                        float swl = spin.sw;
                        float ewl = spin.ew;
                        float wil = spin.wi;
                        int nw9 = spin.nw1;

                        tam = spin.nw;

                        //Standardization
                        spec = (float[])spec0.Clone();
                        // Standardization branches on how the input grid relates to the standard
                        // grid (sws, ews, wis) and the model grid of the property.
                        if (std_flag[mk]) // Standardization (true/false)
                        {

                            // Case 1: the input grid equals the standard grid within 0.01 at
                            // start, end and step, so stdspc is applied directly to the raw row.
                            if ((Math.Abs(sws - spin.sw) < 0.01) &&
                            (Math.Abs(spin.ew - ews) < 0.01) &&
                                (Math.Abs(spin.wi - wis) < 0.01))
                            {
                                spec = stdspc(spec0, spin.sw, spin.ew, spin.nw);
                            }
                            else if (((sws - spin.sw) > -0.001) && ((spin.ew - ews) > -0.001) && (spin.wi < wis))
                            {
                                // Case 2: the standard range lies inside the input range and the
                                // input step is finer. The spectrum is spline-resampled onto the
                                // nws standard points, standardized, and the standard grid is
                                // adopted. For example, an input of 400–2500 step 1 with a
                                // standard of 400–2500 step 2 and nws = 1051 yields 1051 points.
                                double[] xo = new double[spin.nw];
                                double[] yo = new double[spin.nw];
                                double[] y = new double[nws];
                                for (int i = 0; i < spin.nw; i++)
                                {
                                    xo[i] = spin.sw + i * spin.wi;
                                    yo[i] = spec0[i];
                                }
                                for (int i = 0; i < nws; i++)
                                {
                                    y[i] = sws + i * wis;
                                }

                                y = NaturalCubicSpline(xo, yo, y);

                                for (int i = 0; i < nws; i++)
                                {
                                    spec[i] = (float)y[i];
                                }
                                spec = stdspc(spec, sws, ews, nws);
                                tam = nws;
                                swl = sws;
                                ewl = ews;
                                wil = wis;
                            }
                            else if ((Math.Abs(sws - sw[mk]) < 0.01) &&
                            (Math.Abs(ew[mk] - ews) < 0.01) &&
                                (Math.Abs(wi[mk] - wis) < 0.01))
                            {
                                // Case 3: the standard grid equals the model grid, so the input is
                                // only trimmed to the model range before standardization. A cut
                                // happens only when an end differs by more than one model step.
                                preskip = 0;
                                postskip = 0;
                                if (Math.Abs(spin.ew - ew[mk]) > wi[mk] || Math.Abs(sw[mk] - spin.sw) > wi[mk])
                                {
                                    //cut spectrum

                                    if (spin.sw < spin.ew)
                                    {
                                        // Skip counts are whole model steps at each end, truncated
                                        // toward zero. For example, input 400–2500 with model
                                        // 410–2490 and step 2 gives preskip = 5 and postskip = 5.
                                        // For descending grids (start above end) the differences
                                        // are reversed so the counts stay positive.
                                        preskip = (int)((sw[mk] - spin.sw) / wi[mk]);
                                        postskip = (int)((spin.ew - ew[mk]) / wi[mk]);
                                    }
                                    else
                                    {
                                        preskip = (int)((spin.sw - sw[mk]) / wi[mk]);
                                        postskip = (int)((ew[mk] - spin.ew) / wi[mk]);
                                    }
                                }
                                // preskip and postskip are fields and are cleared above, so only
                                // values computed for this property trigger the cut.
                                if ((preskip + postskip != 0))
                                {
                                    // The kept points are shifted to the front of spec; values
                                    // past the new tam stay in the buffer and are not read as
                                    // data.
                                    for (int i = 0; i < spin.nw - preskip - postskip; i++)
                                    {
                                        spec[i] = spec0[i + preskip];
                                    }

                                    tam = spin.nw - preskip - postskip;
                                    swl = sw[mk];
                                    ewl = ew[mk];
                                }
                                // stdspc receives spec, cut when needed, together with its grid
                                // values.
                                spec = stdspc(spec, swl, ewl, tam);


                            }
                            else if (((spin.sw < spin.ew) && (sws - sw[mk] < 0.01) && (ews - ew[mk] > 0.01)) || ((spin.sw < spin.ew) && (sws - sw[mk] < 0.01) && (ews - ew[mk] > 0.01)))
                            {
                                //just std

                            }
                        }
                        else
                        {
                            // Without standardization, spec holds the raw spectrum on the input
                            // grid and swl, ewl and wil still describe that grid.
                            for (int i = 0; i < tam; i++)
                            {
                                spec[i] = spec0[i];
                            }
                        }

                        //Interpolation
                        if (Math.Abs(sw[mk] - swl) < 0.01 && Math.Abs(ewl - ew[mk]) < 0.01 && Math.Abs(wil - wi[mk]) < 0.01)
                        {
                            //no interpolation
                        }
                        else if (sw[mk] - swl >= -0.001 && ewl - ew[mk] >= -0.001 && wil < wi[mk])
                        {

                            // Interpolation case: the current grid covers the model range and has
                            // a finer step. The spectrum is spline-resampled onto nw[mk] points
                            // starting at sw[mk] with step wi[mk] and written into spec, so nw[mk]
                            // must not exceed spec's length.
                            double[] xo = new double[tam];
                            double[] yo = new double[tam];
                            double[] y = new double[nw[mk]];
                            for (int i = 0; i < tam; i++)
                            {
                                xo[i] = swl + i * wil;
                                yo[i] = spec[i];
                            }
                            for (int i = 0; i < nw[mk]; i++)
                            {
                                y[i] = sw[mk] + i * wi[mk];
                            }

                            y = NaturalCubicSpline(xo, yo, y);

                            for (int i = 0; i < nw[mk]; i++)
                            {
                                spec[i] = (float)y[i];
                            }
                            tam = nw[mk];
                            swl = sw[mk];
                            ewl = ew[mk];
                            wil = wi[mk];
                        }
                        else
                        {
                            //cut spectrum
                            preskip = 0;
                            postskip = 0;
                            // Trimming to the model range. Here an end that differs by exactly one
                            // step already triggers a cut. The ascending/descending test uses the
                            // raw input grid spin.sw and spin.ew.
                            if ((Math.Abs(ewl - ew[mk]) >= wi[mk]) || (Math.Abs(sw[mk] - swl) >= wi[mk]))
                            {
                                if (spin.sw < spin.ew)
                                {
                                    preskip = (int)((sw[mk] - swl) / wi[mk]);
                                    postskip = (int)((ewl - ew[mk]) / wi[mk]);
                                }
                                else
                                {
                                    preskip = (int)((swl - sw[mk]) / wi[mk]);
                                    postskip = (int)((ew[mk] - ewl) / wi[mk]);
                                }
                            }
                            if ((preskip + postskip != 0))
                            {
                                for (int i = 0; i < tam - preskip - postskip; i++)
                                {
                                    // The forward in-place shift is sound because each read index
                                    // i+preskip is at or beyond the write index i.
                                    spec[i] = spec[i + preskip];
                                }
                                tam = tam - preskip - postskip;
                                swl = sw[mk];
                                ewl = ew[mk];
                            }
                        }
                        if (l_db[mk] != null) dbs = (l_db[mk]);

                        bool fflag = false;
                        bool hflag = false;

                        // A fileinfo prefix marks a database whose spectra are already pretreated.
                        // fflag skips pretreating them; hflag also marks them as already
                        // decimated, so their points are read by decimated index. The text after
                        // the prefix and one separator character must match the model settings,
                        // otherwise an exception ends the run.
                        if (dbs.fileinfo.StartsWith("pretreated+reduced:"))
                        {
                            fflag = true;
                            hflag = true;

                            // Reduced databases record "Derivative-rf". With Derivative[mk] = 1
                            // and rf[mk] = 2 the stored text must read "1-2".
                            if (dbs.fileinfo.Substring(20) != (Derivative[mk] + "-" + rf[mk]))
                            {
                                throw new Exception("Math treatment of pretreated DB '" + dbs.fileid + "' is: " + dbs.fileinfo.Substring(20) + "\r\n\r\nIt does not fit to model settings: " + Derivative[mk] + "-" + rf[mk] + "\n\n");
                            }
                        }
                        else if (dbs.fileinfo.StartsWith("pretreated:"))
                        {
                            fflag = true;
                            hflag = false;

                            // Plain pretreated databases record the five der values of the
                            // property, joined by commas.
                            if (dbs.fileinfo.Substring(12) != (der[mk, 0] + "," + der[mk, 1] + "," + der[mk, 2] + "," + der[mk, 3] + "," + der[mk, 4]))
                            {
                                throw new Exception("Math treatment of pretreated DB '" + dbs.fileid + "' is: " + dbs.fileinfo.Substring(12) + "\r\n\r\nIt does not fit to model settings: " + der[mk, 0] + "," + der[mk, 1] + "," + der[mk, 2] + "," + der[mk, 3] + "," + der[mk, 4] + "n\n");
                            }
                        }

                        if (rserie[mk] is not null)
                        {
                            r2 = rserie[mk];
                            // rspec2 is filled with the raw repeat spectra and then overwritten
                            // with their pretreated values, row by row.
                            rspec2 = new float[r2.Ns, r2.Nw];
                        }

                        List<CVSample> lspectra = new List<CVSample>();

                        //save spectra that have reference values
                        int il2 = 0;
                        int merkmal = 0;
                        // merkmal is the database column whose const_name equals nameeqa[mk]. With
                        // several matches the last one wins; with no match column 0 is used.
                        for (int lk = 0; lk < dbs.nc; lk++) if (nameeqa[mk] == dbs.const_name[lk]) merkmal = lk;
                        for (int k = 0; k < dbs.ns; k++)
                        {
                            // Only samples with a positive lab value become reference candidates;
                            // zero or negative values are skipped. Position numbers the candidates
                            // from 1 in database order.
                            if (dbs.l_lab[k, merkmal] > 0d)
                            {
                                CVSample p = new CVSample();
                                p.Name = dbs.l_samplename[k];
                                p.ID = dbs.l_sampleid[k];
                                p.Inn = new double[dbs.nw];

                                for (int j = 0; j < dbs.nw; j++)
                                {
                                    p.Inn[j] = (double)(dbs.l_spect[k, j]);
                                }

                                p.Out = (double)(dbs.l_lab[k, merkmal]);
                                p.Position = ++il2;
                                lspectra.Add(p);
                            }
                        }
                        int n = il2;

                        //Put math vector into array
                        float[,] fspecs = new float[n, dbs.nw];
                        int[] my;

                        my = new int[tam];
                        for (int i = 0; i < tam; i++) my[i] = 0;
                        for (int j = 0; j < n; j++)
                        {
                            int lw2 = 0;
                            while (lw2 < dbs.nw)
                            {
                                fspecs[j, lw2] = (float)(lspectra.ElementAt(j).Inn[lw2]);

                                lw2++;
                            }
                        }

                        if (r2 is not null)
                            for (int k = 0; k < r2.Ns; k++)
                            {
                                int lw2 = 0;
                                while (lw2 < r2.Nw)
                                {
                                    rspec2[k, lw2] = r2.samples[k].Spect[lw2];
                                    lw2++;
                                }
                            }


                        xlsheet.Cell(4, sampleno*5+2).Value = "Max";
                        xlsheet.Cell(5, sampleno*5+2).Value = "Min";

                        xlsheet.Cell(6, sampleno*5 + 1).Value = "Selected samples:";
                        xlsheet.Cell(6, sampleno*5 + 2).Value = "ID:";
                        xlsheet.Cell(6, sampleno*5 + 3).Value = "Value:";
                        xlsheet.Cell(6, sampleno*5 + 4).Value = "Correl:";


                        // Right after this log line the input spectrum is pretreated with the
                        // property's scatter, five der values, signal, mscmean and emscmean
                        // settings over its tam current points; convec holds the result.
                        ss += " " + (mk+1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\nmath treatment spectra\n";

                        //Math treatment of input vector
                        float[] convec = pretreat(spec, 1, tam, scatt[mk],
                            der[mk, 0], der[mk, 1], der[mk, 2], der[mk, 3], der[mk, 4],
                            signal[mk],
                            mscmean[mk], emscmean[mk], nw9);

                        // Database rows are pretreated with the same settings, using spec as
                        // scratch space, and only the first tam values are written back. Databases
                        // marked as pretreated are used as stored.
                        if (!fflag)
                        {
                            for (int j = 0; j < n; j++)
                            {
                                for (int i = 0; i < dbs.nw; i++)
                                {
                                    spec[i] = (float)(fspecs[j, i]);
                                }
                                float[] c = pretreat(spec, 1, dbs.nw, scatt[mk],
                            der[mk, 0], der[mk, 1], der[mk, 2], der[mk, 3], der[mk, 4],
                            signal[mk],
                            mscmean[mk], emscmean[mk], nw9);

                                for (int i = 0; i < tam; i++)
                                {
                                    fspecs[j, i] = c[i];
                                }
                            }
                        }

                        //r2 my pretreatment
                        if (r2 is not null)
                            for (int j = 0; j < r2.Ns; j++)
                            {
                                // Repeat spectra get the identical pretreatment, so their
                                // differences are expressed in the same space as the calibration
                                // spectra.
                                for (int i = 0; i < r2.Nw; i++)
                                {
                                    spec[i] = (float)(rspec2[j, i]);
                                }
                                float[] c = pretreat(spec, 1, r2.Nw, scatt[mk],
                            der[mk, 0], der[mk, 1], der[mk, 2], der[mk, 3], der[mk, 4],
                            signal[mk],
                            mscmean[mk], emscmean[mk], nw9);
                                for (int i = 0; i < tam; i++)
                                {
                                    rspec2[j, i] = c[i];
                                }
                            }

                        //input vector preprocessing
                        int j4 = 0;
                        // j4 counts the decimated points: every rf[mk]-th point from preoffset,
                        // stopping before nw[mk] - postoffset. With nw 100, rf 2 and both offsets
                        // 0, j4 = 50, using indices 0, 2, …, 98.
                        for (int i = 0; i < nw[mk]; i++)
                            if ((i - preoffset) % rf[mk] == 0 && i < nw[mk] - postoffset)
                            {
                                j4++;
                            }

                        // j3 counts the decimated points whose wavelength lies in [range0, range5]
                        // and outside the two excluded gaps (range1, range2) and (range3, range4).
                        // Wavelengths are taken on the current grid swl + i·wil.
                        int j3 = 0;
                        //window select
                        for (int i = preoffset; i < nw[mk]; i++)
                        {
                            // Example: a range of 1100, 1300, 1400, 1800, 1900, 2400 keeps
                            // 1100–1300, 1400–1800 and 1900–2400. Gap endpoints such as 1300 stay
                            // in, because the gap tests are strict.
                            if ((i - preoffset) % rf[mk] == 0 && i < nw[mk] - postoffset && (swl + i * wil) >= range[mk][0] && (swl + i * wil) <= range[mk][5])
                                if (!((swl + i * wil) > range[mk][1] && (swl + i * wil) < range[mk][2] || (swl + i * wil) > range[mk][3] && (swl + i * wil) < range[mk][4]))
                                {
                                    j3++;
                                }
                        }

                        // specvec is the decimated input of length j4. Points outside the range
                        // windows still carry their values here, unlike the reference Inn vectors
                        // built below.
                        float[] specvec = new float[j4]; //remove every second value
                        for (int i = 0; i < j4; i++)
                            specvec[i] = convec[i * rf[mk] + preoffset];


                        // specvec2 keeps only the windowed points, in the same order as the j3
                        // loop, so its length and order match every reference Inn2 for the
                        // correlation.
                        float[] specvec2 = new float[j3]; //remove spectra range
                        int jj3 = 0;
                        for (int i = preoffset; i < nw[mk]; i++)
                        {
                            if ((i - preoffset) % rf[mk] == 0 && i < nw[mk] - postoffset && (swl + i * wil) >= range[mk][0] && (swl + i * wil) <= range[mk][5])
                                if (!((swl + i * wil) > range[mk][1] && (swl + i * wil) < range[mk][2] || (swl + i * wil) > range[mk][3] && (swl + i * wil) < range[mk][4]))
                                {
                                    specvec2[jj3] = convec[i];
                                    jj3++;
                                }
                        }
                        // convec now holds the decimated input; it becomes the PLS query row ks in
                        // each pass.
                        convec = specvec;

                        for (int j = 0; j < lspectra.Count; j++)
                        {
                            var temp = lspectra.ElementAt(j);
                            // Each candidate's raw Inn is replaced by a decimated vector of length
                            // j4 in which points outside the range windows are set to 0. This
                            // keeps positions aligned with convec for PLS. Inn2 holds only the
                            // kept points, for the correlation.
                            temp.Inn = new double[j4];
                            temp.Inn2 = new double[j3];

                            // Unreduced rows are read at i*rf+preoffset. Reduced rows are already
                            // decimated, so index i is read directly, while the wavelength test
                            // still uses the full-grid position i*rf+preoffset.
                            if (!hflag)
                            {
                                for (int i = 0; i < j4; i++)
                                {
                                    temp.Inn[i] = fspecs[j, i * rf[mk] + preoffset];

                                    if (((swl + (i * rf[mk] + preoffset) * wil) < range[mk][0]) || ((swl + (i * rf[mk] + preoffset) * wil) > range[mk][5]))
                                    {
                                        temp.Inn[i] = 0;
                                    }
                                    else if ((((swl + (i * rf[mk] + preoffset) * wil) > range[mk][1]) && ((swl + (i * rf[mk] + preoffset) * wil) < range[mk][2])) ||
                                        (((swl + (i * rf[mk] + preoffset) * wil) > range[mk][3]) && ((swl + (i * rf[mk] + preoffset) * wil) < range[mk][4])))
                                    {
                                        temp.Inn[i] = 0;
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 0; i < j4; i++)
                                {
                                    temp.Inn[i] = fspecs[j, i];

                                    if (((swl + (i * rf[mk] + preoffset) * wil) < range[mk][0]) || ((swl + (i * rf[mk] + preoffset) * wil) > range[mk][5]))
                                    {
                                        temp.Inn[i] = 0;
                                    }
                                    else if ((((swl + (i * rf[mk] + preoffset) * wil) > range[mk][1]) && ((swl + (i * rf[mk] + preoffset) * wil) < range[mk][2])) ||
                                        (((swl + (i * rf[mk] + preoffset) * wil) > range[mk][3]) && ((swl + (i * rf[mk] + preoffset) * wil) < range[mk][4])))
                                    {
                                        temp.Inn[i] = 0;
                                    }
                                }
                            }

                            int jj = 0;

                            if (!hflag)
                                for (int l = preoffset; l < nw[mk]; l++)
                                {
                                    if ((l - preoffset) % rf[mk] == 0 && l < nw[mk] - postoffset && (swl + l * wil) >= range[mk][0] && (swl + l * wil) <= range[mk][5])
                                        if (!((swl + l * wil) > range[mk][1] && (swl + l * wil) < range[mk][2] || (swl + l * wil) > range[mk][3] && (swl + l * wil) < range[mk][4]))
                                        {
                                            temp.Inn2[jj] = fspecs[j, l];
                                            jj++;
                                        }
                                }
                            else
                            {
                                // For reduced rows, l walks the decimated positions while
                                // l*rf+preoffset stays below nw[mk] - postoffset, the same bound
                                // the j4 count uses.
                                for (int l = 0; l * rf[mk] + preoffset < nw[mk] - postoffset; l++)
                                {
                                    if ((swl + (l * rf[mk] + preoffset) * wil) >= range[mk][0] && (swl + (l * rf[mk] + preoffset) * wil) <= range[mk][5])
                                        if (!((swl + (l * rf[mk] + preoffset) * wil) > range[mk][1] && (swl + (l * rf[mk] + preoffset) * wil) < range[mk][2] || (swl + (l * rf[mk] + preoffset) * wil) > range[mk][3] && (swl + (l * rf[mk] + preoffset) * wil) < range[mk][4]))
                                        {
                                            temp.Inn2[jj] = fspecs[j, l];
                                            jj++;
                                        }
                                }
                            }

                            //Calculate Correlation
                            lspectra[j].Pre = Correlation(temp.Inn2, specvec2);
                        }

                        //Buld dataset for PLS
                        ss += " " + (mk + 1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\nselect spectra\n";
                        // Candidates are ranked by correlation, highest first. Pre holds that
                        // correlation until the PLS fit replaces it with a fitted value.
                        List<CVSample> spec4 = lspectra.OrderByDescending(o => o.Pre).ToList();

                        // A top candidate whose correlation is within 1e-6 of 1 is taken to be the
                        // input spectrum itself and is dropped, so a sample does not predict
                        // itself. Only the first entry is checked.
                        if (Math.Abs(spec4.ElementAt(0).Pre - 1) < 0.000001) spec4.RemoveAt(0);

                        //Take the most nrest neighbors
                        if (spec4.Count > NoSamples[mk]) spec4.RemoveRange(NoSamples[mk], spec4.Count - NoSamples[mk]);
                        // These arrays serve only this listing loop; each outlier pass rebuilds a
                        // and b from spec4.
                        double[][] a = new double[NoSamples[mk]][];
                        double[][] b = new double[NoSamples[mk]][];

                        double[][] jj2 = null;
                        double[][] mb2 = null;

                        for (int i = 0; i < spec4.Count; i++)
                        {
                            a[i] = spec4.ElementAt(i).Inn;
                            b[i] = new double[1];
                            b[i][0] = spec4.ElementAt(i).Out;

                            // The selected neighbours are listed from row 7 with name, ID, lab
                            // value and correlation.
                            xlsheet.Cell(i + 7, sampleno * 5 +1).Value = spec4.ElementAt(i).Name;
                            xlsheet.Cell(i + 7, sampleno * 5 +2).Value = spec4.ElementAt(i).ID;
                            xlsheet.Cell(i + 7, sampleno * 5 +3).Value = Math.Round(spec4.ElementAt(i).Out,3);
                            xlsheet.Cell(i + 7, sampleno * 5 +4).Value = Math.Round(spec4.ElementAt(i).Pre,5);
                        }
                        if (r2 is not null)
                        {

                            // Repeat rows are decimated and range-zeroed exactly like Inn; their
                            // targets in mb2 are 0.
                            jj2 = new double[r2.Ns][];
                            mb2 = new double[r2.Ns][];

                            for (int i = 0; i < r2.Ns; i++)
                            {
                                jj2[i] = new double[j4];
                                mb2[i] = new double[1];
                                for (int j = 0; j < j4; j++)
                                {
                                    jj2[i][j] = rspec2[i, j * rf[mk] + preoffset];

                                    if (((swl + (j * rf[mk] + preoffset) * wil) < range[mk][0]) || ((swl + (j * rf[mk] + preoffset) * wil) > range[mk][5]))
                                    {
                                        jj2[i][j] = 0;
                                    }
                                    else if ((((swl + (j * rf[mk] + preoffset) * wil) > range[mk][1]) && ((swl + (j * rf[mk] + preoffset) * wil) < range[mk][2])) ||
                                           (((swl + (j * rf[mk] + preoffset) * wil) > range[mk][3]) && ((swl + (j * rf[mk] + preoffset) * wil) < range[mk][4])))
                                    {
                                        jj2[i][j] = 0;
                                    }

                                }
                                mb2[i][0] = 0;

                            }
                            // hash collects the distinct repeat sample names. Every group of
                            // spectra sharing a name gets its group mean subtracted, leaving only
                            // within-sample differences. For example, three scans with values 1, 2
                            // and 3 at a point become -1, 0 and 1.
                            HashSet<string> hash = new HashSet<string>();
                            for (int k = 0; k < r2.samples.Count; k++)
                            {
                                hash.Add(r2.samples[k].Name);
                            }

                            for (int h = 0; h < hash.Count; h++)
                            {

                                double[] repsample = new double[j4];
                                int repcnt = 0;
                                for (int k = 0; k < jj2.GetLength(0); k++)
                                {
                                    if (hash.ElementAt(h) == r2.samples[k].Name)
                                    {
                                        for (int j = 0; j < j4; j++)
                                        {
                                            repsample[j] += (jj2[k][j]);
                                        }
                                        repcnt++;
                                    }
                                }

                                for (int j = 0; j < j4; j++)
                                {
                                    repsample[j] = repsample[j] / repcnt;
                                }
                                for (int k = 0; k < jj2.GetLength(0); k++)
                                {
                                    if (hash.ElementAt(h) == r2.samples[k].Name)
                                    {
                                        for (int j = 0; j < j4; j++)
                                        {
                                            jj2[k][j] -= repsample[j];
                                        }
                                    }
                                }
                            }
                        }

                        // myoutlier counts outliers removed in earlier passes. It shifts rows in
                        // the outlier table so that later passes write below earlier ones.
                        int myoutlier = 0;

                        //first loop round processes all spectra
                        //second loop processes spectra except the eliminated outlier ones
                        for (int p = 0; p < OutlierPasses[mk] + 1; p++)
                        {
                            // At most OutlierPasses[mk]+1 passes run. A pass that flags nothing
                            // writes the final table and breaks; the last pass never flags, so it
                            // always ends the loop that way.
                            ss += "outlier " + (p+1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n";

                            bool outlier = false;

                            //No_of_Spectra = no of spectra to calculate model (maximum reduces to nearest neighbors found above)
                            if (p == 0) n = Math.Min(NoSamples[mk], spec4.Count);
                            else n = Math.Min(NoSamples[mk], spec4.Count);

                            // list collects the spec4 indices flagged in this pass.
                            List<int> list = new List<int>();


                            // ks holds the decimated input as a one-row matrix, the shape that
                            // Transform and getHValues take.
                            double[][] ks = new double[1][];

                            ks[0] = new double[j4];

                            // n is the smaller of NoSamples[mk] and spec4.Count, so it shrinks as
                            // outliers are removed.
                            a = new double[n][];

                            b = new double[n][];
                            for (int j = 0; j < n; j++)
                            {
                                int len = rf[mk];
                                a[j] = new double[j4];
                                for (int i = 0; i < j4; i++)
                                {
                                    a[j][i] = spec4.ElementAt(j).Inn[i];
                                }
                                b[j] = new double[1];
                                b[j][0] = spec4.ElementAt(j).Out;
                            }

                            for (int i = 0; i < j4; i++)
                            {
                                ks[0][i] = convec[i];
                            }

                            double[][] outp = new double[1][];
                            outp[0] = new double[1];

                            double[] spec_mean = null;
                            double lab_mean = 0;

                            //mean center calibration data
                            CVGroups cvgi = meanCenter(a, b, spec_mean, lab_mean, j4);
                            // meanCenter's result supplies the centered inputs and outputs
                            // together with the calibration means. lab_mean is added back to every
                            // prediction below.
                            a = cvgi.inputs3;
                            b = cvgi.outputs3;
                            spec_mean = cvgi.spec_mean3;
                            lab_mean = cvgi.lab_mean3;



                            //preprocess result set
                            double[][] xt = a;
                            // xt and yt keep the centered calibration set from before
                            // augmentation. Fit quality, leverage and outlier tests use them only,
                            // while PLS learns from a and b, which may include repeat rows.
                            double[][] yt = b;

                            if (r2 is not null)
                            {
                                double[][] ixt = new double[r2.Ns + a.GetLength(0)][];
                                double[][] iyt = new double[r2.Ns + a.GetLength(0)][];
                                // Augmented rows are laid out with the calibration rows first,
                                // then the repeat rows.
                                string[] nmick = new string[r2.Ns + a.GetLength(0)];

                                for (int lmk = 0; lmk < a.GetLength(0); lmk++)
                                {
                                    ixt[lmk] = new double[j4];
                                    iyt[lmk] = new double[1];
                                    for (int j = 0; j < j4; j++)
                                    {
                                        ixt[lmk][j] = a[lmk][j];

                                    }
                                    iyt[lmk][0] = b[lmk][0];

                                }



                                for (int i = 0; i < r2.Ns; i++)
                                {
                                    ixt[i + a.GetLength(0)] = new double[j4];
                                    iyt[i + a.GetLength(0)] = new double[1];

                                    for (int j = 0; j < j4; j++)
                                    {

                                        // Repeat rows are scaled by rfactor[mk] *
                                        // sqrt((calibration rows - 11) / (repeat rows - 1)). With
                                        // 40 calibration rows, 11 repeat rows and rfactor 1, the
                                        // factor is sqrt(29/10) ≈ 1.70. Their targets are 0, so
                                        // the fit is pushed toward no response to within-sample
                                        // variation.
                                        ixt[i + a.GetLength(0)][j] = jj2[i][j] * rfactor[mk] * Math.Sqrt((double)(a.GetLength(0) - 10 - 1) / (jj2.GetLength(0) - 1));
                                    }
                                    iyt[i + a.GetLength(0)][0] = mb2[i][0];
                                    nmick[i + a.GetLength(0)] = "Rep";
                                }
                                a = ixt;
                                b = iyt;
                                
                            }

                            double[,] nmx = new double[StopFactor[mk], 4];

                            //find puls
                            ss += "PLS " + (mk+1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n";

                            Accord.Statistics.Analysis.PartialLeastSquaresAnalysis pls = new Accord.Statistics.Analysis.PartialLeastSquaresAnalysis(
                                Accord.Statistics.Analysis.AnalysisMethod.Center,
                                Accord.Statistics.Analysis.PartialLeastSquaresAlgorithm.SIMPLS);

                            // Algorithm is set after construction, so NIPALS is the algorithm used
                            // by Learn.
                            pls.Algorithm = Accord.Statistics.Analysis.PartialLeastSquaresAlgorithm.NIPALS;

                            // The model learns FStopFactor[mk] components; CreateRegression(k)
                            // below yields the regression that uses only the first k.
                            pls.NumberOfLatentFactors = FStopFactor[mk];

                            var mlr = pls.Learn(a, b);

                            double[][] fce = mlr.Transform(xt);

                            double[][] yP = new double[xt.GetLength(0)][];

                            for (int i = 0; i < xt.GetLength(0); i++) yP[i] = new double[FStopFactor[mk]];

                            double rmse = new SquareLoss(yt).Loss(fce);

                            double temp3 = 0;

                            meanCenter(ks, outp, spec_mean, lab_mean, j4);

                            // For each factor count kk+1: fitted values for the calibration rows
                            // go to column kk of yP, and their square loss adds to temp3 from
                            // FStartFactor on. The input's prediction plus lab_mean goes to l_erg
                            // slot kk.
                            for (int kk = 0; kk < FStopFactor[mk]; kk++)
                            {
                                mlr = pls.CreateRegression(kk + 1);
                                double[][] fce2 = mlr.Transform(xt);
                                for (int i = 0; i < xt.GetLength(0); i++) yP[i][kk] = fce2[i][0];
                                rmse = new SquareLoss(yt).Loss(fce2);

                                if (kk >= FStartFactor[mk] - 1 && kk < FStopFactor[mk])
                                    temp3 += rmse;

                                var mlr3 = pls.CreateRegression(kk + 1);
                                double[][] yee = mlr3.Transform(ks);
                                l_erg[sampleno][mk][kk] = (float)(yee[0][0] + lab_mean);


                            }


                            double temp2 = 0;
                            // The final prediction averages slots StartFactor-1 to StopFactor-1;
                            // StartFactor 3 with StopFactor 5 averages the 3-, 4- and 5-factor
                            // predictions. The sum is taken before slot 0 is overwritten.
                            // StopFactor must not exceed FStopFactor.
                            for (int i = StartFactor[mk] - 1; i < StopFactor[mk]; i++)
                            {
                                temp2 = temp2 + l_erg[sampleno][mk][i];
                            }

                            l_erg[sampleno][mk][0] = (float)(temp2 / (StopFactor[mk] - StartFactor[mk] + 1));
                            // Slope correction about eqa_mean gives eqa_mean + slope*(y -
                            // eqa_mean). For example y 12, eqa_mean 10 and slope 1.1 give 12.2,
                            // and bias[mk] is then added.
                            l_erg[sampleno][mk][0] = l_erg[sampleno][mk][0] * slope[mk] - eqa_mean[mk] * (slope[mk] - 1);
                            l_erg[sampleno][mk][0] = l_erg[sampleno][mk][0] + bias[mk];

                            xlsheet.Cell(2, sampleno*5 + 4).Value = Math.Round(l_erg[sampleno][mk][0], 3);

                            //LEVERAGE
                            double[][] xttest = xt;

                            // getHValues returns gHs and nHs per row and factor count, measured
                            // against the calibration rows xttest. The input uses factor index
                            // StartFactor-1; calibration rows use FStartFactor-1.
                            var hvalues = getHValues(pls, xttest, FStopFactor[mk], FStartFactor[mk]);

                            var hvaluesU = getHValues(pls, ks, xttest, FStopFactor[mk], FStartFactor[mk]);
                            l_H[sampleno][mk][0] = (float)hvaluesU.gHs[0][StartFactor[mk] - 1];
                            xlsheet.Cell(3, sampleno*5 + 4).Value = Math.Round(l_H[sampleno][mk][0], 2);
                            l_nH[sampleno][mk][0] = (float)hvaluesU.nHs[0][StartFactor[mk] - 1];
                            // The neighbour recorded is the best-correlated sample still in spec4
                            // during this pass.
                            l_Neighbor[sampleno][mk][0] = spec4[0].Name;
                            xlsheet.Cell(4, sampleno*5 + 4).Value = Math.Round(l_nH[sampleno][mk][0], 2);

                            // temp3 becomes the mean square loss over factors FStartFactor to
                            // FStopFactor. Its square root is the SEC written below and the scale
                            // of the residual outlier test.
                            temp3 = temp3 / (FStopFactor[mk] - FStartFactor[mk] + 1);

                            // Each calibration row's Pre is replaced by its averaged fitted value
                            // plus lab_mean, and gH by its value at FStartFactor-1. Row i of xt
                            // matches entry i of spec4.
                            for (int i = 0; i < xt.GetLength(0); i++)
                            {
                                temp2 = 0;
                                for (int j = FStartFactor[mk] - 1; j < FStopFactor[mk]; j++)
                                {
                                    temp2 += yP[i][j];
                                }


                                spec4.ElementAt(i).Pre = temp2 / (FStopFactor[mk] - FStartFactor[mk] + 1) + lab_mean;
                                spec4.ElementAt(i).gH = hvalues.gHs[i][FStartFactor[mk] - 1];

                            }

                            if (p < OutlierPasses[mk])
                            {
                                for (int j = 0; j < n; j++)
                                {
                                    //Finding outliers
                                    if (Math.Abs(spec4.ElementAt(j).Out - spec4.ElementAt(j).Pre) / Math.Sqrt(temp3) > TOutlier[mk])
                                    {
                                        list.Add(j);
                                        outlier = true;

                                    }
                                    else
                                if (spec4.ElementAt(j).gH > HOutlier[mk])
                                    {
                                        list.Add(j);
                                        outlier = true;
                                    }

                                }

                                // Removal runs from the highest index down so the remaining
                                // indices in spec4 stay valid; flags {2, 5} remove index 5 first,
                                // then 2. Each removed sample is first written to the outlier
                                // table below row 16+NoSamples.
                                list.Sort();

                                for (int myold = list.Count - 1; myold > -1; myold--)
                                {

                                    int myi = (list.ElementAt(myold) + 1);

                                    xlsheet.Cell(myold+17 + NoSamples[mk] + myoutlier +p, sampleno*5 + 1).Value = spec4.ElementAt(myi - 1).Name;
                                    xlsheet.Cell(myold+17 + NoSamples[mk] + myoutlier +p, sampleno*5 + 2).Value = Math.Round(spec4.ElementAt(myi - 1).Out, 3);
                                    xlsheet.Cell(myold+17 + NoSamples[mk] + myoutlier +p, sampleno*5 + 3).Value = Math.Round(spec4.ElementAt(myi - 1).Out - spec4.ElementAt(myi - 1).Pre, 3);
                                    xlsheet.Cell(myold+17 + NoSamples[mk] + myoutlier +p, sampleno*5 + 4).Value = Math.Round(spec4.ElementAt(myi - 1).gH, 2);

                                    spec4.RemoveAt(myi - 1);

                                    xlsheet.Cell(16 + NoSamples[mk], sampleno*5 + 1).Value = "Outlier samples:";
                                    xlsheet.Cell(16 + NoSamples[mk], sampleno*5 + 2).Value = "Value:";
                                    xlsheet.Cell(16 + NoSamples[mk], sampleno*5 + 3).Value = "Diff:";
                                    xlsheet.Cell(16 + NoSamples[mk], sampleno*5 + 4).Value = "gH:";
                                }
                            }
                            if (outlier)
                            {
                                // Counted only after the table rows are written, so this pass's
                                // rows used the offset of earlier passes.
                                myoutlier += list.Count;
                            }
                            // SEC table: one row per pass from row 10+NoSamples, holding the pass
                            // number, SEC and flagged count.
                            xlsheet.Cell(9+NoSamples[mk], sampleno * 5 + 2).Value = "Outl Pass";
                            xlsheet.Cell(9+NoSamples[mk], sampleno * 5 + 3).Value = "SEC";
                            xlsheet.Cell(9+NoSamples[mk], sampleno * 5 + 4).Value = "no.";

                            xlsheet.Cell(10 + p + NoSamples[mk], sampleno * 5 + 2).Value = p+1;
                            xlsheet.Cell(10 + p + NoSamples[mk], sampleno * 5 + 3).Value = Math.Round(Math.Sqrt(temp3), 3);
                            xlsheet.Cell(10 + p + NoSamples[mk], sampleno * 5 + 4).Value = list.Count;

                            // With nothing flagged, the pass is labelled "final" and n goes below
                            // it. A per-factor table with a header at row 37+NoSamples lists
                            // predictions, gHs and nHs for factor counts 2 to StopFactor; slot 0
                            // now holds the final value, so it is skipped.
                            if (!outlier)
                            {
                                xlsheet.Cell(10 + p + NoSamples[mk], sampleno * 5 + 2).Value = "final";
                                xlsheet.Cell(10 + p + NoSamples[mk]+1, sampleno * 5 + 4).Value = n;


                                xlsheet.Cell(17 + NoSamples[mk]+ 20, sampleno * 5 + 2).Value = "Factor: ";
                                xlsheet.Cell(17 + NoSamples[mk]+ 20, sampleno * 5 + 3).Value = "Pred: ";
                                xlsheet.Cell(17 + NoSamples[mk]+ 20, sampleno * 5 + 4).Value = "gH: ";
                                xlsheet.Cell(17 + NoSamples[mk]+ 20, sampleno * 5 + 5).Value = "nH: ";

                                for (int lk = 1; lk < StopFactor[mk]; lk++)
                                {
                                    xlsheet.Cell(lk + 18 + NoSamples[mk] + 20, sampleno*5+2).Value = lk + 1;
                                    xlsheet.Cell(lk + 18 + NoSamples[mk] + 20, sampleno*5 + 3).Value = Math.Round(l_erg[sampleno][mk][lk], 2);
                                    xlsheet.Cell(lk + 18 + NoSamples[mk] + 20, sampleno*5 + 4).Value = Math.Round(hvaluesU.gHs[0][lk], 2);
                                    xlsheet.Cell(lk + 18 + NoSamples[mk] + 20, sampleno*5 + 5).Value = Math.Round(hvaluesU.nHs[0][lk], 2);
                                }


                                break;
                            }
                        }

                        // The prediction appended is the one from the last pass that ran.
                        output += "\t" + Math.Round(l_erg[sampleno][mk][0], 3);

                    }




                    // woutput carries this sample's line for the progress handler; ReportProgress
                    // passes no payload of its own.
                    woutput = output;
                    (sender as BackgroundWorker).ReportProgress(0, 0);
                    output = "";

                    // The stop check runs between samples. It saves the workbook when detailed
                    // output is on and returns without setting e.Result.
                    if (running == false)
                    {
                        if (b_DetailedLOCALOutput)
                        {
                            wbook.SaveAs(wpath);
                        }
                        return;
                    }
                }

                // The timing log becomes the worker result only when every sample completed.
                e.Result = ss;

                if (b_DetailedLOCALOutput)
                {
                    wbook.SaveAs(wpath);
                }

            }
            catch (Exception ex)
            {
                // Any failure, including a pretreatment mismatch, ends the whole run here. The
                // workbook is not saved and e.Result stays unset.
                MessageBox.Show(ex.ToString());
            }

        }
    }
}
