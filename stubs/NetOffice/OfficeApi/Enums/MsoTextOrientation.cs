// Stand-in for NetOffice.OfficeApi.Enums.MsoTextOrientation (Office text box orientation).
namespace NetOffice.OfficeApi.Enums
{
    public enum MsoTextOrientation
    {
        msoTextOrientationHorizontal = 1
    }
}
