// Stand-in of PowerPoint's object model (type MsoLineCapStyle).
namespace Microsoft.Office.Core
{
    public enum MsoLineCapStyle
    {
        msoLineCapMixed = -2,
        msoLineCapSquare = 1,
        msoLineCapRound = 2,
        msoLineCapFlat = 3,
    }
}
