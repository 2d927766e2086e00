// Stand-in of PowerPoint's object model (type PpPrintHandoutOrder).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpPrintHandoutOrder
    {
        ppPrintHandoutVerticalFirst = 1,
        ppPrintHandoutHorizontalFirst = 2,
    }
}
