/*
 * Brings product configurations in from a remote update location, backs the local SQLite databases
 * up to it, and checks whether a newer application version is published, with small helpers for
 * logging, the clipboard, visual-tree search and message dialogs. OnNetworkAsync asks the user for
 * an action. Its model branch calls OnUpdateModels, which downloads .export packages into
 * pathimport, reads each package's .config entry into a string row and lists the rows in dg.
 * UMOKButton_Click then extracts each selected package into pathtemp, copies its files into a
 * product folder, saves the CalModel with Save2DB and adds it to calModels or replaces an entry
 * there. The backup branch calls OnBackupDB, and AutoUpdateFkt compares the version in the local
 * deployment manifest with the one in the server manifest. The flag um.running is set before
 * OnUpdateModels runs and is cleared on each of its early exits, or later by the OK or Cancel
 * button.
 */
#nullable disable
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using System.Net;
using MahApps.Metro;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Xml;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Alligator;
using System.Windows.Media;
using Microsoft.CSharp.RuntimeBinder;
using System.IO.Ports;
using System.Windows.Threading;
using ClosedXML.Excel;
using System.Windows.Media.Animation;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Collections.Generic;
using OxyPlot.Annotations;
using Renci.SshNet.Sftp;
using System.Speech.Synthesis;
using System.Speech.Recognition;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices.ComTypes;

namespace Scanner
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Updates Models from the Internet
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UMOKButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, no package is imported and no summary is shown; only the
            // cleanup of pathimport and pathtemp and the switch back to the main views below still
            // run.
            if (dg.SelectedItems.Count == 0)
            {
                try
                {
                }
                catch (Exception ex)
                {
                    string m = ex.Message;
                }
            }
            else
            {
                // The summary is built after the import loop from the row columns alone: selected
                // rows with a product name in column 8 are listed as updated, and the others as
                // added.
                string s = Localization.getString("UpdatedTheFollowingProductConfigurations") + ":\n";
                // Each selected item is a string[13] row built by OnUpdateModels; column 10 holds
                // the path of the downloaded package and column 8 the name of the model it
                // replaces.
                foreach (string[] r in dg.SelectedItems)
                {
                    // A row whose column 12 is "false" is passed over even when the user has
                    // selected it.
                    if (!(r[12] == "false"))
                    {
                        // test gathers every value read from the package's config entries and
                        // becomes the calModels entry once all files are copied.
                        CalModel test = new CalModel();
                        string filename = r[10];

                        try
                        {
                            // ExtractToDirectory throws if a file it would write already exists,
                            // which is why pathtemp is emptied at the end of each package; a
                            // package that fails here is skipped without any message.
                            ZipFile.ExtractToDirectory(filename, pathtemp);
                        }
                        catch (Exception e1)
                        {
                            string m1 = e1.Message;
                            continue;
                        }
                        // Only the top level of pathtemp is listed, so files placed in subfolders
                        // of the package are not handled by the loop below.
                        string[] filearray = Directory.GetFiles(pathtemp);
                        // pathname is set while a .config file is handled and then reused for
                        // spectra.gz files, so a package's config file has to come before its
                        // spectra files in this listing.
                        string pathname = "";
                        // find information for model
                        foreach (string p in filearray)
                        {
                            // Imports *config file

                            if (p.ToLower().EndsWith(".config"))
                            {
                                // These values are reset for each config file; cc, the product
                                // code in filename_e, the model file, the standard file, scname
                                // and the constituent list all go into one ModelFile.
                                bool cc = false;
                                string filename_e = "";
                                string filename_s = "";
                                pathname = "";
                                string stdname = "";
                                string scname = "";
                                List<Const> consti = new List<Const>();
                                // The config holds "Key = value" lines; each value starts right
                                // after the key text and is trimmed.
                                StreamReader sw = new StreamReader(p);
                                while (!sw.EndOfStream)
                                {
                                    string l = sw.ReadLine();
                                    // Each line is parsed inside its own try, so a bad value loses
                                    // only that line and the rest of the file still loads.
                                    try {
                                    if(l.StartsWith("Name ="))
                                        test.Name = l.Substring(6).Trim();
                                    // The date must be exactly "yyyy-MM-dd HH:mm:ss", otherwise
                                    // ParseExact throws and the line is skipped, as is any line
                                    // whose value does not parse.
                                    if(l.StartsWith("Created ="))
                                        test.Created = DateTime.ParseExact(l.Substring(9).Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                    // Example: the line "ProductCode = 1234" sets filename_e to
                                    // "1234", which names the target folder and becomes the code
                                    // of the ModelFile.
                                    if(l.StartsWith("ProductCode =")) 
                                        filename_e = l.Substring(13).Trim();
                                    if(l.StartsWith("Filename ="))
                                        filename_s = l.Substring(10).Trim();
                                    if(l.StartsWith("Pathname ="))
                                        pathname = l.Substring(10).Trim();
                                    // The keys up to here are tested by separate ifs; from CC on
                                    // they form an else-if chain, so a line can match at most one
                                    // key of the chain.
                                    if (l.StartsWith("STDname =")) stdname = l.Substring(9).Trim();
                                    if(l.StartsWith("CC ="))
                                    {
                                        // Any value other than "true", in any case, gives false,
                                        // so a missing or misspelled value turns the flag off.
                                        if(l.Substring(4).Trim().ToLower() == "true") cc = true; else cc = false;
                                    }
                                    else if(l.StartsWith("PSOFolder ="))
                                        scname = l.Substring(11).Trim();
                                    else if(l.ToLower().StartsWith("intsc ="))
                                    {
                                        // The intsc and rms keys are matched in lower case, unlike
                                        // the other keys, which must match their case exactly.
                                        if(l.Substring(7).Trim().ToLower() == "true") test.IntelliScan = true; else test.IntelliScan = false;
                                    }
                                    else if(l.ToLower().StartsWith("rms ="))
                                    {
                                        if(l.Substring(5).Trim().ToLower() == "true") test.RMS = true; else test.RMS = false;
                                    }
                                    else if(l.StartsWith("Limits ="))
                                    {
                                        // Double.Parse uses the current culture; a value that does
                                        // not parse throws, so the line is skipped and Limit keeps
                                        // its earlier value.
                                        test.Limit = Double.Parse(l.Substring(8).Trim());
                                    }
                                    else if(l.StartsWith("ForceLC ="))
                                        test.ForceLC = Int32.Parse(l.Substring(9).Trim());
                                    else if(l.StartsWith("RS ="))
                                        test.RS = Int32.Parse(l.Substring(4).Trim());
                                    else if(l.StartsWith("SS ="))
                                        test.SS = Int32.Parse(l.Substring(4).Trim());
                                    else if(l.StartsWith("PSO ="))
                                        test.PSO = Int32.Parse(l.Substring(5).Trim());
                                    else if(l.StartsWith("PSOText ="))
                                        test.PSOText = l.Substring(9).Trim();
                                    else if(l.StartsWith("PSOText2 ="))
                                        test.PSOText2 = l.Substring(10).Trim();
                                    else if(l.StartsWith("PSSN ="))
                                        test.PSSN = Int32.Parse(l.Substring(6).Trim());
                                    else if(l.StartsWith("PSSNText ="))
                                        test.PSSNText = l.Substring(10).Trim();
                                    else if(l.StartsWith("PSSNInc ="))
                                        test.PSSNInc = Int32.Parse(l.Substring(9).Trim());
                                    else if(l.StartsWith("PSSNsn ="))
                                        test.PSSNsn = l.Substring(8).Trim();
                                    else if(l.StartsWith("PSSNsn ="))
                                        test.PSSNsn = l.Substring(8).Trim();
                                    else if(l.StartsWith("PSUDFs ="))
                                    {
                                        // Splitting on semicolons keeps empty entries, so "a;;b"
                                        // gives three UDF names, the middle one empty.
                                        test.PSUDFs = l.Substring(8).Trim().Split(';');
                                    }
                                    else if(l.StartsWith("Constituent ="))
                                    {
                                        // A fresh Const per line, so each Constituent line adds
                                        // one entry and the list keeps the file's order.
                                        Const Cp = new Const();
                                        string Cp2 = l.Substring(14).Trim();
                                        // Semicolon fields: name;bias;slope;display
                                        // name;unit;display;decimals;position, and optionally four
                                        // limits. Example: "Protein;0.1;1.02;Protein;%;True;1;3".
                                        // Fewer than eight fields throw IndexOutOfRange, which
                                        // skips the line.
                                        string[] Cp2s = Cp2.Split(';');
                                        Cp.Constituent = Cp2s[0];
                                        float teps = 0;
                                        // TryParse writes 0 to teps when it fails, so an
                                        // unreadable bias or slope is stored as 0 instead of
                                        // dropping the constituent.
                                        float.TryParse(Cp2s[1], out teps);
                                        Cp.Bias = teps;
                                        teps = 0f;
                                        float.TryParse(Cp2s[2], out teps);
                                        Cp.Slope = teps;
                                        Cp.Name = Cp2s[3];
                                        Cp.Unit = Cp2s[4];
                                        // Display is true only for the exact text "True"; "true"
                                        // or "TRUE" give false.
                                        if (Cp2s[5] == "True") Cp.Display = true; else Cp.Display = false;
                                        int tepi = 2;
                                        int.TryParse(Cp2s[6], out tepi);
                                        Cp.Decimals = tepi;
                                        tepi = consti.Count + 1;
                                        int.TryParse(Cp2s[7], out tepi);
                                        Cp.Position = tepi;
                                        // The limits are read only when more than eight fields
                                        // exist, and then all four are required; a missing field
                                        // or a float.Parse failure skips the whole constituent
                                        // because consti.Add is not reached.
                                        if (Cp2s.Length > 8)
                                        {
                                            Cp.Lal = float.Parse(Cp2s[8]);
                                            Cp.Lwl = float.Parse(Cp2s[9]);
                                            Cp.Uwl = float.Parse(Cp2s[10]);
                                            Cp.Ual = float.Parse(Cp2s[11]);
                                        }
                                        consti.Add(Cp);
                                    }
                                    } catch (Exception el) { string ml = el.Message; }
                                }
                                // These fallbacks make later code see an empty group and an empty
                                // UDF array rather than null when the config omits them.
                                if(test.Group == null) test.Group = "";
                                if(test.PSUDFs == null) test.PSUDFs = new string[0];

                                // model files are extracted flat into the temp folder
                                filename_s = Path.GetFileName(filename_s);
                                // Like the model file, the standard file is reduced to its bare
                                // name because it is copied from pathtemp by that name.
                                stdname = Path.GetFileName(stdname);

                                // The value read from the Pathname key is overwritten here in
                                // every case. A new product (column 8 empty) uses its own model
                                // name and an update uses the name of the model it replaces; code
                                // "1234" with name "Wheat" gives the folder "1234 - Wheat" under
                                // the models root.
                                if (r[8] == null || r[8].Length == 0)
                                {
                                    pathname = "c:\\itgnir\\models\\" + filename_e + " - " + test.Name;
                                }
                                else
                                {
                                    pathname = "c:\\itgnir\\models\\" + filename_e + " - " + r[8];
                                }

                                // The resolved folder has to stay under the models root; a name
                                // such as "..\..\x" resolves outside it, so this config is skipped
                                // and nothing is copied or added for it.
                                string modelsRoot = Path.GetFullPath("c:\\itgnir\\models\\");
                                if (!Path.GetFullPath(pathname).StartsWith(modelsRoot, StringComparison.OrdinalIgnoreCase))
                                {
                                    sw.Close();
                                    continue;
                                }


                                if (pathname.Trim().Length < 1)
                                {
                                    // The user is asked whether to choose a location by hand; Yes
                                    // opens a save dialog whose result replaces the file name and
                                    // folder.
                                    MessageBoxResult res = MessageBox.Show(Localization.getString("Directory") + " " + Localization.getString("ForTheLocationOfModelFile")
                                        + " " + filename_s + " " + Localization.getString("doesnotexist") + ".\n\n" + Localization.getString("ChooseYes") + ".",
                                        Localization.getString("Warning"), MessageBoxButton.YesNo,
                                        MessageBoxImage.Warning, MessageBoxResult.Yes);

                                    if (res == MessageBoxResult.Yes)
                                    {
                                        var dlg = new Microsoft.Win32.SaveFileDialog();
                                        dlg.FileName = filename_s;
                                        dlg.InitialDirectory = pathname;
                                        if (dlg.ShowDialog().Value)
                                        {
                                            filename_s = dlg.FileName.Substring(dlg.FileName.LastIndexOf("\\") + 1);
                                            pathname = dlg.FileName.Substring(0, dlg.FileName.LastIndexOf("\\") - 1);
                                        }
                                    }
                                    else
                                    if (res == MessageBoxResult.No)
                                    {
                                        // Answering No returns from the whole handler, so later
                                        // packages, the summary, WriteINI and the cleanup at the
                                        // end are all skipped.
                                        return;
                                    }

                                }

                                else if (!Directory.Exists(pathname))
                                {
                                    // CreateDirectory also creates any missing parent folders, so
                                    // the models root need not exist beforehand.
                                    Directory.CreateDirectory(pathname);
                                }


                                // A name of three characters or fewer counts as absent. pathtemp
                                // is joined to the bare file name without a separator, so it must
                                // end with one for the extracted file to be found.
                                if (filename_s.Length > 3)
                                {
                                    // An existing file of the same name in the product folder is
                                    // deleted first because File.Copy without overwrite throws
                                    // when the target exists.
                                    if (File.Exists(pathname + "/" + filename_s)) File.Delete(pathname + "/" + filename_s);
                                    File.Copy(pathtemp + filename_s, pathname + "/" + filename_s);
                                }

                                // For an .eqa model file, the .pca file with the same base name is
                                // copied too, so both must be in the package or File.Copy throws.
                                if (filename_s.ToLower().EndsWith(".eqa") && filename_s.ToLower().Replace(".eqa", ".pca").Length > 3)
                                {
                                    if (File.Exists(pathname + "/" + filename_s.Replace(".eqa", ".pca")))
                                        File.Delete(pathname + "/" + filename_s.Replace(".eqa", ".pca"));
                                    File.Copy(pathtemp + filename_s.Replace(".eqa", ".pca"), pathname + "/" + filename_s.Replace(".eqa", ".pca"));
                                }

                                // The standard file is copied the same way as the model file, only
                                // when its name has more than three characters.
                                if (stdname.Length > 3)
                                {
                                    if (File.Exists(pathname + "/" + stdname)) File.Delete(pathname + "/" + stdname);
                                    File.Copy(pathtemp + stdname, pathname + "/" + stdname);
                                }

                                // Each config file appends one ModelFile, so a package with
                                // several configs yields a model with several files; ModelFiles[0]
                                // is the one whose code identifies the product later.
                                test.ModelFiles.Add(new ModelFile(filename_s, pathname, stdname, filename_e, cc, scname, consti));

                                sw.Close();

                                // A model file with no Constituent lines marks an export in the
                                // older format, and the user is told to load the model file by
                                // hand once.
                                if(test.ModelFiles[0].FileName.Length > 4 && consti.Count == 0) MessageBox.Show(Localization.getString("Warning") + 
                                    "\n\nOld format of export file.\nRequires manual laoding of the model file once.");

                            }
                            else if (p.ToLower().EndsWith("spectra.gz"))
                            {
                                // Spectra archives are copied as they are, without extracting,
                                // into the folder of the config that was handled last.
                                if (File.Exists(pathname + "/" + Path.GetFileName(p))) File.Delete(pathname + "/" + Path.GetFileName(p));
                                File.Copy(p, pathname + "/" + Path.GetFileName(p));
                            }
                        }

                        // An empty column 8 means a new product: it is saved with mode 0 and
                        // appended to calModels.
                        if (r[8] == null || r[8].Length == 0)
                        {
                            Save2DB(test, 0);
                            calModels.Add(test);
                        }
                        else
                        {
                            // itp ends at the last calModels entry whose first model file carries
                            // the row's product code; when none matches, the files have been
                            // copied but the model is neither saved nor put into calModels.
                            int itp = -1;
                            for (int u = 0; u < calModels.Count; u++)
                            {
                                if (r[0] == calModels.ElementAt(u).modelfiles.ElementAt(0).Code)
                                {
                                    itp = u;
                                }
                            }
                            if (itp >= 0)
                            {
                                // The replacement keeps the name of the model it replaces, so the
                                // product keeps its label; Save2DB gets 21 here instead of 0.
                                test.Name = calModels[itp].Name;
                                Save2DB(test, 21);
                                calModels[itp] = test;
                            }
                        }
                        // delete files
                        filearray = Directory.GetFiles(pathtemp);
                        // pathtemp is emptied after each package so the next extraction does not
                        // meet existing files; a file that cannot be deleted is left in place and
                        // its error is dropped.
                        for (int u = 0; u < filearray.Length; u++)
                        {
                            try
                            {
                                File.Delete(filearray[u]);
                            }
                            catch (Exception e1)
                            {
                                string m1 = e1.Message;
                            }
                        }
                    }

                }
                // Example line: "1234 - Wheat", taken from code and name columns 0 and 1 of the
                // row.
                foreach (string[] r in dg.SelectedItems)
                {
                    if ((r[12] != "false") && (r[8] != null) && (r[8].Length > 0))
                        s = s + r[0] + " - " + r[1] + "\n";
                }
                s += "\n" + Localization.getString("AddedFollowingProductConfigurations") + ":\n";
                foreach (string[] r in dg.SelectedItems)
                {
                    if ((r[12] != "false") && ((r[8] == null) || (r[8].Length == 0)))
                        s = s + r[0] + " - " + r[1] + "\n";
                }

                // The message box blocks until closed, so WriteINI runs only after the user
                // confirms the summary.
                MessageBox.Show(s, Localization.getString("Info"));

                WriteINI();
            }

            // clean up
            string[] fa = Directory.GetFiles(pathimport);
            // The downloaded packages are deleted whatever was selected, so a new fetch is needed
            // before another import; unlike the delete inside the loop, a failure here throws out
            // of the handler.
            for (int p = 0; p < fa.Length; p++)
                File.Delete(fa[p]);
            // clean up
            fa = Directory.GetFiles(pathtemp);
            for (int p = 0; p < fa.Length; p++)
                File.Delete(fa[p]);

            // calibrate FF-M
            if (ffm) OnFFM();

            // Switches back to the main views and clears um.running, exactly as the cancel button
            // does.
            UpdateGrid.Visibility = Visibility.Hidden;
            TabControl.Visibility = Visibility.Visible;
            TC2.Visibility = Visibility.Visible;
            um.running = false;
        }

        /// <summary>
        /// Cancels the update from Internet
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UMCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves the downloaded packages in pathimport; OnUpdateModels deletes them at
            // its next run before fetching.
            UpdateGrid.Visibility = Visibility.Hidden;
            TabControl.Visibility = Visibility.Visible;
            TC2.Visibility = Visibility.Visible;
            um.running = false;
        }

        /// <summary>
        /// Two overloads let one action be wired to both plain and routed events; the task of
        /// OnNetworkAsync is not awaited, so its exceptions do not reach the event source.
        /// </summary>
        private void OnNetwork(object sender, EventArgs e)
        {
            OnNetworkAsync();
        }

        private void OnNetwork(object sender, RoutedEventArgs e)
        {
            OnNetworkAsync();
        }

        UpdateLocation GetUpdateLocation()
        {
            // A new UpdateLocation is built from the current settings on each call, so a changed
            // URL, user, key file or port takes effect with the next fetch or backup.
            return new UpdateLocation { url = sURL, user = sURLUser, password = sURLPassword, keyfile = sURLKeyFile, port = sURLPort };
        }

        /// <summary>
        /// Fetches the product configurations (.export) from the update location into pathimport and lists them in
        /// the update grid (dg), the newer ones selected; UMOKButton_Click applies the selection. mode -1: from
        /// OnConnectWeb, -2: from the network dialog.
        /// </summary>
        private async void OnUpdateModels(int mode)
        {
            string title = "BlueScan - " + Localization.getString("ManualModelUpdate");
            // Without a URL nothing is fetched; um.running is cleared here because OnNetworkAsync
            // sets it before calling.
            if (sURL == null || sURL.Length == 0)
            {
                _ = DialogManager.ShowMessageAsync(this, title, Localization.getString("URLLocationEmpty") + ". " + Localization.getString("FactoryDefaultURL"));
                um.running = false;
                return;
            }
            um.Clear();
            um.Add(Localization.getString("URLaddress") + " " + sURL);
            um.Show();
            UpdateLocation loc = GetUpdateLocation();
            List<string> files;
            try
            {
                // Old packages are removed before fetching, so the grid lists only what this fetch
                // returned.
                foreach (string f in Directory.GetFiles(pathimport)) File.Delete(f);
                // Fetch runs on a worker thread; the await resumes on the UI thread, so the grid
                // and view changes below run there.
                files = await Task.Run(() => loc.Fetch(".export", pathimport));
            }
            catch (Exception ex)
            {
                um.Hide();
                um.running = false;
                WriteDebug("OnUpdateModels(" + mode + "): " + ex.Message + "\n");
                _ = DialogManager.ShowMessageAsync(this, Localization.getString("Error"), Localization.getString("CantAccessUpdateFolder") + " " + sURL + " " + Localization.getString("SeemsBroken") + ".\n\n" + ex.Message);
                return;
            }
            // rows gets one entry per package that has a product code; packages that fail to open
            // are only reported.
            List<string[]> rows = new List<string[]>();
            foreach (string f in files)
            {
                // columns: 0 code, 1 name, 2 created, 3 model file, 4 folder, 5 STD file, 6 group, 7 check cell,
                // 8 name of the product it replaces ("" = new), 9 its date, 10 package file, 11 state, 12 "false" = not imported
                string[] r = new string[13];
                try
                {
                    // Only entries ending in .config are read; when an archive has several, later
                    // values overwrite earlier ones in the same row.
                    using (ZipArchive za = ZipFile.OpenRead(f))
                        foreach (ZipArchiveEntry ze in za.Entries)
                        {
                            if (!ze.Name.ToLower().EndsWith(".config")) continue;
                            using (StreamReader sr = new StreamReader(ze.Open()))
                                while (!sr.EndOfStream)
                                {
                                    string l = sr.ReadLine();
                                    if (l.StartsWith("ProductCode =")) r[0] = l.Substring(13).Trim();
                                    else if (l.StartsWith("Name =")) r[1] = l.Substring(6).Trim();
                                    else if (l.StartsWith("Created =")) r[2] = l.Substring(9).Trim();
                                    else if (l.StartsWith("Filename =")) r[3] = l.Substring(10).Trim();
                                    else if (l.StartsWith("Pathname =")) r[4] = l.Substring(10).Trim();
                                    else if (l.StartsWith("STDname =")) r[5] = l.Substring(9).Trim();
                                    else if (l.StartsWith("Group =")) r[6] = l.Substring(7).Trim();
                                    else if (l.StartsWith("CC =")) r[7] = l.Substring(4).Trim();
                                }
                        }
                }
                catch (Exception ex)
                {
                    // An unreadable archive is reported with its error text and left out of the
                    // list.
                    um.Add(Path.GetFileName(f) + ": " + ex.Message);
                    continue;
                }
                // A package without a ProductCode line is dropped without any message.
                if (r[0] == null) continue;
                r[8] = "";
                r[9] = "";
                r[10] = f;
                DateTime created;
                bool newer = true;
                // If the package date does not parse, newer stays true for a matching model, so
                // the package is offered as a replacement.
                bool parsed = DateTime.TryParseExact(r[2], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out created);
                // Every model whose first file has the same code is checked and the last match
                // wins. A package created later than that model gets "Replace" and is preselected;
                // the same or an earlier date gets "Keep" and is not, unless forceCheckURL is set.
                foreach (CalModel cm in calModels)
                {
                    if (cm.ModelFiles.Count > 0 && cm.ModelFiles[0].Code == r[0])
                    {
                        r[8] = cm.Name;
                        r[9] = string.Format("{0:yyyy-MM-dd HH:mm:ss}", cm.Created);
                        newer = !parsed || created > cm.Created;
                    }
                }
                // The state column shows "Add" for a product with no match, otherwise "Replace" or
                // "Keep" as decided above.
                r[11] = r[8].Length == 0 ? Localization.getString("Add") : (newer ? Localization.getString("Replace") : Localization.getString("Keep"));
                // With forceCheckURL every row is marked for import, including packages that are
                // not newer.
                r[12] = (newer || forceCheckURL) ? "true" : "false";
                rows.Add(r);
                um.Add(Path.GetFileName(f) + ": " + r[0] + " - " + r[1] + " (" + r[11] + ")");
            }
            um.Hide();
            if (rows.Count == 0)
            {
                um.running = false;
                _ = DialogManager.ShowMessageAsync(this, title, Localization.getString("NoUpdatesAvailable"));
                return;
            }
            // The columns are rebuilt on each fetch; c is tested for 11 before heads is indexed
            // because heads has only ten entries, and a null translation falls back to the key
            // text.
            dg.Columns.Clear();
            string[] heads = { "ProductCode", "Name", "Date", "ModelFile", "", "", "", "", "Product", "Date" };
            foreach (int c in new[] { 0, 1, 2, 3, 8, 9, 11 })
                dg.Columns.Add(new DataGridTextColumn { Header = c == 11 ? "" : (Localization.getString(heads[c]) ?? heads[c]), Binding = new System.Windows.Data.Binding("[" + c + "]") });
            dg.ItemsSource = rows;
            // Only rows marked for import start selected; the user can change the selection before
            // pressing OK.
            dg.SelectedItems.Clear();
            foreach (string[] r in rows) if (r[12] != "false") dg.SelectedItems.Add(r);
            // The main views are hidden and the update grid shown, and um.running stays set until
            // the OK or Cancel button clears it.
            TabControl.Visibility = Visibility.Hidden;
            TC2.Visibility = Visibility.Hidden;
            UpdateGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copies the databases (Models, and with backURLResults also Results and Spectra) to the update location
        /// as "<serial number>-<time>-<database>". mode -1: started by hand from the network dialog.
        /// </summary>
        private async void OnBackupDB(int mode)
        {
            // Unlike OnUpdateModels, this method does not touch um.running.
            string title = "BlueScan - " + Localization.getString("ManualBackupDatabases");
            if (sURL == null || sURL.Length == 0)
            {
                _ = DialogManager.ShowMessageAsync(this, title, Localization.getString("URLLocationEmpty") + ".");
                return;
            }
            // The Models database is always included; Results and Spectra are added only when
            // backURLResults is set.
            List<string> dbs = new List<string> { "Models.sqliteDB" };
            if (backURLResults) { dbs.Add("Results.sqliteDB"); dbs.Add("Spectra.sqliteDB"); }
            UpdateLocation loc = GetUpdateLocation();
            // One stamp in the form yyyyMMdd-HHmmss is taken for the whole run, so all files of
            // one backup carry the same time in their names.
            string stamp = string.Format("{0:yyyyMMdd-HHmmss}", DateTime.Now);
            string done = "";
            try
            {
                foreach (string db in dbs)
                {
                    // A database file that does not exist is skipped and not listed among the
                    // successes.
                    if (!File.Exists(dbdir + db)) continue;
                    // The copy is made in pathtemp under the database's own name and deleted once
                    // uploaded.
                    string copy = pathtemp + db;
                    await Task.Run(() =>
                    {
                        // a consistent copy of the database (its WAL included), then put in place
                        using (SQLiteConnection src = new SQLiteConnection("Data Source=" + dbdir + db))
                        using (SQLiteConnection dst = new SQLiteConnection("Data Source=" + copy))
                        {
                            src.Open();
                            dst.Open();
                            // The SQLite online backup copies all pages (-1) of the main database
                            // into the copy in one step, so the source can stay open elsewhere
                            // while it runs.
                            src.BackupDatabase(dst, "main", "main", -1, null, 0);
                        }
                        // Clearing the pools closes pooled handles on the copy so it can be
                        // uploaded and deleted.
                        SQLiteConnection.ClearAllPools();
                        // The uploaded name is serial number, stamp and database name joined by
                        // hyphens.
                        loc.Put(copy, sn + "-" + stamp + "-" + db);
                        File.Delete(copy);
                    });
                    // done lists only the databases that finished; an exception ends the loop, so
                    // later databases are not copied and the success message is not shown.
                    done += db + "\n";
                }
                _ = DialogManager.ShowMessageAsync(this, title, Localization.getString("success") + ":\n" + done);
            }
            catch (Exception ex)
            {
                // The error goes to the debug log with the mode, and the user sees the
                // update-location error with the exception text.
                WriteDebug("OnBackupDB(" + mode + "): " + ex.Message + "\n");
                _ = DialogManager.ShowMessageAsync(this, Localization.getString("Error"), Localization.getString("CantAccessUpdateFolder") + " " + sURL + ".\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Write Model Files from Server to Database
        /// </summary>
        private async Task OnNetworkAsync()
        {
            // While myStop is visible the dialog is not shown at all.
            if (myStop.Visibility == Visibility.Visible) return;

            BtnInfo.Background = BtnOptions.Background;

            string title = "BlueScan - " + BtnNetInfo.Content;
            string outt = Localization.getString("EitherUpdateModels");
            if (myURL.Text.Length == 0)
                outt = outt + "\n\n" + Localization.getString("URLLocationEmpty") + ". "
                    + Localization.getString("FactoryDefaultURL");
            else
                outt = outt + "\n\n" + Localization.getString("URLaddress") + " " +
                    myURL.Text + " " + Localization.getString("configured") + ".";
            // Three buttons map to the three results handled below: affirmative for the model
            // update, first auxiliary for the backup, negative for close.
            var mySettings = new MetroDialogSettings
            {
                NegativeButtonText = Localization.getString("Close"),
                AffirmativeButtonText = Localization.getString("ManualModelUpdate"),
                FirstAuxiliaryButtonText = Localization.getString("ManualBackupDatabases"),
            };

            var res = await DialogManager.ShowMessageAsync(this, title, outt,
                MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, mySettings);
            if (res == MessageDialogResult.Affirmative)
            {
                // Neither branch runs unless flag_SaBiNA or checkURL is set; otherwise only a
                // message is shown.
                if ((flag_SaBiNA) || (checkURL)) // only, if "Update models" or "SaBiNA" activated
                {
                    if (flag_SaBiNA)
                    {
                        // Waits in one-second steps until ReadSaBiNA clears busy_reading; the
                        // UI thread stays free to run ReadSaBiNA's completion.
                        busy_reading = true;
                        // This first pause blocks the UI thread for a whole second, unlike the
                        // Task.Delay loop below, which yields.
                        System.Threading.Thread.Sleep(1000);
                        ReadSaBiNA();
                        while (busy_reading)
                        {
                            await Task.Delay(1000);
                        }
                    }
                    /// import new
                    if (checkURL)
                    {
                        // um.running is set before the call; OnUpdateModels clears it on each
                        // early exit, while a shown grid keeps it set until OK or Cancel.
                        um.running = true;
                        // OnUpdateModels is async void, so this call returns at its first await
                        // and the handler does not wait for the fetch.
                        OnUpdateModels(-2);
                    }
                }
                else DialogManager.ShowMessageAsync(this, title, "Model update not configured in options.");
            }
            else if (res == MessageDialogResult.FirstAuxiliary)
            {
                // The backup runs only when backURL is set; its mode -1 appears in the debug log
                // if it fails.
                if (backURL) OnBackupDB(-1);
                else DialogManager.ShowMessageAsync(this, title, "Backup of databases not configured in options.");
            }
        }
        /// <summary>
        /// Checks for automatic software update after startup
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AutoUpdateFkt(object sender, RoutedEventArgs e)
        {
            // Only -1 (no newer version) gives a message here; error cases are reported inside the
            // check when called with 0.
            int u = AutoUpdateFkt(0);
            if (u == -1)
            {
                DialogManager.ShowMessageAsync(this, Localization.getString("Info"), Localization.getString("NoUpdatesAvailable"));
            }
        }

        /// <summary>
        /// Checks for automatic software update after startup (Function)
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        private int AutoUpdateFkt(int o)
        {
            // Expert mode compares all four version parts and downloads the exact server version;
            // otherwise only major and minor are compared.
            int t = 0;
            if (Expert) t = AutoUpdateFktExpert(o);
            else t = AutoUpdateFktUser(o);
            return t;

        }

        private int AutoUpdateFktUser(int o)
        {
            // In DEMO mode the check reports "no update" without reading any manifest. The
            // argument o controls the rest: 0 shows errors and runs the download, 2 only stores
            // the local version, any other value checks without dialogs or download.
            if (DEMO) return -1;
            else
            {
                string thisprog = "";
                string thatprog = "";
                // The local manifest path is the executable path with ".exe" replaced by
                // ".application"; this read is outside the try, so a missing manifest throws to
                // the caller.
                XmlTextReader reader = new XmlTextReader(Process.GetCurrentProcess().MainModule.FileName.Replace(".exe", ".application"));

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element: // The node is an element.
                            // The version of assemblyIdentity becomes thisprog and the
                            // deploymentProvider codebase becomes the field url; when an element
                            // occurs more than once, the last value read wins.
                            if (reader.Name == "assemblyIdentity")
                                while (reader.MoveToNextAttribute())
                                    if (reader.Name == "version")
                                    {
                                        thisprog = reader.Value;
                                    }
                            if (reader.Name == "deploymentProvider")
                                while (reader.MoveToNextAttribute())
                                    if (reader.Name == "codebase")
                                    {
                                        url = reader.Value;
                                    }

                            break;
                        case XmlNodeType.EndElement:

                            break;
                    }
                }
                reader.Close();

                // With o == 2 only the running version is stored in version and the server is not
                // contacted.
                if (o == 2)
                {
                    version = thisprog;
                    return 0;
                }

                try
                {
                    // The download folder segment of url is rewritten from the running version:
                    // major 1 with minor 10 to 12 gets one folder, a major starting with "20"
                    // another, and other versions keep the codebase unchanged.
                    string[] thisa = thisprog.Split('.');
                    if ((thisa[0] == "1") && ((thisa[1] == "10") || (thisa[1] == "11") || (thisa[1] == "12")))
                        url = url.Replace("downloads/LORVAREN_Scanner/", "downloads/LORVAREN_Scanner 2/");
                    else if (thisa[0].StartsWith("20"))
                        url = url.Replace("downloads/LORVAREN_Scanner 2/", "downloads/LORVAREN_Scanner 2025/").Replace("downloads/LORVAREN_Scanner/", "downloads/LORVAREN_Scanner 2025/");



                    // The server manifest is only read during Read calls below; a network or XML
                    // error there throws into the catch, which returns 0.
                    reader = new XmlTextReader(url);
                    if (reader == null)
                    {
                        if (o == 0)
                        {
                            DialogManager.ShowMessageAsync(this, Localization.getString("Error"),
                                Localization.getString("CantAccessUpdateFolder") + " " + url + " " + Localization.getString("SeemsBroken") + ".");
                        }
                        return -2;
                    }
                    // DTDs in the server manifest are ignored instead of processed.
                    reader.DtdProcessing = DtdProcessing.Ignore;

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.

                                if (reader.Name == "assemblyIdentity")
                                    while (reader.MoveToNextAttribute())
                                        if (reader.Name == "version")
                                        {
                                            thatprog = reader.Value;
                                        }

                                break;
                            case XmlNodeType.EndElement:

                                break;
                        }
                    }
                    reader.Close();

                    // A server version with fewer than two parts makes the indexing below throw,
                    // which also ends in the catch and returns 0.
                    string[] thata = thatprog.Split('.');
                    bool update = false;
                    // Only major and minor are compared, major first, so 1.12 against 2.0 counts
                    // as an update but 2.0 against 1.5 does not. Parts above short.MaxValue throw.
                    for (int u = 0; u < 2; u++)
                    {
                        if (short.Parse(thisa[u]) != short.Parse(thata[u]))
                        {
                            update = short.Parse(thisa[u]) < short.Parse(thata[u]);
                            break;
                        }
                    }
                    if (update)
                    {

                        if (o == 0)
                        {
                            using (var client = new WebClient())
                            {
                                // Revision.txt is taken from the manifest's folder and saved under
                                // the relative name Revision.txt in the current working directory.
                                url = url.Substring(0, url.LastIndexOf("/")) + "/Revision.txt";
                                client.DownloadFile(new Uri(url), @"Revision.txt");
                            }

                            // The last version part is replaced with 0, so server version
                            // 2025.1.3.7 selects the folder "LORVAREN Scanner_2025_1_3_0".
                            string url1 = thatprog.Replace('.', '_');
                            // Cutting at the last underscore drops the final part before "_0" is
                            // appended.
                            url1 = url1.Substring(0, url1.LastIndexOf('_'));
                            url1 = url1 + "_0";
                            url = url.Substring(0, url.LastIndexOf("/")) + "/Application files/LORVAREN Scanner_" + url1 + "/LORVAREN Scanner.exe";

                            // Settings are written before the download dialog opens.
                            WriteINI();
                            // The downloader gets the folder of the executable, both versions and
                            // the debug log path; Start runs before ShowDialog, which blocks here
                            // until the dialog closes.
                            FileDownloader fileDownloader = new FileDownloader(url.Substring(0, url.LastIndexOf("/")));
                            fileDownloader.thisversion = thisprog;
                            fileDownloader.thatversion = url1.Replace('_', '.');
                            fileDownloader.running = true;
                            fileDownloader.debuglogwrite = debuglog;
                            fileDownloader.Start();
                            fileDownloader.WindowTitleBrush = this.Resources["myDefault"] as SolidColorBrush;
                            fileDownloader.ShowDialog();
                        }
                        // BtnUpInfo is hidden whenever a newer version is found, also for calls
                        // that do not download.
                        BtnUpInfo.Visibility = Visibility.Hidden;
                        return 1;// true;
                    }
                    else return -1;// false;
                }
                catch (Exception e)
                {
                    // Errors are shown only when o is 0; every failure in the try returns 0.
                    if (o == 0)
                    {
                        DialogManager.ShowMessageAsync(this, Localization.getString("Error"),
                            Localization.getString("CantAccessUpdateFolder2") + " \r\n" + e.Message + ".");
                    }
                    return 0;// false;
                }
            }
        }

        /// <summary>
        /// Same flow as AutoUpdateFktUser, but url is reset first, only a major starting with "20"
        /// changes the folder segment, and all four version parts decide.
        /// </summary>
        private int AutoUpdateFktExpert(int o)
        {
            if (DEMO) return -1;
            else
            {
                // Clearing url first means a manifest without a deploymentProvider codebase leaves
                // it empty instead of keeping an older value.
                url = "";
                string thisprog = "";
                string thatprog = "";
                XmlTextReader reader = new XmlTextReader(Process.GetCurrentProcess().MainModule.FileName.Replace(".exe", ".application"));

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element: // The node is an element.
                            if (reader.Name == "assemblyIdentity")
                                while (reader.MoveToNextAttribute())
                                    if (reader.Name == "version")
                                    {
                                        thisprog = reader.Value;
                                    }
                            if (reader.Name == "deploymentProvider")
                                while (reader.MoveToNextAttribute())
                                    if (reader.Name == "codebase")
                                    {
                                        url = reader.Value;
                                    }

                            break;
                        case XmlNodeType.EndElement:

                            break;
                    }
                }
                reader.Close();

                if (o == 2)
                {
                    version = thisprog;
                    return 0;
                }

                try
                {
                    string[] thisa = thisprog.Split('.');
                    if ((thisa[0] == "1") && ((thisa[1] == "10") || (thisa[1] == "11") || (thisa[1] == "12")))
                        url = url.Replace("downloads/LORVAREN_Scanner/", "downloads/LORVAREN_Scanner 2/");
                    else if ((thisa[0].StartsWith("20")) || ((thisa[0] == "1") && ((thisa[1] == "10") || (thisa[1] == "11") || (thisa[1] == "12"))))
                        url = url.Replace("downloads/LORVAREN_Scanner/", "downloads/LORVAREN_Scanner 2025/");

                    // A failure while reading the server manifest, including an empty url, ends in
                    // the catch and returns 0.
                    reader = new XmlTextReader(url);
                    if (reader == null)
                    {
                        if (o == 0)
                        {
                            DialogManager.ShowMessageAsync(this, Localization.getString("Error"),
                                Localization.getString("CantAccessUpdateFolder") + " " + url + " " + Localization.getString("SeemsBroken") + ".");
                        }
                        return -2;

                    }
                    reader.DtdProcessing = DtdProcessing.Ignore;

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.

                                if (reader.Name == "assemblyIdentity")
                                    while (reader.MoveToNextAttribute())
                                        if (reader.Name == "version")
                                        {
                                            thatprog = reader.Value;
                                        }

                                break;
                            case XmlNodeType.EndElement:

                                break;
                        }
                    }
                    reader.Close();

                    string[] thata = thatprog.Split('.');
                    bool update = false;
                    // All four parts are compared in order, so the manifest versions must have
                    // at least four parts.
                    for (int u = 0; u < 4; u++)
                    {
                        if (short.Parse(thisa[u]) != short.Parse(thata[u]))
                        {
                            update = short.Parse(thisa[u]) < short.Parse(thata[u]);
                            break;
                        }
                    }
                    if (update)
                    {

                        if (o == 0)
                        {
                            using (var client = new WebClient())
                            {
                                url = url.Substring(0, url.LastIndexOf("/")) + "/Revision.txt";
                                client.DownloadFile(new Uri(url), @"Revision.txt");
                            }
                            url = url.Substring(0, url.LastIndexOf("/")) + "/Application files/LORVAREN Scanner_" + thatprog.Replace('.', '_') + "/LORVAREN Scanner.exe";
                            WriteINI();
                            FileDownloader fileDownloader = new FileDownloader(url.Substring(0, url.LastIndexOf("/")));
                            fileDownloader.thisversion = thisprog;
                            fileDownloader.thatversion = thatprog;
                            fileDownloader.running = true;
                            fileDownloader.debuglogwrite = debuglog;
                            fileDownloader.Start();
                            fileDownloader.WindowTitleBrush = this.Resources["myDefault"] as SolidColorBrush;
                            fileDownloader.ShowDialog();
                        }
                        BtnUpInfo.Visibility = Visibility.Hidden;
                        return 1;// true;
                    }
                    else return -1;// false;
                }
                catch (Exception e)
                {
                    if (o == 0)
                    {
                        DialogManager.ShowMessageAsync(this, Localization.getString("Error"),
                            Localization.getString("CantAccessUpdateFolder2") + " \r\n" + e.Message + ".");
                    }
                    return 0;// false;
                }
            }
        }
        /// <summary>
        /// Copies Machine Code to Clipboard
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCopyMC(object sender, RoutedEventArgs e)
        {
            // The text copied is a fixed label line followed by the contents of myMachineCode.
            ClipboardSetText("Machinecode: \r\n" + myMachineCode.Text);

        }
        /// <summary>
        /// Checks the write permissions to a folder
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public static bool CheckFolderPermissions(string directoryPath)
        {
            try
            {
                // A file with a random name is created with a one-byte buffer and DeleteOnClose,
                // so it is removed as soon as the using block disposes it.
                using (File.Create(Path.Combine(directoryPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                { }
                return true;
            }
            catch (Exception e)
            {
                string em = e.Message;
                // Any exception, such as denied access or a missing folder, is treated as no write
                // permission.
                return false;
            }
        }
        /// <summary>
        /// Debugging
        /// </summary>
        /// <param name="content"></param>
        /// <param name="target"></param>
        private void WriteDebug(string content, int target = 0)
        {
            // target picks the log file: 0 debuglog, 1 and 2 debuglogwrite, 22 debuglogread, 4 an
            // intensities CSV named from filepath and filename, 31 rlog; any other value writes
            // only the timestamp to debuglog.
            string f = debuglog;
            if (target == 0)
            {
            }
            else if (target == 1)
            {
                f = debuglogwrite;
            }
            else if (target == 2)
            {
                f = debuglogwrite;
            }
            else if (target == 22)
            {
                f = debuglogread;
            }
            else if (target == 4)
            {
                f = filepath + "\\" + filename + "-intensities.csv";
            }
            else if (target == 31)
            {
                f = rlog;
            }
            DateTime localDate = DateTime.Now;
            if (File.Exists(f))
            {
                // A log over 10,000,000 bytes is renamed with a time stamp and ".txt" appended,
                // and the write below starts a new file.
                if (new FileInfo(f).Length > 10000000)
                    File.Move(f, f + "." + string.Format("{0:yyyyMMdd-HHmmss}", localDate) + ".txt");
            }
            try
            {
                // Entries are appended in code page 1252, so characters outside it are replaced
                // when written.
                StreamWriter sw = new StreamWriter(f, true, Encoding.GetEncoding(1252));
                // Every entry starts with the marker "--yyyyMMdd-HHmmss--" before the content.
                sw.Write("--" + string.Format("{0:yyyyMMdd-HHmmss}", localDate) + "--");
                // Targets 0 and 1 are written as "send:" and target 2 as "read:"; target 1 adds a
                // newline only if the content lacks one, and content ending in "OK.\r\n" gets one
                // extra line break.
                if (target == 0) sw.Write("send: " + content);
                else if ((target == 1) && (content.EndsWith("\n"))) sw.Write("send: " + content);
                else if (target == 1) sw.Write("send: " + content + "\n");
                else if ((target == 2) && (content.EndsWith("OK.\r\n"))) sw.Write("read: " + content + "\r\n");
                else if ((target == 2) && (content.EndsWith("\n"))) sw.Write("read: " + content);
                else if (target == 2) sw.Write("read: " + content + "\r\n");
                else if (target == 4) sw.Write(content + "\r\n");
                else if (target == 22) sw.Write(content + "\r\n");
                else if (target == 31) sw.Write(content + "\r\n");//rlog

                sw.Flush();
                sw.Close();

                // The 100 ms pause after every write blocks the calling thread, which is the UI
                // thread when called from handlers.
                Thread.Sleep(100);
            }
            catch (Exception e1) { string em = e1.Message; Thread.Sleep(1000); 
                StreamWriter sw = new StreamWriter(f, true, Encoding.GetEncoding(1252));
                sw.Write("--" + string.Format("{0:yyyyMMdd-HHmmss}", localDate) + "--");
                if (target == 0) sw.Write("send: " + content);
                else if ((target == 1) && (content.EndsWith("\n"))) sw.Write("send: " + content);
                else if (target == 1) sw.Write("send: " + content + "\n");
                else if ((target == 2) && (content.EndsWith("OK.\r\n"))) sw.Write("read: " + content + "\r\n");
                else if ((target == 2) && (content.EndsWith("\n"))) sw.Write("read: " + content);
                else if (target == 2) sw.Write("read: " + content + "\r\n");
                else if (target == 22) sw.Write(content + "\r\n");

                sw.Flush();
                sw.Close();

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Clipboard SetText with Thread
        /// </summary>
        /// <param name="sin"></param>
        public static async void ClipboardSetText(String sin)
        {
            // The clipboard is cleared on the calling thread, and the text is set on a new STA
            // thread because the clipboard requires a single-threaded apartment.
            Clipboard.Clear();
            Thread t = new Thread(() =>
            {
                try
                {
                    Clipboard.SetText(sin);
                }
                catch (Exception e)
                {
                    string m = e.Message;
                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Join blocks the caller until the text is set or the error swallowed inside the
            // thread.
            t.Join();
            await Task.Run(() => { });
        }



        /// <summary>
        /// Finds a control within a dependency object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent"></param>
        /// <param name="childName"></param>
        /// <returns></returns>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            // Depth-first search of the visual tree: the first element of type T whose Name equals
            // childName, or the first T at all when childName is empty; null when parent is null
            // or nothing matches.
            if (parent == null)
            {
                return null;
            }

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                T childType = child as T;
                // Elements of another type are searched into, so a match can sit at any depth
                // below them.
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    // A T whose name differs is searched into as well, so a named T nested in
                    // another T is still found.
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                    else
                    {
                        // recursively drill down the tree
                        foundChild = FindChild<T>(child, childName);

                        // If the child is found, break so we do not overwrite the found child. 
                        if (foundChild != null) break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    // Without a name to match, the first T met in this order is returned, even if
                    // a nearer one lies in a later branch.
                    break;
                }
            }

            return foundChild;
        }

        /// <summary>
        /// Warning Popup
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private Task OnWarning(string msg)
        {
            string title = Localization.getString("Warning");
            // The localized title is passed on, and the returned task finishes when the dialog
            // closes, so callers can await it.
            return OnInformation(title, msg);
        }

        /// <summary>
        /// Error Popup
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private Task OnError(string msg)
        {
            string title = Localization.getString("Error");
            // Same as OnWarning with the error title; the dialog task is returned so callers can
            // wait for it.
            return OnInformation(title, msg);
        }

        /// <summary>
        /// Information Popup
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private Task OnInformation(string msg)
        {
            // The one-argument form uses the localized "Information" title.
            string title = Localization.getString("Information");
            return OnInformation(title, msg);
        }

        /// <summary>
        /// Information Popup
        /// </summary>
        /// <param name="title"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private Task OnInformation(string title, string msg)
        {
            // The dialog is shown over this window, and the returned task ends when the user
            // closes it.
            return DialogManager.ShowMessageAsync(this, title, msg);
        }


    }
}
