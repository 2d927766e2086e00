// Stand-in of PowerPoint's object model (type MsoAlignCmd).
namespace Microsoft.Office.Core
{
    public enum MsoAlignCmd
    {
        msoAlignLefts = 0,
        msoAlignCenters = 1,
        msoAlignRights = 2,
        msoAlignTops = 3,
        msoAlignMiddles = 4,
        msoAlignBottoms = 5,
    }
}
