/*
 * Loads calibration models, output formats, diagnostic results, stored spectra and model history
 * from the SQLite files Models.sqliteDB and Diagnostics.sqliteDB under dbdir. Each method opens
 * its own connection in WAL journal mode, reads result columns by position, and disposes the
 * command and connection in a finally block. Several methods first create their tables if missing,
 * so a new database file can be read without errors. Failures are handled differently per method:
 * a message box, a silent catch, or console output. The two model readers return null on failure.
 * The spectrum reader fills and returns the class field spc, and the output-format reader passes
 * built-in defaults to Save2DB when it finds none.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Controls;
using Alligator;
using MahApps.Metro.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Security.Principal;
using System.Text;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using MainWindow1 = Scanner.MainWindow;
using ClosedXML;
using System.Linq;
using OxyPlot;
using NLog;
using System.Xml.Serialization;
using System.Speech.Recognition;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Security.Policy;
using SaBiNA;
using System.Drawing.Printing;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Media.Media3D;
using System.Drawing.Drawing2D;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {

        /// <summary>
        /// Looks up the calmodels row whose Pos equals pos and builds a CalModel with one ModelFile
        /// plus that row's constituents. It returns null when no row matched or any step threw.
        /// Example: for a pos with no row, temp stays 0 and ppos stays -1, so the constituent query
        /// runs with Parent = -1 and the method then returns null.
        /// </summary>
        CalModel ReadFromDB(int pos)
        {
            // Success flag. It is set to 1 only after a calmodels row is fully parsed, and reset
            // to 0 in the catch, so a half-filled model is never returned.
            int temp = 0;
            CalModel tempMOdel = new CalModel();
            System.Data.SQLite.SQLiteConnection m_dbConnection = new System.Data.SQLite.SQLiteConnection();
            System.Data.SQLite.SQLiteCommand command = null;
            try
            {
                string datasource = dbdir + "Models.sqliteDB";
                m_dbConnection.ConnectionString = "Data Source=" + datasource + ";journal_mode=WAL;";
                m_dbConnection.Open();
                command = new System.Data.SQLite.SQLiteCommand(m_dbConnection);

                // pos is an int, so the concatenated text is only digits. The reader indexes below
                // depend on this exact column order: 0 is Pos and 23 is UDF.
                command.CommandText = "SELECT `Pos`, `Name`, `Code`, `FileName`, `PathName`, `STDName`,  `CC`, `IntSc`, `RMS`, `Limits`, `ForceLC`, `RS`, `SS`, `PSO`, `PSOText`, `PSOText2`, `PSOFolder`, `PSSN`, `PSSNText`, `PSSNInc`, `PSSNsn`, `Date`, `Group`, `UDF` from `calmodels` WHERE `Pos` = " + pos.ToString() + ";";
                var result = command.ExecuteReader();
                // Holds the Pos of the matched row and becomes the Parent key for the constituent
                // query. It stays -1 if nothing matched.
                int ppos = -1;
                while (result.Read())
                {
                    // Int16.Parse throws on non-numeric text or values outside -32768..32767. That
                    // sends the whole read to the catch, so the method returns null.
                    ppos = Int16.Parse(result[0].ToString());
                    tempMOdel.Name = result[1].ToString();
                    // Each row read appends a blank ModelFile, and every file-level field below is
                    // written into ModelFiles[0].
                    tempMOdel.ModelFiles.Add(new ModelFile("", "", "", "", false, ""));
                    tempMOdel.ModelFiles[0].Code = result[2].ToString();
                    tempMOdel.ModelFiles[0].FileName = result[3].ToString();
                    tempMOdel.ModelFiles[0].PathName = result[4].ToString();
                    tempMOdel.ModelFiles[0].STDName = result[5].ToString();
                    // These flags are set to true only when the column text is exactly "1". Any
                    // other value leaves the default from CalModel or ModelFile.
                    if (result[6].ToString() == "1") tempMOdel.ModelFiles[0].CC = true;
                    if (result[7].ToString() == "1") tempMOdel.IntelliScan = true;
                    if (result[8].ToString() == "1") tempMOdel.RMS = true;
                    // float.Parse and Int16.Parse here use the current thread culture, unlike the
                    // date parsing below, which uses the invariant culture.
                    tempMOdel.Limit = float.Parse(result[9].ToString());
                    tempMOdel.ForceLC = Int16.Parse(result[10].ToString());
                    tempMOdel.RS = Int16.Parse(result[11].ToString());
                    tempMOdel.SS = Int16.Parse(result[12].ToString());
                    tempMOdel.PSO = Int16.Parse(result[13].ToString());
                    tempMOdel.PSOText = result[14].ToString();
                    tempMOdel.PSOText2 = result[15].ToString();
                    tempMOdel.ModelFiles[0].PSOFolder = result[16].ToString();
                    tempMOdel.PSSN = Int16.Parse(result[17].ToString());
                    tempMOdel.PSSNText = result[18].ToString();
                    tempMOdel.PSSNInc = Int16.Parse(result[19].ToString());
                    tempMOdel.PSSNsn = result[20].ToString();
                    // Tries the full timestamp format first, then date-only, then a fixed
                    // 2020-01-01. Example: "2021-03-04" fails the first parse and succeeds as
                    // midnight on the second. An empty column falls through to 2020-01-01. The
                    // exception messages are only stored in locals.
                    try
                    {
                        tempMOdel.Created = DateTime.ParseExact(result[21].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        string err = ex.Message;

                        try
                        {
                            tempMOdel.Created = DateTime.ParseExact(result[21].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex1)
                        {
                            string err1 = ex1.Message;
                            tempMOdel.Created = DateTime.ParseExact("2020-01-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        }
                    }
                    tempMOdel.Group = result[22].ToString();
                    // The UDF column is split on ';'. An empty column still gives a one-element
                    // array holding an empty string.
                    tempMOdel.PSUDFs = result[23].ToString().Split(';');
                    temp = 1;
                }
                result.Close();

                // Reuses the same command with the key found above. Constituents are sorted by
                // Pos, and this query also reads the limit columns Lal, Lwl, Uwl and Ual, which
                // the string overload does not read.
                command.CommandText = "SELECT `Parent`, `Pos`, `Constituent`, `Bias`, `Slope`, `Name`, `Unit`, `Display`, `Decimals`, `Position`, `Lal`, `Lwl`, `Uwl`, `Ual` FROM `constituents` WHERE  `Parent` =  " + ppos.ToString() + " ORDER BY `Pos`;";

                result = command.ExecuteReader();
                while (result.Read())
                {
                    Const tempConst = new Const();
                    tempConst.Constituent = result[2].ToString();
                    tempConst.Bias = float.Parse(result[3].ToString());
                    tempConst.Slope = float.Parse(result[4].ToString());
                    tempConst.Name = result[5].ToString();
                    tempConst.Unit = result[6].ToString();
                    // Display is set explicitly both ways, so only the text "1" makes it true.
                    if (result[7].ToString() == "1") tempConst.Display = true; else tempConst.Display = false;
                    tempConst.Decimals = Int16.Parse(result[8].ToString());
                    tempConst.Position = Int16.Parse(result[9].ToString());
                    tempConst.Lal = float.Parse(result[10].ToString());
                    tempConst.Lwl = float.Parse(result[11].ToString());
                    tempConst.Uwl = float.Parse(result[12].ToString());
                    tempConst.Ual = float.Parse(result[13].ToString());
                    // Constituents are appended in the query's Pos order, so list order matches
                    // the database order.
                    tempMOdel.ModelFiles[0].Constituents.Add(tempConst);
                }
                result.Close();
            }
            catch (Exception ex)
            {
                // Any failure (opening the file, a missing column, a parse error) is shown with
                // its stack trace. temp is then cleared so the caller gets null instead of a
                // partial model.
                MessageBox.Show(ex.Message + "\n\n" + ex.StackTrace);
                temp = 0;
            }
            finally
            {
                // command is still null if Open threw, hence the check. The connection is closed
                // and disposed on both success and failure.
                if (command != null) command.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }
            // temp is 1 only if a calmodels row was read and nothing threw afterwards, including
            // during the constituent read.
            if (temp == 1) return tempMOdel;
            else return null;
        }
        /// <summary>
        /// Same mapping as the Pos overload, but the model is matched on Code through a bound
        /// parameter. The constituent query reads only the first ten columns, so the Lal..Ual
        /// limits keep whatever defaults Const gives them. Returns null on no match or on any
        /// failure.
        /// </summary>
        CalModel ReadFromDB(string pc)
        {
            int temp = 0;
            int ppos = -1;
            CalModel tempModel = new CalModel();
            System.Data.SQLite.SQLiteConnection m_dbConnection = new System.Data.SQLite.SQLiteConnection();
            System.Data.SQLite.SQLiteCommand command = null;
            try
            {
                string datasource = dbdir + "Models.sqliteDB";
                m_dbConnection.ConnectionString = "Data Source=" + datasource + ";journal_mode=WAL;";
                m_dbConnection.Open();
                command = new System.Data.SQLite.SQLiteCommand(m_dbConnection);

                command.CommandText = "SELECT `Pos`, `Name`, `Code`, `FileName`, `PathName`, `STDName`, `CC`, `IntSc`, `RMS`, `Limits`, `ForceLC`, `RS`, `SS`, `PSO`, `PSOText`, `PSOText2`, `PSOFolder`, `PSSN`, `PSSNText`, `PSSNInc`, `PSSNsn`, `Date`, `Group`, `UDF` from `calmodels` WHERE `Code` = @code;";
                // A null code is bound as an empty string, so the query still runs and simply
                // matches rows whose Code is empty.
                command.Parameters.AddWithValue("@code", pc ?? "");
                var result = command.ExecuteReader();
                while (result.Read())
                {
                    // With several rows sharing the same Code, ppos ends as the Pos of the last
                    // row read, and that model's constituents are loaded.
                    ppos = Int16.Parse(result[0].ToString());
                    tempModel.Name = result[1].ToString();
                    tempModel.ModelFiles.Add(new ModelFile("", "", "", "", false, ""));
                    tempModel.ModelFiles[0].Code = result[2].ToString();
                    tempModel.ModelFiles[0].FileName = result[3].ToString();
                    tempModel.ModelFiles[0].PathName = result[4].ToString();
                    tempModel.ModelFiles[0].STDName = result[5].ToString();
                    if (result[6].ToString() == "1") tempModel.ModelFiles[0].CC = true;
                    if (result[7].ToString() == "1") tempModel.IntelliScan = true;
                    if (result[8].ToString() == "1") tempModel.RMS = true;
                    tempModel.Limit = float.Parse(result[9].ToString());
                    tempModel.ForceLC = Int16.Parse(result[10].ToString());
                    tempModel.RS = Int16.Parse(result[11].ToString());
                    tempModel.SS = Int16.Parse(result[12].ToString());
                    tempModel.PSO = Int16.Parse(result[13].ToString());
                    tempModel.PSOText = result[14].ToString();
                    tempModel.PSOText2 = result[15].ToString();
                    tempModel.ModelFiles[0].PSOFolder = result[16].ToString();
                    tempModel.PSSN = Int16.Parse(result[17].ToString());
                    tempModel.PSSNText = result[18].ToString();
                    tempModel.PSSNInc = Int16.Parse(result[19].ToString());
                    tempModel.PSSNsn = result[20].ToString();
                    try
                    {
                        // Chooses the format by text length: 19 characters means the full
                        // timestamp, 10 means date only, anything else gets 2020-01-01 directly.
                        // Example: "2022-07-15T08:30:00" is 19 characters but fails the first
                        // format. The catch then fails the date-only retry as well, so Created
                        // becomes 2020-01-01.
                        if (result[21].ToString().Length == 19) tempModel.Created = DateTime.ParseExact(result[21].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        else
                            if (result[21].ToString().Length == 10) tempModel.Created = DateTime.ParseExact(result[21].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        else tempModel.Created = DateTime.ParseExact("2020-01-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        string err = ex.Message;

                        try
                        {
                            tempModel.Created = DateTime.ParseExact(result[21].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex1)
                        {
                            string err1 = ex1.Message;
                            tempModel.Created = DateTime.ParseExact("2020-01-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        }
                    }
                    tempModel.Group = result[22].ToString();
                    tempModel.PSUDFs = result[23].ToString().Split(';');
                    temp = 1;
                }
                result.Close();


                // ppos is -1 here if no model matched, which asks for constituents of Parent -1.
                command.CommandText = "SELECT `Parent`, `Pos`, `Constituent`, `Bias`, `Slope`, `Name`, `Unit`, `Display`, `Decimals`, `Position` FROM `constituents` WHERE  `Parent` =  " + ppos.ToString() + " ORDER BY `Pos`;";

                result = command.ExecuteReader();
                while (result.Read())
                {
                    Const tempConst = new Const();
                    tempConst.Constituent = result[2].ToString();
                    tempConst.Bias = float.Parse(result[3].ToString());
                    tempConst.Slope = float.Parse(result[4].ToString());
                    tempConst.Name = result[5].ToString();
                    tempConst.Unit = result[6].ToString();
                    // Only the exact text "1" marks a constituent as displayed.
                    if (result[7].ToString() == "1") tempConst.Display = true; else tempConst.Display = false;
                    tempConst.Decimals = Int16.Parse(result[8].ToString());
                    tempConst.Position = Int16.Parse(result[9].ToString());
                    tempModel.ModelFiles[0].Constituents.Add(tempConst);
                }
                result.Close();

            }
            catch (Exception ex)
            {
                // Shows the error and clears the success flag, so a model whose constituent read
                // failed is discarded as a whole.
                MessageBox.Show(ex.Message + "\n\n" + ex.StackTrace);
                temp = 0;
            }
            finally
            {
                if (command != null) command.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }
            if (temp == 1) return tempModel;
            else return null;
        }
        /// <summary>
        /// Returns all saved output formats. If the table yields no rows, it builds four built-in
        /// formats, hands them to Save2DB and returns them. Read errors are swallowed, so a failure
        /// before any row was read also leads to the defaults.
        /// </summary>
        ObservableCollection<OutputFormat> ReadFromDBOutputFormats()
        {
            ObservableCollection<OutputFormat> resultt = new ObservableCollection<OutputFormat>();
            System.Data.SQLite.SQLiteConnection m_dbConnection = new System.Data.SQLite.SQLiteConnection();
            System.Data.SQLite.SQLiteCommand command = null;
            try
            {
                string datasource = dbdir + "Models.sqliteDB";
                m_dbConnection.ConnectionString = "Data Source=" + datasource + ";journal_mode=WAL;";
                m_dbConnection.Open();
                command = new System.Data.SQLite.SQLiteCommand(m_dbConnection);
                // Creating the table first lets the SELECT succeed on a database that has never
                // stored formats. Every column except Name has a NOT NULL default.
                command.CommandText = "CREATE TABLE IF NOT EXISTS 'outputformats' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT NOT NULL DEFAULT '', fileformat INTEGER NOT NULL DEFAULT 0, separator TEXT NOT NULL DEFAULT '', orientation INTEGER NOT NULL DEFAULT 0, sequence TEXT NOT NULL DEFAULT '');";
                command.ExecuteNonQuery();
                // Id is selected at index 0 but never copied into OutputFormat, so the mapping
                // below starts at index 1.
                command.CommandText = "SELECT `Id`, `Name`, `Desc`, `fileformat`, `separator`, `orientation`, `sequence` FROM `outputformats`;";

                var result = command.ExecuteReader();
                while (result.Read())
                {
                    OutputFormat tempoutputformat = new OutputFormat();
                    tempoutputformat.Name = result[1].ToString();
                    tempoutputformat.Description = result[2].ToString();
                    // Fileformat and Orientation go through Int16.Parse. A bad value ends the loop
                    // in the silent catch, keeping only the rows read so far.
                    tempoutputformat.Fileformat = Int16.Parse(result[3].ToString());
                    tempoutputformat.Separator = result[4].ToString();
                    tempoutputformat.Orientation = Int16.Parse(result[5].ToString());
                    tempoutputformat.Sequence = result[6].ToString();
                    resultt.Add(tempoutputformat);
                }
                result.Close();
            }
            catch (Exception ex)
            {
                // The error is only captured in a local. The caller sees just the formats read
                // before the failure, or the defaults if none were read.
                string err = ex.Message;
            }
            finally
            {
                if (command != null) command.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }
            // The defaults are used only when the collection is completely empty. A partial read
            // that added at least one format keeps only those.
            if (resultt.Count == 0)
            {
                OutputFormat tempoutputformat = new OutputFormat();
                tempoutputformat.Name = "default ASCII format";
                tempoutputformat.Description = "simple output (ISI format)";
                tempoutputformat.Fileformat = 0;
                tempoutputformat.Separator = ",";
                tempoutputformat.Orientation = 10;
                // Sequence is a ';'-separated list of "Group - Item" entries. The LIMS format
                // below contains an empty entry between two separators.
                tempoutputformat.Sequence = "Sample - Sample name;Sample - Sample description;PCA - gH;Prediction - Constituent 1..n";
                resultt.Add(tempoutputformat);
                tempoutputformat = new OutputFormat();
                tempoutputformat.Name = "LIMS output (ASCII format)";
                tempoutputformat.Description = "default output, no H values";
                tempoutputformat.Fileformat = 0;
                tempoutputformat.Separator = ",";
                tempoutputformat.Orientation = 0;
                tempoutputformat.Sequence = "Sample - Sample name;;Sample - Sample description;Scan - Date;Product - Product name;Product - Model file name;Prediction - Constituent 1..n";
                resultt.Add(tempoutputformat);
                tempoutputformat = new OutputFormat();
                tempoutputformat.Name = "printer output";
                tempoutputformat.Description = "default output to printer";
                tempoutputformat.Fileformat = 0;
                tempoutputformat.Separator = ",";
                tempoutputformat.Orientation = 1;
                tempoutputformat.Sequence = "Sample - Sample name;Scan - Date;Product - Product name;Product - Model file name;User defined field 1";
                resultt.Add(tempoutputformat);
                tempoutputformat = new OutputFormat();
                tempoutputformat.Name = "multi-line ASCII format (RCP, Alligator)";
                tempoutputformat.Description = "multi-line output";
                tempoutputformat.Fileformat = 0;
                tempoutputformat.Separator = ",";
                tempoutputformat.Orientation = 10;
                tempoutputformat.Sequence = "Sample - Sample name;Scan - Date Time;Prediction - Constituent 1..n;Printing - Line feed;Printing - Empty column;Prediction - gH 1..n;Printing - Line feed;Printing - Empty column;Prediction - nH 1..n";
                resultt.Add(tempoutputformat);
                // The defaults are passed to Save2DB before returning. The caller receives this
                // same in-memory collection either way.
                Save2DB(resultt);
            }
            return resultt;
        }

        /// <summary>
        /// Appends one string[7] per diagnostic result row to the caller's list. The text argument
        /// picks the data: "energy", "accuracy", or any text ending in "noise" in any letter case,
        /// which reads noise_results rows whose Name matches text. Rows come newest first by the
        /// Date column, which is TEXT, so ordering is by string comparison.
        /// </summary>
        void ReadFromDB(List<object> result, string text)
        {
            System.Data.SQLite.SQLiteConnection m_dbConnection = new System.Data.SQLite.SQLiteConnection();
            System.Data.SQLite.SQLiteCommand command = null;
            try
            {
                string datasource = dbdir + "Diagnostics.sqliteDB";
                m_dbConnection.ConnectionString = "Data Source=" + datasource + ";journal_mode=WAL;";
                m_dbConnection.Open();
                command = new System.Data.SQLite.SQLiteCommand(m_dbConnection);
                // All three result tables are created up front so whichever one is queried exists
                // in a new Diagnostics file.
                command.CommandText = "CREATE TABLE IF NOT EXISTS 'energy_results' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, Date TEXT, Sn Text, Ss INTEGER NOT NULL Default 0, Ave Real, Max Real, Min Real, Dark Real, DarkSD Real);";
                command.ExecuteNonQuery();
                command.CommandText = "CREATE TABLE IF NOT EXISTS 'accuracy_results' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, Date TEXT, Sn Text, Ss INTEGER NOT NULL Default 0, WL1260 Real, WL1534 Real, WL1681 Real, WL1935 Real, Error Real);";
                command.ExecuteNonQuery();
                command.CommandText = "CREATE TABLE IF NOT EXISTS 'noise_results' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, Date TEXT, Sn Text, Ss INTEGER NOT NULL Default 0, RMS Real, bias Real, RMSC Real, empty1 Real, empty2 Real);";
                command.ExecuteNonQuery();

                command = new System.Data.SQLite.SQLiteCommand(m_dbConnection);
                // Only the exact words "energy" and "accuracy" reach these branches, so the
                // concatenated table name is either energy_results or accuracy_results.
                if (text == "energy") command.CommandText = "select `Name`, `Desc`, `Date`, `Sn`, `Ss`, `Ave`, `Max`, `Min`, `Dark`, `DarkSD` FROM  '" + text + "_results' order by `Date` desc;";
                else if (text == "accuracy") command.CommandText = "select `Name`, `Desc`, `Date`, `Sn`, `Ss`, `WL1260`, `WL1534`, `WL1681`, `WL1935`, `Error` FROM  '" + text + "_results' order by `Date` desc;";
                else if (text.ToLower().EndsWith("noise"))
                {
                    // text is bound as a LIKE pattern. Without % or _ it matches the whole Name,
                    // and SQLite's LIKE ignores ASCII letter case by default.
                    command.CommandText = "select `Name`, `Desc`, `Date`, `Sn`, `Ss`, `RMS`, `bias`, `RMSC`, `empty1`, `empty2` FROM 'noise_results' where `Name` like @name order by `Date` desc;";
                    command.Parameters.AddWithValue("@name", text);
                }
                var data = command.ExecuteReader();
                while (data.Read())
                {
                    // A row is skipped entirely if Desc or any of the five value columns is NULL.
                    if (!data.IsDBNull(1) && !data.IsDBNull(5) && !data.IsDBNull(6) && !data.IsDBNull(7) && !data.IsDBNull(8) && !data.IsDBNull(9))
                    {
                        // Number format depends on the kind: whole numbers for energy, one decimal
                        // for noise, two for accuracy. Example: 3.14159 becomes "3", "3.1" or
                        // "3.14".
                        string vystup = "0.00";
                        if (text == "energy") vystup = "0";
                        else if (text.ToLower().EndsWith("noise")) vystup = "0.0";
                        // Layout: index 0 is Date, 1 is Desc, and 2..6 are the five value columns
                        // in query order. Name, Sn and Ss are not copied. A value of exactly zero
                        // leaves its slot null instead of "0".
                        string[] temp = new string[7];
                        temp[0] = data.GetString(2);
                        temp[1] = data.GetString(1);
                        if (data.GetFloat(5) != 0) temp[2] = data.GetFloat(5).ToString(vystup);
                        if (data.GetFloat(6) != 0) temp[3] = data.GetFloat(6).ToString(vystup);
                        if (data.GetFloat(7) != 0) temp[4] = data.GetFloat(7).ToString(vystup);
                        if (data.GetFloat(8) != 0) temp[5] = data.GetFloat(8).ToString(vystup);
                        if (data.GetFloat(9) != 0) temp[6] = data.GetFloat(9).ToString(vystup);
                        result.Add(temp);
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows the error. The list keeps every row appended before the failure.
                MessageBox.Show(ex.Message);
            }
            finally
            {
                if (command != null) command.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }
        }

        /// <summary>
        /// Loads the spectra whose Date matches the pattern str from a table chosen by text, and
        /// stores them in the field spc. The first pass counts rows and takes Nw to size a new
        /// Spectra. The query is then run again to fill it. If no row matches, spc is not replaced,
        /// and the method returns whatever spc already held.
        /// </summary>
        Alligator.Spectra ReadFromDB(string str, string text)
        {
            var m_dbConnection = new System.Data.SQLite.SQLiteConnection();
            System.Data.SQLite.SQLiteCommand command = null;
            try
            {
                string datasource = dbdir + "Diagnostics.sqliteDB";
                m_dbConnection.ConnectionString = "Data Source=" + datasource + ";journal_mode=WAL;";
                m_dbConnection.Open();
                command = new System.Data.SQLite.SQLiteCommand(m_dbConnection);
                command.CommandText = "CREATE TABLE IF NOT EXISTS 'energy_results' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, Date TEXT, Sn Text, Ss INTEGER NOT NULL Default 0, Ave Real, Max Real, Min Real, Dark Real, DarkSD Real);";
                command.ExecuteNonQuery();
                command.CommandText = "CREATE TABLE IF NOT EXISTS 'accuracy_results' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, Date TEXT, Sn Text, Ss INTEGER NOT NULL Default 0, WL1260 Real, WL1534 Real, WL1681 Real, WL1935 Real, Error Real);";
                command.ExecuteNonQuery();
                command.CommandText = "CREATE TABLE IF NOT EXISTS 'noise_results' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, Date TEXT, Sn Text, Ss INTEGER NOT NULL Default 0, RMS Real, bias Real, RMSC Real, empty1 Real, empty2 Real);";
                command.ExecuteNonQuery();

                command = new System.Data.SQLite.SQLiteCommand(m_dbConnection);
                // energy and accuracy use their own names as table names. Texts ending in
                // "abs-noise", "p2p" or "repeatability" map to fixed tables. These are separate
                // from the *_results tables created above.
                if (text == "energy") command.CommandText = "select `Name`, `Desc`, `Date`, `Nw`, `Sw`, `Ew`, `Spectrum` FROM  '" + text + "' where `Date` like @date;";
                else if (text == "accuracy") command.CommandText = "select `Name`, `Desc`, `Date`, `Nw`, `Sw`, `Ew`, `Spectrum` FROM  '" + text + "' where `Date` like @date;";
                else if (text.ToLower().EndsWith("abs-noise")) command.CommandText = "select `Name`, `Desc`, `Date`, `Nw`, `Sw`, `Ew`, `Spectrum` FROM 'abs-repeat' where `Date` like @date;";
                else if (text.ToLower().EndsWith("p2p")) command.CommandText = "select `Name`, `Desc`, `Date`, `Nw`, `Sw`, `Ew`, `Spectrum` FROM 'p2p' where `Date` like @date;";
                else if (text.ToLower().EndsWith("repeatability")) command.CommandText = "select `Name`, `Desc`, `Date`, `Nw`, `Sw`, `Ew`, `Spectrum` FROM 'repeatability' where `Date` like @date;";
                // str is a LIKE pattern, so a caller can pass % or _ to match several dates with
                // one call.
                command.Parameters.AddWithValue("@date", str);
                var result = command.ExecuteReader();
                byte[] temp = null;
                if (result.HasRows)
                {
                    int datasize = 0;
                    int WLsize = 0;
                    while (result.Read())
                    {
                        datasize++;
                        // WLsize ends as the Nw of the last row and becomes the per-spectrum
                        // length of the new Spectra.
                        WLsize = result.GetInt16(3);
                    }
                    // Replaces the field spc with a Spectra sized rows × points, and the second
                    // pass fills it.
                    spc = new Spectra(datasize, WLsize);
                }
                result.Close();
                // Re-executes the same query, because the first reader has been consumed by the
                // counting loop.
                result = command.ExecuteReader();

                int a = 0;
                if (result.HasRows)
                    while (result.Read())
                    {
                        int nw2 = result.GetInt16(3);
                        // Nw 0 is treated as 700 points. spc.nw is overwritten on every row, so it
                        // ends with the last row's value.
                        if (nw2 == 0) nw2 = 700;
                        spc.nw = nw2;
                        // The sample-name slot receives the Date column (index 2) and the
                        // sample-id slot receives Desc (index 1).
                        spc.l_samplename[a] = result.GetString(2);
                        spc.l_sampleid[a] = result.GetString(1);
                        // Date becomes whole seconds since 1970-01-01, computed from the text as
                        // written with no time-zone conversion. Example: "1970-01-02 00:00:00"
                        // gives 86400. Text not in this exact format throws into the catch.
                        spc.ll_dates[a] = (int)DateTime.ParseExact(result.GetString(2), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                        spc.l_pcode[a] = 0;

                        // Four bytes per float point. For nw 700 the buffer is 2800 bytes.
                        temp = new byte[spc.nw * 4];
                        spc.sw = result.GetFloat(4);
                        spc.ew = result.GetFloat(5);
                        // Copies the blob's leading bytes, then reinterprets them as floats in
                        // spc.spect. Buffer.BlockCopy throws if spect is shorter than nw floats.
                        result.GetBytes(6, 0, temp, 0, temp.Length);
                        Buffer.BlockCopy(temp, 0, spc.spect, 0, temp.Length);
                        // Copies this spectrum into row a of l_spect, which must have at least nw2
                        // columns.
                        for (int i = 0; i < nw2; i++)
                        {
                            spc.l_spect[a, i] = spc.spect[i];
                        }

                        a++;
                    }
                result.Close();
            }
            catch (Exception ex)
            {
                // Shows the error. spc is still returned, holding the rows filled before the
                // failure.
                MessageBox.Show(ex.Message);
            }
            finally
            {
                if (command != null) command.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }

            return spc;
        }

        #region DB history
        /// <summary>
        /// Returns the history rows as string[9] arrays, sorted by Code, then Constituent, then
        /// newest Date first. Runs of consecutive rows that repeat the same values are collapsed.
        /// The table is created if missing, so a new database yields an empty list.
        /// </summary>
        List<string[]> ReadFromDBHistory()
        {
            List<string[]> result = new List<string[]>();
            System.Data.SQLite.SQLiteConnection m_dbConnection = new System.Data.SQLite.SQLiteConnection();
            System.Data.SQLite.SQLiteCommand command = null;
            try
            {
                string datasource = dbdir + "Models.sqliteDB";
                m_dbConnection.ConnectionString = "Data Source=" + datasource + ";journal_mode=WAL;";
                m_dbConnection.Open();
                command = new System.Data.SQLite.SQLiteCommand(m_dbConnection);

                command.CommandText = "CREATE TABLE IF NOT EXISTS 'history' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Date Text, Action TEXT, Name TEXT, Code TEXT, FileName TEXT, PathName TEXT, STDName TEXT, Constituent TEXT, Bias REAL, Slope REAL DEFAULT 1.0, CName TEXT, Unit TEXT);";
                command.ExecuteNonQuery();

                command.CommandText = "SELECT `Date`, `Name`, `Code`, `FileName`, `PathName`, `STDName`, `Constituent`, `Bias`, `Slope` from `history` ORDER BY `Code` ASC, `Constituent` ASC, `Date` DESC;";
                var datasread = command.ExecuteReader();
                while (datasread.Read())
                {
                    string[] tempdata = new string[9];
                    tempdata[0] = datasread[0].ToString();
                    tempdata[1] = datasread[1].ToString();
                    tempdata[2] = datasread[2].ToString();
                    tempdata[3] = datasread[3].ToString();
                    tempdata[4] = datasread[4].ToString();
                    tempdata[5] = datasread[5].ToString();
                    tempdata[6] = datasread[6].ToString();
                    // Bias and Slope are rounded to four decimals before becoming text. The
                    // duplicate check below therefore ignores differences beyond the fourth
                    // decimal. Example: 1.00004 and 1.00001 both become "1".
                    tempdata[7] = Math.Round(float.Parse(datasread[7].ToString()), 4).ToString();
                    tempdata[8] = Math.Round(float.Parse(datasread[8].ToString()), 4).ToString();
                    // A row is kept only if Name, Code, Constituent, Bias or Slope differ from the
                    // last kept row. Date, FileName, PathName and STDName are not compared.
                    // Because of the sort, the newest row of each unchanged run survives. Example:
                    // for one code and constituent with Bias 0.5 (newest), 0.5, then 0.3 (oldest),
                    // the first and third rows are kept.
                    if (result.Count > 0 && ((result[result.Count - 1][1] != tempdata[1]) || (result[result.Count - 1][2] != tempdata[2]) || (result[result.Count - 1][6] != tempdata[6]) || (result[result.Count - 1][7] != tempdata[7]) || (result[result.Count - 1][8] != tempdata[8]))) result.Add(tempdata);
                    else if (result.Count == 0) result.Add(tempdata);
                }
                // Returning inside the try still runs the finally, which disposes the command and
                // connection.
                return result;
            }
            catch (Exception ex)
            {
                // Errors go only to the console. The list gathered before the failure is returned
                // by the statement after the finally.
                Console.WriteLine(ex.GetBaseException());
            }
            finally
            {
                if (command != null) command.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }
            return result;
        }

        #endregion

    }
}
