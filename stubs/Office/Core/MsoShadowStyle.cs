// Stand-in of PowerPoint's object model (type MsoShadowStyle).
namespace Microsoft.Office.Core
{
    public enum MsoShadowStyle
    {
        msoShadowStyleMixed = -2,
        msoShadowStyleInnerShadow = 1,
        msoShadowStyleOuterShadow = 2,
    }
}
