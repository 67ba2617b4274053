// pending (window part 1): shells of classes/members other streams write (Modbus.cs, OPC_Client.cs, RTDServer.cs,
// the mqtt class, Alligator.Spectra, MainWindow.wnw), only so this branch compiles; the lead removes them once the owners' land.
namespace Scanner
{
    class ModBus { public bool debug, started, start_finished; public void connect() { } public void disconnect() { } }
    class OPC_Client { public void writeItem(string itemName, object itemValue) { } public void disconnect() { } }
    class RTDServer { public void StartServer() { } public void StopServer() { } }
    class MQTT { public void StartServer() { } public void StopServer() { } public void write(string topic, string value) { } }
    public partial class MainWindow { public static int wnw = 700; }
}
namespace Alligator
{
    public class Spectra
    {
        public int ns, nw; public float sw, ew; public float[] spect; public float[,] l_spect; public string samplename = "";
        public int[] ll_dates, l_pcode; public string[] l_samplename, l_sampleid;
        public Spectra() { } public Spectra(int ns, int nw) { }
    }
}
namespace Scanner
{
    // pending: pathini (issue 7), pathexport (issue 9), Encryption (engine), ReadFromDB(List<object>, ...) of
    // MainWindow.xaml.predctionold.cs (issue 9) so updateHistory compiles.
    public partial class MainWindow
    {
        internal string pathini, pathexport;
        private string[] ReadFromDB(System.Collections.Generic.List<object> hist, string pc, string modelname, int number, string lastModel) { return null; }
    }
    static class Encryption { public static string SimpleDecrypt(string s, byte[] key, byte[] iv, int n) { return ""; } }
}
namespace Scanner
{
    // pending: the plot myCanvas1 and PaintOnCanvas come with window part 2 (issue 7, stubs/OxyPlot.Wpf).
    public partial class MainWindow
    {
        internal object myCanvas1;
        private void PaintOnCanvas(object plot, float[,] spectra, int n, int nw, float sw, float ew, string ylabel) { }
    }
}
