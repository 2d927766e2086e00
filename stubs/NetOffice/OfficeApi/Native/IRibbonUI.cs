// Stand-in for NetOffice.OfficeApi.Native.IRibbonUI: implemented by the host, it re-reads ribbon callbacks.
namespace NetOffice.OfficeApi.Native
{
    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }
}
