// pending (issue 8): names of other window parts and services that the diagnostics part uses, declared here so this
// branch compiles until their owners land on main. The lead removes each block as its owner's declaration arrives.
using Alligator;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        // pending: names-issue6.tsv
        internal Spectra spc = new Spectra();
        internal int diag_repeats = 3;
        internal float diag_res = 2;
        internal int diag_ss = 10;
        internal int diag_select = 1;
        internal string lastDiagnostics = "";
        internal int nw;
        internal Socket sock;
        internal bool busy_reading;
        internal string sn = "";
        internal bool twm;
        internal bool ffm;
        internal string filepath = "";
        internal string version = "";
        internal System.Windows.Controls.ProgressBar pb = new System.Windows.Controls.ProgressBar();
        internal System.Windows.Controls.TextBox Samplename = new System.Windows.Controls.TextBox();
        internal System.Windows.Controls.TabControl TC2 = new System.Windows.Controls.TabControl();
        internal object myCanvas1;
        internal void PaintOnCanvas(object plot, float[,] spectra, int n, int nw, float sw, float ew, string yTitle) { wwait = false; }

        // pending: names-issue7.tsv
        internal bool error;
        internal bool stopped;
        internal string samplename = "";
        internal float sw, ew;
        internal PredictionNew nmdl;

        // pending: first-commit members of files not yet in the build (MainWindow.2/.3/.4/.16.xaml.cs)
        bool debug = false;
        static string dbdir = "c:\\PSU\\ITGNIRS\\";
        private void Save2DB(Spectra spc, string text, DateTime dt, string sn, int diag_ss) { }
        private void Save2DB(double[] data, string text, string desc, DateTime dt, string sn, int diag_ss) { }
        private void WriteDebug(string content, int target) { }
        void ReadFromDB(List<object> result, string text) { }

        // pending: services (MainWindow.Services.cs)
        public int EmailSend(string attachments, string to, string subject, string body) { return 0; }
    }
}

namespace Alligator
{
    // pending: PredictionOld (issue 7, 001_Alligator/src/PredictionOld.cs)
    public class PredictionOld { }

    // pending: Spectra file writers (issue 7's Spectra.Files.cs)
    public partial class Spectra
    {
        public int writeISI(string path) { return 0; }
        public int writeCSV(string path, string samplename, string sampleid) { return 0; }
    }
}
