// Stand-in of PowerPoint's object model (type PpAutoSize).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpAutoSize
    {
        ppAutoSizeMixed = -2,
        ppAutoSizeNone = 0,
        ppAutoSizeShapeToFitText = 1,
    }
}
