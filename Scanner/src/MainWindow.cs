/*
 * Saves each finished scan. SaveSpectra picks an output format from filetype, or a separate set of
 * names when cc is set. It builds the path from GetSpectraFileName or from defaults, checks folder
 * permissions, and writes through spc's writers or through readSpectra and writeSpectrum for
 * .spectra series. It then stores the scan in SQLite through Save2DB. Problems reach the
 * BackgroundWorker passed as sender through errormessage and the progress codes 3001 and 3002, and
 * some of them hold the worker until busy_reading is cleared. Save2DBResults and WriteResultCSV
 * store the results in resultss per product code, ReadFromDB reads one constituent's history back
 * from that table, and most methods work on shared window fields such as spc, serie, samplename
 * and lastModel.
 */
using Alligator;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.IO;
using ScottPlot;

namespace Scanner
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    /// 
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the DateTime taken on entry, also from every early return, so file names,
        /// database rows and samplename_old all carry the same time. sender has to be the
        /// BackgroundWorker doing the save: the `as` cast gives null for anything else, and
        /// ReportProgress would then throw.
        /// </summary>
        private DateTime SaveSpectra(object sender)
        {
            DateTime dt = DateTime.Now;
            // With b_SaveSpectra false no file is written, but the bookkeeping after this block
            // still runs: samplename_old, the PSSN update and the Save2DB calls.
            if (b_SaveSpectra)
            {
                // The text passed here already ends in CRLF.
                if (debug) WriteDebug("Writing spectra file\r\n", 1);


                if (!cc)  //if spectra is not from the Check cell
                {
                    //get spectra filename
                    string outfile = "";
                    // outfile keeps "" if no branch below matches, for example filetype 1 without
                    // ISImode, and the OPC block then receives empty filename and path parts.
                    if (filetype == 0)    // spc in name include starting from : -filetype 0
                    {
                        spc.ns = 1;
                        // An empty result from GetSpectraFileName means no name was supplied, so
                        // the name is built from lastModel. Otherwise the returned prefix gets the
                        // sample name and timestamp appended. Example: lastModel "12" and
                        // samplename "A7" give "12-A7-<yyyyMMdd-HHmmss>.spc".
                        outfile = GetSpectraFileName("", dt);
                        if (outfile == "")
                        {
                            // Only this fallback path also changes the shared filename field.
                            filename = lastModel.Trim() + "-" + samplename + "-" + string.Format("{0:yyyyMMdd-HHmmss}", dt) + ".spc";
                            outfile = filepath + "\\" + filename;
                        }
                        else
                        {
                            // One trailing '-' is dropped before joining, so prefix "C:\d\P12-"
                            // becomes "C:\d\P12-A7-<timestamp>.spc" and not "P12--A7".
                            if (outfile.EndsWith("-")) outfile = outfile.Substring(0, outfile.Length - 1);
                            outfile = outfile + "-" + samplename + "-" + string.Format("{0:yyyyMMdd-HHmmss}", dt) + ".spc";
                        }
                        // The folder is everything up to and including the last '\' or '/'. The
                        // backslashes are swapped only to find that index, and the substring comes
                        // from the original string: "C:\data\x.spc" gives "C:\data\". A name with
                        // no separator gives index -1 + 1 = 0, so an empty folder string is
                        // checked.
                        if (CheckFolderPermissions(outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1)))
                        {

                        }
                        else
                        {
                            // On this return nothing is written, and the database saves, the
                            // samplename_old update and b_NewSaveSpectra at the end of the method
                            // are all skipped.
                            errormessage = Localization.getString("NoWritePermissionsForFolder") + ": " + outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1);
                            (sender as BackgroundWorker).ReportProgress(3002, 3002);
                            return dt;
                        }
                        //write .spc file
                        spc.fileinfo = "SampleID="+sampleid.Replace("\r\n","").Replace(Localization.getString("Connected"), "").Replace("(" + Localization.getString("SampleID") + ")", "") + "\r\n";
                        // fileinfo holds two CRLF-terminated lines: SampleID, taken from sampleid
                        // with line breaks and the localized "Connected" and "(SampleID)" text
                        // removed, and Serial, taken from sn.
                        spc.fileinfo = spc.fileinfo + "Serial=" + sn + "\r\n";
                        // A negative return from writeSPC is reported as an existing file. The
                        // worker then waits for busy_reading to clear and carries on without
                        // retrying.
                        if (spc.writeSPC(outfile) < 0)
                        {
                            errormessage = Localization.getString("FileExists");
                            // busy_reading is set before ReportProgress. Setting it afterwards
                            // could overwrite a clear made by the progress handler and leave the
                            // loop below spinning.
                            busy_reading = true;
                            (sender as BackgroundWorker).ReportProgress(3002, 3002);
                            while (busy_reading)
                            {
                                // Polls every 200 ms; the worker thread is blocked for the whole
                                // wait.
                                Thread.Sleep(200);
                            }
                        }
                        // if sent spc file via e-mail -sendspectra
                        if (sendSpectra)
                            EmailSend(outfile, ssEmail);

                    }
                    else if (ISImode && filetype == 1)
                    {

                        //write ISI .nir file
                        try
                        {
                            // Product code for the ISI file. A '?' in lastModel is resolved
                            // against calModels: the first model whose first file Code has the
                            // same length, the same text before the first '?', and differs from
                            // lastModel replaces it. Example: "12?" can become "123". With '&'
                            // only the part before the first '&' is used, so "12&34" gives "12".
                            string testModel = lastModel.Trim();
                            if (testModel.Contains("?"))
                            {
                                int i = testModel.IndexOf("?");
                                for (int j = 0; j < calModels.Count; j++)
                                {
                                    if (calModels[j].ModelFiles[0].Code.Length >= testModel.Length &&
                                        calModels[j].ModelFiles[0].Code.Substring(0, i) == testModel.Substring(0, i) &&
                                        lastModel != calModels[j].ModelFiles[0].Code && calModels[j].ModelFiles[0].Code.Length == testModel.Length)
                                    {
                                        testModel = calModels[j].ModelFiles[0].Code;
                                        break;
                                    }
                                }
                            }
                            else if (testModel.Contains("&"))
                            {
                                testModel = testModel.Split('&')[0];
                            }
                            // Text that is not a number, an empty code, or a value outside
                            // -32768..32767 makes Int16.Parse throw, and the catch below sets pc
                            // to 0.
                            spc.pc = Int16.Parse(testModel);
                            if (spc.pc > 65025 && !ISIErrorSeen1)
                            {
                                errormessage = Localization.getString("ISIFormatPCCode2") + " '" + lastModel.Trim() + "') " + Localization.getString("itWillBeSetTo") + " '0'";
                                (sender as BackgroundWorker).ReportProgress(3001, 3001);
                                ISIErrorSeen1 = true;
                                spc.pc = 0;
                            }
                            else if (spc.pc > 65025)
                            {
                                spc.pc = 0;
                            }
                        }
                        catch
                        {
                            // ISIErrorSeen2 is not reset here, so this warning is reported only
                            // once for as long as the flag stays set.
                            if (!ISIErrorSeen2)
                            {
                                errormessage = Localization.getString("ISIFormatPCCode") + " '" + lastModel.Trim() + "') " + Localization.getString("itWillBeSetTo") + " '0'";
                                (sender as BackgroundWorker).ReportProgress(3001, 3001);
                                ISIErrorSeen2 = true;
                            }
                            spc.pc = 0;
                        }
                        // Names longer than 12 characters raise a single warning (ISIErrorSeen3).
                        // The full name is also copied into sampleid2 below, so a 14-character
                        // name is warned about and still kept whole there.
                        if (samplename.Length > 12 && !ISIErrorSeen3)
                        {
                            errormessage = Localization.getString("ISIFormatSampleName") + " '" + samplename + "') " + Localization.getString("itWillBeCut");
                            (sender as BackgroundWorker).ReportProgress(3001, 3001);
                            ISIErrorSeen3 = true;
                        }

                        outfile = GetSpectraFileName("", dt);         // outfile effectively filepath\filename from the 'FILENAME' data input
                        if (outfile == "")
                        {
                            // Unlike the .spc fallback, this one uses deffilepath and deffilename
                            // and adds no sample name or timestamp.
                            outfile = deffilepath + "\\" + deffilename; 
                        }
                        if (outfile.EndsWith("-")) outfile = outfile.Substring(0, outfile.Length - 1);
                        // A name of 4 characters or fewer skips the write entirely, but outfile
                        // still goes to OPC below.
                        if (outfile.Length > 4)
                        {
                            // The extension test ignores case, so "run.NIR" is kept and "run"
                            // becomes "run.nir".
                            if (!outfile.ToLower().EndsWith(".nir"))
                            {
                                outfile += ".nir";    // appending '.nir' to filepath\filename
                            }
                            if (CheckFolderPermissions(outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1)))
                            {

                            }
                            else
                            {
                                errormessage = Localization.getString("NoWritePermissionsForFolder") + ": " + outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1);
                                (sender as BackgroundWorker).ReportProgress(3002, 3002);
                                return dt;
                            }
                            spc.samplename = samplename;
                            // Line breaks become spaces here, where the .spc and .spectra paths
                            // remove them.
                            spc.sampleid =  sampleid.Replace("\r\n", " ").Replace(Localization.getString("Connected"), "").Replace("(" + Localization.getString("SampleID") + ")", "");
                            if (samplename.Length > 12) spc.sampleid2 = samplename;
                            else spc.sampleid2 = "";
                            // dates gets day, month and year in that order; date gets whole
                            // seconds since the Unix epoch from the UTC time.
                            spc.dates[0] = dt.Day;
                            spc.dates[1] = dt.Month;
                            spc.dates[2] = dt.Year;
                            spc.date = ToUnixTimestamp(dt.ToUniversalTime());
                            // A positive retval is shown next to spc.nw in a Yes/No dialog. No
                            // moves the existing file aside and writes a new one. A negative
                            // retval shows an error and calls writeISI again without checking the
                            // result.
                            int retval = spc.writeISI(outfile);
                            if (retval > 0)
                            {
                                MessageBoxResult result = System.Windows.MessageBox.Show(Localization.getString("SpectraFile") + " " + outfile + " " + Localization.getString("AndFiletoSave") + ": " + retval.ToString() + "\n" + Localization.getString("Spectrum") + ": " + spc.nw.ToString() + "\n\n" + Localization.getString("ChooseYesIf") + "\n\n" + Localization.getString("ChooseNoIf"),
                                    Localization.getString("Error"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                                // Yes rejects the sample through the sampler socket, but only for
                                // instruments that have no LanneTia, ISIscan, OPUS or twm flag.
                                // Nothing is written in that case.
                                if (result == MessageBoxResult.Yes)
                                {
                                    if (!flag_LanneTia && !flag_isiscan && !flag_Opus && !twm)
                                    {
                                        // Same set-then-wait order as the other waits:
                                        // busy_reading is raised before the ASCII "sampler reject"
                                        // line goes out on sock, then the worker polls until it
                                        // clears.
                                        busy_reading = true;
                                        string ss = "sampler reject\r\n";
                                        byte[] senddata = Encoding.ASCII.GetBytes(ss);
                                        sock.Send(senddata, senddata.Length, SocketFlags.None);
                                        while (busy_reading)
                                        {
                                            Thread.Sleep(200);
                                        }
                                    }
                                }
                                else
                                {
                                    // File.Move throws if the target exists, so an older "-alt"
                                    // file is deleted first. Example: "run.nir" is moved to
                                    // "run-alt.nir" and writeISI then creates a fresh "run.nir".
                                    if (File.Exists(outfile.Replace(".nir", "-alt.nir"))) File.Delete(outfile.Replace(".nir", "-alt.nir"));
                                    File.Move(outfile, outfile.Replace(".nir", "-alt.nir"));
                                    spc.writeISI(outfile);
                                }
                            }
                            else if (retval < 0)
                            {
                                // The second writeISI call's return value is not checked.
                                MessageBox.Show(Localization.getString("SpectraFile") + " " + outfile + ": " + error.ToString(), Localization.getString("Error"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                spc.writeISI(outfile);
                            }
                        }
                    }
                    else if (filetype == 2)
                    {
                        //write .csv file
                        outfile = GetSpectraFileName("", dt);

                        // Same naming as the .nir branch: the supplied name or
                        // deffilepath\deffilename, one trailing '-' removed, more than 4
                        // characters needed, ".csv" added unless present in any case.
                        if (outfile == "")
                        {
                            outfile = deffilepath + "\\" + deffilename;
                        }
                        if (outfile.EndsWith("-")) outfile = outfile.Substring(0, outfile.Length - 1);

                        if (outfile.Length > 4)
                        {
                            if (!outfile.ToLower().EndsWith(".csv"))
                            {
                                outfile += ".csv";    // append .csv to filepath\filename
                            }
                            if (CheckFolderPermissions(outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1)))
                            {

                            }
                            else
                            {
                                errormessage = Localization.getString("NoWritePermissionsForFolder") + ": " + outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1);
                                (sender as BackgroundWorker).ReportProgress(3002, 3002);
                                return dt;
                            }

                            // writeCSV receives samplename and sampleid as they stand, without the
                            // cleanup used for the other formats. A negative return triggers the
                            // same report-and-wait as the .spc path.
                            if (spc.writeCSV(outfile, samplename, sampleid) < 0)    // check if can overwrite CSV file
                            {
                                errormessage = Localization.getString("FileExists");
                                busy_reading = true;
                                (sender as BackgroundWorker).ReportProgress(3002, 3002);
                                while (busy_reading)
                                {
                                    Thread.Sleep(200);
                                }
                            }
                            if (sendSpectra)
                                EmailSend(outfile, ssEmail);
                        }

                    }
                    else if (filetype == 3)
                    {
                        //write .spectra file
                        outfile = GetSpectraFileName("", dt);

                        // The fallback joins filepath, not deffilepath, with deffilename.
                        if (outfile == "")
                        {
                            outfile = filepath + "\\" + deffilename;
                        }
                        if (outfile.EndsWith("-")) outfile = outfile.Substring(0, outfile.Length - 1);
                        // The length limit is 8, the length of ".spectra", where the other formats
                        // use 4.
                        if (outfile.Length > 8)
                        {
                            if (!outfile.ToLower().EndsWith(".spectra"))
                            {
                                outfile += ".spectra";
                            }
                            if (CheckFolderPermissions(outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1)))
                            {

                            }
                            else
                            {
                                errormessage = Localization.getString("NoWritePermissionsForFolder") + ": " + outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1);
                                (sender as BackgroundWorker).ReportProgress(3002, 3002);
                                return dt;
                            }

                            Sample sp = new Sample();
                            sp.Name = samplename;
                            // Id is stripped of line breaks and the localized "Connected" and
                            // "(SampleID)" text, like the .spc SampleID.
                            sp.Id = sampleid.Replace("\r\n", "").Replace(Localization.getString("Connected"), "").Replace("(" + Localization.getString("SampleID") + ")", "");
                            sp.Code = lastModel.Trim();
                            sp.Sn = sn;
                            sp.Datetime = dt;
                            // This array is replaced by writeSpectrum, which copies spc.spect into
                            // a new array of the same length.
                            sp.Spect = new float[spc.nw];
                            // serie is compared as it is in memory, since this branch does not
                            // read outfile first. A mismatch is only raised once the series has
                            // wavelengths (Nw > 0).
                            if (serie.Nw > 0 && serie.Nw != spc.nw)
                            {
                                MessageBoxResult result = System.Windows.MessageBox.Show(Localization.getString("SpectraFile") + " " + outfile + " " + Localization.getString("AndFiletoSave") + ": " + serie.Nw.ToString() + "\n" + Localization.getString("Spectrum") + ": " + spc.nw.ToString() + "\n\n" + Localization.getString("ChooseYesIf") + "\n\n" + Localization.getString("ChooseNoIf"),
                                    Localization.getString("Error"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                                // After either answer the code goes on below to update the serie
                                // header and append the sample. For Yes, the reject is only sent
                                // when flag_LanneTia is off.
                                if (result == MessageBoxResult.Yes)
                                {
                                    if (!flag_LanneTia)
                                    {
                                        busy_reading = true;
                                        string ss = "sampler reject\r\n";
                                        byte[] senddata = Encoding.ASCII.GetBytes(ss);
                                        sock.Send(senddata, senddata.Length, SocketFlags.None);
                                        while (busy_reading)
                                        {
                                            Thread.Sleep(200);
                                        }
                                    }
                                }
                                else
                                {
                                    // No moves the existing series aside to "-alt.spectra",
                                    // deleting an older copy first because File.Move throws on an
                                    // existing target. A new empty Serie is then saved at outfile,
                                    // so the sample appended below starts a fresh file.
                                    if (File.Exists(outfile.Replace(".spectra", "-alt.spectra"))) File.Delete(outfile.Replace(".spectra", "-alt.spectra"));
                                    File.Move(outfile, outfile.Replace(".spectra", "-alt.spectra"));
                                    serie = new Serie();
                                    serie.Position = 1;
                                    serie.Name = Localization.getString("SpectraFrom") + " " + dt.ToShortDateString();
                                    serie.Description = "";
                                    serie.Group = "";
                                    serie.Mn = sn;
                                    serie.xUnit = "nm";
                                    serie.yUnit = "absorbance";
                                    serie.Type = "spectra";
                                    serie.Created = DateTime.Now;
                                    if (flag_nuseed)
                                    {
                                        serie.Source = "Phoenix 6500";
                                        // Dc counts the points from ssw up to detChange. Example:
                                        // detChange 1000, ssw 400, data_res 2 give (600 / 2) + 1 =
                                        // 301. When none of the three flags is set, Dc is left
                                        // unset.
                                        serie.Dc = (int)((detChange - ssw) / data_res) + 1;
                                    }
                                    else if (extrange2)
                                    {
                                        serie.Source = "Phoenix 6500";
                                        serie.Dc = (int)((detChange - ssw) / data_res) + 1;
                                    }
                                    else if (extrange)
                                    {
                                        serie.Source = "Phoenix 6000";
                                        serie.Dc = (int)((detChange - ssw) / data_res) + 1;
                                    }
                                    else
                                        serie.Source = "Phoenix 5000";
                                    Alligator.Alligator.SerializeObject(outfile, serie);
                                }

                            }
                            // The header is refreshed from spc before each append, so Nw, Sw, Ew,
                            // Mn and Name always describe the latest scan. Name set here replaces
                            // the name given to a new series above.
                            serie.Nw = spc.nw;
                            serie.Sw = spc.sw;
                            serie.Ew = spc.ew;
                            serie.Mn = spc.sn;
                            serie.Name = modelname;
                            serie.Description = "";
                            serie.Group = "";
                            serie.Type = "spectra";
                            serie.xUnit = "nm";
                            serie.yUnit = "absorbance";
                            if (flag_nuseed) serie.Source = "Phoenix 6500";
                            else if (extrange2) serie.Source = "Phoenix 6500";
                            else if (extrange) serie.Source = "Phoenix 6000";
                            else serie.Source = "Phoenix 5000";
                            // Appends sp with the current spectrum and serializes the whole series
                            // back to outfile.
                            writeSpectrum(outfile, sp);
                        }
                    }
                    else if (filetype == 4)
                    {


                        //write ISI .nir file
                        try
                        {
                            // Same product-code resolution as filetype 1 ('?' matched against
                            // calModels, '&' split, parse failure gives 0), but this branch does
                            // not depend on ISImode.
                            string testModel = lastModel.Trim();
                            if (testModel.Contains("?"))
                            {
                                int i = testModel.IndexOf("?");
                                for (int j = 0; j < calModels.Count; j++)
                                {
                                    if (calModels[j].ModelFiles[0].Code.Length >= testModel.Length &&
                                        calModels[j].ModelFiles[0].Code.Substring(0, i) == testModel.Substring(0, i) &&
                                        lastModel != calModels[j].ModelFiles[0].Code && calModels[j].ModelFiles[0].Code.Length == testModel.Length)
                                    {
                                        testModel = calModels[j].ModelFiles[0].Code;
                                        break;
                                    }
                                }
                            }
                            else if (testModel.Contains("&"))
                            {
                                testModel = testModel.Split('&')[0];
                            }
                            spc.pc = Int16.Parse(testModel);
                            if (spc.pc > 65025 && !ISIErrorSeen1)
                            {
                                errormessage = Localization.getString("ISIFormatPCCode2") + " '" + lastModel.Trim() + "') " + Localization.getString("itWillBeSetTo") + " '0'";
                                (sender as BackgroundWorker).ReportProgress(3001, 3001);
                                spc.pc = 0;
                                ISIErrorSeen1 = true;
                            }
                            else if (spc.pc > 65025)
                            {
                                spc.pc = 0;
                            }
                        }
                        catch
                        {
                            if (!ISIErrorSeen2)
                            {
                                errormessage = Localization.getString("ISIFormatPCCode") + " '" + lastModel.Trim() + "') " + Localization.getString("itWillBeSetTo") + " '0'";
                                (sender as BackgroundWorker).ReportProgress(3001, 3001);
                                ISIErrorSeen2 = true;
                            }
                            spc.pc = 0;
                        }
                        // get filename for .nir (conventional Phoenix file)
                        outfile = GetSpectraFileName("", dt);
                        // Names the file like the .spc path, with a ".nir" extension:
                        // "<prefix>-<samplename>-<yyyyMMdd-HHmmss>.nir", falling back to lastModel
                        // as the prefix in filepath.
                        if (outfile == "")
                        {
                            filename = lastModel.Trim() + "-" + samplename + "-" + string.Format("{0:yyyyMMdd-HHmmss}", dt) + ".nir";
                            outfile = filepath + "\\" + filename;
                        }
                        else
                        {
                            if (outfile.EndsWith("-")) outfile = outfile.Substring(0, outfile.Length - 1);
                            outfile = outfile + "-" + samplename + "-" + string.Format("{0:yyyyMMdd-HHmmss}", dt) + ".nir";
                        }
                        if (CheckFolderPermissions(outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1)))
                        {

                        }
                        else
                        {
                            errormessage = Localization.getString("NoWritePermissionsForFolder") + ": " + outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1);
                            (sender as BackgroundWorker).ReportProgress(3002, 3002);
                            return dt;
                        }
                        spc.samplename = samplename;
                        spc.sampleid = sampleid.Replace("\r\n", " ").Replace(Localization.getString("Connected"), "").Replace("(" + Localization.getString("SampleID") + ")", "");
                        // As in filetype 1, names over 12 characters also go whole into sampleid2,
                        // but no warning is raised on this path.
                        if (samplename.Length > 12) spc.sampleid2 = samplename;
                        else spc.sampleid2 = "";
                        spc.dates[0] = dt.Day;
                        spc.dates[1] = dt.Month;
                        spc.dates[2] = dt.Year;
                        spc.date = ToUnixTimestamp(dt.ToUniversalTime());
                        //write .nir file
                        if (spc.writeISIatonce(outfile) < 0)
                        {
                            // Only a negative return is handled: message, report 3002, then wait.
                            // A positive return from writeISIatonce gets no dialog, unlike
                            // writeISI in filetype 1.
                            errormessage = Localization.getString("ErrorWritingISIFile");
                            busy_reading = true;
                            (sender as BackgroundWorker).ReportProgress(3002, 3002);
                            while (busy_reading)
                            {
                                Thread.Sleep(200);
                            }
                        }
                        // if sent spc file via e-mail
                        if (sendSpectra)
                            EmailSend(outfile, ssEmail);
                    }
                    else if (filetype == 5)
                    {
                        //write .mat file
                        outfile = GetSpectraFileName("", dt);

                        if (outfile == "")
                        {
                            outfile = deffilepath + "\\" + deffilename;
                        }
                        if (outfile.EndsWith("-")) outfile = outfile.Substring(0, outfile.Length - 1);

                        if (outfile.Length > 4)
                        {
                            if (!outfile.ToLower().EndsWith(".mat"))
                            {
                                outfile += ".mat";
                            }
                            if (CheckFolderPermissions(outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1)))
                            {

                            }
                            else
                            {
                                errormessage = Localization.getString("NoWritePermissionsForFolder") + ": " + outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1);
                                (sender as BackgroundWorker).ReportProgress(3002, 3002);
                                return dt;
                            }
                            spc.samplename = samplename;
                            // sampleid is passed unchanged, line breaks and localized text
                            // included.
                            spc.sampleid = sampleid;
                            if (spc.writeMAT(outfile) < 0)    // check if can overwrite MAT file
                            {
                                // Same report-and-wait as the other writers, after which the save
                                // carries on.
                                errormessage = Localization.getString("ErrorWritingMATFile");
                                busy_reading = true;
                                (sender as BackgroundWorker).ReportProgress(3002, 3002);
                                while (busy_reading)
                                {
                                    Thread.Sleep(200);
                                }
                            }
                        }
                    }
                    // Write the spectra file name to OPC
                    if (OPCused)
                    {
                        // The sample name is sent even when no file was written. Filename and path
                        // are split at the last separator, so "C:\d\run.nir" gives "run.nir" and
                        // "C:\d\". An empty outfile gives "" for both.
                        opc.writeItem("BlueScan.Spectrum.Name", (object)samplename);
                        if (filetype < 6)
                        {
                            opc.writeItem("BlueScan.Spectrum.Filename", (object)outfile.Substring(outfile.Replace("\\", "/").LastIndexOf("/") + 1));
                            opc.writeItem("BlueScan.Spectrum.Path", (object)outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf("/") + 1));
                        }
                        else
                        {
                            opc.writeItem("BlueScan.Spectrum.Filename", (object)"");
                            opc.writeItem("BlueScan.Spectrum.Path", (object)"");
                        }
                    }
                }
                else //Check cell
                {
                    // Check-cell scans write a file only for filetype 0, for 1 or 4 with ISImode,
                    // and for 3; any other filetype writes nothing here. The .spc name skips
                    // GetSpectraFileName and the sample name: "<lastModel>-<yyyyMMdd-HHmmss>.spc"
                    // in filepath.
                    if (filetype == 0)
                    {
                        spc.ns = 1;
                        //write spc file
                        filename = lastModel.Trim() + "-" + string.Format("{0:yyyyMMdd-HHmmss}", dt) + ".spc";
                        string outfile = filepath + "\\" + filename;
                        if (CheckFolderPermissions(outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1)))
                        {

                        }
                        else
                        {
                            errormessage = Localization.getString("NoWritePermissionsForFolder") + ": " + outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1);
                            (sender as BackgroundWorker).ReportProgress(3002, 3002);
                            return dt;
                        }
                        //write .spc file
                        spc.fileinfo = "SampleID="+sampleid.Replace("\r\n", "").Replace(Localization.getString("Connected"), "").Replace("(" + Localization.getString("SampleID") + ")", "") + "\r\n";
                        spc.fileinfo = spc.fileinfo + "Serial=" + sn + "\r\n";
                        if (spc.writeSPC(outfile) < 0)
                        {
                            errormessage = Localization.getString("FileExists");
                            busy_reading = true;
                            (sender as BackgroundWorker).ReportProgress(3002, 3002);
                            while (busy_reading)
                            {
                                Thread.Sleep(200);
                            }
                        }
                        // if sent spc file via e-mail
                        if (sendSpectra)
                            EmailSend(outfile, ssEmail);
                    }
                    else if (ISImode && (filetype == 1 || filetype == 4))
                    {
                        try
                        {
                            // Only a plain parse is done here, with no '?' or '&' handling, so a
                            // code such as "12&34" lands in the catch and becomes 0.
                            spc.pc = Int16.Parse(lastModel.Trim());
                            if (spc.pc > 65025 && !ISIErrorSeen1)
                            {
                                errormessage = Localization.getString("ISIFormatPCCode2") + " '" + lastModel.Trim() + "') " + Localization.getString("itWillBeSetTo") + " '0'";
                                (sender as BackgroundWorker).ReportProgress(3001, 3001);
                                spc.pc = 0;
                                ISIErrorSeen1 = true;
                            }
                            else if (spc.pc > 65025)
                            {
                                spc.pc = 0;
                            }
                        }
                        catch
                        {
                            if (!ISIErrorSeen2)
                            {
                                errormessage = Localization.getString("ISIFormatPCCode") + " '" + lastModel.Trim() + "') " + Localization.getString("itWillBeSetTo") + " '0'";
                                (sender as BackgroundWorker).ReportProgress(3001, 3001);
                                ISIErrorSeen2 = true;
                            }
                            spc.pc = 0;
                        }


                        //write ISI .nir file
                        if (deffilename.Length < 4)
                        {
                            // deffilename is reset to "test.nir", but the file written below is
                            // named from modelfilepath and modelName.
                            MessageBox.Show(Localization.getString("InvalidFilename"), Localization.getString("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                            deffilename = "test.nir";
                        }
                        // One file per model: every check-cell scan of a model goes to
                        // "<modelfilepath>\<modelName>.nir".
                        string outfile = modelfilepath + "\\" + modelName + ".nir";
                        if (CheckFolderPermissions(outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1)))
                        {

                        }
                        else
                        {
                            errormessage = Localization.getString("NoWritePermissionsForFolder") + ": " + outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1);
                            (sender as BackgroundWorker).ReportProgress(3002, 3002);
                            return dt;
                        }
                        // Sample names here are the scan time to the minute, yyyyMMddHHmm.
                        spc.samplename = string.Format("{0:yyyyMMddHHmm}", dt);
                        spc.sampleid = sampleid.Replace("\r\n", "").Replace(Localization.getString("Connected"), "").Replace("(" + Localization.getString("SampleID") + ")", "");
                        spc.dates[0] = dt.Day;
                        spc.dates[1] = dt.Month;
                        spc.dates[2] = dt.Year;
                        spc.date = ToUnixTimestamp(dt.ToUniversalTime());
                        // A write failure goes to OnError; there is no progress report and no
                        // wait.
                        if (spc.writeISI(outfile) < 0)
                        {
                            OnError(Localization.getString("ErrorWritingISIFile"));
                        }
                    }
                    else if (filetype == 3)
                    {
                        //write spectra file
                        string outfile = modelfilepath + "\\" + modelName + ".spectra";
                        // readSpectra loads the model's existing series into serie. A new Check
                        // cell series is started only when the file is missing or cannot be
                        // deserialized; a file with zero samples returns 0 and is reused.
                        if (readSpectra(outfile) < 0)
                        {
                            serie = new Serie();
                            serie.Name = modelName;
                            serie.Description = "";
                            serie.Group = "Check cell";
                            serie.Nw = spc.nw;
                            serie.Sw = spc.sw;
                            serie.Ew = spc.ew;
                            serie.Mn = spc.sn;
                            serie.xUnit = "nm";
                            serie.yUnit = "absorbance";
                            serie.Type = "spectra";
                            if (flag_nuseed)
                            {
                                serie.Source = "Phoenix 6500";
                                serie.Dc = (int)((detChange - ssw) / data_res) + 1;
                            }
                            else if (extrange2)
                            {
                                serie.Source = "Phoenix 6500";
                                serie.Dc = (int)((detChange - ssw) / data_res) + 1;
                            }
                            else if (extrange)
                            {
                                serie.Source = "Phoenix 6000";
                                serie.Dc = (int)((detChange - ssw) / data_res) + 1;
                            }
                            else
                                serie.Source = "Phoenix 5000";
                            serie.Created = DateTime.Now;
                        }
                        // This permission check runs after the series has been loaded or created,
                        // so a refused folder leaves serie changed in memory.
                        if (CheckFolderPermissions(outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1)))
                        {

                        }
                        else
                        {
                            errormessage = Localization.getString("NoWritePermissionsForFolder") + ": " + outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1);
                            (sender as BackgroundWorker).ReportProgress(3002, 3002);
                            return dt;
                        }
                        Sample sp = new Sample();
                        // The sample is named by the scan time, yyyyMMdd-HHmmss, and has an empty
                        // Id.
                        sp.Name = string.Format("{0:yyyyMMdd-HHmmss}", dt);
                        sp.Id = "";
                        sp.Code = lastModel.Trim();
                        sp.Sn = sn;
                        sp.Datetime = dt;
                        writeSpectrum(outfile, sp);
                    }
                }

                // Block output runs after either branch, whatever cc is. It uses the same name
                // rules as the CSV branch, with "-block.csv" added unless the name already ends
                // with it.
                if (blockmode)
                {
                    // write CSV block file  -blockmode

                    string outfile = GetSpectraFileName("", dt);

                    if (outfile == "")
                    {
                        outfile = deffilepath + "\\" + deffilename;
                    }
                    if (outfile.EndsWith("-")) outfile = outfile.Substring(0, outfile.Length - 1);

                    if (outfile.Length > 4)
                    {
                        if (!outfile.ToLower().EndsWith("-block.csv"))
                        {
                            outfile += "-block.csv";
                        }
                        if (CheckFolderPermissions(outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1)))
                        {

                        }
                        else
                        {
                            errormessage = Localization.getString("NoWritePermissionsForFolder") + ": " + outfile.Substring(0, outfile.Replace("\\", "/").LastIndexOf('/') + 1);
                            (sender as BackgroundWorker).ReportProgress(3002, 3002);
                            return dt;
                        }
                        //write .csv file
                        StreamWriter sw = new StreamWriter(outfile, true);
                        //need to write the header lines
                        string headerline = "Sample name" + csvseparator;
                        // The header has two separators before the first wavelength so it lines up
                        // with the data rows, which hold a name and a label column. Columns step
                        // by 0.5 from ssw: with ssw 1000 and 3 columns it reads "Sample
                        // name;;1000;1000.5;1001".
                        for (int i = 0; i < ss_spect.GetLength(1); i++)
                        {
                            headerline += csvseparator + (ssw + i * 0.5).ToString();
                        }
                        // The header is written only while the file is under 10 bytes, meaning new
                        // or nearly empty.
                        if (sw.BaseStream.Length < 10) sw.WriteLine(headerline);

                        int data_array_durationb = (int)((sew-ssw) / data_res) + 1;
                        string csv_sample_line = samplename + csvseparator + "final";
                        // The first row, labelled "final", holds spc.spect.
                        for (int j = 0; j < spc.nw; j++)
                        {
                            if (spc.nw == 2) csv_sample_line += csvseparator + csvseparator + csvseparator;
                            csv_sample_line += csvseparator + spc.spect[j].ToString();
                        }

                        // With ";" as separator, every '.' in the line, sample name included,
                        // becomes ',' to give decimal commas.
                        if (csvseparator == ";") sw.WriteLine(csv_sample_line.Replace(".", ","));
                        else sw.WriteLine(csv_sample_line);
                        // A blank line separates each group. The groups follow in this order:
                        // final, raw white 1..n from tr_spect, white from white_spect, raw 1..n
                        // from ts_spect, then ss_spect rows numbered 1..n.
                        sw.WriteLine();
                        for (int i = 0; i < tr_spect.GetLength(0); i++)
                        {
                            string csv_sample_linew = samplename + csvseparator + "raw white " + (i + 1).ToString();
                            for (int j = 0; j < tr_spect.GetLength(1); j++)
                            {
                                csv_sample_linew += csvseparator + tr_spect[i, j].ToString();
                            }

                            if (csvseparator == ";") sw.WriteLine(csv_sample_linew.Replace(".", ","));
                            else sw.WriteLine(csv_sample_linew);
                        }
                        sw.WriteLine();
                        int data_array_durationw = (int)((sew - ssw) / data_res) + 1;
                        string csv_sample_linewhite = samplename + csvseparator + "white";
                        for (int i = 0; i < white_spect.Length; i++)
                        {
                            csv_sample_linewhite += csvseparator + white_spect[i].ToString();
                        }

                        if (csvseparator == ";") sw.WriteLine(csv_sample_linewhite.Replace(".", ","));
                        else sw.WriteLine(csv_sample_linewhite);
                        sw.WriteLine();
                        for (int i = 0; i < ts_spect.GetLength(0); i++)
                        {
                            string csv_sample_linets = samplename + csvseparator + "raw " + (i + 1).ToString();
                            for (int j = 0; j < ts_spect.GetLength(1); j++)
                            {
                                csv_sample_linets += csvseparator + ts_spect[i, j].ToString();
                            }

                            if (csvseparator == ";") sw.WriteLine(csv_sample_linets.Replace(".", ","));
                            else sw.WriteLine(csv_sample_linets);
                        }
                        sw.WriteLine();
                        for (int i = 0; i < ss_spect.GetLength(0); i++)
                        {
                            string csv_sample_line1 = samplename + csvseparator + (i + 1).ToString();
                            for (int j = 0; j < ss_spect.GetLength(1); j++)
                            {
                                csv_sample_line1 += csvseparator + ss_spect[i, j].ToString();
                            }

                            if (csvseparator == ";") sw.WriteLine(csv_sample_line1.Replace(".", ","));
                            else sw.WriteLine(csv_sample_line1);
                        }
                        // Two blank lines close this scan's block before the next scan is
                        // appended.
                        sw.WriteLine();
                        sw.WriteLine();

                        sw.Close();
                    }
                }
            }
            // samplename_old matches the name the file got: the timestamp for check-cell scans,
            // otherwise the sample name.
            if (cc) samplename_old = string.Format("{0:yyyyMMdd-HHmmss}", dt);
            else samplename_old = samplename;
            sampleid_old = sampleid;
            // Only the first model matching both Code and file name (case-insensitive) is
            // considered, and the loop stops there even when its PSSN is 0. When PSSN is above 0,
            // the sample name is stored in PSSNsn and the model goes to the Save2DB overload that
            // takes a model.
            for (int i = 0; i < calModels.Count; i++)
            {
                if (calModels[i].ModelFiles[0].Code == lastModel &&
                    calModels[i].ModelFiles[0].FileName.ToLower() == modelname.ToLower())
                {
                    if (calModels[i].PSSN > 0)
                    {
                        calModels[i].PSSNsn = samplename;
                        Save2DB(calModels[i], 1);
                    }
                    break;
                }
            }
            // Runs even when no file was written (b_SaveSpectra off). The trimmed lastModel goes
            // in as the PC column and modelName as Model.
            Save2DB(spc, lastModel.Trim(), modelName, samplename, sampleid, dt, mc);
            // The block's wavelength count and range come from serieb, and its row count comes
            // from ss_spect.
            if (blockmode) Save2DB(ss_spect, lastModel.Trim(), modelName, samplename, sampleid, dt, mc, serieb.Nw, serieb.Sw, serieb.Ew);
            // Reached only when no early return was taken.
            b_NewSaveSpectra = true;
            return dt;
        }
		/// <summary>
		/// Builds the result-CSV path without its extension; WriteResultCSV appends ".csv". sel
		/// indexes calModels, and -1 skips every model-specific rule.
		/// </summary>
		private string GetCSVFileName(int sel)
        {
            string outfile = "";
            DateTime dt = DateTime.Now;
            int tt = 0;

            // tt counts models with PSO 0 from index 1 on; index 0 is never counted. A model-code
            // prefix is only added when more than one is found.
            for (int j = 1; j < calModels.Count; j++)
            {
                if (calModels[j].PSO == 0) tt++;
            }

            // Default path: filepath plus filename with every ".nir", ".csv", ".spectra" and
            // ".mat" removed, so "run.nir" gives "<filepath>\run".
            outfile = filepath + "\\" + filename.Replace(".nir", "").Replace(".csv", "").Replace(".spectra", "").Replace(".mat", "");
            // StandAlone returns here and ignores sel. Example with filename "run.nir", lastModel
            // "12" and modelname "Wheat.EQA": with CSVOutName and no infilename it gives
            // "<filepath>\run-12-wheat". Without CSVOutName the prefix is the yyyyMMdd date. With
            // an infilename, that name is the prefix.
            if (StandAlone)
            {
                if (infilename.Length == 0 && CSVOutName)
                    outfile = filepath + "\\" + filename.Replace(".nir", "").Replace(".csv", "").Replace(".spectra", "").Replace(".mat", "") + "-" + lastModel + "-" + modelname.ToLower().Replace(".eqa", "");
                else if (infilename.Length == 0)
                    outfile = filepath + "\\" + string.Format("{0:yyyyMMdd}", dt) + "-" + lastModel + "-" + modelname.ToLower().Replace(".eqa", "");
                else
                    outfile = filepath + "\\" + infilename + "-" + lastModel + "-" + modelname.ToLower().Replace(".eqa", "");
                return outfile;
            }

            // PSO 16 keeps filename and cuts it at its last '.', so "run.nir" gives
            // "<filepath>\run".
            if (sel >= 0 && calModels[sel].PSO == 16)
            {
                outfile = filepath + "\\" + filename;
                if (filename.Contains(".")) outfile = outfile.Substring(0, outfile.LastIndexOf("."));
            }
            else if (sel >= 0 && calModels[sel].PSO > 16)
            {
                outfile = GetSpectraFileName("", dt);
            }
            else if (sel >= 0 && tt > 1) outfile = filepath + "\\" + calModels[sel].modelfiles[0].Code + "-" +
                    filename.Replace(".nir", "").Replace(".csv", "").Replace(".spectra", "").Replace(".mat", "");
            // For CSV spectra (filetype 2), a result name equal to filepath\filename without
            // ".csv" would give back filepath\filename once ".csv" is added. "-res" is appended
            // instead, so "run.csv" yields "<filepath>\run-res".
            if (outfile == filepath + "\\" + filename.Replace(".csv", "") && filetype == 2)
            {
                outfile += "-res";
            }
            return outfile;
        }

        /// <summary>Loads the .spectra series file into serie; its sample count, or -1 when it can't be read.</summary>
        private int readSpectra(string file)
        {
            // serie is replaced only on success. On -1 the earlier series stays in memory.
            if (!File.Exists(file)) return -1;
            // The `as` cast turns a result of another type into null, which is reported as -1.
            Serie s = Alligator.Alligator.DeSerializeObject(file, new Serie()) as Serie;
            if (s == null) return -1;
            serie = s;
            return serie.Ns;
        }

        /// <summary>Adds sample sp with the current spectrum to serie and writes the series to file.</summary>
        private void writeSpectrum(string file, Sample sp)
        {
            // The copy has exactly spc.nw points: a longer spc.spect is cut, and a shorter one
            // leaves zeros at the end. With nw 4 and 6 stored values, the first 4 are kept.
            float[] spect = new float[spc.nw];
            Array.Copy(spc.spect, spect, Math.Min(spc.nw, spc.spect.Length));
            sp.Spect = spect;
            // Position is computed from serie.Ns before the sample is added to the list.
            sp.Position = serie.Ns + 1;
            serie.samples.Add(sp);
            // The whole series, old samples included, is serialized to file on every call.
            Alligator.Alligator.SerializeObject(file, serie);
        }

        private long ToUnixTimestamp(DateTime utc)
        {
            // Expects a UTC time; the callers pass dt.ToUniversalTime(). The cast drops fractions
            // toward zero, so 90.7 seconds after the epoch gives 90.
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static byte[] FloatBytes(float[] values)
        {
            // 4 bytes per float. BlockCopy keeps the machine's byte order, so 3 values give 12
            // bytes and an empty array gives none.
            byte[] bytes = new byte[values.Length * 4];
            System.Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private System.Data.SQLite.SQLiteConnection OpenDB(string name)
        {
            // dbdir is joined to the name with nothing in between, so it must end with a
            // separator. The connection is returned open and the caller disposes of it; every
            // caller here uses `using`.
            System.Data.SQLite.SQLiteConnection c = new System.Data.SQLite.SQLiteConnection("Data Source=" + dbdir + name + ";journal_mode=WAL;");
            c.Open();
            return c;
        }

        /// <summary>
        /// Stores the scan in Spectra.sqliteDB, table spectra (id, Name, Desc, Date, PC, Model, MC, Sn, Nw, Sw, Ew,
        /// Spectrum = Nw float32 in native order).
        /// </summary>
        private void Save2DB(Spectra spc, string pc, string product, string name, string desc, DateTime dt, string mc)
        {
            // Any exception ends up only in errormessage; nothing is reported to the worker, and
            // the scan simply is not stored.
            try
            {
                using (System.Data.SQLite.SQLiteConnection c = OpenDB("Spectra.sqliteDB"))
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(c))
                {
                    // The table is created on first use, so a new database file needs no setup.
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS 'spectra' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, Date TEXT, PC TEXT, Model TEXT, MC TEXT, Sn TEXT, " +
                        "Nw INTEGER NOT NULL Default 0, Sw REAL NOT NULL Default 0.0, Ew REAL NOT NULL Default 0.0, Spectrum BLOB);";
                    cmd.ExecuteNonQuery();
                    // Same copy rule as writeSpectrum: nw points, cut or zero-padded from
                    // spc.spect.
                    float[] s = new float[spc.nw];
                    Array.Copy(spc.spect, s, Math.Min(spc.nw, spc.spect.Length));
                    cmd.CommandText = "insert into 'spectra' (Name, Desc, Date, PC, Model, MC, Sn, Nw, Sw, Ew, Spectrum) values (@1, @2, @3, @4, @5, @6, @7, @8, @9, @10, @11)";
                    // Date is stored as "yyyy-MM-dd HH:mm:ss" text from dt as given. Sn comes from
                    // the sn field, not from a parameter.
                    object[] v = { name, desc, string.Format("{0:yyyy-MM-dd HH:mm:ss}", dt), pc, product, mc, sn, spc.nw, spc.sw, spc.ew, FloatBytes(s) };
                    // The values bind by position to @1..@11, so their order must follow the
                    // column list in the insert.
                    for (int i = 0; i < v.Length; i++) cmd.Parameters.AddWithValue("@" + (i + 1), v[i]);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                errormessage = ex.Message;
            }
        }

        /// <summary>Block mode: the scan's sub-scans in Spectra.sqliteDB, table blocks (as spectra, plus Ns; Spectrum = Ns x Nw float32).</summary>
        private void Save2DB(float[,] block, string pc, string product, string name, string desc, DateTime dt, string mc, int nw, float sw, float ew)
        {
            try
            {
                using (System.Data.SQLite.SQLiteConnection c = OpenDB("Spectra.sqliteDB"))
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(c))
                {
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS 'blocks' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, Date TEXT, PC TEXT, Model TEXT, MC TEXT, Sn TEXT, " +
                        "Ns INTEGER NOT NULL Default 0, Nw INTEGER NOT NULL Default 0, Sw REAL NOT NULL Default 0.0, Ew REAL NOT NULL Default 0.0, Spectrum BLOB);";
                    cmd.ExecuteNonQuery();
                    // block.Length counts every element (rows × columns), and BlockCopy takes
                    // bytes, hence × 4. A 3 × 100 block flattens row by row into 300 floats, 1200
                    // bytes.
                    float[] s = new float[block.Length];
                    System.Buffer.BlockCopy(block, 0, s, 0, block.Length * 4);
                    cmd.CommandText = "insert into 'blocks' (Name, Desc, Date, PC, Model, MC, Sn, Ns, Nw, Sw, Ew, Spectrum) values (@1, @2, @3, @4, @5, @6, @7, @8, @9, @10, @11, @12)";
                    // Ns is the row count of the block, so a reader can split the BLOB back into
                    // Ns rows of nw values.
                    object[] v = { name, desc, string.Format("{0:yyyy-MM-dd HH:mm:ss}", dt), pc, product, mc, sn, block.GetLength(0), nw, sw, ew, FloatBytes(s) };
                    for (int i = 0; i < v.Length; i++) cmd.Parameters.AddWithValue("@" + (i + 1), v[i]);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                errormessage = ex.Message;
            }
        }

        /// <summary>
        /// Stores the results of the scan in Results.sqliteDB, one table per product code (as the history reads it):
        /// id, Name, Comment, Model, Date, then per constituent CleanDBName(name) REAL; .eqa models put "H" first,
        /// PLS models and recipes follow each value with its "name_H" and "name_nH" columns. Columns are added as
        /// constituents appear.
        /// </summary>
        private void Save2DBResults(DateTime dt)
        {
            // The column layout follows the model file's extension: ".eqa" counts as isi. Every
            // other model adds _H and _nH columns unless it ends in "mlrmodels", "mlrmodels-enc",
            // ".r" or ".py".
            string m = modelname.ToLower();
            bool isi = m.EndsWith(".eqa");
            bool triple = !isi && !m.EndsWith("mlrmodels") && !m.EndsWith("mlrmodels-enc") && !m.EndsWith(".r") && !m.EndsWith(".py");
            List<string> cols = new List<string>();
            List<object> vals = new List<object>();
            for (int o = 0; o < resultss.Count; o++)
            {
                string[] row = resultss[o];
                double v;
                if (isi)
                {
                    // isi rows take their value from row[1], and the first row's column is always
                    // named "H". Any value that does not parse is stored as 0.
                    cols.Add(o == 0 ? "H" : CleanDBName(row[0]));
                    vals.Add(double.TryParse(row[1], out v) ? v : 0);
                    continue;
                }
                cols.Add(CleanDBName(row[0]));
                // Other rows take their value from row[2], and triple models add row[3] as
                // "<name>_H" and row[4] as "<name>_nH". A row with constituent name "Protein"
                // gives the columns CleanDBName("Protein"), then the same with _H and _nH
                // appended.
                vals.Add(double.TryParse(row[2], out v) ? v : 0);
                if (triple)
                {
                    cols.Add(CleanDBName(row[0]) + "_H");
                    vals.Add(double.TryParse(row[3], out v) ? v : 0);
                    cols.Add(CleanDBName(row[0]) + "_nH");
                    vals.Add(double.TryParse(row[4], out v) ? v : 0);
                }
            }
            // Single quotes in the code are doubled so the name stays one quoted identifier:
            // O'Neil becomes 'O''Neil'.
            string table = "'" + lastModel.Trim().Replace("'", "''") + "'";
            try
            {
                using (System.Data.SQLite.SQLiteConnection c = OpenDB("Results.sqliteDB"))
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(c))
                {
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS " + table + " (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Comment TEXT, Model TEXT, Date TEXT);";
                    cmd.ExecuteNonQuery();
                    HashSet<string> have = new HashSet<string>();
                    cmd.CommandText = "PRAGMA table_info(" + table + ")";
                    using (System.Data.SQLite.SQLiteDataReader r = cmd.ExecuteReader())
                        while (r.Read()) have.Add(r.GetString(1));
                    foreach (string col in cols)
                        if (!have.Contains(col))
                        {
                            // Double quotes are stripped from column names, both here and in the
                            // insert, so the two always refer to the same column.
                            cmd.CommandText = "ALTER TABLE " + table + " ADD COLUMN \"" + col.Replace("\"", "") + "\" REAL";
                            cmd.ExecuteNonQuery();
                        }
                    string names = "Name, Comment, Model, Date", pars = "@n, @c, @m, @d";
                    // Placeholders @v0, @v1 and so on are built in the order of cols, so vals[i]
                    // binds to the column at the same index.
                    for (int i = 0; i < cols.Count; i++) { names += ", \"" + cols[i].Replace("\"", "") + "\""; pars += ", @v" + i; }
                    cmd.CommandText = "insert into " + table + " (" + names + ") values (" + pars + ")";
                    cmd.Parameters.AddWithValue("@n", samplename);
                    cmd.Parameters.AddWithValue("@c", sampleid);
                    cmd.Parameters.AddWithValue("@m", modelname);
                    cmd.Parameters.AddWithValue("@d", string.Format("{0:yyyy-MM-dd HH:mm:ss}", dt));
                    for (int i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue("@v" + i, vals[i]);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                errormessage = ex.Message;
            }
        }

        /// <summary>
        /// Appends the results of the scan to the product's result CSV (name from GetCSVFileName, shown in
        /// CSVFilename): a header "Date;Sample name;Sample ID;&lt;constituents&gt;" when the file is new, then one line
        /// per scan, separated by csvseparator.
        /// </summary>
        private void WriteResultCSV(DateTime dt)
        {
            // sel is the first model matching both lastModel and modelname (case-insensitive).
            // Without one, or without results, nothing is written and no error is set.
            int sel = -1;
            for (int i = 0; i < calModels.Count; i++)
                if (calModels[i].ModelFiles[0].Code == lastModel && calModels[i].ModelFiles[0].FileName.ToLower() == modelname.ToLower()) { sel = i; break; }
            if (sel < 0 || resultss.Count == 0) return;
            bool isi = modelname.ToLower().EndsWith(".eqa");
            try
            {
                // resultCSVfile is updated on each call with the current product's file.
                resultCSVfile = GetCSVFileName(sel) + ".csv";
                // Replaces the separator and CRLF with spaces so a name or ID cannot add columns
                // or lines; null becomes "".
                string clean(string t) => (t ?? "").Replace(csvseparator, " ").Replace("\r\n", " ");
                // The header is written only when the file does not exist yet, from the
                // constituents of this scan. An existing file keeps its first header.
                if (!File.Exists(resultCSVfile))
                    File.WriteAllText(resultCSVfile, "Date" + csvseparator + "Sample name" + csvseparator + "Sample ID" + csvseparator + string.Join(csvseparator, resultss.Select(r => clean(r[0]))) + "\r\n");
                // Values come from r[1] for .eqa models and from r[2] otherwise, the same choice
                // as in Save2DBResults. They are written as they stand, without clean.
                File.AppendAllText(resultCSVfile, string.Format("{0:yyyy-MM-dd HH:mm:ss}", dt) + csvseparator + clean(samplename) + csvseparator + clean(sampleid) + csvseparator +
                    string.Join(csvseparator, resultss.Select(r => isi ? r[1] : r[2])) + "\r\n");
            }
            catch (Exception ex)
            {
                errormessage = ex.Message;
            }
        }

        /// <summary>
        /// QC history of one constituent of product pc from Results.sqliteDB: the constituent-th value column
        /// (H, name_H and name_nH columns skipped), oldest first, the last values.GetLength(1) rows into values[0, k].
        /// Returns the dates of those rows.
        /// </summary>
        private string[] ReadFromDB(float[,] values, string pc, int constituent)
        {
            List<string> dates = new List<string>();
            // With no results database the result is an empty array, and values is left untouched.
            if (!File.Exists(dbdir + "Results.sqliteDB")) return dates.ToArray();
            try
            {
                using (System.Data.SQLite.SQLiteConnection c = OpenDB("Results.sqliteDB"))
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(c))
                {
                    // The inner query takes the newest N rows by id and the outer one puts them
                    // back in ascending order. With N = 3 and ids 1..10, rows 8, 9 and 10 come
                    // back in that order.
                    cmd.CommandText = "SELECT * FROM (SELECT * FROM '" + pc.Replace("'", "''") + "' ORDER BY id DESC LIMIT @1) ORDER BY id";
                    // N is values.GetLength(1), so the row count can never overrun values[0, n].
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@1", values.GetLength(1)));
                    using (System.Data.SQLite.SQLiteDataReader r = cmd.ExecuteReader())
                    {
                        int col = -1, k = -1;
                        // The search starts at index 5, after id, Name, Comment, Model and Date,
                        // and skips H, gH, _H and _nH columns. constituent counts from 0: with
                        // columns id, Name, Comment, Model, Date, H, Protein, Fat, constituent 1
                        // picks Fat at index 7.
                        for (int i = 5; i < r.FieldCount && col < 0; i++)
                        {
                            string n = r.GetName(i);
                            if (n == "H" || n == "gH" || n.EndsWith("_H") || n.EndsWith("_nH")) continue;
                            if (++k == constituent) col = i;
                        }
                        // An index past the last value column returns empty. A missing table
                        // throws instead and lands in the catch.
                        if (col < 0) return dates.ToArray();
                        while (r.Read())
                        {
                            // Only row 0 of values is filled, one column per row read, and NULL
                            // becomes 0.
                            values[0, dates.Count] = r.IsDBNull(col) ? 0 : (float)r.GetDouble(col);
                            // Date is read from index 4 as the text that Save2DBResults stored.
                            dates.Add(r.GetString(4));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an error partway through reading, the dates collected so far are still
                // returned, together with the values already written.
                errormessage = ex.Message;
            }
            return dates.ToArray();
        }
    }
}
