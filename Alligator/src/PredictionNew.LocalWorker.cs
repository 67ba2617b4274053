/*
 * Runs a local prediction on a background worker. For each sample spectrum passed in and each
 * constituent, it aligns the spectrum with the model's wavelength grid, picks the most similar
 * database samples that carry a positive lab value for that constituent, fits a PLS model on just
 * those samples and predicts the sample from it. Settings are read from per-constituent arrays of
 * the partial class (grid, resolution factor rf, ranges, NoSamples, factor limits, slope, bias,
 * outlier limits). Results are written to l_erg, l_H, l_nH and l_Neighbor, indexed
 * [sample][constituent][factor]. After each sample a tab-separated result line is put in woutput
 * and progress is reported, and clearing running stops the work after the current sample. A
 * workbook with a Summary sheet and one sheet per constituent is filled along the way but saved
 * only when b_DetailedLOCALOutput is set, and the accumulated timing log becomes e.Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Accord.Math;
using Accord.Statistics.Analysis;
using Accord.Neuro;
using Accord.Math.Optimization.Losses;

using System.ComponentModel;
using Accord.Math.Optimization;

using Scanner;

namespace Alligator
{
    public partial class PredictionNew
    {
        /// <summary>
        /// Expects e.Argument to be a Spectra holding ns sample spectra of nw points on one grid
        /// (sw, ew, wi); every other input comes from fields of the class. Any exception, including
        /// the pretreatment mismatches thrown below, is caught at the end and only printed. The
        /// worker then completes with no result and without saving the workbook.
        /// </summary>
        private void worker41_DoWork(object sender, DoWorkEventArgs e)
        {
            // local

            try
            {
                // running is checked after each sample. Code outside this method can set it to
                // false to end the loop before the next sample starts.
                running = true;
                Spectra nspect = (Spectra)e.Argument;
                // spectb receives each pretreated database spectrum, specta is the working copy of
                // the test spectrum, spectatemp keeps the raw test spectrum, and ispecta receives
                // the pretreated test spectrum.
                float[] spectb = new float[nspect.nw];
                float[] specta = new float[nspect.nw];
                float[] spectatemp = new float[nspect.nw];
                float[] ispecta = new float[nspect.nw];
                ablspecta = new float[nspect.nw];

                // Each outer array has one slot per sample. The inner arrays are created per
                // constituent with FStopFactor[c] entries. Entry 0 finally holds the corrected
                // prediction, and the other entries of l_erg keep the per-factor predictions.
                l_erg = new float[nspect.ns][][];
                l_H = new float[nspect.ns][][];
                l_nH = new float[nspect.ns][][];
                l_Neighbor = new string[nspect.ns][][];

                DateTime timing = DateTime.Now;
                // text collects one timestamp line per step in minutes:seconds.hundredths. It is
                // handed back as e.Result only when every sample has been processed.
                string text = "Start 0: " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n";

                if (b_DetailedLOCALOutput && logdir == "")
                { // should not become reality
                    logdir = "%TEMP%";
                }

                // The package is always created, but the file, named with the start time to the
                // millisecond, is written only by the Save calls guarded by b_DetailedLOCALOutput.
                OfficeOpenXml.ExcelPackage excel = new OfficeOpenXml.ExcelPackage(new System.IO.FileInfo(logdir + "\\LOCAL_detailed_output_" + string.Format("{0:yyyyMMdd-HHmmss-fff}", timing) + ".xlsx"));

                                // Summary is added first so that the sheet of constituent c can be
                                // addressed below as Worksheets[c + 2].
                                OfficeOpenXml.ExcelWorksheet ws = excel.Workbook.Worksheets.Add("Summary");

                if (debug)
                {
                    Console.Out.WriteLine("calculate LOCAL: ");
                }
                for (int a = 0; a < nspect.ns; a++)
                {
                    if (debug)
                    {
                        Console.Out.WriteLine("calculate LOCAL sample " + (a + 1));
                    }
                    timing = DateTime.Now;
                    text = text + "Start Probe " + (a + 1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n" + "read spectra from db" + "\n";

                    // Result line of this sample, e.g. "\n3/10\t" for the third of ten samples.
                    // One rounded prediction per predicted constituent is appended to it.
                    string sampleOutput = "\n" + (a + 1) + "/" + nspect.ns + "\t";

                    l_erg[a] = new float[nc][];
                    l_H[a] = new float[nc][];
                    l_nH[a] = new float[nc][];
                    l_Neighbor[a] = new string[nc][];

                    // The raw spectrum is kept unchanged in spectatemp, so every constituent
                    // starts again from the same measured values.
                    for (int i = 0; i < nspect.nw; i++)
                    {
                        spectatemp[i] = (float)nspect.l_spect[a, i];
                    }

                    // den is the database of the current constituent, den2 its series of repro
                    // standards, and den3 a float matrix of the repro spectra that is pretreated
                    // in place.
                    Spectra den = null;
                    Serie den2 = null;
                    float[,] den3 = null;

                    for (int c = 0; c < nc; c++)
                    {
                        if (debug)
                        {
                            Console.Out.WriteLine("calculate LOCAL nc " + (c + 1) + " " + nameeqa[c]);
                        }

                        timing = DateTime.Now;
                        // skip is handed unchanged to the PLShome fit below and is 2 only for the
                        // subtype "nPLS".
                        int skip = 0;
                        if (subtype[c] == "nPLS")
                        {
                            skip = 2;
                        }


                        text = text + "Start Merkmal " + (c + 1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n" + "only spectra with lab data from db" + "\n";

                        // Sheets are created while the first sample runs, and later samples reuse
                        // them. Each sample fills its own block of five columns starting at column
                        // 5·a+1, so sample a=2 uses columns 11 to 15.
                        if (excel.Workbook.Worksheets.Count < c + 2)
                        {
                            ws = excel.Workbook.Worksheets.Add((c + 1) + " " + nameeqa[c]);
                        }
                        else
                        {
                            ws = excel.Workbook.Worksheets[c + 2];
                        }
                        ws.Cells[1, a * 5 + 1].Value = "To predict:";
                        ws.Cells[1, a * 5 + 3].Value = "Ref:";
                        ws.Cells[2, a * 5 + 3].Value = "Pre:";
                        ws.Cells[3, a * 5 + 3].Value = "gH:";
                        ws.Cells[4, a * 5 + 3].Value = "nH:";
                        // Row 2 of the first column of each block names the sample, and rows 1 to
                        // 4 of the third column label the reference, prediction, gH and nH cells
                        // next to them.
                        ws.Cells[2, a * 5 + 1].Value = nspect.samplename;

                        // A fresh copy is needed because the standardisation, SpLine and
                        // pretreatment steps below replace specta for each constituent, and the
                        // loop over database spectra later reuses it as scratch space.
                        specta = new float[nspect.nw];
                        for (int f = 0; f < nspect.nw; f++)
                        {
                            specta[f] = spectatemp[f];
                        }
                        // erg and the four result arrays get one entry per factor up to
                        // FStopFactor[c].
                        erg = new float[FStopFactor[c]];
                        l_erg[a][c] = new float[FStopFactor[c]];
                        l_H[a][c] = new float[FStopFactor[c]];
                        l_nH[a][c] = new float[FStopFactor[c]];
                        l_Neighbor[a][c] = new string[FStopFactor[c]];

                        // Local copies of the spectrum's grid (start, end, increment, point count)
                        // and of dcj are reset for every constituent, so adjustments made for one
                        // constituent do not carry over to the next.
                        var sspectb = nspect.sw;
                        var sspectd = nspect.ew;
                        var sspecti = nspect.wi;
                        var spcNWs = nspect.nw;
                        int dcj = nw1[c];
                        if (debug)
                        {
                            Console.Out.WriteLine("spc:   " + spcNWs + "\t" + sspectb + "\t" + sspectd + "\t" + wis + "\t" + dcj + "\t" + preskip + "\t" + postskip);
                        }
                        if (debug)
                        {
                            Console.Out.WriteLine("model: " + nw[c] + "\t" + sw[c] + "\t" + ew[c] + "\t" + wi[c] + "\t" + dcj + "\t" + preskip + "\t" + postskip);
                        }
                        if (debug && std_flag[c])
                        {
                            Console.Out.WriteLine("STD:   " + nws + "\t" + sws + "\t" + ews + "\t" + wis + "\t" + preskip_STD + "\t" + postskip_STD);
                        }
                        if (debug)
                        {
                            Console.Out.WriteLine("specta:   " + specta[0] + " " + specta[1] + " " + specta[2] + " " + specta[3] + " " + specta[4] + " " + specta[5] + " ");
                        }

                        // With standardisation enabled, matchstdspc works on the raw spectrum and
                        // returns a replacement spectrum together with its new grid and dcj, and
                        // all of these replace the local values.
                        if (std_flag[c])
                        {
                            var answer = matchstdspc(spectatemp, nspect.sw, nspect.ew, nspect.wi, nspect.nw, c, spcNWs, sspectb, sspectd, sspecti, dcj);
                            specta = answer.specta;
                            spcNWs = answer.wave;
                            sspectb = answer.ssw;
                            sspectd = answer.sew;
                            sspecti = answer.swi;
                            dcj = answer.dcj;
                        }

                        // The spectrum is re-gridded only when its start, end or increment differs
                        // from the model's by 0.01 or more. A start of 1100.004 against a model
                        // start of 1100 with equal end and step passes unchanged. After SpLine the
                        // local grid equals the model's grid.
                        if (!(System.Math.Abs(sw[c] - sspectb) < 0.01
                            && System.Math.Abs(sspectd - ew[c]) < 0.01
                            && System.Math.Abs(sspecti - wi[c]) < 0.01))
                        {
                            var answer = SpLine(specta, sspectb, sspecti, spcNWs, sw[c], wi[c], nw[c], dcj);
                            specta = answer.specta;
                            dcj = answer.dcj;
                            spcNWs = nw[c];
                            sspectb = sw[c];
                            sspectd = ew[c];
                            sspecti = wi[c];
                        }

                        if (debug)
                        {
                            Console.Out.WriteLine("spc:   " + spcNWs + "\t" + sspectb + "\t" + sspectd + "\t" + sspecti + "\t" + dcj + "\t" + preskip + "\t" + postskip);
                        }
                        if (debug)
                        {
                            Console.Out.WriteLine("Model: " + nw[c] + "\t" + sw[c] + "\t" + ew[c] + "\t" + wi[c] + "\t" + dcj + "\t" + preskip + "\t" + postskip);
                        }
                        if (debug)
                        {
                            Console.Out.WriteLine("1  2");
                        }
                        // The database attached to this constituent supplies the candidate
                        // neighbour spectra and their lab values.
                        if (l_db[c] != null)
                        {
                            den = l_db[c];
                        }

                        bool preflag = false;
                        bool derflag = false;
                        if (debug)
                        {
                            Console.Out.WriteLine(den.fileid + " " + den.fileinfo);
                        }
                        // fileinfo records how the stored spectra were prepared. A
                        // "pretreated+reduced:" database must name the same Derivative[c] and
                        // rf[c] as the model, otherwise an exception is thrown. preflag then skips
                        // pretreating the database spectra, and derflag marks that they are
                        // already on the reduced rf grid.
                        if (den.fileinfo.StartsWith("pretreated+reduced:"))
                        {
                            preflag = true;
                            derflag = true;
                            if (den.fileinfo.Substring(20) != Derivative[c] + "-" + rf[c])
                            {
                                throw new Exception("Math treatment of pretreated DB '" + den.fileid + "' is: "
                                                    + den.fileinfo.Substring(20)
                                                    + "\r\n\r\nIt does not fit to model settings: "
                                                    + Derivative[c] + "-" + rf[c] + "\n\n");
                            }
                        }
                        else if (den.fileinfo.StartsWith("pretreated:"))
                        {
                            preflag = true;
                            derflag = false;
                            string curr_pre_file_treat = der[c, 0] + "," + der[c, 1] + "," + der[c, 2] + "," + der[c, 3] + "," + der[c, 4];
                            if (den.fileinfo.Substring(12) != curr_pre_file_treat)
                            {
                                throw new Exception("Math treatment of pretreated DB '" + den.fileid + "' is: "
                                                    + den.fileinfo.Substring(12)
                                                    + "\r\n\r\nIt does not fit to model settings: "
                                                    + der[c, 0] + "," + der[c, 1] + "," + der[c, 2] + "," + der[c, 3] + "," + der[c, 4] + "n\n");
                            }
                        }

                        // The repro series supplies standard spectra that are added to the PLS fit
                        // below. den3 is sized to hold them as floats.
                        if (rserie[c] != null)
                        {
                            den2 = rserie[c];
                            den3 = new float[den2.Ns, den2.Nw];
                        }
                        if (debug)
                        {
                            Console.Out.WriteLine("1");
                        }

                        // select
                        List<CVSample> processesList = new List<CVSample>();
                        int counter = 0;

                        // Finds the lab-value column of this constituent by exact name, and the
                        // last matching column wins. With no match, pe stays -1, so the
                        // constituent gets no prediction: its result entries stay 0 and nothing is
                        // appended to sampleOutput.
                        int pe = -1;
                        for (int i = 0; i < den.nc; i++)
                        {
                            if (nameeqa[c] == den.const_name[i])
                            {
                                pe = i;
                            }

                        }
                        if (pe != -1)
                        {
                            // Only database samples with a lab value above 0 become candidates.
                            // Position numbers them from 1 in database order.
                            for (int i = 0; i < den.ns; i++)
                            {
                                if (den.l_lab[i, pe] > 0)
                                {
                                    CVSample row = new CVSample();
                                    row.Name = den.l_samplename[i];
                                    row.ID = den.l_sampleid[i];
                                    row.Inn = new double[den.nw];
                                    for (int j = 0; j < den.nw; j++)
                                    {
                                        row.Inn[j] = den.l_spect[i, j];
                                    }
                                    row.Out = den.l_lab[i, pe];
                                    counter += 1;
                                    row.Position = counter;
                                    processesList.Add(row);
                                }
                            }
                            // The candidate spectra are copied into a matrix so that pretreatment
                            // can overwrite them row by row.
                            float[,] specarr = new float[counter, den.nw];
                            int[] attrarr = new int[spcNWs];

                            for (int i = 0; i < spcNWs; i++)
                            {
                                attrarr[i] = 0;
                            }

                            for (int j = 0; j < counter; j++)
                            {
                                for (int i = 0; i < den.nw; i++)
                                {
                                    specarr[j, i] = (float)processesList.ElementAt(j).Inn[i];
                                }
                            }
                            // Copies the repro spectra into den3 so they can be pretreated the
                            // same way as the candidates.
                            if (den2 != null)
                            {
                                for (int j = 0; j < den2.Ns; j++)
                                {
                                    for (int i = 0; i < den2.Nw; i++)
                                    {
                                        den3[j, i] = den2.samples[j].Spect[i];
                                    }
                                }
                            }
                            if (debug)
                            {
                                Console.Out.WriteLine("1");
                            }
                            // Labels for the candidate block of this sample. The selected samples
                            // are listed from row 7 below the header in row 6.
                            ws.Cells[4, 5 * a + 2].Value = "Max";
                            ws.Cells[5, 5 * a + 2].Value = "Min";
                            ws.Cells[6, 5 * a + 1].Value = "Selected samples:";
                            ws.Cells[6, 5 * a + 2].Value = "ID:";
                            ws.Cells[6, 5 * a + 3].Value = "Value:";
                            ws.Cells[6, 5 * a + 4].Value = "Correl:";

                            text = text + " " + (c + 1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n" + "math treatment spectra" + "\n";

                            if (debug)
                            {
                                Console.Out.WriteLine("specta:   " + specta[0] + " " + specta[1] + " " + specta[2] + " " + specta[3] + " " + specta[4] + " " + specta[5] + " ");
                            }
                            if (debug)
                            {
                                Console.Out.WriteLine("pretreat:   " + scatt[c] + " " + der[c, 0] + " " + der[c, 1] + " " + der[c, 2] + " " + der[c, 3] + " " + der[c, 4] + " " + signal[c] + " " + mscmean[c] + " " + emscmean[c] + " " + dcj + " ");
                            }

                            // The test spectrum is pretreated once with this constituent's
                            // scatter, derivative and mean settings, over spcNWs points.
                            ispecta = pretreat(specta, 1, spcNWs, scatt[c], der[c, 0], der[c, 1], der[c, 2], der[c, 3], der[c, 4], signal[c], mscmean[c], emscmean[c], dcj);
                            if (debug)
                            {
                                Console.Out.WriteLine("2");
                            }

                            // Database spectra not stored pretreated get the same pretreatment as
                            // the test spectrum. specta serves as the input buffer here, so from
                            // now on it no longer holds the test spectrum, and only the first
                            // spcNWs values are written back.
                            if (preflag == false)
                            {
                                for (int j = 0; j < counter; j++)
                                {
                                    for (int i = 0; i < den.nw; i++)
                                    {
                                        specta[i] = (float)specarr[j, i];
                                    }
                                    spectb = pretreat(specta, 1, den.nw, scatt[c], der[c, 0], der[c, 1], der[c, 2], der[c, 3], der[c, 4], signal[c], mscmean[c], emscmean[c], dcj);
                                    for (int i = 0; i < spcNWs; i++)
                                    {
                                        specarr[j, i] = spectb[i];
                                    }
                                }
                            }
                            // Repro spectra are pretreated whatever preflag says, because the
                            // series is never stored pretreated here.
                            if (den2 != null)
                            {
                                for (int j = 0; j < den2.Ns; j++)
                                {
                                    for (int i = 0; i < den2.Nw; i++)
                                    {
                                        specta[i] = (float)den3[j, i];
                                    }
                                    spectb = pretreat(specta, 1, den2.Nw, scatt[c], der[c, 0], der[c, 1], der[c, 2], der[c, 3], der[c, 4], signal[c], mscmean[c], emscmean[c], dcj);
                                    for (int i = 0; i < spcNWs; i++)
                                    {
                                        den3[j, i] = spectb[i];
                                    }
                                }
                            }

                            // calculate calibration spectrum length with resolution factor
                            int cp = 0;
                            // In C# (k - preoffset) % rf is negative below preoffset, so those
                            // points never count. With nw=100, preoffset=2, rf=3 and postoffset=4,
                            // the points k=2,5,…,95 give cp=32.
                            for (int k = 0; k < nw[c]; k++)
                            {
                                if ((k - preoffset) % rf[c] == 0 && k < nw[c] - postoffset)
                                {
                                    cp += 1;
                                }
                            }

                            // calculate test spectrum length with resolution and frequency range
                            int cm = 0;
                            // Same grid as cp, but a point counts only if its wavelength sspectb +
                            // k·sspecti lies in [range0, range5] and not strictly inside either
                            // gap (range1, range2) or (range3, range4). With sspectb=1100 and
                            // sspecti=2, point k=50 sits at 1200.
                            for (int k = preoffset; k < nw[c]; k++)
                            {
                                if ((k - preoffset) % rf[c] == 0 && k < nw[c] - postoffset && sspectb + k * sspecti >= range[c][0] && sspectb + k * sspecti <= range[c][5])
                                {
                                    if (!(sspectb + k * sspecti > range[c][1] && sspectb + k * sspecti < range[c][2])
                                        && !(sspectb + k * sspecti > range[c][3] && sspectb + k * sspecti < range[c][4]))
                                    {
                                        cm += 1;
                                    }
                                }
                            }
                            if (debug)
                            {
                                Console.Out.WriteLine("ablspect:   " + ispecta[0] + " " + ispecta[1] + " " + ispecta[2] + " " + ispecta[3] + " " + ispecta[4] + " " + ispecta[5] + " ");
                            }


                            if (debug)
                            {
                                for (int i = 0; i < 10; i++)
                                {
                                    Console.Out.Write((i + 1) + "\t");
                                }
                            }
                            // Test spectrum reduced to the cp points of the calibration grid,
                            // taken at index i·rf + preoffset; in the example above these are
                            // indices 2, 5, …, 95.
                            var spectb2 = new float[cp];

                            // resolution factor on cali sample spectrum
                            for (int i = 0; i < cp; i++)
                            {
                                spectb2[i] = ispecta[i * rf[c] + preoffset];
                            }

                            if (debug)
                            {
                                Console.Out.WriteLine("specta:   " + specta[0] + " " + specta[1] + " " + specta[2] + " " + specta[3] + " " + specta[4] + " " + specta[5] + " ");
                            }
                            if (debug)
                            {
                                Console.Out.WriteLine("1");
                            }
                            // Test spectrum limited to the cm in-range points, in the same order
                            // that Inn2 uses below, so the similarity measure compares matching
                            // wavelengths.
                            float[] spectab = new float[cm];

                            // resolution and frequency range factor on test sample spectrum
                            int u = 0;
                            for (int k = preoffset; k < nw[c]; k++)
                            {
                                if ((k - preoffset) % rf[c] == 0 && k < nw[c] - postoffset && sspectb + k * sspecti >= range[c][0] && sspectb + k * sspecti <= range[c][5])
                                {
                                    if (!(sspectb + k * sspecti > range[c][1] && sspectb + k * sspecti < range[c][2])
                                        && !(sspectb + k * sspecti > range[c][3] && sspectb + k * sspecti < range[c][4]))
                                    {
                                        spectab[u] = ispecta[k];
                                        u++;
                                    }
                                }
                            }

                            if (debug)
                            {
                                Console.Out.WriteLine("spectab:   " + spectab[0] + " " + spectab[1] + " " + spectab[2] + " " + spectab[3] + " " + spectab[4] + " " + spectab[5] + " ");
                            }

                            // From here on ispecta holds the reduced cp-point spectrum that
                            // becomes the PLS input of the test sample. ablspecta receives it only
                            // in debug mode.
                            ispecta = spectb2;
                            if (debug)
                            {
                                ablspecta = spectb2;
                            }

                            if (debug)
                            {
                                Console.Out.WriteLine("1 " + derflag.ToString() + " " + preflag.ToString());
                            }

                            if (debug)
                            {
                                Console.Out.WriteLine("2 ccount " + cp + " " + cm + "");
                            }
                            if (debug)
                            {
                                Console.Out.WriteLine("3 nw " + nw[c] + " " + den.nw + "");
                            }

                            // calculate correlation coefficient/euclidean distance of each database sample
                            for (int j = 0; j < processesList.Count; j++)
                            {
                                // Inn is replaced by a cp-point PLS row and Inn2 by the cm
                                // in-range points used for similarity.
                                var jti = processesList.ElementAt(j);
                                jti.Inn = new double[cp];
                                jti.Inn2 = new double[cm];
                                // On a full-grid database, column i·rf + preoffset holds grid
                                // point i. Points whose wavelength lies outside [range0, range5]
                                // or inside a gap are set to 0.
                                if (!derflag) // no derivative in database, but de-application
                                {
                                    for (int i = 0; i < cp; i++)
                                    {
                                        jti.Inn[i] = specarr[j, i * rf[c] + preoffset];
                                        // interpolate value with extrapolate set to point  at ew if value outside  or smooth the range to ew
                                        if (sspectb + (i * rf[c] + preoffset) * sspecti < range[c][0] // outside min
                                            || sspectb + (i * rf[c] + preoffset) * sspecti > range[c][5] // outsie max
                                            || (sspectb + (i * rf[c] + preoffset) * sspecti > range[c][1] && sspectb + (i * rf[c] + preoffset) * sspecti < range[c][2])
                                            || (sspectb + (i * rf[c] + preoffset) * sspecti > range[c][3] && sspectb + (i * rf[c] + preoffset) * sspecti < range[c][4]))
                                        // max and min ..
                                        {
                                            jti.Inn[i] = 0;
                                        }
                                    }
                                }
                                else  // treatment is done...
                                {
                                    // On a reduced database, column i already holds grid point
                                    // i·rf + preoffset. The same range test zeroes the excluded
                                    // points.
                                    for (int i = 0; i < cp; i++)
                                    {
                                        jti.Inn[i] = specarr[j, i];
                                        if (sspectb + (i * rf[c] + preoffset) * sspecti < range[c][0] // outside min
                                            || sspectb + (i * rf[c] + preoffset) * sspecti > range[c][5] // outsie max
                                            || (sspectb + (i * rf[c] + preoffset) * sspecti > range[c][1] && sspectb + (i * rf[c] + preoffset) * sspecti < range[c][2])
                                            || (sspectb + (i * rf[c] + preoffset) * sspecti > range[c][3] && sspectb + (i * rf[c] + preoffset) * sspecti < range[c][4]))
                                        // max and min ..
                                        {
                                            jti.Inn[i] = 0;
                                        }
                                    }
                                }

                                // ma counts the points copied into Inn2. Both branches apply the
                                // same tests as the cm count, so ma matches the length of spectab.
                                int ma = 0;
                                if (!derflag)
                                {
                                    // On a full-grid database the column index is the grid index k
                                    // itself.
                                    for (int k = preoffset; k < nw[c]; k++)    // before preoffset...
                                    {
                                        if ((k - preoffset) % rf[c] == 0 && k < nw[c] - postoffset && sspectb + k * sspecti >= range[c][0] && sspectb + k * sspecti <= range[c][5])
                                        {
                                            if (!(sspectb + k * sspecti > range[c][1] && sspectb + k * sspecti < range[c][2])
                                               && !(sspectb + k * sspecti > range[c][3] && sspectb + k * sspecti < range[c][4]))
                                            {
                                                jti.Inn2[ma] = specarr[j, k];
                                                ma += 1;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A reduced database stores grid point k*rf + preoffset in column
                                    // k, so the stored points below nw - postoffset are tested
                                    // against the range limits, the same points that spectab holds.
                                    for (int k = 0; k * rf[c] + preoffset < nw[c] - postoffset; k++)    // before preoffset...
                                    {
                                        if (sspectb + (k * rf[c] + preoffset) * sspecti >= range[c][0]
                                            && sspectb + (k * rf[c] + preoffset) * sspecti <= range[c][5])
                                        {
                                            if (!(sspectb + (k * rf[c] + preoffset) * sspecti > range[c][1] && sspectb + (k * rf[c] + preoffset) * sspecti < range[c][2])
                                                && !(sspectb + (k * rf[c] + preoffset) * sspecti > range[c][3] && sspectb + (k * rf[c] + preoffset) * sspecti < range[c][4]))
                                            {
                                                jti.Inn2[ma] = specarr[j, k];
                                                ma += 1;
                                            }
                                        }
                                    }
                                }


                                // correlation/distance of both spectra separetaly
                                if (SelectionRule[c] == 0)
                                {
                                    processesList[j].Pre = Correlation(processesList[j].Inn2, spectab);
                                }
                                else if (SelectionRule[c] == 1)
                                {
                                    double sum = 0;
                                    for (int k = 0; k < ma; k++)
                                    {
                                        sum += (processesList[j].Inn2[k] - spectab[k]) * (processesList[j].Inn2[k] - spectab[k]);
                                    }
                                    processesList[j].Pre = sum;
                                }

                            }
                            text = text + " " + (c + 1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n" + "select spectra" + "\n";

                            if (debug)
                            {
                                Console.Out.WriteLine("2 " + SelectionRule[c]);
                            }
                            // sort by correlation and take best ones
                            var des = processesList.OrderByDescending(o => o.Pre).ToList();
                            if (SelectionRule[c] == 0)
                            {
                                // Only the first entry is dropped, and only when its correlation
                                // is within 1e-6 of 1, that is, an effectively identical spectrum.
                                if (Math.Abs(des[0].Pre - 1) < 0.000001)
                                {
                                    des.RemoveAt(0);
                                }
                            }
                            else if (SelectionRule[c] == 1)
                            {
                                des = processesList.OrderBy(o => o.Pre).ToList();
                                // For the distance rule, the first entry is dropped when its
                                // distance is below 1e-6.
                                if (Math.Abs(des[0].Pre) < 0.000001)
                                {
                                    des.RemoveAt(0);
                                }
                            }
                            // Only the NoSamples[c] nearest samples are kept; with fewer usable
                            // database samples the loops below take the ones there are.
                            if (des.Count > NoSamples[c])
                            {
                                des.RemoveRange(NoSamples[c], des.Count - NoSamples[c]); // remove all samples from NoSamples[c] position
                            }

                            if (debug)
                            {
                                Console.Out.WriteLine("spectab:   " + spectab[0] + " " + spectab[1] + " " + spectab[2] + " " + spectab[3] + " " + spectab[4] + " " + spectab[5] + " ");
                            }
                            if (debug)
                            {
                                Console.Out.WriteLine("selected:   " + processesList.Count + " " + des.Count + " ");
                            }
                            if (debug)
                            {
                                Console.Out.WriteLine("selected:   " + des[0].Name + " " + des[1].Name);
                            }

                            double[][] sampleIn = new double[NoSamples[c]][];
                            double[][] sampleOut = new double[NoSamples[c]][];
                            double[][] repsampleIn = null;
                            double[][] repsampleOut = null;

                            // Rows 7 onwards list each kept neighbour with name, ID, lab value (3
                            // decimals) and similarity score (5 decimals); with NoSamples 30 these
                            // are rows 7 to 36. The outlier passes rebuild the arrays filled here.
                            for (int i = 0; i < des.Count; i++)
                            {
                                sampleIn[i] = des.ElementAt(i).Inn;
                                sampleOut[i] = new double[1];
                                sampleOut[i][0] = des.ElementAt(i).Out;

                                ws.Cells[i + 7, 5 * a + 1].Value = des.ElementAt(i).Name;
                                ws.Cells[i + 7, 5 * a + 2].Value = des.ElementAt(i).ID;
                                ws.Cells[i + 7, 5 * a + 3].Value = Math.Round(des.ElementAt(i).Out, 3);
                                ws.Cells[i + 7, 5 * a + 4].Value = Math.Round(des.ElementAt(i).Pre, 5);
                            }

                            // calculate repro-standards spectrum length with resolution factor and build repsamples

                            if (den2 != null)
                            {
                                // Repro rows are reduced to the same cp points as the calibration
                                // rows, with the same out-of-range zeroing and a target value of
                                // 0.
                                repsampleIn = new double[den2.Ns][];
                                repsampleOut = new double[den2.Ns][];
                                for (int k = 0; k < den2.Ns; k++)
                                {
                                    repsampleIn[k] = new double[cp];
                                    repsampleOut[k] = new double[1];

                                    for (int i = 0; i < cp; i++)
                                    {
                                        repsampleIn[k][i] = den3[k, i * rf[c] + preoffset];
                                        // interpolate value with extrapolate set to point  at ew if value outside  or smooth the range to ew
                                        if (sspectb + (i * rf[c] + preoffset) * sspecti < range[c][0] // outside min
                                            || sspectb + (i * rf[c] + preoffset) * sspecti > range[c][5] // outsie max
                                            || (sspectb + (i * rf[c] + preoffset) * sspecti > range[c][1] && sspectb + (i * rf[c] + preoffset) * sspecti < range[c][2])
                                            || (sspectb + (i * rf[c] + preoffset) * sspecti > range[c][3] && sspectb + (i * rf[c] + preoffset) * sspecti < range[c][4]))
                                        // max and min ..
                                        {
                                            repsampleIn[k][i] = 0;
                                        }
                                    }
                                    repsampleOut[k][0] = 0;
                                }


                                // one out set for multiple entries
                                HashSet<string> names = new HashSet<string>();
                                // The names group the repro spectra of the same standard, and the
                                // HashSet keeps each name once.
                                for (int i = 0; i < den2.samples.Count; i++)
                                {
                                    names.Add(den2.samples[i].Name);
                                }
                                // Each group's mean spectrum is subtracted from its members.
                                // Values 1.0, 1.2 and 1.4 at one point become -0.2, 0 and 0.2, and
                                // a name with a single spectrum becomes a row of zeros. Paired
                                // with target 0, these rows ask the regression to map
                                // within-standard differences to no change in the prediction.
                                for (int i = 0; i < names.Count; i++)
                                {
                                    double[] mean = new double[cp];
                                    int count = 0;

                                    // calculate mean
                                    for (int j = 0; j < repsampleIn.GetLength(0); j++)
                                    {
                                        if (names.ElementAt(i) == den2.samples[j].Name)
                                        {
                                            for (int l = 0; l < cp; l++)
                                            {
                                                mean[l] += repsampleIn[j][l];
                                            }
                                            count++;
                                        }
                                    }
                                    for (int l = 0; l < cp; l++)
                                    {
                                        mean[l] /= count;
                                    }

                                    // subtract mean from spectrum
                                    for (int j = 0; j < repsampleIn.GetLength(0); j++)
                                    {
                                        if (names.ElementAt(i) == den2.samples[j].Name)
                                        {
                                            for (int l = 0; l < cp; l++)
                                            {
                                                repsampleIn[j][l] -= mean[l];
                                            }
                                        }
                                    }
                                }
                            }

                            //outlier detection
                            int remsam = 0;
                            if (debug)
                            {
                                Console.Out.WriteLine("2");
                            }
                            // Runs at most OutlierPasses+1 passes, e.g. 3 for OutlierPasses=2. The
                            // last pass never tests for outliers, so the loop always ends through
                            // the break below, after the final tables are written.
                            for (int outloop = 0; outloop < OutlierPasses[c] + 1; outloop++)
                            {
                                if (debug)
                                {
                                    Console.Out.WriteLine("3");
                                }
                                text = text + "outlier " + (outloop + 1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n";
                                bool foundOutlier = false;
                                // Both branches take up to NoSamples of the current neighbours.
                                // Since outliers are removed from des, a pass after 3 removals
                                // from 30 fits 27 samples.
                                if (outloop == 0)
                                {
                                    counter = Math.Min(NoSamples[c], des.Count);
                                }
                                else  // are remaining entries enough
                                {
                                    counter = Math.Min(NoSamples[c], des.Count);
                                }

                                // initialize index variables for (non-) outliers

                                List<int> outliersIndexList = new List<int>();

                                // The test spectrum as a single input row for Transform and
                                // getHValues.
                                double[][] input = new double[1][];
                                input[0] = new double[cp];

                                // calculate correlation coefficient/euclidean distance of each database sample
                                sampleIn = new double[counter][];
                                sampleOut = new double[counter][];

                                // The rows are rebuilt from des in each pass, so removed outliers
                                // drop out and row j always matches des[j].
                                for (int j = 0; j < counter; j++)       // Re-Enter samples for few iterations...
                                {
                                    sampleIn[j] = new double[cp];
                                    for (int i = 0; i < cp; i++)
                                    {
                                        sampleIn[j][i] = (double)des.ElementAt(j).Inn[i];
                                    }
                                    sampleOut[j] = new double[1];
                                    sampleOut[j][0] = des.ElementAt(j).Out;
                                }

                                // specta

                                for (int i = 0; i < cp; i++)
                                {
                                    input[0][i] = ispecta[i];
                                }
                                double[][] output2 = new double[1][];
                                output2[0] = new double[1];
                                double[] spec_mean2 = null;
                                double lab_mean2 = 0;
                                // meanCenter returns the centred rows together with the spectrum
                                // and lab means. lab_mean2 is added back to every prediction
                                // later.
                                CVGroups cval2 = meanCenter(sampleIn, sampleOut, spec_mean2, lab_mean2, cp);

                                sampleIn = cval2.inputs3;
                                sampleOut = cval2.outputs3;
                                spec_mean2 = cval2.spec_mean3;
                                lab_mean2 = cval2.lab_mean3;

                                // inputs2 and outputs2 keep only the centred calibration rows.
                                // Predictions, square loss and gH are computed on them, so repro
                                // rows never enter the SEC or the outlier tests.
                                double[][] inputs2 = sampleIn;
                                double[][] outputs2 = sampleOut;

                                // The combined arrays hold the calibration rows first and the
                                // repro rows after them, and they are used only for the PLS fit.
                                if (den2 != null)
                                {
                                    // build new arrays
                                    double[][] arr1 = new double[den2.Ns + sampleIn.GetLength(0)][];
                                    double[][] arr2 = new double[den2.Ns + sampleIn.GetLength(0)][];
                                    string[] repflag = new string[den2.Ns + sampleIn.GetLength(0)];

                                    // fill arr1+2 with sample in+out
                                    for (int j = 0; j < sampleIn.GetLength(0); j++)
                                    {
                                        arr1[j] = new double[cp];
                                        arr2[j] = new double[1];
                                        for (int i = 0; i < cp; i++)
                                        {
                                            arr1[j][i] = sampleIn[j][i];
                                        }
                                        arr2[j][0] = sampleOut[j][0];
                                    }

                                    for (int j = 0; j < den2.Ns; j++)
                                    {
                                        arr1[j + sampleIn.GetLength(0)] = new double[cp];
                                        arr2[j + sampleIn.GetLength(0)] = new double[1];
                                        for (int i = 0; i < cp; i++)
                                        {
                                            // Repro rows are scaled by rfactor and by
                                            // sqrt((n-11)/(m-1)): with n=30 calibration rows and
                                            // m=5 standards, sqrt(19/4) = 2.18. With n below 11
                                            // the factor is NaN, with m=1 infinite.
                                            arr1[j + sampleIn.GetLength(0)][i] = repsampleIn[j][i] * rfactor[c] * Math.Sqrt((double)(sampleIn.GetLength(0) - 10 - 1) / (repsampleIn.GetLength(0) - 1));
                                        }
                                        arr2[j + sampleIn.GetLength(0)][0] = repsampleOut[j][0];
                                        repflag[j + sampleIn.GetLength(0)] = "Rep";
                                    }

                                    // From here sampleIn and sampleOut include the repro rows.
                                    sampleIn = arr1;
                                    sampleOut = arr2;



                                }

                                text = text + "PLS " + (c + 1) + ": " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n";
                                var pls = new PartialLeastSquaresAnalysis(AnalysisMethod.Center, PartialLeastSquaresAlgorithm.NIPALS);
                                {
                                    pls.Algorithm = PartialLeastSquaresAlgorithm.SIMPLS;
                                }
                                pls.NumberOfLatentFactors = FStopFactor[c];
                                PLShome fm = null;

                                // holder of predicted spectra values
                                double[][] predArray = new double[inputs2.GetLength(0)][];
                                for (int i = 0; i < inputs2.GetLength(0); i++)
                                {
                                    predArray[i] = new double[FStopFactor[c]];
                                }
                                HValues gA = new HValues();
                                HValues nA = new HValues();

                                meanCenter(input, output2, spec_mean2, lab_mean2, cp);

                                double cross3 = 0;

                                // PLShome is fitted with FStopFactor[c] factors on the calibration
                                // rows plus any repro rows.
                                fm = new PLShome(sampleIn, sampleOut, FStopFactor[c], skip);

                                // For each factor index i, the calibration rows and the test row
                                // are predicted. The calibration predictions stay centred and are
                                // compared with the centred outputs2, while the test prediction
                                // gets lab_mean2 added back.
                                for (int i = 0; i < FStopFactor[c]; i++)
                                {
                                    double[][] input3a = fm.Transform(inputs2, i);
                                    for (int j = 0; j < inputs2.GetLength(0); j++)
                                    {
                                        predArray[j][i] = input3a[j][0];
                                    }
                                    double crp = new SquareLoss(outputs2).Loss(input3a);

                                    // Square loss is summed only for factor indices FStartFactor-1
                                    // through FStopFactor-1. FStart=3 and FStop=8 sum six values,
                                    // which are divided by 6 further down.
                                    if (i >= FStartFactor[c] - 1 && i < FStopFactor[c])
                                    {
                                        cross3 += crp;
                                    }

                                    double[][] input1a = fm.Transform(input, i);

                                    l_erg[a][c][i] = (float)(input1a[0][0] + lab_mean2);
                                }

                                // calculate distance to center and to (N-1 dim.) neighbor
                                nA = getHValues(fm, input, inputs2, FStopFactor[c], FStartFactor[c]);
                                // gA holds gH of each calibration row, and nA holds gH and nH of
                                // the test sample relative to the calibration rows.
                                gA = getHValues(fm, inputs2, FStopFactor[c], FStartFactor[c]);


                                double jj = 0;
                                // The reported prediction is the mean over StartFactor to
                                // StopFactor, a range separate from FStart/FStop. StartFactor=4
                                // and StopFactor=6 average indices 3, 4 and 5. It overwrites entry
                                // 0, and l_erg must have at least StopFactor[c] entries.
                                for (int i = StartFactor[c] - 1; i < StopFactor[c]; i++)
                                {
                                    jj += l_erg[a][c][i];
                                }
                                l_erg[a][c][0] = (float)(jj / (StopFactor[c] - StartFactor[c] + 1));
                                // Prediction of target sample (without and after correction)
                                l_erg[a][c][0] = l_erg[a][c][0] * slope[c] - eqa_mean[c] * (slope[c] - 1);
                                // The slope step rotates the value about eqa_mean before the bias
                                // is added. A mean prediction of 10 with slope 1.1 and eqa_mean 8
                                // gives 11 − 0.8 = 10.2, and bias −0.2 then gives 10.0. Each pass
                                // overwrites this, so the last pass's value stays.
                                l_erg[a][c][0] = l_erg[a][c][0] + (bias[c]);


                                ws.Cells[2, 5 * a + 4].Value = Math.Round(l_erg[a][c][0], 3);
                                // H values of the test sample are taken at the StartFactor index.
                                // des[0] is the most similar remaining neighbour, because removals
                                // keep the sort order.
                                l_H[a][c][0] = (float)nA.gHs[0][StartFactor[c] - 1];
                                ws.Cells[3, 5 * a + 4].Value = Math.Round(l_H[a][c][0], 2);
                                l_nH[a][c][0] = (float)nA.nHs[0][StartFactor[c] - 1];
                                l_Neighbor[a][c][0] = des[0].Name;
                                ws.Cells[4, 5 * a + 4].Value = Math.Round(l_nH[a][c][0], 2);
                                // Mean square loss over the FStart to FStop factors; its square
                                // root is written as SEC and scales the residual test.
                                cross3 = cross3 / (FStopFactor[c] - FStartFactor[c] + 1);


                                // Pre changes here from the similarity score to the sample's own
                                // fitted value in lab units, averaged over FStart to FStop. gH is
                                // taken at the FStartFactor index.
                                for (int i = 0; i < predArray.GetLength(0); i++)
                                {
                                    jj = 0;
                                    for (int j = FStartFactor[c] - 1; j < FStopFactor[c]; j++)
                                    {
                                        jj += predArray[i][j];
                                    }
                                    des.ElementAt(i).Pre = jj / (FStopFactor[c] - FStartFactor[c] + 1) + lab_mean2;
                                    des.ElementAt(i).gH = (gA.gHs[i][FStartFactor[c] - 1]);
                                }



                                // Outliers are searched only in passes before the last one.
                                if (outloop < OutlierPasses[c])
                                {
                                    // outlier detection
                                    for (int i = 0; i < counter; i++)
                                    {
                                        // A sample is an outlier when its residual divided by
                                        // sqrt(cross3) exceeds TOutlier, e.g. 0.7 / sqrt(0.04) =
                                        // 3.5 > 3, or else when its gH exceeds HOutlier. It is
                                        // listed once even when both hold.
                                        if (Math.Abs(des.ElementAt(i).Out - des.ElementAt(i).Pre) / Math.Sqrt(cross3) > TOutlier[c])
                                        {
                                            outliersIndexList.Add(i);
                                            foundOutlier = true;
                                        }
                                        else if (des.ElementAt(i).gH > HOutlier[c])
                                        {
                                            outliersIndexList.Add(i);
                                            foundOutlier = true;
                                        }
                                    }

                                    // remove outliers
                                    outliersIndexList.Sort();

                                    // Indices are removed from the highest down, so the earlier
                                    // indices still point at the right entries.
                                    for (int i = outliersIndexList.Count - 1; i > -1; i--)
                                    {
                                        int outlierPos = outliersIndexList.ElementAt(i) + 1;
                                        // Each pass lists its outliers from row 17 + NoSamples +
                                        // remsam + outloop on. With NoSamples 30 the first pass
                                        // starts at row 47 under the header in row 46, and after
                                        // two removals the second pass starts at row 50, leaving
                                        // one empty row.
                                        ws.Cells[i + 17 + NoSamples[c] + remsam + outloop, 5 * a + 1].Value = des.ElementAt(outlierPos - 1).Name;
                                        ws.Cells[i + 17 + NoSamples[c] + remsam + outloop, 5 * a + 2].Value = Math.Round(des.ElementAt(outlierPos - 1).Out, 3);
                                        ws.Cells[i + 17 + NoSamples[c] + remsam + outloop, 5 * a + 3].Value = Math.Round(des.ElementAt(outlierPos - 1).Out - des.ElementAt(outlierPos - 1).Pre, 3);
                                        ws.Cells[i + 17 + NoSamples[c] + remsam + outloop, 5 * a + 4].Value = Math.Round(des.ElementAt(outlierPos - 1).gH, 2);
                                        des.RemoveAt(outlierPos - 1);
                                        ws.Cells[16 + NoSamples[c], 5 * a + 1].Value = "Outlier samples:";
                                        ws.Cells[16 + NoSamples[c], 5 * a + 2].Value = "Value:";
                                        ws.Cells[16 + NoSamples[c], 5 * a + 3].Value = "Diff:";
                                        ws.Cells[16 + NoSamples[c], 5 * a + 4].Value = "gH:";
                                    }
                                    // remsam counts all samples removed so far and shifts the next
                                    // pass's list down.
                                    remsam += outliersIndexList.Count;
                                }


                                // Pass table from row 9 + NoSamples: one row per pass with its
                                // number, SEC and outlier count.
                                ws.Cells[9 + NoSamples[c], 5 * a + 2].Value = "Outl Pass";
                                ws.Cells[9 + NoSamples[c], 5 * a + 3].Value = "SEC";
                                ws.Cells[9 + NoSamples[c], 5 * a + 4].Value = "no.";
                                ws.Cells[10 + outloop + NoSamples[c], 5 * a + 2].Value = (outloop + 1);
                                ws.Cells[10 + outloop + NoSamples[c], 5 * a + 3].Value = Math.Round(Math.Sqrt(cross3), 3);
                                ws.Cells[10 + outloop + NoSamples[c], 5 * a + 4].Value = outliersIndexList.Count;
                                // A pass without outliers, which always includes the last pass, is
                                // marked "final". The count of fitted samples goes one row below,
                                // the per-factor table is written, and the loop ends.
                                if (!foundOutlier)
                                {
                                    ws.Cells[10 + outloop + NoSamples[c], 5 * a + 2].Value = "final";
                                    ws.Cells[10 + outloop + NoSamples[c] + 1, 5 * a + 4].Value = counter;
                                    ws.Cells[17 + NoSamples[c] + 20, 5 * a + 2].Value = "Factor: ";
                                    ws.Cells[17 + NoSamples[c] + 20, 5 * a + 3].Value = "Pred: ";
                                    ws.Cells[17 + NoSamples[c] + 20, 5 * a + 4].Value = "gH: ";
                                    ws.Cells[17 + NoSamples[c] + 20, 5 * a + 5].Value = "nH: ";
                                    // Starts at index 1 because entry 0 now holds the averaged,
                                    // corrected prediction. The rows run from 39 + NoSamples
                                    // onwards with factor numbers 2 to StopFactor, each with the
                                    // prediction and the test sample's gH and nH.
                                    for (int i = 1; i < StopFactor[c]; i++)
                                    {
                                        ws.Cells[i + 18 + NoSamples[c] + 20, 5 * a + 2].Value = i + 1;
                                        ws.Cells[i + 18 + NoSamples[c] + 20, 5 * a + 3].Value = Math.Round((double)l_erg[a][c][i], 2);
                                        ws.Cells[i + 18 + NoSamples[c] + 20, 5 * a + 4].Value = Math.Round(nA.gHs[0][i], 2);
                                        ws.Cells[i + 18 + NoSamples[c] + 20, 5 * a + 5].Value = Math.Round(nA.nHs[0][i], 2);
                                    }
                                    break;

                                }
                            }
                            // The final prediction, rounded to 3 decimals, is appended to this
                            // sample's result line after a tab.
                            sampleOutput = sampleOutput + "\t" + Math.Round(l_erg[a][c][0], 3).ToString();
                        }
                    }
                    // The line reaches the progress handler through the woutput field; the
                    // progress call itself always reports 0.
                    woutput = sampleOutput;
                    (sender as BackgroundWorker).ReportProgress(0, 0);
                    sampleOutput = "";
                    // On a stop request, the workbook is still saved when detailed output is on,
                    // and the method returns without setting e.Result.
                    if (running == false)
                    {
                        if (b_DetailedLOCALOutput)
                        {
                            excel.Save();
                        }
                        return;
                    }
                }
                // Reached only when every sample finished; the timing log becomes the worker's
                // result.
                e.Result = text;
                if (b_DetailedLOCALOutput)
                {
                    excel.Save();
                }
            }
            catch (Exception ex)
            {
                // The exception is only printed, so the BackgroundWorker completes without
                // reporting an error.
                Console.Out.WriteLine(ex.ToString() + "\n" + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }
}
