using System.ServiceModel;

namespace Scanner
{
    //
    // WCF duplex contracts of the RTD server: a client (the Excel RTD add-in) registers and is called back with each
    // result line.
    //
    [ServiceContract(CallbackContract = typeof(IRTDClient))]
    public interface IRTDServer
    {
        [OperationContract]
        void Register();
        [OperationContract]
        void UnRegister();
    }

    public interface IRTDClient
    {
        [OperationContract(IsOneWay = true)]
        void SendText(string text);
    }
}
