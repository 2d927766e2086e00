/*
 * Holds the settings for the built-in sphere modeler, with defaults set on each property.
 * Normalize clamps the numeric settings into fixed ranges, and Clone returns an independent copy.
 */
using System;

namespace EVNERIA.Services.BuiltinModeler {
    internal sealed class BuiltinModelerOptions {
        public BuiltinSphereMode Mode { get; set; } = BuiltinSphereMode.Rough;
        public float RadiusPt { get; set; } = 72f;
        public float Roughness { get; set; } = 0.18f;
        public int BumpCount { get; set; } = 64;
        public int Segments { get; set; } = 14;
        public int Rings { get; set; } = 10;
        public int Seed { get; set; } = 42;
        public int FillOleRgb { get; set; } = 0x5B9BD5;
        public bool GroupResult { get; set; } = true;

        /// <summary>
        /// Clamps each numeric setting into its range. For example, RadiusPt 300 becomes 240,
        /// Roughness -0.1 becomes 0, and Segments 3 becomes 6. Mode, Seed, FillOleRgb and
        /// GroupResult are left as they are.
        /// </summary>
        public void Normalize() {
            RadiusPt = Math.Max(12f, Math.Min(240f, RadiusPt));
            Roughness = Math.Max(0f, Math.Min(0.55f, Roughness));
            BumpCount = Math.Max(8, Math.Min(200, BumpCount));
            Segments = Math.Max(6, Math.Min(20, Segments));
            Rings = Math.Max(4, Math.Min(16, Rings));
            while (Rings * Segments * 2 > 2200 && Rings > 4) { Rings--; }
            while (Rings * Segments * 2 > 2200 && Segments > 6) { Segments--; }
        }

        /// <summary>
        /// Copies all nine settings into a new instance, so a caller can change the copy without
        /// touching this one.
        /// </summary>
        public BuiltinModelerOptions Clone() {
            return new BuiltinModelerOptions {
                Mode = Mode,
                RadiusPt = RadiusPt,
                Roughness = Roughness,
                BumpCount = BumpCount,
                Segments = Segments,
                Rings = Rings,
                Seed = Seed,
                FillOleRgb = FillOleRgb,
                GroupResult = GroupResult
            };
        }
    }
}
