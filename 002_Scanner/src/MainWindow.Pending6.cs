// pending (window part 1): declarations other streams make, only so this branch compiles; the lead removes each block
// once its owner's file is in the build.
namespace Scanner
{
    public partial class MainWindow
    {
        // pending: fields of names-issue6.tsv that MainWindow.Services.cs (services) declares with these values
        ModBus mb = null;
        bool useModbus = false, ModbusUsed = false, useRTDServer = false, RTDServerUsed = false, useMQTTServer = false, MQTTServerUsed = false;
        int report2excel = -1;
        string QRIP = "";
        bool sendSpectra = false;
        string sEmail = "", sServer = "", sPassword = "";
        int sPort = 25;
    }
}
