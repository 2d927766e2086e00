// Stand-in for NetOffice.OfficeApi.Enums.MsoAutoShapeType (Office autoshape geometries).
namespace NetOffice.OfficeApi.Enums
{
    public enum MsoAutoShapeType
    {
        msoShapeOval = 9
    }
}
