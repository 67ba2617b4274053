/*
 * Validates one spectrum, packs it into a single-row Spectra object and checks it against each of
 * the nc loaded models, first by serial number (optional), then by wavelength range and units. It
 * then runs the calculation chosen by type and copies each model's outputs into the results, gHs,
 * nHs, T2s, Ls and scores arrays. Failures come back as negative codes, with matching text in
 * errormessage and errormessage2. The SY_ methods form a small expression pipeline: SY_Prepare
 * spaces out operators and rewrites function names as tokens, SY_PrepareIF keeps one branch of an
 * if/else, and SY_Execute splits the text into tokens and evaluates them with
 * ShuntingYardSimpleMath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;


namespace Alligator
{
    /// <summary>
    /// class for wrapping all calculations
    /// </summary>
    public partial class PredictionNew
    {
        /// <summary>
        /// predicts a spectrum using previously set models
        /// </summary>
        /// <param name="spect">values of the spectrum (at least as many values as datapoints specified)</param>
        /// <param name="wave">number of datapoints in the spectrum</param>
        /// <param name="sw">wavelength of first datapont in the spectrum</param>
        /// <param name="ew">wavelength of last datapont in the spectrum</param>
        /// <param name="xUnit">SI unit for wavelength (e.g. nm, mm, cm)</param>
        /// <param name="yUnit">SI unit for values (e.g. µL/L, µM/L)</param>
        /// <param name="sn">serial number of the spectrum (empty string if the serial number doesn't need to be checked)</param>
        /// <param name="stdname">serial number check: regular expression (empty string if the serial number doesn't need to be checked</param>
        /// <param name="type">type of calculation (1 = PLSR, 2 = MLR, 3 = LOCAL, 4 = SVM, 5 = ANN, 6 = PCA)</param>
        /// <returns>0 if predition was successil, less than 0 if there was an error</returns>
        public int predict(float[] spect, int wave, float sw, float ew, float dc, String xUnit, String yUnit, String sn, String stdname, int type)
        {
            // On an exception this value is returned, with -1 in place of a non-negative value.
            // An exception before any check has run therefore gives -1.
            Int32 err = -1;
            try
            {
                // Both message fields are cleared first, so a successful call leaves them empty;
                // the final WriteLine then prints an empty line.
                errormessage = "";
                errormessage2 = "";
                // These four checks run before any model state is touched, and each returns its
                // own code from -101 to -104. Only type 0 is rejected here; other unknown types
                // pass.
                if (wave < 1)
                {
                    errormessage = "no of datapoints < 1";
                    errormessage2 = "no of datapoints < 1";
                    Console.Out.WriteLine(errormessage);
                    return -101;
                }
                // sw and ew may come in either order; only their distance must be at least 1
                // wavelength unit.
                if (Math.Abs(sw - ew) < 1)
                {
                    errormessage = "distance first wavelength and last wavelength < 1";
                    errormessage2 = "distance first wavelength and last wavelength < 1";
                    Console.Out.WriteLine(errormessage);
                    return -102;
                }
                if (type == 0)
                {
                    errormessage = "no proper type of model specified";
                    errormessage2 = "no proper type of model specified";
                    Console.Out.WriteLine(errormessage);
                    return -103;
                }
                // spect may be longer than wave; only its first wave values are used.
                if (spect.Length < wave)
                {
                    errormessage = "spectrum shorter than no of datappints specified";
                    errormessage2 = "spectrum shorter than no of datappints specified";
                    Console.Out.WriteLine(errormessage);
                    return -104;
                }
                PrepareSTD();
                Spectra spe = new Spectra();
                spe.nw = wave;
                spe.sw = sw;
                spe.ew = ew;
                // One spectrum only, so every l_ result array is read at index 0 below.
                spe.ns = 1;
                // Spacing between data points, negative if ew < sw. Example: sw = 1000, ew = 2000,
                // wave = 501 gives wi = 2; with dc = 1500, nw1 = round(500 / 2) = 250.
                spe.wi = (ew - sw) / (wave - 1);
                spe.spect = spect;
                // The values are copied into a 1 × nw matrix, while spe.spect keeps a reference to
                // the caller's array.
                spe.l_spect = new float[1, spe.nw];
                spe.xUnit = xUnit;
                spe.yUnit = yUnit;
                // The serial number identifies the instrument for checksnmn; dc is the wavelength of
                // the detector change, stored as its data point (dc = sw gives 0, no change).
                spe.sn = sn;
                spe.mn = sn;
                spe.nw1 = (int)Math.Round((dc - sw) / spe.wi);
                for (int i = 0; i < spe.nw; i++)
                {
                    spe.l_spect[0, i] = spect[i];
                }
                // The serial check runs only for a non-empty sn, whatever stdname holds. Models
                // are checked in order, and the first mismatch returns checksnmn's own code; the
                // message numbers models from 1.
                if (sn != "")
                {
                    for (int i = 0; i < nc; i++)
                    {
                        err = checksnmn(i, spe, stdname);
                        if (err < 0)
                        {
                            errormessage = "serial numbers of spectrum and model " + (i + 1) + "don't match";
                            errormessage2 = "serial numbers of spectrum and model " + (i + 1) + "don't match";
                            Console.Out.WriteLine(errormessage);
                            return err;
                        }
                    }
                }
                // The range and unit check always runs for every model and also passes on the
                // check's own negative code.
                for (int i = 0; i < nc; i++)
                {
                    err = checknireqa(i, spe);
                    if (err < 0)
                    {
                        errormessage = "wavelength range or units spectrum and model at position " + (i + 1) + " don't match";
                        errormessage2 = "wavelength range or units spectrum and model at position " + (i + 1) + " don't match";
                        Console.Out.WriteLine(errormessage);
                        return err;
                    }
                }
                // Output arrays are reallocated on every call, one entry per model. A calculation
                // branch that doesn't fill an array leaves zeros in it, and scores entries stay
                // null except for type 1.
                results = new float[nc];
                gHs = new float[nc];
                nHs = new float[nc];
                T2s = new float[nc];
                Ls = new float[nc];
                scores = new float[nc][];
                // factor[j] is a 1-based factor count, so factor[j] - 1 selects its column.
                // Example: factor[j] = 3 reads index 2. scores gets the first fact[j] scores of
                // model j.
                if (type == 1)
                {
                    err = calculate(spe);
                    if (err >= 0)
                    {
                        for (int j = 0; j < nc; j++)
                        {
                            results[j] = l_erg[0][j][factor[j] - 1];
                            gHs[j] = l_H[0][j][factor[j] - 1];
                            nHs[j] = l_nH[0][j][factor[j] - 1];
                            T2s[j] = l_T2[0][j][factor[j] - 1];
                            Ls[j] = l_L[0][j][factor[j] - 1];
                            scores[j] = new float[fact[j]];
                            for (int k = 0; k < fact[j]; k++)
                            {
                                scores[j][k] = l_scores[0][j][k];
                            }
                        }
                    }
                }
                else if (type == 2)
                {
                    // MLR gives one value per model at index 0, and only results and gHs are
                    // filled.
                    err = calculateMLR(spe);
                    if (err >= 0)
                    {
                        for (int j = 0; j < nc; j++)
                        {
                            results[j] = l_erg[0][j][0];
                            gHs[j] = l_H[0][j][0];
                        }
                    }
                }
                else if (type == 3)
                {
                    // Nothing is copied from the LOCAL calculation into the output arrays here.
                    err = calculateLOCAL(spe);
                }
                else if (type == 4)
                {
                    // Only results is filled for SVM.
                    err = calculateSVM(spe);
                    if (err >= 0)
                    {
                        for (int j = 0; j < nc; j++)
                        {
                            results[j] = l_erg[0][j][0];
                        }
                    }
                }
                else if (type == 5)
                {
                    // Only results is filled for ANN.
                    err = calculateANN(spe);
                    if (err >= 0)
                    {
                        for (int j = 0; j < nc; j++)
                        {
                            results[j] = l_erg[0][j][0];
                        }
                    }
                }
                else if (type == 6)
                {
                    // PCA gives no prediction values, only gHs.
                    err = calculatePCA(spe);
                    if (err >= 0)
                    {
                        for (int j = 0; j < nc; j++)
                        {
                            gHs[j] = l_H[0][j][0];
                        }
                    }
                }

                // For a type outside 1 to 6, no calculation runs and err keeps the value left by
                // the checks above.
                if (err < 0)
                {
                    errormessage = "prediction failed";
                    errormessage2 = "prediction failed";
                }

                Console.Out.WriteLine(errormessage);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message + "\n" + e.StackTrace);
                if (err >= 0)
                {
                    err = -1;
                }
            }
            return err;
        }

        /// <summary>
        /// Turns a formula into space-separated tokens that SY_Execute can split. SQRT, LOG10, LOG
        /// and LN each become a number followed by a one-letter operator token, and square brackets
        /// become parentheses.
        /// </summary>
        public string SY_Prepare(string calc)
        {
                // LOG10 is replaced before LOG, otherwise LOG would match inside LOG10. The "="
                // pass splits "==", ">=" and "<=" apart, and the last three replaces join them
                // again. Example: "a>=b" becomes "a> = b", then "a >  = b", then "a >= b".
                calc = calc.Replace("SQRT", " 2 r ")
                .Replace("LOG10", " 10 g ")
                .Replace("LOG", " 10 g ")
                .Replace("LN", " 2 l ")
                .Replace("[", " ( ")
                .Replace("]", " ) ")
                .Replace("(", " ( ")
                .Replace(")", " ) ")
                .Replace("+", " + ")
                .Replace("-", " - ")
                .Replace("*", " * ")
                .Replace("/", " / ")
                .Replace("%", " % ")
                .Replace("^", " ^ ")
                .Replace("==", " == ")
                .Replace("=", " = ")
                .Replace(">", " > ")
                .Replace("<", " < ")
                .Replace("<  =", "<=")
                .Replace(">  =", ">=")
                .Replace("=  =", "==")
                + " ";

            return " " + calc;
      
        }

        public double SY_Execute(string calc)
        {
            // The replaces shrink the runs of spaces left by SY_Prepare. Example: "SQRT(4)+1" is
            // prepared to " 2 r  ( 4 )  + 1  " and yields the tokens 2, r, (, 4, ), +, 1.
            List<string> tokens = calc.Trim().Replace("   ", " ").Replace("   ", " ").Replace("  ", " ").Split(' ').ToList();
            ShuntingYardSimpleMath syard = new ShuntingYardSimpleMath();
            return syard.Execute(tokens, null);
        }

        /// <summary>
        /// Resolves one level of "if (condition) a else b" by evaluating both sides of the
        /// condition's comparison and returning the text of the chosen branch.
        /// </summary>
        public string SY_PrepareIF(string calc)
        {
            // All four tests must hold; otherwise the text is returned unchanged apart from a
            // leading space.
            if (calc.Trim().ToLower().StartsWith("if") && calc.Trim().ToLower().Contains("(") && calc.Trim().ToLower().Contains(")") && calc.Trim().ToLower().Contains("else"))
            {
                // The condition runs from the first "(" to the first ")", so it can't contain
                // parentheses itself. The index of "else" is taken on the lower-cased copy, which
                // has the same positions as the original text.
                string condition = calc.Substring(calc.IndexOf("(") + 1, calc.IndexOf(")") - calc.IndexOf("(") - 1);
                string result_true = calc.Substring(calc.IndexOf(")") + 1, calc.ToLower().IndexOf("else") - calc.IndexOf(")") - 1);
                string result_false = calc.Substring(calc.ToLower().IndexOf("else") + 4);
                // A condition with a single "=" and no other comparison leaves the text unchanged.
                if (condition.Contains(">") || condition.Contains("<") || condition.Contains("=="))
                {
                    // Two-character operators are tested before ">" and "<", which they contain.
                    if (condition.Contains(">="))
                    {
                        // The left side stops one character before the operator, so a space, as
                        // SY_Prepare puts around operators, is expected there.
                        string left = condition.Substring(0, condition.IndexOf(">") - 1);
                        // The offset +2 skips both characters of ">=".
                        string right = condition.Substring(condition.IndexOf(">") + 2);
                        double vleft = this.SY_Execute(left);
                        double vright = this.SY_Execute(right);
                        if (vleft >= vright)
                        {
                            calc = result_true;
                        }
                        else
                        {
                            calc = result_false;
                        }
                    }
                    else if (condition.Contains("<="))
                    {
                        string left = condition.Substring(0, condition.IndexOf("<") - 1);
                        string right = condition.Substring(condition.IndexOf("<") +2 );
                        double vleft = this.SY_Execute(left);
                        double vright = this.SY_Execute(right);
                        if (vleft <= vright)
                        {
                            calc = result_true;
                        }
                        else
                        {
                            calc = result_false;
                        }
                    }
                    else if (condition.Contains(">"))
                    {
                        string left = condition.Substring(0, condition.IndexOf(">") - 1);
                        // Only the single ">" is skipped here.
                        string right = condition.Substring(condition.IndexOf(">") + 1);
                        double vleft = this.SY_Execute(left);
                        double vright = this.SY_Execute(right);
                        if (vleft > vright)
                        {
                            calc = result_true;
                        }
                        else
                        {
                            calc = result_false;
                        }
                    }
                    else if (condition.Contains("<"))
                    {
                        string left = condition.Substring(0, condition.IndexOf("<") - 1);
                        string right = condition.Substring(condition.IndexOf("<") + 1);
                        double vleft = this.SY_Execute(left);
                        double vright = this.SY_Execute(right);
                        if (vleft < vright)
                        {
                            calc = result_true;
                        }
                        else
                        {
                            calc = result_false;
                        }
                    }
                    else if (condition.Contains("=="))
                    {
                        string left = condition.Substring(0, condition.IndexOf("==") - 1);
                        string right = condition.Substring(condition.IndexOf("==") + 2);
                        double vleft = this.SY_Execute(left);
                        double vright = this.SY_Execute(right);
                        // The two values are compared for exact floating-point equality.
                        if (vleft == vright)
                        {
                            calc = result_true;
                        }
                        else
                        {
                            calc = result_false;
                        }
                    }
                }
            }
            // The branch text isn't evaluated here. Example: " if ( 3 > 2 ) 5 else 7 " compares 3
            // with 2 and returns "  5 ".
            return " " + calc;


        }
    }
}
