/*
 * Color presets and lattice kinds. Both number from 0 in written order, so ScientificBlue and
 * SimpleCubic are the defaults.
 */
namespace EVNERIA.Services.Lattice
{
    internal enum LatticeColorPreset
    {
        ScientificBlue,
        SteelGray,
        Emerald,
        Amber,
        Violet,
    }

    /// <summary>
    /// Nine kinds, 0 to 8. Persisted integers keep their meaning only while this order holds.
    /// </summary>
    internal enum LatticeKind
    {
        SimpleCubic,
        FaceCenteredCubic,
        BodyCenteredCubic,
        BaseCenteredCubic,
        HexagonalClosePacked,
        SpiralArray,
        UniformSurfacePoints,
        RadialLattice,
        GoldenLattice,
    }
}
