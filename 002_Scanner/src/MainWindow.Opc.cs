namespace Scanner
{
    public partial class MainWindow
    {
        /// <summary>
        /// OPC settings handed to OPC_Client when OPC is switched on: the server (an opc.tcp address, or the name of a
        /// registered OPC DA server) and the OPC server program started before the session (empty: start none).
        /// </summary>
        string OPCserver = "opc.tcp://localhost:34246";
        string OPCprogram = "";
    }
}
