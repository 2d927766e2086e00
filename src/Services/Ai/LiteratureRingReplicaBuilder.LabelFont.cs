/*
 * Scales a sector label's font size with the ring radius according to its layer, never going below
 * a fixed floor.
 */
using System;
using System.Windows;
using EVNERIA.Models;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureRingReplicaBuilder
    {
        private static float ResolveLabelFont(LiteratureRingSector sector, float maxR)
        {
            // Layer names match regardless of case. For example, maxR 100 gives an outer size of
            // 4.8, which is raised to 8. Any other layer, null included, uses the 0.042 default.
            if (string.Equals(sector.Layer, "outer", StringComparison.OrdinalIgnoreCase))
                return Math.Max(8f, maxR * 0.048f);
            if (string.Equals(sector.Layer, "category", StringComparison.OrdinalIgnoreCase))
                return Math.Max(9f, maxR * 0.055f);
            return Math.Max(8f, maxR * 0.042f);
        }
    }
}
