/*
 * Moves PowerPoint shapes back inside a field domain and then draws that domain's guide on the
 * active slide. A reference box is taken from the union of the shapes' left/top/right/bottom edges
 * and Z depths, either from separate bounds shapes or from the result shapes. The box goes to
 * ShapeFieldDomainEngine.Build to get a RuntimeDomain. Each shape is then clamped either by its
 * center point or by moving its whole extent toward the domain center with a bisection. Failures
 * on single shapes are swallowed, so one unreadable shape does not stop the rest.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    /// <summary>
    /// Shared post-apply hook for field constrain: clamps shapes into the field domain and draws guides.
    /// </summary>
    internal static class ShapeFieldDomainApplyHelper
    {
        /// <summary>Build reference AABB from shapes and invoke ApplyClampAndGuides.</summary>
        public static int ApplyClampAndGuides(Application app, ShapeFieldDomainOptions field,
            IList<Shape> resultShapes, IList<Shape> boundsShapes = null, int seed = 0)
        {
            // Returns 0 without touching anything when there is no application, no active field
            // kind, or no shapes.
            if (app == null || field == null || field.Kind == RandomizeDomainKind.None
                || resultShapes == null || resultShapes.Count == 0) return 0;
            float minL, minT, maxR, maxB, minZ, maxZ;
            // The reference box comes from boundsShapes when any are given, so the domain can
            // follow a layout other than the shapes being clamped.
            var src = boundsShapes != null && boundsShapes.Count > 0 ? boundsShapes : resultShapes;
            if (!TryGetAabb(src, out minL, out minT, out maxR, out maxB, out minZ, out maxZ)) return 0;
            return ApplyClampAndGuides(app, field, resultShapes, minL, minT, maxR, maxB, minZ, maxZ, seed);
        }

        public static bool TryGetAabb(IList<Shape> shapes, out float minL, out float minT,
            out float maxR, out float maxB, out float minZ, out float maxZ)
        {
            // The starting values are sentinels: the first readable shape replaces them, and min
            // greater than max later means nothing was read.
            minL = float.MaxValue; minT = float.MaxValue;
            maxR = float.MinValue; maxB = float.MinValue;
            minZ = float.MaxValue; maxZ = float.MinValue;
            if (shapes == null || shapes.Count == 0) return false;
            foreach (var sh in shapes)
            {
                // Null shapes, and shapes whose properties throw, are skipped. If ReadZ throws
                // after the edges were read, the edges still count but the Z range does not.
                if (sh == null) continue;
                try
                {
                    minL = Math.Min(minL, sh.Left);
                    minT = Math.Min(minT, sh.Top);
                    // The right and bottom edges are Left+Width and Top+Height. For shapes at Left
                    // 10 Width 20 and Left 50 Width 10, this gives minL 10 and maxR 60.
                    maxR = Math.Max(maxR, sh.Left + sh.Width);
                    maxB = Math.Max(maxB, sh.Top + sh.Height);
                    float z = Shape3DArrayPlacement.ReadZ(sh);
                    minZ = Math.Min(minZ, z);
                    maxZ = Math.Max(maxZ, z);
                }
                catch { }
            }
            if (minL > maxR || minT > maxB) return false;
            // If no depth was read, the Z range collapses to 0..0 rather than keeping the
            // sentinels.
            if (minZ > maxZ) { minZ = 0f; maxZ = 0f; }
            return true;
        }

        public static ShapeFieldDomainEngine.RuntimeDomain BuildFromShapes(
            ShapeFieldDomainOptions field, IList<Shape> shapes, int seed = 0)
        {
            field = field ?? new ShapeFieldDomainOptions();
            float minL, minT, maxR, maxB, minZ, maxZ;
            // A None kind or an empty box yields a None-kind domain over a unit box. Callers still
            // get an object, and ClampOne and the guide helpers return early when it is not
            // active.
            if (field.Kind == RandomizeDomainKind.None
                || !TryGetAabb(shapes, out minL, out minT, out maxR, out maxB, out minZ, out maxZ))
                return ShapeFieldDomainEngine.Build(new ShapeFieldDomainOptions { Kind = RandomizeDomainKind.None },
                    shapes, 0f, 0f, 1f, 1f, 0f, 0f, seed);
            return BuildFromAabb(field, shapes, minL, minT, maxR, maxB, minZ, maxZ, seed);
        }

        public static ShapeFieldDomainEngine.RuntimeDomain BuildFromAabb(
            ShapeFieldDomainOptions field, IList<Shape> referenceShapes,
            float minL, float minT, float maxR, float maxB, float minZ, float maxZ, int seed = 0)
        {
            field = field ?? new ShapeFieldDomainOptions();
            if (field.Kind == RandomizeDomainKind.None || minL > maxR || minT > maxB)
                return ShapeFieldDomainEngine.Build(new ShapeFieldDomainOptions { Kind = RandomizeDomainKind.None },
                    referenceShapes, 0f, 0f, 1f, 1f, 0f, 0f, seed);
            if (minZ > maxZ) { minZ = 0f; maxZ = 0f; }
            return ShapeFieldDomainEngine.Build(field, referenceShapes,
                minL, minT, maxR, maxB, minZ, maxZ, seed > 0 ? seed : Environment.TickCount);
        }

        /// <summary>
        /// Post-process result shapes only: clamp into field domain + draw guide.
        /// Does not reposition to reference layout.
        /// </summary>
        public static int ApplyClampAndGuides(Application app, ShapeFieldDomainOptions field,
            IList<Shape> resultShapes, float minL, float minT, float maxR, float maxB,
            float minZ, float maxZ, int seed = 0)
        {
            if (app == null || field == null || field.Kind == RandomizeDomainKind.None
                || resultShapes == null || resultShapes.Count == 0) return 0;
            var domain = BuildFromAabb(field, resultShapes, minL, minT, maxR, maxB, minZ, maxZ, seed);
            // The domain may still come back inactive from the engine, and in that case nothing is
            // clamped or drawn.
            if (!domain.IsActive) return 0;

            int clamped = 0;
            if (field.Clamp)
            {
                foreach (var sh in resultShapes)
                {
                    if (sh == null) continue;
                    try
                    {
                        ClampShape(sh, domain, field.ClampExtents);
                        // The count is of shapes where clamping did not throw, including shapes
                        // already inside that were left alone.
                        clamped++;
                    }
                    catch { }
                }
            }

            // Guides are attempted even when Clamp is off.
            TryDrawGuides(app, domain);
            return clamped;
        }

        public static void ClampOne(Shape shape, ShapeFieldDomainEngine.RuntimeDomain domain, bool extents)
        {
            if (shape == null || domain == null || !domain.IsActive) return;
            ClampShape(shape, domain, extents);
        }

        /// <summary>
        /// If shape still violates the domain after clamp, blend orientation back toward base
        /// (reduces extent h) until it fits.
        /// </summary>
        public static void ConstrainOrientationTowardBase(Shape shape,
            ShapeFieldDomainEngine.RuntimeDomain domain,
            float baseRotation2d, float baseRx, float baseRy, float baseRz)
        {
            if (shape == null || domain == null || !domain.IsActive) return;
            // A shape that already fits keeps its current orientation.
            if (domain.ContainsShape(shape, true)) return;

            float r0 = baseRotation2d, x0 = baseRx, y0 = baseRy, z0 = baseRz;
            // If the current angles cannot be read, they default to the base ones.
            try { r0 = shape.Rotation; } catch { }
            try
            {
                dynamic t = shape.ThreeD;
                x0 = (float)t.RotationX;
                y0 = (float)t.RotationY;
                z0 = (float)t.RotationZ;
            }
            catch { }

            // This bisects over the blend factor s: s=0 gives the base orientation and s=1 the
            // current one. After 18 halvings, lo is within 1/262144 of the largest tested s found
            // to fit.
            float lo = 0f, hi = 1f;
            for (int iter = 0; iter < 18; iter++)
            {
                float s = (lo + hi) * 0.5f;
                ApplyOrientation(shape,
                    baseRotation2d + (r0 - baseRotation2d) * s,
                    baseRx + (x0 - baseRx) * s,
                    baseRy + (y0 - baseRy) * s,
                    baseRz + (z0 - baseRz) * s);
                // The search assumes that fitting changes only once along the blend. If no tested
                // s fits, lo stays 0 and the shape ends at the base orientation.
                if (domain.ContainsShape(shape, true)) lo = s;
                else hi = s;
            }

            // The loop's last try may have been a failing s, so the best fitting blend is applied
            // again.
            ApplyOrientation(shape,
                baseRotation2d + (r0 - baseRotation2d) * lo,
                baseRx + (x0 - baseRx) * lo,
                baseRy + (y0 - baseRy) * lo,
                baseRz + (z0 - baseRz) * lo);
        }

        private static void ApplyOrientation(Shape s, float rot2d, float rx, float ry, float rz)
        {
            try { s.Rotation = rot2d; } catch { }
            try
            {
                dynamic t = s.ThreeD;
                // Setting Visible to -1 (msoTrue) turns on the 3D format before the X, Y and Z
                // rotations are written.
                t.Visible = -1;
                t.RotationX = rx;
                t.RotationY = ry;
                t.RotationZ = rz;
            }
            catch { }
        }

        private static void ClampShape(Shape s, ShapeFieldDomainEngine.RuntimeDomain domain, bool clampExtents)
        {
            float z = Shape3DArrayPlacement.ReadZ(s);

            // In point mode, only the center is clamped, so parts of the shape may still lie
            // outside the domain. Z is written back only for volume domains.
            if (!clampExtents)
            {
                float cx = s.Left + s.Width / 2f;
                float cy = s.Top + s.Height / 2f;
                float cz = z;
                domain.ClampPoint(ref cx, ref cy, ref cz);
                s.Left = cx - s.Width / 2f;
                s.Top = cy - s.Height / 2f;
                if (domain.IsVolume)
                    Shape3DArrayPlacement.TrySetAbsoluteZ(s, cz);
                return;
            }
            if (domain.ContainsShape(s, true)) return;

            // Contract: preserve shape orientation during clamp. Blend center only (Z included).
            float origCx = s.Left + s.Width / 2f;
            float origCy = s.Top + s.Height / 2f;
            float origCz = z;

            // Binary search blend center toward domain center in full 3D (center + Z when volume).
            float lo = 0f, hi = 1f, bestS = 0f;
            // Bisection places the center at domain center + (original − center)·s, keeping the
            // largest s where the whole shape fits. For example, with domain center 100 and
            // original center 300, s=0.5 puts the center at 200.
            for (int iter = 0; iter < 18; iter++)
            {
                float sScale = (lo + hi) * 0.5f;
                PlaceCenter(s,
                    domain.CenterX + (origCx - domain.CenterX) * sScale,
                    domain.CenterY + (origCy - domain.CenterY) * sScale);
                if (domain.IsVolume)
                    Shape3DArrayPlacement.TrySetAbsoluteZ(s,
                        domain.CenterZ + (origCz - domain.CenterZ) * sScale);
                if (domain.ContainsShape(s, true)) { bestS = sScale; lo = sScale; }
                else hi = sScale;
            }
            // The shape is placed again because the last iteration may have left it at a failing
            // s.
            PlaceCenter(s,
                domain.CenterX + (origCx - domain.CenterX) * bestS,
                domain.CenterY + (origCy - domain.CenterY) * bestS);
            if (domain.IsVolume)
                Shape3DArrayPlacement.TrySetAbsoluteZ(s,
                    domain.CenterZ + (origCz - domain.CenterZ) * bestS);

            // If nothing fit (bestS 0), the shape is left centered on the domain even though it
            // may still extend past the boundary.
            if (!domain.ContainsShape(s, true))
            {
                PlaceCenter(s, domain.CenterX, domain.CenterY);
                if (domain.IsVolume)
                    Shape3DArrayPlacement.TrySetAbsoluteZ(s, domain.CenterZ);
            }
        }

        private static void PlaceCenter(Shape s, float cx, float cy)
        {
            // Width and Height are unchanged, so only the position moves and the center lands on
            // (cx, cy).
            s.Left = cx - s.Width / 2f;
            s.Top = cy - s.Height / 2f;
        }

        private static void TryDrawGuides(Application app, ShapeFieldDomainEngine.RuntimeDomain domain)
        {
            // Guides are drawn only when the options ask for a guide or a heatmap.
            if (app == null || domain == null || !domain.IsActive) return;
            if (!domain.Options.DrawGuide && !domain.Options.DrawHeatmap) return;
            try
            {
                // The target is the slide in the active window's view. When there is no window or
                // no slide, the exception or null result is ignored.
                var slide = app.ActiveWindow.View.Slide as Slide;
                if (slide != null) ShapeFieldDomainEngine.DrawGuides(slide, domain, true);
            }
            catch { }
        }

        /// <summary>Redraws the guide for an already built domain.</summary>
        public static void DrawGuides(Application app, ShapeFieldDomainEngine.RuntimeDomain domain)
        {
            TryDrawGuides(app, domain);
        }
    }
}
