/*
 * State the measurement path keeps on the window between calls: run flags, sample names and ids,
 * spectrum arrays, prediction objects, model lists and result tables. A remote scan (OnScanRemote)
 * runs on the window's thread and does four things in order: it copies the sample name and
 * description boxes into samplename and sampleid, clears stopped and error, and only then starts
 * the scan worker.
 */
using Alligator;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Scanner
{
    // State of the measurement path: scan, spectrum files, prediction, results
    public partial class MainWindow : MetroWindow
    {
        internal bool b_NewSaveSpectra;
        internal bool blockmode;
        internal PredictionOld eqa = new PredictionOld();
        internal bool error;
        internal string errormessage = "";
        internal float ew;
        internal bool flag_Opus;
        internal string flakerid = "0";
        /// <summary>
        /// Handed to the Modbus output with each sample's results; it starts as "0".
        /// </summary>
        internal string flakeridpos = "0";
        internal bool full_scan;
        internal string GUImessage = "";
        internal string infilename = "";
        /// <summary>
        /// These defaults, 4 and 12, equal the first-start values the constructor gives rs and ss.
        /// </summary>
        internal int int_rs = 4;
        internal int int_ss = 12;
        internal bool ISIErrorSeen1;
        internal bool ISIErrorSeen2;
        internal bool ISIErrorSeen3;
        internal string mc = "";
        internal ObservableCollection<MLRModel> mlrmodels = new ObservableCollection<MLRModel>();
        internal PredictionNew nmdl = new PredictionNew();    // the diagnostics' P2P uses ISIableit before any model is read
        internal string oldProbenNameDatei = "";
        internal string pathini = "";
        internal bool Peter;
        internal ObservableCollection<PLSModel> plsmodels = new ObservableCollection<PLSModel>();
        internal bool PRDmode;
        internal string ProbenNameDatei = "";
        internal string resultCSVfile = "";
        internal List<string[]> resultss = new List<string[]>();
        internal List<List<string[]>> resultssta = new List<List<string[]>>();
        internal bool runningempty;
        internal string sampleid = "";
        internal string sampleid_old = "";
        internal string samplename = "";
        internal string samplename_old = "";
        internal List<string[]> samplenames = new List<string[]>();
        internal string scanerrormsg = "";
        internal Serie serie = new Serie();
        internal Serie serieb = new Serie();
        internal string shortmodelname = "";
        /// <summary>
        /// The spectrum arrays start empty (0 by 0, or length 0) rather than null, so reading their
        /// lengths before the first scan gives 0.
        /// </summary>
        internal float[,] ss_spect = new float[0, 0];
        internal bool stopped;
        internal DateTime stopTime = DateTime.MinValue;
        internal float sw;
        internal TModel tmodel;
        internal float[,] tr_spect = new float[0, 0];
        internal float[,] ts_spect = new float[0, 0];
        internal float[] white_spect = new float[0];
        internal double[] wl;
        // the scan worker runs
        internal bool busy_scanning;
        // the scan worker waits for each progress code it reports to be handled
        internal bool progressHandshake;
        /// <summary>
        /// Starts unsignalled; each Set lets exactly one waiting thread pass and then resets
        /// itself, so a wait that comes before the next Set blocks again.
        /// </summary>
        internal readonly System.Threading.AutoResetEvent progressHandled = new System.Threading.AutoResetEvent(false);
        // instrument settings (Scanner.ini): serial port, smoothing and interpolation of the LanneTia driver; TCP port
        internal string LanneTiaPort = "COM1";
        internal int LanneTiaSmooth = 0;
        internal int LanneTiaInterpolation = 1;
        internal int IPPort = 6000;
    }
}
