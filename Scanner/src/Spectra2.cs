/*
 * Holds one spectrum as rows of (wavelength, value) in sp, with a validity flag per row, and takes
 * it through loading, resampling, in-place preprocessing and a final linear model. Constructors
 * read a text .spd or binary .nir file, wrap supplied arrays, or resample another Spectra2 by
 * linear interpolation. Each constructor sets initialized only when the grid and data are
 * complete. The filters (SNV, Detrend, Derivative, Smooth, Skip, DsMn, MeanCenter) take a string
 * dictionary of arguments and rewrite column 1 of sp, and some clear flags at the ends or between
 * kept rows. getProcessedSpectra compacts the valid values using xWaves as the output length, and
 * LabBasis dots them with model coefficients, so results depend on xWaves agreeing with the count
 * of valid rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Scanner
{
    public class Spectra2
    {
        /// <summary>
        /// Length of the vector getProcessedSpectra returns and LabBasis expects; constructors set
        /// it to numWaves, resetSegments zeroes it, setSegment adds one per valid copied row, and
        /// getFinalSpectra sets it to the count of valid rows.
        /// </summary>
        private int xWaves;
        /// <summary>
        /// The grid is implicit: row i holds wavelength waveLenStart + i * waveLenInc, and
        /// waveLenEnd is stored as given rather than recomputed from the count.
        /// </summary>
        public double waveLenStart { get; set; }
        public double waveLenEnd { get; set; }

        public double waveLenInc { get; set; }

        /// <summary>
        /// Row count of sp and sp_valid once they are allocated.
        /// </summary>
        public int numWaves { get; set; }

        /// <summary>
        /// True only after a constructor built a complete grid; when false, sp may still be null,
        /// and the accessors and filters below read sp without testing this flag.
        /// </summary>
        public bool isInitialized()
        {
            return initialized;
        }
        

        /// <summary>
        /// When true, LabBasis replaces any negative result with 1e-7.
        /// </summary>
        public bool zeroing = false;
        bool initialized = false;
        /// <summary>
        /// Column 0 holds the wavelength and column 1 the value; the filters only rewrite column 1.
        /// </summary>
        double[,] sp = null;
        /// <summary>
        /// One flag per row; only flagged rows feed SNV, Detrend and the compaction in
        /// getProcessedSpectra and getFinalSpectra.
        /// </summary>
        bool[] sp_valid = null;

        /// <summary>
        /// Picks a parser from the extension, compared case-insensitively; a missing file or any
        /// other extension leaves the object uninitialized with sp null.
        /// </summary>
        public Spectra2(string fileName)
        {

            if (File.Exists(fileName))
            {
                if (fileName.ToLower().EndsWith(".spd"))
                {
                    FileStream fs = new FileStream(fileName, FileMode.Open);

                    if (fs != null)
                    {
                        // Read Spectra header
                        bool fail = false;
                        StreamReader sr = new StreamReader(fs);
                        string textLine;
                        if ((textLine = sr.ReadLine()) != null) waveLenStart = Convert.ToDouble(textLine);
                        else fail = true;
                        // Each header line is read only if the previous one was present, so a
                        // short file stops at the first missing line with fail set.
                        if (!fail) { if ((textLine = sr.ReadLine()) != null) waveLenEnd = Convert.ToDouble(textLine); else fail = true; }
                        if (!fail) { if ((textLine = sr.ReadLine()) != null) waveLenInc = Convert.ToDouble(textLine); else fail = true; }
                        if (!fail)
                        {
                            // A zero increment would divide by zero in the count below, so a zero
                            // in any header field rejects the file.
                            if (waveLenStart == 0 || waveLenEnd == 0 || waveLenInc == 0)
                                fail = true;
                        }


                        if (!fail)
                        {
                            if (waveLenStart >= waveLenEnd)
                                fail = true;
                        }

                        // Allocate new Spectra
                        if (!fail)
                        {
                            // Truncated span over step, plus one for the first point: start 1100,
                            // end 2500, inc 2 gives 1400 / 2 + 1 = 701 rows. No 1.001 allowance is
                            // added here as it is in the array constructors, so a quotient
                            // computed as 699.9999 yields one row fewer.
                            numWaves = (int)((waveLenEnd - waveLenStart) / waveLenInc) + 1;
                            xWaves = numWaves;
                            // The file must describe more than 10 points, while the other
                            // constructors accept exactly 10.
                            if (numWaves <= 10)
                                fail = true;
                        }
                        if (!fail)
                        {
                            sp = new double[numWaves, 2];
                            sp_valid = new bool[numWaves];

                            int valid = 0;
                            // Wavelengths come from the header, not the file lines; the loop stops
                            // at the first missing line.
                            for (int waveIndex = 0; !fail && waveIndex < numWaves; waveIndex++)
                            {
                                if (fs.CanRead && (textLine = sr.ReadLine()) != null)
                                {
                                    sp[waveIndex, 0] =
                                        waveLenStart + (waveIndex * waveLenInc);
                                    sp[waveIndex, 1] =
                                        Convert.ToDouble(textLine);
                                    sp_valid[waveIndex] = true;
                                    valid++;
                                }
                                else
                                {
                                    fail = true;
                                }
                            }
                            // Initialization requires every one of the numWaves values; lines
                            // beyond them are ignored.
                            if (!fail && (valid) == numWaves)
                            {
                                initialized = true;
                            }
                        }
                        fs.Close();
                    }
                }
                else if (fileName.ToLower().EndsWith(".nir"))
                {
                    // Binary layout read at fixed byte offsets; BitConverter decodes in the host
                    // machine's byte order.
                    FileStream fs =
                                     new FileStream(fileName, FileMode.Open);
                    fs.Seek(0, SeekOrigin.Begin);
                    byte[] b1 = new byte[1];
                    byte[] b2 = new byte[2];
                    byte[] b4 = new byte[4];
                    byte[] b8 = new byte[8];
                    byte[] sb12 = new byte[12];
                    byte[] b16 = new byte[16];
                    byte[] b50b = new byte[50];

                    fs.Read(b1, 0, 1);



                    // The point count is a 16-bit integer at offset 6.
                    fs.Seek(6, SeekOrigin.Begin);
                    fs.Read(b2, 0, 2);

                    // Read number of Waves in Spectra
                    numWaves = BitConverter.ToInt16(b2, 0);
                    xWaves = numWaves;
                    // A non-positive count leaves the object uninitialized with sp null.
                    if (numWaves <= 0)
                    {
                        fs.Close();
                        return;
                    }
                    // Allocate new Spectra
                    sp = new double[numWaves, 2];
                    sp_valid = new bool[numWaves];

                    fs.Seek(12, SeekOrigin.Begin);
                    fs.Read(b2, 0, 2);
                    // Start, increment and end are 32-bit floats at offsets 204, 232 and 260; only
                    // start and increment build the wavelength column.
                    fs.Seek(204, SeekOrigin.Begin);
                    fs.Read(b4, 0, 4);
                    waveLenStart = BitConverter.ToSingle(b4, 0);

                    fs.Seek(232, SeekOrigin.Begin);
                    fs.Read(b4, 0, 4);
                    waveLenInc = BitConverter.ToSingle(b4, 0);

                    fs.Seek(260, SeekOrigin.Begin);
                    fs.Read(b4, 0, 4);
                    waveLenEnd = BitConverter.ToSingle(b4, 0);


                    // Size of one record rounded up to whole 128-byte blocks: 700 points give 128
                    // + 256 + 2800 = 3184 bytes, 3184 / 128 = 24 remainder 48, so 25 blocks or
                    // 3200 bytes.
                    int ssss = 128 + 256 + 4 * xWaves;
                    if (ssss % 128 == 0)
                    {
                        ssss = ssss / 128;
                    }
                    else
                    {
                        ssss = ssss / 128;
                        ssss++;
                    }
                    ssss *= 128;

                    // Data records begin at block 7, byte 896.
                    fs.Seek(128 * 7, SeekOrigin.Begin);
                    // first spectra data section portion
                    int sdata = 0;
                    // Runs exactly once, so only the first record is loaded; the seek at its end
                    // leaves the stream at the next record.
                    for (int througue = 0;
                        througue < 1;
                        througue++)
                    {
                        sdata = (int)fs.Position;

                        fs.Read(sb12, 0, 12);
                        fs.Seek(sdata + 15, SeekOrigin.Begin);
                        fs.Read(b1, 0, 1);
                        fs.Seek(sdata + 16, SeekOrigin.Begin);
                        fs.Read(b2, 0, 2);
                        fs.Seek(sdata + 18, SeekOrigin.Begin);
                        fs.Read(b1, 0, 1);

                        fs.Seek(sdata + 29, SeekOrigin.Begin);
                        fs.Read(b50b, 0, 50);

                        fs.Seek(sdata + 214, SeekOrigin.Begin);
                        fs.Read(b4, 0, 4);


                        // Values start 256 bytes into the record, one 4-byte float per point, read
                        // in sequence.
                        fs.Seek(sdata + 256, SeekOrigin.Begin);
                        for (int i = 0; i < xWaves; i++)
                        {
                            fs.Read(b4, 0, 4);

                            sp[i, 0] =
                                waveLenStart + (i * waveLenInc);
                            sp[i, 1] =
                                BitConverter.ToSingle(b4, 0);
                            sp_valid[i] = true;
                        }

                        fs.Seek(sdata + ssss, SeekOrigin.Begin);

                    }
                    // Set whenever the point count was positive.
                    initialized = true;

                    fs.Close();
                }
            }


        }

        /// <summary>
        /// Allocates an empty grid of the given shape: every value and wavelength stays 0 and every
        /// flag false, so the wavelength column is not filled in here.
        /// </summary>
        public Spectra2(double start, double end, double inc)
        {
            initialized = false;
            waveLenStart = start;
            waveLenEnd = end;
            waveLenInc = inc;
            numWaves = (int)((end - start) / inc) + 1;
            xWaves = numWaves;
            // Needs at least 10 points; fewer leaves sp null and initialized false.
            if (numWaves >= 10)
            {
                sp = new double[numWaves, 2];
                sp_valid = new bool[numWaves];
                initialized = true;
            }
        }

        /// <summary>
        /// Wraps a value array on a computed grid; the array length must equal the computed count
        /// and be at least 10, otherwise sp stays null.
        /// </summary>
        public Spectra2(double start, double end, double inc, double[] inSpectraValues)
        {
            initialized = false;
            waveLenStart = start;
            waveLenEnd = end;
            waveLenInc = inc;
            // Adding 1.001 before truncating absorbs floating-point error: a span of 1400 over
            // step 2 computed as 699.9999 still gives (int)701.0009 = 701 rows.
            numWaves = (int)((end - start) / inc + 1.001);
            xWaves = numWaves;
            if (numWaves == inSpectraValues.Count() && numWaves >= 10)
            {
                sp = new double[numWaves, 2];
                sp_valid = new bool[numWaves];
                for (int i = 0; i < numWaves; i++)
                {
                    sp[i, 0] = start + (i * inc);
                    sp[i, 1] = inSpectraValues[i];
                    sp_valid[i] = true;
                }
                initialized = true;
            }
        }

        /// <summary>
        /// Same as the double overload; each float is widened to double when stored.
        /// </summary>
        public Spectra2(double start, double end, double inc, float[] inSpectraValues)
        {
            initialized = false;
            waveLenStart = start;
            waveLenEnd = end;
            waveLenInc = inc;
            numWaves = (int)((end - start) / inc + 1.001);
            xWaves = numWaves;
            if (numWaves == inSpectraValues.Count() && numWaves >= 10)
            {
                sp = new double[numWaves, 2];
                sp_valid = new bool[numWaves];
                for (int i = 0; i < numWaves; i++)
                {
                    sp[i, 0] = start + (i * inc);
                    sp[i, 1] = inSpectraValues[i];
                    sp_valid[i] = true;
                }
                initialized = true;
            }
        }

        /// <summary>
        /// Resamples inSp onto the grid start..end step inc; rows outside inSp's range stay 0 with
        /// flags false, and if the ranges overlap by less than 0.001 it returns with sp allocated
        /// but uninitialized.
        /// </summary>
        public Spectra2(Spectra2 inSp, double start, double end, double inc)
        {

            // Special case checking
            initialized = false;
            waveLenStart = start;
            waveLenEnd = end;
            waveLenInc = inc;
            numWaves = (int)((end - start) / inc + 1.001);
            xWaves = numWaves;
            if (numWaves >= 10)
            {
                sp = new double[numWaves, 2];
                sp_valid = new bool[numWaves];

                // Equal counts are taken as the same grid: values are copied index by index and
                // labelled with the new wavelengths, without interpolation.
                if (inSp.getnumWaves() == numWaves)
                {
                    for (int i = 0; i < numWaves; i++)
                    {
                        sp[i, 0] = start + (i * inc);
                        sp[i, 1] = inSp.getSpectraValue(i);
                        sp_valid[i] = true;
                    }
                    initialized = true;
                    return;
                }


                // Too narrow for this Spectralrum
                if (inSp.getWaveLenEnd() - start < .001 ||
                    end - inSp.waveLenStart < .001)
                    return;

                // reset spectra to 0

                for (int i = 0; i < numWaves; i++)
                {
                    // Rows get their wavelengths and zero values; flags stay false until
                    // interpolation sets them.
                    sp[i, 0] = start + (i * inc);
                    sp[i, 1] = 0;
                }

                // The three search loops leave one-based positions: lowIdx is one past the first
                // inSp row at or above start, startIdx is the first output row at or beyond inSp's
                // start, and highIdx the last output row at or below inSp's end, which is why the
                // code below reads index - 1.
                double temp;
                int lowIdx;
                int startIdx;
                int highIdx;

                // Find low idx
                lowIdx = 0;
                for (; (temp = start - inSp.getWaveLen(lowIdx++)) > 0.00001
                       && inSp.getnumWaves() > lowIdx + 1;) ;

                // Find start idx
                for (startIdx = 0; (temp = inSp.waveLenStart - sp[startIdx++, 0]) > 0.00001
                       && inSp.getnumWaves() > startIdx + 1;) ;

                // Find High wave
                for (highIdx = numWaves + 1;
                     (temp = inSp.getWaveLenEnd() - sp[--highIdx - 1, 0]) < -0.00001
                     && highIdx != 1;) ;

                // Visits output rows startIdx - 1 through highIdx - 1 in zero-based terms.
                for (int i = startIdx; i <= highIdx; i++)
                {

                    // Advances lowIdx to the first inSp row at or above the target wavelength, so
                    // rows lowIdx - 1 and lowIdx bracket it; nextIdx starts there and stays at
                    // lowIdx, making ++nextIdx - 1 equal lowIdx.
                    while (inSp.getWaveLen(lowIdx) - sp[i - 1, 0] < -0.00001
                           && lowIdx <= inSp.getnumWaves() - 1) lowIdx++;
                    int nextIdx = lowIdx;
                    while (inSp.getWaveLen(nextIdx) - sp[i - 1, 0] < -0.00001
                           && nextIdx <= inSp.getnumWaves() - 1
                                    && nextIdx + 1 < highIdx) nextIdx++;

                    // Linear interpolation fraction: inSp at 1000 and 1002 with values 10 and 20
                    // and a target of 1001 give temp = (1001 - 1000) / (1002 - 1000) = 0.5 and
                    // value 10 + 0.5 * (20 - 10) = 15.
                    temp = (sp[i - 1, 0] - inSp.getWaveLen(lowIdx - 1))
                           / (inSp.getWaveLen(++nextIdx - 1) - inSp.getWaveLen(lowIdx - 1));

                    sp[i - 1, 1] = inSp.getSpectraValue(lowIdx - 1)
                                   + (temp * (inSp.getSpectraValue(nextIdx - 1)
                                              - inSp.getSpectraValue(lowIdx - 1)));
                    sp_valid[i - 1] = true;
                }
                initialized = true;
            }
        }


        /// <summary>
        /// Returns a new spectrum on the grid start..end step inc, or null when this one has no
        /// points, the step is below 0.0005, or Translate finds no overlap.
        /// </summary>
        public Spectra2 Conform(double start, double end, double inc)
        {
            if (getnumWaves() < 0.5e-3 || inc < 0.5e-3)
            {
                return null;
            }
            int numWave = (int)((end - start) / inc + 1.001);
            // A grid matching within 0.005 on start and end and 0.001 on step, with the same
            // count, is copied by index through the resampling constructor.
            if (Math.Abs(waveLenStart - start) < 0.5e-2
                && Math.Abs(waveLenEnd - end) < 0.5e-2
                && Math.Abs(waveLenInc - inc) < 1e-3
                && getnumWaves() == numWave)
            {
                return new Spectra2(this, waveLenStart, waveLenEnd, waveLenInc);
            }
            int i;
            // Both work arrays get one extra row past the real points, because Translate takes its
            // range from rows 0 to length - 2; the output's extra row lies one step past end.
            double[,] insp = new double[getnumWaves() + 1, 2];
            double[,] outsp = new double[numWave + 1, 2];
            for (i = 0; i < getnumWaves(); i++)
            {
                insp[i, 0] = sp[i, 0];
                insp[i, 1] = sp[i, 1];
            }
            for (i = 0; i < numWave + 1; i++)
            {
                outsp[i, 0] = start + (i * inc);
                outsp[i, 1] = 0;
            }
            // The sizes passed equal the array lengths, which Translate requires.
            if (!Translate(insp, getnumWaves() + 1, outsp, numWave + 1))
            {
                return null;
            }
            // Drops the extra output row; the four-argument constructor recomputes the same count
            // from start, end and inc, so lengths agree, and it stays uninitialized below 10
            // points.
            double[] spectraValues = new double[numWave];
            for (i = 0; i < numWave; i++)
            {
                spectraValues[i] = outsp[i, 1];
            }
            Spectra2 spZP = new Spectra2(start, end, inc, spectraValues);

            return spZP;
        }

        /// <summary>
        /// Linearly interpolates the curve in insp onto the wavelengths already in column 0 of
        /// outsp, writing column 1; returns false on a size mismatch or no overlap. The last row of
        /// each array lies outside the real range, so min and max come from row 0 and row length -
        /// 2.
        /// </summary>
        private bool Translate(double[,] insp, int innumWaves, double[,] outsp, int outnumWaves)
        {
            int i;
            // Get sizes
            int hInputSize = insp.GetLength(0);
            int hOutputSize = outsp.GetLength(0);
            int vOutputSize = outsp.GetLength(0);

            // Get min/max x in input/output respectively
            double inputMin = insp[0, 0];
            double inputMax = insp[hInputSize - 2, 0];
            double outputMin = outsp[0, 0];
            double outputMax = outsp[hOutputSize - 2, 0];

            // Check sizes
            if (hInputSize != innumWaves
                || hOutputSize != outnumWaves
                || (hInputSize <= 0 && hOutputSize <= 0))
                return false;
            // No overlap -- return false
            if (outputMax <= inputMin
                || outputMin >= inputMax
        )
                return false;

            // Clear overhang

            for (i = 0; i < outnumWaves; i++)
            {
                // Column 1 starts at zero so any row no branch below reaches stays 0.
                outsp[i, 1] = 0;
            }

            // First input interval [i, i + 1] holding the lowest output wavelength; 0 when the
            // output starts below the input.
            int inputFirstIndex = -1;
            for (i = 0; i < hInputSize - 1; i++)
            {
                if (inputFirstIndex < 0 &&
                    insp[i, 0] <= outputMin && insp[i + 1, 0] > outputMin)
                    inputFirstIndex = i;
            }
            if (inputFirstIndex < 0) inputFirstIndex = 0;

            // Find index to start interpolating
            int outputFirstIndex = -1;
            // First output row at or above the input minimum.
            for (i = 0; i < outnumWaves; i++)
            {
                if (outputFirstIndex < 0 &&
                    outsp[i, 0] >= inputMin)
                    outputFirstIndex = i;
            }
            if (outputFirstIndex < 0) outputFirstIndex = 0;

            // Find index to end interpolating
            int outputLastIndex = -1;
            // One past the last output row at or below the input maximum, so the interpolation
            // loop bound is exclusive.
            for (i = outnumWaves - 1; i >= 0; i--)
            {
                if (outputLastIndex < 0 &&
                    outsp[i, 0] <= inputMax)
                    outputLastIndex = i + 1;
            }
            if (outputLastIndex < 0) outputLastIndex = outnumWaves;

            // Interpolate overlap
            for (i = outputFirstIndex; i < outputLastIndex; i++)
            {
                int low = 0;
                int high = 0;
                int j;
                // Takes the first input pair that brackets the output wavelength; the high == 0
                // test stops later pairs from overwriting it.
                for (j = inputFirstIndex; j < hInputSize; j++)
                {
                    if ((high == 0 && insp[j, 0] <= outsp[i, 0] && insp[j + 1, 0] >= outsp[i, 0]))
                    {
                        low = j;
                        high = j + 1;
                    }
                }
                // Inputs 1000 and 1002 with values 10 and 20 and output 1001 give weight 0.5 and
                // value 15; equal wavelengths leave weight 0 and the low value.
                double weight = insp[high, 0] - insp[low, 0];
                if (weight != 0)
                    weight = (outsp[i, 0] - insp[low, 0]) / weight;
                outsp[i, 1] = insp[low, 1] + (weight * (insp[high, 1] - insp[low, 1]));
            }

            // Extrapolate underhang
            if (insp[0, 0] > outsp[0, 0])
            {
                // Output rows below the input start take the first input value, a flat
                // extrapolation.
                for (i = 0; i < outputFirstIndex; i++)
                {
                    outsp[i, 1] = insp[0, 1];
                }
            }

            // Extrapolate overhang
            if (insp[hInputSize - 2, 0] < outsp[vOutputSize - 1, 0]
                && outputLastIndex < vOutputSize)
            {
                // Output rows from outputLastIndex on, past the last real input point, take that
                // point's value.
                for (i = outputLastIndex; i < vOutputSize; i++)
                {
                    outsp[i, 1] = insp[hInputSize - 2, 1];
                }
            }

            // The final output row takes the final input row's value when their wavelengths agree
            // within 0.01.
            if (Math.Abs(insp[hInputSize - 1, 0] - outsp[vOutputSize - 1, 0]) < 1e-2)
            {
                outsp[vOutputSize - 1, 1] = insp[hInputSize - 1, 1];
            }
            return true;
        }


        /// <summary>
        /// Resamples onto the requested grid through the resampling constructor; Bound does the
        /// same.
        /// </summary>
        public Spectra2 Trim(double start, double end, double inc)
        {
            Spectra2 tmp = new Spectra2(this, start, end, inc);
            return tmp;
        }

        public Spectra2 Bound(double start, double end, double inc)
        {
            return Trim(start, end, inc);
        }

        public double getWaveLen(int index)
        {
            return sp[index, 0];
        }

        public double getSpectraValue(int index)
        {
            return sp[index, 1];
        }

        /// <summary>
        /// Returns the stored end, which can differ from the last grid wavelength when the span is
        /// not a whole number of steps.
        /// </summary>
        public double getWaveLenEnd()
        {
            return waveLenEnd;
        }

        public double getWaveInc()
        {
            return waveLenInc;
        }

        public int getnumWaves()
        {
            return numWaves;
        }

        public bool isValid(int index)
        {
            return sp_valid[index];
        }

        /// <summary>
        /// Clears every flag and the valid-row count so setSegment can rebuild the spectrum from
        /// pieces; values are left in place.
        /// </summary>
        public void resetSegments()
        {
            sp_valid = new bool[numWaves];
            xWaves = 0;
        }

        /// <summary>
        /// Turns a Newtonsoft JArray into type t via ToObject, matching the type by its full name
        /// string; any other object comes back as is.
        /// </summary>
        object CvtJsonValue(object obj, Type t)
        {
            Type objectType = obj.GetType();
            if (objectType.FullName == "Newtonsoft.Json.Linq.JArray")
            {
                Newtonsoft.Json.Linq.JArray jA =
                    (Newtonsoft.Json.Linq.JArray)obj;

                return jA.ToObject(t);
            }
            return (obj);
        }
        /// <summary>
        /// The increments must be exactly equal, and the segment lands at the first row whose
        /// wavelength is within 0.01 of its start: grid 1100 step 2 and segment start 1500 give row
        /// 200, and a 50-point segment fills rows 200 to 249, cut off at the last row. Returns
        /// false if no row matches.
        /// </summary>
        public bool setSegment(Spectra2 segment)
        {
            if (segment.getWaveInc() != waveLenInc)
                return false;
            for (int i = 0; i < numWaves; i++)
            {
                if (Math.Abs(sp[i, 0] - segment.waveLenStart) < 1e-2)
                {
                    // Fix bounds
                    for (int j = 0; j < segment.getnumWaves() && i + j < numWaves; j++)
                    {
                        sp[i + j, 1] = segment.getSpectraValue(j);
                        sp_valid[i + j] = segment.isValid(j);
                        // Tallies the segment's valid rows into xWaves, so after resetSegments it
                        // counts the valid rows copied.
                        if (sp_valid[i + j])
                            xWaves++;
                    }

                    // No need to reset to default for indexes not computed, as
                    // at start we alloc entire spectra and set all sp_valid to
                    // false
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects values whose wavelength lies in [start, end], ignoring flags, and wraps them on
        /// start..end with this spectrum's step. Step 2 with start 1200 and end 1300 collects 51
        /// values, and the constructor computes 100 / 2 + 1.001, truncated to 51, so it
        /// initializes; it only does so when the counts agree and reach 10.
        /// </summary>
        public Spectra2 getSegment(double start, double end)
        {
            double[] spcsegdata = new double[numWaves];
            int numsegpt = 0;

            for (int i = 0; i < numWaves; i++)
            {
                if (sp[i, 0] < start ||
                    sp[i, 0] > end)
                    continue;

                spcsegdata[numsegpt] = sp[i, 1];
                numsegpt++;
            }
            double[] finalspcsegdata = new double[numsegpt];

            Array.Copy(spcsegdata, finalspcsegdata, numsegpt);

            Spectra2 spZP = new Spectra2(start, end, waveLenInc, finalspcsegdata);

            return spZP;
        }

        // Standard normal variate
        public bool SNV(
            ref System.Collections.Generic.Dictionary<string, string> args)
        {
            // Gathers valid values in order and scales each to (v - mean) / sd with the sample
            // deviation (n - 1 divisor): values 1, 2, 3 give mean 2, sd sqrt((14 - 36 / 3) / 2) =
            // 1, and results -1, 0, 1. Invalid rows keep their values.
            int j;
            int xSize = 0;

            double[] yspc = new double[numWaves];
            for (j = 0; j < numWaves; j++)
            {
                yspc[j] = 0;
            }

            // stats = avg, sd, sum, sum^2
            double[] stats = new double[5];
            for (j = 0; j < 5; j++)
                stats[j] = 0;

            for (j = 0; j < numWaves; j++)
            {

                if (!sp_valid[j])
                    continue;

                yspc[xSize] = sp[j, 1];
                xSize++;
            }
            // Fewer than two valid values or a zero deviation returns false before anything is
            // written.
            if (xSize < 2)
                return false;
            for (j = 0; j < xSize; j++)
            {
                stats[2] = stats[2] + yspc[j];
                stats[3] = stats[3] + (yspc[j] * yspc[j]);
            }
            stats[0] = stats[2] / xSize;
            stats[1] = Math.Sqrt((stats[3] - ((stats[2] * stats[2]) / xSize))
                                 / (xSize - 1));
            if (stats[1] <= 0.0)
                return false;
            for (j = 0; j < xSize; j++)
            { yspc[j] = (yspc[j] - stats[0]) / stats[1]; }

            // k walks the compacted results while j walks every row, so each result goes back to
            // the row it came from.
            int k = 0;
            for (j = 0; j < numWaves; j++)
            {
                if (!sp_valid[j])
                    continue;
                sp[j, 1] = yspc[k];
                k++;
            }
            return true;
        }

        /// <summary>
        /// Removes a linear and then a quadratic trend from the valid values, treated as evenly
        /// spaced whatever their wavelengths, and writes them back to their rows; fewer than three
        /// valid values returns false with nothing changed.
        /// </summary>
        public bool Detrend(
            ref System.Collections.Generic.Dictionary<string, string> args)
        {
            int j;

            double[] yspc = new double[numWaves];
            for (j = 0; j < numWaves; j++)
            {
                yspc[j] = 0;
            }

            int xSize = 0;
            for (j = 0; j < numWaves; j++)
            {
                if (!sp_valid[j])
                    continue;
                yspc[xSize] = sp[j, 1];
                xSize++;
            }
            if (xSize < 3)
                return false;

            if (!doDetrend(yspc, xSize))
            {
                return false;

            }

            j = 0;
            for (int i = 0; i < numWaves; i++)
            {
                if (!sp_valid[i])
                    continue;
                sp[i, 1] = yspc[j];
                j++;
            }
            return true;
        }

        /// <summary>
        /// Detrends the first nW entries of yspc in place: fits a line by least squares on centred
        /// positions, subtracts it, then removes the residual's projection onto x squared.
        /// </summary>
        private bool doDetrend(double[] yspc, int nW)
        {

            int j;
            double X = 0.0;
            double Y = 0.0;
            double XY = 0.0;
            double XX = 0.0;
            double YY = 0.0;
            double CC = 0.0;
            double s;

            if (nW < 3)
            {
                return false;
            }
            else
            {
                double[,] xy = new double[nW, 2];
                for (j = 0; j < nW; j++)
                {
                    xy[j, 0] = 0.0;
                    xy[j, 1] = 0.0;
                }

                for (j = 0; j < nW; j++)
                {
                    xy[j, 1] = yspc[j];
                    // Positions are centred on zero: nW = 5 gives x = -2, -1, 0, 1, 2, so X is 0,
                    // XX is 10 and CC, the sum of fourth powers, is 34.
                    xy[j, 0] = (j + 1) - ((nW + 1.0) / 2.0);
                }

                for (j = 0; j < nW; j++)
                {
                    X = X + xy[j, 0];
                    Y = Y + xy[j, 1];
                    XX = XX + (xy[j, 0] * xy[j, 0]);
                    XY = XY + (xy[j, 0] * xy[j, 1]);
                    CC = CC + (xy[j, 0] * xy[j, 0] * xy[j, 0] * xy[j, 0]);
                }
                // denom is the spread of x; below 1e-5 no slope can be fitted.
                double denom = XX - (X * X / nW);
                if (denom < 1e-5)
                {
                    return (false);
                }
                // With X equal to 0, s reduces to XY / XX, the least-squares slope, and slope
                // holds the intercept, the mean of y.
                s = ((XY - (X * X / nW)) / denom);
                double slope = ((Y - (X * s)) / nW);
                for (j = 0; j < nW; j++)
                {
                    xy[j, 1] = xy[j, 1] - ((s * xy[j, 0]) + slope);
                    // YY sums residual times x squared, so YY / CC is the least-squares
                    // coefficient of the residual on x squared alone, which the next loop
                    // subtracts.
                    YY = YY + (xy[j, 1] * xy[j, 0] * xy[j, 0]);
                }
                for (j = 0; j < nW; j++)
                {
                    xy[j, 1] = xy[j, 1] - ((YY * xy[j, 0] * xy[j, 0]) / CC);
                    yspc[j] = xy[j, 1];
                }

                return true;
            }
        }

        // Our implementation only operates on x+y double                
        public bool Derivative(
          ref System.Collections.Generic.Dictionary<string,
                                                string> args)
        {
            // All five keys must be present even when Method routes to derive2 or derive3, which
            // use only Order, Gap and Smooth; Convert throws on a non-numeric value.
            if (!args.ContainsKey("Order")
                || !args.ContainsKey("Gap")
                || !args.ContainsKey("Smooth")
                || !args.ContainsKey("Skip")
                || !args.ContainsKey("Ddefuc"))
            {
                return false;
            }

            int xOrder = Convert.ToInt32(args["Order"]);
            int xGap = Convert.ToInt32(args["Gap"]);
            int xSmooth = Convert.ToInt32(args["Smooth"]);

            // Method 2 is a central difference, method 3 a local cubic fit, and method 1 or no
            // Method key takes the difference-coefficient path below; any other value returns
            // false.
            if (args.ContainsKey("Method"))
            {

                int method = Convert.ToInt32(args["Method"]);
                switch (method)
                {
                    case 2:
                        return derive2(xOrder, xGap, xSmooth);
                    case 3:
                        return derive3(xOrder, xGap, xSmooth);
                    case 1:
                        break;
                    default:
                        // Not implimented
                        return false;
               }
            }

            bool xSkip;
            bool xDdefuc;

            // Convert.ToBoolean accepts "True" or "False" in any letter case.
            xSkip = Convert.ToBoolean(args["Skip"]);
            xDdefuc = Convert.ToBoolean(args["Ddefuc"]);

            int iXSize = numWaves;
            int i;

            double[,] pol = new double[xOrder + 3, xOrder + 4];
            // Work arrays are one-based: row i of sp sits at index i + 1, with index 0 and the
            // tail as zero padding.
            double[] ispc = new double[iXSize + 4];
            double[] pts = new double[iXSize + 4];
            bool[] useit = new bool[iXSize + 4];

            for (i = 0; i < iXSize + 4; i++)
            {
                ispc[i] = 0.0;
                pts[0] = 0.0;
                useit[0] = false;
            }

            for (i = 0; i < iXSize; i++)
            {
                ispc[i + 1] = sp[i, 1];
            }
            // Smooth and Gap are raised to at least 1 and Order is capped at 9.
            if (xSmooth < 1)
                xSmooth = 1;
            if (xGap < 1)
                xGap = 1;
            if (xOrder > 9)
                xOrder = 9;
            int po_s, po_e;
            double sum;
            double y;
            int q;
            int k;

            // Order 0 is a plain moving average of Smooth points: Smooth 5 gives po_s = 3, and row
            // 3 averages ispc[1] to ispc[5], centred on it.
            if (xOrder < 1)
            {
                po_s = xSmooth / 2 + 1;
                po_e = iXSize - xSmooth / 2;
                for (i = po_s; i <= po_e; i++)
                {
                    useit[i] = true;
                    sum = 0.0;
                    for (k = 0; k <= xSmooth - 1; k++)
                    {
                        sum = sum + ispc[i - po_s + k + 1];
                    }
                    pts[i] = sum / xSmooth;
                }
            }

            if (xOrder > 0 && xOrder < 10)
            {
                int xS_;
                int sc;
                // q is the span one window covers: Gap 2, Order 1, Smooth 1 gives q = 2, po_s = 2
                // and po_e = n - 1, so pts[2] = ispc[1] - ispc[3].
                q = (xGap * xOrder) + xSmooth - 1;
                po_s = q / 2 + 1;
                q = q - q / 2;
                po_e = iXSize - q;

                // Row k of pol holds the order-k difference coefficients in columns 1 to k + 1,
                // built like Pascal's triangle with alternating signs: row 1 is 1, -1 and row 2 is
                // 1, -2, 1.
                pol[0, 1] = 1;
                for (k = 1; k <= xOrder; k++)
                {
                    pol[k, 1] = 1;

                    for (y = 2; y <= xOrder + 1; y++)
                    {
                        pol[k, (int)y] = pol[k - 1, (int)y] - pol[k - 1, (int)y - 1];
                    }
                }


                for (i = po_s; i <= po_e; i++)
                {
                    sum = 0.0;
                    for (k = 0; k <= xSmooth - 1; k++)
                    {
                        // With Ddefuc true each smoothing term shifts the window one point,
                        // averaging Smooth successive differences; with it false the same window
                        // repeats Smooth times, so dividing by Smooth returns the single
                        // difference.
                        xS_ = xDdefuc ? (i - po_s + 1 + k) : (i - po_s + 1);
                        for (sc = 1; sc <= xOrder + 1; sc++)
                        {
                            sum = sum +
                                  (pol[xOrder, sc]
                                   * ispc[xS_
                                          + ((sc - 1)
                                             * xGap)]);
                        }
                    }
                    pts[i] = sum / xSmooth;
                }

                // With Skip set, only every Gap-th output from po_s stays valid; otherwise the
                // whole range po_s to po_e is.
                if (xSkip)
                {
                    for (k = po_s; k <= po_e; k = k + xGap)
                        useit[k] = true;
                }
                else
                {
                    for (k = po_s; k <= po_e; k++)
                        useit[k] = true;
                }
            }

            // Rows outside the computed range are written as 0 and flagged invalid.
            for (i = 0; i < iXSize; i++)
            {
                if (useit[i + 1])
                {
                    sp[i, 1] = pts[i + 1];
                    sp_valid[i] = useit[i + 1];
                }
                else
                {
                    sp[i, 1] = 0.0;
                    sp_valid[i] = useit[i + 1];
                }
            }

            return true;
        }


       /// <summary>
       /// Central differences on one-based copies: order 1 gives (x[i + g] - x[i - g]) / (2g) and
       /// order 2 gives (x[i + g] + x[i - g] - 2x[i]) / (2g). Rows within Gap of either end become
       /// 0 and invalid; Order must be 1 or 2, and order 2 needs Gap of at least 2 after Gap is
       /// raised to 1.
       /// </summary>
       private bool derive2(int xOrder, int xGap, int xSmooth)
        {
            int i;
            int j;

            double xVal;
            double xValUp;
            double xValDn;

            double xStep;

            int iXSize;

            iXSize = numWaves;

            if (xGap < 1) xGap = 1;

            xStep = xGap;

            double[] ispc = new double[iXSize + 2];
            double[] pts = new double[iXSize + 2];
            bool[] useit = new bool[iXSize + 2];
            double[] swork2 = new double[iXSize + 2];

            for (i = 0; i < iXSize + 2; i++)
            {
                ispc[i] = 0;
                pts[i] = 0;
                useit[i] = false;
                swork2[i] = 0;
            }

            if ((xOrder > 2) || (xOrder <= 0))
                return false;

            if ((xOrder == 2) && (xGap < 2))
                return false;

            for (i = 0; i < iXSize; i++)
            {
                ispc[i + 1] = sp[i, 1];
            }

            if (xOrder == 1)
            {
                for (i = 1; i <= iXSize; i++)
                {
                    if ((i < xGap + 1) || (i > iXSize - xGap))
                    {
                        pts[i] = 0.0;
                        useit[i] = false;
                    }
                    else
                    {
                        xValDn = ispc[i - xGap];
                        xValUp = ispc[i + xGap];
                        pts[i] = (xValUp - xValDn) / (2.0 * xStep);
                        useit[i] = true;
                    }
                }
            }
            else if (xOrder == 2)
            {
                for (i = 1; i <= iXSize; i++)
                {
                    if ((i < xGap + 1) || (i > iXSize - xGap))
                    {
                        pts[i] = 0.0;
                        useit[i] = false;
                    }
                    else
                    {
                        xValDn = ispc[i - xGap];
                        xVal = ispc[i];
                        xValUp = ispc[i + xGap];
                        pts[i] = (xValUp + xValDn - xVal - xVal) / (2.0 * xStep);
                        useit[i] = true;
                    }
                }
            }

            // Optional moving average over 2 * Smooth + 1 derivative values; with 100 points, Gap
            // 2 and Smooth 3, rows 6 to 95 are averaged.
            if (xSmooth > 0)
            {
                for (i = 1 + xGap + xSmooth; i <= iXSize - xGap - xSmooth; i++)
                {
                    double pst_sum = 0.0;
                    for (j = i - xSmooth; j <= i + xSmooth; j++)
                    {
                        pst_sum = pst_sum + pts[j];
                    }

                    pst_sum = pst_sum / (xSmooth * 2 + 1);
                    swork2[i] = pst_sum;
                }

                // Only rows with a full smoothing window stay valid; rows that lose their flag
                // keep their unsmoothed value in pts.
                for (i = 1; i <= iXSize; i++)
                {

                    if (!useit[i]) continue;

                    useit[i] = false;

                    if ((i > xGap + xSmooth) && (i < iXSize - xGap - xSmooth + 1))
                    {
                        pts[i] = swork2[i];
                        useit[i] = true;
                    }
                }
            }
            
            // Every row of sp is overwritten, whether valid or not.
            for (i = 0; i < iXSize; i++)
            {
                sp[i, 1] = pts[i + 1];
                sp_valid[i] = useit[i + 1];
            }

            return true;
        }

        /// <summary>
        /// For each interior row, fits a cubic by least squares to the 2 * Gap + 1 values around it
        /// and keeps the centre value (order 0), the first derivative b1 (order 1) or the second
        /// derivative 2 * b2 (order 2); derivatives are per index step, not per wavelength unit.
        /// </summary>
        private bool derive3(int xOrder, int xGap, int xSmooth)
        {
            int i;
            int j;

            int iXSize = numWaves;

            double[] ispc = new double[iXSize + 2];
            double[] pts = new double[iXSize + 2];
            bool[] useit = new bool[iXSize + 2];
            double[] swork2 = new double[iXSize + 2];
            double[] xRawXData = new double[(xGap * 2) + 1];
            double[] yRawYData = new double[(xGap * 2) + 1];
            double[] coefficients = new double[7];


            for (j = 0; j < ispc.GetLength(0); j++)
            {
                ispc[j] = 0.0;
                pts[j] = 0.0;
                useit[j] = false;
                swork2[j] = 0.0;
            }

            for (j = 0; j < xRawXData.GetLength(0); j++)
            {
                xRawXData[j] = 0.0;
                yRawYData[j] = 0.0;
            }
            // Orders 0 to 2 pass, and order 2 needs Gap of at least 4.
            if ((xOrder > 2) || (xOrder < 0))
                return false;

            if ((xOrder == 2) && (xGap < 4))
                return false;


            for (i = 0; i < iXSize; i++)
            {
                ispc[i + 1] = sp[i, 1];
            }

            for (i = 1; i <= iXSize; i++)
            {

                // Rows too close to either end for a full window become 0 and invalid.
                if ((i < xGap + 1) || (i > iXSize - xGap))
                {
                    pts[i] = 0.0;
                    useit[i] = false;
                }
                else
                {
                    // The window sits at integer offsets -Gap to Gap, so the fitted polynomial is
                    // evaluated at 0, the row itself.
                    int numCoordPairs = (2 * xGap) + 1;
                    for (int b = 0; b < numCoordPairs; b++)
                    {
                        yRawYData[b] = ispc[i - xGap + b];
                        xRawXData[b] = b - xGap;
                    }

                    for (j = 0; j < coefficients.GetLength(0); j++)
                        coefficients[j] = 0.0;

                    if (!polyfit(xRawXData, yRawYData, coefficients, 3))
                        return false;

                    useit[i] = true;
                    switch (xOrder)
                    {
                        case 0:
                            pts[i] = coefficients[0];
                            break;
                        case 1:
                            pts[i] = coefficients[1];
                            break;
                        case 2:
                            pts[i] = 2 * coefficients[2];
                            break;
                        case 3:
                            pts[i] = 6 * coefficients[3];
                            break;
                    }
                }
            }
        
            // Same smoothing window as derive2, except that rows losing validity are zeroed.
            if (xSmooth > 0)
            {
                for (i = xGap + xSmooth + 1; i <= iXSize - xGap - xSmooth; i++)
                {
                    double pst_sum = 0.0;
                    for (j = i - xSmooth; j <= i + xSmooth; j++)
                    {
                        pst_sum = pst_sum + pts[j];
                    }

                    pst_sum = pst_sum / ((2 * xSmooth) + 1);
                    swork2[i] = pst_sum;
                }

                for (i = 1; i <= iXSize; i++)
                {
                    if (!useit[i]) continue;

                    useit[i] = false;
                    if ((i > xGap + xSmooth) && (i < iXSize - xGap - xSmooth + 1))
                    {
                        pts[i] = swork2[i];
                        useit[i] = true;
                    }

                    else
                        pts[i] = 0.0;
                }
            }

            // Invalid rows are written as 0.
            for (i = 0; i < iXSize; i++)
            {

                sp_valid[i] = useit[i + 1];

                sp[i, 1] = useit[i + 1]
                            ? pts[i + 1]
                            : 0.0;
            }

            return true;
        }

        // Standard polyfit operation

        // x = x data
        // y = y data
        // b = coefficients returned
        // order = polynominal order
        private bool polyfit(double[] x, double[] y, double[] b, int order)
        {
            // Solves the normal equations for order + 1 coefficients of b[0] + b[1]x + b[2]x² +
            // ...; x and y are insertion-sorted together first, so the caller's arrays may be
            // reordered.
            int i;
            int j;
            int k;

            int count = x.GetLength(0);

            int n = order + 1;
            double[] rhs = new double[n];
            double[,] lhs = new double[n, n];

            // Initialize
            for (i = 0; i < n; i++)
            {
                rhs[i] = 0;

                for (j = 0; j < n; j++)
                {
                    lhs[i, j] = 0;
                }
            }

            // Row sort
            double swap;
            for (i = 0; i < count; i++)
            {
                j = i;

                while (j > 0)
                {
                    if (x[j] >= x[j - 1]) break;

                    swap = x[j - 1];
                    x[j - 1] = x[j];
                    x[j] = swap;

                    swap = y[j - 1];
                    y[j - 1] = y[j];
                    y[j] = swap;

                    j--;
                }
            }

            // Generate normal equations
            for (j = 0; j < n; j++)
            {
                for (k = 0; k < n; k++)
                {
                    for (i = 0; i < count; i++)
                    {
                        // Points at x = 0 are left out of both sums, so in derive3 the centre
                        // sample does not enter the fit.
                        if (x[i] == 0) continue;
                        lhs[j, k] += Math.Pow(x[i], j + k);
                    }
                }
            }
            for (j = 0; j < n; j++)
            {
                for (i = 0; i < count; i++)
                {
                    if (x[i] == 0) continue;
                    rhs[j] += y[i] * Math.Pow(x[i], j);
                }
            }

            // Gausian elimination porition 1 - row equalization
            for (j = 0; j < n; j++)
            {
                // For a zero diagonal, swaps in each other row whose entries at (i, j) and (j, i)
                // are both nonzero, with its right-hand side.
                if (lhs[j, j] != 0) continue;
                for (i = 0; i < n; i++)
                {
                    if (i == j || lhs[i, j] == 0) continue;
                    if (lhs[j, i] == 0) continue;

                    for (k = 0; k < n; k++)
                    {
                        swap = lhs[i, k]; lhs[i, k] = lhs[j, k]; lhs[j, k] = swap;
                    }

                    swap = rhs[i]; rhs[i] = rhs[j]; rhs[j] = swap;
                }
            }

            // Gausian elimination porition 2
            for (k = 0; k < n; k++)
            {
                // Forward elimination without pivoting; a zero pivot returns true at once, leaving
                // b as the caller passed it, which derive3 zeroes beforehand.
                for (i = k + 1; i < n; i++)
                {
                    if (lhs[k, k] == 0)
                        return true;

                    swap = lhs[i, k] / lhs[k, k];

                    for (j = k; j < n; j++)
                    {
                        lhs[i, j] = lhs[i, j] - (swap * lhs[k, j]);
                    }

                    rhs[i] = rhs[i] - (swap * rhs[k]);
                }
            }

            // Back substitution
            for (i = n - 1; i >= 0; i--)
            {
                // The sum starts at j = i, so b[i] must be 0 on entry, as derive3 sets it, for the
                // result to be the plain back-substituted solution.
                swap = 0.0;
                for (j = i; j < n; j++)
                {
                    swap = swap + (lhs[i, j] * b[j]);
                }
                b[i] = ((rhs[i] - swap) / lhs[i, i]);
            }

            return true;
        }

        /// <summary>
        /// Replaces each value from Gap to numWaves - Gap - 1 with the mean of the 2 * Gap + 1
        /// values around it; averages go to pdd first so each reads unsmoothed neighbours. Gap 2
        /// averages rows 0 to 4 into row 2; the first and last Gap values and all flags are
        /// unchanged.
        /// </summary>
        public bool Smooth(
           ref System.Collections.Generic.Dictionary<string, string> args)
        {

            if (!args.ContainsKey("Gap"))
                return false;

            int xGap = Convert.ToInt32(args["Gap"]);

            int j;
            int i;
            double[] pdd = new double[numWaves];

            for (i = 0; i < numWaves; i++)
            {
                pdd[i] = 0.0;
            }

            int li = (xGap * 2) + 1;
            for (i = xGap; i < numWaves - xGap; i++)
            {
                double tempV = 0.0;
                for (j = -xGap; j <= xGap; j++)
                {
                    tempV = tempV + sp[i + j, 1];
                }
                pdd[i] = tempV / li;
            }

            for (i = xGap; i < numWaves - xGap; i++)
            {
                sp[i, 1] = pdd[i];
            }

            return true;
        }


        // skip filter
        public bool Skip(ref System.Collections.Generic.Dictionary<string, string> args)
        {
            // Keeps the flag of every Gap-th row from row 0 and clears the rest, never setting
            // one: Gap 3 keeps rows 0, 3, 6, Gap 1 keeps all, and Gap 0 keeps only row 0.
            if (!args.ContainsKey("Gap"))
                return false;

            int xGap = Convert.ToInt32(args["Gap"]);
            int s_st = 0;
            for (int i = 0; i < numWaves; i++)
            {
                if (s_st != 0) sp_valid[i] = false;
                if (++s_st != xGap) continue;
                s_st = 0;
            }

            return true;
        }

        /// <summary>
        /// Corrects values against a reference read from the DsMnRefArray JSON as a 2-D array with
        /// one column per point; every method ignores flags. Method 1 subtracts row 0, and method 4
        /// subtracts row 0 and divides by row 1 over the first xWaves rows.
        /// </summary>
        public bool DsMn(ref System.Collections.Generic.Dictionary<string, string> args)
        {
            if (!args.ContainsKey("Method")
                || !args.ContainsKey("DsMnRefArray")
                )
                return false;

            double[,] dmArray;
            dmArray = Newtonsoft.Json.JsonConvert.DeserializeObject<double[,]>(args["DsMnRefArray"]);

            // The reference needs at least numWaves columns; extra columns are ignored.
            if ((int)dmArray.GetLength(1) < (int)numWaves)
                return false;

            int i;

            switch (Convert.ToInt32(args["Method"]))
            {
                case 1:
                    for (i = 0; i < (int)numWaves; i++)
                    {
                        sp[i, 1] = sp[i, 1] - dmArray[0, i];
                    }
                    break;
                case 2:
                    // Requires Constant1 and Constant2
                    if (!args.ContainsKey("Constant1")
                        || !args.ContainsKey("Constant2")
                        )
                        return false;

                    double mtSum = 0.0;
                    double mtsumsq = 0.0;
                    double mtcorr = 0.0;

                    for (i = 0; i < (int)numWaves; i++)
                    {
                        mtSum = mtSum + sp[i, 1];
                        mtsumsq = mtsumsq + (sp[i, 1] * sp[i, 1]);
                        mtcorr = mtcorr + (sp[i, 1] * dmArray[0, i]);
                    }

                    // With S the sum of values and P the sum of value times reference, slp = (P -
                    // S * Constant1) / Constant2 and off = mean - slp * Constant1, then each value
                    // becomes (v - off) / slp.
                    double slp = (mtcorr - (mtSum *
                                            Convert.ToDouble(args["Constant1"])))
                                 / Convert.ToDouble(args["Constant2"]);
                    double off = (mtSum / numWaves) -
                                 (slp * Convert.ToDouble(args["Constant1"]));
                    for (i = 0; i < (int)numWaves; i++)
                    {
                        sp[i, 1] = (sp[i, 1] - off) / slp;
                    }
                    break;
                case 3:
                    // Requires Constant1
                    if (!args.ContainsKey("Constant1"))
                        return false;

                    double mtSum2 = 0.0;
                    double mtSumSq2 = 0.0;
                    double mtCorr2 = 0.0;
                    for (i = 0; i < (int)numWaves; i++)
                    {
                        mtSum2 = mtSum2 + sp[i, 1];
                        mtSumSq2 = mtSumSq2 + (sp[i, 1] * sp[i, 1]);
                        mtCorr2 = mtCorr2 + (sp[i, 1] * dmArray[0, i]);
                    }
                    // The slope is (P - S * Constant1) over the sum of squared deviations of the
                    // values, the offset is Constant1 - slope * mean, and each value becomes
                    // offset + slope * v.
                    double sl2 = (mtCorr2 - (mtSum2 *
                                             Convert.ToDouble(args["Constant1"])))
                                 / (mtSumSq2 - (mtSum2 * mtSum2 / numWaves));
                    double of2 = (Convert.ToDouble(args["Constant1"]) -
                                  (sl2 * mtSum2 / numWaves));
                    for (i = 0; i < numWaves; i++)
                    {
                        sp[i, 1] = of2 + (sl2 * sp[i, 1]);
                    }
                    break;
                case 4:
                    for (i = 0; i < xWaves; i++)
                    {
                        sp[i, 1] = (sp[i, 1] - dmArray[0, i]) / dmArray[1, i];
                    }
                    break;
                default:
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Subtracts the MeanRefArray JSON array from the values element by element; it must hold
        /// at least numWaves entries, extra entries are ignored, and flags are not consulted.
        /// </summary>
        public bool MeanCenter(ref System.Collections.Generic.Dictionary<string, string> args)
        {
            if (!args.ContainsKey("MeanRefArray"))
                return false;

            double[] mtArray;

            mtArray =
                Newtonsoft.Json.JsonConvert.DeserializeObject<double[]>(
                        args["MeanRefArray"]);

            if (mtArray.Count() < numWaves)
                return false;

            for (int i = 0; i < numWaves; i++)
            {
                sp[i, 1] = sp[i, 1] - mtArray[i];
            }

            return true;
        }

        /// <summary>
        /// Compacts valid values in row order into an array of length xWaves, stopping once it is
        /// full; if fewer rows are valid, the tail stays 0.
        /// </summary>
        public double[] getProcessedSpectra()
        {
            double[] pSpectra = new double[xWaves];
            for (int i = 0, j = 0; i < numWaves && j < xWaves; i++)
            {
                if (!sp_valid[i]) continue;
                pSpectra[j++] = sp[i, 1];
            }
            return pSpectra;
        }

        /// <summary>
        /// Builds a new spectrum from the valid rows only, or null with 10 or fewer, and sets this
        /// object's xWaves to their count. The step is (end - start) / (count - 1): valid rows
        /// 1100, 1104, ..., 1196 give 25 points and a step of 96 / 24 = 4.
        /// </summary>
        public Spectra2 getFinalSpectra()
        {
            double start = 0.0;
            double end = 0.0;
            int validPoints = 0;

            for (int i = 0; i < numWaves; i++)
            {
                if (sp_valid[i])
                {
                    // start == 0.0 means not yet set, so a first valid wavelength of exactly 0 is
                    // passed over for the next.
                    if (start == 0.0)
                        start = sp[i, 0];

                    end = sp[i, 0];
                    validPoints++;
                }
            }

            if (validPoints <= 10)
                return (null);

            double[] finalSPC = new double[validPoints];

            int j = 0;
            for (int i = 0; i < numWaves; i++)
            {
                if (sp_valid[i]) { finalSPC[j++] = sp[i, 1]; }
            }
            xWaves = j;
            Spectra2 spZP = new Spectra2(start,
                                         end,
                                         (end - start) / (xWaves - 1),
                                         finalSPC);
            return spZP;
        }

        /// <summary>
        /// dpB[0] is the intercept and dpB[1..] weight the processed values, whose count must equal
        /// xWaves or the result is -1. With both OPTSKEW and OPTBIAS present the intercept is
        /// dropped and the sum is scaled and shifted by them; LABSKEW and LABBIAS are always
        /// applied, and the dictionary indexer throws if either is missing.
        /// </summary>
        public double LabBasis(double[] dpB,
                               ref System.Collections.Generic.Dictionary<string,
                                                        string> attrs)
        {
            double yData = -1;
            bool useAccelerant = attrs.ContainsKey("OPTSKEW")
                                 && attrs.ContainsKey("OPTBIAS");
            double accelSkew;
            double accelBias;

            if (useAccelerant)
            {
                accelSkew = Convert.ToDouble(attrs["OPTSKEW"]);
                accelBias = Convert.ToDouble(attrs["OPTBIAS"]);
                yData = 0;
            }
            else
            {
                accelSkew = 1.0;
                accelBias = 0.0;
                yData = dpB[0];
            }

            double[] tSpc = getProcessedSpectra();
            if (dpB.Count() - 1 != xWaves)
                return (-1);

            // With dpB = 0.5, 2, 3, processed values 1, 1, LABSKEW 1 and LABBIAS 0 the result is
            // 0.5 + 2 + 3 = 5.5; adding OPTSKEW 2 and OPTBIAS 1 gives 2 * 5 + 1 = 11.
            for (int i = 0; i < xWaves; i++)
            {
                yData = yData + (dpB[i + 1] * tSpc[i]);
            }
            if (useAccelerant)
                yData = accelSkew * yData + accelBias;

            yData =
                (Convert.ToDouble(attrs["LABSKEW"]) * yData)
                + Convert.ToDouble(attrs["LABBIAS"]);

            if (zeroing)
                if (yData < 0) yData = 1e-7;

            return yData;
        }
    }
}
