using MathNet.Numerics;
using Microsoft.FSharp.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.FSharp.Collections;

namespace LanneTia
{
    /// <summary>
    /// Functions for performing calculations related to Measurement System I 
    /// </summary>
    public static partial class MSI
    {
        /// <summary>
        /// Refresh the linearization k and phi values to the values calculated by FindIndicesOfNominalAfterInterpolation.
        /// </summary>
        public static void MyRefreshKAndPhi(double[] nominals, rawDataInfo rawDataInfo, double[] rawData)
        {
            // Four-point smoothing shifts peak indices by 1.5 samples instead of 1.0. This mirrors
            // rawDataInfo.indexOffset, so the two only stay equal while both are edited together.
            double index_offset = (rawDataSmooth == rawDataSmoothType.FourPointSmooth) ? 1.5 : 1.0;// Smooth4 being used? Then adjust for smoothing
            // Find the raw data indices of the nominal peaks before interpolation.
            double[] indicesOfNominalsBeforeInterpolation = FindIndicesOfNominalsBeforeInterpolation(nominals, rawDataInfo.k, rawDataInfo.phi, index_offset, rawData);

            // Calculate and update new k and phi
            Tuple<double, double, double, double> original_k_and_phi_info = DoTheMath(indicesOfNominalsBeforeInterpolation, nominals, 0, 0);
            // DoTheMath returns k as Item1, phi as Item2, the phi delta as Item3 and the k delta
            // as Item4. The second call takes the deltas back in that phi-then-k order, matching
            // the zero starting deltas given above.
            double new_phi = original_k_and_phi_info.Item2;
            double new_k = original_k_and_phi_info.Item1;
            double last_delta_k = original_k_and_phi_info.Item4;
            double last_delta_phi = original_k_and_phi_info.Item3;
            // Create first RawDataInfo before interpolation.
            var updatedRawDataInfo1 = new rawDataInfo(rawDataInfo.nRawData, new_k, new_phi, rawDataInfo.firstRequestedWavelength, rawDataInfo.requestedWavelengthSpacing, rawDataInfo.nRequestedWavelengths);
            // The shared rawDataInterpolation setting picks the method, and any value other than
            // CubicSplines falls to linear interpolation. The first-pass k and phi map the raw
            // samples onto the requested wavelength grid.
            double[] interpolateRawData1 = (rawDataInterpolation == rawDataInterpolationType.CubicSplines) ?
                CubicSplinesInterpolateHelperFunction(updatedRawDataInfo1, rawData) :
                LinearInterpolateHelperFunction(updatedRawDataInfo1, rawData);
            // Peaks are located on the interpolated grid, described by its first wavelength and
            // spacing. The results are subtracted from and compared with the nominals directly, so
            // they share the nominals' units.
            double[] interpolatedIndicesOfNominalAfterInterpolation1 = FindWavelengthsOfNominalsAfterInterpolation(nominals, updatedRawDataInfo1.firstRequestedWavelength, updatedRawDataInfo1.requestedWavelengthSpacing, interpolateRawData1);
            // Residual per peak is nominal minus found, e.g. a nominal of 1000.00 found at 999.60
            // gives 0.40. F# Array.map2 throws if the two arrays differ in length, so one peak
            // must come back per nominal.
            double[] nominalsDifferences = ArrayModule.Map2(FuncConvert.FromFunc<double, double, double>((x, y) => x - y), nominals, interpolatedIndicesOfNominalAfterInterpolation1);
            // The second fit reuses the same pre-interpolation indices but takes the residuals in
            // place of the nominals, seeded with the first pass's deltas. The deltas this call
            // returns are not used.
            Tuple<double, double, double, double> new_k_and_phi_info = DoTheMath(indicesOfNominalsBeforeInterpolation, nominalsDifferences, last_delta_phi, last_delta_k);
            double new_phi_again = new_k_and_phi_info.Item2;
            double new_k_again = new_k_and_phi_info.Item1;
            // Create second RawDataInfo before interpolation.
            var updatedRawDataInfo2 = new rawDataInfo(rawDataInfo.nRawData, new_k_again, new_phi_again, rawDataInfo.firstRequestedWavelength, rawDataInfo.requestedWavelengthSpacing, rawDataInfo.nRequestedWavelengths);
            // Second interpolation with the refined k and phi; this spectrum is the one stored as
            // the linearized data.
            double[] interpolatedRawData2 = (rawDataInterpolation == rawDataInterpolationType.CubicSplines) ?
                CubicSplinesInterpolateHelperFunction(updatedRawDataInfo2, rawData) :
                LinearInterpolateHelperFunction(updatedRawDataInfo2, rawData);
            // Both rawDataInfo instances copy the first wavelength and spacing from the input, so
            // reading them from the first instance gives the same grid as the second.
            double[] interpolatedIndicesOfNominalAfterInterpolation2 = FindWavelengthsOfNominalsAfterInterpolation(nominals, updatedRawDataInfo1.firstRequestedWavelength, updatedRawDataInfo1.requestedWavelengthSpacing, interpolatedRawData2);

            // save recent raw and linearized data as appropriate for the instrument being used.
            if (nominals[0] < NIR_START) // a visible measurement measurement was just made
            {
                // save raw and recently linearized vis measurement data.
                didymiumUnlinearized = ArrayModule.Copy(rawData);
                // Reached when the first nominal is below NIR_START, which marks the scan as the
                // visible didymium one.
                didymiumLinearized = ArrayModule.Copy(interpolatedRawData2);
            }
            else
            {
                // save raw and recently linearized NIR measurement data.
                polystyreneUnlinearized = ArrayModule.Copy(rawData);
                polystyreneLinearized = ArrayModule.Copy(interpolatedRawData2);
            }

            // The current figure is the RMS difference after the first pass and the proposed one
            // after the second. Both are taken against the same nominals, so the log shows whether
            // the refinement moved the peaks closer.
            double currentRMSD = RmsDifference(nominals, interpolatedIndicesOfNominalAfterInterpolation1);
            double proposedRMSD = RmsDifference(nominals, interpolatedIndicesOfNominalAfterInterpolation2);

            // Only proposals are stored from here on. Nothing in this method replaces the k and
            // phi in the rawDataInfo passed in, which stays unchanged.
            if (nominals[0] > NIR_START)
            {
                // NIR proposal state: refined k and phi plus the first-pass and second-pass peak
                // positions and their RMS differences.
                nirProposed_k = new_k_again;
                nirProposed_phi = new_phi_again;
                nirCurrentPolystyrenePeaks = interpolatedIndicesOfNominalAfterInterpolation1;
                nirProposedPolystyrenePeaks = interpolatedIndicesOfNominalAfterInterpolation2;
                nirCurrentRMSD = currentRMSD;
                nirProposedRMSD = proposedRMSD;

                polystyreneUnlinearized = rawData;
                polystyreneLinearized = interpolatedRawData2;
                // The NIR log lines read four nominals and four found peaks, so NIR calls need at
                // least four nominals or the indexing throws. %9.2f pads each value to nine
                // characters with two decimals, e.g. 1680.5 prints as " 1680.50".
                LOG.LogEntry(FSharpFunc<double, double>.InvokeFast(PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, string>>>>, Unit, string, string, Tuple<double, double, double, double>>("Polystyrene nominals:          %9.2f%9.2f%9.2f%9.2f")), nominals[0], nominals[1], nominals[2], nominals[3]));
                // Current k and phi are the values passed in, while the "current" peaks logged
                // below come from the first-pass fit.
                LOG.LogEntry(FSharpFunc<double, double>.InvokeFast(PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<double, FSharpFunc<double, string>>, Unit, string, string, Tuple<double, double>>("Current k:  %f  current phi:  %f")), rawDataInfo.k, rawDataInfo.phi));
                LOG.LogEntry(FSharpFunc<double, double>.InvokeFast(PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<double, FSharpFunc<double, string>>, Unit, string, string, Tuple<double, double>>("Proposed k: %f  proposed phi: %f")), new_k_again, new_phi_again));
                LOG.LogEntry(FSharpFunc<double, double>.InvokeFast(PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, string>>>>>, Unit, string, string, Tuple<double, double, double, double, double>>("Peaks with current  k and phi: %9.2f%9.2f%9.2f%9.2f  RMSD: %f")), interpolatedIndicesOfNominalAfterInterpolation1[0], interpolatedIndicesOfNominalAfterInterpolation1[1], interpolatedIndicesOfNominalAfterInterpolation1[2], interpolatedIndicesOfNominalAfterInterpolation1[3], currentRMSD));
                LOG.LogEntry(FSharpFunc<double, double>.InvokeFast(PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, string>>>>>, Unit, string, string, Tuple<double, double, double, double, double>>("Peaks with proposed k and phi: %9.2f%9.2f%9.2f%9.2f  RMSD: %f")), interpolatedIndicesOfNominalAfterInterpolation2[0], interpolatedIndicesOfNominalAfterInterpolation2[1], interpolatedIndicesOfNominalAfterInterpolation2[2], interpolatedIndicesOfNominalAfterInterpolation2[3], proposedRMSD));
            }
            else
            {
                // Visible proposal state, filled the same way as the NIR fields but from the
                // didymium scan.
                visProposed_k = new_k_again;
                visProposed_phi = new_phi_again;
                visCurrentDidymiumPeaks = interpolatedIndicesOfNominalAfterInterpolation1;
                visProposedDidymiumPeaks = interpolatedIndicesOfNominalAfterInterpolation2;
                visCurrentRMSD = currentRMSD;
                visProposedRMSD = proposedRMSD;
                    
                didymiumUnlinearized = rawData;
                didymiumLinearized = interpolatedRawData2;

                // Didymium Log Entries.
                PrintfFormat<FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, string>>>, Unit, string, string, Tuple<double, double, double>> @fornumat = new PrintfFormat<FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, string>>>, Unit, string, string, Tuple<double, double, double>>("Didymium nominals:            %9.2f%9.2f%9.2f");
                // Didymium logging reads three nominals and three found peaks, so visible calls
                // need at least three of each.
                LOG.LogEntry(FSharpFunc<double, double>.InvokeFast(PrintfModule.PrintFormatToStringThen(@fornumat), nominals[0], nominals[1], nominals[2]));
                LOG.LogEntry(FSharpFunc<double, double>.InvokeFast(PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<double, FSharpFunc<double, string>>, Unit, string, string, Tuple<double, double>>("Current k:  %f  current phi:  %f")), rawDataInfo.k, rawDataInfo.phi));
                LOG.LogEntry(FSharpFunc<double, double>.InvokeFast(PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<double, FSharpFunc<double, string>>, Unit, string, string, Tuple<double, double>>("Proposed k: %f  proposed phi: %f")), new_k_again, new_phi_again));
                LOG.LogEntry(FSharpFunc<double, double>.InvokeFast(PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, string>>>>, Unit, string, string, Tuple<double, double, double, double>>("Peaks with current  k and phi: %9.2f%9.2f%9.2f  RMSD: %f")), interpolatedIndicesOfNominalAfterInterpolation1[0], interpolatedIndicesOfNominalAfterInterpolation1[1], interpolatedIndicesOfNominalAfterInterpolation1[2], currentRMSD));
                LOG.LogEntry(FSharpFunc<double, double>.InvokeFast(PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, string>>>>, Unit, string, string, Tuple<double, double, double, double>>("Peaks with proposed k and phi: %9.2f%9.2f%9.2f  RMSD: %f")), interpolatedIndicesOfNominalAfterInterpolation2[0], interpolatedIndicesOfNominalAfterInterpolation2[1], interpolatedIndicesOfNominalAfterInterpolation2[2], proposedRMSD));
            }


        }
        /// <summary>
        /// Runs a calibration scan for the configured instrumentType and refits k and phi from it
        /// through MyRefreshKAndPhi. Each scan takes ProposeNewKAndPhiRevs ceramic revolutions
        /// before the same number on the reference material, with no sample revolutions and no
        /// trailing ceramic revolutions.
        /// </summary>
        public static void ProposeNewKAndPhi()
        {
            // Callers can read this flag to tell a calibration scan apart from an ordinary
            // measurement. The finally block resets it, also when a scan or the refit throws.
            inProposeNewKAndPhi = true; 
            // Everything after the flag is set sits inside this try, so the flag cannot stay set
            // after a failure.
            try
            {
            LOG.LogEntry("Starting linearization (proposing new k and  phi)");
            double[] rawData;
            // Types 0 and 3 take the same NIR path, type 1 the visible path, and type 2 runs two
            // separate scans, one per reference.
            switch (instrumentType)
            {
                case 0: // NIR
                    rawData = GetSpectralDataFromInstrument(
                        nCeramicRevsBefore: ProposeNewKAndPhiRevs,
                        nSampleRevs: 0,
                        nPolystyreneRevs: ProposeNewKAndPhiRevs,
                        nDidymiumRevs: 0,
                        nCeramicRevsAfter: 0);
                    // The NIR refit uses the polystyrene nominal peaks and the NIR raw data
                    // description.
                    MyRefreshKAndPhi(nirPolystyrenePeaks, nirRawDataInfo, rawData);
                    break;
                case 1: // VIS
                    rawData = GetSpectralDataFromInstrument(
                        nCeramicRevsBefore: ProposeNewKAndPhiRevs,
                        nSampleRevs: 0,
                        nPolystyreneRevs: 0,
                        nDidymiumRevs: ProposeNewKAndPhiRevs,
                        nCeramicRevsAfter: 0);
                    // The visible refit uses extendedVisRawDataInfo together with the didymium
                    // nominal peaks.
                    MyRefreshKAndPhi(visDidymiumPeaks, extendedVisRawDataInfo, rawData);
                    break;
                case 2: // both
                    rawData = GetSpectralDataFromInstrument(
                        nCeramicRevsBefore: ProposeNewKAndPhiRevs,
                        nSampleRevs: 0,
                        nPolystyreneRevs: ProposeNewKAndPhiRevs,
                        nDidymiumRevs: 0,
                        nCeramicRevsAfter: 0);
                    // For the combined instrument the first 700 samples are dropped and the rest
                    // are refit as NIR data. F# Array.skip throws if the scan returns fewer than
                    // 700 samples.
                    double[] rawPolyData = ArrayModule.Skip(700, rawData);
                    MyRefreshKAndPhi(nirPolystyrenePeaks, nirRawDataInfo, rawPolyData);
                    // A second scan is needed because the first one measured polystyrene only, and
                    // the didymium peaks must come from a didymium scan.
                    rawData = GetSpectralDataFromInstrument(
                        nCeramicRevsBefore: ProposeNewKAndPhiRevs,
                        nSampleRevs: 0,
                        nPolystyreneRevs: 0,
                        nDidymiumRevs: ProposeNewKAndPhiRevs,
                        nCeramicRevsAfter: 0);
                    // The first 700 samples of the didymium scan are refit as visible data, and
                    // Array.take throws if fewer are returned.
                    double[] rawDidData = ArrayModule.Take(700, rawData);
                    MyRefreshKAndPhi(visDidymiumPeaks, extendedVisRawDataInfo, rawDidData);
                    break;
                // The dummy NIR type scans and refits exactly as type 0 does.
                case 3: // NIR dummy
                    rawData = GetSpectralDataFromInstrument(
                        nCeramicRevsBefore: ProposeNewKAndPhiRevs,
                        nSampleRevs: 0,
                        nPolystyreneRevs: ProposeNewKAndPhiRevs,
                        nDidymiumRevs: 0,
                        nCeramicRevsAfter: 0);
                    MyRefreshKAndPhi(nirPolystyrenePeaks, nirRawDataInfo, rawData);
                    break;
                default:
                    // Formats a message such as "Illegal instrument type 7" and raises it as an
                    // exception, so the break is never reached. The finally block still clears the
                    // flag.
                    PrintfModule.PrintFormatToStringThenFail(new PrintfFormat<
                            FSharpFunc<int, Unit>,
                            Unit,
                            string,
                            Unit,
                            int>("Illegal instrument type %d")).Invoke(instrumentType);
                    break;

            }
            }
            finally
            {
                inProposeNewKAndPhi = false;
            }
        }

        /// <summary>
        /// Describes raw data and the k and phi values used to linearize it onto requested wavelengths.
        /// </summary>
        [Serializable]
        public sealed partial class rawDataInfo : IEquatable<rawDataInfo>, IStructuralEquatable, IComparable<rawDataInfo>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Backing values are set only by the constructor in this code and exposed through
            /// getter-only properties. A changed k or phi therefore means a new instance, as
            /// MyRefreshKAndPhi builds one per pass.
            /// </summary>
            internal int _nRawData;
            internal double _k;
            internal double _phi;
            internal double _firstRequestedWavelength;
            internal double _requestedWavelengthSpacing;
            internal int _nRequestedWavelengths;

            /// <summary>
            /// The CompilationMapping indices 0 to 5 give the F# record field order. The
            /// constructor, CompareTo and Equals all follow that order.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public int nRawData
            {
                get { return _nRawData; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 1)]
            public double k
            {
                get { return _k; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 2)]
            public double phi
            {
                get { return _phi; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 3)]
            public double firstRequestedWavelength
            {
                get { return _firstRequestedWavelength; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 4)]
            public double requestedWavelengthSpacing
            {
                get { return _requestedWavelengthSpacing; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 5)]
            public int nRequestedWavelengths
            {
                get { return _nRequestedWavelengths; }
            }

            /// <summary>
            /// Stores the values as given, without range checks; a k of 0 makes
            /// requestedWavelengths empty.
            /// </summary>
            public rawDataInfo(int nRawData, double k, double phi, double firstRequestedWavelength, double requestedWavelengthSpacing, int nRequestedWavelengths)
            {
                _nRawData = nRawData;
                _k = k;
                _phi = phi;
                _firstRequestedWavelength = firstRequestedWavelength;
                _requestedWavelengthSpacing = requestedWavelengthSpacing;
                _nRequestedWavelengths = nRequestedWavelengths;
            }

            /// <summary>
            /// Renders the whole record with F# %+A structured formatting.
            /// </summary>
            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<rawDataInfo, string>, Unit, string, string, rawDataInfo>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Orders lexicographically over the six fields in constructor order, and the first
            /// differing field decides. A null argument sorts below this instance and gives 1.
            /// Integers use (a &gt; b) - (a &lt; b), which yields -1, 0 or 1 without the overflow a
            /// - b could hit: nRawData 700 against 512 gives 1 - 0 = 1.
            /// </summary>
            public int CompareTo(rawDataInfo obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                // The four double fields go through F# generic comparison with the default generic
                // comparer.
                IComparer comparer = LanguagePrimitives.GenericComparer;
                int result = (_nRawData > obj._nRawData ? 1 : 0) - (_nRawData < obj._nRawData ? 1 : 0);
                if (result != 0)
                {
                    return result;
                }
                result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comparer, _k, obj._k);
                if (result != 0)
                {
                    return result;
                }
                result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comparer, _phi, obj._phi);
                if (result != 0)
                {
                    return result;
                }
                result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comparer, _firstRequestedWavelength, obj._firstRequestedWavelength);
                if (result != 0)
                {
                    return result;
                }
                result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comparer, _requestedWavelengthSpacing, obj._requestedWavelengthSpacing);
                if (result != 0)
                {
                    return result;
                }
                return (_nRequestedWavelengths > obj._nRequestedWavelengths ? 1 : 0) - (_nRequestedWavelengths < obj._nRequestedWavelengths ? 1 : 0);
            }

            /// <summary>
            /// A null argument casts to null and returns 1, while an object of another type makes
            /// the cast throw InvalidCastException.
            /// </summary>
            public int CompareTo(object obj)
            {
                return CompareTo((rawDataInfo)obj);
            }

            /// <summary>
            /// Same order as CompareTo(rawDataInfo), but the supplied comparer handles the four
            /// double fields; the integers are still compared directly.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                rawDataInfo other = (rawDataInfo)obj;
                if (other == null)
                {
                    return 1;
                }
                int result = (_nRawData > other._nRawData ? 1 : 0) - (_nRawData < other._nRawData ? 1 : 0);
                if (result != 0)
                {
                    return result;
                }
                result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _k, other._k);
                if (result != 0)
                {
                    return result;
                }
                result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _phi, other._phi);
                if (result != 0)
                {
                    return result;
                }
                result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _firstRequestedWavelength, other._firstRequestedWavelength);
                if (result != 0)
                {
                    return result;
                }
                result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _requestedWavelengthSpacing, other._requestedWavelengthSpacing);
                if (result != 0)
                {
                    return result;
                }
                return (_nRequestedWavelengths > other._nRequestedWavelengths ? 1 : 0) - (_nRequestedWavelengths < other._nRequestedWavelengths ? 1 : 0);
            }

            /// <summary>
            /// Folds the fields from last to first, starting with nRequestedWavelengths and ending
            /// with nRawData. Each step adds the same constant to the field's hash plus the
            /// previous hash shifted left 6 and right 2, wrapping on overflow since C# arithmetic
            /// is unchecked by default. With nRequestedWavelengths 700 the first step gives
            /// -1640531527 + 700 = -1640530827.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                hash = -1640531527 + (_nRequestedWavelengths + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, _requestedWavelengthSpacing) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, _firstRequestedWavelength) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, _phi) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, _k) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (_nRawData + ((hash << 6) + (hash >> 2)));
                return hash;
            }

            /// <summary>
            /// Hashes the double fields with F#'s default generic equality comparer.
            /// </summary>
            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// The comparer is not consulted: all six fields are compared with ==, so the doubles
            /// must match exactly. A null argument gives false.
            /// </summary>
            public bool Equals(rawDataInfo obj, IEqualityComparer comp)
            {
                if (obj == null)
                {
                    return false;
                }
                return _nRawData == obj._nRawData
                    && _k == obj._k
                    && _phi == obj._phi
                    && _firstRequestedWavelength == obj._firstRequestedWavelength
                    && _requestedWavelengthSpacing == obj._requestedWavelengthSpacing
                    && _nRequestedWavelengths == obj._nRequestedWavelengths;
            }

            /// <summary>
            /// Anything that is not a rawDataInfo, including null, gives false rather than
            /// throwing, unlike CompareTo(object).
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                rawDataInfo other = obj as rawDataInfo;
                if (other != null)
                {
                    return Equals(other, comp);
                }
                return false;
            }

            /// <summary>
            /// Index offset caused by the smoothing applied to raw data.
            /// </summary>
            public double indexOffset
            {
                // Read from the shared rawDataSmooth setting, not from this instance, so every
                // instance reports the same offset at a given moment.
                get
                {
                    if (rawDataSmooth == rawDataSmoothType.FourPointSmooth)
                    {
                        return 1.5;
                    }
                    return 1.0;
                }
            }

            /// <summary>
            /// The wavelengths requested for linearization; empty when k is zero.
            /// </summary>
            public double[] requestedWavelengths
            {
                // A zero k yields an empty array. Otherwise every read builds a new array of
                // nRequestedWavelengths entries, entry i being RequestedWavelength(this, i) for i
                // from 0 to nRequestedWavelengths - 1.
                get
                {
                    if (_k == 0.0)
                    {
                        return Array.Empty<double>();
                    }
                    return ArrayModule.Initialize(_nRequestedWavelengths, FuncConvert.FromFunc<int, double>(index => RequestedWavelength(this, index)));
                }
            }
        }
    }
}
