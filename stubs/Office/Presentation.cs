// Stand-in of PowerPoint's object model (type Presentation).
namespace Microsoft.Office.Interop.PowerPoint
{
    public class Presentation : _Presentation
    {
    }
}
