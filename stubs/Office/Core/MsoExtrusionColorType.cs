// Stand-in of PowerPoint's object model (type MsoExtrusionColorType).
namespace Microsoft.Office.Core
{
    public enum MsoExtrusionColorType
    {
        msoExtrusionColorTypeMixed = -2,
        msoExtrusionColorAutomatic = 1,
        msoExtrusionColorCustom = 2,
    }
}
