/*
 * Runs a background prediction that, for each row of the input Spectra and each feature, estimates
 * a value with a local PLS model built from the database samples whose spectra correlate best with
 * that row. Each row is first brought onto the feature's grid by optional standardisation, spline
 * resampling or trimming. It is then pretreated together with the database and any replicate
 * series, and reduced to the vectors used for the correlation ranking and the PLS fit. Outlier
 * passes refit the model after dropping references with large residuals or H values. Results go to
 * the shared l_erg, l_H, l_nH and l_Neighbor arrays, to a timing log returned as e.Result, and to
 * an optional Excel workbook with one sheet per feature.
 */
using System;
using Accord.Statistics.Analysis;
using OfficeOpenXml;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.IO;
using Accord.Statistics.Models.Regression.Linear;
using Accord.Math.Optimization.Losses;

namespace Scanner
{
    public partial class PredictionNew
    {
        /// <summary>
        /// DoWork handler: e.Argument must be a Spectra, and sender must be the BackgroundWorker
        /// because progress is reported through it after each row. The result arrays, preskip,
        /// postskip, woutput and running are instance fields written here; the per-feature settings
        /// (grids, pretreatment, factor ranges, outlier limits, databases) are read as arrays
        /// indexed by loop.
        /// </summary>
        private void worker41_DoWork(object sender, DoWorkEventArgs e)
        {
            // Any failure, including the configuration mismatches thrown below, ends the whole run
            // in the catch at the bottom, which shows the exception text; rows finished before
            // that keep their results in the shared arrays.
            try
            {
                // The check after each row stops the loop once running has been cleared, so
                // clearing it cancels between rows, never in the middle of one.
                this.running = true;
                Spectra param = (Spectra)e.Argument;

                // All four buffers have param.nw entries; workSpectrum is later reused as scratch
                // space for each database and replicate spectrum during pretreatment, so it holds
                // the aligned unknown only until pretreat has run on it.
                float[] workSpectrum = new float[param.nw];
                float[] pretreated = new float[param.nw];
                float[] spectrum = new float[param.nw];
                float[] unknown = new float[param.nw];

                // Results are jagged as [row][feature][factor]: slot fact holds the prediction
                // with fact + 1 PLS factors until the averaged, slope- and bias-corrected result
                // overwrites slot 0; l_H, l_nH and l_Neighbor fill only slot 0.
                this.l_erg = new float[param.ns][][];
                this.l_H = new float[param.ns][][];
                this.l_nH = new float[param.ns][][];
                this.l_Neighbor = new string[param.ns][][];

                // The log timestamps keep only minutes, seconds and hundredths, so entries show
                // progress within an hour but carry no hour or date.
                string m_log = "Start 0: " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n";

                // The workbook path is relative to the working directory and stamped to the
                // millisecond, giving a new file per run; it is saved only when
                // b_DetailedLOCALOutput is set, on normal completion or on cancellation.
                var pck_out = new FileInfo($@"log\LOCAL_detailed_output_{string.Format("{0:yyyyMMdd-HHmmss-fff}", DateTime.Now)}.xlsx");
                ExcelPackage excel_out = new ExcelPackage(pck_out);
                // Summary is added first, so the per-feature sheets come after it in the
                // collection.
                ExcelWorksheet sheet_out = excel_out.Workbook.Worksheets.Add("Summary");

                // Each row index probe gets a five-column block on every feature sheet starting at
                // column probe * 5 + 1; for example probe 2 writes columns 11 to 15.
                for (int probe = 0; probe < param.ns; probe++)
                {
                    m_log += $"Start Probe {probe + 1}: " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\nread spectra from db\n";

                    // show process
                    string out_str = "\n" + (probe + 1) + "/" + param.ns + "\t";

                    // clear arrays
                    this.l_erg[probe] = new float[this.nc][];
                    this.l_H[probe] = new float[this.nc][];
                    this.l_nH[probe] = new float[this.nc][];
                    this.l_Neighbor[probe] = new string[this.nc][];

                    // spectrum is filled once per row and never modified afterwards, so every
                    // feature starts again from a fresh clone of it.
                    for (int i = 0; i < param.nw; i++)
                    {
                        spectrum[i] = param.l_spect[probe, i];
                    }

                    // for each feature run the prediction to the spectra
                    // local variables
                    Spectra dbspectra = null;
                    // dbspectra, sapReps and rspe are declared per row, not per feature, so a
                    // feature whose l_db or rserie entry is null reuses what the previous feature
                    // of this row left in them.
                    Serie sapReps = null;
                    float[,] rspe = null;

                    // don't loop over wavenumber!
                    for (int loop = 0; loop < this.nc; loop++)
                    {
                        m_log += $"Start Merkmal {loop + 1}: " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\nonly spectra with lab data from db\n";

                        // During the first row the sheet for this feature does not exist yet and
                        // is added under nameeqa[loop]; later rows look it up by position loop +
                        // 2, so the sheets must stay in the order they were created.
                        if (excel_out.Workbook.Worksheets.Count < (loop + 2)) sheet_out = excel_out.Workbook.Worksheets.Add(this.nameeqa[loop]);
                        else sheet_out = excel_out.Workbook.Worksheets[loop + 2];

                        // Rows 1 to 4 of the block's third column label the reference, prediction,
                        // gH and nH; the prediction, gH and nH values are written next to them in
                        // the fourth column further down.
                        sheet_out.Cells[1, probe * 5 + 1].Value = "To predict:";
                        sheet_out.Cells[1, probe * 5 + 3].Value = "Ref:";
                        sheet_out.Cells[2, probe * 5 + 3].Value = "Pre:";
                        sheet_out.Cells[3, probe * 5 + 3].Value = "gH:";
                        sheet_out.Cells[4, probe * 5 + 3].Value = "nH:";
                        sheet_out.Cells[2, probe * 5 + 1].Value = param.samplename;

                        this.erg = new float[this.FStopFactor[loop]];
                        // Each slot gets FStopFactor[loop] entries, one per number of PLS factors
                        // evaluated below.
                        this.l_erg[probe][loop] = new float[this.FStopFactor[loop]];
                        this.l_H[probe][loop] = new float[this.FStopFactor[loop]];
                        this.l_nH[probe][loop] = new float[this.FStopFactor[loop]];
                        this.l_Neighbor[probe][loop] = new string[this.FStopFactor[loop]];

                        // standardisation
                        float actsw = param.sw, actew = param.ew, actwi = param.wi;
                        // The act* variables describe the grid workSpectrum is currently on; every
                        // branch that resamples or trims updates them, because later range checks
                        // compute grid values as actsw + i * actwi.
                        int actnw1 = param.nw1, actnw = param.nw;

                        // If standardisation is on but none of its three grid cases match, this
                        // clone is used unchanged and the act* values keep the input grid.
                        workSpectrum = (float[])spectrum.Clone();
                        // if standardisation
                        if (this.std_flag[loop])
                        {
                            // Case one: the input grid matches the standardisation grid (sws, ews,
                            // wis) within 0.01 on all three terms, so stdspc runs on the raw
                            // spectrum and the act* values stay as they are.
                            if (Math.Abs(this.sws - param.sw) < 0.01 && Math.Abs(param.ew - this.ews) < 0.01 && Math.Abs(param.wi - this.wis) < 0.01)
                            {
                                // no preskip or postskip
                                workSpectrum = stdspc(spectrum, param.sw, param.ew, param.nw);
                            }
                            else if (this.sws - param.sw > -0.001 && param.ew - this.ews > -0.001 && param.wi < this.wis)
                            {
                                // interpolation in case of increase of WI

                                // low resolution, reference
                                double[] x1 = new double[param.nw];
                                // Case two, reached when sws to ews lies inside the input range
                                // with 0.001 slack and param.wi is smaller than wis: the input
                                // points x1, y1 are resampled by natural cubic spline onto x2 =
                                // sws + i * wis, then standardised, and the act* values switch to
                                // that grid.
                                double[] y1 = new double[param.nw];

                                // high resolution, interpolated
                                double[] x2 = new double[this.nws];
                                double[] y2;

                                for (int i = 0; i < param.nw; i++)
                                {
                                    x1[i] = param.sw + i * param.wi;
                                    y1[i] = spectrum[i];
                                }
                                for (int i = 0; i < this.nws; i++)
                                {
                                    x2[i] = this.sws + i * this.wis;
                                }

                                y2 = NaturalCubicSpline(x1, y1, x2);

                                for (int i = 0; i < this.nws; i++)
                                {
                                    workSpectrum[i] = (float)y2[i];
                                }

                                workSpectrum = stdspc(workSpectrum, this.sws, this.ews, this.nws);
                                actnw = this.nws;
                                actsw = this.sws;
                                actew = this.ews;
                                actwi = this.wis;
                            }
                            else if (Math.Abs(this.sws - this.sw[loop]) < 0.01 && Math.Abs(this.ew[loop] - this.ews) < 0.01 && Math.Abs(this.wi[loop] - this.wis) < 0.01)
                            {
                                // cut out range without interpolation
                                preskip = 0; postskip = 0;
                                // Case three, reached when this feature's grid equals the
                                // standardisation grid: the input is trimmed rather than
                                // resampled, and only if an end differs by more than one step
                                // wi[loop]. The direction test swaps the subtraction order for a
                                // descending input so both counts come out as points to drop, and
                                // the cast truncates. Example: param.sw 400, sw[loop] 411,
                                // wi[loop] 2 gives 11 / 2 = 5.5, so preskip is 5.
                                if (Math.Abs(param.ew - this.ew[loop]) > this.wi[loop] || Math.Abs(this.sw[loop] - param.sw) > this.wi[loop])
                                {
                                    if (param.sw < param.ew)
                                    {
                                        preskip = (int)((this.sw[loop] - param.sw) / this.wi[loop]);
                                        postskip = (int)((param.ew - this.ew[loop]) / this.wi[loop]);
                                    }
                                    else
                                    {
                                        preskip = (int)((param.sw - this.sw[loop]) / this.wi[loop]);
                                        postskip = (int)((this.ew[loop] - param.ew) / this.wi[loop]);
                                    }
                                }

                                // preskip and postskip are fields; they are cleared above, so only
                                // values computed for this property trigger the cut.
                                if ((preskip + postskip) != 0)
                                {
                                    // Drops preskip points at the start and postskip at the end:
                                    // with param.nw 1000, preskip 5 and postskip 3, input points 5
                                    // to 996 become workSpectrum 0 to 991 and actnw becomes 992.
                                    for (int i = 0; i < param.nw - preskip - postskip; i++)
                                    {
                                        workSpectrum[i] = spectrum[i + preskip];
                                    }

                                    actnw = param.nw - preskip - postskip;
                                    // actwi stays unchanged because trimming keeps the step.
                                    actsw = this.sw[loop];
                                    actew = this.ew[loop];
                                }

                                // Standardisation is passed the trimmed spectrum when a cut was
                                // made, otherwise the input spectrum, with the matching range and count.
                                workSpectrum = stdspc((preskip + postskip) != 0 ? workSpectrum : spectrum, actsw, actew, actnw);
                            }
                        }
                        else
                        {
                            // Without standardisation the first actnw points (all param.nw) are
                            // copied, and the act* values keep the input grid.
                            for (int i = 0; i < actnw; i++)
                            {
                                workSpectrum[i] = spectrum[i];
                            }
                        }

                        // cut out relevant range after standardisation
                        if ((Math.Abs(this.sw[loop] - actsw) < 0.01 && Math.Abs(actew - this.ew[loop]) < 0.01 && Math.Abs(actwi - this.wi[loop]) < 0.01))
                        {
                            // same specifications. Nothing todo!
                        }
                        else if (this.sw[loop] - actsw >= -0.001 && actew - this.ew[loop] >= -0.001 && actwi < this.wi[loop])
                        {
                            // interpolation in case of increase of WI

                            // low resolution, reference
                            double[] x1 = new double[actnw];
                            // After standardisation the spectrum is aligned to this feature's grid
                            // sw[loop], wi[loop], nw[loop] in one of three ways: nothing if it
                            // matches within 0.01; spline resampling, as here, if the feature grid
                            // lies inside the current range and the current step is finer;
                            // otherwise trimming.
                            double[] y1 = new double[actnw];

                            // high resolution, interpolated
                            double[] x2 = new double[this.nw[loop]];
                            double[] y2;

                            for (int i = 0; i < actnw; i++)
                            {
                                x1[i] = actsw + i * actwi;
                                y1[i] = workSpectrum[i];
                            }
                            // y1 is read from workSpectrum rather than spectrum because it may
                            // already be standardised or resampled.
                            for (int i = 0; i < this.nw[loop]; i++) x2[i] = this.sw[loop] + i * this.wi[loop];

                            y2 = NaturalCubicSpline(x1, y1, x2);

                            for (int i = 0; i < this.nw[loop]; i++) workSpectrum[i] = (float)y2[i];

                            actnw = this.nw[loop];
                            actsw = this.sw[loop];
                            actew = this.ew[loop];
                            actwi = this.wi[loop];
                        }
                        else
                        {
                            // cut out range without interpolation
                            preskip = 0; postskip = 0;
                            // Here the trim threshold is a difference of at least one step (>=),
                            // not the strict > used during standardisation; the direction still
                            // follows param.sw < param.ew while the distances use the current act*
                            // grid.
                            if (Math.Abs(actew - this.ew[loop]) >= this.wi[loop] || Math.Abs(this.sw[loop] - actsw) >= this.wi[loop])
                            {
                                if (param.sw < param.ew)
                                {
                                    preskip = (int)((this.sw[loop] - actsw) / this.wi[loop]);
                                    postskip = (int)((actew - this.ew[loop]) / this.wi[loop]);
                                }
                                else
                                {
                                    preskip = (int)((actsw - this.sw[loop]) / this.wi[loop]);
                                    postskip = (int)((this.ew[loop] - actew) / this.wi[loop]);
                                }
                            }

                            // Shifting left in place works because, with preskip not negative,
                            // each read index i + preskip is at or after the write index i, so no
                            // value is overwritten before it is read.
                            if ((preskip + postskip) != 0)
                            {
                                for (int i = 0; i < actnw - preskip - postskip; i++)
                                {
                                    workSpectrum[i] = workSpectrum[i + preskip];
                                }

                                actnw = actnw - preskip - postskip;
                                actsw = this.sw[loop];
                                actew = this.ew[loop];
                            }
                        }


                        // get correct DB sample
                        if (this.l_db[loop] != null) dbspectra = this.l_db[loop];

                        // A null l_db entry keeps dbspectra from an earlier feature of this row;
                        // for the first feature it is then still null, and the fileinfo access
                        // below throws into the outer catch.
                        Boolean preconditioned = false;
                        Boolean preconditioned_reduced = false;

                        // A fileinfo prefix marks a database stored already pretreated.
                        // Substring(20) skips the 19-character prefix plus one more character, and
                        // the rest must equal Derivative[loop] and rf[loop] joined by a hyphen; a
                        // mismatch throws and ends the run. A reduced database also stores only
                        // reduced columns, which changes how Inn and Inn2 are read later.
                        if (dbspectra.fileinfo.StartsWith("pretreated+reduced:"))
                        {
                            preconditioned = true;
                            preconditioned_reduced = true;

                            if (dbspectra.fileinfo.Substring(20) != Derivative[loop] + "-" + rf[loop])
                            {
                                throw new Exception("Math treatment of pretreated DB '" + dbspectra.fileid + "' is: " + dbspectra.fileinfo.Substring(20) + "\r\n\r\n"
                                + "It does not fit to model settings: " + Derivative[loop] + "-" + rf[loop] + "\n\n");
                            }
                        }
                        else if (dbspectra.fileinfo.StartsWith("pretreated:"))
                        {
                            // A plain pretreated database must match the five der[loop, ...]
                            // settings joined by commas, read after the 11-character prefix and
                            // one further character.
                            preconditioned = true;
                            preconditioned_reduced = false;

                            if (dbspectra.fileinfo.Substring(12) != der[loop, 0] + "," + der[loop, 1] + "," + der[loop, 2] + "," + der[loop, 3] + "," + der[loop, 4])
                            {
                                throw new Exception("Math treatment of pretreated DB '" + dbspectra.fileid + "' is: " + dbspectra.fileinfo.Substring(12) + "\r\n\r\n"
                                 + "It does not fit to model settings: " + der[loop, 0] + "," + der[loop, 1] + "," + der[loop, 2] + "," + der[loop, 3] + "," + der[loop, 4] + "n\n");
                            }
                        }

                        // The replicate series is copied into rspe, sapReps.Ns rows by sapReps.Nw
                        // columns, so that it can be pretreated and appended to the PLS fit as
                        // extra rows.
                        if (this.rserie[loop] != null)
                        {
                            //replicates!
                            sapReps = this.rserie[loop];
                            rspe = new float[sapReps.Ns, sapReps.Nw];
                        }
                    
                        // save db spectra in local array
                        List<CVSample> samples = new List<CVSample>();

                        // save temp db in array
                        int posSample = 0;
                        int cactivept = 0;
                        // Finds the lab column whose const_name equals nameeqa[loop]; with no
                        // match cactivept stays 0, and with several matches the last one wins.
                        for (int i = 0; i < dbspectra.nc; i++)
                        {
                            if (this.nameeqa[loop] == dbspectra.const_name[i]) cactivept = i;
                        }
                        for (int i = 0; i < dbspectra.ns; i++)
                        {
                            // Only database samples with a lab value above zero become candidates,
                            // so zero or negative entries act as missing. Position numbers the
                            // kept samples from 1 in database order.
                            if (dbspectra.l_lab[i, cactivept] > 0)
                            {
                                CVSample sample = new CVSample();

                                sample.Name = dbspectra.l_samplename[i];
                                sample.ID = dbspectra.l_sampleid[i];

                                sample.Inn = new double[dbspectra.nw];
                                for (int j = 0; j < dbspectra.nw; j++)
                                {
                                    sample.Inn[j] = dbspectra.l_spect[i, j];
                                }

                                sample.Out = dbspectra.l_lab[i, cactivept];

                                posSample++;
                                sample.Position = posSample;

                                samples.Add(sample);
                            }
                        }

                        // save temp db in array
                        float[,] tspe = new float[posSample, dbspectra.nw];

                        // Row i of tspe and samples[i] describe the same sample, because both are
                        // filled in the same order.
                        for (int i = 0; i < posSample; i++)
                        {
                            for (int j = 0; j < dbspectra.nw; j++)
                            {
                                tspe[i, j] = (float)samples.ElementAt(i).Inn[j];
                            }
                        }
                        if (rspe != null)
                        {
                            for (int i = 0; i < sapReps.Ns; i++)
                            {
                                for (int j = 0; j < sapReps.Nw; j++)
                                {
                                    rspe[i, j] = sapReps.samples[i].Spect[j];
                                }
                            }
                        }

                        // preprocess spectra
                        sheet_out.Cells[4, probe * 5 + 2].Value = "Max";
                        sheet_out.Cells[5, probe * 5 + 2].Value = "Min";

                        sheet_out.Cells[6, probe * 5 + 1].Value = "Selected samples:";
                        sheet_out.Cells[6, probe * 5 + 2].Value = "ID:";
                        sheet_out.Cells[6, probe * 5 + 3].Value = "Value:";
                        sheet_out.Cells[6, probe * 5 + 4].Value = "Correl:";

                        m_log += $" {loop + 1}: " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\nmath treatment spectra\n";

                        // unknown preprocess
                        unknown = pretreat(workSpectrum, 1, actnw, this.scatt[loop], this.der[loop, 0], this.der[loop, 1], this.der[loop, 2], this.der[loop, 3], this.der[loop, 4], this.signal[loop], this.mscmean[loop], this.emscmean[loop], actnw1);

                        // The unknown was pretreated first because this loop reuses workSpectrum
                        // as its buffer. Database spectra are pretreated here only when the
                        // database is not marked as pretreated, with the unknown's settings and
                        // actnw1; the first actnw values of each result overwrite that row of
                        // tspe.
                        if (!preconditioned)
                        {
                            // database preprocess
                            for (int j = 0; j < posSample; j++)
                            {
                                for (int i = 0; i < dbspectra.nw; i++)
                                {
                                    workSpectrum[i] = (float)tspe[j, i];
                                }
                                pretreated = pretreat(workSpectrum, 1, dbspectra.nw, this.scatt[loop], this.der[loop, 0], this.der[loop, 1], this.der[loop, 2], this.der[loop, 3], this.der[loop, 4], this.signal[loop], this.mscmean[loop], this.emscmean[loop], actnw1);

                                for (int i = 0; i < actnw; i++)
                                {
                                    tspe[j, i] = pretreated[i];
                                }
                            }
                        }

                        // Replicate spectra are pretreated regardless of the database marker, and
                        // each one also keeps only the first actnw values of the result.
                        if (rspe != null)
                        {
                            // database preprocess  replicates
                            for (int j = 0; j < sapReps.Ns; j++)
                            {
                                for (int i = 0; i < sapReps.Nw; i++)
                                {
                                    workSpectrum[i] = (float)rspe[j, i];
                                }
                                pretreated = pretreat(workSpectrum, 1, sapReps.Nw, this.scatt[loop], this.der[loop, 0], this.der[loop, 1], this.der[loop, 2], this.der[loop, 3], this.der[loop, 4], this.signal[loop], this.mscmean[loop], this.emscmean[loop], actnw1);

                                for (int i = 0; i < actnw; i++)
                                {
                                    rspe[j, i] = pretreated[i];
                                }
                            }
                        }

                        // calculation of score, loadings
                        // calculating scores of db

                        // init
                        int tempcount;

                        // sw-spanne anpassen für die Korrelation
                        tempcount = 0;
                        // tempcount counts the reduced points: indices below nw[loop] - postoffset
                        // whose distance from preoffset is a multiple of rf[loop]. Example:
                        // nw[loop] 100, preoffset and postoffset 0, rf[loop] 4 keeps indices 0, 4,
                        // ..., 96, so tempcount is 25.
                        for (int i = 0; i < this.nw[loop]; i++)
                        {
                            if (((i - this.preoffset) % this.rf[loop] == 0) && i < (this.nw[loop] - this.postoffset))
                            {
                                tempcount++;
                            }
                        }
                        int tempcount2 = 0;
                        // tempcount2 also filters by grid value: a point counts only if actsw + i
                        // * actwi lies within range[loop][0] to range[loop][5] inclusive and
                        // outside the open gaps range[loop][1]–[2] and range[loop][3]–[4]. With
                        // range 1100, 1300, 1400, 1600, 1700, 2400, points at 1300 and 1400 are
                        // kept, while 1350 and 1650 are dropped.
                        for (int i = this.preoffset; i < this.nw[loop]; i++)
                        {
                            // Wavenumbers here are computed on the current act* grid.
                            if (((i - this.preoffset) % this.rf[loop] == 0) && i < (this.nw[loop] - this.postoffset) && actsw + i * actwi >= this.range[loop][0] && actsw + i * actwi <= this.range[loop][5] && !(actsw + i * actwi > this.range[loop][1] && actsw + i * actwi < this.range[loop][2])
                                && !(actsw + i * actwi > this.range[loop][3] && actsw + i * actwi < this.range[loop][4]))
                            {
                                tempcount2++;
                            }
                        }


                        // unknown
                        float[] gIn = new float[tempcount];

                        // gIn keeps every reduced point of the pretreated unknown, including
                        // points the grid-value filter would drop; it becomes the unknown's model
                        // input.
                        for (int i = 0; i < tempcount; i++)
                        {
                            gIn[i] = unknown[i * this.rf[loop] + this.preoffset];
                        }

                        // unknown sw
                        float[] gIn2 = new float[tempcount2];
                        // gIn2 holds only the filtered points in index order and is used only for
                        // the correlation ranking.
                        int posGIn2 = 0;
                        for (int i = this.preoffset; i < this.nw[loop]; i++)
                        {
                            if (((i - this.preoffset) % this.rf[loop] == 0) && i < (this.nw[loop] - this.postoffset) && actsw + i * actwi >= this.range[loop][0] && actsw + i * actwi <= this.range[loop][5] && !(actsw + i * actwi > this.range[loop][1] && actsw + i * actwi < this.range[loop][2])
                                && !(actsw + i * actwi > this.range[loop][3] && actsw + i * actwi < this.range[loop][4]))
                            {
                                gIn2[posGIn2] = unknown[i];
                                posGIn2++;
                            }
                        }

                        // From here on, unknown is the reduced vector of tempcount values.
                        unknown = gIn;

                        // database
                        for (int i = 0; i < samples.Count; i++)
                        {
                            // Inn is rebuilt as the reduced model input and Inn2 as the filtered
                            // correlation input, replacing the full spectrum stored when the
                            // sample was collected.
                            CVSample sample = samples.ElementAt(i);

                            sample.Inn = new double[tempcount];
                            sample.Inn2 = new double[tempcount2];

                            // For a full-width database, reduced point j is read from column j *
                            // rf + preoffset; points outside the ranges are set to 0 rather than
                            // removed, so every sample keeps tempcount entries aligned with the
                            // unknown.
                            if (!preconditioned_reduced)
                            {
                                for (int j = 0; j < tempcount; j++)
                                {
                                    sample.Inn[j] = tspe[i, j * this.rf[loop] + this.preoffset];
                                    if ((actsw + (j * this.rf[loop] + this.preoffset) * actwi) < this.range[loop][0]
                                        || (actsw + (j * this.rf[loop] + this.preoffset) * actwi) > this.range[loop][5]
                                        || ((actsw + (j * this.rf[loop] + this.preoffset) * actwi) > this.range[loop][1] && (actsw + (j * this.rf[loop] + this.preoffset) * actwi) < this.range[loop][2])
                                        || ((actsw + (j * this.rf[loop] + this.preoffset) * actwi) > this.range[loop][3] && (actsw + (j * this.rf[loop] + this.preoffset) * actwi) < this.range[loop][4]))
                                    {
                                        sample.Inn[j] = 0;
                                    }
                                }
                            }
                            else
                            {
                                // A reduced database already stores the reduced points as
                                // consecutive columns, so column j is read directly, while the
                                // range check still uses the grid value of index j * rf +
                                // preoffset.
                                for (int j = 0; j < tempcount; j++)
                                {
                                    sample.Inn[j] = tspe[i, j];
                                    if ((actsw + (j * this.rf[loop] + this.preoffset) * actwi) < this.range[loop][0]
                                       || (actsw + (j * this.rf[loop] + this.preoffset) * actwi) > this.range[loop][5]
                                       || ((actsw + (j * this.rf[loop] + this.preoffset) * actwi) > this.range[loop][1] && (actsw + (j * this.rf[loop] + this.preoffset) * actwi) < this.range[loop][2])
                                       || ((actsw + (j * this.rf[loop] + this.preoffset) * actwi) > this.range[loop][3] && (actsw + (j * this.rf[loop] + this.preoffset) * actwi) < this.range[loop][4]))
                                    {
                                        sample.Inn[j] = 0;
                                    }
                                }
                            }
                            int posInn2 = 0;
                            if (!preconditioned_reduced)
                            {
                                // This repeats the tempcount2 filter for each sample, so every
                                // Inn2 has the same length and point order as gIn2.
                                for (int j = this.preoffset; j < this.nw[loop]; j++)
                                {
                                    if (((j - this.preoffset) % this.rf[loop] == 0) && j < (this.nw[loop] - this.postoffset) && actsw + j * actwi >= this.range[loop][0] && actsw + j * actwi <= this.range[loop][5]
                                        && !(actsw + j * actwi > this.range[loop][1] && actsw + j * actwi < this.range[loop][2])
                                        && !(actsw + j * actwi > this.range[loop][3] && actsw + j * actwi < this.range[loop][4]))
                                    {
                                        sample.Inn2[posInn2] = tspe[i, j];
                                        posInn2++;
                                    }
                                }
                            }
                            else
                            {
                                // For a reduced database, column j holds grid point j*rf + preoffset,
                                // so Inn2 takes the columns whose point lies below nw - postoffset.
                                for (int j = 0; j * this.rf[loop] + this.preoffset < this.nw[loop] - this.postoffset; j++)
                                {
                                    if (((actsw + (j * this.rf[loop] + this.preoffset) * actwi) >= this.range[loop][0]) && (actsw + (j * this.rf[loop] + this.preoffset) * actwi) <= this.range[loop][5]
                                        && !(actsw + (j * this.rf[loop] + this.preoffset) * actwi > this.range[loop][1] && actsw + (j * this.rf[loop] + this.preoffset) * actwi < this.range[loop][2])
                                        && !(actsw + (j * this.rf[loop] + this.preoffset) * actwi > this.range[loop][3] && actsw + (j * this.rf[loop] + this.preoffset) * actwi < this.range[loop][4]))
                                    {
                                        sample.Inn2[posInn2] = tspe[i, j];
                                        posInn2++;
                                    }
                                }
                            }

                            // Pre temporarily holds this correlation for the ranking; later passes
                            // overwrite it with the model's prediction for the sample.
                            samples[i].Pre = Correlation(samples[i].Inn2, gIn2);
                        }


                        // sort acording to Pre highest correlition
                        m_log += $" {loop + 1}: " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\nselect spectra\n";

                        // Sorted with the highest correlation first, so the references are taken
                        // from the top of this list. An empty list makes the ElementAt below throw
                        // into the outer catch.
                        List<CVSample> sams = samples.OrderByDescending(o => o.Pre).ToList();

                        // ignore best itself as it could validate itself
                        if (Math.Abs(sams.ElementAt(0).Pre - 1) < 0.000001)
                        {
                            // A correlation within 1e-6 of 1 is taken to be the unknown itself
                            // stored in the database and is removed, so that it cannot serve as
                            // its own reference; only the first entry is checked.
                            sams.RemoveAt(0);
                        }

                        // At most NoSamples[loop] references are kept. The matrices below need at
                        // least that many; if fewer remain, ElementAt throws and the run ends in
                        // the outer catch.
                        if (sams.Count > this.NoSamples[loop]) sams.RemoveRange(this.NoSamples[loop], sams.Count - this.NoSamples[loop]);

                        // matrices for x and y
                        double[][] x = new double[this.NoSamples[loop]][];
                        double[][] y = new double[this.NoSamples[loop]][];

                        // in case of replicates for x and y
                        double[][] jagged_x = null;
                        double[][] jagged_y = null;

                        // The references are listed from row 7 of the block with name, ID, lab
                        // value rounded to 3 decimals and correlation rounded to 5.
                        for (int i = 0; i < this.NoSamples[loop]; i++)
                        {
                            x[i] = sams.ElementAt(i).Inn;
                            y[i] = new double[1];
                            y[i][0] = sams.ElementAt(i).Out;

                            // outstream of samples
                            sheet_out.Cells[i + 7, probe * 5 + 1].Value = sams.ElementAt(i).Name;
                            sheet_out.Cells[i + 7, probe * 5 + 2].Value = sams.ElementAt(i).ID;
                            sheet_out.Cells[i + 7, probe * 5 + 3].Value = Math.Round(sams.ElementAt(i).Out, 3);
                            sheet_out.Cells[i + 7, probe * 5 + 4].Value = Math.Round(sams.ElementAt(i).Pre, 5);
                        }

                        // Replicate rows are reduced and range-zeroed in the same way as a
                        // full-width database's Inn, and each gets a target of 0.
                        if (rspe != null)
                        {
                            jagged_x = new double[sapReps.Ns][];
                            jagged_y = new double[sapReps.Ns][];
                            // construct replicates from their spectra
                            for (int i = 0; i < sapReps.Ns; i++)
                            {
                                jagged_x[i] = new double[tempcount];


                                for (int j = 0; j < tempcount; j++)
                                {
                                    jagged_x[i][j] = rspe[i, j * this.rf[loop] + this.preoffset];
                                    if ((actsw + (j * this.rf[loop] + this.preoffset) * actwi) < this.range[loop][0]
                                        || (actsw + (j * this.rf[loop] + this.preoffset) * actwi) > this.range[loop][5]
                                        || ((actsw + (j * this.rf[loop] + this.preoffset) * actwi) > this.range[loop][1] && (actsw + (j * this.rf[loop] + this.preoffset) * actwi) < this.range[loop][2])
                                        || ((actsw + (j * this.rf[loop] + this.preoffset) * actwi) > this.range[loop][3] && (actsw + (j * this.rf[loop] + this.preoffset) * actwi) < this.range[loop][4]))
                                    {
                                        jagged_x[i][j] = 0;
                                    }
                                }

                                jagged_y[i] = new double[1];
                                // With target 0 and the mean subtraction below, the regression is
                                // asked to map each replicate's difference from its group mean to
                                // no change in the value.
                                jagged_y[i][0] = 0;
                            }

                            // subtract mean from replicates
                            HashSet<string> ReferenceNames = new HashSet<string>();

                            // Replicates are grouped by Name; the HashSet drops duplicate names,
                            // so each group is processed once.
                            for (int i = 0; i < sapReps.samples.Count; i++)
                            {
                                ReferenceNames.Add(sapReps.samples[i].Name);
                            }

                            // For each name, the mean of its replicate rows is subtracted point by
                            // point. Example: three replicates of one name with 1, 2 and 3 at a
                            // point have mean 2 and become -1, 0 and 1.
                            for (int repsample = 0; repsample < ReferenceNames.Count; repsample++)
                            {
                                double[] mean_rep = new double[tempcount];

                                int rep_no = 0;
                                for (int innerrep = 0; innerrep < jagged_x.GetLength(0); innerrep++)
                                {
                                    if (ReferenceNames.ElementAt(repsample) == sapReps.samples[innerrep].Name)
                                    {
                                        for (int rep_mz = 0; rep_mz < tempcount; rep_mz++)
                                        {
                                            mean_rep[rep_mz] += jagged_x[innerrep][rep_mz];
                                        }
                                        rep_no++;
                                    }
                                }

                                for (int rep_mz = 0; rep_mz < tempcount; rep_mz++)
                                {
                                    mean_rep[rep_mz] /= (double)rep_no;
                                }

                                for (int innerrep = 0; innerrep < jagged_x.GetLength(0); innerrep++)
                                {
                                    if (ReferenceNames.ElementAt(repsample) == sapReps.samples[innerrep].Name)
                                    {
                                        for (int rep_mz = 0; rep_mz < tempcount; rep_mz++)
                                        {
                                            jagged_x[innerrep][rep_mz] -= mean_rep[rep_mz];
                                        }
                                    }
                                }
                            }
                        }

                        // remove outliers
                        int removedOutliers = 0;


                        // The loop runs at most OutlierPasses[loop] + 1 times; only the earlier
                        // passes may flag outliers, so the last pass always reaches the break.
                        int iniOutlierPasses = this.OutlierPasses[loop];

                        for (int oPas = 0; oPas < iniOutlierPasses + 1; oPas++)
                        {
                            m_log += $"outlier {oPas + 1}: " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n";

                            bool isoutlier = false;
                            List<int> iniOutlier = new List<int>();

                            double[][] dIn_unk = new double[1][];
                            dIn_unk[0] = new double[tempcount];

                            int actRefs;
                            // The first pass uses NoSamples[loop] references; later passes use
                            // what remains in sams after removals, capped at NoSamples[loop].
                            if (oPas == 0) actRefs = this.NoSamples[loop];
                            else actRefs = Math.Min(this.NoSamples[loop], sams.Count);

                            // x and y are rebuilt from sams on every pass because meanCenter and
                            // the replicate append replace them.
                            x = new double[actRefs][];
                            y = new double[actRefs][];
                            for (int i = 0; i < actRefs; i++)
                            {
                                x[i] = new double[tempcount];
                                for (int j = 0; j < tempcount; j++)
                                {
                                    x[i][j] = (double)sams.ElementAt(i).Inn[j];
                                }
                                y[i] = new double[1];
                                y[i][0] = sams.ElementAt(i).Out;
                            }

                            for (int i = 0; i < tempcount; i++)
                            {
                                dIn_unk[0][i] = (double)unknown[i];
                            }

                            double[][] dOut = new double[1][] { new double[1] };
                            double[] mX = null;
                            double mY = 0;

                            // meanCenter returns the reference inputs and outputs as inputs3 and
                            // outputs3, with their means as spec_mean3 and lab_mean3. mY is later
                            // added back to every prediction, so model outputs are on the centred
                            // scale.
                            CVGroups cvAct = meanCenter(x, y, mX, mY, tempcount);

                            x = cvAct.inputs3;
                            y = cvAct.outputs3;
                            mX = cvAct.spec_mean3;
                            mY = cvAct.lab_mean3;

                            // in case of replicates
                            double[][] x2 = x;
                            // x2 and y2 keep the references alone; predictions, losses and H
                            // values use them, so the replicate rows affect only the fit.
                            double[][] y2 = y;

                            if (rspe != null)
                            {
                                // append replicates to x and y
                                double[][] allx = new double[sapReps.Ns + x.GetLength(0)][];
                                // allx and ally hold the references first, followed by the
                                // sapReps.Ns replicate rows.
                                double[][] ally = new double[sapReps.Ns + x.GetLength(0)][];

                                for (int i = 0; i < x.GetLength(0); i++)
                                {
                                    allx[i] = new double[tempcount];
                                    ally[i] = new double[1];
                                    for (int j = 0; j < tempcount; j++)
                                    {
                                        allx[i][j] = x[i][j];
                                    }
                                    ally[i][0] = y[i][0];
                                }
                                for (int i = 0; i < sapReps.Ns; i++)
                                {
                                    allx[i + x.GetLength(0)] = new double[tempcount];
                                    ally[i + x.GetLength(0)] = new double[1];
                                    for (int j = 0; j < tempcount; j++)
                                    {
                                        // Floating-point division inside Sqrt: (n - 11) / (r - 1);
                                        // e.g. 30 references and 5 replicates give 19/4 = 4.75.
                                        // Fewer than 11 references make the ratio zero or negative,
                                        // and a single replicate divides by zero.
                                        allx[i + x.GetLength(0)][j] = jagged_x[i][j] * this.rfactor[loop] * Math.Sqrt((double)(x.GetLength(0) - 10 - 1) / (jagged_x.GetLength(0) - 1));
                                    }
                                    ally[i + x.GetLength(0)][0] = jagged_y[i][0];
                                }
                                x = allx;
                                y = ally;
                            }

                            // calc all models

                            // report progress
                            m_log += $"PLS {loop + 1}: " + string.Format("{0:mm:ss.ff}", DateTime.Now) + "\n";

                            // The constructor asks for SIMPLS, but the next line switches the
                            // algorithm to NIPALS, which Learn then uses; NumberOfLatentFactors
                            // sets the model's size to FStopFactor[loop].
                            PartialLeastSquaresAnalysis pls = new PartialLeastSquaresAnalysis(method: Accord.Statistics.Analysis.AnalysisMethod.Covariance, algorithm: Accord.Statistics.Analysis.PartialLeastSquaresAlgorithm.SIMPLS);
                            pls.Algorithm = PartialLeastSquaresAlgorithm.NIPALS;
                            pls.NumberOfLatentFactors = this.FStopFactor[loop];

                            MultivariateLinearRegression regression = pls.Learn(x, y);
                            double[][] prediction = regression.Transform(x2);

                            // jagged_xerr[i][fact] stores reference i's centred prediction with
                            // fact + 1 factors; these values are averaged later into its final
                            // Pre.
                            double[][] jagged_xerr = new double[x2.GetLength(0)][];
                            for (int i = 0; i < x2.GetLength(0); i++)
                                jagged_xerr[i] = new double[FStopFactor[loop]];

                            double prederr = new SquareLoss(y2).Loss(prediction);
                            double accErr2 = 0;

                            // h values jagged_xerr array working
                            HValues ex1 = getHValues(pls, x2, FStopFactor[loop], FStartFactor[loop]);

                            //unknown
                            meanCenter(dIn_unk, dOut, mX, mY, tempcount);

                            // transform for all factors
                            for (int fact = 0; fact < this.FStopFactor[loop]; fact++)
                            {
                                // CreateRegression(fact + 1) gives the model with the first fact +
                                // 1 factors, so slot fact of every per-factor array refers to fact
                                // + 1 factors. Just before this loop, dIn_unk was passed through
                                // meanCenter with mX and mY and that call's return value
                                // discarded, so Transform sees dIn_unk as the call left it.
                                regression = pls.CreateRegression(fact + 1);
                                prediction = regression.Transform(x2);


                                // h values
                                for (int i = 0; i < x2.GetLength(0); i++) jagged_xerr[i][fact] = prediction[i][0];

                                // Losses for FStartFactor through FStopFactor factors (1-based,
                                // inclusive) are summed into accErr2 and averaged after the loop.
                                prederr = new SquareLoss(y2).Loss(prediction);
                                if ((fact >= this.FStartFactor[loop] - 1) && fact < this.FStopFactor[loop]) accErr2 += prederr;

                                // unknown sample
                                regression = pls.CreateRegression(fact + 1);
                                // The unknown is predicted with the same number of factors and mY
                                // is added back, so slot fact of l_erg is on the lab scale.
                                double[][] pred2 = regression.Transform(dIn_unk);

                                this.l_erg[probe][loop][fact] = (float)(pred2[0][0] + mY);
                            }

                            // calc mean awerage over factor
                            double summe = 0;
                            // The reported value is the mean over StartFactor to StopFactor
                            // factors, a range separate from FStartFactor to FStopFactor used for
                            // the references. Example: StartFactor 3 and StopFactor 6 average
                            // slots 2 to 5 and divide by 4. The sum is taken before slot 0 is
                            // overwritten, and each pass refills all slots first.
                            for (int fact = this.StartFactor[loop] - 1; fact < this.StopFactor[loop]; fact++)
                            {
                                summe += this.l_erg[probe][loop][fact];
                            }
                            this.l_erg[probe][loop][0] = (float)(summe / ((this.StopFactor[loop] - this.StartFactor[loop]) + 1));

                            // The slope correction pivots on eqa_mean: v * slope - mean * (slope -
                            // 1) equals mean + slope * (v - mean). Example: v 12, eqa_mean 10,
                            // slope 1.1 gives 12.2, and bias[loop] is then added.
                            this.l_erg[probe][loop][0] = this.l_erg[probe][loop][0] * this.slope[loop] - this.eqa_mean[loop] * (this.slope[loop] - 1);
                            this.l_erg[probe][loop][0] = this.l_erg[probe][loop][0] + this.bias[loop];

                            sheet_out.Cells[2, probe * 5 + 4].Value = Math.Round(this.l_erg[probe][loop][0], 3); // wenn nur endergebniss gewünscht wird

                            // outlier elliptic h values (new and old)
                            HValues ex2 = getHValues(pls, dIn_unk, x2, FStopFactor[loop], FStartFactor[loop]);
                            // ex2 holds the unknown's H values against the reference rows x2; gH
                            // and nH are taken at StartFactor factors. The neighbour is the first
                            // remaining entry of sams, the best-correlated reference not yet
                            // removed as an outlier.
                            this.l_H[probe][loop][0] = (float)ex2.gHs[0][StartFactor[loop] - 1];

                            sheet_out.Cells[3, probe * 5 + 4].Value = Math.Round(this.l_H[probe][loop][0], 2); // wenn nur endergebniss gewünscht wird

                            this.l_nH[probe][loop][0] = (float)ex2.nHs[0][StartFactor[loop] - 1];
                            this.l_Neighbor[probe][loop][0] = sams.ElementAt(0).Name;

                            sheet_out.Cells[4, probe * 5 + 4].Value = Math.Round(this.l_nH[probe][loop][0], 2); // wenn nur endergebniss gewünscht wird

                            // accErr2 becomes the mean loss over the FStartFactor to FStopFactor
                            // range; its square root is the SEC written below and the scale for
                            // the residual test.
                            accErr2 /= this.FStopFactor[loop] - this.FStartFactor[loop] + 1;

                            // Each reference's Pre becomes its mean prediction over that range
                            // plus mY, replacing the correlation used for the ranking.
                            for (int i = 0; i < x2.GetLength(0); i++)
                            {
                                summe = 0;
                                for (int fact = this.FStartFactor[loop] - 1; fact < this.FStopFactor[loop]; fact++)
                                {
                                    summe += jagged_xerr[i][fact];
                                }

                                sams.ElementAt(i).Pre = summe / ((this.FStopFactor[loop] - this.FStartFactor[loop]) + 1) + mY;
                                // gH comes from ex1, the references' H values computed once per
                                // pass before the factor loop, taken at FStartFactor factors.
                                sams.ElementAt(i).gH = ex1.gHs[i][FStartFactor[loop] - 1];   
                            }

                            // get outliers 
                            if (oPas < this.OutlierPasses[loop])
                            {
                                // A reference is flagged when its residual divided by
                                // sqrt(accErr2) exceeds TOutlier[loop], or else when its gH
                                // exceeds HOutlier[loop]. Example: accErr2 0.25 gives a scale of
                                // 0.5, so a residual of 1.6 scores 3.2 and is flagged for a
                                // TOutlier of 3.
                                for (int i = 0; i < actRefs; i++)
                                {
                                    if (Math.Abs(sams.ElementAt(i).Out - sams.ElementAt(i).Pre) / (Math.Sqrt(accErr2)) > this.TOutlier[loop])
                                    {
                                        iniOutlier.Add(i);
                                        isoutlier = true;
                                    }
                                    else if (sams.ElementAt(i).gH > this.HOutlier[loop])
                                    {
                                        iniOutlier.Add(i);
                                        isoutlier = true;
                                    }
                                }
                                // Indices are removed from the highest down, so that each removal
                                // leaves the lower indices still to be removed in place.
                                iniOutlier.Sort();

                                for (int i = iniOutlier.Count - 1; i > -1; i--)
                                {
                                    // Outlier rows go below the header at row 16 + NoSamples,
                                    // offset by the removals and passes so far, with name, lab
                                    // value, residual and gH.
                                    sheet_out.Cells[i + 17 + NoSamples[loop] + removedOutliers + oPas, probe * 5 + 1].Value = sams.ElementAt(iniOutlier.ElementAt(i) - 0).Name;
                                    sheet_out.Cells[i + 17 + NoSamples[loop] + removedOutliers + oPas, probe * 5 + 2].Value = Math.Round(sams.ElementAt(iniOutlier.ElementAt(i) - 0).Out, 3);
                                    sheet_out.Cells[i + 17 + NoSamples[loop] + removedOutliers + oPas, probe * 5 + 3].Value = Math.Round(sams.ElementAt(iniOutlier.ElementAt(i) - 0).Out - sams.ElementAt(iniOutlier.ElementAt(i) - 0).Pre, 3);
                                    sheet_out.Cells[i + 17 + NoSamples[loop] + removedOutliers + oPas, probe * 5 + 4].Value = Math.Round(sams.ElementAt(iniOutlier.ElementAt(i) - 0).gH, 2);
                                    sams.RemoveAt(iniOutlier.ElementAt(i) - 0);

                                    sheet_out.Cells[16 + NoSamples[loop], probe * 5 + 1].Value = "Outlier samples:";
                                    sheet_out.Cells[16 + NoSamples[loop], probe * 5 + 2].Value = "Value:";
                                    sheet_out.Cells[16 + NoSamples[loop], probe * 5 + 3].Value = "Diff:";
                                    sheet_out.Cells[16 + NoSamples[loop], probe * 5 + 4].Value = "gH:";
                                }
                                removedOutliers += iniOutlier.Count;
                            }

                            // The pass table starts at row 9 + NoSamples with one row per pass:
                            // pass number, SEC as sqrt(accErr2), and the number of outliers
                            // flagged.
                            sheet_out.Cells[9 + NoSamples[loop], probe * 5 + 2].Value = "Outl Pass";
                            sheet_out.Cells[9 + NoSamples[loop], probe * 5 + 3].Value = "SEC";
                            sheet_out.Cells[9 + NoSamples[loop], probe * 5 + 4].Value = "no.";

                            sheet_out.Cells[10 + oPas + NoSamples[loop], probe * 5 + 2].Value = oPas + 1;
                            sheet_out.Cells[10 + oPas + NoSamples[loop], probe * 5 + 3].Value = Math.Round(Math.Sqrt(accErr2), 3);

                            sheet_out.Cells[10 + oPas + NoSamples[loop], probe * 5 + 4].Value = iniOutlier.Count;

                            // A pass without outliers is the final one: its row is relabelled
                            // final and the reference count goes one row below. A per-factor table
                            // of prediction, gH and nH gets its header at row 37 + NoSamples. The
                            // table starts at two factors, because slot 0 now holds the averaged
                            // result, and ends at StopFactor factors.
                            if (!isoutlier)
                            {
                                sheet_out.Cells[10 + oPas + NoSamples[loop], probe * 5 + 2].Value = "final";
                                sheet_out.Cells[10 + oPas + NoSamples[loop] + 1, probe * 5 + 4].Value = actRefs;

                                sheet_out.Cells[17 + NoSamples[loop] + 20, probe * 5 + 2].Value = "Factor: ";
                                sheet_out.Cells[17 + NoSamples[loop] + 20, probe * 5 + 3].Value = "Pred: ";
                                sheet_out.Cells[17 + NoSamples[loop] + 20, probe * 5 + 4].Value = "gH: ";
                                sheet_out.Cells[17 + NoSamples[loop] + 20, probe * 5 + 5].Value = "nH: ";

                                for (int fact = 1; fact < this.StopFactor[loop]; fact++)
                                {
                                    sheet_out.Cells[fact + 18 + NoSamples[loop] + 20, probe * 5 + 2].Value = fact + 1;
                                    sheet_out.Cells[fact + 18 + NoSamples[loop] + 20, probe * 5 + 3].Value = Math.Round(this.l_erg[probe][loop][fact], 2);
                                    sheet_out.Cells[fact + 18 + NoSamples[loop] + 20, probe * 5 + 4].Value = Math.Round(ex2.gHs[0][fact], 2);
                                    sheet_out.Cells[fact + 18 + NoSamples[loop] + 20, probe * 5 + 5].Value = Math.Round(ex2.nHs[0][fact], 2);
                                }                             

                                break;
                            }
                        }
                        
                        // Each feature's final value is appended to this row's progress line, tab
                        // separated. The finished line is put into woutput, and ReportProgress
                        // passes only zeros, so the line reaches the listener through that field.
                        out_str += "\t" + Math.Round(this.l_erg[probe][loop][0], 3);
                    }

                    // show process
                    this.woutput = out_str;
                    (sender as System.ComponentModel.BackgroundWorker).ReportProgress(0, 0);

                    //stop process
                    if (!this.running)
                    {
                        // save files
                        if (b_DetailedLOCALOutput) excel_out.Save();
                        // Cancellation stops after the current row: the workbook is saved if
                        // enabled, but e.Result is not set, so the timing log is not returned.
                        return;
                    }
                }

                // save file
                e.Result = m_log;
                // On normal completion e.Result carries the timing log. If the catch below is
                // reached instead, the exception is shown in a message box, and neither the
                // workbook is saved nor e.Result set.
                if (b_DetailedLOCALOutput) excel_out.Save();
            }
            catch (Exception ex) { MessageBox.Show(ex.ToString()); }
        }
    }
}
