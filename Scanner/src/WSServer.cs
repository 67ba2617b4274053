using System;

namespace Scanner
{
    //
    // State of a remote scan for the web clients, beside HTTP: the scan's end sets status and calls Status().
    // There is no WebSocket endpoint, so Status() only writes the state to the console.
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
