/*
 * Builds a device-test PDF report for the instrument and saves it to a file the user picks.
 * GenerateScottPlot_EQA_InspectiaPDF first asks for a target path. It then lays out one QuestPDF
 * page flow: a cover with an optional header image, the serial number, the date and an optional
 * signature image, followed by one section per measured sample. Each section draws that sample's
 * spectrum with ScottPlot as SVG. For sample names containing "r10" or "r80" it also adds a noise
 * plot and a results table whose values are read from the active R session. The sample lists, the
 * spectrum objects and the R objects lab_data and eqa_report must be filled before the call, and a
 * spectrum whose split index nw1 is zero gets it computed and stored on it.
 */
using bbScripts;
using ConfigDB;
using LogDB;
using _3_839_zList.Views;
using _3_838_zEquations;
using _3_839_Print;
using _3_841_Misc;
using Accord.Math;
using Accord.Neuro.Networks;
using Accord.Statistics;
using Alligator;
using AppAction;
using DataCore;
using DatabaseG8;
using EasyModbus;
using HardwareG8;
using ICSharpCode.AvalonEdit.Rendering;
using MahApps.Metro;
using MahApps.Metro.Controls;
using Microsoft.VisualBasic.Devices;
using MQTTnet;
using Newtonsoft.Json;
using NLog;
using OpcNetApi;
using Renci.SshNet;
using Em = System.Environment;
using OxyPlot;
using OxyPlot.Wpf;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using ProtosPluginContract;
using ProtosPluginCore;
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RDotNet;
using ScottPlot;
using ScottPlot.Panels;
using ScottPlot.Plottables;
using SimpleMapi;
using SixLabors.ImageSharp.Formats;
using SystemII;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using Page = QuestPDF.Fluent.Page;
using Colors = ScottPlot.Colors;
using System.Windows.Threading;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Nothing is built or written unless the user confirms the save dialog, because ShowDialog
        /// returns true only when the user confirms.
        /// </summary>
        private void GenerateScottPlot_EQA_InspectiaPDF()
        {
            // DateTime.Today has its time part set to midnight, so the cover shows only the day,
            // formatted as year-month-day with dashes.
            DateTime dt = DateTime.Today;
            // The suggested file name is eqareport, and the dialog adds .pdf when the user types a
            // name without an extension.
            Microsoft.Win32.SaveFileDialog op = new Microsoft.Win32.SaveFileDialog();
            op.FileName = "eqareport";
            op.DefaultExt = ".pdf";
            if (op.ShowDialog() == true)
            {
                // Document.Create only stores the layout callbacks; they run when GeneratePdf is
                // called further down, so every field they use is read at generation time, not
                // here.
                var document = QuestPDF.Fluent.Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        // This is a single page definition; QuestPDF continues the column onto as
                        // many physical pages as the content needs, each with 50-point margins.
                        page.Margin(50);
                        page.PageColor(QuestPDF.Helpers.Colors.White);
                        page.DefaultTextStyle(x => x.FontSize(10).FontColor(QuestPDF.Helpers.Colors.Black));
                        page.Content().Column(column =>
                        {
                            string imagefile;
                            column.Spacing(10);

                            // The header image is searched for in three places, in this order:
                            // filepath itself, then the "00 - EQA Dateien" folder one level up,
                            // then the same folder two levels up. The last candidate is kept even
                            // if it is missing, so the existence check below decides.
                            imagefile = filepath + @"\header.png";
                            if (!File.Exists(imagefile))
                            {
                                imagefile = filepath + @"\..\00 - EQA Dateien\header.png";
                                if (!File.Exists(imagefile))
                                {
                                    imagefile = filepath + @"\..\..\00 - EQA Dateien\header.png";
                                }
                            }
                            // The header image, scaled to 450 points wide, and the bold subtitle
                            // line appear together or not at all.
                            if (File.Exists(imagefile))
                            {
                                column.Item().Width(450).Image(imagefile).FitWidth();
                                column.Item().Text($"VDLUFA Qualitätssicherung für NIRS Geräte").Bold();
                            }
                            // Empty text items act as vertical spacers throughout the report;
                            // their PaddingTop value sets the size of the gap.
                            column.Item().PaddingTop(10).Text("");

                            column.Item().Text("Gerätetest").Bold().FontSize(16);
                            column.Item().PaddingTop(20).Text("");
                            // The serial number is read from spc.sn at the moment the PDF is
                            // generated.
                            column.Item().Text($"Instrument mit der Seriennummer: {spc.sn}").Bold();
                            column.Item().Text($"Während der Erstellung der Standardisierung wurde eine Referenzprobe mit gemessen und ausgewertet.");
                            column.Item().PaddingTop(200).Text("");
                            // The date row uses a 70-point label column and a 100-point value
                            // column; the signature row below reuses the same widths, so the
                            // signature image sits under the date value.
                            column.Item().Row(row =>
                            {
                                row.ConstantItem(70).Text($"Datum").Bold();
                                row.ConstantItem(100).Text($"{dt:yyyy-MM-dd}").Bold();
                            });
                            // The signature image is looked up the same way as the header image:
                            // filepath first, then one level up, then two levels up.
                            string imagefile1 = filepath + @"\signa.png";
                            if (!File.Exists(imagefile1))
                            {
                                imagefile1 = filepath + @"\..\00 - EQA Dateien\signa.png";
                                if (!File.Exists(imagefile1))
                                {
                                    imagefile1 = filepath + @"\..\..\00 - EQA Dateien\signa.png";
                                }
                            }
                            // If the signature image is found, it is placed in the 100-point value
                            // column; if not, a 25-point gap takes its place before the signature
                            // line.
                            if (File.Exists(imagefile1))
                            {
                                column.Item().PaddingTop(5).Text("");
                                column.Item().Row((row) =>
                                {
                                    row.ConstantItem(70).Text($"");
                                    row.ConstantItem(100).Image(imagefile1).FitWidth();
                                });
                            }
                            else column.Item().PaddingTop(25).Text("");

                            column.Item().Text($"Unterschrift: _______________________________________").Bold();
                            // Extend makes the empty item fill the rest of the current page, so
                            // the first sample section starts on a new page.
                            column.Item().Extend().Text("");
                            // ll_isis, ll_samplenames, ll_sampledates and ll_pos are indexed in
                            // parallel by the same index. The loop is bounded by ll_isis.Count, so
                            // the other lists need at least that many entries.
                            for (int i = 0; i < ll_isis.Count; i++)
                            {
                                // jj is a per-iteration copy of the index. A C# for-loop variable
                                // is one variable shared by all iterations, so callbacks that run
                                // later, such as the Svg lambdas during GeneratePdf, would
                                // otherwise see its final value.
                                int jj = i;
                                Debug.WriteLine("i: " + i.ToString());
                                column.Item().Row((row) =>
                                {
                                    row.ConstantItem(200).Text($"Der interne Probenname lautet: ");
                                    row.ConstantItem(250).Text($"{ll_samplenames[jj]}").Bold();

                                });
                                // The sample name is matched case-insensitively by substring, and
                                // the first match wins in the order r10, r80, wsr, wl, nstd2,
                                // pom002. For example, "Probe_R80_wl" gets R80SampleRow. A name
                                // matching none of these gets no description row.
                                if (ll_samplenames[jj].ToLower().Contains("r10")) column.Item().Row(R10SampleRow);
                                else if (ll_samplenames[jj].ToLower().Contains("r80")) column.Item().Row(R80SampleRow);
                                else if (ll_samplenames[jj].ToLower().Contains("wsr")) column.Item().Row(WsrSampleRow);
                                else if (ll_samplenames[jj].ToLower().Contains("wl")) column.Item().Row(WlSampleRow);
                                else if (ll_samplenames[jj].ToLower().Contains("nstd2")) column.Item().Row(Nstd2SampleRow);
                                else if (ll_samplenames[jj].ToLower().Contains("pom002")) column.Item().Row(Pom002SampleRow);
                                column.Item().Row((row) =>
                                {
                                    row.ConstantItem(200).Text($"Datum der NIRS-Messung der Probe: ");
                                    row.ConstantItem(250).Text($"{ll_sampledates[i]}").Bold();
                                });
                                column.Item().Text("");

                                // The callback receives the space QuestPDF gives a box with a 2:1
                                // aspect ratio and returns ScottPlot SVG drawn at that size, with
                                // the width and height truncated to whole units.
                                column.Item().AspectRatio(2).Svg(size =>
                                {
                                    Debug.WriteLine("i: " + i.ToString() + "jj: " + jj.ToString());
                                    ScottPlot.Plot spIn = new ScottPlot.Plot();
                                    double maxyval;
                                    double minyval;

                                    double[] xval;
                                    double[] yval;
                                    double[] xval1;
                                    double[] yval1;
                                    // The spectrum is one continuous curve when there is no second
                                    // detector start (sw2 is 0) or when it equals sw. Otherwise it
                                    // is drawn as two curves split at index nw1.
                                    if (ll_isis[jj].sw2 == 0 || ll_isis[jj].sw == ll_isis[jj].sw2)
                                    {
                                        xval = new double[ll_isis[jj].nw];
                                        yval = new double[ll_isis[jj].nw];
                                        for (int w = 0; w < ll_isis[jj].nw; w++)
                                        {
                                            // The wavelength grid is linear from sw at w = 0 to ew
                                            // at w = nw - 1. For example, sw 400, ew 2500 and nw
                                            // 1051 give a 2 nm step, so w = 10 maps to 420. Row
                                            // ll_pos[jj] of l_spect holds this sample's values.
                                            xval[w] = ll_isis[jj].sw + (ll_isis[jj].ew - ll_isis[jj].sw) / (ll_isis[jj].nw - 1) * w;
                                            yval[w] = ll_isis[jj].l_spect[ll_pos[jj], w];
                                        }
                                        var sp0 = spIn.Add.Scatter(xval, yval);
                                        sp0.LineStyle.Width = 1;
                                        sp0.LineColor = Colors.Green;
                                        sp0.LineStyle.Pattern = LinePattern.Solid;
                                        sp0.MarkerStyle.Size = 0;
                                        maxyval = yval.Max();
                                        minyval = yval.Min();
                                    }
                                    else
                                    {
                                        // dual detector
                                        if (ll_isis[jj].nw1 == 0) ll_isis[jj].nw1 = (int)((ll_isis[jj].sw2 - ll_isis[jj].sw) / ((ll_isis[jj].ew - ll_isis[jj].sw) / (ll_isis[jj].nw - 1)));
                                        // When nw1 is zero, the line above derives it as the index
                                        // of sw2 on the same grid and stores it back on the
                                        // spectrum object. With sw 400, ew 2500, nw 1051 and sw2
                                        // 1100, nw1 = 700 / 2 = 350.
                                        xval = new double[ll_isis[jj].nw1];
                                        yval = new double[ll_isis[jj].nw1];

                                        // The first curve holds data for indices 0 to nw1 - 6; its
                                        // last five slots are set to NaN, so ScottPlot leaves them
                                        // undrawn. In the example, indices 345 to 349 are blank
                                        // and the curve ends at 1088 nm.
                                        for (int w = 0; w < ll_isis[jj].nw1 - 5; w++)
                                        {
                                            xval[w] = ll_isis[jj].sw + (ll_isis[jj].ew - ll_isis[jj].sw) / (ll_isis[jj].nw - 1) * w;
                                            yval[w] = ll_isis[jj].l_spect[ll_pos[jj], w];
                                        }
                                        for (int w = ll_isis[jj].nw1 - 5; w < ll_isis[jj].nw1; w++)
                                        {
                                            xval[w] = yval[w] = double.NaN;
                                        }
                                        var sp1 = spIn.Add.Scatter(xval, yval);
                                        sp1.LineStyle.Width = 1;
                                        sp1.LineColor = Colors.Green;
                                        sp1.LineStyle.Pattern = LinePattern.Solid;
                                        sp1.MarkerStyle.Size = 0;

                                        // The Y range is taken over the drawn points only, leaving
                                        // out the NaN gap entries.
                                        maxyval = yval.Where(z => !double.IsNaN(z)).Max();
                                        minyval = yval.Where(z => !double.IsNaN(z)).Min();

                                        // The second curve's arrays have nw - nw1 slots, and index
                                        // w goes to slot w - nw1. Slots 0 to 4 (indices nw1 to nw1
                                        // + 4) are NaN, so in the example the data resumes at
                                        // index 355, which is 1110 nm. Together with the first
                                        // curve, this gives a ten-sample gap around the detector
                                        // boundary.
                                        xval1 = new double[ll_isis[jj].nw - ll_isis[jj].nw1];
                                        yval1 = new double[ll_isis[jj].nw - ll_isis[jj].nw1];
                                        for (int w = ll_isis[jj].nw1 + 5; w < ll_isis[jj].nw; w++)
                                        {
                                            xval1[w - ll_isis[jj].nw1] = ll_isis[jj].sw + (ll_isis[jj].ew - ll_isis[jj].sw) / (ll_isis[jj].nw - 1) * w;
                                            yval1[w - ll_isis[jj].nw1] = ll_isis[jj].l_spect[ll_pos[jj], w];
                                        }
                                        for (int w = ll_isis[jj].nw1; w < ll_isis[jj].nw1 + 5; w++)
                                        {
                                            xval1[w - ll_isis[jj].nw1] = yval1[w - ll_isis[jj].nw1] = double.NaN;
                                        }
                                        var sp2 = spIn.Add.Scatter(xval1, yval1);
                                        sp2.LineStyle.Width = 1;
                                        sp2.LineColor = Colors.Green;
                                        sp2.LineStyle.Pattern = LinePattern.Solid;
                                        sp2.MarkerStyle.Size = 0;

                                        // The combined range covers both curves, so a single Y
                                        // scale fits the whole spectrum.
                                        maxyval = Math.Max(maxyval, yval1.Where(z => !double.IsNaN(z)).Max());
                                        minyval = Math.Min(minyval, yval1.Where(z => !double.IsNaN(z)).Min());
                                    }
                                    spIn.Axes.Margins(0.05, 0.05, 0, 0.25);
                                    // The Y limits pad the data range by 5% on each side. For
                                    // example, min 0.2 and max 1.2 give add = 0.05 and limits of
                                    // 0.15 to 1.25. If every value is equal, add is 0 and both
                                    // limits are the same.
                                    double add = (maxyval - minyval) * 0.05;
                                    spIn.Axes.SetLimitsY(minyval - add, maxyval + add);
                                    spIn.Axes.Left.Label.Text = "Absorbance";
                                    spIn.Axes.Left.Label.FontSize = 12;
                                    spIn.Axes.Left.Label.Bold = false;
                                    spIn.Axes.Bottom.Label.Text = "Wavelength [nm]";
                                    spIn.Axes.Bottom.Label.FontSize = 12;
                                    spIn.Axes.Bottom.Label.Bold = false;
                                    // The returned SVG string is what QuestPDF places in the 2:1
                                    // box.
                                    return spIn.GetSvgXml((int)size.Width, (int)size.Height);
                                });
                                // This Extend fills the remaining page, so whatever follows for
                                // this sample, or the next sample, starts on a new page.
                                column.Item().Extend().Text("");
                                // Only samples whose lower-cased name contains r10 or r80 get the
                                // noise plot and the results table; other sections end after the
                                // spectrum.
                                if (ll_samplenames[jj].ToLower().Contains("r10") || ll_samplenames[jj].ToLower().Contains("r80")) // Installation Test 
                                {
                                    column.Item().Text($"Das Rauschen des Spektrometers ist wie folgt über das Spektrum dieser Probe verteilt:");
                                    column.Item().AspectRatio(2).Svg(size =>
                                    {
                                        Debug.WriteLine("i: " + i.ToString() + "jj: " + jj.ToString());
                                        ScottPlot.Plot spNoise = new ScottPlot.Plot();
                                        var spec = ll_isis[jj];
                                        int pos = ll_pos[jj];

                                        // Noise is computed in µOD. Each absorbance is scaled by
                                        // 1e6 and passed with the kernel "-1,4,0,4,-1" to
                                        // nmdl.Convolution. The convolved value is then subtracted
                                        // from the scaled value at every index from 2 to nw - 3.
                                        float[] noise = new float[spec.nw];
                                        for (int w = 0; w < spec.nw; w++)
                                        {
                                            noise[w] = spec.l_spect[pos, w] * 1e6f;
                                        }
                                        noise = nmdl.Convolution(noise, "-1,4,0,4,-1", spec.nw);
                                        for (int w = 2; w < spec.nw - 2; w++)
                                        {
                                            noise[w] = spec.l_spect[pos, w] * 1e6f - noise[w];
                                        }
                                        // The two points at each end lack the full five-point
                                        // neighbourhood the kernel spans, so they are set to 0
                                        // instead of being plotted from the convolution output.
                                        noise[0] = noise[1] = noise[spec.nw - 2] = noise[spec.nw - 1] = 0;

                                        double maxyval;
                                        double minyval;
                                        double[] xval;
                                        double[] yval;
                                        // The single or dual detector split is the same as in the
                                        // spectrum plot, with the same five-point NaN gaps on each
                                        // side of nw1, but the noise values are plotted instead of
                                        // absorbance.
                                        if (spec.sw2 == 0 || spec.sw == spec.sw2)
                                        {
                                            xval = new double[spec.nw];
                                            yval = new double[spec.nw];
                                            for (int w = 0; w < spec.nw; w++)
                                            {
                                                xval[w] = spec.sw + (spec.ew - spec.sw) / (spec.nw - 1) * w;
                                                yval[w] = noise[w];
                                            }
                                            var np0 = spNoise.Add.Scatter(xval, yval);
                                            np0.LineWidth = 1;
                                            np0.LineColor = Colors.Green;
                                            np0.LinePattern = LinePattern.Solid;
                                            np0.MarkerSize = 0;
                                            maxyval = yval.Max();
                                            minyval = yval.Min();
                                        }
                                        else
                                        {
                                            // dual detector
                                            if (spec.nw1 == 0) spec.nw1 = (int)((spec.sw2 - spec.sw) / ((spec.ew - spec.sw) / (spec.nw - 1)));
                                            xval = new double[spec.nw1];
                                            yval = new double[spec.nw1];
                                            for (int w = 0; w < spec.nw1 - 5; w++)
                                            {
                                                xval[w] = spec.sw + (spec.ew - spec.sw) / (spec.nw - 1) * w;
                                                yval[w] = noise[w];
                                            }
                                            for (int w = spec.nw1 - 5; w < spec.nw1; w++)
                                            {
                                                xval[w] = yval[w] = double.NaN;
                                            }
                                            var np1 = spNoise.Add.Scatter(xval, yval);
                                            np1.LineWidth = 1;
                                            np1.LineColor = Colors.Green;
                                            np1.LinePattern = LinePattern.Solid;
                                            np1.MarkerSize = 0;
                                            maxyval = yval.Where(z => !double.IsNaN(z)).Max();
                                            minyval = yval.Where(z => !double.IsNaN(z)).Min();

                                            // xval and yval are pointed at new arrays for the
                                            // second curve; np1 keeps the arrays it was given,
                                            // because reassigning the variables does not change
                                            // them.
                                            xval = new double[spec.nw - spec.nw1];
                                            yval = new double[spec.nw - spec.nw1];
                                            for (int w = spec.nw1 + 5; w < spec.nw; w++)
                                            {
                                                xval[w - spec.nw1] = spec.sw + (spec.ew - spec.sw) / (spec.nw - 1) * w;
                                                yval[w - spec.nw1] = noise[w];
                                            }
                                            for (int w = spec.nw1; w < spec.nw1 + 5; w++)
                                            {
                                                xval[w - spec.nw1] = yval[w - spec.nw1] = double.NaN;
                                            }
                                            var np2 = spNoise.Add.Scatter(xval, yval);
                                            np2.LineWidth = 1;
                                            np2.LineColor = Colors.Green;
                                            np2.LinePattern = LinePattern.Solid;
                                            np2.MarkerSize = 0;
                                            maxyval = Math.Max(maxyval, yval.Where(z => !double.IsNaN(z)).Max());
                                            minyval = Math.Min(minyval, yval.Where(z => !double.IsNaN(z)).Min());
                                        }
                                        // The Y range is padded by 5% of the noise span, as in the
                                        // spectrum plot.
                                        spNoise.Axes.Margins(0.05, 0.05, 0, 0.25);
                                        double add = (maxyval - minyval) * 0.05;
                                        spNoise.Axes.SetLimitsY(minyval - add, maxyval + add);
                                        spNoise.Axes.Left.Label.Text = "µOD";
                                        spNoise.Axes.Left.Label.FontSize = 12;
                                        spNoise.Axes.Left.Label.Bold = false;
                                        spNoise.Axes.Bottom.Label.Text = "Wavelength [nm]";
                                        spNoise.Axes.Bottom.Label.FontSize = 12;
                                        spNoise.Axes.Bottom.Label.Bold = false;
                                        return spNoise.GetSvgXml((int)size.Width, (int)size.Height);
                                    });
                                    column.Item().Text("");
                                    // The table has six equal-width columns. QuestPDF places cells
                                    // in the order they are added, filling each row left to right
                                    // and skipping slots taken by the two-row "Parameter" header
                                    // cell.
                                    column.Item().Table((table) =>
                                    {
                                        table.ColumnsDefinition(columns =>
                                        {
                                            for (int kvi = 0; kvi < 6; kvi++) columns.RelativeColumn(1);
                                        });
                                        table.Cell().ColumnSpan(1).RowSpan(2).Border(0.5f).AlignCenter().AlignMiddle().Text("Parameter");
                                        table.Cell().ColumnSpan(2).Border(0.5f).AlignCenter().AlignMiddle().Text("1. Referenzlabor");
                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("NIRS-Säule");
                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("Ort der Messung");
                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("Schwankung [M]");
                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("Schwankung%");
                                        // ncol(lab_data) is evaluated in the active R session.
                                        // When it is positive, the header names the
                                        // reference-value and difference columns; otherwise three
                                        // empty cells keep the same number of header cells.
                                        if (GlobalResources.Instance.ActiveR.Evaluate("ncol(lab_data)").AsNumeric()[0] > 0)
                                        {
                                            table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("Referenzwert M");
                                            table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("Differenz M-R");
                                            table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("Differenz M-R%");
                                        }
                                        else
                                        {
                                            table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("");
                                            table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("");
                                            table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("");
                                        }
                                        // The column names of lab_data drive one block of cells
                                        // per parameter; if Evaluate returns null, a single note
                                        // cell is written instead.
                                        var textvec = GlobalResources.Instance.ActiveR.Evaluate("colnames(lab_data)");
                                        if (textvec == null)
                                        {
                                            table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("Keine Daten vorhanden");
                                        }
                                        else
                                        {
                                            // dim(lab_data) gives rows and columns. Parameter
                                            // blocks are written only when there is at least one
                                            // row, and vec[1] sets how many parameters are listed.
                                            var vec = GlobalResources.Instance.ActiveR.Evaluate("dim(lab_data)").AsNumeric();
                                            if (vec[0] > 0)
                                            {
                                                for (int kvj = 0; kvj < vec[1]; kvj++)
                                                {
                                                    table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"Parameter {textvec.AsCharacter()[kvj]}");
                                                    // R lists are 1-based, so parameter kvj reads
                                                    // eqa_report$single_results[[kvj + 1]]. Each field
                                                    // is taken as the first element of its numeric
                                                    // vector.
                                                    var iso = GlobalResources.Instance.ActiveR.Evaluate("eqa_report$single_results[[" + (kvj + 1).ToString() + "]]$Iso_NIRScol_mean").AsNumeric()[0];
                                                    var std = GlobalResources.Instance.ActiveR.Evaluate("eqa_report$single_results[[" + (kvj + 1).ToString() + "]]$NIRScol_mean").AsNumeric()[0];
                                                    var sd = GlobalResources.Instance.ActiveR.Evaluate("eqa_report$single_results[[" + (kvj + 1).ToString() + "]]$single.col..predic..sd").AsNumeric()[0];
                                                    var lab = GlobalResources.Instance.ActiveR.Evaluate("eqa_report$single_results[[" + (kvj + 1).ToString() + "]]$single.NIRScol_mean").AsNumeric()[0];
                                                    var devlab = GlobalResources.Instance.ActiveR.Evaluate("eqa_report$single_results[[" + (kvj + 1).ToString() + "]]$lab_q3q1").AsNumeric()[0];
                                                    var posilab = GlobalResources.Instance.ActiveR.Evaluate("eqa_report$single_results[[" + (kvj + 1).ToString() + "]]$MVALUES1SCAN").AsNumeric()[0];
                                                    
                                                    // std holds NIRScol_mean and is shown here as an
                                                    // absolute value with four decimals.
                                                    table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"{Math.Abs(std):F4}");
                                                    table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"{sd:F4}");
                                                    // The spread is shown as a percentage of the mean:
                                                    // sd 0.05 and std 2.5 give 2.00. Because these are
                                                    // doubles, std = 0 prints Infinity or NaN rather
                                                    // than throwing.
                                                    table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"{(sd*100/std):F2}");
                                                    // The lab_data column count is queried again for
                                                    // each parameter and chooses between real values and
                                                    // three empty cells, matching the header.
                                                    if (GlobalResources.Instance.ActiveR.Evaluate("ncol(lab_data)").AsNumeric()[0] > 0)
                                                    {
                                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"{std:F4}");
                                                        // The difference to the lab mean and its percentage
                                                        // relative to lab: std 2.5 and lab 2.4 give 0.1000
                                                        // and 4.17.
                                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"{(std-lab):F4}");
                                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"{((std-lab)*100/lab):F2}");
                                                    }
                                                    else
                                                    {
                                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("");
                                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("");
                                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text("");
                                                    }
                                                    // posilab comes from the MVALUES1SCAN field and is
                                                    // printed with two decimals.
                                                    table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"{posilab:F2}");

                                                    // a_weg is read as an R logical. When it is false,
                                                    // three empty cells follow; when it is true, devlab
                                                    // is written as a single cell. Since vec[0] > 0
                                                    // already holds inside this branch, only a_weg
                                                    // decides.
                                                    if (!((bool)GlobalResources.Instance.ActiveR.Evaluate("eqa_report$single_results[[" + (kvj + 1).ToString() + "]]$a_weg").AsLogical()[0]) && (vec[0] > 0))
                                                    {
                                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"");
                                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"");
                                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"");
                                                    }
                                                    else
                                                    {
                                                        table.Cell().ColumnSpan(1).Border(0.5f).AlignCenter().AlignMiddle().Text($"{devlab:F2}");
                                                    }
                                                }

                                            }

                                        }

                                    });
                                    column.Item().Text("");
                                    column.Item().Extend().Text("");
                                }
                            
                            }
                        });
                    });
                });
                // GeneratePdf runs all the layout callbacks, including the R queries and the SVG
                // plots, and returns the whole PDF as bytes before any file is touched. An
                // exception during generation leaves an existing file in place.
                var pdfContent = document.GeneratePdf();
                // Any existing file at the chosen path is deleted, then a new file is created and
                // the PDF bytes are written in a single call.
                if (File.Exists(op.FileName)) File.Delete(op.FileName);
                var fileStream = File.Create(op.FileName);
                fileStream.Write(pdfContent, 0, pdfContent.Length);
                fileStream.Close();
            }
        }
    }
}
