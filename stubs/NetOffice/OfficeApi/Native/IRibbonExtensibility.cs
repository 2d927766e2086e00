// Stand-in for NetOffice.OfficeApi.Native.IRibbonExtensibility: the host asks the add-in for its ribbon XML.
namespace NetOffice.OfficeApi.Native
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }
}
