using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Scanner
{
    /// <summary>
    /// Fields of the diagnostics part (OnTakeIntensity, full scan, diagnostics report): the state the steps set and the
    /// report reads.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        // text the receive side collects from the instrument
        internal string ausgabe = "";
        // lamp energy values the receive side fills during "run lamp_diags" (indices 1..4 checked, five stored)
        internal double[] energy = new double[5];

        // white reference (type 1) and raw scan pairs (types 22, 2, 23; null = take new pairs)
        internal float[] white;
        internal float[,] raws;
        // rows the plot shows (l_spec) and the finished plot rows per test in blocks of diag_repeats
        internal float[,] l_spec;
        internal float[,] l__spect;
        // set while the plot side draws l_spec
        internal volatile bool wwait;

        // noise statistics: rows 0.. type 22, diag_repeats.. type 2, 2*diag_repeats.. type 23; columns RMS, mean, SD
        internal double[,] rms;
        internal double nsum;
        internal double nnsum;
        internal int ncounter;
        // derivative noise per 200 nm band 1100..2500
        internal float[] p2pd = new float[7];

        // wavelength accuracy: reference peaks, found peaks per repeat, mean offsets, RMS and bias
        internal float[] sollpeak = new float[10];
        internal float[] peaks = new float[10];
        internal float[,] peakss;
        internal float[] devi = new float[4];
        internal float desum;
        internal float debias;
        internal double correction;
        internal float corr;

        // full scan: number of sample positions and folder of the .nir file
        internal int ns;
        internal string diag_filename = "";
        internal bool scm;

        // diagnostics report: serial in its name, folder it goes to (a setting; empty = dbdir on this machine)
        internal string diag_serial = "";
        internal string diag_share = "";
        internal static string current_user_name = Environment.UserName;
        internal RemoteCommand cmd = new RemoteCommand();
        internal string diag_log = "C:/Users/Public/Documents/log.txt";

        // verdicts of the last run: 0 NIR repeatability, 1 response, 2 absorbance, 3 wavelength accuracy, 4 P2P
        // (-1 failed, 0 not run, 1 passed), as HourGlassMessageBox shows them
        internal int[] ans = new int[5];

        // bias adjustment of the batch prediction (the Bias dialog's biasadj) and the per-sample lists of the EQA report
        internal float[] biasadj = new float[32];
        internal List<Alligator.PredictionOld> ll_eqas;
        internal List<string> ll_samplenames;
        internal List<string> ll_modelnames;
        internal List<string> ll_stdnames;
        internal List<string> ll_sns;
        private HourGlassMessageBox diagbox;
        private bool diag_running;

        // the steps in the order they need each other: raw pairs (22) before the tests reusing them, white (1)
        // before the absorbance tests; diag_select bit, OnTakeIntensity type, index in ans
        private static readonly int[,] diag_steps = { { 4, 22, 0 }, { 1, 1, 1 }, { 8, 2, 2 }, { 2, 3, 3 }, { 16, 23, 4 } };

        /// <summary>
        /// Wires the diagnostics buttons (called at the end of the constructor).
        /// </summary>
        internal void InitDiagnostics()
        {
            MyOnStartDiagnostics.Click += OnStartDiagnostics;
            MyOnDiagnostics0.Click += (s, e) => RunDiagnostics(4);
            MyOnDiagnostics1.Click += (s, e) => RunDiagnostics(1);
            MyOnDiagnostics2.Click += (s, e) => RunDiagnostics(8);
            MyOnDiagnostics3.Click += (s, e) => RunDiagnostics(2);
            MyOnOpenReport.Click += OnOpenReport;
            MyOnSendReport.Click += OnSendReport;
            MyOnHistoryDiag.Click += OnHistoryDiag;
            MyOnCloseDiag.Click += OnCloseDiag;
        }

        /// <summary>
        /// Runs the tests chosen in the options (diag_select; the response test always, as the options show it).
        /// </summary>
        private void OnStartDiagnostics(object sender, RoutedEventArgs e)
        {
            RunDiagnostics(diag_select | 1);
        }

        private void RunDiagnostics(int select)
        {
            // the absorbance tests and the wavelength accuracy need the white reference of the response test
            if ((select & (8 | 2 | 16)) != 0 && white == null) select |= 1;
            diag_running = true;
            stopped = false;
            error = false;
            ans = new int[5];
            raws = null;
            rms = new double[3 * diag_repeats, 3];
            l__spect = new float[4 * diag_repeats, Math.Max(wnw, spc.nw)];
            peakss = new float[diag_repeats, 10];
            if (string.IsNullOrEmpty(diag_share)) diag_share = dbdir;
            label2.Content = Localization.getString("PleaseWait");

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += this.workerdiag_DoWork;
            worker.ProgressChanged += this.workerdiag_ProgressChanged;
            worker.RunWorkerCompleted += this.workerdiag_RunWorkerCompleted;
            worker.RunWorkerAsync(select);
        }

        private void workerdiag_DoWork(object sender, DoWorkEventArgs e)
        {
            int select = (int)e.Argument;
            e.Result = select;
            for (int k = 0; k < diag_steps.GetLength(0); k++)
            {
                if ((select & diag_steps[k, 0]) == 0) continue;
                if (stopped) break;
                diagbox?.Close();
                diagbox = new HourGlassMessageBox("", "Diagnostics", ans);
                int result = OnTakeIntensity(diag_steps[k, 1], sender);
                if (result == -10)
                {
                    e.Result = -10;
                    break;
                }
                ans[diag_steps[k, 2]] = result;
            }
        }

        private void workerdiag_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int progress = e.ProgressPercentage;
            pb.Maximum = 300;
            pb.Value = Math.Min(progress, 300);
            // 11: white scan of the response test; 100: response done; 200/220/230: a repeat of the absorbance,
            // NIR repeatability and P2P tests (the worker waits for wwait); 300: a repeat of the wavelength accuracy
            if (progress == 11)
                PaintOnCanvas(myCanvas1, spc.l_spect, 1, nw, spc.sw, spc.ew, Localization.getString("Counts"));
            else if (progress == 100 || progress == 220)
                PaintOnCanvas(myCanvas1, l_spec, progress == 100 ? 1 : diag_repeats, nw, spc.sw, spc.ew, Localization.getString("Counts"));
            else if (progress == 200 || progress == 230 || progress == 300)
                PaintOnCanvas(myCanvas1, l_spec, diag_repeats, nw, spc.sw, spc.ew, Localization.getString("Absorbance"));
            if (progress == 200 || progress == 220 || progress == 230) wwait = false;
        }

        private void workerdiag_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            diag_running = false;
            pb.Maximum = 0;
            diagbox?.Close();
            diagbox = new HourGlassMessageBox("", "Diagnostics", ans);
            if (e.Error != null || (e.Result is int r && r == -10))
            {
                label2.Content = Localization.getString("Error") + (e.Error != null ? ": " + e.Error.Message : "");
                return;
            }
            if (stopped) return;
            // a run of every test chosen in the options is the periodic diagnostics
            if ((int)e.Result == (diag_select | 1)) lastDiagnostics = DateTime.Now.ToString("yyyy-MM-dd");
            // the wavelength accuracy run gives the report its table (peakss, devi) and its plot rows (l__spect)
            if (((int)e.Result & 2) != 0)
            {
                diag_serial = sn;
                diag_maker();
            }
        }

        /// <summary>
        /// The last diagnostics report, or null with a warning when there is none.
        /// </summary>
        private string LastDiagReport()
        {
            if (string.IsNullOrEmpty(diag_share)) diag_share = dbdir;
            if (string.IsNullOrEmpty(diag_serial)) diag_serial = sn;
            string report = diag_share + "diagnostics__" + diag_serial + ".pdf";
            if (File.Exists(report)) return report;
            _ = this.ShowMessageAsync(Localization.getString("Warning"), Localization.getString("File") + " '" + report + "' " + Localization.getString("doesnotexist") + ".");
            return null;
        }

        /// <summary>
        /// Opens the last diagnostics report with the viewer registered for PDF.
        /// </summary>
        private void OnOpenReport(object sender, RoutedEventArgs e)
        {
            string report = LastDiagReport();
            if (report == null) return;
            Process systemCommand = new Process();
            systemCommand.StartInfo = new ProcessStartInfo(report);
            systemCommand.StartInfo.UseShellExecute = true;
            systemCommand.Start();
        }

        /// <summary>
        /// Sends the last diagnostics report to support by e-mail.
        /// </summary>
        private void OnSendReport(object sender, RoutedEventArgs e)
        {
            string report = LastDiagReport();
            if (report == null) return;
            int ok = EmailSend(report, "support@vendor.example", "Diagnostics report: Instrument: " + sn + ", Version: " + version, Path.GetFileName(report));
            label2.Content = ok == 0 ? Localization.getString("success") : Localization.getString("Error");
        }

        /// <summary>
        /// Fills the history grid with the stored results of every test, newest first per test.
        /// </summary>
        private void OnHistoryDiag(object sender, RoutedEventArgs e)
        {
            List<object> rows = new List<object>();
            foreach (string test in new[] { "energy", "accuracy", "noise", "abs-noise", "p2p-noise" })
            {
                List<object> part = new List<object>();
                ReadFromDB(part, test);
                foreach (string[] row in part)
                {
                    string[] named = new string[row.Length + 1];
                    named[0] = test;
                    row.CopyTo(named, 1);
                    rows.Add(named);
                }
            }
            myDiagHistory.ItemsSource = rows;
        }

        /// <summary>
        /// Leaves the diagnostics: stops a running test and goes back to the start page.
        /// </summary>
        private void OnCloseDiag(object sender, RoutedEventArgs e)
        {
            if (diag_running) stopped = true;
            TabControl.SelectedIndex = ffm ? 0 : 1;
            if (ffm) TC2.SelectedIndex = 1;
        }

        /// <summary>
        /// Standard deviation of one column of data over the diag_repeats rows (sample SD, n-1).
        /// </summary>
        internal double SD(float[,] data, int column)
        {
            if (diag_repeats < 2) return 0;
            double mean = 0;
            for (int i = 0; i < diag_repeats; i++) mean += data[i, column];
            mean /= diag_repeats;
            double sum = 0;
            for (int i = 0; i < diag_repeats; i++) sum += (data[i, column] - mean) * (data[i, column] - mean);
            return Math.Sqrt(sum / (diag_repeats - 1));
        }

        /// <summary>
        /// Appends a line to the diagnostics log (the file the report's error path copies to the report folder).
        /// </summary>
        internal void log_(string text)
        {
            try
            {
                File.AppendAllText(diag_log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }

    public enum AlligatorNC { Synchronous, Asynchronous }

    /// <summary>
    /// The command channel the report code uses to copy a file: "save_disk \"source\" \"target\"" copies source
    /// to target, at once or on a worker thread.
    /// </summary>
    public class RemoteCommand
    {
        public void Execute(string command, AlligatorNC mode)
        {
            var parts = command.Split('"');
            if (!command.StartsWith("save_disk") || parts.Length < 4) throw new ArgumentException("Unknown command: " + command);
            Action copy = () => File.Copy(parts[1], parts[3], true);
            if (mode == AlligatorNC.Asynchronous) Task.Run(copy);
            else copy();
        }
    }
}
