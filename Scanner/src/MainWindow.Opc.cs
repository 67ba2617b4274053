using System;
using System.Linq;
using System.Windows.Threading;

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
            StartOPCCommands();
        }

        DispatcherTimer opcTimer = null;
        bool opcCommandTaken = false;
        /// <summary>
        /// Mode 5: each second reads BlueScan.Control with the sample and product the control system wrote (readItem
        /// fills OPC_* after the check, so a tick sees the previous tick's values). A command other than the program's
        /// own texts starts one remote scan; worker_RunWorkerCompleted_b writes "WAITING" again.
        /// </summary>
        private void StartOPCCommands()
        {
            if (opcTimer != null) return;
            opcTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            opcTimer.Tick += (o, e) =>
            {
                if (!OPCused || Mode != 5) return;
                string cmd = opc.OPC_Command;
                if (cmd == "WAITING") opcCommandTaken = false;
                else if (cmd != "" && cmd != "BlueScan started" && cmd != "BlueScan stopped" && !opcCommandTaken)
                {
                    opcCommandTaken = true;
                    OnScanRemote(opc.OPC_SName, opc.OPC_SDesc, "", opc.OPC_MPC == "" ? "0" : opc.OPC_MPC);
                }
                opc.readItem("BlueScan.Sample.Name");
                opc.readItem("BlueScan.Sample.Description");
                opc.readItem("BlueScan.Product.Productcode");
                opc.readItem("BlueScan.Control");
            };
            opcTimer.Start();
        }
    }
}
