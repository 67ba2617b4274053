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
    }
}
