/*
 * Holds the settings for a square summary diagram with a center block and up to three ring layers,
 * plus the rules that keep those settings in range. Normalize clamps each size and count, then
 * calls NormalizeCustomPalette and EnsureLayers, so the per-layer list ends up matching
 * RingLayers. ResolveSectorColor maps a block and layer index to a color through
 * SummaryDiagramPalette, and uses the custom hex palette only when one survives normalization.
 * Clone deep-copies the palette list and the layers and then runs EnsureLayers on the copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace EVNERIA.Services
{
    /// <summary>
    /// Per-ring settings: a thickness percentage, an angle offset and semicolon-separated ring
    /// texts.
    /// </summary>
    internal sealed class SquareSummaryLayerOptions
    {
        /// <summary>
        /// EnsureLayers clamps this to 10..100.
        /// </summary>
        public int ThicknessPct { get; set; } = 100;
        /// <summary>
        /// EnsureLayers clamps this to -180..180.
        /// </summary>
        public float AngleOffsetDeg { get; set; }
        public string RingTexts { get; set; } = "ADD TEXT;ADD TEXT;ADD TEXT;ADD TEXT";

        public SquareSummaryLayerOptions Clone()
        {
            return new SquareSummaryLayerOptions
            {
                ThicknessPct = ThicknessPct,
                AngleOffsetDeg = AngleOffsetDeg,
                RingTexts = RingTexts
            };
        }
    }

    internal sealed class SquareSummaryOptions
    {
        /// <summary>
        /// Normalize resets this to 4 whatever value was set.
        /// </summary>
        public int OuterCount { get; set; } = 4;
        public float WidthPt { get; set; } = 520f;
        public float HeightPt { get; set; } = 360f;
        public float SpacingPt { get; set; } = 16f;
        public float CornerRadiusPt { get; set; } = 18f;
        public float CenterSizePt { get; set; } = 120f;
        public float RingThicknessPt { get; set; } = 36f;
        public float GapWidthPt { get; set; } = 0f;
        public float RotationDeg { get; set; } = 0f;
        public bool RoundedRingCaps { get; set; } = true;
        public int RingLayers { get; set; } = 1;
        public float RingLayerGapPt { get; set; } = 8f;
        public SummaryDiagramColorScheme ColorScheme { get; set; }
        public List<string> CustomPaletteHex { get; set; }
        public List<SquareSummaryLayerOptions> Layers { get; set; } = new List<SquareSummaryLayerOptions>();
        public string BlockText { get; set; } = "ADD TEXT";
        /// <summary>
        /// EnsureLayers keeps this equal to Layers[0].RingTexts, and it seeds the first layer when
        /// the list is empty.
        /// </summary>
        public string RingTexts { get; set; } = "ADD TEXT;ADD TEXT;ADD TEXT;ADD TEXT";
        public bool GroupResult { get; set; } = true;

        public bool HasCustomPalette
        {
            get { return CustomPaletteHex != null && CustomPaletteHex.Count > 0; }
        }

        /// <summary>
        /// Pads or trims Layers to RingLayers after clamping RingLayers to 1..3, replaces null
        /// entries and clamps each entry. Example: RingLayers 5 with an empty list becomes 3
        /// layers; the first takes RingTexts and the other two take the placeholder text.
        /// </summary>
        public void EnsureLayers()
        {
            RingLayers = Math.Max(1, Math.Min(3, RingLayers));

            if (Layers == null)
                Layers = new List<SquareSummaryLayerOptions>();

            while (Layers.Count < RingLayers)
            {
                // Only the first padded layer inherits RingTexts; any further padding gets the
                // placeholder.
                string source = Layers.Count == 0 && !string.IsNullOrWhiteSpace(RingTexts)
                    ? RingTexts
                    : "ADD TEXT;ADD TEXT;ADD TEXT;ADD TEXT";
                Layers.Add(new SquareSummaryLayerOptions { RingTexts = source });
            }

            // Layers are removed from the end, so lower indices keep their settings.
            while (Layers.Count > RingLayers)
                Layers.RemoveAt(Layers.Count - 1);

            for (int i = 0; i < Layers.Count; i++)
            {
                if (Layers[i] == null)
                    Layers[i] = new SquareSummaryLayerOptions();

                Layers[i].ThicknessPct = Math.Max(10, Math.Min(100, Layers[i].ThicknessPct));
                Layers[i].AngleOffsetDeg = Math.Max(-180f, Math.Min(180f, Layers[i].AngleOffsetDeg));
                if (string.IsNullOrWhiteSpace(Layers[i].RingTexts))
                    Layers[i].RingTexts = "ADD TEXT;ADD TEXT;ADD TEXT;ADD TEXT";
            }

            // Keep legacy field aligned to the first layer's text
            RingTexts = Layers[0].RingTexts;
        }

        /// <summary>
        /// The order of clamps matters. CenterSizePt is capped at 0.9 of the smaller clamped side,
        /// and RingThicknessPt at 0.45 of the clamped center. Example: 520x360 with center 400
        /// gives a center of 324, and a thickness of 36 stays under its cap of 145.8.
        /// </summary>
        public void Normalize()
        {
            OuterCount = 4;
            WidthPt = Math.Max(120f, Math.Min(1200f, WidthPt));
            HeightPt = Math.Max(100f, Math.Min(900f, HeightPt));
            SpacingPt = Math.Max(4f, Math.Min(80f, SpacingPt));
            CornerRadiusPt = Math.Max(0f, Math.Min(60f, CornerRadiusPt));
            // The floor of 40 never exceeds the cap, because the smaller side is at least 100,
            // giving a cap of at least 90. Likewise the thickness cap is at least 18, which is
            // above its floor of 8.
            CenterSizePt = Math.Max(40f, Math.Min(Math.Min(WidthPt, HeightPt) * 0.9f, CenterSizePt));
            RingThicknessPt = Math.Max(8f, Math.Min(CenterSizePt * 0.45f, RingThicknessPt));
            GapWidthPt = Math.Max(0f, Math.Min(40f, GapWidthPt));
            RingLayers = Math.Max(1, Math.Min(3, RingLayers));
            RingLayerGapPt = Math.Max(2f, Math.Min(40f, RingLayerGapPt));

            if (string.IsNullOrWhiteSpace(BlockText))
                BlockText = "ADD TEXT";
            if (string.IsNullOrWhiteSpace(RingTexts))
                RingTexts = "ADD TEXT;ADD TEXT;ADD TEXT;ADD TEXT";

            NormalizeCustomPalette();
            EnsureLayers();
        }

        /// <summary>
        /// Skips blank entries, normalizes each hex with a fixed fallback value, and drops
        /// duplicates case-insensitively while keeping the first occurrence. An empty result
        /// becomes null, so HasCustomPalette then reads false.
        /// </summary>
        public void NormalizeCustomPalette()
        {
            if (CustomPaletteHex == null || CustomPaletteHex.Count == 0)
            {
                CustomPaletteHex = null;
                return;
            }

            var normalized = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in CustomPaletteHex)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string hex = ColorTools.ColorCore.NormalizeHex(raw, "#808080");
                if (seen.Add(hex))
                    normalized.Add(hex);
            }

            CustomPaletteHex = normalized.Count > 0 ? normalized : null;
        }

        /// <summary>
        /// The layer index is first clamped to 0..RingLayers-1. Without a custom palette, the block
        /// index is doubled and the layer index is used as is. With a custom palette, the block
        /// index is used directly and the layer order is reversed. Example: with RingLayers 3,
        /// layer 0 gives outerIndex 2 with a custom palette and 0 without one.
        /// </summary>
        public Color ResolveSectorColor(int blockIndex, int squareLayerIndex)
        {
            int paletteBlockIndex = HasCustomPalette ? blockIndex : blockIndex * 2;
            int normalizedLayerIndex = Math.Max(1, RingLayers);
            int clampedLayerIndex = Math.Max(0, Math.Min(normalizedLayerIndex - 1, squareLayerIndex));
            int outerIndex = HasCustomPalette
                ? Math.Max(0, normalizedLayerIndex - 1 - clampedLayerIndex)
                : clampedLayerIndex;
            if (HasCustomPalette)
            {
                // Passes a copy of the palette list inside a new SummaryDiagramOptions.
                return SummaryDiagramPalette.GetSectorColor(new SummaryDiagramOptions
                {
                    CustomPaletteHex = new List<string>(CustomPaletteHex),
                    LayerCount = normalizedLayerIndex,
                    ColorScheme = ColorScheme
                }, paletteBlockIndex, outerIndex);
            }

            return SummaryDiagramPalette.GetSectorColor(ColorScheme, paletteBlockIndex, outerIndex, normalizedLayerIndex);
        }

        /// <summary>
        /// Null layers become defaults before copying. The final EnsureLayers can make the clone
        /// differ from an unnormalized source, for example by trimming or padding its layers.
        /// </summary>
        public SquareSummaryOptions Clone()
        {
            var clone = new SquareSummaryOptions
            {
                OuterCount = OuterCount,
                WidthPt = WidthPt,
                HeightPt = HeightPt,
                SpacingPt = SpacingPt,
                CornerRadiusPt = CornerRadiusPt,
                CenterSizePt = CenterSizePt,
                RingThicknessPt = RingThicknessPt,
                GapWidthPt = GapWidthPt,
                RotationDeg = RotationDeg,
                RoundedRingCaps = RoundedRingCaps,
                RingLayers = RingLayers,
                RingLayerGapPt = RingLayerGapPt,
                ColorScheme = ColorScheme,
                CustomPaletteHex = CustomPaletteHex != null ? new List<string>(CustomPaletteHex) : null,
                BlockText = BlockText,
                RingTexts = RingTexts,
                GroupResult = GroupResult,
                Layers = new List<SquareSummaryLayerOptions>()
            };

            if (Layers != null)
            {
                foreach (var layer in Layers)
                    clone.Layers.Add((layer ?? new SquareSummaryLayerOptions()).Clone());
            }

            clone.EnsureLayers();
            return clone;
        }
    }
}
