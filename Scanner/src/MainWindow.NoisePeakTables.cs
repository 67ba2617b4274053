/*
 * Two nested classes fill QuestPDF tables for a report. bk reads one spectrum row, scales it by
 * 1e6, subtracts the result of a five-point convolution from the original to leave a residual,
 * blanks the edges and the points around nw1, then prints the RMS of seven 100-point windows. bl
 * prints measured peak positions beside a fixed reference list, with their differences. Both
 * finish with a row of empty top-bordered cells.
 */
using ClosedXML.Excel;
using EasyModbus;
using MahApps.Metro.Controls;
using MQTTnet;
using MQTTnet.Client;
using Newtonsoft.Json;
using NLog;
using QuestPDF.Fluent;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Data.SQLite;
using System.Net.NetworkInformation;
using System.Printing;
using System.ServiceModel.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml.Serialization;

namespace Scanner
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : MetroWindow
	{
		private sealed partial class bk
		{
			/// <summary>
			/// The first label heads the row-label column; the other seven match the seven
			/// 100-point windows in order.
			/// </summary>
			private static readonly string[] RangeHeaders =
			{
				"Range", "11-1300", "13-1500", "15-1700", "17-1900", "19-2100", "21-2300", "23-2500"
			};

			internal void xp(TableDescriptor table)
			{
				table.ColumnsDefinition(columns =>
				{
					for (int column = 0; column < 8; column++)
					{
						columns.ConstantColumn(60f);
					}
				});

				table.Header(header =>
				{
					foreach (string text in RangeHeaders)
					{
						header.Cell().BorderBottom(1f).BorderTop(1f).Padding(2f).PaddingHorizontal(5f).Text(text).Bold();
					}
				});

				var wz = xl.xj.xh.wz;
				var isis = wz.ll_isis[jj];
				int position = wz.ll_pos[jj];
				int count = isis.nw;

				float[] signal = new float[count];
				for (int i = 0; i < count; i++)
				{
					signal[i] = isis.l_spect[position, i] * 1e+06f;
				}

				signal = wz.nmdl.Convolution(signal, "-1,4,0,4,-1", count);

				// Only indices 2 through count-3 get the residual; the two points at each end are
				// zeroed just below.
				for (int i = 2; i < count - 2; i++)
				{
					signal[i] = isis.l_spect[position, i] * 1e+06f - signal[i];
				}

				signal[count - 1] = 0f;
				signal[count - 2] = 0f;
				signal[1] = 0f;
				signal[0] = 0f;

				// With nw1 = 10, the two writes per pass blank indices 7 through 14, which are
				// nw1-3 to nw1+4.
				if (isis.nw1 > 0)
				{
					for (int j = 0; j < 5; j++)
					{
						signal[isis.nw1 - (j - 1)] = 0f;
						signal[isis.nw1 + j] = 0f;
					}
				}

				int start = isis.nw1;
				// Windows start at 0 when sw2 is zero or equals sw.
				if (isis.sw2 == 0f || isis.sw == isis.sw2)
				{
					start = 0;
				}

				table.Cell().Text("");
				for (int range = 0; range < 7; range++)
				{
					float sumOfSquares = 0f;
					// Window range reads start+range*100 to start+range*100+99, so signal must
					// hold at least start+700 points.
					for (int k = 0; k < 100; k++)
					{
						float value = signal[start + k + range * 100];
						sumOfSquares += value * value;
					}
					// RMS with no decimals: a sum of squares of 400 gives sqrt(4), printed as "2".
					table.Cell().Text(Math.Sqrt(sumOfSquares / 100f).ToString("F0") ?? "");
				}

				for (int column = 0; column < 8; column++)
				{
					table.Cell().BorderTop(1f).Text("");
				}
			}
		}

		private sealed class bl
		{
			private static readonly double[] NistPeaks =
			{
				1132.9, 1261.8, 1320.2, 1534.6, 1681.4, 1757.6, 1847.3, 1935.5, 2006.3
			};

			/// <summary>
			/// Needs at least nine values, each matched by index to NistPeaks.
			/// </summary>
			public float[] peakist;

			internal void xq(TableDescriptor table)
			{
				table.ColumnsDefinition(columns =>
				{
					columns.ConstantColumn(70f);
					for (int column = 0; column < 9; column++)
					{
						columns.ConstantColumn(47f);
					}
				});

				table.Header(header =>
				{
					header.Cell().BorderBottom(1f).BorderTop(1f).Padding(2f).PaddingHorizontal(2f).Text("NIST peak").Bold();
					foreach (double peak in NistPeaks)
					{
						header.Cell().BorderBottom(1f).BorderTop(1f).Padding(2f).PaddingHorizontal(2f).Text(peak.ToString()).Bold();
					}
				});

				table.Cell().Text("Ist-Position");
				for (int i = 0; i < 9; i++)
				{
					table.Cell().AlignRight().Text(Math.Round((double)peakist[i], 2).ToString("F2") ?? "");
				}

				table.Cell().Text("Abw.");
				for (int i = 0; i < 9; i++)
				{
					// For example, 1133.05 - 1132.9 prints as "0.15".
					table.Cell().AlignRight().Text(Math.Round(peakist[i] - NistPeaks[i], 2).ToString("F2"));
				}

				for (int column = 0; column < 10; column++)
				{
					table.Cell().BorderTop(1f).Text("");
				}
			}
		}
	}
}
