using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace Scanner
{
    //
    // The outputs and inputs beside the window: Modbus, RTD, MQTT, HTTP (+ ws), QR listener, Excel report, e-mail.
    //
    public partial class MainWindow
    {
        ModBus mb = null;
        RTDServer rtds = new RTDServer();
        MQTTServer mqtt = new MQTTServer();
        HTTP http = new HTTP();
        WSServer ws = new WSServer();
        QRServer qr = null;
        DispatcherTimer qrTimer = null;
        Report2Excel r2e = new Report2Excel();

        bool useModbus = false;
        bool ModbusUsed = false;
        bool useRTDServer = false;
        bool RTDServerUsed = false;
        bool useMQTTServer = false;
        bool MQTTServerUsed = false;
        bool useHTTPServer = false;
        bool HTTPServerUsed = false;
        bool WSServerUsed = false;
        int report2excel = -1;

        // Settings: addresses and ports of the outputs and inputs, with their defaults.
        string MBIP = "127.000.000.001";
        int MBPort = 502;
        string RTDAddress = "net.tcp://localhost:8080/hello";
        int MQTTPort = 1883;
        int HTTPPort = 88;
        string QRIP = "";
        int QRPort = 6069;
        string pathreports = "c:\\ITGNIR\\Reports\\";
        // Settings: e-mail
        bool sendSpectra = false;
        string ssEmail = "";
        string sEmail = "";
        string sServer = "";
        string sPassword = "";
        int sPort = 25;

        /// <summary>
        /// Starts, after the settings are read, the outputs the settings switch on and the HTTP server and QR
        /// listener, with the addresses and ports of the settings.
        /// </summary>
        private void StartServices()
        {
            ModBus.IP = MBIP;
            ModBus.Port = MBPort;
            RTDServer.address = RTDAddress;
            mqtt.port = MQTTPort;
            if (useModbus)
            {
                // Connects to a server on the address, or starts the internal one.
                mb = new ModBus();
                mb.debug = debug;
                mb.logdir = logdir;
                mb.startServer();
                ModbusUsed = true;
            }
            if (useRTDServer)
            {
                rtds.StartServer();
                RTDServerUsed = true;
            }
            if (useMQTTServer)
            {
                mqtt.StartServer();
                MQTTServerUsed = true;
            }
            http = new HTTP(this);
            http.port = HTTPPort;
            http.version = version;
            http.PC = calModels.Select(c => c.ModelFiles[0].Code).ToArray();
            http.mn = calModels.Select(c => c.ModelFiles[0].FileName).ToArray();
            if (useHTTPServer) HTTPServerUsed = http.startServer();
            if (QRIP.Length > 0) StartQR();
        }

        /// <summary>
        /// Listens for barcode apps on QRIP:QRPort; each barcode received becomes the sample name.
        /// </summary>
        private void StartQR()
        {
            if (qr != null) qr.StopServer();
            qr = new QRServer();
            qr.IP = QRIP;
            qr.port = QRPort;
            QRServer q = qr;
            Thread t = new Thread(() =>
            {
                try { q.StartServer(); }
                catch (Exception ex) { Console.WriteLine("QR-Server " + QRIP + ":" + QRPort + ": " + ex.Message); }
            });
            t.IsBackground = true;
            t.Start();
            if (qrTimer == null)
            {
                qrTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                qrTimer.Tick += (o, e) =>
                {
                    if (qr != null && qr.outMsg.Length > 0)
                    {
                        Samplename.Text = qr.outMsg;
                        qr.outMsg = "";
                    }
                };
                qrTimer.Start();
            }
        }

        /// <summary>
        /// Remote scan (HTTP, OPC mode 5): selects the product by its code ("0" keeps the current one), sets the sample
        /// name and description (desc, else id; empty keeps the window's) and starts the scan worker with the handlers
        /// for remote scans, on the window's thread.
        /// </summary>
        public void OnScanRemote(string name, string desc, string id, string productCode)
        {
            Dispatcher.Invoke(() =>
            {
                if (productCode != "0")
                {
                    for (int i = 0; i < calModels.Count; i++)
                        if (calModels[i].ModelFiles[0].Code == productCode) myModels.SelectedIndex = i;
                }
                if (name.Length > 0) Samplename.Text = name;
                samplename = Samplename.Text;
                if (desc.Length > 0) SampleID.Text = desc;
                else if (id.Length > 0) SampleID.Text = id;
                sampleid = SampleID.Text;
                stopped = false;
                error = false;

                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.DoWork += worker_DoWork;
                worker.ProgressChanged += worker_ProgressChanged_b;
                worker.RunWorkerCompleted += worker_RunWorkerCompleted_b;
                worker.RunWorkerAsync();
            });
        }

        /// <summary>
        /// Hands one sample's results to each output switched on. format 1: one H for all values (H[0]); 2: an H per
        /// value. names/units/gH/nH hold nc entries (gH/nH may be null).
        /// </summary>
        private void PublishResults(DateTime dts, string samplename, string sampledesc, int format, int nc, float[] erg, float[] H, string[] names, string[] units, float[] gH, float[] nH)
        {
            if (useModbus)
            {
                if (mb == null) { mb = new ModBus(); mb.debug = debug; mb.logdir = logdir; }
                mb.write(samplename, lastModel, format, nc, erg, H, flakeridpos, names);
            }
            if (useRTDServer) rtds.write(samplename, lastModel, format, nc, erg, H, names);
            if (MQTTServerUsed)
            {
                mqtt.write("BlueScan/Sample/Name", samplename);
                mqtt.write("BlueScan/Sample/Description", sampledesc);
                mqtt.write("BlueScan/Results/n", nc.ToString());
                for (int i = 0; i < nc; i++)
                {
                    string topic = "BlueScan/Results/Constituent " + (i + 1).ToString() + "/";
                    mqtt.write(topic + "Name", names[i]);
                    mqtt.write(topic + "Unit", units[i]);
                    mqtt.write(topic + "Value", erg[i].ToString(CultureInfo.InvariantCulture));
                    if (gH != null) mqtt.write(topic + "gH", gH[i].ToString(CultureInfo.InvariantCulture));
                    if (nH != null) mqtt.write(topic + "nH", nH[i].ToString(CultureInfo.InvariantCulture));
                }
                mqtt.write("BlueScan/DateTime", dts.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            http.sname = samplename;
            http.lproduct = modelName;
            http.lmodelfile = modelname;
            http.ename = names;
            http.unit = units;
            http.erg = erg;
            http.gH = gH;
            http.nH = nH;
            http.H = H[0];
            if (report2excel > 0)
            {
                r2e.pathreports = pathreports;
                r2e.report2excel = report2excel;
                r2e.write(dts, samplename, sampledesc, lastModel, modelName, modelname, format, nc, erg, H, names, units);
            }
        }

        /// <summary>
        /// Clears the last results on Modbus and RTD before the next sample.
        /// </summary>
        private void ClearResults()
        {
            if (useModbus && mb != null) mb.clear();
            if (useRTDServer) rtds.clear();
        }

        /// <summary>
        /// Mails a spectrum file to the address of the settings.
        /// </summary>
        public int EmailSend(string attachments, string to)
        {
            return EmailSend(attachments, to, "Spectrum " + Path.GetFileName(attachments) + ", Instrument: " + sn, Path.GetFileName(attachments));
        }

        /// <summary>
        /// Mails over SMTP (sServer, sPort, sender sEmail with sPassword); attachments comma-joined. 0 when sent.
        /// </summary>
        public int EmailSend(string attachments, string to, string subject, string body)
        {
            return EmailSender.Send(sServer, sPort, sEmail, sPassword, attachments, to, subject, body);
        }
    }
}
