using System.Linq;

namespace Scanner
{
    public partial class MainWindow
    {
        bool useOPC = false;
        /// <summary>
        /// OPC settings handed to OPC_Client when OPC is switched on: the server (an opc.tcp address, or the name of a
        /// registered OPC DA server) and the OPC server program started before the session (empty: start none).
        /// </summary>
        string OPCserver = "opc.tcp://localhost:34246";
        string OPCprogram = "";

        /// <summary>
        /// Connects OPC with the settings, the mode and the products (names and codes) of the window. OPC UA connects in
        /// the background (a failure there sets opc.OPClevel back to 0); OPC DA answers at once.
        /// </summary>
        private void StartOPC()
        {
            opc = new OPC_Client();
            opc.OPCserver = OPCserver;
            opc.OPCprogram = OPCprogram;
            opc.Mode = Mode;
            opc.debug = debug;
            opc.Products = calModels.Select(c => c.Name).ToArray();
            opc.PCs = calModels.Select(c => c.ModelFiles[0].Code).ToArray();
            OPCused = opc.connect() == 0;
        }
    }
}
