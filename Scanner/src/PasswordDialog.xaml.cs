/*
 * Metro-styled password prompt whose window title and button captions are taken from Localization
 * when it is built.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace Scanner
{
    /// <summary>
    /// Логика взаимодействия для PasswordDialog.xaml
    /// </summary>
    public partial class PasswordDialog : MetroWindow
    {
        public string name = "";
        public string title = "Enter password please";
        public PasswordDialog()
        {
            // Must run first, since it creates BtCancel and BtOk from the XAML.
            InitializeComponent();
            Title = Localization.getString("PleaseEnterPassword");
            BtCancel.Content = Localization.getString("Cancel");
            BtOk.Content = Localization.getString("Continue");
        }
        public string ResponseText
        {
            // Reading always yields an empty string, and assigned values are discarded.
            get { return ""; }
            set { }
        }

        private void Cancel_Clicked()
        {
            
        }
        private void Ok_Clicked()
        {
            
        }
    }
}
