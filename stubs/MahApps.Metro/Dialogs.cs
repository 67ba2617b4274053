// Replacement for the MahApps.Metro package (not served here): the dialog calls the program makes,
// each shown as a plain modal window that returns what the user chose or typed.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle { Affirmative, AffirmativeAndNegative, AffirmativeAndNegativeAndSingleAuxiliary }
    public enum MessageDialogResult { Canceled = -1, Negative = 0, Affirmative = 1, FirstAuxiliary }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        public string NegativeButtonText { get; set; } = "Cancel";
        public string FirstAuxiliaryButtonText { get; set; } = "Cancel";
    }

    public class LoginDialogSettings : MetroDialogSettings
    {
        public bool ShouldHideUsername { get; set; }
        public bool EnablePasswordPreview { get; set; }
    }

    public class LoginDialogData
    {
        public string Password { get; internal set; }
    }

    public class ProgressDialogController
    {
        readonly Window window;
        readonly ProgressBar bar;

        internal ProgressDialogController(Window window, ProgressBar bar) { this.window = window; this.bar = bar; }

        public double Maximum
        {
            get { return window.Dispatcher.Invoke(() => bar.Maximum); }
            set { window.Dispatcher.Invoke(() => bar.Maximum = value); }
        }

        public void SetProgress(double value) { window.Dispatcher.Invoke(() => bar.Value = value); }

        public Task CloseAsync()
        {
            window.Dispatcher.Invoke(() => window.Close());
            return Task.CompletedTask;
        }
    }

    public static class DialogManager
    {
        static Window Dialog(Window owner, string title, string message, out StackPanel panel)
        {
            panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = message ?? "", TextWrapping = TextWrapping.Wrap, MaxWidth = 600, Margin = new Thickness(0, 0, 0, 10) });
            Window w = new Window { Title = title ?? "", Content = panel, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
            if (owner != null && owner.IsLoaded) w.Owner = owner;
            return w;
        }

        static StackPanel Buttons(StackPanel panel)
        {
            StackPanel b = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            panel.Children.Add(b);
            return b;
        }

        static void AddButton(Window w, StackPanel buttons, string text, Action onClick, bool isDefault = false, bool isCancel = false)
        {
            Button b = new Button { Content = text, MinWidth = 80, Margin = new Thickness(5, 0, 0, 0), IsDefault = isDefault, IsCancel = isCancel };
            b.Click += (s, e) => { onClick(); w.Close(); };
            buttons.Children.Add(b);
        }

        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message, MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            settings = settings ?? new MetroDialogSettings();
            MessageDialogResult result = MessageDialogResult.Canceled;
            StackPanel panel;
            Window w = Dialog(window, title, message, out panel);
            StackPanel buttons = Buttons(panel);
            AddButton(w, buttons, settings.AffirmativeButtonText, () => result = MessageDialogResult.Affirmative, true);
            if (style != MessageDialogStyle.Affirmative)
                AddButton(w, buttons, settings.NegativeButtonText, () => result = MessageDialogResult.Negative, false, true);
            if (style == MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary)
                AddButton(w, buttons, settings.FirstAuxiliaryButtonText, () => result = MessageDialogResult.FirstAuxiliary);
            // ShowDialog blocks until the window closes, so the task comes back already complete,
            // whereas MahApps shows the dialog inside the window and completes the task when the
            // user answers.
            w.ShowDialog();
            if (result == MessageDialogResult.Canceled && style == MessageDialogStyle.Affirmative) result = MessageDialogResult.Affirmative;
            return Task.FromResult(result);
        }

        public static Task<string> ShowInputAsync(this MetroWindow window, string title, string message, MetroDialogSettings settings = null)
        {
            settings = settings ?? new MetroDialogSettings();
            string result = null;
            StackPanel panel;
            Window w = Dialog(window, title, message, out panel);
            TextBox input = new TextBox { MinWidth = 250, Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(input);
            StackPanel buttons = Buttons(panel);
            AddButton(w, buttons, settings.AffirmativeButtonText, () => result = input.Text, true);
            AddButton(w, buttons, settings.NegativeButtonText, () => result = null, false, true);
            input.Focus();
            w.ShowDialog();
            return Task.FromResult(result);
        }

        public static Task<LoginDialogData> ShowLoginAsync(this MetroWindow window, string title, string message, LoginDialogSettings settings = null)
        {
            settings = settings ?? new LoginDialogSettings();
            LoginDialogData result = null;
            StackPanel panel;
            Window w = Dialog(window, title, message, out panel);
            TextBox user = new TextBox { MinWidth = 250, Margin = new Thickness(0, 0, 0, 5) };
            if (!settings.ShouldHideUsername) panel.Children.Add(user);
            PasswordBox hidden = new PasswordBox { MinWidth = 250, Margin = new Thickness(0, 0, 0, 5) };
            TextBox shown = new TextBox { MinWidth = 250, Margin = new Thickness(0, 0, 0, 5), Visibility = Visibility.Collapsed };
            panel.Children.Add(hidden);
            panel.Children.Add(shown);
            if (settings.EnablePasswordPreview)
            {
                CheckBox preview = new CheckBox { Content = "Show", Margin = new Thickness(0, 0, 0, 10) };
                preview.Checked += (s, e) => { shown.Text = hidden.Password; shown.Visibility = Visibility.Visible; hidden.Visibility = Visibility.Collapsed; };
                preview.Unchecked += (s, e) => { hidden.Password = shown.Text; hidden.Visibility = Visibility.Visible; shown.Visibility = Visibility.Collapsed; };
                panel.Children.Add(preview);
            }
            StackPanel buttons = Buttons(panel);
            // Only the password is returned: unlike MahApps, whose LoginDialogData also carries
            // Username, the text typed into the user box is dropped.
            AddButton(w, buttons, settings.AffirmativeButtonText, () => result = new LoginDialogData
            {
                Password = shown.Visibility == Visibility.Visible ? shown.Text : hidden.Password
            }, true);
            AddButton(w, buttons, settings.NegativeButtonText, () => result = null, false, true);
            hidden.Focus();
            w.ShowDialog();
            return Task.FromResult(result);
        }

        /// <summary>
        /// isCancelable and settings are not used, so no cancel button appears, unlike MahApps,
        /// which adds one when isCancelable is true.
        /// </summary>
        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message, bool isCancelable = false, MetroDialogSettings settings = null)
        {
            StackPanel panel;
            Window w = Dialog(window, title, message, out panel);
            ProgressBar bar = new ProgressBar { Height = 20, MinWidth = 250, Maximum = 1 };
            panel.Children.Add(bar);
            w.Show();
            return Task.FromResult(new ProgressDialogController(w, bar));
        }
    }
}
