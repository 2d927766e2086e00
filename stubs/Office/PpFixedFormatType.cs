// Stand-in of PowerPoint's object model (type PpFixedFormatType).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpFixedFormatType
    {
        ppFixedFormatTypeXPS = 1,
        ppFixedFormatTypePDF = 2,
    }
}
