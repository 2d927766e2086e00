// Stand-in of PowerPoint's object model (type MsoPresetTexture).
namespace Microsoft.Office.Core
{
    public enum MsoPresetTexture
    {
        msoPresetTextureMixed = -2,
        msoTexturePapyrus = 1,
        msoTextureCanvas = 2,
        msoTextureDenim = 3,
        msoTextureWovenMat = 4,
        msoTextureWaterDroplets = 5,
        msoTexturePaperBag = 6,
    }
}
