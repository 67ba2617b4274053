/*
 * Builds a MetroWindow dialog for entering sample details. The constructor localizes the title,
 * the two XAML labels and the buttons, and then one of the two sp overloads reshapes the grid g
 * into a longer form. The first overload appends ten fixed rows, each with a label and a text box.
 * The second appends one row per entry of SampleFields, with a combo box for entries 0 to 9. Both
 * detach the last two children of g and add BtnCancel and BtnOk back below the new rows, and ffm
 * switches to a borderless layout with larger sizes. OnClose copies myTB1 and myTB2 into text1 and
 * text2 and ends the dialog with true; OnCancel ends it with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MahApps.Metro.Controls;


namespace Scanner {
    /// <summary>
    /// Interaction logic for Question.xaml
    /// </summary>
    public partial class Question :MahApps.Metro.Controls.MetroWindow {

        /// <summary>
        /// Display name of the UI language. The constructor and the second sp overload both turn it
        /// into a culture code through the same chain of comparisons.
        /// </summary>
        public string language = "English";
        /// <summary>
        /// Filled from myTB1 and myTB2 by OnClose when the dialog is confirmed; after a cancel they
        /// keep their previous values, empty by default.
        /// </summary>
        public string text1 = "";
        public string text2 = "";

        public string text3 = "";
        public string text4 = "";
        public string text5 = "";
        public string text6 = "";
        public string text7 = "";

        /// <summary>
        /// Input boxes for the added rows. The first sp overload places myTB3 to myTB12 in column 1
        /// of grid rows 3 to 12, and being public they can be read or filled by code holding the
        /// window.
        /// </summary>
        public TextBox myTB3 = new TextBox();
        public TextBox myTB4 = new TextBox();
        public TextBox myTB5 = new TextBox();
        public TextBox myTB6 = new TextBox();
        public TextBox myTB7 = new TextBox();
        public TextBox myTB8 = new TextBox();
        public TextBox myTB9 = new TextBox();
        public TextBox myTB10 = new TextBox();
        public TextBox myTB11 = new TextBox();
        public TextBox myTB12 = new TextBox();

        /// <summary>
        /// Combo boxes for the second sp overload: myCB3 to myCB12 serve SampleFields entries 0 to
        /// 9, one each, in rows 3 to 12.
        /// </summary>
        public ComboBox myCB3 = new ComboBox();
        public ComboBox myCB4 = new ComboBox();
        public ComboBox myCB5 = new ComboBox();
        public ComboBox myCB6 = new ComboBox();
        public ComboBox myCB7 = new ComboBox();
        public ComboBox myCB8 = new ComboBox();
        public ComboBox myCB9 = new ComboBox();
        public ComboBox myCB10 = new ComboBox();
        public ComboBox myCB11 = new ComboBox();
        public ComboBox myCB12 = new ComboBox();


        /// <summary>
        /// InitializeComponent has to run first, because it creates LbL1, LbL2, BtnCancel, BtnOk
        /// and the grid from the XAML that the rest of the class changes.
        /// </summary>
        public Question() {
            InitializeComponent();
            LbL1.Content = Localization.getString("NameOfSerie");
            LbL2.Content = Localization.getString("Description");
            Title = Localization.getString("Question");
            // Maps the display name in language to a culture code and switches Localization to it;
            // a name that matches no branch leaves the current language as it is. string.Equals
            // compares ordinally and case-sensitively, so the names must match exactly, accents
            // included.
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
            // The button captions are looked up after the language switch, so they come from the
            // selected culture's strings.
            BtnCancel.Content = Localization.getString("Cancel");
            BtnOk.Content = Localization.getString("Continue");
        }// Question



        /// <summary>
        /// Turns the dialog into a fixed ten-field form: it grows and positions the window,
        /// optionally applies the ffm layout, relabels the two XAML rows, appends ten
        /// label-and-text-box rows and puts the buttons back into g. Nothing earlier is cleared,
        /// and a second call throws when it adds myTB3 again, since that box already has g as its
        /// parent.
        /// </summary>
        public void sp(bool ffm, bool flag_bss) {            
            Title = "Enter sample details";
            // A fixed 250 units of extra height for the added rows, plus 90 more in ffm mode. The
            // second overload sizes by the number of fields instead.
            Height += 250;
            // Fixed screen position, 60 from the top and 95 from the left, in device-independent
            // units.
            Top = 60;
            Left = 95;
            // ffm selects a borderless window with no title bar buttons, 24-unit fonts, 60-high
            // rows and 350 by 45 boxes. Without it the XAML sizes stay, and the added rows are 50
            // high with 200 by 25 boxes.
            if (ffm) {
                UseNoneWindowStyle = true;
                IgnoreTaskbarOnMaximize = true;
                ShowMinButton = false;
                ShowMaxRestoreButton = false;
                ShowCloseButton = false;
                Height += 90;
                Width += 170;
                // A banner text box added to st above the form. It exists only in ffm mode and is
                // not kept in a field.
                TextBox myTBftm = new TextBox();
                myTBftm.Text = "ENTER SAMPLE DETAILS";
                myTBftm.FontSize = 18; myTBftm.Height = 30; myTBftm.Width = 520;
                st.Children.Add(myTBftm);

                // Resizes the XAML rows and columns for the larger text: column 0 at 150 holds the
                // labels, and column 1 at 370 holds the 350-wide boxes with room for their
                // margins.
                r00.Height = new GridLength(30);
                r0.Height = new GridLength(60);
                r1.Height = new GridLength(60);
                r2.Height = new GridLength(70);
                BtnCancel.Height = 60;
                BtnOk.Height = 60;
                c0.Width = new GridLength(150);
                c1.Width = new GridLength(370);

                // The two XAML rows and the buttons get the same 24-unit font as the rows added
                // below, so the whole form matches.
                LbL1.FontSize = 24;
                LbL2.FontSize = 24;
                myTB1.FontSize = 24;
                myTB2.FontSize = 24;
                BtnCancel.FontSize = 24;
                BtnOk.FontSize = 24;

                myTB1.Height = 45;
                myTB2.Height = 45;
                myTB1.Width = 350;
                myTB2.Width = 350;

                // flag_bss only has an effect inside ffm mode. It gives the banner and both
                // buttons fixed opaque background brushes and white text.
                if (flag_bss) { //BSS colors
                    myTBftm.Background = new SolidColorBrush(Color.FromArgb(255, 0, 40, 104));
                    myTBftm.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                    BtnOk.Background = new SolidColorBrush(Color.FromArgb(255, 0, 40, 104));
                    BtnCancel.Background = new SolidColorBrush(Color.FromArgb(255, 0, 40, 104));
                    BtnOk.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                    BtnCancel.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                }
            }

            // Removes the last two children of g, newest first. With 8 children, i runs 8 then 7,
            // so indexes 7 and 6 go. With fewer than two children RemoveAt throws.
            int pocet = g.Children.Count;
            for (int i = pocet; i > pocet - 2; i--) g.Children.RemoveAt(i - 1);
            // The two XAML rows are reused as Sample ID and Comment. Their boxes, myTB1 and myTB2,
            // are the ones OnClose copies into text1 and text2.
            LbL1.Content = "Sample ID";
            LbL1.FontWeight = FontWeights.Bold;
            LbL2.Content = "Comment";
            LbL2.FontWeight = FontWeights.Bold;

            // Each field row repeats one pattern. A row definition is appended to g, then a bold
            // label goes in column 0 and a text box in column 1, both with the same row index. The
            // indexes run 3 through 12, one per appended definition.
            RowDefinition SerN = new RowDefinition();
            if (ffm) {
                SerN.Height = new GridLength(60);
            } else {
                SerN.Height = new GridLength(50);
            }
            g.RowDefinitions.Add(SerN);

            // Row 3 label, paired with myTB3.
            Label eventN = new Label();
            eventN.Content = "Code";
            eventN.FontWeight = FontWeights.Bold;
            eventN.Margin = new Thickness(5);
            Grid.SetRow(eventN, 3);
            Grid.SetColumn(eventN, 0);
            g.Children.Add(eventN);            

            myTB3.Width = 200;
            myTB3.Height = 25;
            // In ffm mode the label and box of this row switch to the large sizes; the same block
            // appears in every row below.
            if (ffm) {    
                eventN.FontSize = 24;
                myTB3.FontSize = 24;
                myTB3.Width = 350;
                myTB3.Height = 45;
            }
            // Selecting all text on focus lets a typed value replace whatever the box already
            // held. Every added text box uses this handler.
            myTB3.GotFocus += SelectAddress;
            myTB3.Margin = new Thickness(5);
            // Left and top alignment keep the fixed-size box at the top left of its grid cell.
            myTB3.HorizontalAlignment = HorizontalAlignment.Left;
            myTB3.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(myTB3, 3);
            Grid.SetColumn(myTB3, 1);
            g.Children.Add(myTB3);


            RowDefinition medi = new RowDefinition();
            if (ffm) {
                medi.Height = new GridLength(60);
            } else {
                medi.Height = new GridLength(50);
            }
            g.RowDefinitions.Add(medi);

            // Row 4 label, paired with myTB4.
            Label locN = new Label();
            locN.Content = "Bin #";
            locN.FontWeight = FontWeights.Bold;
            locN.Margin = new Thickness(5);
            Grid.SetRow(locN, 4);
            Grid.SetColumn(locN, 0);
            g.Children.Add(locN);            

            myTB4.Width = 200;
            myTB4.Height = 25;
            if (ffm) {
                locN.FontSize = 24;
                myTB4.FontSize = 24;
                myTB4.Width = 350;
                myTB4.Height = 45;
            }
            myTB4.GotFocus += SelectAddress;
            myTB4.Margin = new Thickness(5);
            myTB4.HorizontalAlignment = HorizontalAlignment.Left;
            myTB4.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(myTB4, 4);
            Grid.SetColumn(myTB4, 1);
            g.Children.Add(myTB4);


            RowDefinition userN = new RowDefinition();
            if (ffm) {
                userN.Height = new GridLength(60);
            } else {
                userN.Height = new GridLength(50);
            }
            g.RowDefinitions.Add(userN);

            // notmyTB3 is a Label; it pairs with myTB5 in row 5.
            Label notmyTB3 = new Label();
            notmyTB3.Content = "Car/Truck";
            notmyTB3.FontWeight = FontWeights.Bold;
            notmyTB3.Margin = new Thickness(5);
            Grid.SetRow(notmyTB3, 5);
            Grid.SetColumn(notmyTB3, 0);
            g.Children.Add(notmyTB3);            

            myTB5.Width = 200;
            myTB5.Height = 25;
            if (ffm) {
                notmyTB3.FontSize = 24;
                myTB5.FontSize = 24;
                myTB5.Width = 350;
                myTB5.Height = 45;
            }
            myTB5.GotFocus += SelectAddress;
            myTB5.Margin = new Thickness(5);
            myTB5.HorizontalAlignment = HorizontalAlignment.Left;
            myTB5.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(myTB5, 5);
            Grid.SetColumn(myTB5, 1);
            g.Children.Add(myTB5);


            RowDefinition SubS = new RowDefinition();
            if (ffm) {
                SubS.Height = new GridLength(60);
            } else {
                SubS.Height = new GridLength(50);
            }
            g.RowDefinitions.Add(SubS);

            // notmyTB4 is a Label paired with myTB6 in row 6. The later notmyTB labels follow the
            // same shift: label notmyTBn sits beside myTB(n+2).
            Label notmyTB4 = new Label();
            notmyTB4.Content = "Initials";
            notmyTB4.FontWeight = FontWeights.Bold;
            notmyTB4.Margin = new Thickness(5);
            Grid.SetRow(notmyTB4, 6);
            Grid.SetColumn(notmyTB4, 0);
            g.Children.Add(notmyTB4);            

            myTB6.Width = 200;
            myTB6.Height = 25;
            if (ffm) {
                notmyTB4.FontSize = 24;
                myTB6.FontSize = 24;
                myTB6.Width = 350;
                myTB6.Height = 45;
            }
            myTB6.GotFocus += SelectAddress;
            myTB6.Margin = new Thickness(5);
            myTB6.HorizontalAlignment = HorizontalAlignment.Left;
            myTB6.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(myTB6, 6);
            Grid.SetColumn(myTB6, 1);
            g.Children.Add(myTB6);


            RowDefinition SER = new RowDefinition();
            if (ffm) {
                SER.Height = new GridLength(60);
            } else {
                SER.Height = new GridLength(50);
            }
            g.RowDefinitions.Add(SER);

            // Row 7 label, paired with myTB7.
            Label notmyTB5 = new Label();
            notmyTB5.Content = "Customer";
            notmyTB5.FontWeight = FontWeights.Bold;
            notmyTB5.Margin = new Thickness(5);
            Grid.SetRow(notmyTB5, 7);
            Grid.SetColumn(notmyTB5, 0);
            g.Children.Add(notmyTB5);            

            myTB7.Width = 200;
            myTB7.Height = 25;
            if (ffm) {
                notmyTB5.FontSize = 24;
                myTB7.FontSize = 24;
                myTB7.Width = 350;
                myTB7.Height = 45;
            }
            myTB7.GotFocus += SelectAddress;
            myTB7.Margin = new Thickness(5);
            myTB7.HorizontalAlignment = HorizontalAlignment.Left;
            myTB7.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(myTB7, 7);
            Grid.SetColumn(myTB7, 1);
            g.Children.Add(myTB7);


            RowDefinition tss = new RowDefinition();
            if (ffm) {
                tss.Height = new GridLength(60);
            } else {
                tss.Height = new GridLength(50);
            }
            g.RowDefinitions.Add(tss);

            Label notmyTB6 = new Label();
            notmyTB6.Content = "Customer";
            notmyTB6.FontWeight = FontWeights.Bold;
            notmyTB6.Margin = new Thickness(5);
            Grid.SetRow(notmyTB6, 8);
            Grid.SetColumn(notmyTB6, 0);
            g.Children.Add(notmyTB6);
            
            myTB8.Width = 200;
            myTB8.Height = 25;
            if (ffm) {
                notmyTB6.FontSize = 24;
                myTB8.FontSize = 24;
                myTB8.Width = 350;
                myTB8.Height = 45;
            }
            myTB8.GotFocus += SelectAddress;
            myTB8.Margin = new Thickness(5);
            myTB8.HorizontalAlignment = HorizontalAlignment.Left;
            myTB8.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(myTB8, 8);
            Grid.SetColumn(myTB8, 1);
            g.Children.Add(myTB8);
            

            RowDefinition PlanS = new RowDefinition();
            if (ffm) {
                PlanS.Height = new GridLength(60);
            } else {
                PlanS.Height = new GridLength(50);
            }
            g.RowDefinitions.Add(PlanS);

            // Row 9 label, paired with myTB9.
            Label notmyTB7 = new Label();
            notmyTB7.Content = "Customer";
            notmyTB7.FontWeight = FontWeights.Bold;
            notmyTB7.Margin = new Thickness(5);
            Grid.SetRow(notmyTB7, 9);
            Grid.SetColumn(notmyTB7, 0);
            g.Children.Add(notmyTB7);
            
            myTB9.Width = 200;
            myTB9.Height = 25;
            if (ffm) {
                notmyTB7.FontSize = 24;
                myTB9.FontSize = 24;
                myTB9.Width = 350;
                myTB9.Height = 45;
            }
            myTB9.GotFocus += SelectAddress;
            myTB9.Margin = new Thickness(5);
            myTB9.HorizontalAlignment = HorizontalAlignment.Left;
            myTB9.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(myTB9, 9);
            Grid.SetColumn(myTB9, 1);
            g.Children.Add(myTB9);


            RowDefinition SkipS = new RowDefinition();
            if (ffm) {
                SkipS.Height = new GridLength(60);
            } else {
                SkipS.Height = new GridLength(50);
            }
            g.RowDefinitions.Add(SkipS);

            Label notmyTB8 = new Label();
            notmyTB8.Content = "Customer";
            notmyTB8.FontWeight = FontWeights.Bold;
            notmyTB8.Margin = new Thickness(5);
            Grid.SetRow(notmyTB8, 10);
            Grid.SetColumn(notmyTB8, 0);
            g.Children.Add(notmyTB8);
            
            myTB10.Width = 200;
            myTB10.Height = 25;
            if (ffm) {
                notmyTB8.FontSize = 24;
                myTB10.FontSize = 24;
                myTB10.Width = 350;
                myTB10.Height = 45;
            }
            myTB10.GotFocus += SelectAddress;
            myTB10.Margin = new Thickness(5);
            myTB10.HorizontalAlignment = HorizontalAlignment.Left;
            myTB10.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(myTB10, 10);
            Grid.SetColumn(myTB10, 1);
            g.Children.Add(myTB10);


            RowDefinition RepgapS = new RowDefinition();
            if (ffm) {
                RepgapS.Height = new GridLength(60);
            } else {
                RepgapS.Height = new GridLength(50);
            }
            g.RowDefinitions.Add(RepgapS);

            // Row 11 label, paired with myTB11.
            Label notmyTB9 = new Label();
            notmyTB9.Content = "Customer";
            notmyTB9.FontWeight = FontWeights.Bold;
            notmyTB9.Margin = new Thickness(5);
            Grid.SetRow(notmyTB9, 11);
            Grid.SetColumn(notmyTB9, 0);
            g.Children.Add(notmyTB9);            

            myTB11.Width = 200;
            myTB11.Height = 25;
            if (ffm) {
                notmyTB9.FontSize = 24;
                myTB11.FontSize = 24;
                myTB11.Width = 350;
                myTB11.Height = 45;
            }
            myTB11.GotFocus += SelectAddress;
            myTB11.Margin = new Thickness(5);
            myTB11.HorizontalAlignment = HorizontalAlignment.Left;
            myTB11.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(myTB11, 11);
            Grid.SetColumn(myTB11, 1);
            g.Children.Add(myTB11);

            RowDefinition tour = new RowDefinition();
            if (ffm) {
                tour.Height = new GridLength(60);
            } else {
                tour.Height = new GridLength(50);
            }
            g.RowDefinitions.Add(tour);

            // Last added row, row 12, holding notmyTB10 and myTB12.
            Label notmyTB10 = new Label();
            notmyTB10.Content = "Customer";
            notmyTB10.FontWeight = FontWeights.Bold;
            notmyTB10.Margin = new Thickness(5);
            Grid.SetRow(notmyTB10, 12);
            Grid.SetColumn(notmyTB10, 0);
            g.Children.Add(notmyTB10);            

            myTB12.Width = 200;
            myTB12.Height = 25;
            if (ffm) {
                notmyTB10.FontSize = 24;
                myTB12.FontSize = 24;
                myTB12.Width = 350;
                myTB12.Height = 45;
            }
            myTB12.GotFocus += SelectAddress;
            myTB12.Margin = new Thickness(5);
            myTB12.HorizontalAlignment = HorizontalAlignment.Left;
            myTB12.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(myTB12, 12);
            Grid.SetColumn(myTB12, 1);
            g.Children.Add(myTB12);

            // Children.Add throws for an element that still has a parent, so adding BtnCancel and
            // BtnOk back depends on the removal near the top having taken them out of g.
            Grid.SetRow(BtnCancel, 8);
            Grid.SetColumn(BtnCancel, 0);
            Grid.SetRowSpan(BtnCancel, 2);
            g.Children.Add(BtnCancel);
            Grid.SetRow(BtnOk, 8);
            Grid.SetColumn(BtnOk, 1);
            g.Children.Add(BtnOk);
        }// sp

        /// <summary>
        /// Builds a form whose field labels come from SampleFields. For each entry it inserts a row
        /// and adds a bold label with the entry text, and for entries 0 to 9 a combo box from myCB3
        /// to myCB12. A null array counts as empty, which leaves only the two XAML rows and the
        /// buttons. fix makes every added combo box non-editable.
        /// </summary>
        public void sp(bool ffm, bool flag_bss, string[] SampleFields, bool fix) {
            // The same language mapping as the constructor. It runs again here so the captions and
            // labels set below follow the current value of the public language field.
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
            BtnCancel.Content = Localization.getString("Cancel");
            BtnOk.Content = Localization.getString("Continue");
            // pocet drives the added height, the number of inserted rows and the row the buttons
            // land in.
            int pocet = 0;
            if (SampleFields != null) pocet = SampleFields.Length;            
            Title = "Enter sample details";
            // Example: four fields in ffm mode add 4 * 50 = 200, plus 40 more inside the ffm
            // block. Outside ffm they add 4 * 30 = 120.
            if (ffm) Height += pocet * 50; else Height += pocet * 30;
            Top = 60;
            Left = 95;
            if (ffm) {
                UseNoneWindowStyle = true;
                IgnoreTaskbarOnMaximize = true;
                ShowMinButton = false;
                ShowMaxRestoreButton = false;
                ShowCloseButton = false;
                Height += 40;
                Width += 170;
                TextBox myTBftm = new TextBox();
                // Unlike the first overload, the banner text here comes from Localization.
                myTBftm.Text = Localization.getString("EneterSampleDetails");
                myTBftm.FontSize = 18; myTBftm.Height = 30; myTBftm.Width = 520;
                st.Children.Add(myTBftm);

                r00.Height = new GridLength(30);
                r0.Height = new GridLength(60);
                r1.Height = new GridLength(60);
                r2.Height = new GridLength(70);
                BtnCancel.Height = 60;
                BtnOk.Height = 60;
                c0.Width = new GridLength(150);
                c1.Width = new GridLength(370);

                LbL1.FontSize = 24;
                LbL2.FontSize = 24;
                myTB1.FontSize = 24;
                myTB2.FontSize = 24;
                BtnCancel.FontSize = 24;
                BtnOk.FontSize = 24;

                myTB1.Height = 45;
                myTB2.Height = 45;
                myTB1.Width = 350;
                myTB2.Width = 350;

                if (flag_bss) { //BSS colors
                    myTBftm.Background = new SolidColorBrush(Color.FromArgb(255, 0, 40, 104));
                    myTBftm.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                    BtnOk.Background = new SolidColorBrush(Color.FromArgb(255, 0, 40, 104));
                    BtnCancel.Background = new SolidColorBrush(Color.FromArgb(255, 0, 40, 104));
                    BtnOk.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                    BtnCancel.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                }
            }

            // The same removal as in the first overload: the last two children of g go, and
            // BtnCancel and BtnOk are added back after the field rows exist.
            int pocet2 = g.Children.Count;
            for (int i = pocet2; i > pocet2 - 2; i--) g.Children.RemoveAt(i - 1);
            // The two XAML rows become a sample name and a sample ID, with localized texts.
            LbL1.Content = Localization.getString("SampleName");
            LbL1.FontWeight = FontWeights.Bold;
            LbL2.Content = Localization.getString("SampleID");
            LbL2.FontWeight = FontWeights.Bold;

            // When pocet is 0 the loop body never runs, and only the buttons are placed.
            for (int i = 0; i < pocet; i++) {

                RowDefinition SerN = new RowDefinition();
                if (ffm) SerN.Height = new GridLength(50); else SerN.Height = new GridLength(30);
                // Inserting before the last row definition keeps that final row at the bottom of
                // g. With five definitions, the new row goes to index 4 and the old last row moves
                // to 5.
                g.RowDefinitions.Insert(g.RowDefinitions.Count - 1, SerN);

                Label eventN = new Label();
                // The array entry is used directly as the label content; a null entry gives an
                // empty label.
                eventN.Content = SampleFields[i];
                eventN.FontWeight = FontWeights.Bold;
                eventN.Margin = new Thickness(2);
                // Labels go to row i + 3, so entry 0 sits in row 3 and entry 9 in row 12.
                Grid.SetRow(eventN, i + 3);
                Grid.SetColumn(eventN, 0);
                g.Children.Add(eventN);

                // Each index from 0 to 9 has its own branch, with the same steps on its own pair
                // of controls. An index of 10 or more matches no branch, so that entry gets a
                // label and no input.
                if (i == 0) {
                    myTB3.Width = 200;
                    myTB3.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myTB3.FontSize = 24;
                        myTB3.Width = 350;
                        myTB3.Height = 45;
                    }                    
                    myTB3.Margin = new Thickness(2);
                    myTB3.HorizontalAlignment = HorizontalAlignment.Left;
                    myTB3.VerticalAlignment = VerticalAlignment.Top;

                    myCB3.Width = 200;
                    myCB3.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myCB3.FontSize = 24;
                        myCB3.Width = 350;
                        myCB3.Height = 45;
                    }
                    // IsEditable is first set to true and then cleared when fix is set. With fix
                    // true the box only allows picking an item from its list; with fix false the
                    // user can also type a value that is not listed.
                    myCB3.IsEditable = true;
                    myCB3.Margin = new Thickness(2);
                    myCB3.HorizontalAlignment = HorizontalAlignment.Left;
                    myCB3.VerticalAlignment = VerticalAlignment.Top;
                    if (fix) myCB3.IsEditable = false;

                    // Column 1 of the label's row. This branch computes i + 3, and the later
                    // branches write the number out, with the same values: 4 for i = 1 up to 12
                    // for i = 9.
                    Grid.SetRow(myCB3, i + 3);
                    Grid.SetColumn(myCB3, 1);
                    g.Children.Add(myCB3);
                }

                if (i == 1) {
                    myTB4.Width = 200;
                    myTB4.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myTB4.FontSize = 24;
                        myTB4.Width = 350;
                        myTB4.Height = 45;
                    }               
                    myTB4.Margin = new Thickness(2);
                    myTB4.HorizontalAlignment = HorizontalAlignment.Left;
                    myTB4.VerticalAlignment = VerticalAlignment.Top;

                    myCB4.Width = 200;
                    myCB4.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myCB4.FontSize = 24;
                        myCB4.Width = 350;
                        myCB4.Height = 45;
                    }
                    myCB4.IsEditable = true;
                    myCB4.Margin = new Thickness(2);
                    myCB4.HorizontalAlignment = HorizontalAlignment.Left;
                    myCB4.VerticalAlignment = VerticalAlignment.Top;
                    if (fix) myCB4.IsEditable = false;

                    // Row 4 equals i + 3 for i = 1.
                    Grid.SetRow(myCB4, 4);
                    Grid.SetColumn(myCB4, 1);
                    g.Children.Add(myCB4);
                }

                if (i == 2) {
                    myTB5.Width = 200;
                    myTB5.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myTB5.FontSize = 24;
                        myTB5.Width = 350;
                        myTB5.Height = 45;
                    }
                    myTB5.Margin = new Thickness(2);
                    myTB5.HorizontalAlignment = HorizontalAlignment.Left;
                    myTB5.VerticalAlignment = VerticalAlignment.Top;

                    myCB5.Width = 200;
                    myCB5.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myCB5.FontSize = 24;
                        myCB5.Width = 350;
                        myCB5.Height = 45;
                    }
                    myCB5.IsEditable = true;
                    myCB5.Margin = new Thickness(2);
                    myCB5.HorizontalAlignment = HorizontalAlignment.Left;
                    myCB5.VerticalAlignment = VerticalAlignment.Top;
                    if (fix) myCB5.IsEditable = false;

                    // Row 5 equals i + 3 for i = 2.
                    Grid.SetRow(myCB5, 5);
                    Grid.SetColumn(myCB5, 1);
                    g.Children.Add(myCB5);
                }

                if (i == 3) {
                    myTB6.Width = 200;
                    myTB6.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myTB6.FontSize = 24;
                        myTB6.Width = 350;
                        myTB6.Height = 45;
                    }
                    myTB6.Margin = new Thickness(2);
                    myTB6.HorizontalAlignment = HorizontalAlignment.Left;
                    myTB6.VerticalAlignment = VerticalAlignment.Top;

                    myCB6.Width = 200;
                    myCB6.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myCB6.FontSize = 24;
                        myCB6.Width = 350;
                        myCB6.Height = 45;
                    }
                    myCB6.IsEditable = true;
                    myCB6.Margin = new Thickness(2);
                    myCB6.HorizontalAlignment = HorizontalAlignment.Left;
                    myCB6.VerticalAlignment = VerticalAlignment.Top;
                    if (fix) myCB6.IsEditable = false;

                    Grid.SetRow(myCB6, 6);
                    Grid.SetColumn(myCB6, 1);
                    g.Children.Add(myCB6);
                }

                // i = 4 fills row 7 with myCB7; the branches for 5 to 9 continue the same way up
                // to row 12.
                if (i == 4) {
                    myTB7.Width = 200;
                    myTB7.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myTB7.FontSize = 24;
                        myTB7.Width = 350;
                        myTB7.Height = 45;
                    }
                    myTB7.Margin = new Thickness(2);
                    myTB7.HorizontalAlignment = HorizontalAlignment.Left;
                    myTB7.VerticalAlignment = VerticalAlignment.Top;

                    myCB7.Width = 200;
                    myCB7.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myCB7.FontSize = 24;
                        myCB7.Width = 350;
                        myCB7.Height = 45;
                    }
                    myCB7.IsEditable = true;
                    myCB7.Margin = new Thickness(2);
                    myCB7.HorizontalAlignment = HorizontalAlignment.Left;
                    myCB7.VerticalAlignment = VerticalAlignment.Top;
                    if (fix) myCB7.IsEditable = false;

                    Grid.SetRow(myCB7, 7);
                    Grid.SetColumn(myCB7, 1);
                    g.Children.Add(myCB7);
                }

                if (i == 5) {
                    myTB8.Width = 200;
                    myTB8.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myTB8.FontSize = 24;
                        myTB8.Width = 350;
                        myTB8.Height = 45;
                    }
                    myTB8.Margin = new Thickness(2);
                    myTB8.HorizontalAlignment = HorizontalAlignment.Left;
                    myTB8.VerticalAlignment = VerticalAlignment.Top;

                    myCB8.Width = 200;
                    myCB8.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myCB8.FontSize = 24;
                        myCB8.Width = 350;
                        myCB8.Height = 45;
                    }
                    myCB8.IsEditable = true;
                    myCB8.Margin = new Thickness(2);
                    myCB8.HorizontalAlignment = HorizontalAlignment.Left;
                    myCB8.VerticalAlignment = VerticalAlignment.Top;
                    if (fix) myCB8.IsEditable = false;

                    Grid.SetRow(myCB8, 8);
                    Grid.SetColumn(myCB8, 1);
                    g.Children.Add(myCB8);
                }

                if (i == 6) {
                    myTB9.Width = 200;
                    myTB9.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myTB9.FontSize = 24;
                        myTB9.Width = 350;
                        myTB9.Height = 45;
                    }
                    myTB9.Margin = new Thickness(2);
                    myTB9.HorizontalAlignment = HorizontalAlignment.Left;
                    myTB9.VerticalAlignment = VerticalAlignment.Top;

                    myCB9.Width = 200;
                    myCB9.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myCB9.FontSize = 24;
                        myCB9.Width = 350;
                        myCB9.Height = 45;
                    }
                    myCB9.IsEditable = true;
                    myCB9.Margin = new Thickness(2);
                    myCB9.HorizontalAlignment = HorizontalAlignment.Left;
                    myCB9.VerticalAlignment = VerticalAlignment.Top;
                    if (fix) myCB9.IsEditable = false;

                    Grid.SetRow(myCB9, 9);
                    Grid.SetColumn(myCB9, 1);
                    g.Children.Add(myCB9);
                }

                if (i == 7) {
                    myTB10.Width = 200;
                    myTB10.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myTB10.FontSize = 24;
                        myTB10.Width = 350;
                        myTB10.Height = 45;
                    }
                    myTB10.Margin = new Thickness(2);
                    myTB10.HorizontalAlignment = HorizontalAlignment.Left;
                    myTB10.VerticalAlignment = VerticalAlignment.Top;

                    myCB10.Width = 200;
                    myCB10.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myCB10.FontSize = 24;
                        myCB10.Width = 350;
                        myCB10.Height = 45;
                    }
                    myCB10.IsEditable = true;
                    myCB10.Margin = new Thickness(2);
                    myCB10.HorizontalAlignment = HorizontalAlignment.Left;
                    myCB10.VerticalAlignment = VerticalAlignment.Top;
                    if (fix) myCB10.IsEditable = false;

                    Grid.SetRow(myCB10, 10);
                    Grid.SetColumn(myCB10, 1);
                    g.Children.Add(myCB10);
                }

                if (i == 8) {
                    myTB11.Width = 200;
                    myTB11.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myTB11.FontSize = 24;
                        myTB11.Width = 350;
                        myTB11.Height = 45;
                    }
                    myTB11.Margin = new Thickness(2);
                    myTB11.HorizontalAlignment = HorizontalAlignment.Left;
                    myTB11.VerticalAlignment = VerticalAlignment.Top;

                    myCB11.Width = 200;
                    myCB11.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myCB11.FontSize = 24;
                        myCB11.Width = 350;
                        myCB11.Height = 45;
                    }
                    myCB11.IsEditable = true;
                    myCB11.Margin = new Thickness(2);
                    myCB11.HorizontalAlignment = HorizontalAlignment.Left;
                    myCB11.VerticalAlignment = VerticalAlignment.Top;
                    if (fix) myCB11.IsEditable = false;

                    Grid.SetRow(myCB11, 11);
                    Grid.SetColumn(myCB11, 1);
                    g.Children.Add(myCB11);
                }

                // The last branch, i = 9, puts myCB12 in row 12. It is the highest index that
                // receives an input.
                if (i == 9) {
                    myTB12.Width = 200;
                    myTB12.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myTB12.FontSize = 24;
                        myTB12.Width = 350;
                        myTB12.Height = 45;
                    }
                    myTB12.Margin = new Thickness(2);
                    myTB12.HorizontalAlignment = HorizontalAlignment.Left;
                    myTB12.VerticalAlignment = VerticalAlignment.Top;

                    myCB12.Width = 200;
                    myCB12.Height = 25;
                    if (ffm) {
                        eventN.FontSize = 24;
                        myCB12.FontSize = 24;
                        myCB12.Width = 350;
                        myCB12.Height = 45;
                    }
                    myCB12.IsEditable = true;
                    myCB12.Margin = new Thickness(2);
                    myCB12.HorizontalAlignment = HorizontalAlignment.Left;
                    myCB12.VerticalAlignment = VerticalAlignment.Top;
                    if (fix) myCB12.IsEditable = false;

                    Grid.SetRow(myCB12, 12);
                    Grid.SetColumn(myCB12, 1);
                    g.Children.Add(myCB12);
                }

            }
            
            // The buttons go in the row right after the last field. With four fields, rows 3 to 6
            // hold the fields and both buttons sit in row 7, with BtnCancel spanning two rows.
            Grid.SetRow(BtnCancel, pocet + 3);
            Grid.SetColumn(BtnCancel, 0);
            Grid.SetRowSpan(BtnCancel, 2);
            g.Children.Add(BtnCancel);
            Grid.SetRow(BtnOk, pocet + 3);
            Grid.SetColumn(BtnOk, 1);
            g.Children.Add(BtnOk);
            
        }// sp




        // events     
        private void OnClose(object sender, RoutedEventArgs e) {

            // Only the two XAML text boxes are copied here. Values in the added text boxes and
            // combo boxes stay on their public fields.
            text1 = myTB1.Text;
            text2 = myTB2.Text;

            // Setting DialogResult ends a window opened with ShowDialog and makes ShowDialog
            // return true. On a window opened with Show it throws InvalidOperationException.
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e) {
            // false tells the ShowDialog caller that the entry was cancelled. text1 and text2 are
            // left as they were.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// GotFocus handler for the added text boxes. It selects the whole content so new typing
        /// replaces it.
        /// </summary>
        private void SelectAddress(object sender, RoutedEventArgs e) {
            TextBox tb = (sender as TextBox);
            // The as-cast yields null for a sender that is not a TextBox, which is then ignored.
            if (tb != null) tb.SelectAll();
        }


        /// <summary>
        /// Runs when a date picker's selected value changes. It closes that picker's drop-down, and
        /// when the picker is myDTP1 it opens myDTP2's drop-down so the second date can be chosen
        /// right away.
        /// </summary>
        private void OnSelCha(object sender, RoutedPropertyChangedEventArgs<DateTime?> e) {
            (sender as DateTimePicker).IsDropDownOpen = false;
            // Reference comparison: only the myDTP1 instance itself triggers opening myDTP2, and a
            // change in myDTP2 only closes its own drop-down.
            if ((sender as DateTimePicker) == myDTP1) myDTP2.IsDropDownOpen = true;            
        }


    }// Question
}
