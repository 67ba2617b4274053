// pending (window part 1): declarations other streams make, only so this branch compiles; the lead removes each block
// once its owner's file is in the build.
namespace Scanner
{
    // pending: OPC_Client.cs (OPC helper) is not in the build yet.
    class OPC_Client { public void writeItem(string itemName, object itemValue) { } public void disconnect() { } }

    public partial class MainWindow
    {
        // pending: fields of names-issue6.tsv that MainWindow.Services.cs (services) declares with these values
        ModBus mb = null;
        RTDServer rtds = new RTDServer();
        MQTTServer mqtt = new MQTTServer();
        bool useModbus = false, ModbusUsed = false, useRTDServer = false, RTDServerUsed = false, useMQTTServer = false, MQTTServerUsed = false;
        int report2excel = -1;
        string QRIP = "";
        bool sendSpectra = false;
        string sEmail = "", sServer = "", sPassword = "";
        int sPort = 25;

        // pending: pathini (issue 7), pathexport (issue 9)
        internal string pathini, pathexport;
        // pending: updateHistory comes with Main.HistoryWin.cs (issue 9)
        private void updateHistory() { }
        // pending: the plot myCanvas1 and PaintOnCanvas come with window part 2 (issue 7, stubs/OxyPlot.Wpf)
        internal object myCanvas1;
        private void PaintOnCanvas(object plot, float[,] spectra, int n, int nw, float sw, float ew, string ylabel) { }
    }
}
