// Stand-in of PowerPoint's object model (type PpExportMode).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpExportMode
    {
        ppRelativeToSlide = 1,
        ppClipRelativeToSlide = 2,
        ppScaleToFit = 3,
        ppScaleXY = 4,
    }
}
