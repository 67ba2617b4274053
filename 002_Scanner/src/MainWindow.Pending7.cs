// pending (issue 7): names of other window parts and services that the measurement path uses, declared here so this
// branch compiles until their owners land on main. The lead removes each block as its owner's declaration arrives.
using Alligator;
using MahApps.Metro.Controls;
using System;
using System.Collections.ObjectModel;
using System.Net.Sockets;

namespace Scanner
{
    public partial class MainWindow : MetroWindow
    {
        // pending: fields of window part 3 (names-issue8.tsv)
        internal RTDServer rtds;
        internal MQTTServer mqtt;
        // pending: services (MainWindow.Services.cs)
        internal int EmailSend(string attachments, string to) => 0;
        internal int EmailSend(string attachments, string to, string subject, string body) => 0;
        private void PublishResults(DateTime dts, string samplename, string sampledesc, int format, int nc, float[] erg, float[] H, string[] names, string[] units, float[] gH, float[] nH) { }
    }

    // pending: services / OPC helpers (first-commit HTTP.cs, OPC_Client.cs)
    class HTTP
    {
        public string[] ename = null; public float[] erg = null; public string[] unit = null; public float[] gH = null; public float[] nH = null;
        public float H = 0; public string sname = ""; public string lproduct = ""; public string lmodelfile = ""; public string status = "started";
    }
}
