// Stand-in for NetOffice.PowerPointApi.TextFrame (NetOffice's PowerPoint wrapper); the add-in only names the type in an alias.
namespace NetOffice.PowerPointApi
{
    public class TextFrame
    {
    }
}
