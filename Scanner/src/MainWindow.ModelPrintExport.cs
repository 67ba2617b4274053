/*
 * Builds a PDF report of the bias history, exports a selected CalModel as a zipped .export
 * archive, and opens a file picker to import such archives, all as MainWindow event handlers. The
 * report is built as one QuestPDF page layout from the rows returned by ReadFromDBHistory, saved
 * under logdir and opened with the shell. The export writes a key = value config text plus the
 * model's data files into pathtemp, zips that whole folder into pathexport and then empties
 * pathtemp. The import only collects file names and passes them to the two-argument OnImportModel
 * overload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO.Ports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.Win32;
using System.IO.Compression;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        #region Models

        /// <summary>
        /// Create a PDF document of the bias settings and open it
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event arguments</param>
        private void OnPrintModelBias(object sender, RoutedEventArgs e)
        {
            // The license is set on every call, before the document is built or generated.
            QuestPDF.Settings.License = LicenseType.Professional;

            // One timestamp is taken so the printed date and the file name match.
            DateTime dt = DateTime.Now;
            Document document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.MarginRight(1, Unit.Centimetre);
                    page.MarginLeft(2, Unit.Centimetre);
                    page.MarginTop(2, Unit.Centimetre);
                    page.MarginBottom(2, Unit.Centimetre);
                    // The page width minus the 3 cm of side margins leaves roughly 510 points, and
                    // the eleven constant columns below add up to 490 points, so the table fits.
                    page.DefaultTextStyle(x => x.FontSize(11));

                    page.Content().Column(column =>
                    {
                        column.Spacing(5);
                        column.Item().Text("Bias settings:").Bold();
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Narrow 5-point columns are empty spacers between the data
                                // columns; the header, every data row and the closing loop must
                                // each add exactly eleven cells, or later cells shift into the
                                // wrong columns.
                                columns.ConstantColumn(5);
                                columns.ConstantColumn(30);
                                columns.ConstantColumn(5);
                                columns.ConstantColumn(120);
                                columns.ConstantColumn(120);
                                columns.ConstantColumn(5);
                                columns.ConstantColumn(40);
                                columns.ConstantColumn(5);
                                columns.ConstantColumn(80);
                                columns.ConstantColumn(40);
                                columns.ConstantColumn(40);
                            });

                            table.Header(header =>
                            {
                                header.Cell().BorderBottom(1).BorderTop(1).Text("");
                                header.Cell().AlignRight().BorderBottom(1).BorderTop(1).Text("Pos").Bold();
                                header.Cell().BorderBottom(1).BorderTop(1).Text("");
                                header.Cell().BorderBottom(1).BorderTop(1).Text("Date").Bold();
                                header.Cell().BorderBottom(1).BorderTop(1).Text("Name").Bold();
                                header.Cell().BorderBottom(1).BorderTop(1).Text("");
                                header.Cell().BorderBottom(1).BorderTop(1).Text("Code").Bold();
                                header.Cell().BorderBottom(1).BorderTop(1).Text("");
                                header.Cell().BorderBottom(1).BorderTop(1).Text("Constituent").Bold();
                                header.Cell().BorderBottom(1).BorderTop(1).Text("Bias").Bold();
                                header.Cell().BorderBottom(1).BorderTop(1).Text("Slope").Bold();
                            });

                            // Each row array is read by index: 0 goes under Date, 1 under Name, 2
                            // under Code, 6 under Constituent, 7 under Bias and 8 under Slope, so
                            // every array needs at least nine entries.
                            List<string[]> liste = ReadFromDBHistory();

                            for (int i = 0; i < liste.Count; i++)
                            {
                                table.Cell().Text("");
                                // The position number is 1-based, so the first row prints 1.
                                table.Cell().AlignRight().Text((i + 1).ToString());
                                table.Cell().Text("");
                                table.Cell().Text(liste[i][0]);
                                table.Cell().Text(liste[i][1]);
                                table.Cell().Text("");
                                table.Cell().Text(liste[i][2]);
                                table.Cell().Text("");
                                table.Cell().Text(liste[i][6]);
                                table.Cell().AlignRight().Text(liste[i][7]);
                                table.Cell().AlignRight().Text(liste[i][8]);
                            }

                            // Eleven empty cells with a top border draw the closing line under the
                            // last row, one cell per column.
                            for (int i = 0; i < 11; ++i) table.Cell().BorderTop(1).Text("");
                        });
                        // Extend makes this item take the remaining vertical space of the page.
                        column.Item().Extend().Text("Date: " + string.Format("{0:yyyy-MM-dd}", dt)).Bold();
                    });

                    // The footer reads like "Page 1 - 3", with the current and total page numbers
                    // filled in by QuestPDF.
                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Page ");
                        x.CurrentPageNumber();
                        x.Span(" - ");
                        x.TotalPages();
                    });
                });
            });

            document.WithMetadata(
               new DocumentMetadata
               { Title = "Models' Bias Settings", Subject = "Documentation", Author = "" }
           );
            
            stopped = false;
            // logdir is joined directly with the name, so it must end with a path separator; the
            // yyyyMMdd-HHmmss stamp gives each print its own file name.
            string spath = logdir + "bias-Settings-" + string.Format("{0:yyyyMMdd-HHmmss}", dt) + ".pdf";
            document.GeneratePdf(@spath);

            Process systemCommand = new Process();
            // With UseShellExecute the PDF path is opened by the program the system associates
            // with .pdf files.
            systemCommand.StartInfo = new ProcessStartInfo(spath);
            systemCommand.StartInfo.CreateNoWindow = true;
            systemCommand.StartInfo.UseShellExecute = true;
            systemCommand.Start();
        }

        /// <summary>
        /// Export a model to config, copy the files and zip it to *.export
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event arguments</param>
        private void OnExportModel(object sender, RoutedEventArgs e)
        {
            CalModel sel = null;
            // With nothing selected the handler does nothing and shows no message.
            if (TV.SelectedItem != null)
            {
                if (TV.SelectedItem as CalModel == null)
                {
                    DialogManager.ShowMessageAsync(this, Localization.getString("Info"), Localization.getString("YouNeedToMark"));
                    return;
                }
                else sel = TV.SelectedItem as CalModel;

                // Every setting is one "key = value" line ending in "\n"; only the first entry of
                // modelfiles supplies the file-related values.
                string s = "";

                s += "Name = " + sel.Name + "\n";
                s += "Group = " + sel.Group + "\n";
                s += "ProductCode = " + sel.modelfiles[0].Code + "\n";
                s += "Created = " + sel.Created.ToString("yyyy-MM-dd HH:mm:ss") + "\n";
                s += "Filename = " + sel.modelfiles[0].FileName + "\n";
                s += "Pathname = " + sel.modelfiles[0].PathName + "\n";
                s += "STDname = " + sel.modelfiles[0].STDName + "\n";
                s += "CC = " + sel.modelfiles[0].CC.ToString() + "\n";
                s += "IntSc = " + sel.IntelliScan.ToString() + "\n";
                s += "RMS = " + sel.RMS.ToString() + "\n";
                s += "Limits = " + sel.Limit.ToString() + "\n";
                s += "ForceLC = " + sel.ForceLC.ToString() + "\n";
                s += "RS = " + sel.RS.ToString() + "\n";
                s += "SS = " + sel.SS.ToString() + "\n";
                s += "PSO = " + sel.PSO.ToString() + "\n";
                s += "PSOText = " + sel.PSOText + "\n";
                s += "PSOText2 = " + sel.PSOText2 + "\n";
                s += "PSOFolder = " + sel.ModelFiles[0].PSOFolder + "\n";
                s += "PSSN = " + sel.PSSN.ToString() + "\n";
                s += "PSSNText = " + sel.PSSNText + "\n";
                s += "PSSNInc = " + sel.PSSNInc.ToString() + "\n";
                s += "PSSNsn = " + sel.PSSNsn + "\n";
                // PSUDFs entries are joined with semicolons into one line.
                s += "PSUDFs = " + string.Join(";", sel.PSUDFs) + "\n";

                for (int i = 0; i < sel.modelfiles[0].Constituents.Count; i++)
                {
                    // Each constituent becomes one "Constituent = " line of twelve
                    // semicolon-separated fields, in the order Constituent, Bias, Slope, Name,
                    // Unit, Display, Decimals, Position, Lal, Lwl, Uwl, Ual.
                    string s2 = "Constituent = " + sel.modelfiles[0].Constituents[i].Constituent;
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Bias.ToString();
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Slope.ToString();
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Name;
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Unit;
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Display.ToString();
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Decimals.ToString();
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Position.ToString();
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Lal.ToString();
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Lwl.ToString();
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Uwl.ToString();
                    s2 = s2 + ";" + sel.modelfiles[0].Constituents[i].Ual.ToString() + "\n";
                    s += s2;
                }

                // The config is written into pathtemp, which is joined directly with the file
                // name, so that folder is the staging area for the archive.
                StreamWriter sw = new StreamWriter(pathtemp + "Model " + sel.Name + ".config");
                sw.WriteLine(s);
                sw.Close();

                // A name must be longer than three characters to be copied; shorter or empty names
                // are skipped with no warning, while a missing file only warns and the export
                // carries on without it.
                if (sel.modelfiles[0].FileName.Length > 3 && File.Exists(sel.modelfiles[0].PathName + "/" + sel.modelfiles[0].FileName))
                {
                    // File.Copy is called without overwrite, so it relies on pathtemp holding no
                    // file of that name, which the cleanup after zipping provides.
                    File.Copy(sel.modelfiles[0].PathName + "/" + sel.modelfiles[0].FileName, pathtemp + "/" + sel.modelfiles[0].FileName);
                }
                else if (sel.modelfiles[0].FileName.Length > 3) MessageBox.Show(Localization.getString("ModelFile") + " " + sel.modelfiles[0].PathName + "/" + sel.modelfiles[0].FileName + " " + Localization.getString("missing"), Localization.getString("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);

                if (sel.modelfiles[0].STDName.Length > 3 && File.Exists(sel.modelfiles[0].PathName + "/" + sel.modelfiles[0].STDName))
                {
                    File.Copy(sel.modelfiles[0].PathName + "/" + sel.modelfiles[0].STDName, pathtemp + "/" + sel.modelfiles[0].STDName);
                }
                else if (sel.modelfiles[0].STDName.Length > 3) MessageBox.Show(Localization.getString("ModelFile") + " " + sel.modelfiles[0].PathName + "/" + sel.modelfiles[0].STDName + " " + Localization.getString("missing"), Localization.getString("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);

                // For a model file ending in eqa, the companion file is found by lowering the name
                // and replacing ".eqa" with ".pca", for example "Model.EQA" becomes "model.pca" in
                // the same folder.
                if (sel.modelfiles[0].FileName.ToLower().EndsWith("eqa") && sel.modelfiles[0].FileName.Length > 3 && File.Exists(sel.modelfiles[0].PathName + "/" + sel.modelfiles[0].FileName.ToLower().Replace(".eqa", ".pca")))
                {
                    File.Copy(sel.modelfiles[0].PathName + "/" + sel.modelfiles[0].FileName.ToLower().Replace(".eqa", ".pca"), pathtemp + "/" + sel.modelfiles[0].FileName.ToLower().Replace(".eqa", ".pca"));
                }
                else if (sel.modelfiles[0].FileName.ToLower().EndsWith("eqa") && sel.modelfiles[0].FileName.Length > 3) MessageBox.Show("PCA " + Localization.getString("ModelFile") + " " + sel.modelfiles[0].PathName + "/" + sel.modelfiles[0].FileName.ToLower().Replace(".eqa", ".pca") + " " + Localization.getString("missing"), Localization.getString("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);

                DateTime dt = DateTime.Now;
                // The whole pathtemp folder is zipped, so any file lying there ends up in the
                // archive alongside the config and model files.
                ZipFile.CreateFromDirectory(pathtemp, pathexport + "Model " + sel.Name + "-" + string.Format("{0:yyyyMMdd-HHmmss}", dt) + ".export");

                string[] files = Directory.GetFiles(pathtemp);
                // Deleting the staged files leaves pathtemp empty for the next export; only files
                // are removed, not subfolders.
                for (int i = 0; i < files.Length; i++) File.Delete(files[i]);

                // The message rebuilds the archive name from the same dt, so it shows the exact
                // name that was written.
                MessageBox.Show(Localization.getString("ConfigurationFile") + " 'Model " + sel.Name + "-" + string.Format("{0:yyyyMMdd-HHmmss}", dt) + ".export' " + Localization.getString("CreatedSuccessfully") + "!");
            }
        }

        /// <summary>
        /// Import an exported model
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event arguments</param>
        private void OnImportModel(object sender, RoutedEventArgs e)
        {
            string[] filenames = null;
            OpenFileDialog ca = new OpenFileDialog();
            ca.Title = "Import product configuration";
            ca.Filter = "Exported product configurations|*.export";
            ca.CheckFileExists = true;
            ca.AddExtension = true;
            // Several archives can be selected at once and are all passed on together.
            ca.Multiselect = true;
            // ShowDialog returns a nullable bool, so cancel or close (false or null) ends the
            // handler here.
            if (ca.ShowDialog() == true)
            {
                filenames = ca.FileNames;
            }
            else return;

            if (filenames.Length > 0)
            {
                // The chosen paths go to the two-argument overload with an empty string as the
                // second argument.
                OnImportModel(filenames, "");
            }
        }

        #endregion
    }
}
