// Stand-in for NetOffice.PowerPointApi.Application (NetOffice's PowerPoint wrapper); the add-in only names the type in an alias.
namespace NetOffice.PowerPointApi
{
    public class Application
    {
    }
}
