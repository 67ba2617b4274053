/*
 * Turns the scanned spectrum in spc into constituent predictions. The model family is chosen by
 * the model file's extension: .eqa files are read into PredictionOld in ISI mode, PLS and MLR
 * model files or model sets are read by the Alligator engine, and recipe files are run through
 * Recipe. OnPredict runs the model with spc.ns set to its argument and computes the mean and
 * spread of seven result rows per constituent. It returns 1 when a full scan of the whole sample
 * area should follow. PredictSample fills resultss with one string row per constituent, and
 * HandOnResults parses those rows back into arrays for OPC and PublishResults. The methods share
 * window state (modelname, modelfilepath, stdname, SC, zeroing, calModels, lastModel, eqa, nmdl,
 * tmodel, resultss, errormessage), so PredictSample must run before HandOnResults for the same
 * scan.
 */
using Alligator;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;


namespace Scanner
{

    

    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Returns -1 when a model or STD file can't be read, the spectrum doesn't fit the model,
        /// or the user declines to go on. Returns 1 when the first constituent's spread over the
        /// seven result rows exceeds the catalogue limit, or when no limit is set and the user
        /// answers Yes. Otherwise it returns 0. Some failures show a message box; others only set
        /// errormessage.
        /// </summary>
        int OnPredict(int ii)
        {
            // A model name shorter than two characters means no model is selected, and -1 is
            // returned without a message.
            if (modelname.Length < 2) return -1;
            // A fresh PredictionOld is created on every call, so values read for an earlier model
            // are not reused.
            eqa = new PredictionOld();
            // Model, PCA and STD files all lie in modelfilepath and are joined to it with a
            // backslash.
            string filepath = modelfilepath + "\\" + modelname;
            if (ISImode && modelname.ToLower().EndsWith(".eqa"))
            {
                // This path needs ISImode; with ISImode off, an .eqa name matches none of the
                // branches below and the method returns 0.
                int erg = eqa.readEQA(filepath);
                if (erg != 0)
                {
                    System.Windows.MessageBox.Show(Localization.getString("ErrorEQA") + " " + filepath, Localization.getString("Warning"));
                    return -1;
                }
                // The PCA file named by modelpcaname must load after the equation file; a nonzero
                // result from either reader stops the prediction.
                filepath = modelfilepath + "\\" + modelpcaname;
                if (eqa.readPCA(filepath) != 0)
                {
                    System.Windows.MessageBox.Show(Localization.getString("ErrorPCA") + " " + modelpcaname, Localization.getString("Warning"));
                    return -1;
                }

                // The STD file is optional and is read only when stdname is longer than four
                // characters.
                if (stdname.Length > 4)
                {
                    filepath = modelfilepath + "\\" + stdname;
                    if (eqa.readSTD(filepath) != 0)
                    {
                        System.Windows.MessageBox.Show(Localization.getString("ErrorSTD") + " " + stdname, Localization.getString("Warning"));
                        return -1;
                    }
                }
                // filepath is reset to the model file so that the mismatch and prediction error
                // texts below name the model, not the STD file.
                filepath = modelfilepath + "\\" + modelname;
                // checksnmn compares the spectrum's identifiers with the model and STD file. Codes
                // -11, -12 and -13 select the three specific texts below (STD file missing, STD
                // file against model, STD file against spectrum); any other nonzero code gives the
                // generic mismatch text.
                int erg2 = eqa.checksnmn(spc, stdname);
                if (erg2 != 0)
                {
                    // SC sets how strict the check is: 2 rejects any mismatch, 1 lets the user
                    // choose to continue, and any other value carries on without a message.
                    if (SC == 2)
                    {
                        if (erg2 == -11) System.Windows.MessageBox.Show(Localization.getString("STDFile") + " " + stdname + " " + Localization.getString("missing") + " for Product  (model file " + modelname + ") and serial number " + spc.mn, Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        else if (erg2 == -12) System.Windows.MessageBox.Show(Localization.getString("wrong") + " " + Localization.getString("STDFile") + " " + stdname + "\n\n\tSpectrum\tSTD\t\tEQA\nmn:\t" + spc.mn + "\t" + eqa.mns + "\t" + eqa.mn + "\nsn:\t" + spc.sn + "\t" + eqa.sns + "\t" + eqa.sn + "\n\nCheck: MN of STD file and MN of model", Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        else if (erg2 == -13) System.Windows.MessageBox.Show(Localization.getString("wrong") + " " + Localization.getString("STDFile") + " " + stdname + "\n\n\tSpectrum\tSTD\t\tEQA\nmn:\t" + spc.mn + "\t" + eqa.mns + "\t" + eqa.mn + "\nsn:\t" + spc.sn + "\t" + eqa.sns + "\t" + eqa.sn + "\n\nCheck: SN of STD file and MN of spectrum", Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        else System.Windows.MessageBox.Show(Localization.getString("MissmatchEQA") + " " + filepath + Localization.getString("andspectrum"), Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return -1;
                    }
                    else if (SC == 1)
                    {
                        // No ends the prediction with -1; Yes falls through to the calculation.
                        MessageBoxResult sans = System.Windows.MessageBox.Show(Localization.getString("ErrorInMatchingModel") + spc.mn + " " + Localization.getString("DoesNotMatchTargetOfModel") + " " + eqa.mn + " (model name: " + modelname + "))\n\n" + Localization.getString("ContinueAnyway") + "?", Localization.getString("Warning"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                        if (sans == MessageBoxResult.No)
                        {
                            return -1;
                        }
                    }
                    // When the check failed but prediction goes on, a short or empty stdname
                    // clears std_flag.
                    if (stdname.Length < 4) eqa.std_flag = false;
                }
                eqa.checknireqa(spc);
                // ii replaces spc.ns only for the calculate call; the old value is put back right
                // after a successful calculation.
                int temp = spc.ns;
                spc.ns = ii;
                // The window's zeroing setting is copied into the model before the calculation.
                eqa.zeroing = zeroing;
                if (eqa.calculate(spc) != 0)
                {
                    System.Windows.MessageBox.Show(Localization.getString("ErrorPredicting") + " " + filepath, Localization.getString("Warning"));
                    return -1;
                }
                spc.ns = temp;
                // m2 collects a tab-separated table, a header then one line per constituent, for
                // the debug log and the question box.
                string m2 = Localization.getString("Constituent") + ":\t" + Localization.getString("Value") + "\tSD\n";
                float[] erg7 = new float[eqa.nc];
                // eqa.l_erg holds seven result rows per constituent, and erg7 is their mean.
                // Example: rows holding 1 to 7 sum to 28, and 28 / 7 = 4.
                for (int i = 0; i < eqa.nc; i++)
                {
                    for (int j = 0; j < 7; j++)
                    {
                        erg7[i] = erg7[i] + eqa.l_erg[j, i];
                    }
                    erg7[i] = erg7[i] / 7;
                }
                float[] erg3 = new float[eqa.nc];
                // erg3 is the population standard deviation over the same seven rows, divided by 7
                // and not 6. Example: rows 1 to 7 around mean 4 give squared deviations 9, 4, 1,
                // 0, 1, 4, 9 summing to 28; 28 / 7 = 4, so the SD is 2.
                for (int i = 0; i < eqa.nc; i++)
                {
                    for (int j = 0; j < 7; j++)
                    {
                        erg3[i] = erg3[i] + (eqa.l_erg[j, i] - erg7[i]) * (eqa.l_erg[j, i] - erg7[i]);
                    }
                    erg3[i] = (float)Math.Sqrt(erg3[i] / 7d);
                }
                for (int i = 0; i < eqa.nc; i++)
                {
                    // Mean and SD are rounded to two decimals for display only; the limit test
                    // below uses the unrounded erg3.
                    m2 = m2 + eqa.nameeqa[i] + ":  \t" + Round(erg7[i], 2) + "\t" + Round(erg3[i], 2) + "\n";
                }
                m2 = m2 + "\n" + Localization.getString("RunFullScanOfWholeSampleArea");
                // limit stays 0 when no calModels entry matches, which leads to the question box
                // rather than an automatic decision.
                float limit = 0;
                int sccm = calModels.Count;
                int ii2 = -1;
                // The first entry whose code equals lastModel and whose file name matches
                // modelname, ignoring case, supplies the limit.
                for (int i = 0; i < sccm; i++)
                {
                    if (calModels[i].ModelFiles[0].Code == lastModel && calModels[i].ModelFiles[0].FileName.ToLower() == modelname.ToLower()) { ii2 = i; break; }
                }
                if (ii2 >= 0) limit = (float)calModels[ii2].Limit;
                // In debug mode the seven raw row values per constituent are appended to the table
                // and written to the debug log.
                if (debug)
                {
                    for (int i = 0; i < eqa.nc; i++)
                    {
                        m2 = m2 + "\n" + eqa.nameeqa[i];
                        for (int j = 0; j < 7; j++) m2 = m2 + "\t" + Round(eqa.l_erg[j, i], 2);
                    }
                    WriteDebug(m2 + "\r\n", 1);
                }
                // Only the first constituent's SD decides. With a positive limit, an SD above it
                // shows a timed notice and returns 1; an SD at or below it falls through to return
                // 0.
                if (limit > 0 && erg3[0] > limit)
                {
                    HourGlassMessageBox.Show(Localization.getString("FullScanBecause") + " SD: " + Round(erg3[0], 3) + " " + Localization.getString("IsLargerThanLimit") + ": " + limit, "", 1000);
                    return 1;
                }
                // Without a limit the user sees the mean/SD table and decides. The default button
                // is No, which ends in return 0.
                if (limit == 0)
                {
                    MessageBoxResult x = System.Windows.MessageBox.Show(m2, Localization.getString("Question"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    if (x == MessageBoxResult.Yes) return 1;
                }
            }
            else if (modelname.ToLower().EndsWith(".plsmodels") || modelname.ToLower().EndsWith(".plsmodels-enc") || (modelname.ToLower().Contains(".models") && plsmodels.Count > 0))
            {
                // Both plain and -enc model files are read by the same call; a model set's PLS models were read
                // by LoadModelLists.
                nmdl = modelname.ToLower().Contains(".models") ? Alligator.Alligator.ReadModel(plsmodels) : Alligator.Alligator.ReadModel(filepath);
                // The file named by stdname is deserialized into tmodel; a null result sets
                // errormessage and returns -1 without a message box.
                if (stdname.Length > 4)
                {
                    tmodel = (TModel)Alligator.Alligator.DeSerializeObject(modelfilepath + "\\" + stdname, new TModel());
                    if (tmodel == null) { errormessage = Localization.getString("ModelFileCannotBeRead") + ": \n" + modelfilepath + "\\" + stdname; return -1; }
                }
                // When the engine read no constituents (nc 0), checks and prediction are skipped
                // and the method returns 0.
                if (nmdl.nc != 0)
                {
                    // wi is rebuilt with one slot per PLS model, indexed by k like sw, ew and nw.
                    nmdl.wi = new float[plsmodels.Count];
                    for (int k = 0; k < plsmodels.Count; k++)
                    {
                        // Point spacing is (end - start) / (points - 1). Example: sw 1000, ew 2000
                        // and nw 501 give 1000 / 500 = 2.
                        nmdl.wi[k] = (nmdl.ew[k] - nmdl.sw[k]) / (nmdl.nw[k] - 1);
                        // checksnmn runs per model k. Codes below -10 are identifier mismatches
                        // and are handled by the same SC rules as in the .eqa branch.
                        int mark = nmdl.checksnmn(k, spc, "");
                        if (mark<-10) // Checking the mn of spc with STD file or eqa file
                            {
                            if (SC == 2)
                            {
                                if (mark == -11) System.Windows.MessageBox.Show(Localization.getString("Tmodel") + " " + stdname + " " + Localization.getString("missing") + " for Product  (model file " + modelname + ") and serial number " + spc.mn, Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                else if (mark == -12) System.Windows.MessageBox.Show(Localization.getString("wrong") + " " + Localization.getString("Tmodel") + " " + stdname + "\n\n\tSpectrum\tSTD\t\tEQA\nmn:\t" + spc.mn + "\t" + eqa.mns + "\t" + eqa.mn + "\nsn:\t" + spc.sn + "\t" + eqa.sns + "\t" + eqa.sn + "\n\nCheck: MN of STD file and MN of model", Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                else if (mark == -13) System.Windows.MessageBox.Show(Localization.getString("wrong") + " " + Localization.getString("Tmodel") + " " + stdname + "\n\n\tSpectrum\tSTD\t\tEQA\nmn:\t" + spc.mn + "\t" + eqa.mns + "\t" + eqa.mn + "\nsn:\t" + spc.sn + "\t" + eqa.sns + "\t" + eqa.sn + "\n\nCheck: SN of STD file and MN of spectrum", Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                else System.Windows.MessageBox.Show(Localization.getString("ErrorMatchingModel") + " " + filepath + Localization.getString("DoesNotMatchTargetOfModel") + " " + nmdl.mn[k] + " (" + plsmodels.ElementAt(k).Name + ")", Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                return -1;
                            }
                            else if (SC == 1)
                            {
                                MessageBoxResult ans = System.Windows.MessageBox.Show(Localization.getString("ErrorMatchingModel") + spc.mn + " " + Localization.getString("DoesNotMatchTargetOfModel") + " " + nmdl.mn[k] + " (" + plsmodels.ElementAt(k).Name + ")\n\n" + Localization.getString("ContinueAnyway") + "?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                                if (ans == MessageBoxResult.No)
                                {
                                    return -1;
                                }
                            }
                            // As in the .eqa branch, a short stdname clears this model's std_flag
                            // when the mismatch is let through.
                            if (stdname.Length < 4) nmdl.std_flag[k] = false;
                        }
                        // In this second call to checksnmn, any negative code shows a message but
                        // does not stop the prediction.
                        if (nmdl.checksnmn(k, spc, "") < 0)
                        {
                            System.Windows.MessageBox.Show(Localization.getString("ErrorMatchingSpectrumModel") + " " + stdname);
                            if (stdname.Length < 4) nmdl.std_flag[k] = false;
                        }
                        // checknireqa tests whether spectrum and model k fit each other. On
                        // failure, errormessage lists both ranges, point counts and units, and -1
                        // is returned.
                        if (nmdl.checknireqa(k, spc) < 0) { errormessage = Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel") + "\n\n" + spc.sw + " - " + spc.ew + ",\t" + spc.nw + "\t" + spc.xUnit + "\t" + spc.yUnit + "\n" + nmdl.sw[k] + " - " + nmdl.ew[k] + ",\t" + nmdl.nw[k] + "\t" + nmdl.xUnit[k] + "\t" + nmdl.yUnit[k];
                            // When nw1 is positive, that side's range is shown split: (nw1 - 1) *
                            // wi + sw and nw1 * wi + sw are the positions of point nw1 and the
                            // next one. Example: sw 1000, wi 2 and nw1 100 give 1198 and 1200. The
                            // four texts cover nw1 set on both sides, on the spectrum only, on the
                            // model only, or on neither, and the side without it is marked "no
                            // detector change".
                            if (spc.nw1 > 0 && nmdl.nw1[k] > 0) errormessage = Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel") + "\n\n" + Localization.getString("Spectrum") + ": " + spc.sw + " - " + ((spc.nw1 - 1) * spc.wi + spc.sw) + "," + (spc.nw1 * spc.wi + spc.sw) + " - " + spc.ew + ",\t" + spc.nw + "\t" + spc.xUnit + "\t" + spc.yUnit + "\n" + Localization.getString("ModelFile")+ ": " + nmdl.sw[k] + " - " + ((nmdl.nw1[k] - 1) * nmdl.wi[k] + nmdl.sw[k]) + "," + (nmdl.nw1[k] * nmdl.wi[k] + nmdl.sw[k]) + " - " + nmdl.ew[k] + ",\t" + nmdl.nw[k] + "\t" + nmdl.xUnit[k] + "\t" + nmdl.yUnit[k];
                            else if(spc.nw1 > 0) errormessage = Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel") + "\n\n" + Localization.getString("Spectrum") + ": " + spc.sw + " - " + ((spc.nw1 - 1) * spc.wi + spc.sw) + "," + (spc.nw1 * spc.wi + spc.sw) + " - " + spc.ew + ",\t" + spc.nw + "\t" + spc.xUnit + "\t" + spc.yUnit + "\n" + Localization.getString("ModelFile") + ": " + nmdl.sw[k] + " - " + nmdl.ew[k] + ",\t" + nmdl.nw[k] + "\t" + nmdl.xUnit[k] + "\t" + nmdl.yUnit[k] + " (no detector change)";
                            else if (nmdl.nw1[k] > 0) errormessage = Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel") + "\n\n" + Localization.getString("Spectrum") + ": " + spc.sw + " - " + spc.ew + ",\t" + spc.nw + "\t" + spc.xUnit + " (no detector change)\t" + spc.yUnit + "\n" + Localization.getString("ModelFile")+ ": " + nmdl.sw[k] + " - " + ((nmdl.nw1[k] - 1) * nmdl.wi[k] + nmdl.sw[k]) + "," + (nmdl.nw1[k] * nmdl.wi[k] + nmdl.sw[k]) + " - " + nmdl.ew[k] + ",\t" + nmdl.nw[k] + "\t" + nmdl.xUnit[k] + "\t" + nmdl.yUnit[k];
                            else errormessage = Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel") + "\n\n" + Localization.getString("Spectrum") + ": " + spc.sw + " - " + spc.ew + ",\t" + spc.nw + "\t" + spc.xUnit + "\t" + spc.yUnit + "\n" + Localization.getString("ModelFile") + ": " + nmdl.sw[k] + " - " + nmdl.ew[k] + ",\t" + nmdl.nw[k] + "\t" + nmdl.xUnit[k] + "\t" + nmdl.yUnit[k];
                            return -1;
                        }
                    }
                    // As in the .eqa branch, ii replaces spc.ns during calculate only.
                    int temp = spc.ns;
                    spc.ns = ii;
                    nmdl.zeroing = zeroing;
                    // The Alligator engine signals failure with a negative result, whereas for
                    // PredictionOld any nonzero result counts as failure.
                    if (nmdl.calculate(spc) < 0) { System.Windows.MessageBox.Show(Localization.getString("ErrorMatchingModel2")); return -1; }
                    spc.ns = temp;
                    string m2 = Localization.getString("Constituent") + ":\t"+ Localization.getString("Value") + "\tSD\n";
                    float[] erg7 = new float[nmdl.nc];
                    for (int i = 0; i < nmdl.nc; i++)
                    {
                        for (int j = 0; j < 7; j++)
                        {
                            // For PLS, each result row holds one value per factor count. fact[i] -
                            // 1 picks the value at the chosen count for constituent i, so fact[i]
                            // 3 reads slot 2.
                            erg7[i] = erg7[i] + nmdl.l_erg[j][i][nmdl.fact[i] - 1];
                        }
                        erg7[i] = erg7[i] / 7;
                    }
                    float[] erg3 = new float[nmdl.nc];
                    for (int i = 0; i < nmdl.nc; i++)
                    {
                        for (int j = 0; j < 7; j++)
                        {
                            erg3[i] = erg3[i] + (nmdl.l_erg[j][i][nmdl.fact[i] - 1] - erg7[i]) * (nmdl.l_erg[j][i][nmdl.fact[i] - 1] - erg7[i]);
                        }
                        // This is the same population SD as in the .eqa branch, over the seven
                        // rows at the chosen factor count.
                        erg3[i] = (float)Math.Sqrt(erg3[i] / 7d);
                    }
                    for (int i = 0; i < nmdl.nc; i++)
                    {
                        m2 = m2 + nmdl.nameeqa[i] + ":  \t" + Round(erg7[i], 2) + "\t" + Round(erg3[i], 2) + "\n";
                    }
                    m2 = m2 + Localization.getString("RunFullScanOfWholeSampleArea");
                    float limit = 0;
                    int sccm = calModels.Count;
                    int ii2 = -1;
                    for (int i = 0; i < sccm; i++)
                    {
                        // This is the same catalogue lookup as in the .eqa branch: the first entry
                        // with code lastModel and a matching file name.
                        if (calModels[i].ModelFiles[0].Code == lastModel && calModels[i].ModelFiles[0].FileName.ToLower() == modelname.ToLower()) { ii2 = i; break; }
                    }
                    if (ii2 >= 0) limit = (float)calModels[ii2].Limit;

                if (debug)
                    {
                        for (int i = 0; i < nmdl.nc; i++)
                        {
                            m2 = m2 + "\n" + nmdl.nameeqa[i];
                            for (int j = 0; j < 7; j++) m2 = m2 + "\t" + Round(nmdl.l_erg[j][i][nmdl.fact[i] - 1], 2);
                        }
                        WriteDebug(m2 + "\r\n", 1);
                    }
                    // The decision rules match the .eqa branch: a positive limit exceeded by the
                    // first constituent's SD returns 1, and no limit asks the user.
                    if (limit > 0 && erg3[0] > limit)
                    {
                        HourGlassMessageBox.Show(Localization.getString("FullScanBecause") + " SD: " + Round(erg3[0], 3) + " " + Localization.getString("IsLargerThanLimit") + ": " + limit, "", 1000);
                        return 1;
                    }
                    if (limit == 0)
                    {
                        MessageBoxResult x = System.Windows.MessageBox.Show(m2, Localization.getString("Question"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                        if (x == MessageBoxResult.Yes) return 1;
                    }

                }
            }
            else if (modelname.ToLower().EndsWith(".mlrmodels") || modelname.ToLower().EndsWith(".mlrmodels-enc") || modelname.ToLower().Contains(".models"))
            {
                // Any .models name reaches this branch when no PLS models were loaded, because the
                // PLS branch above takes .models only when plsmodels is not empty; the set's MLR
                // models are then read from mlrmodels.
                nmdl = modelname.ToLower().Contains(".models") ? Alligator.Alligator.ReadModel(mlrmodels) : Alligator.Alligator.ReadModel(filepath);
                if (stdname.Length > 4)
                {
                    tmodel = (TModel)Alligator.Alligator.DeSerializeObject(modelfilepath + "\\" + stdname, new TModel());
                    if (tmodel == null) { errormessage = Localization.getString("ModelFileCannotBeRead") + ": \n" + modelfilepath + "\\" + stdname; return -1; }
                }
                if (nmdl.nc != 0)
                {
                    // PrepareSTD is sized by the number of MLR models before the loop calls
                    // TModel2Nmdl for each slot k.
                    nmdl.PrepareSTD(mlrmodels.Count);
                    nmdl.wi = new float[mlrmodels.Count];
                    for (int k = 0; k < mlrmodels.Count; k++)
                    {
                        nmdl.wi[k] = (nmdl.ew[k] - nmdl.sw[k]) / (nmdl.nw[k] - 1);
                        // This call runs for each k before checksnmn and checknireqa.
                        Alligator.Alligator.TModel2Nmdl(tmodel, nmdl, k);
                        // Mismatch handling follows the same SC rules as the PLS branch; this
                        // branch has no second, warning-only checksnmn call.
                        int mark = nmdl.checksnmn(k, spc, "");
                        if (mark < -10) // Checking the mn of spc with STD file or eqa file
                        {
                            if (SC == 2)
                            {
                                if (mark == -11) System.Windows.MessageBox.Show(Localization.getString("Tmodel") + " " + stdname + " " + Localization.getString("missing") + " for Product  (model file " + modelname + ") and serial number " + spc.mn, Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                else if (mark == -12) System.Windows.MessageBox.Show(Localization.getString("wrong") + " " + Localization.getString("Tmodel") + " " + stdname + "\n\n\tSpectrum\tSTD\t\tEQA\nmn:\t" + spc.mn + "\t" + eqa.mns + "\t" + eqa.mn + "\nsn:\t" + spc.sn + "\t" + eqa.sns + "\t" + eqa.sn + "\n\nCheck: MN of STD file and MN of model", Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                else if (mark == -13) System.Windows.MessageBox.Show(Localization.getString("wrong") + " " + Localization.getString("Tmodel") + " " + stdname + "\n\n\tSpectrum\tSTD\t\tEQA\nmn:\t" + spc.mn + "\t" + eqa.mns + "\t" + eqa.mn + "\nsn:\t" + spc.sn + "\t" + eqa.sns + "\t" + eqa.sn + "\n\nCheck: SN of STD file and MN of spectrum", Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                else System.Windows.MessageBox.Show(Localization.getString("ErrorMatchingModel") + " " + filepath + Localization.getString("DoesNotMatchTargetOfModel") + " " + nmdl.mn[k] + " (" + mlrmodels.ElementAt(k).Name + ")", Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                return -1;
                            }
                            else if (SC == 1)
                            {
                                MessageBoxResult ans = System.Windows.MessageBox.Show(Localization.getString("ErrorMatchingModel") + spc.mn + " " + Localization.getString("DoesNotMatchTargetOfModel") + " " + nmdl.mn[k] + " (" + mlrmodels.ElementAt(k).Name + ")\n\n" + Localization.getString("ContinueAnyway") + "?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                                if (ans == MessageBoxResult.No) return -1;
                            }
                            if (stdname.Length < 4) nmdl.std_flag[k] = false;
                        }
                        // On a range or unit mismatch, errormessage gets one of four texts chosen
                        // by nw1, as in the PLS branch, and -1 is returned.
                        if (nmdl.checknireqa(k, spc) < 0)
                        {
                            if (spc.nw1 > 0 && nmdl.nw1[k] > 0) errormessage = Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel") + "\n\n" + Localization.getString("Spectrum") + ": " + spc.sw + " - " + ((spc.nw1 - 1) * spc.wi + spc.sw) + "," + (spc.nw1 * spc.wi + spc.sw) + " - " + spc.ew + ",\t" + spc.nw + "\t" + spc.xUnit + "\t" + spc.yUnit + "\n" + Localization.getString("ModelFile") + ": " + nmdl.sw[k] + " - " + ((nmdl.nw1[k] - 1) * nmdl.wi[k] + nmdl.sw[k]) + "," + (nmdl.nw1[k] * nmdl.wi[k] + nmdl.sw[k]) + " - " + nmdl.ew[k] + ",\t" + nmdl.nw[k] + "\t" + nmdl.xUnit[k] + "\t" + nmdl.yUnit[k];
                            else if (spc.nw1 > 0) errormessage = Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel") + "\n\n" + Localization.getString("Spectrum") + ": " + spc.sw + " - " + ((spc.nw1 - 1) * spc.wi + spc.sw) + "," + (spc.nw1 * spc.wi + spc.sw) + " - " + spc.ew + ",\t" + spc.nw + "\t" + spc.xUnit + "\t" + spc.yUnit + "\n" + Localization.getString("ModelFile") + ": " + nmdl.sw[k] + " - " + nmdl.ew[k] + ",\t" + nmdl.nw[k] + "\t" + nmdl.xUnit[k] + "\t" + nmdl.yUnit[k] + " (no detector change)";
                            else if (nmdl.nw1[k] > 0) errormessage = Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel") + "\n\n" + Localization.getString("Spectrum") + ": " + spc.sw + " - " + spc.ew + ",\t" + spc.nw + "\t" + spc.xUnit + " (no detector change)\t" + spc.yUnit + "\n" + Localization.getString("ModelFile") + ": " + nmdl.sw[k] + " - " + ((nmdl.nw1[k] - 1) * nmdl.wi[k] + nmdl.sw[k]) + "," + (nmdl.nw1[k] * nmdl.wi[k] + nmdl.sw[k]) + " - " + nmdl.ew[k] + ",\t" + nmdl.nw[k] + "\t" + nmdl.xUnit[k] + "\t" + nmdl.yUnit[k];
                            else errormessage = Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel") + "\n\n" + Localization.getString("Spectrum") + ": " + spc.sw + " - " + spc.ew + ",\t" + spc.nw + "\t" + spc.xUnit + "\t" + spc.yUnit + "\n" + Localization.getString("ModelFile") + ": " + nmdl.sw[k] + " - " + nmdl.ew[k] + ",\t" + nmdl.nw[k] + "\t" + nmdl.xUnit[k] + "\t" + nmdl.yUnit[k];
                            return -1;
                        }
                    }
                    int temp = spc.ns;
                    spc.ns = ii;
                    nmdl.zeroing = zeroing;
                    // MLR models use calculateMLR. The results hold one value per constituent
                    // (l_erg[j][i][0]).
                    if (nmdl.calculateMLR(spc) < 0) { System.Windows.MessageBox.Show(Localization.getString("ErrorMatchingModel2")); return -1; }
                    spc.ns = temp;
                    string m2 = Localization.getString("Constituent") + ":\t" + Localization.getString("Value") + "\tSD\n";
                    float[] erg7 = new float[nmdl.nc];
                    for (int i = 0; i < nmdl.nc; i++)
                    {
                        for (int j = 0; j < 7; j++)
                        {
                            // MLR rows hold a single value per constituent, so slot 0 is read
                            // instead of a factor-count slot; mean and SD follow the same formulas
                            // as above.
                            erg7[i] = erg7[i] + nmdl.l_erg[j][i][0];
                        }
                        erg7[i] = erg7[i] / 7;
                    }
                    float[] erg3 = new float[nmdl.nc];
                    for (int i = 0; i < nmdl.nc; i++)
                    {
                        for (int j = 0; j < 7; j++)
                        {
                            erg3[i] = erg3[i] + (nmdl.l_erg[j][i][0] - erg7[i]) * (nmdl.l_erg[j][i][0] - erg7[i]);
                        }
                        erg3[i] = (float)Math.Sqrt(erg3[i] / 7d);
                    }
                    for (int i = 0; i < nmdl.nc; i++)
                    {
                        m2 = m2 + nmdl.nameeqa[i] + ":  \t" + Round(erg7[i], 2) + "\t" + Round(erg3[i], 2) + "\n";
                    }
                    m2 = m2 + Localization.getString("RunFullScanOfWholeSampleArea");
                    float limit = 0;
                    int sccm = calModels.Count;
                    int ii2 = -1;
                    for (int i = 0; i < sccm; i++)
                    {
                        if (calModels[i].ModelFiles[0].Code == lastModel && calModels[i].ModelFiles[0].FileName.ToLower() == modelname.ToLower()) { ii2 = i; break; }
                    }
                    if (ii2 >= 0) limit = (float)calModels[ii2].Limit;
                    if (debug)
                    {
                        for (int i = 0; i < nmdl.nc; i++)
                        {
                            m2 = m2 + "\n" + nmdl.nameeqa[i];
                            for (int j = 0; j < 7; j++) m2 = m2 + "\t" + Round(nmdl.l_erg[j][i][0], 2);
                        }
                        WriteDebug(m2 + "\r\n", 1);
                    }
                    // These are the same limit and question rules as in the other two branches.
                    if (limit > 0 && erg3[0] > limit)
                    {
                        HourGlassMessageBox.Show(Localization.getString("FullScanBecause") + " SD: " + Round(erg3[0], 3) + " " + Localization.getString("IsLargerThanLimit") + ": " + limit, "", 1000);
                        return 1;
                    }
                    if (limit == 0)
                    {
                        MessageBoxResult x = System.Windows.MessageBox.Show(m2, Localization.getString("Question"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                        if (x == MessageBoxResult.Yes) return 1;
                    }
                }
            }
            // Reached when no full scan is needed, and also when modelname has an extension no
            // branch handles, such as .eqa outside ISImode or .rcp.
            return 0;
        }

        /// <summary>
        /// Predicts the scanned spectrum (spc.spect) with the product's model into resultss: .eqa models (ISI mode)
        /// with PredictionOld (rows H, then name/value), .plsmodels/.mlrmodels/.models with the Alligator engine, .rcp/.prd
        /// products with Recipe.predict_all (rows name, unit, value, gH, nH, neighbour, T2, L, bias, slope).
        /// -1 with errormessage set when the model can't be read or doesn't fit the spectrum.
        /// </summary>
        int PredictSample()
        {
            // resultss is replaced first, and rows are added only after all checks pass, so every
            // error return leaves it empty.
            resultss = new List<string[]>();
            // With no model selected the result is empty with success (0), whereas OnPredict
            // returns -1 in this case.
            if (modelname.Length < 2) return 0;
            string m = modelname.ToLower();
            string path = modelfilepath + "\\" + modelname;
            // On this path, failures set errormessage and return -1; no message box is shown
            // anywhere in this method.
            if (ISImode && m.EndsWith(".eqa"))
            {
                eqa = new PredictionOld();
                if (eqa.readEQA(path) != 0) { errormessage = Localization.getString("ErrorEQA") + " " + path; return -1; }
                if (eqa.readPCA(modelfilepath + "\\" + modelpcaname) != 0) { errormessage = Localization.getString("ErrorPCA") + " " + modelpcaname; return -1; }
                if (stdname.Length > 4 && eqa.readSTD(modelfilepath + "\\" + stdname) != 0) { errormessage = Localization.getString("ErrorSTD") + " " + stdname; return -1; }
                // An identifier mismatch is fatal only when SC is 2; otherwise the prediction goes
                // ahead without a question.
                if (eqa.checksnmn(spc, stdname) != 0 && SC == 2) { errormessage = Localization.getString("MissmatchEQA") + " " + path + Localization.getString("andspectrum"); return -1; }
                eqa.zeroing = zeroing;
                if (eqa.calculate(spc) != 0) { errormessage = Localization.getString("ErrorPredicting") + " " + path; return -1; }
                // The first row carries H alone; HandOnResults skips it when reading constituents
                // and uses its value as H[0].
                resultss.Add(new string[] { "H", eqa.H.ToString() });
                // eqa.erg gives one value per constituent, whereas OnPredict averages the seven
                // l_erg rows.
                for (int i = 0; i < eqa.nc; i++) resultss.Add(new string[] { eqa.nameeqa[i], eqa.erg[i].ToString() });
                return 0;
            }
            // Plain and -enc files of PLS, MLR and model-set type all share this branch.
            if (m.EndsWith(".plsmodels") || m.EndsWith(".plsmodels-enc") || m.EndsWith(".mlrmodels") || m.EndsWith(".mlrmodels-enc") || m.EndsWith(".models") || m.EndsWith(".models-enc"))
            {
                bool mlr = m.Contains(".mlrmodels");
                // a model set (.models) is read as the product report reads it: its PLS models, else its MLR models
                ModelSet set = m.Contains(".models") ? Alligator.Alligator.ReadModelset(path) : null;
                // A model set with neither PLS nor MLR models can't be predicted and is reported
                // as not supported.
                if (set != null && set.models.Count + set.mlrmodels.Count == 0) { errormessage = path + ": " + Localization.getString("PresentlyNotSupported"); return -1; }
                // A set with any PLS models runs as PLS, and only a set without them falls back to
                // its MLR models. Outside a set, mlr comes from the .mlrmodels extension.
                if (set != null) mlr = set.models.Count == 0;
                nmdl = set == null ? Alligator.Alligator.ReadModel(path) : mlr ? Alligator.Alligator.ReadModel(set.mlrmodels) : Alligator.Alligator.ReadModel(set.models);
                // A null engine result means the file could not be read.
                if (nmdl == null) { errormessage = Localization.getString("ModelFileCannotBeRead") + ": \n" + path; return -1; }
                if (stdname.Length > 4)
                {
                    tmodel = (TModel)Alligator.Alligator.DeSerializeObject(modelfilepath + "\\" + stdname, new TModel());
                    if (tmodel == null) { errormessage = Localization.getString("ModelFileCannotBeRead") + ": \n" + modelfilepath + "\\" + stdname; return -1; }
                }
                // With no constituents, the method succeeds with no rows.
                if (nmdl.nc == 0) return 0;
                // Here PrepareSTD, wi and the per-model checks are counted by nmdl.nc, whereas
                // OnPredict counts by the model lists.
                nmdl.PrepareSTD(nmdl.nc);
                nmdl.wi = new float[nmdl.nc];
                for (int k = 0; k < nmdl.nc; k++)
                {
                    // Point spacing is computed as in OnPredict: (ew - sw) / (nw - 1).
                    nmdl.wi[k] = (nmdl.ew[k] - nmdl.sw[k]) / (nmdl.nw[k] - 1);
                    // tmodel is applied only when stdname is longer than four characters, so a
                    // tmodel left from an earlier call is skipped when stdname is short.
                    if (tmodel != null && stdname.Length > 4) Alligator.Alligator.TModel2Nmdl(tmodel, nmdl, k);
                    // Unlike OnPredict, stdname is passed to checksnmn, and only codes below -10
                    // with SC 2 stop the prediction; no question is asked.
                    if (nmdl.checksnmn(k, spc, stdname) < -10 && SC == 2) { errormessage = Localization.getString("ErrorMatchingModel") + " " + path + Localization.getString("DoesNotMatchTargetOfModel") + " " + nmdl.mn[k]; return -1; }
                    // Any range or unit mismatch stops with a short error text naming the model.
                    if (nmdl.checknireqa(k, spc) < 0) { errormessage = Localization.getString("ModelName") + ": " + nmdl.nameeqa[k] + " - " + Localization.getString("ErrorMatchingSpectrumModel"); return -1; }
                }
                nmdl.zeroing = zeroing;
                // mlr picks calculateMLR or calculate; a negative result from either counts as
                // failure.
                if ((mlr ? nmdl.calculateMLR(spc) : nmdl.calculate(spc)) < 0) { errormessage = Localization.getString("ErrorMatchingModel2"); return -1; }
                for (int i = 0; i < nmdl.nc; i++)
                {
                    // MLR results are in slot 0; PLS results at the chosen factor count fact[i]
                    int f = mlr ? 0 : Math.Max(1, nmdl.fact[i]) - 1;
                    // at reads row 0 of a three-level result array at constituent i and slot f,
                    // and gives "0" when the array, row, constituent entry or slot is missing. It
                    // is called within this iteration, so it sees the current i and f. For f,
                    // fact[i] 0 or 1 both give slot 0, and fact[i] 4 gives slot 3.
                    Func<float[][][], string> at = a => a != null && a[0] != null && a[0][i] != null && a[0][i].Length > f ? a[0][i][f].ToString() : "0";
                    // The neighbour text comes from row 0 at the same slot, or is empty when it is
                    // missing.
                    string nn = nmdl.l_Neighbor != null && nmdl.l_Neighbor[0] != null && nmdl.l_Neighbor[0][i] != null && nmdl.l_Neighbor[0][i].Length > f ? nmdl.l_Neighbor[0][i][f] : "";
                    // A missing unit array gives an empty string, a missing bias array "0", and a
                    // missing slope array "1".
                    resultss.Add(new string[] { nmdl.nameeqa[i], nmdl.unit != null ? nmdl.unit[i] : "", at(nmdl.l_erg), at(nmdl.l_H), at(nmdl.l_nH), nn,
                        at(nmdl.l_T2), at(nmdl.l_L), nmdl.bias != null ? nmdl.bias[i].ToString() : "0", nmdl.slope != null ? nmdl.slope[i].ToString() : "1" });
                }
                return 0;
            }
            // .rcp files are always handled; .prd files only when PRDmode is on, otherwise they
            // fall through to an empty success.
            if (m.EndsWith(".rcp") || (PRDmode && m.EndsWith(".prd")))
            {
                // The loader is chosen by extension, and a null recipe means the file could not be
                // read.
                Recipe recipe = m.EndsWith(".rcp") ? new Recipe().loadRecipe(path) : new Recipe().loadPRD(path);
                if (recipe == null) { errormessage = Localization.getString("ModelFileCannotBeRead") + ": \n" + path; return -1; }
                recipe.zeroing = zeroing;
                Dictionary<string, double> results = null;
                string err = "";
                // predict_all fills results and, on failure, err, which becomes errormessage.
                if (!recipe.predict_all(spc.sw, spc.ew, spc.wi, spc.spect, ref results, ref err)) { errormessage = err; return -1; }
                int i = 0;
                // i counts results in enumeration order and indexes recipe.H and recipe.nH
                // alongside them.
                foreach (KeyValuePair<string, double> r in results)
                {
                    string unit = "";
                    // The unit lookup scans every catalogue entry for lastModel and matches the
                    // key against Constituent or Name. The search does not stop at a hit, so the
                    // last match wins, and no match leaves the unit empty.
                    foreach (CalModel cm in calModels)
                        foreach (Const c in cm.ModelFiles[0].Constituents)
                            if (cm.ModelFiles[0].Code == lastModel && (c.Constituent == r.Key || c.Name == r.Key)) unit = c.Unit;
                    // H and nH fall back to "0" when the recipe holds fewer entries than there are
                    // results.
                    string h = recipe.H != null && i < recipe.H.Length ? recipe.H[i].ToString() : "0";
                    string nh = recipe.nH != null && i < recipe.nH.Length ? recipe.nH[i].ToString() : "0";
                    // Columns with no recipe counterpart get fixed values: no neighbour, T2 and L
                    // 0, bias 0, slope 1.
                    resultss.Add(new string[] { r.Key, unit, r.Value.ToString(), h, nh, "", "0", "0", "0", "1" });
                    i++;
                }
                return 0;
            }
            // Any other extension gives an empty result and success.
            return 0;
        }

        /// <summary>
        /// Hands the results of the scan on: the OPC result items here, Modbus, RTD, MQTT, the HTTP status fields and
        /// the Excel report through PublishResults (MainWindow.Services.cs).
        /// </summary>
        void HandOnResults(DateTime dt)
        {
            // The row layout is told from the extension alone: .eqa rows are name/value after a
            // leading H row, and other rows have ten columns.
            bool isi = modelname.ToLower().EndsWith(".eqa");
            int first = isi ? 1 : 0;
            // nc counts constituent rows; Math.Max keeps it at 0 for an empty list, so an .eqa
            // scan that produced no rows doesn't give -1.
            int nc = Math.Max(0, resultss.Count - first);
            string[] names = new string[nc], units = new string[nc];
            float[] erg = new float[nc], gH = new float[nc], nH = new float[nc];
            // H has at least one slot so that H[0] can be set and passed even when there are no
            // constituents.
            float[] H = new float[Math.Max(1, nc)];
            float f;
            for (int i = 0; i < nc; i++)
            {
                string[] row = resultss[i + first];
                names[i] = row[0];
                units[i] = isi ? "" : row[1];
                // Values are parsed with the current culture, the same culture PredictSample used
                // in ToString; a failed parse leaves 0.
                float.TryParse(isi ? row[1] : row[2], out erg[i]);
                // Outside ISI mode, H takes each row's gH, giving one H per constituent; the ISI
                // layout has a single H for all.
                if (!isi) { float.TryParse(row[3], out gH[i]); float.TryParse(row[4], out nH[i]); H[i] = gH[i]; }
            }
            // The ISI H comes from the second column of the first row.
            if (isi && resultss.Count > 0 && float.TryParse(resultss[0][1], out f)) H[0] = f;
            // Exceptions from the OPC writes or PublishResults are caught, and their message is
            // stored in errormessage.
            try
            {
                // OPC items are written only when OPCused: sample name, description and a
                // timestamp to the second come first, then the count and one item group per
                // constituent.
                if (OPCused)
                {
                    opc.writeItem("BlueScan.Sample.Name", samplename);
                    opc.writeItem("BlueScan.Sample.Description", sampleid);
                    opc.writeItem("BlueScan.Measurement", string.Format("{0:yyyy-MM-dd HH:mm:ss}", dt));
                    opc.writeItem("BlueScan.Results.n", nc);
                    for (int i = 0; i < nc; i++)
                    {
                        // Constituent items are numbered from 1, so the first constituent's value
                        // goes under the prefix ending in Constituent.1.Value.
                        string p = "BlueScan.Results.Constituent." + (i + 1) + ".";
                        // In ISI mode every constituent reports the single H[0] as its gH.
                        opc.writeItem(new string[] { p + "Name", p + "Unit", p + "Value", p + "gH", p + "nH" },
                            new OPC_Client.VValues { Name = names[i], Unit = units[i], Value = erg[i], gH = isi ? H[0] : gH[i], nH = nH[i] });
                    }
                }
                // PublishResults gets mode 1 for ISI and 2 otherwise, and null gH and nH arrays in
                // ISI mode.
                PublishResults(dt, samplename, sampleid, isi ? 1 : 2, nc, erg, H, names, units, isi ? null : gH, isi ? null : nH);
            }
            catch (Exception ex)
            {
                errormessage = ex.Message;
            }
        }
    }
}
