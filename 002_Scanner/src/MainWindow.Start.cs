using MahApps.Metro.Controls;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            Localization.UpdateLanguage("en-US");
            InitInstrument();
            InitDiagnostics();
        }
    }
}
