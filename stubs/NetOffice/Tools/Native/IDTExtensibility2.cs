// Stand-in for NetOffice.Tools.Native.IDTExtensibility2: the calls a COM add-in host makes on the add-in.
using System;

namespace NetOffice.Tools.Native
{
    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}
