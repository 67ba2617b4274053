using System;

namespace Scanner
{
    //
    // State of a remote scan for the web clients, beside HTTP: the scan's end sets status and calls Status().
    // The tree has no WebSocket endpoint or setting for it, so Status() only reports the state.
    //
    class WSServer
    {
        public string status = "started";

        public void Status()
        {
            Console.WriteLine("WS status: " + status);
        }
    }
}
