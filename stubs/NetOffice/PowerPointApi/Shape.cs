// Stand-in for NetOffice.PowerPointApi.Shape (NetOffice's PowerPoint wrapper); the add-in only names the type in an alias.
namespace NetOffice.PowerPointApi
{
    public class Shape
    {
    }
}
