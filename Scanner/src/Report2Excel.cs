/*
 * Builds one Excel report per measurement by picking or creating a workbook file in the reports
 * folder, writing the sample details and constituent results into its first worksheet, and
 * optionally opening it in the shell. A workbook is created blank only when the Templates folder
 * has no .xlsx files. Otherwise a template is copied, chosen automatically or through a file
 * dialog. The fields must be set before calling write, since the path, the repeat column and the
 * auto-open setting are read from them.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.IO;
using System.Diagnostics;

namespace Scanner
{
    class Report2Excel
    {
        /// <summary>
        /// Prefixed directly to file names and to "Templates", so it needs a trailing separator.
        /// </summary>
        public String pathreports = "";
        public int report2excel = 0;
        /// <summary>
        /// Kept across calls; each report that is opened replaces its StartInfo and starts it
        /// again.
        /// </summary>
        public Process Eprocess = new Process();
        public bool repeat = false;

        public Report2Excel()
        {

        }

        /// <summary>
        /// Passes one array of nc null entries as both the constituent names and the units.
        /// </summary>
        public void write(DateTime dts, String samplename, String sampledesc, String lastModel, String modelName, String modelname, int format, int nc, float[] erg, float[] H)
        {
            String[] string1 = new String[nc];
            write(dts, samplename, sampledesc, lastModel, modelName, modelname, format, nc, erg, H, string1, string1);
        }
        public void write(DateTime dts, String samplename, String sampledesc, String lastModel, String modelName, String modelname, int format, int nc, float[] erg, float[] H, String[] eqanames,String[] units)
        {
            // Name is the path, the timestamp as yyyyMMdd-HHmmss_, the sample name, then .xlsx.
            String excelname = pathreports + dts.ToString("yyyyMMdd-HHmmss_") + samplename + ".xlsx";

            String[] templates = System.IO.Directory.GetFiles(pathreports + "Templates", "*.xlsx");
            if (templates.Length == 0)
            {
                using (var workbook = new XLWorkbook())
                {
                    workbook.Worksheets.Add(Localization.getString("rawdata"));
                    workbook.Worksheets.Add(Localization.getString("formattedoutput"));
                    workbook.SaveAs(excelname);
                }
            }
            else if (templates.Length == 1)
            {
                // File.Copy without an overwrite flag throws if a report with this name already
                // exists.
                File.Copy(templates[0], excelname);
            }
            else
            {
                bool flag2found = false;
                bool flag3found = false;

                int flag2number = -1;
                for (int i = 0; i < templates.Length; i++)
                {
                    int length = lastModel.Length;
                    String filename = templates[i].Substring(templates[i].LastIndexOf("\\") + 1);
                    // A template matches when its name starts with lastModel followed by '-' or
                    // '_'; for lastModel "AB12", "AB12-milk.xlsx" matches but "AB123.xlsx" does
                    // not.
                    if (filename.Length > length + 1 && filename.Substring(0, length) == lastModel && (filename.Substring(length, 1) == "-" || filename.Substring(length, 1) == "_"))
                    {
                        // flag3found marks a second match, so several matching templates lead to
                        // the dialog instead of an automatic pick.
                        if (flag2found) flag3found = true;
                        flag2found = true;
                        flag2number = i;
                    }
                }
                if (flag2found & flag3found)
                {
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.Filter = "Excel files |" + lastModel + "*.xlsx";

                    dlg.Title = Localization.getString("SelectTemplateReporting");
                    dlg.InitialDirectory = pathreports + "templates";
                    // Cancelling the dialog returns before any report file is created.
                    if (dlg.ShowDialog().GetValueOrDefault())
                    {
                        File.Copy(dlg.FileName, excelname);
                    }
                    else
                        return;
                }
                else if (flag2found)
                {
                    File.Copy(templates[flag2number], excelname);
                }
                else
                {
                    // No template matches the model, so the user may pick any workbook.
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.Filter = Localization.getString("XLSXfies");

                    dlg.Title = Localization.getString("SelectTemplateReporting");
                    dlg.InitialDirectory = pathreports + "templates";
                    if (dlg.ShowDialog().GetValueOrDefault())
                    {
                        File.Copy(dlg.FileName, excelname);
                    }
                    else
                        return;
                }
            }
           
            // Layout 1 puts labels in column 1 and values in column 2, one H value in row 11, and
            // constituents from row 12 (nc = 3 fills rows 12 to 14).
            if (format == 1)
            {
                var workbook = new XLWorkbook(excelname);
                var ws = workbook.Worksheet(1);

                ws.Cell(11, 1).Value = "Date";
                ws.Cell(13, 1).Value = "Sample name";
                ws.Cell(14, 1).Value = "Description";
                ws.Cell(15, 1).Value = "Product code";
                ws.Cell(16, 1).Value = "Product name";
                ws.Cell(17, 1).Value = "Model file name";

                ws.Cell(11, 2).Value = dts.ToString("yyyy-MM-dd");
                ws.Cell(13, 2).Value = samplename;
                ws.Cell(14, 2).Value = sampledesc;
                ws.Cell(15, 2).Value = lastModel;
                ws.Cell(16, 2).Value = modelName;
                ws.Cell(17, 2).Value = modelname;


                ws.Cell(10, 4).Value = "Constituent";
                ws.Cell(10, 5).Value = "Units";
                ws.Cell(10, 6).Value = "Value";
                ws.Cell(11, 4).Value = "H";
                ws.Cell(11, 6).Value = H[0];
                for (int i = 0; i < nc; i++)
                {
                    ws.Cell(i + 12, 4).Value = eqanames[i];
                    // With repeat set, values go to column 7, so column 6 keeps whatever the
                    // template holds there.
                    if (!repeat) ws.Cell(i + 12, 6).Value = erg[i];
                    else ws.Cell(i + 12, 7).Value = erg[i];
                }
                workbook.Save();
            }else if (format == 2)
            {
                var workbook = new XLWorkbook(excelname);
                var ws = workbook.Worksheet(1);

                ws.Cell(11, 2).Value = dts.ToString("yyyy-MM-dd");
                ws.Cell(13, 2).Value = samplename;
                ws.Cell(14, 2).Value = sampledesc;
                ws.Cell(15, 2).Value = lastModel;
                ws.Cell(16, 2).Value = modelName;
                ws.Cell(17, 2).Value = modelname;


                ws.Cell(10, 4).Value = "Constituent";
                ws.Cell(10, 5).Value = "Units";
                ws.Cell(10, 6).Value = "Value";
                ws.Cell(10, 7).Value = "H value";

                // Layout 2 needs eqanames, units and H to each hold at least nc entries, one H
                // value per constituent in column 7.
                for (int i = 0; i < nc; i++)
                {
                    ws.Cell(i + 12, 4).Value = eqanames[i];
                    ws.Cell(i + 12, 5).Value = units[i];
                    ws.Cell(i + 12, 6).Value = erg[i];
                        ws.Cell(i + 12, 7).Value = H[i];
                }
                workbook.Save();


            }
            else return;
            // Opening needs report2excel above 1.
            if (report2excel > 1)
            {
                // Prepare the process to run
                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = excelname;
                // Shell execution opens the .xlsx with the application associated with that file
                // type.
                start.UseShellExecute = true;
                Eprocess.StartInfo = start;
                Eprocess.Start();
            }

        }
    }
}
