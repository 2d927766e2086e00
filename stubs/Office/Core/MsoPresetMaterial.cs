// Stand-in of PowerPoint's object model (type MsoPresetMaterial).
namespace Microsoft.Office.Core
{
    public enum MsoPresetMaterial
    {
        msoPresetMaterialMixed = -2,
        msoMaterialMatte = 1,
        msoMaterialPlastic = 2,
        msoMaterialMetal = 3,
        msoMaterialWireFrame = 4,
        msoMaterialMatte2 = 5,
        msoMaterialPlastic2 = 6,
        msoMaterialMetal2 = 7,
        msoMaterialWarmMatte = 8,
        msoMaterialTranslucentPowder = 9,
        msoMaterialPowder = 10,
        msoMaterialDarkEdge = 11,
        msoMaterialSoftEdge = 12,
        msoMaterialClear = 13,
        msoMaterialFlat = 14,
        msoMaterialSoftMetal = 15,
    }
}
