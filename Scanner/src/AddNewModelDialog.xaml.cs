/*
 * Lets the user view and edit one product's settings in a modal window. The caller sets the public
 * fields, calls readin to copy them into the controls and then shows the dialog. OnOk checks that
 * a name and a code were entered and, for a new product, that neither is already taken. It then
 * copies the controls back into the same fields and sets DialogResult. A number box whose text
 * does not parse leaves its field at the value it had before.
 */
using MahApps.Metro.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace Scanner
{
    /// <summary>
    /// Shows the settings of one product (model file, constituents, sample naming) for a new or imported product.
    /// The caller sets the fields, calls readin() and reads the fields back after OK.
    /// </summary>
    public partial class AddNewModelDialog : MetroWindow
    {
        public bool Peter = false;
        /// <summary>
        /// Holds the codes that are already taken. Like usedNames, it is checked only when
        /// changeMode is false.
        /// </summary>
        public List<string> usedPC = new List<string>();
        public List<string> usedNames = new List<string>();
        /// <summary>
        /// ISImode and PRDmode choose the file filter in OnBrowse. ISImode wins if both are set.
        /// </summary>
        public bool ISImode = false;
        public bool PRDmode = false;
        public bool changeMode = false;

        public string name = "", code = "", group = "", filename = "", pathname = "", stdname = "";
        public bool cc = false, IntSc = false, RMS = false, PSO = false, PSSN = false;
        public List<Const> constituents = new List<Const>();
        public int Force = 0, rs, ss, PSOKind = 0, PSSNKind = 0, PSSNInc = 0;
        public float limit = 0;
        public string PSOText = "", PSOText2 = "", PSOFolder = "", PSSNText = "", lastsamplename = "";
        public DateTime Created = DateTime.Now;

        public AddNewModelDialog(string language, int Mode, string sn, bool twm, bool scm, int rs, int ss, string text, bool StandAlone)
        {
            InitializeComponent();
            this.rs = rs;
            this.ss = ss;
            Title = Localization.getString("Product") + " " + text;
            BtnCancel.Content = Localization.getString("Cancel");
            BtnOk.Content = Localization.getString("save");
        }

        /// <summary>Fills the controls from the fields.</summary>
        public void readin()
        {
            myName.Text = name; myCode.Text = code; GroupCBox.Text = group; mySTD.Text = stdname;
            // With pathname "C:\m" and filename "a.models" the box shows "C:\m\a.models". An empty
            // pathname shows the bare filename.
            myFile.Text = pathname.Length > 0 ? System.IO.Path.Combine(pathname, filename) : filename;
            myCC.IsChecked = cc; myIntSc.IsChecked = IntSc; myRMS.IsChecked = RMS;
            // The limit is written with invariant culture so that OnOk can parse it back the same
            // way. The integer boxes use the current culture.
            myLimit.Text = limit.ToString(CultureInfo.InvariantCulture); myForce.Text = Force.ToString(); myRS.Text = rs.ToString(); mySS.Text = ss.ToString();
            // An inactive option shows kind 0. OnOk then reads back 0, so PSO stays false even if
            // PSOKind held another value: with PSO false and PSOKind 2, both end as false and 0.
            myPSOKind.Text = (PSO ? PSOKind : 0).ToString(); myPSOText.Text = PSOText; myPSOText2.Text = PSOText2; myPSOFolder.Text = PSOFolder;
            myPSSNKind.Text = (PSSN ? PSSNKind : 0).ToString(); myPSSNText.Text = PSSNText; myPSSNInc.Text = PSSNInc.ToString(); myLastSample.Text = lastsamplename;
            // The grid is given the caller's list itself, and OnOk does not read the constituents
            // back.
            myConstituents.ItemsSource = constituents;
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (ISImode) dlg.Filter = "EQA|*.eqa";
            else if (PRDmode) dlg.Filter = "Recipe|*.rcp;*.prd";
            else dlg.Filter = "Models|*.plsmodels;*.mlrmodels;*.models;*.rcp;*.prd";
            // A null result from ShowDialog counts as cancel, which leaves the file box unchanged.
            if (dlg.ShowDialog().GetValueOrDefault()) myFile.Text = dlg.FileName;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            string n = myName.Text.Trim(), c = myCode.Text.Trim();
            // The dialog stays open and no field is changed.
            if (n.Length == 0 || c.Length == 0) { myMessage.Content = Localization.getString("ModelName") + ", " + Localization.getString("Product") + ": " + Localization.getString("missing"); return; }
            // Names and codes identify a product, so a new one may not repeat those of another.
            if (!changeMode && (usedNames.Contains(n) || usedPC.Contains(c))) { myMessage.Content = n + " / " + c + " " + Localization.getString("AlreadyExists"); return; }
            int iv; float fv;
            name = n; code = c; group = (GroupCBox.Text ?? "").Trim(); stdname = mySTD.Text.Trim();
            // "C:\m\a.models" gives filename "a.models" and directory "C:\m". A bare "a.models"
            // gives an empty directory, so pathname keeps its earlier value.
            filename = System.IO.Path.GetFileName(myFile.Text.Trim());
            string dir = System.IO.Path.GetDirectoryName(myFile.Text.Trim());
            if (!string.IsNullOrEmpty(dir)) pathname = dir;
            cc = myCC.IsChecked == true; IntSc = myIntSc.IsChecked == true; RMS = myRMS.IsChecked == true;
            // Parsing uses invariant culture, so "0.5" parses. A text such as "0,5" fails and
            // leaves limit unchanged.
            if (float.TryParse(myLimit.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fv)) limit = fv;
            if (int.TryParse(myForce.Text, out iv)) Force = iv;
            if (int.TryParse(myRS.Text, out iv)) rs = iv;
            if (int.TryParse(mySS.Text, out iv)) ss = iv;
            if (int.TryParse(myPSOKind.Text, out iv)) PSOKind = iv;
            // The flag comes from the kind: 0 or a negative kind turns the option off.
            PSO = PSOKind > 0; PSOText = myPSOText.Text; PSOText2 = myPSOText2.Text; PSOFolder = myPSOFolder.Text;
            if (int.TryParse(myPSSNKind.Text, out iv)) PSSNKind = iv;
            PSSN = PSSNKind > 0; PSSNText = myPSSNText.Text; lastsamplename = myLastSample.Text;
            if (int.TryParse(myPSSNInc.Text, out iv)) PSSNInc = iv;
            // Setting DialogResult closes the window and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }
    }
}
