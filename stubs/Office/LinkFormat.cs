// Stand-in of PowerPoint's object model (type LinkFormat).
namespace Microsoft.Office.Interop.PowerPoint
{
    public class LinkFormat : ComObject
    {
    }
}
