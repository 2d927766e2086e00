// Stand-in of PowerPoint's object model (type MsoSegmentType).
namespace Microsoft.Office.Core
{
    public enum MsoSegmentType
    {
        msoSegmentLine = 0,
        msoSegmentCurve = 1,
    }
}
