/*
 * Produces the instrument's diagnostics outputs. create_diag2 lays out a QuestPDF report from the
 * ans results, the lamp_dead flag and the bits of qw.diag_select2. write_xlsx fills Weekly or
 * Daily workbooks and text or CSV history files. create_diag3 writes a plain-text Diagnose file
 * and then hands off to create_diag. These methods share window state (reference arrays indexed by
 * tower_decider, qw fields, serial numbers, directory_path) and write their files under
 * directory_path, with littleFriend setting plot styling before plots are drawn. open_file_in_gui
 * shows a text file in a reused Diagnostics window, and FileCopier copies one stream into another
 * on a worker thread.
 */
using MahApps.Metro.Controls;
using NLog;
using OxyPlot;
using OxyPlot.Series;
using Renci.SshNet;
using QuestPDF.Fluent;
using RDotNet;
using System;
using System.Data.SQLite;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;
using QuestPDF.Helpers;
using Accord.MachineLearning.VectorMachines.Learning;
using Accord.Neuro.Neurons;
using System.Windows.Media.Media3D;
using EasyModbus;
using System.Windows.Shapes;
using static EasyModbus.ModbusClient;
using Path = System.IO.Path;

namespace Scanner
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : MetroWindow
	{


		/// <summary>
		/// Builds an A4 PDF diagnostics report and saves it as
		/// Diagnose_&lt;name&gt;_&lt;yyyy-MM-dd&gt;.pdf in directory_path, so a second report with
		/// the same name on the same day replaces the first. Summary rows come first, then a detail
		/// page with a plot for each selected test unless lamp_dead is set.
		/// </summary>
		public void create_diag2(int opt, string name)
        {
			DateTime dt = DateTime.Now;
			string dateString;
			// The date string is used both in the signature block and in the file name.
			dateString = string.Format("{0:yyyy-MM-dd}", dt);
			// Switches the shared plot styling to the white-background scheme before any MakePlot
			// call draws.
			littleFriend(false);
			// QuestPDF requires a license type to be set before a document is generated.
			QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
			var lines = write_text_file(422, 0, new string[1] { "Remove me" });
			// Document.Create only records this layout callback. QuestPDF runs it, including the
			// Svg plot callbacks, inside GeneratePdf further down, so ans, qw and lamp_dead are
			// read at generation time.
			var document = QuestPDF.Fluent.Document.Create(container =>
			{
				container.Page(page =>
				{
					page.Size(PageSizes.A4);
					page.MarginRight(1, Unit.Centimetre);
					page.MarginLeft(2, Unit.Centimetre);
					page.MarginTop(2, Unit.Centimetre);
					page.MarginBottom(2, Unit.Centimetre);
					page.DefaultTextStyle(x => x.FontSize(11));

					page.Content().Column(column =>
					{
						column.Spacing(5);
						column.Item().Text("Diagnostics report (PQ)").Bold();
						column.Item().Height(20f);

						column.Item().Row(row => {
							row.ConstantItem(100f).Text("Instrument:").Bold();
						});
						column.Item().Row(row => {
							row.ConstantItem(100f).Text("");
							row.ConstantItem(250f).Text("Model: Phoenix 5000/6000");
						});

						column.Item().Row(row => { get_serialnumber(row); });
						column.Item().Row(row => {
							row.ConstantItem(100f).Text("Settings:").Bold();
							row.ConstantItem(250f).Text("");
						});
						column.Item().Row(row => { get_towernumber(row); });
						column.Item().Row(row => { get_wavelength(row); });
						column.Item().Height(40f);

						// ans holds outcomes by index: -1 means failed, 0 means not run and any
						// other value means passed. Index 1 is energy throughput, 3 is wavelength
						// alignment, 0 is NIR repeatability, 2 is absorbance and 4 is P2P noise.
						string sl1 = "Energy throughput:";
						string right1 = "";
						if (ans[1] == -1) right1 = "failed";
						else if (ans[1] == 0) right1 = "not run";
						else right1 = "passed";
						column.Item().Row(row => {
							row.ConstantItem(200f).Text(sl1);
							row.ConstantItem(250f).Text(right1).Bold();
						});

						// When lamp_dead is set, every lamp-dependent test is reported as not run,
						// and the same flag skips the detail pages below. The leading newlines and
						// tabs make these rows taller than the bold rows in the other branch.
						if (lamp_dead)
                        {
							sl1 = "\n\nWavelength alignment: \t";
							right1 = "not run";
							column.Item().Row(row => {
								row.ConstantItem(200f).Text(sl1);
								row.ConstantItem(200f).Text(right1);
							});

							sl1 = "\n\nNIR repeatability: \t\t";
							right1 = "not run";
							column.Item().Row(row => {
								row.ConstantItem(200f).Text(sl1);
								row.ConstantItem(200f).Text(right1);
							});

							sl1 = "\n\nAbsorbance: \t\t\t";
							right1 = "not run";
							column.Item().Row(row => {
								row.ConstantItem(200f).Text(sl1);
								row.ConstantItem(200f).Text(right1);
							});
						}
                        else
                        {

							sl1 = "Wavelength alignment:";
							// qw.diag_select2 acts as a set of test bits. % 4 > 1 tests the 2 bit,
							// % 8 > 3 tests the 4 bit, % 16 > 7 tests the 8 bit, and > 15 means 16
							// or more. For example, 6 selects wavelength alignment (6 % 4 = 2) and
							// NIR repeatability (6 % 8 = 6), but not absorbance (6 % 16 = 6) or
							// P2P noise.
							if (qw.diag_select2 % 4 > 1)
							{
								// The magnitude of qw.align is checked against wl_warning2 before
								// ans[3] is consulted, so an out-of-range alignment reads failed
								// even when ans[3] is 0.
								if (Math.Abs(qw.align) > wl_warning2)
									right1 = "failed";
								else if (ans[3] == 0)
									right1 = "not run";
								else right1 = "passed";
							}
							else
								right1 = "not run";
							column.Item().Row(row => {
								row.ConstantItem(200f).Text(sl1);
								row.ConstantItem(250f).Text(right1).Bold();
							});

							sl1 = "NIR repeatability:";
							if (qw.diag_select2 % 8 > 3)
							{
								if (ans[0] == -1) right1 = "failed";
								else if (ans[0] == 0) right1 = "not run";
								else right1 = "passed";
							}
							else right1 = "not run";
							column.Item().Row(row => {
								row.ConstantItem(200f).Text(sl1);
								row.ConstantItem(250f).Text(right1).Bold();
							});

							sl1 = "Absorbance:";
							if (qw.diag_select2 % 16 > 7)
							{
								if (ans[2] == -1) right1 = "failed";
								else if (ans[2] == 0) right1 = "not run";
								else right1 = "passed";
							}
							else right1 = "not run";
							column.Item().Row(row => {
								row.ConstantItem(200f).Text(sl1);
								row.ConstantItem(250f).Text(right1).Bold();
							});

							sl1 = "P2P Noise:";
							if (qw.diag_select2 > 15)
							{
								if (ans[4] == -1) right1 = "failed";
								else if (ans[4] == 0) right1 = "not run";
								else right1 = "passed";
							}
							else right1 = "not run";
							column.Item().Row(row => {
								row.ConstantItem(200f).Text(sl1);
								row.ConstantItem(250f).Text(right1).Bold();
							});
						}
						// This large spacer pushes the date and signature block toward the bottom
						// of the first page.
						column.Item().Height(220f);
						column.Item().Text("Date: " + dateString + "\n\n" + "\nSignature: _______________________________________\n").Bold();
						column.Item().Height(10f);
						// Takes itgnir_version from its last ". " onward, including that
						// separator; for example, "build. 2.1" prints ". 2.1". When there is no ".
						// ", LastIndexOf gives -1, Math.Max turns it into 0 and the whole string
						// is printed. Extend fills the rest of the page, so the response test
						// starts on the next page.
						column.Item().Extend().Text("BlueScan version: " + version + "\nITGNIR version: " + itgnir_version.Substring(Math.Max(0,itgnir_version.LastIndexOf(". "))));

						column.Spacing(5);
						column.Item().Text("Response test").Bold();
						column.Item().Height(20f);
						column.Item().Text("Plot intensities (dark corrected) vs. wavelength").Bold();

						// AspectRatio(2) reserves a box twice as wide as it is high; the callback
						// receives that size, but MakePlot1 is called without it.
						column.Item().AspectRatio(2).Svg(size =>
						{
							return MakePlot1();
						});

						// The same write_notes call follows every plot, so any change to it
						// affects every section of the report.
						column.Item().Table(table =>
						{
							write_notes(table);
						});

						// An extended empty item consumes the remaining page space, so the next
						// test section starts on a new page.
						column.Item().Extend().Text("");

						// The first three detail pages repeat the bit tests used by the summary
						// rows, so a test shown there as not run because its bit is clear gets no
						// page.
						if(!lamp_dead && qw.diag_select2 % 4 > 1)
                        {

							column.Spacing(5);
							column.Item().Text("Wavelength accuracy:").Bold();
							column.Item().Height(20f);
							column.Item().Text("Plot absorbance vs. wavelength").Bold();

							column.Item().AspectRatio(2).Svg(size =>
							{
								return MakePlot2();
							});

							column.Item().Table(table =>
							{
								write_notes(table);
							});

							// The # format drops trailing zeros: qw.align is shown with up to
							// three decimals and qw.corr with up to two.
							column.Item().Text("Wavelength alignment proposal for instrument: " + qw.align.ToString("0.###") + " nm");
							column.Item().Text("Phoenix wavelength setting in firmware: " + qw.corr.ToString("0.##") + " nm");
							column.Item().Extend().Text("");
						}


                        if (!lamp_dead && qw.diag_select2 % 8 > 3)
                        {
							column.Spacing(5);
							column.Item().Text("NIR repeatability test").Bold();
							column.Item().Height(20f);
							column.Item().Text("Plot of differences in intensities of two consecutive white reference scans vs. wavelength");


							column.Item().AspectRatio(2).Svg(size =>
							{
								return MakePlot3();
							});

							column.Item().Table(table =>
							{
								write_notes(table);
							});
							column.Item().Text("Tabulated values for the range 1100-2498 nm, based on " + qw.ncounter.ToString() + " datapoints.");
							column.Item().Extend().Text("");
						}

						if (!lamp_dead && qw.diag_select2 % 16 > 7)
                        {
							column.Spacing(5);
							column.Item().Text("Absorbance repeatability test").Bold();
							column.Item().Height(20f);
							column.Item().Text("Plot of differences in intensities of two consecutive white reference scans vs. wavelength");
							column.Item().Text("Differences multiplied by 10^6");


							column.Item().AspectRatio(2).Svg(size =>
							{
								return MakePlot4();
							});

							column.Item().Table(table =>
							{
								write_notes(table);
							});
							column.Item().Text("Tabulated values for the range 1100-2498 nm, based on " + qw.ncounter.ToString() + " datapoints.");
							column.Item().Extend().Text("");
						}

						if (!lamp_dead && qw.diag_select2 > 16)
						{
							column.Spacing(5);
							column.Item().Text("P2P repeatability test").Bold();
							column.Item().Height(20f);
							column.Item().Text("Point to point noise (derivative 2,1,1,1)  vs. wavelength");
							column.Item().Text("in micro OD (factor 10^6)");


							column.Item().AspectRatio(2).Svg(size =>
							{
								// Runs while the PDF renders. It remembers lconnected, sends
								// "Debug off", reads one reply into recv_buffer and echoes it to
								// the debug output, then turns debug back on only if the link was
								// connected before. Only after that does it draw MakePlot5.
								bool lconnected_old = lconnected;
								Send("Debug off");
								Receive();
								Debug.WriteLine(recv_buffer);
								if (lconnected_old)
									Send("Debug on");
								return MakePlot5();
							});

							column.Item().Table(table =>
							{
								write_notes(table);
							});
							column.Item().Extend().Text("");
						}


					});

					// The footer reads "Seite <current> - <total>"; QuestPDF fills in the total
					// page count after layout.
					page.Footer().AlignCenter().Text(x =>
					{
						x.Span("Seite ");
						x.CurrentPageNumber();
						x.Span(" - ");
						x.TotalPages();
					});
				});
			});
			// The async lambda is started on the UI thread through the Dispatcher. Invoke does not
			// wait for the awaited DelayRefreshLabel to finish, so PDF generation proceeds while
			// it is still running.
			this.Dispatcher.Invoke(async () => { await DelayRefreshLabel(); });
			// Rendering happens here and runs all the layout and plot callbacks above, including
			// the device messages in the P2P callback.
			document.GeneratePdf(directory_path + "/Diagnose_" + name + "_" + dateString + ".pdf");
			file_log("Creating PDF");
			// Turns device debug output back on after rendering if still connected, since the P2P
			// callback may have switched it off.
			if (lconnected)
			{
				Send("Debug on");
			}
		}

		/// <summary>
		/// Resets the shared plot styling fields: black text and axes, Arial fonts at sizes 10 and
		/// 18, and a title background that is white unless classic is true, in which case it is
		/// dark blue.
		/// </summary>
		public void littleFriend(bool classic)
        {
			text_white = System.Windows.Media.Color.FromRgb(255, 255, 255);
			text_black = System.Windows.Media.Color.FromRgb(0, 0, 0);
			if (classic)
				title_back = System.Windows.Media.Color.FromRgb(0x2d, 0x49, 0x7e);
			else
				title_back = System.Windows.Media.Color.FromRgb(255, 255, 255);
			axis_color = System.Windows.Media.Color.FromRgb(0, 0, 0);
			plot_small = 10;
			plot_title = 18;
			plot_title_font = "Arial";
			plot_font = "Arial";

		}

		/// <summary>
		/// Writes diagnostics history files to directory_path. cal_type 11 writes two plain-text
		/// spectrum files. cal_type 10 fills one dated Weekly or Daily workbook created from
		/// templates and then recreates Daily_results.csv. In the workbook, qw.diag_select 0
		/// selects the weekly layout and any other value the daily one.
		/// </summary>
		public void write_xlsx(int cal_type, int xopt)
        {
			littleFriend(false);
			DateTime myDateTime = DateTime.Now;
			string sqlFormattedDate = myDateTime.ToString("yyyy-MM-dd HH-mm-ss");
			string dateString = string.Format("{0:yyyy-MM-dd}", myDateTime);
			string filename;
			String weekly = "";
			String daily = "";
			String otherfile = "";
			// cal_type 11 only names text outputs; the workbook section below is skipped for it,
			// so no templates are needed.
			if (cal_type == 11)
            {
				weekly = directory_path + "/NIR_white_" + dateString + ".txt";
				daily = directory_path + "/White_ref_daily_" + dateString + ".txt";
				otherfile = directory_path + "/White_ref_daily_results.csv";
			}
			else if(cal_type == 10)
            {
				weekly = directory_path + "/Weekly_" + dateString + ".xlsx";
				daily = directory_path + "/Daily_" + dateString + ".xlsx";
				otherfile = directory_path + "/Daily_results.csv";

				// Templates are copied into directory_path only when missing, first from assets
				// under the current directory and otherwise from working_path. An existing copy is
				// never replaced, so edits made to it are kept.
				if (!File.Exists(directory_path + "/Weekly_template.xlsx"))
				{
					if(File.Exists("assets/Weekly_template.xlsx"))
						File.Copy("assets/Weekly_template.xlsx", directory_path + "/Weekly_template.xlsx");
					else
						File.Copy(working_path + "/assets/Weekly_template.xlsx", directory_path + "/Weekly_template.xlsx");
				}

				if (!File.Exists(directory_path + "/Daily_template.xlsx"))
				{
					if(File.Exists("assets/Daily_template.xlsx"))
						File.Copy("assets/Daily_template.xlsx", directory_path + "/Daily_template.xlsx");
					else
						File.Copy(working_path + "/assets/Daily_template.xlsx", directory_path + "/Daily_template.xlsx");
				}

			}

			if (cal_type != 11)
			{
                try
                {
					// i = 0 handles the weekly workbook and i = 1 the daily one. Because && binds
					// tighter than ||, a template is copied only when that dated file is missing,
					// so a file from an earlier run on the same day is reused and updated.
					for (int i = 0; i < 2; i++)
					{
						if (i == 0 && !File.Exists(weekly) || i == 1 && !File.Exists(daily))
						{
							if (i == 0)
								File.Copy(directory_path + "/Weekly_template.xlsx", weekly);
							else
								File.Copy(directory_path + "/Daily_template.xlsx", daily);
						}
					}
				}
				catch
                {
					// Any copy failure, such as a locked or missing file, shows this message and
					// returns before any workbook, text or CSV output is written.
					Error_msg("Writing of XLSX file failed. Restart program and try again.\nIt is possible that MS Excel needs closing.");
					return;
				}

				WriteLine(qw.white == 0);
				WriteLine(false);
				// Opens the weekly file when qw.diag_select is 0 and the daily file otherwise;
				// workbook.Save below writes the changes back to the same file.
				var workbook = new XLWorkbook((qw.diag_select == 0 ? weekly : daily));

				var worksheet = workbook.Worksheet("Sheet1");
				// The daily layout sits 19 rows below the weekly one; for example, the lamp value
				// goes to B8 in the weekly workbook and to B27 in the daily one.
				int row_start_wl = qw.diag_select == 0 ? 2 : 21;
				int row_start_wl_proposal = qw.diag_select == 0 ? 3 : 22;
				int row_start_username = qw.diag_select == 0 ? 5 : 24;
				int row_start_linearity = qw.diag_select == 0 ? 7 : 26;
				int row_start_lamp = qw.diag_select == 0 ? 8 : 27;
				int row_start_time = qw.diag_select == 0 ? 9 : 28;

                try
                {
					
					worksheet.Cell("A" + (qw.diag_select == 0 ? 7 : 26)).Value = sqlFormattedDate;

					worksheet.Cell("B" + (qw.diag_select == 0 ? 6 : 25)).Value = xlsx_serial;

					// The proposal cell holds the change from old_align to the new qw.align, while
					// the row_start_wl row holds qw.align itself.
					worksheet.Cell("B" + row_start_wl_proposal).Value = (qw.align - old_align);

					worksheet.Cell("B" + row_start_wl).Value = qw.align.ToString("0.####");
					worksheet.Cell("C" + row_start_wl).Value = qw.pixel_start.ToString("0.####");

					// Without a diag_user, the username cell reads "none".
					if (diag_user != null)
						worksheet.Cell("B" + row_start_username).Value = diag_user.Username;
					else
						worksheet.Cell("B" + row_start_username).Value = "none";

					worksheet.Cell("B" + row_start_linearity).Value = linearity_result;
					worksheet.Cell("B" + row_start_lamp).Value = getCurrentLamp_raw();
					worksheet.Cell("B" + row_start_time).Value = xlsx_duration;
					worksheet.Cell("B" + (qw.diag_select == 0 ? 10 : 29)).Value = xlsx_result;

					worksheet.Cell("B" + (qw.diag_select == 0 ? 9 : 28)).Value = setup_result;
					worksheet.Cell("B" + (qw.diag_select == 0 ? 4 : 23)).Value = qw.start_wl.ToString("0.####");
					worksheet.Cell("C" + (qw.diag_select == 0 ? 4 : 23)).Value = qw.end_wl.ToString("0.####");

					// Day-to-day series: current minus archived reference at [2,0,i] for the
					// active tower, times 1000, giving qw.ncounter values.
					double[] arr_norm = new double[qw.ncounter];
					for (int i = 0; i < qw.ncounter; i++)
						arr_norm[i] = (reference[tower_decider][2,0,i]-reference_archive[tower_decider][2,0,i])*1000.0;
					worksheet.Cell((qw.diag_select == 0 ? "B40" : "E26")).Value = arr_norm;
					// With transpose set to true, ClosedXML lays the array out across a row
					// starting at the target cell.
					worksheet.Cell((qw.diag_select == 0 ? "B40" : "E26")).InsertData(arr_norm, true);
					worksheet.Cell(qw.diag_select == 0 ? "A39" : "D25").Value = "Day to day";

					arr_norm = new double[qw.ncounter];
					for (int i = 0; i < qw.ncounter; i++)
						arr_norm[i] = (reference[tower_decider][2, 0, i] - (qw.diag_select == 0 ? reference_archive_picture4[tower_decider][2, 0, i] : old_white[i])) * 1000.0;

					worksheet.Cell((qw.diag_select == 0 ? "B41" : "E27")).Value = arr_norm;
					worksheet.Cell((qw.diag_select == 0 ? "B41" : "E27")).InsertData(arr_norm, true);

					worksheet.Cell(qw.diag_select == 0 ? "A40" : "D26").Value = "Long term (offset=-2)";

					arr_norm = new double[201];
					for (int i = 0; i < 201; i++)
					{
						// Normalised 201-point slice of tower data [0,0,...] starting at index
						// corrMagic / 3. Each value is divided by the one at corrMagic / 3 + 200,
						// so the last value is 1. For corrMagic 300, the slice covers indices 100
						// to 300.
						arr_norm[i] = (reference[tower_decider][0, 0, ((qw.corrMagic) / 3 + 0 + i)] / reference[tower_decider][0, 0, ((qw.corrMagic) / 3 + 200)]);
					}

					worksheet.Cell((qw.diag_select == 0 ? "F1" : "I1")).Value = arr_norm;
					// With transpose set to false, the slice is written down a column starting at
					// F1 or I1.
					worksheet.Cell((qw.diag_select == 0 ? "F1" : "I1")).InsertData(arr_norm, false);

					// Only when cal_00 is loaded, 201 blanked white values (loop indices 200 to
					// 400, array indices 0 to 200) are taken: from white_00_blanked3[2] for tower
					// 2 and from white_00_blanked1 otherwise.
					if (cal_00 != null)
					{
						NXYSeries wavly = new NXYSeries();
						for (int i = 200; i < 401; i++)
						{
							wavly.Index++;

							if (tower_decider == 2)
							{
								wavly.Index++;
								wavly.YList.Add(white_00_blanked3[2][i - 200]);
							}
							else
								wavly.YList.Add(white_00_blanked1[i - 200]);
						}
						worksheet.Cell(qw.diag_select == 0 ? "F2" : "I2").Value = arr_norm;
						worksheet.Cell(qw.diag_select == 0 ? "F2" : "I2").InsertData(wavly.YList);
					}
						
					// Save writes back to the opened file and fails while that file is open
					// elsewhere; the catch shows a message and logs the exception text.
					workbook.Save();
				}
				catch(Exception ex)
				{
					MessageBox.Show("File is probably still open. Close it first, then save results again.");
					file_log("Writing of excel file failed.\n" +  ex.Message.ToString());
                }
				// Logged whether or not the workbook was saved.
				file_log("Writing excel history file for daily" + (qw.diag_select == 0 ? " or weekly" : ""));
			}


			StreamWriter file_for_weekly;
			// Both text files get the same header block, then one line per point. The wavelength
			// is qw.start + i * qw.step rounded to whole units, and the values are multiplied by
			// 1000; for example, start 1100, step 2 and i 3 give 1106.
			if (cal_type == 11)
			{
				filename = weekly;
				file_for_weekly = new StreamWriter(filename);
				file_for_weekly.WriteLine("1");
				file_for_weekly.WriteLine("2010.1\n" +
							cal_firmware + "\n" +
							cal_software + "\n\n");

				file_for_weekly.WriteLine(
						"\n\n" +
						"Person:            " + xlsx_person + "\n" +
						"Date:    " + sqlFormattedDate + "\n\n" +
						"Software-Version: " + version + "\n\n" +
						"Device-Type: " + instrument_name + "\n" +
						"Serial-number:    " + instrument_serial + "\n\n" +
						"Detector-serial:    " + detector_serial + "\n" +
						"PMT-serial:    	" + pmt_serial + "\n" +
						"PMT:	" + pmt_nr + "\n\n" +
						"Pixel-start:    " + qw.pixel_start + "\n" +
						"Original-start:   " + qw.start + "\n" +
						"Step:-    " + qw.step + "\n\n" +
						"day-to-day-max  " + (qw.d2d.Max() * 1000.0).ToString() + "\n" +
						"day-to-day-mean  " + (qw.d2d.Average() * 1000.0).ToString() + "\n" +
						"abs_mean()  " + qw.abs_mean + "\n" +
						"abs_max()  " + qw.abs_max + "\n\n");

				for (int i = 0; i < qw.ncounter; i++)
				{
					var data_line = (reference[tower_decider][2, 0, i]) * 1000.0;
					var line1 = data_line.ToString("0.####");
					// ToString follows the current culture, so a comma decimal separator is
					// replaced with a dot in this column.
					line1 = line1.Replace(",", ".");
					file_for_weekly.WriteLine(
						(qw.start + i * qw.step).ToString("0") + "            " +
						line1 + "            " +
						((reference_archive[tower_decider][2, 0, i]) * 1000.0).ToString("0.####") + "            " +
						((reference_archive_picture4[tower_decider][2, 0, i]) * 1000.0).ToString("0.####"));
				}



				file_for_weekly.Close();

				// The daily text file has the same header and adds, before the picture4 value, the
				// difference between the current reference and reference_archive_picture4.
				filename = daily;
				file_for_weekly = new StreamWriter(filename);
				file_for_weekly.WriteLine("1");
				file_for_weekly.WriteLine("2010.1\n" +
							cal_firmware + "\n" +
							cal_software + "\n\n");
				file_for_weekly.WriteLine(
						"\n\n" +
						"Person:            " + xlsx_person + "\n" +
						"Date:    " + sqlFormattedDate + "\n\n" +
						"Software-Version: " + version + "\n\n" +
						"Device-Type: " + instrument_name + "\n" +
						"Address:    " + instrument_serial + "\n\n" +
						"Detector-serial:    " + detector_serial + "\n" +
						"PMT-serial:    	" + pmt_serial + "\n" +
						"PMT:	" + pmt_nr + "\n\n" +
						"Pixel-start:    " + qw.pixel_start + "\n" +
						"Original-start:   " + qw.start + "\n" +
						"Step:-    " + qw.step + "\n\n\n");

					for (int i = 0; i < qw.ncounter; i++)
				{
					var lda = ((reference[tower_decider][2, 0, i] - reference_archive_picture4[tower_decider][2, 0, i]) * 1000.0).ToString("0.####");
					lda = lda.Replace(",", ".");
					var data_line = ((reference[tower_decider][2, 0, i]) * 1000.0);
					var line1 = data_line.ToString("0.####");
					line1 = line1.Replace(",", ".");
					file_for_weekly.WriteLine(
						(qw.start + i * qw.step).ToString("0") + "            " +
						line1 + "            " +
						((reference_archive[tower_decider][2, 0, i]) * 1000.0).ToString("0.####") + "            " +
						lda + "            " +
						((reference_archive_picture4[tower_decider][2, 0, i]) * 1000.0).ToString("0.####"));
				}

				file_for_weekly.Close();
			}
			else
            {

				filename = otherfile;
				StreamWriter file_for_daily_results;

				// Recreates Daily_results.csv from scratch: a semicolon-separated key/value header
				// block, a column header line, a "first" row and then one row for each further
				// spectral point.
				if (cal_type == 10)
                {
					file_for_daily_results = new StreamWriter(filename);

					// lmean is the mean spacing of cal_00.X between indices 201 and 402; the
					// header lists 1 to 4 times it. For example, X[201] = 1100 and X[402] = 1500
					// give 2, so the rows show 2, 4, 6 and 8. cal_00.X must hold at least 403
					// entries.
					var lmean = Math.Abs(cal_00.X[402] - cal_00.X[201]) / 200;
					file_for_daily_results.Write("Person:;" + xlsx_person + ";;;;;;pix_start_against;" + qw.corrMagic / 3 + ";;;" + "\n" +
												"Start of analysis:;" + sqlFormattedDate + ";;;;;;Zero-value of current diode lamp;" + getCurrentLamp_raw().ToString() + ";;;;1;+/-1 nm diff:;" + lmean + "\n" +
												"Software-Version:;" + version + ";;;;;;Absorbance repeatability;" + abs_values[1] + ";;;;2;+/-1 nm diff:;" + lmean * 2 + "\n" +
												"Colour-Code:;Green=Pass,Blue=not run,Red=Fail;;;;;;Absorbance maximum difference;" + abs_values[0] + ";;;;3;+/-1 nm diff:;" + lmean * 3 + "\n" +
												"Device-Type:;" + cal_name + ";;;;;;Absorbance mean;" + abs_values[2] + ";;;;4;+/-1 nm diff:;" + lmean * 4 + "\n" +
												"Address:;" + instrument_serial + ";;;;;;Saturation;" + qw.sat_max[0] + " / " + qw.sat_max[1] + " / " + qw.sat_max[2] + " / " + qw.sat_max[3] + ";;;;;;" + "\n" +
												"Serial-number:;" + instrument_serial + ";;;;;;Energy throughput/max;" + qw.throughput_max + "; " + qw.throughput_max_off + ";;;;;;" + "\n" +
												"Firmware:;" + cal_firmware + ";;;;;;Dark mean;" + qw.int_means[0] + ";;;;;;;" + "\n" +
												"TCP settings:;" + tcp_ip + ";" + tcp_ip_port + ";;;;;Day to day max;" + qw.d2d.Max() * 1000.0 + ";;;;;;;" + "\n" +
												"Ayto-scale fac.:;" + auto_scale_factor + ";;;;;;Day to day mean;" + qw.d2d.Average() * 1000.0 + ";;;;;;;" + "\n" +
												"Test result:;" + cal_result + ";;;;;;Day to day std;;;;;;;" + "\n" +
												"Detector-serial:;" + detector_serial + ";;;;;;;;;;;;;" + "\n" +
												"PMT-serial:;" + pmt_serial + ";;;;;;;;;;;;;" + "\n" +
												"PMT:;" + pmt_nr + ";;;;;;;;;;;;" + "\n" +
												"Red corr:;" + qw.corr + ";;;;;;;;;;;;" + "\n" +
												"Align file(0,1):;" + qw.align + ";;;;;;;;;;;;" + "\n" +
												"Pixel-start:;" + qw.pixel_start + ";;;;;;;;;" + "\n" +
												"Original-start:;" + qw.start + ";;;;;;;;;;;;" + "\n" +
												"Step:-;" + qw.step + ";;;;;;;;;;" + "\n" +
												"test(0-3):;" + qw.diag_select2 + ";;;;;;;;;;;;" + "\n" +
												"Abs-Day to day Max::;" + abs_values[3] + ";;;;;;;;;;;;" + "\n" +
												"Abs-Gen Max::;" + abs_values[4] + ";;;;;;;;;;;;" + "\n" +
												"R2 (differences absorbance blanked)::;" + qw.R2 + ";;;;;;;;;;;;" + "\n" +
												"Test Details;" + ";;;;;;;;;;;;" + "\n" +
												"Start:;" + qw.diag3_start + ";;;;;;;;;;;;" + "\n" +
												"Stop:;" + qw.diag3_stop + ";;;;;;;;;;;;" + "\n" +
												"Interval:;" + qw.diag3_increment + ";;;;;;;;;;;;" + "\n" +
												"Extended (+10):;" + qw.diag3_increment2 + ";;;;;;;;;;;;" + "\n" +
												"Backwards:;" + qw.diag3_backwards + ";;;;;;;;;;;;" + "\n" +
												"Skip against:;" + qw.diag3_skip_against + ";;;;;;;;;;;;" + "\n\n");

					// An alignment beyond wl_maximum is set to 0 in qw itself, so the wavelength
					// columns below and any later reader of qw.align see 0.
					if (Math.Abs(qw.align) > wl_maximum)
						qw.align = 0;
					file_for_daily_results.Write(
							"Nr;" +
							"Wavelength;" +
							"CH1 Intensity;" +
							"CH2 Intensity;" +
							"CH3 Intensity;" +
							"CH4 Intensity;;" +

							"Dev CH1;" +
							"Dev CH2;" +
							"Dev CH3;" +
							"Dev CH4;;");

					file_for_daily_results.Write(
							"Dev d2d_absolute_1;" +
							"Dev d2d_absolute_2;" +
							"Dev d2d_absolute_3;" +
							"Dev d2d_absolute_4;" +
							"0;;" +

							"Dev rep_absolute_1;" +
							"Dev rep_absolute_2;" +
							"Dev rep_absolute_3;" +
							"Dev rep_absolute_4;" +
							"0;;\n");

					// The first row's wavelength is start_wl - 0.251 scaled by 1 + align /
					// 2,000,000; for example, align 2 and start_wl 1100 give 1099.749 * 1.000001,
					// printed as 1099.75.
					file_for_daily_results.Write(
							"first;" +
							((start_wl - 0.251) * (1.0 + qw.align / 2000000.0)).ToString("0.###") + ";" +
							(qw.sat_max[0] / 4).ToString("0") + ";" +
							(qw.sat_max[1] / 4).ToString("0") + ";" +
							(qw.sat_max[2] / 4).ToString("0") + ";" +
							(qw.sat_max[3] / 4).ToString("0") + ";;" +

							((white_dark[0][0] - prev_white_dark[0][0]) * 1000.0).ToString("0.###") + ";" +
							((white_dark[1][0] - prev_white_dark[1][0]) * 1000.0).ToString("0.###") + ";" +
							((white_dark[2][0] - prev_white_dark[2][0]) * 1000.0).ToString("0.###") + ";" +
							((white_dark[3][0] - prev_white_dark[3][0]) * 1000.0).ToString("0.###") + ";;");

					file_for_daily_results.Write(
							((reference[0][2, 0, 0] - reference_archive_picture4[0][2, 0, 0]) * 1000.0).ToString("0.###") + ";" +
							((reference[0][2, 0, 1] - reference_archive_picture4[0][2, 0, 1]) * 1000.0).ToString("0.###") + ";" +
							((reference[0][2, 0, 2] - reference_archive_picture4[0][2, 0, 2]) * 1000.0).ToString("0.###") + ";" +
							((reference[0][2, 0, 3] - reference_archive_picture4[0][2, 0, 3]) * 1000.0).ToString("0.###") + ";;" +

							((standards[0][0, "rr"]) * 1000000.0).ToString("0.##") + ";" +
							((standards[1][0, "rr"]) * 1000000.0).ToString("0.##") + ";" +
							((standards[2][0, "rr"]) * 1000000.0).ToString("0.##") + ";" +
							((standards[3][0, "rr"]) * 1000000.0).ToString("0.##") + ";" +
							"0\n");


					// Rows start at i = 1 because each wavelength is the midpoint of points i - 1
					// and i, scaled as above; start_wl 1100, step 2 and i = 1 give (1102 + 1100) /
					// 2 = 1101 before scaling.
					for (int i = 1; i < qw.ncounter; i++)
					{
						var data_line = ((reference[0][2, 0, i]) * 1000.0);
						var line1 = data_line.ToString("0.####");
						line1 = line1.Replace(",", ".");

						file_for_daily_results.Write(
								(i).ToString("0.####") + ";" +
								((start_wl + i * step + (start_wl + (i - 1) * step)) * 0.5 * (1.0 + qw.align / 2000000.0)).ToString("0.#") + ";" +
								(qw.sat_max[0] / 4).ToString("0.#") + ";" +
								(qw.sat_max[1] / 4).ToString("0.#") + ";" +
								(qw.sat_max[2] / 4).ToString("0.#") + ";" +
								(qw.sat_max[3] / 4).ToString("0.#") + ";;" +

								((white_dark[0][i] - prev_white_dark[0][i - 1]) * 1000.0).ToString("0.####") + ";" +
								((white_dark[1][i] - prev_white_dark[1][i - 1]) * 1000.0).ToString("0.####") + ";" +
								((white_dark[2][i] - prev_white_dark[2][i - 1]) * 1000.0).ToString("0.####") + ";" +
								((white_dark[3][i] - prev_white_dark[3][i - 1]) * 1000.0).ToString("0.####") + ";;" +

								((reference[0][2, 0, i] - reference_archive_picture4[0][2, 0, i]) * 1000.0).ToString("0.####") + ";" +
								((reference[1][2, 0, i] - reference_archive_picture4[1][2, 0, i]) * 1000.0).ToString("0.##") + ";" +
								((reference[2][2, 0, i] - reference_archive_picture4[2][2, 0, i]) * 1000.0).ToString("0.####") + ";" +
								((reference[3][2, 0, i] - reference_archive_picture4[3][2, 0, i]) * 1000.0).ToString("0.####") + ";;" +

								((standards[0][i, "rr"]) * 1000000.0).ToString("0.##") + ";" +
								((standards[1][i, "rr"]) * 1000000.0).ToString("0.##") + ";" +
								((standards[2][i, "rr"]) * 1000000.0).ToString("0.##") + ";" +
								((standards[3][i, "rr"]) * 1000000.0).ToString("0.##") + ";;" +
								i.ToString("0.####") + "\n");
					}

					file_for_daily_results.Close();

				}
				else
				{
					// Appends one semicolon-separated summary line per call, so the file builds up
					// a run history. Index ncounter - 1 selects the last spectral point for the
					// difference column.
					file_for_daily_results = File.AppendText(filename);
					var lmean = Math.Abs(cal_00.X[402] - cal_00.X[201]) / 200;

					if (Math.Abs(qw.align) > wl_maximum)
						qw.align = 0;
					file_for_daily_results.Write(
							sqlFormattedDate + ";" +
							test_name + ";;" +
							cal_name + ";;;" +
							xlsx_person + ";;;" +
							instrument_serial + ";;;" +
							cal_firmware + ";;;" +
							cal_result + ";;;" +
							tcp_ip + ";;;" +
							qw.corr + ";;;" +
							qw.align + ";;;" +
							qw.pixel_start + ";;;" +
							qw.start + ";;;" +
							qw.step + ";;;" +
							qw.diag_select2 + ";;;" +
							qw.sat_max[0] + "/ " + qw.sat_max[1] + "/ " + qw.sat_max[2] + "/ " + qw.sat_max[3] + ";;;" +
							qw.int_means[0] + ";;;" +
							qw.d2d.Max() * 1000.0 + ";;;" +
							qw.d2d.Average() * 1000.0 + ";;;" +
							((reference[0][2, 0, qw.ncounter - 1] - reference_archive_picture4[0][2, 0, qw.ncounter - 1]) * 1000.0).ToString("0.###") + ";;;" +
							abs_values[0] + ";;;" +
							qw.throughput_max + ";;;" +
							getCurrentLamp_raw().ToString() + ";;;" +
							qw.qe_ratio + ";;;" +
							abs_mean + ";;;" +
							abs_max + ";;\n");

					file_for_daily_results.Close();
				}

			}
		}
		/// <summary>
		/// Opens the text file that create_diag3 writes, which uses the same
		/// Diagnose_&lt;title&gt;.txt naming.
		/// </summary>
		public void View_last_diagnostics()
        {
			open_file_in_gui(directory_path + "/Diagnose_" + title + ".txt");
		}

		/// <summary>
		/// Reuses a single Diagnostics window and creates it on first use. isPayingAttention is
		/// cleared while File_Open loads and set again afterwards. Setting Topmost to true and
		/// straight back to false brings the window to the front without pinning it on top.
		/// </summary>
		public void open_file_in_gui(string filename)
        {
			if(Diagnostics_window == null)
				Diagnostics_window = new Diagnostics();

			Diagnostics_window.isPayingAttention = false;
			Diagnostics_window.File_Open(filename);
			Diagnostics_window.Activate();
			Diagnostics_window.Show();
			Diagnostics_window.Focus();
			Diagnostics_window.isPayingAttention = true;
			Diagnostics_window.Topmost = true;

			Diagnostics_window.Topmost = false;
		}

		/// <summary>
		/// Writes Diagnose_&lt;title&gt;.txt, replacing any earlier copy, with a header,
		/// comma-separated spectrum lines, and peak and alignment summaries, then calls
		/// create_diag. entry_mode 0 or 2 is passed straight through. Any other mode builds a
		/// timestamped _nogui_ PDF path and calls create_diag only when instrument_serial has
		/// exactly five characters.
		/// </summary>
		public void create_diag3(string title, string[] entries, int entry_mode)
		{
			StreamWriter file;
			string filename;
			string date;

			DateTime date_myDateTime = DateTime.Now;
			String sqlFormattedDate = date_myDateTime.ToString("yyyy-MM-dd HH:mm:ss");
			date = date_myDateTime.ToString("yyyy_MM_dd__HH_mm_ss");
			filename = directory_path + "/Diagnose_" + title + ".txt";

			file = new StreamWriter(filename);
			file.WriteLine("I,N,S,T,R,U,M,E,N,T,    ,A,N,D,\n" +
							"P,H,O,E,N,I,X         ,T,E,C,H,N,O,L,O,G,Y,,,,,,\n" +
							"\n" +
							version + "\n" +
							"Software-Version: " + version + "\n" +
							"End  of  file\n" +
							"Date: " + sqlFormattedDate + "\n" +
							"SPECTROMETER   =lorvaren_nir\n" +
							"Serial Number: " + instrument_serial);

			if (instrument_serial != detector_serial)
				file.WriteLine("Second Serial Number: " + detector_serial);

			file.WriteLine("PMT: " + pmt_nr);

			if (qw.slope_correction > 0.0 && qw.abs_off)
				file.WriteLine(qw.slope_correction);

			if (autoscaled) file.WriteLine("Autoscaled: " + qw.a1200);

			file.WriteLine(qw.start.ToString("0.##") + ",0,0");

			// Each line holds the wavelength, the reference times 1000, qw.d2d times 1000 and
			// absorbance_minakt times 10^6 for the active tower.
			for (int i = 0; i < qw.ncounter; i++)
				file.WriteLine(
				(qw.start + i * qw.step).ToString("0") + "," +
				(reference[tower_decider][2, 0, i]) * 1000.0 + "," +
				(qw.d2d[i]) * 1000.0 + "," +
				(absorbance_minakt[tower_decider, i]) * 1000000.0);

			// The person line is written only while diag_line_count is 0.
			if (diag_line_count == 0) file.WriteLine("\nPerson:            " + xlsx_person + "\n" + "\r");
			double max_abs = 0;
			int max_loc = -1;
			// Finds the largest absolute absorbance in row 0 over [idx_low, idx_high). The strict
			// < keeps the first of equal maxima and never selects zero, so max_loc stays -1 for an
			// empty or all-zero range and the peak block is skipped.
			for (int k = idx_low; k < idx_high; k++)
				if (max_abs < Math.Abs(absorbance[0, k]))
                {
					max_abs = Math.Abs(absorbance[0, k]);
					max_loc = k;
				}
			if (max_loc >= 0)
			{
				// The timestamp uses a 12-hour clock with an AM/PM designator. The peak wavelength
				// is start_wl + max_loc * step; for example, 1100 + 50 * 2 is printed as 1200.000.
				file.WriteLine("\n" +
					"Max_abs_time    =" + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + "\n" +
					"Max_abs_scanNum =-1\n" +
					"Max_abs_wl      =" + (start_wl + max_loc * step).ToString("0.000") + "\n" +
					"Max_abs_value   =" + absorbance[0, max_loc].ToString("0.00000") + "\n" + "\r");
				file.WriteLine("\n;Peak 0 to 1 = " + (qw.tmp_max[0] / qw.tmp_max[1]).ToString("0.0##") + "\r\r\r");
			}


			// Reports the same change from old_align to qw.align that write_xlsx writes into the
			// workbook's proposal cell.
			file.WriteLine("\nWavelength alignment will be " + (qw.align - old_align) + "\n" +
			"Energy throughput/max=" + qw.throughput_max + "; " + qw.throughput_max_off + "\n");

			file.Close();





			if (entry_mode == 0 || entry_mode == 2)
			{
				create_diag(entry_mode);
			}
			else
			{
				if (instrument_serial.Length == 5)
				{
					filename = directory_path + "/Diagnose_" + title + "_nogui_" + date + ".pdf";
					create_diag(entry_mode, filename);
				}

			}
		}

		public bool send_archive()
        {
			if (instrument_serial.Length != 5)
				return true;

			if (diag_line_count > 0)
				return true;

			if (diag_user != null)
				if (!diag_user.array[22])
					return true;
			return true;
        }

        /// <summary>
        /// Copies one stream into another. BeginTransfer can be called directly, with evt null and
        /// no signalling. GetContentsOfStreamAsString instead starts BeginTransfer on a worker
        /// thread and uses evt to learn that the first chunk has been written.
        /// </summary>
        public class FileCopier
		{
			private AutoResetEvent evt = null;
			private Stream outputStream = null;
			private Stream inputStream = null;

			public FileCopier(Stream inputStream, Stream outputStream)
			{
				this.inputStream = inputStream;
				this.outputStream = outputStream;
			}

			/// <summary>
			/// Copies 1024-byte chunks until Read returns 0, signals evt once after the first
			/// written chunk when an event exists, then closes the output stream and then the input
			/// stream.
			/// </summary>
			public void BeginTransfer()
			{
				byte[] buffer = new byte[1024];
				// wrotetofile starts as true when there is no event, so the Set call is never
				// reached.
				bool wrotetofile = evt == null;

				int read = 0;

				while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					outputStream.Write(buffer, 0, read);

					if (!wrotetofile)
					{
						evt.Set();
						wrotetofile = true;
					}
				}

				outputStream.Close();
				inputStream.Close();
			}

			/// <summary>
			/// Creates the event before starting the copy thread so the thread sees it, then blocks
			/// in WaitOne with no timeout until the first chunk has been written.
			/// </summary>
			public string GetContentsOfStreamAsString()
			{
				evt = new AutoResetEvent(false);

				byte[] buffer = new byte[1024];

				new Thread((ThreadStart)this.BeginTransfer).Start();

				evt.WaitOne();

				int i = 0;

				// The auto-reset event is set only once and was consumed above, so these waits
				// time out. i runs from 0 to 11, giving twelve 100 ms waits, about 1.2 s, for the
				// copy to continue before the output is read.
				while (evt.WaitOne(100) == false)
				{
					if (i++ > 10) break;
				}

				// Reads the whole output from position 0 and decodes it as UTF-8; this relies on
				// outputStream supporting Length, Position and Read.
				buffer = new byte[outputStream.Length];
				outputStream.Position = 0;
				outputStream.Read(buffer, 0, (int)outputStream.Length);

				return System.Text.Encoding.UTF8.GetString(buffer);
			}
		}
	}

}
