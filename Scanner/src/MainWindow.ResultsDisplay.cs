/*
 * Turns a scan's result rows (string arrays in resultss) into the columns and rows of the
 * myResults grid and, when ffm is set, of the myFFResults grid, picking the layout from the model
 * file's ending and, when flag_average is set, averaging repeated scans of the same sample.
 * updateResults looks up per-constituent decimals in calModels, keeps consecutive scans in
 * resultssta and builds columns through AddDataGridTextColumn, whose NumberFormat converter
 * re-renders numeric text. It then queues ProcessRows, ProcessRowsISI or ProcessRowsR at idle
 * priority, so ColourRows colours the row containers after the grid has generated them. In
 * check-cell mode (cc) the grid is replaced by one row per constituent, compared against the
 * stored history from ReadFromDB and drawn by QCBar against its ±2σ and ±3σ bands. PaintOnCanvas
 * and PaintCC draw spectra and the check-cell chart with OxyPlot, and finished_scanning reports
 * the waiting state to the servers in use.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SystemII = System;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using NLog;
using NLog.LayoutRenderers.Wrappers;
using OxyPlot.Wpf;
using OxyPlot;
using CheckBox = System.Windows.Controls.CheckBox;
using OxyPlot.Annotations;
using System.Data.SQLite;
using System.Net.Mail;
using System.Xml.Serialization;
using EasyModbus;
using static System.Net.Mime.MediaTypeNames;
using System.Speech.Synthesis;
using Accord.Math;
using Alligator;
using Point = System.Windows.Point;
using MenuItem = System.Windows.Controls.MenuItem;
using DataFormats = System.Windows.Forms.DataFormats;
using DataObject = System.Windows.Forms.DataObject;
using Image = System.Windows.Controls.Image;
using Timer = System.Timers.Timer;
using OxyPlot.Axes;
using OxyPlot.Series;
using Brush = System.Windows.Media.Brush;
using System.Net.Http;
using System.Xaml;

namespace Scanner
{
    public partial class MainWindow : MetroWindow

    {

        /// <summary>
        /// Rebuilds both result grids for the current resultss; j is the scan counter, and
        /// shortmodelname's ending selects the layout branch. Every branch clears ItemsSource
        /// before removing columns and rebinds only after the new columns are in place. Several
        /// branches return early when resultss is null.
        /// </summary>
        private void updateResults(int j, string shortmodelname)
        {
            // In ffm mode the second view's model and sample labels mirror the main model name and
            // samplename_old before any table is drawn.
            if (ffm)
            {
                FFMModelname1.Text = FFMModelname.Text;
                FFMSamplename1.Text = samplename_old;
            }

            // A j of -1000 takes this reset path: no formatting or averaging is done, the ffm grid
            // gets an empty three-column table, and myResults is rebound to resultss with whatever
            // columns it already has.
            if (j == -1000)
            {
                // Unbinding first means the column list can be rebuilt without the grid generating
                // cells for a half-built layout.
                myResults.ItemsSource = null;
                if (ffm)
                {
                    List<string[]> tableff = new List<string[]>();
                    // Returning here leaves myResults unbound, because its rebinding below is
                    // skipped.
                    if (resultss == null) return;
                    myFFResults.ItemsSource = null;
                    // Columns are removed from the last index down, so each RemoveAt index stays
                    // valid while the collection shrinks.
                    for (int o = myFFResults.Columns.Count; o > 0; o--)
                        myFFResults.Columns.RemoveAt(o - 1);
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 230, true, "[0]"));
                    // Value is bound to entry [2] and Unit to [1], so on screen the columns run in
                    // a different order from the row entries.
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 100, true, "[2]", 2));
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Unit"), 100, true, "[1]"));
                    myFFResults.AutoGenerateColumns = false;
                    myFFResults.ItemsSource = tableff;
                }
                myResults.AutoGenerateColumns = false;
                myResults.ItemsSource = resultss;
                return;
            }

            #region  Get number format          

            // i ends up as the index of the matching calibration model, or -1 when none matches;
            // every later formatting choice tests i >= 0.
            int i = -1;
            // HDecimal becomes the largest Decimals of any constituent in the matched model,
            // displayed or not, and is the decimal count given to most numeric column converters.
            int HDecimal = 0;
            // formating[n] holds the decimals of the n-th displayed constituent in Position order;
            // it stays null when no model matches, which is why each use is guarded by i >= 0.
            int[] formating = null;
            // Each key is { Position, Decimals, constituent index }, kept sorted by Position.
            List<int[]> keys = new List<int[]>(0);


            // Finds the calibration model whose first model file matches lastModel by code and
            // modelname by file name, ignoring case. If nothing matches, i stays -1 and every value
            // below falls back to two decimals.
            for (int k = 0; k < calModels.Count; k++)
            {
                if (calModels[k].ModelFiles[0].Code == lastModel && calModels[k].ModelFiles[0].FileName.ToLower() == modelname.ToLower())
                {
                    // Counts only constituents with Display set, so formating has one entry per
                    // visible constituent.
                    int imax_tmp = 0;
                    for (int j2 = 0; j2 < calModels[k].modelfiles[0].Constituents.Count; j2++)
                    {
                        if (calModels[k].modelfiles[0].constituents[j2].Display)
                        {
                            imax_tmp++;
                            bool found = false;
                            // Insertion sort by Position: a key goes in before the first key with
                            // a larger Position, and equal Positions keep their file order.
                            // Example: Positions 3, 1, 2 give keys ordered 1, 2, 3, and formating
                            // receives their Decimals in that order.
                            for (int j3 = 0; j3 < keys.Count; j3++)
                            {
                                if (calModels[k].modelfiles[0].constituents[j2].Position < keys[j3][0])
                                {
                                    keys.Insert(j3, new int[] { calModels[k].modelfiles[0].constituents[j2].Position, calModels[k].modelfiles[0].constituents[j2].Decimals, j2 });
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                                keys.Add(new int[] { calModels[k].modelfiles[0].constituents[j2].Position, calModels[k].modelfiles[0].constituents[j2].Decimals, j2 });
                        }
                    }
                    // keys has exactly imax_tmp entries here, since each displayed constituent
                    // adds one key, so the copy loop cannot run past it.
                    formating = new int[imax_tmp];
                    for (int o = 0; o < imax_tmp; o++)
                    {
                        formating[o] = keys[o][1];
                    }
                    i = k;
                    // Only the first matching model is used.
                    break;
                }
            }
            if (i >= 0)
            {
                // Scans all constituents, not only displayed ones, to find the widest decimal
                // count.
                for (int o = 0; o < calModels[i].modelfiles[0].constituents.Count; o++)
                {
                    if (calModels[i].modelfiles[0].constituents[o].Decimals > HDecimal)
                        HDecimal = calModels[i].modelfiles[0].constituents[o].Decimals;
                }
            }
            #endregion

            #region Keep track of scans

            // A scan joins the running set only when averaging is on, this is not the first scan
            // (j > 0), the current and previous entries of samplenames agree in fields 1 and 2,
            // and fewer than 25 scans are stored. Otherwise the set restarts with only this scan,
            // so a 26th repeat of the same sample starts a new average of one.
            if (flag_average && j > 0 && samplenames.ElementAt(0)[1] == samplenames.ElementAt(1)[1] && samplenames.ElementAt(0)[2] == samplenames.ElementAt(1)[2] && (resultssta.Count < 25))
            {
                // resultssta holds one result list per scan; the averaging loops below read entry
                // o of each stored list.
                resultssta.Add(resultss);
            }
            else
            {
                resultssta = new List<List<string[]>>(0);
                resultssta.Add(resultss);
            }
            #endregion

            #region Display ISI results

            // ISI tables carry H in row 0 and each constituent's value at [1], with no unit
            // column.
            if (ISImode && shortmodelname.ToLower().EndsWith(".eqa"))
            {
                // Averaging is shown only outside check-cell mode and only for a repeated sample,
                // the same test used when filling resultssta (without the 25-scan cap).
                if (flag_average && (!cc) && j > 0 && samplenames.ElementAt(0)[1] == samplenames.ElementAt(1)[1] && samplenames.ElementAt(0)[2] == samplenames.ElementAt(1)[2])
                {
                    List<string[]> tableavg = new List<string[]>();
                    for (int o = 0; o < resultss.Count; o++)
                    {
                        // One value per stored scan for row o; every stored list must have at
                        // least resultss.Count rows and a numeric entry [1], or the parse or index
                        // fails.
                        double[] constit = new double[resultssta.Count];
                        // Averaged row layout: name, average, minimum, maximum, and range (maximum
                        // minus minimum).
                        string[] rowavg = new string[5];
                        for (int p = 0; p < resultssta.Count; p++)
                        {
                            // Double.Parse uses the current culture, matching the culture the
                            // values are written in with ToString below.
                            constit[p] = Double.Parse(resultssta[p][o][1]);
                        }
                        rowavg[0] = resultss[o][0];
                        // Row 0 is H and takes HDecimals. Constituent row o takes formating[o -
                        // 1], because formating counts only constituents. With no matched model,
                        // two decimals are used.
                        if (o == 0)
                            rowavg[1] = (Math.Round(constit.Average(), HDecimals)).ToString("F" + HDecimals.ToString()) ?? "";
                        else if (i >= 0)
                            rowavg[1] = (Math.Round(constit.Average(), formating[o - 1])).ToString("F" + formating[o - 1].ToString()) ?? "";
                        else
                            rowavg[1] = (Math.Round(constit.Average(), 2)).ToString("F2") ?? "";
                        // Minimum over the stored scans, rounded the same way as the average.
                        if (o == 0)
                            rowavg[2] = (Math.Round(constit.Min(), HDecimals)).ToString("F" + HDecimals.ToString()) ?? "";
                        else if (i >= 0)
                            rowavg[2] = (Math.Round(constit.Min(), formating[o - 1])).ToString("F" + formating[o - 1].ToString()) ?? "";
                        else
                            rowavg[2] = (Math.Round(constit.Min(), 2)).ToString("F2") ?? "";
                        // Maximum over the stored scans, rounded the same way.
                        if (o == 0)
                            rowavg[3] = (Math.Round(constit.Max(), HDecimals)).ToString("F" + HDecimals.ToString()) ?? "";
                        else if (i >= 0)
                            rowavg[3] = (Math.Round(constit.Max(), formating[o - 1])).ToString("F" + formating[o - 1].ToString()) ?? "";
                        else
                            rowavg[3] = (Math.Round(constit.Max(), 2)).ToString("F2") ?? "";
                        // Range is rounded after subtraction. Example with 2 decimals: scans 10.1,
                        // 10.4, 9.8 give average 10.10, min 9.80, max 10.40, range 0.60.
                        if (o == 0)
                            rowavg[4] = (Math.Round(constit.Max() - constit.Min(), HDecimals)).ToString("F" + HDecimals.ToString()) ?? "";
                        else if (i >= 0)
                            rowavg[4] = (Math.Round(constit.Max() - constit.Min(), formating[o - 1])).ToString("F" + formating[o - 1].ToString()) ?? "";
                        else
                            rowavg[4] = (Math.Round(constit.Max() - constit.Min(), 2)).ToString("F2") ?? "";

                        tableavg.Add(rowavg);
                    }
                    // The rounded strings are shown through converters set to HDecimal, which
                    // re-render any numeric text with that many decimals; for example, 1.2 shows
                    // as 1.20 when HDecimal is 2.
                    myResults.ItemsSource = null;

                    for (int o = myResults.Columns.Count; o > 0; o--)
                        myResults.Columns.RemoveAt(o - 1);
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 140, true, "[0]"));
                    // Average, Min, Max and Range map to row entries 1 to 4 built above.
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Average"), 80, true, "[1]", HDecimal));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Min"), 80, true, "[2]", HDecimal));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Max"), 80, true, "[3]", HDecimal));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Range"), 80, true, "[4]", HDecimal));
                    myResults.AutoGenerateColumns = false;
                    myResults.ItemsSource = tableavg;



                    // The ffm view shows only name and average, plus a closing row giving the
                    // number of scans averaged.
                    if (ffm)
                    {
                        List<string[]> tableavg_ff = new List<string[]>();
                        string[] rowavg_ff = new string[2];
                        for (int o = 0; o < resultss.Count; o++)
                        {
                            double[] constit = new double[resultssta.Count];

                            for (int p = 0; p < resultssta.Count; p++)
                            {
                                constit[p] = Double.Parse(resultssta[p][o][1]);
                            }
                            // A fresh array per row is needed because tableavg_ff keeps
                            // references; reusing one array would make every row show the last
                            // constituent.
                            rowavg_ff = new string[2];
                            rowavg_ff[0] = resultss[o][0];
                            if (o == 0)
                                rowavg_ff[1] = (Math.Round(constit.Average(), HDecimals)).ToString("F" + HDecimals.ToString()) ?? "";
                            else if (i >= 0)
                                rowavg_ff[1] = (Math.Round(constit.Average(), formating[o - 1])).ToString("F" + formating[o - 1].ToString()) ?? "";
                            else
                                rowavg_ff[1] = (Math.Round(constit.Average(), 2)).ToString("F2") ?? "";

                            tableavg_ff.Add(rowavg_ff);
                        }
                        // The closing row splits its caption over both columns, e.g. "(Average of
                        // " and "3 Scans)" for three stored scans; being non-numeric, it passes
                        // the converter unchanged.
                        rowavg_ff = new string[2];
                        rowavg_ff[0] = "(" + Localization.getString("AverageOf") + " ";
                        rowavg_ff[1] = resultssta.Count.ToString() + " " + Localization.getString("Scans") + ")";
                        tableavg_ff.Add(rowavg_ff);

                        myFFResults.ItemsSource = null;
                        for (int o = myFFResults.Columns.Count; o > 0; o--)
                            myFFResults.Columns.RemoveAt(o - 1);
                        myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 200, true, "[0]"));
                        myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 115, true, "[1]", HDecimal));
                        myFFResults.AutoGenerateColumns = false;
                        myFFResults.ItemsSource = tableavg_ff;
                    }

                    // The try only guards the queuing call. Exceptions thrown later inside
                    // ProcessRowsISI surface on the dispatcher, not here.
                    try
                    {
                        // ApplicationIdle defers colouring until layout has run, when
                        // ContainerFromItem can return the generated rows.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(ProcessRowsISI));
                    }
                    catch (Exception esss) { string thew = esss.Message; }
                }
                else
                {
                    // Single scan, or averaging off: the ISI rows are shown as they are, name at
                    // [0] and value at [1].
                    myResults.ItemsSource = null;

                    for (int o = myResults.Columns.Count; o > 0; o--)
                        myResults.Columns.RemoveAt(o - 1);
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 140, true, "[0]"));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 80, true, "[1]", HDecimal));
                    myResults.AutoGenerateColumns = false;
                    myResults.ItemsSource = resultss;

                    if (ffm)
                    {
                        myFFResults.ItemsSource = null;
                        for (int o = myFFResults.Columns.Count; o > 0; o--)
                            myFFResults.Columns.RemoveAt(o - 1);
                        myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 200, true, "[0]"));
                        myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 115, true, "[1]", HDecimal));
                        myFFResults.AutoGenerateColumns = false;
                        myFFResults.ItemsSource = resultss;
                    }
                    try
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(ProcessRowsISI));
                    }
                    catch (Exception esss) { string thew = esss.Message; }
                }

            }

            #endregion

            #region Display MLR results
            else if (shortmodelname.ToLower().EndsWith("models") || shortmodelname.ToLower().EndsWith("models-enc"))
            {
                // MLR-type rows hold name [0], unit [1] and value [2], so averaging reads [2] and
                // formating is indexed by o directly, with no H row to skip.
                if (flag_average && !cc && j > 0 && samplenames.ElementAt(0)[1] == samplenames.ElementAt(1)[1] && samplenames.ElementAt(0)[2] == samplenames.ElementAt(1)[2])
                {
                    List<string[]> tableavg = new List<string[]>();
                    for (int o = 0; o < resultss.Count; o++)
                    {
                        double[] constit = new double[resultssta.Count];
                        // Layout: name, unit, average, min, max, range.
                        string[] rowavg = new string[6];
                        for (int p = 0; p < resultssta.Count; p++)
                        {
                            constit[p] = Double.Parse(resultssta[p][o][2]);
                        }
                        rowavg[0] = resultss[o][0];
                        rowavg[1] = resultss[o][1];
                        // formating[o] requires the row count not to exceed the number of
                        // displayed constituents of the matched model.
                        if (i >= 0)
                            rowavg[2] = (Math.Round(constit.Average(), formating[o])).ToString("F" + formating[o].ToString()) ?? "";
                        else
                            rowavg[2] = (Math.Round(constit.Average(), 2)).ToString("F2") ?? "";
                        if (i >= 0)
                            rowavg[3] = (Math.Round(constit.Min(), formating[o])).ToString("F" + formating[o].ToString()) ?? "";
                        else
                            rowavg[3] = (Math.Round(constit.Min(), 2)).ToString("F2") ?? "";
                        if (i >= 0)
                            rowavg[4] = (Math.Round(constit.Max(), formating[o])).ToString("F" + formating[o].ToString()) ?? "";
                        else
                            rowavg[4] = (Math.Round(constit.Max(), 2)).ToString("F2") ?? "";
                        if (i >= 0)
                            rowavg[5] = (Math.Round(constit.Max() - constit.Min(), formating[o])).ToString("F" + formating[o].ToString()) ?? "";
                        else
                            rowavg[5] = (Math.Round(constit.Max() - constit.Min(), 2)).ToString("F2") ?? "";

                        tableavg.Add(rowavg);
                    }
                    // Same rebuild order as above: unbind, clear columns, add columns, rebind.
                    myResults.ItemsSource = null;

                    for (int o = myResults.Columns.Count; o > 0; o--)
                        myResults.Columns.RemoveAt(o - 1);
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 140, true, "[0]"));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Unit"), 60, true, "[1]"));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Average"), 80, true, "[2]", HDecimal));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Min"), 80, true, "[3]", HDecimal));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Max"), 80, true, "[4]", HDecimal));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Range"), 80, true, "[5]", HDecimal));
                    myResults.AutoGenerateColumns = false;
                    myResults.ItemsSource = tableavg;
                    // Rows whose range (entry 5) exceeds 3 are marked. ContainerFromItem returns
                    // null for rows not yet generated, so such rows are skipped, and the
                    // ProcessRows call queued below later assigns every generated row a background
                    // through ColourRows.
                    foreach (var Item in myResults.ItemsSource)
                    {
                        var dataGridRow = (DataGridRow)myResults.ItemContainerGenerator.ContainerFromItem(Item);
                        if ((double.Parse(((string[])Item)[5]) > 3) && dataGridRow != null)
                        {
                            dataGridRow.Background = System.Windows.Media.Brushes.LightSalmon;
                        }
                    }




                    // The ffm view averages the value and entries 3, 4 and 6 to 9 of every stored
                    // scan.
                    if (ffm)
                    {
                        List<string[]> tableavg_ff = new List<string[]>();
                        string[] rowavg_ff = new string[3];
                        for (int o = 0; o < resultss.Count; o++)
                        {
                            double[] constit = new double[resultssta.Count];

                            for (int p = 0; p < resultssta.Count; p++)
                            {
                                constit[p] = Double.Parse(resultssta[p][o][2]);
                            }
                            // Ten entries match the width of a plain result row, so the ffm
                            // columns bound to [0] to [2] find the same positions.
                            rowavg_ff = new string[10];
                            rowavg_ff[0] = resultss[o][0];
                            rowavg_ff[1] = resultss[o][1];
                            if (i >= 0)
                                rowavg_ff[2] = (Math.Round(constit.Average(), formating[o])).ToString("F" + formating[o].ToString()) ?? "";
                            else
                                rowavg_ff[2] = (Math.Round(constit.Average(), 2)).ToString("F2") ?? "";

                            // These entries are averaged without rounding and written with plain
                            // ToString. Entry 5 is left null, so every stored row must parse as a
                            // number at each listed index.
                            foreach (int anyway in new int[] { 3, 4, 6, 7, 8, 9 })
                            {
                                for (int p = 0; p < resultssta.Count; p++)
                                {
                                    constit[p] = Double.Parse(resultssta[p][o][anyway]);
                                }
                                rowavg_ff[anyway] = (constit.Average()).ToString() ?? "";

                            }
                            tableavg_ff.Add(rowavg_ff);
                        }
                        // The closing row puts the scan count at [2], the Value column, so the
                        // HDecimal converter formats it as a number; for example, 3 shows as 3.00
                        // with two decimals. The caption is at [0] and [1].
                        rowavg_ff = new string[3];
                        rowavg_ff[0] = "(" + Localization.getString("AverageOf") + " ";
                        rowavg_ff[2] = resultssta.Count.ToString() ?? "";
                        rowavg_ff[1] = " " + Localization.getString("Scans") + ")";
                        tableavg_ff.Add(rowavg_ff);

                        myFFResults.ItemsSource = null;
                        for (int o = myFFResults.Columns.Count; o > 0; o--)
                            myFFResults.Columns.RemoveAt(o - 1);
                        myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 200, true, "[0]"));
                        myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 115, true, "[2]", HDecimal));
                        myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Unit"), 115, true, "[1]"));
                        myFFResults.AutoGenerateColumns = false;
                        myFFResults.ItemsSource = tableavg_ff;
                    }
                    try
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(ProcessRows));
                    }
                    catch (Exception esss) { string thew = esss.Message; }
                }
                else
                {
                    // Non-averaged MLR display binds resultss directly.
                    myResults.ItemsSource = null;

                    for (int o = myResults.Columns.Count; o > 0; o--)
                        myResults.Columns.RemoveAt(o - 1);
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 120, true, "[0]"));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Unit"), 60, true, "[1]"));
                    myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 80, true, "[2]", HDecimal));
                    // The gH, nH and neighbour columns are added unless modelname (not
                    // shortmodelname) ends in an MLR model ending, matched ignoring case.
                    if (!modelname.ToLower().EndsWith(".mlrmodels") && !modelname.ToLower().EndsWith("mlrmodels-enc"))
                    {
                        // gH and nH use HDecimals, the decimals used for the H row in ISI tables.
                        myResults.Columns.Add(AddDataGridTextColumn("gH", 60, true, "[3]", HDecimals));
                        myResults.Columns.Add(AddDataGridTextColumn("nH", 60, true, "[4]", HDecimals));
                        myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("NextNeighbor"), 100, true, "[5]"));
                    }
                    myResults.AutoGenerateColumns = false;
                    myResults.ItemsSource = resultss;

                    if (ffm)
                    {
                        List<string[]> tableff = new List<string[]>();
                        if (resultss == null) return;
                        // Copies the first ten entries of each row, so every result row must have
                        // at least ten entries or this throws.
                        for (int o = 0; o < resultss.Count; o++) { string[] ss = { resultss.ElementAt(o)[0], resultss.ElementAt(o)[1], resultss.ElementAt(o)[2], resultss.ElementAt(o)[3], resultss.ElementAt(o)[4], resultss.ElementAt(o)[5], resultss.ElementAt(o)[6], resultss.ElementAt(o)[7], resultss.ElementAt(o)[8], resultss.ElementAt(o)[9] }; tableff.Add(ss); }
                        myFFResults.ItemsSource = null;

                        for (int o = myFFResults.Columns.Count; o > 0; o--)
                            myFFResults.Columns.RemoveAt(o - 1);
                        myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 230, true, "[0]"));
                        myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 100, true, "[2]", HDecimal));
                        myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Unit"), 100, true, "[1]"));
                        myFFResults.AutoGenerateColumns = false;
                        myFFResults.ItemsSource = tableff;
                    }

                    try
                    {
                        // ProcessRows colours by value [2], gH [3] and nH [4], matching the column
                        // layout above.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(ProcessRows));
                    }
                    catch (Exception esss) { string thew = esss.Message; }
                }
            }

            #endregion

            #region Display LWM or Naval results
            else if (shortmodelname.ToLower().EndsWith(".rcp") || (PRDmode && shortmodelname.ToLower().EndsWith(".prd")))
            {
                bool otherlw = false;

                // RCP and (in PRD mode) PRD results always show the gH, nH and neighbour columns,
                // with no averaging path.
                myResults.ItemsSource = null;
                for (int o = myResults.Columns.Count; o > 0; o--)
                    myResults.Columns.RemoveAt(o - 1);
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 120, true, "[0]"));
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Unit"), 60, true, "[1]"));
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 80, true, "[2]", HDecimal));
                myResults.Columns.Add(AddDataGridTextColumn("gH", 60, true, "[3]", HDecimals));
                myResults.Columns.Add(AddDataGridTextColumn("nH", 60, true, "[4]", HDecimals));
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("NextNeighbor"), 100, true, "[5]"));
                myResults.AutoGenerateColumns = false;
                myResults.ItemsSource = resultss;

                if (ffm)
                {
                    List<string[]> tableff = new List<string[]>();
                    if (resultss == null) return;
                    for (int o = 0; o < resultss.Count; o++)
                    {
                        // Entries 1 and 2 are swapped in the copy so the ffm Value column reads
                        // [1] and Unit reads [2].
                        string[] ss = { resultss.ElementAt(o)[0], resultss.ElementAt(o)[2], resultss.ElementAt(o)[1], resultss.ElementAt(o)[3], resultss.ElementAt(o)[4], resultss.ElementAt(o)[5], resultss.ElementAt(o)[6], resultss.ElementAt(o)[7], resultss.ElementAt(o)[8], resultss.ElementAt(o)[9] };
                        tableff.Add(ss);
                    }
                    myFFResults.ItemsSource = null;
                    for (int o = myFFResults.Columns.Count; o > 0; o--)
                        myFFResults.Columns.RemoveAt(o - 1);
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 230, true, "[0]"));
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 100, true, "[1]", HDecimal));
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Unit"), 100, true, "[2]"));
                    myFFResults.AutoGenerateColumns = false;
                    myFFResults.ItemsSource = tableff;
                }
                try
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(ProcessRows));
                }
                catch (Exception esss) { string thew = esss.Message; }
            }

            #endregion

            #region Display R results
            else if (shortmodelname.ToLower().EndsWith(".r") || shortmodelname.ToLower().EndsWith(".py"))
            {
                bool otherlw = false;
                // R and Python model results carry a remark at [3]; their value is always shown
                // with two decimals, not HDecimal.
                myResults.ItemsSource = null;

                for (int o = myResults.Columns.Count; o > 0; o--)
                    myResults.Columns.RemoveAt(o - 1);
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 120, true, "[0]"));
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Unit"), 60, true, "[1]"));
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 80, true, "[2]", 2));
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Remark"), 150, true, "[3]"));
                myResults.AutoGenerateColumns = false;
                myResults.ItemsSource = resultss;

                if (ffm)
                {
                    List<string[]> tableff = new List<string[]>();
                    if (resultss == null) return;
                    // Same ten-entry copy with unit and value swapped, so each row needs ten
                    // entries.
                    for (int o = 0; o < resultss.Count; o++) { string[] ss = { resultss.ElementAt(o)[0], resultss.ElementAt(o)[2], resultss.ElementAt(o)[1], resultss.ElementAt(o)[3], resultss.ElementAt(o)[4], resultss.ElementAt(o)[5], resultss.ElementAt(o)[6], resultss.ElementAt(o)[7], resultss.ElementAt(o)[8], resultss.ElementAt(o)[9] }; tableff.Add(ss); }
                    myFFResults.ItemsSource = null;

                    for (int o = myFFResults.Columns.Count; o > 0; o--)
                        myFFResults.Columns.RemoveAt(o - 1);
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 230, true, "[0]"));
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 100, true, "[1]", 2));
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Unit"), 100, true, "[2]"));
                    myFFResults.AutoGenerateColumns = false;
                    myFFResults.ItemsSource = tableff;
                }
                try
                {
                    // ProcessRowsR applies only constituent limits to value [2], with no H checks.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(ProcessRowsR));
                }
                catch (Exception esss) { string thew = esss.Message; }
            }
            #endregion

            #region Display TCA results
            else if (shortmodelname.ToLower() == "sabina")
            {
                // This exact lower-case model name selects a two-column table of name and value,
                // as in single ISI display.
                myResults.ItemsSource = null;

                for (int o = myResults.Columns.Count; o > 0; o--)
                    myResults.Columns.RemoveAt(o - 1);
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 140, true, "[0]"));
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 80, true, "[1]", HDecimal));
                myResults.AutoGenerateColumns = false;
                myResults.ItemsSource = resultss;

                if (ffm)
                {
                    List<string[]> tableff = new List<string[]>();
                    if (resultss == null) return;
                    myFFResults.ItemsSource = null;
                    for (int o = myFFResults.Columns.Count; o > 0; o--)
                        myFFResults.Columns.RemoveAt(o - 1);
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 230, true, "[0]"));
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 100, true, "[1]", 2));
                    myFFResults.AutoGenerateColumns = false;
                    // The ffm grid binds resultss itself here, not a copy.
                    myFFResults.ItemsSource = resultss;
                }
                try
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(ProcessRows));
                }
                catch (Exception esss) { string thew = esss.Message; }
            }
            #endregion

            #region Display generic results
            else
            {
                // Any other model ending shows nothing: resultss is replaced by an empty list,
                // which the history update and check-cell code below then also see.
                myResults.ItemsSource = null;


                resultss = new List<string[]>();
                if (ffm)
                {
                    List<string[]> tableff = new List<string[]>();
                    if (resultss == null) return;
                    myFFResults.ItemsSource = null;
                    for (int o = myFFResults.Columns.Count; o > 0; o--)
                        myFFResults.Columns.RemoveAt(o - 1);
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 230, true, "[0]"));
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 100, true, "[1]", 2));
                    myFFResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Unit"), 100, true, "[2]"));
                    myFFResults.AutoGenerateColumns = false;
                    myFFResults.ItemsSource = tableff;
                }

                myResults.AutoGenerateColumns = false;
                myResults.ItemsSource = resultss;
            }
            #endregion

            // The history update runs after the grids are filled, unless the window is stand-alone
            // and the second flag is clear.
            if (!StandAlone || Peter) updateHistory();

            // Check-cell mode replaces whatever table was built above with one row per
            // constituent, compared against its stored history.
            if (cc)
            {
                // Row 0 receives up to 30 stored values from ReadFromDB; the returned array's
                // length is taken as their count.
                float[,] myFloat = new float[1, 30];
                List<string[]> drie = new List<string[]>();
                // valcol is 2 for layouts with a unit column at [1] and 1 otherwise, matching
                // where each branch keeps the value.
                int valcol = (shortmodelname.ToLower().EndsWith("models") || shortmodelname.ToLower().EndsWith("models-enc") || shortmodelname.ToLower().EndsWith(".rcp") || (PRDmode && shortmodelname.ToLower().EndsWith(".prd"))) ? 2 : 1;
                string[] test2 = new string[8];
                test2[0] = null;
                test2[1] = null;
                test2[2] = null;
                test2[3] = null;
                test2[4] = null;
                test2[5] = null;
                test2[6] = null;
                test2[7] = null;
                // Starts at row 1, skipping row 0. Stored history index and formating both use o -
                // 1, so constituent row 1 pairs with history 0.
                for (int o = 1; o < resultss.Count; o++)
                {
                    string[] test = ReadFromDB(myFloat, lastModel.Trim(), o - 1);
                    // nw is a member outside this method, so this loop overwrites its value. An
                    // empty history returns from the whole method and leaves the table built above
                    // in place.
                    nw = test.Length;
                    if (nw == 0) return;
                    float Average = 0;
                    float StdDev = 0;
                    OxyPlot.Wpf.PlotView plt = myCanvas1;

                    // Mean and population standard deviation (divide by nw). Example: 10, 12, 14
                    // give mean 12 and StdDev √(8/3) ≈ 1.633.
                    for (int k = 0; k < nw; k++)
                    {
                        Average += myFloat[0, k];
                    }
                    Average /= nw;
                    for (int k = 0; k < nw; k++)
                    {
                        StdDev += (myFloat[0, k] - Average) * (myFloat[0, k] - Average);
                    }
                    StdDev = (float)Math.Sqrt(StdDev / nw);

                    // Row layout: 0 name, 1 value, 2 to 6 the -3σ, -2σ, mean, +2σ and +3σ lines, 7
                    // z-score, 8 and 9 chart bounds, 10 blank, 11 z with a dot separator. A new
                    // array per row matters because drie keeps references.
                    test2 = new string[12];
                    test2[0] = resultss[o][0];
                    test2[1] = resultss[o][valcol];
                    // With the example above and two decimals, entries 2 to 6 become 7.10, 8.73,
                    // 12.00, 15.27 and 16.90.
                    if (i >= 0)
                        test2[2] = (Math.Round(Average - 3 * StdDev, formating[o - 1])).ToString("F" + formating[o - 1].ToString()) ?? "";
                    else
                        test2[2] = (Math.Round(Average - 3 * StdDev, 2)).ToString("F2") ?? "";
                    if (i >= 0)
                        test2[3] = (Math.Round(Average - 2 * StdDev, formating[o - 1])).ToString("F" + formating[o - 1].ToString()) ?? "";
                    else
                        test2[3] = (Math.Round(Average - 2 * StdDev, 2)).ToString("F2") ?? "";
                    if (i >= 0)
                        test2[4] = (Math.Round(Average, formating[o - 1])).ToString("F" + formating[o - 1].ToString()) ?? "";
                    else
                        test2[4] = (Math.Round(Average, 2)).ToString("F2") ?? "";
                    if (i >= 0)
                        test2[5] = (Math.Round(Average + 2 * StdDev, formating[o - 1])).ToString("F" + formating[o - 1].ToString()) ?? "";
                    else
                        test2[5] = (Math.Round(Average + 2 * StdDev, 2)).ToString("F2") ?? "";
                    if (i >= 0)
                        test2[6] = (Math.Round(Average + 3 * StdDev, formating[o - 1])).ToString("F" + formating[o - 1].ToString()) ?? "";
                    else
                        test2[6] = (Math.Round(Average + 3 * StdDev, 2)).ToString("F2") ?? "";
                    // z = (value - mean) / StdDev; value 15 in the example gives 1.8. When all
                    // stored values are equal, StdDev is 0 and z becomes infinite or NaN.
                    test2[7] = (Math.Round((Double.Parse(resultss[o][valcol]) - Average) / StdDev, 1)).ToString("F1") ?? "";
                    // Chart bounds sit 10% beyond the ±3σ lines, moving away from the band
                    // whichever sign they have. Example: 7.10 × 0.9 ≈ 6.39 and 16.90 × 1.1 ≈
                    // 18.59.
                    if (Average - 3 * StdDev < 0)
                        test2[8] = (Math.Round((Average - 3 * StdDev) * 1.1, 2)).ToString() ?? "";
                    else
                        test2[8] = (Math.Round((Average - 3 * StdDev) * 0.9, 2)).ToString() ?? "";
                    if (Average + 3 * StdDev > 0)
                        test2[9] = (Math.Round((Average + 3 * StdDev) * 1.1, 2)).ToString() ?? "";
                    else
                        test2[9] = (Math.Round((Average + 3 * StdDev) * 0.9, 2)).ToString() ?? "";
                    test2[10] = "";
                    // Replacing commas gives an invariant-style copy of z when the current culture
                    // writes decimals with a comma.
                    test2[11] = test2[7].Replace(",", ".");

                    // Writes the row number and the first ten entries, tab-separated, to the
                    // console for each constituent.
                    Console.Out.Write((o + 1).ToString() + "\t");
                    for (int k = 0; k < 10; k++)
                        Console.Out.Write(test2[k] + "\t");
                    Console.Out.Write("\n");
                    drie.Add(test2);
                }

                myResults.ItemsSource = null;

                for (int o = myResults.Columns.Count; o > 0; o--)
                    myResults.Columns.RemoveAt(o - 1);
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Constituent"), 140, true, "[0]"));
                myResults.Columns.Add(AddDataGridTextColumn(Localization.getString("Value"), 80, true, "[1]", HDecimal));
                // z is shown from entry 7 with one decimal; the next column binds the blank entry
                // 10.
                myResults.Columns.Add(AddDataGridTextColumn("z", 50, true, "[7]", 1));
                myResults.Columns.Add(AddDataGridTextColumn("", 50, true, "[10]", 1));
                // The Evaluation column draws entry 1, the current value, against the bands in
                // entries 2 to 9 via QCBar.
                myResults.Columns.Add(AddDataGridTemplateColumn("Evaluation", 180, "[1]"));
                myResults.AutoGenerateColumns = false;
                myResults.ItemsSource = drie;
            }
        }

        /// <summary>A read-only text column bound to entry bindingPath ("[k]") of a string[] row; decimals >= 0 formats numbers.</summary>
        private DataGridTextColumn AddDataGridTextColumn(string header, int width, bool readOnly, string bindingPath, int decimals = -1)
        {
            // A path such as "[2]" indexes the string[] row that serves as each grid item.
            System.Windows.Data.Binding binding = new System.Windows.Data.Binding(bindingPath);
            // Without a converter the text is shown exactly as stored in the row.
            if (decimals >= 0) binding.Converter = new NumberFormat(decimals);
            return new DataGridTextColumn { Header = header, Width = width, IsReadOnly = readOnly, Binding = binding };
        }

        /// <summary>Formats a number held as text with a fixed count of decimals; other text passes unchanged.</summary>
        private class NumberFormat : System.Windows.Data.IValueConverter
        {
            private readonly int decimals;
            public NumberFormat(int decimals) { this.decimals = decimals; }
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                double d;
                // Text parsed in the current culture is rewritten with fixed decimals; for
                // example, "3.14159" with 2 becomes "3.14". Non-numeric text such as captions, and
                // non-string values, pass unchanged.
                return value is string s && double.TryParse(s, out d) ? d.ToString("F" + decimals) : value;
            }
            /// <summary>
            /// Columns are read-only, so values are passed back unchanged.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }

        /// <summary>
        /// The QC column: draws the value of entry bindingPath of a row against its -3/-2/+2/+3 sigma limits
        /// (entries 2, 3, 5, 6) on the chart range of entries 8 and 9.
        /// </summary>
        private DataGridTemplateColumn AddDataGridTemplateColumn(string header, int width, string bindingPath)
        {
            // The cell's visual tree is a single QCBar, created anew for each generated cell.
            FrameworkElementFactory bar = new FrameworkElementFactory(typeof(QCBar));
            // A Binding with no path binds to the whole DataContext, the row's string[].
            bar.SetBinding(QCBar.RowProperty, new System.Windows.Data.Binding());
            // The path must have the form "[n]"; other text makes int.Parse throw.
            bar.SetValue(QCBar.ValueIndexProperty, int.Parse(bindingPath.Trim('[', ']')));
            return new DataGridTemplateColumn { Header = header, Width = width, CellTemplate = new DataTemplate { VisualTree = bar } };
        }

        /// <summary>
        /// Draws one horizontal bar per check-cell row: a salmon background, a khaki band from -3σ
        /// to +3σ, a green band from -2σ to +2σ, and a 3-pixel black marker at the value.
        /// </summary>
        private class QCBar : FrameworkElement
        {
            /// <summary>
            /// AffectsRender makes a new row or index trigger OnRender again.
            /// </summary>
            public static readonly DependencyProperty RowProperty = DependencyProperty.Register("Row", typeof(string[]), typeof(QCBar), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
            public static readonly DependencyProperty ValueIndexProperty = DependencyProperty.Register("ValueIndex", typeof(int), typeof(QCBar), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsRender));
            /// <summary>
            /// Asks only for a height of 16; the width comes from the column.
            /// </summary>
            protected override Size MeasureOverride(Size availableSize) => new Size(0, 16);
            protected override void OnRender(DrawingContext dc)
            {
                string[] row = GetValue(RowProperty) as string[];
                double[] v = new double[12];
                // Entries 8 and 9 need at least ten entries. v has 12 slots, so ValueIndex must
                // stay below 12.
                if (row == null || row.Length < 10) return;
                // Each needed entry is tried in the current culture, then the invariant culture;
                // if any one fails, nothing is drawn.
                foreach (int k in new[] { (int)GetValue(ValueIndexProperty), 2, 3, 5, 6, 8, 9 })
                    if (!double.TryParse(row[k], out v[k]) && !double.TryParse(row[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v[k])) return;
                double lo = v[8], hi = v[9], w = ActualWidth, h = ActualHeight > 0 ? ActualHeight : 16;
                // An empty or inverted chart range, or a cell not yet laid out, draws nothing.
                if (hi <= lo || w <= 0) return;
                // Maps a value to a pixel in the cell, clamped to its edges. Example: range 6.39
                // to 18.59 over 180 px puts 15 at about 127 px.
                Func<double, double> x = d => Math.Max(0, Math.Min(w, (d - lo) / (hi - lo) * w));
                dc.DrawRectangle(Brushes.LightSalmon, null, new Rect(0, 0, w, h));
                // The bands are drawn after the background, so the narrower green band ends up on
                // top of the khaki one.
                dc.DrawRectangle(Brushes.Khaki, null, new Rect(x(v[2]), 0, x(v[6]) - x(v[2]), h));
                dc.DrawRectangle(Brushes.LightGreen, null, new Rect(x(v[3]), 0, x(v[5]) - x(v[3]), h));
                double p = x(v[(int)GetValue(ValueIndexProperty)]);
                // The marker is centred on the value and kept inside the left edge.
                dc.DrawRectangle(Brushes.Black, null, new Rect(Math.Max(0, p - 1.5), 0, 3, h));
            }
        }

        /// <summary>
        /// Colours the result rows of myResults by the limits of the product's constituents (red outside Lal/Ual,
        /// yellow outside Lwl/Uwl) and by the H limits (orange when gH > HLimit or nH > nHLimit).
        /// </summary>
        private void ColourRows(int valueIndex, int hIndex, int nhIndex)
        {
            // Finds the constituents of the same calibration model chosen in updateResults; with
            // no match, only the H checks can colour rows.
            List<Const> consts = null;
            for (int k = 0; k < calModels.Count; k++)
                if (calModels[k].ModelFiles[0].Code == lastModel && calModels[k].ModelFiles[0].FileName.ToLower() == modelname.ToLower()) { consts = calModels[k].modelfiles[0].constituents; break; }
            // Only generated rows can be coloured, so this runs after layout, through the
            // idle-priority dispatch.
            if (myResults.ItemsSource == null) return;
            foreach (var item in myResults.ItemsSource)
            {
                string[] row = item as string[];
                DataGridRow dataGridRow = (DataGridRow)myResults.ItemContainerGenerator.ContainerFromItem(item);
                if (row == null || dataGridRow == null || row.Length <= valueIndex) continue;
                double value, h;
                Brush brush = null;
                // A row matches a constituent by Name or by Constituent against its first entry.
                Const c = consts?.FirstOrDefault(o => o.Name == row[0] || o.Constituent == row[0]);
                // Limits count only when Lal < Ual, and warning limits only when Lwl < Uwl.
                // Example: Lal 10, Ual 20, Lwl 12, Uwl 18: 21 is salmon, 11 is khaki, 15 gets no
                // limit colour.
                if (c != null && double.TryParse(row[valueIndex], out value) && c.Lal < c.Ual)
                {
                    if (value < c.Lal || value > c.Ual) brush = Brushes.LightSalmon;
                    else if (c.Lwl < c.Uwl && (value < c.Lwl || value > c.Uwl)) brush = Brushes.Khaki;
                }
                // H checks run only when no limit colour was set, and only when the limit is
                // positive, gH first and then nH.
                if (brush == null && hIndex >= 0 && row.Length > hIndex && HLimit > 0 && double.TryParse(row[hIndex], out h) && h > HLimit) brush = Brushes.Orange;
                if (brush == null && nhIndex >= 0 && row.Length > nhIndex && nHLimit > 0 && double.TryParse(row[nhIndex], out h) && h > nHLimit) brush = Brushes.Orange;
                // Every generated row is assigned a brush, white when no rule applies, replacing
                // any colour set earlier.
                dataGridRow.Background = brush ?? Brushes.White;
            }
        }

        /// <summary>
        /// Layout with value [2], gH [3] and nH [4].
        /// </summary>
        private void ProcessRows() { ColourRows(2, 3, 4); }

        /// <summary>ISI table: row 0 is H (against HLimit), the others are constituents with their value at [1].</summary>
        private void ProcessRowsISI() { ColourRows(1, -1, -1); if (resultss.Count > 0) ColourHRow(); }

        /// <summary>
        /// Marks row 0 orange when its value at [1] exceeds a positive HLimit; nothing happens when
        /// the grid is not bound to a List&lt;string[]&gt;.
        /// </summary>
        private void ColourHRow()
        {
            double h;
            if (myResults.ItemsSource is List<string[]> rows && rows.Count > 0 && rows[0].Length > 1 && HLimit > 0 && double.TryParse(rows[0][1], out h) && h > HLimit)
            {
                DataGridRow r = (DataGridRow)myResults.ItemContainerGenerator.ContainerFromItem(rows[0]);
                if (r != null) r.Background = Brushes.Orange;
            }
        }

        /// <summary>
        /// Value at [2]; the -1 indexes switch off the gH and nH checks.
        /// </summary>
        private void ProcessRowsR() { ColourRows(2, -1, -1); }

        /// <summary>Plots the first n rows of spectra (nw points from sw to ew) on plot, y axis titled ylabel.</summary>
        private void PaintOnCanvas(OxyPlot.Wpf.PlotView plot, float[,] spectra, int n, int nw, float sw, float ew, string ylabel)
        {
            if (spectra == null) return;
            PlotModel model = new PlotModel();
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "nm" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = ylabel });
            int points = Math.Min(nw, spectra.GetLength(1));
            for (int s = 0; s < Math.Min(n, spectra.GetLength(0)); s++)
            {
                LineSeries line = new LineSeries { StrokeThickness = 1 };
                for (int i = 0; i < points; i++)
                    line.Points.Add(new DataPoint(nw > 1 ? sw + (ew - sw) * i / (nw - 1) : sw, spectra[s, i]));
                model.Series.Add(line);
            }
            // Replacing the model and invalidating with true makes the view redraw from the new
            // data.
            plot.Model = model;
            plot.InvalidatePlot(true);
        }

        /// <summary>
        /// Wraps a single spectrum as a one-row array; n is ignored and one line is drawn.
        /// </summary>
        private void PaintOnCanvas(OxyPlot.Wpf.PlotView plot, float[] spectrum, int n, int nw, float sw, float ew, string ylabel)
        {
            if (spectrum == null) return;
            float[,] one = new float[1, spectrum.Length];
            for (int i = 0; i < spectrum.Length; i++) one[0, i] = spectrum[i];
            PaintOnCanvas(plot, one, 1, nw, sw, ew, ylabel);
        }

        /// <summary>
        /// Check-cell control chart: the stored history of the product's first constituent, with its mean and,
        /// when limits is set, the +/-2 and +/-3 sigma lines.
        /// </summary>
        private void PaintCC(bool limits)
        {
            // History index 0 matches the first constituent row used by the check-cell table in
            // updateResults.
            float[,] values = new float[1, 30];
            string[] dates = ReadFromDB(values, lastModel.Trim(), 0);
            int n = dates.Length;
            if (n == 0) return;
            PlotModel model = new PlotModel { Title = modelName };
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = Localization.getString("Scans") });
            // The y axis is titled with the name in row 1 of resultss when that row exists.
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = resultss.Count > 1 ? resultss[1][0] : "" });
            LineSeries line = new LineSeries { MarkerType = MarkerType.Circle };
            double mean = 0, sd = 0;
            for (int k = 0; k < n; k++) { line.Points.Add(new DataPoint(k + 1, values[0, k])); mean += values[0, k]; }
            mean /= n;
            // Population standard deviation, as in updateResults, so the lines agree with the
            // table's σ values.
            for (int k = 0; k < n; k++) sd += (values[0, k] - mean) * (values[0, k] - mean);
            sd = Math.Sqrt(sd / n);
            model.Series.Add(line);
            model.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Horizontal, Y = mean });
            // ±3σ lines are red and ±2σ lines orange, both dashed; the mean line is solid.
            if (limits)
                foreach (double f in new[] { -3.0, -2.0, 2.0, 3.0 })
                    model.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Horizontal, Y = mean + f * sd, LineStyle = LineStyle.Dash, Color = Math.Abs(f) > 2 ? OxyColors.Red : OxyColors.Orange });
            myCanvas1.Model = model;
            myCanvas1.InvalidatePlot(true);
        }

        /// <summary>After a check-cell scan the chart is drawn again with its limit lines.</summary>
        private void endCC()
        {
            // Does nothing outside check-cell mode.
            if (cc) PaintCC(true);
        }

        /// <summary>After each scan: the servers and the OPC control item report that the scanner waits again.</summary>
        private void finished_scanning()
        {
            // Each report happens only for a service that is in use; the OPC item is written only
            // when Mode is 5.
            if (HTTPServerUsed) http.status = "done";
            if (WSServerUsed) { ws.status = "done"; ws.Status(); }
            if (OPCused && Mode == 5) opc.writeItem("BlueScan.Control", "WAITING");
        }

        /// <summary>
        /// Math.Round defaults to rounding half to even: 0.125 to two digits gives 0.12.
        /// </summary>
        private double Round(double value, int digits)
        {
            return Math.Round(value, digits);
        }
    }
}
