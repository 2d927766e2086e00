// Stand-in of PowerPoint's object model (type MsoDistributeCmd).
namespace Microsoft.Office.Core
{
    public enum MsoDistributeCmd
    {
        msoDistributeHorizontally = 0,
        msoDistributeVertically = 1,
    }
}
