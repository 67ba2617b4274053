// pending (issue 8): names of other window parts and services that the diagnostics part uses, declared here so this
// branch compiles until their owners land on main. The lead removes each block as its owner's declaration arrives.
using Alligator;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        // pending: names-issue6.tsv
        internal int diag_repeats = 3;
        internal float diag_res = 2;
        internal int diag_ss = 10;
        internal int diag_select = 1;
        internal string lastDiagnostics = "";
        internal System.Windows.Controls.TabControl TC2 = new System.Windows.Controls.TabControl();

        // pending: names-issue7.tsv

        // pending: first-commit members of files not yet in the build (MainWindow.2/.3/.4/.16.xaml.cs)
        private void Save2DB(Spectra spc, string text, DateTime dt, string sn, int diag_ss) { }
        private void Save2DB(double[] data, string text, string desc, DateTime dt, string sn, int diag_ss) { }
        void ReadFromDB(List<object> result, string text) { }

        // pending: services (MainWindow.Services.cs)
    }
}
