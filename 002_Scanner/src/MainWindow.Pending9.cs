// Pending declarations of window part 4 (issue 9): names owned by other streams, declared here only so that this branch
// compiles until the owners' work lands on main; the lead removes each one at merge.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using Alligator;
using MahApps.Metro.Controls;

namespace Alligator
{
    // pending: PredictionOld (issue 7, 001_Alligator/src/PredictionOld.cs)
    public class PredictionOld
    {
        public int nc;
        public string[] nameeqa = new string[0];
        public float[] erg = new float[0];
        public float[,] l_erg = new float[0, 0];
        public float H;
        public float[] l_H = new float[0];
        public string mn = "", sn = "", mns = "", sns = "";
        public float sw, ew, wi;
        public int nw;
        public bool std_flag, zeroing;
        public int readEQA(string path) { return -1; }
        public int readPCA(string path) { return -1; }
        public int readSTD(string path) { return -1; }
        public int checksnmn(Spectra spc, string stdname) { return -1; }
        public int checknireqa(Spectra spc) { return -1; }
        public int calculate(Spectra spc) { return -1; }
    }
}

namespace Alligator
{
    // pending: file methods of Spectra (issue 7, Spectra.Files.cs)
    public partial class Spectra
    {
        public int readISIhead(string file) { return -1; }
        public int writeISI(string file) { return -1; }
    }
}

namespace Scanner
{
    // pending: Recipe (recipe stream, Recipe.cs)
    public class Recipe
    {
        public Component[] components { get; set; }
        public Recipe loadPRD(string filename) { return this; }
        public Recipe loadRecipe(string fileName) { return this; }
    }

    // pending: AutoClosingMessageBox (issue 6)
    static class AutoClosingMessageBox { public static void Show(string text, string caption, int timeout) { } }

    public partial class MainWindow : MetroWindow
    {
        // pending, window part 1 (issue 6; MainWindow.3.xaml.cs, .4.xaml.cs, .14.xaml.cs, .16.xaml.cs and the new fields)
        public ObservableCollection<CalModel> calModels = new ObservableCollection<CalModel>();
        static string logdir = "c:\\PSU\\ITGNIRS\\";
        static string dbdir = "c:\\PSU\\ITGNIRS\\";
        int ss = 0, rs = 0, Mode = 0, SC = 0, HDecimals = 2, filetype = 0;
        bool StandAlone, ISImode, HistoryDisplay, bias_adjustment_flag, cc, flag_randr, twm, zeroing;
        string language = "", sn = "", filename = "", filepath = "", deffilename = "", deffilepath = "", lastModel = "",
            modelname = "", modelfilepath = "", modelpcaname = "", stdname = "", csvseparator = ";";
        internal string pathimport, pathtemp;
        string[] SampleFields;
        Spectra spc = new Spectra();
        private Task OnError(string msg) { return Task.CompletedTask; }
        private Task OnInformation(string msg) { return Task.CompletedTask; }
        private void WriteDebug(string content, int target = 0) { }
        private void WriteINI() { }
        private void Save2DB(CalModel model, int mode) { }
        CalModel ReadFromDB(string pc) { return null; }
        List<string[]> ReadFromDBHistory() { return new List<string[]>(); }
        private string CleanDBName(string name) { return name; }

        // pending, window part 2 (issue 7; MainWindow.cs and the new fields)
        PredictionOld eqa;
        PredictionNew nmdl;
        Serie serie = new Serie();
        bool PRDmode, Peter, stopped;
        string infilename = "", resultCSVfile = "";
        private double Round(double value, int digits) { return Math.Round(value, digits); }
        private DataGridTextColumn AddDataGridTextColumn(string header, int width, bool readOnly, string bindingPath, int decimals = -1) { return new DataGridTextColumn(); }
        private string GetCSVFileName(int sel) { return ""; }
        private int readSpectra(string file) { return -1; }

        // pending, window part 3 (issue 8; MainWindow.20.xaml.cs and the new fields)
        float[] biasadj = new float[32];
        bool scm;
        List<PredictionOld> ll_eqas;
        List<string> ll_samplenames, ll_modelnames, ll_stdnames, ll_sns;
        private void makeerrorreport_pdf(DateTime dt, List<String[]> lines) { }
    }
}
