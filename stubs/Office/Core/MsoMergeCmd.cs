// Stand-in of PowerPoint's object model (type MsoMergeCmd).
namespace Microsoft.Office.Core
{
    public enum MsoMergeCmd
    {
        msoMergeUnion = 1,
        msoMergeCombine = 2,
        msoMergeIntersect = 3,
        msoMergeSubtract = 4,
        msoMergeFragment = 5,
    }
}
