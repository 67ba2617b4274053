/*
 * Shows and hides the settings panel. The same handler both opens and closes it, and whether
 * treeView1 is visible decides which. Opening checks the password, lays out the grid columns and
 * copies the window's setting fields into the panel controls. Closing copies the controls back
 * into those fields and checks folders, ports and the password. It then starts or stops the QR,
 * OPC, Modbus, RTD and MQTT outputs, sends the scan settings to a connected spectrometer, adds
 * sample fields required by loaded models, writes the INI file and redraws the spectrum.
 * LanguageChanged and LanguageChanged1 relabel the buttons when the language field changes, and
 * the password dialog uses them too.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace Scanner
{
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Runs as an async void event handler. Each call either opens or closes the panel, so the
        /// open and close halves must stay in step: whatever the open half loads into a control,
        /// the close half has to read back.
        /// </summary>
        private async void OnOptions(object sender, EventArgs e)
        {
            // Returns silently while the stop button, the wait grid or the update grid is visible,
            // so neither half runs during those states and no setting changes.
            if (myStop.Visibility == Visibility.Visible) return;
            if (WaitGrid.Visibility == Visibility.Visible) return;
            if (UpdateGrid.Visibility == Visibility.Visible) return;
            // Manual mode is the only blocking state that tells the user why the panel does not
            // open. The handler then returns without touching any control.
            if (ManualMode.Visibility == Visibility.Visible)
            {
                _ = await DialogManager.ShowMessageAsync(this, Localization.getString("Info"), Localization.getString("CloseManualMode"));
                return;
            }
            // A hidden treeView1 means the panel is closed, so this branch opens it. The else
            // branch saves the settings and closes it.
            if (treeView1.Visibility != Visibility.Visible)
            {
                if (debug) WriteDebug("OnOptions: 1 - 10\n");
                // Both scan buttons stay disabled for as long as the panel is open. They are
                // re-enabled when the password dialog is cancelled or fails, and again at the end
                // of the closing branch.
                Scan.IsEnabled = false;
                FFMScan.IsEnabled = false;
                LoginDialogSettings set = new LoginDialogSettings()
                {
                    ShouldHideUsername = true,
                    AffirmativeButtonText = Localization.getString("Continue"),
                    EnablePasswordPreview = true
                };
                // LanguageChanged1 runs before the Continue label is read a second time, so the
                // dialog's button text follows the current language field rather than the language
                // in effect when the settings object was built.
                LanguageChanged1();
                set.AffirmativeButtonText = Localization.getString("Continue");
                // The password is asked for only if the last correct entry is more than ten
                // minutes old. For example, after a correct entry at 10:00, opening again at 10:08
                // skips the dialog, while opening at 10:11 asks again.
                if (LastPW < DateTime.Now.AddMinutes(-10))
                {
                    LoginDialogData ldd = await DialogManager.ShowLoginAsync(this, Localization.getString("PasswordDialog"), Localization.getString("PasswordPlease"), set);
                    // A null result means the dialog was dismissed. The scan buttons are restored
                    // and nothing else changes.
                    if (ldd == null)
                    {
                        Scan.IsEnabled = true;
                        FFMScan.IsEnabled = true;
                        return;
                    }
                    _pw = ldd.Password;
                    // The entry is compared with the stored password field. LastPW is updated only
                    // on a match, so a wrong entry does not open the ten-minute window.
                    if (_pw != password)
                    {
                        _ = await DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("WrongPassword"));
                        Scan.IsEnabled = true;
                        FFMScan.IsEnabled = true;
                        return;
                    }
                    LastPW = DateTime.Now;
                }
                // The preview handler is attached for as long as the panel is open and detached in
                // the closing branch. Removing a new delegate built from the same target and
                // method detaches the one added here, because delegates compare by target and
                // method.
                TabControl.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(this.TabControl_PreviewMouseDown);
                Options.Visibility = Visibility.Hidden;
                CloseOptions.Visibility = Visibility.Visible;
                BtnOptions.Background = BtnOptions.Background;
                // c2 is fixed at 25 pixels while the panel is open. Both layout branches below set
                // it the same way.
                c2.Width = new GridLength(25);
                if (debug) WriteDebug("OnOptions: 2\n");
                myClose.IsEnabled = false;
                myISIScan.IsChecked = false;
                myLanneTia.IsChecked = false;
                myLanneTiaAG.IsChecked = false;
                if (flag_isiscan) myISIScan.IsChecked = true;
                if (flag_LanneTia) myLanneTia.IsChecked = true;
                if (flag_LanneTiaAG) myLanneTiaAG.IsChecked = true;
                // c0 gets the window width minus the panel and margin, clamped at zero so a narrow
                // window never produces a negative GridLength. For example, a window 1200 wide
                // gives c0 630 with the 550-wide panel column c3.
                if (ffm)
                {
                    c0.Width = new GridLength(Math.Max(0,Width-570));
                    c1.Width = new GridLength(0);
                    c3.Width = new GridLength(550);
                    treeView1.Width = 550;
                }
                else
                {
                    // The later assignments in this branch override the earlier ones, so the
                    // non-ffm branch also ends with c0 at Width minus 570, c3 at 550 and treeView1
                    // 550 wide.
                    c0.Width = new GridLength(Math.Max(0, Width - 420));
                    c1.Width = new GridLength(0); 
                    c2.Width = new GridLength(25);
                    c3.Width = new GridLength(400);
                    treeView1.Width = 400;
                    c0.Width = new GridLength(Math.Max(0, Width - 570));
                    c1.Width = new GridLength(0);
                    c2.Width = new GridLength(25);                    
                    c3.Width = new GridLength(550);
                    treeView1.Width = 550;
                }
                treeView1.Visibility = Visibility.Visible;
                if (debug) WriteDebug("OnOptions: 3\n");
                // From here on, each setting field is copied into its control. The closing branch
                // reads the same controls back into the same fields.
                myRepeats.Value = Repeats;
                myIncrement.Value = Increment;
                myIP.Text = IPv4;
                mySS.Value = ss;
                myRS.Value = rs;
                myBGT.Value = bgtimer;
                if (SNDRecall) mySNDRecall.IsChecked = true;
                else mySNDRecall.IsChecked = false;
                // These single-sided checks only tick the box when the flag is true. A false flag
                // leaves the box in its current state, while the closing branch writes back both
                // states.
                if (preScan) myPreScan.IsChecked = true;
                myABSin.Text = ABS_infolder;
                myABSout.Text = ABS_outfolder;
                myABSarchive.Text = ABS_archivefolder;
                myDRepeats.Value = diag_repeats;
                myDSS.Value = diag_ss;
                myDDR.Text = diag_res.ToString();
                // The energy box is always ticked on opening, whatever diag_select holds. The
                // other four boxes come from the bits for 2, 4, 8 and 16. For example, diag_select
                // 5 gives 5 % 4 = 1 (wavelength off), 5 % 8 = 5 > 3 (noise on), 5 % 16 = 5
                // (absorbance off) and 5 > 15 false (peak-to-peak off).
                myDiagEnergyS.IsChecked = true;
                myDiagWLS.IsChecked = false;
                myDiagNoiseS.IsChecked = false;
                myDiagAbsS.IsChecked = false;
                myDiagP2PS.IsChecked = false;
                if (diag_select % 4 > 1) myDiagWLS.IsChecked = true;
                if (diag_select % 8 > 3) myDiagNoiseS.IsChecked = true;
                if (diag_select % 16 > 7) myDiagAbsS.IsChecked = true;
                if (diag_select > 15) myDiagP2PS.IsChecked = true;
                myDetChange.Value = detChange;
                mySWL.Value = ssw;
                myEWL.Value = sew;
                mySN.Text = sn;
                if (debug) WriteDebug("OnOptions: 4\n");
                mySendEmail.Text = sEmail;
                mySendServer.Text = sServer;
                mySendPassword.Password = sPassword;
                mySendPort.Text = sPort.ToString();
                if (backURL) CBBackupDB.IsChecked = true;
                else CBBackupDB.IsChecked = false;
                if (backURLResults) CBBackupDBResults.IsChecked = true;
                else CBBackupDBResults.IsChecked = false;
                // backupEach is stored in tenths and shown divided by ten. For example, 25 appears
                // as 2.5, and the closing branch multiplies by ten again.
                BackupEach.Value = ((float)backupEach / 10.0);
                if (checkURL) CBCheckModels.IsChecked = true;
                else CBCheckModels.IsChecked = false;
                if (forceCheckURL) CBForceUpdateModels.IsChecked = true;
                else CBForceUpdateModels.IsChecked = false;
                myURL.Text = sURL;
                myURLUser.Text = sURLUser;
                myURLPassword.Password = sURLPassword;
                myURLKeyFile.Text = sURLKeyFile;
                myURLPort.Text = sURLPort.ToString();
                myQRIP.Text = QRIP;
                mySaBiNANetwork.Text = SNetworkName;
                if (flag_SaBiNA) mySaBiNANetworkCB.IsChecked = true;
                else mySaBiNANetworkCB.IsChecked = false;
                if (flag_SaBiNA1) mySaBiNANetworkCB1.IsChecked = true;
                else mySaBiNANetworkCB1.IsChecked = false;
                if (b_SaveSpectra) mySaveSpectra.IsChecked = true;
                else mySaveSpectra.IsChecked = false;
                // The format box is selected by item here, while the closing branch reads it back
                // by SelectedIndex into filetype.
                myFileFormatBox.SelectedItem = filetype;
                myFilepath.Text = deffilepath;
                myFilename.Text = deffilename;
                if (nfed) myNewFileEachDay.IsChecked = true;
                else myNewFileEachDay.IsChecked = false;
                if (astf) myAddSN.IsChecked = true;
                else myAddSN.IsChecked = false;
                if (debug) WriteDebug("OnOptions: 5\n");
                myLanguage.SelectedItem = language;
                if (colorblind) myColorBl.IsChecked = true;
                else myColorBl.IsChecked = false;
                myPassword.Password = password;
                // A tab character is shown as the word TAB so it can be seen and edited. The
                // closing branch maps TAB back to a tab character for both separators.
                if(csvinseparator == "\t") mySeparator.Text = "TAB";
                else mySeparator.Text = csvinseparator;
                if (csvseparator == "\t") myCSVSeparator.Text = "TAB";
                else myCSVSeparator.Text = csvseparator;
                if (debug) myDebug.IsChecked = true;
                if (debug2) myDebug2.IsChecked = true;
                if (ITGNIR_window) myLORVARENWindow.IsChecked = true;
                if (Demo) myDemo.IsChecked = true;
                if (StandAlone) myStandAlone.IsChecked = true;
                if (DontArchive) myDontArchive.IsChecked = true;
                if (ffm) myFFGUI.IsChecked = true;
                if (ffm_close) myFFClose.IsChecked = true;
                // When ffm_stay is set, the pre-scan box is greyed out and keeps the state it was
                // loaded with. Otherwise it is enabled again.
                if (ffm_stay)
                {
                    myFFStay.IsChecked = true;
                    myPreScan.IsEnabled = false;
                }
                else
                {
                    myPreScan.IsEnabled = true;
                }
                if (AutoUpdate) myAutoUpdate.IsChecked = true;
                if (debug) WriteDebug("OnOptions: 6\n");
                myPeriodDiag.Text = daysToDiagnostic.ToString();
                // lastDiagnostics is shown with a date-format hint appended. This box is not read
                // back when closing.
                myLastDiag.Text = lastDiagnostics + " (yyyy-mm-dd)";
                if (force_stopp) myForceStopp.IsChecked = true;
                if (diag_add_cc) myAddCC.IsChecked = true;
                myHLimit.Value = HLimit;
                mynHLimit.Value = nHLimit;
                myHDecimals.Value = HDecimals;
                if (zeroing) myZeroing.IsChecked = true;
                else myZeroing.IsChecked = false;
                if (HistoryDisplay) myHistoryDisplay.IsChecked = true;
                else myHistoryDisplay.IsChecked = false;
                if (CSVOutName) myCSVOutName.IsChecked = true;
                else myCSVOutName.IsChecked = false;
                if (UsePPP) myCSVOutPP.IsChecked = true;
                else myCSVOutPP.IsChecked = false;
                myPPP.Text = PPprogram;
                myLORVARENReporterPath.Text = ReporterPath;                
                if (hideReporter)
                {
                    myReporterIcon.IsChecked = false;
                }
                else {
                    myReporterIcon.IsChecked = true;
                }
                if (b_DetailedLOCALOutput) myDetailedLOCALOutput.IsChecked = true;
                else myDetailedLOCALOutput.IsChecked = false;
                // Only the values 0, 1 and 2 select a radio button. Any other value leaves all
                // three printing options as they are.
                if (i_printing == 0) PrintNever.IsChecked = true;
                else if (i_printing == 1) PrintOnDemand.IsChecked = true;
                else if (i_printing == 2) PrintAlways.IsChecked = true;
                if (debug) WriteDebug("OnOptions: 7\n");
                if (flag_average) myAverage.IsChecked = true;
                else myAverage.IsChecked = false;
                if (tex_out_flag) myTexOut.IsChecked = true;
                else myTexOut.IsChecked = false;
                if (rtf_out_flag) myRTFOut.IsChecked = true;
                else myRTFOut.IsChecked = false;
                if (bias_adjustment_flag) myBiasAdjustment.IsChecked = true;
                else myBiasAdjustment.IsChecked = false;
                if (useOPC) myOPCOut.IsChecked = true;
                else myOPCOut.IsChecked = false;
                if (useModbus) myMBOut.IsChecked = true;
                else myMBOut.IsChecked = false;
                if (useRTDServer) myRTDSOut.IsChecked = true;
                else myRTDSOut.IsChecked = false;
                if (useMQTTServer) myMQTTOut.IsChecked = true;
                else myMQTTOut.IsChecked = false;
                // report2excel is treated as enabled for any value above -1. On closing it becomes
                // 3 or -1.
                if (report2excel > -1) myR2E.IsChecked = true;
                else myR2E.IsChecked = false;
                // Increment, position and repeat controls are editable only in modes 1 and 2.
                if (Mode == 1 || Mode == 2)
                {
                    myIncPos.IsEnabled = true;
                    myIncrement.IsEnabled = true;
                    myRepeats.IsEnabled = true;
                }
                else
                {
                    myIncPos.IsEnabled = false;
                    myIncrement.IsEnabled = false;
                    myRepeats.IsEnabled = false;
                }
                // The list is joined with semicolons, which matches the split on ';' when closing.
                // A null or empty list leaves the text box unchanged.
                if (SampleFields != null && SampleFields.Length != 0)
                {
                    mySampleFields.Text = String.Join(";", SampleFields);
                }
                // tab_visibility uses one bit per tab: 1 for home, 2 for spectrum, 4 for
                // prediction, 8 for history and 16 for diagnostics. For example, 10 gives 10 % 4 =
                // 2 > 1 (spectrum) and 10 % 16 = 10 > 7 (history), with the other three unchecked.
                // Only ticks are set here, never cleared.
                if (tab_visibility % 2 > 0) myTabHome.IsChecked = true;
                if (tab_visibility % 4 > 1) myTabSpectrum.IsChecked = true;
                if (tab_visibility % 8 > 3) myTabPrediction.IsChecked = true;
                if (tab_visibility % 16 > 7) myTabHistory.IsChecked = true;
                if (tab_visibility > 15) myTabDiag.IsChecked = true;
                if (debug) WriteDebug("OnOptions: 8\n");
                // Builds a 12-byte value from hex digit pairs. It takes the first 16 hex digits of
                // key[0] as 8 bytes and the first 8 hex digits of key[1] as 4 bytes. key[0] needs
                // at least 16 characters and key[1] at least 8, all valid hex; otherwise Substring
                // or Convert.ToByte throws.
                byte[] vv = new byte[12];
                for (int i=0; i<8; i++)
                {
                    vv[i] = Convert.ToByte(key[0].Substring(i*2, 2), 16);
                };
                for (int i = 0; i < 4; i++)
                {
                    vv[i+8] = Convert.ToByte(key[1].Substring(i * 2, 2), 16);
                };
                // Twelve bytes always encode to exactly 16 Base64 characters with no padding.
                myMachineCode.Text = Convert.ToBase64String(vv);
                if (debug) WriteDebug("OnOptions: 9\n");
                // Redraws the spectrum canvas from the current spc data so it stays visible next
                // to the opened panel.
                PaintOnCanvas(myCanvas1, spc.l_spect, 1, nw, spc.sw, spc.ew, Localization.getString("Absorbance"));
                try
                {
                    // Process1 is queued at ApplicationIdle priority. It therefore runs only after
                    // the dispatcher has finished higher-priority work such as layout and
                    // rendering of the newly shown panel, and this handler continues without
                    // waiting for it.
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(Process1));
                }
                catch(Exception ee)
                {
                    String erri = ee.Message;
                }
                if (debug) WriteDebug("OnOptions: 10\n");
            }
            else
            {                
                // Closing starts by hiding the panel and collapsing its grid column. c3 and
                // treeView1 are also set to zero width near the end of this branch.
                treeView1.Visibility = Visibility.Hidden;
                myGrid.ColumnDefinitions[3].Width = new GridLength(0);
                TabControl.PreviewMouseDown -= new System.Windows.Input.MouseButtonEventHandler(this.TabControl_PreviewMouseDown);
                // The spinner values are cast to int, which truncates any fractional part.
                Repeats = (int)myRepeats.Value;
                Increment = (int)myIncrement.Value;
                IPv4 = myIP.Text;
                QRIP = myQRIP.Text;
                // A non-empty QR address calls StartQR on every close. An empty one stops the QR
                // server only if one was created.
                if (QRIP.Length > 0) StartQR();
                else if (qr != null) qr.StopServer();
                b_SaveSpectra = false;
                // Turning on spectrum saving also shows the FN label and the Filename box on the
                // main view. Turning it off hides both.
                if (mySaveSpectra.IsChecked == true)
                {
                    b_SaveSpectra = true;
                    FN.Visibility = Visibility.Visible;
                    Filename.Visibility = Visibility.Visible;
                }
                else
                {
                    FN.Visibility = Visibility.Hidden;
                    Filename.Visibility = Visibility.Hidden;
                }
                b_DetailedLOCALOutput = false;
                if (myDetailedLOCALOutput.IsChecked == true) b_DetailedLOCALOutput = true;
                filetype = myFileFormatBox.SelectedIndex;
                deffilepath = myFilepath.Text;
                // The file name is kept only for file types 3 and 5, or for type 1 in ISImode. For
                // any other type, the Filename box is cleared and deffilename keeps its previous
                // value.
                if ((ISImode && filetype == 1) || filetype == 3 || filetype == 5)
                {
                    Filename.Text = myFilename.Text;
                    deffilename = myFilename.Text;
                }
                else Filename.Text = "";
                if (myNewFileEachDay.IsChecked == true) nfed = true;
                else nfed = false;
                if (myAddSN.IsChecked == true) astf = true;
                else astf = false;
                sn = mySN.Text;
                ss = (int)mySS.Value;
                rs = (int)myRS.Value;
                bgtimer = (int)myBGT.Value;
                // An empty or non-numeric entry keeps the previous value.
                if (Single.TryParse(myDRR.Text, out float drr)) swi = drr;
                if (Single.TryParse(myDDR.Text, out float ddr)) diag_res = ddr;
                detChange = (float) myDetChange.Value;
                ssw = (float) mySWL.Value;
                sew = (float) myEWL.Value;
                if (mySNDRecall.IsChecked == true) SNDRecall = true;
                else SNDRecall = false;
                if (myPreScan.IsChecked == true) preScan = true;
                else preScan = false;
                // Splitting keeps empty entries. For example, "Lot;Batch;" becomes three fields,
                // the last one empty. An empty box sets the list to null.
                if (mySampleFields.Text.Length > 0)
                {
                    SampleFields = mySampleFields.Text.Split(';');
                }
                else SampleFields = null;
                // More than ten fields only produces a notice. The full list is kept and saved.
                if (SampleFields != null && SampleFields.Length > 10)
                {
                    _ = await DialogManager.ShowMessageAsync(this, Localization.getString("Info"), "Only 10 additional sample fields supported presently.");
                }
                // A folder that exists is taken as is. A non-empty folder that does not exist
                // produces a warning and leaves the old setting unchanged. An empty box resets the
                // setting to the built-in default folder. The same rule is repeated for the out
                // and archive folders.
                if (Directory.Exists(myABSin.Text)) ABS_infolder = myABSin.Text;
                else
                {
                    if (myABSin.Text.Equals("")==false) _ = await DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("Folder") + " '" + myABSin.Text + "' " + Localization.getString("doesnotexist")+".");
                    else ABS_infolder = "c:\\users\\public\\BlueScan\\ABS\\In"; 
                }
                if (Directory.Exists(myABSout.Text)) ABS_outfolder = myABSout.Text;
                else
                {
                    if (myABSout.Text.Equals("") == false) _ = await DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("Folder") + " '" + myABSout.Text + "' " + Localization.getString("doesnotexist") + ".");
                    else ABS_outfolder = "c:\\users\\public\\BlueScan\\ABS\\Out"; 
                }
                if (Directory.Exists(myABSarchive.Text)) ABS_archivefolder = myABSarchive.Text;
                else
                {
                    if (myABSarchive.Text.Equals("") == false) _ = await DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("Folder") + " '" + myABSarchive.Text + "' " + Localization.getString("doesnotexist") + ".");
                    else ABS_archivefolder = "c:\\users\\public\\BlueScan\\ABS\\Archive";
                }
                diag_repeats = (int) myDRepeats.Value;
                diag_ss = (int) myDSS.Value;
                // The diagnostic selection mask is rebuilt from zero. For example, energy, noise
                // and peak-to-peak ticked give 1 + 4 + 16 = 21, which the opening branch decodes
                // back to the same boxes.
                diag_select = 0;
                if (myDiagEnergyS.IsChecked == true) diag_select += 1;
                if (myDiagWLS.IsChecked == true) diag_select += 2;
                if (myDiagNoiseS.IsChecked == true) diag_select += 4;
                if (myDiagAbsS.IsChecked == true) diag_select += 8;
                if (myDiagP2PS.IsChecked == true) diag_select += 16;
                sEmail = mySendEmail.Text;
                sServer = mySendServer.Text;
                sPassword = mySendPassword.Password;
                // An empty port box keeps the old port. Non-numeric text makes int.TryParse store
                // 0, so "abc" sets sPort to 0.
                if (mySendPort.Text.Length > 0) int.TryParse(mySendPort.Text, out sPort);
                // The notice appears only when spectrum sending is on and the port is not one of
                // 25, 4666 or 587. The port is saved either way.
                if (sendSpectra == true && sPort != 25 && sPort != 4666 && sPort != 587)
                {
                    _ = await DialogManager.ShowMessageAsync(this, Localization.getString("Info"), Localization.getString("SMTPWithSSLOnPort")+sPort.ToString()+Localization.getString("PresentlyNotSupported"));
                }
                if (CBBackupDB.IsChecked == true) backURL = true;
                else backURL = false;
                if (CBBackupDBResults.IsChecked == true) backURLResults = true;
                else backURLResults = false;
                // The cast truncates after scaling. For example, a slider value of 2.54 becomes
                // 25.4 and is stored as 25.
                backupEach = (int)(BackupEach.Value * 10.0f);
                if (CBCheckModels.IsChecked == true) checkURL = true;
                else checkURL = false;
                if (CBForceUpdateModels.IsChecked == true) forceCheckURL = true;
                else forceCheckURL = false;
                sURL = myURL.Text;
                sURLUser = myURLUser.Text;
                sURLPassword = myURLPassword.Password;
                // Uses the same port rule as the mail port: an empty box keeps the old value and
                // unparsable text stores 0.
                if (myURLPort.Text.Length > 0) int.TryParse(myURLPort.Text, out sURLPort);
                sURLKeyFile = myURLKeyFile.Text;
                SNetworkName = mySaBiNANetwork.Text;
                if (mySaBiNANetworkCB.IsChecked == true) flag_SaBiNA = true;
                else flag_SaBiNA = false;
                if (mySaBiNANetworkCB1.IsChecked == true) flag_SaBiNA1 = true;
                else flag_SaBiNA1 = false;
                // If the selected item is not a string, language becomes null. LanguageChanged1
                // then passes English instead.
                language = myLanguage.SelectedItem as String;
                LanguageChanged();
                if (myColorBl.IsChecked == true) colorblind = true;
                else colorblind = false;
                // A changed password must be typed again in a second dialog. Cancelling or a
                // mismatch keeps the old password and shows a notice; only an exact match replaces
                // it.
                if (password != myPassword.Password)
                {
                    LoginDialogSettings lds = new LoginDialogSettings()
                    {
                        ShouldHideUsername = true,
                        AffirmativeButtonText = Localization.getString("Continue")
                    };
                    LoginDialogData ldd = await DialogManager.ShowLoginAsync(this, Localization.getString("PasswordDialog"), Localization.getString("ConfirmPassword"), lds);
                    if (ldd == null || ldd.Password != myPassword.Password)
                    {
                        _ = await DialogManager.ShowMessageAsync(this, Localization.getString("Info"), Localization.getString("PasswordKeep"));
                    }
                    else password = myPassword.Password;
                }
                csvinseparator = mySeparator.Text;
                if(csvinseparator == "TAB") csvinseparator = "\t";
                csvseparator = myCSVSeparator.Text;
                if (csvseparator == "TAB") csvseparator = "\t";
                if (myDontArchive.IsChecked == true) DontArchive = true;
                else DontArchive = false;
                if (myDontArchive.IsChecked == true) DontArchive = true;
                else DontArchive = false;
                if (myLORVARENWindow.IsChecked == true) ITGNIR_window = true;
                else ITGNIR_window = false;
                if (myDemo.IsChecked == true) Demo = true;
                else Demo = false;
                // Stand-alone mode drops the socket reference. As a result, the spectrometer
                // command block below is skipped because sock is null.
                if (myStandAlone.IsChecked == true)
                {
                    StandAlone = true;
                    sock = null;
                }
                else
                {
                    StandAlone = false;
                }
                if (myAutoUpdate.IsChecked == true) AutoUpdate = true;
                else AutoUpdate = false;
                if (myForceStopp.IsChecked == true) force_stopp = true;
                else force_stopp = false;
                if (myAddCC.IsChecked == true) diag_add_cc = true;
                else diag_add_cc = false;
                // This runs even when the box is empty. Empty or non-numeric text sets
                // daysToDiagnostic to 0.
                int.TryParse(myPeriodDiag.Text, out daysToDiagnostic);
                HLimit = (double) myHLimit.Value;
                nHLimit = (double) mynHLimit.Value;
                HDecimals = (int) myHDecimals.Value;
                if (myZeroing.IsChecked == true) zeroing = true;
                else zeroing = false;
                if (myHistoryDisplay.IsChecked == true) HistoryDisplay = true;
                else HistoryDisplay = false;
                if (myCSVOutName.IsChecked == true) CSVOutName = true;
                else CSVOutName = false;
                if (myAverage.IsChecked == true) flag_average = true;
                else flag_average = false;
                if (myCSVOutPP.IsChecked == true) UsePPP = true;
                else UsePPP = false;
                PPprogram = myPPP.Text;
                ReporterPath = myLORVARENReporterPath.Text;
                // The reporter buttons are hidden by setting both their visibility and a zero
                // width, so they also give up their space in the layout. hideReporter stores the
                // inverse of the checkbox.
                if (myReporterIcon.IsChecked == true)
                {
                    BtnReport.Visibility = Visibility.Visible;
                    BtnReport.Width = 120;
                    myFFMReport.Visibility = Visibility.Visible;
                    myFFMReport.Width = 100;
                    hideReporter = false;
                }
                else {
                    BtnReport.Visibility = Visibility.Hidden;
                    BtnReport.Width = 0;
                    myFFMReport.Visibility = Visibility.Hidden;
                    myFFMReport.Width = 0;
                    hideReporter = true;
                }
                if (myTexOut.IsChecked == true) tex_out_flag = true;
                else tex_out_flag = false;
                if (myRTFOut.IsChecked == true) rtf_out_flag = true;
                else rtf_out_flag = false;
                if (myBiasAdjustment.IsChecked == true) bias_adjustment_flag = true;
                else bias_adjustment_flag = false;
                // OPC is started when it was not enabled before or is not marked as running, so
                // re-saving with OPC already running does not start it twice. Disabling
                // disconnects only if it was marked as running.
                if (myOPCOut.IsChecked == true)
                {
                    if (!useOPC || !OPCused)
                    {
                        StartOPC();
                        OPCused = true;
                    }
                    useOPC = true;
                }
                else
                {
                    if (OPCused) opc.disconnect();
                    OPCused = false;
                    useOPC = false;
                }
                if (myMBOut.IsChecked == true)
                {
                    // Each start creates a new ModBus object. The method then polls start_finished
                    // every 200 ms up to 20 times, blocking this thread for at most 4 seconds. If
                    // started is false, a warning shows for 5000 ms and ModbusUsed stays false
                    // while useModbus becomes true, so the next save with the box ticked tries
                    // again.
                    if (!useModbus || !ModbusUsed)
                    {
                        mb = new ModBus();
                        mb.debug = debug;
                        mb.logdir = logdir;
                        mb.connect();
                        int count = 0;
                        while (!mb.start_finished && count < 20)
                        {
                            Thread.Sleep(200);
                            count++;                            
                        }
                        String StartingModbusConnection = "\n"+Localization.getString("StartingModbusConnection") + ": ";
                        if (mb.started)
                        {
                            StartingModbusConnection = StartingModbusConnection + " " + Localization.getString("success");
                            ModbusUsed = true;
                        }
                        else 
                        {
                            StartingModbusConnection = StartingModbusConnection + " " + Localization.getString("failed");
                            HourGlassMessageBox.Show(StartingModbusConnection, "Warning", 5000);
                            ModbusUsed = false;
                        }
                    }
                    useModbus = true;
                }
                else
                {
                    // The Modbus object is disconnected only when a start succeeded earlier.
                    if (ModbusUsed) mb.disconnect();
                    ModbusUsed = false;
                    useModbus = false;
                }
                // The RTD server follows the same start and stop pattern as OPC, using its own
                // enabled and running flags.
                if (myRTDSOut.IsChecked == true)
                {
                    if (!useRTDServer || !RTDServerUsed)
                    {
                        rtds.StartServer(); 
                        RTDServerUsed = true;
                    }
                    useRTDServer = true;
                }
                else
                {
                    if (RTDServerUsed) rtds.StopServer();
                    useRTDServer = false;
                    RTDServerUsed = false;
                }
                // The MQTT server follows the same start and stop pattern, using useMQTTServer and
                // MQTTServerUsed.
                if (myMQTTOut.IsChecked == true)
                {
                    if (!useMQTTServer || !MQTTServerUsed)
                    {
                        mqtt.StartServer(); 
                        MQTTServerUsed = true;
                    }
                    useMQTTServer = true;
                }
                else
                {
                    if (MQTTServerUsed) mqtt.StopServer();
                    useMQTTServer = false;
                    MQTTServerUsed = false;
                }
                // Enabling always stores 3, so whatever enabled value was loaded is replaced by 3
                // on every save.
                if (myR2E.IsChecked == true) report2excel = 3;
                else report2excel = -1;
                if (myFFGUI.IsChecked == true) ffm = true;
                else ffm = false;
                if (myFFClose.IsChecked == true) ffm_close = true;
                else ffm_close = false;
                if (myFFStay.IsChecked == true) ffm_stay = true;
                else ffm_stay = false;
                // The tab mask is rebuilt with the same bit values the opening branch decodes. For
                // example, home and history ticked give 1 + 8 = 9.
                tab_visibility = 0;
                if (myTabHome.IsChecked == true) tab_visibility += 1;
                if (myTabSpectrum.IsChecked == true) tab_visibility += 2;
                if (myTabPrediction.IsChecked == true) tab_visibility += 4;
                if (myTabHistory.IsChecked == true) tab_visibility += 8;
                if (myTabDiag.IsChecked == true) tab_visibility += 16;
                // All five views are hidden first and then re-shown from the mask. For example, a
                // mask of 3 shows only myFfmView and mySpectrumView.
                myFfmView.Visibility = Visibility.Hidden;
                mySpectrumView.Visibility = Visibility.Hidden;
                myPredictions.Visibility = Visibility.Hidden;
                myHistory.Visibility = Visibility.Hidden;
                myDiagOut.Visibility = Visibility.Hidden;
                // The debug flags are updated before the final INI write, so the debug copy of the
                // INI written at the end follows the new setting.
                if (myDebug.IsChecked == true) debug = true;
                else debug = false;
                if (myDebug2.IsChecked == true) debug2 = true;
                else debug2 = false;
                if (tab_visibility % 2 > 0) myFfmView.Visibility = Visibility.Visible;
                if (tab_visibility % 4 > 1) mySpectrumView.Visibility = Visibility.Visible;
                if (tab_visibility % 8 > 3) myPredictions.Visibility = Visibility.Visible;
                if (tab_visibility % 16 > 7) myHistory.Visibility = Visibility.Visible;
                if (tab_visibility > 15) myDiagOut.Visibility = Visibility.Visible;
                myClose.IsEnabled = true;
                Scan.IsEnabled = true;
                FFMScan.IsEnabled = true;
                // Along with re-enabling the close and scan buttons, the stop button is hidden.
                // This also clears one of the states that blocks the handler at its start.
                myStop.Visibility = Visibility.Hidden;
                if (myISIScan.IsChecked == true) flag_isiscan = true;
                else flag_isiscan = false;
                if (myLanneTia.IsChecked == true) flag_LanneTia = true;
                else flag_LanneTia = false;
                if (myLanneTiaAG.IsChecked == true) flag_LanneTiaAG = true;
                else flag_LanneTiaAG = false;

                // The licence code decrypts to a dot-separated string; it is accepted only if its
                // first two parts equal the two key parts and the third contains the product name.
                // A non-empty code that fails leaves the previous licence flag unchanged, also one
                // that does not decrypt or has fewer than three parts.
                if (myLicenseCode.Text.Length > 0)
                {
                    string lic = myLicenseCode.Text;
                    try
                    {
                        string[] keylic = Encryption.SimpleDecrypt(lic, crypt, crypt, 0).Split('.');
                        if (keylic[0] == key[0] && keylic[1] == key[1] && keylic[2].Contains("BlueScan"))
                        {
                            flag_BlueScan_license = true;
                        }
                    }
                    catch (Exception) { }
                }
                else
                {
                    flag_BlueScan_license = false;
                }
                // In the ffm layout, c2 collapses, TC2 switches to index 1, the first tab is
                // selected and c1 becomes 440 wide. For example, a 1200-wide window gives c0 760.
                // OnFFM runs after this layout is set.
                if (ffm)
                {
                    c2.Width = new GridLength(0);
                    TC2.SelectedIndex = 1; 
                    myFfmView.Visibility = Visibility.Visible;
                    myFfmView.IsEnabled = true;
                    TabControl.SelectedIndex = 0;
                    Options.Visibility = Visibility.Visible;
                    CloseOptions.Visibility = Visibility.Hidden;
                    c0.Width = new GridLength(Math.Max(0, Width - 440));
                    c1.Width = new GridLength(440);
                    OnFFM();
                }
                else {
                    // In the standard layout, c1 is 320 wide and c2 is 25 wide. For example, a
                    // 1200-wide window gives c0 850.
                    TC2.SelectedIndex = 0; 
                    myFfmView.Visibility = Visibility.Hidden;
                    myFfmView.IsEnabled = false;
                    TabControl.SelectedIndex = 1;
                    Options.Visibility = Visibility.Visible;
                    CloseOptions.Visibility = Visibility.Hidden;
                    c0.Width = new GridLength(Math.Max(0, Width - 350));
                    c1.Width = new GridLength(320);
                    c2.Width = new GridLength(25);
                }
                c3.Width = new GridLength(0);
                treeView1.Width = 0;
                // send settings to spectrometer
                if (sock!=null && sock.Connected)
                {
                    string request = "";
                    byte[] bytesSent = null;
                    try
                    {
                        // When twm is set, two mode commands are sent; otherwise only top window
                        // mode 0 is sent.
                        if (twm)
                        {
                            request = "top_window_mode 1\r\n";
                            bytesSent = Encoding.ASCII.GetBytes(request);
                            sock.Send(bytesSent, bytesSent.Length, 0);
                            Thread.Sleep(200);
                            request = "small_cup_mode 1\r\n";
                            bytesSent = Encoding.ASCII.GetBytes(request);
                            sock.Send(bytesSent, bytesSent.Length, 0);
                            Thread.Sleep(200);
                        }
                        else
                        {
                            request = "top_window_mode 0\r\n";
                            bytesSent = Encoding.ASCII.GetBytes(request);
                            sock.Send(bytesSent, bytesSent.Length, 0);
                            Thread.Sleep(300);
                        }
                        // The sample-scans and reference-scans commands carry the values just read
                        // from mySS and myRS.
                        request = "set sample scans " + ss.ToString() + "\r\n";
                        bytesSent = Encoding.ASCII.GetBytes(request);
                        sock.Send(bytesSent, bytesSent.Length, 0);
                        Thread.Sleep(300);
                        request = "set reference scans " + rs.ToString() + "\r\n";
                        bytesSent = Encoding.ASCII.GetBytes(request);
                        sock.Send(bytesSent, bytesSent.Length, 0);
                        Thread.Sleep(300);
                        // The stored value is multiplied by 60 before sending. For example, 5 is
                        // sent as 300.
                        request = "bgtimer " + (bgtimer * 60) + "\r\n";
                        bytesSent = Encoding.ASCII.GetBytes(request);
                        sock.Send(bytesSent, bytesSent.Length, 0);
                        Thread.Sleep(300);
                        // Values below 0.5 prompt to raise data_res to 0.5, and values above 2.0
                        // prompt to lower it to 2.0. The messages show the value before any
                        // change, and declining keeps it.
                        if (data_res < 0.5f)
                        {
                            MessageDialogResult ans = await DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("TheSelectedDataResolutionIsLower") + data_res.ToString() + " nm\r\n"+Localization.getString("InstrumentDataResolution") + "\r\n\r\n"+Localization.getString("WillSetDataResolution")+ data_res.ToString() + " nm.)", MessageDialogStyle.AffirmativeAndNegative);
                            if (ans == MessageDialogResult.Affirmative)
                            {
                                data_res = 0.5f;
                            }
                        }
                        else if (data_res > 2.0f)
                        {
                            MessageDialogResult ans = await DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("TheSelectedDataResolutionIsHigher") + data_res.ToString() + "\r\n\r\n" + Localization.getString("WillSetDataResolution") + data_res.ToString() + " nm.)", MessageDialogStyle.AffirmativeAndNegative);
                            if (ans == MessageDialogResult.Affirmative)
                            {
                                data_res = 2.0f;
                            }
                        } 
                        // A value outside this list prompts to use 2.0. For example, 3.0 first
                        // gets the above-2.0 prompt; if that is declined, it still fails this list
                        // and is asked about again. A declined 0.25 passes the list, so only one
                        // prompt is shown.
                        if(data_res != 0.1f && data_res != 0.25f && data_res != 0.5f && data_res != 1.0f && data_res != 2.0f && data_res != 4.0f && data_res != 5.0f && data_res != 7.0f && data_res != 10.0f)
                        {
                            MessageDialogResult ans = await DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("TheSelectedDataResolutionWillResult") + data_res.ToString()  + "\r\n\r\n" + Localization.getString("WillSetDataResolutionToIndustryStandard")+data_res.ToString() + " nm.)", MessageDialogStyle.AffirmativeAndNegative);
                            if (ans == MessageDialogResult.Affirmative)
                            {
                                data_res = 2.0f;
                            }
                        }
                        // Whatever data_res ends up as after the prompts is sent as the
                        // resolution.
                        request = "set rez " + data_res.ToString() + "\r\n";
                        bytesSent = Encoding.ASCII.GetBytes(request);
                        sock.Send(bytesSent, bytesSent.Length, 0);
                        Thread.Sleep(200);
                        // Four wavelength ranges are sent. The secscan range is fixed at 2550 to
                        // 1650. The priscan range runs from 1650 to detChange, terscan from
                        // detChange to ssw, and the final range from ssw to sew.
                        request = "set secscan wavelength 2550 1650\r\n";
                        bytesSent = Encoding.ASCII.GetBytes(request);
                        sock.Send(bytesSent, bytesSent.Length, 0);
                        Thread.Sleep(200);
                        request = "set terscan wavelength "+detChange.ToString()+" "+ssw.ToString()+"\r\n";
                        bytesSent = Encoding.ASCII.GetBytes(request);
                        sock.Send(bytesSent, bytesSent.Length, 0);
                        Thread.Sleep(200);
                        request = "set priscan wavelength 1650 "+detChange.ToString()+"\r\n";
                        bytesSent = Encoding.ASCII.GetBytes(request);
                        sock.Send(bytesSent, bytesSent.Length, 0);
                        Thread.Sleep(200);
                        request = "set final wavelength "+ssw.ToString()+" " + sew.ToString()+"\r\n";
                        bytesSent = Encoding.ASCII.GetBytes(request);
                        sock.Send(bytesSent, bytesSent.Length, 0);
                        Thread.Sleep(200);
                        // The number of spectrum points follows from the range and the resolution.
                        // For example, ssw 1000, sew 2500 and data_res 2 give (1500 / 2) + 1 =
                        // 751. The spc arrays are reallocated at that size, which discards the
                        // previous spectrum. This happens only when the socket is connected.
                        wnw = (int)((sew - ssw) / data_res) + 1;
                        spc.nw = wnw;
                        spc.l_spect = new float[1, wnw];
                        spc.spect = new float[wnw];
                        // Cup reading is enabled only in mode 3 and disabled in every other mode.
                        if (Mode == 3)
                        {
                            request = "enable cup read 1\r\n";
                            bytesSent = Encoding.ASCII.GetBytes(request);
                            sock.Send(bytesSent, bytesSent.Length, 0);
                        }
                        else
                        {
                            request = "enable cup read 0\r\n";
                            bytesSent = Encoding.ASCII.GetBytes(request);
                            sock.Send(bytesSent, bytesSent.Length, 0);
                        }
                    }
                    catch (SocketException se)
                    {
                        String test = se.Message;
                        _ = DialogManager.ShowMessageAsync(this, Localization.getString("Error"), Localization.getString("LostConnectionITGNIR"));
                    }
                    Thread.Sleep(200);
                }
                // Modes 3, 4, 5 and 6 lock the sample name, ID, model and PC fields. Scanning
                // stays possible in those modes except mode 6.
                if (Mode == 4 || Mode == 5 || Mode == 3 || Mode == 6)
                {
                    Samplename.IsEnabled = false;
                    SampleID.IsEnabled = false;
                    myModels.IsEnabled = false;
                    PC.IsEnabled = false;
                    if (Mode == 6) Scan.IsEnabled = false;
                    else Scan.IsEnabled = true;
                }
                else
                {
                    Samplename.IsEnabled = true;
                    SampleID.IsEnabled = true;
                    myModels.IsEnabled = true;
                    PC.IsEnabled = true;
                    Scan.IsEnabled = true;
                }
                // The network info button is shown when either model checking or database backup
                // is on. When hidden, its width is also zero.
                if (!checkURL && !backURL)
                {
                    BtnNetInfo.Visibility = Visibility.Hidden;
                    BtnNetInfo.Width = 0;
                }
                else {
                    BtnNetInfo.Visibility = Visibility.Visible;
                    BtnNetInfo.Width = 100;
                }
                // reload missing sample fields            
                HashSet<string> mf = new HashSet<string>();
                for (int i = 0; i < calModels.Count; i++)
                {
                    for (int ii = 0; ii < calModels[i].PSUDFs.Length; ii++)
                    {
                        bool MissingField = true;
                        if (SampleFields != null)
                        {
                            for (int j = 0; j < SampleFields.Length; j++)
                            {
                                if (SampleFields[j] == calModels[i].PSUDFs[ii]) MissingField = false;
                            }
                        }
                        if (MissingField && calModels[i].PSUDFs[ii].Length > 0) mf.Add(calModels[i].PSUDFs[ii]);
                    }
                }
                if (mf.Count > 0)
                {
                    List<string> sl = new List<string>();
                    if (SampleFields != null) sl = SampleFields.ToList();
                    for (int i = 0; i < mf.Count; i++)
                    {
                        sl.Add(mf.ElementAt(i));
                    }
                    SampleFields = sl.ToArray();
                }
                // In debug mode, a copy of the INI is first appended to the debug log. The real
                // INI file is then written with the new settings.
                if (debug) WriteINI(new StreamWriter(debuglog, append: true));
                WriteINI();
                // oldlastModel is cleared and the canvas is redrawn. The redraw uses the spc
                // arrays, which were reallocated above when the spectrometer was connected.
                oldlastModel = "";
                PaintOnCanvas(myCanvas1, spc.l_spect, 1, nw, spc.sw, spc.ew, Localization.getString("Absorbance"));                
            }           
        }

        /// <summary>
        /// Switches the texts to the selected language and relabels the buttons that show them.
        /// </summary>
        private void LanguageChanged()
        {
            // LanguageChanged1 runs first, so the labels set below follow the current language
            // field.
            LanguageChanged1();
            Options.Content = Localization.getString("Options");
            CloseOptions.Content = Localization.getString("Close");
            Scan.Content = Localization.getString("Scan");
            FFMScan.Content = Localization.getString("Scan");
            BtnOk.Content = Localization.getString("save");
            BtnCancel.Content = Localization.getString("Cancel");
        }

        /// <summary>
        /// Switches the texts to the selected language (before a dialog is shown).
        /// </summary>
        private void LanguageChanged1()
        {
            // A null language is passed as English.
            Localization.getString("Options", language ?? "English");
        }
    }
}
