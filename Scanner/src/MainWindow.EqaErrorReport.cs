/*
 * Builds a German-language PDF certificate of correctness for an NIRS instrument. It compares each
 * EQA result set in ll_eqas with rows of reference data passed in as string arrays, prints a table
 * of measured value, target, SD and z-score, and hands a matching CSV line for each row to
 * writecsv. The output name comes from filepath, sn, stdname and modelname, and is made unique
 * against existing files and lastpdfname. lastpdfname is read at the start and updated after a
 * successful save, so repeated calls depend on each other's result. The header and signature
 * images are looked up in up to three folders, and the finished PDF can be opened in the viewer
 * when pdfview is set.
 */
using ClosedXML.Excel;
using ClosedXML.Graphics;
using Hardcodet.Wpf.TaskbarNotification;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using NLog;
using NLog.Common;
using NLog.Internal;
using OxyPlot;
using OxyPlot.Series;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Renci.SshNet;
using RDotNet;
using ScottPlot.Renderable;
using SimpleMapi;
using SimpleTCP;
using Accord.MachineLearning;
using Accord.Neuro;
using Accord.Math;
using System;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using Accord.Statistics;
using System.Collections.Generic;
using VDLUFA;
using Accord;
using System.Runtime.InteropServices;
using Ionic.Zip;
using System.Linq;
using Accord.Math.Optimization;
using XYPoint = OxyPlot.DataPoint;
using SharpVectors.Converters;
using Accord.Math.Comparers;
using static ClosedXML.Excel.XLPredefinedFormat;
using System.Collections.Concurrent;
using System.Net.Http;
using ClosedXML.Excel.Rows;
using System.Net.NetworkInformation;
using IronPython.Hosting;
using SimpleHttp;
using System.Net.Sockets;
using System.Web;
using NLog.Common;
using OpcNetApi.Da;
using OpcNetApi.Common;
using System.Windows.Threading;
using Workstation.ServiceModel.Ua;
using EasyModbus;
using OxyPlot.Wpf;
using SaBiNA;
using AdonisUI.Controls;
using Microsoft.Scripting.Utils;
using System.Speech.Recognition;
using System.Security.Policy;
using System.Globalization;
using System.Windows.Media.Media3D;

namespace Scanner
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        
        /// <summary>
        /// Each lines entry is read by position: 0 sample type, 1 sample name, 2 trait name, 3
        /// target value, 4 SD, 5 unit and 6 source text. dt is printed only as the certificate
        /// date.
        /// </summary>
        private void makeerrorreport_pdf(DateTime dt, List<String[]> lines)  // dt = datum der repma messung
        {
            var text = "";
            var filename = "";

            // Finds where the automatic-results folder part starts in filepath, so that only that
            // part and what follows feeds the file name. If no marker is found, text stays empty
            // and no folder prefix is added later.
            int end = filepath.IndexOf("Messergebnisse\\Automatische");
            if (end == -1) end = filepath.IndexOf(Config.GetConfig("nirs.autosavedir"));
            if (end == -1) end = filepath.IndexOf("Automatische");
            if (end != -1) text = filepath.Substring(end);
            // Strips the folder-name markers and turns the rest into a flat token. Example:
            // filepath ending in Messergebnisse\Automatische\SN 501058\WIN16 leaves \SN
            // 501058\WIN16. Backslashes then become underscores and spaces are removed, giving
            // SN501058_WIN16. This assumes the configured directory name does not occur in the
            // path.
            text = text.Replace("Messergebnisse\\Automatische Messergebni4sse", "");
            text = text.Replace("Messergebnisse\\Automatische", "");
            text = text.Replace("Automatische Messergebnisse", "");
            text = text.Replace("Automatische\\", "");
            text = text.Replace("Automatische_Messergebnisse\\", "");
            text = text.Replace("Automatische", "");
            text = text.Replace(Config.GetConfig("nirs.autosavedir"), "");
            text = text.Replace("Messergebnisse\\", "");
            text = text.Replace("\\", "_");
            text = text.Replace(" ", "");
            text = text.Replace("__", "_");
            if (text.StartsWith("_")) text = text.Substring(1);
            // Drops everything before the first "SN", so only the serial-number folder and any
            // later path parts remain.
            if (text.Contains("SN")) text = text.Substring(text.IndexOf("SN"));
            if (text.EndsWith("_")) text = text.Remove(text.Length - 1);

            // Base name from the serial number, the standardisation and the calibration, without
            // their file extensions. Example: sn 501058, S1.stdj and ACH.mdbj give 501058_S1_ACH.
            filename = sn + "_" + stdname.Replace(".stdj", "") + "_" + modelname.Replace(".mdbj", "");
            filename = filename.Replace("WIN16_", "");

            // The folder token is prefixed only when it is not already part of the name. With the
            // example above, the base becomes SN501058_WIN16_501058_S1_ACH before "_Report" is
            // appended.
            if ((!text.Contains(filename)) && (text != "")) // Beispiel: bei 20230915124639_SN501058_ACH.txt das Verzeichnis SN 501058 noch hinzufügen...
                filename = text + "_" + filename;

            filename = filename + "_Report";

            // If the last saved PDF name contains this base, the text after its last underscore is
            // parsed as a counter. A parse failure resets num to -1, and then no counter suffix is
            // added.
            int num = -1;
            if (lastpdfname.Contains(filename))
            {
                try
                {
                    num = Int32.Parse(lastpdfname.Substring(lastpdfname.LastIndexOf("_") + 1));
                }
                catch
                {
                    num = -1;
                }
            }

            if (num >= 0) filename = filename + "_" + (num + 1);

            // nosave records whether the first candidate was already taken. Each taken name gets a
            // "1" appended until a free one is found, and setting i to 999 ends the loop. Example:
            // if A_Report.pdf exists and A_Report1.pdf does not, the name becomes
            // A_Report1_nicht_gespeichert. After 99 taken names the loop stops with the last
            // candidate.
            bool nosave = File.Exists(filename + ".pdf");
            for (int i = 0; i < 99; i++)
            {
                if (File.Exists(filename + ".pdf")) filename = filename + "1";
                else
                {
                    if (nosave) filename += "_nicht_gespeichert";
                    i = 999;
                }
            }

            // The name has no directory, so it is resolved against the process's current working
            // directory when the PDF is generated.
            filename = filename + ".pdf";

            // QuestPDF needs a license type set before it generates documents; Community is
            // selected here.
            QuestPDF.Settings.License = LicenseType.Community;

            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.MarginRight(1, Unit.Centimetre);
                    page.MarginLeft(2, Unit.Centimetre);
                    page.MarginTop(2, Unit.Centimetre);
                    page.MarginBottom(2, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(8));

                    page.Content().Column(column =>
                    {
                        column.Spacing(10);

                        // The header image is looked for in filepath, then in "00 - EQA Dateien"
                        // one level up, then two levels up. If none exists, both the image and the
                        // subtitle line are left out.
                        var imagefile = filepath + "\\header.png";
                        if (!File.Exists(imagefile))
                        {
                            imagefile = filepath + "\\..\\00 - EQA Dateien\\header.png";
                            if (!File.Exists(imagefile))
                                imagefile = filepath + "\\..\\..\\00 - EQA Dateien\\header.png";
                        }
                        if (File.Exists(imagefile))
                        {
                            // The image is scaled to a 450-point-wide box.
                            column.Item().Width(450).Image(imagefile).FitWidth();
                            column.Item().Text("VDLUFA Qualitätssicherung für NIRS Geräte").Bold();
                        }

                        column.Item().PaddingTop(10).Text("");
                        column.Item().Text("Zertifikat über Richtigkeit").Bold().FontSize(16);

                        column.Item().PaddingTop(20).Text("");
                        // The cover page always uses the first entries of ll_sns, ll_modelnames
                        // and ll_stdnames, so these lists must not be empty.
                        column.Item().Text("Instrument mit der Seriennummer: " + ll_sns[0]).Bold();
                        column.Item().Text("Während der Erstellung der Standardisierung wurde eine Referenzprobe mit gemessen und ausgewertet. " + 
                            "Die mit der aktuellen Standardisierung und Kalibrierung ausgewerteten Ergebnisse für diese Probe wurden Referenzwerten aus entweder " +
                            "Ringversuchen oder zertifizierten Gehalten gegenüber gestellt.");
                        column.Item().Text("Kalibrierung: " + ll_modelnames[0]);
                        column.Item().Text("Standardisierung: " + ll_stdnames[0]);
                        // The empty padded text items act as vertical spacers between blocks of
                        // the cover page.
                        column.Item().PaddingTop(200).Text("");

                        column.Item().Row(row =>
                        {
                            row.ConstantItem(70).Text("Datum").Bold();
                            row.ConstantItem(100).Text(string.Format("{0:yyyy-MM-dd}", dt)).Bold();
                        });

                        // The signature image uses the same three-folder lookup as the header. If
                        // it is missing, a 25-point spacer keeps the signature line at a similar
                        // height.
                        var imagefile1 = filepath + "\\signa.png";
                        if (!File.Exists(imagefile1))
                        {
                            imagefile1 = filepath + "\\..\\00 - EQA Dateien\\signa.png";
                            if (!File.Exists(imagefile1))
                                imagefile1 = filepath + "\\..\\..\\00 - EQA Dateien\\signa.png";
                        }
                        if (File.Exists(imagefile1))
                        {
                            column.Item().PaddingTop(5).Text("");
                            column.Item().Row(row =>
                            {
                                row.ConstantItem(70).Text("");
                                row.ConstantItem(100).Image(imagefile1).FitWidth();
                            });
                        }
                        else column.Item().PaddingTop(25).Text("");
                        column.Item().Text("Unterschrift: _______________________________________").Bold();

                        // Extend makes this empty item take the rest of the page, so the sample
                        // tables that follow start on a new page.
                        column.Item().Extend().Text("");

                        // Counts, for each EQA set, the reference rows that match one of its
                        // traits. This count only decides whether the sample gets a section at
                        // all.
                        for (int i = 0; i < ll_eqas.Count; i++)
                        {
                            int best = 0;
                            for (int j = 0; j < ll_eqas[i].nc; j++)
                            {
                                for (int k = 0; k < lines.Count; k++)
                                {
                                    // A row matches when the trait name is equal ignoring case,
                                    // and the sample name equals the internal name or the internal
                                    // name without its last character. The SD must also parse as
                                    // greater than zero. Example: internal name ABC1 matches a row
                                    // named abc.
                                    if ((ll_eqas[i].nameeqa[j].ToLower() == lines[k][2].ToLower()) && 
                                        ((ll_samplenames[i].Substring(0, ll_samplenames[i].Length - 1).ToLower() == lines[k][1].ToLower())
                                        || (ll_samplenames[i].ToLower() == lines[k][1].ToLower()))
                                        && (double.Parse(lines[k][4]) > 0))
                                    {
                                        best++;
                                    }
                                }
                            }

                            if (best > 0)
                            {
                                column.Item().Row(row =>
                                {
                                    row.ConstantItem(200).Text("Der interne Probenname lautet: ");
                                    row.ConstantItem(250).Text(ll_samplenames[i]).Bold();
                                });

                                column.Item().Row(row =>
                                {
                                    row.ConstantItem(200).Text("Datum der NIRS-Messung der Probe: ");
                                    // sampledatum is printed as stored, unlike dt, which is
                                    // formatted.
                                    row.ConstantItem(250).Text(sampledatum).Bold();
                                });

                                // Quelle ends up holding the source text of the last matching row,
                                // and that text is printed under the table.
                                var Quelle = "";
                                
                                column.Item().Text("");
                                column.Item().Table(table =>
                                {
                                    // Seven fixed column widths, one per header cell. The closing
                                    // border row also adds seven cells, so all three places must
                                    // change together.
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.ConstantColumn(120);
                                        columns.ConstantColumn(70);
                                        columns.ConstantColumn(60);
                                        columns.ConstantColumn(60);
                                        columns.ConstantColumn(70);
                                        columns.ConstantColumn(60);
                                        columns.ConstantColumn(60);
                                    });

                                    table.Header(header =>
                                    {
                                        header.Cell().BorderTop(1).BorderBottom(1).Padding(2).PaddingHorizontal(5).Text("Probeart").Bold();
                                        header.Cell().BorderTop(1).BorderBottom(1).Padding(2).PaddingHorizontal(5).Text("Merkmal").Bold();
                                        header.Cell().BorderTop(1).BorderBottom(1).Padding(2).PaddingHorizontal(5).Text("Einheit").Bold();
                                        header.Cell().BorderTop(1).BorderBottom(1).Padding(2).PaddingHorizontal(5).AlignRight().Text("Ist-Wert").Bold();
                                        header.Cell().BorderTop(1).BorderBottom(1).Padding(2).PaddingHorizontal(5).AlignRight().Text("Soll-Wert").Bold();
                                        header.Cell().BorderTop(1).BorderBottom(1).Padding(2).PaddingHorizontal(5).AlignRight().Text("SD").Bold();
                                        header.Cell().BorderTop(1).BorderBottom(1).Padding(2).PaddingHorizontal(5).AlignRight().Text("z-Wert").Bold();
                                    });

                                    // erg1 is a new array, so adding bias corrections to it leaves
                                    // ll_eqas[i].erg unchanged. Both the PDF and the CSV show the
                                    // corrected values.
                                    var erg1 = ll_eqas[i].erg.ToArray();
                                    if (bias_adjustment_flag)
                                    {
                                        for (int j = 0; j < ll_eqas[i].nc; j++)
                                            erg1[j] = ll_eqas[i].erg[j] + biasadj[j];
                                    }

                                    // writecsv receives a newline before each sample's data rows.
                                    writecsv("\n", sn);

                                    // Uses the same match test as the counting loop. A trait that
                                    // matches several rows produces one table row and one CSV line
                                    // for each of them.
                                    for (int j = 0; j < ll_eqas[i].nc; j++)
                                    {
                                        for (int k = 0; k < lines.Count; k++)
                                        {
                                            if ((ll_eqas[i].nameeqa[j].ToLower() == lines[k][2].ToLower())
                                                && ((ll_samplenames[i].Substring(0, ll_samplenames[i].Length - 1).ToLower() == lines[k][1].ToLower())
                                                || (ll_samplenames[i].ToLower() == lines[k][1].ToLower())) 
                                                && (double.Parse(lines[k][4]) > 0))
                                            {
                                                table.Cell().PaddingHorizontal(5).Text(lines[k][0]);
                                                table.Cell().PaddingHorizontal(5).Text(ll_eqas[i].nameeqa[j]);
                                                table.Cell().PaddingHorizontal(5).Text(lines[k][5]);
                                                table.Cell().PaddingHorizontal(5).AlignRight().Text(erg1[j].ToString(("0.00")));
                                                // Target and SD are stored with a dot, which is
                                                // swapped for the current culture's separator for
                                                // display and before double.Parse. A dot-decimal
                                                // string then parses correctly under a comma
                                                // culture.
                                                table.Cell().PaddingHorizontal(5).AlignRight().Text(lines[k][3].Replace(".", NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator));
                                                table.Cell().PaddingHorizontal(5).AlignRight().Text("+-" + lines[k][4].Replace(".", NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator));
                                                // The z-score is (measured minus target) divided by
                                                // SD. Example: measured 12.40, target 12.0 and SD
                                                // 0.5 give 0.8, printed with one decimal.
                                                table.Cell().PaddingHorizontal(5).AlignRight().Text(((erg1[j] - double.Parse(lines[k][3].Replace(".", NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator))) / (double.Parse(lines[k][4].Replace(".", NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator)))).ToString("0.0"));
                                                Quelle = lines[k][6];
                                                // The CSV row parses target and SD with the same
                                                // separator swap, so its z-score matches the one
                                                // printed in the PDF. The measured value in this row is erg1, which
                                                // includes any bias correction.
                                                writecsv(sn + csvseparator + modelname + csvseparator + stdname + csvseparator + lines[k][1] + csvseparator + lines[k][0] + csvseparator + ll_eqas[i].nameeqa[j] + csvseparator + lines[k][5] + csvseparator
                                                    + erg1[j].ToString(("0.00")) + csvseparator + lines[k][3] + csvseparator + lines[k][4] + csvseparator
                                                    + ((erg1[j] - double.Parse(lines[k][3].Replace(".", NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator))) / double.Parse(lines[k][4].Replace(".", NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator))).ToString("0.0"), sn);
                                            }
                                        }
                                    }

                                    // Seven empty cells with a top border close the table with a
                                    // rule across every column.
                                    table.Cell().BorderTop(1).Text("");
                                    table.Cell().BorderTop(1).Text("");
                                    table.Cell().BorderTop(1).Text("");
                                    table.Cell().BorderTop(1).Text("");
                                    table.Cell().BorderTop(1).Text("");
                                    table.Cell().BorderTop(1).Text("");
                                    table.Cell().BorderTop(1).Text("");
                                });

                                // Source of the target values and SDs, taken from column 6 of the
                                // last matched row.
                                column.Item().Text("Sollwerte und SD (Vergleichstandardabweichungen bzw. Vertrauenbereich) aus: ");
                                column.Item().Text(Quelle).Bold();
                                column.Item().Text("");

                                // The correction note appears only when bias adjustment is active.
                                // Corrections whose absolute value is 0.01 or less count as none,
                                // both when deciding to show the table and when listing its rows.
                                if (bias_adjustment_flag)
                                {
                                    bool en = false;
                                    for (int j = 0; j < ll_eqas[i].nc; j++)
                                    {
                                        if (Math.Abs(biasadj[j]) > 0.01)
                                        {
                                            en = true;
                                        }
                                    }
                                    if (en)
                                    {
                                        column.Item().Text("Berücksichtigte bias-Korrekturen:");
                                        column.Item().Table(table =>
                                        {
                                            table.ColumnsDefinition(columns =>
                                            {
                                                columns.ConstantColumn(120);
                                                columns.ConstantColumn(80);
                                            });

                                            table.Header(header =>
                                            {
                                                header.Cell().BorderTop(1).BorderBottom(1).Padding(2).PaddingHorizontal(5).Text("Merkmal").Bold();
                                                header.Cell().BorderTop(1).BorderBottom(1).Padding(2).PaddingHorizontal(5).AlignRight().Text("Korrektur").Bold();
                                            });

                                            for (int j = 0; j < ll_eqas[i].nc; j++)
                                            {
                                                if (Math.Abs(biasadj[j]) > 0.01)
                                                {
                                                    table.Cell().PaddingHorizontal(5).Text(ll_eqas[i].nameeqa[j]);
                                                    // The format always shows a sign and one decimal.
                                                    // Example: 1.26 prints as +1.3 and -0.4 prints as
                                                    // -0.4.
                                                    table.Cell().PaddingHorizontal(5).AlignRight().Text(biasadj[j].ToString("+0.0;-0.0;0.0"));
                                                }
                                            }

                                            table.Cell().BorderTop(1).Text("");
                                            table.Cell().BorderTop(1).Text("");
                                        });
                                        // The negative top padding pulls the units note up toward
                                        // the correction table.
                                        column.Item().PaddingTop(-20).Text("(Einheiten siehe oben.)");
                                        column.Item().Text("Diese Korrekturen wurden auf dem SaBiNA-Server hinterlegt.");
                                    }
                                    else
                                    {
                                        // The product code shown is the first two characters of
                                        // the calibration name, so that name must have at least
                                        // two characters.
                                        column.Item().Text("Es sind keine bias-Korrekturen für dieses Gerät " +
                                            "(SN: '" + ll_sns[i] + "') für diese Probenart " +
                                            "(Produktkode: '" + ll_modelnames[i].Substring(0, 2) + "') hinterlegt.");
                                    }
                                }
                                // Fills the rest of the page, so each sample section after this
                                // starts on its own page.
                                column.Item().Extend().Text("");
                            }
                        }
                    });

                    // The footer shows the current page number and the total page count.
                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Seite ").FontSize(10);
                        x.CurrentPageNumber().FontSize(10);
                        x.Span(" von ").FontSize(10);
                        x.TotalPages().FontSize(10);
                    });
                });
            });

            try
            {
                // If saving at the working-directory name fails, the same relative name is tried
                // under DefDir. A failure there is only traced to the log, and the method
                // continues.
                document.GeneratePdf(filename);
            }
            catch (Exception ex)
            {
                try
                {
                    // Backup in MyDocuments
                    filename = DefDir + "\\" + filename;
                    document.GeneratePdf(filename);
                }
                catch (Exception ee)
                {
                    logger.Trace(
                        $"makeerrorreport_pdf ({ee.Message})");
                }
            }

            // The viewer is opened and lastpdfname is updated only when a file now exists at the
            // final name. If both saves failed, the previous lastpdfname is kept.
            if (File.Exists(filename))
            {
                if (pdfview == true)
                {
                    // Open the file in the default PDF viewer
                    System.Diagnostics.Process.Start(filename);
                    // Blocks the calling thread for two seconds after the viewer process is
                    // started.
                    System.Threading.Thread.Sleep(2000);
                }
                // The stored name includes any DefDir prefix and the .pdf extension. The next
                // call's counter parsing works on this full name.
                lastpdfname = filename;
            }

            return;

        }
    }
}
