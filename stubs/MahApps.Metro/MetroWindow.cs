// Replacement for the MahApps.Metro package (not served here): only the members the program uses.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls.Dialogs")]

namespace MahApps.Metro.Controls
{
    /// <summary>A plain Window with the title-bar settings the program sets.</summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty WindowTitleBrushProperty =
            DependencyProperty.Register(nameof(WindowTitleBrush), typeof(Brush), typeof(MetroWindow));

        public Brush WindowTitleBrush
        {
            get { return (Brush)GetValue(WindowTitleBrushProperty); }
            set { SetValue(WindowTitleBrushProperty, value); }
        }

        bool useNoneWindowStyle;
        public bool UseNoneWindowStyle
        {
            get { return useNoneWindowStyle; }
            set { useNoneWindowStyle = value; WindowStyle = value ? WindowStyle.None : WindowStyle.SingleBorderWindow; }
        }

        public bool IgnoreTaskbarOnMaximize { get; set; }
        public bool ShowMinButton { get; set; } = true;
        public bool ShowMaxRestoreButton { get; set; } = true;

        bool showCloseButton = true;
        public bool ShowCloseButton
        {
            get { return showCloseButton; }
            // Unlike MahApps, false does not hide the close button: NoResize only fixes the size
            // and removes the minimize and maximize buttons.
            set { showCloseButton = value; ResizeMode = value ? ResizeMode.CanResize : ResizeMode.NoResize; }
        }
    }
}
