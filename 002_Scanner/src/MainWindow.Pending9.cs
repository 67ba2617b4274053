// Pending declarations of window part 4 (issue 9): names owned by other streams, declared here only so that this branch
// compiles until the owners' work lands on main; the lead removes each one at merge.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Alligator;
using MahApps.Metro.Controls;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        // pending, window part 1 (issue 6; MainWindow.3.xaml.cs, .4.xaml.cs, .16.xaml.cs and the new fields)
        static string logdir = "c:\\PSU\\ITGNIRS\\";
        bool HistoryDisplay, bias_adjustment_flag;
        string language = "";
        internal string pathimport, pathtemp;
        string[] SampleFields;
        private Task OnInformation(string msg) { return Task.CompletedTask; }
        private void WriteINI() { }
        private void WriteDebug(string content) { WriteDebug(content, 0); }   // part 1 gives WriteDebug's target the default 0
        List<string[]> ReadFromDBHistory() { return new List<string[]>(); }
    }
}
