// Stand-in of PowerPoint's object model (type MsoVerticalAnchor).
namespace Microsoft.Office.Core
{
    public enum MsoVerticalAnchor
    {
        msoVerticalAnchorMixed = -2,
        msoAnchorTop = 1,
        msoAnchorTopBaseline = 2,
        msoAnchorMiddle = 3,
        msoAnchorBottom = 4,
        msoAnchorBottomBaseLine = 5,
    }
}
