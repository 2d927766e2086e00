namespace EVNERIA.Services
{
    /// <summary>
    /// Static class with no members, so it holds no state.
    /// </summary>
    public static partial class SchematicAssetHueRecolorService
    {
    }
}
