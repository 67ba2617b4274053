using System;
using System.IO;
using System.Linq;
using LanneTia;
using Xunit;
using Xunit.Abstractions;

namespace Scanner.Tests
{
    public class LanneTiaTests : IClassFixture<SharedInstrument>
    {
        readonly SharedInstrument shared;
        readonly ITestOutputHelper output;

        public LanneTiaTests(SharedInstrument shared, ITestOutputHelper output)
        {
            this.shared = shared;
            this.output = output;
            // xUnit builds a new instance for every test, so this puts the static MSI.nTries back
            // to 0 before each one.
            MSI.nTries = 0;
        }

        /// <summary>
        /// Mirrors SharedInstrument.Arguments: a 0.4 baseline plus a Gaussian band 0.3 high at 1940
        /// nm with sigma 25. For example, 1940 nm gives 0.7 and 1965 nm (one sigma) gives 0.4 +
        /// 0.3·e^-0.5 ≈ 0.582.
        /// </summary>
        static double SampleAbsorbance(double nm)
        {
            return 0.4 + 0.3 * Math.Exp(-0.5 * Math.Pow((nm - 1940.0) / 25.0, 2));
        }

        // ---- jobs against the stand-in --------------------------------------------------------

        [Fact]
        public void InitializeInstrument_ReadsIdentitySerialLampAndConstants()
        {
            using (new InstrumentStandIn("--serial LT777001 --k 2990 --phi 0.371"))
            {
                MSI.InitializeInstrument(MSI.rawDataSmoothType.FourPointSmooth, MSI.rawDataInterpolationType.CubicSplines);
                Assert.Equal(MSI.rawDataSmoothType.FourPointSmooth, MSI.rawDataSmooth);
                Assert.Equal(0, MSI.instrumentType);
                Assert.Equal("LT777001", MSI.serialNumber);
                Assert.Equal(255, MSI.lampStatus);
                Assert.Equal(2990.0, MSI.nirRawDataInfo.k, 1e-9);
                Assert.Equal(0.371, MSI.nirRawDataInfo.phi, 1e-7); // EERAM holds phi / SCALE as a float
                Assert.Equal(0.13, MSI.visRawDataInfo.phi, 1e-7);
            }
        }

        [Fact]
        public void InstrumentIdAndStatus_DecodeTheReplies()
        {
            using (new InstrumentStandIn("--id 27 --firmware 3 --drawer-type 5"))
            {
                MSI.GetInstrumentID();
                MSI.GetInstrumentStatus();
                Assert.Equal(27, MSI.instrumentIdentifier);
                Assert.Equal(3, MSI.instrumentType);
                Assert.Equal("NIR with paddle", MSI.instrumentModel);
                Assert.Equal(3, MSI.firmwareVersion);
                Assert.Equal(5, MSI.drawerType);
                Assert.Equal(4, MSI.paddlePosition);
                Assert.False(MSI.autoGain);
            }
        }

        [Fact]
        public void LampMotor_SwitchesTheLampOffAndOn()
        {
            shared.Use();
            MSI.TurnOffLampAndMotor();
            Assert.Equal(0, MSI.lampStatus);
            MSI.LampMotor(255);
            Assert.Equal(255, MSI.lampStatus);
        }

        [Fact]
        public void GetSpectralData_ReturnsTheSampleAbsorbanceOnTheRequestedGrid()
        {
            shared.Use();
            double[] spectrum = MSI.GetSpectralDataFromInstrument(2, 4, 0, 0, 2);
            double[] nm = MSI.nirRawDataInfo.requestedWavelengths;
            Assert.Equal(700, spectrum.Length);
            // Takes the largest absolute error over the whole requested grid. The 0.002 bound
            // leaves room for the five-point smoothing and linear interpolation that Use selects.
            double worst = Enumerable.Range(0, nm.Length).Max(i => Math.Abs(spectrum[i] - SampleAbsorbance(nm[i])));
            // Four sample points go to the test output, so that a failure shows where the curve
            // went off.
            foreach (int i in new[] { 0, 350, 420, 699 })
                output.WriteLine($"{nm[i]} nm: given {SampleAbsorbance(nm[i]):F4}, returned {spectrum[i]:F4}");
            output.WriteLine($"largest difference {worst:E2}");
            Assert.True(worst < 0.002, worst.ToString());
        }

        [Theory]
        [InlineData("--id 15")] // VIS-NIR
        [InlineData("--id 18")] // NIR with paddle: 1050 points with the paddle home
        public void GetSpectralData_VisNirAndNirWithPaddleReturnTheSampleAbsorbance(string instrument)
        {
            using (new InstrumentStandIn(instrument + " " + SharedInstrument.Arguments))
            {
                MSI.InitializeInstrument(MSI.rawDataSmoothType.FivePointSmooth, MSI.rawDataInterpolationType.Linear);
                double[] spectrum = MSI.GetSpectralDataFromInstrument(2, 4, 0, 0, 2);
                // type 2: the first 700 points of the VIS grid, then the NIR grid past its first 700 (none)
                double[] nm = MSI.instrumentType == 2 ? MSI.visRawDataInfo.requestedWavelengths : MSI.nirRawDataInfo.requestedWavelengths;
                Assert.Equal(700, spectrum.Length);
                double worst = Enumerable.Range(0, nm.Length).Max(i => Math.Abs(spectrum[i] - SampleAbsorbance(nm[i])));
                Assert.True(worst < 0.002, worst.ToString());
            }
        }

        [Fact]
        public void SpinningCupDrawer_ScansRunWhenTheDrawerIsAtTheirView()
        {
            // This test skips InitializeInstrument. It calls identity, status, lamp and constants
            // itself and then sets the interpolation before scanning.
            using (var standIn = new InstrumentStandIn("--drawer-type 0"))
            {
                MSI.GetInstrumentID();
                MSI.GetInstrumentStatus();
                MSI.LampMotor(255);
                MSI.UploadKAndPhiFromInstrument();
                MSI.rawDataInterpolation = MSI.rawDataInterpolationType.Linear;
                // One call with these arguments sends three scan commands (command 3), so the log
                // holds exactly three entries to compare.
                Assert.Equal(700, MSI.GetSpectralDataFromInstrument(1, 1, 0, 0, 1).Length);
                // bytes 3, 4 and 8 of each scan: spinning cup, view, sample position
                Assert.Equal(new[] { "1 1 0", "1 2 1", "1 1 0" }, standIn.Commands(3).Select(c => $"{c[2]} {c[3]} {c[7]}"));
            }
        }

        [Fact]
        public void TransportCellFullness_IsSentWithEachScan()
        {
            var standIn = shared.Use();
            int before = standIn.Commands(3).Length;
            MSI.transportCellFullness = 4;
            MSI.GetSpectralDataFromInstrument(0, 1, 0, 0, 0);
            // Setting fullness back to 0 gives the empty-cell case for the second scan. It also
            // leaves the shared state as Use expects it.
            MSI.transportCellFullness = 0;
            MSI.GetSpectralDataFromInstrument(0, 1, 0, 0, 0);
            // bytes 8 and 9: full cell (2) with its fullness, then empty cell (1)
            Assert.Equal(new[] { "2 4", "1 1" }, standIn.Commands(3).Skip(before).Select(c => $"{c[7]} {c[8]}"));
        }

        [Fact]
        public void MoveCalibrationPaddle_RetriesUntilThePaddleArrives()
        {
            // --paddle-miss 1 makes the first move miss, so the driver sends command 13 again. The
            // log then shows two identical moves, each with data byte 1.
            using (var standIn = new InstrumentStandIn("--id 18 --paddle-miss 1"))
            {
                MSI.GetInstrumentID();
                MSI.MoveCalibrationPaddle(1);
                Assert.Equal(0, MSI.paddlePosition);
                Assert.Equal(new[] { "1", "1" }, standIn.Commands(13).Select(c => string.Join(" ", c)));
                // type 3 with the paddle in the light path: byte 9 is 165 and 1300 points come back
                Assert.Equal(1300, MSI.AcquireSpectralData(1, 1).Length);
                Assert.Equal(165, standIn.Commands(3).Last()[8]);
                MSI.MoveCalibrationPaddle(0);
                Assert.Equal(4, MSI.paddlePosition);
            }
        }

        [Fact]
        public void ControlAutoCupSampler_SendsThePurgeCount()
        {
            var standIn = shared.Use();
            MSI.ControlAutoCupSampler(3);
            MSI.GetInstrumentStatus();
            Assert.Equal(new[] { 3 }, standIn.Commands(10).Last());
        }

        [Fact]
        public void GetDiagnostics_ConvertsTheChannelsToVolts()
        {
            shared.Use();
            MSI.GetDiagnostics(4, 1);
            for (int channel = 0; channel < 25; channel++)
            {
                double volts = 0.1 * (channel + 1);
                Assert.Equal(volts, MSI.aveVoltage[channel], 1e-3);
                Assert.Equal(volts * 1.01, MSI.maxVoltage[channel], 5e-3);
                Assert.Equal(volts * 0.99, MSI.minVoltage[channel], 5e-3);
            }
        }

        [Fact]
        public void Eeram_ReadsBackWhatWasWritten()
        {
            shared.Use();
            // Twenty bytes 7, 14, … 140, all below 256, are written from address 400 and must come
            // back unchanged.
            byte[] buffer = Enumerable.Range(1, 20).Select(i => (byte) (i * 7)).ToArray();
            MSI.DownloadBufferToInstrumentEERAM(buffer, 400, buffer.Length);
            Assert.Equal(buffer, MSI.UploadBufferFromInstrumentEERAM(400, buffer.Length));
        }

        [Fact]
        public void ProposeNewKAndPhi_FindsTheOpticsConstantsAndDownloadsThem()
        {
            using (new InstrumentStandIn("--eeram-k 3004 --eeram-phi 0.3715"))
            {
                MSI.InitializeInstrument(MSI.rawDataSmoothType.FivePointSmooth, MSI.rawDataInterpolationType.Linear);
                MSI.ProposeNewKAndPhi();
                output.WriteLine($"proposed k {MSI.nirProposed_k} phi {MSI.nirProposed_phi} RMSD {MSI.nirCurrentRMSD} -> {MSI.nirProposedRMSD}");
                // The in-progress flag must be cleared once the proposal has finished.
                Assert.False(MSI.inProposeNewKAndPhi);
                Assert.Equal(3000.0, MSI.nirProposed_k, 1.0);
                Assert.Equal(0.37, MSI.nirProposed_phi, 5e-4);
                Assert.True(MSI.nirProposedRMSD < 0.2, MSI.nirProposedRMSD.ToString());
                // This round trip checks that the downloaded constants are what a later upload
                // reads.
                MSI.DownloadProposedKAndPhiToInstrument(MSI.nirProposed_k, MSI.nirProposed_phi, 0);
                MSI.UploadKAndPhiFromInstrument();
                Assert.Equal(MSI.nirProposed_k, MSI.nirRawDataInfo.k, 1e-3);
                Assert.Equal(MSI.nirProposed_phi, MSI.nirRawDataInfo.phi, 1e-7);
            }
        }

        [Fact]
        public void RawDataFile_ReplaysTheRecordedScans()
        {
            shared.Use();
            string folder = Directory.GetCurrentDirectory();
            string temp = Path.Combine(shared.StandIn.Folder, "replay");
            Directory.CreateDirectory(temp);
            try
            {
                Directory.SetCurrentDirectory(temp);
                MSI.saveRawData = MSI.saveRawDataType.CreateRawDataFile;
                double[] measured = MSI.GetSpectralDataFromInstrument(1, 2, 0, 0, 1);
                MSI.saveRawData = MSI.saveRawDataType.UseRawDataFile;
                // With the port closed, any serial exchange would throw (see
                // CloseSerialPort_ClosesTheLink), so the second result can only come from the
                // file.
                MSI.CloseSerialPort();
                // the new file holds the three scans (ceramic, sample, ceramic) in the order taken
                Assert.Equal(measured, MSI.GetSpectralDataFromInstrument(1, 2, 0, 0, 1));
            }
            finally
            {
                // The working directory and saveRawData are process-wide, so both are put back
                // even on failure. The next Use reopens the closed port.
                Directory.SetCurrentDirectory(folder);
                MSI.saveRawData = MSI.saveRawDataType.None;
            }
        }

        [Fact]
        public void CloseSerialPort_ClosesTheLink()
        {
            shared.Use();
            // This closes the shared port. The next shared.Use() reopens it because Use checks
            // IsOpen.
            MSI.CloseSerialPort();
            Assert.False(MSI.port.IsOpen);
            Assert.Throws<InvalidOperationException>(() => MSI.GetInstrumentID());
        }

        // ---- jobs on data the test makes ------------------------------------------------------

        [Theory]
        [InlineData(MSI.rawDataSmoothType.FourPointSmooth)]
        [InlineData(MSI.rawDataSmoothType.FivePointSmooth)]
        public void SmoothRawData_SmoothsVisAndNirApart(MSI.rawDataSmoothType smooth)
        {
            // Type 2 with 2000 points puts the VIS segment at 0–699 and the NIR segment after it.
            // The step from 0 to 100 at 700 stays sharp only if each segment is smoothed on its
            // own; a window across the boundary would mix 0 and 100 into points 699 and 700.
            MSI.instrumentType = 2;
            MSI.rawDataSmooth = smooth;
            double[] raw = Enumerable.Range(0, 2000).Select(i => i < 700 ? 0.0 : 100.0).ToArray();
            raw[300] = 8.0;
            double[] smoothed = MSI.SmoothRawData(raw);
            Assert.Equal(2.0, smoothed[300]);
            Assert.Equal(0.0, smoothed[699]);
            Assert.Equal(100.0, smoothed[700]);
        }

        [Theory]
        [InlineData(MSI.rawDataInterpolationType.Linear)]
        [InlineData(MSI.rawDataInterpolationType.CubicSplines)]
        public void InterpolateRawData_MapsRawPointsOntoTheRequestedWavelengths(MSI.rawDataInterpolationType interpolation)
        {
            MSI.instrumentType = 0;
            MSI.rawDataSmooth = MSI.rawDataSmoothType.None;
            MSI.rawDataInterpolation = interpolation;
            // The requested grid starts at 1100 nm in 2 nm steps for 700 points, so its last point
            // is 1100 + 2·699 = 2498. Interpolating the raw wavelengths themselves should give
            // back that grid within 0.01.
            var info = new MSI.rawDataInfo(1300, 3000.0, 0.37, 1100.0, 2.0, 700);
            double[] result = MSI.InterpolateRawData(MSI.visRawDataInfo, info, info.wavelengthsOfRawData);
            double[] requested = info.requestedWavelengths;
            Assert.Equal(2498.0, requested[699]);
            Assert.All(Enumerable.Range(0, 700), i => Assert.Equal(requested[i], result[i], 0.01));
        }

        [Theory]
        [InlineData(4)]
        public void QuadPeak_FindsTheVertexOfAParabola(int nside)
        {
            // This is a parabola with its vertex at 50.3. Searching from index 50 should return
            // the offset 0.3; a parabola makes the quadratic fit exact, hence the 1e-9 tolerance.
            double[] data = Enumerable.Range(0, 100).Select(i => 5.0 - (i - 50.3) * (i - 50.3)).ToArray();
            Assert.Equal(0.3, MSI.QuadPeak(data, 50, nside), 1e-9);
        }

        [Fact]
        public void DoTheMath_RecoversKAndPhiFromPeakIndices()
        {
            double[] indices = { 100.0, 420.5, 810.2, 1190.7 };
            // The wavelengths are built as k·sin((index+1)·SCALE + phi) with k 3000 and phi
            // 0.3713, so DoTheMath must return exactly those constants. The RMS difference of an
            // array with its own copy is 0.
            double[] waves = indices.Select(i => 3000.0 * Math.Sin((i + 1.0) * MSI.SCALE + 0.3713)).ToArray();
            var result = MSI.DoTheMath(indices, waves, 0.0, 0.0);
            Assert.Equal(3000.0, result.Item1, 1e-6);
            Assert.Equal(0.3713, result.Item2, 1e-9);
            Assert.Equal(0.0, MSI.RmsDifference(waves, waves.ToArray()));
        }

        [Fact]
        public void Corrections_RemoveDriftingDarkAndGain()
        {
            // 4 revs at gain 10; darks 1000 then 1040 per rev, points taken at 100..900 of 1000
            int[] signal = { 100, 101, 102, 103, 104 };
            // For point i, the dark at time 100+200i is 1000 + 40·t/1000, and counts are 4 revs ×
            // (dark + 10·signal). For i = 0 the dark is 1004 and the count is 4·(1004+1000) =
            // 8016. The darks passed in are 4·1000 and 4·1040, and 40 is gain times revs.
            int[] counts = signal.Select((s, i) => 4 * (1000 + 40 * (100 + 200 * i) / 1000 + 10 * s)).ToArray();
            double[] corrected = MSI.CorrectForTwoDarksAndGainTimesNrev(counts, 4000, 4160, 100, 900, 1000, 40);
            Assert.All(Enumerable.Range(0, 5), i => Assert.Equal(signal[i], corrected[i], 1e-9));
            // The single-dark case gives (4·950 − 3600) / 40 = 5.
            Assert.Equal(5.0, MSI.CorrectForSingleDarkAndGainTimesNrev(new[] { 4 * (900 + 50) }, 3600, 40)[0], 1e-9);
            Assert.Equal(300, MSI.DecodeGain(0x4003));
        }

        // ---- error paths ----------------------------------------------------------------------

        [Theory]
        [InlineData("--nak-once")]
        [InlineData("--refuse-eot-once")]
        [InlineData("--bad-checksum-once")]
        [InlineData("--stray-once")]
        public void Link_RecoversFromARefusedOrDamagedFrame(string fault)
        {
            using (var standIn = new InstrumentStandIn(fault))
            {
                MSI.GetInstrumentID();
                MSI.GetInstrumentStatus();
                Assert.Equal(17, MSI.instrumentIdentifier);
                Assert.Equal(6, MSI.drawerType);
                Assert.Single(standIn.Commands(1));
            }
        }

        [Fact]
        public void Link_TimesOutWhenTheInstrumentIsSilent()
        {
            using (new InstrumentStandIn("--mute 0"))
            {
                Assert.Throws<TimeoutException>(() => MSI.GetInstrumentID());
                var e = Assert.Throws<Exception>(() => MSI.InitializeInstrument(MSI.rawDataSmoothType.None, MSI.rawDataInterpolationType.None));
                Assert.StartsWith("Cannot communicate with the instrument", e.Message);
            }
            MSI.nTries = 0;
        }

        [Theory]
        [InlineData("--instrument-error 5", "instrument error bit 0\ninstrument error bit 2")]
        [InlineData("--acq-error 5", "time out waiting for blocks")]
        public void Scan_FailsWithTheInstrumentsErrorAndEndsTheCalibrationState(string fault, string message)
        {
            // In the first case the error value 5 (binary 101) is reported as bits 0 and 2, one
            // line each. In both cases the in-progress flag must be cleared even though
            // ProposeNewKAndPhi throws.
            using (new InstrumentStandIn(fault))
            {
                MSI.GetInstrumentID();
                MSI.GetInstrumentStatus();
                var e = Assert.Throws<Exception>(() => MSI.ProposeNewKAndPhi());
                Assert.Equal(message, e.Message);
                Assert.False(MSI.inProposeNewKAndPhi);
            }
        }

        [Fact]
        public void DrawerWait_GivesUpWhenTheDrawerNeverArrives()
        {
            using (new InstrumentStandIn("--drawer-type 0 --drawer-status 2"))
            {
                MSI.GetInstrumentStatus();
                // the wait started 59 s ago: one more second of polling, then the minute is up
                Assert.False(MSI.WaitForDrawerView(1, DateTime.Now.AddSeconds(-59), 59));
            }
        }
    }
}
