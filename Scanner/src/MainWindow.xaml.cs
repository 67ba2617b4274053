/*
 * Runs one spectral scan on a BackgroundWorker and mirrors its progress in the window. StartScan
 * resets the shared flags, picks the reference and sample revolution counts, and starts
 * worker_DoWork. The worker drives either the LanneTia serial instrument or the TCP instrument,
 * builds the absorbance spectrum in spc, saves it, predicts it and stores the results. Each step
 * goes out as an integer code through Report, and worker_ProgressChanged acts on it on the UI
 * thread. Fields such as busy_reading, error, stopped, full_scan and wl carry state between the
 * two threads, while InitInstrument wires the instrument callbacks that end each InstrumentCommand
 * wait.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using LanneTia;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using static LanneTia.MSI;
using WPF = System.Windows.Controls;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        // progressChanged function for OnBlueScanDirect() and OnSimpleBluescan()
        private void worker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // Every branch sits inside this try, so any exception on the UI thread ends up in a
            // message box instead of escaping the event.
            try
            {
                // The value is used as a command code, not as a percentage: negative values, 999,
                // 1000, 2000, 3000 to 3002 and 9999 pick actions, and other positive values are
                // progress steps.
                int pers = e.ProgressPercentage;
                // One bar unit per reference revolution, per sample revolution and per first
                // sub-scan; for example int_rs = 4 and int_ss = 10 give a maximum of 21.
                pb.Maximum = int_rs + int_ss + 7;
                // worker_DoWork reports -500 when touch mode is used with a model name that does
                // not end in "models" or "models-enc", and then returns without scanning.
                if (pers == -500)
                {
                    _ = this.ShowMessageAsync(Localization.getString("Info"), "Only Alligator modelsets supported, when running BlueScan in Simple Graphical User interface.", MessageDialogStyle.Affirmative);
                    return;
                }
                // -414 runs the LanneTia measurement. worker_DoWork blocks on busy_reading until
                // this branch clears it.
                if (pers == -414)
                {
                    // The doubled count also serves as the timeout in seconds for the wait loop
                    // below; int_rs = 4 and int_ss = 10 give 35.
                    pb.Maximum = 2 * (int_rs + int_ss) + 7;
                    myFFpb.Maximum = 2 * (int_rs + int_ss) + 7;
                    Console.Out.WriteLine("-- Progress " + 0.ToString() + "/" + pb.Maximum.ToString());
                    // An even reference count is split evenly before and after the sample: int_rs
                    // = 4 gives 2 before and 2 after.
                    int nCeramicRevsBefore = int_rs / 2;
                    int nSampleRevs = int_ss;
                    int rescanMode = (int)myDSS.Value;
                    int nCeramicRevsAfter = int_rs / 2;
                    // With an odd count all reference revolutions come first; int_rs = 5 gives 5
                    // before and 0 after, because 5 / 2 * 2 is 4.
                    if (int_rs / 2 * 2 != int_rs)
                    {
                        nCeramicRevsBefore = int_rs;
                        nCeramicRevsAfter = 0;
                    }

                    Console.Out.WriteLine(" " + nCeramicRevsBefore.ToString() + " " + nSampleRevs.ToString() + " " + nCeramicRevsAfter.ToString());
                    // The driver call runs on its own thread and writes its result into wl.
                    // worker_DoWork nulls wl before reporting -414, so a failed call leaves wl
                    // null, which the worker treats as no sample present.
                    Thread th1 = new Thread(() =>
                    {
                        try
                        {
                            wl = MSI.GetSpectralDataFromInstrument(nCeramicRevsBefore, nSampleRevs, 0, 0, nCeramicRevsAfter);
                        }
                        catch (Exception ex)
                        {
                            Console.Out.WriteLine("t: " + ex.Message);
                        }
                    });
                    // The apartment state can only be set before the thread starts.
                    th1.SetApartmentState(ApartmentState.STA);
                    th1.Start();

                    bool run_this = true;
                    int cnt = 0;
                    try
                    {

                        // Polls once a second and stops when the measuring thread ends or when cnt
                        // passes pb.Maximum seconds.
                        while (run_this)
                        {
                            Thread.Sleep(1000);
                            cnt++;
                            Console.Out.WriteLine("-- " + cnt.ToString() + "/" + pb.Maximum.ToString());
                            if (cnt > pb.Maximum)
                                run_this = false;
                            if (!th1.IsAlive)
                                run_this = false;
                        }
                        // The thread is still running only when the time limit was reached.
                        if (th1.IsAlive)
                        {
                            th1.Abort();
                            Console.Out.WriteLine("Timeout, no sample present?");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Out.WriteLine("t1: " + ex.Message);
                    }
                    // Waits for the measuring thread to end before the worker is released.
                    th1.Join();
                    // Clearing busy_reading ends worker_DoWork's wait loop, and the worker then
                    // checks wl.
                    busy_reading = false;
                    return;
                }
                // -413 passes the selected transport cell entry to the driver. Index 2 is sent as
                // 4, and other indexes are sent unchanged.
                if (pers == -413)
                {
                    int index = myInstrument2.SelectedIndex;
                    if (index == 2)
                        index = 4;
                    MSI.transportCellFullness = index;
                    return;
                }
                // -412 runs before -414. worker_DoWork keeps this array as its wavelength axis
                // before nulling wl.
                if (pers == -412)
                {
                    // generate wl array based on requested wavelengths
                    wl = MSI.nirRawDataInfo.requestedWavelengths.Concat(MSI.nirRawDataInfo.requestedWavelengths).ToArray();
                    return;
                }

                // -400 sets stopped, which the worker checks between revolutions. Unlike most
                // codes it does not return, so the later steps still run.
                if (pers == -400)
                {
                    _ = this.ShowMessageAsync(Localization.getString("Warning"), "Timeout", MessageDialogStyle.Affirmative);
                    stopped = true;
                }
                else
                {
                    // -103, -102 and -101 report problems with the sample-list file; only -103
                    // also clears the sample fields.
                    if (pers == -103)
                    {
                        _ = this.ShowMessageAsync(Localization.getString("Warning"), Localization.getString("NoSampleInFile") + " in " + oldProbenNameDatei, MessageDialogStyle.Affirmative);
                        Samplename.Text = "";
                        SampleID.Text = "";
                        return;
                    }
                    if (pers == -102)
                    {
                        _ = this.ShowMessageAsync(Localization.getString("Warning"), Localization.getString("NoSampleInFile") + " " + ProbenNameDatei, MessageDialogStyle.Affirmative);
                        return;
                    }
                    if (pers == -101)
                    {
                        _ = this.ShowMessageAsync(Localization.getString("Warning"), Localization.getString("MissformattedSampleList") + ": " + ProbenNameDatei + "\n\n" + Localization.getString("FormatSampleList") + "\n\n" + Localization.getString("Separator") + " " + Localization.getString("from") + " " + Localization.getString("Options") + ", " + Localization.getString("Output"), MessageDialogStyle.Affirmative);
                        return;
                    }
                    // -100 asks, through OnAsync2(1), whether the sample-list file name should be
                    // cleared.
                    if (pers == -100)
                    {
                        _ = OnAsync2(1);
                        return;
                    }
                    // errormessage is shown once and then emptied, so it does not appear again at
                    // completion.
                    if (pers == -11)
                    {
                        _ = this.ShowMessageAsync(Localization.getString("Error"), errormessage, MessageDialogStyle.Affirmative);
                        errormessage = "";
                        return;
                    }
                    // -2 is the first code worker_DoWork reports and resets the bar before the
                    // scan.
                    if (pers == -2) // initial values
                    {
                        pb.Value = 0;
                        return;
                    }
                    // -1 follows a stop. A stop recorded in stopTime less than a minute earlier
                    // gets its own message, and any older one gets the generic stop message.
                    if (pers == -1) // initial values
                    {
                        pb.Value = 0;
                        if (DateTime.Now - stopTime < TimeSpan.FromMinutes(1))
                            _ = this.ShowMessageAsync(Localization.getString("Info"), "Probenauslauf voll.", MessageDialogStyle.Affirmative);
                        else
                            _ = this.ShowMessageAsync(Localization.getString("Info"), Localization.getString("StoppPressed"), MessageDialogStyle.Affirmative);
                        return;
                    }
                    // Code 10 does not return, so the switch below also sets both bars to 10.
                    if (pers == 10)
                    {
                        // In flag_randr mode the selected FFMSample3ID entry and its index are
                        // stored for the scan; with no selection the earlier values stay.
                        if (flag_randr)
                        {
                            if (FFMSample3ID.SelectedIndex > -1)
                            {
                                flakerid = FFMSample3ID.SelectedItem.ToString();
                                flakeridpos = FFMSample3ID.SelectedIndex.ToString();
                            }
                        }
                    }
                    else if (filetype == 1 && pers == 100)
                    {
                        // For ISI files, code 100 only refreshes the file name and path boxes.
                        myFilename.Text = filename;
                        myFilepath.Text = filepath;
                        return;
                    }
                }

                // display results in scan text boxes but don't record
                if ((Mode == 5 || Mode == 4 || Mode == 3) && pers < 50)
                {
                    // In modes 3 to 5, every code below 50 that gets this far (for example -400,
                    // 10, 4 and the revolution steps) copies the current sample and model names
                    // into both layouts.
                    Samplename.Text = samplename;
                    SampleID.Text = sampleid;
                    FFMSamplename.Text = samplename;
                    FFMSampleID.Text = sampleid;
                    // The print button is hidden whenever the displayed model changes; code 1000
                    // shows it again when i_printing is 1.
                    if (PC.Text != lastModel) myFFMPrint.Visibility = Visibility.Hidden;
                    PC.Text = lastModel;
                    // Runs the same handling as when the model field loses focus, so the new model
                    // text is applied.
                    PC_FocusLost();
                    FFMModelname.Text = modelName;
                }
                // 999, 3000 to 3002 and 9999 never move the bars. Any other positive code,
                // including 4, 1000 and 2000, sets both bars, and WPF coerces values above
                // Maximum, so 1000 and 2000 show full bars.
                switch (pers)
                {
                    case 999:  // rescan > transparent
                    case 3000:
                    case 3001:
                    case 3002:
                    case 9999:
                        break;
                    default:
                        if (pers > 0)
                        {
                            pb.Value = pers;
                            // The touch bar's maximum goes back to the single-pass count here,
                            // replacing the doubled value set by -414.
                            myFFpb.Maximum = int_rs + int_ss + 7;
                            myFFpb.Value = pers;
                        }
                        break;
                }

                // backup if filename was not set correctly
                if (pers == 4)
                {
                    // Code 4 rebuilds the output file name: it keeps the part after the last
                    // backslash or uses deffilename when none is returned. For example,
                    // "C:\data\wheat-" becomes "wheat" and then "wheat.nir" for ISI files.
                    string fileN = GetSpectraFileName("", DateTime.Now);
                    if (fileN == "") { filename = deffilename; }
                    else filename = fileN.Substring(fileN.LastIndexOf("\\") + 1);

                    if (filename.EndsWith("-")) filename = filename.Substring(0, filename.Length - 1);
                    if (filetype == 1)
                    {
                        if (!filename.ToLower().EndsWith(".nir"))
                        {
                            filename += ".nir";
                        }
                        // readISIhead overwrites spc.nw, so the current count is saved and
                        // restored after a successful read; on failure the name is shown without a
                        // tooltip count.
                        int nc = spc.nw;
                        if (spc.readISIhead(filepath + @"\" + filename) < 0)
                        {
                            Filename.Text = filename;
                        }
                        else
                        {
                            Filename.Text = filename;
                            Filename.ToolTip = "n = " + spc.ns.ToString();
                            spc.nw = nc;
                        }
                    }
                    else if (filetype == 2)
                    {
                        if (!filename.ToLower().EndsWith(".csv"))
                        {
                            filename += ".csv";
                        }
                        Filename.Text = filename;
                    }
                    else if (filetype == 3)
                    {
                        if (!filename.ToLower().EndsWith(".spectra"))
                        {
                            filename += ".spectra";
                        }
                        Filename.Text = filename;
                        // readSpectra changes serie.Nw in the same way, so it is kept and
                        // restored. A failed read shows n = 0.
                        int oldnw = serie.Nw;
                        if (readSpectra(filepath + @"\" + filename) < 0)
                        {
                            Filename.ToolTip = "n = 0";
                            Filename.Text = filename;
                        }
                        else
                        {
                            Filename.ToolTip = "n = " + serie.Ns.ToString();
                            serie.Nw = oldnw;
                        }
                    }
                    else if (filetype == 5)
                    {
                        if (!filename.ToLower().EndsWith(".mat"))
                        {
                            filename += ".mat";
                        }
                        Filename.Text = filename;
                    }
                }

                // Code 2000 comes after the first seven sub-scans, which sit in spc.l_spect. Once
                // this handler returns, worker_DoWork reads full_scan to decide whether to
                // continue.
                if (pers == 2000) // transmission is measured
                {

                    PaintOnCanvas(myCanvas1, spc.l_spect, spc.l_spect.GetLength(0), spc.nw, sw, ew, Localization.getString("Absorbance"));

                    //calculate rms for transmission scans
                    Boolean b_rms = false;
                    float l_rms = 0;
                    // Looks for the model entry whose first file matches both lastModel and
                    // modelname. Its RMS flag and Limit choose between the spread test and the
                    // prediction test.
                    int nmodels = calModels.Count;
                    int pos = -1;
                    // The model must match both by code and by file name, with file names compared
                    // without regard to case.
                    for (int i = 0; i < nmodels; i++)
                    {
                        if (calModels[i].ModelFiles[0].Code == lastModel)
                        {
                            if (calModels[i].ModelFiles[0].FileName.ToLower() == modelname.ToLower())
                            {
                                pos = i;
                                break;
                            }
                        }
                    }
                    if (pos >= 0)
                    {
                        b_rms = calModels[pos].RMS;
                        l_rms = (float)calModels[pos].Limit;
                    }

                    // The spread test applies only when the model has the RMS flag and a positive
                    // limit; otherwise the prediction below decides.
                    if ((l_rms > 0) & b_rms)
                    {
                        if (debug) WriteDebug("((limit > 0.0) und flag rms) \r\n", 0);
                        // First the mean spectrum of the seven sub-scans, then the root mean
                        // square of every point's deviation from it, scaled by 10^6. If every
                        // point differs from the mean by 0.0001, the result is 100.
                        float[] m_spect = new float[wnw];
                        for (int s = 0; s < 7; s++)
                        {
                            for (int i = 0; i < wnw; i++)
                            {
                                m_spect[i] += spc.l_spect[s, i];
                            }
                        }
                        for (int i = 0; i < wnw; i++)
                        {
                            m_spect[i] = m_spect[i] / 7;
                        }
                        float result = 0;
                        for (int s = 0; s < 7; s++)
                        {
                            float single_result = 0;
                            for (int i = 0; i < wnw; i++)
                            {
                                single_result += (spc.l_spect[s, i] - m_spect[i]) * (spc.l_spect[s, i] - m_spect[i]);
                            }
                            result += single_result;
                            if (debug) WriteDebug("sd " + (s + 1).ToString() + ". scan: " + Round(Math.Sqrt(single_result / spc.nw) * 1000000, 0).ToString() + "\r\n", 0);
                        }
                        result = (float)Math.Sqrt(result / (spc.nw * 7d)) * 1000000; // average RMS value of diffs*10^6 (rms means variance of differences)
                        // A spread above the limit asks for the full scan; for example, 100
                        // against a limit of 80 continues with the int_ss extra sub-scans.
                        if (result > l_rms)
                        {
                            if (debug) WriteDebug("sd > limit => full scan: " + Round(result, 0).ToString() + " - " + l_rms.ToString() + " \r\n", 0);
                            HourGlassMessageBox.Show(Localization.getString("FullScanBecause") + " RMS: " + Round(result, 0).ToString() + " " + Localization.getString("IsLargerThanLimit") + ": " + l_rms.ToString(), "", 1000);
                            full_scan = true;
                        }
                        else
                        {
                            if (debug) WriteDebug("sd < limit => no full scan: " + result.ToString() + " - " + l_rms.ToString() + " \r\n", 0);
                        }

                    }

                    else
                    {
                        // OnPredict(7) works on the seven sub-scans, and any positive return asks
                        // for the full scan.
                        if (debug) WriteDebug("OnPredict(7) \r\n", 0);
                        if (OnPredict(7) > 0)
                        {
                            full_scan = true;
                        }
                    }
                    // A short pause before the handler returns and the handshake releases the
                    // worker.
                    System.Threading.Thread.Sleep(200);

                }
                // 999 refreshes the results display with the special index -1000.
                if (pers == 999)
                {
                    updateResults(-1000, "");
                }
                // Code 1000 is the worker's last report after a scan has been saved and predicted,
                // and shows the result.
                if (pers == 1000)
                {
                    if (i_printing == 1)
                    {
                        myFFMPrint.Visibility = Visibility.Visible;
                    }
                    if (!cc)
                    {
                        PaintOnCanvas(myCanvas1, spc.spect, 1, nw, sw, ew, Localization.getString("Absorbance"));
                    }
                    else PaintCC(false);
                    // For file types other than 1, 2, 3 and 5 the name box is cleared and the name
                    // and count appear only in the tooltip.
                    if (filetype != 1 && filetype != 2 && filetype != 3 && filetype != 5)
                    {
                        Filename.Clear();
                        Filename.ToolTip = filename + " (n = " + spc.ns.ToString() + ")";
                    }
                    else if (filetype == 1)
                    {
                        // check if file in ISI format, remove error messages if file opens
                        if (filename.ToLower().EndsWith(".nir") && spc.readISIhead(filepath + @"\" + filename) < 0) Filename.Text = filename;
                        else Filename.ToolTip = filename + " (n = " + spc.ns.ToString() + ")";
                    }
                    else if (filetype == 3)
                    {
                        // A .spectra file that cannot be read shows its name in the box; otherwise
                        // the sample count goes into the tooltip.
                        if (filename.ToLower().EndsWith(".spectra") && readSpectra(filepath + @"\" + filename) < 0) Filename.Text = filename;
                        else Filename.ToolTip = filename + " (n = " + serie.Ns.ToString() + ")";
                    }
                    Samplename.Clear();
                    Samplename.Text = samplename;
                    SampleID.Text = sampleid;
                    FFMSamplename.Text = samplename;
                    FFMFilename.Text = filename;
                    FFMSampleID.Text = sampleid;
                    // The grid is detached before the insert and attached again below, so it
                    // redraws with the new row. The newest sample goes to the top, numbered one
                    // past the previous count; with 3 rows the new one is "4".
                    mySamplenames.ItemsSource = null;
                    samplenames.Insert(0, new string[] { (samplenames.Count() + 1).ToString(), samplename_old, modelName });
                    // Columns are removed from the last to the first, then rebuilt with the
                    // localized headers.
                    for (int i = mySamplenames.Columns.Count; i > 0; i--) mySamplenames.Columns.RemoveAt(i - 1);
                    mySamplenames.Columns.Add(AddDataGridTextColumn(Localization.getString("Position"), 50, true, "[0]", 0));
                    mySamplenames.Columns.Add(AddDataGridTextColumn(Localization.getString("SampleName"), 130, true, "[1]", -1));
                    mySamplenames.Columns.Add(AddDataGridTextColumn(Localization.getString("Product"), 105, true, "[2]", -1));
                    mySamplenames.AutoGenerateColumns = false;
                    mySamplenames.ItemsSource = samplenames;
                    mySamplenames.SelectedIndex = 0;
                    updateResults(samplenames.Count() - 1, shortmodelname);
                }
                else if (pers == 3000)
                {
                    // 3000 follows a failed prediction and offers, through OnAsync2(0), to mail
                    // the settings and model files.
                    _ = OnAsync2(0);
                }
                else if (pers == 3001)
                {
                    // 3001 shows errormessage in a box that closes by itself.
                    HourGlassMessageBox.Show(errormessage, Localization.getString("Warning"), 10000);
                }
                else if (pers == 3002)
                {
                    // 3002 needs the user to confirm, and clearing busy_reading then ends any wait
                    // in InstrumentCommand.
                    MessageBox.Show(errormessage, Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    busy_reading = false;
                }
                else if (pers == 9999) // GUI 
                {
                    // 9999 puts GUImessage into the touch layout's status line.
                    FFState.Text = GUImessage;
                }
            }
            catch (Exception x) { MessageBox.Show(x.Message + "\n" + x.StackTrace.ToString()); }
        }

        // RunWorkerCompleted for OnBlueScanDirect() and OnSimpleBluescan()
        private async void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Console.Out.WriteLine("Scanning thread stopped");
            // Only a worker that ended without an exception restores the window; otherwise the
            // exception is thrown again on the UI thread, wrapped with its stack trace.
            if (e.Error == null)
            {
                // The error flag set during the scan (for example on a lost connection) leads to
                // one error dialog.
                if (error)
                {
                    _ = this.ShowMessageAsync(Localization.getString("Error"), errormessage, MessageDialogStyle.Affirmative);
                    errormessage = "";
                }
                // runningempty is set by worker_DoWork when the LanneTia measurement returned no
                // usable data. Expert users also hear the warning, and any speech failure is
                // ignored.
                if (runningempty)
                {
                    if (Expert)
                    {
                        try
                        {

                            System.Speech.Synthesis.SpeechSynthesizer synth = new System.Speech.Synthesis.SpeechSynthesizer();
                            synth.SelectVoiceByHints(System.Speech.Synthesis.VoiceGender.Male, System.Speech.Synthesis.VoiceAge.NotSet, 0, System.Globalization.CultureInfo.CurrentUICulture);
                            synth.Volume = 70;  // (0...100)
                            synth.Rate = 0;     // (-10...10)
                            synth.Speak(Localization.getString("NoSamplePresent"));
                        }
                        catch (Exception e1)
                        {
                            string x = e1.Message;
                        }
                    }
                    // The dialog runs ten steps of 0.5 s, each adding 0.5, so it reaches its
                    // maximum of 5 after about five seconds and then closes.
                    ProgressDialogController controller = await this.ShowProgressAsync(Localization.getString("Warning"), Localization.getString("NoSamplePresent"));
                    controller.Maximum = 5;
                    int ii = 0;
                    await Task.Run(() =>
                    {
                        for (int i = 0; i < 10; i++)
                        {
                            Thread.Sleep(500);
                            ii++;
                            controller.SetProgress((double)ii * 0.5);
                        }
                    });
                    await controller.CloseAsync();
                }
                // Draws the averaged spectrum again unless cc is set.
                if (!cc)
                {
                    PaintOnCanvas(myCanvas1, spc.spect, 1, nw, sw, ew, Localization.getString("Absorbance"));
                }
                // Clears the scan flags so the next scan starts clean, and turns the controls back
                // on. Scan stays off in modes 5, 6, 7 and 9.
                stopped = false;
                error = false;
                myClose.IsEnabled = true;
                if (Mode != 5 && Mode != 6 && Mode != 7 && Mode != 9) Scan.IsEnabled = true;
                myStop.Visibility = Visibility.Hidden;
                Options.IsEnabled = true;
                Samplename.IsEnabled = true;
                SampleID.IsEnabled = true;
                PC.IsEnabled = true;
                pb.Maximum = 100;
                pb.Value = 0;
                myFFpb.Maximum = 100;
                myFFpb.Value = 0;
                FFState.Text = "";
                // Only the part of the result CSV path after the last backslash is shown.
                CSVFilename.Text = resultCSVfile.Substring(resultCSVfile.LastIndexOf("\\") + 1);
                endCC();
                finished_scanning();
                // Modes 3 to 5 keep the sample and model fields locked; other modes unlock them
                // and put the cursor in the sample name.
                if (Mode == 5 || Mode == 4 || Mode == 3)
                {
                    Samplename.IsEnabled = false;
                    SampleID.IsEnabled = false;
                    myModels.IsEnabled = false;
                    PC.IsEnabled = false;
                }
                else
                {
                    Samplename.IsEnabled = true;
                    SampleID.IsEnabled = true;
                    myModels.IsEnabled = true;
                    PC.IsEnabled = true;
                    Samplename.Focus();
                    Samplename.SelectAll();
                }
            }
            else
            {
                throw new Exception(e.Error.Message + "\n" + e.Error.StackTrace, e.Error);
            }
        }


        /// <summary>
        /// This is a reduced handler for scans started by web clients. It only reloads file headers
        /// and handles the error codes, with no progress bars or plot; the serial instrument's steps
        /// go to worker_ProgressChanged as for local scans.
        /// </summary>
        private void worker_ProgressChanged_b(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                int pers = e.ProgressPercentage;
                // The LanneTia codes go to the full handler, because it runs the driver call and
                // releases worker_DoWork's waits.
                if (pers == -414 || pers == -413 || pers == -412) { worker_ProgressChanged(sender, e); return; }

                // After a stop only the generic stop message is shown here.
                if (pers == -1)
                {
                    _ = this.ShowMessageAsync(Localization.getString("Info"), Localization.getString("StoppPressed"), MessageDialogStyle.Affirmative);
                    return;
                }
                if (pers == 10)
                {
                    // Code 10 sets flakerid to "0" instead of taking it from the touch layout.
                    flakerid = "0";
                }
                else if (filetype == 1 && pers == 100)
                {
                    return;
                }

                // backup if filename was not set correctly
                if (filetype == 1 && pers == 20)
                {
                    // For ISI output, code 20 reloads the file header and restores spc.nw after a
                    // successful read.
                    int oldnw = spc.nw;
                    if (spc.readISIhead(filepath + @"\" + filename) < 0)
                    {
                    }
                    else
                    {
                        spc.nw = oldnw;
                    }
                }
                else if (filetype == 3 && pers == 20)
                {
                    // For .spectra output, code 20 rereads the file and keeps serie.Nw unchanged.
                    int oldnw = serie.Nw;
                    if (readSpectra(filepath + @"\" + filename) < 0)
                    {
                    }
                    else
                    {
                        serie.Nw = oldnw;
                    }
                }
                // Code 2000 only pauses here; full_scan is not changed in this handler.
                if (pers == 2000) // transmission is measured
                {
                    System.Threading.Thread.Sleep(200);
                }

                // The codes 3000 to 3002 are handled as in worker_ProgressChanged.
                if (pers == 3000)
                {
                    _ = OnAsync2(0);
                }
                else if (pers == 3001)
                {
                    HourGlassMessageBox.Show(errormessage, Localization.getString("Warning"), 10000);
                }
                else if (pers == 3002)
                {
                    MessageBox.Show(errormessage, Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    busy_reading = false;
                }
            }
            catch (Exception x) { MessageBox.Show(x.Message + "\n" + x.StackTrace.ToString()); }

        }

        // RunWorkerCompleted for HTTP server
        private void worker_RunWorkerCompleted_b(object sender, RunWorkerCompletedEventArgs e)
        {
            // The scan error text is sent only to the servers that are in use. The error flag is
            // cleared by OnScanRemote before the next scan. In mode 5 Control becomes "WAITING" again,
            // on the server and at once in opc.OPC_Command, so the command tick (MainWindow.Opc.cs)
            // takes the next command even when the control system writes it right away.
            if (OPCused && Mode == 5) { opc.OPC_Command = "WAITING"; opc.writeItem("BlueScan.Control", "WAITING"); }
            // The error text goes to whichever servers are in use.
            if (error)
            {
                if (HTTPServerUsed) http.status = scanerrormsg;
                if (WSServerUsed) ws.status = scanerrormsg;
            }
            else if (e.Error == null)
            {
                stopped = false;
                error = false;
                http.status = "done";
                ws.status = "done";
                if (WSServerUsed) ws.Status();
            }
            else
            {
                // A worker exception sets both status fields to "error" and is then thrown again
                // on the UI thread.
                http.status = "error";
                ws.status = "error";
                if (WSServerUsed) ws.Status();
                throw new Exception(e.Error.Message + "\n" + e.Error.StackTrace, e.Error);
            }
        }
        /// <summary>
        /// kind 0 offers to mail files after a prediction error, and kind 1 asks whether the
        /// sample-list file should be dropped.
        /// </summary>
        private async Task OnAsync2(int kind)
        {
            //send ini-file and model files via e-mail if desired on a prediction error
            if (kind == 0)
            {
                List<String> attachments = new List<String>();
                // Without the ini file, no attachments are listed, not even the model and standard
                // files.
                if (File.Exists(pathini + "Scanner.ini"))
                {
                    attachments.Add(pathini + "Scanner.ini");
                    attachments.Add(modelfilepath + @"\" + modelname);
                    attachments.Add(modelfilepath + @"\" + stdname);
                }

                string title = "Error in Prediction";
                string attachment = Localization.getString("ErrorMessageSend") + "\n\n" + string.Join("\n", attachments) + "\n\n" + errormessage;
                MetroDialogSettings mySettings = new MetroDialogSettings()
                {
                    AffirmativeButtonText = Localization.getString("yes"),
                    NegativeButtonText = Localization.getString("no")
                };
                MessageDialogResult result = await this.ShowMessageAsync(title, attachment, MessageDialogStyle.AffirmativeAndNegative, mySettings);
                // Yes sends the listed files; No still sends a mail, with the ini file only.
                if (result == MessageDialogResult.Affirmative)
                {
                    int ok2 = EmailSend(string.Join(",", attachments), "support@vendor.example", "Error in prediction: Instrument: " + sn + ", Version: " + version, errormessage);
                }
                else if (result == MessageDialogResult.Negative)
                {
                    int ok2 = EmailSend(pathini + "Scanner.ini", "support@vendor.example", "Error in prediction: Instrument: " + sn + ", Version: " + version, errormessage);
                }
            }
            //show dialog for reading empty sample drawer
            else if (kind == 1)
            {
                MetroDialogSettings mySettings = new MetroDialogSettings()
                {
                    AffirmativeButtonText = Localization.getString("yes"),
                    NegativeButtonText = Localization.getString("no")
                };
                MessageDialogResult result = await this.ShowMessageAsync(Localization.getString("Warning"), scanerrormsg, MessageDialogStyle.AffirmativeAndNegative, mySettings);
                if (result == MessageDialogResult.Affirmative)
                {
                    // Yes clears ProbenNameDatei, so the sample-list file is no longer used.
                    ProbenNameDatei = "";
                }
            }
        }

        /// <summary>Scan button: measures the sample of the selected product, saves and predicts it.</summary>
        private void OnBlueScanDirect(object sender, RoutedEventArgs e)
        {
            // Reads the sample fields of the standard layout and starts a normal scan.
            samplename = Samplename.Text;
            sampleid = SampleID.Text;
            StartScan(0);
        }

        /// <summary>Scan button of the touch mode; predicts only with Alligator models (-500 otherwise).</summary>
        private void OnSimpleBluescan(object sender, RoutedEventArgs e)
        {
            // Reads the touch layout's fields and starts the scan in simple mode.
            samplename = FFMSamplename.Text;
            sampleid = FFMSampleID.Text;
            StartScan(1);
        }

        private void OnStopScan(object sender, RoutedEventArgs e)
        {
            // The worker checks stopped between revolutions, reports -1 and returns; in the sample
            // phase it also rejects the sample first.
            stopped = true;
        }

        private void StartScan(int simple)
        {
            // busy_scanning blocks a second scan until the completion handlers of the current
            // worker have run.
            if (busy_scanning) return;
            busy_scanning = true;
            stopped = false;
            error = false;
            runningempty = false;
            shortmodelname = modelname;
            // The global counts apply unless the matching model defines its own positive counts;
            // rs = 4 with RS = 0 keeps 4, and RS = 6 gives 6.
            int_rs = rs;
            int_ss = ss;
            foreach (CalModel m in calModels)
                if (m.ModelFiles[0].Code == lastModel && m.ModelFiles[0].FileName.ToLower() == modelname.ToLower())
                {
                    if (m.RS > 0) int_rs = m.RS;
                    if (m.SS > 0) int_ss = m.SS;
                    break;
                }
            Scan.IsEnabled = false;
            myClose.IsEnabled = false;
            Options.IsEnabled = false;
            Samplename.IsEnabled = false;
            SampleID.IsEnabled = false;
            PC.IsEnabled = false;
            myStop.Visibility = Visibility.Visible;
            // A new worker is built for every scan. Handlers run in subscription order, so
            // progressHandled is set only after worker_ProgressChanged has returned, and
            // busy_scanning is cleared after worker_RunWorkerCompleted.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;
            worker.ProgressChanged += (s, a) => progressHandled.Set();
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.RunWorkerCompleted += (s, a) => busy_scanning = false;
            // The int argument makes worker_DoWork use the progressHandled handshake.
            worker.RunWorkerAsync(simple);
        }

        /// <summary>
        /// Reports a progress code and waits until the window has handled it: scans started here signal
        /// progressHandled after worker_ProgressChanged returns (it may wait for the user); for others the window's
        /// queue is waited out.
        /// </summary>
        private void Report(BackgroundWorker worker, int code)
        {
            // Resetting before the report keeps a signal from an earlier code from releasing this
            // wait.
            progressHandled.Reset();
            worker.ReportProgress(code, code);
            // Without the handshake, an empty Invoke at ContextIdle priority returns only after
            // the dispatcher has processed the progress callback posted at a higher priority.
            if (progressHandshake) progressHandled.WaitOne();
            else Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// The scan: reference and sample revolutions on the instrument (LanneTia over the serial line, or the
        /// TCP instrument), the spectrum into spc, SaveSpectra, the prediction, the results stored and handed on,
        /// then progress 1000 shows them.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Only scans started through StartScan pass an int, so only they wait for
            // progressHandled in Report.
            BackgroundWorker worker = sender as BackgroundWorker;
            progressHandshake = e.Argument is int;
            // The suffix test also matches ".plsmodels" and ".mlrmodels", since both end in
            // "models". Any other model name stops a touch-mode scan with -500.
            if (e.Argument is int simple && simple == 1 && !(modelname.ToLower().EndsWith("models") || modelname.ToLower().EndsWith("models-enc")))
            {
                worker.ReportProgress(-500, -500);
                return;
            }
            // The model lists are loaded first, because OnPredict(7) under code 2000 counts them.
            LoadModelLists();
            ClearResults();
            // The order matters: -2 resets the bar, 10 stores the touch-mode selection and 4 fixes
            // the output file name before any measurement.
            Report(worker, -2);
            Report(worker, 10);
            Report(worker, 4);
            // Only the handler of code 2000 can set full_scan again.
            full_scan = false;
            if (flag_LanneTia)
            {
                // -413 and -412 go through Report, so the cell setting and the axis are in place
                // before the measurement.
                Report(worker, -413);
                Report(worker, -412);
                // The axis is kept and wl nulled, so a failed driver call leaves wl null.
                double[] axis = wl;
                wl = null;
                busy_reading = true;
                // -414 is reported without Report; the wait is on busy_reading, which the handler
                // clears once its measuring thread has ended.
                worker.ReportProgress(-414, -414);
                while (busy_reading) Thread.Sleep(100);
                // No data, no axis, more points than axis entries, or fewer than two points count
                // as no sample. runningempty shows the warning at completion without setting
                // error.
                if (wl == null || axis == null || axis.Length < wl.Length || wl.Length < 2)
                {
                    errormessage = Localization.getString("NoSamplePresent");
                    runningempty = true;
                    return;
                }
                // The measured values become both the spectrum and its single row, with the range
                // taken from the axis entries at the first and last measured index.
                spc.nw = wl.Length;
                spc.sw = (float)axis[0];
                spc.ew = (float)axis[wl.Length - 1];
                wnw = spc.nw;
                spc.spect = new float[spc.nw];
                spc.l_spect = new float[1, spc.nw];
                for (int i = 0; i < spc.nw; i++) spc.l_spect[0, i] = spc.spect[i] = (float)wl[i];
            }
            else
            {
                // The TCP path needs a connected socket from InitInstrument; otherwise the
                // completion handler shows the connection error.
                if (sock == null || !sock.Connected)
                {
                    errormessage = Localization.getString("LostConnectionITGNIR");
                    error = true;
                    return;
                }
                // step numbers the progress codes across both phases: 1 to int_rs for the
                // reference, then the following numbers for the sample sub-scans.
                int step = 1;
                // reference: int_rs raw scans on the white standard
                if (InstrumentCommand("sampler refcup") < 0) return;
                // At least one reference scan is taken even when int_rs is 0. The placeholder has
                // no columns until the first raw scan shows the width.
                tr_spect = new float[Math.Max(1, int_rs), 0];
                for (int r = 0; r < Math.Max(1, int_rs); r++)
                {
                    if (stopped) { Report(worker, -1); return; }
                    if (InstrumentCommand("rawscan") < 0) return;
                    if (r == 0) tr_spect = new float[Math.Max(1, int_rs), spc.l_spect.GetLength(1)];
                    for (int j = 0; j < tr_spect.GetLength(1); j++) tr_spect[r, j] = spc.l_spect[0, j];
                    Report(worker, step++);
                }
                // Each point of white_spect is the mean of the reference scans; three scans of
                // 0.9, 1.0 and 1.1 give 1.0.
                int n = tr_spect.GetLength(1);
                white_spect = new float[n];
                for (int j = 0; j < n; j++)
                {
                    for (int r = 0; r < tr_spect.GetLength(0); r++) white_spect[j] += tr_spect[r, j];
                    white_spect[j] /= tr_spect.GetLength(0);
                }
                // the instrument's grid: ssw to sew in steps of data_res
                wnw = spc.nw = n;
                // The grid starts at ssw in steps of data_res; for example, ssw = 1100, data_res =
                // 2 and n = 401 end at 1900.
                spc.sw = ssw;
                spc.ew = ssw + (n - 1) * data_res;
                spc.wi = data_res;
                spc.mn = spc.sn = sn;
                spc.xUnit = "nm";
                spc.yUnit = "absorbance";
                spc.spect = new float[n];
                // sample: seven sub-scans, rotated between them; progress 2000 decides on the full scan (int_ss more)
                if (InstrumentCommand("sampler load") < 0) return;
                // Seven sub-scans always, then Math.Max(1, int_ss) more only on a full scan;
                // int_ss = 10 gives room for 17.
                int total = 7 + Math.Max(1, int_ss);
                ts_spect = new float[total, n];
                ss_spect = new float[total, n];
                int taken = 0;
                for (int s = 0; s < total; s++)
                {
                    // After seven sub-scans they are handed to code 2000. Without a full scan the
                    // loop ends here, with taken = 7.
                    if (s == 7)
                    {
                        spc.l_spect = new float[7, n];
                        for (int i = 0; i < 7; i++) for (int j = 0; j < n; j++) spc.l_spect[i, j] = ss_spect[i, j];
                        Report(worker, 2000);
                        if (!full_scan) break;
                    }
                    // A stop in this phase rejects the sample before reporting -1.
                    if (stopped) { OnDumpSample(); Report(worker, -1); return; }
                    if (InstrumentCommand("rawscan") < 0) return;
                    for (int j = 0; j < n; j++)
                    {
                        ts_spect[s, j] = spc.l_spect[0, j];
                        // Absorbance is log10 of reference over sample; a white value of 1.0 and a
                        // sample value of 0.5 give about 0.301.
                        ss_spect[s, j] = (float)Math.Log10(white_spect[j] / spc.l_spect[0, j]);
                    }
                    taken++;
                    // The sample is rotated after each sub-scan, so every sub-scan sees a
                    // different part of it.
                    if (InstrumentCommand("sampler rotate") < 0) return;
                    Report(worker, step++);
                }
                // The sample is rejected once all sub-scans are taken.
                OnDumpSample();
                // The arrays are cut to the rows taken. Array.Copy treats rectangular arrays as
                // laid out row after row, so the first taken * n elements are exactly the first
                // taken rows.
                float[,] raw = new float[taken, n], absorb = new float[taken, n];
                Array.Copy(ts_spect, raw, taken * n);
                Array.Copy(ss_spect, absorb, taken * n);
                ts_spect = raw;
                ss_spect = absorb;
                // The final spectrum is the mean absorbance over every sub-scan taken, stored
                // again as the single row of l_spect.
                for (int j = 0; j < n; j++)
                {
                    for (int s = 0; s < taken; s++) spc.spect[j] += ss_spect[s, j];
                    spc.spect[j] /= taken;
                }
                spc.l_spect = new float[1, n];
                for (int j = 0; j < n; j++) spc.l_spect[0, j] = spc.spect[j];
                serieb.Nw = n;
                serieb.Sw = spc.sw;
                serieb.Ew = spc.ew;
            }
            spc.ns = 1;
            // The point interval comes from the range; 1100 to 1900 over 401 points gives 2, and a
            // single point gives 0.
            spc.wi = spc.nw > 1 ? (spc.ew - spc.sw) / (spc.nw - 1) : 0;
            spc.sn = sn;
            spc.mn = sn;
            spc.xUnit = "nm";
            spc.yUnit = "absorbance";
            spc.samplename = samplename;
            spc.sampleid = sampleid;
            nw = spc.nw;
            sw = spc.sw;
            ew = spc.ew;
            // The time returned by SaveSpectra stamps the results in the database, the CSV file
            // and the hand-on step.
            DateTime dt = SaveSpectra(sender);
            // A negative prediction result reports 3000 and leaves an empty result list; the
            // results are then not stored or handed on.
            if (PredictSample() < 0)
            {
                Report(worker, 3000);
                resultss = new List<string[]>();
            }
            else
            {
                Save2DBResults(dt);
                WriteResultCSV(dt);
                HandOnResults(dt);
            }
            // Code 1000 is reported after both outcomes of the prediction and shows the scan in
            // the window.
            Report(worker, 1000);
        }

        /// <summary>The model collections of the product's .plsmodels/.mlrmodels file or .models set, which OnPredict(7) counts.</summary>
        private void LoadModelLists()
        {
            // The file suffix picks the loader: single PLS or MLR collections, or a model set that
            // fills both. A load that returns null leaves empty collections, and any other suffix
            // leaves both lists unchanged.
            string m = modelname.ToLower();
            string path = modelfilepath + "\\" + modelname;
            if (m.EndsWith(".plsmodels") || m.EndsWith(".plsmodels-enc"))
                plsmodels = Alligator.Alligator.DeSerializeObject(path, new ObservableCollection<PLSModel>()) as ObservableCollection<PLSModel> ?? new ObservableCollection<PLSModel>();
            else if (m.EndsWith(".mlrmodels") || m.EndsWith(".mlrmodels-enc"))
                mlrmodels = Alligator.Alligator.DeSerializeObject(path, new ObservableCollection<MLRModel>()) as ObservableCollection<MLRModel> ?? new ObservableCollection<MLRModel>();
            else if (m.EndsWith(".models") || m.EndsWith(".models-enc"))
            {
                ModelSet set = Alligator.Alligator.ReadModelset(path) ?? new ModelSet();
                plsmodels = set.models;
                mlrmodels = set.mlrmodels;
            }
        }

        /// <summary>Sends a command to the TCP instrument and waits for its OK; -1 on an instrument error.</summary>
        private int InstrumentCommand(string command)
        {
            // Clears the text buffer and sets busy_reading before sending, then polls every 50 ms
            // until the link's Done or Failed callback clears busy_reading. error must be clear
            // beforehand, as StartScan makes it, because a set flag returns -1 at the first poll.
            ausgabe = "";
            busy_reading = true;
            InstrumentLink.Send(sock, command);
            while (busy_reading)
            {
                Thread.Sleep(50);
                if (error) return -1;
            }
            return error ? -1 : 0;
        }

        /// <summary>
        /// These wrappers send one sampler command each and drop its result.
        /// </summary>
        private void OnMoveToWhite() { InstrumentCommand("sampler refcup"); }
        private void OnLoadSample() { InstrumentCommand("sampler load"); }
        private void OnRotateSample() { InstrumentCommand("sampler rotate"); }
        private void OnDumpSample() { InstrumentCommand("sampler reject"); }

        /// <summary>
        /// Opens the instrument named by the settings: the LanneTia driver on the serial port LanneTiaPort, or
        /// the TCP instrument at IPv4:IPPort with its receive loop. Nothing in stand-alone mode.
        /// </summary>
        private void InitInstrument()
        {
            // In stand-alone mode no instrument is opened.
            if (StandAlone) return;
            try
            {
                if (flag_LanneTia)
                {
                    // The LanneTia path opens the serial port and then sets the smoothing and
                    // interpolation chosen in the settings.
                    MSI.InitializeSerialPort(LanneTiaPort);
                    MSI.InitializeInstrument((MSI.rawDataSmoothType)LanneTiaSmooth, (MSI.rawDataInterpolationType)LanneTiaInterpolation);
                }
                else if (IPv4.Length > 0)
                {
                    sock = InstrumentLink.Connect(IPv4, IPPort);
                    InstrumentLink link = new InstrumentLink(sock);
                    // The callbacks feed the shared state. Text is appended to ausgabe, and
                    // spectra land in row 0 of spc.l_spect, which is rebuilt with at least one row
                    // when the width changes.
                    link.Text = t => ausgabe += t;
                    link.Spectrum = v =>
                    {
                        if (spc.l_spect == null || spc.l_spect.GetLength(1) != v.Length) spc.l_spect = new float[Math.Max(1, spc.l_spect == null ? 1 : spc.l_spect.GetLength(0)), v.Length];
                        for (int j = 0; j < v.Length; j++) spc.l_spect[0, j] = v[j];
                    };
                    link.Energy = v => energy = v;
                    // Failed sets both message fields and error and clears busy_reading, so a
                    // waiting InstrumentCommand returns -1; Done clears only busy_reading.
                    link.Failed = m => { errormessage = m; scanerrormsg = m; error = true; busy_reading = false; };
                    link.Done = () => busy_reading = false;
                    // The receive loop runs on a background thread, so it does not keep the
                    // process alive after the window closes.
                    new Thread(link.Receive) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex)
            {
                // A failed connection shows the connection error with the exception's message, and
                // sock may stay unset.
                errormessage = Localization.getString("LostConnectionITGNIR") + ": " + ex.Message;
                _ = this.ShowMessageAsync(Localization.getString("Error"), errormessage, MessageDialogStyle.Affirmative);
            }
        }
    }
}
