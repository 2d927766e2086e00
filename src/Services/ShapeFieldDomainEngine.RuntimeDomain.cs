/*
 * Builds a weight field over a slide region from one or two layers and draws it as a grid of
 * tinted tiles. RuntimeDomain wraps the options and a primary and optional secondary RuntimeLayer.
 * It shapes each layer's raw 0..1 weight with the same falloff curve, blends the two, optionally
 * inverts the result and clamps it. RuntimeLayer computes the raw weight and inside/outside tests
 * for its region kind. Bounds, centre and depth range come from the primary layer only.
 * DrawHeatmap samples SampleStrength at the centre of each grid cell and adds one shape per
 * visible cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static partial class ShapeFieldDomainEngine
    {
        /// <summary>
        /// Samples a res-by-res grid across the primary bounds, all at the primary's mid depth, so
        /// a volume domain shows only its centre slice. Each tile is 70% of its cell and centred on
        /// the sample point.
        /// </summary>
        private static void DrawHeatmap(Slide slide, RuntimeDomain domain)
        {
            // Clamps the grid to 8..36 per side, so at most 1296 tiles. A setting of 50 gives 36
            // and a setting of 4 gives 8.
            int res = Math.Max(8, Math.Min(36, domain.Options.HeatmapResolution));
            // The 1-point floor keeps the step sizes positive for degenerate bounds.
            float width = Math.Max(1, domain.Primary.Right - domain.Primary.Left);
            float height = Math.Max(1, domain.Primary.Bottom - domain.Primary.Top);
            float stepX = width / res;
            float stepY = height / res;
            float z = domain.Primary.CenterZ;
            dynamic dynSlide = slide;
            for (int yi = 0; yi < res; yi++)
            for (int xi = 0; xi < res; xi++)
            {
                // Cell centre: with Left 0, width 100 and res 10, stepX is 10 and xi 0 samples x =
                // 5.
                float x = domain.Primary.Left + (xi + 0.5f) * stepX;
                float y = domain.Primary.Top + (yi + 0.5f) * stepY;
                float value = domain.SampleStrength(x, y, z);
                // Cells weaker than 0.05 get no tile, so empty areas stay bare.
                if (value < 0.05f) continue;
                // A failure while creating or styling one tile drops that tile and the loop
                // continues.
                try
                {
                    Shape shape = dynSlide.Shapes.AddShape(
                        9,
                        x - stepX * 0.35f,
                        y - stepY * 0.35f,
                        stepX * 0.7f,
                        stepY * 0.7f);
                    shape.Name = "EVNERIA_FIELD_HEAT_" + xi + "_" + yi;
                    dynamic shp = shape;
                    shp.Line.Visible = 0;
                    // Colour ramp: value 1 gives (255, 0, 0), 0.5 gives (127, 40, 127) and values
                    // near 0 give mostly blue.
                    int red = Math.Min(255, (int)(255 * value));
                    int green = Math.Min(255, (int)(80 * (1.0f - value)));
                    int blue = Math.Min(255, (int)(255 * (1.0f - value)));
                    shp.Fill.Solid();
                    // Office RGB packing puts red in the low byte and blue in the third byte.
                    shp.Fill.ForeColor.RGB = red | (green << 8) | (blue << 16);
                    // If transparency cannot be set, the tile keeps whatever fill opacity it has.
                    try { shp.Fill.Transparency = 0.55f; } catch { }
                    try
                    {
                        dynamic backDyn = shape;
                        backDyn.ZOrder(1);
                    }
                    catch { }
                }
                catch { }
            }
        }

        private static float Clamp01(float v) { return Math.Max(0, Math.Min(1, v)); }

        internal sealed class RuntimeDomain
        {
            public RuntimeDomain(ShapeFieldDomainOptions options, RuntimeLayer primary, RuntimeLayer secondary)
            {
                // Null options fall back to a default-constructed options object, so Options is
                // never null afterwards.
                Options = options ?? new ShapeFieldDomainOptions();
                Primary = primary;
                // A secondary of kind None is replaced by RuntimeLayer.Empty.
                Secondary = secondary.Kind == RandomizeDomainKind.None ? RuntimeLayer.Empty : secondary;
            }

            public ShapeFieldDomainOptions Options { get; }
            public RuntimeLayer Primary { get; }
            public RuntimeLayer Secondary { get; }
            /// <summary>
            /// Activity is decided by Options.Kind, not by the primary layer's kind.
            /// </summary>
            public bool IsActive { get { return Options.Kind != RandomizeDomainKind.None; } }
            public bool IsVolume { get { return Primary.IsVolume || Secondary.IsVolume; } }
            public float CenterX { get { return Primary.CenterX; } }
            public float CenterY { get { return Primary.CenterY; } }
            public float CenterZ { get { return Primary.CenterZ; } }
            public float MinZ { get { return Primary.MinZ; } }
            public float MaxZ { get { return Primary.MaxZ; } }

            /// <summary>
            /// Returns full strength (1) when the domain is inactive, strength is turned off, or
            /// the channel shares no bit with Options.Channels. Any single overlapping bit enables
            /// sampling.
            /// </summary>
            public float ChannelStrength(float x, float y, float z, DomainChannelMask channel)
            {
                if (!IsActive || !Options.UseStrength || (Options.Channels & channel) == 0) return 1f;
                return SampleStrength(x, y, z);
            }

            public float SampleStrength(float x, float y, float z)
            {
                if (!IsActive) return 1f;
                // The curve is applied to each layer before blending, not to the blended result.
                float a = ApplyCurve(Primary.RawWeight(x, y, z), Options.Curve);
                float b;
                // With no secondary, or with blend mode None, the primary weight is used alone.
                if (Secondary.Kind == RandomizeDomainKind.None || Options.BlendMode == DomainBlendMode.None) b = a;
                else
                {
                    float s2 = ApplyCurve(Secondary.RawWeight(x, y, z), Options.Curve);
                    switch (Options.BlendMode)
                    {
                        case DomainBlendMode.Min: b = Math.Min(a, s2); break;
                        case DomainBlendMode.Multiply: b = a * s2; break;
                        case DomainBlendMode.Add: b = Clamp01(a + s2); break;
                        // Max is the fallback for any other blend mode. With a = 0.7 and s2 = 0.6,
                        // Add gives 1 after clamping, Multiply 0.42, Min 0.6 and Max 0.7.
                        default: b = Math.Max(a, s2); break;
                    }
                }
                // Inversion happens after blending, so it flips the combined weight.
                if (Options.Invert) b = 1f - b;
                return Clamp01(b);
            }

            public bool ContainsShape(Shape s, bool extents) { return Primary.ContainsShape(s, extents); }
            public void ClampPoint(ref float x, ref float y, ref float z) { Primary.ClampPoint(ref x, ref y, ref z); }

            private static float ApplyCurve(float t, DomainFalloffCurve curve)
            {
                // The input is clamped first, so every curve maps 0..1 to 0..1. For t = 0.25,
                // Smooth gives 0.15625, Squared 0.0625, Sqrt 0.5 and Step 0.
                t = Clamp01(t);
                switch (curve)
                {
                    case DomainFalloffCurve.Step: return t >= 0.5f ? 1f : 0f;
                    case DomainFalloffCurve.Smooth: return t * t * (3f - 2f * t);
                    case DomainFalloffCurve.Squared: return t * t;
                    case DomainFalloffCurve.Sqrt: return (float)Math.Sqrt(t);
                    default: return t;
                }
            }
        }

        internal readonly partial struct RuntimeLayer
        {
            public RuntimeLayer(
                RandomizeDomainKind kind,
                float left,
                float top,
                float right,
                float bottom,
                float minZ,
                float maxZ,
                DomainLinearAxis linearAxis,
                float noiseFreq,
                float noiseContrast,
                int noiseSeed,
                Shape reference)
            {
                // Normalises the bounds. Right is at least Left+1, Bottom at least Top+1 and MaxZ
                // at least MinZ+0.01. Frequency is at least 0.2 and contrast is clamped to 0..1.
                // For example, left 100 and right 90 becomes right 101.
                Kind = kind;
                Left = left;
                Top = top;
                Right = Math.Max(left + 1f, right);
                Bottom = Math.Max(top + 1f, bottom);
                MinZ = minZ;
                MaxZ = Math.Max(minZ + 0.01f, maxZ);
                LinearAxis = linearAxis;
                NoiseFrequency = Math.Max(0.2f, noiseFreq);
                NoiseContrast = Clamp01(noiseContrast);
                NoiseSeed = noiseSeed;
                Reference = reference;
            }

            public RandomizeDomainKind Kind { get; }
            public float Left { get; }
            public float Top { get; }
            public float Right { get; }
            public float Bottom { get; }
            public float MinZ { get; }
            public float MaxZ { get; }
            public DomainLinearAxis LinearAxis { get; }
            public float NoiseFrequency { get; }
            public float NoiseContrast { get; }
            public int NoiseSeed { get; }
            public Shape Reference { get; }
            public float CenterX { get { return (Left + Right) * 0.5f; } }
            public float CenterY { get { return (Top + Bottom) * 0.5f; } }
            public float CenterZ { get { return (MinZ + MaxZ) * 0.5f; } }
            /// <summary>
            /// Radius floors keep the divisions in RawWeight finite even for thin regions.
            /// </summary>
            public float RadiusX { get { return Math.Max(1f, (Right - Left) * 0.5f); } }
            public float RadiusY { get { return Math.Max(1f, (Bottom - Top) * 0.5f); } }
            public float RadiusZ { get { return Math.Max(0.5f, (MaxZ - MinZ) * 0.5f); } }
            public float CylinderRadius { get { return Math.Max(1f, Math.Min(RadiusX, RadiusY)); } }
            /// <summary>
            /// Half the 3D diagonal of the bounds, so the sphere encloses the whole box. A 60 by 80
            /// by 0 region gives 50.
            /// </summary>
            public float SphereRadius { get { return Math.Max(1f, 0.5f * (float)Math.Sqrt((Right - Left) * (Right - Left) + (Bottom - Top) * (Bottom - Top) + (MaxZ - MinZ) * (MaxZ - MinZ))); } }
            public bool IsVolume { get { return Kind == RandomizeDomainKind.Box || Kind == RandomizeDomainKind.Sphere || Kind == RandomizeDomainKind.Cylinder; } }

            /// <summary>
            /// Shaped kinds give 1 at the centre or deepest point, falling linearly to 0 at the
            /// boundary and 0 outside. None and unknown kinds give 1 everywhere.
            /// </summary>
            public float RawWeight(float x, float y, float z)
            {
                switch (Kind)
                {
                    case RandomizeDomainKind.None:
                        return 1f;
                    case RandomizeDomainKind.Rect:
                    {
                        if (!InRect(x, y)) return 0f;
                        // Distance to the nearest edge over the half-size on each axis, taking the
                        // smaller value. With bounds 0..100 by 0..50, point (25, 25) gives
                        // min(25/50, 25/25) = 0.5.
                        return Clamp01(Math.Min(Math.Min(x - Left, Right - x) / RadiusX,
                                          Math.Min(y - Top, Bottom - y) / RadiusY));
                    }
                    case RandomizeDomainKind.Ellipse:
                    {
                        float dx = (x - CenterX) / RadiusX;
                        float dy = (y - CenterY) / RadiusY;
                        float d = (float)Math.Sqrt(dx * dx + dy * dy);
                        return d < 1f ? Clamp01(1f - d) : 0f;
                    }
                    case RandomizeDomainKind.Box:
                    {
                        if (!InRect(x, y) || z < MinZ || z > MaxZ) return 0f;
                        return Clamp01(Math.Min(Math.Min(Math.Min(x - Left, Right - x) / RadiusX,
                                                    Math.Min(y - Top, Bottom - y) / RadiusY),
                                                    Math.Min(z - MinZ, MaxZ - z) / RadiusZ));
                    }
                    case RandomizeDomainKind.Sphere:
                    {
                        float dx = x - CenterX;
                        float dy = y - CenterY;
                        float dz = z - CenterZ;
                        float d = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz) / SphereRadius;
                        return d < 1f ? Clamp01(1f - d) : 0f;
                    }
                    case RandomizeDomainKind.Cylinder:
                    {
                        if (z < MinZ || z > MaxZ) return 0f;
                        float dx = x - CenterX;
                        float dy = y - CenterY;
                        float d = (float)Math.Sqrt(dx * dx + dy * dy) / CylinderRadius;
                        float cap = Math.Min(z - MinZ, MaxZ - z) / RadiusZ;
                        // The weight is the smaller of the radial falloff and the falloff towards
                        // the nearer end cap.
                        return d < 1f ? Clamp01(Math.Min(1f - d, cap)) : 0f;
                    }
                    case RandomizeDomainKind.Linear:
                    {
                        if (!InRect(x, y)) return 0f;
                        switch (LinearAxis)
                        {
                            // Weight runs from 0 at the starting edge to 1 at the opposite edge.
                            // Any axis value not listed runs left to right.
                            case DomainLinearAxis.RightToLeft: return Clamp01((Right - x) / Math.Max(1f, Right - Left));
                            case DomainLinearAxis.TopToBottom: return Clamp01((y - Top) / Math.Max(1f, Bottom - Top));
                            case DomainLinearAxis.BottomToTop: return Clamp01((Bottom - y) / Math.Max(1f, Bottom - Top));
                            default: return Clamp01((x - Left) / Math.Max(1f, Right - Left));
                        }
                    }
                    case RandomizeDomainKind.Radial:
                    {
                        // Uses the same falloff as Ellipse.
                        float dx = (x - CenterX) / RadiusX;
                        float dy = (y - CenterY) / RadiusY;
                        float d = (float)Math.Sqrt(dx * dx + dy * dy);
                        return d < 1f ? Clamp01(1f - d) : 0f;
                    }
                    case RandomizeDomainKind.Noise:
                    {
                        if (!InRect(x, y)) return 0f;
                        float nx = (x - Left) / Math.Max(1f, Right - Left);
                        float ny = (y - Top) / Math.Max(1f, Bottom - Top);
                        float n = ValueNoise2D(nx * NoiseFrequency, ny * NoiseFrequency, NoiseSeed);
                        // Contrast scales deviation from 0.5 by a factor of 0.5..1.5. A noise
                        // value of 0.8 becomes 0.65 at contrast 0 and 0.95 at contrast 1.
                        return Clamp01((n - 0.5f) * (0.5f + NoiseContrast) + 0.5f);
                    }
                    case RandomizeDomainKind.ReferenceShape:
                        // Reference shapes give a hard 0/1 mask with no falloff.
                        return PointInReference(x, y) ? 1f : 0f;
                    default:
                        return 1f;
                }
            }

            /// <summary>
            /// A null shape counts as contained only when the kind is None. Without extents, only
            /// the shape's centre at its Z is tested. With extents, every oriented 3D corner must
            /// be inside. If the 3D corners cannot be collected, the 2D rotated corners are tested
            /// at the shape's single Z.
            /// </summary>
            public bool ContainsShape(Shape s, bool extents)
            {
                if (s == null || Kind == RandomizeDomainKind.None) return Kind == RandomizeDomainKind.None;
                float z = Shape3DArrayPlacement.ReadZ(s);
                if (!extents)
                {
                    return ContainsPoint((float)s.Left + (float)s.Width / 2f, (float)s.Top + (float)s.Height / 2f, z);
                }
                List<float> sxs, sys, szs;
                if (TryCollectOrientedCorners3D(s, out sxs, out sys, out szs))
                {
                    for (int i = 0; i < sxs.Count; i++)
                        if (!ContainsPoint(sxs[i], sys[i], szs[i])) return false;
                    return true;
                }
                var xs = new List<float>(4);
                var ys = new List<float>(4);
                CollectOrientedCorners(s, xs, ys);
                for (int i = 0; i < xs.Count; i++)
                    if (!ContainsPoint(xs[i], ys[i], z)) return false;
                return true;
            }

            /// <summary>
            /// Unlike RawWeight, boundary points count as inside, with small slack: 0.001 on Z and
            /// a 1.002 factor on squared distances. Rect, Linear, Noise, Ellipse and Radial ignore
            /// z.
            /// </summary>
            public bool ContainsPoint(float x, float y, float z)
            {
                switch (Kind)
                {
                    case RandomizeDomainKind.None:
                        return true;
                    case RandomizeDomainKind.Rect:
                    case RandomizeDomainKind.Linear:
                    case RandomizeDomainKind.Noise:
                        return InRect(x, y);
                    case RandomizeDomainKind.Ellipse:
                    case RandomizeDomainKind.Radial:
                    {
                        float dx = (x - CenterX) / RadiusX;
                        float dy = (y - CenterY) / RadiusY;
                        // The 1.002 factor on the squared normalised distance allows roughly 0.1%
                        // of the radius beyond the ellipse edge.
                        return dx * dx + dy * dy <= 1.002f;
                    }
                    case RandomizeDomainKind.Box:
                        return InRect(x, y) && z >= MinZ - 0.001f && z <= MaxZ + 0.001f;
                    case RandomizeDomainKind.Sphere:
                    {
                        float dx = x - CenterX;
                        float dy = y - CenterY;
                        float dz = z - CenterZ;
                        float r = SphereRadius;
                        return dx * dx + dy * dy + dz * dz <= r * r * 1.002f;
                    }
                    case RandomizeDomainKind.Cylinder:
                    {
                        if (z < MinZ - 0.001f || z > MaxZ + 0.001f) return false;
                        float dx = x - CenterX;
                        float dy = y - CenterY;
                        float r = CylinderRadius;
                        return dx * dx + dy * dy <= r * r * 1.002f;
                    }
                    case RandomizeDomainKind.ReferenceShape:
                        return PointInReference(x, y);
                    default:
                        return true;
                }
            }
        }
    }
}
