/*
 * Renders one calibration model's constituents as a twelve-column QuestPDF table for a printed
 * report. ModelOutput reads the calModels entry selected by the posprint field, and only the first
 * of its model files. It writes one row per constituent with its model and output names, bias,
 * slope, unit, display flag, position and decimals. For a model file ending in .models or
 * .models-enc that exists on disk, a constituent row may be followed by a database row taken from
 * modelset.localmodels, flagging whether that database's .spectra-enc file is present. posprint
 * and modelset must be set before the container is composed, because the method reads them
 * directly.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using System.Management;
using Alligator;
using MahApps.Metro.Controls;
using Microsoft.Scripting.Hosting;
using MahApps.Metro.Controls.Dialogs;
using IronPython.Hosting;
using System.Net.Sockets;
using System.Collections.ObjectModel;
using System.Speech;
using System.Speech.Synthesis;
using QuestPDF.Infrastructure;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.CompilerServices;
using QuestPDF.Fluent;
using System.Windows.Forms;
using Accord;
using ClosedXML;
using System.Windows.Media.Media3D;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// QuestPDF places table cells left to right and starts a new row after every twelfth cell.
        /// Every branch below must therefore emit exactly twelve cells per row, or all later rows
        /// shift out of their columns.
        /// </summary>
        public void ModelOutput(QuestPDF.Infrastructure.IContainer container)
        {
            container.Table(table =>
            {
                // Widths are fixed in points and total 490. The three 5-point columns are spacers
                // that separate the index, the two name columns and the bias and slope pair from
                // the unit group.
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(25);
                    columns.ConstantColumn(5);
                    columns.ConstantColumn(100);
                    columns.ConstantColumn(5);
                    columns.ConstantColumn(100);
                    columns.ConstantColumn(40);
                    columns.ConstantColumn(40);
                    columns.ConstantColumn(5);
                    columns.ConstantColumn(70);
                    columns.ConstantColumn(40);
                    columns.ConstantColumn(30);
                    columns.ConstantColumn(30);
                });

                // The header has one cell per column, with blank, bold titles over the spacer
                // columns.
                table.Header(header =>
                {
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)
                        .AlignRight()
                        .Text("Pos")
                        .Bold();
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)

                        .Text("")
                        .Bold();
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)

                        .Text("Name in Model")
                        .Bold();
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)

                        .Text("")
                        .Bold();
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)

                        .Text("Name in Output")
                        .Bold();
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)

                        .Text("Bias")
                        .Bold();
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)

                        .Text("Slope")
                        .Bold();
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)

                        .Text("")
                        .Bold();
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)

                        .Text("Unit")
                        .Bold();
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)

                        .Text("Displ.")
                        .Bold();
                    // This second Pos heading sits over the constituent's own Position value,
                    // which is right-aligned like the running index in the first column.
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)
                        .AlignRight()
                        .Text("Pos")
                        .Bold();
                    header.Cell()
                        .BorderBottom(1)
                        .BorderTop(1)
                        .Padding(2)

                        .Text("Dec.")
                        .Bold();
                });

                // z only ever takes the value 0, so only the first model file of the selected
                // model is listed.
                for (int z = 0; z < 1; z++)
                {
                    // q serves both as the constituent row index and, further down, as the value
                    // that selects a database entry.
                    for (int q = 0; q < calModels[posprint].modelfiles[z].constituents.Count; q++)
                    {
                            // The index column shows q + 1, so the first constituent is numbered
                            // 1.
                            table.Cell().AlignRight().Text((q + 1).ToString());
                        table.Cell().Text("");

                            table.Cell().Text(calModels[posprint].ModelFiles[z].Constituents[q].Constituent);
                            table.Cell().Text("");
                            table.Cell().Text(calModels[posprint].ModelFiles[z].Constituents[q].Name);
                            table.Cell().AlignRight().Text(calModels[posprint].ModelFiles[z].Constituents[q].Bias.ToString());
                            table.Cell().AlignRight().Text(calModels[posprint].ModelFiles[z].Constituents[q].Slope.ToString());
                            table.Cell().Text("");
                            // Extensions are compared in lower case. Names ending in models or
                            // models-enc print the constituent's own Unit. Names ending in eqa,
                            // rcp or prd print a percentage marked as assumed, and any other name
                            // leaves the cell blank.
                            if (calModels[posprint].ModelFiles[z].FileName.ToLower().EndsWith("models") || calModels[posprint].ModelFiles[z].FileName.ToLower().EndsWith("models-enc"))
                            {
                                table.Cell().Text(calModels[posprint].ModelFiles[z].Constituents[q].Unit);
                            }
                            else if (calModels[posprint].ModelFiles[z].FileName.ToLower().EndsWith("eqa"))
                            {
                                table.Cell().Text("% (assumed)");
                            }
                            else if (calModels[posprint].ModelFiles[z].FileName.ToLower().EndsWith("rcp"))
                            {
                                table.Cell().Text("% (assumed)");
                            }
                            else if (calModels[posprint].ModelFiles[z].FileName.ToLower().EndsWith("prd"))
                            {
                                table.Cell().Text("% (assumed)");
                            }
                            else
                            {
                                table.Cell().Text("");
                            }
                            // Only a Display value equal to true prints yes; anything else leaves
                            // the cell empty.
                            if (calModels[posprint].ModelFiles[z].Constituents[q].Display == true)
                                table.Cell().Text("yes");
                            else
                                table.Cell().Text("");
                            table.Cell().AlignRight().Text(calModels[posprint].ModelFiles[z].Constituents[q].Position.ToString());
                            table.Cell().AlignRight().Text(calModels[posprint].ModelFiles[z].Constituents[q].Decimals.ToString());
                        
                        // This test requires the dot before the extension, unlike the unit test
                        // above. A name such as xmodels therefore gets a unit but never a database
                        // row.
                        if (calModels[posprint].ModelFiles[z].FileName.ToLower().EndsWith(".models") || calModels[posprint].ModelFiles[z].FileName.ToLower().EndsWith(".models-enc"))
                        {
                            // When the model file is not found under PathName, the database row is
                            // skipped. continue ends only this q iteration, so the constituent row
                            // already written stays in the table.
                            if (File.Exists(calModels[posprint].ModelFiles[z].PathName + "\\" + calModels[posprint].ModelFiles[z].FileName) == false)
                            {
                                continue;
                            }

                            if (modelset != null)
                            {
                                ObservableCollection<LOCALModel> dbtemp = modelset.localmodels;
                                // Database rows line up with constituent indices that come after
                                // the modelset.models entries. With 3 models and 2 local models, q
                                // = 3 uses dbtemp[0] and q = 4 uses dbtemp[1]; q = 0 to 2, or q of
                                // 5 or more, adds nothing.
                                if (dbtemp.Count > 0 && q >= modelset.models.Count && q < dbtemp.Count + modelset.models.Count)
                                {
                                    table.Cell().Text("");
                                    table.Cell().Text("");
                                    // The database name goes in the Name in Model column, and the
                                    // Name in Output column reports the state of its file.
                                    table.Cell().Text("DB: " + dbtemp[q - modelset.models.Count].Database);
                                    table.Cell().Text("");
                                    // The expected file is the database name plus .spectra-enc, in
                                    // the same folder as the model file.
                                    if (File.Exists(calModels[posprint].ModelFiles[z].PathName + "\\" + dbtemp[q - modelset.models.Count].Database + ".spectra-enc") == false)
                                    {
                                        table.Cell().Text("DB file missing.").Bold();
                                    }
                                    else
                                        table.Cell().Text("");
                                    // These seven blanks complete the row at twelve cells: four
                                    // cells before the status cell, the status cell itself, and
                                    // seven after it.
                                    table.Cell().Text("");
                                    table.Cell().Text("");
                                    table.Cell().Text("");
                                    table.Cell().Text("");
                                    table.Cell().Text("");
                                    table.Cell().Text("");
                                    table.Cell().Text("");
                                }
                            }
                        }
                    }

                }

                // Twelve empty cells with a top border form one closing row, which draws a rule
                // beneath the last constituent or database row.
                for(int z = 0; z < 12; z++)
                    table.Cell().BorderTop(1).Text("");

            });
        }
    }
}
