/*
 * Holds the settings for a numbered step badge, with clamping and copying.
 */
using System;

namespace EVNERIA.Services
{
    public sealed class SchematicStepBadgeOptions
    {
        public int StartNumber { get; set; } = 1;
        public float DiameterMm { get; set; } = 8f;
        public int FillOleRgb { get; set; } = 0x00C07000;
        public int Corner { get; set; }

        public void Normalize()
        {
            // For example, DiameterMm 2 becomes 4 and Corner 5 becomes 3; FillOleRgb is not
            // clamped.
            StartNumber = Math.Max(0, Math.Min(999, StartNumber));
            DiameterMm = Math.Max(4f, Math.Min(30f, DiameterMm));
            Corner = Math.Max(0, Math.Min(3, Corner));
        }

        /// <summary>
        /// All four properties are value types, so the shallow copy does not share state.
        /// </summary>
        public SchematicStepBadgeOptions Clone()
            => (SchematicStepBadgeOptions)MemberwiseClone();
    }
}
