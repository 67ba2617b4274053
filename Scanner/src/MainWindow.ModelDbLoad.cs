using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Text; 

using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Data.SQLite;
using System.Windows;

namespace Scanner
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// When true, the catch block in ReadFromDB also appends the exception message and stack
        /// trace to a text file under logdir before showing the dialog.
        /// </summary>
        bool debug = false;
        int ss = 0;
        /// <summary>
        /// ReadFromDB appends to this collection without creating it, so it must already be
        /// assigned before the call.
        /// </summary>
        public ObservableCollection<CalModel> calModels;

        /// <summary>
        /// Folder for the debug error log written from ReadFromDB's catch block.
        /// </summary>
        static string logdir = "c:\\PSU\\ITGNIRS\\";
        /// <summary>
        /// Folder that holds Models.sqliteDB. It ends in a backslash, so the file name is appended
        /// directly with no separator.
        /// </summary>
        static string dbdir = "c:\\PSU\\ITGNIRS\\";

        /// <summary>
        /// Reads the SQLite3 database into the program. If the database does not yet exist, it creates the database.
        /// </summary>
        private int ReadFromDB() {
            int dtaok = 0;
            // The connection is created outside the try so that the finally block can always close
            // and dispose it, even when Open fails.
            SQLiteConnection cn = new SQLiteConnection();
            // Stays null if the failure happens before the command is built, which is why the
            // finally block uses a null-conditional Dispose.
            SQLiteCommand cmd = null;
            try {
                string DBName = dbdir + "Models.sqliteDB";
                // SQLite creates the database file on Open if it does not exist yet, so a first
                // run starts with an empty file that the CREATE statements below fill in.
                cn.ConnectionString = "Data Source=" + DBName + ";journal_mode=WAL;";
                cn.Open();
                cmd = new SQLiteCommand(cn);
                // The model table holds one row per model. Pos is the key that constituents refer
                // to through their Parent column. Group is quoted because GROUP is an SQL keyword.
                // A fresh table has no UDF column, so the check further down always adds it on
                // first run.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS 'calmodels' (Pos INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT, Code TEXT, `Group` TEXT, Date TEXT, FileName TEXT, PathName TEXT, STDName TEXT, CC Integer NOT NULL, IntSc INTEGER NOT NULL, RMS INTEGER NOT NULL, Limits REAL, ForceLC INTEGER NOT NULL, RS INTEGER NOT NULL DEFAULT 4, SS INTEGER NOT NULL DEFAULT 12, PSO INTEGER NOT NULL DEFAULT 0, PSOText TEXT NOT NULL, PSOText2 TEXT NOT NULL, PSOFolder TEXT NOT NULL, PSSN INTEGER NOT NULL DEFAULT 0, PSSNText TEXT NOT NULL, PSSNInc INTEGER NOT NULL, PSSNsn TEXT NOT NULL);";
                cmd.ExecuteNonQuery();
                // Holds one row per constituent of a model, linked by Parent to calmodels.Pos. A
                // fresh table already has Display and Lal through Ual but lacks Decimals and
                // Position, so on a new database only those two ALTERs below actually run.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS 'constituents' (id TEXT NOT NULL PRIMARY KEY, Parent INTEGER, Pos INTEGER, Constituent TEXT, Bias REAL, Slope REAL DEFAULT 1.0, Name TEXT, Unit TEXT, Display INTEGER, Lal REAL, Lwl REAL, Uwl REAL, Ual REAL);";
                cmd.ExecuteNonQuery();
                // An action log table. ReadFromDB only creates and upgrades it here and never
                // reads from it.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS 'history' (id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Date Text, Action TEXT, Name TEXT, Code TEXT, FileName TEXT, PathName TEXT, STDName TEXT, Constituent TEXT, Bias REAL, Slope REAL DEFAULT 1.0, CName TEXT, Unit TEXT);";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "PRAGMA table_info(`constituents`);";
                SQLiteDataReader Ramdr = cmd.ExecuteReader();
                bool db = false;
                // The same reader-then-ALTER pattern repeats for every column. The reader must be
                // closed before ALTER runs on the same connection. Because db is reset before each
                // scan, a leftover true from an earlier block cannot skip a missing column.
                while (Ramdr.Read()) {
                    if (Ramdr[1].ToString() == "Display") db = true;
                }
                Ramdr.Close();
                // SQLite only allows ADD COLUMN with NOT NULL when a non-null default is given, so
                // existing rows get the default value. Here Display becomes 1 (shown). Each schema
                // change is followed by a 500 ms pause.
                if (db == false) { cmd.CommandText = "ALTER TABLE `constituents` ADD COLUMN Display INTEGER NOT NULL DEFAULT 1;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`constituents`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read())
                {
                    if (Ramdr[1].ToString() == "Decimals") db = true;
                }
                Ramdr.Close();
                // Existing constituents get 2 decimals and Position 1 unless they already have
                // their own values.
                if (db == false) { cmd.CommandText = "ALTER TABLE `constituents` ADD COLUMN Decimals INTEGER NOT NULL DEFAULT 2;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`constituents`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read())
                {
                    if (Ramdr[1].ToString() == "Position") db = true;
                }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `constituents` ADD COLUMN Position INTEGER NOT NULL DEFAULT 1;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`constituents`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read())
                {
                    if (Ramdr[1].ToString() == "Lal") db = true;
                }
                Ramdr.Close();
                // Only Lal is checked, but all four limit columns are added in this branch. A
                // table that has Lal but lacks any of Lwl, Uwl or Ual is not repaired, and the
                // SELECT below would then fail.
                if (db == false) { cmd.CommandText = "ALTER TABLE `constituents` ADD COLUMN Lal REAL NOT NULL DEFAULT 0.0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500);
                    cmd.CommandText = "ALTER TABLE `constituents` ADD COLUMN Lwl REAL NOT NULL DEFAULT 0.0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); 
                    cmd.CommandText = "ALTER TABLE `constituents` ADD COLUMN Uwl REAL NOT NULL DEFAULT 0.0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500);
                    cmd.CommandText = "ALTER TABLE `constituents` ADD COLUMN Ual REAL NOT NULL DEFAULT 0.0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); 
                }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`history`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read())
                {
                    if (Ramdr[1].ToString() == "Decimals") db = true;
                }
                Ramdr.Close();
                // The history table gets Decimals with a default of 0, unlike constituents, where
                // the default is 2.
                if (db == false) { cmd.CommandText = "ALTER TABLE `history` ADD COLUMN Decimals INTEGER NOT NULL DEFAULT 0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                cmd.CommandText = "PRAGMA table_info(`history`);";
                Ramdr = cmd.ExecuteReader();
                db = false;
                while (Ramdr.Read())
                {
                    if (Ramdr[1].ToString() == "Position") db = true;
                }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `history` ADD COLUMN Position INTEGER NOT NULL DEFAULT 1;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }

                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "IntSc") db = true; }
                Ramdr.Close();
                // From here to the UDF check, each block adds one missing calmodels column with
                // the default that existing model rows take. For example, RS defaults to 4 and SS
                // to 12, which matches the CREATE statement.
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD COLUMN IntSc INTEGER NOT NULL DEFAULT 0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }

                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "RMS") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD COLUMN RMS INTEGER NOT NULL DEFAULT 0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "Limits") db = true; }
                Ramdr.Close();
                // Unlike the other added columns, Limits is nullable. A NULL here reads back as an
                // empty string, which float.Parse in the load loop cannot convert.
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD COLUMN Limits REAL DEFAULT 0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "ForceLC") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD COLUMN ForceLC INTEGER NOT NULL DEFAULT 0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "RS") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD COLUMN 'RS' INTEGER NOT NULL DEFAULT 4;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "SS") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD COLUMN 'SS' INTEGER NOT NULL DEFAULT 12;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "PSO") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD PSO INTEGER NOT NULL DEFAULT 0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "PSOText") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD PSOText TEXT NOT NULL DEFAULT ``;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "PSOText2") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD PSOText2 TEXT NOT NULL DEFAULT ``;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "PSOFolder") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD PSOFolder TEXT NOT NULL DEFAULT ``;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "PSSN") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD PSSN INTEGER NOT NULL DEFAULT 0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "PSSNText") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD PSSNText TEXT NOT NULL DEFAULT ``;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "PSSNInc") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD PSSNInc INTEGER NOT NULL DEFAULT 0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "PSSNsn") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD PSSNsn TEXT NOT NULL DEFAULT ``;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }

                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "Date") db = true; }
                Ramdr.Close();
                // Date is added as text. The load loop accepts it in either the full date-time
                // form or the date-only form.
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD Date TEXT NOT NULL DEFAULT ``;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`constituents`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "Slope") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `constituents` ADD Slope REAL NOT NULL DEFAULT 1.0;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`constituents`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "Unit") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `constituents` ADD Unit TEXT NOT NULL DEFAULT ``;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }

                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "Group") db = true; }
                Ramdr.Close();
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD `Group` TEXT NOT NULL DEFAULT ``;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                db = false;
                cmd.CommandText = "PRAGMA table_info(`calmodels`);";
                Ramdr = cmd.ExecuteReader();
                while (Ramdr.Read()) { if (Ramdr[1].ToString() == "UDF") db = true; }
                Ramdr.Close();
                // UDF holds a semicolon-separated list that the load loop splits into
                // CalModel.PSUDFs.
                if (db == false) { cmd.CommandText = "ALTER TABLE `calmodels` ADD `UDF` TEXT NOT NULL DEFAULT ``;"; cmd.ExecuteNonQuery(); Thread.Sleep(500); }
                
                // The column order here fixes the indexes dr[0] through dr[23] used below. Adding
                // or reordering a column means renumbering every reader access in the loop.
                cmd.CommandText = "SELECT `Pos`, `Name`, `Code`, `FileName`, `PathName`, `STDName`,  `CC`, `IntSc`, `RMS`, `Limits`, `ForceLC`, `RS`, `SS`, `PSO`, `PSOText`, `PSOText2`, `PSOFolder`, `PSSN`, `PSSNText`, `PSSNInc`, `PSSNsn`, `Date`, `Group`, `UDF` from `calmodels` ORDER BY `Pos`;";
                SQLiteDataReader dr = cmd.ExecuteReader();
                // Parallel to calModels: entry i is the Pos of the model added i-th in this call.
                // The constituent pass pairs them by index, so the pairing only holds if calModels
                // was empty before the call.
                List<int> po = new List<int>(0);
                while (dr.Read())
                {
                    CalModel cml = new CalModel();
                    // Pos is parsed as a short, so a key above 32767 throws an OverflowException
                    // and the whole load drops into the catch block.
                    po.Add((short)short.Parse(dr[0].ToString()));
                    cml.Name = dr[1].ToString();
                    // Each model loaded here gets exactly one ModelFile. The file-specific fields
                    // and, later, the constituents all go into ModelFiles[0].
                    cml.ModelFiles.Add(new ModelFile("", "", "", "", false, ""));
                    // Every underscore in the stored code becomes a question mark. For example, a
                    // stored AB_1 loads as AB?1.
                    cml.ModelFiles[0].Code = dr[2].ToString().Replace("_", "?");
                    cml.ModelFiles[0].FileName = dr[3].ToString();
                    cml.ModelFiles[0].PathName = dr[4].ToString();
                    cml.ModelFiles[0].STDName = dr[5].ToString();
                    // Boolean columns count as true only when the stored text is exactly "1". Any
                    // other value leaves the property unchanged.
                    if (dr[6].ToString() == "1") cml.ModelFiles[0].CC = true;
                    if (dr[7].ToString() == "1") cml.IntelliScan = true;
                    if (dr[8].ToString() == "1") cml.RMS = true;
                    // These Parse calls throw on empty or non-numeric text. Any such throw ends
                    // the whole load, and the models added before it stay in calModels.
                    cml.Limit = float.Parse(dr[9].ToString());
                    cml.ForceLC = short.Parse(dr[10].ToString());
                    cml.RS = short.Parse(dr[11].ToString());
                    cml.SS = short.Parse(dr[12].ToString());
                    cml.PSO = short.Parse(dr[13].ToString());
                    cml.PSOText = dr[14].ToString();
                    cml.PSOText2 = dr[15].ToString();
                    cml.ModelFiles[0].PSOFolder = dr[16].ToString();
                    cml.PSSN = short.Parse(dr[17].ToString());
                    cml.PSSNText = dr[18].ToString();
                    cml.PSSNInc = short.Parse(dr[19].ToString());
                    cml.PSSNsn = dr[20].ToString();

                    string dts;
                    // The date is tried as "yyyy-MM-dd HH:mm:ss" first, then as date-only
                    // "yyyy-MM-dd". If both fail, Created gets a fixed fallback date, so a bad or
                    // empty Date never aborts the load.
                    try { cml.Created = DateTime.ParseExact(dr[21].ToString(),
                                  "yyyy-MM-dd HH:mm:ss",
                                  System.Globalization.CultureInfo.InvariantCulture); }
                    catch (Exception er) {
                        string message = er.Message;
                        try { cml.Created = DateTime.ParseExact(dr[21].ToString(),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture); }
                        catch (Exception er2) { string message2 = er2.Message; cml.Created = DateTime.ParseExact("2020-01-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
                    }
                    cml.Group = dr[22].ToString();
                    dts = dr[23].ToString();
                    // Splitting on ';' turns "a;b" into two entries. An empty UDF still yields an
                    // array with one empty string, never an empty array.
                    cml.PSUDFs = dts.Split(';');

                    calModels.Add(cml);
                    // Set for each row read, so the method reports success only when the table had
                    // at least one model.
                    dtaok = 1;
                }
                // The reader must be closed before the same command runs the constituent queries.
                dr.Close();
                // Runs one parameterised query per model, with each query fetching the
                // constituents whose Parent equals that model's Pos.
                for (int i = 0; i < calModels.Count; i++)
                {
                    cmd.CommandText = "SELECT `Parent`, `Pos`, `Constituent`, `Bias`, `Slope`, `Name`, `Unit`, `Display`, `Decimals`, `Position`, `Lal`, `Lwl`, `Uwl`, `Ual` FROM `constituents` WHERE  `Parent` =  @parent ORDER BY `Pos`;";
                    // Clearing first keeps a single @parent parameter bound on the reused command.
                    cmd.Parameters.Clear();
                    // The bound value is the Pos saved in the first pass for the model at the same
                    // index.
                    cmd.Parameters.AddWithValue("@parent", po.ElementAt(i));
                    dr = cmd.ExecuteReader();
                    // The constituents are attached to the object already in the collection, so
                    // they show up through calModels without being added again.
                    CalModel cml = calModels.ElementAt(i);
                    while (dr.Read())
                    {
                        Const cst = new Const();
                        cst.Constituent = dr[2].ToString();
                        cst.Bias = float.Parse(dr[3].ToString());
                        cst.Slope = float.Parse(dr[4].ToString());
                        cst.Name = dr[5].ToString();
                        cst.Unit = dr[6].ToString();
                        // Unlike the model flags, Display is set to false explicitly for any value
                        // other than "1".
                        if (dr[7].ToString() == "1") cst.Display = true; else cst.Display = false;
                        cst.Decimals = short.Parse(dr[8].ToString());
                        cst.Position = short.Parse(dr[9].ToString());
                        cst.Lal = float.Parse(dr[10].ToString());
                        cst.Lwl = float.Parse(dr[11].ToString());
                        cst.Uwl = float.Parse(dr[12].ToString());
                        cst.Ual = float.Parse(dr[13].ToString());
                        // Constituents are appended in Pos order. Their separate Position value is
                        // loaded but not used for ordering here.
                        cml.ModelFiles[0].Constituents.Add(cst);
                    }
                    dr.Close();
                }
            }
            catch (Exception er)
            {
                // The log is appended to, with code page 1252, under logdir, and each entry starts
                // with a "--yyyyMMdd-HHmmss--" timestamp.
                if (debug)
                {
                    StreamWriter s = new StreamWriter(logdir + "\\" + "DEBUG output ITGNIR DB write.txt", true, System.Text.Encoding.GetEncoding(1252));
                    DateTime dt = DateTime.Now;
                    s.Write("--" + String.Format("{0:yyyyMMdd-HHmmss}", dt) + "--");
                    
                    s.Write("Error: " + er.Message + "\n\n" + er.StackTrace);
                    s.Close();
                    Thread.Sleep(10);
                }
                // The dialog task is discarded, so the method returns 0 without waiting for the
                // user to close the message.
                _ = this.ShowMessageAsync("Error", er.Message + "\n\n" + er.StackTrace);
                dtaok = 0;
            }
            finally
            {
                // Runs on both success and failure, so the connection is released whatever path
                // the method took.
                cmd?.Dispose();
                cn.Close();
                cn.Dispose();
            }
            // 1 if at least one model was loaded with no later exception, otherwise 0.
            return dtaok;
        }
    }
}
