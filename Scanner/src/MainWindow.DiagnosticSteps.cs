/*
 * Runs one diagnostic test on the scanner over its text socket and returns a verdict code; the
 * type argument picks the test: 0 saves one raw spectrum to CSV, 1 records the reference (white)
 * spectrum and checks lamp energy, 22 and 2 measure noise from pairs of raw scans, 23 measures
 * noise on a derived spectrum, and 3 checks wavelength accuracy against fixed peak positions. Each
 * command goes out as ASCII ending in CR LF, then the worker polls the shared busy_reading flag
 * until it clears, returning -10 if error is set while waiting. Results go into shared fields such
 * as white, raws, rms, peakss and l__spect, and into the database through Save2DB. Types 2, 23 and
 * 3 divide by white, so they need it filled by an earlier type 1 run, and raw pairs stored in raws
 * by one noise test are reused by the next.
 */
using MahApps.Metro.Controls;
using System;
using System.Globalization;
using System.Windows;
using System.Linq;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Markup;
using Microsoft.Win32;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xaml;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Printing;
using System.ComponentModel;
using System.Data.SQLite;
using System.Net.Sockets;
using Alligator;
using p = System.Windows.Controls.Primitives;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Converters;
using System.Diagnostics.Eventing.Reader;
using OxyPlot;
using System.Drawing.Imaging;
using static System.Net.Mime.MediaTypeNames;
using System.IO.Compression;
using Alligator;
using Alligator;
using System.Runtime.Remoting.Lifetime;

#pragma warning disable IDE1006 // Benennungsstile

namespace Scanner
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {

        /// <summary>
        /// Overload for callers without a BackgroundWorker; with a null sender every progress
        /// report below is skipped.
        /// </summary>
        private int OnTakeIntensity(int type) => OnTakeIntensity(type, null);

        /// <summary>
        /// Returns 1 for pass, -1 for fail, -10 when error is seen during any wait, and 0 when
        /// stopped is set, for type 0, for type 3 when all four averaged deviations are below
        /// -1000, or when the repeat loop ends without a verdict. Types 0 and 1 finish on the first
        /// repeat; 2, 22, 23 and 3 decide on the last of diag_repeats repeats.
        /// </summary>
        private int OnTakeIntensity(int type,object sender)
        {

            //  Intensität einer einzelnen Probe als "Signal" aufnehmen (Spektrum der Lampe etc.)

            spc.l_spect = new float[diag_repeats, wnw];
            // nw is taken from wnw before raws is sized, so every buffer in this call has the same
            // width.
            nw = wnw;
            // raws keeps two rows per repeat, 2*bw for the first scan of a pair and 2*bw+1 for the
            // second, and is allocated only when null, so pairs stored by an earlier call are
            // still there for later tests.
            if (raws == null) raws = new float[diag_repeats * 2, nw];

            // These first values are replaced before anything is sent; each branch builds and
            // encodes its own command.
            string strcmd="rawscan\r\n";
            byte[] ddd = Encoding.ASCII.GetBytes(strcmd);
            // One timestamp for the whole call, used in the CSV file name, the sample names and
            // every Save2DB row, so all records of one run share the same time.
            DateTime jetzt = DateTime.Now;

            float mean;
            string fpthh;
            float[,] temp;
            float[] temp2;

            // Types 1, 2, 22, 23 and 3 each begin by setting the instrument's sample scans to
            // diag_ss and pausing one second.
            if (type==1)
            {
                strcmd = "set sample scans " + diag_ss.ToString() + "\r\n";
                ddd = Encoding.ASCII.GetBytes(strcmd);
                sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                Thread.Sleep(1000);
                // ausgabe is cleared so any reply text examined later starts after this command.
                ausgabe = "";
            }

            if (type == 2)
            {
                strcmd = "set sample scans " + diag_ss.ToString() + "\r\n";
                ddd = Encoding.ASCII.GetBytes(strcmd);
                sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                Thread.Sleep(1000);
                ausgabe = "";

            }

            if (type == 22)
            {
                strcmd = "set sample scans " + diag_ss.ToString() + "\r\n";
                ddd = Encoding.ASCII.GetBytes(strcmd);
                sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                Thread.Sleep(1000);
                ausgabe = "";

                // Type 22 also sends scanptcloud 16 once before the repeat loop; like most waits
                // here, this one has no time limit and ends only when busy_reading clears or error
                // is set.
                busy_reading = true;
                strcmd = "scanptcloud 16\r\n";
                ddd = Encoding.ASCII.GetBytes(strcmd);
                sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                while (busy_reading)
                {
                    Thread.Sleep(100);
                    if (error)
                    {
                        return -10;
                    }
                }
                Thread.Sleep(200);
                if (debug) WriteDebug(strcmd, 1);
            }




            // Type 23 only sets the sample scans here; its data come from the pairs stored in
            // raws.
            if (type == 23)
            {
                strcmd = "set sample scans " + diag_ss.ToString() + "\r\n";
                ddd = Encoding.ASCII.GetBytes(strcmd);
                sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                Thread.Sleep(1000);
                ausgabe = "";

            }

            // Type 3 also requests the instrument parameters so the current wavelength correction
            // can be read from the reply.
            if (type == 3)
            {
                strcmd = "set sample scans "+diag_ss.ToString() + "\r\n";
                ddd = Encoding.ASCII.GetBytes(strcmd);
                sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                Thread.Sleep(1000);

                busy_reading = true;
                strcmd = "send params\r\n";
                ddd = Encoding.ASCII.GetBytes(strcmd);
                sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                Thread.Sleep(1000);
                // Unlike the other waits, this one stops after about ten 100 ms polls and forces
                // busy_reading off, so a late reply leaves ausgabe holding only what arrived so
                // far.
                int timecount = 0;
                while (busy_reading)
                {
                    Thread.Sleep(100);
                    if (error)
                    {
                        return -10;
                    }
                    timecount += 1;
                    if (timecount>10)
                    {
                        busy_reading = false;
                    }
                }
                correction = 0;
                // correction stays 0 unless a number follows the last "wavelength = " in the
                // reply, and double.TryParse also writes 0 when parsing fails; for a reply ending
                // in "wavelength = 1261.32" the 13 characters of the key are skipped and
                // correction becomes 1261.32.
                int ilx = ausgabe.LastIndexOf("wavelength = ");
                if (ilx + 13 <= ausgabe.Length) double.TryParse(ausgabe.Substring(ilx+13).Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out correction);
                if (debug) WriteDebug(strcmd + "read: " + ausgabe +"Correction: "+ correction.ToString()+ "\r\n", 1);
                ausgabe = "";

            }



            mean = 0;
            // Daily CSV path under filepath, named Raw- plus the call's date as yyyyMMdd; only
            // type 0 writes to it.
            fpthh = filepath + "\\Raw-" + string.Format("{0:yyyyMMdd}", jetzt) + ".csv";
            // temp holds one processed spectrum per repeat and temp2 one working spectrum; both
            // start zeroed on each call.
            temp = new float[diag_repeats,nw];
            temp2 = new float[nw];

            // Each pass is one repeat; stopped is checked at the top, so an abort takes effect
            // between repeats and returns 0.
            int bw = 0;
            for (; bw<diag_repeats; bw++)
            {
                if (stopped)
                {
                    return 0;
                }

                // Reads as: scan when type is 0, 1 or 3, or when the first point of raws row 2*bw
                // is below 100. A new raws is all zeros, so the first noise test scans; once a
                // pair with 100 or more counts is stored for this repeat, later tests with type 2
                // or above (other than 3) skip the instrument and reuse it.
                if (!(type >= 2 && type != 3) || raws != null && raws[2*bw,0]<100) // skip if diag_rawss already aquired
                {

                    // With twm set and type not 11, the sampler is prepared before scanning: type
                    // 1 first sends "sampler refcup", then "disable indexing 0" follows; type 11
                    // skips both commands.
                    if (twm && !(type == 11))
                    {

                        if (type == 1)
                        {
                            busy_reading = true;
                            strcmd = "sampler refcup\r\n";
                            ddd = Encoding.ASCII.GetBytes(strcmd);
                            sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                            // The debug line is written before the wait, so it shows reply text
                            // collected so far rather than the answer to this command.
                            if (debug) WriteDebug(strcmd + "read: " + ausgabe + "\r\n" ,2);
                            while (busy_reading)
                            {
                                Thread.Sleep(100);
                                if (error)
                                {
                                    return -10;
                                }
                            }
                            Thread.Sleep(200);
                                                            

                        }

                        busy_reading = true;
                        strcmd = "disable indexing 0\r\n";
                        ddd = Encoding.ASCII.GetBytes(strcmd);
                        sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                        if (debug) WriteDebug(strcmd + "read: " + ausgabe + "\r\n", 2);
                        while (busy_reading)
                        {
                            Thread.Sleep(100);
                            if (error)
                            {
                                return -10;
                            }
                        }
                        Thread.Sleep(200);

                    }




                    // Accuracy scans send scanptcloud 3 before each rawscan of a repeat.
                    if (type == 3)
                    {
                        ausgabe = "";
                        busy_reading = true;
                        strcmd = "scanptcloud 3\r\n";
                        ddd = Encoding.ASCII.GetBytes(strcmd);
                        sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                        while (busy_reading)
                        {
                            Thread.Sleep(100);
                            if (error)
                            {
                                return -10;
                            }
                        }
                        Thread.Sleep(200);
                        if (debug) WriteDebug(strcmd, 1);
                    }

                    // Main raw scan of this repeat; the result is read afterwards from spc.l_spect
                    // row 0.
                    ausgabe = "";
                    busy_reading = true;
                    strcmd = "rawscan\r\n";
                    ddd = Encoding.ASCII.GetBytes(strcmd);
                    sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                    if (debug) WriteDebug(strcmd,1);
                    while (busy_reading)
                    {
                        Thread.Sleep(100);
                        if (error)
                        {
                            return -10;
                        }
                    }
                    Thread.Sleep(200);

                    // Noise types need a pair: the scan just taken is copied to raws row 2*bw and
                    // saved as sample "-N1", then a second rawscan, preceded by another "disable
                    // indexing 0" when twm is set and type is not 11, fills row 2*bw+1 and is
                    // saved as "-N2".
                    if (type > 1 && type != 3 && raws != null && raws[2 * bw, 0]<100)
                    {
                        for (int is1 = 0; is1 < nw; is1++)
                        {
                            raws[2 * bw, is1] = spc.l_spect[0, is1];
                        }
                        spc.samplename = string.Format("{0:dd-HHmmss}", jetzt) + "-N1";
                        Save2DB(spc, "raw", jetzt, sn, diag_ss);

                        if (twm && !(type == 11))
                        {
                            busy_reading = true;
                            strcmd = "disable indexing 0\r\n";
                            ddd = Encoding.ASCII.GetBytes(strcmd);
                            sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                            if (debug) WriteDebug(strcmd + "read: " + ausgabe + "\r\n" ,1);
                            while (busy_reading)
                            {
                                Thread.Sleep(100);
                                if (error)
                                {
                                    return -10;
                                }
                            }
                            Thread.Sleep(200);

                        }

                        ausgabe = "";
                        busy_reading = true;
                        strcmd = "rawscan\r\n";
                        ddd = Encoding.ASCII.GetBytes(strcmd);
                        sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                        if (debug) WriteDebug(strcmd, 1);
                        while (busy_reading)
                        {
                            Thread.Sleep(100);
                            if (error)
                            {
                                return -10;
                            }
                        }
                        Thread.Sleep(200);

                        for (int is1 = 0; is1 < nw; is1++)
                        {
                            raws[2*bw+1, is1] = spc.l_spect[0, is1];
                        }
                        spc.samplename = string.Format("{0:dd-HHmmss}", jetzt) + "-N2";
                        Save2DB(spc, "raw", jetzt, sn, diag_ss);

                    }

                }

                // Type 0 returns inside the first repeat, so only one spectrum is written to the
                // CSV, named by the current short time and plotted on myCanvas1 in counts.
                if (type == 0) // take spectrum and save to CSV, abort
                {
                    samplename = System.DateTime.Now.ToShortTimeString();
                    spc.writeCSV(fpthh, samplename, "");
                    ausgabe = "";
                    PaintOnCanvas(myCanvas1, spc.l_spect, diag_repeats, nw, spc.sw, spc.ew,Localization.getString("Counts"));
                    return 0;
                }

                // The first scan becomes the reference: it is saved as "-E", copied into white and
                // saved again as "energy"; white is later the numerator of every absorbance in
                // types 2, 23 and 3.
                if (type == 1) // reference intensities
                {
                    spc.samplename = string.Format("{0:dd-HHmmss}", jetzt)+"-E";
                    Save2DB(spc, "raw", jetzt, sn, 2);


                    white = new float[nw];

                    ausgabe = "";
                    // wmin starts high so the first point replaces it; white2400 takes the point
                    // at index 625, the only is0 for which is0*2+1100 equals 2350, and stays 0
                    // when nw is 625 or less.
                    float wmax = 0;
                    float wmin = 1000000;
                    float white2400 = 0;
                    for (int is0=0; is0<nw;is0++)
                    {
                        white[is0] = spc.l_spect[0, is0];
                        if (white[is0] > wmax) wmax = white[is0];
                        if (white[is0] < wmin) wmin = white[is0];
                        if ((is0 * 2 + 1100) == 2350) white2400 = white[is0];
                    }


                    // Progress is reported with the same number as percent and user state, here
                    // 11; every report in this method follows that pattern.
                    if (sender != null) (sender as BackgroundWorker).ReportProgress(11, 11);

                    spc.sn = sn;
                    spc.samplename = string.Format("{0:dd-HHmmss}", jetzt);
                    Save2DB(spc, "energy", jetzt,sn,2);
                    Thread.Sleep(500);
                    // dark_diags, then the sampler commands when twm is set, then lamp_diags run
                    // in this order, each awaited through busy_reading.
                    busy_reading = true;

                    strcmd = "run dark_diags\r\n";
                    ddd = Encoding.ASCII.GetBytes(strcmd);
                    sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                    while (busy_reading)
                    {
                        Thread.Sleep(100);
                        if (error)
                        {
                            return -10;
                        }
                    }
                    Thread.Sleep(200);

                    if (twm)
                    {


                        busy_reading = true;
                        strcmd = "sampler refcup\r\n";
                        ddd = Encoding.ASCII.GetBytes(strcmd);
                        sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                        while (busy_reading)
                        {
                            Thread.Sleep(100);
                            if (error)
                            {
                                return -10;
                            }
                        }

                        busy_reading = true;
                        strcmd = "disable indexing 0\r\n";
                        ddd = Encoding.ASCII.GetBytes(strcmd);
                        sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                        if (debug) WriteDebug(strcmd + "read: " + ausgabe + "\r\n",2);
                        while (busy_reading)
                        {
                            Thread.Sleep(100);
                            if (error)
                            {
                                return -10;
                            }
                        }
                        Thread.Sleep(200);


                    }




                    busy_reading = true;
                    strcmd = "run lamp_diags\r\n";
                    ddd = Encoding.ASCII.GetBytes(strcmd);
                    sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                    while (busy_reading)
                    {
                        Thread.Sleep(100);
                        if (error)
                        {
                            return -10;
                        }
                    }
                    Thread.Sleep(200);

                    // l_spec gets a reference to the spc.l_spect array, so later writes to the
                    // spectrum buffer are visible through it.
                    l_spec = spc.l_spect;
                    if (sender!=null) (sender as BackgroundWorker).ReportProgress(0,0);
                    if (sender != null) (sender as BackgroundWorker).ReportProgress(100,100);
                    // Pass needs energy[1] strictly between 120000 and 250000, energy[2] above
                    // 5000, energy[3] above 2000 and energy[4] below 20; for example 180000, 6000,
                    // 2500 and 10 pass, while energy[1] equal to 250000 fails. Either outcome is
                    // saved and returned on the first repeat.
                    if (energy[1] > 120000 && energy[1] < 250000 && energy[2] > 5000 && energy[3] > 2000 && energy[4] < 20)
                    {
                        Save2DB(energy, "energy", "passed", jetzt,sn, 2);
                        return 1;
                    }
                    else
                    {
                        Save2DB(energy, "energy", "failed", jetzt, sn, 2);
                        return -1;
                    }
                }




                // Type 2 works on the pair stored in raws for this repeat, not on a fresh scan.
                if (type == 2) // noise of Elbow spectrum in 1100-2500
                {
                    ausgabe = "";
                    // log10(white/N1) minus log10(white/N2) cancels white and equals log10(N2/N1),
                    // scaled by 100000; for N1 = 1000 and N2 = 1001 counts this gives about 43.4.
                    // A zero count in either raw row makes the point infinite or NaN.
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        spc.l_spect[0, is1] = (float)(Math.Log((double)(white[is1] / raws[2*bw, is1]), 10)-Math.Log((double)(white[is1] / raws[2*bw + 1, is1]), 10))*100000; //  PP noise
                    }
                    Save2DB(spc, "abs-repeat", jetzt, sn, diag_ss);

                    // Only points whose axis value spc.sw + is1*diag_res lies in 1100 to 2498
                    // count. Each repeat's spectrum moves to row diag_repeats-(bw+1), so repeats
                    // fill from the last row upward, and row 0 is cleared except on the final
                    // repeat, when it is itself the target.
                    mean = 0;
                    float sigma=0;
                    int m=0;
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        spc.l_spect[diag_repeats - (bw + 1), is1] = spc.l_spect[0, is1];
                        temp[bw, is1] = spc.l_spect[0, is1]; //  first for plot below
                        if (spc.sw + is1 * diag_res >= 1100 && spc.sw + is1 * diag_res <= 2498) 
                        {
                            mean += spc.l_spect[0, is1];
                            sigma += spc.l_spect[0, is1] * spc.l_spect[0, is1];
                            m += 1;
                        }

                        if ((diag_repeats - (bw + 1)) != 0) spc.l_spect[0, is1] = 0;
                        }


                    // rms rows diag_repeats to 2*diag_repeats-1 belong to this test: column 0 is
                    // sqrt(sum of squares/(m-1)), column 1 the mean, column 2 sqrt(that mean
                    // square minus the squared mean), each rounded to 0.1. For values 1, 2 and 3:
                    // 14/2 = 7 gives 2.6, the mean is 2.0, and sqrt(7-4) gives 1.7. With m of 0 or
                    // 1 the divisions give NaN or infinity.
                    rms[bw + diag_repeats, 0] = (float)Math.Round(Math.Sqrt(sigma / (m - 1)), 1); 
                    rms[bw + diag_repeats, 1] = (float)Math.Round(mean / m, 1);
                    rms[bw + diag_repeats, 2] = (float)Math.Round(Math.Sqrt((sigma / (m - 1) - (mean / m) * (mean / m) )), 1);

                    double[] temparray = new double[5];
                    temparray[0] = rms[bw + diag_repeats, 0];
                    temparray[1] = rms[bw + diag_repeats, 1];
                    temparray[2] = rms[bw + diag_repeats, 2];
                    temparray[3] = 0;
                    temparray[4] = 0;
                    Save2DB(temparray, "abs-noise", "", jetzt, sn, diag_ss);


                    // The worker blocks until wwait is cleared, with progress 200 marking this
                    // step, so the next repeat does not write to spc.l_spect while it is still in
                    // use; error ends the wait with -10.
                    wwait = true; //paintOnCanvas modifies l_spec

                    l_spec = spc.l_spect;
                    if (sender != null) (sender as BackgroundWorker).ReportProgress(0,0);
                    if (sender != null) (sender as BackgroundWorker).ReportProgress(200,200);
                    while (wwait)
                    {
                        Thread.Sleep(100);
                        if (error)
                        {
                            return -10;
                        }
                    }
                    Thread.Sleep(200);
                    // After the last repeat, nnsum averages column 2 over all repeats, the plot
                    // rows are copied into l__spect from row 2*diag_repeats on, and the three
                    // averaged statistics are saved with the verdict.
                    if ((bw + 1) == diag_repeats)
                    {
                        nnsum = 0;
                        for (int here1 = 0; here1 < (bw + 1); here1++)
                        {
                            nnsum += rms[here1 + diag_repeats, 2];
                        }
                        nnsum /= (bw + 1);
                        for (int here2 = 0; here2 < diag_repeats; here2++)
                        {
                            for (int here3 = 0; here3 < spc.nw; here3++)
                            {
                                l__spect[here2 + 2 * diag_repeats, here3] = spc.l_spect[here2, here3];
                            }
                        }




                        double[] temparray2 = new double[5];
                        for (int here1 = 0; here1 < (bw + 1); here1++)
                        {
                            temparray2[0] += rms[here1 + diag_repeats, 0];
                            temparray2[1] += rms[here1 + diag_repeats, 1];
                            temparray2[2] += rms[here1 + diag_repeats, 2];
                        }

                        temparray2[0] = temparray2[0]/(bw + 1);
                        temparray2[1] = temparray2[1]/(bw + 1);
                        temparray2[2] = temparray2[2]/(bw + 1);
                        temparray2[3] = 0;
                        temparray2[4] = 0;


                        // The threshold is strictly below 15; per-repeat values 12, 14 and 16
                        // average 14 and pass, while an average of exactly 15 fails.
                        if (nnsum < 15)
                        {

                            Save2DB(temparray2, "abs-noise","passed", jetzt, sn, diag_ss);
                            return 1;
                        }
                        else
                        {
                            Save2DB(temparray2, "abs-noise","failed", jetzt, sn, diag_ss);
                            return -1;
                        }
                    }




                }


                // Noise from the difference of two raw scans taken back to back: the first is
                // saved as "-N1" and into raws row 2*bw, and temp keeps a copy to subtract from.
                if (type == 22) // P2P noise Elbow spectrum in 1100-2500
                {
                    ausgabe = "";
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        temp[bw, is1] = spc.l_spect[0, is1];
                        raws[2 * bw, is1] = spc.l_spect[0, is1];
                    }

                    spc.samplename = string.Format("{0:dd-HHmmss}", jetzt) + "-N1";
                    Save2DB(spc, "raw", jetzt, sn, diag_ss);

                    busy_reading = true;
                    // 2nd part of aquasilence
                    if (twm)
                    {
                        busy_reading = true;
                        string strcmd2 = "disable indexing 0\r\n";
                        byte[] ddd2 = Encoding.ASCII.GetBytes(strcmd2);
                        sock.Send(ddd2, ddd2.Length, System.Net.Sockets.SocketFlags.None);
                        while (busy_reading)
                        {
                            Thread.Sleep(100);
                            if (error)
                            {
                                return -10;
                            }
                        }
                        if (debug) WriteDebug(strcmd + "read: " + ausgabe + "\r\n", 1);
                        Thread.Sleep(200);

                    }

                    busy_reading = true;
                    // Sends "rawscan" again, so this takes the second raw scan of the pair;
                    // strcmd2 and ddd2 are kept apart for the indexing command.
                    strcmd = "rawscan\r\n";
                    ddd = Encoding.ASCII.GetBytes(strcmd);
                    sock.Send(ddd, ddd.Length, System.Net.Sockets.SocketFlags.None);
                    if (debug) WriteDebug(strcmd, 1);
                    while (busy_reading)
                    {
                        Thread.Sleep(100);
                        if (error)
                        {
                            return -10;
                        }
                    }
                    Thread.Sleep(200);

                    // temp row bw becomes N1 minus N2 point by point, for example 1000 - 1003 = -3
                    // counts; N2 goes to raws row 2*bw+1 so later tests can reuse the pair.
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        temp[bw, is1] = temp[bw, is1] - spc.l_spect[0, is1];
                        raws[2 * bw + 1, is1] = spc.l_spect[0, is1];
                    }

                    spc.samplename = string.Format("{0:dd-HHmmss}", jetzt) + "-N2";
                    Save2DB(spc, "raw", jetzt, sn, diag_ss);

                    // The difference is placed in row 0 only so it can be saved as
                    // "repeatability"; row 0 is cleared again in the next loop.
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        spc.l_spect[0, is1] = temp[bw, is1];
                    }
                    spc.samplename = string.Format("{0:dd-HHmmss}", jetzt) ;
                    Save2DB(spc, "repeatability", jetzt, sn, diag_ss); // last shot only

                    // Same 1100 to 2498 window and formulas as type 2, but on raw count
                    // differences, stored in rms rows 0 to diag_repeats-1; ncounter is not a local
                    // and keeps the last count after the call.
                    mean = 0;
                    float sigma = 0;
                    ncounter = 0;
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        spc.l_spect[0, is1] = 0;
                        spc.l_spect[(diag_repeats - (bw + 1)), is1] = temp[bw, is1];
                        if (spc.sw + is1 * diag_res >= 1100 && spc.sw + is1 * diag_res <= 2498)
                        {
                            mean += temp[bw, is1];
                            sigma += temp[bw, is1] * temp[bw, is1];
                            ncounter += 1;
                        }
                    }

                    rms[bw, 0] = (float)Math.Round(Math.Sqrt(sigma / (ncounter - 1)), 1);
                    rms[bw, 1] = (float)Math.Round(mean / ncounter, 1);
                    rms[bw, 2] = (float)Math.Round(Math.Sqrt((sigma / (ncounter - 1) - (mean / ncounter) * (mean / ncounter))), 1);

                    // save noise to database here
                    double[] temparray1 = new double[5];
                    temparray1[0] = rms[bw, 0];
                    temparray1[1] = rms[bw, 1];
                    temparray1[2] = rms[bw, 2];
                    temparray1[3] = 0;
                    temparray1[4] = 0;
                    // Per-repeat statistics are saved as "noise" with an empty verdict; only the
                    // averaged row after the last repeat carries passed or failed.
                    Save2DB(temparray1, "noise", "", jetzt, sn,diag_ss);

                    wwait = true; //paintOnCanvas modifies l_spec
                    l_spec = spc.l_spect;
                    if (sender != null) (sender as BackgroundWorker).ReportProgress(0,0);
                    if (sender != null) (sender as BackgroundWorker).ReportProgress(220,220);
                    while (wwait)
                    {
                        Thread.Sleep(100);
                        if (error)
                        {
                            return -10;
                        }
                    }
                    Thread.Sleep(200);
                    // On the last repeat nsum averages column 2 of rms rows 0 to diag_repeats-1,
                    // the plot rows go to l__spect from row diag_repeats on, and nsum below 15
                    // passes.
                    if ((bw + 1) == diag_repeats)
                    {
                        nsum = 0;
                        for (int here1 = 0; here1 < (bw + 1); here1++)
                        {
                            nsum += rms[here1, 2];
                        }
                        nsum /= (bw + 1);
                        for (int here2 = 0; here2 < diag_repeats; here2++)
                        {
                            for (int here3 = 0; here3 < spc.nw; here3++)
                            {
                                l__spect[here2 + diag_repeats, here3] = spc.l_spect[here2, here3];
                            }
                        }




                        double[] temparray2 = new double[5];
                        for (int here1 = 0; here1 < (bw + 1); here1++)
                        {
                            temparray2[0] += rms[here1, 0];
                            temparray2[1] += rms[here1, 1];
                            temparray2[2] += rms[here1, 2];
                        }

                        temparray2[0] = temparray2[0] / (bw + 1);
                        temparray2[1] = temparray2[1] / (bw + 1);
                        temparray2[2] = temparray2[2] / (bw + 1);
                        temparray2[3] = 0;
                        temparray2[4] = 0;


                        if (nsum < 15)
                        {

                            Save2DB(temparray2, "noise", "passed", jetzt, sn,diag_ss);

                            return 1;
                        }
                        else
                        {
                            Save2DB(temparray2, "noise", "failed", jetzt, sn, diag_ss);

                            return -1;
                        }
                    }




                }


                // Uses the first scan of the stored pair, raws row 2*bw, turned into absorbance
                // against white and scaled by 100000, then passes it through nmdl.ISIableit with
                // the arguments shown; noise is measured on the result.
                if (type == 23) // P2P noise
                {
                    ausgabe = "";
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        temp2[is1] = (float)(Math.Log((double)(white[is1] / raws[2 * bw, is1]), 10)*100000);
                    }
                    temp2 = nmdl.ISIableit(temp2, 2, 1, 1, 1, nw);

                    // Points at axis values 600 and 1100, worked out from the field sw with a
                    // fixed step of 2, are set to zero.
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        if (sw + is1 * 2 == 600) temp2[is1] = 0f;
                        if (sw + is1 * 2 == 1100) temp2[is1] = 0f;
                    }

                    // When spc.sw2 is set and differs from spc.sw, ten points around its index are
                    // zeroed. The step is (ew-sw)/(nw-1): sw 1100, ew 2500 and nw 701 give step 2,
                    // and sw2 1600 gives isw 250, clearing indices 245 to 254. The int cast
                    // truncates any fraction.
                    if (spc.sw2 != 0 && spc.sw != spc.sw2)
                    {
                        int isw = (int)((spc.sw2 - spc.sw) / ((spc.ew - spc.sw) / (spc.nw - 1)));

                        for (int is1 = isw - 5; is1 < isw + 5; is1++)
                        {
                            temp2[is1] = 0f;
                        }

                    }
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        temp[bw, is1] = temp2[is1];
                        spc.l_spect[0, is1] = temp2[is1];
                    }

                    Save2DB(spc, "p2p", jetzt, sn, diag_ss);

                    // Unlike types 2 and 22, the sums run over every point with nw as the count,
                    // into rms rows 2*diag_repeats onward.
                    mean = 0;
                    float sigma = 0;
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        spc.l_spect[0, is1] = 0;
                        spc.l_spect[(diag_repeats - (bw + 1)), is1] = temp[bw, is1];
                        mean += temp[bw, is1];
                        sigma += temp[bw, is1] * temp[bw, is1];
                    }

                    rms[bw + diag_repeats + diag_repeats, 0] = (float)Math.Round(Math.Sqrt(sigma / (nw - 1)), 1); // sample standard deviation
                    rms[bw + diag_repeats + diag_repeats, 1] = (float)Math.Round(mean / nw, 1);
                    rms[bw + diag_repeats + diag_repeats, 2] = (float)Math.Round(Math.Sqrt((sigma / (nw - 1) - (mean / nw) * (mean / nw))), 1); // std deviation with n normalization

                    // save noise to database here
                    double[] temparray1 = new double[5];
                    temparray1[0] = rms[bw + diag_repeats + diag_repeats, 0];
                    temparray1[1] = rms[bw + diag_repeats + diag_repeats, 1];
                    temparray1[2] = rms[bw + diag_repeats + diag_repeats, 2];
                    temparray1[3] = 0;
                    temparray1[4] = 0;
                    // Per-repeat statistics are saved as "p2p-noise" with an empty verdict.
                    Save2DB(temparray1, "p2p-noise", "", jetzt, sn, diag_ss);

                    wwait = true; //paintOnCanvas modifies l_spec
                    l_spec = spc.l_spect;
                    if (sender != null) (sender as BackgroundWorker).ReportProgress(0,0);
                    if (sender != null) (sender as BackgroundWorker).ReportProgress(230,230);
                    while (wwait)
                    {
                        Thread.Sleep(100);
                        if (error)
                        {
                            return -10;
                        }
                    }
                    Thread.Sleep(200);
                    // After the last repeat the plot rows go to l__spect from row 3*diag_repeats
                    // on, then seven 200-wide bands from 1100 to 2500 each get the mean absolute
                    // value of temp over all repeats, stored in p2pd[0] to p2pd[6] rounded to
                    // whole numbers.
                    if ((bw + 1) == diag_repeats)
                    {
                        for (int here2 = 0; here2 < diag_repeats; here2++)
                        {
                            for (int here3 = 0; here3 < spc.nw; here3++)
                            {
                                l__spect[here2 + 3 * diag_repeats, here3] = spc.l_spect[here2, here3];
                            }
                        }

                        // here excess noise segments 

                        float mean2=0;
                        // Band bounds are exclusive, so a point exactly on 1300 or another edge
                        // falls in no band. With sw 1100 and step 2 the first band holds 99
                        // points, 1102 to 1298, which over 3 repeats is 297 samples. A band with
                        // no points leaves its p2pd entry unchanged.
                        int m1=0,m2=0,m3=0,m4=0,m5=0,m6=0,m7=0;
                        for (int ccount=0; ccount<nw;ccount++)
                        {

                            if (spc.sw + ccount * diag_res > 1100 && spc.sw + ccount * diag_res < 1300)
                            {

                                for (int iii = 0; iii < diag_repeats; iii++)
                                {
                                    mean2 += Math.Abs(temp[iii, ccount]);
                                    m1 += 1;
                                }

                            }

                        }

                        if (m1 > 0)
                        {
                            p2pd[0] = (float)Math.Round(mean2 / m1, 0);
                        }

                        mean2 = 0;
                        for (int ccount = 0; ccount < nw; ccount++)
                        {

                            if (spc.sw + ccount * diag_res > 1300 && spc.sw + ccount * diag_res < 1500)
                            {

                                for (int iii = 0; iii < diag_repeats; iii++)
                                {
                                    mean2 += Math.Abs(temp[iii, ccount]);
                                    m2 += 1;
                                }

                            }

                        }

                        if (m2 > 0)
                        {
                            p2pd[1] = (float)Math.Round(mean2 / m2, 0);
                        }


                        mean2 = 0;
                        for (int ccount = 0; ccount < nw; ccount++)
                        {

                            if (spc.sw + ccount * diag_res > 1500 && spc.sw + ccount * diag_res < 1700)
                            {

                                for (int iii = 0; iii < diag_repeats; iii++)
                                {
                                    mean2 += Math.Abs(temp[iii, ccount]);
                                    m3 += 1;
                                }

                            }

                        }

                        if (m3 > 0)
                        {
                            p2pd[2] = (float)Math.Round(mean2 / m3, 0);
                        }


                        mean2 = 0;
                        for (int ccount = 0; ccount < nw; ccount++)
                        {

                            if (spc.sw + ccount * diag_res > 1700 && spc.sw + ccount * diag_res < 1900)
                            {

                                for (int iii = 0; iii < diag_repeats; iii++)
                                {
                                    mean2 += Math.Abs(temp[iii, ccount]);
                                    m4 += 1;
                                }

                            }

                        }

                        if (m4 > 0)
                        {
                            p2pd[3] = (float)Math.Round(mean2 / m4, 0);
                        }


                        mean2 = 0;
                        for (int ccount = 0; ccount < nw; ccount++)
                        {

                            if (spc.sw + ccount * diag_res > 1900 && spc.sw + ccount * diag_res < 2100)
                            {

                                for (int iii = 0; iii < diag_repeats; iii++)
                                {
                                    mean2 += Math.Abs(temp[iii, ccount]);
                                    m5 += 1;
                                }

                            }

                        }

                        if (m5 > 0)
                        {
                            p2pd[4] = (float)Math.Round(mean2 / m5, 0);
                        }


                        mean2 = 0;
                        for (int ccount = 0; ccount < nw; ccount++)
                        {

                            if (spc.sw + ccount * diag_res > 2100 && spc.sw + ccount * diag_res < 2300)
                            {

                                for (int iii = 0; iii < diag_repeats; iii++)
                                {
                                    mean2 += Math.Abs(temp[iii, ccount]);
                                    m6 += 1;
                                }

                            }

                        }

                        if (m6 > 0)
                        {
                            p2pd[5] = (float)Math.Round(mean2 / m6, 0);
                        }


                        mean2 = 0;
                        for (int ccount = 0; ccount < nw; ccount++)
                        {

                            if (spc.sw + ccount * diag_res > 2300 && spc.sw + ccount * diag_res < 2500)
                            {

                                for (int iii = 0; iii < diag_repeats; iii++)
                                {
                                    mean2 += Math.Abs(temp[iii, ccount]);
                                    m7 += 1;
                                }

                            }

                        }

                        if (m7 > 0)
                        {
                            p2pd[6] = (float)Math.Round(mean2 / m7, 0);
                        }


                        // Per-repeat statistics are rounded to whole numbers before averaging; the
                        // result is saved as passed and 1 is returned without a threshold check.
                        double[] temparray2 = new double[5];
                        for (int here1 = 0; here1 < (bw + 1); here1++)
                        {
                            temparray2[0] += Math.Round(rms[here1 + diag_repeats + diag_repeats, 0], 0);
                            temparray2[1] += Math.Round(rms[here1 + diag_repeats + diag_repeats, 1], 0);
                            temparray2[2] += Math.Round(rms[here1 + diag_repeats + diag_repeats, 2], 0);
                        }

                        temparray2[0] = temparray2[0] / (bw + 1);
                        temparray2[1] = temparray2[1] / (bw + 1);
                        temparray2[2] = temparray2[2] / (bw + 1);
                        temparray2[3] = 0;
                        temparray2[4] = 0;

                            Save2DB(temparray2, "p2p-noise","passed", jetzt, sn, diag_ss);

                            return 1;
                    }




                }

                // Accuracy test: absorbance peaks are located near nine fixed positions and their
                // averaged offsets from the reference values decide the verdict.
                if (type == 3) // accuracy
                {


                    string oouutttt;
                    double average, average2;


                    // Reference positions compared with the found peaks; entry 3 is 0 and no peak
                    // search fills it.
                    sollpeak[0] = 1132.9f;
                    sollpeak[1] = 1260.82f;
                    sollpeak[2] = 1320.2f;
                    sollpeak[3] = 0; //  blind
                    sollpeak[4] = 1534.15f;
                    sollpeak[5] = 1681.26f;
                    sollpeak[6] = 1757.6f;
                    sollpeak[7] = 1847.3f;
                    sollpeak[8] = 1935.77f;
                    sollpeak[9] = 2005.77f; //  2-ring

                    // corr is used only when the instrument's correction lies strictly between
                    // 1259 and 1263; 1261.32 gives corr of about 0.50, while 1270, or 0 from a
                    // missing reply, leaves corr at 0.
                    corr = 0;
                    if (Math.Abs(correction - 1261) < 2) corr = (float)(correction - 1260.8199462890625);



                    ausgabe = "";
                    // Absorbance log10(white/raw) is computed before row 0 changes, so the raw
                    // spectrum can still be saved as "-W"; row 0 then takes the absorbance for the
                    // "accuracy" record.
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        temp2[is1] = (float)Math.Log((double)(white[is1] / spc.l_spect[0, is1]), 10);
                    }

                    spc.samplename = string.Format("{0:dd-HHmmss}", jetzt) + "-W";
                    Save2DB(spc, "raw", jetzt, sn, 2);

                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        spc.l_spect[0, is1] = temp2[is1];
                    }
                    spc.samplename = string.Format("{0:dd-HHmmss}", jetzt);
                    Save2DB(spc, "accuracy", jetzt, sn, 2);

                    // Same bottom-up placement as the noise tests: this repeat's absorbance lands
                    // in row diag_repeats-(bw+1).
                    for (int is1 = 0; is1 < nw; is1++)
                    {
                        spc.l_spect[0, is1] = 0;
                        spc.l_spect[diag_repeats - (bw + 1), is1] = temp2[is1];
                    }


                    l_spec = spc.l_spect;
                    if (sender != null) (sender as BackgroundWorker).ReportProgress(0,0);
                    if (sender != null) (sender as BackgroundWorker).ReportProgress(300,300);

                    // Each of nine searches takes countr = (int)(10/diag_res) points around
                    // center2, the last index whose axis value is below centerTarget. With sw
                    // 1100, diag_res 2 and target 1133, countr is 5, center2 is 16 (1132), and the
                    // window covers indices 14 to 18, i.e. 1128 to 1136. SpLinePeakPos receives
                    // those points, the range target plus or minus 2*diag_res (1129 to 1137) and
                    // countr*100.
                    float[] ppeaks = new float[10];
                    float centerTarget = 1534f;
                    int countr = (int)(10 / diag_res);
                    PredictionNew pt = new PredictionNew();
                    float[] xs = new float[countr];
                    float[] ys = new float[countr];

                    // centerTarget is set to 1133 before first use; each target sits near, but not
                    // exactly on, its sollpeak value.
                    centerTarget = 1133f;
                    int center2 = 0;
                    // The scan covers all points, so center2 ends as the last index below the
                    // target, or 0 when none is.
                    for (int isw = 0; isw < spc.nw; isw++)
                    {
                        if (centerTarget > spc.sw + diag_res * isw) center2 = isw;
                    }
                    for (int isw = 0; isw < countr; isw++)
                    {
                        xs[isw] = spc.sw + diag_res * (center2 + isw - (countr - 1) / 2);
                        ys[isw] = temp2[isw + center2 - (countr - 1) / 2];


                    }
                    ppeaks[0] = pt.SpLinePeakPos(xs, ys, centerTarget - (countr - 1) / 2 * diag_res, centerTarget + (countr - 1) / 2 * diag_res, countr * 100);




                    centerTarget = 1263f;
                    center2 = 0;
                    for (int isw = 0; isw < spc.nw; isw++)
                    {
                        if (centerTarget > spc.sw + diag_res * isw) center2 = isw;
                    }
                    for (int isw = 0; isw < countr; isw++)
                    {
                        xs[isw] = spc.sw + diag_res * (center2 + isw - (countr - 1) / 2);
                        ys[isw] = temp2[isw + center2 - (countr - 1) / 2];


                    }
                    ppeaks[1] = pt.SpLinePeakPos(xs, ys, centerTarget - (countr - 1) / 2 * diag_res, centerTarget + (countr - 1) / 2 * diag_res, countr * 100);



                    centerTarget = 1321;
                    center2 = 0;
                    for (int isw = 0; isw < spc.nw; isw++)
                    {
                        if (centerTarget > spc.sw + diag_res * isw) center2 = isw;
                    }
                    for (int isw = 0; isw < countr; isw++)
                    {
                        xs[isw] = spc.sw + diag_res * (center2 + isw - (countr - 1) / 2);
                        ys[isw] = temp2[isw + center2 - (countr - 1) / 2];


                    }
                    ppeaks[2] = pt.SpLinePeakPos(xs, ys, centerTarget - (countr - 1) / 2 * diag_res, centerTarget + (countr - 1) / 2 * diag_res, countr * 100);


                    // The search near 1535 fills ppeaks[3] but maps to sollpeak and peakss index
                    // 4, because index 3 is the blind entry there.
                    centerTarget = 1535f;
                    center2 = 0;
                    for (int isw = 0; isw < spc.nw; isw++)
                    {
                        if (centerTarget > spc.sw + diag_res * isw) center2 = isw;
                    }
                    for (int isw = 0; isw < countr; isw++)
                    {
                        xs[isw] = spc.sw + diag_res * (center2 + isw - (countr - 1) / 2);
                        ys[isw] = temp2[isw + center2 - (countr - 1) / 2];


                    }
                    ppeaks[3] = pt.SpLinePeakPos(xs, ys, centerTarget - (countr - 1) / 2 * diag_res, centerTarget + (countr - 1) / 2 * diag_res, countr * 100);


                    centerTarget = 1683;
                    center2 = 0;
                    for (int isw = 0; isw < spc.nw; isw++)
                    {
                        if (centerTarget > spc.sw + diag_res * isw) center2 = isw;
                    }
                    for (int isw = 0; isw < countr; isw++)
                    {
                        xs[isw] = spc.sw + diag_res * (center2 + isw - (countr - 1) / 2);
                        ys[isw] = temp2[isw + center2 - (countr - 1) / 2];


                    }
                    ppeaks[4] = pt.SpLinePeakPos(xs, ys, centerTarget - (countr - 1) / 2 * diag_res, centerTarget + (countr - 1) / 2 * diag_res, countr * 100);



                    centerTarget = 1759;
                    center2 = 0;
                    for (int isw = 0; isw < spc.nw; isw++)
                    {
                        if (centerTarget > spc.sw + diag_res * isw) center2 = isw;
                    }
                    for (int isw = 0; isw < countr; isw++)
                    {
                        xs[isw] = spc.sw + diag_res * (center2 + isw - (countr - 1) / 2);
                        ys[isw] = temp2[isw + center2 - (countr - 1) / 2];


                    }
                    ppeaks[5] = pt.SpLinePeakPos(xs, ys, centerTarget - (countr - 1) / 2 * diag_res, centerTarget + (countr - 1) / 2 * diag_res, countr * 100);


                    centerTarget = 1848;
                    center2 = 0;
                    for (int isw = 0; isw < spc.nw; isw++)
                    {
                        if (centerTarget > spc.sw + diag_res * isw) center2 = isw;
                    }
                    for (int isw = 0; isw < countr; isw++)
                    {
                        xs[isw] = spc.sw + diag_res * (center2 + isw - (countr - 1) / 2);
                        ys[isw] = temp2[isw + center2 - (countr - 1) / 2];


                    }
                    ppeaks[6] = pt.SpLinePeakPos(xs, ys, centerTarget - (countr - 1) / 2 * diag_res, centerTarget + (countr - 1) / 2 * diag_res, countr * 100);




                    centerTarget = 1936;
                    center2 = 0;
                    for (int isw = 0; isw < spc.nw; isw++)
                    {
                        if (centerTarget > spc.sw + diag_res * isw) center2 = isw;
                    }
                    for (int isw = 0; isw < countr; isw++)
                    {
                        xs[isw] = spc.sw + diag_res * (center2 + isw - (countr - 1) / 2);
                        ys[isw] = temp2[isw + center2 - (countr - 1) / 2];


                    }
                    ppeaks[7] = pt.SpLinePeakPos(xs, ys, centerTarget - (countr - 1) / 2 * diag_res, centerTarget + (countr - 1) / 2 * diag_res, countr * 100);


                    // The last search, near 2007, fills ppeaks[8]; it appears in the text and the
                    // statistics below but is not copied to peakss or peaks.
                    centerTarget = 2007;
                    center2 = 0;
                    for (int isw = 0; isw < spc.nw; isw++)
                    {
                        if (centerTarget > spc.sw + diag_res * isw) center2 = isw;
                    }
                    for (int isw = 0; isw < countr; isw++)
                    {
                        xs[isw] = spc.sw + diag_res * (center2 + isw - (countr - 1) / 2);
                        ys[isw] = temp2[isw + center2 - (countr - 1) / 2];

                    }
                    ppeaks[8] = pt.SpLinePeakPos(xs, ys, centerTarget - (countr - 1) / 2 * diag_res, centerTarget + (countr - 1) / 2 * diag_res, countr * 100);


                    // oouutttt builds a tab-separated table: reference positions, found positions
                    // rounded to 0.01, their differences, and finally the mean and spread of those
                    // differences.
                    oouutttt = "NIST peak\t1132.9\t1261.8\t1320.2\t\t1534.6\t1681.4\t1757.6\t1847.3\t1935.5\t2006.3\n";

                    oouutttt += "PT algorithm\t" + System.Math.Round(ppeaks[0], 2).ToString() + "\t" + System.Math.Round(ppeaks[1], 2).ToString() + "\t" + System.Math.Round(ppeaks[2], 2).ToString() + "\t\t" + System.Math.Round(ppeaks[3], 2).ToString() + "\t" + System.Math.Round(ppeaks[4], 2).ToString() + "\t" + System.Math.Round(ppeaks[5], 2).ToString() + "\t" + System.Math.Round(ppeaks[6], 2).ToString() + "\t" + System.Math.Round(ppeaks[7], 2).ToString() + "\t" + System.Math.Round(ppeaks[8], 2).ToString() + "\t";

                    oouutttt += "\t" + System.Math.Round(ppeaks[0] - 1132.9, 2).ToString() + "\t" + System.Math.Round(ppeaks[1] - 1261.8, 2).ToString() + "\t" + System.Math.Round(ppeaks[2] - 1320.2, 2).ToString() + "\t\t" + System.Math.Round(ppeaks[3] - 1534.6, 2).ToString() + "\t" + System.Math.Round(ppeaks[4] - 1681.4, 2).ToString() + "\t" + System.Math.Round(ppeaks[5] - 1757.6, 2).ToString() + "\t" + System.Math.Round(ppeaks[6] - 1847.3, 2).ToString() + "\t" + System.Math.Round(ppeaks[7] - 1935.5, 2).ToString() + "\t" + System.Math.Round(ppeaks[8] - 2006.3, 2).ToString() + "\t";

                    double[] peaks5 = new double[9];
                    peaks5[0] = System.Math.Round(ppeaks[0] - 1132.9, 2);
                    peaks5[1] = System.Math.Round(ppeaks[1] - 1261.8, 2);
                    peaks5[2] = System.Math.Round(ppeaks[2] - 1320.2, 2);
                    peaks5[3] = System.Math.Round(ppeaks[3] - 1534.6, 2);
                    peaks5[4] = System.Math.Round(ppeaks[4] - 1681.4, 2);
                    peaks5[5] = System.Math.Round(ppeaks[5] - 1757.6, 2);
                    peaks5[6] = System.Math.Round(ppeaks[6] - 1847.3, 2);
                    peaks5[7] = System.Math.Round(ppeaks[7] - 1935.5, 2);
                    peaks5[8] = System.Math.Round(ppeaks[8] - 2006.3, 2);
                    // average and stdevp51 are the mean and population standard deviation,
                    // dividing by 9, of all nine differences.
                    average = peaks5.Average();
                    double sum5 = peaks5.Select(val => (val - average) * (val - average)).Sum();
                    double stdevp51 = System.Math.Sqrt(sum5 / peaks5.Length);

                    // The second set zeroes the first and last differences and divides by 7; seven
                    // differences of 0.1 give average2 = 0.1, while the two zeros still add 0.01
                    // each to sum52, so stdevp52 is sqrt(0.02/7), about 0.053.
                    peaks5[0] = System.Math.Round(0d, 2);
                    peaks5[1] = System.Math.Round(ppeaks[1] - 1261.8, 2);
                    peaks5[2] = System.Math.Round(ppeaks[2] - 1320.2, 2);
                    peaks5[3] = System.Math.Round(ppeaks[3] - 1534.6, 2);
                    peaks5[4] = System.Math.Round(ppeaks[4] - 1681.4, 2);
                    peaks5[5] = System.Math.Round(ppeaks[5] - 1757.6, 2);
                    peaks5[6] = System.Math.Round(ppeaks[6] - 1847.3, 2);
                    peaks5[7] = System.Math.Round(ppeaks[7] - 1935.5, 2);
                    peaks5[8] = System.Math.Round(0d, 2);

                    average2 = Accord.Math.Matrix.Sum(peaks5) / (peaks5.Length - 2);
                    double sum52 = peaks5.Select(val => (val - average2) * (val - average2)).Sum();
                    double stdevp52 = System.Math.Sqrt(sum52 / (peaks5.Length - 2));

                    oouutttt += "\t\t" + System.Math.Round(average, 3).ToString() + "\t" + System.Math.Round(stdevp51, 3).ToString() + "\t" + System.Math.Round(average2, 3).ToString() + "\t" + System.Math.Round(stdevp52, 3).ToString() + "\n";


                    // peakss row bw stores this repeat's positions minus corr, laid out by
                    // sollpeak index with column 3 fixed at 0.
                    peakss[bw, 0] = ppeaks[0] - corr;
                    peakss[bw, 1] = ppeaks[1] - corr;
                    peakss[bw, 2] = ppeaks[2] - corr;
                    peakss[bw, 3] = 0;
                    peakss[bw, 4] = ppeaks[3] - corr;
                    peakss[bw, 5] = ppeaks[4] - corr;
                    peakss[bw, 6] = ppeaks[5] - corr;
                    peakss[bw, 7] = ppeaks[6] - corr;
                    peakss[bw, 8] = ppeaks[7] - corr;

                    // peaks takes the uncorrected positions and leaves entries 3 and 9 as they
                    // were.
                    peaks[0] = ppeaks[0];
                    peaks[1] = ppeaks[1];
                    peaks[2] = ppeaks[2];
                    peaks[4] = ppeaks[3];
                    peaks[5] = ppeaks[4];
                    peaks[6] = ppeaks[5];
                    peaks[7] = ppeaks[6];
                    peaks[8] = ppeaks[7];

                    if (sender != null) (sender as BackgroundWorker).ReportProgress(36,36);

                    // The database row holds the peaks near 1261, 1534, 1681 and 1935, the four
                    // judged below, then a 0; its length comes from peaks.Length, so that array
                    // needs at least five entries.
                    double[] temparray = new double[peaks.Length];
                    temparray[0] = ppeaks[1];
                    temparray[1] = ppeaks[3];
                    temparray[2] = ppeaks[4];
                    temparray[3] = ppeaks[7];
                    temparray[4] = 0;
                    Save2DB(temparray, "accuracy","", jetzt, sn, 2);

                    // On the last repeat each devi entry is the mean of corrected position minus
                    // reference over all repeats, for peakss columns 1, 4, 5 and 8.
                    if ((bw + 1) == diag_repeats)
                    {
                        desum = 0;

                        for (int iii = 0; iii < (bw + 1); iii++)
                        {
                            desum = desum + peakss[iii,1] - sollpeak[1];
                        }

                        devi[0] = desum / ((bw + 1));




                        desum = 0;
                        for (int iii = 0; iii < (bw + 1); iii++)
                        {
                            desum = desum + peakss[iii, 4] - sollpeak[4];
                        }

                        devi[1] = desum / (bw + 1);



                        desum = 0;
                        for (int iii = 0; iii < (bw + 1); iii++)
                        {
                            desum = desum + peakss[iii, 5] - sollpeak[5];
                        }

                        devi[2] = desum / (bw + 1);



                        desum = 0;
                        for (int iii = 0; iii < (bw + 1); iii++)
                        {
                            desum = desum + peakss[iii,8] - sollpeak[8];
                        }

                        devi[3] = desum / (bw + 1);

                        // desum becomes the RMS and debias the mean of devi[0], devi[1] and
                        // devi[3]; devi[2] is left out here but still checked below. For devi of
                        // 0.2, -0.1, 0.3 and 0.1, desum is sqrt(0.06/3), about 0.14, and debias is
                        // about 0.07.
                        debias = 0;
                        desum = 0;


                        
                        desum += devi[0] * devi[0];
                        debias += devi[0];

                        desum += devi[1] * devi[1];
                        debias += devi[1];

                        desum += devi[3] * devi[3];
                        debias += devi[3];


                        desum = (float)Math.Sqrt(Math.Abs(desum) / 3);
                        debias /= 3;




                        // Plot rows go to l__spect rows 0 to diag_repeats-1, ahead of the blocks
                        // filled by the three noise tests.
                        for (int here2 = 0; here2 < diag_repeats; here2++)
                        {
                            for (int here3 = 0; here3 < spc.nw; here3++)
                            {
                                l__spect[here2, here3] = spc.l_spect[here2, here3];
                            }
                        }

                        ausgabe = "";
                        Thread.Sleep(200);

                        // peakss2 averages the four judged columns and adds corr back, so the
                        // saved positions are uncorrected means, with corr itself in entry 4.
                        double[] peakss2 = new double[peaks.Length];
                        for (int here1 = 0; here1 < (bw + 1); here1++)
                        {
                            peakss2[0] += peakss[here1, 1];
                            peakss2[1] += peakss[here1, 4];
                            peakss2[2] += peakss[here1, 5];
                            peakss2[3] += peakss[here1, 8];
                            peakss2[4] = 0;
                        }
                        for (int ii2 = 0; ii2 < 4; ii2++)
                        {
                            peakss2[ii2] = peakss2[ii2] / (bw + 1);
                            peakss2[ii2] = peakss2[ii2] + corr;
                        }

                        peakss2[4] = corr;

                        Save2DB(peakss2, "wl pos", "final", jetzt,sn, 2);
                        // When all four deviations are below -1000 the result is 0 instead of a
                        // verdict.
                        if (devi[0] < -1000 && devi[1] < -1000 && devi[2] < -1000 && devi[3] < -1000 )
                        {
                            return 0;
                        }
                        // Pass needs desum below 0.3 and every absolute deviation below 0.5; the
                        // example above passes, while any single deviation of 0.5 fails.
                        if (Math.Abs(desum) < 0.3 &&
                            (Math.Abs(devi[0]) < 0.5) && (Math.Abs(devi[1]) < 0.5) && (Math.Abs(devi[2]) < 0.5)  && (Math.Abs(devi[3]) < 0.5))
                        {
                            return 1;
                        }
                        else return -1;




                    }




                }

            }
            // Reached when the loop ends without a branch returning, such as type 11 or other
            // types not handled above after all repeats, or when diag_repeats is 0.
            return 0;






        }







    }
}
