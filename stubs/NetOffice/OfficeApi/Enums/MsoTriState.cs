// Stand-in for NetOffice.OfficeApi.Enums.MsoTriState (Office's tri-state boolean).
namespace NetOffice.OfficeApi.Enums
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0
    }
}
