// Stand-in of PowerPoint's object model (type EApplication_AfterShapeSizeChangeEventHandler).
namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_AfterShapeSizeChangeEventHandler(Shape shp);
}
