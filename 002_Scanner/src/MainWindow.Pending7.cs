// pending (issue 7): names of other window parts and services that the measurement path uses, declared here so this
// branch compiles until their owners land on main. The lead removes each block as its owner's declaration arrives.
using Alligator;
using MahApps.Metro.Controls;
using System;
using System.Collections.ObjectModel;
using System.Net.Sockets;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        // pending: fields of window part 1 (names-issue6.tsv)
        internal bool CSVOutName;
        internal bool Expert;
        internal int HDecimals = 2;
        internal bool ISImode;
        internal int Mode;
        internal bool OPCused;
        internal int SC;
        internal bool StandAlone;
        internal bool b_SaveSpectra = true;
        internal bool busy_reading;
        internal bool cc;
        internal string csvseparator = ";";
        internal float data_res = 2;
        internal string deffilename = "";
        internal string deffilepath = "";
        internal float detChange = 1100;
        internal bool extrange;
        internal bool extrange2;
        internal bool ffm;
        internal string filename = "";
        internal string filepath = "";
        internal int filetype;
        internal bool flag_LanneTia;
        internal bool flag_average;
        internal bool flag_isiscan;
        internal bool flag_nuseed;
        internal bool flag_randr;
        internal int i_printing;
        internal string lastModel = "";
        internal string modelName = "";
        internal string modelfilepath = "";
        internal string modelname = "";
        internal string modelpcaname = "";
        internal int nw;
        internal OPC_Client opc;
        internal bool sendSpectra;
        internal float sew = 2500;
        internal string sn = "";
        internal Socket sock;
        internal Spectra spc = new Spectra();
        internal float ssw = 1100;
        internal string stdname = "";
        internal bool twm;
        internal string version = "";
        internal bool zeroing;
        internal int rs = 4;
        internal int ss = 12;
        internal double HLimit;
        internal double nHLimit;
        internal string IPv4 = "";
        internal string dbdir = "";
        internal bool ModbusUsed;
        internal bool RTDServerUsed;
        internal bool MQTTServerUsed;
        internal int report2excel = -1;
        internal ModBus mb;
        // pending: fields of window part 3 (names-issue8.tsv)
        internal RTDServer rtds;
        internal MQTTServer mqtt;
        // pending: declared in first-commit files of window part 1 (MainWindow.3.xaml.cs, .14, .16, .4, .2.xaml.cs)
        bool debug = false;
        public ObservableCollection<CalModel> calModels = new ObservableCollection<CalModel>();
        internal bool CheckFolderPermissions(string folder) => true;
        internal void OnError(string text) { }
        internal void PC_FocusLost() { }
        internal void WriteDebug(string content, int target) { }
        internal void Save2DB(CalModel m, int mode) { }
        internal CalModel ReadFromDB(string pc) => null;
        internal string GetSpectraFileName(string prefix, DateTime dt) => "";
        internal string CleanDBName(string name) => name;
        // pending: services (MainWindow.Services.cs)
        internal int EmailSend(string attachments, string to) => 0;
        internal int EmailSend(string attachments, string to, string subject, string body) => 0;
        private void PublishResults(DateTime dts, string samplename, string sampledesc, int format, int nc, float[] erg, float[] H, string[] names, string[] units, float[] gH, float[] nH) { }
    }

    // pending: window part 1
    static class AutoClosingMessageBox { public static void Show(string text, string caption, int timeout) { } }

    // pending: services / OPC helpers (first-commit HTTP.cs, OPC_Client.cs)
    class HTTP
    {
        public string[] ename = null; public float[] erg = null; public string[] unit = null; public float[] gH = null; public float[] nH = null;
        public float H = 0; public string sname = ""; public string lproduct = ""; public string lmodelfile = ""; public string status = "started";
    }
}
