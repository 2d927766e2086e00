// Stand-in of PowerPoint's object model (type MsoParagraphAlignment).
namespace Microsoft.Office.Core
{
    public enum MsoParagraphAlignment
    {
        msoAlignMixed = -2,
        msoAlignLeft = 1,
        msoAlignCenter = 2,
        msoAlignRight = 3,
        msoAlignJustify = 4,
        msoAlignDistribute = 5,
        msoAlignThaiDistribute = 6,
        msoAlignJustifyLow = 7,
    }
}
