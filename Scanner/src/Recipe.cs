/*
 * Turns a measured spectrum into one predicted value per model component, plus two distance scores
 * per component taken from stored factor matrices. A model gets into an instance through loadPRD,
 * which parses a tagged binary file into components, treatments and the T, W, P, Q and SS arrays,
 * or through loadRecipeFromByteArray, which runs byte passes and then JSON deserialization.
 * loadSTF can add per-point correction arrays, and the float predict_all applies them before
 * anything else. Each predict_all overload conforms, bounds, segments and treats the spectrum for
 * each component before LabBasis; the float overload then calls getH to fill H and nH.
 * createOutput formats rresults, H and nH by an OutputFormat sequence, and writeLIMS and printOut
 * send that text to a file or a printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Scanner
{
    /// <summary>
    /// Model data and per-call outputs both live in instance fields (components, the factor arrays,
    /// the correction arrays, H, nH, rresults), so load, predict and output calls made on one
    /// instance share state and depend on the order in which they run.
    /// </summary>
    public class Recipe
    {
        public string Version = "1.01";
        public string getVersion() { return Version; }

        public string RecipeDescription { get; set; }

        public bool GCflag = false;
        public string modelName = "";
        public Component[] components { get; set; }
        public bool SuppressHs = false;
        /// <summary>
        /// Number of decimals used by createOutput for every gH and nH value through an "F" format
        /// string; with 2, a value of 1.2345 is written as "1.23".
        /// </summary>
        public int HDecimals = 2;

        /// <summary>
        /// Copied onto each final spectrum just before LabBasis in both predict_all overloads; what
        /// it changes is decided inside Spectra2.
        /// </summary>
        public bool zeroing = false;

        /// <summary>
        /// Both predict_all overloads declare a local variable with this name, so neither of them
        /// writes this field.
        /// </summary>
        public Spectra2 final;

        /// <summary>
        /// The float predict_all reallocates H and nH at the start of every call. H[i] receives
        /// element 0 of getH and nH[i] receives element 1, with i matching the index into
        /// components.
        /// </summary>
        public float[] H { get; set; }
        public float[] nH { get; set; }
        /// <summary>
        /// Factor arrays, with the first index matching components. T holds training scores as
        /// [sample][factor]. W and P hold [factor][point] rows that getH uses to project and
        /// deflate. Q holds one value per factor and SS one scale per factor. loadPRD fills all of
        /// them from the file, while the float predict_all builds any slot that is still null from
        /// the component's regr_vars.
        /// </summary>
        public float[][][] T { get; set; }
        public float[][][] W { get; set; }
        public float[][][] P { get; set; }
        public float[][] Q { get; set; }
        public float[][] SS { get; set; }

        public bool checksn = false;
        /// <summary>
        /// loadPRD copies sn into the recipe it returns and sets mn from the first component's
        /// MTRSNU record. loadSTF sets sns and mns from the two text fields it reads.
        /// </summary>
        public string sn = "";
        public string mn = "";
        public string sns = "";
        public string mns = "";

        /// <summary>
        /// Per-point coefficients set by loadSTF. When filestd is non-null, the float predict_all
        /// maps each input value y to filestd + filestdb*y + filestdq*y*y, so all three arrays need
        /// at least as many entries as the spectrum passed in.
        /// </summary>
        public float[] filestd = null;
        float[] filestdb = null;
        float[] filestdq = null;

        /// <summary>
        /// createOutput reads these values by position, pairing entry i with consts[i], H[i] and
        /// nH[i], so it needs this dictionary set and in component order.
        /// </summary>
        public Dictionary<string, double> rresults = null;

        /// <summary>
        /// Runs the per-component pipeline on a spectrum given as start, end, step and values, and
        /// puts one LabBasis value per component name into results. The first failing check sets
        /// errmsg and returns false at once, so results keeps only the entries written so far. This
        /// overload applies neither the loadSTF correction, the DSMN treatment nor getH, so H and
        /// nH are left as they were.
        /// </summary>
        public bool predict_all(double waveLenStart, double waveLenEnd, double waveLenInc, Double[] spectralData,
            ref Dictionary<string, double> results, ref string errmsg)
        {
            errmsg = "";
            // results is replaced by a new dictionary, so the caller's old one is not reused; two
            // components with the same Name share one entry and the later value wins.
            results = new Dictionary<string, double>();

            for (int i = 0; i < components.Count(); i++)
            {
                Component c = components[i];
                // The input may start at most 0.01 after WLSTART and end at most 0.01 before
                // WLEND. With WLSTART 1100, an input start of 1100.005 passes (difference 0.005)
                // but 1100.02 fails (difference 0.02).
                if (waveLenStart - Convert.ToDouble(c.attrs["WLSTART"]) > 0.01 || Convert.ToDouble(c.attrs["WLEND"]) - waveLenEnd > 0.01)
                {
                    errmsg = "Spectrum data not within required range";
                    return false;
                }

                // Writing 0 first keeps the component's name in results even when a later check
                // returns false.
                results[c.Name] = 0;
                Spectra2 spectra = new Spectra2(waveLenStart, waveLenEnd, waveLenInc, spectralData);

                if (!spectra.isInitialized())
                {
                    errmsg = "Error converting spectrum data to the required range";
                    return false;
                }

                // Conform is asked for the component's own start, end and step from attrs; a null
                // or uninitialized result falls to the else branch at the end of this iteration
                // and ends the call.
                Spectra2 conformed = spectra.Conform(Convert.ToDouble(c.attrs["WLSTART"]), Convert.ToDouble(c.attrs["WLEND"]),
                    Convert.ToDouble(c.attrs["WLINC"]));

                if (conformed != null && conformed.isInitialized())
                {
                    int countseg = 0;
                    // A BOUND treatment, when the component has one, supplies the range and step;
                    // without one, the input's own range and step are passed to Bound.
                    SpectralMath2 bound = components[i].findOperation("BOUND");
                    Spectra2 bounded = null;
                    if (bound != null)
                    {
                        bounded = conformed.Bound(Convert.ToDouble(bound.Args["Start"]), Convert.ToDouble(bound.Args["End"]),
                            Convert.ToDouble(bound.Args["Increment"]));
                    }
                    else
                    {
                        bounded = conformed.Bound(waveLenStart, waveLenEnd, waveLenInc);
                    }

                    // resetSegments runs before the getSegment and setSegment pairs below, on the
                    // same bounded spectrum that getFinalSpectra later reads.
                    bounded.resetSegments();
                    // Each SEGMENT entry cuts one segment by its Start and End. Every PRE*
                    // treatment in the component's list is then applied to that segment in list
                    // order, wherever it sits relative to the SEGMENT entry, and the treated
                    // segment is handed back through setSegment. For example, [SEGMENT a, PRESNV,
                    // SEGMENT b, PREDERIVATIVE] gives both segments SNV followed by a derivative.
                    for (int j = 0; j < components[i].treatments.Count(); j++)
                    {
                        var tri = components[i].treatments[j];
                        if (tri != null && tri.Operation == "SEGMENT")
                        {
                            Spectra2 seg = bounded.getSegment(Convert.ToDouble(tri.Args["Start"]), Convert.ToDouble(tri.Args["End"]));
                            if (seg != null && seg.isInitialized())
                            {
                                countseg++;
                                for (int k = 0; k < components[i].treatments.Count(); k++)
                                {
                                    var tr = components[i].treatments[k];
                                    if (tr != null)
                                    {
                                        switch (tr.Operation)
                                        {
                                            case "PRESNV":
                                                // Args is passed by ref, so a Spectra2 method can
                                                // replace the dictionary held by the treatment
                                                // itself; later segments and later calls then see
                                                // that replacement.
                                                seg.SNV(ref tr.Args);
                                                break;
                                            case "PREDETREND":
                                                seg.Detrend(ref tr.Args);
                                                break;
                                            case "PREDERIVATIVE":
                                                seg.Derivative(ref tr.Args);
                                                break;
                                            case "PRESMOOTH":
                                                seg.Smooth(ref tr.Args);
                                                break;
                                            case "PRESKIP":
                                                seg.Skip(ref tr.Args);
                                                break;
                                        }
                                    }
                                }
                                bounded.setSegment(seg);
                            }//end of if
                        }//end of if
                    }//end of foreach

                    // countseg counts only segments that came back initialized; a component with
                    // no SEGMENT treatment, or whose segments all failed, stops the call here.
                    if (countseg == 0)
                    {
                        errmsg = "Error processing spectrum segments";
                        return false;
                    }

                    // MEANAVE runs once on the whole bounded spectrum after all segments have been
                    // set back; loadPRD attaches its reference vector as MeanRefArray.
                    SpectralMath2 meanarg = components[i].findOperation("MEANAVE");
                    if (meanarg != null)
                    {
                        bounded.MeanCenter(ref meanarg.Args);
                    }
                    Spectra2 final = bounded.getFinalSpectra();

                    if (final == null || !final.isInitialized())
                    {
                        errmsg = "no spectrum data in final results";
                        return false;
                    }
                    final.zeroing = zeroing;
                    // LabBasis receives dpB and the attrs dictionary by ref. This check makes sure
                    // LABSKEW and LABBIAS are present before it runs, and loadPRD adds both keys
                    // to every component it builds.
                    if (!components[i].attrs.ContainsKey("LABSKEW") ||
                        !components[i].attrs.ContainsKey("LABBIAS"))
                    {
                        errmsg = "Missing required parameters in the lab basis calculation";
                        return false;
                    }
                    results[components[i].Name] = final.LabBasis(components[i].dpB, ref components[i].attrs);
                }
                else
                {
                    errmsg = "Error with spectrum transform to recipe";
                    return false;
                }
            }


            // Every loop pass either returns false or writes an entry, so with at least one
            // component the call ends here with true; an empty components array skips the loop and
            // reaches the message below.
            if (results.Count() > 0)
            {
                return true;
            }

            errmsg = "No components found to process";
            return false;
        }


        /// <summary>
        /// Same pipeline as the double overload, with four additions: the loadSTF correction is
        /// applied to spectralData first, missing factor arrays are built from each component's
        /// regr_vars, a DSMN treatment runs before MEANAVE, and getH fills H[i] and nH[i] after
        /// LabBasis.
        /// </summary>
        public bool predict_all(double waveLenStart, double waveLenEnd, double waveLenInc, float[] spectralData,
            ref Dictionary<string, double> results, ref string errmsg)
        {
            errmsg = "";
            results = new Dictionary<string, double>();
            // H and nH are reallocated on every call and sized by components, so results of an
            // earlier call are gone even if this call fails part way.
            H = new float[components.Count()];
            nH = new float[components.Count()];

            if (filestd != null)
            {
                // The correction changes the caller's array in place, so the same array passed
                // twice is corrected twice. Example: filestd 0.1, filestdb 2 and filestdq 0.5 turn
                // a value of 1 into 0.1 + 2 + 0.5 = 2.6. The loop runs over spectralData.Length,
                // so each of the three arrays must be at least that long.
                for (int z = 0; z < spectralData.Length; z++)
                {
                    spectralData[z] = filestd[z] + filestdb[z] * spectralData[z] + filestdq[z] * spectralData[z] * spectralData[z];
                }
            }

            for (int i = 0; i < components.Count(); i++)
            {
                Component c = components[i];
                if (waveLenStart - Convert.ToDouble(c.attrs["WLSTART"]) > 0.01 || Convert.ToDouble(c.attrs["WLEND"]) - waveLenEnd > 0.01)
                {
                    // Unlike the double overload, the message names both the input range and the
                    // component's required range.
                    errmsg = "Spectrum data (" + waveLenStart.ToString() + "-" + waveLenEnd.ToString() + ") not within required range: " + c.attrs["WLSTART"] + " - " + c.attrs["WLEND"];
                    return false;
                }

                // A factor array is built only where its slot is still null, so arrays set by
                // loadPRD or by an earlier call are kept and regr_vars is not read again for that
                // component.
                if (W == null || W[i] == null)
                {
                    if (W == null) W = new float[components.Count()][][];

                    // numFactors and numTSamples are read with Convert.ToInt16, so both must fit a
                    // 16-bit signed value.
                    int numFactors = Convert.ToInt16(c.regr_vars["numFactors"]);
                    int numTSamples = Convert.ToInt16(c.regr_vars["numTSamples"]);

                    if (W[i] == null) W[i] = new float[numFactors][];
                    // Xweights must be a JArray whose row k becomes W[i][k]. Each row keeps its
                    // own length, and getH uses that length as the number of spectral points to
                    // project.
                    object fTemp = c.regr_vars["Xweights"];
                    for (int k = 0; k < numFactors; k++)
                    {
                        JToken fw = (fTemp as JArray)[k];
                        W[i][k] = new float[fw.Count()];
                        for (int l = 0; l < fw.Count(); l++)
                        {
                            W[i][k][l] = Convert.ToSingle(fw[l]);
                        }
                    }
                }

                if (P == null || P[i] == null)
                {
                    if (P == null) P = new float[components.Count()][][];
                    int numFactors = Convert.ToInt16(c.regr_vars["numFactors"]);
                    int numTSamples = Convert.ToInt16(c.regr_vars["numTSamples"]);
                    if (P[i] == null) P[i] = new float[numFactors][];
                    for (int k = 0; k < numFactors; k++)
                    {
                        // P is built the same way from the "P" rows, and getH expects each P row
                        // to be at least as long as the matching W row.
                        object ftemp = c.regr_vars["P"];
                        JToken fp = (ftemp as JArray)[k];
                        P[i][k] = new float[fp.Count()];
                        for (int l = 0; l < fp.Count(); l++)
                        {
                            P[i][k][l] = Convert.ToSingle(fp[l]);
                        }
                    }
                }

                if (T == null || T[i] == null)
                {
                    if (T == null) T = new float[components.Count()][][];
                    int numFactors = Convert.ToInt16(c.regr_vars["numFactors"]);
                    int numTSamples = Convert.ToInt16(c.regr_vars["numTSamples"]);
                    // T is shaped [numTSamples][numFactors] from the "T" rows; only the first
                    // numFactors values of each row are read.
                    if (T[i] == null) T[i] = new float[numTSamples][];
                    for (int k = 0; k < numTSamples; k++)
                    {
                        T[i][k] = new float[numFactors];
                        object ftemp = c.regr_vars["T"];
                        JToken ft = (ftemp as JArray)[k];
                        for (int j = 0; j < numFactors; j++)
                        {
                            T[i][k][j] = Convert.ToSingle(ft[j]);
                        }
                    }
                }

                if (SS == null || SS[i] == null)
                {
                    if (SS == null) SS = new float[components.Count()][];
                    int numFactors = Convert.ToInt16(c.regr_vars["numFactors"]);
                    // SS takes the diagonal of M, scaled: SS[i][k] = 1 / M[k][k] / numFactors.
                    // With numFactors 2 and M[0][0] = 4, SS[i][0] = 1 / 4 / 2 = 0.125, so getH
                    // later divides t squared by 0.125, which is the same as multiplying it by 8.
                    if (SS[i] == null) SS[i] = new float[numFactors];
                    for (int k = 0; k < numFactors; k++)
                    {
                        object ftemp = c.regr_vars["M"];
                        JToken fstemp = (ftemp as JArray)[k];
                        SS[i][k] = 1.0f / Convert.ToSingle(fstemp[k]) / numFactors;
                    }
                }

                results[c.Name] = 0;
                Spectra2 spectra = new Spectra2(waveLenStart, waveLenEnd, waveLenInc, spectralData);

                if (!spectra.isInitialized())
                {
                    errmsg = "Error converting spectrum data to the required range";
                    return false;
                }

                Spectra2 conformed = spectra.Conform(Convert.ToDouble(c.attrs["WLSTART"]), Convert.ToDouble(c.attrs["WLEND"]),
                    Convert.ToDouble(c.attrs["WLINC"]));
                if (conformed != null && conformed.isInitialized())
                {
                    int countseg = 0;

                    SpectralMath2 bound = components[i].findOperation("BOUND");
                    Spectra2 bounded = null;
                    if (bound != null)
                    {
                        bounded = conformed.Bound(Convert.ToDouble(bound.Args["Start"]), Convert.ToDouble(bound.Args["End"]),
                            Convert.ToDouble(bound.Args["Increment"]));
                    }
                    else
                    {
                        bounded = conformed.Bound(waveLenStart, waveLenEnd, waveLenInc);
                    }

                    bounded.resetSegments();
                    for (int j = 0; j < components[i].treatments.Count(); j++)
                    {
                        var tri = components[i].treatments[j];
                        if (tri != null && tri.Operation == "SEGMENT")
                        {
                            Spectra2 seg = bounded.getSegment(Convert.ToDouble(tri.Args["Start"]), Convert.ToDouble(tri.Args["End"]));
                            if (seg != null && seg.isInitialized())
                            {
                                countseg++;
                                for (int k = 0; k < components[i].treatments.Count(); k++)
                                {
                                    var tr = components[i].treatments[k];
                                    if (tr != null)
                                    {
                                        switch (tr.Operation)
                                        {
                                            case "PRESNV":
                                                seg.SNV(ref tr.Args);
                                                break;
                                            case "PREDETREND":
                                                seg.Detrend(ref tr.Args);
                                                break;
                                            case "PREDERIVATIVE":
                                                seg.Derivative(ref tr.Args);
                                                break;
                                            case "PRESMOOTH":
                                                seg.Smooth(ref tr.Args);
                                                break;
                                            case "PRESKIP":
                                                seg.Skip(ref tr.Args);
                                                break;
                                        }
                                    }
                                }
                                bounded.setSegment(seg);
                            }//end of if
                        }//end of if
                    }//end of foreach 

                    if (countseg == 0)
                    {
                        errmsg = "Error processing spectrum segments";
                        return false;
                    }

                    // DSMN runs on the whole bounded spectrum after segmentation and before
                    // MEANAVE, and a false return from DsMn stops the call. loadPRD gives it a
                    // Method argument and DsMnRefArray, which holds all reference vectors as
                    // bracketed text.
                    SpectralMath2 dsmnarg = c.findOperation("DSMN");

                    if (dsmnarg != null)
                    {
                        if (!bounded.DsMn(ref dsmnarg.Args))
                        {
                            errmsg = "Error performing DsMn treatment";
                            return false;
                        }
                    }

                    SpectralMath2 meanarg = components[i].findOperation("MEANAVE");

                    if (meanarg != null)
                    {
                        bounded.MeanCenter(ref meanarg.Args);
                    }

                    Spectra2 final = bounded.getFinalSpectra();

                    if (final == null || !final.isInitialized())
                    {
                        errmsg = "no spectrum data in final results";
                        return false;
                    }
                    final.zeroing = zeroing;
                    if (!components[i].attrs.ContainsKey("LABSKEW") ||
                        !components[i].attrs.ContainsKey("LABBIAS"))
                    {
                        errmsg = "Missing required parameters in the lab basis calculation";
                        return false;
                    }
                    results[components[i].Name] = final.LabBasis(components[i].dpB, ref components[i].attrs);
                    bool dis2 = false;
                    // usePower2 is compared as text with "True", the exact string loadPRD stores.
                    // Any other value, or a missing key, keeps the square-root form in getH.
                    if (c.regr_vars.ContainsKey("usePower2") && c.regr_vars["usePower2"].ToString() == "True")
                    {
                        dis2 = true;
                    }
                    // getH projects the final spectrum through W[i] and P[i] and compares the
                    // scores with T[i] and SS[i], so all four arrays must be in place for index i
                    // by now.
                    float[] hres = getH(final, i, dis2);
                    H[i] = hres[0];
                    nH[i] = hres[1];
                }
                else
                {
                    errmsg = "Error with spectrum transform to recipe";
                    return false;
                }
            }

            if (results.Count() > 0)
            {
                return true;
            }

            errmsg = "No components found to process";
            return false;
        }


        /// <summary>
        /// Rotates the 8 bits of b left by r. The bits pushed past bit 7 come back at the bottom
        /// through it &gt;&gt; (8 - r), and % 256 drops everything above bit 7. Example: b = 0x81
        /// and r = 1 give (0x102 | 0x01) % 256 = 0x03.
        /// </summary>
        static byte brol(byte b, int r)
        {
            int it = Convert.ToInt32(b);
            return Convert.ToByte(((it << r) | (it >> (8 - r))) % 256);
        }

        /// <summary>
        /// Rotates right, mirroring brol. Example: b = 0x03 and r = 1 give (0x01 | 0x180) % 256 =
        /// 0x81, so bror undoes brol for the same r.
        /// </summary>
        static byte bror(byte b, int r)
        {
            int it = Convert.ToInt32(b);
            return Convert.ToByte(((it >> r) | (it << (8 - r))) % 256);
        }

        /// <summary>
        /// Bounds a count read from a file before it sizes an array or a loop. The count must be
        /// non-negative and no larger than the number of itemSize-byte items the whole stream could
        /// hold; a 1000-byte stream with itemSize 128 accepts 0 to 7. The test uses the total
        /// stream length, not the bytes left after the current position.
        /// </summary>
        private static bool fitsIn(System.IO.Stream s, long count, long itemSize)
        {
            return count >= 0 && count <= s.Length / itemSize;
        }

        /// <summary>
        /// Reads the whole file into memory and hands the bytes to loadRecipeFromByteArray,
        /// returning null for a missing file. The instance this runs on is not changed; the caller
        /// gets a new Recipe.
        /// </summary>
        public Recipe loadRecipe(string fileName)
        {
            if (System.IO.File.Exists(fileName))
            {
                System.IO.FileStream r = new System.IO.FileStream(fileName, System.IO.FileMode.Open);
                if (r != null)
                {
                    byte[] b = new byte[r.Length];
                    // Convert.ToInt32 throws OverflowException for a length above int.MaxValue, so
                    // files of that size fail before being read.
                    r.Read(b, 0, Convert.ToInt32(r.Length));
                    r.Close();
                    return loadRecipeFromByteArray(b);
                }
            }
            return null;
        }

        /// <summary>
        /// Parses a tagged binary model file into a new Recipe. Text is UTF-16, and each section
        /// starts with an 8-byte marker (PRD0, PROP, CRIT, MSCR, RSPC, WPQB, TSCR) that must match,
        /// or the file is closed and null is returned. Several offsets are reduced by one after
        /// reading before being used as positions. The factor arrays are built on this instance's
        /// fields and then assigned to the returned recipe, so both objects share the same arrays.
        /// </summary>
        public Recipe loadPRD(string filename)
        {
            Recipe recipe = new Recipe();
            byte[] b = new byte[1];
            byte[] b2 = new byte[2];
            byte[] b4 = new byte[4];
            byte[] b8 = new byte[8];
            byte[] b10 = new byte[10];
            byte[] b12 = new byte[12];
            byte[] b64 = new byte[64];
            byte[] b96 = new byte[96];

            #region open file and get numComponents
            if (!System.IO.File.Exists(filename))
            {
                return null;
            }
            System.IO.FileStream prd = new System.IO.FileStream(filename, System.IO.FileMode.Open);

            //see if this is a real prd file

            prd.Seek(0, System.IO.SeekOrigin.Begin);
            // Eight bytes of UTF-16 make four characters, so the file must begin with the text
            // PRD0.
            prd.Read(b8, 0, 8);

            if (System.Text.Encoding.Unicode.GetString(b8) != "PRD0")
            {
                prd.Close();
                return null;
            }

            prd.Seek(8, System.IO.SeekOrigin.Begin);
            prd.Read(b4, 0, 4);
            // Only the first two bytes of the 4-byte field are used, read as an Int16. fitsIn then
            // rejects a negative count and any count that needs more 128-byte entries than the
            // file length could hold.
            Int32 numComponents = BitConverter.ToInt16(b4, 0);
            if (!fitsIn(prd, numComponents, 128))
            {
                prd.Close();
                return null;
            }

            Component[] localComponents = new Component[numComponents];
            long[] componentsOffset = new long[numComponents];
            string[] componentInUse = new string[numComponents];
            string[] componentName = new string[numComponents];
            int[] numberPoints = new int[numComponents];
            int[] numberSegmentPoints = new int[numComponents];

            float[] wstart = new float[numComponents];
            float[] wend = new float[numComponents];
            float[] wdelta = new float[numComponents];
            float[][] covER = new float[numComponents][];
            float[] w = new float[numComponents];
            float[][] bVectors = new float[numComponents][];
            int[] snv_order = new int[numComponents];
            int[] detrend_flag = new int[numComponents];
            int[][] derParam = new int[numComponents][];
            char[][] skipFlag = new char[numComponents][];

            T = new float[numComponents][][];

            // parse PRODUCT Offset
            long opos = 0;
            // Each 128-byte table entry holds a 4-byte component offset, reduced by one, and at
            // entry + 64 a 64-byte UTF-16 name of up to 32 characters cut at the first NUL.
            // Position is set to entry + 128 at the end, so each entry is read from its fixed
            // start.
            prd.Seek(128, System.IO.SeekOrigin.Begin);
            for (int j = 0; j < numComponents; j++)
            {
                opos = prd.Position;
                prd.Read(b4, 0, 4);

                componentsOffset[j] = BitConverter.ToInt32(b4, 0) - 1;
                prd.Seek(opos + 64, System.IO.SeekOrigin.Begin);
                prd.Read(b64, 0, 64);
                componentName[j] = System.Text.Encoding.Unicode.GetString(b64);
                //delete null's which indicate end of string
                if (componentName[j].IndexOf('\0') > -1) componentName[j] = componentName[j].Substring(0, componentName[j].IndexOf('\0'));
                prd.Position = opos + 128;
            }
            #endregion

            #region main

            // These arrays are created on the instance fields and handed to the returned recipe by
            // reference at the end of the method.
            W = new float[numComponents][][];
            P = new float[numComponents][][];
            Q = new float[numComponents][];
            SS = new float[numComponents][];
            H = new float[numComponents];
            nH = new float[numComponents];
            for (int j = 0; j < numComponents; j++)
            {
                Component localComponent = new Component();
                localComponents[j] = localComponent;

                localComponents[j].Name = componentName[j];
                // treatments has 20 fixed slots, filled in MSCR order through innerCounter. Slots
                // left empty stay null, which the predict_all loops skip, and a 21st treatment
                // would throw IndexOutOfRangeException.
                localComponents[j].treatments = new SpectralMath2[20];
                // isFD is set from FDFIXL in the CRIT section and read in the DERIV branch of
                // MSCR, which works because CRIT is parsed first.
                int isFD = 0;

                prd.Position = componentsOffset[j];
                prd.Read(b8, 0, 8);
                if (System.Text.Encoding.Unicode.GetString(b8) != "PROP")
                {
                    prd.Close();
                    return null;
                }

                prd.Position = componentsOffset[j] + 8;
                // Twelve 4-byte values follow PROP. The even-indexed ones are reduced by one and
                // used as section offsets from the component start: 0 for CRIT, 2 for MSCR, 4 for
                // RSPC, 6 for WPQB and 8 for TSCR.
                long[] posCheck = new long[12];

                prd.Read(b4, 0, 4);
                posCheck[0] = BitConverter.ToInt32(b4, 0) - 1;
                prd.Read(b4, 0, 4);
                posCheck[1] = BitConverter.ToInt32(b4, 0);
                prd.Read(b4, 0, 4);
                posCheck[2] = BitConverter.ToInt32(b4, 0) - 1;
                prd.Read(b4, 0, 4);
                posCheck[3] = BitConverter.ToInt32(b4, 0);
                prd.Read(b4, 0, 4);
                posCheck[4] = BitConverter.ToInt32(b4, 0) - 1;
                prd.Read(b4, 0, 4);
                posCheck[5] = BitConverter.ToInt32(b4, 0);
                prd.Read(b4, 0, 4);
                posCheck[6] = BitConverter.ToInt32(b4, 0) - 1;
                prd.Read(b4, 0, 4);
                posCheck[7] = BitConverter.ToInt32(b4, 0);
                prd.Read(b4, 0, 4);
                posCheck[8] = BitConverter.ToInt32(b4, 0) - 1;
                prd.Read(b4, 0, 4);
                posCheck[9] = BitConverter.ToInt32(b4, 0);
                prd.Read(b4, 0, 4);
                posCheck[10] = BitConverter.ToInt32(b4, 0) - 1;
                prd.Read(b4, 0, 4);
                posCheck[11] = BitConverter.ToInt32(b4, 0);

                //parse CRITERIA
                prd.Position = componentsOffset[j] + posCheck[0];
                prd.Read(b8, 0, 8);
                if (System.Text.Encoding.Unicode.GetString(b8) != "CRIT")
                {
                    prd.Close();
                    return null;
                }


                // CRIT records begin 128 bytes into the section and are read as 130 fixed 16-byte
                // records: a 12-byte UTF-16 tag of six characters, such as NWAVEL, then a 4-byte
                // value. Position is reset to pos + 16 after each record, so unknown tags are
                // stepped over.
                prd.Position = componentsOffset[j] + posCheck[0] + 128;

                for (int i = 0; i < 130; i++)
                {
                    long pos = prd.Position;
                    prd.Read(b12, 0, 12);
                    if (System.Text.Encoding.Unicode.GetString(b12) == "NWAVEL")
                    {
                        prd.Read(b4, 0, 4);
                        numberPoints[j] = BitConverter.ToInt32(b4, 0);
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b12) == "XWAVEL")
                    {
                        prd.Read(b4, 0, 4);
                        numberSegmentPoints[j] = BitConverter.ToInt32(b4, 0);
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b12) == "NFACTL")
                    {
                        prd.Read(b4, 0, 4);
                        detrend_flag[j] = BitConverter.ToInt32(b4, 0);
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b12) == "WSTRTF")
                    {
                        prd.Read(b4, 0, 4);
                        wstart[j] = BitConverter.ToSingle(b4, 0);
                        localComponent.AddAttr("WLSTART", wstart[j].ToString());
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b12) == "WSTOPF")
                    {
                        prd.Read(b4, 0, 4);
                        wend[j] = BitConverter.ToSingle(b4, 0);
                        localComponent.AddAttr("WLEND", wend[j].ToString());
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b12) == "WINCRF")
                    {
                        prd.Read(b4, 0, 4);
                        wdelta[j] = BitConverter.ToSingle(b4, 0);
                        localComponent.AddAttr("WLINC", wdelta[j].ToString());
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b12) == "FDFIXL")
                    {
                        prd.Read(b4, 0, 4);
                        isFD = BitConverter.ToInt32(b4, 0);
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b12) == "DPOW2L")
                    {
                        prd.Read(b4, 0, 4);
                        // Only the stored value 1 turns usePower2 on; any other value stores
                        // "False".
                        if (BitConverter.ToInt32(b4, 0) == 1)
                        {
                            localComponent.AddReg("usePower2", "True");
                        }
                        else
                        {
                            localComponent.AddReg("usePower2", "False");
                        }
                    }
                    localComponent.AddAttr("LABSKEW", "1"); //these parameters are not in the file.
                    localComponent.AddAttr("LABBIAS", "0"); //but are still used in the code.

                    prd.Position = pos + 16;
                }//end of for

                // parse PRODUCTS
                prd.Position = componentsOffset[j] + posCheck[0] + 30;
                prd.Read(b4, 0, 4);

                Int32 pos2 = BitConverter.ToInt32(b4, 0);

                // get product name
                prd.Position = componentsOffset[j] + posCheck[0] + pos2 - 1;
                // Name records are 128 bytes each: a 12-byte tag, then 96 bytes of UTF-16 text (up
                // to 48 characters) cut at the first NUL. PRPNMU replaces the name taken from the
                // component table, and MTRSNU is kept in componentInUse.
                for (int i = 0; i < 32; i++)
                {
                    long pos = prd.Position;
                    prd.Read(b12, 0, 12);
                    if (System.Text.Encoding.Unicode.GetString(b12) == "PRPNMU")
                    {
                        prd.Read(b96, 0, 96);
                        string m = System.Text.Encoding.Unicode.GetString(b96);
                        if (m.IndexOf('\0') > -1) m = m.Substring(0, m.IndexOf('\0'));
                        localComponents[j].Name = m;
                        componentName[j] = m;

                    }
                    else if (System.Text.Encoding.Unicode.GetString(b12) == "OWNINU")
                    {
                        prd.Read(b96, 0, 96);
                        string m = System.Text.Encoding.Unicode.GetString(b96);
                        if (m.IndexOf('\0') > -1) m = m.Substring(0, m.IndexOf('\0'));
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b12) == "MTRSNU")
                    {
                        prd.Read(b96, 0, 96);
                        componentInUse[j] = System.Text.Encoding.Unicode.GetString(b96);
                        if (componentInUse[j].IndexOf('\0') > -1) componentInUse[j] = componentInUse[j].Substring(0, componentInUse[j].IndexOf('\0'));
                    }
                    prd.Position = pos + 128;
                }

                //read Mass Criteria 
                prd.Position = componentsOffset[j] + posCheck[2];
                prd.Read(b8, 0, 8);
                if (System.Text.Encoding.Unicode.GetString(b8) != "MSCR")
                {
                    prd.Close();
                    return null;
                }

                // The three slots hold the DERIV order, gap and smooth values in that order.
                derParam[j] = new int[3]; //reserve 3 slots


                prd.Position = componentsOffset[j] + posCheck[2] + 8;
                prd.Read(b4, 0, 4);
                // numOper is checked with fitsIn against 10-byte items before it is used as the
                // loop bound.
                Int32 numOper = BitConverter.ToInt32(b4, 0);
                if (!fitsIn(prd, numOper, 10))
                {
                    prd.Close();
                    return null;
                }
                Int32 doSkip = 0;

                // Operation records begin 128 bytes into MSCR and are 32 bytes each: a 10-byte
                // UTF-16 tag of five characters (GETSP, TRIM0, MKSEG and so on) followed by its
                // parameters. Each record that produces a treatment takes the next free slot, so
                // treatments keep the file's order, and predict_all applies PRE* steps in that
                // order.
                prd.Position = componentsOffset[j] + posCheck[2] + 128;
                int innerCounter = 0;
                // parse all Massed operations
                for (int i = 0; i < numOper; i++)
                {
                    long pos = prd.Position;
                    prd.Read(b10, 0, 10);
                    if (System.Text.Encoding.Unicode.GetString(b10) == "GETSP")
                    {
                        prd.Read(b4, 0, 4);
                        Int32 offGETSP = BitConverter.ToInt32(b4, 0);

                    }
                    else if (System.Text.Encoding.Unicode.GetString(b10) == "TRIM0")
                    {
                        // The three floats become the BOUND Start, End and Increment that
                        // predict_all passes to Bound.
                        prd.Read(b4, 0, 4);
                        float trimStart = BitConverter.ToSingle(b4, 0);
                        prd.Read(b4, 0, 4);
                        float trimEnd = BitConverter.ToSingle(b4, 0);
                        prd.Read(b4, 0, 4);
                        float trimDelta = BitConverter.ToSingle(b4, 0);
                        SpectralMath2 math = new SpectralMath2();
                        math.Operation = "BOUND";
                        math.AddArg("Start", trimStart.ToString());
                        math.AddArg("End", trimEnd.ToString());
                        math.AddArg("Increment", trimDelta.ToString());

                        localComponents[j].treatments[innerCounter] = math;
                        innerCounter++;
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b10) == "MKSEG")
                    {
                        // The two floats become the SEGMENT Start and End; in predict_all each
                        // SEGMENT yields one segment, and all PRE* treatments are applied to it.
                        prd.Read(b4, 0, 4);
                        float trimStart = BitConverter.ToSingle(b4, 0);
                        prd.Read(b4, 0, 4);
                        float trimEnd = BitConverter.ToSingle(b4, 0);
                        SpectralMath2 math = new SpectralMath2();
                        math.Operation = "BOUND";
                        math.Operation = "SEGMENT";
                        math.AddArg("Start", trimStart.ToString());
                        math.AddArg("End", trimEnd.ToString());
                        localComponents[j].treatments[innerCounter] = math;
                        innerCounter++;
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b10) == "SNV00")
                    {
                        prd.Read(b4, 0, 4);
                        Int32 gotSNV = BitConverter.ToInt32(b4, 0);
                        // PRESNV is added whatever value is stored. A value other than 1 only
                        // shows a warning box, and loading continues.
                        snv_order[j] = 2; //only support this kind, look at local error code below!
                        SpectralMath2 math = new SpectralMath2();
                        math.Operation = "PRESNV";
                        localComponents[j].treatments[innerCounter] = math;
                        innerCounter++;
                        if (gotSNV != 1)
                        {
                            System.Windows.MessageBox.Show("Warning:\r\n\r\nSNV " + gotSNV.ToString() + " not supported yet.");
                        }
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b10) == "DTRND")
                    {
                        prd.Read(b4, 0, 4);
                        Int32 gotTrend = BitConverter.ToInt32(b4, 0);
                        SpectralMath2 math = new SpectralMath2();
                        math.Operation = "PREDETREND";
                        localComponents[j].treatments[innerCounter] = math;
                        innerCounter++;
                        // As with SNV, PREDETREND is added first and an unexpected value only
                        // raises a warning.
                        if (gotTrend != 1)
                        {
                            System.Windows.MessageBox.Show("Warning:\r\n\r\nDetrend " + gotTrend.ToString() + " not supported yet.");
                        }
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b10) == "DERIV")
                    {
                        // get parameters now:
                        prd.Read(b4, 0, 4);
                        // After the flag come three ints (order, gap, smooth) and two 2-byte
                        // fields; only the second 2-byte field is kept, as the skip switch.
                        Int32 gotDerv = BitConverter.ToInt32(b4, 0);
                        prd.Read(b4, 0, 4);
                        derParam[j][0] = BitConverter.ToInt32(b4, 0);	// ORDER
                        prd.Read(b4, 0, 4);
                        derParam[j][1] = BitConverter.ToInt32(b4, 0);	// GAP
                        prd.Read(b4, 0, 4);
                        derParam[j][2] = BitConverter.ToInt32(b4, 0);	// SMOOTH
                        prd.Read(b2, 0, 2);
                        prd.Read(b2, 0, 2);
                        doSkip = BitConverter.ToInt16(b2, 0);                  //SKIP

                        // The two checks form an else-if chain, so an order above 4 hides the
                        // smooth warning; neither check stops loading.
                        if (derParam[j][0] > 4)
                        {
                            System.Windows.MessageBox.Show("Warning:\r\n\r\nOnly models with a drivative up to 4 are supported");

                        }
                        else if (derParam[j][2] > 20)
                        {
                            System.Windows.MessageBox.Show("Warning:\r\n\r\nOnly models with a smooth up to 20 datapoints are supported");

                        }
                        // With skip on, every (numberPoints / numberSegmentPoints)-th point is
                        // marked '1', using the NWAVEL and XWAVEL values from CRIT. Integer
                        // division means 700 and 350 mark points 0, 2, 4 and so on. A quotient of
                        // zero, from XWAVEL being 0 or larger than NWAVEL, makes the modulo throw
                        // DivideByZeroException.
                        if (doSkip == 1)
                        {
                            skipFlag[j] = new char[numberPoints[j]];
                            for (int n = 0; n < numberPoints[j]; n++)
                            {
                                if (n % (numberPoints[j] / numberSegmentPoints[j]) == 0)
                                    skipFlag[j][n] = '1';
                            }
                        }
                        SpectralMath2 math = new SpectralMath2();
                        math.Operation = "PREDERIVATIVE";
                        math.AddArg("Order", derParam[j][0].ToString());
                        math.AddArg("Gap", derParam[j][1].ToString());
                        math.AddArg("Smooth", derParam[j][2].ToString());

                        // Skip and Ddefuc are stored as lower-case "true" or "false" text, and the
                        // whole dictionary is later passed to Spectra2.Derivative.
                        if (doSkip == 1)
                            math.AddArg("Skip", "true");
                        else
                            math.AddArg("Skip", "false");

                        if (isFD == 1)
                            math.AddArg("Ddefuc", "true");
                        else
                            math.AddArg("Ddefuc", "false");

                        localComponents[j].treatments[innerCounter] = math;
                        innerCounter++;
                        // The derivative treatment is already stored when this check runs, so a
                        // flag other than 1 only adds a warning.
                        if (gotDerv != 1)
                        {
                            System.Windows.MessageBox.Show("Warning:\r\n\r\nDerivative flag: " + gotDerv.ToString() + " not supported yet.");
                        }
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b10) == "FMEAN")
                    {
                        // MEANAVE is created with no arguments here; its MeanRefArray is attached
                        // later from the RSPC section.
                        SpectralMath2 math = new SpectralMath2();
                        math.Operation = "MEANAVE";
                        localComponents[j].treatments[innerCounter] = math;
                        innerCounter++;
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b10) == "SKIP0")
                    {
                        // The first int becomes the PRESKIP Gap argument.
                        prd.Read(b4, 0, 4);
                        Int32 mathPreprocessorSkip = BitConverter.ToInt32(b4, 0);
                        prd.Read(b4, 0, 4);
                        Int32 mathPreprocessorSkipGap = BitConverter.ToInt32(b4, 0);
                        SpectralMath2 math = new SpectralMath2();
                        math.Operation = "PRESKIP";
                        math.AddArg("Gap", mathPreprocessorSkip.ToString());
                        localComponents[j].treatments[innerCounter] = math;
                        innerCounter++;
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b10) == "SMUTH")
                    {
                        // The stored int becomes the PRESMOOTH Gap argument.
                        prd.Read(b4, 0, 4);
                        int mathPreprocessorSmooth = BitConverter.ToInt32(b4, 0);
                        SpectralMath2 math = new SpectralMath2();
                        math.Operation = "PRESMOOTH";
                        math.AddArg("Gap", mathPreprocessorSmooth.ToString());
                        localComponents[j].treatments[innerCounter] = math;
                        innerCounter++;
                    }
                    else if (System.Text.Encoding.Unicode.GetString(b10) == "DSMN0")
                    {
                        // The stored int becomes the DSMN Method argument; DsMnRefArray is
                        // attached after RSPC is read.
                        prd.Read(b4, 0, 4);

                        int mathPreprocessDsMn = BitConverter.ToInt32(b4, 0);
                        SpectralMath2 math = new SpectralMath2();
                        math.Operation = "DSMN";
                        math.AddArg("Method", mathPreprocessDsMn.ToString());
                        localComponents[j].treatments[innerCounter] = math;
                        innerCounter++;

                    }
                    else if (System.Text.Encoding.Unicode.GetString(b10) == "RGMTD")
                    {
                        prd.Read(b4, 0, 4);
                        int mathCorePartialLeastSquares = BitConverter.ToInt32(b4, 0);
                    }
                    // Position jumps to pos + 32 whatever was read, so any tag, known or not,
                    // leaves the reader at the start of the next record.
                    prd.Position = pos + 32;
                }//end of for

                prd.Position = componentsOffset[j] + posCheck[4];
                prd.Read(b8, 0, 8);
                if (System.Text.Encoding.Unicode.GetString(b8) != "RSPC")
                {
                    prd.Close();
                    return null;
                }

                // number of reference vectors
                prd.Position = componentsOffset[j] + posCheck[4] + 8;
                // numfull is the number of reference vectors and numseg the length of each.
                // (long)numfull * numseg keeps the product from overflowing int before fitsIn
                // compares it with the file size.
                prd.Read(b4, 0, 4);
                int numfull = BitConverter.ToInt32(b4, 0);

                // segment length
                prd.Position = componentsOffset[j] + posCheck[4] + 12;
                prd.Read(b4, 0, 4);
                Int32 numseg = BitConverter.ToInt32(b4, 0);
                if (!fitsIn(prd, numseg, 4) || !fitsIn(prd, numfull, 4) || !fitsIn(prd, (long)numfull * numseg, 4))
                {
                    prd.Close();
                    return null;
                }
                covER[j] = new float[numseg];

                // Vectors start 128 bytes into RSPC as numseg floats each, turned into bracketed
                // text. Two vectors 1, 2 and 3, 4 give mRskFull "[[1,2],[3,4]]", and mRsVec ends
                // as "[3,4]". covER[j] is overwritten by each vector, so it keeps the last one.
                prd.Position = componentsOffset[j] + posCheck[4] + 128;
                string mRskFull = "[";
                string mRsVec = "";
                for (int i = 0; i < numfull; i++)
                {
                    mRsVec = "[";
                    for (int k = 0; k < numseg; k++)
                    {
                        prd.Read(b4, 0, 4);
                        covER[j][k] = BitConverter.ToSingle(b4, 0);
                        mRsVec = mRsVec + covER[j][k].ToString() + ",";
                    }
                    mRsVec = mRsVec.Substring(0, mRsVec.Length - 1) + "]";
                    mRskFull = mRskFull + mRsVec + ",";
                }
                mRskFull = mRskFull.Substring(0, mRskFull.Length - 1) + "]";

                //give the last vector to the mean center guy
                for (int i = 0; i < localComponents[j].treatments.Length; i++)
                {
                    if (localComponents[j].treatments[i] != null && localComponents[j].treatments[i].Operation == "MEANAVE")
                        localComponents[j].treatments[i].AddArg("MeanRefArray", mRsVec);

                    if (localComponents[j].treatments[i] != null && localComponents[j].treatments[i].Operation == "DSMN")
                        localComponents[j].treatments[i].AddArg("DsMnRefArray", mRskFull);

                } //end for

                prd.Position = componentsOffset[j] + posCheck[6];
                prd.Read(b8, 0, 8);
                if (System.Text.Encoding.Unicode.GetString(b8) != "WPQB")
                {
                    prd.Close();
                    return null;
                }

                // Sixteen ints follow WPQB. The code uses posEigen[2] as the factor count and
                // posEigen[3] as the points per row; 6, 8, 10 and 14, each reduced by one, are
                // offsets inside WPQB for W, P, Q and the regression vector.
                long[] posEigen = new long[16];
                prd.Position = componentsOffset[j] + posCheck[6] + 8;

                prd.Read(b4, 0, 4);
                posEigen[0] = BitConverter.ToInt32(b4, 0);	//Htms

                prd.Read(b4, 0, 4);
                posEigen[1] = BitConverter.ToInt32(b4, 0);	// Hlens

                prd.Read(b4, 0, 4);
                posEigen[2] = BitConverter.ToInt32(b4, 0);	// WTMS

                prd.Read(b4, 0, 4);
                posEigen[3] = BitConverter.ToInt32(b4, 0);	//Wlens

                prd.Read(b4, 0, 4);
                posEigen[4] = BitConverter.ToInt32(b4, 0);	//Ptms

                prd.Read(b4, 0, 4);
                posEigen[5] = BitConverter.ToInt32(b4, 0);	//Plens

                prd.Read(b4, 0, 4);
                posEigen[6] = BitConverter.ToInt32(b4, 0) - 1;//Qoffs

                prd.Read(b4, 0, 4);
                posEigen[7] = BitConverter.ToInt32(b4, 0);	//Qlens

                prd.Read(b4, 0, 4);
                posEigen[8] = BitConverter.ToInt32(b4, 0) - 1;//Woffs

                prd.Read(b4, 0, 4);
                posEigen[9] = BitConverter.ToInt32(b4, 0); // wlens

                prd.Read(b4, 0, 4);
                posEigen[10] = BitConverter.ToInt32(b4, 0) - 1;//Poffs

                prd.Read(b4, 0, 4);
                posEigen[11] = BitConverter.ToInt32(b4, 0); // plens

                prd.Read(b4, 0, 4);
                posEigen[12] = BitConverter.ToInt32(b4, 0) - 1;

                prd.Read(b4, 0, 4);
                posEigen[13] = BitConverter.ToInt32(b4, 0);

                prd.Read(b4, 0, 4);
                posEigen[14] = BitConverter.ToInt32(b4, 0) - 1;

                prd.Read(b4, 0, 4);
                posEigen[15] = BitConverter.ToInt32(b4, 0);

                // Both dimensions and their product are checked against the file size before any
                // of the W, P, Q or b arrays is allocated.
                if (!fitsIn(prd, posEigen[2], 4) || !fitsIn(prd, posEigen[3], 4) || !fitsIn(prd, posEigen[2] * posEigen[3], 4))
                {
                    prd.Close();
                    return null;
                }

                prd.Position = componentsOffset[j] + posCheck[6] + posEigen[6];
                W[j] = new float[posEigen[2]][];

                for (int p = 0; p < posEigen[2]; p++)
                {
                    W[j][p] = new float[posEigen[3]];
                }
                // The file stores W point by point, with all factors for one point together. With
                // 2 factors and 3 points, floats f0 to f5 fill W[0][0] = f0, W[1][0] = f1, W[0][1]
                // = f2, W[1][1] = f3, and so on.
                for (int p = 0; p < posEigen[3]; p++)
                {
                    for (int q = 0; q < posEigen[2]; q++)
                    {
                        prd.Read(b4, 0, 4);
                        W[j][q][p] = BitConverter.ToSingle(b4, 0);
                    }
                }

                prd.Position = componentsOffset[j] + posCheck[6] + posEigen[8];
                P[j] = new float[posEigen[2]][];
                // p

                for (int p = 0; p < posEigen[2]; p++)
                {
                    P[j][p] = new float[posEigen[3]];
                }
                // P uses the same point-major layout as W, with the same dimensions.
                for (int p = 0; p < posEigen[3]; p++)
                {
                    for (int q = 0; q < posEigen[2]; q++)
                    {
                        prd.Read(b4, 0, 4);
                        P[j][q][p] = BitConverter.ToSingle(b4, 0);
                    }
                }

                prd.Position = componentsOffset[j] + posCheck[6] + posEigen[10];
                // Q has one float per factor, read in order from its offset.
                Q[j] = new float[posEigen[2]];
                // q

                for (int p = 0; p < posEigen[2]; p++)
                {
                    prd.Read(b4, 0, 4);
                    Q[j][p] = BitConverter.ToSingle(b4, 0);
                }

                prd.Position = componentsOffset[j] + posCheck[6] + posEigen[14];
                prd.Read(b4, 0, 4);
                w[j] = BitConverter.ToSingle(b4, 0);

                // The float at offset 14 comes first and goes into b2tmp[0], followed by
                // posEigen[3] floats. setB therefore receives posEigen[3] + 1 values: w 0.5 and a
                // vector 1, 2 give [0.5, 1, 2].
                bVectors[j] = new float[posEigen[3]];
                double[] b2tmp = new double[posEigen[3] + 1];

                b2tmp[0] = w[j];

                for (int p = 0; p < posEigen[3]; p++)
                {
                    prd.Read(b4, 0, 4);
                    bVectors[j][p] = BitConverter.ToSingle(b4, 0);
                    b2tmp[p + 1] = bVectors[j][p];
                }

                localComponent.setB(b2tmp);


                prd.Position = componentsOffset[j] + posCheck[8];
                prd.Read(b8, 0, 8);
                if (System.Text.Encoding.Unicode.GetString(b8) != "TSCR")
                {
                    prd.Close();
                    return null;
                }

                prd.Position = componentsOffset[j] + posCheck[8] + 12;
                prd.Read(b4, 0, 4);
                // numT is taken from the first two bytes of the 4-byte field at TSCR + 12. numT *
                // posEigen[2] is computed as a long, because posEigen is long[].
                int numT = BitConverter.ToInt16(b4, 0);
                if (!fitsIn(prd, numT, 4) || !fitsIn(prd, numT * posEigen[2], 4))
                {
                    prd.Close();
                    return null;
                }
                T[j] = new float[numT][];

                SS[j] = new float[posEigen[2]];

                // Training records start 384 bytes into TSCR and are 256 bytes each: 64 bytes
                // skipped, a 4-byte id, then one float per factor. Position is reset to pos + 256
                // after each record.
                prd.Position = componentsOffset[j] + posCheck[8] + 384;

                for (int p = 0; p < numT; p++)
                {
                    var pos = prd.Position;
                    T[j][p] = new float[posEigen[2]];
                    prd.Read(b64, 0, 64);

                    //[ID]
                    prd.Read(b4, 0, 4);
                    //1st skip id, read rest...
                    for (int q = 0; q < posEigen[2]; q++)
                    {
                        prd.Read(b4, 0, 4);
                        T[j][p][q] = BitConverter.ToSingle(b4, 0);
                        // SS[j][q] collects the sum of squared scores of factor q over all
                        // training records; the loop below turns it into the mean.
                        SS[j][q] += T[j][p][q] * T[j][p][q];
                    }
                    prd.Position = pos + 256;
                }
                //Hotelling Explained Variance Part. one time operation for each component
                for (int q = 0; q < posEigen[2]; q++)
                {
                    // Example: scores 1 and 3 for one factor over two samples give (1 + 9) / 2 =
                    // 5. getH later divides by this value to scale that factor.
                    SS[j][q] = SS[j][q] / numT;

                }
            }//end of large for

            #endregion main

            // mn takes the MTRSNU text of the first component, which is null if that tag was
            // absent; with zero components this index throws.
            recipe.mn = componentInUse[0];
            // sn is carried over from this instance, not read from the file.
            recipe.sn = sn;

            recipe.T = T;
            recipe.W = W;
            recipe.P = P;
            recipe.Q = Q;
            recipe.SS = SS;
            recipe.H = H;
            recipe.nH = nH;

            recipe.components = localComponents;

            prd.Close();

            return recipe;
        }

        /// <summary>
        /// Reads a correction file into filestd, filestdb and filestdq on this instance and sets
        /// sns and mns from its text fields. Returns 0 on success; -1 for a missing file, a wrong
        /// first byte or a size rejected by fitsIn; -2 for the rejected second byte or a version
        /// other than 6. A failing call returns before the arrays are assigned, so arrays from an
        /// earlier load stay in effect for predict_all.
        /// </summary>
        public int loadSTF(string filename)
        {
            if (!System.IO.File.Exists(filename))
            {
                return -1;
            }

            System.IO.FileStream stf = new System.IO.FileStream(filename, System.IO.FileMode.Open);
            stf.Seek(0, System.IO.SeekOrigin.Begin);

            byte[] b = new byte[1];
            byte[] b2 = new byte[2];
            byte[] b4 = new byte[4];
            byte[] b8 = new byte[8];
            byte[] b9 = new byte[9];
            byte[] b24 = new byte[24];
            byte[] b32 = new byte[32];
            byte[] b48 = new byte[48];
            byte[] b64 = new byte[64];
            byte[] b256 = new byte[256];

            stf.Seek(0, System.IO.SeekOrigin.Begin);

            stf.Read(b2, 0, 2);
            // The first byte must be 0x55 and the second must not be 0x4e; the two failures return
            // different codes.
            if (b2[0] != 0x55)
            {
                stf.Close();
                return -1;
            }
            if (b2[1] == 0x4e)
            {
                stf.Close();
                return -2;
            }

            stf.Seek(4, System.IO.SeekOrigin.Begin);
            stf.Read(b2, 0, 2);
            // The version is the Int16 at offset 4, and only 6 is accepted.
            Int16 vn = BitConverter.ToInt16(b2, 0); //2-5 version

            if (vn != 6)
            {
                stf.Close();
                return -2;
            }

            stf.Seek(690, System.IO.SeekOrigin.Begin);
            stf.Read(b32, 0, 32);
            // sns is 32 bytes of UTF-16 at offset 690, up to 16 characters, cut at the first NUL.
            sns = System.Text.Encoding.Unicode.GetString(b32); //690-721 s/n
            if (sns.IndexOf('\0') > -1) sns = sns.Substring(0, sns.IndexOf('\0'));
            //722 pad

            stf.Read(b2, 0, 2);
            // The length and the three floats after it are read in sequence; the Seek to 1074
            // below moves the reader on regardless of them.
            stf.Read(b4, 0, 4);
            Int32 stfIlen = BitConverter.ToInt32(b4, 0);
            stf.Read(b4, 0, 4);
            float stfXstrt = BitConverter.ToSingle(b4, 0);
            stf.Read(b4, 0, 4);
            float stfXstop = BitConverter.ToSingle(b4, 0);
            stf.Read(b4, 0, 4);
            float stfXdelta = BitConverter.ToSingle(b4, 0);

            stf.Seek(1074, System.IO.SeekOrigin.Begin);
            stf.Read(b32, 0, 32);
            // mns is read the same way as sns: 32 bytes at offset 1074, cut at the first NUL.
            mns = System.Text.Encoding.Unicode.GetString(b32); //1074-1106 m/n
            if (mns.IndexOf('\0') > -1) mns = mns.Substring(0, mns.IndexOf('\0'));

            stf.Read(b2, 0, 2);
            stf.Read(b4, 0, 4);
            Int32 mathStdIlen = BitConverter.ToInt32(b4, 0);
            // 3L makes the product a long. Three arrays of mathStdIlen 4-byte floats must fit
            // within the file length, and a negative count also fails.
            if (!fitsIn(stf, 3L * mathStdIlen, 4))
            {
                stf.Close();
                return -1;
            }
            stf.Read(b4, 0, 4);
            float mathStdXstrt = BitConverter.ToSingle(b4, 0);
            stf.Read(b4, 0, 4);
            float mathStdXstop = BitConverter.ToSingle(b4, 0);
            stf.Read(b4, 0, 4);
            float mathStdXdelta = BitConverter.ToSingle(b4, 0);


            //get arrays

            filestd = new float[mathStdIlen];
            filestdb = new float[mathStdIlen];
            filestdq = new float[mathStdIlen];

            // The three arrays lie back to back from offset 1664. With mathStdIlen 2, filestd
            // takes bytes 1664 to 1671, filestdb 1672 to 1679 and filestdq 1680 to 1687.
            stf.Seek(1664, System.IO.SeekOrigin.Begin);
            for (int i = 0; i < mathStdIlen; i++)
            {
                stf.Read(b4, 0, 4);
                filestd[i] = BitConverter.ToSingle(b4, 0);
            }

            for (int i = 0; i < mathStdIlen; i++)
            {
                stf.Read(b4, 0, 4);
                filestdb[i] = BitConverter.ToSingle(b4, 0);
            }

            for (int i = 0; i < mathStdIlen; i++)
            {
                stf.Read(b4, 0, 4);
                filestdq[i] = BitConverter.ToSingle(b4, 0);
            }

            stf.Close();
            return 0;
        }


        /// <summary>
        /// Works on a copy of the input in four in-place passes, then reads the result as UTF-16
        /// JSON into a new Recipe. Each pass combines bit rotations, with counts looked up in cr
        /// and cl by position modulo 8, with XOR against another byte of the buffer. The direction
        /// of each loop decides whether that other byte has already changed in the same pass, so
        /// reversing or reordering a loop changes the output.
        /// </summary>
        public static Recipe loadRecipeFromByteArray(byte[] inb)
        {
            byte[] buffer = new byte[System.Linq.Enumerable.Count(inb)];
            Array.Copy(inb, buffer, System.Linq.Enumerable.Count(inb));
            int len = System.Linq.Enumerable.Count(inb);
            // Pass 1 runs from the last byte down: rotate right by cr[(i + 5) % 8], then XOR with
            // the byte at the mirrored index len - i - 1. In the upper half the mirror is a lower
            // index not yet visited; in the lower half it has already been changed by this pass.
            for (int i = (len - 1); i >= 0; i--)
            {
                buffer[i] = bror(buffer[i], cr[(i + 5) % 8]);
                buffer[i] = (byte)(buffer[i] ^ buffer[len - i - 1]);
            }

            // Pass 2 runs from the end down: byte i + 1 is XORed with byte i rotated left by cr[i
            // % 8]. Because i runs downward, byte i still holds its pass-1 value when it is used.
            for (int i = (len - 2); i >= 0; i--)
            {
                buffer[i + 1] = (byte)(buffer[i + 1] ^ brol(buffer[i], cr[i % 8]));
            }

            // Pass 3 repeats the shape of pass 1, but rotates left by cl[(i + 3) % 8] before the
            // XOR with the mirrored byte.
            for (int i = (len - 1); i >= 0; i--)
            {
                buffer[i] = brol(buffer[i], cl[(i + 3) % 8]);
                buffer[i] = (byte)(buffer[i] ^ buffer[len - i - 1]);
            }

            // Pass 4 runs upward: byte i is XORed with byte i + 1 rotated right by cr[i % 8].
            // Going upward means byte i + 1 still holds its pass-3 value.
            for (int i = 0; i < len - 1; i++)
            {
                buffer[i] = (byte)(buffer[i] ^ bror(buffer[i + 1], cr[i % 8]));
            }

            // Encoding.Unicode reads the bytes as UTF-16 little-endian, two bytes per character.
            String json = System.Text.Encoding.Unicode.GetString(buffer); // you need to know encoding a PRIORI

            try
            {
                // This first parse only tests that the text parses. Any exception, not only a JSON
                // error, returns null; otherwise the text is parsed again below for the returned
                // object.
                var myDeserializedObjList = (Recipe)Newtonsoft.Json.JsonConvert.DeserializeObject(json, typeof(Recipe));
            }
            catch (Exception e)
            {
                String m = e.Message;
                return null;
            }

            return (Recipe)Newtonsoft.Json.JsonConvert.DeserializeObject(json, typeof(Recipe));
        }


        /// <summary>
        /// Returns two values for component i: element 0 is the scaled size of the sample's factor
        /// scores, and element 1 is the scaled distance to the nearest training score vector in
        /// T[i]. The scores come from projecting the processed spectrum through W[i] and deflating
        /// with P[i], one factor at a time. processed must be at least as long as each W row, and
        /// SS[i] and each T row need one entry per factor. The local H hides the field of the same
        /// name.
        /// </summary>
        private float[] getH(Spectra2 final, int i, bool dis2)
        {
            double[] processed = final.getProcessedSpectra();

            float[] H = new float[2];
            // With no W arrays loaded, both values stay 0.
            if (W == null)
                return H;

            float[] t = new float[W[i].Length];

            for (int j = 0; j < W[i].Length; j++)
            {
                for (int k = 0; k < W[i][j].Length; k++)
                {
                    // Score j is the dot product of the current spectrum with W row j, and the
                    // spectrum then loses t[j] times P row j before the next factor. Example:
                    // processed [1, 2] and W row [0.5, 0.5] give t = 1.5; with P row [1, 0],
                    // processed becomes [1 - 1.5, 2] = [-0.5, 2].
                    t[j] = t[j] + (float)(processed[k] * W[i][j][k]);
                }
                for (int k = 0; k < W[i][j].Length; k++)
                {
                    processed[k] = processed[k] - t[j] * P[i][j][k];
                }
            }

            // When the scores add up to exactly zero, the residual left after all factors is
            // projected onto each P row and added to t.
            if (Accord.Math.Matrix.Sum(t) == 0)
            {
                for (int j = 0; j < W[i].Length; j++)
                {
                    for (int k = 0; k < W[i][j].Length; k++)
                    {
                        t[j] = t[j] + (float)(processed[k] * P[i][j][k]);
                    }
                }
            }

            // Each factor with nonzero SS adds sqrt(t*t/SS), or t*t/SS when dis2 is set. A factor
            // whose SS is zero sets the running sum back to 0. Example: t = [4, 1] and SS = [4, 1]
            // give 2 + 1 = 3, then 3 / 2 = 1.5; with dis2 they give 4 + 1 = 5, then 2.5.
            for (int k = 0; k < W[i].Length; k++)
            {
                if (Math.Abs(SS[i][k]) > 0)
                {
                    if (!dis2)
                        H[0] = H[0] + (float)Math.Sqrt(t[k] * t[k] / SS[i][k]);
                    else
                        H[0] = (float)(H[0] + (t[k] * t[k] / SS[i][k]));
                }
                else
                    H[0] = 0;
            }

            // The sum is divided by the number of factors; with no factors it stays 0.
            if (W[i].Length != 0)
                H[0] = H[0] / W[i].Length;

            float[] score = new float[W[i].Length];

            //nH
            H[1] = 1000000f * W[i].Length;

            // Each training row's distance uses the same per-factor form as element 0, but factors
            // with zero SS are skipped here rather than resetting the sum. The smallest distance
            // is kept.
            for (int j = 0; j < T[i].Length; j++)
            {
                float distance = 0;
                for (int k = 0; k < W[i].Length; k++)
                {
                    if (Math.Abs(SS[i][k]) > 0)
                    {
                        if (!dis2)
                            distance = distance + (float)Math.Sqrt((t[k] - T[i][j][k]) * (t[k] - T[i][j][k]) / SS[i][k]);
                        else
                            distance = distance + (float)((t[k] - T[i][j][k]) * (t[k] - T[i][j][k]) / SS[i][k]);
                    }
                }
                if (distance < H[1])
                    H[1] = distance;
            }

            if (W[i].Length != 0)
                H[1] = H[1] / W[i].Length;

            return H;
        }

        //
        // printOut collects all samplename, sample description etc and puts them together to send them to a printer
        // see "createOutput" for existing output options
        //
        public int printOut(string printer, string samplename, string sampleid, OutputFormat of, CalModel cm)
        {
            // Builds printer text with exists true (no header) and printerflag true (name-labelled
            // lines for displayed constituents only). It then sends the text through one of two
            // printer routes picked from the printer name, case-insensitively, and returns -1
            // without printing when neither name matches.
            string strOutput = createOutput(samplename, sampleid, of, cm, true, true);

            // if it is Zebra, then we can use the label format
            if (printer.ToLower().Contains("zebra"))
            {
                // replace newline with newline and text word wrap
                int vOffset = 100; // start value
                // Relies on ReplaceFirst rewriting one newline per pass. Each line break becomes a
                // field end and a new field origin, with the y offset starting at 100 and growing
                // by 50, so the third line is placed at 150.
                while (strOutput.Contains("\n"))
                {
                    strOutput = strOutput.ReplaceFirst("\n", "^FS\r^FO50, " + vOffset + " ^ADN,32,18 ^FD");
                    vOffset = vOffset + 50; // line height
                }

                // The "\r" from the field breaks, and any already in the text, becomes "\r\n"
                // before the text is wrapped in the start and end commands.
                strOutput = strOutput.Replace("\r", "\r\n");
                string strZebra = "^XA\r\n^FO50,50 ^ADN,32,18 ^FD" + strOutput + "^FS\r\n^XZ";

                // The label text is written to print.label in a fixed public folder, then
                // File.Copy sends that file to the printer path passed in.
                string tempDir = Environment.ExpandEnvironmentVariables(@"c:\users\public\RallaRa\Temp\");

                string filename = tempDir + "\\print.label";
                System.IO.StreamWriter outFile = new System.IO.StreamWriter(filename, false);
                outFile.WriteLine(strZebra);
                outFile.Close();
                System.IO.File.Copy(filename, printer);
            }
            // if an epson, then we can print locally
            else if (printer.ToLower().Contains("epson"))
            {
                // The static field is set before Print, because PrintReceiptPage runs during Print
                // and draws whatever the field holds.
                epsonout = strOutput;
                System.Drawing.Printing.PrintDocument pd = new System.Drawing.Printing.PrintDocument();
                pd.DocumentName = "Customer Receipt";
                pd.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(PrintReceiptPage);
                // StandardPrintController prints without the status dialog that PrintDocument
                // shows by default.
                pd.PrintController = new System.Drawing.Printing.StandardPrintController();

                // set printer name to the corresponding system printer
                System.Drawing.Printing.PrinterSettings printerSettings = new System.Drawing.Printing.PrinterSettings();
                // Only the part after the last backslash is used as the system printer name, so
                // "\\\\server\\Printer1" becomes "Printer1".
                printerSettings.PrinterName = printer.Substring(printer.LastIndexOf("\\") + 1);
                // assign printer name to the method printerSettings
                pd.PrinterSettings = printerSettings;
                pd.Print();
                pd.Dispose();
            }
            else
                return -1;
            return 0;
        }

        //
        // writeLIMS collects all samplename, sample description etc and puts them together to store them in a dB
        // see "createOutput" for existing output options
        //
        public int writeLIMS(string filename, string samplename, string sampleid, OutputFormat of, CalModel cm)
        {
            #region header
            // Appends one createOutput result to a .csv file and writes the header only when the
            // file did not exist before this call. The separator rules here match createOutput's,
            // so sampleid can be cleaned of the separator before it is passed on.
            string outputSeparator = of.Separator;
            if (outputSeparator.Length == 0)
            {
                outputSeparator = " ";
            }
            if (outputSeparator == "TAB")
                outputSeparator = "\t";
            // When the culture writes decimals with a comma, a comma separator would split numbers
            // such as 1,25 into two fields, so ';' is used instead.
            if (outputSeparator == "," && System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
            {
                outputSeparator = ";";
            }

            // Carriage returns and separator characters become spaces, so the description cannot
            // add fields or break the row.
            sampleid = sampleid.Replace("\r", " ").Replace(outputSeparator, " ");

            System.DateTime now = DateTime.Now;
            // Fileformat 1 keeps the folder and swaps the name for a yyyyMMdd-HHmmss time stamp,
            // so "dir\\run" becomes "dir\\" plus the stamp and then ".csv", giving a new file on
            // each call.
            if (of.Fileformat == 1)
                filename = filename.Substring(0, filename.LastIndexOf("\\") + 1) + String.Format("{0:yyyyMMdd-HHmmss}", now);

            filename = filename + ".csv";

            bool fileexists = false;
            // The existence test runs before the write, so the first write to a new file gets the
            // header from createOutput.
            if (System.IO.File.Exists(filename))
            {
                fileexists = true;
            }

            string content = createOutput(samplename, sampleid, of, cm, fileexists, false);

            try
            {
                // The StreamWriter opens in append mode, so each call adds lines to the end of the
                // file.
                System.IO.StreamWriter outFile = new System.IO.StreamWriter(filename, true);
                outFile.WriteLine(content);
                outFile.Close();
            }
            catch (Exception e)
            {
                String s = e.Message;
                // After the message box, the write is tried once more; an exception from this
                // second attempt is not caught here and reaches the caller.
                System.Windows.MessageBox.Show("Close the program that uses the file " + filename + " before you continue.", "ERROR");

                System.IO.StreamWriter outFile = new System.IO.StreamWriter(filename, true);
                outFile.WriteLine(content);
                outFile.Close();
            }

            #endregion pref section of file
            return 0;
        }

        
        /// <summary>
        /// Builds an optional header and one body of values, in the order given by the
        /// ';'-separated Sequence in the OutputFormat. The header is written only when exists is
        /// false and orientation is 0. Orientation 0 lays values out in a row, orientation 1 puts
        /// one value per line, and orientation 2 puts a label and value per line. printerflag
        /// switches constituents to "Name:" lines and keeps only those marked for display.
        /// </summary>
        public string createOutput(string samplename, string sampleid, OutputFormat of, CalModel cm, bool exists, bool printerflag)
        {
            string retString = "";
            try
            {
                List<Const> consts = null;
                string productName = "";
                string productCode = "";
                string modelFile = "";
                if (cm != null)
                {
                    // With a model, constituents, product name, code and file name all come from
                    // its first model file, so consts[i] must line up with rresults entry i.
                    consts = cm.ModelFiles[0].Constituents;
                    productName = cm.Name;
                    productCode = cm.ModelFiles[0].Code;
                    modelFile = cm.ModelFiles[0].FileName;
                }
                else
                {
                    consts = new List<Const>();
                    // Without a model, one Const is made per rresults entry, named after its key,
                    // so the counts match by construction.
                    for (int i = 0; i < rresults.Count; i++)
                        consts.Add(new Const(rresults.ElementAt(i).Key, rresults.ElementAt(i).Key, 0, 1, "", 2, true, i + 1, 0.0f, 0.0f, 0.0f, 0.0f));
                    productName = "";
                    productCode = "";
                    modelFile = "";
                }

                #region defines if mn is specified in user interface
                // Each entry's position in this list is its meaning below, from 0 for the sample
                // name to 22 for the fixed-string prefix, so the order must not change. Sequence
                // entries match by exact text, except the fixed string, which matches by prefix.
                // Entry 19 adds a form feed character (12) to the body.
                List<String> resnames = new List<string>();
                resnames.Add("Sample - Sample name");
                resnames.Add("Sample - Sample description");
                resnames.Add("Product - Product name");
                resnames.Add("Product - Product code");
                resnames.Add("Product - Model file name");
                resnames.Add("User defined field 1");
                resnames.Add("User defined field 2");
                resnames.Add("User defined field 3");
                resnames.Add("User defined field 4");
                resnames.Add("User defined field 5");
                resnames.Add("Scan - Date");
                resnames.Add("Scan - Time");
                resnames.Add("Scan - Date Time");
                resnames.Add("Prediction - Constituent 1..n");
                resnames.Add("Prediction - gH 1..n");
                resnames.Add("Prediction - nH 1..n");
                resnames.Add("Prediction - Constituent, gH, nH 1..n");
                resnames.Add("PCA - gH");
                resnames.Add("PCA - nH");
                resnames.Add("Printing - Page feed");
                resnames.Add("Printing - Empty column");
                resnames.Add("Printing - Line feed");
                resnames.Add("Printing - Fixed string");
                #endregion

                #region get separators and orientation
                string outputSeparator = of.Separator;
                if (outputSeparator.Length == 0)
                {
                    outputSeparator = " ";
                }
                // Unlike writeLIMS, any "TAB" inside the separator text is replaced, not only a
                // separator that is exactly "TAB".
                outputSeparator = outputSeparator.Replace("TAB", "\t");
                if (outputSeparator == "," && System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
                {
                    outputSeparator = ";";
                }

                string outputNewline = "";
                int outputOrientation = of.Orientation;

                bool setXlAdvancedWidth = false;
                // Orientation values above 9 carry an extra flag: 12 becomes orientation 2 with
                // setXlAdvancedWidth on, which drops the unit after each constituent value.
                if (outputOrientation > 9)
                {
                    outputOrientation = outputOrientation - 10;
                    setXlAdvancedWidth = true;
                }

                // Any orientation above 0 ends each value with a newline, whatever printerflag is;
                // orientation 0 keeps the values on one line.
                if (outputOrientation > 0 & printerflag)
                    outputNewline = "\n";
                else if (outputOrientation > 0)
                    outputNewline = "\n";
                #endregion

                #region write head
                string seq = of.Sequence;
                string[] resseq = seq.Split(';');
                // Existing "~" characters are removed, then "///" and newlines both become "~"
                // before the split. "abc///Lot: 42" gives ids ["abc", "Lot: 42"], so user field 1
                // has the header "Lot" and the value "42".
                sampleid = sampleid.Replace("~", "");
                sampleid = sampleid.Replace("///", "~");
                sampleid = sampleid.Replace("\n", "~");
                string[] ids = sampleid.Split('~');
                // The header is written only for a new file in row layout.
                if (!(exists) && outputOrientation == 0)
                {
                    foreach (string r in resseq)
                    {
                        if (r == resnames[0])
                            retString = retString + outputSeparator + "Sample name";
                        else if (r == resnames[1])
                            retString = retString + outputSeparator + "Description";
                        else if (r == resnames[2])
                            retString = retString + outputSeparator + "Product name";
                        else if (r == resnames[3])
                            retString = retString + outputSeparator + "Product code";
                        else if (r == resnames[4])
                            retString = retString + outputSeparator + "Model name";
                        else if (r == resnames[5])
                        {
                            // The header for a user field is the text before ": "; a field without
                            // ": " makes Substring throw, and the catch at the end handles it.
                            if (ids.Length > 1)
                                retString = retString + outputSeparator + ids[1].Substring(0, ids[1].IndexOf(": "));
                        }
                        else if (r == resnames[6])
                        {
                            if (ids.Length > 2)
                                retString = retString + outputSeparator + ids[2].Substring(0, ids[2].IndexOf(": "));
                        }
                        else if (r == resnames[7])
                        {
                            if (ids.Length > 3)
                                retString = retString + outputSeparator + ids[3].Substring(0, ids[3].IndexOf(": "));
                        }
                        else if (r == resnames[8])
                        {
                            if (ids.Length > 4)
                                retString = retString + outputSeparator + ids[4].Substring(0, ids[4].IndexOf(": "));
                        }
                        else if (r == resnames[9])
                        {
                            if (ids.Length > 5)
                                retString = retString + outputSeparator + ids[5].Substring(0, ids[5].IndexOf(": "));
                        }
                        else if (r == resnames[10])
                            retString = retString + outputSeparator + "Date";
                        else if (r == resnames[11])
                            retString = retString + outputSeparator + "Time";
                        else if (r == resnames[12])
                            retString = retString + outputSeparator + "Date Time";
                        else if (r == resnames[13])
                        {
                            // Constituent columns loop over rresults.Count and index consts, so
                            // consts needs at least as many entries as rresults.
                            for (int i = 0; i < rresults.Count; i++)
                            {
                                retString = retString + outputSeparator + consts[i].Name;
                            }
                        }
                        else if (r == resnames[14])
                        {
                            for (int i = 0; i < rresults.Count; i++)
                            {
                                retString = retString + outputSeparator + consts[i].Name + "-gH";
                            }
                        }
                        else if (r == resnames[15])
                        {
                            for (int i = 0; i < rresults.Count; i++)
                            {
                                retString = retString + outputSeparator + consts[i].Name + "-nH";
                            }
                        }
                        else if (r == resnames[16])
                        {
                            for (int i = 0; i < rresults.Count; i++)
                            {
                                retString = retString + outputSeparator + consts[i].Name;
                                retString = retString + outputSeparator + consts[i].Name + "-gH";
                                retString = retString + outputSeparator + consts[i].Name + "-nH";
                            }
                        }
                        else if (r == resnames[17])
                            retString = retString + outputSeparator + "gH";
                        else if (r == resnames[18])
                            retString = retString + outputSeparator + "nH";
                        else if (r == resnames[20])
                            retString = retString + outputSeparator;
                        else if (r == resnames[21])
                            retString = retString + "\n";
                        else if (r.StartsWith(resnames[22]))
                            retString = retString + outputSeparator;
                    }

                    // Every column was added with a leading separator, so one separator is cut
                    // from the front. With separator "," the text ",Sample name,Date" becomes
                    // "Sample name,Date\n".
                    retString = retString.Substring(outputSeparator.Length) + "\n";
                } //if (!(exists) && outputOrientation == 0)
                #endregion header for file

                #region write text body
                // The header is kept aside and retString is reset, so the body is built on its own
                // and joined to the header at the end.
                string head = retString;
                retString = "";
                foreach (string r in resseq)
                {
                    if (r == resnames[0])
                    {
                        // In orientation 2, each line starts with a localized label; in the other
                        // orientations only separator and value are added.
                        if (outputOrientation == 2)
                        {
                            retString = retString + Scanner.Localization.getString("SampleName") + outputSeparator + samplename + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + samplename + outputNewline;
                        }
                    }
                    else if (r == resnames[1])
                    {
                        if (outputOrientation == 2)
                        {
                            retString = retString + Scanner.Localization.getString("SampleID") + outputSeparator + sampleid.Replace("\n", "///") + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + sampleid.Replace("\n", "///") + outputNewline;
                        }
                    }
                    else if (r == resnames[2])
                    {
                        if (outputOrientation == 2)
                        {
                            retString = retString + Scanner.Localization.getString("ProductName") + outputSeparator + productName + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + productName + outputNewline;
                        }
                    }
                    else if (r == resnames[3])
                    {
                        if (outputOrientation == 2)
                        {
                            retString = retString + Scanner.Localization.getString("PC") + outputSeparator + productCode + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + productCode + outputNewline;
                        }
                    }
                    else if (r == resnames[4])
                    {
                        if (outputOrientation == 2)
                        {
                            retString = retString + Scanner.Localization.getString("ModelFile") + outputSeparator + modelFile + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + modelFile + outputNewline;
                        }
                    }
                    else if (r == resnames[5])
                    {
                        // The value of a user field is the text after ": ", skipping its two
                        // characters; "Lot: 42" gives "42".
                        if (ids.Length > 1)
                        {
                            if (outputOrientation == 2)
                            {
                                retString = retString + ids[1].Substring(0, ids[1].IndexOf(": ")) + outputSeparator + ids[1].Substring(ids[1].IndexOf(": ") + 2) + outputNewline;
                            }
                            else
                                retString = retString + outputSeparator + ids[1].Substring(ids[1].IndexOf(": ") + 2) + outputNewline;
                        }
                    }
                    else if (r == resnames[6])
                    {
                        if (ids.Length > 2)
                        {
                            if (outputOrientation == 2)
                            {
                                retString = retString + ids[2].Substring(0, ids[2].IndexOf(": ")) + outputSeparator + ids[2].Substring(ids[2].IndexOf(": ") + 2) + outputNewline;
                            }
                            else
                                retString = retString + outputSeparator + ids[2].Substring(ids[2].IndexOf(": ") + 2) + outputNewline;
                        }
                    }
                    else if (r == resnames[7])
                    {
                        if (ids.Length > 3)
                        {
                            if (outputOrientation == 2)
                            {
                                retString = retString + ids[3].Substring(0, ids[3].IndexOf(": ")) + outputSeparator + ids[3].Substring(ids[3].IndexOf(": ") + 2) + outputNewline;
                            }
                            else
                                retString = retString + outputSeparator + ids[3].Substring(ids[3].IndexOf(": ") + 2) + outputNewline;
                        }
                    }
                    else if (r == resnames[8])
                    {
                        if (ids.Length > 4)
                        {
                            if (outputOrientation == 2)
                            {
                                retString = retString + ids[4].Substring(0, ids[4].IndexOf(": ")) + outputSeparator + ids[4].Substring(ids[4].IndexOf(": ") + 2) + outputNewline;
                            }
                            else
                                retString = retString + outputSeparator + ids[4].Substring(ids[4].IndexOf(": ") + 2) + outputNewline;
                        }
                    }
                    else if (r == resnames[9])
                    {
                        if (ids.Length > 5)
                        {
                            if (outputOrientation == 2)
                            {
                                retString = retString + ids[5].Substring(0, ids[5].IndexOf(": ")) + outputSeparator + ids[5].Substring(ids[5].IndexOf(": ") + 2) + outputNewline;
                            }
                            else
                                retString = retString + outputSeparator + ids[5].Substring(ids[5].IndexOf(": ") + 2) + outputNewline;
                        }
                    }
                    else if (r == resnames[10])
                    {
                        if (outputOrientation == 2)
                        {
                            retString = retString + Scanner.Localization.getString("Date") + outputSeparator + System.DateTime.Now.ToShortDateString() + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + System.DateTime.Now.ToShortDateString() + outputNewline;
                        }
                    }
                    else if (r == resnames[11])
                    {
                        if (outputOrientation == 2)
                        {
                            retString = retString + Scanner.Localization.getString("Time") + outputSeparator + System.DateTime.Now.ToShortTimeString() + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + System.DateTime.Now.ToShortTimeString() + outputNewline;
                        }
                    }
                    else if (r == resnames[12])
                    {
                        if (outputOrientation == 2)
                        {
                            retString = retString + Scanner.Localization.getString("DateTime") + outputSeparator + System.DateTime.Now.ToString() + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + System.DateTime.Now.ToString() + outputNewline;
                        }
                    }
                    else if (r == resnames[13])
                    {
                        // Number format per case: with no model and no printer, 3 decimals; in the
                        // flagged layout, the constituent's decimals without a unit; otherwise its
                        // decimals plus " " and the unit. For a printer, a "Name:" label is added
                        // and only displayed constituents are written. Example: 12.3456 with 2
                        // decimals and unit "%" becomes "12.35 %".
                        for (int i = 0; i < rresults.Count; i++)
                        {
                            if (!printerflag && cm == null)
                            {
                                //no model used, do not check for property File
                                retString = retString + outputSeparator + rresults.ElementAt(i).Value.ToString("F" + 3.ToString()) + outputNewline;
                            }
                            else if (!printerflag && setXlAdvancedWidth)
                            {
                                //output for excel
                                retString = retString + outputSeparator + rresults.ElementAt(i).Value.ToString("F" + consts[i].Decimals.ToString()) + outputNewline;
                            }
                            else if (!printerflag)
                            {
                                //no printer, but in final mode. That is for excel.
                                retString = retString + outputSeparator + rresults.ElementAt(i).Value.ToString("F" + consts[i].Decimals.ToString()) + " " + consts[i].Unit + outputNewline;
                            }
                            else if (printerflag && consts[i].Display)
                            {
                                // printout.
                                // print only properties that are selected for display
                                retString = retString + consts[i].Name + ":" + outputSeparator + rresults.ElementAt(i).Value.ToString("F" + consts[i].Decimals.ToString()) + " " + consts[i].Unit + outputNewline;
                            }
                            
                        }
                    }
                    else if (r == resnames[14])
                    {
                        // gH and nH columns use HDecimals, and H[i] and nH[i] are paired with
                        // rresults entry i by position, so the float predict_all must have run for
                        // the same components.
                        for (int i = 0; i < rresults.Count; i++)
                        {
                            if (!printerflag && cm == null)
                                retString = retString + outputSeparator + H[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                            else if (!printerflag)
                                retString = retString + outputSeparator + H[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                            else if (printerflag && consts[i].Display)
                                retString = retString + consts[i].Name + "-gH:" + outputSeparator + H[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                        }
                    }
                    else if (r == resnames[15])
                    {
                        for (int i = 0; i < rresults.Count; i++)
                        {
                            if (!printerflag && cm == null)
                                retString = retString + outputSeparator + nH[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                            else if (!printerflag)
                                retString = retString + outputSeparator + nH[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                            else if (printerflag && consts[i].Display)
                                retString = retString + consts[i].Name + "-nH:" + outputSeparator + nH[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                        }
                    }
                    else if (r == resnames[16])
                    {
                        for (int i = 0; i < rresults.Count; i++)
                        {
                            if (!printerflag && cm == null)
                            {
                                retString = retString + outputSeparator + rresults.ElementAt(i).Value.ToString("F" + 3.ToString()) + outputNewline;
                                retString = retString + outputSeparator + H[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                                retString = retString + outputSeparator + nH[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                            }
                            else if (!printerflag && setXlAdvancedWidth)
                            {
                                //output for excel
                                retString = retString + outputSeparator + rresults.ElementAt(i).Value.ToString("F" + consts[i].Decimals.ToString()) + outputNewline;
                                retString = retString + outputSeparator + H[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                                retString = retString + outputSeparator + nH[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                            }
                            else if (!printerflag)
                            {
                                //no printer, but in final mode. That is for excel.
                                retString = retString + outputSeparator + rresults.ElementAt(i).Value.ToString("F" + consts[i].Decimals.ToString()) + " " + consts[i].Unit + outputNewline;
                                retString = retString + outputSeparator + H[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                                retString = retString + outputSeparator + nH[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                            }
                            else if (printerflag && consts[i].Display)
                            {
                                // print properties that are selected for display
                                retString = retString + consts[i].Name + ":" + outputSeparator + rresults.ElementAt(i).Value.ToString("F" + consts[i].Decimals.ToString()) + " " + consts[i].Unit + outputNewline;
                                retString = retString + consts[i].Name + "-gH:" + outputSeparator + H[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                                retString = retString + consts[i].Name + "-nH:" + outputSeparator + nH[i].ToString("F" + HDecimals.ToString()) + outputNewline;
                            }
                        }
                    }
                    else if (r == resnames[17])
                    {
                        if (outputOrientation == 2)
                        {
                            // In orientation 2 the whole H array is written on one line through
                            // Accord.Math.Matrix.ToString with the HDecimals format.
                            retString = retString + "gH:" + outputSeparator + Accord.Math.Matrix.ToString(H, "F" + HDecimals.ToString()) + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + outputNewline;
                        }
                    }
                    else if (r == resnames[18])
                    {
                        if (outputOrientation == 2)
                        {
                            retString = retString + "nH:" + outputSeparator + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + outputNewline;
                        }
                    }
                    else if (r == resnames[19])
                        retString = retString + (char)12;
                    else if (r == resnames[20])
                    {
                        if (outputOrientation == 2)
                        {
                            retString = retString + outputSeparator + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + outputNewline;
                        }
                    }
                    else if (r == resnames[21])
                        retString = retString + "\n";
                    else if (r.StartsWith(resnames[22]))
                    {
                        if (outputOrientation == 2)
                        {
                            // The fixed text is everything after "Fixed string: ", which is 14
                            // characters long, so "Printing - Fixed string: Batch A" writes "Batch
                            // A".
                            retString = retString + outputSeparator + r.Substring(r.IndexOf("Fixed string: ") + 14) + outputNewline;
                        }
                        else
                        {
                            retString = retString + outputSeparator + r.Substring(r.IndexOf("Fixed string: ") + 14) + outputNewline;
                        }
                    }
                } //foreach (string r in resseq) // check which orientation and which order
                // Orientation 2 lines begin with labels rather than separators, so the leading
                // separator is removed only in the other orientations.
                if (!(outputOrientation == 2))
                    retString = retString.Substring(outputSeparator.Length);

                retString = head + retString;

            }
            catch (Exception e)
            {
                // On any exception a message box is shown, and the text built so far is returned:
                // a partial header if the header loop failed, or a partial body without the header
                // if the body loop failed.
                String s = e.Message;
                System.Windows.MessageBox.Show("Output format not appropriate for given sample information. Information from model or sample missing.", "Error");
                return retString;
            }
            #endregion
            return retString;
        }

        /// <summary>
        /// Draws the text from printOut onto one page. The first line uses bold 12-point Arial, the
        /// rest regular 10-point, and everything is left-aligned in a 270-unit-wide column starting
        /// at x 10. A centered "End" line closes the page.
        /// </summary>
        private void PrintReceiptPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            float xpos = 10;
            float ypos = 5;
            float width = 270;
            float height = 0;

            System.Drawing.Font font1 = new System.Drawing.Font("Arial", 12, System.Drawing.FontStyle.Bold);
            System.Drawing.Font font2 = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Regular);
            System.Drawing.SolidBrush drawBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
            System.Drawing.StringFormat drawFormatCenter = new System.Drawing.StringFormat();
            drawFormatCenter.Alignment = System.Drawing.StringAlignment.Center;
            System.Drawing.StringFormat drawFormatLeft = new System.Drawing.StringFormat();
            drawFormatLeft.Alignment = System.Drawing.StringAlignment.Near;
            System.Drawing.StringFormat drawFormatRight = new System.Drawing.StringFormat();
            drawFormatRight.Alignment = System.Drawing.StringAlignment.Far;

            string line = "";

            string[] strlines = epsonout.Split('\n');

            e.Graphics.DrawString(strlines[0], font1, drawBrush, new System.Drawing.RectangleF(xpos, ypos, width, height), drawFormatLeft);
            // y advances by the measured height at width 270, so a line that wraps pushes the next
            // one down by its full wrapped height.
            ypos = ypos + e.Graphics.MeasureString(strlines[0], font1, (int)width, drawFormatLeft).Height;

            // Lines are split only on "\n", so any "\r" left in the text stays part of the drawn
            // string.
            for (int i = 1; i < strlines.Length; i++)
            {
                e.Graphics.DrawString(strlines[i], font2, drawBrush, new System.Drawing.RectangleF(xpos, ypos, width, height), drawFormatLeft);
                ypos += e.Graphics.MeasureString(strlines[i], font2, (int)width, drawFormatLeft).Height;
            }
            line = "End";
            // One extra line height is skipped before "End", leaving a blank line above it.
            ypos += e.Graphics.MeasureString(line, font2).Height;
            e.Graphics.DrawString(line, font2, drawBrush, new System.Drawing.RectangleF(xpos, ypos, width, height), drawFormatCenter);
            ypos = ypos + e.Graphics.MeasureString(line, font2).Height;
            
        }
        /// <summary>
        /// Text read by PrintReceiptPage and set by printOut just before Print; being static, it is
        /// shared by all instances.
        /// </summary>
        private static string epsonout = "";
        // recipe file key (placeholder values)
        static int[] cr = { 0, 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// cr and cl supply the rotation counts for loadRecipeFromByteArray and are always indexed
        /// modulo 8, so each needs eight entries; changing either changes how every recipe byte
        /// array is read.
        /// </summary>
        static int[] cl = { 0, 0, 0, 0, 0, 0, 0, 0 };
    }
}
