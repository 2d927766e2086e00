// Stand-in of PowerPoint's object model (type MsoLineStyle).
namespace Microsoft.Office.Core
{
    public enum MsoLineStyle
    {
        msoLineStyleMixed = -2,
        msoLineSingle = 1,
        msoLineThinThin = 2,
        msoLineThinThick = 3,
        msoLineThickThin = 4,
        msoLineThickBetweenThin = 5,
    }
}
