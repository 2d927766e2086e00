using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services.CoreShell
{
    internal static partial class CoreShellDakeTemplate
    {
        /// <summary>Bulge of a cut face into the opening, as a fraction of the radius.</summary>
        private const float FaceBulge = 0.473f;

        /// <summary>Inner wall radius of the template (16% shell) as a fraction of the outer radius.</summary>
        private const float InnerWallFraction = 0.84f;

        // Unit-radius outlines of the 90° template: opening from 0° (up) clockwise to 90° (right), y downward.
        private static readonly (float x, float y)[] OuterQuarterCutNorm = OuterForAperture(0f, 0f, 1f, 0f, 90f).ToArray();

        /// <summary>Quarter ellipse standing on the first cut edge and bulging into the opening.</summary>
        private static readonly (float x, float y)[] VerticalFaceNorm = FaceNorm(t => (FaceBulge * (float)Math.Sin(t), -(float)Math.Cos(t)));

        /// <summary>Quarter ellipse lying on the second cut edge and bulging into the opening.</summary>
        private static readonly (float x, float y)[] HorizontalFaceNorm = FaceNorm(t => ((float)Math.Cos(t), -FaceBulge * (float)Math.Sin(t)));

        /// <summary>Inner wall seen on both faces: the union of the two face ellipses, shrunk to the inner wall radius.</summary>
        private static readonly (float x, float y)[] InnerLayer1Norm = FaceNorm(t =>
        {
            float s = (float)Math.Sin(t), c = (float)Math.Cos(t);
            float rv = 1f / (float)Math.Sqrt(s * s / (FaceBulge * FaceBulge) + c * c);
            float rh = 1f / (float)Math.Sqrt(s * s + c * c / (FaceBulge * FaceBulge));
            float r = InnerWallFraction * Math.Max(rv, rh);
            return (r * s, -r * c);
        });

        /// <summary>Kits for every whole aperture from 28° to 150°, made by stretching the 90° template around the centre.</summary>
        private static readonly ApertureKit[] BakedKits = Enumerable.Range(28, 123).Select(i => (float)i).Where(a => a != 90f)
            .Select(a => new ApertureKit(a, Remap(OuterQuarterCutNorm, a), Remap(VerticalFaceNorm, a), Remap(HorizontalFaceNorm, a), Remap(InnerLayer1Norm, a)))
            .ToArray();

        /// <summary>The centre followed by points for t = 0..90° (radians passed to the sampler).</summary>
        private static (float x, float y)[] FaceNorm(Func<double, (float x, float y)> at)
        {
            var pts = new List<(float x, float y)> { (0f, 0f) };
            for (int i = 0; i <= 36; i++)
                pts.Add(at(i * Math.PI / 72));
            return pts.ToArray();
        }

        /// <summary>Maps polar angles 0..90° onto 0..aperture and 90..360° onto aperture..360°, keeping radii.</summary>
        private static (float x, float y)[] Remap((float x, float y)[] norm, float apertureDeg)
        {
            return norm.Select(p =>
            {
                float r = (float)Math.Sqrt(p.x * p.x + p.y * p.y);
                if (r < 1e-6f)
                    return p;
                float deg = NormalizeDeg((float)(Math.Atan2(p.x, -p.y) * 180.0 / Math.PI));
                if (deg > 359.9f)
                    deg = 0f;
                deg = deg <= 90f ? deg * apertureDeg / 90f : apertureDeg + (deg - 90f) * (360f - apertureDeg) / 270f;
                Polar(0f, 0f, r, deg, out float x, out float y);
                return (x, y);
            }).ToArray();
        }
    }
}
