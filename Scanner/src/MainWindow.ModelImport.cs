/*
 * Imports calibration models from exported zip archives and holds three small window handlers. For
 * each archive, OnImportModel unpacks it into the temp folder at pathtemp and reads each .config
 * file line by line into a CalModel and a list of constituents. It copies the model file, any
 * companion PCA file, any standardisation file and any spectra database files to the target
 * folder, asking the user whenever a folder is missing or a file already exists. It then fills an
 * AddNewModelDialog with the imported values and, if the user confirms, saves the model with
 * Save2DB, adds it to calModels, clears the temp folder and writes the INI. The other handlers
 * flag selected samples for deletion and start a background worker, select all text in a text box,
 * and pick a spectra file name and folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Each entry of files is appended directly to folder, so folder must end with a separator.
        /// The temp folder pathtemp is shared by every archive, so it is emptied before the first
        /// one and again after each one. Any exception not caught inside the loop ends the whole
        /// import and is reported through OnError.
        /// </summary>
        private async void OnImportModel(string[] files, string folder)
        {

            try
            {
                // Removes leftovers from earlier runs so that only files from the archive about to
                // be unpacked are found in the temp folder.
                foreach (string strin in Directory.GetFiles(pathtemp)) File.Delete(strin);
                foreach (string file in files)
                {
                    // A new dialog is built for each archive, so no values carry over from the
                    // previous archive.
                    AddNewModelDialog dialog = new AddNewModelDialog(language, Mode, sn, twm, scm, rs, ss, "", StandAlone);

                    dialog.Peter = Peter;

                    // Collects the existing names, product codes and groups so the dialog can
                    // compare the imported model against the models already loaded.
                    List<string> usedPC = new List<string>();
                    List<string> usedNames = new List<string>();
                    HashSet<string> usedGroups = new HashSet<string>();
                    for (int iiii = 0; iiii < calModels.Count; iiii++)
                    {
                        // Only the Code of the first model file of each existing model is
                        // collected.
                        usedPC.Add(calModels.ElementAt(iiii).modelfiles.ElementAt(0).Code);
                        usedNames.Add(calModels.ElementAt(iiii).Name);
                        // Blank groups are skipped, and the HashSet keeps each group name once, so
                        // the group combo box lists no duplicates.
                        if (calModels.ElementAt(iiii).Group.Trim().Length > 0) usedGroups.Add(calModels.ElementAt(iiii).Group.Trim());
                    }
                    dialog.usedPC = usedPC;
                    dialog.usedNames = usedNames;
                    dialog.GroupCBox.ItemsSource = usedGroups.ToArray();

                    dialog.ISImode = ISImode;
                    dialog.PRDmode = PRDmode;
                    CalModel toAdd = new CalModel();
                    // If extraction fails, the error is ignored and parsing goes on with whatever
                    // the temp folder holds.
                    try { System.IO.Compression.ZipFile.ExtractToDirectory(folder + @file, pathtemp); } //unpack zip-file
                    catch (Exception er) { string stri = er.Message; }
                    string[] strs = Directory.GetFiles(pathtemp);

                    // Declared outside the config loop so that the spectra copy below uses the
                    // target folder of the last .config read.
                    string nPathname = "";
                    foreach (string config in strs)
                    {

                        // Every .config in the archive adds one ModelFile to toAdd. Model-level
                        // fields such as Name are overwritten by later configs.
                        if (config.ToLower().EndsWith(".config"))
                        {
                            bool nCC = false;
                            string nPC = "";
                            string nFilename = "";
                            // Reset for each config, so a config without a Pathname line takes the
                            // empty-path branch below.
                            nPathname = "";
                            string nSTDname = "";
                            string nPSOFolder = "";
                            List<Const> constit = new List<Const>();
                            // Each line has the form "Key = value". The value is taken by skipping
                            // the fixed length of the key and its " =" and then trimming, so "Name
                            // = Milk" gives "Milk".
                            StreamReader sr = new StreamReader(config);
                            while (!sr.EndOfStream)
                            {
                                string inn = sr.ReadLine();
                                // Name, Group, Created, ProductCode, Filename and Pathname are
                                // checked with separate ifs. The else-if chain that starts at
                                // STDname covers the remaining keys.
                                if (inn.StartsWith("Name =")) toAdd.Name = inn.Substring(6).Trim();
                                if (inn.StartsWith("Group =")) toAdd.Group = inn.Substring(7).Trim();
                                if (inn.StartsWith("Created =")) 
                                {
                                    // Created is tried first as date and time, then as date only.
                                    // If both fail, it falls back to the current time.
                                    try { toAdd.Created = DateTime.ParseExact(inn.Substring(9).Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); } 
                                    catch (Exception er) 
                                    { 
                                        string stri = er.Message;
                                        try { toAdd.Created = DateTime.ParseExact(inn.Substring(9).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture); }
                                        catch (Exception er2)
                                        {
                                            string stri2 = er2.Message;
                                            toAdd.Created = DateTime.Now;
                                        } //no specification of time
                                    }
                                }
                                if (inn.StartsWith("ProductCode =")) nPC = inn.Substring(13).Trim();
                                if (inn.StartsWith("Filename =")) nFilename = inn.Substring(10).Trim();
                                if (inn.StartsWith("Pathname =")) nPathname = inn.Substring(10).Trim();
                                if (inn.StartsWith("STDname =")) nSTDname = inn.Substring(9).Trim();
                                else if (inn.StartsWith("CC =")) { if (inn.Substring(4).Trim().ToLower() == "true") nCC = true; else nCC = false; }
                                else if (inn.StartsWith("PSOFolder =")) nPSOFolder = inn.Substring(11).Trim();
                                else if (inn.ToLower().StartsWith("intsc =")) { if (inn.Substring(7).Trim().ToLower() == "true") toAdd.IntelliScan = true; else toAdd.IntelliScan = false; }
                                else if (inn.ToLower().StartsWith("rms =")) { if (inn.Substring(5).Trim().ToLower() == "true") toAdd.RMS = true; else toAdd.RMS = false; }
                                else if (inn.StartsWith("Limits =")) toAdd.Limit = double.Parse(inn.Substring(8).Trim());
                                else if (inn.StartsWith("ForceLC =")) toAdd.ForceLC = int.Parse(inn.Substring(9).Trim());
                                else if (inn.StartsWith("RS =")) toAdd.RS = int.Parse(inn.Substring(4).Trim());
                                else if (inn.StartsWith("SS =")) toAdd.SS = int.Parse(inn.Substring(4).Trim());
                                else if (inn.StartsWith("PSO =")) toAdd.PSO = int.Parse(inn.Substring(5).Trim());
                                else if (inn.StartsWith("PSOText =")) toAdd.PSOText = inn.Substring(9).Trim();
                                else if (inn.StartsWith("PSOText2 =")) toAdd.PSOText2 = inn.Substring(10).Trim();
                                else if (inn.StartsWith("PSSN =")) toAdd.PSSN = int.Parse(inn.Substring(6).Trim());
                                else if (inn.StartsWith("PSSNText =")) toAdd.PSSNText = inn.Substring(10).Trim();
                                else if (inn.StartsWith("PSSNInc =")) toAdd.PSSNInc = int.Parse(inn.Substring(9).Trim());
                                else if (inn.StartsWith("PSSNsn =")) toAdd.PSSNsn = inn.Substring(8).Trim();
                                else if (inn.StartsWith("PSUDFs =")) toAdd.PSUDFs = inn.Substring(8).Trim().Split(';');
                                else if (inn.StartsWith("Constituent =")) //get all constituents
                                {
                                    Const cons = new Const();

                                    // Substring(14) also skips the space after "Constituent =".
                                    // Values are semicolon separated:
                                    // constituent;bias;slope;name;unit;display;decimals;position,
                                    // and optionally four limits. For example,
                                    // "Fat;0.1;1.02;Fat;%;True;2;1" gives Bias 0.1, Slope 1.02,
                                    // Display true, Decimals 2 and Position 1.
                                    string iinn = inn.Substring(14).Trim();

                                    string[] iinna = iinn.Split(';');
                                    cons.Constituent = iinna[0];
                                    cons.Bias = float.Parse(iinna[1]);
                                    cons.Slope = float.Parse(iinna[2]);
                                    cons.Name = iinna[3];
                                    cons.Unit = iinna[4];
                                    // This compares exactly with "True", so "true" in lower case
                                    // leaves Display false.
                                    if (iinna[5] == "True") cons.Display = true; else cons.Display = false;
                                    cons.Decimals = Int16.Parse(iinna[6]);
                                    cons.Position = Int16.Parse(iinna[7]);

                                    // With more than 8 fields, all four limits at indexes 8 to 11
                                    // are read. A line with 9 to 11 fields therefore throws an
                                    // index error.
                                    if (iinna.Length > 8)
                                    {
                                        cons.Lal = float.Parse(iinna[8]);
                                        cons.Lwl = float.Parse(iinna[9]);
                                        cons.Uwl = float.Parse(iinna[10]);
                                        cons.Ual = float.Parse(iinna[11]);
                                    }

                                    constit.Add(cons);
                                }
                            }
                            // Gives Group and PSUDFs non-null defaults so the Trim and Contains
                            // calls later in the import do not meet a null.
                            if (toAdd.Group == null) toAdd.Group = "";
                            if (toAdd.PSUDFs == null) toAdd.PSUDFs = new string[] { };
                            //check that pathname exists, if not create directory or chance pathname:
                            if (nPathname.Trim().Length < 1)
                            {
                                MessageBoxResult ans = System.Windows.MessageBox.Show(Localization.getString("Directory") + " " + Localization.getString("ForTheLocationOfModelFile") + " " + nFilename + " " + Localization.getString("doesnotexist") + ".\n\n" + Localization.getString("ChooseYes") + ".", Localization.getString("Warning"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
                                if (ans == MessageBoxResult.Yes)
                                {
                                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                                    saveFileDialog.FileName = nFilename;
                                    saveFileDialog.InitialDirectory = nPathname;
                                    if (saveFileDialog.ShowDialog().GetValueOrDefault())
                                    {
                                        // The chosen full path is split at the last backslash. For
                                        // example, "C:\Models\m1.eqa" gives the name "m1.eqa" and
                                        // the folder "C:\Models".
                                        nFilename = saveFileDialog.FileName.Substring(saveFileDialog.FileName.LastIndexOf("\\") + 1);
                                        nPathname = saveFileDialog.FileName.Substring(0, saveFileDialog.FileName.LastIndexOf("\\"));
                                    }
                                }
                                else if (ans == MessageBoxResult.No)
                                {
                                    return;
                                }
                            }
                            else if (!Directory.Exists(nPathname))
                            {
                                MessageBoxResult ans = System.Windows.MessageBox.Show(Localization.getString("Directory") + " " + nPathname + " " + Localization.getString("ForTheLocationOfModelFile") + " " + nFilename + " " + Localization.getString("doesnotexist") + ".\n\n" + Localization.getString("CreateIt") + "?\n\n " + Localization.getString("ChooseNo") + ".", Localization.getString("Warning"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);
                                if (ans == MessageBoxResult.Yes)
                                {
                                    Directory.CreateDirectory(nPathname);
                                }
                                else if (ans == MessageBoxResult.No)
                                {
                                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                                    saveFileDialog.FileName = nFilename;
                                    saveFileDialog.InitialDirectory = nPathname;
                                    if (saveFileDialog.ShowDialog().GetValueOrDefault())
                                    {
                                        nFilename = saveFileDialog.FileName.Substring(saveFileDialog.FileName.LastIndexOf("\\") + 1);
                                        nPathname = saveFileDialog.FileName.Substring(0, saveFileDialog.FileName.LastIndexOf("\\"));
                                    }
                                }
                                else if (ans == MessageBoxResult.Cancel)
                                {
                                    return;
                                }
                            }
                            // Names of three characters or fewer are treated as no model file, and
                            // nothing is copied. Target paths join folder and name with "/", while
                            // source paths append the name directly to pathtemp.
                            if (nFilename.Length > 3)
                            {
                                if (File.Exists(nPathname + "/" + nFilename))
                                {
                                    // The default answer is No, which keeps the existing file. Yes
                                    // deletes it and copies the file from the archive in its
                                    // place.
                                    MessageBoxResult ans = System.Windows.MessageBox.Show(Localization.getString("ModelFile") + " " + nPathname + "\\" + nFilename + " " + Localization.getString("AlreadyExists") + "!\n\n" + Localization.getString("ReplaceExistingFile") + "?", Localization.getString("Warning"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                                    if (ans == MessageBoxResult.Yes)
                                    {
                                        File.Delete(nPathname + "/" + nFilename);
                                        File.Copy(pathtemp + nFilename, nPathname + "/" + nFilename);
                                    }
                                }
                                else File.Copy(pathtemp + nFilename, nPathname + "/" + nFilename);
                            }
                            // An .eqa model that is not an .enc.eqa has a companion PCA file. Its
                            // name is the lower-cased model name with .eqa replaced, so
                            // "Model.EQA" gives "model.pca".
                            if (nFilename.ToLower().EndsWith(".eqa") && !nFilename.ToLower().EndsWith(".enc.eqa") && nFilename.ToLower().Replace(".eqa", ".pca").Length > 3)
                            {
                                if (File.Exists(nPathname + "/" + nFilename.ToLower().Replace(".eqa", ".pca")))
                                {
                                    MessageBoxResult ans = System.Windows.MessageBox.Show("PCA " + Localization.getString("ModelFile") + " " + nPathname + "\\" + nFilename.ToLower().Replace(".eqa", ".pca") + " " + Localization.getString("AlreadyExists") + "!\n\n" + Localization.getString("ReplaceExistingFile") + "?", Localization.getString("Warning"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                                    if (ans == MessageBoxResult.Yes)
                                    {
                                        File.Delete(nPathname + "/" + nFilename.ToLower().Replace(".eqa", ".pca"));
                                        File.Copy(pathtemp + nFilename.ToLower().Replace(".eqa", ".pca"), nPathname + "/" + nFilename.ToLower().Replace(".eqa", ".pca"));
                                    }
                                }
                                else File.Copy(pathtemp + nFilename.ToLower().Replace(".eqa", ".pca"), nPathname + "/" + nFilename.ToLower().Replace(".eqa", ".pca"));
                            }
                            // The standardisation transfer file is copied in the same way, with
                            // the same replace prompt.
                            if (nSTDname.Length > 3)
                            {
                                if (File.Exists(nPathname + "/" + nSTDname))
                                {
                                    MessageBoxResult ans = System.Windows.MessageBox.Show(Localization.getString("StandardisationTransferFile") + " " + nPathname + "\\" + nSTDname + " " + Localization.getString("AlreadyExists") + "!\n\n" + Localization.getString("ReplaceExistingFile") + "?", Localization.getString("Warning"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                                    if (ans == MessageBoxResult.Yes)
                                    {
                                        File.Delete(nPathname + "/" + nSTDname);
                                        File.Copy(pathtemp + nSTDname, nPathname + "/" + nSTDname);
                                    }
                                }
                                else File.Copy(pathtemp + nSTDname, nPathname + "/" + nSTDname);
                            }

                            // The ModelFile records the possibly re-chosen file name and folder,
                            // so the dialog and the saved model point at the copied location.
                            toAdd.ModelFiles.Add(new ModelFile(nFilename, nPathname, nSTDname, nPC, nCC, nPSOFolder, constit));
                            sr.Close();
                            // A model file name but no Constituent lines marks an export in the
                            // older format, and the user is warned to load the model file by hand
                            // once.
                            if (toAdd.ModelFiles[0].FileName.Length > 4 && constit.Count == 0) System.Windows.MessageBox.Show(Localization.getString("Warning") + "\n\nOld format of export file.\nRequires manual laoding of the model file once.");
                        }
                    }
                    foreach (string config in strs)
                    {
                        // Spectra database files, recognised by their name endings, go to the same
                        // folder as the last model file.
                        if (config.ToLower().EndsWith("spectra.gz") || config.ToLower().EndsWith("spectra-enc"))
                        {
                            if (File.Exists(nPathname + "/" + config.Substring(config.LastIndexOf("\\") + 1)))
                            {
                                MessageBoxResult ans = System.Windows.MessageBox.Show(Localization.getString("DatabaseFile") + " " + nPathname + "\\" + config.Substring(config.LastIndexOf("\\") + 1) + " " + Localization.getString("AlreadyExists") + "!\n\n" + Localization.getString("ReplaceExistingFile") + "?", Localization.getString("Warning"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                                if (ans == MessageBoxResult.Yes)
                                {
                                    File.Delete(nPathname+ "/" + config.Substring(config.LastIndexOf("\\") + 1));
                                    File.Copy(config, nPathname + "/" + config.Substring(config.LastIndexOf("\\") + 1));
                                }
                            }
                            else File.Copy(config, nPathname + "/" + config.Substring(config.LastIndexOf("\\") + 1));
                        }
                    }

                    // The dialog is filled from the first ModelFile only, even when the archive
                    // held several configs.
                    dialog.name = toAdd.Name;
                    dialog.code = toAdd.ModelFiles[0].Code;
                    dialog.group = toAdd.Group;

                    dialog.filename = toAdd.ModelFiles[0].FileName;
                    dialog.pathname = toAdd.ModelFiles[0].PathName;
                    dialog.stdname = toAdd.ModelFiles[0].STDName;
                    dialog.cc = toAdd.ModelFiles[0].CC;
                    dialog.constituents = toAdd.ModelFiles[0].Constituents;
                    dialog.IntSc = toAdd.IntelliScan;
                    dialog.RMS = toAdd.RMS;
                    dialog.Force = toAdd.ForceLC;
                    dialog.rs = toAdd.RS;
                    dialog.ss = toAdd.SS;

                    dialog.limit = (float)toAdd.Limit;


                    dialog.PSOKind = toAdd.PSO;
                    // PSO and PSSN are switched on when their kind is above zero. The kind itself
                    // is passed on unchanged.
                    if (toAdd.PSO > 0) dialog.PSO = true; else dialog.PSO = false;
                    dialog.PSOText = toAdd.PSOText;
                    dialog.PSOText2 = toAdd.PSOText2;
                    dialog.PSOFolder = toAdd.ModelFiles[0].PSOFolder;
                    dialog.PSSNKind = toAdd.PSSN;
                    if (toAdd.PSSN > 0) dialog.PSSN = true; else dialog.PSSN = false;
                    dialog.PSSNText = toAdd.PSSNText;
                    dialog.PSSNInc = toAdd.PSSNInc;
                    dialog.lastsamplename = toAdd.PSSNsn;
                    dialog.Created = toAdd.Created;


                    // The UDF check boxes are set up only when SampleFields is already set and cc
                    // is false.
                    if (SampleFields != null && !cc) //get UDFs
                    {
                        HashSet<string>[] ans = new HashSet<string>[SampleFields.Length];
                        // If SampleFields.xlsx exists in the import folder, the field names are
                        // read again from it and replace SampleFields.
                        string xlsfile = pathimport + "SampleFields.xlsx";

                        if (File.Exists(xlsfile))
                        {

                            using (XLWorkbook workbook = new XLWorkbook(xlsfile))
                            {
                                IXLWorksheet worksheet = workbook.Worksheet(1);
                                {
                                    List<string> array = new List<string>();

                                    // Reads columns 1 to 10 of the header row, so at most ten
                                    // fields are read. Headers with a trimmed length of one
                                    // character or less are skipped.
                                    for (int col = 1; col < 11; col++)
                                    {
                                        string data = worksheet.Cell(1, col).Value.ToString() ?? "";
                                        if (data.Trim().Length > 1) array.Add(data.Trim());
                                    }
                                    SampleFields = array.ToArray();
                                }
                            }
                        }


                        // All ten boxes start unchecked, and the odd-numbered ones start hidden.
                        // The loop below shows and fills one box per sample field.
                        dialog.myUDF0.IsChecked = false;
                        dialog.myUDF1.IsChecked = false;
                        dialog.myUDF1.Visibility = Visibility.Hidden;
                        dialog.myUDF2.IsChecked = false;
                        dialog.myUDF3.IsChecked = false;
                        dialog.myUDF3.Visibility = Visibility.Hidden;
                        dialog.myUDF4.IsChecked = false;
                        dialog.myUDF5.IsChecked = false;
                        dialog.myUDF5.Visibility = Visibility.Hidden;
                        dialog.myUDF6.IsChecked = false;
                        dialog.myUDF7.IsChecked = false;
                        dialog.myUDF7.Visibility = Visibility.Hidden;
                        dialog.myUDF8.IsChecked = false;
                        dialog.myUDF9.IsChecked = false;
                        dialog.myUDF9.Visibility = Visibility.Hidden;
                        if (SampleFields != null)
                        {
                            for (int iii = 0; iii < SampleFields.Length; iii++)
                            {
                                // The boxes are laid out two per grid row. Setting an
                                // even-numbered box also opens its row, so box 0 opens udf1, box 2
                                // opens udf2 and so on, up to box 8 opening udf5.
                                dialog.udf0.Height = new GridLength(35);
                                if (iii == 0)
                                {
                                    dialog.myUDF0.Content = SampleFields[0];
                                    dialog.myUDF0.IsEnabled = true;
                                    dialog.myUDF0.Visibility = Visibility.Visible;
                                    dialog.udf1.Height = new GridLength(25);
                                    // A box is checked only when its field name is listed in the
                                    // imported PSUDFs.
                                    if (toAdd.PSUDFs == null || toAdd.PSUDFs.Contains(SampleFields[0])) dialog.myUDF0.IsChecked = true;
                                }
                                else if (iii == 1)
                                {
                                    dialog.myUDF1.Content = SampleFields[1];
                                    dialog.myUDF1.IsEnabled = true;
                                    dialog.myUDF1.Visibility = Visibility.Visible;
                                    if (toAdd.PSUDFs == null || toAdd.PSUDFs.Contains(SampleFields[1])) dialog.myUDF1.IsChecked = true;
                                }
                                else if (iii == 2)
                                {
                                    dialog.myUDF2.Content = SampleFields[2];
                                    dialog.myUDF2.IsEnabled = true;
                                    dialog.myUDF2.Visibility = Visibility.Visible;
                                    dialog.udf2.Height = new GridLength(25);
                                    if (toAdd.PSUDFs == null || toAdd.PSUDFs.Contains(SampleFields[2])) dialog.myUDF2.IsChecked = true;
                                }
                                else if (iii == 3)
                                {
                                    dialog.myUDF3.Content = SampleFields[3];
                                    dialog.myUDF3.IsEnabled = true;
                                    dialog.myUDF3.Visibility = Visibility.Visible;
                                    if (toAdd.PSUDFs == null || toAdd.PSUDFs.Contains(SampleFields[3])) dialog.myUDF3.IsChecked = true;
                                }
                                else if (iii == 4)
                                {
                                    dialog.myUDF4.Content = SampleFields[4];
                                    dialog.myUDF4.IsEnabled = true;
                                    dialog.myUDF4.Visibility = Visibility.Visible;
                                    dialog.udf3.Height = new GridLength(25);
                                    if (toAdd.PSUDFs == null || toAdd.PSUDFs.Contains(SampleFields[4])) dialog.myUDF4.IsChecked = true;
                                }
                                else if (iii == 5)
                                {
                                    dialog.myUDF5.Content = SampleFields[5];
                                    dialog.myUDF5.IsEnabled = true;
                                    dialog.myUDF5.Visibility = Visibility.Visible;
                                    if (toAdd.PSUDFs == null || toAdd.PSUDFs.Contains(SampleFields[5])) dialog.myUDF5.IsChecked = true;
                                }
                                else if (iii == 6)
                                {
                                    dialog.myUDF6.Content = SampleFields[6];
                                    dialog.myUDF6.IsEnabled = true;
                                    dialog.myUDF6.Visibility = Visibility.Visible;
                                    dialog.udf4.Height = new GridLength(25);
                                    if (toAdd.PSUDFs == null || toAdd.PSUDFs.Contains(SampleFields[6])) dialog.myUDF6.IsChecked = true;
                                }
                                else if (iii == 7)
                                {
                                    dialog.myUDF7.Content = SampleFields[7];
                                    dialog.myUDF7.IsEnabled = true;
                                    dialog.myUDF7.Visibility = Visibility.Visible;
                                    if (toAdd.PSUDFs == null || toAdd.PSUDFs.Contains(SampleFields[7])) dialog.myUDF7.IsChecked = true;
                                }
                                else if (iii == 8)
                                {

                                    dialog.myUDF8.Content = SampleFields[8];
                                    dialog.myUDF8.IsEnabled = true;
                                    dialog.myUDF8.Visibility = Visibility.Visible;
                                    dialog.udf5.Height = new GridLength(25);
                                    if (toAdd.PSUDFs == null || toAdd.PSUDFs.Contains(SampleFields[8])) dialog.myUDF8.IsChecked = true;
                                }
                                else if (iii == 9)
                                {

                                    dialog.myUDF9.Content = SampleFields[9];
                                    dialog.myUDF9.IsEnabled = true;
                                    dialog.myUDF9.Visibility = Visibility.Visible;
                                    if (toAdd.PSUDFs == null || toAdd.PSUDFs.Contains(SampleFields[9])) dialog.myUDF9.IsChecked = true;
                                }
                            }

                        }
                    }


                    // readin is called after every dialog field above has been set. The dialog
                    // opens with changeMode set to false.
                    dialog.readin();
                    dialog.changeMode = false;
                    dialog.WindowTitleBrush = Resources["myDefault"] as SolidColorBrush;
                    // Nothing is saved when the dialog is cancelled, but the files already copied
                    // stay in place.
                    if (dialog.ShowDialog().GetValueOrDefault())
                    {
                        //create model, save model to array and save model to sqlite:
                        CalModel model = new CalModel();
                        model.Name = dialog.name;
                        model.Group = dialog.group;

                        model.IntelliScan = dialog.IntSc;
                        model.RMS = dialog.RMS;
                        model.ForceLC = dialog.Force;
                        model.RS = dialog.rs;
                        model.SS = dialog.ss;

                        model.Limit = dialog.limit;

                        model.PSO = dialog.PSOKind;
                        model.PSOText = dialog.PSOText;
                        model.PSOText2 = dialog.PSOText2;
                        model.PSSN = dialog.PSSNKind;
                        model.PSSNText = dialog.PSSNText;
                        model.PSSNInc = dialog.PSSNInc;
                        model.PSSNsn = dialog.lastsamplename;
                        model.Created = dialog.Created;

                        //UDFs:
                        List<string> array = new List<string>();
                        // Collects the captions of the checked UDF boxes in field order, and these
                        // become the model's PSUDFs.
                        if (SampleFields != null)
                        {
                            for (int iii = 0; iii < SampleFields.Length; iii++)
                            {
                                if (iii == 0 && dialog.myUDF0.IsChecked.GetValueOrDefault()) array.Add(dialog.myUDF0.Content.ToString());
                                if (iii == 1 && dialog.myUDF1.IsChecked.GetValueOrDefault()) array.Add(dialog.myUDF1.Content.ToString());
                                if (iii == 2 && dialog.myUDF2.IsChecked.GetValueOrDefault()) array.Add(dialog.myUDF2.Content.ToString());
                                if (iii == 3 && dialog.myUDF3.IsChecked.GetValueOrDefault()) array.Add(dialog.myUDF3.Content.ToString());
                                if (iii == 4 && dialog.myUDF4.IsChecked.GetValueOrDefault()) array.Add(dialog.myUDF4.Content.ToString());
                                if (iii == 5 && dialog.myUDF5.IsChecked.GetValueOrDefault()) array.Add(dialog.myUDF5.Content.ToString());
                                if (iii == 6 && dialog.myUDF6.IsChecked.GetValueOrDefault()) array.Add(dialog.myUDF6.Content.ToString());
                                if (iii == 7 && dialog.myUDF7.IsChecked.GetValueOrDefault()) array.Add(dialog.myUDF7.Content.ToString());
                                if (iii == 8 && dialog.myUDF8.IsChecked.GetValueOrDefault()) array.Add(dialog.myUDF8.Content.ToString());
                                if (iii == 9 && dialog.myUDF9.IsChecked.GetValueOrDefault()) array.Add(dialog.myUDF9.Content.ToString());
                            }
                        }
                        model.PSUDFs = array.ToArray();
                        // The new ModelFile takes the file, folder and constituents as edited in
                        // the dialog, not the values parsed from the config.
                        model.ModelFiles.Add(new ModelFile(dialog.filename, dialog.pathname, dialog.stdname, dialog.code, dialog.cc, dialog.PSOFolder, dialog.constituents));
                        // The model is saved to the database first and then added to calModels, so
                        // later imports see its name and code as already in use.
                        Save2DB(model, 0);
                        calModels.Add(model);
                    }
                    // Clears the temp folder before the next archive. A file that cannot be
                    // deleted is reported and skipped.
                    foreach (string strin in Directory.GetFiles(pathtemp))
                    {
                        try { File.Delete(strin); }
                        catch (Exception er) { string stri = er.Message; System.Windows.MessageBox.Show(Localization.getString("File") + " " + strin + " " + Localization.getString("CannotBeDeleted") + "."); }
                    }
                    // The INI is written once for every archive, whether or not a model was added.
                    WriteINI();
                }
            }
            catch (Exception er) { string e = er.Message; OnError("Error importing model from import file."); }
        }

        /// <summary>
        /// Marks every selected grid row for deletion and then runs worker3 in the background over
        /// all isi.nc samples.
        /// </summary>
        private void OnDeleteSamples(object sender, RoutedEventArgs e)
        {
            if (myDataGrid.SelectedItem != null)
            {
                for (int i = 0; i < myDataGrid.SelectedItems.Count; i++)
                {

                    string[] row = myDataGrid.SelectedItems[i] as string[];
                    // The first column holds a 1-based sample number, so the row "3" sets
                    // l_delete[2]. The number is parsed as Int16, so values above 32767 throw.
                    int sel = Int16.Parse(row[0]);
                    isi.l_delete[sel - 1] = 1;
                }
                run = 1;
                BackgroundWorker worker3 = new BackgroundWorker();
                worker3.WorkerReportsProgress = true;
                worker3.DoWork += worker3_DoWork;
                worker3.ProgressChanged += worker3_ProgressChanged;
                worker3.RunWorkerCompleted += worker3_RunWorkerCompleted;
                // The worker starts only when there are samples. The progress bar range and the
                // file name are set first for the worker to use.
                if (isi.nc > 0)
                {
                    pb.Maximum = isi.nc;
                    filename = Filename.Text;
                    worker3.RunWorkerAsync(isi.nc);
                }
            }
            else
            {
                // When no row is selected, an info message is shown and nothing is flagged.
                DialogManager.ShowMessageAsync(this, Localization.getString("Info"), Localization.getString("NoModelSelected"));
            }
        }

        /// <summary>
        /// Selects all text in the sender when it is a TextBox and ignores any other sender.
        /// </summary>
        private void SelectAddress(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
                tb.SelectAll();
        }

        /// <summary>
        /// The filter is chosen by filetype. Types 0, 4 and 6 return without opening a dialog, and
        /// any other value outside 1 to 6 opens it with no filter.
        /// </summary>
        private void OnSelectFilename(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (filetype == 0) return;
            else if (filetype == 1) dlg.Filter = Localization.getString("SpectraFiles");
            else if (filetype == 2) dlg.Filter = Localization.getString("SpectraFiles2");
            else if (filetype == 3) dlg.Filter = Localization.getString("SpectraFiles0");
            else if (filetype == 4) return;
            else if (filetype == 5) dlg.Filter = Localization.getString("SpectraFiles1");
            else if (filetype == 6) return;

            dlg.InitialDirectory = filepath;
            // CheckFileExists is false, so the user may type a name that does not exist yet.
            dlg.CheckFileExists = false;
            dlg.AddExtension = true;

            if (dlg.ShowDialog().GetValueOrDefault())
            {
                // The chosen path is split at the last backslash. For example, "D:\data\run.spc"
                // gives "run.spc" for the name fields and "D:\data" for the folder fields,
                // including the defaults deffilename and deffilepath.
                myFilename.Text = dlg.FileName.Substring(dlg.FileName.LastIndexOf('\\') + 1);
                myFilepath.Text = dlg.FileName.Substring(0, dlg.FileName.LastIndexOf('\\'));
                deffilename = dlg.FileName.Substring(dlg.FileName.LastIndexOf('\\') + 1);
                Filename.Text = dlg.FileName.Substring(dlg.FileName.LastIndexOf('\\') + 1);
                FFMFilename.Text = dlg.FileName.Substring(dlg.FileName.LastIndexOf('\\') + 1);
                filepath = dlg.FileName.Substring(0, dlg.FileName.LastIndexOf('\\'));
                deffilepath = dlg.FileName.Substring(0, dlg.FileName.LastIndexOf('\\'));
            }
            else { DialogManager.ShowMessageAsync(this, Localization.getString("Info"), Localization.getString("ChoosingNewFileAborted")); }


        }

    }
}
