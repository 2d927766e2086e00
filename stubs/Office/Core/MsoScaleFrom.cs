// Stand-in of PowerPoint's object model (type MsoScaleFrom).
namespace Microsoft.Office.Core
{
    public enum MsoScaleFrom
    {
        msoScaleFromTopLeft = 0,
        msoScaleFromMiddle = 1,
        msoScaleFromBottomRight = 2,
    }
}
