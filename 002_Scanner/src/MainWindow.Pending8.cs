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
        // pending: names-issue7.tsv

        // pending: services (MainWindow.Services.cs)
    }
}
