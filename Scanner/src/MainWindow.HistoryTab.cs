using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;



using MahApps.Metro.Controls.Dialogs;





namespace Scanner
{
	public partial class MainWindow
	{
		/// <summary>
		/// Refill the history grid with the stored results of the current product (or its spectra).
		/// Each row holds id, sample name, description, date, then the values of the header columns.
		/// </summary>
		private void updateHistory()
		{
			List<object> hist = new List<object>();
			string[] headers = ReadFromDB(hist, lastModel.Trim(), modelname, 0, lastModel);
			myHistoryData.ItemsSource = null;
			myHistoryData.Columns.Clear();
			myHistoryData.Columns.Add(AddDataGridTextColumn("#", 50, true, "[0]"));
			myHistoryData.Columns.Add(AddDataGridTextColumn(Localization.getString("SampleName"), 150, true, "[1]"));
			myHistoryData.Columns.Add(AddDataGridTextColumn(Localization.getString("Description"), 200, true, "[2]"));
			myHistoryData.Columns.Add(AddDataGridTextColumn("Date", 140, true, "[3]"));
			// header k describes row cell k + 4 (the four cells above come first)
			if (headers != null)
				for (int k = 0; k < headers.Length; k++)
					if (headers[k] != null) myHistoryData.Columns.Add(AddDataGridTextColumn(headers[k], 80, true, "[" + (k + 4).ToString() + "]"));
			myHistoryData.AutoGenerateColumns = false;
			myHistoryData.ItemsSource = hist;
			myHistoryAnnotation.Height = 0;
		}

		/// <summary>
		/// Ask for a search text. Then search for it in the Description field and select matching entries.
		/// </summary>
		async private void OnHSelectDesc(object sender, RoutedEventArgs e)
		{
			// The scan buttons stay disabled while the input dialog is awaited, so every exit path
			// below has to enable them again.
			Scan.IsEnabled = false;
			FFMScan.IsEnabled = false;
			LoginDialogSettings MDS = new LoginDialogSettings();
			MDS.AffirmativeButtonText = Localization.getString("Continue");
			MDS.NegativeButtonText    = Localization.getString("Cancel");
			string suchname = await this.ShowInputAsync("Enter Description", "Get text to search for", MDS);
			// This covers both a cancelled dialog (null) and an empty entry. Either one leaves the
			// current selection untouched.
			if (string.IsNullOrEmpty(suchname))
			{
				Scan.IsEnabled = true;
				FFMScan.IsEnabled = true;
				return;
			}
			int count = 0;
			for (int i = 0; i < myHistoryData.Items.Count; i++)
			{   // search for substring, e.g. List(string) (index 2):
				// Both sides are lowercased, so the match ignores case. Column 2 holds the
				// description.
				if ((myHistoryData.Items[i] as string[])[2].ToLower().Contains(suchname.ToLower()))
				{   // if found mark the item:
					// Matches are added to the existing selection, which is never cleared first.
					myHistoryData.SelectedItems.Add(myHistoryData.Items[i]);
					count++;
				}
			}
			Scan.IsEnabled = true;
			FFMScan.IsEnabled = true;
			// The annotation height is set only when there are 100 entries or fewer, or when the
			// count is a multiple of ten. Otherwise it keeps its previous value.
			if (myHistoryData.Items.Count < 101 || myHistoryData.Items.Count % 10 == 0) myHistoryAnnotation.Height = 20;
			if (count == 0) OnInformation("No matching entries found.");
			else if (count > 0) OnInformation(count + " matching entries found.");
		}



		/// <summary>
		/// Ask for start and end date. Then search for date entries in range and select them.
		/// </summary>
		private void OnHSelectDate(object sender, RoutedEventArgs e)
		{
			Question qdlg = new Question();
			qdlg.LbL1.Content = "Start date"; qdlg.LbL2.Content = "End date";
			qdlg.myTB1.Visibility = Visibility.Hidden; qdlg.myTB2.Visibility = Visibility.Hidden;
			qdlg.myDTP1.Visibility = Visibility.Visible; qdlg.myDTP2.Visibility = Visibility.Visible;
			qdlg.myDTP1.IsClockVisible = false; qdlg.myDTP1.PickerVisibility = default(MahApps.Metro.Controls.TimePartVisibility);
			qdlg.myDTP1.SelectedDateFormat = DatePickerFormat.Short; qdlg.myDTP1.SelectedTimeFormat = MahApps.Metro.Controls.TimePickerFormat.Short;
			qdlg.myDTP2.IsClockVisible = false; qdlg.myDTP2.PickerVisibility = default(MahApps.Metro.Controls.TimePartVisibility);
			qdlg.myDTP2.SelectedDateFormat = DatePickerFormat.Short; qdlg.myDTP2.SelectedTimeFormat = MahApps.Metro.Controls.TimePickerFormat.Short;
			qdlg.myDTP1.IsDropDownOpen = true;
			qdlg.WindowTitleBrush = Resources["myDefault"] as SolidColorBrush;
			int count = 0;
			if (qdlg.ShowDialog() == true)
			{
				DateTime now = DateTime.Now; TimeSpan dateinp, dateinput;
				// Both offsets are measured from midnight of the picked day. The end offset is
				// reduced by one more day, so equal start and end dates leave a difference of one
				// day and pass the check below.
				dateinput = now - qdlg.myDTP1.SelectedDateTime.GetValueOrDefault().Date; /* set time to 00:00 */
				dateinp = DateTime.Now - qdlg.myDTP2.SelectedDateTime.GetValueOrDefault().Date;   /* set time to 00:00 */
				dateinp -= TimeSpan.FromDays(1);//to obtain end date till end of day
				if ((dateinput - dateinp) < TimeSpan.Zero)
				{
					// The message dialog is not awaited, and the handler returns straight away
					// without selecting anything.
					DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), 
						Localization.getString("EndDate") + " '" + qdlg.myDTP2.SelectedDateTime.GetValueOrDefault().Date.ToString() + "' "
						+ Localization.getString("StartDate") + " '" + qdlg.myDTP1.SelectedDateTime.GetValueOrDefault().Date.ToString() + "'." + "\n" + "Please correct your input.", MessageDialogStyle.Affirmative);
					return;
				}
				for (int i = 0; i < myHistoryData.Items.Count; i++)
				{   // search for dates in range, should be something like ("yyyy-MM-dd HH:mm:ss") (index 3)
					// Column 3 must match "yyyy-MM-dd HH:mm:ss" exactly, or ParseExact throws a
					// FormatException. The end bound is midnight after the end day, so that whole
					// day is included. The start bound is strict, so an entry at exactly 00:00:00
					// on the start day is excluded.
					if (DateTime.ParseExact((myHistoryData.Items[i] as string[])[3], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) > qdlg.myDTP1.SelectedDateTime.GetValueOrDefault().Date &&
						DateTime.ParseExact((myHistoryData.Items[i] as string[])[3], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) < qdlg.myDTP2.SelectedDateTime.GetValueOrDefault().Date.AddDays(1))
					{   // if found mark the item:
						myHistoryData.SelectedItems.Add(myHistoryData.Items[i]);
						count++;
					}
				}
			}
			else return;
			if (myHistoryData.Items.Count < 101 || myHistoryData.Items.Count % 10 == 0) myHistoryAnnotation.Height = 20;
			if (count == 0) OnInformation("No matching entries found.");
			else if (count > 0) OnInformation(count + " matching entries found.");
		}



		/// <summary>
		/// Search for todays date and select such entries.
		/// </summary>
		private void OnHSelectToday(object sender, RoutedEventArgs e)
		{
			DateTime today = DateTime.Now;
			int count = 0;
			for (int i = 0; i < myHistoryData.Items.Count; i++)
			{   // search for today entries, e.g. "yyyy-MM-dd" of "yyyy-MM-dd HH:mm:ss" (index 3)
				// This is a plain substring test on the "yyyy-MM-dd" form of the local date, not a
				// parsed comparison.
				if ((myHistoryData.Items[i] as string[])[3].Contains($"{today:yyyy-MM-dd}"))
				{   // if found mark the item:
					myHistoryData.SelectedItems.Add(myHistoryData.Items[i]);
					count++;
				}
			}
			if (myHistoryData.Items.Count < 101 || myHistoryData.Items.Count % 10 == 0) myHistoryAnnotation.Height = 20;
			if (count == 0) OnInformation("No matching entries found.");
			else if (count > 0) OnInformation(count + " matching entries found.");
		}
	}
}
