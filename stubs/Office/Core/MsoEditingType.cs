// Stand-in of PowerPoint's object model (type MsoEditingType).
namespace Microsoft.Office.Core
{
    public enum MsoEditingType
    {
        msoEditingAuto = 0,
        msoEditingCorner = 1,
        msoEditingSmooth = 2,
        msoEditingSymmetric = 3,
    }
}
