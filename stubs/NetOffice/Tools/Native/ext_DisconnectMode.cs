// Stand-in for NetOffice.Tools.Native.ext_DisconnectMode: why the host unloads the add-in.
namespace NetOffice.Tools.Native
{
    public enum ext_DisconnectMode
    {
        ext_dm_HostShutdown = 0,
        ext_dm_UserClosed = 1
    }
}
