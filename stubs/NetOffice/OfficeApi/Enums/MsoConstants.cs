// Stand-in for NetOffice.OfficeApi.Enums.MsoConstants (Office constants); the add-in only names the type in an alias.
namespace NetOffice.OfficeApi.Enums
{
    public enum MsoConstants
    {
    }
}
