// Stand-in of PowerPoint's object model (type MsoArrowheadLength).
namespace Microsoft.Office.Core
{
    public enum MsoArrowheadLength
    {
        msoArrowheadLengthMixed = -2,
        msoArrowheadShort = 1,
        msoArrowheadLengthMedium = 2,
        msoArrowheadLong = 3,
    }
}
