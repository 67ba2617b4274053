/*
 * Downloads the program file of a newer version and shows the progress in a small window. The
 * constructor builds the window with the OK button disabled and adds the release notes when
 * Revision.txt exists. The caller sets the version fields and debuglogwrite, then calls Start.
 * Start creates Update\<thatversion> under the program folder and downloads url/<exe name> there
 * asynchronously. Both normal completion and a setup exception end in Finished, which enables OK
 * and reports the result.
 */
using MahApps.Metro.Controls;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace Scanner
{
    /// <summary>
    /// Window of the program update: fetches the program file of the newer version from the update folder
    /// (url) into "Update\<version>" beside the program, with the release notes (Revision.txt) and the progress shown.
    /// </summary>
    public class FileDownloader : MetroWindow
    {
        /// <summary>
        /// debuglogwrite is the log file path; an empty value turns logging off.
        /// </summary>
        public string thisversion = "", thatversion = "", debuglogwrite = "";
        /// <summary>
        /// Finished clears this flag, and the Closing handler checks it before cancelling.
        /// </summary>
        public bool running;
        readonly string url;
        readonly TextBlock info = new TextBlock { Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap };
        readonly ProgressBar bar = new ProgressBar { Height = 20, Margin = new Thickness(10), Maximum = 100 };
        readonly Button close = new Button { Content = "OK", Width = 100, Margin = new Thickness(10), IsEnabled = false };
        WebClient client;

        public FileDownloader(string url)
        {
            this.url = url;
            Title = "BlueScan - Update";
            Width = 600;
            Height = 400;
            StackPanel sp = new StackPanel();
            sp.Children.Add(info);
            sp.Children.Add(bar);
            sp.Children.Add(close);
            // This relative path is resolved against the current directory, not the base directory
            // that Start uses.
            if (File.Exists("Revision.txt"))
                sp.Children.Add(new TextBox { Text = File.ReadAllText("Revision.txt"), IsReadOnly = true, Height = 200, Margin = new Thickness(10), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = sp;
            close.Click += (s, e) => Close();
            // CancelAsync ends the download with Cancelled set, so Finished logs it as
            // "cancelled".
            Closing += (s, e) => { if (running && client != null) client.CancelAsync(); };
        }

        /// <summary>Starts fetching the program file of the new version.</summary>
        public void Start()
        {
            // The file keeps the name of the running executable, giving a target of
            // <base>\Update\<thatversion>\<exe name>.
            string exe = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update", thatversion);
            string target = Path.Combine(folder, exe);
            info.Text = thisversion + " -> " + thatversion + "\n" + url + "/" + exe;
            try
            {
                Directory.CreateDirectory(folder);
                client = new WebClient();
                client.DownloadProgressChanged += (s, e) => bar.Value = e.ProgressPercentage;
                client.DownloadFileCompleted += (s, e) => Finished(e, target);
                // Only the file name is escaped, so a space becomes %20. The url part is used as
                // given.
                client.DownloadFileAsync(new Uri(url + "/" + Uri.EscapeDataString(exe)), target);
            }
            catch (Exception ex)
            {
                // A failure while creating the folder or starting the download is wrapped so that
                // it is shown and logged like a download error.
                Finished(new AsyncCompletedEventArgs(ex, false, null), target);
            }
        }

        void Finished(AsyncCompletedEventArgs e, string target)
        {
            running = false;
            close.IsEnabled = true;
            if (e.Error != null || e.Cancelled)
            {
                info.Text += "\n\n" + Localization.getString("Error") + ": " + (e.Error != null ? e.Error.Message : "cancelled");
                Log(url + ": " + info.Text);
                return;
            }
            // The bar is set to full here, since progress events may never report 100.
            bar.Value = 100;
            info.Text += "\n\n" + Localization.getString("success") + ": " + target;
            Log("update " + thatversion + " -> " + target);
        }

        void Log(string s)
        {
            // Each line gets a yyyyMMdd-HHmmss timestamp. Write failures are swallowed so that
            // logging cannot break the window.
            try { if (debuglogwrite.Length > 0) File.AppendAllText(debuglogwrite, DateTime.Now.ToString("yyyyMMdd-HHmmss") + " FileDownloader: " + s + "\n"); }
            catch (Exception) { }
        }
    }
}
