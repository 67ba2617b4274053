/*
 * Builds and shows A4 landscape PDF measurement reports with QuestPDF from the current `measure`
 * object: a standard report and a dark report. Each report first copies the repeat count, the
 * spectra descriptor and per-run values from `measure.properties` into window fields
 * (`diag_repeats`, `spc`, `rms`, `nsum`, `nnsum`). It then builds a document whose local layout
 * functions read those fields while the document is generated, so the fields must be filled before
 * `Document.Create` runs. Each page has a header with two temperature lines and a logo, a table of
 * rounded per-run values followed by an average row and a fixed limit row, and a ScottPlot chart
 * of `l__spect` rows rendered to SVG. The two reports differ in which `rms` rows they tabulate,
 * which block of `l__spect` rows they plot and which sum feeds the average.
 */
using System;
using MahApps.Metro.Controls;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MessageBox = System.Windows.MessageBox;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Shows a fixed message box and nothing else.
        /// </summary>
        private void diagrammChange(int run)
        {

            MessageBox.Show("Diagrammwechsel");
        }

        /// <summary>
        /// Fills the shared fields from the first `diag_repeats` rows of `measure.properties` and
        /// then opens the standard report in the QuestPDF previewer.
        /// </summary>
        private void createStandardReport(int run)
        {
            // The repeat count fixes the `rms` row count, the table row count, the number of
            // plotted curves and the colormap sample count, so it is set before anything else.
            diag_repeats = measure.Repeats;
            spc = measure.GetSpectra();

            // Each row holds one run, and the three columns come from property columns 8, 9 and
            // 10, which the table shows under "RMS", "Bias" and "RMS(C)".
            rms = new double[diag_repeats, 3];

            // Both sums are reset because they are window fields and would otherwise keep totals
            // from an earlier report.
            nsum = 0;
            nnsum = 0;

            for (int n = 0; n < diag_repeats; n++)
            {
                // A null cell value becomes -999, so a missing value still fills the row and shows
                // up as -999 in the table.
                rms[n, 0] = (double)(measure.properties[n, 8].ToCellValue() ?? -999);
                rms[n, 1] = (double)(measure.properties[n, 9].ToCellValue() ?? -999);
                rms[n, 2] = (double)(measure.properties[n, 10].ToCellValue() ?? -999);

                if (n < diag_repeats)
                {
                    // Adds property column 12 of each run to `nsum`, which the average row later
                    // divides by `diag_repeats`.
                    nsum = nsum + (double)(measure.properties[n, 12].ToCellValue() ?? -999);
                }
                else
                {
                    nnsum = nnsum + (double)(measure.properties[n, 12].ToCellValue() ?? -999);
                }
            }

            // The logo is loaded before the document is built so that the header lambda can place
            // it directly.
            var logo = GetResourceImage("Scanner~Assets~QuatelinLogo72px.png");

            // The document is built and shown in one chain; the layout lambdas and the local
            // functions below run during generation, when the fields above are already set.
            Document.Create(document =>
             {
                 document.Page(page =>
                 {
                     page.Size(PageSizes.A4.Landscape());
                     page.Margin(10);
                     page.PageColor(QuestPDF.Helpers.Colors.White);
                     page.DefaultTextStyle(x => x.FontSize(10));
                     // `ShowOnce` limits the header to the first page if the content ever spills
                     // onto a second one.
                     page.Header().ShowOnce().Row(row =>
                     {
                         row.RelativeItem().Column(col =>
                         {
                             col.Item().Text("LORVAREN Measurement Report").FontSize(15).SemiBold().FontColor(QuestPDF.Helpers.Colors.DeepSkyBlue.Medium);
                             col.Item().AlignLeft().Text("Diagnostics");
                             // Property columns 21, 22 and 26 of row 0 are printed as value ±
                             // value °C [value], so only the first run's diagnostics appear in the
                             // header. The MIS line below follows the same pattern with columns 23
                             // and 24 and reuses column 26.
                             col.Item().AlignLeft().Text("ADC Temperature: " + measure.properties[0, 21].ToCellValue() + " ± " + measure.properties[0, 22].ToCellValue() + " °C [" + measure.properties[0, 26].ToCellValue() + "]");
                             col.Item().AlignLeft().Text("MIS Temperature: " + measure.properties[0, 23].ToCellValue() + " ± " + measure.properties[0, 24].ToCellValue() + " °C [" + measure.properties[0, 26].ToCellValue() + "]");
                         });

                         // Unlike the dark report, the logo here is not wrapped in `ScaleToFit`.
                         row.RelativeItem().AlignRight().AlignMiddle().Image(logo);

                     });

                     page.Content().Column(col =>
                     {
                         // Fixed heights of 240 for the table and 320 for the chart split the page
                         // content between the two elements.
                         col.Item().Height(240).Element(Ergebnisse_Standard); // show maximum values and averages

                         col.Item().Height(320).Element(Plot_Spectra); // plot spectra
                     });
                 });
             }).ShowInPreviewer();

            // Lays out the results table, which has nine fixed columns. Narrow 10-point spacer
            // columns alternate with the label and value columns, so every row must add exactly
            // nine cells, or later cells shift into the wrong columns.
            void Ergebnisse_Standard(IContainer container)
            {
                container.Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(10);
                        columns.ConstantColumn(100);
                        columns.ConstantColumn(10);
                        columns.ConstantColumn(60);
                        columns.ConstantColumn(10);
                        columns.ConstantColumn(60);
                        columns.ConstantColumn(10);
                        columns.ConstantColumn(60);
                        columns.ConstantColumn(10);
                    });

                    table.Header(header =>
                    {
                        header.Cell().BorderBottom(1).BorderTop(1).Text("");
                        header.Cell().BorderBottom(1).BorderTop(1).Text("Run").Bold();
                        header.Cell().BorderBottom(1).BorderTop(1).Text("");
                        header.Cell().BorderBottom(1).BorderTop(1).AlignRight().Text("RMS").Bold();
                        header.Cell().BorderBottom(1).BorderTop(1).Text("");
                        header.Cell().BorderBottom(1).BorderTop(1).AlignRight().Text("Bias").Bold();
                        header.Cell().BorderBottom(1).BorderTop(1).Text("");
                        header.Cell().BorderBottom(1).BorderTop(1).AlignRight().Text("RMS(C)").Bold();
                        header.Cell().BorderBottom(1).BorderTop(1).Text("");
                    });

                    // Writes one row per run with a label such as "2 of 3" and the three `rms`
                    // values rounded to whole numbers.
                    for (int n = 0; n < diag_repeats; n++)
                    {
                        table.Cell().Text("");
                        table.Cell().Text(n + 1 + " of " + diag_repeats);
                        table.Cell().Text("");
                        table.Cell().AlignRight().Text(Math.Round(rms[n, 0], 0) + "");
                        table.Cell().Text("");
                        table.Cell().AlignRight().Text(Math.Round(rms[n, 1], 0) + "");
                        table.Cell().Text("");
                        table.Cell().AlignRight().Text(Math.Round(rms[n, 2], 0) + "");
                        table.Cell().Text("");
                    }

                    // The average row leaves the RMS and Bias columns empty and fills only the
                    // RMS(C) column.
                    table.Cell().BorderTop(1).Text(""); // plot average values
                    table.Cell().BorderTop(1).Text("Average");
                    table.Cell().BorderTop(1).Text("");
                    table.Cell().BorderTop(1).AlignRight().Text("");
                    table.Cell().BorderTop(1).Text("");
                    table.Cell().BorderTop(1).AlignRight().Text("");
                    table.Cell().BorderTop(1).Text("");
                    // Shows `nsum / diag_repeats` rounded to an integer. For example, column-12
                    // values of 10, 12 and 14 over three runs give 36 / 3 = 12. With zero repeats,
                    // 0.0 / 0 gives NaN, which is printed as such.
                    table.Cell().BorderTop(1).AlignRight().Text(Math.Round(nsum / diag_repeats, 0) + "");
                    table.Cell().BorderTop(1).Text("");

                    table.Cell().BorderBottom(1).Text("");
                    table.Cell().BorderBottom(1).Text("Limit");
                    table.Cell().BorderBottom(1).Text("");
                    table.Cell().BorderBottom(1).AlignRight().Text("");
                    table.Cell().BorderBottom(1).Text("");
                    table.Cell().BorderBottom(1).AlignRight().Text("");
                    table.Cell().BorderBottom(1).Text("");
                    // The limit is fixed text and is not compared with any computed value.
                    table.Cell().BorderBottom(1).AlignRight().Text("15");
                    table.Cell().BorderBottom(1).Text("");
                });
            }

            // Renders one curve per run as SVG at the size QuestPDF offers for the chart cell.
            // Curves are coloured by sampling the Jet colormap once per run, so run n always gets
            // `colors[n]`.
            string viewSpectraGraph(QuestPDF.Infrastructure.Size size)
            {
                var palette = new ScottPlot.Colormaps.Jet();
                var colors = ScottPlot.IColormapExtensions.GetColors(palette, diag_repeats);

                ScottPlot.Plot pltBefore = new ScottPlot.Plot();

                for (int n = 0; n < diag_repeats; n++)
                {
                    ScottPlot.Plottables.Scatter scatter;

                    // When `spc.sw2` is 0, each run is drawn as a single continuous line over all
                    // `spc.nw` points.
                    if (spc.sw2 == 0) // no spectrometer gap
                    {
                        double[] xs = new double[spc.nw];
                        double[] ys = new double[spc.nw];

                        for (int i = 0; i < spc.nw; i++)
                        {
                            // X values are evenly spaced from `spc.sw` to `spc.ew`. For example,
                            // sw = 400, ew = 1000 and nw = 601 give a step of 1, so `xs[i]` = 400
                            // + i and the last point lands on 1000.
                            xs[i] = spc.sw + (spc.ew - spc.sw) / (spc.nw - 1) * (i);
                            // The standard report plots rows 2·`diag_repeats` to 3·`diag_repeats`
                            // − 1 of `l__spect`; with three repeats, these are rows 6, 7 and 8.
                            ys[i] = l__spect[2 * diag_repeats + n, i];
                        }

                        scatter = pltBefore.Add.Scatter(xs, ys);
                        scatter.LineWidth = (float)1;
                        scatter.LineColor = colors[n];
                        scatter.LinePattern = ScottPlot.LinePattern.Solid;
                        scatter.MarkerSize = 0; // marker size equals no marker
                    }
                    else
                    {
                        // The split index is cached in `spc.nw1`, so it is computed on the first
                        // curve and reused for later runs and later reports. With sw = 400, ew =
                        // 1000, nw = 601 and sw2 = 700, the step is 1 and nw1 = (700 − 400) / 1 =
                        // 300.
                        if (spc.nw1 == 0) spc.nw1 = (int)((spc.sw2 - spc.sw) / ((spc.ew - spc.sw) / (spc.nw - 1)));

                        // The first segment covers indices 0 to `nw1` − 1, which is 0 to 299 in
                        // the example.
                        double[] xs = new double[spc.nw1];
                        double[] ys = new double[spc.nw1];

                        for (int i = 0; i < spc.nw1; i++)
                        {
                            xs[i] = spc.sw + (spc.ew - spc.sw) / (spc.nw - 1) * i;
                            ys[i] = l__spect[2 * diag_repeats + n, i];
                        }

                        // Adding the two index ranges as separate scatters leaves points `nw1` − 1
                        // and `nw1` unconnected, so no line is drawn across the split.
                        scatter = pltBefore.Add.Scatter(xs, ys);

                        scatter.LineWidth = (float)1;
                        scatter.LineColor = colors[n];
                        scatter.LinePattern = ScottPlot.LinePattern.Solid;
                        scatter.MarkerSize = 0; // marker size equals no marker

                        // The second segment covers indices `nw1` to `nw` − 1, which is 301 points
                        // (300 to 600) in the example, and uses the same x formula so both parts
                        // share one axis scale.
                        xs = new double[spc.nw - spc.nw1];
                        ys = new double[spc.nw - spc.nw1];

                        for (int i = spc.nw1; i < spc.nw; i++)
                        {
                            xs[i - spc.nw1] = spc.sw + (spc.ew - spc.sw) / (spc.nw - 1) * i;
                            ys[i - spc.nw1] = l__spect[2 * diag_repeats + n, i];
                        }

                        scatter = pltBefore.Add.Scatter(xs, ys);

                        scatter.LineWidth = (float)1;
                        scatter.LineColor = colors[n];
                        scatter.LinePattern = ScottPlot.LinePattern.Solid;
                        scatter.MarkerSize = 0; // marker size equals no marker
                    }

                }

                // Keeps 5 % padding left and right, none below the data and 25 % headroom above
                // the highest curve.
                pltBefore.Axes.Margins(0.05, 0.05, 0, 0.25);
                pltBefore.Axes.Bottom.Label.Text = "Wavelength [nm]";
                pltBefore.Axes.Bottom.Label.FontSize = 12;
                pltBefore.Axes.Bottom.Label.Bold = false;

                // The QuestPDF size is truncated to whole pixels for ScottPlot's SVG output.
                return pltBefore.GetSvgXml((int)size.Width, (int)size.Height);
            }

            // Places the chart as an SVG whose size callback is invoked with the space QuestPDF
            // allots to it.
            void Plot_Spectra(IContainer container)
            {
                container.Column(col =>
                {
                    col.Item().AlignLeft().Height(320).Svg(size => viewSpectraGraph(size));
                });
            }
        }

        /// <summary>
        /// Reads twice as many property rows as the standard report and reports only the second
        /// half of them, plotting a later block of `l__spect`.
        /// </summary>
        private void createDarkReport(int run)
        {
            diag_repeats = measure.Repeats;
            spc = measure.GetSpectra();

            // Rows 0 to `diag_repeats` − 1 hold the first half of the runs and rows `diag_repeats`
            // to 2·`diag_repeats` − 1 hold the second half, so `measure.properties` must have at
            // least 2·`diag_repeats` rows.
            rms = new double[2 * diag_repeats, 3];

            nsum = 0;
            nnsum = 0;

            for (int n = 0; n < 2 * diag_repeats; n++)
            {
                rms[n, 0] = (double)(measure.properties[n, 8].ToCellValue() ?? -999);
                rms[n, 1] = (double)(measure.properties[n, 9].ToCellValue() ?? -999);
                rms[n, 2] = (double)(measure.properties[n, 10].ToCellValue() ?? -999);

                // Splits column 12 between the two sums. With three repeats, rows 0–2 add to
                // `nsum` and rows 3–5 add to `nnsum`, and only `nnsum` is shown.
                if (n < diag_repeats)
                {
                    nsum = nsum + (double)(measure.properties[n, 12].ToCellValue() ?? -999);
                }
                else
                {
                    nnsum = nnsum + (double)(measure.properties[n, 12].ToCellValue() ?? -999);
                }
            }

            var logo = GetResourceImage("Scanner~Assets~QuatelinLogo72px.png");

            Document.Create(document =>
            {
                document.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(10);
                    page.PageColor(QuestPDF.Helpers.Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(10));
                    page.Header().ShowOnce().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text("LORVAREN Measurement Report").FontSize(15).SemiBold().FontColor(QuestPDF.Helpers.Colors.DeepSkyBlue.Medium);
                            col.Item().AlignLeft().Text("Diagnostics");
                            col.Item().AlignLeft().Text("ADC Temperature: " + measure.properties[0, 21].ToCellValue() + " ± " + measure.properties[0, 22].ToCellValue() + " °C [" + measure.properties[0, 26].ToCellValue() + "]");
                            col.Item().AlignLeft().Text("MIS Temperature: " + measure.properties[0, 23].ToCellValue() + " ± " + measure.properties[0, 24].ToCellValue() + " °C [" + measure.properties[0, 26].ToCellValue() + "]");
                        });

                        // `ScaleToFit` shrinks the logo to fit its half of the header row.
                        row.RelativeItem().AlignRight().AlignMiddle().ScaleToFit().Image(logo);
                    });

                    page.Content().Column(col =>
                    {
                        col.Item().Height(240).Element(Ergebnisse_Dunkel); // show maximum values and averages

                        col.Item().Height(320).Element(Plot_Dunkel); // plot spectra
                    });
                });
            }).ShowInPreviewer();

            // Uses the same nine-column layout as the standard table, so every row here must also
            // add exactly nine cells.
            void Ergebnisse_Dunkel(IContainer container)
            {
                container.Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(10);
                        columns.ConstantColumn(100);
                        columns.ConstantColumn(10);
                        columns.ConstantColumn(60);
                        columns.ConstantColumn(10);
                        columns.ConstantColumn(60);
                        columns.ConstantColumn(10);
                        columns.ConstantColumn(60);
                        columns.ConstantColumn(10);
                    });

                    table.Header(header =>
                    {
                        header.Cell().BorderBottom(1).BorderTop(1).Text("");
                        header.Cell().BorderBottom(1).BorderTop(1).Text("Run").Bold();
                        header.Cell().BorderBottom(1).BorderTop(1).Text("");
                        header.Cell().BorderBottom(1).BorderTop(1).AlignRight().Text("RMS").Bold();
                        header.Cell().BorderBottom(1).BorderTop(1).Text("");
                        header.Cell().BorderBottom(1).BorderTop(1).AlignRight().Text("Bias").Bold();
                        header.Cell().BorderBottom(1).BorderTop(1).Text("");
                        header.Cell().BorderBottom(1).BorderTop(1).AlignRight().Text("RMS(C)").Bold();
                        header.Cell().BorderBottom(1).BorderTop(1).Text("");
                    });

                    for (int n = 0; n < diag_repeats; n++)
                    {
                        table.Cell().Text("");
                        table.Cell().Text(n + 1 + " of " + diag_repeats);
                        table.Cell().Text("");
                        // The offset `n + diag_repeats` selects the second half of `rms`; with
                        // three repeats, the rows labelled "1 of 3" to "3 of 3" show `rms` rows 3,
                        // 4 and 5.
                        table.Cell().AlignRight().Text(Math.Round(rms[n + diag_repeats, 0], 0) + "");
                        table.Cell().Text("");
                        table.Cell().AlignRight().Text(Math.Round(rms[n + diag_repeats, 1], 0) + "");
                        table.Cell().Text("");
                        table.Cell().AlignRight().Text(Math.Round(rms[n + diag_repeats, 2], 0) + "");
                        table.Cell().Text("");
                    }

                    table.Cell().BorderTop(1).Text(""); // plot average values
                    table.Cell().BorderTop(1).Text("Average");
                    table.Cell().BorderTop(1).Text("");
                    table.Cell().BorderTop(1).AlignRight().Text("");
                    table.Cell().BorderTop(1).Text("");
                    table.Cell().BorderTop(1).AlignRight().Text("");
                    table.Cell().BorderTop(1).Text("");
                    // The dark average row shows the mean of the dark runs in the RMS(C) column.
                    table.Cell().BorderTop(1).AlignRight().Text(Math.Round(nnsum / diag_repeats, 0) + "");
                    table.Cell().BorderTop(1).Text("");

                    table.Cell().BorderBottom(1).Text("");
                    table.Cell().BorderBottom(1).Text("Limit");
                    table.Cell().BorderBottom(1).Text("");
                    table.Cell().BorderBottom(1).AlignRight().Text("");
                    table.Cell().BorderBottom(1).Text("");
                    table.Cell().BorderBottom(1).AlignRight().Text("");
                    table.Cell().BorderBottom(1).Text("");
                    table.Cell().BorderBottom(1).AlignRight().Text("15");
                    table.Cell().BorderBottom(1).Text("");
                });
            }

            // Same drawing as the standard chart, including the shared cached `spc.nw1`, but it
            // reads a different block of `l__spect` rows.
            string viewSpectraGraph(QuestPDF.Infrastructure.Size size)
            {
                var palette = new ScottPlot.Colormaps.Jet();
                var colors = ScottPlot.IColormapExtensions.GetColors(palette, diag_repeats);

                ScottPlot.Plot pltBefore = new ScottPlot.Plot();

                for (int n = 0; n < diag_repeats; n++)
                {
                    ScottPlot.Plottables.Scatter scatter;

                    if (spc.sw2 == 0) // no spectrometer gap
                    {
                        double[] xs = new double[spc.nw];
                        double[] ys = new double[spc.nw];

                        for (int i = 0; i < spc.nw; i++)
                        {
                            xs[i] = spc.sw + (spc.ew - spc.sw) / (spc.nw - 1) * (i);
                            // The dark report plots rows 3·`diag_repeats` to 4·`diag_repeats` − 1;
                            // with three repeats, these are rows 9, 10 and 11.
                            ys[i] = l__spect[3 * diag_repeats + n, i];
                        }

                        scatter = pltBefore.Add.Scatter(xs, ys);
                        scatter.LineWidth = (float)1;
                        scatter.LineColor = colors[n];
                        scatter.LinePattern = ScottPlot.LinePattern.Solid;
                        scatter.MarkerSize = 0; // marker size equals no marker
                    }
                    else
                    {
                        // If the standard report already cached `spc.nw1` on this same `spc`
                        // object, that value is reused here without being recomputed.
                        if (spc.nw1 == 0) spc.nw1 = (int)((spc.sw2 - spc.sw) / ((spc.ew - spc.sw) / (spc.nw - 1)));

                        double[] xs = new double[spc.nw1];
                        double[] ys = new double[spc.nw1];

                        for (int i = 0; i < spc.nw1; i++)
                        {
                            xs[i] = spc.sw + (spc.ew - spc.sw) / (spc.nw - 1) * i;
                            ys[i] = l__spect[3 * diag_repeats + n, i];
                        }

                        scatter = pltBefore.Add.Scatter(xs, ys);

                        scatter.LineWidth = (float)1;
                        scatter.LineColor = colors[n];
                        scatter.LinePattern = ScottPlot.LinePattern.Solid;
                        scatter.MarkerSize = 0; // marker size equals no marker

                        xs = new double[spc.nw - spc.nw1];
                        ys = new double[spc.nw - spc.nw1];

                        for (int i = spc.nw1; i < spc.nw; i++)
                        {
                            xs[i - spc.nw1] = spc.sw + (spc.ew - spc.sw) / (spc.nw - 1) * i;
                            ys[i - spc.nw1] = l__spect[3 * diag_repeats + n, i];
                        }

                        scatter = pltBefore.Add.Scatter(xs, ys);

                        scatter.LineWidth = (float)1;
                        scatter.LineColor = colors[n];
                        scatter.LinePattern = ScottPlot.LinePattern.Solid;
                        scatter.MarkerSize = 0; // marker size equals no marker
                    }

                }

                // Same margins and axis label as the standard chart, so the two reports keep
                // matching chart framing.
                pltBefore.Axes.Margins(0.05, 0.05, 0, 0.25);
                pltBefore.Axes.Bottom.Label.Text = "Wavelength [nm]";
                pltBefore.Axes.Bottom.Label.FontSize = 12;
                pltBefore.Axes.Bottom.Label.Bold = false;

                return pltBefore.GetSvgXml((int)size.Width, (int)size.Height);
            }

            // Places the dark chart in a 320-high cell, matching the height given to it in the
            // page content.
            void Plot_Dunkel(IContainer container)
            {
                container.Column(col =>
                {
                    col.Item().AlignLeft().Height(320).Svg(size => viewSpectraGraph(size));
                });
            }
        }
    }
}
