/*
 * Loads and saves the window's settings and gathers product definitions from a remote read.
 * ReadINI2 scans Version.ini for keywords and sets flags. ReadINI and WriteINI use the names in
 * iniSettings to find MainWindow fields by reflection, so that one list drives both reading and
 * writing of "name = value" lines, plus a separate LicenseCode line tied to myLicenseCode.
 * ReadSaBiNA starts reads through the static SaBiNA class and polls its fields on a
 * BackgroundWorker for about 50 seconds. It then parses the returned XML into CalModel objects
 * that are added to or merged into calModels and stored with Save2DB, while busy_reading marks the
 * read as running.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace Scanner {
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Reads Version.ini from the working directory, because the path is relative. The flags
        /// are only ever set to true, never cleared, so a flag set earlier stays set. A missing
        /// file or any read error leaves the flags unchanged, and the exception is swallowed.
        /// </summary>
        private async void ReadINI2()
        {
            try
            {
                string inifile = ".\\Version.ini";

                if (File.Exists(inifile))
                {
                    StreamReader sr = new StreamReader(inifile);
                    string inline = "";
                    while (!sr.EndOfStream)
                    {
                        inline = sr.ReadLine();
                        // The order of the tests matters: "gaia2" is tested before "gaia" because
                        // a line containing "gaia2" also contains "gaia". A line "Gaia2 unit" sets
                        // only flag_gaia2. Each line sets at most one flag, and "bluesun" and
                        // "bss" both set flag_bss.
                        if (inline.ToLower().Contains("gaia2"))
                            flag_gaia2 = true;
                        else if (inline.ToLower().Contains("gaia"))
                            flag_gaia = true;
                        else if (inline.ToLower().Contains("randr"))
                            flag_randr = true;
                        else if (inline.ToLower().Contains("bluesun"))
                            flag_bss = true;
                        else if (inline.ToLower().Contains("bss"))
                            flag_bss = true;
                    }
                    sr.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The settings kept in Scanner.ini, one "name = value" line each, named as the fields that hold them.
        /// </summary>
        static readonly string[] iniSettings = {
            "language", "password", "sn", "IPv4", "QRIP", "Mode", "Repeats", "Increment", "inc_position", "SC", "ss", "rs", "bgtimer",
            "data_res", "swi", "detChange", "ssw", "sew", "twm", "ISImode", "PRDmode", "Expert", "DEMO", "extrange", "extrange2", "flag_nuseed",
            "flag_isiscan", "flag_LanneTia", "flag_LanneTiaAG", "StandAlone", "Demo", "debug", "debug2",
            "b_SaveSpectra", "b_DetailedLOCALOutput", "filetype", "deffilepath", "deffilename", "nfed", "astf", "SNDRecall", "preScan",
            "SampleFields", "ABS_infolder", "ABS_outfolder", "ABS_archivefolder", "OutFormat", "PrintOutFormat", "Printer", "i_printing",
            "csvinseparator", "csvseparator", "CSVOutName", "UsePPP", "PPprogram", "ReporterPath", "hideReporter", "ITGNIR_window",
            "DontArchive", "tex_out_flag", "rtf_out_flag", "bias_adjustment_flag", "flag_average", "zeroing", "HistoryDisplay",
            "HLimit", "nHLimit", "HDecimals", "diag_repeats", "diag_ss", "diag_res", "diag_select", "diag_add_cc", "daysToDiagnostic",
            "lastDiagnostics", "force_stopp", "sEmail", "sServer", "sPassword", "sPort", "sendSpectra", "backURL", "backURLResults",
            "backupEach", "checkURL", "forceCheckURL", "sURL", "sURLUser", "sURLPassword", "sURLPort", "sURLKeyFile", "SNetworkName",
            "flag_SaBiNA", "flag_SaBiNA1", "AutoUpdate", "useOPC", "useModbus", "useRTDServer", "useMQTTServer", "report2excel",
            "ffm", "ffm_close", "ffm_stay", "tab_visibility", "colorblind", "lastModel",
            // addresses and ports of the outputs and inputs (MainWindow.Services.cs)
            "MBIP", "MBPort", "RTDAddress", "MQTTPort", "HTTPPort", "useHTTPServer", "QRPort", "pathreports", "ssEmail",
            // the instrument link (MainWindow.xaml.cs InitInstrument)
            "IPPort", "LanneTiaPort", "LanneTiaSmooth", "LanneTiaInterpolation",
            // the diagnostics report folder (MainWindow.Diagnostics.cs)
            "diag_share", "scm",
            // OPC (MainWindow.Opc.cs)
            "OPCserver", "OPCprogram" };

        /// <summary>
        /// Reads pathini\Scanner.ini into the settings. A first start without the file keeps the defaults set before.
        /// The saved licence code is shown in the options.
        /// </summary>
        private void ReadINI()
        {
            // The file name is appended to pathini directly, so pathini must already end with a
            // path separator.
            string inifile = pathini + "Scanner.ini";
            // Returning here also skips the filepath assignment below, so filepath keeps its
            // earlier value.
            if (!File.Exists(inifile)) return;
            string lic = "";
            foreach (string line in File.ReadAllLines(inifile, System.Text.Encoding.UTF8))
            {
                // The line is split at the first " = ", spaces included. "Mode = 2" gives the name
                // "Mode" and the value "2". A later " = " stays inside the value. When eq < 1, the
                // line has no separator or an empty name and is ignored.
                int eq = line.IndexOf(" = ");
                if (eq < 1) continue;
                string name = line.Substring(0, eq);
                string value = line.Substring(eq + 3);
                // LicenseCode is not a field and is only collected here. For it and for every
                // setting, a later duplicate line overwrites an earlier one.
                if (name == "LicenseCode") { lic = value; continue; }
                // Only names in iniSettings are applied, so other field names in the file are
                // ignored.
                if (Array.IndexOf(iniSettings, name) < 0) continue;
                // The lookup is case-sensitive and covers public and non-public instance fields. A
                // listed name without a matching field is skipped here and in WriteINI.
                System.Reflection.FieldInfo fi = typeof(MainWindow).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                if (fi == null) continue;
                try
                {
                    // A string[] field is stored joined with ';'. "a;b" becomes {"a","b"}, and an
                    // empty value becomes null rather than an array holding one empty string.
                    // Other types are converted with the invariant culture, so "0.5" parses the
                    // same under any system locale.
                    if (fi.FieldType == typeof(string[])) fi.SetValue(this, value.Length > 0 ? value.Split(';') : null);
                    else fi.SetValue(this, Convert.ChangeType(value, fi.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                }
                catch (Exception ex) { WriteDebug("ReadINI: " + line + ": " + ex.Message + "\n"); }
            }
            // filepath starts from the loaded default path each time the settings are read.
            filepath = deffilepath;
            // An empty saved code leaves the text box as it is.
            if (lic.Length > 0) myLicenseCode.Text = lic;
        }

        /// <summary>
        /// Writes the settings to pathini\Scanner.ini (read back by ReadINI).
        /// </summary>
        private void WriteINI()
        {
            try
            {
                // The stream is opened with append set to false, so the file is overwritten, and
                // it uses the same UTF-8 encoding that ReadINI reads with. The overload takes
                // ownership of the writer and disposes it.
                WriteINI(new StreamWriter(pathini + "Scanner.ini", false, System.Text.Encoding.UTF8));
            }
            catch (Exception ex)
            {
                // Catches failures both in opening the file and in the writing done by the
                // overload. The dialog is not awaited, so WriteINI returns at once.
                DialogManager.ShowMessageAsync(this, Localization.getString("Error"), ex.Message);
            }
        }

        /// <summary>
        /// Writes the settings as "name = value" lines to sw and closes it.
        /// </summary>
        private void WriteINI(StreamWriter sw)
        {
            // The using block disposes sw even if a write throws, so whatever lines were already
            // written are flushed to the file.
            using (sw)
            {
                foreach (string name in iniSettings)
                {
                    System.Reflection.FieldInfo fi = typeof(MainWindow).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    if (fi == null) continue;
                    object v = fi.GetValue(this);
                    // A null string[] fails the type test, and Convert.ToString turns null into an
                    // empty string, which ReadINI reads back as null again. Numbers use the
                    // invariant culture, so 1.5 is written as "1.5".
                    string value = v is string[] a ? string.Join(";", a) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                    sw.WriteLine(name + " = " + value);
                }
                // The licence code is written last, outside the iniSettings loop, matching its
                // special handling in ReadINI.
                sw.WriteLine("LicenseCode = " + myLicenseCode.Text);
            }
        }

        /// <summary>
        /// Runs the remote read in the background and returns at once. The results are applied
        /// later in RunWorkerCompleted, which clears busy_reading when it finishes.
        /// </summary>
        private void ReadSaBiNA()
        {
            try
            {
                // A serial number shorter than 3 characters returns before busy_reading is set.
                if (sn.Length < 3) return;
                busy_reading = true;

                BackgroundWorker bwsa = new BackgroundWorker();
                // The static SaBiNA fields are reset so that the polling loop does not act on a
                // previous read's time or reply.
                SaBiNA.SaBiNA.time = 0;
                SaBiNA.SaBiNA.read = "";
                SaBiNA.SaBiNA.sn = sn;
                SaBiNA.SaBiNA.network = SNetworkName;
                // Without a network name, a warning is shown and busy_reading is cleared. The
                // static fields have already been reset at this point.
                if (SNetworkName.Length == 0)
                {
                    DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("TheNetworkNameSpecified"));
                    busy_reading = false;
                    return;
                }

                bwsa.WorkerReportsProgress = true;
                int time = 0;

                // bws0 is handed to BackgroundReadModels and cancelled in the completion handler,
                // so its lifetime is bounded by this read.
                BackgroundWorker bws0 = new BackgroundWorker();
                bws0.WorkerSupportsCancellation = true;
                SaBiNA.SaBiNA.BackgroundReadModels(bws0);

                bwsa.DoWork += (o, args1) =>
                {
                    // ReadModelsAsync is started without awaiting it, and the loop below watches
                    // the static fields instead.
                    Task.Run(() => SaBiNA.SaBiNA.ReadModelsAsync());

                    // Polls once a second and stops when the local counter or SaBiNA.time reaches
                    // 50. With no error and SaBiNA.time staying 0, the loop runs 50 times, about
                    // 50 seconds. An error message sets both counters to 100, so the loop exits
                    // after one more sleep.
                    do
                    {
                        if (SaBiNA.SaBiNA.errormessage.Length > 0)
                        {
                            SaBiNA.SaBiNA.time = 100;
                            time = 100;
                        }
                        time++;
                        Thread.Sleep(1000);
                        // The progress value is unused; each report only triggers the log line in
                        // ProgressChanged.
                        bwsa.ReportProgress(0);
                    }
                    while (time < 50 && SaBiNA.SaBiNA.time < 50);

                };
                bwsa.ProgressChanged += (o, args1) =>
                {
                    // Logs the local counter and the SaBiNA time, running and status fields for
                    // each poll.
                    Console.Out.WriteLine(time.ToString() + " " + SaBiNA.SaBiNA.time.ToString() + " " + SaBiNA.SaBiNA.running.ToString() + " " + SaBiNA.SaBiNA.status);
                };

                bwsa.RunWorkerCompleted += (o, e) =>
                {
                    bws0.CancelAsync();
                    // Nothing is parsed after an error or an empty reply; a timeout with no reply
                    // just logs the empty error message.
                    if (SaBiNA.SaBiNA.errormessage.Length > 0 || string.IsNullOrEmpty(SaBiNA.SaBiNA.read))
                        Console.Out.WriteLine(SaBiNA.SaBiNA.errormessage);
                    else
                    {
                        System.Console.Out.WriteLine(SaBiNA.SaBiNA.read);

                        XmlDocument xdoc = new System.Xml.XmlDocument();
                        // Setting the resolver to null stops LoadXml from fetching external DTDs
                        // or entities referenced by the reply.
                        xdoc.XmlResolver = null;
                        xdoc.LoadXml(SaBiNA.SaBiNA.read);

                        // Expected shape: root, then groups, then subnodes. Only subnodes named
                        // "getbiasdata" produce models, one per child element. That child's name
                        // without its first character is the product code, and its "name"
                        // attribute is the model name, so <x123 name="A"> gives the code "123".
                        foreach (XmlNode node in xdoc.DocumentElement.ChildNodes)
                        {
                            Console.Out.WriteLine(node.Name);
                            foreach (XmlNode subnode in node.ChildNodes)
                            {
                                Console.Out.WriteLine("    " + subnode.Name);
                                foreach (XmlNode items in subnode.ChildNodes)
                                {
                                    if (subnode.Name.ToString() == "getbiasdata")
                                    {
                                        System.Console.Out.WriteLine("        " + items.Name.Substring(1) + " " + items.Attributes["name"].InnerText);
                                        Console.Out.Write("        :");
                                        // Each model gets one ModelFile whose FileName "SaBiNA"
                                        // marks where it came from; the FileName test further down
                                        // relies on this marker.
                                        CalModel calmodel = new CalModel();
                                        calmodel.Name = items.Attributes["name"].InnerText;
                                        calmodel.ModelFiles.Add(new ModelFile("", "", "", "", false, ""));
                                        calmodel.ModelFiles[0].Code = items.Name.Substring(1);
                                        calmodel.ModelFiles[0].FileName = "SaBiNA";
                                        calmodel.ModelFiles[0].PathName = "";
                                        calmodel.ModelFiles[0].STDName = "";
                                        calmodel.ModelFiles[0].CC = false;
                                        calmodel.IntelliScan = false;
                                        calmodel.RMS = false;
                                        calmodel.Limit = 1.0;
                                        // twm selects ForceLC 1 and SS 58, otherwise ForceLC 0 and
                                        // SS 12. RS is 4 either way.
                                        if (twm)
                                        {
                                            calmodel.ForceLC = 1;
                                            calmodel.RS = 4;
                                            calmodel.SS = 58;
                                        }
                                        else
                                        {
                                            calmodel.ForceLC = 0;
                                            calmodel.RS = 4;
                                            calmodel.SS = 12;
                                        }
                                        calmodel.PSO = 0;
                                        calmodel.PSOText = "";
                                        calmodel.ModelFiles[0].PSOFolder = "";
                                        calmodel.PSSN = 0;
                                        calmodel.PSSNText = "";
                                        calmodel.PSSNInc = 0;
                                        calmodel.PSSNsn = "";
                                        calmodel.Created = System.DateTime.Now;
                                        calmodel.Group = "";
                                        string udfs = "";
                                        // Splitting an empty string yields an array with one empty
                                        // element, not an empty array.
                                        calmodel.PSUDFs = udfs.Split(';');
                                        int p = 0;
                                        // Children whose name after the first character is "h" or
                                        // "nh" are skipped. The rest become constituents with bias
                                        // 0, slope 1 and positions counted from 1, so _h, _fat,
                                        // _nh, _prot give fat at 1 and prot at 2.
                                        foreach (XmlNode attr in items.ChildNodes)
                                        {
                                            if (attr.Name.Substring(1) != "h" && attr.Name.Substring(1) != "nh")
                                            {
                                                Console.Out.Write("  " + attr.Name.Substring(1));
                                                p++;
                                                Const cs = new Const();
                                                cs.Constituent = attr.Name.Substring(1);
                                                cs.Bias = 0.0f;
                                                cs.Slope = 1.0f;
                                                cs.Name = attr.Name.Substring(1);
                                                cs.Unit = "%";
                                                cs.Display = true;
                                                cs.Decimals = 2;
                                                cs.Position = p;

                                                cs.Lal = 0;
                                                cs.Lwl = 0;
                                                cs.Uwl = 0;
                                                cs.Ual = 0;



                                                calmodel.ModelFiles[0].Constituents.Add(cs);


                                            }
                                        }
                                        Console.Out.Write("\n");

                                        // Finds the existing model with the same code in its first
                                        // ModelFile; with duplicates, the last index wins.
                                        int pos = -1;
                                        for (int i = 0; i < calModels.Count; i++)
                                        {
                                            CalModel cm = calModels[i];
                                            if (cm.ModelFiles[0].Code == calmodel.ModelFiles[0].Code)
                                                pos = i;
                                        }
                                        if (pos < 0)
                                        {
                                            // The add and save are queued on the dispatcher rather
                                            // than run inline.
                                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (System.Action)(() =>
                                            {
                                                calModels.Add(calmodel);
                                                Save2DB(calmodel, 0);
                                            }));
                                        }
                                        else
                                        {
                                            // The compare is case-insensitive. For an existing
                                            // product not marked as loaded by SaBiNA, the user is
                                            // asked, and "No" skips to the next item.
                                            if (calModels[pos].ModelFiles[0].FileName.ToLower() != "sabina")
                                            {
                                                MessageBoxResult mr = MessageBox.Show("The existing product with product code '" + calmodel.ModelFiles[0].Code + "' was not loaded from the SaBiNA server.\nShall the existing product be replaced?", Localization.getString("Warning"), MessageBoxButton.YesNo);
                                                if (mr == MessageBoxResult.No) continue;
                                                else
                                                {
                                                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (System.Action)(() =>
                                                    {
                                                        // The whole entry is replaced and saved with a
                                                        // different Save2DB argument than the add path.
                                                        calModels[pos] = calmodel;
                                                        Save2DB(calModels[pos], 21);
                                                    }));
                                                }
                                            }
                                            else
                                            {
                                                // Merges into a model that was already loaded this
                                                // way: only constituents whose name is absent are
                                                // appended, and existing ones are neither changed
                                                // nor removed. If the existing model has fat and the
                                                // reply has fat and prot, only prot is appended, and
                                                // then it is saved.
                                                bool save = false;
                                                for (int i = 0; i < calmodel.ModelFiles[0].Constituents.Count; i++)
                                                {
                                                    int pos1 = -1;
                                                    for (int c = 0; c < calModels[pos].ModelFiles[0].Constituents.Count; c++)
                                                    {
                                                        Const ctm = calModels[pos].ModelFiles[0].Constituents[c];
                                                        if (ctm.Constituent == calmodel.ModelFiles[0].Constituents[i].Constituent) pos1 = c;
                                                    }
                                                    if (pos1 < 0)
                                                    {
                                                        calModels[pos].ModelFiles[0].Constituents.Add(calmodel.ModelFiles[0].Constituents[i]);
                                                        save = true;
                                                    }
                                                }
                                                if (save) Save2DB(calModels[pos], 21);

                                            }

                                        }



                                    }
                                }
                            }
                        }


                    }
                    // Cleared after parsing, whether or not any data came back.
                    busy_reading = false;
                };

                bwsa.RunWorkerAsync();

            }
            catch (Exception ex)
            {
                // Only exceptions raised while setting up the read reach this block; the worker
                // handlers run after ReadSaBiNA has returned.
                DialogManager.ShowMessageAsync(this, Localization.getString("Error"), ex.Message.ToString() + "\n\n" + ex.StackTrace);
                busy_reading = false;
            }

        }
    }
}
