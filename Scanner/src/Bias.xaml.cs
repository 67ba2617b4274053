/*
 * Shows a dialog of labelled text boxes for per-component bias adjustments and returns the edited
 * values in biasadj. The caller fills nameeqa and no, then calls set2 or set once to build the
 * grid. set2 also fills in sn, code and bias_list and looks up each starting value in that list.
 * set shows the values already held in biasadj. Keystrokes are filtered as they are typed.
 * Continue parses every box back into biasadj by the index encoded in its name and closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Scanner {

    public partial class Bias : MahApps.Metro.Controls.MetroWindow {
        public string name = "";
        public string title = "Enter bias adjustments for validation";
        /// <summary>
        /// nameeqa[i] labels the box whose value ends up in biasadj[i]; both arrays have 32 slots,
        /// and no says how many are in use.
        /// </summary>
        public string[] nameeqa = new string[32];
        public float[] biasadj = new float[32];
        public int no = 0;
        /// <summary>
        /// Each entry is read as serial number, code, lowercase component name and value text at
        /// indexes 0 to 3; set2 requires this list to be assigned before it runs.
        /// </summary>
        public List<String[]> bias_list = null;
        public string code = "";
        public string sn = "";

        public Bias() {
            InitializeComponent();
            Title = Localization.getString("biasTitle");
        }
        /// <summary>
        /// Builds the grid with starting values looked up in bias_list for this serial number and
        /// code, and puts both in the window title.
        /// </summary>
        public void set2() {
            Title = Localization.getString("biasTitle") + ": " + sn + " " + code;
            // Items fill ten rows per column pair, so only the first ten iterations add rows; item
            // 13, for example, goes to row 3, label column 2, box column 3.
            for (int i = 0; i < no; i++) {
                if (i < 10) {
                    RowDefinition row = new RowDefinition();
                    row.Height = new GridLength(30);
                    bias_grid.RowDefinitions.Add(row);
                }

                Label label = new Label();
                label.Content = nameeqa[i];
                label.Margin = new Thickness(5, 1, 5, 1);
                if (i < 10) Grid.SetColumn(label, 0);
                else if (i < 20) Grid.SetColumn(label, 2);
                else if (i < 30) Grid.SetColumn(label, 4);
                Grid.SetRow(label, i % 10);
                bias_grid.Children.Add(label);

                TextBox tbLeftButton1 = new TextBox();
                // Starts at zero so a component with no matching entry shows 0; with several
                // matches the last one wins, because the loop does not stop.
                biasadj[i] = 0;
                for (int j = 0; j < bias_list.Count; j++) {
                    // A code of "bc" also accepts entries stored under "rs"; names are compared
                    // after lowercasing nameeqa only, so list entries must already be lowercase.
                    if ((sn == bias_list[j][0]) && ((code == bias_list[j][1]) || ((code == "bc") && ("rs" == bias_list[j][1]))) && (nameeqa[i].ToLower() == bias_list[j][2])) {
                        // Either separator is accepted: "1,5" becomes "1.5" and parses as 1.5
                        // under the invariant culture; text that fails to parse leaves 0.
                        string temp = bias_list[j][3].Replace(",", ".");
                        float.TryParse(temp, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out biasadj[i]);
                    }
                }
                // ToString uses the current culture, so the box may show "1,5"; OnClose accepts
                // either separator when reading it back.
                tbLeftButton1.Text = biasadj[i].ToString() ?? "";
                // OnClose recovers the array index from the digits after this six-character
                // prefix.
                tbLeftButton1.Name = "mybias" + i.ToString();
                tbLeftButton1.GotFocus += GotFocus;
                tbLeftButton1.PreviewTextInput += NumberValidationTextBox;
                tbLeftButton1.Margin = new Thickness(5, 1, 5, 1);
                if (i < 10) Grid.SetColumn(tbLeftButton1, 1);
                else if (i < 20) Grid.SetColumn(tbLeftButton1, 3);
                else if (i < 30) Grid.SetColumn(tbLeftButton1, 5);
                Grid.SetRow(tbLeftButton1, i % 10);
                bias_grid.Children.Add(tbLeftButton1);

                // The window grows 30 pixels per row up to ten rows; with ten or more items Height
                // ends at 120 + 30 * 9 = 390.
                if (i < 10) Height = 120 + 30 * i;
            }
            // Ten or fewer items fit the first column pair; 11 to 20 open the second pair at 400
            // wide, and 21 to 30 open the third at 600.
            if (no < 11) { }
            else if (no < 21) {
                c2.Width = new GridLength(140);
                c3.Width = new GridLength(60);
                Width = 400;
            }
            else if (no < 31) {
                c2.Width = new GridLength(140);
                c3.Width = new GridLength(60);
                c4.Width = new GridLength(140);
                c5.Width = new GridLength(60);
                Width = 600;
            }

            RowDefinition lastrow = new RowDefinition();
            lastrow.Height = new GridLength(50);
            bias_grid.RowDefinitions.Add(lastrow);

            Button proceedbutton = new Button();
            proceedbutton.Content = Localization.getString("Continue");
            // Placed after the item rows, in the 50-pixel row added above, spanning columns 1 to
            // 3.
            Grid.SetRow(proceedbutton, no + 1);
            Grid.SetColumn(proceedbutton, 1);
            Grid.SetColumnSpan(proceedbutton, 3);
            proceedbutton.Margin = new Thickness(5);
            proceedbutton.Height = 40;
            proceedbutton.Width = 130;
            proceedbutton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            proceedbutton.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            proceedbutton.Click += OnClose;
            bias_grid.Children.Add(proceedbutton);

            // Focus starts on Continue, so no box begins in edit mode.
            proceedbutton.Focus();
        }
        /// <summary>
        /// Same layout as set2, but shows the values already in biasadj and keeps the title from
        /// the constructor.
        /// </summary>
        public void set() {
            for (int i = 0; i < no; i++) {
                if (i < 10) {
                    RowDefinition row = new RowDefinition();
                    row.Height = new GridLength(30);
                    bias_grid.RowDefinitions.Add(row);
                }

                Label label = new Label();
                label.Content = nameeqa[i];
                label.Margin = new Thickness(5, 1, 5, 1);
                if (i < 10) Grid.SetColumn(label, 0);
                else if (i < 20) Grid.SetColumn(label, 2);
                else if (i < 30) Grid.SetColumn(label, 4);
                Grid.SetRow(label, i % 10);
                bias_grid.Children.Add(label);

                TextBox tbLeftButton1 = new TextBox();
                tbLeftButton1.Text = biasadj[i].ToString() ?? "";
                tbLeftButton1.Name = "mybias" + i.ToString();
                tbLeftButton1.GotFocus += GotFocus;
                tbLeftButton1.PreviewTextInput += NumberValidationTextBox;
                tbLeftButton1.Margin = new Thickness(5, 1, 5, 1);
                if (i < 10) Grid.SetColumn(tbLeftButton1, 1);
                else if (i < 20) Grid.SetColumn(tbLeftButton1, 3);
                else if (i < 30) Grid.SetColumn(tbLeftButton1, 5);
                Grid.SetRow(tbLeftButton1, i % 10);
                bias_grid.Children.Add(tbLeftButton1);

                if (i < 10) Height = 120 + 30 * i;
            }
            if (no < 11) { }
            else if (no < 21) {
                c2.Width = new GridLength(140);
                c3.Width = new GridLength(60);
                Width = 400;
            }
            else if (no < 31) {
                c2.Width = new GridLength(140);
                c3.Width = new GridLength(60);
                c4.Width = new GridLength(140);
                c5.Width = new GridLength(60);
                Width = 600;
            }

            RowDefinition lastrow = new RowDefinition();
            lastrow.Height = new GridLength(50);
            bias_grid.RowDefinitions.Add(lastrow);

            Button proceedbutton = new Button();
            proceedbutton.Content = Localization.getString("Continue");
            Grid.SetRow(proceedbutton, no + 1);
            Grid.SetColumn(proceedbutton, 1);
            Grid.SetColumnSpan(proceedbutton, 3);
            proceedbutton.Margin = new Thickness(5);
            proceedbutton.Height = 40;
            proceedbutton.Width = 130;
            proceedbutton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            proceedbutton.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            proceedbutton.Click += OnClose;
            bias_grid.Children.Add(proceedbutton);

            proceedbutton.Focus();
        }
        /// <summary>
        /// Writes each box back into biasadj at the index parsed from its name, then accepts the
        /// dialog.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e) {
            UIElementCollection collection = bias_grid.Children;
            for (int i = 0; i < collection.Count; i++) {
                if (collection[i] is TextBox) {
                    int myi = -1;
                    try {
                        // A name shorter than six characters throws in Substring before TryParse
                        // runs, so myi stays -1 and the box is skipped.
                        int.TryParse((collection[i] as TextBox).Name.Substring(6), out myi);
                    }
                    catch { }
                    if (myi > -1) {
                        try {
                            // Commas become dots before parsing, so "0,25" and "0.25" both give
                            // 0.25; a failed parse stores 0.
                            float.TryParse((collection[i] as TextBox).Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out biasadj[myi]);
                        }
                        catch { }
                    }
                }
            }
            DialogResult = true;
            Close();
        }
        private void OnCancel(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// Decides each keystroke by testing the text it would produce, using the decimal separator
        /// of the UI culture.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
            CultureInfo currentCulture = CultureInfo.CurrentCulture;
            CultureInfo currentGUICulture = CultureInfo.CurrentUICulture;
            Regex numbers = null;
            String comma = ".";

            // en-US and any culture not listed use "."; de-DE, nb-NO and fr-FR use ",". ECMAScript
            // mode limits \d to ASCII digits.
            if (currentGUICulture.Name == "en-US") {
                numbers = new Regex(@"^[-+]?\d*(\.?)(\d*)$", RegexOptions.ECMAScript);
            }
            else if (currentGUICulture.Name == "de-DE") {
                numbers = new Regex(@"^[-+]?\d*(,?)(\d*)$", RegexOptions.ECMAScript);
                comma = ",";
            }
            else if (currentGUICulture.Name == "nb-NO") {
                numbers = new Regex(@"^[-+]?\d*(,?)(\d*)$", RegexOptions.ECMAScript);
                comma = ",";
            }
            else if (currentGUICulture.Name == "fr-FR") {
                numbers = new Regex(@"^[-+]?\d*(,?)(\d*)$", RegexOptions.ECMAScript);
                comma = ",";
            }
            else numbers = new Regex(@"^[-+]?\d*(\.?)(\d*)$", RegexOptions.ECMAScript);

            string test = "";
            // A box holding just the default "0" is replaced by the key, a "-" is tried in front
            // of the text, and any other key is appended; for example, "-" on "12" tests "-12".
            if ((sender as TextBox).Text == "0") test = e.Text;
            else if (e.Text == "-") test = e.Text + (sender as TextBox).Text;
            else test = (sender as TextBox).Text + e.Text;

            // A second separator is refused.
            if ((e.Text == comma) && ((sender as TextBox).Text.Contains(comma)))
            {
                e.Handled = true;
            }
            else if (((e.Text == ".") || (e.Text == ",")) && ((sender as TextBox).Text.Contains(comma)))
            {
                e.Handled = true;
            }
            else if (((e.Text == ".") || (e.Text == ",")) && (e.Text != comma))
            {
                MessageBox.Show("Your language settings for the GUI is " + currentGUICulture.Name + ".\nPlease use " + comma + " as decimal separator." + "\n\nOnly numerical input allowed.");
                e.Handled = true;
            }
            else if (!numbers.IsMatch(test))
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Selecting the whole text on focus lets typing overwrite the shown value.
        /// </summary>
        private void GotFocus(object sender, RoutedEventArgs e) {
            TextBox tb = e.OriginalSource as TextBox;
            tb?.SelectAll();
        }
    }
}
