/*
 * Repairs a CifRenderOptions instance in place and returns it, or returns a fresh default instance
 * when given null. Bond tolerance and outline width are clamped into their ranges, bond radius is
 * clamped at the top but reset to 0.15 at the bottom, and an out-of-range atom radius is reset to
 * 0.75.
 */
namespace EVNERIA.Services.Cif
{
    internal static class CifRenderOptionsSanitizer
    {
        internal const double BondRadiusMin = 0.04;

        internal const double BondRadiusMax = 1.0;

        internal const double BondToleranceMin = 0.85;

        internal const double BondToleranceMax = 2.0;

        internal static CifRenderOptions Sanitize(CifRenderOptions options)
        {
            options = options ?? new CifRenderOptions();
            if (options.BondRadiusScale > BondRadiusMax)
            {
                options.BondRadiusScale = BondRadiusMax;
            }
            // For example 0.01 becomes 0.15, not BondRadiusMin.
            if (options.BondRadiusScale < BondRadiusMin)
            {
                options.BondRadiusScale = 0.15;
            }
            if (options.BondTolerance > BondToleranceMax)
            {
                options.BondTolerance = BondToleranceMax;
            }
            if (options.BondTolerance < BondToleranceMin)
            {
                options.BondTolerance = BondToleranceMin;
            }

            // The accepted atom range is [0.35, 1.10]; both 1.5 and 0.2 end up as 0.75.
            if (options.AtomRadiusScale > 1.10)
            {
                options.AtomRadiusScale = 0.75;
            }
            if (options.AtomRadiusScale < 0.35)
            {
                options.AtomRadiusScale = 0.75;
            }

            if (options.OutlineWidth < 0)
            {
                options.OutlineWidth = 0;
            }
            if (options.OutlineWidth > 0.02)
            {
                options.OutlineWidth = 0.02;
            }

            // The single SupercellRepeat is copied to all three axes only when every axis count is
            // unset (zero or less): 2 with axes 0,0,0 gives 2,2,2, while any positive axis leaves
            // all three untouched.
            if (options.SupercellRepeat > 0 && options.SupercellRepeatX <= 0 && options.SupercellRepeatY <= 0 && options.SupercellRepeatZ <= 0)
            {
                options.SupercellRepeatX = options.SupercellRepeat;
                options.SupercellRepeatY = options.SupercellRepeat;
                options.SupercellRepeatZ = options.SupercellRepeat;
            }

            return options;
        }
    }
}
