// Stand-in of PowerPoint's object model (type MsoFillType).
namespace Microsoft.Office.Core
{
    public enum MsoFillType
    {
        msoFillMixed = -2,
        msoFillSolid = 1,
        msoFillPatterned = 2,
        msoFillGradient = 3,
        msoFillTextured = 4,
        msoFillBackground = 5,
        msoFillPicture = 6,
    }
}
