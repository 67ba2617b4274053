/*
 * Drives an instrument by filling the shared data_xmt buffer, sending it with SICXMT, and reading
 * replies from header_rcv and data_rcv after SICRCV. AcquireSpectralData builds a 12-byte
 * acquisition command from drawer, instrument, detector and paddle state, checks the reply's error
 * bytes, and reads raw counts, darks and timings into shared fields, or takes them from a raw data
 * file instead. It may then write those fields back out as a raw record, and returns them as
 * doubles corrected for dark level and gain. Integer arrays come in blocks of 64 values per
 * receive, so reads must follow the order in which the values arrive. Other routines poll the
 * drawer view, move the calibration paddle with retries, purge cups, turn 75 diagnostic integers
 * into per-channel voltages, and read or write instrument EERAM; every exchange overwrites the
 * shared buffers, so a reply must be used before the next command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.FSharp;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace LanneTia
{
  public static partial class MSI
  {
    /// <summary>
    /// Polls the drawer view until IsDrawerAt reports it. There is a beep once more than a second is
    /// counted since the last accounted second. The method returns false once a full minute has
    /// elapsed and true as soon as the view is reached.
    /// </summary>
    internal static bool WaitForDrawerView(int view, DateTime start, int secondsSoFar)
    { 
      bool desiredView = true;
      // Each pass polls IsDrawerAt once with no pause between polls; desiredView stays true, so
      // the loop runs until the drawer reports the view or the minute check returns.
      while (MSI.IsDrawerAt(view, (Unit) null) != desiredView)
      {
        TimeSpan timeElapsed = DateTime.Now - start;
        // Seconds and Minutes are components of the TimeSpan, not totals; newSeconds is the change
        // in the seconds component since the last pass, e.g. secondsSoFar 3 and Seconds 5 give 2,
        // which beeps, while a change of 1 does not.
        int newSeconds = timeElapsed.Seconds - secondsSoFar;
        if (newSeconds > 1)
          global::System.Media.SystemSounds.Beep.Play();
        if (timeElapsed.Minutes >= 1) 
          return false;
        // Every change, including 0 and 1, is added, so the next pass compares only against this
        // one.
        secondsSoFar += newSeconds;
      }
      return true;
    }
    public static bool CheckDrawerPosition(int view)
    {
      // The wait clock starts at the moment of the call, with zero seconds counted.
      DateTime start = DateTime.Now;
      return MSI.WaitForDrawerView(view, start, 0);
    }
    [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] {1, 1, 1})]
    public static double[] CorrectForSingleDarkAndGainTimesNrev(int[] segment, int dark, int gainTimesNrev)
    {
      // The reciprocal is taken once and multiplied per element; with gainTimesNrev 0 it is
      // infinity, so results become infinite, or NaN where a value equals dark. Example: value
      // 1100, dark 100, gainTimesNrev 4 gives (1100 - 100) * 0.25 = 250.
      double num1 = 1.0 / (double) gainTimesNrev;
      // A null segment throws ArgumentNullException named "array"; an empty one gives an empty
      // result.
      if (segment == null)
        throw new ArgumentNullException("array");
      double[] numArray1 = new double[segment.Length];
      for (int index = 0; index < numArray1.Length; ++index)
        numArray1[index] = (double) (segment[index] - dark) * num1;
      return numArray1;
    }
    [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] {1, 1, 1, 1, 1, 1, 1})]
    public static double[] CorrectForTwoDarksAndGainTimesNrev(int[] segment, int darkBefore, int darkAfter, int timeFromFirstDarkToStartOfData, int timeFromFirstDarkToEndOfData, int timeFromFirstDarkToSecondDark, int gainTimesNrev)
    {
      // dark is the change between the two dark readings and num the time span the data covers;
      // both go, with the start offset, the dark-to-dark time, the length and the gain reciprocal,
      // into MSI.DarkCorrection.
      int dark = darkAfter - darkBefore;
      int num = timeFromFirstDarkToEndOfData - timeFromFirstDarkToStartOfData;
      int length = segment.Length;
      // MapIndexed calls the DarkCorrection function with each element's index and value, so the
      // result has the same length as segment.
      return ArrayModule.MapIndexed<int, double>((FSharpFunc<int, FSharpFunc<int, double>>) new MSI.DarkCorrection(darkBefore, timeFromFirstDarkToStartOfData, timeFromFirstDarkToSecondDark, dark, num, length, 1.0 / (double) gainTimesNrev), segment);
    }
    internal static int[] ReadInt32Array(global::System.IO.BinaryReader binaryReader, int ntpts)
    {
      // A negative count throws ArgumentException for "count"; zero returns an empty array without
      // reading.
      if (ntpts < 0)
      {
        string message = string.Format("{0}\n{1} = {2}", (object) LanguagePrimitives.ErrorStrings.InputMustBeNonNegativeString, (object) "count", (object) ntpts);
        throw new ArgumentException(message, "count");
      }
      int[] numArray = new int[ntpts];
      // ReadInt32 reads four little-endian bytes per value and throws EndOfStreamException if the
      // stream ends early.
      for (int index = 0; index < numArray.Length; ++index)
        numArray[index] = binaryReader.ReadInt32();
      return numArray;
    }
    internal static int ReceiveInt32(Unit unitVar0)
    {
      // Every call does a fresh receive and uses only the first four bytes of data_rcv, unlike
      // ReceiveBlockedInt32, which shares one receive among 64 values.
      LanneTia.MSI.SICRCV(500);
      return BitConverter.ToInt32(LanneTia.MSI.data_rcv, 0);
    }
    internal static int ReceiveBlockedInt32(int i)
    {
      // A new block is received only when i is a multiple of 64, so callers must pass consecutive
      // indices starting at such a multiple, as ReceiveInt32Array does from 0; i = 70 reads bytes
      // 24 to 27 of the block received at i = 64.
      if (i % 64 == 0)
        LanneTia.MSI.SICRCV(500);
      return BitConverter.ToInt32(LanneTia.MSI.data_rcv, i % 64 * 4);
    }
    internal static int[] ReceiveInt32Array(int n)
    { 
      if (n < 0)
      {
        string message = string.Format("{0}\n{1} = {2}", (object) LanguagePrimitives.ErrorStrings.InputMustBeNonNegativeString, (object) "count", (object) n);
        throw new ArgumentException(message, "count");
      }
      int[] numArray1 = new int[n];
      // For n = 1300, indices 0 to 1279 use 20 full blocks and 1280 to 1299 the first 20 values of
      // a 21st.
      for (int index = 0; index < numArray1.Length; ++index)
        numArray1[index] = LanneTia.MSI.ReceiveBlockedInt32(index);
      return numArray1;
    }
    internal static int DecodeGain(short rawGain)
    {
      int[] numArray = new int[4]
      {
        1,
        10,
        100,
        1000
      };
      
      // The mask -24577 equals ~0x6000, clearing bits 13 and 14, which the next line reads as a 0
      // to 3 index into the multipliers. Example: rawGain 16389 (0x4005) gives 5 and index 2, so
      // the gain is 5 * 100 = 500.
      int num1 = (int) rawGain & -24577;
      
      int num2 = (int) (short) ((int) rawGain >> 13) & 3;
      return num1 * numArray[num2];
    }
    internal static void WriteInt32Array(global::System.IO.BinaryWriter binaryWriter, int[] values)
    { 
      if (values == null)
        throw new ArgumentNullException("array");
      // Each value is written as four little-endian bytes with no leading count, so a reader must
      // be given the count, as ReadInt32Array is.
      for (int index = 0; index < values.Length; ++index)
        binaryWriter.Write(values[index]);
    }
    [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] {1, 1})]
    public static double[] AcquireSpectralData(int nrev, int view)
    {
      FSharpFunc<int, FSharpFunc<string, string>> logEntry = PrintfModule.PrintFormatToStringThen<FSharpFunc<int, FSharpFunc<string, string>>>((PrintfFormat<FSharpFunc<int, FSharpFunc<string, string>>, Unit, string, string, Tuple<int, string>>) new PrintfFormat<FSharpFunc<int, FSharpFunc<string, string>>, Unit, string, string, Tuple<int, string>>("Acquiring spectra data with %d revs of view %s"));
      int num1 = nrev;
      string str;
      // The log calls view 2 "Sample" and every other view "Standard".
      if (view == 2)
        str = "Sample";
      else
        str = "Standard";
      LOG.LogEntry(FSharpFunc<int, string>.InvokeFast<string>((FSharpFunc<int, FSharpFunc<string, string>>) logEntry, num1, str));
      // When a raw data file is in use and exists, no instrument exchange happens. The corrections
      // below then work on whatever ReadRawDataRecord leaves in the shared arrays.
      if (MSI.saveRawData == MSI.saveRawDataType.UseRawDataFile && File.Exists("DATA.DAT"))
      {
        MSI.ReadRawDataRecord((Unit) null);
      }
      else
      {
        // Byte 0 holds command value 3; byte 1 is nrev truncated to a byte, so values above 255
        // wrap.
        MSI.data_xmt[0] = (byte) 3;
        MSI.data_xmt[1] = (byte) nrev;
        MSI.data_xmt[2] = (byte) MSI.instrumentType;
        byte[] numArray1 = MSI.data_xmt;
        int index1 = 3;
        int num2;
        // Byte 3 is 1 only for drawer type 0.
        if (MSI.drawerType == 0)
          num2 = 1;
        else
          num2 = 0;
        byte num3 = (byte) num2;
        numArray1[index1] = num3;
        byte[] numArray2 = MSI.data_xmt;
        int index2 = 4;
        int num4;
        // Byte 4 carries view only for drawer types 0, 5 and 6, and 0 for all others.
        if (MSI.drawerType != 0 && MSI.drawerType != 6 && MSI.drawerType != 5)
          num4 = 0;
        else
          num4 = view;
        byte num5 = (byte) num4;
        numArray2[index2] = num5;
        MSI.data_xmt[5] = (byte) 5;
        MSI.data_xmt[6] = (byte) 3;
        MSI.data_xmt[7] = (byte) MSI.detectorType;
        byte[] numArray3 = MSI.data_xmt;
        int index3 = 8;
        byte num6;
        // Byte 8: type 0 sends 1 for view 2, type 5 sends 2 for view 2, other views send 0; type 6
        // ignores view and sends 1 when transportCellFullness is 0, else 2, recording the matching
        // transportCellType that byte 9 then reads; any other type sends 0.
        switch (MSI.drawerType)
        {
        case 0:
          if (view == 2)
            num6 = (byte) 1;
          else
            num6 = (byte) 0;
          break;
        default:
          switch (MSI.drawerType - 5)
          {
            case 0:
              if (view == 2)
                num6 = (byte) 2;
              else
                num6 = (byte) 0;
              break;
            case 1:
              if (MSI.transportCellFullness == 0)
              {
                MSI.transportCellType = 0;
                num6 = (byte) 1;
              }
              else
              {
                MSI.transportCellType = 1;
                num6 = (byte) 2;
              }
              break;
            default:
              num6 = (byte) 0;
              break;
          }
          break;
        }
        numArray3[index3] = num6;
        byte[] numArray4 = MSI.data_xmt;
        int index4 = 9;
        byte num7;
        // The instrumentType/paddle test comes first, so it wins over the transport cell
        // fullness.
        if (MSI.instrumentType == 3 && MSI.paddlePosition == 0)
          num7 = (byte) 165;
        else if (MSI.drawerType == 6 && MSI.transportCellType == 1)
          num7 = (byte) MSI.transportCellFullness;
        else
          num7 = (byte) 1;
        numArray4[index4] = num7;
        MSI.data_xmt[10] = (byte) 0;
        MSI.data_xmt[11] = (byte) 0;
        // The count passed to SICXMT matches the 12 data_xmt bytes filled above.
        MSI.SICXMT(12);
        // The receive argument grows with nrev, e.g. nrev 4 gives 25000 + 16000 = 41000.
        MSI.SICRCV(25000 + 2000 * nrev * 2);
        // Reply checks run in order and each throws: header byte 5, header byte 6 decoded into
        // instrumentErrors, data byte 0, then data byte 1; no data is read if any is set.
        if ((int) MSI.header_rcv[5] > 0)
          PrintfModule.PrintFormatToStringThenFail<FSharpFunc<byte, Unit>, Unit>((PrintfFormat<FSharpFunc<byte, Unit>, Unit, string, Unit, byte>) new PrintfFormat<FSharpFunc<byte, Unit>, Unit, string, Unit, byte>("SIC error byte is %d")).Invoke(MSI.header_rcv[5]);
        if ((int) MSI.header_rcv[6] > 0)
        {
          MSI.DecodeHeaderErrorByte(MSI.header_rcv[6]);
          string message = StringModule.Concat("\n", (IEnumerable<string>) MSI.instrumentErrors);
          throw new Exception(message);
        }
        if ((int) MSI.data_rcv[0] > 0)
        {
          // Data byte 0 is a 1-based index, so 1 selects entry 0; the text is kept in
          // dataAcquisitionError before the throw.
          MSI.dataAcquisitionError = MSI.DataAcquisitionErrors[(int) (byte) ((uint) MSI.data_rcv[0] - 1U)];
          string message = MSI.dataAcquisitionError;
          throw new Exception(message);
        }
        if ((int) MSI.data_rcv[1] > 0)
        {
          string[] sampleDrawerErrors = MSI.SampleDrawerErrors;
          int index5;
          // 0xFF maps to entry 9; other codes are offset by 129, so 129 selects entry 0 and 130
          // entry 1.
          if ((int) MSI.data_rcv[1] == 0xFF)
            index5 = 9;
          else
            index5 = (int) (byte) ((uint) MSI.data_rcv[1] - 129U);
          MSI.sampleDrawerError = sampleDrawerErrors[index5];
          string message = MSI.sampleDrawerError;
          throw new Exception(message);
        }
        int num8 = MSI.ReceiveInt32((Unit) null);
        int num9 = MSI.ReceiveInt32((Unit) null);
        int num10 = MSI.ReceiveInt32((Unit) null);
        // The read order differs by instrument type and must match the order the values arrive;
        // each single ReceiveInt32 takes a whole receive. Darks are divided by 128 with integer
        // truncation, e.g. 1000 / 128 = 7.
        switch (MSI.instrumentType)
        {
        case 0:
          MSI.nirData = MSI.ReceiveInt32Array(1300);
          MSI.darkAfter = MSI.ReceiveInt32((Unit) null) / 128;
          MSI.darkBefore = MSI.ReceiveInt32((Unit) null) / 128;
          break;
        case 1:
          MSI.visData = MSI.ReceiveInt32Array(700);
          MSI.darkAfter = MSI.ReceiveInt32((Unit) null) / 128;
          MSI.darkBefore = MSI.ReceiveInt32((Unit) null) / 128;
          break;
        case 2:
          // Type 2 reads both spectra: darkBefore precedes the NIR data, and darkVIS precedes the
          // VIS data.
          MSI.darkBefore = MSI.ReceiveInt32((Unit) null) / 128;
          MSI.nirData = MSI.ReceiveInt32Array(1300);
          MSI.darkAfter = MSI.ReceiveInt32((Unit) null) / 128;
          MSI.darkVIS = MSI.ReceiveInt32((Unit) null) / 128;
          MSI.visData = MSI.ReceiveInt32Array(700);
          break;
        case 3:
          int n;
          // With the paddle at position 0 a full 1300-point NIR scan is read, otherwise 1050
          // points.
          if (MSI.paddlePosition == 0)
            n = 1300;
          else
            n = 1050;
          MSI.nirData = MSI.ReceiveInt32Array(n);
          MSI.darkAfter = MSI.ReceiveInt32((Unit) null) / 128;
          MSI.darkBefore = MSI.ReceiveInt32((Unit) null) / 128;
          break;
        default:
          PrintfModule.PrintFormatToStringThenFail<FSharpFunc<int, Unit>, Unit>((PrintfFormat<FSharpFunc<int, Unit>, Unit, string, Unit, int>) new PrintfFormat<FSharpFunc<int, Unit>, Unit, string, Unit, int>("Illegal scan range: %d")).Invoke(MSI.instrumentType);
          break;
        }
        // The first point of a 1300-point NIR array is replaced by a linear extrapolation from
        // points 1 and 2, e.g. 100 and 110 give 90.
        if (MSI.nirData.Length == 1300)
          MSI.nirData[0] = MSI.nirData[1] - MSI.nirData[2] + MSI.nirData[1];
        // The three timing values come in one further block, at byte offsets 0, 4 and 8.
        MSI.SICRCV(500);
        MSI.timeFromFirstDarkToStartOfData = BitConverter.ToInt32(MSI.data_rcv, 0);
        MSI.timeFromFirstDarkToEndOfData = BitConverter.ToInt32(MSI.data_rcv, 4);
        MSI.timeFromFirstDarkToSecondDark = BitConverter.ToInt32(MSI.data_rcv, 8);
        if (MSI.autoGain)
        {
          // With autoGain, the gains are decoded from the 16-bit values at bytes 4 and 6 of that
          // same block.
          MSI.NIRGain = MSI.DecodeGain(BitConverter.ToInt16(MSI.data_rcv, 4));
          MSI.VISGain = MSI.DecodeGain(BitConverter.ToInt16(MSI.data_rcv, 6));
          if (MSI.NIRGain != 1)
            LOG.LogEntry(PrintfModule.PrintFormatToStringThen<FSharpFunc<int, string>>((PrintfFormat<FSharpFunc<int, string>, Unit, string, string, int>) new PrintfFormat<FSharpFunc<int, string>, Unit, string, string, int>("NIR gain is %d")).Invoke(MSI.NIRGain));
        }
      }
      // This runs after either branch, so the record holds the shared arrays as they stand;
      // UseRawDataFile mode writes nothing.
      if (MSI.saveRawData == MSI.saveRawDataType.CreateRawDataFile || MSI.saveRawData == MSI.saveRawDataType.AppendRawDataFile)
        MSI.WriteRawDataRecord((Unit) null);
      // Each spectrum is scaled by its own gain times nrev.
      switch (MSI.instrumentType)
      {
        case 0:
          return MSI.CorrectForTwoDarksAndGainTimesNrev(MSI.nirData, MSI.darkBefore, MSI.darkAfter, MSI.timeFromFirstDarkToStartOfData, MSI.timeFromFirstDarkToEndOfData, MSI.timeFromFirstDarkToSecondDark, MSI.NIRGain * nrev);
        case 1:
          return MSI.CorrectForTwoDarksAndGainTimesNrev(MSI.visData, MSI.darkBefore, MSI.darkAfter, MSI.timeFromFirstDarkToStartOfData, MSI.timeFromFirstDarkToEndOfData, MSI.timeFromFirstDarkToSecondDark, MSI.VISGain * nrev);
        case 2:
          // Type 2 returns the reversed VIS data, corrected with darkVIS alone, followed by the
          // NIR data, 700 + 1300 = 2000 values in all.
          return ArrayModule.Append<double>(MSI.CorrectForSingleDarkAndGainTimesNrev(ArrayModule.Reverse<int>(MSI.visData), MSI.darkVIS, MSI.VISGain * nrev), MSI.CorrectForTwoDarksAndGainTimesNrev(MSI.nirData, MSI.darkBefore, MSI.darkAfter, MSI.timeFromFirstDarkToStartOfData, MSI.timeFromFirstDarkToEndOfData, MSI.timeFromFirstDarkToSecondDark, MSI.NIRGain * nrev));
        case 3:
          return MSI.CorrectForTwoDarksAndGainTimesNrev(MSI.nirData, MSI.darkBefore, MSI.darkAfter, MSI.timeFromFirstDarkToStartOfData, MSI.timeFromFirstDarkToEndOfData, MSI.timeFromFirstDarkToSecondDark, MSI.NIRGain * nrev);
        default:
          // PrintFormatToStringThenFail throws, so nothing is returned for an unknown type.
          return PrintfModule.PrintFormatToStringThenFail<FSharpFunc<int, double[]>, double[]>((PrintfFormat<FSharpFunc<int, double[]>, Unit, string, double[], int>) new PrintfFormat<FSharpFunc<int, double[]>, Unit, string, double[], int>("Illegal instrument type %d")).Invoke(MSI.instrumentType);
      }
    }
    public static void ControlAutoCupSampler(int nPurge)
    {
      LOG.LogEntry(PrintfModule.PrintFormatToStringThen<FSharpFunc<int, string>>((PrintfFormat<FSharpFunc<int, string>, Unit, string, string, int>) new PrintfFormat<FSharpFunc<int, string>, Unit, string, string, int>("Purging %d cups from the auto-cup sampler")).Invoke(nPurge));
      // Byte 1 is the cup count truncated to a byte; the write timeout is raised to 1000 for this
      // send and then set to 500, not to its earlier value.
      MSI.data_xmt[0] = (byte) 10;
      MSI.data_xmt[1] = (byte) nPurge;
      MSI.port.WriteTimeout = 1000;
      MSI.SICXMT(2);
      MSI.port.WriteTimeout = 500;
    }
    internal static void MovePaddle(int position, int nTries)
    { 
      // The command bytes (13 and the position) are set again on every try, because the status
      // read overwrites them. The loop stops after 10 tries and throws.
      while (true)
      {
        // Tries count up from the value passed in; MoveCalibrationPaddle starts at 0, giving at
        // most 10 sends.
        if (nTries == 10)
          throw new Exception("Cannot move paddle");
        MSI.data_xmt[0] = (byte) 13;
        MSI.data_xmt[1] = (byte) position;
        // Timeouts go to 5000 around the send and the status read, then back to 500.
        MSI.port.WriteTimeout = 5000;
        MSI.SICXMT(2);
        MSI.port.WriteTimeout = 500;
        MSI.port.ReadTimeout = 5000;
        MSI.GetInstrumentStatus();
        MSI.port.ReadTimeout = 500;
        int num1;
        // After GetInstrumentStatus, a move to 0 succeeds when paddlePosition reads 4 and a
        // positive position when it reads 0; a negative position never succeeds and ends in the
        // exception.
        if (position == 0 && MSI.paddlePosition == 4)
          num1 = 1;
        else if (position > 0)
          num1 = MSI.paddlePosition == 0 ? 1 : 0;
        else
          num1 = 0;
        if (num1 != 0)
        {
          break;
        }
        else
        {
          // Waits 500 ms before the next try, blocking the calling thread.
          global::System.Threading.Tasks.Task.Delay(500).Wait();
          nTries = nTries + 1;
        }
      }
    }
    public static void MoveCalibrationPaddle(int position)
    {
      FSharpFunc<string, string> logEntry = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>((PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>) new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Moving calibration paddle to position %s"));
      string name;
      // Position 1 is logged as Polystyrene, 2 as Didymium and any other value as Home; the value
      // itself is sent unchanged.
      switch (position - 1)
      {
        case 0:
          name = "Polystyrene";
          break;
        case 1:
          name = "Didymium";
          break;
        default:
          name = "Home";
          break;
      }
      LOG.LogEntry(logEntry.Invoke(name));
      MSI.data_xmt[0] = (byte) 13;
      MSI.data_xmt[1] = (byte) position;
      // MovePaddle writes the same two bytes itself on each try.
      MSI.MovePaddle(position, 0);
    }
    internal static int ReceiveDiagnosticValue(int nrev, int i)
    {
      // As in ReceiveBlockedInt32, a new block arrives at each multiple of 64, here with nrev *
      // 1000 passed to SICRCV, and byte 0 of each block is printed to the console.
      if (i % 64 == 0)
      {
        MSI.SICRCV(nrev * 1000);
        PrintfFormat<FSharpFunc<byte, Unit>, global::System.IO.TextWriter, Unit, Unit, byte> format = new PrintfFormat<FSharpFunc<byte, Unit>, global::System.IO.TextWriter, Unit, Unit, byte>("error code: %d");
        PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<byte, Unit>>(global::System.Console.Out, format).Invoke(MSI.data_rcv[0]);
      }
      return BitConverter.ToInt32(MSI.data_rcv, i % 64 * 4);
    }
    internal static double AverageVoltage(int nrev, double[] scale_factor, int[] raw_data, int i)
    { 
      // raw_data holds three values per channel i, at 3i, 3i+1 and 3i+2, and only the first is
      // divided by nrev; e.g. i = 2 reads raw_data[6], [7] and [8] in the three voltage methods.
      return (double) raw_data[i * 3] * scale_factor[i] * 9.1554131e-05 / (double) nrev;
    }
    internal static double MaximumVoltage(double[] scale_factor, int[] raw_data, int i)
    { 
      return (double) raw_data[i * 3 + 1] * scale_factor[i] * 9.1554131e-05;
    }
    internal static double MinimumVoltage(double[] scale_factor, int[] raw_data, int i)
    { 
      return (double) raw_data[i * 3 + 2] * scale_factor[i] * 9.1554131e-05;
    }
    [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] {1, 1})]
    public static void GetDiagnostics(int nrev, int pulse_source)
    { 
      // Scale factors for the 25 channels, indexed like the triples in rawData.
      double[] scaleFactor = new double[25]
      {
        1.0,
        1.0,
        1.0,
        1.0,
        1.0,
        1.0,
        1.0,
        50.0,
        1.0,
        1.0,
        1.0,
        1.0,
        1.0,
        1.0,
        1.0,
        50.0,
        1.0,
        3.0,
        1.0,
        3.0,
        1.0,
        1.0,
        3.0,
        3.0,
        1.0
      };
      // nrev and pulse_source are each truncated to a byte.
      MSI.data_xmt[0] = (byte) 14;
      MSI.data_xmt[1] = (byte) nrev;
      MSI.data_xmt[2] = (byte) pulse_source;
      MSI.header_xmt[4] = (byte) 3;
      MSI.SICXMT(3);
      // 75 values are 25 channels times three; at 64 per block this takes two receives, indices 0
      // to 63 and 64 to 74.
      int[] rawData = new int[75];
      for (int index = 0; index < rawData.Length; ++index)
        rawData[index] = MSI.ReceiveDiagnosticValue(nrev, index);
      double[] averages = new double[25];
      for (int index = 0; index < averages.Length; ++index)
        averages[index] = MSI.AverageVoltage(nrev, scaleFactor, rawData, index);
      // Each result replaces the shared aveVoltage, maxVoltage or minVoltage with a new array.
      MSI.aveVoltage = averages;
      double[] maxima = new double[25];
      for (int index = 0; index < maxima.Length; ++index)
        maxima[index] = MSI.MaximumVoltage(scaleFactor, rawData, index);
      MSI.maxVoltage = maxima;
      double[] minima = new double[25];
      for (int index = 0; index < minima.Length; ++index)
        minima[index] = MSI.MinimumVoltage(scaleFactor, rawData, index);
      MSI.minVoltage = minima;
    }
    [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] {1, 1, 1})]
    public static void DownloadBufferToInstrumentEERAM(byte[] buffer, int start, int length)
    {
      // Older firmware is rejected before any byte is sent.
      if (MSI.firmwareVersion < 3)
        throw new Exception("Firmware version must be >= 3");
      MSI.data_xmt[0] = (byte) 16;
      MSI.data_xmt[1] = (byte) 115;
      MSI.data_xmt[2] = (byte) 38;
      MSI.data_xmt[3] = (byte) 116;
      // start goes as low byte then high byte, e.g. 300 gives 44 and 1; length is truncated to a
      // byte.
      MSI.data_xmt[4] = (byte) (start % 256);
      MSI.data_xmt[5] = (byte) (start / 256);
      MSI.data_xmt[6] = (byte) length;
      
      // The whole buffer is copied after the 7 leading bytes and sent whatever length says, so 7 +
      // buffer.Length bytes go out.
      int length1 = buffer.Length;
      Array.Copy((Array) buffer, 0, (Array) MSI.data_xmt, 7, length1);
      MSI.port.WriteTimeout = 1000;
      MSI.SICXMT(7 + buffer.Length);
      MSI.port.WriteTimeout = 500;
      MSI.SICRCV(3000);
      // Any reply byte 0 other than 255 throws before the header error byte is looked at.
      if ((int) MSI.data_rcv[0] != (int) byte.MaxValue)
        throw new Exception("Error downloading to instrument EERAM");
      if ((int) MSI.header_rcv[5] > 0)
      {
        MSI.DecodeHeaderErrorByte(MSI.data_rcv[5]);
        // The failure message joins the decoded instrumentErrors with " and ".
        PrintfModule.PrintFormatToStringThenFail<FSharpFunc<string, Unit>, Unit>((PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>) new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("Error uploading instrument EERAM: %s")).Invoke(StringModule.Concat(" and ", (IEnumerable<string>) MSI.instrumentErrors));
      }
      else
        return;
    }
    [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] {1, 1, 1})]
    public static void DownloadProposedKAndPhiToInstrument(double proposed_k, double proposed_phi, int detector)
    { 
      FSharpFunc<int, FSharpFunc<double, FSharpFunc<double, string>>> logEntry = PrintfModule.PrintFormatToStringThen<FSharpFunc<int, FSharpFunc<double, FSharpFunc<double, string>>>>((PrintfFormat<FSharpFunc<int, FSharpFunc<double, FSharpFunc<double, string>>>, Unit, string, string, Tuple<int, double, double>>) new PrintfFormat<FSharpFunc<int, FSharpFunc<double, FSharpFunc<double, string>>>, Unit, string, string, Tuple<int, double, double>>("Downloading detector %d k (%f) and phi (%f) to instrument EERAM"));
      LOG.LogEntry(FSharpFunc<int, double>.InvokeFast<double, string>((FSharpFunc<int, FSharpFunc<double, FSharpFunc<double, string>>>) logEntry, detector, proposed_k, proposed_phi));
      int num;
      // Detector 0 stores at address 2 and any other detector at 26. The buffer holds two 4-byte
      // floats (k, then phi / SCALE), 8 bytes in all, as UploadKAndPhiFromInstrument reads them.
      if (detector == 0)
        num = 2;
      else
        num = 26;
      int start = num;
      // Both values are narrowed to 4-byte floats, so about seven significant digits remain, and
      // phi is divided by SCALE first.
      MSI.DownloadBufferToInstrumentEERAM(ArrayModule.Append<byte>(BitConverter.GetBytes((float) proposed_k), BitConverter.GetBytes((float) (proposed_phi / SCALE))), start, 8);
    }
    [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] {1, 1})]
    public static byte[] UploadBufferFromInstrumentEERAM(int start, int length)
    {
      if (MSI.firmwareVersion < 3)
        throw new Exception("Firmware version must be >= 3");
      MSI.data_xmt[0] = (byte) 17;
      // The address uses the same low/high split as the download and length is one byte, e.g.
      // start 26 and length 8 send 26, 0 and 8.
      MSI.data_xmt[1] = (byte) (start % 256);
      MSI.data_xmt[2] = (byte) (start / 256);
      MSI.data_xmt[3] = (byte) length;
      MSI.port.WriteTimeout = 3000;
      MSI.SICXMT(4);
      MSI.port.WriteTimeout = 500;
      MSI.SICRCV(3000);
      // When header byte 5 is set, the failure throws and no bytes are returned.
      if ((int) MSI.header_rcv[5] > 0)
      {
        MSI.DecodeHeaderErrorByte(MSI.data_rcv[5]);
        PrintfModule.PrintFormatToStringThenFail<FSharpFunc<string, Unit>, Unit>((PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>) new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("Error uploading instrument EERAM: %s")).Invoke(StringModule.Concat(" and ", (IEnumerable<string>) MSI.instrumentErrors));
      }
      // The first length bytes of data_rcv are copied into a new array; ArrayModule.Take throws if
      // data_rcv holds fewer.
      return ArrayModule.Take<byte>(length, MSI.data_rcv);
    }
  }
}
