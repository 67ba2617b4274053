using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Xunit;

namespace Scanner.Tests
{
    // The outputs and inputs beside the window, each against a real peer on loopback (Debian's mbpoll, mosquitto_sub,
    // python3 -m aiosmtpd) or a client the test opens. ModBus.write/clear, Report2Excel.write and HTTP name WPF
    // types, which Mono lacks: of these, the parts of ModBus that run are tested here.
    public class ServicesTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string Run(string file, string args, int timeoutMs = 15000)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(timeoutMs), file + " did not end");
            return output;
        }

        static void WaitFor(Func<bool> done, int timeoutMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeoutMs) Thread.Sleep(50);
            Assert.True(done(), "timed out");
        }

        // No server on the port: connect() reports failure; startServer() then brings up the internal server, which a
        // Modbus master (mbpoll) reads and writes, and which a later connect() of the program finds.
        [Fact]
        public void ModbusFallsBackToItsOwnServerThatAMasterReads()
        {
            ModBus.IP = "127.0.0.1";
            ModBus.Port = FreePort();
            var probe = new ModBus();
            probe.connect();
            WaitFor(() => probe.start_finished);
            Assert.False(probe.started);

            var mb = new ModBus();
            mb.startServer();
            WaitFor(() => mb.start_finished);
            string port = ModBus.Port.ToString();
            Run("mbpoll", "-m tcp -p " + port + " -t 4 -r 3 -1 127.0.0.1 13 7000");
            string read = Run("mbpoll", "-m tcp -p " + port + " -t 4 -r 1 -c 4 -1 127.0.0.1");
            Assert.Contains("[3]: \t13", read);
            Assert.Contains("[4]: \t7000", read);

            var again = new ModBus();
            again.connect();
            WaitFor(() => again.start_finished);
            Assert.True(again.started);
            mb.disconnect();
        }

        [CallbackBehavior(UseSynchronizationContext = false)]
        public class RtdClient : IRTDClient
        {
            public readonly System.Collections.Concurrent.BlockingCollection<string> Lines = new System.Collections.Concurrent.BlockingCollection<string>();
            public void SendText(string text) { Lines.Add(text); }
        }

        // Mono has no WPF: StartServer/StopServer name MessageBox, so PresentationFramework is given as a MessageBox
        // whose Show returns at once.
        static Assembly MessageBoxOnly(object sender, ResolveEventArgs e)
        {
            if (!e.Name.StartsWith("PresentationFramework,")) return null;
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
            var mb = ab.DefineDynamicModule("PresentationFramework");
            Type result = mb.DefineEnum("System.Windows.MessageBoxResult", TypeAttributes.Public, typeof(int)).CreateType();
            var tb = mb.DefineType("System.Windows.MessageBox", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var il = tb.DefineMethod("Show", MethodAttributes.Public | MethodAttributes.Static, result, new[] { typeof(string), typeof(string) }).GetILGenerator();
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
            tb.CreateType();
            AppDomain.CurrentDomain.AssemblyResolve -= MessageBoxOnly;
            return ab;
        }

        // The RTD output switched off and on again, as in the options; a WCF duplex client registers and receives
        // each result line, then the cleared line.
        [Fact]
        public void RtdClientReceivesEachResultLineAfterOffAndOn()
        {
            AppDomain.CurrentDomain.AssemblyResolve += MessageBoxOnly;
            RTDServer.address = "net.tcp://localhost:" + FreePort() + "/hello";
            var rtds = new RTDServer();
            FieldInfo connected = typeof(RTDServer).GetField("connected", BindingFlags.NonPublic | BindingFlags.Instance);
            rtds.StartServer();
            WaitFor(() => (bool)connected.GetValue(rtds));
            rtds.StopServer();
            rtds.StartServer();
            WaitFor(() => (bool)connected.GetValue(rtds));
            try
            {
                var client = new RtdClient();
                var factory = new DuplexChannelFactory<IRTDServer>(new InstanceContext(client), new NetTcpBinding(), new EndpointAddress(RTDServer.address));
                IRTDServer proxy = factory.CreateChannel();
                proxy.Register();
                rtds.write("H7700", "HMP550", 1, 1, new[] { 1354f }, new[] { 13.8f }, new[] { "fl_fl" });
                Assert.True(client.Lines.TryTake(out string line, 10000));
                Assert.StartsWith("H7700,;HMP550,;" + DateTime.Now.ToString("yyyy-MM-dd") + ",", line);
                Assert.Contains(";;1,;1,;H,13.8;fl_fl,1354", line);
                rtds.clear();
                Assert.True(client.Lines.TryTake(out line, 10000));
                Assert.Equal("", line);
                proxy.UnRegister();
                factory.Close();
            }
            // Under Mono a callback channel is not Equal to itself, so StopServer would loop on the listed client: the
            // host is closed as StopServer closes it.
            finally { ((ServiceHost)typeof(RTDServer).GetField("host", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rtds)).Close(); }
        }

        // On a machine with a decimal comma the numbers of a result line still carry a point, as the comma separates
        // name and value. Without a host nothing is sent; the line is read where write leaves it.
        [Fact]
        public void RtdLineKeepsDecimalPointsUnderDecimalCommaCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var rtds = new RTDServer();
                rtds.write("H7700", "HMP550", 2, 1, new[] { 1354.5f }, new[] { 13.8f }, new[] { "fl_fl" });
                string line = (string)typeof(RTDServer).GetField("str", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rtds);
                Assert.EndsWith(";;2,;1,;;fl_fl,1354.5;fl_fl-H,13.8", line);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        // The program's broker keeps the product retained for a late subscriber and passes on each new value.
        [Fact]
        public void MqttSubscriberGetsProductAndResults()
        {
            var mqtt = new MQTTServer { port = FreePort() };
            mqtt.StartServer();
            try
            {
                mqtt.write("BlueScan/Product/Name", "Wheat");
                mqtt.write("BlueScan/Results/n", "0");
                var sub = Process.Start(new ProcessStartInfo("mosquitto_sub", "-h 127.0.0.1 -p " + mqtt.port + " -t BlueScan/# -v -C 3 -W 15")
                { UseShellExecute = false, RedirectStandardOutput = true });
                Thread.Sleep(1500);
                mqtt.write("BlueScan/Results/n", "2");
                string got = sub.StandardOutput.ReadToEnd();
                sub.WaitForExit();
                Assert.Equal(0, sub.ExitCode);
                Assert.Contains("BlueScan/Product/Name Wheat", got);
                Assert.Contains("BlueScan/Results/n 0", got);
                Assert.Contains("BlueScan/Results/n 2", got);
            }
            finally { mqtt.StopServer(); }
        }

        static string QRMessage(string inner)
        {
            return "<Message><ByteContent>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(inner)) + "</ByteContent></Message>";
        }

        static string Exchange(NetworkStream s, string message)
        {
            byte[] b = Encoding.UTF8.GetBytes(message);
            s.Write(b, 0, b.Length);
            byte[] answer = new byte[16];
            s.ReadTimeout = 1000;
            try { int n = s.Read(answer, 0, answer.Length); return Encoding.ASCII.GetString(answer, 0, n); }
            catch (IOException) { return null; }
        }

        // A barcode app sends its message: a malformed one (no ScanGuid) gets no answer and changes nothing, a
        // proper one gets "OK" and its barcode lands in outMsg; the listener then takes the next app.
        [Fact]
        public void QRListenerAnswersOKAndKeepsTheBarcode()
        {
            var qr = new QRServer { IP = "127.0.0.1", port = FreePort() };
            var t = new Thread(qr.StartServer) { IsBackground = true };
            t.Start();
            WaitFor(() => qr.started);
            try
            {
                using (var app = new TcpClient("127.0.0.1", qr.port))
                {
                    NetworkStream s = app.GetStream();
                    Assert.Equal(2, s.Read(new byte[2], 0, 2));
                    Assert.Null(Exchange(s, QRMessage("<Barcode_Value>X1</Barcode_Value>")));
                    Assert.Equal("", qr.outMsg);
                    Assert.Equal("OK", Exchange(s, QRMessage("<ScanGuid>g1</ScanGuid><Barcode_Value>H77008200</Barcode_Value>")));
                    WaitFor(() => qr.outMsg == "H77008200");
                }
                using (var app = new TcpClient("127.0.0.1", qr.port))
                {
                    NetworkStream s = app.GetStream();
                    s.Read(new byte[2], 0, 2);
                    Assert.Equal("OK", Exchange(s, QRMessage("<ScanGuid>g2</ScanGuid><Barcode_Value>H77008201</Barcode_Value>")));
                    WaitFor(() => qr.outMsg == "H77008201");
                }
            }
            finally { qr.StopServer(); }
            Assert.True(t.Join(5000));
        }

        // Mode 5 on an OPC DA server: what the control system wrote is returned by readItem and lands in the fields
        // the command tick reads (MainWindow.Opc.cs).
        [Fact]
        public void OpcDaReadItemFillsTheCommandFields()
        {
            var server = new Opc.Da.Server(new OpcCom.Factory(), new Opc.URL("opcda://localhost/BlueScan.OPCServer"));
            server.Connect();
            var sub = server.CreateSubscription(new Opc.Da.SubscriptionState { Active = true });
            typeof(OPC_Client).GetField("daSubscription", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, sub);
            var opc = new OPC_Client { OPClevel = 1 };
            string[] names = { "BlueScan.Control", "BlueScan.Sample.Name", "BlueScan.Sample.Description", "BlueScan.Product.Productcode" };
            string[] values = { "SCAN", "S1", "D1", "PC1" };
            for (int i = 0; i < names.Length; i++)
            {
                sub.Write(new[] { new Opc.Da.ItemValue(new Opc.ItemIdentifier(names[i])) { Value = values[i] } });
                opc.daItems.Add(new Opc.Da.Item(new Opc.ItemIdentifier(names[i])));
                Assert.Equal(values[i], opc.readItem(names[i]));
            }
            Assert.Equal(values, new[] { opc.OPC_Command, opc.OPC_SName, opc.OPC_SDesc, opc.OPC_MPC });
        }

        // A mail with an attachment reaches an SMTP sink; with no server the sender reports -1.
        [Fact]
        public void EmailReachesSmtpServerAndFailsWithoutOne()
        {
            int port = FreePort();
            string file = Path.Combine(Path.GetTempPath(), "spectrum-" + port + ".nir");
            File.WriteAllText(file, "spectrum");
            var sink = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + port)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            try
            {
                int rc = -1;
                WaitFor(() => (rc = EmailSender.Send("127.0.0.1", port, "scanner@test.example", "", file, "lab@test.example", "Spectrum H1", "see file")) == 0);
                Thread.Sleep(500);
            }
            finally { sink.Kill(); }
            string got = sink.StandardOutput.ReadToEnd();
            Assert.Contains("Subject: Spectrum H1", got);
            Assert.Contains("spectrum-" + port + ".nir", got);
            Assert.Equal(-1, EmailSender.Send("127.0.0.1", FreePort(), "scanner@test.example", "", "", "lab@test.example", "x", "y"));
        }
    }
}
