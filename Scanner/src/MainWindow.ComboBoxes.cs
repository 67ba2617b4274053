/*
 * Fills the main window's combo boxes and reacts to them, turning each selection into window
 * fields and into the layout of the settings panels. ComboBox_Loaded and ComboBox_SelectionChanged
 * are shared handlers that tell the boxes apart by comparing the sender with each named control.
 * Loaded builds each item list and restores the stored choice, and SelectionChanged writes the new
 * choice back to fields such as Mode, filetype, OutFormat, Printer and lastModel. Picking a
 * product in either model box, or typing its code, sets the shared model fields. The model
 * handlers then derive a sample name and a spectrum file name through CurrentProduct,
 * GetSampleName and GetSpectraFileName, and publish the product over OPC or MQTT when those are in
 * use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace Scanner
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Runs once per combo box as it loads and dispatches on the sender. Each branch sets
        /// ItemsSource and then selects the stored value. Setting a selection here can raise
        /// ComboBox_SelectionChanged at once, so that handler's side effects run before this method
        /// finishes.
        /// </summary>
        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            List<string> list = new List<string>();
            // The cast is unchecked, so the handler assumes it is only attached to ComboBox
            // controls.
            ComboBox myCB = sender as ComboBox;

            if (sender.Equals(this.myFileFormatBox))
            {
                // Outside ISI mode, entries 1 and 4 of the shared fileformat array are overwritten
                // with the localized "empty" text. The indices keep their positions, so filetype
                // values stay aligned with the list.
                if (!ISImode)
                    fileformat[1] = Localization.getString("empty");
                if (!ISImode)
                    fileformat[4] = Localization.getString("empty");
                myCB.ItemsSource = fileformat;
                myCB.SelectedIndex = filetype;
            }
            else if (sender.Equals(this.myMode))
            {
                // Builds one cbItem per mode, keeping the modes array order, so a mode's list
                // index equals its number in Mode. Unavailable modes are listed but disabled
                // rather than removed.
                List<cbItem> list1 = new List<cbItem>();
                cbItem c1;
                for (int i1 = 0; i1 < modes.Length; i1++)
                {
                    // When twm is set, modes 2, 3 and 4 are disabled by index. The other rules
                    // disable modes by name when their service or feature flag is off.
                    if (twm && i1 > 1 && i1 < 5)
                        c1 = new cbItem { Name = modes[i1], IsEnabled = false };
                    else if (modes[i1] == "OPC" && !OPCused)
                        c1 = new cbItem { Name = modes[i1], IsEnabled = false };
                    else if (modes[i1] == "MQTT" && !MQTTServerUsed)
                        c1 = new cbItem { Name = modes[i1], IsEnabled = false };
                    else if (modes[i1].StartsWith("ISIScan") && !flag_isiscan)
                        c1 = new cbItem { Name = modes[i1], IsEnabled = false };
                    else
                        c1 = new cbItem { Name = modes[i1], IsEnabled = true };
                    list1.Add(c1);
                }

                // Mode is copied before the source is replaced, because replacing ItemsSource can
                // raise SelectionChanged, whose handler writes the box's current index into Mode.
                int m1 = Mode;

                myCB.ItemsSource = list1;
                // A stored mode beyond the list, for example 12 with ten modes, falls back to mode
                // 0.
                if (Mode < modes.Length)
                    this.myMode.SelectedIndex = m1;
                else
                    this.myMode.SelectedIndex = 0;

                // Shows only the detail rows that belong to the selected mode and sets the group
                // height to match. These heights are each 30 above the base heights in
                // SelectionChanged, and the Expert flags are not consulted here.
                this.DCOG.Height = 420;

                if (this.myMode.SelectedIndex == 0)
                {
                    this.DCOr3.Height = new GridLength(30);
                    this.DCOr4.Height = new GridLength(0);
                    this.DCOr5.Height = new GridLength(0);
                    this.DCOr6.Height = new GridLength(0);
                    this.DCOr8.Height = new GridLength(30);
                    this.DCOr16.Height = new GridLength(0);
                    this.DCOG.Height = 390;
                }
                else if (this.myMode.SelectedIndex == 1 || this.myMode.SelectedIndex == 2)
                {
                    this.DCOr3.Height = new GridLength(0);
                    this.DCOr4.Height = new GridLength(30);
                    this.DCOr5.Height = new GridLength(30);
                    this.DCOr6.Height = new GridLength(0);
                    this.DCOr16.Height = new GridLength(0);
                    this.DCOG.Height = 390;
                }
                else if (this.myMode.SelectedIndex == 9)
                {
                    // Mode 9 is tested before the "> 5" branch below, so it gets its own single
                    // row instead of the layout with all rows hidden.
                    this.DCOr3.Height = new GridLength(0);
                    this.DCOr4.Height = new GridLength(0);
                    this.DCOr5.Height = new GridLength(0);
                    this.DCOr6.Height = new GridLength(0);
                    this.DCOr16.Height = new GridLength(30);
                    this.DCOG.Height = 360;
                }
                else if (this.myMode.SelectedIndex == 4 || this.myMode.SelectedIndex == 5)
                {
                    this.DCOr3.Height = new GridLength(0);
                    this.DCOr4.Height = new GridLength(0);
                    this.DCOr5.Height = new GridLength(0);
                    this.DCOr6.Height = new GridLength(30);
                    this.DCOr16.Height = new GridLength(0);
                    this.DCOG.Height = 360;
                }
                else if (this.myMode.SelectedIndex == 3 || this.myMode.SelectedIndex > 5)
                {
                    // Modes 3, 6, 7, 8 and any index above 9 hide every optional row.
                    this.DCOr3.Height = new GridLength(0);
                    this.DCOr4.Height = new GridLength(0);
                    this.DCOr5.Height = new GridLength(0);
                    this.DCOr6.Height = new GridLength(0);
                    this.DCOr16.Height = new GridLength(0);
                    this.DCOG.Height = 330;
                }
            }
            else if (sender.Equals(this.myLanguage))
                myCB.ItemsSource = langs;
            else if (sender.Equals(this.myIncPos))
            {
                // Index 0 means the increment applies to the first number of the sample name, and
                // index 1 means the last; GetSampleName reads inc_position the same way.
                string[] incposlist = { Localization.getString("FirstNumber"), Localization.getString("LastNumber") };
                myCB.ItemsSource = incposlist;
                if (inc_position)
                    myCB.SelectedIndex = 1;
                else
                    myCB.SelectedIndex = 0;
            }
            else if (sender.Equals(this.mySCBox))
            {
                // The list order defines the meaning of SC: 0 none, 1 ask when deviating, 2 stop
                // prediction.
                string[] sclist = new string[] { Localization.getString("no"), Localization.getString("AskWhenDeviating"), Localization.getString("StopPrediction") };
                mySCBox.ItemsSource = sclist;
                mySCBox.SelectedIndex = SC;
            }
            else if (sender.Equals(this.myOutBox))
            {
                // Entry 0 is the fixed "(no output)" item, so a stored OutFormat of n selects the
                // n-th output format read from the database (1-based). For example, three formats
                // give four items, and OutFormat 2 picks the second format.
                var outDetails = ReadFromDBOutputFormats();


                string[] sclist = new string[outDetails.Count + 1];
                sclist[0] = "(no output)";

                for (int i1 = 0; i1 < outDetails.Count; i1++)
                {
                    sclist[i1 + 1] = outDetails.ElementAt(i1).Name;
                }

                myOutBox.ItemsSource = sclist;
                // If assigning the stored index throws, the box falls back to "(no output)" and
                // OutFormat is reset to 0.
                try
                {
                    myOutBox.SelectedIndex = OutFormat;
                }
                catch (Exception e1)
                {
                    String msg = e1.Message;
                    myOutBox.SelectedIndex = 0;
                    OutFormat = 0;
                }
            }
            else if (sender.Equals(this.myPrintOutBox))
            {
                Console.Out.WriteLine("CB Select PrintOut");
                // Builds the same list as myOutBox, with the same 1-based mapping, but for the
                // printed output format in PrintOutFormat.
                var outDetails = ReadFromDBOutputFormats();

                string[] sclist = new string[outDetails.Count() + 1];
                sclist[0] = "(no output)";

                for (int i = 0; i < outDetails.Count(); i++)
                {
                    sclist[i + 1] = outDetails.ElementAt(i).Name;
                }

                myPrintOutBox.ItemsSource = sclist;
                try
                {
                    myPrintOutBox.SelectedIndex = PrintOutFormat;
                }
                catch (Exception e1)
                {
                    String msg = e1.Message;
                    myPrintOutBox.SelectedIndex = 0;
                    PrintOutFormat = 0;
                }
            }
            else if (sender.Equals(this.myPrinters))
            {
                // Lists the shared print queues of the local print server by share name, then
                // tries to reselect the stored Printer.
                Console.Out.WriteLine("CB Load Printer");

                string machine = "";
                try
                {
                    machine = Dns.GetHostName();

                    // The local host name is turned into a UNC server name by prefixing two
                    // backslashes.
                    PrintServer pServer = new PrintServer(@"\\" + machine);
                    PrintQueueCollection pQueue = pServer.GetPrintQueues();

                    // The first pass only counts queues with a non-empty share name so the array
                    // can be sized. A queue whose ShareName throws is skipped in both passes.
                    int n1 = 0;
                    foreach (PrintQueue q in pQueue)
                    {
                        try
                        {
                            if (q.ShareName.Length > 0)
                            {
                                n1++;
                            }
                        }
                        catch (Exception e1)
                        {
                            string m1 = e1.Message;
                        }
                    }

                    string[] list1 = new string[n1];
                    n1 = 0;
                    foreach (PrintQueue q in pQueue)
                    {
                        try
                        {
                            if (q.ShareName.Length > 0)
                            {
                                list1[n1] = q.ShareName;
                                n1++;
                            }
                        }
                        catch (Exception e1)
                        {
                            string m1 = e1.Message;
                        }
                    }

                    myCB.ItemsSource = list1;

                    try
                    {
                        if (list1.Length > 0)
                        {
                            // Selecting by value matches the stored share name against the list.
                            // If nothing matches, SelectedValue stays null.
                            myCB.SelectedValue = Printer;
                            // A stored name that is no longer shared triggers a warning, clears
                            // Printer and switches printing to "never". An empty stored name is
                            // simply left unselected without a warning.
                            if (myCB.SelectedValue == null && Printer.Length > 0)
                            {
                                // The dialog task is not awaited, so the method carries on while
                                // the message is shown.
                                DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("TicketPrinter") + " " + Printer + " " + Localization.getString("notFound") + ".");
                                Printer = "";
                                PrintNever.IsChecked = true;
                            }
                            else
                            {
                                // Only a matched printer enables the "always" and "on demand"
                                // print options.
                                PrintAlways.IsEnabled = true;
                                PrintOnDemand.IsEnabled = true;
                            }

                        }
                        else
                        {
                            // With no shared queues the selection is cleared and printing is set
                            // to "never". The warning only appears if a printer had been
                            // configured.
                            myCB.SelectedIndex = -1;
                            if (Printer.Length > 0)
                            {
                                DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("NoTicketPrinterFound") + ".");
                            }
                            Printer = "";
                            PrintNever.IsChecked = true;
                        }
                    }
                    catch (Exception e1)
                    {
                        string m1 = e1.Message;

                        // Same fallback as a missing printer: clear the selection and Printer and
                        // switch to "never".
                        myCB.SelectedIndex = -1;
                        if (Printer.Length > 0)
                        {
                            DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("TicketPrinter") + " " + Printer + " " + Localization.getString("notFound") + ".");
                        }
                        Printer = "";
                        PrintNever.IsChecked = true;

                    }
                }
                catch (Exception e1)
                {
                    // Any failure in the host name or print server lookup is swallowed, leaving
                    // the printer list unfilled.
                    string m1 = e1.Message;
                }
            }
            else if (sender.Equals(this.myModels))
            {
                // Selects the product whose first model file has the code in lastModel. The loop
                // does not break, so with duplicate codes the last one wins. Every CalModel is
                // expected to have at least one model file.
                myCB.ItemsSource = calModels;

                int count = calModels.Count;
                bool found = false;
                for (int i = 0; i < count; i++)
                {
                    if (lastModel == calModels[i].ModelFiles[0].Code)
                    {
                        myModels.SelectedIndex = i;
                        found = true;
                    }
                }

                // An unknown or empty lastModel selects the first product.
                if (!found)
                    myModels.SelectedIndex = 0;
            }
            else if (sender.Equals(this.myModels2))
            {
                // Same restore logic as myModels, so both model boxes start on the same product.
                myCB.ItemsSource = calModels;

                int count = calModels.Count;
                bool found = false;
                for (int i = 0; i < count; i++)
                {
                    if (lastModel == calModels[i].ModelFiles[0].Code)
                    {
                        myModels2.SelectedIndex = i;
                        found = true;
                    }
                }

                if (!found)
                    myModels2.SelectedIndex = 0;
            }
            else if (sender.Equals(this.myDR))
            {
                // The three resolution boxes share the res list and select by value. The stored
                // setting is cast to float so it can equal a list entry; a value not in the list
                // leaves the box unselected.
                myCB.ItemsSource = res;
                try
                {
                    myCB.SelectedValue = (float)data_res;
                }
                catch (Exception e1)
                {
                    string msg = e1.Message;
                }

            }
            else if (sender.Equals(this.myDRR))
            {
                myCB.ItemsSource = res;
                try
                {
                    myCB.SelectedValue = (float)swi;
                }
                catch (Exception e1)
                {
                    string msg = e1.Message;
                }
            }
            else if (sender.Equals(this.myDDR))
            {
                myCB.ItemsSource = res;
                try
                {
                    myCB.SelectedValue = (float)diag_res;
                }
                catch (Exception e1)
                {
                    string msg = e1.Message;
                }

            }
            else if (sender.Equals(this.myQRIP))
            {
                // Offers the machine's unicast addresses that contain a dot (IPv4 form), leaving
                // out the loopback address 127.0.0.1.
                var item_list = new List<cbItem>();

                foreach (var number in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var props = number.GetIPProperties();

                    foreach (var addr in props.UnicastAddresses)
                    {
                        cbItem item = new cbItem { Name = addr.Address.ToString(), IsEnabled = true }; ;

                        if (addr.Address.ToString().Contains(".") && !addr.Address.ToString().Contains("127.0.0.1"))
                            item_list.Add(item);
                    }
                }

                myCB.ItemsSource = item_list;

                // Restores the stored QRIP by name; the last matching entry wins. If QRIP is empty
                // or no longer present, the first address is selected.
                string ip = QRIP;
                int si = 0;

                if (ip.Length > 0)
                {
                    bool found = false;
                    for (int i = 0; i < item_list.Count(); i++)
                    {
                        if (item_list[i].Name == ip) si = i;
                    }
                }

                myQRIP.SelectedIndex = si;
            }

        }


        /// <summary>
        /// Event wrapper so the lookup can also be called directly without arguments.
        /// </summary>
        private void PC_FocusLost(object sender, EventArgs e)
        {
            PC_FocusLost();
        }

        /// <summary>
        /// Resolves the product code typed into PC. Unlike the model boxes, the search stops at the
        /// first match.
        /// </summary>
        private void PC_FocusLost()
        {
            int count = calModels.Count;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                if (calModels[i].ModelFiles[0].Code == PC.Text)
                {
                    modelName = calModels[i].Name;
                    modelname = calModels[i].ModelFiles[0].FileName;
                    modelfilepath = calModels[i].ModelFiles[0].PathName;
                    stdname = calModels[i].ModelFiles[0].STDName;
                    // The PCA name is the lower-cased model file name with ".eqa" replaced, for
                    // example "Wheat.EQA" becomes "wheat.pca".
                    modelpcaname = modelname.ToLower().Replace(".eqa", ".pca");
                    lastModel = calModels[i].ModelFiles[0].Code;
                    cc = calModels[i].ModelFiles[0].CC;
                    // If this changes the index, the myModels SelectionChanged handler runs and
                    // recomputes the model fields from the selected entry, unless myModelBusy or
                    // busy_working_remote is set.
                    myModels.SelectedIndex = i;
                    found = true;
                    break;
                }
            }

            // An unknown code clears the model names but keeps the typed text as lastModel, and
            // puts the box on the first product.
            if (!found)
            {
                modelName = "";
                modelname = "";
                stdname = "";
                modelpcaname = "";
                lastModel = PC.Text;
                myModels.SelectedIndex = 0;
                cc = false;
            }

            // A product flagged CC switches the sample ID to the localized check-cell text and
            // names the sample with a yyyyMMdd-HHmmss timestamp.
            if (cc)
            {
                SampleID.Text = Localization.getString("CheckCell");
                Samplename.Text = $"{DateTime.Now:yyyyMMdd-HHmmss}";
            }
            else
            {
                // In modes 3, 4 and 5 the sample ID is left as it is.
                if (Mode != 3 && Mode != 4 && Mode != 5)
                    SampleID.Text = "";
            }

        }


        /// <summary>
        /// Shared handler that stores each box's new choice and adjusts dependent layout. It also
        /// re-enables the increment, repeats and increment-position controls on every selection
        /// change, whichever box raised it.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox myCB = sender as ComboBox;
            this.myIncrement.IsEnabled = true;
            this.myRepeats.IsEnabled = true;
            this.myIncPos.IsEnabled = true;

            string item = myCB.SelectedItem as string;
            if (sender.Equals(this.myFileFormatBox))
            {
                filetype = myCB.SelectedIndex;
                // File types 1, 2, 3 and 5 show the file name row and grow the group from 180 to
                // 210; the other types hide it.
                if (filetype == 1 || filetype == 2 || filetype == 3 || filetype == 5)
                {
                    FNBrowse.Visibility = Visibility.Visible;
                    myFilename.Visibility = Visibility.Visible;
                    FN.Visibility = Visibility.Visible;
                    Filename.Visibility = Visibility.Visible;
                    this.SFOr3.Height = new GridLength(30);
                    this.SFOG.Height = 210;
                }
                else
                {
                    myFilename.Visibility = Visibility.Hidden;
                    FN.Visibility = Visibility.Hidden;
                    Filename.Visibility = Visibility.Hidden;
                    this.SFOr3.Height = new GridLength(0);
                    this.SFOG.Height = 180;
                }
            }
            else if (sender.Equals(this.myMode))
            {
                // Mode takes the raw list index, so the modes array order fixes the mode numbers
                // used throughout the window.
                Mode = myCB.SelectedIndex;
                this.DCOG.Height = 420;

                // The base height is 300 plus 30 per visible row, so mode 0 with rows 3 and 8
                // gives 360. Any one of flag_nuseed, extrange2 or extrange together with Expert
                // adds 30 more.
                if (Mode == 0)
                {
                    this.DCOr3.Height = new GridLength(30);
                    this.DCOr4.Height = new GridLength(0);
                    this.DCOr5.Height = new GridLength(0);
                    this.DCOr6.Height = new GridLength(0);
                    this.DCOr8.Height = new GridLength(30);
                    this.DCOr16.Height = new GridLength(0);
                    this.DCOG.Height = 360;

                    // All three branches set the same value, so the chain amounts to a single OR
                    // test over the three flags.
                    if (flag_nuseed && Expert) DCOG.Height = 390;
                    else if (extrange2 && Expert) DCOG.Height = 390;
                    else if (extrange && Expert) DCOG.Height = 390;
                }
                else if (Mode == 1 || Mode == 2)
                {
                    // Modes 1 and 2 show rows 4 and 5: 300 + 2 × 30 = 360, or 390 with the Expert
                    // extra.
                    this.DCOr3.Height = new GridLength(0);
                    this.DCOr4.Height = new GridLength(30);
                    this.DCOr5.Height = new GridLength(30);
                    this.DCOr6.Height = new GridLength(0);
                    this.DCOr8.Height = new GridLength(0);
                    this.DCOr16.Height = new GridLength(0);
                    this.DCOG.Height = 360;

                    if (flag_nuseed && Expert) DCOG.Height = 390;
                    else if (extrange2 && Expert) DCOG.Height = 390;
                    else if (extrange && Expert) DCOG.Height = 390;
                }
                else if (Mode == 9)
                {
                    // Mode 9 shows only row 16: 300 + 30 = 330, or 360 with the Expert extra.
                    // DCOr8 is left unchanged in this branch.
                    this.DCOr3.Height = new GridLength(0);
                    this.DCOr4.Height = new GridLength(0);
                    this.DCOr5.Height = new GridLength(0);
                    this.DCOr6.Height = new GridLength(0);
                    this.DCOr16.Height = new GridLength(30);
                    this.DCOG.Height = 330;

                    if (flag_nuseed && Expert) DCOG.Height = 360;
                    else if (extrange2 && Expert) DCOG.Height = 360;
                    else if (extrange && Expert) DCOG.Height = 360; ;
                }
                else if (Mode == 4 || Mode == 5)
                {
                    // Modes 4 and 5 show only row 6: 330, or 360 with the Expert extra.
                    this.DCOr3.Height = new GridLength(0);
                    this.DCOr4.Height = new GridLength(0);
                    this.DCOr5.Height = new GridLength(0);
                    this.DCOr6.Height = new GridLength(30);
                    this.DCOr8.Height = new GridLength(0);
                    this.DCOr16.Height = new GridLength(0);
                    this.DCOG.Height = 330;

                    if (flag_nuseed && Expert) DCOG.Height = 360;
                    else if (extrange2 && Expert) DCOG.Height = 360;
                    else if (extrange && Expert) DCOG.Height = 360;
                }
                else if (Mode == 3 || Mode > 5)
                {
                    // All optional rows are hidden, leaving the base 300, or 330 with the Expert
                    // extra.
                    this.DCOr3.Height = new GridLength(0);
                    this.DCOr4.Height = new GridLength(0);
                    this.DCOr5.Height = new GridLength(0);
                    this.DCOr6.Height = new GridLength(0);
                    this.DCOr8.Height = new GridLength(0);
                    this.DCOr16.Height = new GridLength(0);
                    this.DCOG.Height = 300;

                    if (flag_nuseed && Expert) DCOG.Height = 330;
                    else if (extrange2 && Expert) DCOG.Height = 330;
                    else if (extrange && Expert) DCOG.Height = 330;
                }
            }
            else if (sender.Equals(this.myLanguage))
            {
                // The selected language string is stored before LanguageChanged is called, which
                // relies on the field.
                language = myCB.SelectedItem as string;
                LanguageChanged();
            }
            else if (sender.Equals(this.myIncPos))
            {
                // Index 1 ("last number") sets inc_position; any other index, including -1, clears
                // it.
                if (myCB.SelectedIndex == 1)
                {
                    inc_position = true;
                }
                else
                {
                    inc_position = false;
                }
            }
            else if (sender.Equals(this.mySCBox))
            {
                SC = myCB.SelectedIndex;
            }
            else if (sender.Equals(this.myOutBox))
            {
                // OutFormat keeps the list index, so 0 means "(no output)".
                OutFormat = myCB.SelectedIndex;
            }
            else if (sender.Equals(this.myPrintOutBox))
            {
                Console.Out.WriteLine("CB Select PrintOut");
                PrintOutFormat = myCB.SelectedIndex;
            }
            else if (sender.Equals(this.myPrinters))
            {
                Console.Out.WriteLine("CB Select Printer");
                // A cleared selection (null) keeps the previous Printer instead of blanking it.
                if (myCB.SelectedValue != null)
                    Printer = myCB.SelectedValue.ToString();
            }
            else if (sender.Equals(this.myModels))
            {
                // The busy flag guards against re-entry. This handler sets
                // myModels2.SelectedIndex, whose own handler would set this box back again, and
                // the flag makes that nested call do nothing. Changes are also ignored while
                // busy_working_remote is set.
                if (!myModelBusy && !busy_working_remote)
                {
                    // The model file fields are cleared first, so they stay empty if no product
                    // name matches below.
                    myModelBusy = true;
                    modelname = "";
                    modelpcaname = "";
                    stdname = "";
                    // A null selection (for example after the list was replaced) moves to the
                    // first product. The nested event this raises is swallowed by the busy flag,
                    // and this call carries on with that product. An empty list releases the flag
                    // and stops.
                    if (myCB.SelectedItem == null)
                    {
                        if (myCB.Items.Count > 0)
                        {
                            myCB.SelectedIndex = 0;
                        }
                        else
                        {
                            myModelBusy = false;
                            return;
                        }
                    }

                    modelName = (myCB.SelectedItem as CalModel).Name;

                    // Keeps the code from before the change in lastModel_old.
                    lastModel_old = lastModel;

                    int count = calModels.Count;
                    int found = -1;
                    // Matches by display name without a break, so with duplicate names the last
                    // product wins and its index is mirrored into myModels2.
                    for (int i = 0; i < count; i++)
                    {
                        if (calModels[i].Name == modelName)
                        {
                            modelname = calModels[i].ModelFiles[0].FileName;
                            modelfilepath = calModels[i].ModelFiles[0].PathName;
                            stdname = calModels[i].ModelFiles[0].STDName;
                            modelpcaname = modelname.ToLower().Replace(".eqa", ".pca");
                            lastModel = calModels[i].ModelFiles[0].Code;
                            cc = calModels[i].ModelFiles[0].CC;
                            PC.Text = lastModel;
                            found = i;
                            myModels2.SelectedIndex = i;
                        }
                    }

                    // Refreshes the history for the new product and clears any history selection.
                    updateHistory();
                    myHistoryData.SelectedIndex = -1;

                    // The colors mark the product type: CC products get LightYellow, and products
                    // with ForceLC 1 or 4 get a fixed custom color. All others reset to white.
                    PC.Background = Brushes.White;
                    myModels.Background = Brushes.White;
                    if ((myCB.SelectedItem as CalModel).modelfiles[0].CC)
                    {
                        PC.Background = Brushes.LightYellow;
                        myModels.Background = Brushes.LightYellow;
                    }
                    else if ((myCB.SelectedItem as CalModel).ForceLC == 1 || (myCB.SelectedItem as CalModel).ForceLC == 4)
                    {
                        PC.Background = new SolidColorBrush(Color.FromRgb(0xc7, 0xe8, 0xf6));
                        myModels.Background = new SolidColorBrush(Color.FromRgb(0xc7, 0xe8, 0xf6));
                    }

                    // For non-CC products the sample name comes from the product's PSSN settings.
                    // An empty result keeps the current sample name, but the sample ID is always
                    // cleared.
                    if (cc)
                    {
                        SampleID.Text = Localization.getString("CheckCell");
                        Samplename.Text = $"{DateTime.Now:yyyyMMdd-HHmmss}";
                    }
                    else
                    {
                        string v = GetSampleName();
                        if (v != "")
                            Samplename.Text = v;
                        SampleID.Text = "";
                    }

                    // One timestamp feeds both the base path and the suffix, so date parts in the
                    // folder and the name agree.
                    DateTime dt = DateTime.Now;
                    string fname = GetSpectraFileName("", dt);

                    // Without PSO settings the base path comes from deffilename. Names shorter
                    // than 3 characters become "test". A name with an extension, for example
                    // "run.spc", becomes filepath + "\run". A name without a dot, or with a dot
                    // only at position 0, is appended to deffilepath instead.
                    if (fname == "")
                    {
                        if (deffilename.Length < 3)
                        {
                            deffilename = "test";
                        }

                        if (deffilename.LastIndexOf('.') > 0)
                            fname = filepath + "\\" + deffilename.Substring(0, deffilename.LastIndexOf('.'));
                        else
                            fname = deffilepath + "\\" + deffilename;
                    }

                    // Appends the extension for the file type. Types 0 and 4 add a literal
                    // "[samplename]" placeholder and the timestamp, for example base +
                    // "-[samplename]-yyyyMMdd-HHmmss.spc". Type 1 only gets ".nir" in ISI mode.
                    if (filetype == 0)
                    {
                        fname = fname + "-[samplename]-" + $"{dt:yyyyMMdd-HHmmss}" + ".spc";
                    }
                    else if (ISImode && filetype == 1)
                    {
                        fname = fname + ".nir";
                    }
                    else if (filetype == 2)
                    {
                        fname = fname + ".csv";
                    }
                    else if (filetype == 3)
                    {
                        fname = fname + ".spectra";
                    }
                    else if (filetype == 4)
                    {
                        fname = fname + "-[samplename]-" + $"{dt:yyyyMMdd-HHmmss}" + ".nir";
                    }
                    else if (filetype == 5)
                    {
                        fname = fname + ".mat";
                    }
                    else if (filetype == 5)
                    {
                        fname = "";
                        Filename.Text = "";
                        Filename.ToolTip = "";
                        myModelBusy = false;
                        return;
                    }

                    // Shows only the part after the last slash or backslash, for example "run.csv"
                    // from a full path, while the tooltip keeps the full path.
                    Filename.Text = fname.Substring(fname.Replace('\\', '/').LastIndexOf('/') + 1);
                    Filename.ToolTip = fname;
                    // The busy flag is released before the OPC and MQTT writes, so a failure there
                    // does not leave the boxes locked.
                    myModelBusy = false;

                    // Publishes the display name, the model file name and the product code.
                    if (OPCused)
                    {
                        this.opc.writeItem("BlueScan.Product.Name", modelName);
                        this.opc.writeItem("BlueScan.Product.Filename", modelname);
                        this.opc.writeItem("BlueScan.Product.Productcode", lastModel);
                    }

                    if (MQTTServerUsed)
                    {
                        this.mqtt.write("BlueScan/Product/Name", modelName);
                        this.mqtt.write("BlueScan/Product/Filename", modelname);
                        this.mqtt.write("BlueScan/Product/Productcode", lastModel);
                        // Over MQTT, the result count is also reset to "0" and the current time is
                        // sent, as the new product starts without results.
                        this.mqtt.write("BlueScan/Results/n", "0");
                        this.mqtt.write("BlueScan/DateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
            }
            else if (sender.Equals(this.myModels2))
            {
                // Mirror of the myModels branch for the second model box. It syncs myModels by
                // index and does not recolor the boxes.
                if (!myModelBusy && !busy_working_remote)
                {
                    myModelBusy = true;
                    modelname = "";
                    modelpcaname = "";
                    stdname = "";
                    if (myCB.SelectedItem == null)
                    {
                        if (myCB.Items.Count > 0)
                        {
                            myCB.SelectedIndex = 0;
                        }
                        else
                        {
                            myModelBusy = false;
                            return;
                        }
                    }

                    modelName = (myCB.SelectedItem as CalModel).Name;

                    lastModel_old = lastModel;

                    int count = calModels.Count;
                    int found = -1;
                    for (int i = 0; i < count; i++)
                    {
                        if (calModels[i].Name == modelName)
                        {
                            modelname = calModels[i].ModelFiles[0].FileName;
                            modelfilepath = calModels[i].ModelFiles[0].PathName;
                            stdname = calModels[i].ModelFiles[0].STDName;
                            modelpcaname = modelname.ToLower().Replace(".eqa", ".pca");
                            lastModel = calModels[i].ModelFiles[0].Code;
                            cc = calModels[i].ModelFiles[0].CC;
                            PC.Text = lastModel;
                            found = i;
                            // Sets the first box's index; the busy flag keeps that box's handler
                            // from running again.
                            myModels.SelectedIndex = i;
                        }
                    }

                    updateHistory();
                    myHistoryData.SelectedIndex = -1;

                    // Same sample name rules as the first box: check-cell text for CC products,
                    // otherwise the PSSN-based name.
                    if (cc)
                    {
                        SampleID.Text = Localization.getString("CheckCell");
                        Samplename.Text = $"{DateTime.Now:yyyyMMdd-HHmmss}";
                    }
                    else
                    {
                        string v = GetSampleName();
                        if (v != "")
                            Samplename.Text = v;

                        SampleID.Text = "";
                    }

                    DateTime dt = DateTime.Now;
                    // The file name is built exactly as in the myModels branch, from the PSO base
                    // path or the deffilename fallback plus the file type suffix.
                    string fname = GetSpectraFileName("", dt);

                    if (fname == "")
                    {
                        if (deffilename.Length < 3)
                        {
                            deffilename = "test";
                        }

                        if (deffilename.LastIndexOf('.') > 0)
                            fname = filepath + "\\" + deffilename.Substring(0, deffilename.LastIndexOf('.'));
                        else
                            fname = deffilepath + "\\" + deffilename;
                    }

                    if (filetype == 0)
                    {
                        fname = fname + "-[samplename]-" + $"{dt:yyyyMMdd-HHmmss}" + ".spc";
                    }
                    else if (ISImode && filetype == 1)
                    {
                        fname = fname + ".nir";
                    }
                    else if (filetype == 2)
                    {
                        fname = fname + ".csv";
                    }
                    else if (filetype == 3)
                    {
                        fname = fname + ".spectra";
                    }
                    else if (filetype == 4)
                    {
                        fname = fname + "-[samplename]-" + $"{dt:yyyyMMdd-HHmmss}" + ".nir";
                    }
                    else if (filetype == 5)
                    {
                        fname = fname + ".mat";
                    }
                    else if (filetype == 5)
                    {
                        fname = "";
                        Filename.Text = "";
                        Filename.ToolTip = "";
                        myModelBusy = false;
                        return;
                    }

                    // The short name is shown in the text and the full path in the tooltip, as in
                    // the first box.
                    Filename.Text = fname.Substring(fname.Replace('\\', '/').LastIndexOf('/') + 1);
                    Filename.ToolTip = fname;
                    myModelBusy = false;

                    if (OPCused)
                    {
                        this.opc.writeItem("BlueScan.Product.Name", modelName);
                        this.opc.writeItem("BlueScan.Product.Filename", modelname);
                        this.opc.writeItem("BlueScan.Product.Productcode", lastModel);
                    }

                    if (MQTTServerUsed)
                    {
                        this.mqtt.write("BlueScan/Product/Name", modelName);
                        this.mqtt.write("BlueScan/Product/Filename", modelname);
                        this.mqtt.write("BlueScan/Product/Productcode", lastModel);
                        this.mqtt.write("BlueScan/Results/n", "0");
                        this.mqtt.write("BlueScan/DateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
            }
            else if (sender.Equals(this.myDR))
            {
                // The data resolution sets the step size of the wavelength and detector-change
                // inputs. Whole-number steps show no decimals (N0), 0.5 shows one decimal and 0.25
                // shows two.
                if (myDR.SelectedValue != null)
                {
                    data_res = (float)myDR.SelectedValue;

                    // Exact float comparison works here because every listed step, including 0.5
                    // and 0.25, is exactly representable. A value outside these six leaves the
                    // inputs unchanged.
                    if (data_res == 10)
                    {
                        myEWL.Value = 2500;
                        myEWL.Interval = 10;
                        myEWL.StringFormat = "N0";
                        mySWL.Interval = 10;
                        mySWL.StringFormat = "N0";
                        myDetChange.Interval = 10;
                        myDetChange.StringFormat = "N0";
                    }
                    else if (data_res == 5)
                    {
                        myEWL.Value = 2500;
                        myEWL.Interval = 5;
                        myEWL.StringFormat = "N0";
                        mySWL.Interval = 5;
                        mySWL.StringFormat = "N0";
                        myDetChange.Interval = 5;
                        myDetChange.StringFormat = "N0";
                    }
                    else if (data_res == 2)
                    {
                        // At a step of 2 the end wavelength is set to 2498 instead of 2500.
                        myEWL.Value = 2498;
                        myEWL.Interval = 2;
                        myEWL.StringFormat = "N0";
                        mySWL.Interval = 2;
                        mySWL.StringFormat = "N0";
                        myDetChange.Interval = 2;
                        myDetChange.StringFormat = "N0";
                    }
                    else if (data_res == 1)
                    {
                        myEWL.Value = 2500;
                        myEWL.Interval = 1;
                        myEWL.StringFormat = "N0";
                        mySWL.Interval = 1;
                        mySWL.StringFormat = "N0";
                        myDetChange.Interval = 1;
                        myDetChange.StringFormat = "N0";
                    }
                    else if (data_res == 0.5f)
                    {
                        // Half steps need one decimal place so values such as 1100.5 display
                        // fully.
                        myEWL.Value = 2500;
                        myEWL.Interval = 0.5f;
                        myEWL.StringFormat = "N1";
                        mySWL.Interval = 0.5f;
                        mySWL.StringFormat = "N1";
                        myDetChange.Interval = 0.5f;
                        myDetChange.StringFormat = "N1";
                    }
                    else if (data_res == 0.25f)
                    {
                        // Quarter steps need two decimals, for example 1100.25.
                        myEWL.Value = 2500;
                        myEWL.Interval = 0.25f;
                        myEWL.StringFormat = "N2";
                        mySWL.Interval = 0.25f;
                        mySWL.StringFormat = "N2";
                        myDetChange.Interval = 0.25f;
                        myDetChange.StringFormat = "N2";
                    }
                }
            }
            else if (sender.Equals(this.myDRR))
            {
                // A cleared selection keeps the previous swi.
                if (myDRR.SelectedValue != null)
                {
                    swi = (float)myDRR.SelectedValue;
                }
            }
            else if (sender.Equals(this.myDDR))
            {
                // A cleared selection keeps the previous diag_res.
                if (myDDR.SelectedValue != null)
                    diag_res = (float)myDDR.SelectedValue;

            }
            else if (sender.Equals(this.myQRIP))
            {
                // Stores the address text of the chosen interface. A cleared selection keeps the
                // previous QRIP.
                if (myQRIP.SelectedValue != null)
                {
                    QRIP = (myQRIP.SelectedItem as cbItem).Name;
                }
            }

        }

        /// <summary>
        /// Maps the checked print option to i_printing: 0 never, 1 on demand, 2 always. The buttons
        /// are tested in that order, and if none is checked the value is left unchanged.
        /// </summary>
        private void RadioButton_Printing(object sender, System.Windows.RoutedEventArgs e)
        {
            if (PrintNever.IsChecked.GetValueOrDefault())
                i_printing = 0;

            else if (PrintOnDemand.IsChecked.GetValueOrDefault())
                i_printing = 1;

            else if (PrintAlways.IsChecked.GetValueOrDefault())
                i_printing = 2;

        }

        private void TabControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the preview event handled stops the mouse press from reaching the tab
            // headers and content, so clicking cannot change the tab.
            e.Handled = true;
        }

        /// <summary>The product selected now (code lastModel), or null.</summary>
        CalModel CurrentProduct()
        {
            CalModel m = null;
            // Returns the first product with a matching code, unless a later one with the same
            // code also has a model file name equal (case-insensitively) to modelname, in which
            // case the last such match wins. Products without model files are skipped.
            foreach (CalModel c in calModels)
                if (c.ModelFiles.Count > 0 && c.ModelFiles[0].Code == lastModel && (m == null || c.ModelFiles[0].FileName.ToLower() == (modelname ?? "").ToLower())) m = c;
            return m;
        }

        /// <summary>
        /// Next sample name from the product's PSSN settings (bits: 4 increment, 2 time, 1 text). With the increment
        /// the last sample name (PSSNsn) gets its first or last number (inc_position) raised by PSSNInc.
        /// "" when the product has no such settings.
        /// </summary>
        private string GetSampleName()
        {
            // No current product, or a PSSN of 0 or below, means no sample naming rule applies.
            CalModel m = CurrentProduct();
            if (m == null || m.PSSN <= 0) return "";
            string last = m.PSSNsn ?? "";
            // Increment mode only works on a previous name that contains digits. Otherwise the
            // name is composed fresh below.
            if (m.PSSN >= 4 && last.Length > 0)
            {
                System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(last, "[0-9]+");
                if (mc.Count > 0)
                {
                    // For example, with last name "Lot007-A12", PSSNInc 0 and inc_position false,
                    // the first run "007" is chosen and raised by Math.Max(1, 0) = 1.
                    System.Text.RegularExpressions.Match n = inc_position ? mc[mc.Count - 1] : mc[0];
                    // Padding keeps the original width, so "007" becomes "008" and the result is
                    // "Lot008-A12". A digit run too long for a long makes long.Parse throw.
                    string num = (long.Parse(n.Value) + Math.Max(1, m.PSSNInc)).ToString().PadLeft(n.Value.Length, '0');
                    return last.Substring(0, n.Index) + num + last.Substring(n.Index + n.Length);
                }
            }
            // The parts are joined with "-" in the order text, counter, time. For example, PSSN 7
            // with text "S" gives "S-1-yyyyMMdd-HHmmss".
            List<string> parts = new List<string>();
            // An odd PSSN means the text bit is set. Empty or null text is left out.
            if (m.PSSN % 2 == 1 && (m.PSSNText ?? "").Length > 0) parts.Add(m.PSSNText);
            // A fresh increment sequence starts at "1".
            if (m.PSSN >= 4) parts.Add("1");
            // PSSN % 4 of 2 or 3 means the time bit is set.
            if (m.PSSN % 4 > 1) parts.Add(string.Format("{0:yyyyMMdd-HHmmss}", DateTime.Now));
            return string.Join("-", parts);
        }

        /// <summary>
        /// Base path (folder and name without extension) of the spectrum file from the product's PSO settings
        /// (bits: 8 product folder, 4 text, 2 date, 1 product code; 16 = also for the ASCII output); "" when none set.
        /// </summary>
        private string GetSpectraFileName(string prefix, DateTime dt)
        {
            CalModel m = CurrentProduct();
            // Bit 16 alone, or no bits, yields "" so the caller falls back to the default file
            // name.
            if (m == null || m.PSO % 16 == 0) return "";
            // Only the low four bits shape the path. For example, PSO 29 gives 13 = 8 + 4 + 1.
            int f = m.PSO % 16;
            string folder = filepath;
            // With the folder bit set, the product's own folder replaces the shared filepath.
            if (f >= 8) { folder = m.ModelFiles[0].PSOFolder; f -= 8; }
            List<string> parts = new List<string>();
            // The parts are joined in the order prefix, text, date, product code. For example, f =
            // 13 with PSOText "Run" and code "A1" gives folder + "\Run-A1".
            if (prefix.Length > 0) parts.Add(prefix);
            if (f >= 4) { parts.Add(m.PSOText); f -= 4; }
            if (f >= 2) { parts.Add(string.Format("{0:yyyyMMdd}", dt)); f -= 2; }
            // Only the code is trimmed of surrounding spaces; the PSO text is used as stored.
            if (f >= 1) parts.Add(lastModel.Trim());
            // Trailing separators on the folder are removed so the joined path has exactly one
            // backslash before the name.
            return folder.TrimEnd('\\', '/') + "\\" + string.Join("-", parts);
        }
    }
}
