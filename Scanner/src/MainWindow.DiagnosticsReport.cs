/*
 * Builds a diagnostics PDF report for one serial (diag_serial) with QuestPDF and saves it to the
 * diag_share folder. diag_maker reads shared fields: the reference values in sollpeak, the per-run
 * values in peakss, the summary values devi, desum and debias, the spectra in l__spect, and the
 * wavelength grid in spc. It lays out one thirteen-column table holding run values, standard
 * deviations and deviations from the reference. Below the table it adds a chart of each run's
 * spectrum, drawn with ScottPlot and embedded as SVG. On success it updates label2; on any
 * exception it logs the error and sends a command through cmd that copies the log file into the
 * same folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Printing;
using System.IO.Ports;
using System.IO.Compression;
using Alligator;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Media;
using static System.Net.Mime.MediaTypeNames;
using System.ServiceModel.Configuration;
using System.Security.Policy;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Resources;
using System.Windows.Media.Animation;
using System.Management;
using static QuestPDF.Helpers.Colors;
using System.Windows.Annotations;

namespace Scanner
{ 
    public partial class MainWindow : MetroWindow
    {

        /// <summary>
        /// Preconditions: peakss needs at least diag_repeats rows and column index 8, and l__spect
        /// needs at least 2 * diag_repeats rows and spc.nw columns. Besides the PDF and label2, the
        /// only state it writes is spc.nw1, and only when that is zero and a split is set.
        /// </summary>
        private void diag_maker()
        {
            try
            {
                // All table and chart code sits inside this try, so an exception from any of it,
                // including the chart handler, reaches the catch below.
                var document = QuestPDF.Fluent.Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4.Portrait());
                        page.Margin(2, Unit.Centimetre);
                        page.PageColor(QuestPDF.Helpers.Colors.White);
                        page.DefaultTextStyle(x => x.FontSize(11));
                        // ShowOnce limits this title to the first page. DateTime.Now.ToString()
                        // formats the timestamp with the current culture.
                        page.Header().ShowOnce()
                            .AlignCenter()
                            .Height(2f, Unit.Centimetre)
                            .Padding(4)
                            .Text(MainWindow.current_user_name + " - " + DateTime.Now.ToString())
                            .FontSize(16)
                            .Bold();

                        page.Content()
                .PaddingVertical(1, Unit.Centimetre)
                .PaddingHorizontal(2, Unit.Centimetre)
                .Column(x =>
                {
                    x.Spacing(10);

                    // This line has its own timestamp, separate from the page title.
                    x.Item().Text("Diagnostic Data from " + diag_serial + " - File created on " + DateTime.Now.ToString());

                    x.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // The first ten columns have fixed widths in points and the last
                                // three share the remaining width. Cells fill them left to right
                                // and wrap to a new row after every thirteen cells, so each block
                                // must add cells in the same column order.
                                columns.ConstantColumn(28);
                                columns.ConstantColumn(20);
                                columns.ConstantColumn(24);
                                columns.ConstantColumn(40);
                                columns.ConstantColumn(25);
                                columns.ConstantColumn(40);
                                columns.ConstantColumn(25);
                                columns.ConstantColumn(40);
                                columns.ConstantColumn(25);
                                columns.ConstantColumn(40);
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();

                            });

                            // The header row has thirteen cells. It puts the sollpeak values at
                            // indices 1, 4 and 8 over columns 4, 6 and 8, and QuestPDF repeats it
                            // on each page if the table breaks.
                            table.Header(header =>
                            {
                                header.Cell().BorderTop(1).BorderBottom(1).Text("");
                                header.Cell().BorderTop(1).BorderBottom(1).Text("Run").Bold();
                                header.Cell().BorderTop(1).BorderBottom(1).Text("");
                                header.Cell().BorderTop(1).BorderBottom(1).AlignRight().Text(sollpeak[1].ToString() ?? "").Bold();
                                header.Cell().BorderTop(1).BorderBottom(1).Text("");
                                header.Cell().BorderTop(1).BorderBottom(1).AlignRight().Text(sollpeak[4].ToString() ?? "").Bold();
                                header.Cell().BorderTop(1).BorderBottom(1).Text("");
                                header.Cell().BorderTop(1).BorderBottom(1).AlignRight().Text(sollpeak[8].ToString() ?? "").Bold();
                                header.Cell().BorderTop(1).BorderBottom(1).Text("");
                                header.Cell().BorderTop(1).BorderBottom(1).Text("");
                                header.Cell().BorderTop(1).BorderBottom(1).Text("");
                                header.Cell().BorderTop(1).BorderBottom(1).Text("");
                                header.Cell().BorderTop(1).BorderBottom(1).Text("");
                            });

                            // Each run adds exactly thirteen cells, so rows stay aligned for any
                            // diag_repeats; with zero runs the loop adds nothing. Columns 4, 6 and
                            // 8 show peakss columns 1, 4 and 8 rounded to two places, e.g.
                            // 546.0749 becomes 546.07.
                            for (int i = 0; i < diag_repeats; i++)
                            {
                                table.Cell().Text("");
                                table.Cell().Text((i + 1) + " of " + diag_repeats);
                                table.Cell().Text("");
                                table.Cell().AlignRight().Text(Math.Round(peakss[i, 1], 2).ToString() ?? "");
                                table.Cell().Text("");
                                table.Cell().AlignRight().Text(Math.Round(peakss[i, 4], 2).ToString() ?? "");
                                table.Cell().Text("");
                                table.Cell().AlignRight().Text(Math.Round(peakss[i, 8], 2).ToString() ?? "");
                                table.Cell().Text("");
                                // The "Limit" caption goes only into column 10 of the last run
                                // row, so it sits directly above the 0.02 in the SD row. With zero
                                // runs the caption never appears.
                                if (i == diag_repeats - 1)
                                    table.Cell().AlignRight().Text("Limit").Bold();
                                else
                                    table.Cell().Text("");
                                table.Cell().Text("");
                                table.Cell().Text("");
                                table.Cell().Text("");
                            }
                            // The SD row uses SD on the same peakss columns as the run rows,
                            // rounded to four places rather than two.
                            table.Cell().BorderBottom(1).BorderTop(1).Text("");
                            table.Cell().BorderBottom(1).BorderTop(1).Text("SD").Bold();
                            table.Cell().BorderBottom(1).BorderTop(1).Text("");
                            table.Cell().BorderBottom(1).BorderTop(1).AlignRight().Text(Math.Round(SD(peakss, 1), 4).ToString() ?? "");
                            table.Cell().BorderBottom(1).BorderTop(1).Text("");
                            table.Cell().BorderBottom(1).BorderTop(1).AlignRight().Text(Math.Round(SD(peakss, 4), 4).ToString() ?? "");
                            table.Cell().BorderBottom(1).BorderTop(1).Text("");
                            table.Cell().BorderBottom(1).BorderTop(1).AlignRight().Text(Math.Round(SD(peakss, 8), 4).ToString() ?? "");
                            table.Cell().BorderBottom(1).BorderTop(1).Text("");
                            // 0.02 is fixed text under the "Limit" caption; nothing here compares
                            // the SD values against it.
                            table.Cell().BorderBottom(1).BorderTop(1).AlignRight().Text("0.02");
                            table.Cell().BorderBottom(1).BorderTop(1).Text("");

                            table.Cell().Text("");
                            table.Cell().Text("");
                            table.Cell().Text("");
                            // The SD row has eleven cells, so the first two cells above end it and
                            // the third starts this row, which holds only the "Deviations" caption
                            // in the label column, heading the second block of the table.
                            table.Cell().Text("Deviations").Bold();
                            table.Cell().Text("");
                            table.Cell().Text("");
                            table.Cell().Text("");
                            table.Cell().Text("");
                            table.Cell().Text("");
                            table.Cell().Text("");
                            table.Cell().Text("");
                            table.Cell().Text("");
                            table.Cell().Text("");
                            table.Cell().Text("");
                            table.Cell().Text("");

                            // Deviation rows subtract the reference from each run value in the
                            // same three columns. For example, 546.12 measured against a sollpeak
                            // of 546.07 prints 0.05.
                            for (int i = 0; i < diag_repeats; i++)
                            {
                                table.Cell().Text("");
                                table.Cell().Text((i + 1) + " of " + diag_repeats);
                                table.Cell().Text("");
                                table.Cell().AlignRight().Text(Math.Round(peakss[i, 1] - (double)sollpeak[1], 2).ToString() ?? "");
                                table.Cell().Text("");
                                table.Cell().AlignRight().Text(Math.Round(peakss[i, 4] - (double)sollpeak[4], 2).ToString() ?? "");
                                table.Cell().Text("");
                                table.Cell().AlignRight().Text(Math.Round(peakss[i, 8] - (double)sollpeak[8], 2).ToString() ?? "");
                                table.Cell().Text("");
                                // This caption heads column 10, which the Average row fills with
                                // desum and the Limit row fills with 0.3.
                                if (i == diag_repeats - 1)
                                    table.Cell().AlignRight().Text("Error").Bold();
                                else
                                    table.Cell().Text("");
                                table.Cell().Text("");
                                // This caption heads column 12, which the Average row fills with
                                // debias; the Limit row leaves it empty.
                                if (i == diag_repeats - 1)
                                    table.Cell().AlignRight().Text("bias").Bold();
                                else
                                    table.Cell().Text("");
                                table.Cell().Text("");
                            }
                            // The Average row prints devi[0], devi[1] and devi[3] in the three
                            // value columns, plus desum and debias. It reads these from fields
                            // rather than deriving them from the rows above.
                            table.Cell().BorderTop(1).Text("");
                            table.Cell().BorderTop(1).Text("Average").Bold();
                            table.Cell().BorderTop(1).Text("");
                            table.Cell().BorderTop(1).AlignRight().Text(Math.Round(devi[0], 2).ToString() ?? "");
                            table.Cell().BorderTop(1).Text("");
                            table.Cell().BorderTop(1).AlignRight().Text(Math.Round(devi[1], 2).ToString() ?? "");
                            table.Cell().BorderTop(1).Text("");
                            table.Cell().BorderTop(1).AlignRight().Text(Math.Round(devi[3], 2).ToString() ?? "");
                            table.Cell().BorderTop(1).Text("");
                            table.Cell().BorderTop(1).AlignRight().Text(Math.Round(desum, 2).ToString() ?? "");
                            table.Cell().BorderTop(1).Text("");
                            table.Cell().BorderTop(1).AlignRight().Text(Math.Round(debias, 2).ToString() ?? "");
                            table.Cell().BorderTop(1).Text("");

                            // The Limit row has thirteen cells and only one value, 0.3 in column
                            // 10, under the Error caption.
                            table.Cell().BorderBottom(1).Text("");
                            table.Cell().BorderBottom(1).Text("Limit");
                            table.Cell().BorderBottom(1).Text("");
                            table.Cell().BorderBottom(1).Text("");
                            table.Cell().BorderBottom(1).Text("");
                            table.Cell().BorderBottom(1).Text("");
                            table.Cell().BorderBottom(1).Text("");
                            table.Cell().BorderBottom(1).Text("");
                            table.Cell().BorderBottom(1).Text("");
                            table.Cell().BorderBottom(1).AlignRight().Text("0.3");
                            table.Cell().BorderBottom(1).Text("");
                            table.Cell().BorderBottom(1).Text("");
                            table.Cell().BorderBottom(1).Text("");
                        });

                    //CHART
                    x.Item().Column(col =>
                    {
                        // QuestPDF passes the space available to the image. The plot is rendered
                        // as SVG at that size, so it stays vector and spans the content width.
                        col.Item().PaddingTop(30).Image(style: ImageScaling.FitWidth, handler: size =>
                        {
                            ScottPlot.Plot myPlot = new();
                            ScottPlot.IColormap jet = new ScottPlot.Colormaps.Jet();
                            // The Jet colormap gives one colour per run. A run keeps its colour in
                            // both segments when its spectrum is split.
                            ScottPlot.Color[] jetColors = ScottPlot.IColormapExtensions.GetColors(jet, diag_repeats);
                            for (int i = 0; i < diag_repeats; i++)
                            {
                                // When sw2 is zero, each run is drawn as one continuous line over
                                // all nw points.
                                if (spc.sw2 == 0)
                                {
                                    double[] xs = new double[spc.nw];
                                    double[] ys = new double[spc.nw];
                                    for (int r = 0; r < spc.nw; r++)
                                    {
                                        // The wavelength step is (ew - sw) / (nw - 1). For
                                        // example, sw = 400, ew = 1000 and nw = 301 give a step of
                                        // 2, so point 10 lies at 420.
                                        xs[r] = (spc.sw) + ((spc.ew - spc.sw) / (spc.nw - 1)) * r;
                                        // Spectra are read from rows diag_repeats to 2 *
                                        // diag_repeats - 1 of l__spect, so run i uses row
                                        // diag_repeats + i.
                                        ys[r] = l__spect[diag_repeats + i, r];
                                    }
                                    var sctr = myPlot.Add.Scatter(xs, ys);
                                    sctr.LineWidth = 1;
                                    sctr.LineColor = jetColors[i];
                                    sctr.LinePattern = ScottPlot.LinePattern.Solid;
                                    sctr.MarkerSize = 0;
                                }
                                else
                                {
                                    // If nw1 is zero, the split index is derived from sw2 and
                                    // written back to spc. Later runs and later calls then reuse
                                    // it. For example, sw2 = 700 with sw = 400 and a step of 2
                                    // gives nw1 = 150.
                                    if (spc.nw1 == 0) spc.nw1 = (int)((spc.sw2 - spc.sw) / ((spc.ew - spc.sw) / (spc.nw - 1)));

                                    // The first segment covers points 0 to nw1 - 1 of the same
                                    // grid.
                                    double[] xs = new double[spc.nw1];
                                    double[] ys = new double[spc.nw1];
                                    for (int r = 0; r < spc.nw1; r++)
                                    {
                                        xs[r] = (spc.sw) + ((spc.ew - spc.sw) / (spc.nw - 1)) * r;
                                        ys[r] = l__spect[diag_repeats + i, r];
                                    }
                                    var sctr = myPlot.Add.Scatter(xs, ys);
                                    sctr.LineWidth = 1;
                                    sctr.LineColor = jetColors[i];
                                    sctr.LinePattern = ScottPlot.LinePattern.Solid;
                                    sctr.MarkerSize = 0;

                                    // The second segment covers points nw1 to nw - 1 as a separate
                                    // series, so no line joins the last point before the split to
                                    // the first point after it.
                                    xs = new double[spc.nw - spc.nw1];
                                    ys = new double[spc.nw - spc.nw1];
                                    for (int r = spc.nw1; r < spc.nw; r++)
                                    {
                                        // Indices are shifted by nw1 into the smaller arrays, but
                                        // the x values still use the full index r, so both
                                        // segments share one wavelength axis.
                                        xs[r - spc.nw1] = (spc.sw) + ((spc.ew - spc.sw) / (spc.nw - 1)) * r;
                                        ys[r - spc.nw1] = l__spect[diag_repeats + i, r];
                                    }
                                    sctr = myPlot.Add.Scatter(xs, ys);
                                    sctr.LineWidth = 1;
                                    sctr.LineColor = jetColors[i];
                                    sctr.LinePattern = ScottPlot.LinePattern.Solid;
                                    sctr.MarkerSize = 0;
                                }
                            }
                            // Margins are left, right, bottom and top: curves start on the bottom
                            // edge and get 25% headroom above the highest point.
                            myPlot.Axes.Margins(0.05, 0.05, 0, 0.25);
                            myPlot.Axes.Bottom.Label.Text = "Wavelength [nm]";
                            myPlot.Axes.Bottom.Label.FontSize = 12;
                            myPlot.Axes.Bottom.Label.Bold = false;
                            return myPlot.GetSvgXml((int)size.Width, (int)size.Height);
                        });
                    });


                });

                        // The footer prints "Page" followed by the current page number on every
                        // page.
                        page.Footer().AlignCenter().Text(x =>
                        {
                            x.Span("Page ");
                            x.CurrentPageNumber();
                        });

                    });
                });
                // The file name comes from diag_serial, so a second report for the same serial
                // replaces the first one in the report folder.
                document.GeneratePdf(diag_share + "diagnostics__" + diag_serial + ".pdf");
                // This status text is set only after GeneratePdf returns without throwing.
                label2.Content = "Diagnostic-Report was created on miniSCAN";
            }
            catch (Exception ex)
            {
                // The full exception text, including its stack trace, goes to the log before the
                // copy is attempted.
                log_(@"[MiniScan-preview-generation-error] - " + ex.ToString());
                try
                {
                    // Double quotes are stripped from the serial because the destination path is
                    // wrapped in quotes inside the command string, and a null serial becomes an
                    // empty name. The log path on the left is fixed.
                    cmd.Execute(@"save_disk ""C:/Users/Public/Documents/log.txt"" """ + diag_share + "log_ERROR_" + (diag_serial ?? "").Replace("\"", "") + @".txt"" ", AlligatorNC.Asynchronous);
                }
                catch (Exception exx)
                {
                    // A failure of the copy command is only logged, so diag_maker never rethrows.
                    log_(exx.ToString());
                }
            }
        }




    }
}
