using MahApps.Metro.Controls;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            Localization.UpdateLanguage("en-US");

            // folders and log files; every folder name ends with a separator
            pathini = dbdir;
            pathtemp = dbdir + "temp\\";
            pathimport = dbdir + "import\\";
            pathexport = dbdir + "export\\";
            foreach (string d in new[] { dbdir, pathtemp, pathimport, pathexport }) Directory.CreateDirectory(d);
            debuglog = logdir + "DEBUG output ITGNIR.txt";
            debuglogwrite = logdir + "DEBUG output ITGNIR write.txt";
            debuglogread = logdir + "DEBUG output ITGNIR read.txt";
            rlog = logdir + "R output ITGNIR.txt";

            // lists the option boxes show; their indices are the values stored in the settings
            modes = new[] { "Standard", "Remote", "All", "Short", "FFM", "FSpec", "AQS", "OPC", "MQTT", "ISIScan" };
            fileformat = new[] { "SPC", "ISI NIR", "CSV", "Spectra", "ISI NIR (time stamp)", "MAT" };
            langs = new[] { "Čeština", "Deutsch", "English", "Français", "Norsk", "Espaniol", "汉语", "Polski", "Ελληνική", "Português", "ру́сский", "Türk", "한국어", "日本語", "украї́нська", "O'zbek", "عربي" };
            res = new[] { 0.1f, 0.25f, 0.5f, 1.0f, 2.0f, 4.0f, 5.0f, 7.0f, 10.0f };
            // the product's licence secret is not part of these files: a random one, so no licence code passes
            crypt = new byte[32];
            new System.Security.Cryptography.RNGCryptoServiceProvider().GetBytes(crypt);
            key = MachineKey();

            // defaults of a first start (no Scanner.ini yet)
            language = "English"; password = ""; sn = ""; IPv4 = ""; Printer = ""; version = typeof(MainWindow).Assembly.GetName().Version.ToString(); url = "";
            Repeats = 1; Increment = 1; ss = 12; rs = 4; bgtimer = 5; data_res = 2.0f; swi = 2.0f; diag_res = 2.0f;
            detChange = 1650; ssw = 1100; sew = 2500; diag_repeats = 3; diag_ss = 10; diag_select = 1; daysToDiagnostic = 7;
            deffilepath = logdir; deffilename = "test"; b_SaveSpectra = true; csvinseparator = ";"; csvseparator = ";";
            ABS_infolder = "c:\\users\\public\\BlueScan\\ABS\\In"; ABS_outfolder = "c:\\users\\public\\BlueScan\\ABS\\Out";
            ABS_archivefolder = "c:\\users\\public\\BlueScan\\ABS\\Archive";
            HLimit = 3.0; nHLimit = 1.0; HDecimals = 2; sURLPort = 22; tab_visibility = 31;
            sURL = ""; sURLUser = ""; sURLPassword = ""; sURLKeyFile = ""; SNetworkName = "";
            PPprogram = ""; ReporterPath = ""; lastDiagnostics = ""; lastModel = ""; oldlastModel = ""; modelname = ""; modelName = "";
            modelfilepath = ""; modelpcaname = ""; stdname = ""; filename = "";
            ReadINI();
            ReadINI2();
            // the templates folder of the Excel reports (Report2Excel lists it); a reports folder out of reach is logged
            try { Directory.CreateDirectory(pathreports + "Templates"); }
            catch (Exception ex) { WriteDebug("Reports folder: " + ex.Message + "\n"); }
            filepath = deffilepath;
            nw = wnw = (int)((sew - ssw) / data_res) + 1;
            Localization.getString("Options", language);

            spc = new Alligator.Spectra(1, wnw);
            sw = spc.sw = ssw; spc.ew = ssw + (wnw - 1) * data_res; spc.wi = data_res;    // the instrument's grid, as a scan sets it
            opc = new OPC_Client();
            um = new UpdateModel();

            // products from Models.sqliteDB (created and brought up to date on the way)
            calModels = new ObservableCollection<CalModel>();
            ReadFromDB();

            SelectAll.Click += (s, e) => dg.SelectAll();
            UnSelectAll.Click += (s, e) => dg.UnselectAll();
            Loaded += (s, e) =>
            {
                try { AutoUpdateFkt(2); }
                catch (Exception ex) { WriteDebug("AutoUpdateFkt: " + ex.Message + "\n"); }
                if (ffm) OnFFM();
            };
            StartServices();
            InitInstrument();
            InitDiagnostics();
            myDSS.Value = diag_ss;  // the serial scan reads the box (progress -414) before the options may have been opened
            if (useOPC) StartOPC();
            TV.ItemsSource = calModels;
        }

        /// <summary>
        /// The two parts of this machine's code (shown in the options, compared with a licence code):
        /// the processor id (16 hex digits) and the serial number of the system volume (8 hex digits).
        /// </summary>
        static string[] MachineKey()
        {
            string[] k = { "0000000000000000", "00000000" };
            try
            {
                foreach (ManagementObject mo in new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor").Get())
                    if (mo["ProcessorId"] != null) { k[0] = mo["ProcessorId"].ToString().PadLeft(16, '0'); break; }
                foreach (ManagementObject mo in new ManagementObjectSearcher("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID = '" + Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\') + "'").Get())
                    if (mo["VolumeSerialNumber"] != null) { k[1] = mo["VolumeSerialNumber"].ToString().PadLeft(8, '0'); break; }
            }
            catch (Exception) { }
            return k;
        }
    }
}
