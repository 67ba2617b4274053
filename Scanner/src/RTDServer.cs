/*
 * Streams the latest result line as text to WCF duplex clients over net.tcp. StartServer hosts a
 * fresh RTDServer instance on a worker. Because the client list is static, callbacks registered
 * through that hosted instance are the same ones this instance reaches in SendData. write builds a
 * semicolon-joined line from sample, model, time, format, count and name/value pairs, stores it in
 * str and pushes it to every client. Clients whose callback throws are dropped, and StopServer
 * unregisters all clients and closes the host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.Timers;
using System.ServiceModel;
using System.Windows;
using MahApps.Metro.Controls;


namespace Scanner
{
    //
    // RTD Server Class for streaming
    //
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class RTDServer : IRTDServer
    {
        /// <summary>
        /// Static, so it is shared by every instance. Each constructor replaces it with an empty
        /// list, which includes the hosted instance built in StartServer.
        /// </summary>
        private static List<IRTDClient> clients;
        private static readonly object clientsLock = new object();
        /// <summary>
        /// In this class, timer and rnd are set up or declared but not used by any method.
        /// </summary>
        private System.Timers.Timer timer;
        private Random rnd;
        private ServiceHost host;
        private BackgroundWorker bw2 = new BackgroundWorker();
        private string str = "";
        private bool connected = false;
        /// <summary>
        /// Address of the service, from the settings.
        /// </summary>
        public static string address = "net.tcp://localhost:8080/hello";


        public RTDServer()
        {
            clients = new List<IRTDClient>();
            rnd = new Random();
        }
        public void StartServer()
        {
            // A new worker on each start, so that a restart adds its handlers once.
            bw2 = new BackgroundWorker();
            bw2.DoWork += (o, args1) =>
            {
                Console.Out.WriteLine("RTD thread started");
                try
                {
                    // This local Uri takes its value from the static address field.
                    Uri address = new Uri(RTDServer.address);
                    RTDServer server = new RTDServer();
                    // The host serves the given instance for every session, as
                    // InstanceContextMode.Single requires when an instance is passed.
                    host = new ServiceHost(server, address);
                    host.Open();
                    // Set on this instance (the one whose StartServer ran), so StopServer closes
                    // the host only after a successful Open.
                    connected = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("RTD-Server: " + RTDServer.address + " in use by another program.");
                    MessageBox.Show("RTD-Server: " + RTDServer.address + " in use by another program.", Localization.getString("Warning"));
                    connected = false;
                }
            };
            bw2.WorkerReportsProgress = true;

            // set up the ProgressChanged event handler and wire it to 
            // the ReportProgress method on the BackgroundWorker instance
            bw2.ProgressChanged += (o, args1) =>
            {
            };
            bw2.RunWorkerCompleted += (o, args1) =>
            {
                Console.Out.WriteLine("RTD thread stopped");
                // Logs the host state, for example Opened or Faulted, once the start attempt is
                // over.
                Console.Write("RTD-Server (" + RTDServer.address + "): " + host.State.ToString());
            };
            bw2.RunWorkerAsync();


        }

        public void StopServer()
        {
            int i = 0;
            // i never advances: each Unregister removes the current first client until the list is
            // empty. The nested lock in Unregister works because Monitor locks are re-entrant.
            lock (clientsLock)
            while (i < clients.Count)
            {
                IRTDClient ich = clients[i];
                Unregister(ich);
            }
            try
            {
                if (connected) host.Close();
                connected = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("RTD-Server: error stopping server");
                MessageBox.Show("RTD-Server: error stopping server", Localization.getString("Warning"));
            }
        }

        public void clear()
        {
            // Sends an empty line so that clients replace the last result.
            str = "";
            SendData();
        }

        //
        // Send information to streaming host
        //
        public void write(string samplename, string lastModel, int format, int nc, float[] erg, float[] H)
        {
            // The names array holds only nulls, and string concatenation turns them into empty
            // names.
            string[] eqanames = new string[nc];
            write(samplename, lastModel, format, nc, erg, H, eqanames);
        }
        
        //
        // Send information to streaming host
        //
        public void write(string samplename, string lastModel, int format, int nc, float[] erg, float[] H, string[] eqanames)
        {
            string[] a = new string[1];
            
            if (format == 1)
            {
                //     "H77008207",= Name
                //     "HMP550_V3",= Model
                //     "2023-10-03",= Date
                //     "07:47:21",= Time
                //     "1",= Typ
                //     "2",= NC
                //     "H",= Flaggen Wert
                //     "13.8000",
                //     "fl_fl",
                //     "1354.00000",

                a = new string[1 * nc + 1 +  7];
                // Format 1 has nc+8 parts. a[3] is never set and string.Join writes it as empty,
                // so with nc=1 the line reads "S1,;M1,;<date>,<time>;;1,;1,;H,13.8;fl_fl,1354".
                a[0] = samplename + ",";
                a[1] = lastModel + ",";
                DateTime temp = DateTime.Now;
                a[2] = String.Format("{0:yyyy-MM-dd}", temp) + "," + String.Format("{0:HH:mm:ss}", temp);
                a[4] = "1,";
                a[5] = nc.ToString() + ",";
                // float.ToString uses the invariant culture, so the decimal separator is always a
                // point.
                a[6] = "H," + H[0].ToString(CultureInfo.InvariantCulture);

                for (int i = 0; i < nc; i++)
                {
                    a[i + 7] = eqanames[i] +  "," + erg[i].ToString(CultureInfo.InvariantCulture) ;
                }
            }
            else if (format == 2)
            {
                // Format 2 has 2*nc+7 parts, and a[3] and a[6] stay empty. Each result adds
                // "name,value" and "name-H,H", so nc=1 ends with ";;A,2.5;A-H,0.1".
                a = new string[2 * nc + 7];
                a[0] = samplename+ ",";
                a[1] = lastModel + ",";
                DateTime temp = DateTime.Now;
                a[2] = String.Format("{0:yyyy-MM-dd}", temp) + "," + String.Format("{0:HH:mm:ss}", temp);
                a[4] = "2,";
                a[5] = nc.ToString() + ",";
                for (int i = 0; i < nc; i++)
                {
                    a[2 * i + 7] = eqanames[i] + ","+ erg[i].ToString(CultureInfo.InvariantCulture);
                    a[2 * i + 7 + 1] = eqanames[i] + "-H," + H[i].ToString(CultureInfo.InvariantCulture);
                }
            }
            else return;

            // Any other format returns before this line, leaving str and the clients unchanged.
            str = string.Join(";", a);
            SendData();
        }

        //
        // Send the content formatted to the clients
        //
        private void SendData()
        {
            // Does nothing until StartServer has opened a host on this instance.
            if (host == null) return;
            else if (host.State != CommunicationState.Opened) return;
            
            Console.WriteLine(clients.Count.ToString() + " -- Sending " + str);
            int i = 0;
            lock (clientsLock)
            while (i < clients.Count)
            {
                IRTDClient ich = clients[i];
                try
                {
                    ich.SendText(str == null ? "" : str);
                    i++;
                }
                catch (Exception x)
                {
                    // A failing client is removed without advancing i, so the next client moves
                    // into this slot and is tried on the next pass.
                    Console.Write(x.GetBaseException());
                    // Sicher ist sicher
                    Unregister(ich);
                }
            }
        }
        public void Register()
        {
            Console.Write(System.Threading.Thread.CurrentThread.Name + " " + System.Threading.Thread.CurrentThread.ManagedThreadId + " \n");
            Console.WriteLine("We have a new guest ... " + clients.Count.ToString());
            // The callback channel belongs to the session that called Register, and the Contains
            // check skips a second registration from the same channel.
            IRTDClient ich = OperationContext.Current.GetCallbackChannel<IRTDClient>();
            lock (clientsLock) if (!clients.Contains(ich)) clients.Add(ich);
            Console.WriteLine("We have no of guests: " + clients.Count.ToString());
        }
        public void UnRegister()
        {
            // Removes the calling session's own callback channel.
            IRTDClient ich = OperationContext.Current.GetCallbackChannel<IRTDClient>();
            Unregister(ich);
        }
        private void Unregister(IRTDClient c)
        {
            // Removing a client that is not in the list does nothing, apart from logging the
            // count.
            lock (clientsLock) if (clients.Contains(c)) clients.Remove(c);
            Console.WriteLine("A guest just left us ... " + clients.Count.ToString());
        }
    }
}
