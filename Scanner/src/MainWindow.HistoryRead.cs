/*
 * Loads stored history from one of two SQLite files under dbdir, appends one string array per
 * record to the caller's list and returns the header names. The length of modelname picks the
 * source. Longer than two characters reads the results table named by pc in Results.sqliteDB, and
 * lays out constituent values using the calibration model returned by the pc overload of
 * ReadFromDB. Exactly two characters, or else a lastModel other than "0", reads matching records
 * of the spectra table in Spectra.sqliteDB; otherwise every spectra record is read. Each branch
 * but the two-character one first scans description text for "key: value" segments to build a
 * category set, then runs the query again to fill rows, so header slot j and row cell 4 + j hold
 * the same category.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Scanner
{
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Fills hist with string arrays and returns the headers; pc names the results table,
        /// modelname both selects the branch and filters by PC in the two-character branch,
        /// lastModel filters the third branch, and number above zero limits the read to the newest
        /// number records. A missing file or table returns null with hist untouched.
        /// </summary>
        private string[] ReadFromDB(System.Collections.Generic.List<object> hist, string pc, string modelname, int number, string lastModel)
        {
            System.Data.SQLite.SQLiteConnection sqlite_conn = new();
            System.Data.SQLite.SQLiteCommand sqlite_cmd = null;
            System.Data.SQLite.SQLiteDataReader sqlite_datareader = null;
            // Stays null unless a branch builds it, so callers get null whenever the file or table
            // check fails.
            string[] headers = null; 
            // Every branch overwrites this with a full path under dbdir before it is used.
            string sqlitedbfile = "Spectra-";


            // Writes the current time to the console as a timing trace.
            Console.Out.WriteLine("-1 - " + DateTime.Now.ToLongTimeString());

            // Branch order matters: the third and fourth branches are reached only when modelname
            // has fewer than two characters.
            if (modelname.Length > 2)
            {
                try
                {
                    sqlitedbfile = dbdir + "Results.sqliteDB";
                    // Returning inside the try still runs the finally block, so the connection is
                    // disposed on this path.
                    if (!System.IO.File.Exists(sqlitedbfile)) return headers;

                    sqlite_conn.ConnectionString = "Data Source=" + sqlitedbfile;
                    sqlite_conn.Open();

                    sqlite_cmd = new System.Data.SQLite.SQLiteCommand(sqlite_conn);
                    // The existence check binds pc as a parameter; the later row query must splice
                    // it into the SQL text instead, because a table name cannot be a parameter.
                    sqlite_cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = @name";
                    sqlite_cmd.Parameters.AddWithValue("@name", pc);
                    sqlite_datareader = sqlite_cmd.ExecuteReader();
                    // No table named pc means no history; headers is still null here.
                    if (!sqlite_datareader.HasRows) return headers;
                    sqlite_datareader.Close();

                    // Everything below reads only modelfiles[0] of this model: its FileName picks
                    // the layout and its Constituents map columns and give display names and
                    // decimals.
                    CalModel calmodel = ReadFromDB(pc);

                    sqlite_cmd = new System.Data.SQLite.SQLiteCommand(sqlite_conn);
                    // Doubling single quotes keeps a quote inside pc from ending the quoted name.
                    // With number 20 the newest 20 ids come highest first; with number 0 or less
                    // all rows come in ascending id order.
                    if (number > 0) sqlite_cmd.CommandText = "SELECT * FROM '" + pc.Replace("'", "''") + "' ORDER BY id DESC LIMIT " + number.ToString();
                    else sqlite_cmd.CommandText = "SELECT * FROM '" + pc.Replace("'", "''") + "' ORDER BY id";

                    // Category names are gathered across all records; the set drops duplicates, so
                    // a key used by many records gives one column.
                    System.Collections.Generic.HashSet<string> Categories = new();
                    System.Data.SQLite.SQLiteDataReader sqlite_proc = null;
                    sqlite_proc = sqlite_cmd.ExecuteReader();
                    while (sqlite_proc.Read())
                    {
                        // Column 2 holds the description text.
                        string data = sqlite_proc.GetString(2);
                        // Literal tildes are stripped first so that only "///" and newlines act as
                        // separators; "Sample A///Lot: 42\nBatch: 7" becomes "Sample A~Lot:
                        // 42~Batch: 7".
                        data = data.Replace("~", "").Replace("///", "~").Replace("\n", "~");
                        if (data.Contains("~"))
                        {
                            string[] cats = data.Split('~');
                            for (int i = 0; i < cats.Length; i++)
                            {
                                // A segment counts only if its colon sits at index 2 or later, so
                                // segments without a colon or with a one-character key are not
                                // categories. This pass also looks at the first segment.
                                if (cats[i].IndexOf(":") > 1) Categories.Add(cats[i].Substring(0, cats[i].IndexOf(":")).Trim());
                            }
                        }
                    }
                    sqlite_proc.Close();
                    // This category's cells stay null unless a description carries a FlakerID key,
                    // because cells are filled only from description segments.
                    if (flag_randr) Categories.Add("FlakerID");

                    // The same command runs again, so row reading restarts from the first record
                    // with the final category set known.
                    sqlite_datareader = sqlite_cmd.ExecuteReader();
                    int i2 = 0;
                    // One entry per column after the first five fixed columns; each holds the
                    // constituent index that column maps to, or -1 to leave it out.
                    int[] retainedIndexes = new int[sqlite_datareader.VisibleFieldCount - 5];
                    int outputcount = 0;
                    while (sqlite_datareader.Read())
                    {
                        // The column-to-constituent mapping and the headers are built once, on the
                        // first row, since every row shares the same columns.
                        if (i2 == 0)
                        {
                            for (int i = 5; i < sqlite_datareader.VisibleFieldCount; i++)
                            {
                                retainedIndexes[i - 5] = -1;
                                for (int j = 0; j < calmodel.modelfiles[0].Constituents.Count; j++)
                                {
                                    // Matching lowercases both sides, so column names differ from
                                    // constituent names only through CleanDBName and letter case.
                                    if (CleanDBName(calmodel.modelfiles[0].Constituents[j].Constituent.ToLower()) == sqlite_datareader.GetName(i).ToLower())
                                    {
                                        // With HistoryDisplay set, a constituent whose Display is
                                        // false keeps -1 but still raises outputcount, which sizes
                                        // the headers and rows.
                                        if (HistoryDisplay == true)
                                        {
                                            if (calmodel.modelfiles[0].Constituents[j].Display == true) { retainedIndexes[i - 5] = j; };
                                            outputcount++;
                                        }
                                        else
                                        {
                                            retainedIndexes[i - 5] = j;
                                            outputcount++;
                                        }
                                    }
                                    else if (j == 0 && ("H" == sqlite_datareader.GetName(i) || "gH" == sqlite_datareader.GetName(i)))
                                    {
                                        retainedIndexes[i - 5] = 0;
                                        outputcount++;
                                    }
                                }
                            }
                            // Without constituents each value column takes the next slot in turn:
                            // three value columns map to 0, 1, 2 and leave outputcount at 3.
                            if (calmodel.modelfiles[0].Constituents.Count == 0)
                            {
                                for (int o = 0; o < retainedIndexes.Length; o++)
                                {
                                    retainedIndexes[o] = outputcount;
                                    outputcount++;
                                }
                            }

                            // One slot per counted column after the categories; this width holds
                            // for sabina and file names ending in mlrmodels, .eqa, .r or .py.
                            headers = new string[(outputcount) + Categories.Count];
                            if (calmodel.modelfiles[0].FileName.ToLower() == "sabina")
                            {
                            }
                            else if (!calmodel.modelfiles[0].FileName.ToLower().EndsWith("mlrmodels") && !calmodel.modelfiles[0].FileName.ToLower().EndsWith(".eqa") && !calmodel.modelfiles[0].FileName.ToLower().EndsWith(".r") && !calmodel.modelfiles[0].FileName.ToLower().EndsWith(".py"))
                            {
                                // Any other model file gets three slots per column, for value, H
                                // and nH; two counted columns and one category give 7 slots.
                                headers = new string[(outputcount) * 3 + Categories.Count];
                            }
                            // Header positions mirror the row positions below minus the four fixed
                            // row cells, so header h names row cell h + 4.
                            for (int i = 5; i < sqlite_datareader.VisibleFieldCount; i++)
                            {
                                if ("H" == sqlite_datareader.GetName(i) || "gH" == sqlite_datareader.GetName(i))
                                {
                                    // H and gH headers go at their mapped slot with no shift,
                                    // ahead of the format checks.
                                    headers[retainedIndexes[i - 5] + Categories.Count] = sqlite_datareader.GetName(i);
                                }
                                else if (retainedIndexes[i - 5] > -1 && calmodel.modelfiles[0].FileName.ToLower().EndsWith("eqa"))
                                {
                                    // eqa and sabina files place each header one slot further on,
                                    // matching the +5 row offset used for their values.
                                    headers[retainedIndexes[i - 5] + 1 + Categories.Count] = sqlite_datareader.GetName(i);
                                }
                                else if (retainedIndexes[i - 5] > -1 && calmodel.modelfiles[0].FileName.ToLower().EndsWith("mlrmodels"))
                                {
                                    headers[retainedIndexes[i - 5] + Categories.Count] = sqlite_datareader.GetName(i);
                                }
                                else if (retainedIndexes[i - 5] > -1 && calmodel.modelfiles[0].FileName.ToLower().EndsWith(".r"))
                                {
                                    headers[retainedIndexes[i - 5] + Categories.Count] = sqlite_datareader.GetName(i);
                                }
                                else if (retainedIndexes[i - 5] > -1 && calmodel.modelfiles[0].FileName.ToLower().EndsWith(".py"))
                                {
                                    headers[retainedIndexes[i - 5] + Categories.Count] = sqlite_datareader.GetName(i);
                                }
                                else if (retainedIndexes[i - 5] > -1 && calmodel.modelfiles[0].FileName.ToLower() == "sabina")
                                {
                                    headers[retainedIndexes[i - 5] + 1 + Categories.Count] = sqlite_datareader.GetName(i);
                                }
                                else if (retainedIndexes[i - 5] > -1)
                                {
                                    // Triple layout: mapped index 1 with two categories fills
                                    // header slots 5, 6 and 7 with the column name, "H" and "nH".
                                    headers[retainedIndexes[i - 5] * 3 + Categories.Count] = sqlite_datareader.GetName(i);
                                    headers[retainedIndexes[i - 5] * 3 + 1 + Categories.Count] = "H";
                                    headers[retainedIndexes[i - 5] * 3 + 2 + Categories.Count] = "nH";
                                }
                            }

                            // Replaces cleaned column names by the constituent's display Name;
                            // unlike the mapping step this comparison is case-sensitive.
                            for (int i = 0; i < headers.Length - Categories.Count; i++)
                            {
                                if (headers[i + Categories.Count] != null)
                                {
                                    for (int j = 0; j < calmodel.modelfiles[0].Constituents.Count; j++)
                                    {
                                        if (headers[i + Categories.Count] == CleanDBName(calmodel.modelfiles[0].Constituents[j].Constituent))
                                        { headers[i + Categories.Count] = calmodel.modelfiles[0].Constituents[j].Name; }

                                    }
                                }
                            }
                            // Categories take the first slots in the set's enumeration order; rows
                            // use the same ElementAt(j) lookup on the same set, so both line up.
                            for (int j = 0; j < Categories.Count; j++)
                            {
                                headers[j] = Categories.ElementAt(j);
                            }
                        }
                        string[] row = null;
                        // Rows are five cells wider than the headers: four fixed cells come first,
                        // so header slot h lands in row cell h + 4.
                        row = new string[(outputcount) + 5 + Categories.Count];

                        // Model files of the triple layout get three cells per counted column here
                        // as well.
                        if (!calmodel.modelfiles[0].FileName.ToLower().EndsWith(".r") && !calmodel.modelfiles[0].FileName.ToLower().EndsWith(".py") && !calmodel.modelfiles[0].FileName.ToLower().EndsWith("mlrmodels") && !calmodel.modelfiles[0].FileName.ToLower().EndsWith("eqa") && calmodel.modelfiles[0].FileName.ToLower() != "sabina")
                            row = new string[(outputcount) * 3 + 5 + Categories.Count];
                        // Column 0 is read as a 64-bit integer.
                        row[0] = (sqlite_datareader.GetInt64(0)).ToString() ?? "";
                        // Row cell 1 is database column 1; column 3 is not read in this branch.
                        row[1] = sqlite_datareader.GetString(1);
                        // The description is split the same way as in the category pass.
                        string comment = sqlite_datareader.GetString(2);
                        comment = comment.Replace("~", "").Replace("///", "~").Replace("\n", "~");
                        if (comment.Contains("~"))
                        {
                            string[] cats = comment.Split('~');
                            // The first segment is the free-text remark; each later segment either
                            // fills its category cell or is appended to the remark on a new line.
                            row[2] = cats[0].Trim();
                            for (int i = 1; i < cats.Length; i++)
                            {
                                bool foundcat = false;
                                for (int j = 0; j < Categories.Count; j++)
                                {
                                    if (cats[i].IndexOf(":") > 1 && Categories.ElementAt(j) == cats[i].Substring(0, cats[i].IndexOf(":")).Trim())
                                    {
                                        // The value starts two characters past the colon and
                                        // Math.Min keeps that start inside the string: "Lot: 42"
                                        // has its colon at 3 and gives "42", while "Lot:" gives an
                                        // empty value.
                                        row[4 + j] = cats[i].Substring(Math.Min(cats[i].IndexOf(":") + 2, cats[i].Length)).Trim();
                                        foundcat = true;
                                    }
                                }
                                // Segments with no matching category are kept in the remark so no
                                // text is lost.
                                if (foundcat == false) { row[2] += "\n" + cats[i]; }
                            }
                        }
                        else row[2] = sqlite_datareader.GetString(2);
                        // Row cell 3 is database column 4.
                        row[3] = sqlite_datareader.GetString(4);
                        for (int i = 5; i < sqlite_datareader.VisibleFieldCount; i++)
                        {
                            // H and gH values are printed with HDecimals fixed digits; with
                            // HDecimals 2 a value of 0.5 prints as "0.50".
                            if (("H" == sqlite_datareader.GetName(i) || "gH" == sqlite_datareader.GetName(i)) && retainedIndexes[i - 5] > -1)
                            {
                                row[retainedIndexes[i - 5] + 4 + Categories.Count] = Round(sqlite_datareader.GetFloat(i), HDecimals).ToString("F" + HDecimals.ToString());
                            }
                            else if (retainedIndexes[i - 5] > -1 && calmodel.modelfiles[0].FileName.ToLower().EndsWith("eqa"))
                            {
                                // eqa values take the one-cell shift and the decimals set for
                                // their constituent.
                                row[retainedIndexes[i - 5] + 5 + Categories.Count] = Round(sqlite_datareader.GetFloat(i), calmodel.modelfiles[0].Constituents[retainedIndexes[i - 5]].Decimals).ToString("F" + calmodel.modelfiles[0].Constituents[retainedIndexes[i - 5]].Decimals.ToString());
                            }
                            else if (retainedIndexes[i - 5] > -1 && calmodel.modelfiles[0].FileName.ToLower().EndsWith("mlrmodels"))
                            {
                                row[retainedIndexes[i - 5] + 4 + Categories.Count] = Round(sqlite_datareader.GetFloat(i), calmodel.modelfiles[0].Constituents[retainedIndexes[i - 5]].Decimals).ToString("F" + calmodel.modelfiles[0].Constituents[retainedIndexes[i - 5]].Decimals.ToString());
                            }
                            else if (retainedIndexes[i - 5] > -1 && (calmodel.modelfiles[0].FileName.ToLower().EndsWith(".r") || calmodel.modelfiles[0].FileName.ToLower().EndsWith(".py")))
                            {
                                // .r, .py and sabina values are rounded to 3 places and printed with
                                // default formatting, so trailing zeros are dropped.
                                row[retainedIndexes[i - 5] + 4 + Categories.Count] = Round(sqlite_datareader.GetFloat(i), 3).ToString();
                            }
                            else if (retainedIndexes[i - 5] > -1 && calmodel.modelfiles[0].FileName.ToLower() == "sabina")
                            {
                                // sabina values take the same one-cell shift as their headers.
                                row[retainedIndexes[i - 5] + 5 + Categories.Count] = Round(sqlite_datareader.GetFloat(i), 3).ToString();
                            }
                            else if (retainedIndexes[i - 5] > -1)
                            {
                                // The value column is followed in the table by its H and nH
                                // columns, read from i + 1 and i + 2 into the next two cells of
                                // the triple.
                                row[retainedIndexes[i - 5] * 3 + 4 + Categories.Count] = Round(sqlite_datareader.GetFloat(i), calmodel.modelfiles[0].Constituents[retainedIndexes[i - 5]].Decimals).ToString("F" + calmodel.modelfiles[0].Constituents[retainedIndexes[i - 5]].Decimals.ToString());
                                row[retainedIndexes[i - 5] * 3 + 1 + 4 + Categories.Count] = Round(sqlite_datareader.GetFloat(i + 1), HDecimals).ToString("F" + HDecimals.ToString());
                                row[retainedIndexes[i - 5] * 3 + 2 + 4 + Categories.Count] = Round(sqlite_datareader.GetFloat(i + 2), HDecimals).ToString("F" + HDecimals.ToString());
                            }
                        }
                        // Counting rows keeps the header and mapping work to the first row only.
                        i2++;
                        // The row goes into the caller's list even when some of its cells remain
                        // null.
                        hist.Add(row);
                    }

                }
                catch (System.Data.SQLite.SQLiteException ex)
                {
                    // The exception is caught and its message is not used; the method then returns
                    // headers as built so far, and rows already added stay in hist.
                    string message = ex.Message;
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                }
                finally
                {
                    // Closes whichever reader the variable holds last, then the connection; this
                    // also runs on the early returns above.
                    if (sqlite_datareader != null)
                    {
                        sqlite_datareader.Close();
                        sqlite_datareader.Dispose();
                    }
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                }
                // Null if the read failed before the first row, or if the table had no rows.
                return headers;

            }
            else if (modelname.Length == 2)
            {
                DateTime curTime = DateTime.Now;
                try
                {
                    // The remaining branches read the spectra table of Spectra.sqliteDB instead of
                    // a results table.
                    sqlitedbfile = dbdir + "Spectra.sqliteDB";
                    if (!System.IO.File.Exists(sqlitedbfile)) return headers;

                    sqlite_conn.ConnectionString = "Data Source=" + sqlitedbfile;
                    sqlite_conn.Open();

                    sqlite_cmd = new System.Data.SQLite.SQLiteCommand(sqlite_conn);
                    // Checks only that the spectra table exists.
                    sqlite_cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'spectra'";
                    sqlite_datareader = sqlite_cmd.ExecuteReader();
                    if (!sqlite_datareader.HasRows) return headers;
                    sqlite_datareader.Close();

                    // The parameter stays on the reused command and binds @pc in the row query.
                    sqlite_cmd.Parameters.AddWithValue("@pc", modelname);
                    // Both forms return the newest records first, filtered to rows whose PC equals
                    // modelname.
                    if (number > 0) sqlite_cmd.CommandText = "SELECT `id`,`Name`,`Desc`,`Date` FROM 'spectra' WHERE `PC` = @pc ORDER BY id DESC LIMIT " + number.ToString();
                    else sqlite_cmd.CommandText = "SELECT `id`,`Name`,`Desc`,`Date` FROM 'spectra' WHERE `PC` = @pc ORDER BY id DESC";
                    sqlite_datareader = sqlite_cmd.ExecuteReader();
                    int i2 = 0;


                    while (sqlite_datareader.Read())
                    {
                        // Four cells only: position, Name, Desc and Date; descriptions are not
                        // split into categories here.
                        string[] row = new string[4];
                        // Cell 0 is the 1-based position in newest-first order, not the stored id.
                        row[0] = (i2 + 1).ToString() ?? "";
                        row[1] = sqlite_datareader.GetString(1);
                        row[2] = sqlite_datareader.GetString(2);
                        row[3] = sqlite_datareader.GetString(3);
                        i2++;
                        hist.Add(row);
                    }

                }
                catch (Exception ex)
                {
                    // Any error ends the read; rows added before it stay in hist.
                    string message = ex.Message;
                }
                finally
                {
                    if (sqlite_datareader != null)
                    {
                        sqlite_datareader.Close();
                        sqlite_datareader.Dispose();
                    }
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                }
                // This branch never builds headers, so it always returns null.
                return headers;
            }
            else if (lastModel != "0")
            {
                DateTime curTime = DateTime.Now;
                try
                {
                    // Same file and table checks as the branch above, filtering by lastModel
                    // instead.
                    sqlitedbfile = dbdir + "Spectra.sqliteDB";
                    if (!System.IO.File.Exists(sqlitedbfile)) return headers;

                    sqlite_conn.ConnectionString = "Data Source=" + sqlitedbfile;
                    sqlite_conn.Open();

                    sqlite_cmd = new System.Data.SQLite.SQLiteCommand(sqlite_conn);
                    sqlite_cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'spectra'";
                    sqlite_datareader = sqlite_cmd.ExecuteReader();
                    if (!sqlite_datareader.HasRows) return headers;
                    sqlite_datareader.Close();
                    // Total number of records for lastModel, used to number rows counting down.
                    int NumResults = 0;
                    sqlite_cmd.Parameters.AddWithValue("@pc", lastModel);
                    // Counts every matching record, ignoring the number limit.
                    sqlite_cmd.CommandText = "Select COUNT(*) from 'spectra' WHERE PC = @pc";
                    System.Data.SQLite.SQLiteDataReader sqlite_res = null;
                    sqlite_res = sqlite_cmd.ExecuteReader();
                    while (sqlite_res.Read())
                    {
                        NumResults = sqlite_res.GetInt32(0);
                    }
                    sqlite_res.Close();

                    // Newest first, so the countdown numbering below gives the oldest record 1
                    // when all rows are read.
                    if (number > 0) sqlite_cmd.CommandText = "SELECT `id`,`Name`,`Desc`,`Date` FROM 'spectra' WHERE `PC` = @pc ORDER BY id DESC LIMIT " + number.ToString();
                    else sqlite_cmd.CommandText = "SELECT `id`,`Name`,`Desc`,`Date` FROM 'spectra' WHERE `PC` = @pc ORDER BY id DESC";
                    // Same category pass as for results tables, over the Desc column.
                    System.Collections.Generic.HashSet<string> Categories = new();
                    System.Data.SQLite.SQLiteDataReader sqlite_proc = null;
                    sqlite_proc = sqlite_cmd.ExecuteReader();
                    while (sqlite_proc.Read())
                    {
                        string data = sqlite_proc.GetString(2);
                        data = data.Replace("~", "").Replace("///", "~").Replace("\n", "~");
                        if (data.Contains("~"))
                        {
                            string[] cats = data.Split('~');
                            for (int i = 0; i < cats.Length; i++)
                            {
                                if (cats[i].IndexOf(":") > 1) Categories.Add(cats[i].Substring(0, cats[i].IndexOf(":")).Trim());
                            }
                        }
                    }
                    sqlite_proc.Close();
                    // Re-running the command restarts at the first record for the row pass.
                    sqlite_datareader = sqlite_cmd.ExecuteReader();
                    int i2 = 0;

                    // Headers here list only the categories; the four fixed cells have no header
                    // entries.
                    headers = new string[Categories.Count];
                    for (int j = 0; j < Categories.Count; j++)
                    {
                        headers[j] = Categories.ElementAt(j);
                    }
                    while (sqlite_datareader.Read())
                    {
                        // Four fixed cells, then one cell per category at 4 + j.
                        string[] row = new string[4 + Categories.Count];
                        // With 10 matching records and number 3 the rows are numbered 10, 9 and 8.
                        row[0] = (NumResults - i2).ToString() ?? "";
                        row[1] = sqlite_datareader.GetString(1);
                        string comment = sqlite_datareader.GetString(2);
                        comment = comment.Replace("~", "").Replace("///", "~").Replace("\n", "~");
                        if (comment.Contains("~"))
                        {
                            string[] cats = comment.Split('~');
                            row[2] = cats[0].Trim();
                            for (int i = 1; i < cats.Length; i++)
                            {
                                bool foundcat = false;
                                for (int j = 0; j < Categories.Count; j++)
                                {
                                    if (cats[i].IndexOf(":") > 1 && Categories.ElementAt(j) == cats[i].Substring(0, cats[i].IndexOf(":")).Trim())
                                    {
                                        // Same value extraction as above: two characters past the
                                        // colon, clipped to the string length.
                                        row[4 + j] = cats[i].Substring(Math.Min(cats[i].IndexOf(":") + 2, cats[i].Length)).Trim();
                                        foundcat = true;
                                    }
                                }
                                if (foundcat == false) { row[2] += "\n" + cats[i]; }
                            }
                        }
                        else row[2] = sqlite_datareader.GetString(2);
                        // Cell 3 is the Date column.
                        row[3] = sqlite_datareader.GetString(3);

                        i2++;
                        hist.Add(row);
                    }

                }
                catch (Exception ex)
                {
                    // Rows read before an error stay in hist and the category headers are
                    // returned.
                    string message = ex.Message;
                }
                finally
                {
                    if (sqlite_datareader != null)
                    {
                        sqlite_datareader.Close();
                        sqlite_datareader.Dispose();
                    }
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                }
                return headers;
            }
            else
            {
                DateTime curTime = DateTime.Now;
                try
                {
                    // No PC filter: every record in the spectra table is read.
                    sqlitedbfile = dbdir + "Spectra.sqliteDB";
                    if (!System.IO.File.Exists(sqlitedbfile)) return headers;

                    sqlite_conn.ConnectionString = "Data Source=" + sqlitedbfile;
                    sqlite_conn.Open();

                    sqlite_cmd = new System.Data.SQLite.SQLiteCommand(sqlite_conn);
                    sqlite_cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'spectra'";
                    sqlite_datareader = sqlite_cmd.ExecuteReader();
                    if (!sqlite_datareader.HasRows) return headers;
                    sqlite_datareader.Close();

                    // This query also reads Model, which fills the last cell after the categories,
                    // so rows here are one cell wider.
                    if (number > 0) sqlite_cmd.CommandText = "SELECT `id`,`Name`,`Desc`,`Date`,`Model` FROM 'spectra' ORDER BY id DESC LIMIT " + number.ToString();
                    else sqlite_cmd.CommandText = "SELECT `id`,`Name`,`Desc`,`Date`,`Model` FROM 'spectra' ORDER BY id DESC";

                    // Categories are gathered across all records, whatever their model.
                    System.Collections.Generic.HashSet<string> Categories = new();
                    System.Data.SQLite.SQLiteDataReader sqlite_proc = null;
                    sqlite_proc = sqlite_cmd.ExecuteReader();
                    while (sqlite_proc.Read())
                    {
                        string data = sqlite_proc.GetString(2);
                        data = data.Replace("~", "").Replace("///", "~").Replace("\n", "~");
                        if (data.Contains("~"))
                        {
                            string[] cats = data.Split('~');
                            for (int i = 0; i < cats.Length; i++)
                            {
                                if (cats[i].IndexOf(":") > 1) Categories.Add(cats[i].Substring(0, cats[i].IndexOf(":")).Trim());
                            }
                        }
                    }
                    sqlite_proc.Close();
                    // Second run of the command fills the rows.
                    sqlite_datareader = sqlite_cmd.ExecuteReader();
                    int i2 = 0;

                    // As in the previous branch, headers list the categories only.
                    headers = new string[Categories.Count];
                    for (int j = 0; j < Categories.Count; j++)
                    {
                        headers[j] = Categories.ElementAt(j);
                    }
                    while (sqlite_datareader.Read())
                    {
                        // Width is 4 fixed cells plus one per category, then the extra Model
                        // cell.
                        string[] row = new string[5 + Categories.Count];
                        // Cell 0 is the stored id, unlike the position numbers used in the
                        // filtered branches.
                        row[0] = sqlite_datareader.GetInt64(0).ToString() ?? "";
                        row[1] = sqlite_datareader.GetString(1);
                        string comment = sqlite_datareader.GetString(2);
                        comment = comment.Replace("~", "").Replace("///", "~").Replace("\n", "~");
                        if (comment.Contains("~"))
                        {
                            string[] cats = comment.Split('~');
                            row[2] = cats[0].Trim();
                            for (int i = 1; i < cats.Length; i++)
                            {
                                bool foundcat = false;
                                for (int j = 0; j < Categories.Count; j++)
                                {
                                    if (cats[i].IndexOf(":") > 1 && Categories.ElementAt(j) == cats[i].Substring(0, cats[i].IndexOf(":")).Trim())
                                    {
                                        // Same value extraction as above: two characters past the
                                        // colon, clipped to the string length.
                                        row[4 + j] = cats[i].Substring(Math.Min(cats[i].IndexOf(":") + 2, cats[i].Length)).Trim();
                                        foundcat = true;
                                    }
                                }
                                if (foundcat == false) { row[2] += "\n" + cats[i]; }
                            }
                        }
                        else row[2] = sqlite_datareader.GetString(2);
                        row[3] = sqlite_datareader.GetString(3);
                        // The Model column fills the cell after the last category.
                        row[4 + Categories.Count] = sqlite_datareader.GetString(4);

                        i2++;
                        hist.Add(row);
                    }

                }
                catch (Exception ex)
                {
                    // Rows read before an error stay in hist and the category headers are
                    // returned.
                    string message = ex.Message;
                }
                finally
                {
                    if (sqlite_datareader != null)
                    {
                        sqlite_datareader.Close();
                        sqlite_datareader.Dispose();
                    }
                    sqlite_conn.Close();
                    sqlite_conn.Dispose();
                }
                // Returns the category headers, or null if the file or table check failed.
                return headers;
            }

        }
    }
}
