/*
 * Writes scanner results and model settings into two SQLite files under dbdir: diagnostic spectra
 * and their summary figures go to Diagnostics.sqliteDB, and calibration products and output
 * formats go to Models.sqliteDB. Each Save2DB overload opens its own connection and does its work
 * on it. It then closes and disposes that connection in a finally block, so no connection state is
 * shared between calls. The overloads that write diagnostics and output formats create their
 * tables if they are missing, so they work on a new, empty file. The CalModel overload creates no
 * tables and expects calmodels, constituents and history to exist. Errors in any overload end in a
 * message box and are not rethrown, so callers get no signal that a save failed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Data.SQLite;
using Alligator;
using System.Linq;

namespace Scanner
{
    public partial class MainWindow
    {
        /// <summary>
        /// Stores one spectrum as a row in the diagnostic table named by text. It keeps the first
        /// row of l_spect as a blob of 32-bit floats together with the wavelength range and the
        /// serial number. text must name one of the six tables created below; any other value makes
        /// the insert fail, and that error is shown in the catch.
        /// </summary>
        private void Save2DB(Spectra spc, string text, DateTime dt, string sn, int diag_ss)
        {
            // save to the sqlite DB
            SQLiteConnection m_dbConnection = new SQLiteConnection();
            // Starts as null so that the finally block can tell whether Open threw before the
            // command was made.
            SQLiteCommand m_command = null;
            try
            {
                // The file name is appended to dbdir with no separator, so dbdir must already end
                // with a path separator.
                string dbname = dbdir + "Diagnostics.sqliteDB";
                // journal_mode=WAL is passed through the connection string, so every connection
                // opened this way uses write-ahead logging.
                m_dbConnection.ConnectionString = "Data Source=" + dbname + ";journal_mode=WAL;";
                m_dbConnection.Open();

                m_command = new SQLiteCommand(m_dbConnection);
                // The six diagnostic tables share one layout. The CREATE IF NOT EXISTS statements
                // run on every call, which lets the insert below succeed on a new database file
                // without a separate setup step.
                m_command.CommandText = "CREATE TABLE IF NOT EXISTS 'raw' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, " + 
                    "Date TEXT, Sn Text, Nw INTEGER NOT NULL Default 0, Sw REAL NOT NULL Default 0.0, Ew REAL NOT NULL Default 0.0, Ss INTEGER NOT NULL Default 0, Spectrum BLOB);";
                m_command.ExecuteNonQuery();

                m_command.CommandText = "CREATE TABLE IF NOT EXISTS 'energy' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, " + 
                    "Date TEXT, Sn Text, Nw INTEGER NOT NULL Default 0, Sw REAL NOT NULL Default 0.0, Ew REAL NOT NULL Default 0.0, Ss INTEGER NOT NULL Default 0, Spectrum BLOB);";
                m_command.ExecuteNonQuery();

                m_command.CommandText = "CREATE TABLE IF NOT EXISTS 'accuracy' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, " + 
                    "Date TEXT, Sn Text, Nw INTEGER NOT NULL Default 0, Sw REAL NOT NULL Default 0.0, Ew REAL NOT NULL Default 0.0, Ss INTEGER NOT NULL Default 0, Spectrum BLOB);";
                m_command.ExecuteNonQuery();

                m_command.CommandText = "CREATE TABLE IF NOT EXISTS 'repeatability' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, " +
                    "Date TEXT, Sn Text, Nw INTEGER NOT NULL Default 0, Sw REAL NOT NULL Default 0.0, Ew REAL NOT NULL Default 0.0, Ss INTEGER NOT NULL Default 0, Spectrum BLOB);";
                m_command.ExecuteNonQuery();

                m_command.CommandText = "CREATE TABLE IF NOT EXISTS 'abs-repeat' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, " +
                    "Date TEXT, Sn Text, Nw INTEGER NOT NULL Default 0, Sw REAL NOT NULL Default 0.0, Ew REAL NOT NULL Default 0.0, Ss INTEGER NOT NULL Default 0, Spectrum BLOB);";
                m_command.ExecuteNonQuery();

                m_command.CommandText = "CREATE TABLE IF NOT EXISTS 'p2p' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, " +
                    "Date TEXT, Sn Text, Nw INTEGER NOT NULL Default 0, Sw REAL NOT NULL Default 0.0, Ew REAL NOT NULL Default 0.0, Ss INTEGER NOT NULL Default 0, Spectrum BLOB);";
                m_command.ExecuteNonQuery();

                // Each value is narrowed to float, so the stored spectrum keeps single precision
                // only, whatever the type of l_spect.
                float[] fspc = new float[spc.nw];
                for (int i = 0; i < spc.nw; i++)
                {
                    fspc[i] = (float) spc.l_spect[0, i];
                }

                // Four bytes per float. For example, nw = 256 gives a 1024-byte blob, and Nw is
                // stored alongside it so that a reader knows how many floats to take back out.
                byte[] bytes = new byte[spc.nw * 4];
                // BlockCopy copies the raw float memory in the machine's byte order. A reader must
                // reinterpret the blob the same way, for example with BlockCopy back into a float
                // array.
                System.Buffer.BlockCopy(fspc, 0, bytes, 0, bytes.Length);

                // The table name is built from text itself, while text is also stored as Desc
                // through @2. The other values go in as parameters.
                SQLiteCommand insertSQL = new SQLiteCommand("insert into '" + text + "' (Name, Desc, Date, Sn, Nw, Sw, Ew, Ss, Spectrum) values (@1, @2, @3, @4, @5, @6, @7, @8, @9)", m_dbConnection);
                insertSQL.Parameters.Add(new SQLiteParameter("@1", spc.samplename));
                insertSQL.Parameters.Add(new SQLiteParameter("@2", text));
                // This year-first, zero-padded pattern makes the text dates sort in time order
                // when ordered as strings.
                insertSQL.Parameters.Add(new SQLiteParameter("@3", string.Format("{0:yyyy-MM-dd HH:mm:ss}", dt)));
                insertSQL.Parameters.Add(new SQLiteParameter("@4", sn));
                insertSQL.Parameters.Add(new SQLiteParameter("@5", spc.nw));
                insertSQL.Parameters.Add(new SQLiteParameter("@6", spc.sw));
                insertSQL.Parameters.Add(new SQLiteParameter("@7", spc.ew));
                insertSQL.Parameters.Add(new SQLiteParameter("@8", diag_ss));
                insertSQL.Parameters.Add(new SQLiteParameter("@9", bytes));
                insertSQL.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                // The error is only shown. The finally block still releases the connection, and
                // the caller continues as if the row were written.
                MessageBox.Show(ex.Message);
            }
            finally
            {
                // The command is disposed before the connection is closed, and the null check
                // covers the case where Open threw before the command existed.
                m_command?.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }
        }

        /// <summary>
        /// Stores five summary numbers from a diagnostic test as one row in a results table. The
        /// table is chosen by text, and data must hold at least five values. data[0] to data[4]
        /// fill the five value columns of the chosen table in order.
        /// </summary>
        private void Save2DB (double[] data, string text, string desc, DateTime dt, string sn, int diag_ss)
        {
            // save to the sqlite DB
            SQLiteConnection m_dbConnection = new SQLiteConnection();
            SQLiteCommand m_command = null;
            try
            {
                string dbname = dbdir + "Diagnostics.sqliteDB";
                m_dbConnection.ConnectionString = "Data Source=" + dbname + ";journal_mode=WAL;";
                m_dbConnection.Open();

                m_command = new SQLiteCommand(m_dbConnection);
                // Each of the three results tables has five REAL columns after Ss, so the same @6
                // to @10 parameter binding below fits every branch.
                m_command.CommandText = "CREATE TABLE IF NOT EXISTS 'energy_results' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, " +
                    "Date TEXT, Sn Text, Ss INTEGER NOT NULL Default 0, Ave Real, Max Real, Min Real, Dark Real, DarkSD Real);";
                m_command.ExecuteNonQuery();

                m_command.CommandText = "CREATE TABLE IF NOT EXISTS 'accuracy_results' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, " +
                    "Date TEXT, Sn Text, Ss INTEGER NOT NULL Default 0, WL1260 Real, WL1534 Real, WL1681 Real, WL1935 Real, Error Real);";
                m_command.ExecuteNonQuery();

                m_command.CommandText = "CREATE TABLE IF NOT EXISTS 'noise_results' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Desc TEXT, " +
                    "Date TEXT, Sn Text, Ss INTEGER NOT NULL Default 0, RMS Real, bias Real, RMSC Real, empty1 Real, empty2 Real);";
                m_command.ExecuteNonQuery();

                SQLiteCommand insertSQL = null;
                // Examples of how text picks the table: "energy" goes to energy_results, while
                // "accuracy" and "wl pos" both go to accuracy_results. Any text ending in "noise",
                // ignoring case, such as "Dark Noise", goes to noise_results.
                if (text == "energy")
                    insertSQL = new SQLiteCommand("insert into '" + text + "_results' (Name, Desc, Date, Sn, Ss, Ave, Max, Min, Dark, DarkSD) values (@1, @2, @3, @4, @5, @6, @7, @8, @9, @10)", m_dbConnection);
                else if (text == "accuracy")
                    insertSQL = new SQLiteCommand("insert into '" + text + "_results' (Name, Desc, Date, Sn, Ss, WL1260, WL1534, WL1681, WL1935, Error) values (@1, @2, @3, @4, @5, @6, @7, @8, @9, @10)", m_dbConnection);
                else if (text == "wl pos")
                    insertSQL = new SQLiteCommand("insert into 'accuracy_results' (Name, Desc, Date, Sn, Ss, WL1260, WL1534, WL1681, WL1935, Error) values (@1, @2, @3, @4, @5, @6, @7, @8, @9, @10)", m_dbConnection);
                else if (text.ToLower().EndsWith("noise"))
                    insertSQL = new SQLiteCommand("insert into 'noise_results' (Name, Desc, Date, Sn, Ss, RMS, bias, RMSC, empty1, empty2) values (@1, @2, @3, @4, @5, @6, @7, @8, @9, @10)", m_dbConnection);

                // The Name column receives the cleaned test name and not the table name, so "wl
                // pos" rows stay distinguishable inside accuracy_results.
                insertSQL.Parameters.Add(new SQLiteParameter("@1", CleanDBName(text)));
                insertSQL.Parameters.Add(new SQLiteParameter("@2", CleanDBName(desc)));
                insertSQL.Parameters.Add(new SQLiteParameter("@3", string.Format("{0:yyyy-MM-dd HH:mm:ss}", dt)));
                insertSQL.Parameters.Add(new SQLiteParameter("@4", sn));
                insertSQL.Parameters.Add(new SQLiteParameter("@5", diag_ss));
                // For energy, the five values land in Ave, Max, Min, Dark and DarkSD. For noise,
                // they land in RMS, bias, RMSC, empty1 and empty2. The positions in data must
                // follow that column order.
                insertSQL.Parameters.Add(new SQLiteParameter("@6", data[0]));
                insertSQL.Parameters.Add(new SQLiteParameter("@7", data[1]));
                insertSQL.Parameters.Add(new SQLiteParameter("@8", data[2]));
                insertSQL.Parameters.Add(new SQLiteParameter("@9", data[3]));
                insertSQL.Parameters.Add(new SQLiteParameter("@10", data[4]));
                insertSQL.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                // As in the spectrum overload, the failure ends in a message box and is not
                // rethrown.
                MessageBox.Show(ex.Message);
            }
            finally
            {
                m_command?.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }
        }

        /// <summary>
        /// Makes a text usable inside SQL quotes and as a column or table name: drops quote and bracket characters.
        /// </summary>
        private string CleanDBName(string text)
        {
            // A null input gives an empty string, so callers can bind the result without their own
            // null check. For example, a'b[c] becomes abc.
            if (text == null) return "";
            return new string(text.Where(c => c != '\'' && c != '"' && c != '`' && c != '[' && c != ']').ToArray());
        }

        /// <summary>
        /// Stores a product in Models.sqliteDB. mode 0: new row in calmodels with its constituents; 1: only its PSSNsn
        /// (last sample name); 21: replaces the stored product of the same code, constituents included.
        /// Modes 0 and 21 add one history row per constituent.
        /// </summary>
        private void Save2DB(CalModel m, int mode)
        {
            SQLiteConnection m_dbConnection = new SQLiteConnection();
            SQLiteCommand m_command = null;
            try
            {
                m_dbConnection.ConnectionString = "Data Source=" + dbdir + "Models.sqliteDB;journal_mode=WAL;";
                m_dbConnection.Open();
                m_command = new SQLiteCommand(m_dbConnection);
                // Only the first ModelFile of the product is read. Its code, file names and
                // constituents are what get stored.
                ModelFile mf = m.ModelFiles[0];
                // The code is stored and looked up with each question mark turned into an
                // underscore, so AB?1 is saved and matched as AB_1. Every mode uses the same form.
                string code = mf.Code.Replace("?", "_");
                // Mode 1 touches only PSSNsn on rows with a matching code. It leaves constituents
                // and history unchanged, and the finally block still releases the connection after
                // the return.
                if (mode == 1)
                {
                    m_command.CommandText = "update 'calmodels' SET `PSSNsn` = @sn where `Code` = @code;";
                    m_command.Parameters.Add(new SQLiteParameter("@sn", m.PSSNsn ?? ""));
                    m_command.Parameters.Add(new SQLiteParameter("@code", code));
                    m_command.ExecuteNonQuery();
                    return;
                }
                // A pos of -1 means no stored row was found, which routes the write below to an
                // insert. Mode 0 never looks up a row, so it always inserts.
                long pos = -1;
                if (mode == 21)
                {
                    // ExecuteScalar returns the first column of the first row, so when several
                    // rows share the code only the smallest Pos is replaced. When no row matches
                    // it returns null and pos stays -1.
                    m_command.CommandText = "SELECT `Pos` FROM `calmodels` WHERE `Code` = @code ORDER BY `Pos`;";
                    m_command.Parameters.Add(new SQLiteParameter("@code", code));
                    object p = m_command.ExecuteScalar();
                    if (p != null) pos = Convert.ToInt64(p);
                }
                string cols = "`Name` = @Name, `Code` = @Code, `Group` = @Group, `Date` = @Date, `FileName` = @FileName, `PathName` = @PathName, " +
                    "`STDName` = @STDName, `CC` = @CC, `IntSc` = @IntSc, `RMS` = @RMS, `Limits` = @Limits, `ForceLC` = @ForceLC, `RS` = @RS, `SS` = @SS, " +
                    "`PSO` = @PSO, `PSOText` = @PSOText, `PSOText2` = @PSOText2, `PSOFolder` = @PSOFolder, `PSSN` = @PSSN, `PSSNText` = @PSSNText, " +
                    "`PSSNInc` = @PSSNInc, `PSSNsn` = @PSSNsn, `UDF` = @UDF";
                // A found row is overwritten in place and keeps its Pos. Otherwise a new calmodels
                // row is added. That means mode 21 on an unknown code behaves like an insert.
                if (pos >= 0) m_command.CommandText = "update 'calmodels' SET " + cols + " where `Pos` = @Pos;";
                else m_command.CommandText = "insert into 'calmodels' (Name, Code, `Group`, Date, FileName, PathName, STDName, CC, IntSc, RMS, Limits, ForceLC, RS, SS, PSO, " +
                    "PSOText, PSOText2, PSOFolder, PSSN, PSSNText, PSSNInc, PSSNsn, UDF) values (@Name, @Code, @Group, @Date, @FileName, @PathName, @STDName, @CC, @IntSc, " +
                    "@RMS, @Limits, @ForceLC, @RS, @SS, @PSO, @PSOText, @PSOText2, @PSOFolder, @PSSN, @PSSNText, @PSSNInc, @PSSNsn, @UDF);";
                // Clearing drops the @code parameter added for the lookup. @Pos is bound in both
                // cases, but only the update text uses it.
                m_command.Parameters.Clear();
                m_command.Parameters.AddWithValue("@Pos", pos);
                m_command.Parameters.AddWithValue("@Name", CleanDBName(m.Name));
                m_command.Parameters.AddWithValue("@Code", code);
                m_command.Parameters.AddWithValue("@Group", m.Group ?? "");
                m_command.Parameters.AddWithValue("@Date", string.Format("{0:yyyy-MM-dd HH:mm:ss}", m.Created));
                m_command.Parameters.AddWithValue("@FileName", mf.FileName ?? "");
                m_command.Parameters.AddWithValue("@PathName", mf.PathName ?? "");
                m_command.Parameters.AddWithValue("@STDName", mf.STDName ?? "");
                m_command.Parameters.AddWithValue("@CC", mf.CC ? 1 : 0);
                m_command.Parameters.AddWithValue("@IntSc", m.IntelliScan ? 1 : 0);
                m_command.Parameters.AddWithValue("@RMS", m.RMS ? 1 : 0);
                m_command.Parameters.AddWithValue("@Limits", m.Limit);
                m_command.Parameters.AddWithValue("@ForceLC", m.ForceLC);
                m_command.Parameters.AddWithValue("@RS", m.RS);
                m_command.Parameters.AddWithValue("@SS", m.SS);
                m_command.Parameters.AddWithValue("@PSO", m.PSO);
                m_command.Parameters.AddWithValue("@PSOText", m.PSOText ?? "");
                m_command.Parameters.AddWithValue("@PSOText2", m.PSOText2 ?? "");
                m_command.Parameters.AddWithValue("@PSOFolder", mf.PSOFolder ?? "");
                m_command.Parameters.AddWithValue("@PSSN", m.PSSN);
                m_command.Parameters.AddWithValue("@PSSNText", m.PSSNText ?? "");
                m_command.Parameters.AddWithValue("@PSSNInc", m.PSSNInc);
                m_command.Parameters.AddWithValue("@PSSNsn", m.PSSNsn ?? "");
                m_command.Parameters.AddWithValue("@UDF", m.PSUDFs == null ? "" : string.Join(";", m.PSUDFs));
                m_command.ExecuteNonQuery();
                // After an insert, the new row id becomes pos, and it serves as the Parent key for
                // the constituent rows written next.
                if (pos < 0) pos = m_dbConnection.LastInsertRowId;

                m_command.Parameters.Clear();
                // Old constituents of this parent are removed first, so a replace ends with
                // exactly the current list and no leftover entries.
                m_command.CommandText = "delete from 'constituents' where `Parent` = @parent;";
                m_command.Parameters.AddWithValue("@parent", pos);
                m_command.ExecuteNonQuery();
                // An empty Constituents list leaves the product with no constituent rows and
                // writes no history rows.
                for (int i = 0; i < mf.Constituents.Count; i++)
                {
                    Const c = mf.Constituents[i];
                    m_command.Parameters.Clear();
                    m_command.CommandText = "insert into 'constituents' (id, Parent, Pos, Constituent, Bias, Slope, Name, Unit, Display, Decimals, Position, Lal, Lwl, Uwl, Ual) " +
                        "values (@id, @parent, @pos, @c, @bias, @slope, @name, @unit, @display, @decimals, @position, @lal, @lwl, @uwl, @ual);";
                    // The id combines parent and 1-based position. For example, the second
                    // constituent of parent 7 gets "7-2".
                    m_command.Parameters.AddWithValue("@id", pos.ToString() + "-" + (i + 1).ToString());
                    m_command.Parameters.AddWithValue("@parent", pos);
                    m_command.Parameters.AddWithValue("@pos", i + 1);
                    m_command.Parameters.AddWithValue("@c", c.Constituent ?? "");
                    m_command.Parameters.AddWithValue("@bias", c.Bias);
                    m_command.Parameters.AddWithValue("@slope", c.Slope);
                    m_command.Parameters.AddWithValue("@name", c.Name ?? "");
                    m_command.Parameters.AddWithValue("@unit", c.Unit ?? "");
                    m_command.Parameters.AddWithValue("@display", c.Display ? 1 : 0);
                    m_command.Parameters.AddWithValue("@decimals", c.Decimals);
                    m_command.Parameters.AddWithValue("@position", c.Position);
                    m_command.Parameters.AddWithValue("@lal", c.Lal);
                    m_command.Parameters.AddWithValue("@lwl", c.Lwl);
                    m_command.Parameters.AddWithValue("@uwl", c.Uwl);
                    m_command.Parameters.AddWithValue("@ual", c.Ual);
                    m_command.ExecuteNonQuery();

                    // The parameters are not cleared before this insert. The history row therefore
                    // reuses the @c, @bias, @slope, @name, @unit, @decimals and @position values
                    // just bound for the constituent, and only adds the product-level values.
                    m_command.CommandText = "insert into 'history' (Date, Action, Name, Code, FileName, PathName, STDName, Constituent, Bias, Slope, CName, Unit, Decimals, Position) " +
                        "values (@date, @action, @mname, @code, @file, @path, @std, @c, @bias, @slope, @name, @unit, @decimals, @position);";
                    m_command.Parameters.AddWithValue("@date", string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now));
                    // Mode 0 is logged as insert and mode 21 as replace, even when mode 21 found
                    // no existing row and actually inserted one.
                    m_command.Parameters.AddWithValue("@action", mode == 0 ? "insert" : "replace");
                    m_command.Parameters.AddWithValue("@mname", CleanDBName(m.Name));
                    m_command.Parameters.AddWithValue("@code", code);
                    m_command.Parameters.AddWithValue("@file", mf.FileName ?? "");
                    m_command.Parameters.AddWithValue("@path", mf.PathName ?? "");
                    m_command.Parameters.AddWithValue("@std", mf.STDName ?? "");
                    m_command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // A failure partway through the constituent loop leaves whatever was already
                // written in place, because no transaction wraps these statements.
                MessageBox.Show(ex.Message);
            }
            finally
            {
                m_command?.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }
        }

        /// <summary>
        /// Makes the outputformats table match the given collection, using the cleaned name as the
        /// key. Existing names are updated, new names are inserted, and stored names that are
        /// absent from the collection are deleted.
        /// </summary>
        private void Save2DB(ObservableCollection<OutputFormat> formats)
        {
            // save to the sqlite DB
            List<string> tmpFileName = new List<string>();
            SQLiteConnection m_dbConnection = new SQLiteConnection();
            SQLiteCommand m_command = null;
            try
            {
                string dbname = dbdir + "Models.sqliteDB";
                m_dbConnection.ConnectionString = "Data Source=" + dbname + ";journal_mode=WAL;";
                m_dbConnection.Open();

                m_command = new SQLiteCommand(m_dbConnection);
                // The table is created on demand so that the first save works on a Models.sqliteDB
                // file that has no outputformats table yet.
                m_command.CommandText = "CREATE TABLE IF NOT EXISTS 'outputformats' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, " +
                    "Desc TEXT NOT NULL DEFAULT '', fileformat INTEGER NOT NULL DEFAULT 0, separator TEXT NOT NULL DEFAULT '', " +
                    "orientation INTEGER NOT NULL DEFAULT 0, sequence TEXT NOT NULL DEFAULT '');";
                m_command.ExecuteNonQuery();

                // Only the Name column, at index 1, is collected. The resulting list is the
                // snapshot of stored names that both loops below compare against.
                m_command.CommandText = "SELECT `Id`, `Name` FROM `outputformats`;";
                SQLiteDataReader sqlite_datareader = m_command.ExecuteReader();
                while (sqlite_datareader.Read())
                {
                    tmpFileName.Add(sqlite_datareader[1].ToString()); // add the existing ones to the list
                }
                sqlite_datareader.Close();

                for (int i = 0; i < formats.Count; i++)
                {
                    // The check uses the cleaned name because that is the form in which names are
                    // stored, so a name that differs only by quotes or brackets counts as the same
                    // format.
                    if (tmpFileName.Contains(CleanDBName(formats.ElementAt(i).Name))) // if it exists, update it
                    {
                        // The update matches by Name, so every stored row with that name receives
                        // the new settings.
                        m_command.CommandText = "update 'outputformats' SET `Desc` = @desc, `fileformat` = @fileformat, `separator`  = @separator, " +
                            "`orientation` = @orientation, `sequence` = @sequence where `Name`= @name;";
                        m_command.Parameters.Clear();
                        m_command.Parameters.Add(new SQLiteParameter("@desc", CleanDBName(formats.ElementAt(i).Description)));
                        m_command.Parameters.Add(new SQLiteParameter("@fileformat", formats.ElementAt(i).Fileformat.ToString()));
                        m_command.Parameters.Add(new SQLiteParameter("@separator", formats.ElementAt(i).Separator));
                        m_command.Parameters.Add(new SQLiteParameter("@orientation", formats.ElementAt(i).Orientation.ToString()));
                        m_command.Parameters.Add(new SQLiteParameter("@sequence", formats.ElementAt(i).Sequence));
                        m_command.Parameters.Add(new SQLiteParameter("@name", CleanDBName(formats.ElementAt(i).Name)));
                        m_command.ExecuteNonQuery();
                    }
                    else
                    {
                        // A separate command is used here, so the shared m_command keeps its own
                        // text and parameters for later updates and deletes.
                        SQLiteCommand insertSQL = new SQLiteCommand("insert into 'outputformats' (Name, Desc, fileformat, separator, orientation, sequence) values (@1, @2, @3, @4, @5, @6)", m_dbConnection);
                        insertSQL.Parameters.Add(new SQLiteParameter("@1", CleanDBName(formats.ElementAt(i).Name)));
                        insertSQL.Parameters.Add(new SQLiteParameter("@2", CleanDBName(formats.ElementAt(i).Description)));
                        insertSQL.Parameters.Add(new SQLiteParameter("@3", formats.ElementAt(i).Fileformat));
                        insertSQL.Parameters.Add(new SQLiteParameter("@4", formats.ElementAt(i).Separator));
                        insertSQL.Parameters.Add(new SQLiteParameter("@5", formats.ElementAt(i).Orientation));
                        insertSQL.Parameters.Add(new SQLiteParameter("@6", formats.ElementAt(i).Sequence));
                        insertSQL.ExecuteNonQuery();
                    }
                }

                // remove from the DB that are not longer definied by the user
                for (int i = 0; i < tmpFileName.Count; i++)
                {
                    // A stored name survives only if some format in the collection cleans to
                    // exactly the same text. For example, with stored names A and B and a
                    // collection holding only A, B is deleted.
                    bool found = false;
                    for (int j = 0; j < formats.Count; j++)
                    {
                        if (CleanDBName(formats.ElementAt(j).Name) == tmpFileName[i])
                        {
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        // The delete matches by Name, so every row sharing the unwanted name is
                        // removed.
                        m_command.CommandText = "delete from 'outputformats' where `Name`= @name;";
                        m_command.Parameters.Clear();
                        m_command.Parameters.Add(new SQLiteParameter("@name", tmpFileName[i]));
                        m_command.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                // On error, any updates, inserts or deletes that already ran stay in the database
                // and the rest are skipped.
                MessageBox.Show(ex.Message);
            }
            finally
            {
                // The reader was closed earlier in the try block, so only the command and the
                // connection are left to release here.
                m_command?.Dispose();
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }
        }
    }
}
