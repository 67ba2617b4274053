/*
 * Routes a set of dropped file paths to prediction or evaluation. Batch sorts each path by
 * extension into model, PCA, standard, spectra or workbook slots, partly held in window fields,
 * and then picks a case from the number of files: one spectra file, one workbook, or two to five
 * files that pair a spectra file with model files from one folder; any other set is predicted file
 * by file. OnPredict reads the spectra, applies an .eqa model (with its .pca and optional .std) or
 * a PLS model, writes the result CSV and fills the grid. worker3 works in two modes chosen by the
 * run field: 0 computes n, bias and SEP per worksheet, and 1 rewrites a spectra file without the
 * samples marked for deletion, after which the completion handler predicts it again. The
 * completion handler clears busy_working, which Batch polls before it moves on to the next
 * worksheet.
 */
using Alligator;

using Microsoft.Extensions.Logging;

using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;


using System.Windows;
using System.Windows.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using OxyPlot;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Each path is classified on its own, and a later file of the same kind overwrites the
        /// earlier one, so only the last model, PCA, standard, spectra and workbook path of a drop
        /// counts. Files with other extensions are not classified but still count in files.Length,
        /// which chooses the case below.
        /// </summary>
        private void Batch(string[] files)
        {
            // eqaname ends up holding the full path of the spectra file to predict (.spectra,
            // .nir, .spc, .cfl, or a .cal that reads as spectra), not an equation file;
            // eqafilepath holds the folder of the model file; the local filename holds the
            // workbook path and hides the window field of that name.
            string eqaname = "";
            string eqafilepath = "";
            var pcafilepath = "";
            string filename = "";

            // stdfilepath is a window field, so it is emptied here; without this, a standard from
            // an earlier drop would make the stdfilepath.Length tests below true. stdname is not
            // reset here.
            stdfilepath = "";

            // These inputs stay disabled for the whole batch; Batch never enables them again,
            // OnDropFiles does after it returns.
            myClose.IsEnabled = false;
            Scan.IsEnabled = false;
            myStop.Visibility = Visibility.Visible;

            Samplename.IsEnabled = false;
            SampleID.IsEnabled = false;
            PC.IsEnabled = false;

            FFMSamplename.IsEnabled = false;
            FFMSampleID.IsEnabled = false;
            FFMSample3ID.IsEnabled = false;
            FFMFilename.IsEnabled = false;

            WriteDebug("files.Length: " + files.Length.ToString() + "\n");
            for (int fr = 0; fr < files.Length; fr++)
            {
                WriteDebug(files[fr] + "\n");
                // The splits below use LastIndexOf("\\") to cut folder and name apart, so forward
                // slashes are turned into backslashes first; each path is expected to contain at
                // least one backslash.
                files[fr] = files[fr].Replace("/", "\\");

                // Model files of these kinds, plain or "-enc", only set modelname and eqafilepath
                // and leave modelfilepath as it was; of them, OnPredict handles only .plsmodels
                // and .plsmodels-enc and reports the others as not supported.
                if (files[fr].ToLower().EndsWith(".plsmodels") || files[fr].ToLower().EndsWith(".plsmodels-enc") ||
                    files[fr].ToLower().EndsWith(".mlrmodels") || files[fr].ToLower().EndsWith(".mlrmodels-enc") ||
                    files[fr].ToLower().EndsWith(".models") || files[fr].ToLower().EndsWith(".models-enc"))
                {
                    // Example: "C:\\a\\b\\m.plsmodels" gives modelname "m.plsmodels" and
                    // eqafilepath "C:\\a\\b".
                    modelname = files[fr].Substring(files[fr].LastIndexOf("\\") + 1);
                    eqafilepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                }
                else if (files[fr].ToLower().EndsWith(".prd") || files[fr].ToLower().EndsWith(".rcp"))
                {
                    modelname = files[fr].Substring(files[fr].LastIndexOf("\\") + 1);
                    eqafilepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                }
                else if (files[fr].ToLower().EndsWith(".eqa"))
                {
                    // Only .eqa files (and .cal files read as models) also set modelfilepath, the
                    // folder OnPredict combines with modelname and modelpcaname.
                    modelname = files[fr].Substring(files[fr].LastIndexOf("\\") + 1);
                    eqafilepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                    modelfilepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                }
                else if (files[fr].ToLower().EndsWith(".pca"))
                {
                    // The PCA folder is kept in the local pcafilepath only, so the 3 to 5 file
                    // cases can check that it matches the model folder.
                    modelpcaname = files[fr].Substring(files[fr].LastIndexOf("\\") + 1);
                    pcafilepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                }
                else if (files[fr].ToLower().EndsWith(".std"))
                {
                    // stdname is a window field that OnPredict reads; stdfilepath is used for the
                    // folder checks.
                    stdname = files[fr].Substring(files[fr].LastIndexOf("\\") + 1);
                    stdfilepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                }
                else if (files[fr].ToLower().EndsWith(".spectra"))
                {
                    // The filepath field gets the spectra folder, which is what the 2 file case
                    // and the bias.xlsx search build on.
                    filepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                    eqaname = files[fr];
                }
                else if (files[fr].ToLower().EndsWith(".nir"))
                {
                    filepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                    eqaname = files[fr];
                }
                else if (files[fr].ToLower().EndsWith(".cal"))
                {
                    // A .cal file is ambiguous: when the header reader of spc returns 0 it is
                    // taken as a spectra file, otherwise as a model file with modelfilepath set.
                    if (spc.readISIhead(files[fr]) == 0)
                    {
                        filepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                        eqaname = files[fr];
                    }
                    else
                    {
                        modelname = files[fr].Substring(files[fr].LastIndexOf("\\") + 1);
                        eqafilepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                        modelfilepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                    }
                }
                else if (files[fr].ToLower().EndsWith(".spc"))
                {
                    filepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                    eqaname = files[fr];
                }
                else if (files[fr].ToLower().EndsWith(".cfl"))
                {
                    filepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                    eqaname = files[fr];
                }
                else if (files[fr].ToLower().EndsWith(".xlsx"))
                {
                    // The workbook path goes into the local filename; the field this.filename is
                    // set separately per worksheet.
                    filepath = files[fr].Substring(0, files[fr].LastIndexOf("\\"));
                    filename = files[fr];
                }
            }


            // The "> 4" length tests below mean "a path was given"; a model directly in a drive
            // root has folder "C:", length 2, and does not count.
            WriteDebug("files.Length: " + files.Length.ToString() + " " + stdfilepath.Length.ToString() + " " + eqaname.Length.ToString() + "\n");
            // One spectra file is predicted with whatever model the fields already hold, from an
            // earlier drop or the selected product.
            if (files.Length == 1 && eqaname.Length > 4)
            {
                infilename = "";
                OnPredict(eqaname);
            }
            else if (files.Length == 1 && filename.Length > 4)
            {
                // One workbook: each worksheet holds predicted values and lab values of its
                // samples and is evaluated in turn.
                using (var xlWorkbook = new ClosedXML.Excel.XLWorkbook(filename))
                {
                    for (int sheet = 0; sheet < xlWorkbook.Worksheets.Count; sheet++)
                    {
                        // A new worker is built for each sheet; its DoWork takes the statistics
                        // branch only while the run field is 0, which the completion handler
                        // restores.
                        BackgroundWorker worker3 = new BackgroundWorker();

                        worker3.WorkerReportsProgress = true;
                        worker3.DoWork += worker3_DoWork;
                        worker3.ProgressChanged += worker3_ProgressChanged;
                        worker3.RunWorkerCompleted += worker3_RunWorkerCompleted;

                        // Set before the worker starts; the wait loop at the end of the sheet runs
                        // until worker3_RunWorkerCompleted clears it.
                        busy_working = true;

                        var ws = xlWorkbook.Worksheet(sheet + 1);

                        int r = 1;
                        int c = 1;

                        int i = 0;
                        int nc = 0;
                        string t = "";

                        // Row 1 holds the headers: nc predicted columns starting at column B, then
                        // nc lab columns. Header cells in columns 2 to 65 longer than one
                        // character are counted and halved, e.g. 6 headers give nc 3, and an odd 7
                        // also gives 3.
                        c = 2;
                        for (; c < 66; c++)
                        {
                            t = ws.Cell(r, c).Value.ToString() ?? "";
                            if (t.Length > 1) nc++;
                        }
                        nc = nc / 2;

                        // The samples are the non-empty cells of column A in rows 2 to 9999; the
                        // count i is then read as rows 2 to i+1, so the rows are taken to have no
                        // gaps.
                        c = 1;
                        r = 2;
                        for (; r < 10000; r++)
                        {
                            t = ws.Cell(r, c).Value.ToString() ?? "";
                            if (t.Length > 0) i++;
                        }

                        // One value per sample is enough here: the set carries only names, lab
                        // values and counts, no spectra.
                        isi = new Spectra(i, 1);

                        isi.ns = i;
                        isi.nc = nc;

                        // A fresh PredictionOld only carries the predicted column names and count;
                        // the completion handler takes the CSV header from eqa.nameeqa.
                        eqa = new PredictionOld();
                        eqa.nc = nc;
                        eqa.nameeqa = new string[nc];
                        eqa.erg = new float[nc];

                        // l_erg is indexed [sample, constituent]; l_gH is only zeroed here.
                        l_erg = new float[isi.ns, nc];
                        l_gH = new float[isi.ns];

                        // Predicted column names come from columns 2 to nc+1 of row 1, lab names
                        // from columns nc+2 to 2*nc+1.
                        r = 1;
                        c = 2;
                        for (; c < nc + 2; c++)
                        {
                            t = ws.Cell(r, c).Value.ToString() ?? "";
                            eqa.nameeqa[c - 2] = t;
                        }

                        r = 1;
                        c = nc + 2;
                        for (; c < 2 * nc + 2; c++)
                        {
                            t = ws.Cell(r, c).Value.ToString() ?? "";
                            isi.const_name[c - (nc + 2)] = t;
                        }

                        // Example with nc 3: predicted values in columns B to D, lab values in E
                        // to G, so cell G5 goes to isi.l_lab[3, 2]. Empty cells leave 0, which the
                        // statistics treat as "no lab value"; float.Parse follows the current
                        // culture.
                        c = 2;
                        for (; c < nc + 2; c++)
                        {
                            r = 2;
                            for (; r < i + 2; r++)
                            {
                                t = ws.Cell(r, c).Value.ToString() ?? "";
                                if (t.Length > 0) l_erg[r - 2, c - 2] = float.Parse(t);
                                l_gH[r - 2] = 0;
                            }
                        }
                        c = (nc) + 2;
                        for (; c < (nc) * 2 + 2; c++)
                        {
                            r = 2;
                            for (; r < i + 2; r++)
                            {
                                t = ws.Cell(r, c).Value.ToString() ?? "";
                                if (t.Length > 0) isi.l_lab[r - 2, c - (nc + 2)] = float.Parse(t);
                                isi.l_sampleid[r - 2] = "";
                            }
                        }


                        // DoWork reports c + 1 after each constituent, so nc is the full bar.
                        pb.Maximum = isi.nc;

                        // A worksheet has no spectrometer data or model of its own, so these get
                        // the localized "(unknown)".
                        isi.sn = Localization.getString("(unknown)");

                        // this.filename, the window field, gets the bare workbook name; the local
                        // filename still holds the full path.
                        this.filename = filename.Substring(filename.LastIndexOf("\\") + 1);
                        modelname = Localization.getString("(unknown)");


                        // The dialog is shown for each worksheet; the offsets it returns, or the
                        // earlier biasadj if it is cancelled, are added to every predicted value
                        // before the statistics, e.g. an offset of 0.5 turns 12.0 into 12.5 and
                        // raises that constituent's bias by 0.5.
                        if (bias_adjustment_flag)
                        {
                            Bias dlg = new Bias();
                            dlg.biasadj = biasadj;
                            dlg.nameeqa = eqa.nameeqa;
                            dlg.no = eqa.nc;
                            dlg.set();
                            if (dlg.ShowDialog() == true)
                            {
                                biasadj = dlg.biasadj;
                            }

                            string message = "";
                            for (int co = 0; co < eqa.nc; co++)
                            {
                                message += eqa.nameeqa[co] + " \t " + biasadj[co].ToString() + "\n";
                            }
                            for (int column = 0; column < eqa.nc; column++)
                            {
                                for (int row = 0; row < isi.ns; row++)
                                {
                                    l_erg[row, column] = l_erg[row, column] + biasadj[column];
                                }
                            }
                        }

                        // The completion handler puts this sheet name into the CSV file name.
                        blattname = xlWorkbook.Worksheet(sheet + 1).Name;
                        // The argument is the constituent count DoWork loops over.
                        worker3.RunWorkerAsync(isi.nc);
                        // The wait keeps the sheets in order: isi, eqa and l_erg for the next
                        // sheet are not replaced until the completion handler has written this
                        // sheet's CSV and cleared busy_working.
                        while (busy_working)
                        {
                            HourGlassMessageBox.Show("Working on " + blattname + "\n\nSheet: " + (sheet + 1).ToString() + "/" + xlWorkbook.Worksheets.Count.ToString(), "Please wait.", 3000);

                        }
                    }
                }

            }


            else if (files.Length == 2 && eqafilepath.Length > 4 && eqaname.Length > 4)
            {
                // Spectra plus model file: stdname is emptied so OnPredict reads no standard (it
                // reads one only for names longer than 4 characters).
                stdname = "";
                modelfilepath = eqafilepath;
                // lastModel "-1" makes the calModels lookup in OnPredict match only an entry whose
                // code is "-1", so the CSV name is normally built with -1.
                lastModel = "-1";
                OnPredict(eqaname);
            }
            else if (files.Length == 2 && stdfilepath.Length > 4 && eqaname.Length > 4)
            {
                // Spectra plus standard without a model: the model folder is derived from the
                // spectra folder and the standard's name.
                if (eqafilepath == "")
                {
                    // eqafilepath starts as the parent of the spectra folder, e.g.
                    // "D:\\p\\q\\r\\s\\x.nir" gives filepath "D:\\p\\q\\r\\s" and eqafilepath
                    // "D:\\p\\q\\r".
                    eqafilepath = filepath.Substring(0, filepath.LastIndexOf("\\"));

                    string[] inn = eqafilepath.Split('\\');
                    for (int i = 0; i < inn.Length; i++) WriteDebug("inn[u]: " + inn[i] + "\n");
                    if (inn.Length == 6) eqafilepath = eqafilepath.Substring(0, eqafilepath.Substring(0, eqafilepath.LastIndexOf("\\")).LastIndexOf("\\"));
                    else if (inn.Length == 5) eqafilepath = eqafilepath.Substring(0, eqafilepath.LastIndexOf("\\"));
                    else if (inn.Length == 4) { }
                    else
                    {
                        WriteDebug("inn.Length: " + inn.Length.ToString() + "\n");
                        return;
                    }
                    // The models are looked for in this fixed subfolder of the derived folder.
                    eqafilepath += "\\00 - EQA Dateien";

                    WriteDebug("stdname: " + stdname + "\n");
                    WriteDebug("eqafilepath: " + eqafilepath + "\n");

                    // The two arrays pair by index: a standard named with std_ver[i] (three
                    // characters with the space) selects model files starting with seqa_ver[i],
                    // e.g. "rs " pairs with "raps".
                    string[] seqa_ver = new string[] { "raps", "fg", "gs", "ms", "sm", "tm" };
                    string[] std_ver = new string[] { "rs ", "fg ", "gs ", "ms ", "sm ", "tm " };

                    string jahr = DateTime.Now.ToString("yy");

                    for (int i = 0; i < seqa_ver.Length; i++)
                    {
                        if (stdname.StartsWith(std_ver[i]))
                        {
                            // Only .eqa files whose names end in the current two-digit year are
                            // searched; a missing folder gives an empty list.
                            var filesEQA = System.IO.Directory.Exists(eqafilepath) ? System.IO.Directory.GetFiles(eqafilepath, "*" + DateTime.Now.ToString("yy") + ".eqa") : new string[0];
                            for (int l = 0; l < filesEQA.Length; l++)
                            {
                                filesEQA[l] = filesEQA[l].Substring(filesEQA[l].LastIndexOf("\\") + 1);
                                if (filesEQA[l].StartsWith(seqa_ver[i]))
                                {
                                    // The last matching file in the listing wins, and its .pca
                                    // partner is taken to have the same name.
                                    modelname = filesEQA[l];
                                    if (modelname.EndsWith(".eqa")) modelpcaname = modelname.Replace(".eqa", ".pca");
                                }
                            }
                            // When nothing matched, modelname keeps its earlier value; only the
                            // value "-" empties the model folder, otherwise lastModel is set to
                            // "-1".
                            if (modelname == "-") eqafilepath = ""; else lastModel = "-1";
                        }
                    }

                    modelfilepath = eqafilepath;

                }
                // The spectra file is predicted after the search, also when no prefix matched,
                // with whatever modelname and modelfilepath then hold.
                OnPredict(eqaname);
            }
            else if (files.Length == 3 && eqafilepath.Length > 4 && pcafilepath.Length > 4 && stdfilepath.Length < 3)
            {

                // Three files (spectra, .eqa, .pca) and no standard (stdfilepath shorter than 3):
                // stdname is emptied so OnPredict reads no .std file.
                stdname = "";

                // The equation is read here only for its constituent names and count for the
                // dialog; OnPredict reads it again into a new PredictionOld.
                if (StandAlone && bias_adjustment_flag)
                {

                    Bias dlg = new Bias();

                    eqa = new PredictionOld();
                    eqa.readEQA(eqafilepath + "\\" + modelname);


                    dlg.biasadj = biasadj;
                    dlg.nameeqa = eqa.nameeqa;
                    dlg.no = eqa.nc;
                    dlg.set();
                    if (dlg.ShowDialog() == true)
                    {
                        biasadj = dlg.biasadj;
                    }
                }
                // The folders are compared without regard to case; modelfilepath is set to the
                // model folder, since OnPredict reads both the .eqa and the .pca from it.
                if (eqafilepath.ToLower() == pcafilepath.ToLower())
                {
                    modelfilepath = eqafilepath;
                    lastModel = "-1";
                    OnPredict(eqaname);
                }
                else
                {
                    // On a folder mismatch nothing is predicted; the message is not awaited, so
                    // Batch returns right away.
                    DialogManager.ShowMessageAsync(
                      this,
                      Localization.getString("Warning"),
                      Localization.getString("EQAFile") + " '" + eqafilepath + "\\" + modelname + "',\r\n" +
                      Localization.getString("PCAFile") + " '" + pcafilepath + "\\" + modelpcaname + "',\r\n" +
                      Localization.getString("NeedToBeInTheSameFolder") + ".\r\n\r\n" +
                      Localization.getString("SupplyAllFilesSimultaneouslyAndNewly") + ".");

                }


            }
            else if (files.Length == 4 && eqafilepath.Length > 4 && pcafilepath.Length > 4 && stdfilepath.Length > 4)
            {
                // Four files (spectra, .eqa, .pca, .std): the bias dialog is prepared as in the
                // three file case.
                if (StandAlone && bias_adjustment_flag)
                {

                    Bias dlg = new Bias();

                    eqa = new PredictionOld();
                    eqa.readEQA(eqafilepath + "\\" + modelname);


                    dlg.biasadj = biasadj;
                    dlg.nameeqa = eqa.nameeqa;
                    dlg.no = eqa.nc;
                    dlg.set();
                    if (dlg.ShowDialog() == true)
                    {
                        biasadj = dlg.biasadj;
                    }
                }

                // All three model files must share one folder, because OnPredict reads .eqa, .pca
                // and .std from modelfilepath alone.
                if (eqafilepath.ToLower() == pcafilepath.ToLower() && eqafilepath.ToLower() == stdfilepath.ToLower())
                {
                    modelfilepath = eqafilepath;
                    lastModel = "-1";
                    OnPredict(eqaname);
                }
                else if (eqafilepath.ToLower() == pcafilepath.ToLower() && stdname.Length < 3)
                {
                    modelfilepath = eqafilepath;
                    lastModel = "-1";
                    OnPredict(eqaname);
                }
                else
                {
                    // Lists all three file paths so the user can see which folder differs.
                    DialogManager.ShowMessageAsync(
                        this,
                        Localization.getString("Warning"),
                        Localization.getString("EQAFile") + " '" + eqafilepath + "\\" + modelname + "',\r\n" +
                        Localization.getString("PCAFile") + " '" + pcafilepath + "\\" + modelpcaname + "',\r\n" +
                        Localization.getString("STDFile") + " '" + stdfilepath + "\\" + stdname + "',\r\n" +
                        Localization.getString("NeedToBeInTheSameFolder") + ".\r\n\r\n" +
                        Localization.getString("SupplyAllFilesSimultaneouslyAndNewly") + ".");
                }
            }
            else if (files.Length == 5 && eqafilepath.Length > 4 && pcafilepath.Length > 4 && stdfilepath.Length > 4)
            {
                // Five files: the same as four files, except that the bias dialog can be prefilled
                // from a bias.xlsx table.
                if (StandAlone && bias_adjustment_flag)
                {

                    Bias dlg = new Bias();

                    eqa = new PredictionOld();
                    eqa.readEQA(eqafilepath + "\\" + modelname);

                    dlg.biasadj = biasadj;
                    dlg.nameeqa = eqa.nameeqa;
                    dlg.no = eqa.nc;

                    // bias.xlsx is looked for in the spectra folder, then in "00 - EQA Dateien"
                    // one level up, then two levels up; the first found wins and an empty ph means
                    // none.
                    string ph = filepath + "\\" + "bias.xlsx";
                    if (!System.IO.File.Exists(ph))
                    {
                        ph = filepath + "\\..\\00 - EQA Dateien\\bias.xlsx";
                        if (!System.IO.File.Exists(ph))
                        {
                            ph = filepath + "\\..\\..\\00 - EQA Dateien\\bias.xlsx";
                            if (!System.IO.File.Exists(ph))
                            {
                                ph = "";
                            }
                        }
                    }

                    // With a table the dialog is prepared through set2 with the rows, a code and
                    // tmp.sn; without one through set, as in the other cases.
                    if (ph != "")
                    {

                        // Only the header of the spectra file is read, to pass its sn to the
                        // dialog.
                        Alligator.Spectra tmp = new Spectra();
                        tmp.readISIhead(eqaname);

                        HashSet<string> hashset = new HashSet<string>();
                        List<string[]> bias_list = new List<string[]>();
                        // A workbook that cannot be read leaves bias_list empty or partly filled,
                        // and the dialog is still shown.
                        try
                        {
                            using (var xlWorkbook = new ClosedXML.Excel.XLWorkbook(ph))
                            {
                                var ws = xlWorkbook.Worksheet(1);
                                for (int r = 1; r < 1000; r++)
                                {
                                    string t = ws.Cell(r, 1).Value.ToString() ?? "";
                                    if (t.Trim().Length > 1) hashset.Add(t.Trim());

                                }
                                // Rows 1 to 999 of the first sheet are read as four trimmed cells
                                // each (columns A to D) and kept when column A is not empty.
                                for (int r = 1; r < 1000; r++)
                                {
                                    string[] line = new string[4];
                                    for (int c = 1; c < 5; c++)
                                    {
                                        string t = ws.Cell(r, c).Value.ToString() ?? "";
                                        line[c - 1] = t.Trim();
                                    }
                                    if (line[0] != null && line[0] != "")
                                        bias_list.Add(line);
                                }
                            }//using
                        }//try
                        catch (Exception ex)
                        {
                            string e = ex.Message;
                        }

                        dlg.bias_list = bias_list;
                        // The code is the first two characters of the spectra file name, e.g.
                        // "ab123.nir" gives "ab".
                        dlg.code = eqaname.Substring(eqaname.LastIndexOf("\\") + 1, 2);
                        dlg.sn = tmp.sn;

                        dlg.set2();

                    }
                    else
                        dlg.set();

                    // Accepted offsets replace biasadj; OnPredict adds them to the shown and
                    // written values.
                    if (dlg.ShowDialog() == true)
                    {
                        biasadj = dlg.biasadj;
                    }
                }




                // Same folder rule as the four file case.
                if (eqafilepath.ToLower() == pcafilepath.ToLower() && eqafilepath.ToLower() == stdfilepath.ToLower())
                {
                    modelfilepath = eqafilepath;
                    lastModel = "-1";
                    OnPredict(eqaname);
                }
                else if (eqafilepath.ToLower() == pcafilepath.ToLower() && stdname.Length < 3)
                {
                    modelfilepath = eqafilepath;
                    lastModel = "-1";
                    OnPredict(eqaname);
                }
                else
                {
                    DialogManager.ShowMessageAsync(
                        this,
                        Localization.getString("Warning"),
                        Localization.getString("EQAFile") + " '" + eqafilepath + "\\" + modelname + "',\r\n" +
                        Localization.getString("PCAFile") + " '" + pcafilepath + "\\" + modelpcaname + "',\r\n" +
                        Localization.getString("STDFile") + " '" + stdfilepath + "\\" + stdname + "',\r\n" +
                        Localization.getString("NeedToBeInTheSameFolder") + ".\r\n\r\n" +
                        Localization.getString("SupplyAllFilesSimultaneouslyAndNewly") + ".");
                }
            }
            else
            {
                // Any other set, e.g. a spectra file plus an unrecognised file: every path is
                // passed to OnPredict with the current model fields, and the return values are not
                // checked.
                for (int i = 0; i < files.Length; i++)
                {
                    OnPredict(files[i]);
                }
            }
        }

        /// <summary>
        /// Files dropped on the window go to Batch; the inputs it disabled are enabled again afterwards.
        /// </summary>
        private void OnDropFiles(object sender, DragEventArgs e)
        {
            // Drops that are not files are ignored without touching the controls.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            Batch((string[])e.Data.GetData(DataFormats.FileDrop));
            myClose.IsEnabled = true;
            // Scan is not enabled again in modes 5, 6, 7 and 9.
            if (Mode != 5 && Mode != 6 && Mode != 7 && Mode != 9) Scan.IsEnabled = true;
            myStop.Visibility = Visibility.Hidden;
            Samplename.IsEnabled = true;
            SampleID.IsEnabled = true;
            PC.IsEnabled = true;
            FFMSamplename.IsEnabled = true;
            FFMSampleID.IsEnabled = true;
            FFMSample3ID.IsEnabled = true;
            FFMFilename.IsEnabled = true;
        }

        /// <summary>
        /// Predicts every spectrum of a spectra file with the model modelfilepath\modelname (dropped with it, or the
        /// selected product's), lists the samples in myDataGrid, writes the results to the result CSV file
        /// (GetCSVFileName) and, when reference values exist (DocStart), adds each sample to the EQA report (Doc).
        /// Returns 0 on success, -1 on failure.
        /// </summary>
        private int OnPredict(string file)
        {
            try
            {
                // The filepath and filename fields are overwritten with this file; worker3 run 1
                // and its completion handler rewrite and re-predict this same file through them.
                file = file.Replace("/", "\\");
                filepath = file.Substring(0, file.LastIndexOf("\\"));
                filename = file.Substring(file.LastIndexOf("\\") + 1);
                Filename.Text = filename;

                // all spectra of the file
                isi = new Spectra();
                // A .spectra file is a serialized series; its samples are copied into the Spectra
                // arrays, so both branches end with the same isi layout.
                if (file.ToLower().EndsWith(".spectra"))
                {
                    // readSpectra may change serie.Nw, which is put back as the window does after reading a .spectra file
                    int oldnw = serie.Nw;
                    if (readSpectra(file) < 0 || serie.Ns < 1) { serie.Nw = oldnw; OnError(file + ": " + Localization.getString("NoSampleInFile")); return -1; }
                    isi = new Spectra(serie.Ns, serie.Nw);
                    isi.sw = serie.Sw; isi.ew = serie.Ew; isi.mn = serie.Mn;
                    for (int s = 0; s < serie.Ns; s++)
                    {
                        for (int j = 0; j < serie.Nw; j++) isi.l_spect[s, j] = serie.samples[s].Spect[j];
                        isi.l_samplename[s] = serie.samples[s].Name;
                        isi.l_sampleid[s] = serie.samples[s].Id;
                    }
                    serie.Nw = oldnw;
                }
                else if (isi.readISI(file) < 0 || isi.ns < 1) { OnError(file + ": " + Localization.getString("NoSampleInFile")); return -1; }
                // Wavelength step from the range, e.g. sw 1100, ew 2500 and nw 701 give (2500 -
                // 1100) / 700 = 2; one point leaves wi unchanged.
                if (isi.nw > 1) isi.wi = (isi.ew - isi.sw) / (isi.nw - 1);

                // the model: an .eqa equation with its .pca (and .std) file, or PLS models
                string mfile = modelfilepath + "\\" + modelname;
                // nc, names, erg and hh are filled by the model branch and then used in the same
                // way for CSV, grid and report.
                int nc = 0;
                string[] names = null;
                float[,] erg = null;
                float[] hh = null;
                // The order matters: equation, PCA and standard are read into eqa before checksnmn
                // compares them with the spectra.
                if (modelname.ToLower().EndsWith(".eqa"))
                {
                    eqa = new PredictionOld();
                    // Any non-zero return from the readers stops the prediction with a message.
                    if (eqa.readEQA(mfile) != 0) { OnError(Localization.getString("ErrorEQA") + " " + mfile); return -1; }
                    if (eqa.readPCA(modelfilepath + "\\" + modelpcaname) != 0) { OnError(Localization.getString("ErrorPCA") + " " + modelpcaname); return -1; }
                    if (stdname.Length > 4 && eqa.readSTD(modelfilepath + "\\" + stdname) != 0) { OnError(Localization.getString("ErrorSTD") + " " + stdname); return -1; }
                    // How a spectrometer or model mismatch is handled depends on SC: 2 stops, 1
                    // asks and stops on No, and any other value goes on without asking.
                    if (eqa.checksnmn(isi, stdname) != 0)
                    {
                        // On going on, a standard name shorter than 4 characters switches the
                        // standardization off.
                        if (SC == 2) { OnError(Localization.getString("MissmatchEQA") + " " + mfile + Localization.getString("andspectrum")); return -1; }
                        if (SC == 1 && MessageBox.Show(Localization.getString("ErrorInMatchingModel") + isi.mn + " " + Localization.getString("DoesNotMatchTargetOfModel") + " " + eqa.mn + "\n\n" + Localization.getString("ContinueAnyway") + "?", Localization.getString("Warning"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No) return -1;
                        if (stdname.Length < 4) eqa.std_flag = false;
                    }
                    // The zeroing setting must be on the model before calculate.
                    eqa.zeroing = zeroing;
                    if (eqa.calculate(isi) != 0) { OnError(Localization.getString("ErrorPredicting") + " " + mfile); return -1; }
                    // Only the .eqa path yields H values; the PLS path leaves hh null, so neither
                    // the CSV nor the grid gets an H column.
                    nc = eqa.nc; names = eqa.nameeqa; erg = eqa.l_erg; hh = eqa.l_H;
                }
                else if (modelname.ToLower().EndsWith(".plsmodels") || modelname.ToLower().EndsWith(".plsmodels-enc"))
                {
                    // A null model or one with no constituents counts as unreadable.
                    nmdl = Alligator.Alligator.ReadModel(mfile);
                    if (nmdl == null || nmdl.nc == 0) { OnError(Localization.getString("ModelFileCannotBeRead") + ": " + mfile); return -1; }
                    // Every constituent is checked against the spectra before anything is
                    // calculated; the first mismatch stops the prediction.
                    for (int k = 0; k < nmdl.nc; k++)
                        if (nmdl.checknireqa(k, isi) < 0) { OnError(Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel")); return -1; }
                    nmdl.zeroing = zeroing;
                    if (nmdl.calculate(isi) < 0) { OnError(Localization.getString("ErrorMatchingModel2")); return -1; }
                    nc = nmdl.nc; names = nmdl.nameeqa;
                    // l_erg of a PLS model holds a value per factor count; the factor chosen for
                    // each constituent, fact[i], is 1-based, so fact[i] = 5 takes index 4.
                    erg = new float[isi.ns, nc];
                    for (int s = 0; s < isi.ns; s++)
                        for (int i = 0; i < nc; i++) erg[s, i] = nmdl.l_erg[s][i][nmdl.fact[i] - 1];
                }
                else { OnError(mfile + ": " + Localization.getString("PresentlyNotSupported")); return -1; }

                // the set now carries the predicted constituents (OnDeleteSamples works on sets with constituents)
                isi.nc = nc;
                isi.const_name = names;

                // sel is the calModels entry whose first model file has code lastModel and the
                // same file name, ignoring case; -1 when none matches.
                int sel = -1;
                for (int i = 0; i < calModels.Count; i++)
                    if (calModels[i].ModelFiles[0].Code == lastModel && calModels[i].ModelFiles[0].FileName.ToLower() == modelname.ToLower()) { sel = i; break; }
                // GetCSVFileName supplies the name without extension; the file is overwritten
                // below.
                resultCSVfile = GetCSVFileName(sel) + ".csv";

                // docq is emptied first, so Doc is called for each sample only if DocStart sets it
                // again.
                docq = null;
                DocStart();
                List<string[]> rows = new List<string[]>();
                // The grid rows hold rounded values and the CSV the full values; the grid has no
                // sample ID column, the CSV does.
                using (StreamWriter sw = new StreamWriter(resultCSVfile, false))
                {
                    // Header: sample name, sample ID, one column per constituent, and "H" only
                    // when H values exist.
                    sw.WriteLine(Localization.getString("SampleName") + csvseparator + Localization.getString("SampleID") + csvseparator + string.Join(csvseparator, names) + (hh != null ? csvseparator + "H" : ""));
                    for (int s = 0; s < isi.ns; s++)
                    {
                        // Row layout: [0] running number, [1] name, [2..nc+1] values, [nc+2] H;
                        // e.g. nc = 2 gives 5 cells with H at index 4.
                        string[] row = new string[nc + 3];
                        row[0] = (s + 1).ToString();
                        row[1] = isi.l_samplename[s] ?? "";
                        float[] values = new float[nc];
                        string line = row[1] + csvseparator + (isi.l_sampleid[s] ?? "");
                        for (int i = 0; i < nc; i++)
                        {
                            // the bias set in the Bias dialog is added to what is shown and written; the EQA report
                            // gets the values as predicted and adds it itself
                            values[i] = erg[s, i];
                            // The offset applies only with the flag set and an offset for this
                            // constituent; e.g. 10.234 with offset -0.3 gives 9.934 in the CSV and
                            // Round(9.934, 2) in the grid.
                            float v = erg[s, i] + (bias_adjustment_flag && biasadj != null && i < biasadj.Length ? biasadj[i] : 0);
                            row[i + 2] = Round(v, 2).ToString();
                            line += csvseparator + v.ToString();
                        }
                        // H is rounded to HDecimals for the grid and written in full to the CSV.
                        if (hh != null) { row[nc + 2] = Round(hh[s], HDecimals).ToString(); line += csvseparator + hh[s].ToString(); }
                        sw.WriteLine(line);
                        rows.Add(row);
                        // The report gets one PredictionOld per sample holding the unadjusted
                        // values.
                        if (docq != null) Doc(new PredictionOld { nc = nc, nameeqa = names, erg = values }, row[1], filename, modelname, stdname, isi.sn);
                    }
                }

                // The grid is rebuilt for each file, since the number and names of constituents
                // change with the model.
                myDataGrid.ItemsSource = null;
                myDataGrid.Columns.Clear();
                myDataGrid.Columns.Add(AddDataGridTextColumn("#", 40, true, "[0]"));
                myDataGrid.Columns.Add(AddDataGridTextColumn(Localization.getString("SampleName"), 150, true, "[1]"));
                for (int i = 0; i < nc; i++) myDataGrid.Columns.Add(AddDataGridTextColumn(names[i], 80, true, "[" + (i + 2).ToString() + "]"));
                if (hh != null) myDataGrid.Columns.Add(AddDataGridTextColumn("H", 60, true, "[" + (nc + 2).ToString() + "]"));
                // With AutoGenerateColumns off, only the columns bound to the array indices above
                // are shown.
                myDataGrid.AutoGenerateColumns = false;
                myDataGrid.ItemsSource = rows;
                return 0;
            }
            catch (Exception er)
            {
                // Any exception is logged, shown and turned into -1, so callers get a return value
                // rather than an exception.
                WriteDebug("OnPredict(" + file + "): " + er.Message + "\n");
                OnError(Localization.getString("ErrorPredicting") + " " + file + "\n\n" + er.Message);
                return -1;
            }
        }

        /// <summary>
        /// run 0: bias and SEP of the worksheet's predicted values (l_erg) against its lab values, per constituent.
        /// run 1: the spectra file filepath\filename is written anew without the samples marked in isi.l_delete.
        /// </summary>
        private void worker3_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread, so it shares state with the UI only through the window
            // fields set before RunWorkerAsync.
            BackgroundWorker worker = sender as BackgroundWorker;
            // The argument is the constituent count; in run 1 it only scales the progress reports.
            int nc = (int)e.Argument;
            // run chooses the mode; the completion handler sets it back to 0.
            if (run == 1)
            {
                // the old file is kept beside the new one as "<name>-alt.<extension>" (e.g. "-alt.nir"), as when a
                // spectrum does not fit the file it is saved to; a .spectra series is written again without the marked
                // samples, in the ISI layout the samples not marked are appended to a new file one by one
                string outfile = filepath + "\\" + filename;
                // Example: "C:\\d\\x.nir" is kept as "C:\\d\\x-alt.nir".
                string alt = outfile.Substring(0, outfile.LastIndexOf('.')) + "-alt" + outfile.Substring(outfile.LastIndexOf('.'));
                // An earlier -alt file is deleted first, since File.Move does not overwrite an
                // existing target; the original is then moved aside and the file is written from
                // scratch.
                if (File.Exists(alt)) File.Delete(alt);
                if (File.Exists(outfile)) File.Move(outfile, alt);
                if (outfile.ToLower().EndsWith(".spectra"))
                {
                    // The series is read back from the moved copy, and the marked samples are
                    // removed from the end first, so the indices still to be removed stay valid.
                    Serie kept = Alligator.Alligator.DeSerializeObject(alt, new Serie()) as Serie;
                    for (int s = isi.ns - 1; s >= 0; s--) if (isi.l_delete[s] == 1) kept.samples.RemoveAt(s);
                    Alligator.Alligator.SerializeObject(outfile, kept);
                    e.Result = 0;
                    return;
                }
                // A one-sample buffer, with the set's wavelength range, step, instrument fields
                // and sn, is filled for each kept sample and written to the file.
                Spectra one = new Spectra(1, isi.nw);
                one.sw = isi.sw; one.ew = isi.ew; one.wi = isi.wi; one.mn = isi.mn; one.sn = isi.sn;
                int result = 0;
                // Writing stops at the first non-zero result, which becomes e.Result.
                for (int s = 0; s < isi.ns && result == 0; s++)
                {
                    if (isi.l_delete[s] == 1) continue;
                    for (int j = 0; j < isi.nw; j++) one.spect[j] = isi.l_spect[s, j];
                    one.samplename = isi.l_samplename[s] ?? "";
                    one.sampleid = isi.l_sampleid[s] ?? "";
                    one.pc = isi.l_pcode[s];
                    one.date = isi.ll_dates[s];
                    // The stored Unix seconds are turned into local day, month and year for the
                    // ISI date fields.
                    DateTime dt = DateTimeOffset.FromUnixTimeSeconds(isi.ll_dates[s]).LocalDateTime;
                    one.dates = new int[] { dt.Day, dt.Month, dt.Year };
                    result = one.writeISI(outfile);
                    // Progress is scaled to nc with integer division, e.g. 10 samples and nc 4
                    // report 2 after the fifth sample.
                    worker.ReportProgress((s + 1) * nc / isi.ns);
                }
                e.Result = result;
            }
            else
            {
                // a lab value of 0 is an empty cell
                float[,] stat = new float[nc, 3];
                // For each constituent the differences predicted minus lab are summed; bias is
                // their mean and SEP their sample standard deviation, sqrt((sum of x² - (sum of
                // x)²/n) / (n - 1)).
                for (int c = 0; c < nc; c++)
                {
                    int n = 0;
                    double d = 0, dd = 0;
                    for (int s = 0; s < isi.ns; s++)
                    {
                        // Example: differences 1, 2 and 3 give n 3, d 6, dd 14, bias 2 and SEP
                        // sqrt((14 - 12) / 2) = 1.
                        if (isi.l_lab[s, c] == 0) continue;
                        double x = l_erg[s, c] - isi.l_lab[s, c];
                        n++; d += x; dd += x * x;
                    }
                    // stat columns: 0 count, 1 bias, 2 SEP; with n = 0 bias and SEP stay 0, and
                    // with n = 1 SEP stays 0.
                    stat[c, 0] = n;
                    if (n > 0) stat[c, 1] = (float)(d / n);
                    // The n > 1 test keeps the (n - 1) divisor from being 0.
                    if (n > 1) stat[c, 2] = (float)Math.Sqrt((dd - d * d / n) / (n - 1));
                    worker.ReportProgress(c + 1);
                }
                e.Result = stat;
            }
        }

        private void worker3_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressPercentage carries a count here, not a percentage; the caller sets
            // pb.Maximum to match.
            pb.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// run 0: the worksheet's samples (predicted and lab values) and the statistics go to the result CSV file
        /// beside the workbook (one per sheet). run 1: the rewritten ISI file is predicted again.
        /// Then busy_working is cleared, which lets Batch go on to the next worksheet, and run is back at 0 (worksheets).
        /// </summary>
        private void worker3_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The bar is reset first, whatever the outcome.
            pb.Value = 0;
            try
            {
                // An exception thrown in DoWork arrives here as e.Error and is only shown.
                if (e.Error != null) OnError(e.Error.Message);
                else if (run == 1)
                {
                    // In run 1 e.Result is the writeISI code; a negative code is reported,
                    // otherwise the rewritten file is predicted again through OnPredict.
                    if ((int)e.Result < 0) OnError(Localization.getString("ErrorWritingISIFile") + " " + filepath + "\\" + filename);
                    else OnPredict(filepath + "\\" + filename);
                }
                else
                {
                    // In run 0 e.Result is the stat array from the statistics branch.
                    float[,] stat = (float[,])e.Result;
                    // One CSV per worksheet, named with the base name for no model and the sheet
                    // name, e.g. "<base>-Sheet1.csv".
                    resultCSVfile = GetCSVFileName(-1) + "-" + blattname + ".csv";
                    using (StreamWriter sw = new StreamWriter(resultCSVfile, false))
                    {
                        // Header: "#", the predicted names, then the lab names, e.g. nc = 2 gives
                        // five columns.
                        string line = "#";
                        for (int c = 0; c < isi.nc; c++) line += csvseparator + eqa.nameeqa[c];
                        for (int c = 0; c < isi.nc; c++) line += csvseparator + isi.const_name[c];
                        sw.WriteLine(line);
                        for (int s = 0; s < isi.ns; s++)
                        {
                            line = (s + 1).ToString();
                            for (int c = 0; c < isi.nc; c++) line += csvseparator + l_erg[s, c].ToString();
                            for (int c = 0; c < isi.nc; c++) line += csvseparator + isi.l_lab[s, c].ToString();
                            sw.WriteLine(line);
                        }
                        // Three closing rows give the count, bias and SEP per constituent under
                        // the predicted columns.
                        string[] rowname = { "n", "Bias", "SEP" };
                        for (int r = 0; r < 3; r++)
                        {
                            line = rowname[r];
                            for (int c = 0; c < isi.nc; c++) line += csvseparator + stat[c, r].ToString();
                            sw.WriteLine(line);
                        }
                    }
                    // the sample list belongs to the spectra file predicted before, not to this worksheet
                    myDataGrid.ItemsSource = null;
                }
            }
            catch (Exception er) { OnError(er.Message); }
            // Both fields are reset even after an error, so Batch's wait loop always ends;
            // busy_working is cleared last, after run is back at 0 for the next worksheet.
            run = 0;
            busy_working = false;
        }
    }
}
