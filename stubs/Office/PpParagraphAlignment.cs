// Stand-in of PowerPoint's object model (type PpParagraphAlignment).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpParagraphAlignment
    {
        ppAlignmentMixed = -2,
        ppAlignLeft = 1,
        ppAlignCenter = 2,
        ppAlignRight = 3,
        ppAlignJustify = 4,
        ppAlignDistribute = 5,
        ppAlignThaiDistribute = 6,
        ppAlignJustifyLow = 7,
    }
}
