/*
 * Builds parts of a QuestPDF report: ac.se fills a table with one header row and one "Noise" row
 * whose seven values come from qw.p2pd, and ad.si adds an A4 page that sj lays out. sj sets size,
 * margins, default font size, the content column and a page-number footer. Both cached page and
 * content callbacks are created on first use and reused afterwards.
 */
namespace Scanner
{
	using System;
	using QuestPDF.Helpers;
	using QuestPDF.Fluent;
	using QuestPDF.Infrastructure;
	using System.Data.SQLite;
	using MahApps.Metro.Controls;
	public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
	{

		private sealed partial class ac
		{
			/// <summary>
			/// Each row has 17 cells, matching the 17 columns defined below. Cells fill the grid
			/// left to right, so adding or removing a cell shifts every later cell into the wrong
			/// column.
			/// </summary>
			internal void se(QuestPDF.Fluent.TableDescriptor table)
			{
				// Narrow 10-point spacer columns sit between the label column and the seven
				// 50-point value columns. The total width is 9 × 10 + 40 + 7 × 50 = 480 points,
				// which fits the roughly 510 points left on A4 after the 3 cm of side margins.
				table.ColumnsDefinition(delegate (QuestPDF.Fluent.TableColumnsDefinitionDescriptor columns)
				{
					columns.ConstantColumn(10f);
					columns.ConstantColumn(40f);
					columns.ConstantColumn(10f);
					columns.ConstantColumn(50f);
					columns.ConstantColumn(10f);
					columns.ConstantColumn(50f);
					columns.ConstantColumn(10f);
					columns.ConstantColumn(50f);
					columns.ConstantColumn(10f);
					columns.ConstantColumn(50f);
					columns.ConstantColumn(10f);
					columns.ConstantColumn(50f);
					columns.ConstantColumn(10f);
					columns.ConstantColumn(50f);
					columns.ConstantColumn(10f);
					columns.ConstantColumn(50f);
					columns.ConstantColumn(10f);
				});
				table.Header(delegate (QuestPDF.Fluent.TableCellDescriptor header)
				{
					// Blank spacer cells carry the same top and bottom borders, so the header
					// rules run unbroken across the page.
					header.Cell().BorderBottom(1f).BorderTop(1f).Text("");
					header.Cell().BorderBottom(1f).BorderTop(1f).Text("Region").Bold();
					header.Cell().BorderBottom(1f).BorderTop(1f).Text("");
					// Value headings are right-aligned to line up with the right-aligned numbers
					// beneath them.
					header.Cell().BorderBottom(1f).BorderTop(1f).AlignRight().Text("11-1300").Bold();
					header.Cell().BorderBottom(1f).BorderTop(1f).Text("");
					header.Cell().BorderBottom(1f).BorderTop(1f).AlignRight().Text("13-1500").Bold();
					header.Cell().BorderBottom(1f).BorderTop(1f).Text("");
					header.Cell().BorderBottom(1f).BorderTop(1f).AlignRight().Text("15-1700").Bold();
					header.Cell().BorderBottom(1f).BorderTop(1f).Text("");
					header.Cell().BorderBottom(1f).BorderTop(1f).AlignRight().Text("17-1900").Bold();
					header.Cell().BorderBottom(1f).BorderTop(1f).Text("");
					header.Cell().BorderBottom(1f).BorderTop(1f).AlignRight().Text("19-2100").Bold();
					header.Cell().BorderBottom(1f).BorderTop(1f).Text("");
					header.Cell().BorderBottom(1f).BorderTop(1f).AlignRight().Text("21-2300").Bold();
					header.Cell().BorderBottom(1f).BorderTop(1f).Text("");
					header.Cell().BorderBottom(1f).BorderTop(1f).AlignRight().Text("23-2500").Bold();
					header.Cell().BorderBottom(1f).BorderTop(1f).Text("");
				});
				// Only a bottom border is drawn here, which closes the single data row under the
				// header.
				table.Cell().BorderBottom(1f).Text("");
				table.Cell().BorderBottom(1f).Text("Noise");
				table.Cell().BorderBottom(1f).Text("");
				// Indexes 0 to 6 are read in order, so p2pd must supply at least seven entries. If
				// ToString returns null, the ?? operator prints an empty cell instead.
				table.Cell().BorderBottom(1f).AlignRight().Text((this.qw.p2pd[0].ToString() ?? ""));
				table.Cell().BorderBottom(1f).Text("");
				table.Cell().BorderBottom(1f).AlignRight().Text((this.qw.p2pd[1].ToString() ?? ""));
				table.Cell().BorderBottom(1f).Text("");
				table.Cell().BorderBottom(1f).AlignRight().Text((this.qw.p2pd[2].ToString() ?? ""));
				table.Cell().BorderBottom(1f).Text("");
				table.Cell().BorderBottom(1f).AlignRight().Text((this.qw.p2pd[3].ToString() ?? ""));
				table.Cell().BorderBottom(1f).Text("");
				table.Cell().BorderBottom(1f).AlignRight().Text((this.qw.p2pd[4].ToString() ?? ""));
				table.Cell().BorderBottom(1f).Text("");
				table.Cell().BorderBottom(1f).AlignRight().Text((this.qw.p2pd[5].ToString() ?? ""));
				table.Cell().BorderBottom(1f).Text("");
				table.Cell().BorderBottom(1f).AlignRight().Text((this.qw.p2pd[6].ToString() ?? ""));
				table.Cell().BorderBottom(1f).Text("");
			}
		}

		private sealed partial class ad
		{
			public System.DateTime dt;
			internal void si(QuestPDF.Infrastructure.IDocumentContainer container)
			{
				// The method-group delegate for sj is created once and stored in sh, so later
				// calls pass the same instance.
				container.Page(this.sh ?? (this.sh = this.sj));
			}

			internal void sj(QuestPDF.Fluent.PageDescriptor page)
			{
				page.Size(QuestPDF.Helpers.PageSizes.A4);
				// The left margin is 2 cm and the right margin is 1 cm, so content sits offset to
				// the right on the page.
				page.MarginRight(1f, QuestPDF.Infrastructure.Unit.Centimetre);
				page.MarginLeft(2f, QuestPDF.Infrastructure.Unit.Centimetre);
				page.MarginTop(2f, QuestPDF.Infrastructure.Unit.Centimetre);
				page.MarginBottom(2f, QuestPDF.Infrastructure.Unit.Centimetre);
				page.DefaultTextStyle((QuestPDF.Infrastructure.TextStyle x) => x.FontSize(11f));
				// sg caches the sk delegate in the same way sh caches sj.
				page.Content().Column(this.sg ?? (this.sg = this.sk));
				// The footer renders as, for example, "Page 2 - 5", using the current page number
				// and the total page count.
				page.Footer().AlignCenter().Text(delegate (QuestPDF.Fluent.TextDescriptor x)
				{
					x.Span("Page ");
					x.CurrentPageNumber();
					x.Span(" - ");
					x.TotalPages();
				});
			}
			public System.Action<QuestPDF.Fluent.ColumnDescriptor> sg;
			public System.Action<QuestPDF.Fluent.PageDescriptor> sh;
			/// <summary>
			/// Holds an ac instance alongside the cached page and column delegates.
			/// </summary>
			public MainWindow.ac sf;
		}
	}
}
