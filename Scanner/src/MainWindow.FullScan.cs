/*
 * Runs a full scan on a background thread. It sends text commands over a socket to the instrument,
 * takes one reference intensity on the white position, then takes a series of sample intensities
 * and turns each into a log10 absorbance spectrum against that reference. The worker shares state
 * with the UI handlers through fields: spc.l_spect holds the latest spectrum, l__spect collects
 * each spectrum of the run as one row, and twm and scm choose both the scan branch and the
 * progress bar range. Progress reports drive a live plot, and the completion handler either plots
 * all collected rows together or shows the error.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Alligator;
using System.Data;
using System.Windows.Threading;
using System.Net.Sockets;
using System.IO;

namespace Scanner
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        private void OnTakeFullScan(object sender, RoutedEventArgs e)
        {
            // The sample name is copied here on the UI thread because the worker thread later
            // builds file names from it and must not read the TextBox itself.
            samplename = Samplename.Text;

            // Progress reporting must be enabled, or the ReportProgress calls in workerfs_DoWork
            // would throw.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;

            worker.DoWork += this.workerfs_DoWork;
            worker.ProgressChanged += this.workerfs_ProgressChanged;
            worker.RunWorkerCompleted += this.workerfs_RunWorkerCompleted;

            worker.RunWorkerAsync(ns);
        }
        private void workerfs_DoWork(object sender, DoWorkEventArgs e)
        {
            // The current diag_repeats is saved and forced to 1 for the run. It is restored at the
            // end whether or not DoWork throws.
            int dr = diag_repeats;
            diag_repeats = 1;
            try
            {

            // check whether LORVAREN diag folder exists, otherwise write to the working folder
            if (Directory.Exists("c:/ITGNIR/Diags/"))
                diag_filename = "c:/ITGNIR/Diags/";
            else if (Directory.Exists("c:/Program Files (x86)/ITGNIR/Diags/"))
                diag_filename = "c:/Program Files (x86)/ITGNIR/Diags/";
            else
                diag_filename = "";

            // The timestamp is taken once, so every spectrum written during this run gets the same
            // file name, built from the diag folder, this time and the sample name.
            DateTime t = DateTime.Now;

            // diag_ss sets the scan count for the reference measurement taken next. Sample
            // measurements switch to 2 scans further down.
            string message = "set sample scans " + diag_ss.ToString() + "\r\n";
            Byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
            sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
            // Each command is followed by a 200 ms pause before the next send or measurement, and
            // the same pattern repeats for every command below.
            System.Threading.Thread.Sleep(200);

            // The reference is measured on the white position. Progress 0 makes
            // workerfs_ProgressChanged plot it with the Counts label.
            OnMoveToWhite();
            OnTakeIntensity(-1);
            (sender as BackgroundWorker).ReportProgress( 0, 0);
                       
            // The wavelength count and range are taken from spc after the reference. l__int keeps
            // its own copy of reference row 0 because every later OnTakeIntensity call overwrites
            // spc.l_spect.
            nw = spc.nw;
            sw = spc.sw;
            ew = spc.ew;
            float[] l__int = new float[nw];

            for (int i = 0; i < nw; i++)
            {
                l__int[i] = spc.l_spect[0, i];
            }
            // now set two scans per sample measurement
            message = "set sample scans 2\r\n";
            sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
            sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
            System.Threading.Thread.Sleep(200);

            // There are three acquisition plans. When twm and scm are both true, 12 spectra are
            // taken. When only twm is true, 7 are taken. Otherwise 12 are taken, with the sample
            // loaded and rotated between them. These row counts must match the pb.Maximum values
            // set in workerfs_ProgressChanged.
            if (twm == true && scm == true)
            {
                l__spect = new float[12, spc.nw];

                // set scanmap for 35 microns
                message = "set scanmap 1 35 60\r\n";
                sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
                sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                System.Threading.Thread.Sleep(200);

                message = "set scanmap 2 35 60\r\n";
                sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
                sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                System.Threading.Thread.Sleep(200);


                // This command is sent only once, after both scanmaps are set to 35 60 and before
                // the first sample measurement. The later measurements change only the scanmap
                // values.
                message = "userdefined scanmap 1\r\n";
                sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
                sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                System.Threading.Thread.Sleep(200);

                OnTakeIntensity(11);

                for (int j = 0; j < nw; j++)
                {
                    // Absorbance is log10(reference / sample) per wavelength. For example, a
                    // reference of 1000 counts and a sample of 100 give 1.0, and a zero sample
                    // count gives infinity. The result overwrites row 0 of spc.l_spect, so the
                    // progress plot shows absorbance. It is also stored in spc.spect and in row 0
                    // of l__spect.
                    spc.l_spect[0, j] = (float)Math.Log((double)(l__int[j] / spc.l_spect[0, j]), 10);
                    l__spect[0, j] = spc.spect[j] = spc.l_spect[0, j];
                }

                (sender as BackgroundWorker).ReportProgress(1, 1);

                spc.writeISI(diag_filename + "FullScan_" + String.Format("{0:yyyyMMdd-HHmmss}", t) + "_" + samplename + ".nir");

                // set scanmap for 20 microns
                message = "set scanmap 1 20 20\r\n";
                sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
                sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                System.Threading.Thread.Sleep(200);

                message = "set scanmap 2 20 20\r\n";
                sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
                sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                System.Threading.Thread.Sleep(200);


                // This loop fills rows 1 to 11. The progress value i + 1 counts spectra done and
                // reaches 12, matching the bar maximum.
                for (int i = 1; i < 12; i++)
                {
                    OnTakeIntensity(11);

                    for (int j = 0; j < nw; j++)
                    {
                        spc.l_spect[0, j] = (float)Math.Log((double)(l__int[j] / spc.l_spect[0, j]), 10);
                        l__spect[i, j] = spc.spect[j] = spc.l_spect[0, j];
                    }

                    (sender as BackgroundWorker).ReportProgress(i + 1, i + 1);

                    spc.writeISI(diag_filename + "FullScan_" + String.Format("{0:yyyyMMdd-HHmmss}", t) + "_" + samplename + ".nir");
                }
            }
            else if (twm == true && scm == false)
            {
                // This is the same sequence as the first branch but with 7 rows, so the loop below
                // fills rows 1 to 6 and progress ends at 7.
                l__spect = new float[7, spc.nw];

                // set scanmap for 35 microns
                message = "set scanmap 1 35 60\r\n";
                sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
                sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                System.Threading.Thread.Sleep(200);

                message = "set scanmap 2 35 60\r\n";
                sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
                sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                System.Threading.Thread.Sleep(200);


                message = "userdefined scanmap 1\r\n";
                sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
                sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                System.Threading.Thread.Sleep(200);

                OnTakeIntensity(11);

                for (int j = 0; j < nw; j++)
                {
                    spc.l_spect[0, j] = (float)Math.Log((double)(l__int[j] / spc.l_spect[0, j]), 10);
                    l__spect[0, j] = spc.spect[j] = spc.l_spect[0, j];
                }

                (sender as BackgroundWorker).ReportProgress(1, 1);

                spc.writeISI(diag_filename + "FullScan_" + String.Format("{0:yyyyMMdd-HHmmss}", t) + "_" + samplename + ".nir");

                // set scanmap for 20 microns
                message = "set scanmap 1 20 20\r\n";
                sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
                sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                System.Threading.Thread.Sleep(200);

                message = "set scanmap 2 20 20\r\n";
                sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
                sock.Send(sendBytes, sendBytes.Length, SocketFlags.None);
                System.Threading.Thread.Sleep(200);


                for (int i = 1; i < 7; i++)
                {
                    OnTakeIntensity(11);

                    for (int j = 0; j < nw; j++)
                    {
                        spc.l_spect[0, j] = (float)Math.Log((double)(l__int[j] / spc.l_spect[0, j]), 10);
                        l__spect[i, j] = spc.spect[j] = spc.l_spect[0, j];
                    }

                    (sender as BackgroundWorker).ReportProgress(i + 1, i + 1);

                    spc.writeISI(diag_filename + "FullScan_" + String.Format("{0:yyyyMMdd-HHmmss}", t) + "_" + samplename + ".nir");
                }
            }
            else
            {
                // Without twm, the sample is loaded, measured 12 times with OnTakeIntensity(-1),
                // rotated after each spectrum and dumped at the end. No scanmap commands are sent
                // in this branch.
                OnLoadSample();

                l__spect = new float[12, spc.nw];

                for (int i = 0; i < 12; i++)
                {
                    OnTakeIntensity(-1);

                    for (int j = 0; j < nw; j++)
                    {
                        spc.l_spect[0, j] = (float)Math.Log((double)(l__int[j] / spc.l_spect[0, j]), 10);
                        l__spect[i, j] = spc.spect[j] = spc.l_spect[0, j];
                    }

                    (sender as BackgroundWorker).ReportProgress(i + 1, i + 1);

                    spc.writeISI(diag_filename + "FullScan_" + String.Format("{0:yyyyMMdd-HHmmss}", t) + "_" + samplename + ".nir");

                    OnRotateSample();
                }

                OnDumpSample();
            }
            

            }
            finally
            {
                // Because the restore sits in finally, a socket or measurement exception still
                // puts diag_repeats back. The exception then reaches workerfs_RunWorkerCompleted
                // as e.Error.
                diag_repeats = dr;
            }
        }

        private void workerfs_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            int progress = e.ProgressPercentage;

            // This handler runs on the UI thread. The maximum follows the same twm and scm test as
            // workerfs_DoWork, so the reported values of 0 to 12 or 0 to 7 fit the bar.
            pb.Maximum = 100;
            if (twm == true && scm == true)
                pb.Maximum = 12;
            else if (twm == true && scm == false)
                pb.Maximum = 7;
            else if (twm == false)
                pb.Maximum = 12;
            pb.Value = progress;
            // Progress 0 is the raw reference, so it is labelled Counts. Every later report comes
            // after the in-place absorbance conversion.
            if (progress == 0)
                PaintOnCanvas(myCanvas1, spc.l_spect, diag_repeats, nw, spc.sw, spc.ew, Localization.getString("Counts"));
            else
                PaintOnCanvas(myCanvas1, spc.l_spect, diag_repeats, nw, spc.sw, spc.ew, Localization.getString("Absorbance"));
        }
        void workerfs_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            pb.Maximum = 0;         // hides the progress bar
            // A failed run shows only the exception message and leaves the canvas as it was.
            if (e.Error != null || l__spect == null)
            {
                if (e.Error != null)
                    MessageBox.Show(e.Error.Message);
                return;
            }
            // On success, all collected spectra are drawn at once, one row per measurement, which
            // gives 12 or 7 rows depending on the branch taken.
            PaintOnCanvas(myCanvas1, l__spect, l__spect.GetLength(0), spc.nw, spc.sw, spc.ew, Localization.getString("Absorbance"));

        }
    }
}
