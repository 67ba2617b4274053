/*
 * Lets the user edit the stored output formats and then lines up the text-output and print-output
 * selection boxes with the result, and asks for a password before a model update, remembering a
 * correct entry for ten minutes. OnConfOut opens the format editor preloaded with the database
 * formats and the current selection for the clicked button. On confirmation it saves the formats,
 * rebuilds both boxes from one shared list and settles the selection, asking the user when it
 * conflicts. OnConnectWeb checks the LastPW timestamp and, when it is stale, prompts before
 * calling OnUpdateModels.
 */
using System;
using System.Linq;
using System.Windows;
using MahApps.Metro.Controls;
using System.Data.SQLite;
using System.IO;
using System.Windows.Media;
using System.Windows.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Management;
using Scanner.Properties;
using Microsoft.Win32;
using Renci.SshNet;
using Path = System.IO.Path;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using Directory = System.IO.Directory;

namespace Scanner
{
  public partial class MainWindow : MetroWindow
  {
    private async void OnConfOut(Object sender, RoutedEventArgs e)
    {
      CreateOutputFormat cof = new CreateOutputFormat(this.language);
      cof.formats = ReadFromDBOutputFormats();
      // The sender's button name selects which stored format index the editor starts from; any
      // other name leaves readin uncalled.
      if ((sender as System.Windows.Controls.Button).Name == "ConfigureASCIIOutput")
        cof.readin(this.OutFormat);
      else if ((sender as System.Windows.Controls.Button).Name == "ConfigurePrintOutput")
        cof.readin(this.PrintOutFormat);
      cof.WindowTitleBrush = this.Resources["myDefault"] as SolidColorBrush;
      // Nothing is saved or rebuilt when the dialog is cancelled.
      if (cof.ShowDialog() == true)
      {
        Save2DB(cof.formats);
        // One slot more than the format count so index 0 can hold the placeholder; with 3 formats
        // the array has 4 entries and format k sits at index k + 1.
        String?[] attach = new String[cof.formats.Count + 1];
        attach[0] = "(no output)";
        for (Int32 i = 1; i < cof.formats.Count + 1; i++)
        {
          attach[i] = cof.formats.ElementAt(i - 1).Name;
        }
        // Both boxes share the same array, so they always offer identical choices.
        myOutBox.ItemsSource = attach;
        myPrintOutBox.ItemsSource = attach;
        if ((sender as System.Windows.Controls.Button).Name == "ConfigureASCIIOutput")
        {
          // With no format picked in the editor, the box falls back to the placeholder at index 0.
          if (cof.myFormat.SelectedValue == null)
          {    // in this case reset to the standard choice
            myOutBox.SelectedIndex = 0;
          }
          else if (myOutBox.SelectedValue == null)
          {
            myOutBox.SelectedIndex = 0;
          }
          else if (myOutBox.SelectedValue.ToString() == cof.myFormat.SelectedValue.ToString())
          {
            // Same name in box and editor: the selection is restored from the stored OutFormat
            // index.
            myOutBox.SelectedIndex = this.OutFormat;
          }
          else
          {
            MetroDialogSettings mySettings = new MetroDialogSettings()
            {
              AffirmativeButtonText = Localization.getString("Replace"),
              NegativeButtonText = Localization.getString("Keep"),
            };

            // Names differ, so the user chooses between the box's current format and the one
            // picked in the editor.
            MessageDialogResult res = await DialogManager.ShowMessageAsync(this, Localization.getString("Question"), Localization.getString("ReplacePresentOutputFormat") + " '" + myOutBox.SelectedValue?.ToString() + "' " + Localization.getString("withSelectedFormatPreviousDialog") + " '" + cof.myFormat.SelectedValue?.ToString() + "'?", MessageDialogStyle.AffirmativeAndNegative, mySettings);
            if (res == MessageDialogResult.Affirmative)
            {    // in this case we still have to replace the outputformat in the list
              // Selecting by value matches the format name string; choosing Keep leaves the box
              // unchanged.
              myOutBox.SelectedValue = cof.myFormat.SelectedValue;
            }
          }
        }
        else if ((sender as System.Windows.Controls.Button).Name == "ConfigurePrintOutput")
        {
          // Print branch follows the same rules as the text-output branch, using PrintOutFormat.
          if (cof.myFormat.SelectedValue == null)
          {    // in this case reset to the standard choice
            myPrintOutBox.SelectedIndex = 0;
          }
          else if (myPrintOutBox.SelectedValue == null)
          {
            myPrintOutBox.SelectedIndex = 0;
          }
          else if (myPrintOutBox.SelectedValue.ToString() == cof.myFormat.SelectedValue.ToString())
          {
            myPrintOutBox.SelectedIndex = this.PrintOutFormat;
          }
          else
          {
            MetroDialogSettings mySettings = new MetroDialogSettings()
            {
              AffirmativeButtonText = Localization.getString("Replace"),
              NegativeButtonText = Localization.getString("Keep"),
            };

            MessageDialogResult res = await DialogManager.ShowMessageAsync(this, Localization.getString("Question"), Localization.getString("ReplacePresentOutputFormat") + " '" + myPrintOutBox.SelectedValue?.ToString() + "' " + Localization.getString("withSelectedFormatPreviousDialog") + " '" + cof.myFormat.SelectedValue?.ToString() + "'?", MessageDialogStyle.AffirmativeAndNegative, mySettings);
            if (res == MessageDialogResult.Affirmative)
            {    // in this case we still have to replace the outputformat in the list
              myPrintOutBox.SelectedValue = cof.myFormat.SelectedValue;
            }
          }
        }
      }
    }

    private async void OnConnectWeb()
    {
      // ask for password
      if (this.LastPW < DateTime.Now.AddMinutes(-10))
      {
        // Both scan buttons stay disabled while the login dialog is open and are re-enabled on
        // every exit path.
        this.Scan.IsEnabled = false;
        this.FFMScan.IsEnabled = false;
        LoginDialogSettings set = new LoginDialogSettings
        {
          ShouldHideUsername = true,
          EnablePasswordPreview = true,
          AffirmativeButtonText = Localization.getString("Continue")
        };
        LoginDialogData ldd = await DialogManager.ShowLoginAsync(this, Localization.getString("PasswordDialog"), Localization.getString("PasswordPlease"), set);
        // A null result means the dialog was cancelled.
        if (ldd == null)
        {
          this.Scan.IsEnabled = true;
          this.FFMScan.IsEnabled = true;
          return;
        }
        this._pw = ldd.Password;
        // On a mismatch LastPW is not updated, so the next call prompts again.
        if (this._pw != this.password)
        {
          await DialogManager.ShowMessageAsync(this, Localization.getString("Warning"), Localization.getString("WrongPassword"));
          this.Scan.IsEnabled = true;
          this.FFMScan.IsEnabled = true;
          return;
        }
        // Within ten minutes of this time, later calls skip the prompt.
        LastPW = DateTime.Now;
      }
      this.Scan.IsEnabled = true;
      this.FFMScan.IsEnabled = true;

      // Only reached after a password accepted within the last ten minutes.
      OnUpdateModels(-1);
      um.running = true;
    }
  }
}
