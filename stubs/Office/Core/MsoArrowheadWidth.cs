// Stand-in of PowerPoint's object model (type MsoArrowheadWidth).
namespace Microsoft.Office.Core
{
    public enum MsoArrowheadWidth
    {
        msoArrowheadWidthMixed = -2,
        msoArrowheadNarrow = 1,
        msoArrowheadWidthMedium = 2,
        msoArrowheadWide = 3,
    }
}
