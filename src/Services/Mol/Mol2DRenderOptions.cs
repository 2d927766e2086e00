/*
 * Holds mutable settings for drawing a molecule in 2D: a mode, visibility and colour flags, a bond
 * colour value, an overall size, and scale factors for atoms, bonds and font.
 */
namespace EVNERIA.Services.Mol;

internal sealed class Mol2DRenderOptions
{
    internal Mol2DRenderMode Mode { get; set; }

    internal bool HideCarbon { get; set; }

    internal bool InsertCaptionSeparately { get; set; }

    /// <summary>
    /// Unlike the flags above, these two default to true.
    /// </summary>
    internal bool HideHydrogen { get; set; } = true;
    internal bool UseElementColors { get; set; } = true;
    internal int BondOleRgb { get; set; } = 0x2D2D2D;

    internal float OverallSizePt { get; set; } = 205f;
    internal float AtomScale { get; set; } = 1f;
    internal float BondScale { get; set; } = 1f;
    internal float FontScale { get; set; } = 1f;
}
