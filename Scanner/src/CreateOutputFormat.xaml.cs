/*
 * Lets the user build, edit, save and delete named output formats, each an ordered list of data
 * items plus orientation, file layout, separator and description. The constructor localizes every
 * label and fills a sorted catalogue of items. readin then lists the names from formats and
 * selects one, and MyFormat_SelectionChanged loads that format into the controls and splits the
 * catalogue into used (lb1) and avail (lb2). The add, remove, up and down buttons edit those two
 * lists and rebind them, and Save_Click and Remove_Click change formats in place.
 */
using MahApps.Metro.Controls.Dialogs;
using System.Collections.ObjectModel;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.Printing;

namespace Scanner
{
    /// <summary>
    /// Interaction logic for CreateOutputFormat.xaml
    /// </summary>
    public partial class CreateOutputFormat : MetroWindow
    {
        /// <summary>
        /// Full catalogue of item names, sorted once in the constructor; avail is rebuilt from it
        /// whenever a format is loaded.
        /// </summary>
        public List<string> all = new List<string>();
        /// <summary>
        /// Items offered in lb2. The empty column, line feed and fixed string entries are re-added
        /// after each add and each load, so they can be used any number of times.
        /// </summary>
        public List<string> avail = new List<string>();
        /// <summary>
        /// Ordered items shown in lb1. Joined with ';' this list becomes a format's Sequence, and a
        /// loaded Sequence split on ';' replaces it.
        /// </summary>
        public List<string> used = new List<string>();
        /// <summary>
        /// Formats edited in place by save and remove; readin takes its names from here, and every
        /// lookup matches on Name.
        /// </summary>
        public ObservableCollection<OutputFormat> formats = new ObservableCollection<OutputFormat>();
        /// <summary>
        /// Names bound to the myFormat combo box, rebuilt from formats in readin and Remove_Click
        /// and appended to in Save_Click.
        /// </summary>
        public List<string> formatnames = new List<string>();

        public string language = "English";

        public CreateOutputFormat(string language)
        {
            InitializeComponent();

            // Maps the displayed language name to a culture code before any label is read; a name
            // that matches none of these leaves the current localization unchanged.
            if (language.Equals("Čeština")) Localization.UpdateLanguage("cs-CZ");
            else if (language.Equals("Deutsch")) Localization.UpdateLanguage("de-DE");
            else if (language.Equals("English")) Localization.UpdateLanguage("en-US");
            else if (language.Equals("Français")) Localization.UpdateLanguage("fr-FR");
            else if (language.Equals("Norsk")) Localization.UpdateLanguage("nb-NO");
            else if (language.Equals("Espaniol")) Localization.UpdateLanguage("es-ES");
            else if (language.Equals("汉语")) Localization.UpdateLanguage("zh-HANS");
            else if (language.Equals("Polski")) Localization.UpdateLanguage("pl-PL");
            else if (language.Equals("Português")) Localization.UpdateLanguage("pt-PT");
            else if (language.Equals("Ελληνική")) Localization.UpdateLanguage("el-GR");
            else if (language.Equals("ру́сский")) Localization.UpdateLanguage("ru-RU");
            else if (language.Equals("Türk")) Localization.UpdateLanguage("tr-TR");
            else if (language.Equals("한국어")) Localization.UpdateLanguage("ko-KR");
            else if (language.Equals("日本語")) Localization.UpdateLanguage("ja");
            else if (language.Equals("украї́нська")) Localization.UpdateLanguage("uk-UA");
            else if (language.Equals("O'zbek")) Localization.UpdateLanguage("uz-Latn");
            else if (language.Equals("عربي")) Localization.UpdateLanguage("ar");

            Title = Localization.getString("CreateOutputFormat");
            Format.Content = Localization.getString("Format") + ":";
            Desc.Content = Localization.getString("Description") + ":";
            save.Content = Localization.getString("save");
            saveas.Content = Localization.getString("saveas");
            remove.Content = Localization.getString("remove");
            lbl1.Content = Localization.getString("useditems");
            lbl2.Content = Localization.getString("availableitems");
            innn.Content = Localization.getString("Add");
            allin.Content = Localization.getString("Addall");
            oout.Content = Localization.getString("remove");
            allout.Content = Localization.getString("allout");
            Close.Content = Localization.getString("Close");
            up.Content = Localization.getString("up");
            down.Content = Localization.getString("down");
            hori.Content = Localization.getString("hori");
            hori2.Content = "... " + Localization.getString("hori2");
            verti.Content = Localization.getString("verti");
            verti2.Content = "... " + Localization.getString("verti2");
            Separator.Content = Localization.getString("Separator");
            onefile.Content = Localization.getString("onefile");
            ownfile.Content = Localization.getString("ownfile");

            all.Add("Sample - Sample name");
            all.Add("Sample - Sample description");
            all.Add("Product - Product name");
            all.Add("Product - Product code");
            all.Add("Product - Model file name");
            all.Add("User defined field 1");
            all.Add("User defined field 2");
            all.Add("User defined field 3");
            all.Add("User defined field 4");
            all.Add("User defined field 5");
            all.Add("Scan - Date");
            all.Add("Scan - Time");
            all.Add("Scan - Date Time");
            all.Add("Prediction - Constituent 1..n");
            all.Add("Prediction - gH 1..n");
            all.Add("Prediction - nH 1..n");
            all.Add("Prediction - Constituent, gH, nH 1..n");
            all.Add("PCA - gH");
            all.Add("PCA - nH");
            all.Add("Printing - Line feed");
            all.Add("Printing - Page feed");
            all.Add("Printing - Empty column");
            all.Add("Printing - Fixed string");

            // Sorting here fixes the order avail starts from, since avail is filled by walking
            // this list in order.
            all.Sort();
        }

        /// <summary>
        /// Rebuilds the name list from formats and picks the starting selection. preformat is
        /// 1-based: 2 selects the name of formats[1], while 0 or less selects the first combo
        /// entry. The handler is called directly with null arguments, which it never reads, so the
        /// controls are filled from the chosen format.
        /// </summary>
        public void readin(int preformat)
        {
            formatnames.Clear();
            for (int i = 0; i < formats.Count; i++) formatnames.Add(formats.ElementAt(i).Name);
            // ItemsSource is cleared before reassigning because formatnames is a plain List with
            // no change notification, and assigning the same instance again would not refresh the
            // combo box.
            myFormat.ItemsSource = null;
            myFormat.ItemsSource = formatnames;

            if (preformat > 0)
            {
                myFormat.SelectedValue = formats.ElementAt(preformat-1).Name;
                MyFormat_SelectionChanged(null, null);
            }
            else myFormat.SelectedIndex = 0;
        }

        /// <summary>
        /// Moves each selected item of lb1 one place up in used, then rebinds and restores the
        /// selection. The loop starts at index 1, so the top item never moves. Example: used
        /// [A,B,C] with B selected at i=1 inserts B at 0, giving [B,A,B,C], then removes the old
        /// copy now at index 2, leaving [B,A,C].
        /// </summary>
        private void Up_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first because rebinding lb1 below clears it.
            var selected2 = lb1.SelectedItems.Cast<string>().ToList();
            for (int i = 1; i < lb1.Items.Count; i++)
            {
                string item = (string)lb1.Items[i];
                if (lb1.SelectedItems.Contains(item))
                {
                    used.Insert(i - 1, item);
                    used.RemoveAt(i + 1);
                }
            }

            lb1.ItemsSource = null;
            lb1.ItemsSource = used;

            for (int i = 0; i < lb1.Items.Count; i++)
            {
                string item = (string)lb1.Items[i];
                if (selected2.Contains(item))
                {
                    lb1.SelectedItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Works like Up_Click but from the bottom: for the item at i-1 it inserts a copy two
        /// places later and removes the original. Example: [A,B,C] with B selected, i=2 inserts B
        /// at 3, giving [A,B,C,B], then removes index 1, leaving [A,C,B]. The last item is never
        /// read as i-1, so it cannot move down.
        /// </summary>
        private void Down_Click(object sender, RoutedEventArgs e)
        {
            var selected2 = lb1.SelectedItems.Cast<string>().ToList();
            for (int i = lb1.Items.Count-1; i > 0; i--)
            {
                string item = (string)lb1.Items[i-1];
                if (lb1.SelectedItems.Contains(item))
                {
                    used.Insert(i + 1, item);
                    used.RemoveAt(i - 1);
                }
            }

            lb1.ItemsSource = null;
            lb1.ItemsSource = used;

            for (int i = 1; i < lb1.Items.Count; i++)
            {
                string item = (string)lb1.Items[i];
                if (selected2.Contains(item))
                {
                    lb1.SelectedItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Moves the selected lb2 items to the end of used; the allin button selects everything
        /// first. A fixed string asks for its text and is stored as the name, ': ' and that text,
        /// so each copy carries its own string. Any exception ends the move without a message.
        /// </summary>
        private async void In_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as Button).Name=="allin") lb2.SelectAll();
                // Items are appended in reverse selection order, the last selected first.
                for (int i = lb2.SelectedItems.Count; i > 0; i--)
                {
                    string item = (string)lb2.SelectedItems[i - 1];
                    if (item.StartsWith("Printing - Fixed string"))
                    {
                        string inn = await DialogManager.ShowInputAsync(this, Localization.getString("EnterFixedString"), Localization.getString("String") + ":");
                        used.Add(item+": "+inn);
                    }
                    else used.Add(item);
                    avail.Remove(item);
                }

                lb1.ItemsSource = null;
                lb1.ItemsSource = used;

                // Repeatable printing entries are put back after removal so they stay on offer.
                if (!avail.Contains("Printing - Empty column")) avail.Add("Printing - Empty column");
                if (!avail.Contains("Printing - Line feed")) avail.Add("Printing - Line feed");
                if (!avail.Contains("Printing - Fixed string")) avail.Add("Printing - Fixed string");
                avail.Sort();

                lb2.ItemsSource = null;
                lb2.ItemsSource = avail;
            }
            catch (Exception ee) { ee.GetBaseException(); }
        }

        /// <summary>
        /// Removes the selected items from used; the allout button selects all first. Catalogue
        /// items go back to avail. The repeatable printing entries, including fixed strings with
        /// their text, are dropped because avail already keeps one of each.
        /// </summary>
        private void Out_Click(object sender, RoutedEventArgs e)
        {
            try
            { 
            if ((sender as Button).Name == "allout") lb1.SelectAll();
                for (int i = lb1.SelectedItems.Count; i > 0; i--)
                {
                    string item = (string)lb1.SelectedItems[i - 1];
                    if (item!= "Printing - Empty column" && item!= "Printing - Line feed" && !item.StartsWith("Printing - Fixed string")) avail.Add(item);
                    used.Remove(item);
                }

                lb1.ItemsSource = null;
                lb1.ItemsSource = used;
                lb2.ItemsSource = null;
                avail.Sort();
                lb2.ItemsSource = avail;
            }
            catch (Exception ee) { ee.GetBaseException(); }
        }

        /// <summary>
        /// saveas stores the controls as a new format under a name taken from GetName, prefilled
        /// with the current name plus ' (new)', and refuses a name already in formats. The other
        /// button writes the controls into every format whose Name equals the selected name.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button).Name == "saveas")
            {
                GetName a = new GetName();
                a.name.Text = myFormat.SelectedValue?.ToString() + " (new)";
                if (a.ShowDialog() == true)
                {
                    bool test=false;
                    for (int i = 0; i < formats.Count; i++)
                    {
                        if (a.name.Text == formats.ElementAt(i).Name)
                        {
                            test = true;
                        }
                    }
                    if (test)
                    {
                        DialogManager.ShowMessageAsync(this, Localization.getString("Error"), Localization.getString("Name") + " '" + a.name.Text + "' " + Localization.getString("AlreadyExistsForAnotherOutputFormat"));
                    }
                    else
                    {
                        OutputFormat o = new OutputFormat();
                        o.Name = a.name.Text;
                        o.Description = myDesc.Text;
                        // Orientation codes: hori 0, verti 1, verti2 2, hori2 10. If no radio
                        // button is checked, Orientation is left unset.
                        if (hori.IsChecked == true)
                        {
                            o.Orientation = 0;
                        }
                        else if (verti.IsChecked == true)
                        {
                            o.Orientation = 1;
                        }
                        else if (verti2.IsChecked == true)
                        {
                            o.Orientation = 2;
                        } else if (hori2.IsChecked == true)
                        {
                            o.Orientation = 10;
                        }
                        // Fileformat is 0 for onefile and 1 otherwise.
                        if (onefile.IsChecked == true) o.Fileformat = 0; else o.Fileformat = 1;
                        o.Separator = mySeparator.Text;
                        // The item order is flattened to one string joined by ';', and
                        // MyFormat_SelectionChanged splits it back on the same character.
                        o.Sequence = String.Join(";", used);
                        formats.Add(o);
                        formatnames.Add(o.Name);
                        // Names are sorted after the append, so the combo order can differ from
                        // the order in formats.
                        formatnames.Sort();


                        myFormat.ItemsSource = null;
                        myFormat.ItemsSource = formatnames;
                        myFormat.SelectedValue = o.Name;
                    }
                }
            }
            else
            {
                for (int i = 0; i < formats.Count; i++)
                {
                        if (myFormat.SelectedValue.ToString() == formats.ElementAt(i).Name)
                        {
                            formats.ElementAt(i).Description = myDesc.Text;
                            if (hori.IsChecked == true)
                            {
                                formats.ElementAt(i).Orientation = 0;
                            }
                            else if (verti.IsChecked == true)
                            {
                                formats.ElementAt(i).Orientation = 1;
                            }
                            else if (verti2.IsChecked == true)
                            {
                                formats.ElementAt(i).Orientation = 2;
                            }
                            else if (hori2.IsChecked == true)
                            {
                                formats.ElementAt(i).Orientation = 10;
                            }
                            if (onefile.IsChecked == true) formats.ElementAt(i).Fileformat = 0; else formats.ElementAt(i).Fileformat = 1;
                            formats.ElementAt(i).Separator = mySeparator.Text;
                            formats.ElementAt(i).Sequence = String.Join(";", used);
                        }
                }
            }
        }

        /// <summary>
        /// Deletes the format whose Name matches the selection, rebuilds the sorted name list and
        /// selects the first remaining entry; with none left, nothing is selected.
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < formats.Count; i++)
            {
                if (myFormat.SelectedValue.ToString() == formats.ElementAt(i).Name)
                {
                    formats.RemoveAt(i);
                }
            }

            formatnames.Clear();
            for (int i = 0; i < formats.Count; i++) formatnames.Add(formats.ElementAt(i).Name);
            formatnames.Sort();

            myFormat.ItemsSource = null;
            myFormat.ItemsSource = formatnames;
            if (myFormat.Items.Count > 0) myFormat.SelectedIndex = 0;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult makes ShowDialog return true to the code that opened this
            // window.
            this.DialogResult = true;
            base.Close();
        }

        /// <summary>
        /// Loads the selected format into the controls and splits the catalogue between used and
        /// avail. It returns early while nothing is selected, as happens when ItemsSource is reset.
        /// </summary>
        private void MyFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (myFormat.SelectedValue == null) return;
            for (int i = 0; i < formats.Count; i++)
            {
                if (myFormat.SelectedValue.ToString() == formats.ElementAt(i).Name)
                {
                    OutputFormat form = formats.ElementAt(i);
                    myDesc.Text = form.Description;
                    if (form.Orientation == 0)
                    {
                        hori.IsChecked = true;
                    }
                    else if (form.Orientation == 1)
                    {
                        verti.IsChecked = true;
                    }
                    else if (form.Orientation == 2)
                    {
                        verti2.IsChecked = true;
                    }
                    else if (form.Orientation == 10)
                    {
                        hori2.IsChecked = true;
                    }
                    else
                    {
                        // Any other orientation code is shown as hori, so saving again turns it
                        // into 0.
                        hori.IsChecked = true;
                    }
                    if (form.Fileformat == 0) onefile.IsChecked=true; else ownfile.IsChecked=true;
                    mySeparator.Text = form.Separator;
                    // used becomes a new list here, which is why lb1 is rebound just below.
                    used = form.Sequence.Split(';').ToList();
                    lb1.ItemsSource = null;
                    lb1.ItemsSource = used;
                }
            }

            // avail is rebuilt from the catalogue, skipping anything in used. Fixed string entries
            // in used carry their text and never match, so the plain entry stays available.
            avail.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                if (!used.Contains(all.ElementAt(i))) avail.Add(all.ElementAt(i));
            }
            if (!avail.Contains("Printing - Empty column")) avail.Add("Printing - Empty column");
            if (!avail.Contains("Printing - Line feed")) avail.Add("Printing - Line feed");
            if (!avail.Contains("Printing - Fixed string")) avail.Add("Printing - Fixed string");
            avail.Sort();
            lb2.ItemsSource = null;
            lb2.ItemsSource = avail;
        }
    }
}
