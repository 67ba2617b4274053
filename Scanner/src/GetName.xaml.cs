using MahApps.Metro.Controls;
using System.Windows;

namespace Scanner
{
    /// <summary>
    /// Asks for the name of a new output format (CreateOutputFormat, save as).
    /// </summary>
    public partial class GetName : MetroWindow
    {
        public GetName()
        {
            InitializeComponent();
            Title = Localization.getString("Name");
            BtnCancel.Content = Localization.getString("Cancel");
            BtnOk.Content = Localization.getString("Continue");
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
