/*
 * Builds the PDF product report for the model selected by `posprint` in `calModels`, using
 * QuestPDF tables, and gathers per-sample results for a reference-value check. ModelOutput1 lists
 * the product's identity and its first model file. It opens that file according to its extension
 * to show the model number and wavelength range, and flags missing files and folders. ModelOutput2
 * lists scan settings and decodes the flag fields PSO and PSSN into readable rows. DocStart must
 * run before Doc: it finds the reference file Sollwerte-RV.txt, resets the six parallel `ll_`
 * lists and may create `docq`; Doc then appends one sample to those lists and matches it against
 * the reference file.
 */
using Alligator;
using MahApps.Metro.Controls;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Scanner;
using System;
using System.Collections.Generic;
using System.IO;


namespace Scanner
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Fills the container with a two-column label/value table for `calModels[posprint]`. Only
        /// `ModelFiles[0]` is ever read. While doing so it overwrites the window fields `modelset`
        /// and `nmdl`, and it briefly swaps `modelfilepath`.
        /// </summary>
        public void ModelOutput1(IContainer container)
        {
            container.Table(table =>
            {
                // The widths 150 + 315 give 465 points in total, the same as 250 + 215 in
                // ModelOutput2, so both tables line up on the page.
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(150); // Label column
                    columns.ConstantColumn(315); // Value column

                });
                // `posprint` must be a valid index into `calModels`, and `ModelFiles` must hold at
                // least one entry; otherwise indexing throws before any row is written.
                var toOutput = calModels[posprint];
                // The header row holds the bold product name and spans both columns, like every
                // other row.
                table.Header(header =>
                {
                    header.Cell().Text("Product Name:").Bold();
                    header.Cell().Text(toOutput.Name).Bold();
                });
                // Cells fill the two columns left to right, so every call pair below forms one
                // row. Any path that adds an odd number of cells shifts every later label into the
                // value column.
                table.Cell().Text("Product Code:");
                table.Cell().Text(toOutput.ModelFiles[0].Code);
                table.Cell().Text("Created: ");
                // Formats the creation date as year-month-day, for example "2021-03-05".
                table.Cell().Text(toOutput.Created.ToString("yyyy-MM-dd"));

                table.Cell().Text("Model filename:");
                table.Cell().Text(toOutput.ModelFiles[0].FileName);
                // check if file exists
                if (toOutput.ModelFiles[0].FileName.ToLower().EndsWith("eqa"))
                {
                    // Paths are built by joining folder and file with a backslash. For example,
                    // PathName "C:\models" and FileName "wheat.eqa" give "C:\models\wheat.eqa".
                    if (!File.Exists(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName))
                    {
                        table.Cell().Text("");
                        table.Cell().Text(" (File '" + toOutput.ModelFiles[0].FileName + "' is missing)").Bold();
                    }
                    else
                    {
                        //mn
                        PredictionOld toRead = new PredictionOld();
                        // `readEQA` fills the fields printed next: `sn` for the model number, and
                        // `sw`, `ew`, `wi` and `nw` for start, end, increment and datapoint count.
                        toRead.readEQA(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName);
                        table.Cell().Text(" (mn " + toRead.sn + ")");
                        // With sw=1100, ew=2500, wi=2 and nw=701 this prints "Wl range: 1100-2500,
                        // 2 nm (datapoints: 701)".
                        table.Cell().Text("\nWl range: \t\t" + toRead.sw.ToString() + "-" + toRead.ew.ToString() + ", " + toRead.wi.ToString() + " nm (datapoints: " + toRead.nw.ToString() + ")");
                    }
                    // addit. check if corres. pca model is there
                    if (!File.Exists(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName.Replace(".eqa", ".pca")))
                    {
                        // This check runs whether or not the .eqa file itself was found. The
                        // companion name replaces ".eqa" with ".pca", so "wheat.eqa" is looked up
                        // as "wheat.pca".
                        table.Cell().Text("");
                        table.Cell().Text(" (File '" + toOutput.ModelFiles[0].FileName.Replace(".eqa", ".pca") + "' is missing)").Bold();
                    }
                }
                else if (toOutput.ModelFiles[0].FileName.ToLower().EndsWith("plsmodels") || toOutput.ModelFiles[0].FileName.ToLower().EndsWith("plsmodels-enc"))
                {
                    // Plain and "-enc" files go through the same `ReadModel` call. If it returns
                    // null, no row at all is added for the model contents.
                    if (!File.Exists(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName))
                    {
                        table.Cell().Text("");
                        table.Cell().Text(" (File '" + toOutput.ModelFiles[0].FileName + "' is missing)").Bold();
                    }
                    else
                    {
                        //mn
                        PredictionNew toRead = Alligator.Alligator.ReadModel(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName);
                        if (toRead != null)
                        {
                            // Here the model number takes priority: the wavelength range is
                            // printed only when `mn` is null. Only element 0 of each array is
                            // shown.
                            if (toRead.mn != null)
                            {
                                table.Cell().Text(" (mn " + toRead.mn[0] + ")");
                                table.Cell().Text("");
                            }
                            else if ((toRead.sw != null) && (toRead.ew != null) && (toRead.nw != null))
                            {
                                table.Cell().Text("\nWl range: \t\t" + toRead.sw[0].ToString() + "-" + toRead.ew[0].ToString() + " nm (datapoints: " + toRead.nw[0].ToString() + ")");
                                table.Cell().Text("");
                            }
                        }
                    }
                }
                else if (toOutput.ModelFiles[0].FileName.ToLower().EndsWith("mlrmodels") || toOutput.ModelFiles[0].FileName.ToLower().EndsWith("mlrmodels-enc"))
                {
                    if (!File.Exists(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName))
                    {
                        table.Cell().Text("");
                        table.Cell().Text(" (File '" + toOutput.ModelFiles[0].FileName + "' is missing)").Bold();
                    }
                    else
                    {
                        //mn
                        PredictionNew toRead = Alligator.Alligator.ReadModel(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName);
                        // Unlike the PLS branch, both the model number and the wavelength range
                        // can be written. The variant with increment `wi` is preferred over the
                        // one without it.
                        if (toRead != null)
                        {
                            if (toRead.mn != null)
                                table.Cell().Text(" (mn " + toRead.mn[0] + ")");
                            if ((toRead.sw != null) && (toRead.ew != null) && (toRead.wi != null))
                                table.Cell().Text("\nWl range: \t\t" + toRead.sw[0].ToString() + "-" + toRead.ew[0].ToString() + ", " + toRead.wi[0].ToString() + " nm (datapoints: " + toRead.nw[0].ToString() + ")");
                            else if ((toRead.sw != null) && (toRead.ew != null) && (toRead.nw != null))
                                table.Cell().Text("\nWl range: \t\t" + toRead.sw[0].ToString() + "-" + toRead.ew[0].ToString() + " nm (datapoints: " + toRead.nw[0].ToString() + ")");
                        }
                    }
                }
                else if (toOutput.ModelFiles[0].FileName.ToLower().EndsWith(".models") || toOutput.ModelFiles[0].FileName.ToLower().EndsWith(".models-enc"))
                {
                    if (!File.Exists(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName))
                    {
                        table.Cell().Text("");
                        table.Cell().Text(" (File '" + toOutput.ModelFiles[0].FileName + "' is missing)").Bold();
                    }
                    else
                    {
                        //mn
                        modelset = Alligator.Alligator.ReadModelset(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName);
                        // `modelset` and `nmdl` are window fields, not locals, so after the report
                        // they hold this product's model set and model.
                        if (modelset != null)
                        {
                            // Only the first non-empty list is shown, checked in this order:
                            // models, mlrmodels, localmodels, pcamodels.
                            if (modelset.models.Count > 0)
                            {
                                nmdl = Alligator.Alligator.ReadModel(modelset.models);
                                if (nmdl != null)
                                {
                                    if (nmdl.mn != null)
                                        table.Cell().Text(" (mn " + nmdl.mn[0] + ")");
                                    if ((nmdl.sw != null) && (nmdl.ew != null) && (nmdl.wi != null))
                                        table.Cell().Text("\nWl range: \t\t" + nmdl.sw[0].ToString() + "-" + nmdl.ew[0].ToString() + ", " + nmdl.wi[0].ToString() + " nm (datapoints: " + nmdl.nw[0].ToString() + ")");
                                    else if ((nmdl.sw != null) && (nmdl.ew != null) && (nmdl.nw != null))
                                        table.Cell().Text("\nWl range: \t\t" + nmdl.sw[0].ToString() + "-" + nmdl.ew[0].ToString() + " nm (datapoints: " + nmdl.nw[0].ToString() + ")");
                                }
                            }
                            else if (modelset.mlrmodels.Count > 0)
                            {
                                nmdl = Alligator.Alligator.ReadModel(modelset.mlrmodels);
                                if (nmdl != null)
                                {
                                    if (nmdl.mn != null)
                                        table.Cell().Text(" (mn " + nmdl.mn[0] + ")");
                                    if ((nmdl.sw != null) && (nmdl.ew != null) && (nmdl.wi != null))
                                        table.Cell().Text("\nWl range: \t\t" + nmdl.sw[0].ToString() + "-" + nmdl.ew[0].ToString() + ", " + nmdl.wi[0].ToString() + " nm (datapoints: " + nmdl.nw[0].ToString() + ")");
                                    else if ((nmdl.sw != null) && (nmdl.ew != null) && (nmdl.nw != null))
                                        table.Cell().Text("\nWl range: \t\t" + nmdl.sw[0].ToString() + "-" + nmdl.ew[0].ToString() + " nm (datapoints: " + nmdl.nw[0].ToString() + ")");
                                }
                            }
                            else if (modelset.localmodels.Count > 0)
                            {
                                // `modelfilepath` is pointed at the product's model folder while
                                // the local models are read. Its previous value is restored after
                                // the read.
                                string holdp = modelfilepath;
                                modelfilepath = toOutput.ModelFiles[0].PathName;
                                nmdl = Alligator.Alligator.ReadModel(modelset.localmodels);
                                if (nmdl != null)
                                {
                                    if (nmdl.mn != null)
                                        table.Cell().Text(" (mn " + nmdl.mn[0] + ")");
                                    if ((nmdl.sw != null) && (nmdl.ew != null) && (nmdl.wi != null))
                                        table.Cell().Text("\nWl range: \t\t" + nmdl.sw[0].ToString() + "-" + nmdl.ew[0].ToString() + ", " + nmdl.wi[0].ToString() + " nm (datapoints: " + nmdl.nw[0].ToString() + ")");
                                    else if ((nmdl.sw != null) && (nmdl.ew != null) && (nmdl.nw != null))
                                        table.Cell().Text("\nWl range: \t\t" + nmdl.sw[0].ToString() + "-" + nmdl.ew[0].ToString() + " nm (datapoints: " + nmdl.nw[0].ToString() + ")");
                                }
                                // Restores the value saved in `holdp`, so code that reads
                                // `modelfilepath` after the report sees it unchanged.
                                modelfilepath = holdp;
                            }
                            else if (modelset.pcamodels.Count > 0)
                            {
                                // Only the first PCA model is converted. No model number row is
                                // written in this case, only the wavelength range and a blank
                                // cell.
                                nmdl = Alligator.Alligator.PCAModel2nmdl(modelset.pcamodels[0]);
                                if (nmdl != null)
                                    if ((nmdl.sw != null) && (nmdl.ew != null) && (nmdl.wi != null))
                                    {
                                        table.Cell().Text("\nWl range: \t\t" + nmdl.sw[0].ToString() + "-" + nmdl.ew[0].ToString() + ", " + nmdl.wi[0].ToString() + " nm (datapoints: " + nmdl.nw[0].ToString() + ")");
                                        table.Cell().Text("");
                                    }
                                    else if ((nmdl.sw != null) && (nmdl.ew != null) && (nmdl.nw != null))
                                    {
                                        table.Cell().Text("\nWl range: \t\t" + nmdl.sw[0].ToString() + "-" + nmdl.ew[0].ToString() + " nm (datapoints: " + nmdl.nw[0].ToString() + ")");
                                        table.Cell().Text("");
                                    }
                            }
                        }
                    }
                }
                else if (toOutput.ModelFiles[0].FileName.ToLower().EndsWith("prd") || toOutput.ModelFiles[0].FileName.ToLower().EndsWith("rcp"))
                {
                    // Recipe-based products: ".prd" and ".rcp" are matched case-insensitively.
                    if (!File.Exists(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName))
                    {
                        table.Cell().Text("");
                        table.Cell().Text(" (File '" + toOutput.ModelFiles[0].FileName + "' is missing)").Bold();
                    }
                    else
                    {
                        //mn
                        Recipe toRead = new Recipe();
                        // The loader is picked by extension, and its result replaces the empty
                        // Recipe created just above.
                        if (toOutput.ModelFiles[0].FileName.ToLower().EndsWith("prd"))
                            toRead = toRead.loadPRD(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName);
                        else if (toOutput.ModelFiles[0].FileName.ToLower().EndsWith("rcp"))
                            toRead = toRead.loadRecipe(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].FileName);
                        // Recipes carry no model number, so a placeholder is printed.
                        table.Cell().Text(" (mn --)");
                        // The wavelength range comes from the "BOUND" operation of the first
                        // component. Its Start, End and Increment arguments give, for example,
                        // "1100-2500, 2 nm".
                        SpectralMath2 bound = toRead.components[0].findOperation("BOUND");
                        table.Cell().Text("\nWl range: \t\t" + bound.Args["Start"] + "-" + bound.Args["End"] + ", " + bound.Args["Increment"] + " nm");
                    }
                }

                table.Cell().Text("STD name:");
                table.Cell().Text(toOutput.ModelFiles[0].STDName);
                // check if file exists
                if ((toOutput.ModelFiles[0].STDName.Length > 3) && (!File.Exists(toOutput.ModelFiles[0].PathName + "\\" + toOutput.ModelFiles[0].STDName)))
                {
                    // Reached only when STDName is longer than three characters, so an empty name
                    // or a short placeholder such as "-" is never looked up.
                    table.Cell().Text("");
                    table.Cell().Text(" (File '" + toOutput.ModelFiles[0].STDName + "' is missing)").Bold();
                }

                table.Cell().Text("Path to files:");
                table.Cell().Text(toOutput.ModelFiles[0].PathName);
                // check if Path exists
                if ((!Directory.Exists(toOutput.ModelFiles[0].PathName)) && (toOutput.ModelFiles[0].PathName.Trim() != "-") && (toOutput.ModelFiles[0].PathName.Length > 0))
                {
                    // Reached only for a non-empty path other than "-" that is not an existing
                    // directory.
                    table.Cell().Text("");
                    table.Cell().Text(" (Folder '" + toOutput.ModelFiles[0].PathName + "' is missing)").Bold();
                }

                table.Cell().Text("Model for check cell:");
                // The check-cell flag is printed as "yes" or "no".
                if (toOutput.ModelFiles[0].CC)
                    table.Cell().Text("yes");
                else
                    table.Cell().Text("no");
                // A blank row separates the file details from the constituents heading.
                table.Cell().Text("");
                table.Cell().Text("");
                // This single cell takes only the label column of a new row, which is left open at
                // the end of the table.
                table.Cell().Text("Constitutents:").Bold();
            });
        }

        /// <summary>
        /// Fills the container with the scan settings of `calModels[posprint]`. Rows appear only
        /// for settings that are active.
        /// </summary>
        public void ModelOutput2(IContainer container)
        {
            // `Extend` lets the table take all the space left in the container.
            container.Extend().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(250); // Label column
                    // 250 + 215 = 465 points, matching the total width of ModelOutput1.
                    columns.ConstantColumn(215); // Value column
                });
                table.Header(header =>
                {
                    header.Cell().BorderBottom(1).Text("Scan settings").Bold();
                    header.Cell().Text("").Bold();
                });
                CalModel toOutput = calModels[posprint];
                // Only the codes 1, 3 and 5 produce a row; any other ForceLC value adds nothing.
                if (toOutput.ForceLC == 1)
                {
                    table.Cell().Text("Product forces a large cup.");
                    table.Cell().Text("");
                }
                else if (toOutput.ForceLC == 3)
                {
                    table.Cell().Text("Product forces no cup rotation.");
                    table.Cell().Text("");
                }
                else if (toOutput.ForceLC == 5)
                {
                    table.Cell().Text("Product forces a mini cup.");
                    table.Cell().Text("");
                }
                table.Cell().Text("No of scans (ref/sample):");
                // Reference and sample scan counts are joined with a slash, so RS=16 and SS=32
                // print "16/32".
                table.Cell().Text(toOutput.RS.ToString() + "/" + toOutput.SS.ToString() + "\n");
                // The IntelliScan rows appear only when it is enabled. `RMS` selects whether
                // `Limit` applies to the RMS or to the first constituent.
                if (toOutput.IntelliScan)
                {
                    table.Cell().Text("InteliiScan used:");
                    table.Cell().Text(toOutput.IntelliScan.ToString()??"");
                    if (toOutput.RMS)
                    {
                        table.Cell().Text("test RMS with limit:");
                        table.Cell().Text(toOutput.Limit.ToString()??"");
                    }
                    else
                    {
                        table.Cell().Text("test 1. constituent with limit:");
                        table.Cell().Text(toOutput.Limit.ToString()??"");
                    }
                }
                table.Cell().Text("");
                table.Cell().Text("");
                // PSO is split into flags by subtracting from the highest value down: 16 ASCII, 8
                // folder, 4 text, 2 date, 1 product code. For example, 13 gives 8, then 4, then 1:
                // folder, text and product code. This decomposition matches the bits only for
                // values below 32.
                if (toOutput.PSO > 0)
                {
                    table.Cell().Text("Product specific output settings:").Bold();
                    table.Cell().Text("");
                    int fpso = toOutput.PSO;
                    if ((fpso >= 16))
                    {
                        table.Cell().Text("Apply settings to ASCII output as well.");
                        table.Cell().Text("");
                        fpso -= 16;
                    }
                    if ((fpso >= 8))
                    {
                        table.Cell().Text("Use a product specific folder:");
                        // The folder is read from `ModelFiles[0]`, while the specific text comes
                        // from the CalModel itself.
                        table.Cell().Text(toOutput.ModelFiles[0].PSOFolder);
                        if (!Directory.Exists(toOutput.ModelFiles[0].PSOFolder))
                        {
                            table.Cell().Text("");
                            table.Cell().Text("(Folder " + toOutput.ModelFiles[0].PSOFolder + " is missing)").Bold();
                        }
                        fpso -= 8;
                    }
                    if ((fpso >= 4))
                    {
                        table.Cell().Text("Add specific text:");
                        table.Cell().Text(toOutput.PSOText);
                        fpso -= 4;
                    }
                    if ((fpso >= 2))
                    {
                        table.Cell().Text("Add date to file name:");
                        table.Cell().Text("True");
                        fpso -= 2;
                    }
                    if ((fpso >= 1))
                    {
                        table.Cell().Text("Add product code to file name:");
                        table.Cell().Text("True");
                    }
                }
                table.Cell().Text("");
                table.Cell().Text("");
                // PSSN is decoded the same way, with 4 for increment, 2 for time and 1 for text.
                // For example, 5 gives increment and text, and values from 0 to 7 map cleanly.
                if (toOutput.PSSN > 0)
                {
                    table.Cell().Text("Product specific sample name settings:");
                    table.Cell().Text("");
                    int fpssn = toOutput.PSSN;
                    if ((fpssn >= 4))
                    {
                        table.Cell().Text("Increment sample name:");
                        table.Cell().Text(toOutput.PSSNInc.ToString()??"");
                        fpssn -= 4;
                    }
                    if ((fpssn >= 2))
                    {
                        table.Cell().Text("Add time to sample name:");
                        table.Cell().Text("True");
                        fpssn -= 2;
                    }
                    if ((fpssn >= 1))
                    {
                        table.Cell().Text("Add Text to sample name:");
                        table.Cell().Text(toOutput.PSSNText);
                    }
                }
            });
        }

        /// <summary>
        /// Prepares a new report run: it locates the reference file, resets the per-sample lists
        /// and, unless `lastModel` is "0", creates `docq`.
        /// </summary>
        private void DocStart()
        {
            // The reference file is searched in three places: `filepath`, then "..\00 - EQA
            // Dateien", then "..\..\00 - EQA Dateien". The first that exists wins.
            string fn = filepath + "\\Sollwerte-RV.txt";
            // The QuestPDF license must be set before any document is created.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Professional;
            DateTime dt = System.DateTime.Now;
            if (!File.Exists(fn))
            {
                fn = filepath + "\\..\\00 - EQA Dateien\\Sollwerte-RV.txt";
                if (!File.Exists(fn))
                {
                    fn = filepath + "\\..\\..\\00 - EQA Dateien\\Sollwerte-RV.txt";
                    if (!File.Exists(fn))
                    {
                        // If none of the three files exists, the method returns before the lists
                        // are replaced. They then keep their previous contents, or stay null on a
                        // first run, and Doc would throw when appending.
                        return;
                    }
                }
            }

            // These six lists are parallel: index k in each one belongs to the k-th call of Doc.
            ll_eqas = new List<PredictionOld>();
            ll_samplenames = new List<string>();
            ll_infilenames = new List<string>();
            ll_modelnames = new List<string>();
            ll_stdnames = new List<string>();
            ll_sns = new List<string>();

            // `docq` is created only when `lastModel` is not "0". The document has one page with
            // no content.
            if (lastModel != "0")
                docq = QuestPDF.Fluent.Document.Create(container =>
                {
                    container.Page(page =>
                    {
                    });
                });
        }

        /// <summary>
        /// Records one sample and counts how many of its constituents have a positive reference
        /// value in Sollwerte-RV.txt.
        /// </summary>
        private void Doc(PredictionOld eqa, string samplename, string infilename, string modelname, string stdname, string sn)
        {
            // The sample is appended before the reference file is searched, so it is recorded even
            // when the file is missing or nothing matches.
            ll_eqas.Add(eqa);
            ll_samplenames.Add(samplename);
            ll_infilenames.Add(infilename);
            ll_modelnames.Add(modelname);
            ll_stdnames.Add(stdname);
            ll_sns.Add(sn);

            string fn = filepath + "\\Sollwerte-RV.txt";
            if (!File.Exists(fn))
            {
                fn = filepath + "\\..\\00 - EQA Dateien\\Sollwerte-RV.txt";
                if (!File.Exists(fn))
                {
                    fn = filepath + "\\..\\..\\00 - EQA Dateien\\Sollwerte-RV.txt";
                    if (!File.Exists(fn))
                    {
                        return;
                    }
                }
            }
            // Lines that do not split into exactly seven semicolon-separated fields are skipped.
            // For example, "a;b;c;d;e;f;g" is kept, while a six-field line is not.
            StreamReader sr = new StreamReader(fn);
            List<string[]> list = new List<string[]>();
            string line = "";
            while (!sr.EndOfStream)
            {
                line = sr.ReadLine();
                if (line.Split(new char[] { ';' }).Length == 7)
                    list.Add(line.Split(new char[] { ';' }));
            }
            sr.Close();
            string ct = "";
            string samplename1 = "";
            int ct_count = 0;
            // Every constituent of the model, `nc` of them, is compared with every kept line. Each
            // match raises `ct_count`.
            for (int j = 0; j < eqa.nc; j++)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    // A line matches when field 2 equals the constituent name and field 1 equals
                    // the sample name, either whole or without its last character, both
                    // case-insensitively. Field 4 must also parse above zero. For example,
                    // "Wheat1" matches a line naming "Wheat". The sample name must have at least
                    // one character, because Substring with length -1 throws. A non-numeric field
                    // 4 makes `double.Parse` throw under the current culture.
                    if (eqa.nameeqa[j].ToLower() == list[i][2].ToLower() && (samplename.Substring(0, samplename.Length - 1).ToLower() == list[i][1].ToLower() || samplename.ToLower() == list[i][1].ToLower()) && double.Parse(list[i][4]) > 0)
                    {
                        // `ct` keeps field 0 of the last matching line.
                        ct = list[i][0];
                        if (samplename.Substring(0, samplename.Length - 1).ToLower() == list[i][1].ToLower())
                        {
                            samplename1 = samplename.Substring(0, samplename.Length - 1);
                        }
                        // The full name is tested after the shortened one, so when both match, the
                        // full sample name is kept in `samplename1`.
                        if (samplename.ToLower() == list[i][1].ToLower())
                        {
                            samplename1 = samplename;
                        }
                        ct_count = ct_count + 1;
                    }
                }
            }
            // With no matching constituent, the method stops here.
            if (ct_count == 0)
                return;
            DateTime dt = System.DateTime.Now;
        }
    }
}
