// Stand-in for NetOffice.Tools.Native.ext_ConnectMode: why the host loads the add-in.
namespace NetOffice.Tools.Native
{
    public enum ext_ConnectMode
    {
        ext_cm_AfterStartup = 0,
        ext_cm_Startup = 1,
        ext_cm_External = 2,
        ext_cm_CommandLine = 3
    }
}
