// Stand-in of PowerPoint's object model (type MsoAutoSize).
namespace Microsoft.Office.Core
{
    public enum MsoAutoSize
    {
        msoAutoSizeMixed = -2,
        msoAutoSizeNone = 0,
        msoAutoSizeShapeToFitText = 1,
        msoAutoSizeTextToFitShape = 2,
    }
}
