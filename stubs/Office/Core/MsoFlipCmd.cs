// Stand-in of PowerPoint's object model (type MsoFlipCmd).
namespace Microsoft.Office.Core
{
    public enum MsoFlipCmd
    {
        msoFlipHorizontal = 0,
        msoFlipVertical = 1,
    }
}
