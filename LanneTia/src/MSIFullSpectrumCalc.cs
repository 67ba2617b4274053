using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra;

namespace LanneTia {
public static partial class MSI {

    /// <summary>
    /// Default texts for the sample drawer error; entry 0 seeds sampleDrawerError, and
    /// SampleDrawerErrors exposes this same array, so any change to its entries is seen by every
    /// holder.
    /// </summary>
    static string[] _v_sde = new string[] 
        { "sample drawer is in standard position",
          "sample drawer is in sample position",
          "sample drawer is moving",
          "drawer type is *** on FMS1 and ***"};

    static string _v_sampleDrawerError = _v_sde[0];

    /// <summary>
    /// Plain get/set over the backing field; the setter takes any string, not only one from the
    /// table above.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static string sampleDrawerError
    {
        get { return _v_sampleDrawerError; }
        set { _v_sampleDrawerError = value; }
    }

    [CompilationMapping(SourceConstructFlags.Value)]
    internal static string[] SampleDrawerErrors => _v_sde;

    /// <summary>
    /// Default texts for the data acquisition error; entry 0 seeds dataAcquisitionError, and
    /// DataAcquisitionErrors hands out this same array rather than a copy.
    /// </summary>
    static string[] _v_dae = new string[] 
        { "expecting block a byte count of 4096",
          "expecting data acquisition but acquisition not started",
          "invalid data format",
          "invalid interface command",
          "time out waiting for blocks",
          "unable to start data acquisition",
          "time out waiting first data byte",
          "expected block response",
          "expected block data",
          "unable to verify block data",
          "unknown error"};

    static string _v_dataAcquisitionError = _v_dae[0];

    [CompilationMapping(SourceConstructFlags.Value)]
    public static string dataAcquisitionError
    {
        get { return _v_dataAcquisitionError; }
        set { _v_dataAcquisitionError = value; }
    }

    [CompilationMapping(SourceConstructFlags.Value)]
    internal static string[] DataAcquisitionErrors => _v_dae;

    /// <summary>
    /// Lexicographic compare of the three grid fields: the first nonzero result among
    /// firstRequestedWavelength, then requestedWavelengthSpacing, is returned at once, and
    /// nRequestedWavelengths decides only when both doubles tie.
    /// </summary>
    internal static int CompareWavelengthFields(rawDataInfo _this, rawDataInfo obj, Unit unitVar)
    {
        int num = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(LanguagePrimitives.GenericComparer, _this.firstRequestedWavelength, obj.firstRequestedWavelength);
        if (num < 0)
        {
            return num;
        }
        if (num > 0)
        {
            return num;
        }
        int num2 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(LanguagePrimitives.GenericComparer, _this.requestedWavelengthSpacing, obj.requestedWavelengthSpacing);
        if (num2 < 0)
        {
            return num2;
        }
        if (num2 > 0)
        {
            return num2;
        }
        // The integer count is compared with Operators.Compare, so it gives the final tie-break
        // once both double fields are equal.
        return Operators.Compare(_this.nRequestedWavelengths, obj.nRequestedWavelengths);
    }
    /// <summary>
    /// Fields are compared in the order k, phi, firstRequestedWavelength, requestedWavelengthSpacing
    /// and then nRequestedWavelengths. Any positive n passed in is returned before the fields are
    /// compared.
    /// </summary>
    internal static int CompareFields(rawDataInfo _this, rawDataInfo obj, int n, Unit unitVar)
    {
        if (n > 0)
        {
            return n;
        }
        // A zero or negative n falls through to here. k decides first, then phi, and only then the
        // grid fields through CompareWavelengthFields, which gives the full order k, phi, first
        // wavelength, spacing, count.
        int num2= LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(LanguagePrimitives.GenericComparer, _this.k, obj.k);
        if (num2 < 0)
        {
            return num2;
        }
        if (num2 > 0)
        {
            return num2;
        }
        int num4 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(LanguagePrimitives.GenericComparer, _this.phi, obj.phi);
        if (num4 < 0)
        {
            return num4;
        }
        if (num4 > 0)
        {
            return num4;
        }
        return CompareWavelengthFields(_this, obj, null);
    }
    /// <summary>
    /// Same order as CompareWavelengthFields, but the double fields use the supplied comparer,
    /// while the integer count still goes through Operators.Compare.
    /// </summary>
    internal static int CompareWavelengthFieldsWithComparer(IComparer comp, rawDataInfo _this,  rawDataInfo objTemp, Unit unitVar)
    {
        int num = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, _this.firstRequestedWavelength, objTemp.firstRequestedWavelength);
        if (num < 0)
        {
            return num;
        }
        if (num > 0)
        {
            return num;
        }
        int num2 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, _this.requestedWavelengthSpacing, objTemp.requestedWavelengthSpacing);
        if (num2 < 0)
        {
            return num2;
        }
        if (num2 > 0)
        {
            return num2;
        }
        return Operators.Compare(_this.nRequestedWavelengths, objTemp.nRequestedWavelengths);
    }
    internal static int CompareFieldsWithComparer(IComparer comp, rawDataInfo _this,  rawDataInfo objTemp, int n, Unit unitVar)
    {
        if (n > 0)
        {
            return n;
        }
        // k and phi are compared with the caller's comparer and short-circuit exactly as in
        // CompareFields.
        int num2 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, _this.k, objTemp.k);
        if (num2 < 0)
        {
            return num2;
        }
        if (num2 > 0)
        {
            return num2;
        }
        int num4 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, _this.phi, objTemp.phi);
        if (num4 < 0)
        {
            return num4;
        }
        if (num4 > 0)
        {
            return num4;
        }
        return CompareWavelengthFieldsWithComparer(comp, _this, objTemp, null);
    }
    /// <summary>
    /// Requested wavelengths are evenly spaced. For example, firstRequestedWavelength = 1100 with
    /// requestedWavelengthSpacing = 2 gives 1104 at i = 2.
    /// </summary>
    internal static double RequestedWavelength(rawDataInfo _this, int i)
    {
        // i is zero-based, so i = 0 gives firstRequestedWavelength itself.
        return _this.firstRequestedWavelength + (_this.requestedWavelengthSpacing * i);
    }
    /// <summary>
    /// The wavelength for a raw pixel is k * sin(phi + SCALE * (index + offset)). The offset
    /// is 1.5 under four-point smoothing because that average spans index-1 to index+2, which moves
    /// its centre half a pixel up from index.
    /// </summary>
    internal static double RawDataWavelength(rawDataInfo _this, int index)
    {
        double num2 = _this.k;
        double num3 = _this.phi;
        double num4 = MSI.SCALE;
        // rawDataSmooth is read on every call, so changing the global smoothing mode changes the
        // wavelengths reported for the same descriptor and index; with no smoothing or five-point
        // smoothing the offset is 1.0.
        return (num2 * Math.Sin(num3 + (num4 * (index + (MSI.rawDataSmooth == MSI.rawDataSmoothType.FourPointSmooth ? 1.5 : 1.0)))));
    }
    internal static bool FieldsEqual(rawDataInfo _this, rawDataInfo obj, Unit unitVar)
    {
        // Double.Equals treats NaN as equal to NaN, unlike ==, so two descriptors with NaN in the
        // same field still compare equal here.
        if ((_this.k.Equals(obj.k) && _this.phi.Equals(obj.phi)) && (_this.firstRequestedWavelength.Equals(obj.firstRequestedWavelength) && _this.requestedWavelengthSpacing.Equals(obj.requestedWavelengthSpacing)))
        {
            return (_this.nRequestedWavelengths == obj.nRequestedWavelengths);
        }
        return false;
    }

    /// <summary>
    /// The vis, nir, reduced and extended descriptors start with k = phi = 0 (no linearization until
    /// k and phi are uploaded), and any caller can replace them through the setters.
    /// </summary>
    // Grids: NIR 1100-2498 nm at 2 nm, starting at NIR_START; VIS 400-1099 nm
    // at 1 nm, the 700 points type 2 takes from it. Type 2 skips the first 700 NIR points, so it returns the VIS grid alone.
    static rawDataInfo _v_nirRawDataInfo = new rawDataInfo(1300, 0.0, 0.0, NIR_START, 2.0, 700);

    /// <summary>
    /// Read and written by callers as a whole value; InterpolateRawData receives descriptors as
    /// arguments, so replacing this one only affects callers that pass it in.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static rawDataInfo nirRawDataInfo
    {
        get { return _v_nirRawDataInfo; }
        set { _v_nirRawDataInfo = value; }
    }

    /// <summary>
    /// VIS descriptor with the same zero k and phi as the NIR one until it is replaced through
    /// visRawDataInfo.
    /// </summary>
    static rawDataInfo _v_visRawDataInfo = new rawDataInfo(700, 0.0, 0.0, 400.0, 1.0, 700);

    [CompilationMapping(SourceConstructFlags.Value)]
    public static rawDataInfo visRawDataInfo
    {
        get { return _v_visRawDataInfo; }
        set { _v_visRawDataInfo = value; }
    }

    static rawDataInfo _v_reduced_nirRawDataInfo = new rawDataInfo(1050, 0.0, 0.0, NIR_START, 2.0, 700); // 1050 points: type 3 with the paddle out

    [CompilationMapping(SourceConstructFlags.Value)]
    public static rawDataInfo reducedNirRawDataInfo
    {
        get { return _v_reduced_nirRawDataInfo; }
        set { _v_reduced_nirRawDataInfo = value; }
    }

    static rawDataInfo _v_extended_visRawDataInfo = new rawDataInfo(700, 0.0, 0.0, 400.0, 1.0, 700); // every VIS raw point at 1 nm: the 700 that type-2 interpolation takes

    [CompilationMapping(SourceConstructFlags.Value)]
    public static rawDataInfo extendedVisRawDataInfo
    {
        get { return _v_extended_visRawDataInfo; }
        set { _v_extended_visRawDataInfo = value; }
    }

    /// <summary>
    /// Indices 0 and the last two have no full window and are returned unsmoothed. For length 10,
    /// indices 0, 8 and 9 keep their raw values.
    /// </summary>
    internal static double FourPointSmoothValue(double[] rawData, int index)
    {
        if (index < 1 || index > rawData.Length - 3)
        {
            return rawData[index];
        }
        // Plain mean of four neighbours. For example, 2, 4, 6 and 8 around index give 5.
        return (rawData[index - 1] + rawData[index] + (rawData[index + 1] + rawData[index + 2])) * 0.25;
    }

    /// <summary>
    /// Builds a new array of the same length, so the input is never modified.
    /// </summary>
    public static double[] FourPointSmoothHelperFunction(double[] rawData)
    {
        int count = rawData.Length;

        double[] smoothed = new double[count];
        for (int index = 0; index < smoothed.Length; index++)
        {
            smoothed[index] = FourPointSmoothValue(rawData, index);
        }
        return smoothed;
    }

    /// <summary>
    /// For instrument type 2, the VIS and NIR halves are smoothed apart, so no window crosses the
    /// junction between the two detectors.
    /// </summary>
    public static double[] FourPointSmoothRawData(double[] rawData)
    {
        // Array.take throws when the input has fewer than 700 elements, so type 2 data must hold
        // at least the VIS block. The two smoothed halves are rejoined in their original order.
        return (instrumentType == 2) 
                ?  ArrayModule.Append<double>(MSI.FourPointSmoothHelperFunction(ArrayModule.Take(700, rawData)), 
                                MSI.FourPointSmoothHelperFunction(ArrayModule.Skip(700, rawData)))
                : MSI.FourPointSmoothHelperFunction(rawData);
    }

    /// <summary>
    /// Weights 1/8, 1/4, 1/4, 1/4, 1/8 sum to 1, so a flat signal is unchanged. Indices 0, 1 and
    /// the last two are returned as they are; for length 10 those are 0, 1, 8 and 9.
    /// </summary>
    internal static double FivePointSmoothValue(double[] rawData, int index)
    {
        if (index < 2 || index > rawData.Length - 3)
        {
            return rawData[index];
        }
        // Worked case: the values 0, 0, 8, 0, 0 centred on index give (0+0)*0.125 + (0+8+0)*0.25 =
        // 2.
        return (rawData[index - 2] + rawData[index + 2]) * 0.125 
               + (rawData[index - 1] + rawData[index] + rawData[index + 1]) * 0.25;
    }

    public static double[] FivePointSmoothHelperFunction(double[] rawData)
    {
        int count = rawData.Length;
        double[] smoothed = new double[count];
        for (int index = 0; index < smoothed.Length; index++)
        {
            smoothed[index] = FivePointSmoothValue(rawData, index);
        }
        return smoothed;     
    }

    public static double[] FivePointSmoothRawData(double[] rawData)
    {
        // Same split as the four-point version: for type 2 the first 700 points and the rest are
        // each smoothed on their own and then joined.
        return (instrumentType == 2) ?  ArrayModule.Append<double>(MSI.FivePointSmoothHelperFunction(ArrayModule.Take(700, rawData)), MSI.FivePointSmoothHelperFunction(ArrayModule.Skip(700, rawData))) : MSI.FivePointSmoothHelperFunction(rawData);
    }

    public static double[] SmoothRawData(double[] rawData)
    {
        if (rawDataSmooth == rawDataSmoothType.FourPointSmooth)
        {
            return FourPointSmoothRawData(rawData);
        }
        if (rawDataSmooth == rawDataSmoothType.FivePointSmooth)
        {
            return FivePointSmoothRawData(rawData);
        }
        // With neither smoothing mode set, the input array itself is returned, so later writes to
        // the result also change the caller's raw data.
        return rawData;
    }

    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static double[] LinearInterpolateHelperFunction(rawDataInfo rawDataInfo, double[] rawData)
    {
        // Each entry is a fractional raw-data index. Its integer part picks the left sample and
        // its fraction is the weight toward the next sample.
        double[] linearInterpolateIndices = rawDataInfo.RawDataIndicesOfRequestedWavelengths;

        // A null index table is rejected before any output array is allocated.
        if (linearInterpolateIndices == null)
        {
            throw new ArgumentNullException("array");
        }

        double[] resultArray = new double[linearInterpolateIndices.Length];

        for (int i = 0; i < resultArray.Length; i++)
        {
            // The (int) cast truncates, which equals floor for non-negative indices. For index
            // 10.25 with raw[10] = 4 and raw[11] = 8 the result is 4 + (8-4)*0.25 = 5. The index
            // plus one must be inside rawData, or the read throws.
            resultArray[i] = rawData[(int)linearInterpolateIndices[i]] + (rawData[(int)linearInterpolateIndices[i] + 1] - rawData[(int)linearInterpolateIndices[i]]) * ((linearInterpolateIndices[i] - (int)linearInterpolateIndices[i]));
        }


        return resultArray;
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static double[] LinearInterpolateRawData(rawDataInfo visRawDataInfo, rawDataInfo nirRawDataInfo, double[] rawData)
    {
        switch (instrumentType)
        {
            case 0:
                return MSI.LinearInterpolateHelperFunction(nirRawDataInfo, rawData);

            case 1:
                return MSI.LinearInterpolateHelperFunction(visRawDataInfo, rawData);

            case 2:
                // Both helpers run over the whole raw array. For type 2 the output is the first
                // 700 VIS results followed by the NIR results after their first 700, so its length
                // is min(700, VIS count) + (NIR count − 700).
                return ArrayModule.Append<double>(ArrayModule.Take(700, MSI.LinearInterpolateHelperFunction(visRawDataInfo, rawData)), ArrayModule.Skip(700, MSI.LinearInterpolateHelperFunction(nirRawDataInfo, rawData)));

            case 3:
                return MSI.LinearInterpolateHelperFunction(nirRawDataInfo, rawData);
        }
        // Formats the message and throws, so an instrument type outside 0–3 never reaches the
        // return with a value.
        return PrintfModule.PrintFormatToStringThenFail<FSharpFunc<int, double[]>, double[]>(new PrintfFormat<FSharpFunc<int, double[]>, Unit, string, double[], int>("Illegal instrument type %d")).Invoke(instrumentType);
    }

    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static double[] CubicSplinesInterpolateHelperFunction(rawDataInfo rawDataInfo, double[] rawData)
    {
        // A natural spline needs wavelengthsOfRawData to be strictly ascending and as long as
        // rawData; the spline passes through every raw point.
        CubicSpline spline = CubicSpline.InterpolateNaturalSorted(rawDataInfo.wavelengthsOfRawData,  rawData);

        double[] requestedWavelengths = rawDataInfo.requestedWavelengths;

        if (requestedWavelengths == null)
        {
            throw new ArgumentNullException("array");
        }

        double[] resultArray = new double[requestedWavelengths.Length];

        for (int i = 0; i < resultArray.Length; i++)
        {
            // The spline is built once per call and then evaluated at each requested wavelength in
            // order, so the output length equals requestedWavelengths.Length.
            resultArray[i] = spline.Interpolate(requestedWavelengths[i]); 
        }

        return resultArray;
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static double[] CubicSplinesInterpolateRawData(rawDataInfo visRawDataInfo, rawDataInfo nirRawDataInfo, double[] rawData)
    {
        switch (instrumentType)
        {
            case 0:
                return MSI.CubicSplinesInterpolateHelperFunction(nirRawDataInfo, rawData);

            case 1:
                return MSI.CubicSplinesInterpolateHelperFunction(visRawDataInfo, rawData);

            case 2:
                // Same type-2 stitching as the linear version: the first 700 VIS spline values,
                // then the NIR spline values after their first 700.
                return ArrayModule.Append<double>(ArrayModule.Take(700, MSI.CubicSplinesInterpolateHelperFunction(visRawDataInfo, rawData)), ArrayModule.Skip(700, MSI.CubicSplinesInterpolateHelperFunction(nirRawDataInfo, rawData)));

            case 3:
                return MSI.CubicSplinesInterpolateHelperFunction(nirRawDataInfo, rawData);
        }
        // Any instrument type outside 0–3 throws with the type in the message.
        return PrintfModule.PrintFormatToStringThenFail<FSharpFunc<int, double[]>, double[]>(new PrintfFormat<FSharpFunc<int, double[]>, Unit, string, double[], int>("Illegal instrument type %d")).Invoke(instrumentType);
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static double[] InterpolateRawData(rawDataInfo visRawDataInfo, rawDataInfo nirRawDataInfo, double[] rawData)
    {
        if (rawDataInterpolation == rawDataInterpolationType.Linear)
        {
            return MSI.LinearInterpolateRawData(visRawDataInfo, nirRawDataInfo, rawData);
        }
        if (rawDataInterpolation == rawDataInterpolationType.CubicSplines)
        {
            return MSI.CubicSplinesInterpolateRawData(visRawDataInfo, nirRawDataInfo, rawData);
        }
        // With no interpolation mode set, the raw array is returned as it is, so its length
        // follows the raw data, not the requested grid.
        return rawData;
    }

    /// <summary>
    /// Blocks the calling thread for msec milliseconds by waiting on the delay task.
    /// </summary>
    public static void Sleep(int msec)
    {
        Task.Delay(msec).Wait();
    }

    /// <summary>
    /// Every read and write below goes through this one shared port, so it must be open before any
    /// command is sent.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    internal static SerialPort port  
    {
        get { return MSI._serialPort; }
    }

    /// <summary>
    /// SerialPort.ReadByte blocks until a byte arrives or ReadTimeout expires, in which case it
    /// throws TimeoutException.
    /// </summary>
    internal static byte ReadByteFromSerialPort()
    {
        return (byte)port.ReadByte();
    }

    internal static void ReadBytesUntilComplete(byte[] buffer, int offsetSoFar, int countRemaining)
    {
        while (true)
        {
            // Read can return fewer bytes than asked for, so the loop advances offset and count by
            // what arrived. For count 256, a first read of 100 leaves 156 to fetch at offset 100.
            int num = MSI.port.Read(buffer, offsetSoFar, countRemaining);
            if (num >= countRemaining)
            {
                break;
            }
            countRemaining -= num;
            offsetSoFar += num;
        }
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    internal static void ReadBytesFromSerialPort(byte[] buffer, int offset, int count)
    {
        MSI.ReadBytesUntilComplete(buffer, offset, count);
    }

    /// <summary>
    /// Wraps the byte in a one-element array, because the port's Write takes a buffer, offset and
    /// count.
    /// </summary>
    internal static void WriteByteToSerialPort(byte byteToWrite)
    {
        byte[] buffer = new byte[] { byteToWrite };
        MSI.port.Write(buffer, 0, 1);
    }
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    internal static void WriteBytesToSerialPort(byte[] buffer, int offset, int count)
    {
        MSI.port.Write(buffer, offset, count);
    }


    /// <summary>
    /// Sums all 8 header bytes and then data[0..nData-1], with byte arithmetic wrapping modulo 256.
    /// For example, a header sum of 250 plus a data sum of 10 gives 4. nData = 0 adds no data
    /// bytes.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    internal static byte Checksum(byte[] header, byte[] data, int nData)
    {
        byte num = 0;
        for (int i = 0; i < 8; i++)
        {
            num = (byte)(num + header[i]);
        }
        int num3 = nData - 1;
        for (int j = 0; j <= num3; j++)
        {
            num = (byte)(num + data[j]);
        }
        return num;
    }

    /// <summary>
    /// Sends the first nData bytes of data_xmt with header_xmt as one framed message: byte 4, wait
    /// for 6, then byte 1, the 8-byte header, byte 2, the data and the checksum, then one reply
    /// byte.
    /// </summary>
    public static void SICXMT(int nData)
    {
        while (true)
        {
            // Stale bytes in both buffers are dropped before every attempt, so the reply byte read
            // next belongs to this attempt.
            MSI.port.DiscardInBuffer();
            MSI.port.DiscardOutBuffer();
            WriteByteToSerialPort(4);
            byte num2 = MSI.ReadByteFromSerialPort();
            if (num2 != 0x06)
            {
                // Any answer other than 6 restarts the whole exchange through a nested call; there
                // is no attempt limit.
                MSI.SICXMT(nData);
                return;
            }
            WriteByteToSerialPort(1);
            // The data length goes into header byte 4 as a byte, so nData = 256 is sent as 0,
            // which SICRCV reads back as 256.
            header_xmt[4] = (byte)nData;
            MSI.WriteBytesToSerialPort(MSI.header_xmt, 0, 8);
            WriteByteToSerialPort(2);

            MSI.WriteBytesToSerialPort(MSI.data_xmt, 0, nData);
            // The checksum is computed over the header after byte 4 has been set, so it matches
            // what was sent.
            byte num4 = MSI.Checksum(MSI.header_xmt, MSI.data_xmt, nData);
            WriteByteToSerialPort(num4);

            byte num5 = MSI.ReadByteFromSerialPort();

            // A reply of 0x15 repeats the full send through the outer loop. 6 ends the call, and
            // any other byte throws with the value in the message.
            if (num5 != 0x15)
            {
                if (num5 != 0x06)
                {
                   PrintfModule.PrintFormatToStringThenFail<FSharpFunc<byte, Unit>, Unit>(new PrintfFormat<FSharpFunc<byte, Unit>, Unit, string, Unit, byte>("Expected ACK (6) at end of SICXMT, got %d")).Invoke(num5);
                }
                return;
            }
        }
    }

    /// <summary>
    /// Waits for a framed message from the instrument into header_rcv and data_rcv, answering 6
    /// when the frame checks out and 0x15 otherwise.
    /// </summary>
    public static void SICRCV(int timeoutMSEC)
    {
        while (true)
        {
            // The timeout stays set on the shared port after the call, so later reads by other
            // methods use it as well.
            MSI.port.ReadTimeout = timeoutMSEC;
            byte num = MSI.ReadByteFromSerialPort();
            // The first byte must be 4. Anything else clears both buffers, answers 0x15 unless the
            // stray byte was 6, and starts waiting again through a nested call.
            if (num != 4)
            {
                MSI.port.DiscardInBuffer();
                MSI.port.DiscardOutBuffer();
                if (num != 6)
                {
                    WriteByteToSerialPort(0x15);
                }

                MSI.SICRCV(timeoutMSEC);
                return;
            }

                WriteByteToSerialPort(6);
                // This byte must be 1; it is checked together with the others after the whole
                // frame has been read.
                byte num2 = MSI.ReadByteFromSerialPort();

                MSI.ReadBytesFromSerialPort(MSI.header_rcv, 0, 8);
                // This byte must be 2; it sits between the header and the data.
                byte num3 = MSI.ReadByteFromSerialPort();

            int count;

            // Header byte 4 is the data length, with 0 meaning 256, so data_rcv must hold at least
            // 256 bytes.
            byte val = MSI.header_rcv[4];
            if (val != 0){
                        count = (int)val;
                    }
                    else{
                        count = 0x100;
                    }

            MSI.ReadBytesFromSerialPort(MSI.data_rcv, 0, count);
            byte num5 = MSI.ReadByteFromSerialPort();
                // The frame is accepted only if both marker bytes and the checksum over the header
                // and count data bytes all match. Otherwise the code answers 0x15 and loops to
                // wait for a resend.
                if (((num2 == 1) && (num3 == 2)) && (num5 == MSI.Checksum(MSI.header_rcv, MSI.data_rcv, count)))
                {

                   WriteByteToSerialPort(0x06);
                    return;
                }
                WriteByteToSerialPort(0x15);
        }
    }

    /// <summary>
    /// Sends command 0 and reads the reply. Identifier, instrument type, model and firmware are
    /// updated and logged only when they differ from the stored values.
    /// </summary>
    public static void GetInstrumentID()
    {
        // The command code goes in data byte 0, and header byte 0 is zeroed before the identifier
        // is known.
        data_xmt[0] = 0;
        MSI.header_xmt[0] = 0;
        MSI.SICXMT(1);
        // Waits up to 500 ms for the reply.
        MSI.SICRCV(0x1f4);
        // Header byte 0 now carries the reported identifier, and each later SICXMT sends it until
        // it is changed again.
        MSI.header_xmt[0] = MSI.data_rcv[0];
        if (data_rcv[0] != instrumentIdentifier)
        {
            instrumentIdentifier = MSI.data_rcv[0];
            LOG.LogEntry("Instrument identifier: " + MSI.instrumentIdentifier.ToString());
            int num = instrumentIdentifier;
            int num2;
            // Each instrument type has four identifiers mapped to it. Any other identifier throws
            // before instrumentType is assigned.
            switch (num)
            {
                case 15:
                case 19:
                case 0x18:
                case 0x1c:
                    num2 = 2;
                    break;

                case 16:
                case 20:
                case 0x19:
                case 0x1d:
                    num2 = 1;
                    break;

                case 17:
                case 21:
                case 0x1a:
                case 30:
                    num2 = 0;
                    break;

                case 18:
                case 22:
                case 0x1b:
                case 0x1f:
                    num2 = 3;
                    break;

                default:
                    num2 = PrintfModule.PrintFormatToStringThenFail<FSharpFunc<int, int>, int>(new PrintfFormat<FSharpFunc<int, int>, Unit, string, int, int>("Illegal instrument identifier %d")).Invoke(instrumentIdentifier);
                    break;
            }
            instrumentType = num2;
        }

        // The model is looked up by instrumentType, so the type must already be 0–3. object.Equals
        // also copes with a null current model.
        if (!(object.Equals(MSI.instrumentModels[MSI.instrumentType], MSI.instrumentModel)))
        {
            instrumentModel = MSI.instrumentModels[instrumentType];
            LOG.LogEntry("Instrument model: " + MSI.instrumentModel);
        }
        
        // Byte 2 of the same reply holds the firmware value.
        if (data_rcv[2] != firmwareVersion)
        {
            firmwareVersion = data_rcv[2];
            LOG.LogEntry("Firmware version: " + MSI.firmwareVersion.ToString());
        }
    }

    /// <summary>
    /// Sends command 1 and waits up to 5000 ms. Reply byte 1 is the lamp state, byte 2 the drawer
    /// type, byte 0 the drawer position, and byte 6 the paddle when present.
    /// </summary>
    public static void GetInstrumentStatus()
    {
        MSI.data_xmt[0] = 1;
        MSI.SICXMT(1);
        MSI.SICRCV(0x1388);
        if (data_rcv[1] != MSI.lampStatus)
        {
            lampStatus = MSI.data_rcv[1];
            LOG.LogEntry(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string>("Lamp Status: %s")).Invoke((lampStatus == 0) ? "Off" : "On"));
        }
        if (MSI.data_rcv[2] != MSI.drawerType)
        {
            MSI.drawerType = MSI.data_rcv[2];

            LOG.LogEntry(
                PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(
                    new PrintfFormat<FSharpFunc<string, string>, Unit, string, string>("Drawer Type: %s"))
                .Invoke(drawerType == 5 ? "Auto cup sampler" : 
                        drawerType == 6 ? "Sample transport" : drawerType.ToString())
                     );

        }
        // The drawer position is only taken for drawer types 0 and 5; for other types drawerStatus
        // keeps its old value.
        if ((MSI.drawerType == 0) && (MSI.data_rcv[0] != MSI.drawerStatus))
        {
            MSI.drawerStatus = MSI.data_rcv[0];
            LOG.LogEntry(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string>("Spinning cup drawer position: %s")).Invoke((drawerStatus == 0) ? "Spinning cup standard" : ((drawerStatus == 1) ? "Spinning cup sample" : "in between")));
        }
        if ((MSI.drawerType == 5) && (MSI.data_rcv[0] != MSI.drawerStatus))
        {
            MSI.drawerStatus = MSI.data_rcv[0];
            LOG.LogEntry(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string>("Auto sampler position: %s")).Invoke((drawerStatus == 0) ? "Auto cup standard" : ((drawerStatus == 1) ? "Auto cup sample" : "No sample")));
        }
        // Header byte 4 is the reply length, so byte 6 is only read when at least 7 data bytes
        // came back.
        if (MSI.header_rcv[4] >= 7)
        {
            if (MSI.data_rcv[6] != MSI.paddlePosition)
            {
                MSI.paddlePosition = MSI.data_rcv[6];
                LOG.LogEntry(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string>("Paddle Position: %s")).Invoke((paddlePosition == 0) ? "In light path" : "Home"));
            }
        }
        // Auto gain follows the reply length: 8 or more bytes set it, and a shorter reply clears
        // it. Only the change to true is logged.
        if (MSI.header_rcv[4] >= 8)
        {
            if (!MSI.autoGain)
            {
                MSI.autoGain = true;
                LOG.LogEntry("Auto gain: " + MSI.autoGain.ToString());
                return;
            }
        }
        else
        {
            MSI.autoGain = false;
        }
    }

    /// <summary>
    /// Sends command 2 with the new lamp state as a 2-byte payload, then reads the status back to
    /// confirm it.
    /// </summary>
    public static void LampMotor(int newState)
    {
        data_xmt[0] = 2;
        data_xmt[1] = (byte) newState;
        SICXMT(0x02);
        // The status is read only after EERAM_COMMAND_TIMEOUT milliseconds have passed.
        Task.Delay(EERAM_COMMAND_TIMEOUT).Wait();
        GetInstrumentStatus();
        // If the reported lamp state differs from the one requested, an exception is thrown; the
        // state is not sent again.
        if (lampStatus != newState)
        {
            throw new Exception("Incorrect lamp status");
        }
    }


    internal static bool IsDrawerAt(int view, Unit unitVar0)
    {
        switch (drawerType)
        {
            // Each check of drawer type 0 or 5 sends a fresh status command before reading
            // drawerStatus.
            case 0:
                GetInstrumentStatus();
                // The status is 0 for standard and 1 for sample, one below views 1 and 2.
                return (drawerStatus == view - 1);

            case 5:
                GetInstrumentStatus();
                // For drawer type 5, view 1 is always reported as reached, and view 2 fails only
                // when the status is 5.
                return ((view != 2) || (drawerStatus != 5));

            // Drawer types other than 0 and 5 are not queried and always count as in position.
            default:
                return true;
        }
    }



}
}
