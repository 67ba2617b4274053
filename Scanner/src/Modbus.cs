/*
 * Publishes scan results as 16-bit holding registers over Modbus TCP, through an EasyModbus client
 * aimed at IP and Port. When no external server answers, startServer starts an in-process
 * ModbusServer on the same port and connects the client to it. The write and clear paths fall back
 * to that by calling startServer and polling start_finished. write encodes a sample into one of
 * three register layouts chosen by type and records the type and count in type_old and no_old.
 * clear reads those two fields to zero the same registers. Each write or clear connects, writes
 * and then disconnects again.
 */
using MahApps.Metro.Controls;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.ComponentModel;
using EasyModbus;


namespace Scanner
{
    //
    // Modbus client/server communication
    //
    class ModBus
    {
        /// <summary>
        /// When true, the client's own log and WriteDebug both append to Modbus.log in logdir.
        /// </summary>
        public bool debug = false;
        public string logdir = "";
        /// <summary>
        /// Count and type of the last write; clear sizes its zeroing from them, and a count of 0
        /// makes clear do nothing.
        /// </summary>
        private int no_old = 0;
        private int type_old = 0;
        private BackgroundWorker bw2 = new BackgroundWorker();
        private BackgroundWorker bw3 = new BackgroundWorker();
        /// <summary>
        /// Set only by connect's worker after a successful Connect; disconnect stops the internal
        /// server only when this is true.
        /// </summary>
        public bool started = false;
        /// <summary>
        /// Goes true when a start worker ends, whether or not it connected; write and clear poll it
        /// every 50 ms.
        /// </summary>
        public bool start_finished = false;
        /// <summary>
        /// The client targets the address and port of the settings (the local address on port
        /// 502 by default). An external server and the internal fallback server are both reached
        /// through this one endpoint.
        /// </summary>
        public static string IP = "127.000.000.001";
        public static int Port = 502;
        /// <summary>
        /// Built when the instance is created, from the values IP and Port hold at that moment.
        /// </summary>
        ModbusClient modbusClient = new ModbusClient(IP, Port);
        /// <summary>
        /// Stays null unless the fallback in startServer or startServer1 creates a local server.
        /// </summary>
        ModbusServer modbusServer = null;
        //
        // Constructor
        //
        public ModBus()
        {
        }

        public void startServer()
        {        
            // Reset before the worker starts, so a caller polling start_finished waits for this
            // attempt and not an earlier one.
            start_finished = false;
            try
            {
                var bw1 = new BackgroundWorker();

                bw1.WorkerSupportsCancellation = true;

                // Errors from this worker never reach the outer catch, so a failed connect shows
                // up only through modbusClient.Connected. The whole sequence runs on the worker,
                // so a caller on any thread can wait for start_finished.
                bw1.DoWork += (o, args1) =>
                {
                    Console.Out.WriteLine("ModBus Client thread started");
                    try
                    {
                        if (debug) modbusClient.LogFileFilename = logdir + "/" + "Modbus.log";
                        // Connect gives up after 2000 ms, which bounds how long the fallback takes
                        // to begin.
                        modbusClient.ConnectionTimeout = 2000;
                        try
                        {
                            modbusClient.Connect();
                        }
                        catch (EasyModbus.Exceptions.ConnectionException e)
                        {
                            WriteDebug("Error connecting to external Modbus server on port " + Port + ".");
                            Console.Out.WriteLine("Error connecting to external Modbus server on port " + Port + ".");
                        }
                        // If the external connect failed, listen locally on the same port and
                        // connect the client to that server; if this second connect fails,
                        // Connected stays false and callers report it.
                        if (!modbusClient.Connected)
                        {
                            WriteDebug("Starting internal Modbus server on port " + Port);
                            Console.Out.WriteLine("BS ModBus Server started");
                            modbusServer = new ModbusServer();
                            modbusServer.Port = Port;
                            modbusServer.Listen();
                            modbusClient.Connect();
                        }
                    }
                    finally
                    {
                        // Runs even when Listen or the second Connect throws, so the polling loops
                        // in write and clear always end.
                        start_finished = true;
                    }
                };
                
                bw1.RunWorkerCompleted += (o, args1) =>
                {
                    Console.Out.WriteLine("ModBus Client start thread ended");
                };
                bw1.RunWorkerAsync();
            }
            catch (Exception e)
            {
                // Reached only if creating or starting the worker throws, not for errors inside
                // it.
                start_finished = false;
            }

        }

        //
        // start old version
        // 
        public void startServer1()
        {
            try
            {
                // Runs only an internal server, with logging when debug is set, and stops it once
                // the worker's work returns; it does not touch the client.
                var bw1 = new BackgroundWorker();
                bw1.DoWork += (o, args1) =>
                {
                    Console.Out.WriteLine("ModBus 0 thread started");
                    modbusServer = new ModbusServer();
                    if (debug) modbusServer.LogFileFilename = logdir + "/" + "Modbus.log";
                    modbusServer.Listen();
                };

                bw1.RunWorkerCompleted += (o, args1) =>
                {
                    modbusServer.StopListening();
                };
                bw1.RunWorkerAsync();
            }
            catch (Exception e)
            {
                started = false;
                start_finished = true;
            }
        }
        //
        // init connect data format
        //
        public void connect()
        {
            // Both flags are cleared first; the worker sets started from the outcome of one
            // Connect, and start_finished goes true on completion, so callers wait for
            // start_finished before reading started.
            started = false;
            start_finished = false;
            try
            {
                bw3.WorkerReportsProgress = true;

                bw3.DoWork += (o, args1) =>
                {
                    if (debug) modbusClient.LogFileFilename = logdir + "/" + "Modbus.log";
                    modbusClient.ConnectionTimeout = 2000;
                    try
                    {
                        modbusClient.Connect();
                        started = true;
                    }
                    catch (Exception e)
                    {
                        started = false;
                    }
                };

                // set up the ProgressChanged event handler and wire it to 
                // the ReportProgress method on the BackgroundWorker instance
                bw3.ProgressChanged += (o, args1) =>
                {
                };
                bw3.RunWorkerCompleted += (o, args1) =>
                {
                    start_finished = true;
                };

                bw3.RunWorkerAsync();
            }

            catch (Exception e)
            {
                started = false;
                start_finished = true;
            }
        }
        //
        // Disconnect
        //
        public void disconnect()
        {
            // Errors from StopListening are swallowed, including when no internal server was ever
            // created.
            if (started)
            {
                try
                {
                    modbusServer.StopListening();
                }
                catch (Exception e)
                {
                }
            }
            started = false;
        }

        //
        // init write data format
        //
        public void write(string samplename, string PC, int type, int no, float[] erg, float[] H)
        {
            string[] blabla = new string[0];
            // Delegates with an empty flakeridpos, which parses to 0, and an empty name array.
            write(samplename, PC, type, no, erg, H, "",blabla);
        }

        public void write(string samplename, string PC, int type, int no, float[] erg, float[] H,string flakeridpos, string[] nameeqa)
        {
            DateTime t = DateTime.Now;
            // te[2] becomes whole days since the fixed epoch in the code. te[3] becomes seconds
            // since midnight halved, 0 to 43199, so 13:00:00 gives 46800 / 2 = 23400.
            TimeSpan ts = t - new DateTime(2000, 1,1,0,0,0,DateTimeKind.Local);
            // Remembered so that clear can zero exactly the registers this call writes.
            no_old = no;
            type_old = type;

            int[] te = null;
            if (type == 1)      // Scan format
            {
                // Scan layout, 2*no+9 registers: 0..5 header, 6..7 H[0], 8.. two per result, and
                // the last one holds flakeridpos. With no=2 that is 13 registers, results in 8..11
                // and flakeridpos in 12.
                te = new int[2 * (no + 1) + 7];

                short[] temp1 = new short[1]; temp1[0]= 0;
                // Only the digits of the name are kept, so "S12" gives 12. If the digits do not
                // fit a short, TryParse fails and leaves 0.
                if (System.Text.RegularExpressions.Regex.Replace(samplename, "[^0-9]", "").Length > 0) 
                    Int16.TryParse(System.Text.RegularExpressions.Regex.Replace(samplename, "[^0-9]", ""), out temp1[0]);
                te[0] = (temp1[0]);
                temp1[0] = 0;
                if (System.Text.RegularExpressions.Regex.Replace(PC, "[^0-9]", "").Length > 0)
                    Int16.TryParse(System.Text.RegularExpressions.Regex.Replace(PC, "[^0-9]", ""), out temp1[0]);
                te[1] = (temp1[0]);
                te[2] = (int)( ts.TotalDays);                   // Nost
                te[3] = (int)( t.TimeOfDay.TotalSeconds/2.0);   // Ntime
                te[4] = type;
                te[5] = no;
                te[6] = (int)H[0];
                // Each float is split into its truncated integer part and a rounded four-digit
                // fraction, so 13.8 gives 13 and 8000, and -1.25 gives -1 and -2500.
                te[7] = (int)Math.Round((H[0] % 1.0f) * 10000.0f);
                for (int j = 0; j < no; j++)
                {
                    te[2 * j + 8] = (int)erg[j];
                    te[2 * j + 9] = (int)Math.Round((erg[j] % 1.0f) * 10000.0f);
                }
                temp1[0] = 0;
                Int16.TryParse(System.Text.RegularExpressions.Regex.Replace(flakeridpos, "[^0-9]", ""), out temp1[0]);
                te[2 * (no + 1) + 6] = (temp1[0]);
            }
            else if (type == 2) // Data format
            {
                // Data layout, 4*no+7 registers: 0..5 header, then four per result (erg integer,
                // erg fraction, H integer, H fraction), with flakeridpos last. With no=2: values
                // in 6..13 and flakeridpos in 14.
                te = new int[4 * no + 7];

                Int16 temp = 0;
                Int16.TryParse(System.Text.RegularExpressions.Regex.Replace(samplename, "[^0-9]", ""), out temp );
                te[0] = temp;
                temp = 0;
                Int16.TryParse(System.Text.RegularExpressions.Regex.Replace(PC, "[^0-9]", ""), out temp );
                te[1] = temp;
                te[2] = (int)(ts.TotalDays );
                te[3] = (int)(t.TimeOfDay.TotalSeconds / 2.0);
                te[4] = type;
                te[5] = no;
                for (int j = 0; j < no; j++)
                {
                    te[4 * j + 6] = (int)erg[j];
                    te[4 * j + 7] = (int)Math.Round((erg[j] % 1.0f) * 10000.0f);
                    te[4 * j + 8] = (int)H[j];
                    te[4 * j + 9] = (int)Math.Round((H[j] % 1.0f) * 10000.0f);
                }
                temp = 0;
                Int16.TryParse(System.Text.RegularExpressions.Regex.Replace(flakeridpos, "[^0-9]", ""), out temp );
                te[4 * no + 6] = (temp);
            }
            else if (type == 11) // Name,content format
            {     
                short[] temp1 = new short[1]; temp1[0]= 0;
                try
                {
                    // This format checks the connection itself and returns early, so it never
                    // reaches the shared write-and-verify step below.
                    modbusClient.Connect();
                }
                catch (Exception e)
                {
                    startServer();
                    while (!start_finished) System.Threading.Thread.Sleep(50);
                    if (!modbusClient.Connected)
                    {
                        MessageBox.Show("Not connecting to ModBus Master on port " + Port + ".");
                        return;
                    }
                }

                // Block at address 0 holds the seven header values; the other 93 registers are
                // written as zeros.
                te = new int[100];
                if (System.Text.RegularExpressions.Regex.Replace(samplename, "[^0-9]", "").Length > 0)
                    Int16.TryParse(System.Text.RegularExpressions.Regex.Replace(samplename, "[^0-9]", ""), out temp1[0]);
                te[0] =(temp1[0]);
                temp1[0] = 0;
                if (System.Text.RegularExpressions.Regex.Replace(PC, "[^0-9]", "").Length > 0)
                    Int16.TryParse(System.Text.RegularExpressions.Regex.Replace(PC, "[^0-9]", ""), out temp1[0]);
                te[1] = (temp1[0]);
                te[2] = (int)(ts.TotalDays );
                te[3] = (int)(t.TimeOfDay.TotalSeconds / 2.0);
                te[4] = type;
                te[5] = no;
                temp1[0] = 0;
                Int16.TryParse(System.Text.RegularExpressions.Regex.Replace(flakeridpos, "[^0-9]", ""), out temp1[0]);
                te[6] = (temp1[0]);
                modbusClient.WriteMultipleRegisters(0, te);
                te = new int[100];
                te[0] = (int)(H[0]*1);
                te[1] = (int)Math.Round((H[0] % 1.0f) * 10000.0f * 1);
                // H[0] goes into the block starting at register 99.
                modbusClient.WriteMultipleRegisters(99, te);

                for (int j = 0; j < no; j++)
                {
                    te = new int[100];
                    te[0] = (int)(erg[j] * 1);
                    te[1] = (int)Math.Round((erg[j] % 1.0f) * 10000.0f * 1);
                    // Each UTF-16 code unit of the result name fills one register, from offset 2
                    // on, so one 100-register block holds a name of up to 98 characters.
                    for(int jj=0;jj<nameeqa[j].Length;jj++)
                    {
                        te[jj+2] = nameeqa[j].ElementAt(jj);

                    }
                    // Result j is written at 199, 299, 399 and so on, one 100-register block per
                    // result.
                    modbusClient.WriteMultipleRegisters(j * 100 + 199, te);
                }
                modbusClient.Disconnect();
                return;
            }

            // check connection
            try
            {
                modbusClient.Connect();
            }
            catch (Exception e)
            {
                // Blocks the calling thread until the start worker finishes, then checks whether
                // the client ended up connected.
                startServer();
                while (!start_finished) System.Threading.Thread.Sleep(50);
                if (!modbusClient.Connected)
                {
                    MessageBox.Show("Not connecting to ModBus Master on port " + Port + ".");
                    return;
                }
            }

            if (te != null)
            {
                modbusClient.WriteMultipleRegisters(0, te);
                // Reads back 2*no+6 registers and compares the first 2*no of them. The values are
                // cast to short because a register holds 16 bits.
                int[] test = modbusClient.ReadHoldingRegisters(0, 2 * no + 6);
                string testerr = "";
                for (int i = 0; i < 2 * no; i++)
                {
                    if ((short)te[i] != (short)test[i]) testerr = testerr + "Items on ModBus server not written properly.";
                }
                if (testerr.Length > 0) MessageBox.Show(testerr);
            }
            modbusClient.Disconnect();
        }

        //
        // init clear values
        //
        public void clear()
        {
            int[] te = null;
            // Nothing has been written since this instance was created.
            if (no_old == 0) return;
            if (type_old == 1)      // Scan format
            {
                // A zero array of the same length as the last scan write covers the same
                // registers.
                te = new int[2 * (no_old + 1) + 7];
            }
            else if (type_old == 2) // Data format
            {
                te = new int[4 * no_old + 7];
            }
            else if (type_old == 11) // Name content format
            {
                try
                {
                    modbusClient.Connect();
                }
                catch (Exception e)
                {
                    startServer();
                    while (!start_finished) System.Threading.Thread.Sleep(50);
                    if (!modbusClient.Connected)
                    {
                        MessageBox.Show("Not connecting to ModBus Master on port " + Port + ".");
                        return;
                    }
                }
                te = new int[100];
                modbusClient.WriteMultipleRegisters(0, te);
                // Zeroes the H block at 99 and each result block; with no_old=2 this writes at 99,
                // 199 and 299.
                for (int j = 0; j < no_old + 1; j++)
                {
                    modbusClient.WriteMultipleRegisters(j * 100 + 99, te);
                }
                modbusClient.Disconnect();
                
                return;
            }

            // check connection
            try
            {
                modbusClient.Connect();
            }
            catch (Exception e)
            {
                startServer();
                while (!start_finished) System.Threading.Thread.Sleep(50);
                if (!modbusClient.Connected)
                {
                    MessageBox.Show("Not connecting to ModBus Master on port " + Port + ".");
                    return;
                }
            }

            // te stays null for an unknown type_old, and then only a connect and disconnect
            // happen.
            if (te != null)
            {
                modbusClient.WriteMultipleRegisters(0, te);
                int[] test = modbusClient.ReadHoldingRegisters(0, 2 * no_old + 6);
                string testerr = "";
                for (int i = 0; i < 2 * no_old; i++)
                {
                    if ((short)te[i] != (short)test[i]) testerr = testerr + "Items on ModBus server not written properly.";
                }
                if (testerr.Length > 0) MessageBox.Show(testerr);
            }
            modbusClient.Disconnect();
        }

        //
        // test
        //
        public void read(int no)
        {
            // Uses the client as it is, without connecting, and lists 2*no+1 holding registers
            // numbered from 1 in a message box.
            int[] test = modbusClient.ReadHoldingRegisters(0, 2*no+1);
            string testerr = "";
            for (int i = 0; i < test.Length; i++)
            { 
                testerr = testerr + "Value of Holding Register " + (i+1).ToString() + " " + test[i]+"\n";
            }
            testerr = testerr + "Press any key to continue . . . ";
            MessageBox.Show(testerr);
        }
        //
        // WriteDebug to Logdirectory
        //
        public void WriteDebug(string content)
        {
            // Without debug nothing is written and the call returns at once.
            if (!debug) return;
            string lfileName = logdir + "/" + "Modbus.log";
            DateTime temp = DateTime.Now;
            try
            {
                // Appends a line encoded as Windows-1252, prefixed with a yyyyMMdd-HHmmss
                // timestamp.
                System.IO.StreamWriter textWriter = new System.IO.StreamWriter(lfileName, true, System.Text.Encoding.GetEncoding(1252));
                textWriter.Write("--" + String.Format("{0:yyyyMMdd-HHmmss}", temp) + "--");
                textWriter.Write(content + "\r\n");
                textWriter.Flush();
                textWriter.Close();
                System.Threading.Thread.Sleep(100);
            }
            catch (Exception e)
            {
                // try once more
                System.Threading.Thread.Sleep(1000);
                // After a one-second wait, the write is repeated once; if it fails again, the
                // exception reaches the caller.
                System.IO.StreamWriter textWriter = new System.IO.StreamWriter(lfileName, true, System.Text.Encoding.GetEncoding(1252));
                textWriter.Write("--" + String.Format("{0:yyyyMMdd-HHmmss}", temp) + "--");
                textWriter.Write(content + "\r\n");
                textWriter.Flush();
                textWriter.Close();
                System.Threading.Thread.Sleep(100);
            }
        }
    }
}
