/*
 * Settings and state of the window, most of them declared without a value. The constructor gives
 * them first-start defaults and then ReadINI and ReadINI2 read the saved settings over them. The
 * constructor also fills the option lists (modes, fileformat, langs, res), whose indices are the
 * stored values, and derives the point count of a spectrum from the spectral range and resolution.
 * cbItem holds combo box entries that can be shown disabled.
 */
using MahApps.Metro.Controls;
using System;

namespace Scanner
{
    // Settings and state of the window's start, options, products, network and touch mode
    public partial class MainWindow : MetroWindow
    {
        internal string _pw;
        internal string ABS_archivefolder;
        internal string ABS_infolder;
        internal string ABS_outfolder;
        internal bool astf;
        internal bool AutoUpdate;
        internal bool b_DetailedLOCALOutput;
        internal bool b_SaveSpectra;
        internal int backupEach;
        internal bool backURL;
        internal bool backURLResults;
        internal int bgtimer;
        internal bool bias_adjustment_flag;
        internal bool busy_reading;
        internal bool busy_working_remote;
        internal bool cc;
        internal bool checkURL;
        internal bool colorblind;
        /// <summary>
        /// Filled with 32 random bytes by the constructor at each start, so its value changes from
        /// run to run.
        /// </summary>
        internal byte[] crypt;
        internal string csvinseparator;
        internal bool CSVOutName;
        internal string csvseparator;
        /// <summary>
        /// Step of the data grid; with ssw and sew it sets nw = (sew - ssw) / data_res + 1, so the
        /// defaults 1100, 2500 and 2.0 give 700 + 1 = 701 points.
        /// </summary>
        internal float data_res;
        internal int daysToDiagnostic;
        internal bool debug2;
        internal string debuglog;
        internal string debuglogread;
        internal string debuglogwrite;
        internal string deffilename;
        internal string deffilepath;
        internal bool Demo;
        internal bool DEMO;
        internal float detChange;
        internal bool diag_add_cc;
        internal int diag_repeats;
        internal float diag_res;
        internal int diag_select;
        internal int diag_ss;
        internal bool DontArchive;
        internal bool Expert;
        internal bool extrange;
        internal bool extrange2;
        internal bool ffm;
        internal bool ffm_close;
        internal bool ffm_stay;
        internal string[] fileformat;
        internal string filename;
        internal string filepath;
        internal int filetype;
        internal bool flag_average;
        internal bool flag_BlueScan_license;
        internal bool flag_bss;
        internal bool flag_gaia;
        internal bool flag_gaia2;
        internal bool flag_isiscan;
        internal bool flag_LanneTia;
        internal bool flag_LanneTiaAG;
        internal bool flag_nuseed;
        internal bool flag_randr;
        internal bool flag_SaBiNA;
        internal bool flag_SaBiNA1;
        internal string[] flakerids;
        internal bool force_stopp;
        internal bool forceCheckURL;
        internal int HDecimals;
        internal bool hideReporter;
        internal bool HistoryDisplay;
        internal double HLimit;
        internal int i_printing;
        internal bool inc_position;
        internal int Increment;
        internal string IPv4;
        internal bool ISImode;
        internal bool ITGNIR_window;
        /// <summary>
        /// Two parts from MachineKey: the processor id padded on the left to 16 characters and the
        /// system volume serial padded to 8.
        /// </summary>
        internal string[] key;
        internal string[] langs;
        internal string language;
        internal string lastDiagnostics;
        /// <summary>
        /// Passed with each sample's results to Modbus, RTD and the Excel report, while modelName
        /// and modelname go to the HTTP server as product and model file.
        /// </summary>
        internal string lastModel;
        internal string lastModel_old;
        internal DateTime LastPW;
        /// <summary>
        /// The OPC command timer starts remote scans only while this is 5.
        /// </summary>
        internal int Mode;
        internal string modelfilepath;
        internal string modelname;
        internal string modelName;
        internal string modelpcaname;
        internal string[] modes;
        internal bool myModelBusy;
        internal bool nfed;
        internal double nHLimit;
        internal int nw;
        internal string oldlastModel;
        internal OPC_Client opc;
        /// <summary>
        /// Set in StartOPC to whether opc.connect() returned 0; the OPC command timer does nothing
        /// while it is false.
        /// </summary>
        internal bool OPCused;
        internal int OutFormat;
        internal string password;
        internal string pathimport;
        internal string pathtemp;
        internal string PPprogram;
        internal bool preScan;
        internal string Printer;
        internal int PrintOutFormat;
        internal int Repeats;
        internal string ReporterPath;
        internal float[] res;
        internal string rlog;
        internal int rs;
        internal bool rtf_out_flag;
        internal string[] SampleFields;
        internal int SC;
        internal float sew;
        /// <summary>
        /// Starts empty and goes into the subject line of spectrum e-mails.
        /// </summary>
        internal string sn;
        internal bool SNDRecall;
        internal string SNetworkName;
        internal System.Net.Sockets.Socket sock;
        /// <summary>
        /// Created in the constructor with one spectrum of wnw points from ssw in steps of
        /// data_res, so it ends at ssw + (wnw - 1) * data_res, which is 1100 + 700 * 2 = 2500 for
        /// the defaults.
        /// </summary>
        internal Alligator.Spectra spc;
        internal float ssw;
        internal bool StandAlone;
        internal string stdname;
        internal string sURL;
        internal string sURLKeyFile;
        internal string sURLPassword;
        internal int sURLPort;
        internal string sURLUser;
        internal float swi;
        internal int tab_visibility;
        internal bool tex_out_flag;
        internal bool twm;
        internal UpdateModel um;
        internal string url;
        internal bool UsePPP;
        internal string version;
        internal bool zeroing;
    }

    /// <summary>An entry of a combo box (modes, QR addresses) that can be shown but disabled.</summary>
    public class cbItem
    {
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Returns Name, so a combo box without an item template shows the entry's name.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
