// Stand-in of PowerPoint's object model (type PpShapeFormat).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpShapeFormat
    {
        ppShapeFormatGIF = 0,
        ppShapeFormatJPG = 1,
        ppShapeFormatPNG = 2,
        ppShapeFormatBMP = 3,
        ppShapeFormatWMF = 4,
        ppShapeFormatEMF = 5,
        ppShapeFormatSVG = 6,
    }
}
