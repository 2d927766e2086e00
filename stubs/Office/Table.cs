// Stand-in of PowerPoint's object model (type Table).
namespace Microsoft.Office.Interop.PowerPoint
{
    public class Table : ComObject
    {
    }
}
