// Stand-in for NetOffice.OfficeApi.IRibbonControl: implemented by the host, it names the ribbon control of a callback.
namespace NetOffice.OfficeApi
{
    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
        object Context { get; }
    }
}
