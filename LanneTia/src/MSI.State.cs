// MSI's shared state and helpers: the link buffers and port, the instrument state, the
// calibration outputs, the constants, the combining closures, the QuadPeak weight tables, the
// header error decoding and DATA.DAT.
using System;
using System.IO;
using System.IO.Ports;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace LanneTia
{
  public static partial class MSI
  {
    internal static byte[] data_xmt = new byte[256];
    internal static byte[] data_rcv = new byte[256];
    internal static byte[] header_xmt = new byte[8];
    internal static byte[] header_rcv = new byte[8];
    internal static SerialPort _serialPort = new SerialPort();

    // Radians per raw index; the 1050 points of type 3 with the paddle home then span 0.63 rad,
    // about 1090-2520 nm with k = 3000 and phi = 0.37, so they hold the NIR grid (1100-2498 nm); 1300 reach about 2740 nm.
    public const double SCALE = 6.0e-4;
    public const double NIR_START = 1100.0; // The first wavelength of the NIR grid.
    public const int EERAM_COMMAND_TIMEOUT = 3000; // The reply wait of the EERAM commands, in ms.
    public static int ProposeNewKAndPhiRevs = 16; // Revolutions of the ceramic and reference scans of ProposeNewKAndPhi.
    // Polystyrene reference peaks in nm; 1143.6 and 2305.4 lie in FindWavelengthOfNominal's wide-peak bands.
    public static double[] nirPolystyrenePeaks = new double[] { 1143.6, 1680.3, 2166.1, 2305.4 };
    public static double[] visDidymiumPeaks = new double[] { 573.0, 741.0, 879.0 }; // Didymium reference peaks in nm.
    // One name per instrument type 0 to 3.
    internal static string[] instrumentModels = new string[] { "NIR", "VIS", "VIS-NIR", "NIR with paddle" };

    public static int instrumentIdentifier;
    public static int instrumentType;
    public static string instrumentModel;
    public static int firmwareVersion;
    public static string serialNumber;
    public static int lampStatus;
    public static int drawerType;
    public static int drawerStatus;
    public static int paddlePosition;
    public static bool autoGain;
    public static int NIRGain = 1;
    public static int VISGain = 1;
    public static int transportCellFullness;
    internal static int transportCellType;
    public static int detectorType;
    public static saveRawDataType saveRawData;
    public static rawDataSmoothType rawDataSmooth;
    public static rawDataInterpolationType rawDataInterpolation;
    internal static int[] nirData = new int[0];
    internal static int[] visData = new int[0];
    internal static int darkBefore;
    internal static int darkAfter;
    internal static int darkVIS;
    internal static int timeFromFirstDarkToStartOfData;
    internal static int timeFromFirstDarkToEndOfData;
    internal static int timeFromFirstDarkToSecondDark;
    internal static FSharpList<string> instrumentErrors = FSharpList<string>.Empty;
    public static double[] aveVoltage;
    public static double[] maxVoltage;
    public static double[] minVoltage;
    public static bool inProposeNewKAndPhi;
    public static double nir_k;
    public static double nir_phi;
    public static double vis_k;
    public static double vis_phi;
    public static double nirProposed_k;
    public static double nirProposed_phi;
    public static double visProposed_k;
    public static double visProposed_phi;
    public static double nirCurrentRMSD;
    public static double nirProposedRMSD;
    public static double visCurrentRMSD;
    public static double visProposedRMSD;
    public static double[] nirCurrentPolystyrenePeaks;
    public static double[] nirProposedPolystyrenePeaks;
    public static double[] visCurrentDidymiumPeaks;
    public static double[] visProposedDidymiumPeaks;
    public static double[] polystyreneUnlinearized;
    public static double[] polystyreneLinearized;
    public static double[] didymiumUnlinearized;
    public static double[] didymiumLinearized;

    /// <summary>
    /// Fills instrumentErrors from the instrument error bits of a received header, each set bit
    /// named by its number.
    /// </summary>
    internal static void DecodeHeaderErrorByte(byte errorByte)
    {
      FSharpList<string> errors = FSharpList<string>.Empty;
      for (int bit = 7; bit >= 0; --bit)
      {
        if ((errorByte >> bit & 1) != 0)
          errors = FSharpList<string>.Cons("instrument error bit " + bit.ToString(), errors);
      }
      MSI.instrumentErrors = errors;
    }

    /// <summary>
    /// Corrects point i of length points for the dark: the point is taken at
    /// timeFromFirstDarkToStartOfData + span * i / (length - 1), and the dark drifts by dark
    /// (after minus before) from the first dark to the second.
    /// </summary>
    [Serializable]
    internal sealed class DarkCorrection : OptimizedClosures.FSharpFunc<int, int, double>
    {
      internal int darkBefore, timeFromFirstDarkToStartOfData, timeFromFirstDarkToSecondDark, dark, span, length;
      internal double invGain;

      internal DarkCorrection(int darkBefore, int timeFromFirstDarkToStartOfData, int timeFromFirstDarkToSecondDark, int dark, int span, int length, double invGain)
      {
        this.darkBefore = darkBefore;
        this.timeFromFirstDarkToStartOfData = timeFromFirstDarkToStartOfData;
        this.timeFromFirstDarkToSecondDark = timeFromFirstDarkToSecondDark;
        this.dark = dark;
        this.span = span;
        this.length = length;
        this.invGain = invGain;
      }

      public override double Invoke(int index, int value)
      {
        double time = (double) this.timeFromFirstDarkToStartOfData + (this.length > 1 ? (double) this.span * (double) index / (double) (this.length - 1) : 0.0);
        double pointDark = (double) this.darkBefore + (double) this.dark * time / (double) this.timeFromFirstDarkToSecondDark;
        return ((double) value - pointDark) * this.invGain;
      }
    }

    internal static double Absorbance(double reference, double measured)
    {
      return Math.Log10(reference / measured);
    }

    // The scans are combined as absorbance log10(reference / measured), the reference being the
    // mean of the ceramic scans taken; two ceramic scans alone give their mean, like a single scan.
    internal static readonly FSharpFunc<double, FSharpFunc<double, double>> meanOfScans = FuncConvert.FromFunc<double, double, double>((before, after) => (before + after) * 0.5);
    internal static readonly FSharpFunc<double, FSharpFunc<double, double>> absorbanceOfScan = FuncConvert.FromFunc<double, double, double>(Absorbance);
    internal static readonly FSharpFunc<double, FSharpFunc<double, FSharpFunc<double, double>>> absorbanceAgainstMeanOfScans = FuncConvert.FromFunc<double, double, double, double>((before, after, measured) => Absorbance((before + after) * 0.5, measured));

    /// <summary>
    /// Quadratic least-squares weights for QuadPeak over j = -n..n, n = 0 to 8: b1 = j with scale
    /// sum(j^2) for the slope, b2 = 3j^2 - n(n + 1) with scale sum(b2^2) / 6 for the curvature.
    /// </summary>
    internal static class QuadPeakWeights
    {
      static double[][] Weights(Func<int, int, double> weight)
      {
        double[][] table = new double[9][];
        for (int n = 0; n < table.Length; ++n)
        {
          table[n] = new double[2 * n + 1];
          for (int j = -n; j <= n; ++j)
            table[n][j + n] = weight(n, j);
        }
        return table;
      }

      static double[] Scales(double[][] table, double divisor)
      {
        double[] scales = new double[table.Length];
        for (int n = 0; n < table.Length; ++n)
        {
          foreach (double w in table[n])
            scales[n] += w * w / divisor;
        }
        return scales;
      }

      internal static readonly double[][] b1 = Weights((n, j) => (double) j);
      internal static readonly double[][] b2 = Weights((n, j) => (double) (3 * j * j - n * (n + 1)));
      internal static readonly double[] b1Scale = Scales(b1, 1.0);
      internal static readonly double[] b2Scale = Scales(b2, 6.0);
      internal static readonly double[] b1_0 = b1[0], b1_1 = b1[1], b1_2 = b1[2], b1_3 = b1[3], b1_4 = b1[4], b1_5 = b1[5], b1_6 = b1[6], b1_7 = b1[7], b1_8 = b1[8];
      internal static readonly double[] b2_0 = b2[0], b2_1 = b2[1], b2_2 = b2[2], b2_3 = b2[3], b2_4 = b2[4], b2_5 = b2[5], b2_6 = b2[6], b2_7 = b2[7], b2_8 = b2[8];
    }

    internal static long rawDataFilePosition;

    /// <summary>
    /// Writes the scan just taken to DATA.DAT as one record: NIR and VIS counts (each after its
    /// length), then darkBefore, darkAfter, darkVIS, the three timings and the two gains.
    /// CreateRawDataFile starts a new file and then turns into AppendRawDataFile, so the scans
    /// after it are added; AppendRawDataFile adds to its end.
    /// </summary>
    internal static void WriteRawDataRecord(Unit unitVar0)
    {
      FileMode mode = MSI.saveRawData == MSI.saveRawDataType.CreateRawDataFile ? FileMode.Create : FileMode.Append;
      MSI.saveRawData = MSI.saveRawDataType.AppendRawDataFile;
      using (BinaryWriter binaryWriter = new BinaryWriter(new FileStream("DATA.DAT", mode)))
      {
        binaryWriter.Write(MSI.nirData.Length);
        MSI.WriteInt32Array(binaryWriter, MSI.nirData);
        binaryWriter.Write(MSI.visData.Length);
        MSI.WriteInt32Array(binaryWriter, MSI.visData);
        MSI.WriteInt32Array(binaryWriter, new int[] { MSI.darkBefore, MSI.darkAfter, MSI.darkVIS, MSI.timeFromFirstDarkToStartOfData, MSI.timeFromFirstDarkToEndOfData, MSI.timeFromFirstDarkToSecondDark, MSI.NIRGain, MSI.VISGain });
      }
      MSI.rawDataFilePosition = 0L;
    }

    /// <summary>
    /// Reads the next record of DATA.DAT in place of a scan; after the last it starts again.
    /// </summary>
    internal static void ReadRawDataRecord(Unit unitVar0)
    {
      using (BinaryReader binaryReader = new BinaryReader(File.OpenRead("DATA.DAT")))
      {
        if (MSI.rawDataFilePosition >= binaryReader.BaseStream.Length)
          MSI.rawDataFilePosition = 0L;
        binaryReader.BaseStream.Position = MSI.rawDataFilePosition;
        MSI.nirData = MSI.ReadInt32Array(binaryReader, binaryReader.ReadInt32());
        MSI.visData = MSI.ReadInt32Array(binaryReader, binaryReader.ReadInt32());
        int[] values = MSI.ReadInt32Array(binaryReader, 8);
        MSI.darkBefore = values[0];
        MSI.darkAfter = values[1];
        MSI.darkVIS = values[2];
        MSI.timeFromFirstDarkToStartOfData = values[3];
        MSI.timeFromFirstDarkToEndOfData = values[4];
        MSI.timeFromFirstDarkToSecondDark = values[5];
        MSI.NIRGain = values[6];
        MSI.VISGain = values[7];
        MSI.rawDataFilePosition = binaryReader.BaseStream.Position;
      }
    }

    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed partial class rawDataInfo
    {
      public bool Equals(rawDataInfo obj)
      {
        return obj != null && this._nRawData == obj._nRawData && MSI.FieldsEqual(this, obj, null);
      }

      /// <summary>
      /// The wavelength of each raw point under k and phi.
      /// </summary>
      public double[] wavelengthsOfRawData
      {
        get { return ArrayModule.Initialize(this._nRawData, FuncConvert.FromFunc<int, double>(index => MSI.RawDataWavelength(this, index))); }
      }

      /// <summary>
      /// The fractional raw index of each requested wavelength under k and phi.
      /// </summary>
      public double[] RawDataIndicesOfRequestedWavelengths
      {
        get { return ArrayModule.Map(FuncConvert.FromFunc<double, double>(wave => MSI.IndexOfWavelength(this._k, this._phi, this.indexOffset, wave)), this.requestedWavelengths); }
      }
    }
  }
}
