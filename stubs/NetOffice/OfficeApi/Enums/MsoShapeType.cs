// Stand-in for NetOffice.OfficeApi.Enums.MsoShapeType (Office shape kinds).
namespace NetOffice.OfficeApi.Enums
{
    public enum MsoShapeType
    {
        msoAutoShape = 1,
        msoGroup = 6
    }
}
