/*
 * Drives a serial-connected spectral instrument and calibrates its wavelength scale.
 * InitializeSerialPort opens the port, and InitializeInstrument then reads the instrument identity
 * and serial number, turns the lamp and motor on and loads the per-channel k and phi values into
 * static state. GetSpectralDataFromInstrument takes scans with the drawer and paddle in set
 * positions and merges them element by element. It then smooths the result and interpolates it
 * with the vis and nir rawDataInfo values. The second half finds sub-sample peak positions of
 * nominal wavelengths with weighted quadratic fits, and DoTheMath fits new k and phi to those
 * positions by least squares.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace LanneTia {
    public static partial class MSI {
        /// <summary>
        /// Counts failed identity reads during initialization; InitializeInstrument resets it to
        /// zero once a read succeeds.
        /// </summary>
        public static int nTries { get; set; }

        /// <summary>
        /// Stores the smoothing and interpolation choices in static fields and logs them before
        /// talking to the instrument. The steps run in a fixed order: identity read, serial number,
        /// lamp and motor on, status check, then k and phi upload.
        /// </summary>
        public static void InitializeInstrument(rawDataSmoothType rawDataSmooth, rawDataInterpolationType rawDataInterpolation) {
            MSI.rawDataSmooth = rawDataSmooth;
            MSI.rawDataInterpolation = rawDataInterpolation;
            PrintfFormat<FSharpFunc<global::System.DateTime, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, global::System.Tuple<global::System.DateTime, string, string>> printFormat = new PrintfFormat<FSharpFunc<global::System.DateTime, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, global::System.Tuple<global::System.DateTime, string, string>>("<<<<< Log started on %A with %s and %s >>>>>");
            LOG.LogEntry(PrintfModule.PrintFormatToStringThen<FSharpFunc<global::System.DateTime, FSharpFunc<string, FSharpFunc<string, string>>>>(printFormat).Invoke(global::System.DateTime.Now).Invoke(rawDataSmooth.ToString()).Invoke(rawDataInterpolation.ToString()));
            // Each failed GetInstrumentID re-enters this whole method, so the log start line is
            // written again for each retry.
            try {
                MSI.GetInstrumentID();
            }
            catch (global::System.Exception ex) {
                // Starting from zero, failures at counts 0 to 9 each lead to a retry, and a
                // failure at count 10 throws. That makes at most 11 attempts, and the final
                // exception carries the last error message.
                if (nTries == 10) {
                    string message = ("Cannot communicate with the instrument: " + ex.Message);
                    throw new global::System.Exception(message);
                }
                nTries++;
                MSI.InitializeInstrument(rawDataSmooth, rawDataInterpolation);
            }
            nTries = 0;
            // Reads 8 bytes from instrument EERAM and decodes them as ASCII to form the serial
            // number.
            MSI.serialNumber = global::System.Text.Encoding.ASCII.GetString(MSI.UploadBufferFromInstrumentEERAM(91, 8));
            // The lamp and motor are switched with a single argument: 255 here and 0 in
            // TurnOffLampAndMotor.
            MSI.LampMotor(255);
            MSI.GetInstrumentStatus();
            // lampStatus is read as it stands after GetInstrumentStatus; a value of zero aborts
            // initialization before calibration is loaded.
            if (lampStatus == 0) {
                throw new global::System.Exception("Unable to turn lamp on");
            }
            // Loads k and phi last, after the instrument has answered and the lamp is confirmed
            // on.
            MSI.UploadKAndPhiFromInstrument();
        }

        public static void TurnOffLampAndMotor() {
            MSI.LampMotor(0);
        }

        public static void CloseSerialPort() {
            MSI.port.Close();
        }

        /// <summary>
        /// Each count of zero or less skips that scan and leaves an empty array. Scans are taken in
        /// this order: ceramic before (drawer position 1), sample (position 2), then paddle and
        /// ceramic after (position 1). Polystyrene and didymium are mutually exclusive.
        /// </summary>
        public static double[] GetSpectralDataFromInstrument(int nCeramicRevsBefore, int nSampleRevs, int nPolystyreneRevs, int nDidymiumRevs, int nCeramicRevsAfter) {
            if (nPolystyreneRevs > 0 && nDidymiumRevs > 0) {
                throw new global::System.Exception("Cannot request both polystyrene and didymium revs");
            }
            double[] ceramicBefore;
            if (nCeramicRevsBefore > 0) {
                if (!CheckDrawerPosition(1)) {
                    throw new global::System.Exception("Drawer was not positioned for standard.");
                }
                ceramicBefore = MSI.AcquireSpectralData(nCeramicRevsBefore, 1);
            } else {
                ceramicBefore = new double[0];
            }
            double[] sample;
            if (nSampleRevs > 0) {
                if (!CheckDrawerPosition(2)) {
                    throw new global::System.Exception("Drawer was not positioned for sample.");
                }
                sample = MSI.AcquireSpectralData(nSampleRevs, 2);
            } else {
                sample = new double[0];
            }
            double[] paddle;
            // The paddle is moved to position 1 for polystyrene or 2 for didymium, scanned at
            // drawer position 1, then returned to position 0.
            if (nPolystyreneRevs > 0) {
                if (!CheckDrawerPosition(1)) {
                    throw new global::System.Exception("Drawer was not positioned for standard.");
                }
                MSI.MoveCalibrationPaddle(1);
                paddle = MSI.AcquireSpectralData(nPolystyreneRevs, 1);
                MSI.MoveCalibrationPaddle(0);
            } else if (nDidymiumRevs > 0) {
                if (!CheckDrawerPosition(1)) {
                    throw new global::System.Exception("Drawer was not positioned for standard.");
                }
                MSI.MoveCalibrationPaddle(2);
                paddle = MSI.AcquireSpectralData(nDidymiumRevs, 1);
                MSI.MoveCalibrationPaddle(0);
            } else {
                paddle = new double[0];
            }
            double[] ceramicAfter;
            if (nCeramicRevsAfter > 0) {
                if (!CheckDrawerPosition(1)) {
                    throw new global::System.Exception("Drawer was not positioned for standard.");
                }
                ceramicAfter = MSI.AcquireSpectralData(nCeramicRevsAfter, 1);
            } else {
                ceramicAfter = new double[0];
            }
            // Only one of the two paddle counts can be nonzero here, so their sum shows whether a
            // paddle scan was taken.
            int paddleRevs = nPolystyreneRevs + nDidymiumRevs;
            if (nSampleRevs != 0 && paddleRevs != 0) {
                throw new global::System.Exception("Cannot request both sample and wavelength paddle revs");
            }
            // Chooses how to merge the scans by which counts are zero. A single scan is returned
            // as is, and two ceramic scans are averaged with meanOfScans. A sample or paddle scan
            // is referenced with absorbanceOfScan against one ceramic scan, or with
            // absorbanceAgainstMeanOfScans against both. Map2 and Map3 throw if the arrays differ
            // in length.
            double[] combined;
            if (nCeramicRevsBefore == 0) {
                if (nSampleRevs == 0) {
                    if (paddleRevs == 0) {
                        if (nCeramicRevsAfter == 0) {
                            throw new global::System.Exception("No revs were requested");
                        }
                        combined = ceramicAfter;
                    } else if (nCeramicRevsAfter == 0) {
                        combined = paddle;
                    } else {
                        combined = ArrayModule.Map2<double, double, double>(MSI.absorbanceOfScan, ceramicAfter, paddle);
                    }
                } else if (nCeramicRevsAfter == 0) {
                    combined = sample;
                } else {
                    combined = ArrayModule.Map2<double, double, double>(MSI.absorbanceOfScan, ceramicAfter, sample);
                }
            } else if (nSampleRevs == 0) {
                if (paddleRevs == 0) {
                    if (nCeramicRevsAfter == 0) {
                        combined = ceramicBefore;
                    } else {
                        combined = ArrayModule.Map2<double, double, double>(MSI.meanOfScans, ceramicBefore, ceramicAfter);
                    }
                } else if (nCeramicRevsAfter == 0) {
                    combined = ArrayModule.Map2<double, double, double>(MSI.absorbanceOfScan, ceramicBefore, paddle);
                } else {
                    // Example: before 5, polystyrene 3, after 5 gives
                    // absorbanceAgainstMeanOfScans(before[i], after[i], paddle[i]) for each point
                    // i.
                    combined = ArrayModule.Map3<double, double, double, double>(MSI.absorbanceAgainstMeanOfScans, ceramicBefore, ceramicAfter, paddle);
                }
            } else if (nCeramicRevsAfter == 0) {
                combined = ArrayModule.Map2<double, double, double>(MSI.absorbanceOfScan, ceramicBefore, sample);
            } else {
                combined = ArrayModule.Map3<double, double, double, double>(MSI.absorbanceAgainstMeanOfScans, ceramicBefore, ceramicAfter, sample);
            }
            double[] smoothed = MSI.SmoothRawData(combined);
            // While new k and phi are being proposed, the smoothed data are returned still on the
            // raw index grid, with no interpolation.
            if (MSI.inProposeNewKAndPhi) {
                return smoothed;
            }
            return MSI.InterpolateRawData(MSI.visRawDataInfo, MSI.nirRawDataInfo, smoothed);
        }

        /// <summary>
        /// Settings are applied before Open, because SerialPort rejects a PortName change while the
        /// port is open. The link runs at 19200 baud, 8 data bits, no parity and one stop bit, with
        /// DTR and RTS raised and 500 ms read and write timeouts.
        /// </summary>
        public static void InitializeSerialPort(string comPort) {
            MSI.port.PortName = comPort;
            MSI.port.BaudRate = 19200;
            MSI.port.Parity = global::System.IO.Ports.Parity.None;
            MSI.port.DataBits = 8;
            MSI.port.StopBits = global::System.IO.Ports.StopBits.One;
            MSI.port.DtrEnable = true;
            MSI.port.RtsEnable = true;
            MSI.port.ReadTimeout = 500;
            MSI.port.WriteTimeout = 500;
            MSI.port.Open();
        }

        /// <summary>
        /// Replaces nir and/or vis k and phi with values stored in EERAM. Each rawDataInfo is
        /// rebuilt with only its k and phi changed. The main and the reduced or extended copies are
        /// kept in step.
        /// </summary>
        public static void UploadKAndPhiFromInstrument() {
            byte[] header = MSI.UploadBufferFromInstrumentEERAM(1820, 55);
            // The header counts as valid only when its first five bytes match fixed values.
            bool isValid = header[0] == 86 && header[1] == 97 && header[2] == 108 && header[3] == 105 && header[4] == 100;
            // The 88 bytes are read as 22 single-precision floats in the machine's byte order;
            // value i comes from bytes 4i to 4i+3.
            byte[] buffer = MSI.UploadBufferFromInstrumentEERAM(2, 88);
            double[] values = new double[buffer.Length / 4];
            for (int i = 0; i < values.Length; i++) {
                values[i] = (double)global::System.BitConverter.ToSingle(buffer, i * 4);
            }
            rawDataInfo info;
            // With an invalid header both channels are loaded; with a valid one, each channel
            // loads only if its flag byte (5 for nir, 6 for vis) matches.
            if (!isValid || header[5] == 89) {
                MSI.nir_k = values[0];
                MSI.nir_phi = values[1] * SCALE;
                // The nir fields are already assigned when this check throws, so a zero leaves
                // them holding the rejected values.
                if (MSI.nir_k == 0.0 || MSI.nir_phi == 0.0) {
                    throw new global::System.Exception("NIR k or phi is zero");
                }
                info = MSI.nirRawDataInfo;
                MSI.nirRawDataInfo = new rawDataInfo(info.nRawData, MSI.nir_k, MSI.nir_phi, info.firstRequestedWavelength, info.requestedWavelengthSpacing, info.nRequestedWavelengths);
                info = MSI.reducedNirRawDataInfo;
                MSI.reducedNirRawDataInfo = new rawDataInfo(info.nRawData, MSI.nir_k, MSI.nir_phi, info.firstRequestedWavelength, info.requestedWavelengthSpacing, info.nRequestedWavelengths);
                PrintfFormat<FSharpFunc<double, FSharpFunc<double, string>>, Unit, string, string, global::System.Tuple<double, double>> printFormat = new PrintfFormat<FSharpFunc<double, FSharpFunc<double, string>>, Unit, string, string, global::System.Tuple<double, double>>("Uploading NIR k (%f) and phi (%f) from instrument EERAM");
                LOG.LogEntry(PrintfModule.PrintFormatToStringThen<FSharpFunc<double, FSharpFunc<double, string>>>(printFormat).Invoke(MSI.nir_k).Invoke(MSI.nir_phi));
            }
            // Vis uses floats 6 and 7, where nir uses 0 and 1; each phi is multiplied by SCALE as
            // it is loaded.
            if (!isValid || header[6] == 89) {
                MSI.vis_k = values[6];
                MSI.vis_phi = values[7] * SCALE;
                if (MSI.vis_k == 0.0 || MSI.vis_phi == 0.0) {
                    throw new global::System.Exception("VIS k or phi is zero");
                }
                info = MSI.visRawDataInfo;
                MSI.visRawDataInfo = new rawDataInfo(info.nRawData, MSI.vis_k, MSI.vis_phi, info.firstRequestedWavelength, info.requestedWavelengthSpacing, info.nRequestedWavelengths);
                info = MSI.extendedVisRawDataInfo;
                MSI.extendedVisRawDataInfo = new rawDataInfo(info.nRawData, MSI.vis_k, MSI.vis_phi, info.firstRequestedWavelength, info.requestedWavelengthSpacing, info.nRequestedWavelengths);
                PrintfFormat<FSharpFunc<double, FSharpFunc<double, string>>, Unit, string, string, global::System.Tuple<double, double>> printFormat2 = new PrintfFormat<FSharpFunc<double, FSharpFunc<double, string>>, Unit, string, string, global::System.Tuple<double, double>>("Uploading VIS k (%f) and phi (%f) from instrument EERAM");
                LOG.LogEntry(PrintfModule.PrintFormatToStringThen<FSharpFunc<double, FSharpFunc<double, string>>>(printFormat2).Invoke(MSI.vis_k).Invoke(MSI.vis_phi));
            }
        }

        /// <summary>
        /// Returns the dot product of weights with the slice of vector that starts at offset and is
        /// as long as weights.
        /// </summary>
        public static double MultiplyByWeights(double[] vector, int offset, double[] weights) {
            return MSI.WeightedSum(vector, offset, weights, 0.0, 0);
        }

        /// <summary>
        /// The b1 and b2 accessors below forward to QuadPeakWeights; QuadPeak selects an entry of
        /// b1, b2, b1Scale and b2Scale by nside (4, 6 or 8).
        /// </summary>
        public static double[] b1_0 {
            get {
                return QuadPeakWeights.b1_0;
            }
        }

        public static double[] b1_1 {
            get {
                return QuadPeakWeights.b1_1;
            }
        }

        public static double[] b1_2 {
            get {
                return QuadPeakWeights.b1_2;
            }
        }

        public static double[] b1_3 {
            get {
                return QuadPeakWeights.b1_3;
            }
        }

        public static double[] b1_4 {
            get {
                return QuadPeakWeights.b1_4;
            }
        }

        public static double[] b1_5 {
            get {
                return QuadPeakWeights.b1_5;
            }
        }

        public static double[] b1_6 {
            get {
                return QuadPeakWeights.b1_6;
            }
        }

        public static double[] b1_7 {
            get {
                return QuadPeakWeights.b1_7;
            }
        }

        public static double[] b1_8 {
            get {
                return QuadPeakWeights.b1_8;
            }
        }

        public static double[][] b1 {
            get {
                return QuadPeakWeights.b1;
            }
        }

        public static double[] b1Scale {
            get {
                return QuadPeakWeights.b1Scale;
            }
        }

        public static double[] b2_0 {
            get {
                return QuadPeakWeights.b2_0;
            }
        }

        public static double[] b2_1 {
            get {
                return QuadPeakWeights.b2_1;
            }
        }

        public static double[] b2_2 {
            get {
                return QuadPeakWeights.b2_2;
            }
        }

        public static double[] b2_3 {
            get {
                return QuadPeakWeights.b2_3;
            }
        }

        public static double[] b2_4 {
            get {
                return QuadPeakWeights.b2_4;
            }
        }

        public static double[] b2_5 {
            get {
                return QuadPeakWeights.b2_5;
            }
        }

        public static double[] b2_6 {
            get {
                return QuadPeakWeights.b2_6;
            }
        }

        public static double[] b2_7 {
            get {
                return QuadPeakWeights.b2_7;
            }
        }

        public static double[] b2_8 {
            get {
                return QuadPeakWeights.b2_8;
            }
        }

        public static double[][] b2 {
            get {
                return QuadPeakWeights.b2;
            }
        }

        public static double[] b2Scale {
            get {
                return QuadPeakWeights.b2Scale;
            }
        }

        /// <summary>
        /// The window starts nside points before offset. Each weighted sum is divided by its scale,
        /// and the result is the negated ratio of the two: a fractional offset from offset. A zero
        /// second sum yields 0 rather than a division by zero.
        /// </summary>
        public static double QuadPeak(double[] data, int offset, int nside) {
            double num = MSI.MultiplyByWeights(data, offset - nside, MSI.b1[nside]) / MSI.b1Scale[nside];
            double num2 = MSI.MultiplyByWeights(data, offset - nside, MSI.b2[nside]) / MSI.b2Scale[nside];
            if (num2 == 0.0) {
                return 0.0;
            }
            return -num / num2;
        }

        /// <summary>
        /// Adds vector[offset+i]*weights[i] from index i to the end of weights onto sumSoFar. No
        /// bounds are checked, so a window that runs past either end of vector throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal static double WeightedSum(double[] vector, int offset, double[] weights, double sumSoFar, int i) {
            while (i != weights.Length) {
                sumSoFar += vector[offset + i] * weights[i];
                i++;
            }
            return sumSoFar;
        }

        /// <summary>
        /// Inverts wave = k*sin((index+indexOffset)*SCALE + phi) for index. If wave/k lies outside
        /// [-1, 1], Asin returns NaN.
        /// </summary>
        internal static double IndexOfWavelength(double k, double phi, double indexOffset, double wave) {
            return (global::System.Math.Asin(wave / k) - phi) / SCALE - indexOffset;
        }

        /// <summary>
        /// m runs from 0 to 10, so the fit is centred from 5 before to 5 after intPeakIndex. The
        /// result is relative to intPeakIndex: the shift m-5 plus the fitted fraction.
        /// </summary>
        internal static double PeakLocationNear(double[] unlinearizedWavelengthStandardScan, int intPeakIndex, int nside, int m) {
            return (double)(m - 5) + MSI.QuadPeak(unlinearizedWavelengthStandardScan, intPeakIndex + m - 5, nside);
        }

        /// <summary>
        /// Scans the 10 neighbouring pairs (m, m+1) of the 11 estimates for the closest agreement;
        /// with strict &lt; the first pair wins a tie. It returns that gap and the pair's midpoint.
        /// Example: estimates 0.30 and 0.32 at m=4 and 5, with every other pair farther apart, give
        /// (0.02, 0.31).
        /// </summary>
        internal static global::System.Tuple<double, double> FindClosestPeakPair(double[] peakLocations, double minimumDifferenceSoFar, int minimumDifferenceIndexSoFar, int m) {
            while (m != 10) {
                double difference = global::System.Math.Abs(peakLocations[m] - peakLocations[m + 1]);
                if (difference < minimumDifferenceSoFar) {
                    minimumDifferenceSoFar = difference;
                    minimumDifferenceIndexSoFar = m;
                }
                m++;
            }
            return new global::System.Tuple<double, double>(minimumDifferenceSoFar, (peakLocations[minimumDifferenceIndexSoFar] + peakLocations[minimumDifferenceIndexSoFar + 1]) * 0.5);
        }

        /// <summary>
        /// iside 0, 1 and 2 map to nside 8, 6 and 4.
        /// </summary>
        internal static global::System.Tuple<double, double> FindPeakForSide(double[] unlinearizedWavelengthStandardScan, int intPeakIndex, int iside) {
            int nside = 8 - iside * 2;
            double[] peakLocations = new double[11];
            for (int i = 0; i < peakLocations.Length; i++) {
                peakLocations[i] = MSI.PeakLocationNear(unlinearizedWavelengthStandardScan, intPeakIndex, nside, i);
            }
            return MSI.FindClosestPeakPair(peakLocations, double.MaxValue, 0, 0);
        }

        /// <summary>
        /// Starts from the index predicted by the current k and phi. It tries all three window
        /// widths, each with the smallest scan index reached being peakIndex-5-nside. Sorting the
        /// (gap, midpoint) tuples compares the gap first, so the width whose neighbouring estimates
        /// agree best supplies the offset added to peakIndex.
        /// </summary>
        internal static double FindIndexOfNominal(double k, double phi, double indexOffset, double[] unlinearizedWavelengthStandardScan, double nominal) {
            int peakIndex = (int)global::System.Math.Round(MSI.IndexOfWavelength(k, phi, indexOffset, nominal));
            global::System.Tuple<double, double>[] candidates = new global::System.Tuple<double, double>[3];
            for (int i = 0; i < candidates.Length; i++) {
                candidates[i] = MSI.FindPeakForSide(unlinearizedWavelengthStandardScan, peakIndex, i);
            }
            return (double)peakIndex + ArrayModule.Sort<global::System.Tuple<double, double>>(candidates)[0].Item2;
        }

        /// <summary>
        /// Throws on null nominals; otherwise maps each nominal wavelength to its fractional index
        /// in the raw scan.
        /// </summary>
        internal static double[] FindIndicesOfNominalsBeforeInterpolation(double[] nominals, double k, double phi, double indexOffset, double[] unlinearizedWavelengthStandardScan) {
            if (nominals == null) {
                throw new global::System.ArgumentNullException("array");
            }
            double[] array = new double[nominals.Length];
            for (int i = 0; i < array.Length; i++) {
                array[i] = MSI.FindIndexOfNominal(k, phi, indexOffset, unlinearizedWavelengthStandardScan, nominals[i]);
            }
            return array;
        }

        /// <summary>
        /// Divides by the spacing and truncates to get the nearest grid point at or below nominal.
        /// Nominals inside the two fixed wavelength bands use a wider window (nside 6); all others
        /// use 4. Example: first 400, spacing 2, nominal 1143 gives index 371 and nside 6, and the
        /// result is (371 + fit)*2 + 400.
        /// </summary>
        internal static double FindWavelengthOfNominal(double firstWavelength, double wavelengthSpacing, double[] linearizedWavelengthStandardScan, double nominal) {
            int index = (int)((nominal - firstWavelength) / wavelengthSpacing);
            bool widePeak = (nominal > 1140.0 && nominal < 1145.0) || (nominal > 2300.0 && nominal < 2310.0);
            int nside = widePeak ? 6 : 4;
            return ((double)index + MSI.QuadPeak(linearizedWavelengthStandardScan, index, nside)) * wavelengthSpacing + firstWavelength;
        }

        /// <summary>
        /// Throws on null nominals; otherwise maps each nominal to its fitted wavelength on the
        /// interpolated grid.
        /// </summary>
        internal static double[] FindWavelengthsOfNominalsAfterInterpolation(double[] nominals, double firstWavelength, double wavelengthSpacing, double[] linearizedWavelengthStandardScan) {
            if (nominals == null) {
                throw new global::System.ArgumentNullException("array");
            }
            double[] array = new double[nominals.Length];
            for (int i = 0; i < array.Length; i++) {
                array[i] = MSI.FindWavelengthOfNominal(firstWavelength, wavelengthSpacing, linearizedWavelengthStandardScan, nominals[i]);
            }
            return array;
        }

        /// <summary>
        /// Solves the 2x2 normal equations for the least-squares fit wave ≈ delta_b1*sin(angle) +
        /// delta_b2*cos(angle). It adds the coefficients to the previous b1 and b2. It then
        /// rewrites b1*sin + b2*cos as k*sin(angle+phi), with k = sqrt(b1²+b2²) and phi =
        /// Atan(b2/b1). Empty or collinear input makes the determinant zero and the results
        /// non-finite.
        /// </summary>
        internal static global::System.Tuple<double, double, double, double> DoTheMath(double[] foundNominalIndices, double[] foundNominalWavelengths, double previous_b1, double previous_b2) {
            double sumCosCos = 0.0;
            double sumCosSin = 0.0;
            double sumSinSin = 0.0;
            double sumCosWave = 0.0;
            double sumSinWave = 0.0;
            double sumWaveWave = 0.0;
            for (int i = 0; i < foundNominalIndices.Length; i++) {
                // Each found index is shifted by one before it is scaled to an angle.
                double angle = (foundNominalIndices[i] + 1.0) * SCALE;
                double sin = global::System.Math.Sin(angle);
                double cos = global::System.Math.Cos(angle);
                double wave = foundNominalWavelengths[i];
                sumCosCos += cos * cos;
                sumCosSin += cos * sin;
                sumSinSin += sin * sin;
                sumCosWave += cos * wave;
                sumSinWave += sin * wave;
                sumWaveWave += wave * wave;
            }
            double determinant = sumCosCos * sumSinSin - sumCosSin * sumCosSin;
            double delta_b1 = (sumSinWave * sumCosCos - sumCosWave * sumCosSin) / determinant;
            double delta_b2 = (sumSinSin * sumCosWave - sumCosSin * sumSinWave) / determinant;
            double new_b1 = previous_b1 + delta_b1;
            double new_b2 = previous_b2 + delta_b2;
            double newK = global::System.Math.Sqrt(new_b1 * new_b1 + new_b2 * new_b2);
            // Atan of the ratio keeps phi within (-π/2, π/2).
            double newPhi = global::System.Math.Atan(new_b2 / new_b1);
            // For a least-squares solution, sumWaveWave minus the coefficients times their
            // right-hand sides equals the residual sum of squares. Dividing by the point count and
            // taking the square root gives the RMS residual.
            double regressionError = global::System.Math.Sqrt((sumWaveWave - delta_b1 * sumSinWave - delta_b2 * sumCosWave) / (double)foundNominalIndices.Length);
            LOG.LogEntry(PrintfModule.PrintFormatToStringThen<FSharpFunc<double, string>>(new PrintfFormat<FSharpFunc<double, string>, Unit, string, string, double>("Regression error for calculating new k and phi = %.3f")).Invoke(regressionError));
            return new global::System.Tuple<double, double, double, double>(newK, newPhi, new_b1, new_b2);
        }

        /// <summary>
        /// Uses exactly the first three elements when x has length 3, and otherwise the first four,
        /// so both arrays need at least that many. Example: x = [1,2,3], y = [1,2,5] gives
        /// sqrt(4/3) ≈ 1.155.
        /// </summary>
        internal static double RmsDifference(double[] x, double[] y) {
            if (x.Length == 3) {
                return global::System.Math.Sqrt(((x[0] - y[0]) * (x[0] - y[0]) + (x[1] - y[1]) * (x[1] - y[1]) + (x[2] - y[2]) * (x[2] - y[2])) / 3.0);
            }
            return global::System.Math.Sqrt(((x[0] - y[0]) * (x[0] - y[0]) + (x[1] - y[1]) * (x[1] - y[1]) + (x[2] - y[2]) * (x[2] - y[2]) + (x[3] - y[3]) * (x[3] - y[3])) / 4.0);
        }
    }
}
