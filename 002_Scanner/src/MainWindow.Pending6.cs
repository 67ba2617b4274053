// pending (window part 1): shells of classes other streams write (Modbus.cs, OPC_Client.cs, RTDServer.cs, the
// mqtt class, Alligator.Spectra), only so this branch compiles; the lead removes them once the owners' land.
namespace Scanner
{
    class ModBus { }
    class OPC_Client { }
    class RTDServer { }
    class MQTT { }
}
namespace Alligator
{
    public class Spectra { }
}
