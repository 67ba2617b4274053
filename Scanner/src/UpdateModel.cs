using MahApps.Metro.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Scanner
{
    /// <summary>
    /// Window of a model update: lists the product configurations as they are fetched from the update location.
    /// One window for the program's life (field um); running is true from the download until OK/Cancel of the list.
    /// </summary>
    public class UpdateModel : MetroWindow
    {
        public bool running;
        bool closing;
        readonly TextBox log = new TextBox { IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        public UpdateModel()
        {
            Title = "BlueScan - " + Localization.getString("ManualModelUpdate");
            Width = 500;
            Height = 300;
            Content = log;
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow != this)
                Application.Current.MainWindow.Closed += (s, e) => { closing = true; Close(); };
        }

        public void Add(string line)
        {
            log.AppendText(line + "\n");
            log.ScrollToEnd();
        }

        public void Clear()
        {
            log.Clear();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!closing) { e.Cancel = true; Hide(); }
            base.OnClosing(e);
        }
    }
}
