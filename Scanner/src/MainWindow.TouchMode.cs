/*
 * Puts the main window into a full-screen touch layout and builds the product selection grid shown
 * in it. OnFFM removes the window chrome, maximizes the window and sizes columns and controls for
 * the screen, collapsing the side column when the display scale is 2 or more. It then recolors and
 * relabels the controls for the first of flag_randr, flag_bss, flag_gaia and flag_gaia2 that is
 * set. Next it rebuilds myFFModels as a grid of 190-by-90 buttons, one per ungrouped model in
 * calModels and one per distinct group, each wired to OnProductSelect, and shows only the tabs
 * that tab_visibility enables. OnProductSelect either expands a group button into its members'
 * buttons, or pushes the chosen index into myModels and swaps the product grid for the sample
 * entry panel.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using File = System.IO.File;
using MediaColor = System.Windows.Media.Color;

namespace Scanner {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow {
        #region Enums

        /// <summary>
        /// Mode is held as an int and compared against (int)Modes.X, so these numbers must keep
        /// matching the stored values. OnFFM treats FFM, FSpec, Short and AQS as modes without a
        /// product choice, and AQS also disables the scan button; Remote and All go through the
        /// product grid.
        /// </summary>
        public enum Modes {
            Remote = 1,
            All = 2,
            Short = 3,
            FFM = 4,
            FSpec = 5,
            AQS = 6
        }

        #endregion
        #region OnFFM
        /// <summary>
        /// OnFFM sets this to true when the window's device transform scales by 2 or more on either
        /// axis. OnFFM never sets it back to false, so once a high-scale display has been seen,
        /// every later call uses the full-width layout.
        /// </summary>
        bool hdpi = false;

        /// <summary>
        /// Needs the window's named XAML controls to exist, since every step reads or writes them.
        /// A repeated call first removes the product buttons and grid definitions it added before,
        /// so they don't pile up. Branding steps only set properties, so values set by one branch
        /// stay wherever a later call's branch doesn't overwrite them.
        /// </summary>
        private void OnFFM() {
            // Layout arithmetic, file loads and the product grid all share this one try. The first
            // exception skips every remaining step, which leaves the window only partly restyled,
            // and the catch at the end reports it.
            try {
                // UseNoneWindowStyle removes the title bar, and the caption buttons are hidden
                // with it. IgnoreTaskbarOnMaximize makes the maximized window cover the taskbar
                // area as well.
                IgnoreTaskbarOnMaximize = true;
                UseNoneWindowStyle = true;
                IgnoreTaskbarOnMaximize = true;
                ShowMinButton = false;
                ShowMaxRestoreButton = false;
                ShowCloseButton = false;
                WindowState = System.Windows.WindowState.Maximized;

                // Enlarges the top grid row to 60 units and gives the five primary diagnostic
                // value fields font size 24. The matching secondary fields get size 14 further
                // down.
                r00.Height = new System.Windows.GridLength(60);
                myDiagRes.FontSize = 24;
                myDiagWL.FontSize = 24;
                myDiagNO.FontSize = 24;
                myDiagAbs.FontSize = 24;
                myDiagP2P.FontSize = 24;

                // PresentationSource is null until the window has a native handle, for example
                // before it is first shown. In that case the test is skipped and hdpi keeps its
                // previous value. M11 and M22 are the horizontal and vertical DIP-to-pixel
                // factors: 1.0 at 96 DPI, 1.5 at 144 DPI and 2.0 at 192 DPI. Only 2.0 and above
                // count as high scale here.
                System.Windows.PresentationSource source = PresentationSource.FromVisual(this);
                if (source != null) {
                    if (source.CompositionTarget.TransformToDevice.M11 >= 2) hdpi = true;
                    if (source.CompositionTarget.TransformToDevice.M22 >= 2) hdpi = true;
                }

                // At normal scale the column c1 keeps a fixed 450 units, c2 collapses and c0 takes
                // what is left. At high scale, in the else branch, c1 and c2 both collapse and c0
                // spans the full width.
                if (!hdpi) {
                    c1.Width = new System.Windows.GridLength(450);
                    c2.Width = new System.Windows.GridLength(0);

                    // ActualWidth is 0 before the first layout pass, so the work area (the screen
                    // minus the taskbar, in DIPs) stands in for the window width. Example: a work
                    // area 1920 wide gives myFFStack.Width 1400 and c0 1470. After layout the
                    // window's Width is used, but only when it is above 420. At 420 or less
                    // neither width is touched and the values from before stay.
                    if (this.ActualWidth == 0) {
                        // Max(0, ...) keeps the widths non-negative when the available width is
                        // under 520, because WPF rejects a negative Width or GridLength with an
                        // exception.
                        myFFStack.Width = System.Math.Max(0, SystemParameters.WorkArea.Width - 520);
                        c0.Width = new System.Windows.GridLength(System.Math.Max(0, SystemParameters.WorkArea.Width - 450));
                    }
                    else if (this.Width > 420) {
                        // Same arithmetic as above, based on the laid-out window width. Example:
                        // Width 1280 gives myFFStack.Width 760 and c0 830.
                        myFFStack.Width = System.Math.Max(0, this.Width - 520);
                        c0.Width = new System.Windows.GridLength(System.Math.Max(0, this.Width - 450));
                    }
                }
                else {
                    // With no side column reserved, only a 70-unit gap remains. Example: a work
                    // area of 1280 gives myFFStack.Width 1210 and c0 1280.
                    c1.Width = new System.Windows.GridLength(0);
                    c2.Width = new System.Windows.GridLength(0);

                    if (this.ActualWidth == 0) {
                        myFFStack.Width = System.Math.Max(0, SystemParameters.WorkArea.Width - 70);
                        c0.Width = new System.Windows.GridLength(System.Math.Max(0, SystemParameters.WorkArea.Width - 0));
                    }
                    else if (this.Width > 420) {
                        myFFStack.Width = System.Math.Max(0, this.Width - 70);
                        c0.Width = new System.Windows.GridLength(System.Math.Max(0, this.Width - 0));
                    }
                }

                // c0.ActualWidth comes from the last completed layout pass, not from the width
                // just assigned. On a first call it can still be 0, and then the MinWidth step is
                // skipped. Example: an ActualWidth of 1470 keeps the stack at least 1390 wide.
                if (c0.ActualWidth > 100) myFFStack.MinWidth = c0.ActualWidth - 80;

                // TC2 is taken out of the keyboard tab order, and its two bands myTC2a and myTC2b
                // collapse to zero height on a white background. The branding branches below may
                // repaint these backgrounds, but none of them restores the height.
                TC2.IsTabStop = false;
                myTC2a.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                myTC2a.Height = 0;
                myTC2b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                myTC2b.Height = 0;

                // The touch view opens on the product selection panel. That panel is sized to the
                // window's Height minus 50, and its scroll viewer sv to 60 less again. Example:
                // Height 1080 gives 1030 and 970. The sample information panel stays hidden until
                // OnProductSelect shows it.
                myFFProductSelect.Visibility = System.Windows.Visibility.Visible;
                myFFProductSelect.Height = System.Math.Max(0, Height - 50);
                sv.Height = System.Math.Max(0, myFFProductSelect.Height - 60);
                myFFSampleInfo.Visibility = System.Windows.Visibility.Hidden;
                myFFModels.Visibility = System.Windows.Visibility.Visible;

                // Application.Current.MainWindow is maximized as well, but only when it is set;
                // the null check avoids an exception when no main window is registered.
                if (System.Windows.Application.Current.MainWindow != null) System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Maximized;

                Options.Visibility = System.Windows.Visibility.Visible;
                CloseOptions.Visibility = System.Windows.Visibility.Hidden;

                // Brings the touch view myFfmView to the front, visible and enabled, and switches
                // TC2 to its second tab, index 1.
                myFfmView.Visibility = System.Windows.Visibility.Visible;
                myFfmView.IsEnabled = true;
                myFFStack.Visibility = System.Windows.Visibility.Visible;
                TC2.SelectedIndex = 1;
                // The five tab icons become 60-by-60 squares, the same size as the enlarged top
                // row.
                myDiagOutIcon.Width = 60;
                myHistoryIcon.Width = 60;
                myPredictionsIcon.Width = 60;
                mySpectrumViewIcon.Width = 60;
                myFfmViewIcon.Width = 60;
                myDiagOutIcon.Height = 60;
                myHistoryIcon.Height = 60;
                myPredictionsIcon.Height = 60;
                mySpectrumViewIcon.Height = 60;
                myFfmViewIcon.Height = 60;

                myTitle1.Text = "v. " + version.Substring(0, version.LastIndexOf("."));
                if (Demo) myTitle1.Text = myTitle1.Text + " - Demo";
                if (StandAlone) myTitle1.Text = myTitle1.Text + " - StandAlone";

                // The diagnostics area: the outer panel and four sub-panels are 200 high, the
                // sub-panels 260 wide, and the secondary value fields use font 14.
                MyOnDiagnostics.Height = 200;
                MyOnDiagnostics0.Height = 200;
                MyOnDiagnostics1.Height = 200;
                MyOnDiagnostics2.Height = 200;
                MyOnDiagnostics3.Height = 200;
                MyOnDiagnostics0.Width = 260;
                MyOnDiagnostics1.Width = 260;
                MyOnDiagnostics2.Width = 260;
                MyOnDiagnostics3.Width = 260;
                myDiagRes1.FontSize = 14;
                myDiagWL1.FontSize = 14;
                myDiagNO1.FontSize = 14;
                myDiagAbs1.FontSize = 14;
                myDiagP2P1.FontSize = 14;

                // The diagnostics action buttons (start, open report, send report, close and
                // history) all get 250 by 90 with margin 5 and font 20.
                MyOnStartDiagnostics.Height = 90;
                MyOnStartDiagnostics.Width = 250;
                MyOnStartDiagnostics.Margin = new System.Windows.Thickness(5);
                MyOnStartDiagnostics.FontSize = 20;

                MyOnOpenReport.Height = 90;
                MyOnOpenReport.Width = 250;
                MyOnOpenReport.Margin = new System.Windows.Thickness(5);
                MyOnOpenReport.FontSize = 20;

                MyOnSendReport.Height = 90;
                MyOnSendReport.Width = 250;
                MyOnSendReport.Margin = new System.Windows.Thickness(5);
                MyOnSendReport.FontSize = 20;

                MyOnCloseDiag.Height = 90;
                MyOnCloseDiag.Width = 250;
                MyOnCloseDiag.Margin = new System.Windows.Thickness(5);
                MyOnCloseDiag.FontSize = 20;

                MyOnHistoryDiag.Height = 90;
                MyOnHistoryDiag.Width = 250;
                MyOnHistoryDiag.Margin = new System.Windows.Thickness(5);
                MyOnHistoryDiag.FontSize = 20;
                // MyOnHistoryDiag alone is pinned to the top of its cell; the other action buttons
                // keep their XAML alignment.
                MyOnHistoryDiag.VerticalAlignment = System.Windows.VerticalAlignment.Top;

                // AlignUnit is sized smaller than the diagnostics actions, at 150 by 60 with font
                // 20.
                AlignUnit.Height = 60;
                AlignUnit.Width = 150;
                AlignUnit.Margin = new System.Windows.Thickness(5);
                AlignUnit.FontSize = 20;

                // Both prediction titles and the history title get font 24 in a 40-high box,
                // matching the primary diagnostic fields.
                myHistoryTitle.FontSize = 24;
                myHistoryTitle.Height = 40;

                myPredicitonTitle.FontSize = 24;
                myPredicitonTitle.Height = 40;
                myPredicitonTitle2.FontSize = 24;
                myPredicitonTitle2.Height = 40;

                // The dialog buttons, the select-all pair and the data grid dg stay at font 14.
                BtnOk.FontSize = 14;
                BtnCancel.FontSize = 14;

                SelectAll.FontSize = 14;
                UnSelectAll.FontSize = 14;
                dg.FontSize = 14;

                LbL1.FontSize = 14;
                LbL2.FontSize = 14;
                LbL3.FontSize = 14;
                // The three labels get white text; no branch below changes their foreground.
                LbL1.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                LbL2.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                LbL3.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));

                // History data, sample names, results, the tree view and the hardware options list
                // all use font 18.
                myHistoryData.FontSize = 18;
                mySamplenames.FontSize = 18;
                myResults.FontSize = 18;
                treeView1.FontSize = 18;
                HardwareOptions.FontSize = 18;

                // Fixed first-column widths for the option grids, between 150 and 210 units.
                HOc0.Width = new System.Windows.GridLength(210);
                SFOc0.Width = new System.Windows.GridLength(190);
                DOc0.Width = new System.Windows.GridLength(190);
                NO1c0.Width = new System.Windows.GridLength(180);
                OOc0.Width = new System.Windows.GridLength(150);

                // The default logo replaces myFFMLogo only when the file exists under the current
                // working directory; otherwise the XAML image stays. BitmapCacheOption.OnLoad
                // decodes the whole image during EndInit and releases the file afterward. The
                // flag_randr, flag_bss, flag_gaia and flag_gaia2 branches load their own image
                // into myFFMLogo when their file is present.
                if (File.Exists("Resources/logo.png")) {
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(@"Resources/logo.png", UriKind.Relative);
                    bitmap.EndInit();
                    myFFMLogo.Source = bitmap;
                }

                // The branding flags are tested in this order, and only the first one that is set
                // is applied. With none set, the window keeps its XAML colors and texts, apart
                // from the generic settings above.
                if (flag_randr) {
                    // The brushes under "myDefault" and "myDefaultRev" are recolored in place
                    // rather than replaced, so every element holding these instances changes with
                    // them. The as-cast yields null when a key is missing or holds another type,
                    // and a frozen brush rejects the change. In either case the empty catch lets
                    // the rest of the branch run.
                    try {
                        ((this.Resources["myDefault"] as System.Windows.Media.SolidColorBrush)).Color = MediaColor.FromArgb(255, 0, 20, 137);
                        ((this.Resources["myDefaultRev"] as System.Windows.Media.SolidColorBrush)).Color = MediaColor.FromArgb(255, 0, 0, 0);
                    }
                    catch {
                    }

                    // The progress animation area and its caption get heights 140 and 60; all four
                    // branches use the same values.
                    gifst.Height = 140;
                    giftext.Height = 60;

                    // The title area uses this branch's base color, ARGB 255,0,20,137, with white,
                    // centered text. myTitle1 is emptied, which drops the version and suffixes set
                    // above; the version is written to myFFMStack3cText further down instead.
                    myTitleSt0.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myTitle.Text = "RR ANALYZER";
                    myTitle1.Text = "";
                    myTitle.TextAlignment = TextAlignment.Center;
                    myTitle.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myTitle.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myTitle1.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myTitle2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));

                    // Toolbar buttons share the base color with white text. myFFMClose only gets
                    // its foreground set here, so its background stays as in XAML.
                    myFFMOptions.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myFFMReport.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myFFMNetwork.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myFFMClose.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMOptions.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMReport.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMNetwork.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMPrint.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myFFMPrint.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    // myFFStack and the tab panel for predictions use the lighter blue 0,148,248,
                    // while the progress bar myFFpb is drawn in the base color.
                    myFFStack.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 148, 248));
                    myFFpb.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));

                    // Each of the five tab panels gets its own color, and the matching tab button
                    // below uses the same one (myFfmView with myFfmViewBtn, and so on). So
                    // changing a color means changing it in both places.
                    myFfmView.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 246, 189, 48));
                    mySpectrumView.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 165, 89, 25));
                    myPredictions.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 148, 248));
                    myHistory.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 156, 0, 34));
                    myDiagOut.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 123, 0, 81));

                    myFfmViewBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 246, 189, 48));
                    mySpectrumViewBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 165, 89, 25));
                    myPredictionsBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 148, 248));
                    myHistoryBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 156, 0, 34));
                    myDiagOutBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 123, 0, 81));

                    // Tab buttons lose their borders so they appear as plain colored blocks next
                    // to their panels.
                    myFfmViewBtn.BorderThickness = new System.Windows.Thickness(0);
                    mySpectrumViewBtn.BorderThickness = new System.Windows.Thickness(0);
                    myPredictionsBtn.BorderThickness = new System.Windows.Thickness(0);
                    myHistoryBtn.BorderThickness = new System.Windows.Thickness(0);
                    myDiagOutBtn.BorderThickness = new System.Windows.Thickness(0);

                    // This repaints myTC2a and myTC2b, which were set to white above, in the base
                    // color. Their height stays 0.
                    myGrid.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    TC2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myTC2a.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myTC2b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));

                    // Sample entry texts use the light blue, while the info and version strip
                    // myFFStack3c uses the base color.
                    FFMSt3Text.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 148, 248));
                    FFMText10.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 148, 248));
                    FFMText11.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 148, 248));
                    myFFInfo3c.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myFFInfo3c2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myFFStack3c.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    // Same version formula as for myTitle1, so it also needs at least one dot in
                    // version.
                    myFFMStack3cText.Text = "v. " + version.Substring(0, version.LastIndexOf("."));
                    myFFMStack3cText.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myFFMStack3cText.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMBack.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myFFMBack.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMBack2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    myFFMBack2.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMStop.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));

                    // In this branch the scan button's label is the literal "Scan"; the other
                    // branches read it from Localization.
                    FFMScan.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 20, 137));
                    FFMScan.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    FFMScan.Content = "Scan";
                    FFMScan.FontSize = 24;

                    myFFMBack.FontSize = 20;
                    myFFMBack2.FontSize = 20;
                    myFFMStop.FontSize = 24;
                    myFFMPrint.FontSize = 20;

                    // Only this branch uses the third sample field. It is labeled "Flaker ID",
                    // shown, and its row stfl3 is given 50 units so the 45-high controls fit.
                    FFMText3.Visibility = System.Windows.Visibility.Visible;
                    FFMText3.Content = "Flaker ID";
                    FFMSample3ID.Visibility = System.Windows.Visibility.Visible;
                    stfl3.Height = new System.Windows.GridLength(50);
                    FFMText3.Height = 45;
                    FFMSample3ID.Height = 45;

                    // Items are removed from the last index down so each RemoveAt index is still
                    // valid, and a repeated call starts from an empty list. When flakerids is
                    // null, the list stays empty and no item is selected. Otherwise each entry is
                    // added trimmed and the first one is selected.
                    for (int i = FFMSample3ID.Items.Count; i > 0; i--) FFMSample3ID.Items.RemoveAt(i - 1);
                    if (flakerids != null) {
                        for (int i = 0; i < flakerids.Length; i++) FFMSample3ID.Items.Add(flakerids[i].Trim());
                        FFMSample3ID.SelectedIndex = 0;
                    }

                    // The state display FFState is hidden in this branch only.
                    FFState.Visibility = System.Windows.Visibility.Hidden;

                    // One BitmapImage feeds both myFFMLogo and myFFMLogo0; an image source can be
                    // shared by several Image controls. When the file is missing, myFFMLogo keeps
                    // the default logo loaded above.
                    if (File.Exists("Resources/logorandr.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/logorandr.png", UriKind.Relative);
                        bitmap.EndInit();
                        myFFMLogo.Source = bitmap;
                        myFFMLogo0.Source = bitmap;
                    }
                }

                else if (flag_bss) {
                    // The same in-place resource recolor as in the flag_randr branch, with this
                    // branch's base color 0,40,104.
                    try {
                        ((this.Resources["myDefault"] as System.Windows.Media.SolidColorBrush)).Color = MediaColor.FromArgb(255, 0, 40, 104);
                        ((this.Resources["myDefaultRev"] as System.Windows.Media.SolidColorBrush)).Color = MediaColor.FromArgb(255, 0, 0, 0);
                    }
                    catch {
                    }

                    gifst.Height = 140;
                    giftext.Height = 60;

                    // Unlike flag_randr, this branch gives all five tab panels the base color and
                    // keeps myFFStack white. The colors that tell the tabs apart are only on the
                    // tab buttons.
                    myTitleSt0.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myTitle.Text = "BlueScan";
                    myTitle1.Text = "";
                    myTitle.TextAlignment = TextAlignment.Center;
                    myTitle.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myTitle.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myTitle1.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myTitle2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));

                    myFFMOptions.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myFFMReport.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myFFMNetwork.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myFFMClose.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMOptions.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMReport.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMNetwork.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMPrint.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myFFMPrint.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFStack.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFpb.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));

                    myFfmView.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    mySpectrumView.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myHistory.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myPredictions.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myDiagOut.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));

                    // Each tab button gets a distinct color. Their borders are not zeroed in this
                    // branch, so the XAML border thickness stays.
                    myFfmViewBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 81, 166, 45));
                    mySpectrumViewBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 236, 95, 0));
                    myHistoryBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 78, 31, 129));
                    myPredictionsBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 225, 174, 0));
                    myDiagOutBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 156, 0, 34));

                    TC2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 148, 248));
                    TC2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 240, 240, 244));

                    // The info and version strip uses the base color with white text, and the
                    // version uses the same dot-dependent formula as above.
                    myFFInfo3c.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myFFInfo3c2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myFFStack3c.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myFFMStack3cText.Text = "v. " + version.Substring(0, version.LastIndexOf("."));
                    myFFMStack3cText.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myFFMStack3cText.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));

                    // Close and stop share the dark red 156,0,34, which is also the diagnostics
                    // tab button's color in this branch.
                    myFFMClose.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 156, 0, 34));
                    myFFMBack.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myFFMBack.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMBack2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myFFMBack2.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMStop.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMStop.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 156, 0, 34));

                    FFMScan.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    FFMScan.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    // The scan label comes from Localization under the key "Scan", so it follows
                    // the current UI language.
                    FFMScan.Content = Localization.getString("Scan");
                    FFMScan.FontSize = 24;

                    myFFMBack.FontSize = 20;
                    myFFMBack2.FontSize = 20;
                    myFFMStop.FontSize = 24;
                    myFFMPrint.FontSize = 20;


                    // The grid and the two collapsed TC2 bands use the base color, replacing the
                    // white set above.
                    myGrid.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myTC2a.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));
                    myTC2b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 40, 104));

                    // Two separate files: logobss.png goes to the strip image myFFStack3cImage,
                    // and logobss0.png replaces myFFMLogo. Each is loaded only if its own file
                    // exists, so either can be missing on its own.
                    if (File.Exists("Resources/logobss.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/logobss.png", UriKind.Relative);
                        bitmap.EndInit();
                        myFFStack3cImage.Source = bitmap;
                    }

                    if (File.Exists("Resources/logobss0.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/logobss0.png", UriKind.Relative);
                        bitmap.EndInit();
                        myFFMLogo.Source = bitmap;
                    }
                }

                else if (flag_gaia) {
                    // In this branch the base color is 14,50,91, and text and borders use the
                    // accent 197,146,88. flag_gaia2 below swaps these two roles.
                    try {
                        ((this.Resources["myDefault"] as System.Windows.Media.SolidColorBrush)).Color = MediaColor.FromArgb(255, 14, 50, 91);
                        ((this.Resources["myDefaultRev"] as System.Windows.Media.SolidColorBrush)).Color = MediaColor.FromArgb(255, 0, 0, 0);
                    }
                    catch {
                    }

                    gifst.Height = 140;
                    giftext.Height = 60;

                    myTitleSt0.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    // The title text is drawn in the accent color rather than white. myTitle1 is
                    // emptied as in the other branches.
                    myTitle.Text = "SolOS";
                    myTitle1.Text = "";
                    myTitle.TextAlignment = TextAlignment.Center;
                    myTitle.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myTitle.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myTitle1.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myTitle2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    myFFMOptions.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMReport.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMNetwork.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMClose.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMOptions.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMReport.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMNetwork.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    // The toolbar buttons get 2-unit accent borders, and the splitter GridSp takes
                    // the base color.
                    myFFMClose.BorderThickness = new System.Windows.Thickness(2);
                    myFFMOptions.BorderThickness = new System.Windows.Thickness(2);
                    myFFMReport.BorderThickness = new System.Windows.Thickness(2);
                    myFFMNetwork.BorderThickness = new System.Windows.Thickness(2);
                    myFFMClose.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMOptions.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMReport.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMNetwork.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    GridSp.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    // The two mode selectors myFFMMono and myFFMSampler get thinner 1-unit accent
                    // borders.
                    myFFMMono.BorderThickness = new System.Windows.Thickness(1);
                    myFFMSampler.BorderThickness = new System.Windows.Thickness(1);
                    myFFMMono.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMSampler.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));

                    myFFpb.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    // Both progress bars, pb and myFFpb, use the base color.
                    pb.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    myFFMPrint.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMPrint.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));

                    // When its file exists, each of the five tab buttons shows an 80-by-80 image
                    // as content, takes the base color and loses its border. A missing file leaves
                    // that button's XAML content and background as they are; the files are checked
                    // one by one.
                    if (File.Exists("Resources/HomeButton.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/HomeButton.png", UriKind.Relative);
                        bitmap.EndInit();

                        // A new Image control is made for each button, because a WPF element can
                        // have only one visual parent and the same Image can't sit in two buttons.
                        System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                        img.Height = 80;
                        img.Width = 80;
                        img.Source = bitmap;

                        myFfmViewBtn.Content = img;
                        myFfmViewBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                        myFfmViewBtn.BorderThickness = new System.Windows.Thickness(0);
                    }

                    if (File.Exists("Resources/SpectraButton.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/SpectraButton.png", UriKind.Relative);
                        bitmap.EndInit();

                        System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                        img.Height = 80;
                        img.Width = 80;
                        img.Source = bitmap;
                        mySpectrumViewBtn.Content = img;
                        mySpectrumViewBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                        mySpectrumViewBtn.BorderThickness = new System.Windows.Thickness(0);
                    }

                    if (File.Exists("Resources/HistoryButton.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/HistoryButton.png", UriKind.Relative);
                        bitmap.EndInit();

                        System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                        img.Height = 80;
                        img.Width = 80;
                        img.Source = bitmap;
                        myHistoryBtn.Content = img;
                        myHistoryBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                        myHistoryBtn.BorderThickness = new System.Windows.Thickness(0);
                    }

                    if (File.Exists("Resources/PredictionsButton.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/PredictionsButton.png", UriKind.Relative);
                        bitmap.EndInit();

                        System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                        img.Height = 80;
                        img.Width = 80;
                        img.Source = bitmap;
                        myPredictionsBtn.Content = img;
                        myPredictionsBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                        myPredictionsBtn.BorderThickness = new System.Windows.Thickness(0);
                    }

                    if (File.Exists("Resources/DiagnosticButton.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/DiagnosticButton.png", UriKind.Relative);
                        bitmap.EndInit();

                        System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                        img.Height = 80;
                        img.Width = 80;
                        img.Source = bitmap;
                        myDiagOutBtn.Content = img;
                        myDiagOutBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                        myDiagOutBtn.BorderThickness = new System.Windows.Thickness(0);
                    }



                    // The working area myFFStack is white, and all five tab panels share the base
                    // color.
                    myFFStack.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFpb.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    myFfmView.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    mySpectrumView.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myHistory.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myPredictions.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myDiagOut.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    TC2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 148, 248));
                    TC2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 240, 240, 244));

                    myFFInfo3c.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFInfo3c2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFStack3c.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    // The version strip uses the dot-dependent version formula, drawn in the
                    // accent color on the base color.
                    myFFMStack3cText.Text = "v. " + version.Substring(0, version.LastIndexOf("."));
                    myFFMStack3cText.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMStack3cText.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));

                    // Close and stop use the darker red 128,0,0. Stop, back and scan text is drawn
                    // in the accent color.
                    myFFMClose.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 128, 0, 0));
                    myFFMBack.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMBack.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMBack2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMBack2.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMStop.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMStop.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 128, 0, 0));

                    FFMScan.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    FFMScan.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    // Back, stop and scan get 2-unit accent borders to match the toolbar buttons.
                    myFFMBack.BorderThickness = new System.Windows.Thickness(2);
                    myFFMBack2.BorderThickness = new System.Windows.Thickness(2);
                    myFFMStop.BorderThickness = new System.Windows.Thickness(2);
                    FFMScan.BorderThickness = new System.Windows.Thickness(2);
                    myFFMStop.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMBack.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMBack2.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    FFMScan.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    FFMScan.Content = Localization.getString("Scan");
                    FFMScan.FontSize = 24;

                    myFFMBack.FontSize = 20;
                    myFFMBack2.FontSize = 20;
                    myFFMStop.FontSize = 24;
                    myFFMPrint.FontSize = 20;


                    myGrid.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myTC2a.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myTC2b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    // The diagnostics action buttons are restyled with the base color, accent text
                    // and 3-unit accent borders; their sizes were set above.
                    MyOnStartDiagnostics.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    MyOnStartDiagnostics.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    MyOnStartDiagnostics.BorderThickness = new System.Windows.Thickness(3);
                    MyOnStartDiagnostics.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));

                    MyOnOpenReport.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    MyOnOpenReport.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    MyOnOpenReport.BorderThickness = new System.Windows.Thickness(3);
                    MyOnOpenReport.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));

                    MyOnSendReport.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    MyOnSendReport.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    MyOnSendReport.BorderThickness = new System.Windows.Thickness(3);
                    MyOnSendReport.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));

                    MyOnCloseDiag.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    MyOnCloseDiag.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    MyOnCloseDiag.BorderThickness = new System.Windows.Thickness(3);
                    MyOnCloseDiag.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));


                    MyOnHistoryDiag.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    MyOnHistoryDiag.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    MyOnHistoryDiag.BorderThickness = new System.Windows.Thickness(3);
                    MyOnHistoryDiag.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));


                    // The same file is decoded into two separate BitmapImage instances, one for
                    // myFFStack3cImage and one for myFFMLogo.
                    if (File.Exists("Resources/GaiaGold.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/GaiaGold.png", UriKind.Relative);
                        bitmap.EndInit();
                        myFFStack3cImage.Source = bitmap;
                    }

                    if (File.Exists("Resources/GaiaGold.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/GaiaGold.png", UriKind.Relative);
                        bitmap.EndInit();
                        myFFMLogo.Source = bitmap;
                    }
                }

                else if (flag_gaia2) {
                    // The flag_gaia scheme with the roles reversed: 197,146,88 is the base,
                    // including the shared resource brush, and 14,50,91 is used for text and
                    // borders. It uses the same image file names as flag_gaia.
                    try {
                        ((this.Resources["myDefault"] as System.Windows.Media.SolidColorBrush)).Color = MediaColor.FromArgb(255, 197, 146, 88);
                        ((this.Resources["myDefaultRev"] as System.Windows.Media.SolidColorBrush)).Color = MediaColor.FromArgb(255, 0, 0, 0);
                    }
                    catch {
                    }

                    gifst.Height = 140;
                    giftext.Height = 60;

                    myTitleSt0.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myTitle.Text = "SolOS";
                    myTitle1.Text = "";
                    myTitle.TextAlignment = TextAlignment.Center;
                    // The title text uses 14,50,91 on the accent base, the reverse of flag_gaia.
                    myTitle.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myTitle.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myTitle1.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myTitle2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));

                    myFFMOptions.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMReport.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMNetwork.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMClose.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFMOptions.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMReport.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMNetwork.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMPrint.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMPrint.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    // Toolbar borders are 2 units, as in flag_gaia, but drawn in 14,50,91.
                    myFFMClose.BorderThickness = new System.Windows.Thickness(2);
                    myFFMOptions.BorderThickness = new System.Windows.Thickness(2);
                    myFFMReport.BorderThickness = new System.Windows.Thickness(2);
                    myFFMNetwork.BorderThickness = new System.Windows.Thickness(2);
                    myFFMClose.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMOptions.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMReport.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMNetwork.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    GridSp.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMMono.BorderThickness = new System.Windows.Thickness(1);
                    myFFMSampler.BorderThickness = new System.Windows.Thickness(1);
                    myFFMMono.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMSampler.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    // The image buttons follow the same rule as in flag_gaia (content only when
                    // the file exists), with the accent base as background.
                    if (File.Exists("Resources/HomeButton.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/HomeButton.png", UriKind.Relative);
                        bitmap.EndInit();

                        System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                        img.Height = 80;
                        img.Width = 80;
                        img.Source = bitmap;

                        myFfmViewBtn.Content = img;
                        myFfmViewBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                        myFfmViewBtn.BorderThickness = new System.Windows.Thickness(0);
                    }

                    if (File.Exists("Resources/SpectraButton.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/SpectraButton.png", UriKind.Relative);
                        bitmap.EndInit();

                        System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                        img.Height = 80;
                        img.Width = 80;
                        img.Source = bitmap;
                        mySpectrumViewBtn.Content = img;
                        mySpectrumViewBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                        mySpectrumViewBtn.BorderThickness = new System.Windows.Thickness(0);
                    }

                    if (File.Exists("Resources/HistoryButton.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/HistoryButton.png", UriKind.Relative);
                        bitmap.EndInit();

                        System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                        img.Height = 80;
                        img.Width = 80;
                        img.Source = bitmap;
                        myHistoryBtn.Content = img;
                        myHistoryBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                        myHistoryBtn.BorderThickness = new System.Windows.Thickness(0);
                    }

                    if (File.Exists("Resources/PredictionsButton.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/PredictionsButton.png", UriKind.Relative);
                        bitmap.EndInit();

                        System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                        img.Height = 80;
                        img.Width = 80;
                        img.Source = bitmap;
                        myPredictionsBtn.Content = img;
                        myPredictionsBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                        myPredictionsBtn.BorderThickness = new System.Windows.Thickness(0);
                    }

                    if (File.Exists("Resources/DiagnosticButton.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/DiagnosticButton.png", UriKind.Relative);
                        bitmap.EndInit();

                        System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                        img.Height = 80;
                        img.Width = 80;
                        img.Source = bitmap;
                        myDiagOutBtn.Content = img;
                        myDiagOutBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                        myDiagOutBtn.BorderThickness = new System.Windows.Thickness(0);
                    }

                    // myFFStack stays white here too; the tab panels take the accent base.
                    myFFStack.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 255, 255, 255));
                    myFFpb.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));

                    myFfmView.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    mySpectrumView.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myHistory.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myPredictions.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myDiagOut.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));


                    mySpectrumViewBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    mySpectrumViewBtn.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    TC2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 0, 148, 248));
                    TC2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 240, 240, 244));

                    myFFInfo3c.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFInfo3c2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFStack3c.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMStack3cText.Text = "v. " + version.Substring(0, version.LastIndexOf("."));
                    myFFMStack3cText.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMStack3cText.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    // Close and stop keep the dark red 128,0,0 from flag_gaia; the back buttons
                    // invert to an accent background.
                    myFFMClose.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 128, 0, 0));
                    myFFMBack.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMBack.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMBack2.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myFFMBack2.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMStop.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMStop.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 128, 0, 0));

                    FFMScan.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    FFMScan.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    FFMScan.Content = Localization.getString("Scan");
                    FFMScan.FontSize = 24;

                    myFFMBack.FontSize = 20;
                    myFFMBack2.FontSize = 20;
                    myFFMStop.FontSize = 24;
                    myFFMPrint.FontSize = 20;

                    // This branch uses 3-unit borders where flag_gaia uses 2, and it is the only
                    // branch that also borders myFFMScan.
                    myFFMBack.BorderThickness = new System.Windows.Thickness(3);
                    myFFMBack.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMStop.BorderThickness = new System.Windows.Thickness(3);
                    myFFMStop.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMBack2.BorderThickness = new System.Windows.Thickness(3);
                    myFFMBack2.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    myFFMScan.BorderThickness = new System.Windows.Thickness(3);
                    myFFMScan.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    FFMScan.BorderThickness = new System.Windows.Thickness(3);
                    FFMScan.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    myFFpb.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    pb.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    // The grid and both TC2 bands take the accent base.
                    myGrid.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myTC2a.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    myTC2b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));

                    // The diagnostics action buttons use the inverted scheme: accent background
                    // with 14,50,91 text and borders.
                    MyOnStartDiagnostics.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    MyOnStartDiagnostics.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    MyOnStartDiagnostics.BorderThickness = new System.Windows.Thickness(3);
                    MyOnStartDiagnostics.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    MyOnOpenReport.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    MyOnOpenReport.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    MyOnOpenReport.BorderThickness = new System.Windows.Thickness(3);
                    MyOnOpenReport.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    MyOnSendReport.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    MyOnSendReport.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    MyOnSendReport.BorderThickness = new System.Windows.Thickness(3);
                    MyOnSendReport.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    MyOnCloseDiag.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    MyOnCloseDiag.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    MyOnCloseDiag.BorderThickness = new System.Windows.Thickness(3);
                    MyOnCloseDiag.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    MyOnHistoryDiag.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 197, 146, 88));
                    MyOnHistoryDiag.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));
                    MyOnHistoryDiag.BorderThickness = new System.Windows.Thickness(3);
                    MyOnHistoryDiag.BorderBrush = new System.Windows.Media.SolidColorBrush(MediaColor.FromArgb(255, 14, 50, 91));

                    // Same double load of one file into two BitmapImage instances as in flag_gaia.
                    if (File.Exists("Resources/GaiaGold.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/GaiaGold.png", UriKind.Relative);
                        bitmap.EndInit();
                        myFFStack3cImage.Source = bitmap;
                    }

                    if (File.Exists("Resources/GaiaGold.png")) {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(@"Resources/GaiaGold.png", UriKind.Relative);
                        bitmap.EndInit();
                        myFFMLogo.Source = bitmap;
                    }
                }

                // The close button is shown in Expert mode or when ffm_close is set. Otherwise
                // this code leaves its visibility alone, so it stays as XAML or an earlier call
                // left it.
                if (Expert) myFFMClose.Visibility = System.Windows.Visibility.Visible;
                else if (ffm_close) myFFMClose.Visibility = System.Windows.Visibility.Visible;

                // Only Button children are removed, from the last index down so the index stays
                // valid; any other child element of myFFModels survives. The column and row
                // definitions are then cleared so the grid can be rebuilt for the current width
                // and model count.
                for (int i = myFFModels.Children.Count; i > 0; i--) {
                    Button b = myFFModels.Children[i - 1] as Button;
                    if (b != null) myFFModels.Children.Remove(b);
                }
                for (int i = myFFModels.ColumnDefinitions.Count; i > 0; i--) {
                    myFFModels.ColumnDefinitions.RemoveAt(i - 1);
                }
                for (int i = myFFModels.RowDefinitions.Count; i > 0; i--) {
                    myFFModels.RowDefinitions.RemoveAt(i - 1);
                }

                // This counts the 200-wide columns that fit into myFFStack less 20. The cast
                // truncates Width - 20 to an int and the integer division rounds down, so Width
                // 1400 gives 1380 / 200 = 6 columns. The row count below divides by anzcols, so
                // this step relies on myFFStack.Width being at least 220. A narrower stack gives
                // 0, the division throws DivideByZeroException, and the catch reports it.
                int anzcols = (int)(myFFStack.Width - 20) / 200;
                for (int i = 0; i < anzcols; i++) {
                    ColumnDefinition cd = new ColumnDefinition();
                    cd.Width = new System.Windows.GridLength(200);
                    myFFModels.ColumnDefinitions.Add(cd);
                }
                // Builds calModels.Count / anzcols + 1 rows of 100 units; with 14 models and 6
                // columns that is 3 rows. At most one button is placed per model, so this covers
                // every button, with a spare row when the count divides evenly.
                for (int i = 0; i < calModels.Count / anzcols + 1; i++) {
                    RowDefinition cd = new RowDefinition();
                    cd.Height = new System.Windows.GridLength(100);
                    myFFModels.RowDefinitions.Add(cd);
                }

                // myGroups holds the trimmed group names that already have a button. r counts
                // placed buttons and is the cell index, so it falls behind fctNr as soon as
                // members of a group are skipped.
                List<string> myGroups = new List<string>();
                int r = 0;
                for (int fctNr = 0; fctNr < calModels.Count; fctNr++) {
                    bool skip = false;
                    // A model with a non-blank group gets a button only if it is the first of its
                    // group in calModels order; later members are skipped here and reached through
                    // the group button. Names are compared after trimming, and the comparison is
                    // case-sensitive.
                    if (calModels.ElementAt(fctNr).Group != null && calModels.ElementAt(fctNr).Group.Trim().Length > 0) {
                        for (int i = 0; i < myGroups.Count; i++) {
                            if (calModels.ElementAt(fctNr).Group.Trim() == myGroups[i]) skip = true;
                        }
                        if (!skip) myGroups.Add(calModels.ElementAt(fctNr).Group.Trim());
                    }

                    if (!skip) {
                        // Each button is 190 by 90 inside a 200-by-100 cell, which leaves a
                        // 10-unit gap to the right and below.
                        Button b = new Button();
                        b.Height = 90;
                        b.Width = 190;
                        b.Margin = new System.Windows.Thickness(0);
                        b.VerticalAlignment = System.Windows.VerticalAlignment.Top;

                        // The wrapping TextBlock is used as content only for long labels, and its
                        // 170-by-80 size stays inside the button.
                        TextBlock textBlock = new TextBlock();
                        textBlock.TextWrapping = TextWrapping.Wrap;
                        textBlock.TextAlignment = TextAlignment.Center;
                        textBlock.VerticalAlignment = VerticalAlignment.Center;

                        textBlock.Text = calModels[fctNr].Name;
                        // For a grouped model the group label replaces the Name, so a group button
                        // shows the group and never the first member's name.
                        if (calModels.ElementAt(fctNr).Group != null && calModels.ElementAt(fctNr).Group.Trim().Length > 0) textBlock.Text = calModels[fctNr].Group.Trim();
                        textBlock.Height = 80;
                        textBlock.Width = 170;

                        // Labels over 15 characters get the wrapping TextBlock, and shorter ones a
                        // plain single-line string. For a grouped model the group decides: the
                        // length test uses the untrimmed Group, but the text is trimmed. Example:
                        // a 20-character Name with no group gives a TextBlock, while the same
                        // model in group "Oils" gives the plain string "Oils".
                        if (calModels[fctNr].Name.Length > 15) {
                            b.Content = textBlock;
                            if (calModels.ElementAt(fctNr).Group != null && calModels.ElementAt(fctNr).Group.Trim().Length > 0) {
                                if (calModels[fctNr].Group.Length > 15) b.Content = textBlock;
                                else b.Content = calModels[fctNr].Group.Trim();
                            }
                        }
                        else {
                            b.Content = calModels[fctNr].Name;
                            if (calModels.ElementAt(fctNr).Group != null && calModels.ElementAt(fctNr).Group.Trim().Length > 0) {
                                if (calModels[fctNr].Group.Length > 15) b.Content = textBlock;
                                else b.Content = calModels[fctNr].Group.Trim();
                            }
                        }

                        b.FontSize = 20;
                        // Every product and group button shares OnProductSelect, which tells the
                        // two apart by the Tag set below.
                        b.Click += OnProductSelect;
                        // Background and tooltip depend on the model and are checked in this
                        // order. CC set on the first model file gives light yellow and the
                        // CheckCell tooltip. Otherwise ForceLC 1 gives a blue tint and the
                        // LargeCup tooltip, and ForceLC 5 gives the same blue, or pink under
                        // flag_gaia or flag_gaia2, with the MiniCup tooltip. Anything else gets no
                        // tooltip. Every model needs at least one entry in modelfiles, or the
                        // indexer throws. The textBlock background only shows when the TextBlock
                        // is the content.
                        if (calModels[fctNr].modelfiles[0].CC) {
                            b.Background = System.Windows.Media.Brushes.LightYellow;
                            textBlock.Background = System.Windows.Media.Brushes.LightYellow;
                            if (flag_gaia || flag_gaia2) {
                                b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(247, 196, 138));
                                textBlock.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(247, 196, 138));
                            }
                            b.ToolTip = Localization.getString("CheckCell");
                        }
                        else if (calModels[fctNr].ForceLC == 1) {
                            b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(199, 232, 246));
                            if (flag_bss) b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(199, 232, 244));
                            textBlock.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(199, 232, 246));
                            if (flag_gaia || flag_gaia2) {
                                b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(114, 150, 191));
                                textBlock.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(114, 150, 191));
                            }
                            b.ToolTip = Localization.getString("LargeCup");

                        }
                        else if (calModels[fctNr].ForceLC == 5) {
                            b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(199, 232, 246));
                            if (flag_bss) b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(199, 232, 244));
                            textBlock.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(199, 232, 246));
                            if (flag_gaia || flag_gaia2) {
                                b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(249, 152, 186));
                                textBlock.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(249, 152, 186));
                            }
                            b.ToolTip = Localization.getString("MiniCup");

                        }
                        else b.ToolTip = null;
                        // Tag carries the model's index in calModels, which OnProductSelect reads
                        // back as an int.
                        b.Tag = fctNr;
                        // A group button overrides the colors and tooltip chosen above with green
                        // and the fixed tooltip "Product group". Its Tag of -1 tells
                        // OnProductSelect to expand the group instead of selecting a model.
                        if (calModels.ElementAt(fctNr).Group != null && calModels.ElementAt(fctNr).Group.Trim().Length > 0) {
                            b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(199, 232, 200));
                            if (flag_bss) b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(199, 232, 200));
                            textBlock.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(199, 232, 200));
                            if (flag_gaia || flag_gaia2) {
                                b.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(152, 232, 146));
                                textBlock.Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(152, 232, 146));
                            }
                            b.ToolTip = "Product group";
                            b.Tag = -1;
                        }
                        // Buttons are placed row by row from r. With 6 columns, the eighth button
                        // (r = 7) lands in column 1, row 1.
                        Grid.SetColumn(b, r % anzcols);
                        Grid.SetRow(b, r / anzcols);
                        myFFModels.Children.Add(b);
                        r++;
                    }
                }
                // The outer TabControl returns to its first tab each time the touch layout is
                // applied.
                TabControl.SelectedIndex = 0;
                // FFM, FSpec, Short and AQS bypass the product grid. The sample name and ID fields
                // are locked, and OnProductSelect is called without a sender, which selects the
                // product matching lastModel (or the first one) and switches straight to sample
                // entry. This comes after the grid is built, so the grid exists but is hidden.
                if ((Mode == (int)Modes.FFM || Mode == (int)Modes.FSpec || Mode == (int)Modes.Short || (Mode== (int)Modes.AQS))) {
                    FFMSamplename.IsEnabled = false;
                    FFMSampleID.IsEnabled = false;
                    OnProductSelect(null, null);
                }
                // Scanning is disabled only in AQS; every other mode re-enables it, so a later
                // call in another mode restores the button.
                if (Mode == (int)Modes.AQS) {
                    FFMScan.IsEnabled = false;
                }
                else {
                    FFMScan.IsEnabled = true;
                }

                // myFfmView is always shown, and the other four tab panels start hidden.
                // tab_visibility is read as flags: 2 for spectrum, 4 for predictions and 8 for
                // history, and each modulo test isolates one of these bits. Diagnostics instead
                // needs a value above 16. Example: 14 shows spectrum, predictions and history
                // (14%4=2, 14%8=6, 14%16=14) but not diagnostics, while 30 shows all four.
                myFfmView.Visibility = System.Windows.Visibility.Visible;
                mySpectrumView.Visibility = System.Windows.Visibility.Hidden;
                myPredictions.Visibility = System.Windows.Visibility.Hidden;
                myHistory.Visibility = System.Windows.Visibility.Hidden;
                myDiagOut.Visibility = System.Windows.Visibility.Hidden;
                if (tab_visibility % 4 > 1) mySpectrumView.Visibility = System.Windows.Visibility.Visible;
                if (tab_visibility % 8 > 3) myPredictions.Visibility = System.Windows.Visibility.Visible;
                if (tab_visibility % 16 > 7) myHistory.Visibility = System.Windows.Visibility.Visible;
                if (tab_visibility > 16) myDiagOut.Visibility = System.Windows.Visibility.Visible;


                // While um.running is set, every open UpdateModel window is raised. Setting
                // Topmost to true and back to false brings it in front of the now full-screen
                // window once, without keeping it always on top.
                if (um.running) {
                    for (int i = 0; i < System.Windows.Application.Current.Windows.Count; i++) {
                        if (System.Windows.Application.Current.Windows[i] is UpdateModel) {
                            {
                                System.Windows.Application.Current.Windows[i].Topmost = true;
                                System.Windows.Application.Current.Windows[i].Topmost = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // ShowMessageAsync opens a dialog inside this window with the exception message
                // and stack trace. Its task is not awaited, so OnFFM returns at once and the steps
                // after the failure stay undone.
                DialogManager.ShowMessageAsync(this, Localization.getString("Error"), ex.Message + "\n\n" + ex.StackTrace);
            }
        }
        #endregion

        /// <summary>
        /// Product button of the touch mode (Tag = index in calModels): selects the product as the product box does
        /// and shows the sample entry. A group button (Tag -1) shows the buttons of the group's products instead.
        /// Without a sender (modes without product choice) the current product is taken.
        /// </summary>
        private void OnProductSelect(object sender, RoutedEventArgs e)
        {
            // b is null for the direct call from OnFFM and a Button for a click in the product
            // grid.
            Button b = sender as Button;
            int idx = -1;
            if (b == null)
            {
                // Without a sender, the chosen product is the one whose first model file code
                // equals lastModel. The loop has no break, so with duplicate codes the last match
                // wins. No match falls back to index 0, and an empty calModels leaves -1, which
                // the check below turns into an early return.
                for (int i = 0; i < calModels.Count; i++)
                    if (calModels[i].ModelFiles[0].Code == lastModel) idx = i;
                if (idx < 0 && calModels.Count > 0) idx = 0;
            }
            else idx = (int)b.Tag;
            // A clicked button with a negative Tag can only be a group button from OnFFM; member
            // and product buttons carry indexes of 0 or more.
            if (b != null && idx < 0)
            {
                // The group name is read back from the button's label, which OnFFM set to the
                // trimmed Group text as either a TextBlock or a plain string. So it compares equal
                // to each member's Group.Trim().
                string group = b.Content is TextBlock tb ? tb.Text : b.Content.ToString();
                // Reuses the column count OnFFM created, with at least 1 so the modulo and
                // division can't fail. Every child is cleared, not only buttons. The row
                // definitions stay as built; they suffice because a group never has more members
                // than calModels has entries.
                int anzcols = Math.Max(1, myFFModels.ColumnDefinitions.Count);
                myFFModels.Children.Clear();
                int r = 0;
                for (int i = 0; i < calModels.Count; i++)
                {
                    // Matching is on the trimmed group and case-sensitive, in the same way OnFFM
                    // grouped the models.
                    if (calModels[i].Group == null || calModels[i].Group.Trim() != group) continue;
                    // Member buttons carry their calModels index as Tag and the same handler, so a
                    // click takes the selection path below. They get no colors or tooltips, and
                    // their labels always wrap whatever their length.
                    Button pb = new Button { Height = 90, Width = 190, FontSize = 20, Tag = i, VerticalAlignment = VerticalAlignment.Top };
                    pb.Content = new TextBlock { Text = calModels[i].Name, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
                    pb.Click += OnProductSelect;
                    Grid.SetColumn(pb, r % anzcols);
                    Grid.SetRow(pb, r / anzcols);
                    myFFModels.Children.Add(pb);
                    r++;
                }
                // The grid now shows only the group's members. Nothing is selected yet, and the
                // sample panel stays hidden.
                return;
            }
            // Reached only without a sender and with an empty calModels, where there is nothing to
            // select.
            if (idx < 0) return;
            // the product box's SelectionChanged sets lastModel, model files, sample and file name
            myModels.SelectedIndex = idx;
            // These are copied after the selection, so the names written by the SelectionChanged
            // handler reach the touch fields. If idx equals the current SelectedIndex,
            // SelectionChanged does not fire and the existing names are copied unchanged.
            FFMSamplename.Text = Samplename.Text;
            FFMSampleID.Text = SampleID.Text;
            // Swaps the product grid for the sample entry panel, the reverse of the state OnFFM
            // starts with.
            myFFProductSelect.Visibility = Visibility.Hidden;
            myFFSampleInfo.Visibility = Visibility.Visible;
        }
    }
}
