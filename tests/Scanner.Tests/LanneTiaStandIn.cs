// Test helper: a pseudo-terminal pair (socat) with the instrument stand-in
// (stubs/Instrument/instrument.py) on one end and the driver's port opened on the other.
// SerialPort.Open on a pty needs LD_PRELOAD=stubs/Instrument/bin/ptyshim.so (test.sh builds and sets it).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LanneTia;

namespace Scanner.Tests
{
    public sealed class InstrumentStandIn : IDisposable
    {
        public readonly string Folder, HostPort, CommandLog;
        readonly Process socat, device;

        public InstrumentStandIn(string arguments)
        {
            Folder = Path.Combine(Path.GetTempPath(), "lannetia-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Folder);
            HostPort = Path.Combine(Folder, "host");
            CommandLog = Path.Combine(Folder, "commands.log");
            string devicePort = Path.Combine(Folder, "dev");
            socat = Start("socat", $"pty,raw,echo=0,link={HostPort} pty,raw,echo=0,link={devicePort}", false);
            for (int i = 0; i < 100 && !(File.Exists(HostPort) && File.Exists(devicePort)); i++)
                Thread.Sleep(50);
            device = Start("python3", $"-u {Script()} {devicePort} --log {CommandLog} {arguments}", true);
            var ready = device.StandardOutput.ReadLineAsync();
            if (!ready.Wait(10000) || ready.Result != "ready")
                throw new InvalidOperationException("The instrument stand-in did not start");
            if (MSI.port.IsOpen)
                MSI.CloseSerialPort();
            MSI.InitializeSerialPort(HostPort);
        }

        /// <summary>The data bytes after the command byte of each command cmd the stand-in received.</summary>
        public int[][] Commands(int cmd)
        {
            return File.ReadAllLines(CommandLog).Select(l => l.Split(' ')).Where(w => w[1] == cmd.ToString())
                .Select(w => w.Skip(2).Where(x => x.Length > 0).Select(int.Parse).ToArray()).ToArray();
        }

        static string Script()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "stubs", "Instrument", "instrument.py");
                if (File.Exists(path))
                    return path;
            }
            throw new FileNotFoundException("stubs/Instrument/instrument.py");
        }

        static Process Start(string file, string arguments, bool redirect)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = redirect });
        }

        public void Dispose()
        {
            if (MSI.port.IsOpen)
                MSI.CloseSerialPort();
            foreach (var process in new[] { device, socat })
            {
                try { if (!process.HasExited) process.Kill(); process.WaitForExit(2000); } catch (InvalidOperationException) { }
            }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>One stand-in shared by the tests of a class, its lamp on after InitializeInstrument.</summary>
    public sealed class SharedInstrument : IDisposable
    {
        // The sample absorbance the stand-in is given: 0.4 with a band of 0.3 at 1940 nm (sigma 25 nm).
        public const string Arguments = "--absorbance 0.4 --band 1940:0.3:25";
        public readonly InstrumentStandIn StandIn = new InstrumentStandIn(Arguments);

        public SharedInstrument()
        {
            LOG.fileName = Path.Combine(Path.GetTempPath(), "LanneTia-tests.log");
            MSI.nTries = 0;
            MSI.InitializeInstrument(MSI.rawDataSmoothType.FivePointSmooth, MSI.rawDataInterpolationType.Linear);
        }

        /// <summary>Points the driver back at this stand-in and re-reads what other tests changed.</summary>
        public InstrumentStandIn Use()
        {
            if (!MSI.port.IsOpen || MSI.port.PortName != StandIn.HostPort)
            {
                if (MSI.port.IsOpen)
                    MSI.CloseSerialPort();
                MSI.InitializeSerialPort(StandIn.HostPort);
            }
            MSI.rawDataSmooth = MSI.rawDataSmoothType.FivePointSmooth;
            MSI.rawDataInterpolation = MSI.rawDataInterpolationType.Linear;
            MSI.saveRawData = MSI.saveRawDataType.None;
            MSI.transportCellFullness = 0;
            MSI.GetInstrumentID();
            MSI.GetInstrumentStatus();
            MSI.UploadKAndPhiFromInstrument();
            return StandIn;
        }

        public void Dispose()
        {
            StandIn.Dispose();
        }
    }
}
