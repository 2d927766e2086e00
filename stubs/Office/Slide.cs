// Stand-in of PowerPoint's object model (type Slide).
namespace Microsoft.Office.Interop.PowerPoint
{
    public class Slide : _Slide
    {
    }
}
