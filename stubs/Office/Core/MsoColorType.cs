// Stand-in of PowerPoint's object model (type MsoColorType).
namespace Microsoft.Office.Core
{
    public enum MsoColorType
    {
        msoColorTypeMixed = -2,
        msoColorTypeRGB = 1,
        msoColorTypeScheme = 2,
    }
}
