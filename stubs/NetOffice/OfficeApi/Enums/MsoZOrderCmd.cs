// Stand-in for NetOffice.OfficeApi.Enums.MsoZOrderCmd (Office z-order commands).
namespace NetOffice.OfficeApi.Enums
{
    public enum MsoZOrderCmd
    {
        msoBringToFront = 0
    }
}
