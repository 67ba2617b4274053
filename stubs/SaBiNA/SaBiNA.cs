// Stand-in for the SaBiNA model network client (not to be had here). Instead of the network it reads the reply for
// network/serial number from a local folder: <folder>/<network>/<sn>.xml, folder = environment variable SABINA_FOLDER
// or "SaBiNA" beside the program. The reply is the XML the program parses (…/getbiasdata/x<code name=..>/x<constituent>).
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SaBiNA
{
    public static class SaBiNA
    {
        public static string folder = Environment.GetEnvironmentVariable("SABINA_FOLDER") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SaBiNA");
        public static int time;
        public static string read = "";
        public static string sn = "";
        public static string network = "";
        public static string errormessage = "";
        public static bool running;
        public static string status = "";

        static string ReplyFile()
        {
            return Path.Combine(folder, network, sn + ".xml");
        }

        /// <summary>Reads the reply for network/sn once; time reaches 50 when it is there, else errormessage is set.</summary>
        public static async Task ReadModelsAsync()
        {
            errormessage = "";
            running = true;
            status = "reading " + ReplyFile();
            try
            {
                using (StreamReader sr = new StreamReader(ReplyFile()))
                    read = await sr.ReadToEndAsync();
                status = "read";
                time = 50;
            }
            catch (Exception ex)
            {
                errormessage = ex.Message;
                status = "error";
            }
            running = false;
        }

        /// <summary>Keeps status up to date (waiting, reading, read, error) on the given worker until it is cancelled.</summary>
        public static void BackgroundReadModels(BackgroundWorker bw)
        {
            bw.DoWork += (s, e) =>
            {
                while (!bw.CancellationPending)
                {
                    if (!running && time < 50 && errormessage.Length == 0) status = "waiting";
                    Thread.Sleep(200);
                }
            };
            bw.RunWorkerAsync();
        }
    }
}
