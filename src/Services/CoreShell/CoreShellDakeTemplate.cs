/*
 * Builds closed point lists for a shell outline. Angles are in degrees clockwise from the
 * negative-y axis, with 90° on +x. Place rotates a normalized template, scales it by a radius and
 * moves it to a centre. The face, inner and kit helpers all reuse Place. The aperture variants
 * either trace a circle with a wedge cut out or stretch the inner template sideways to fit the
 * opening. SelectNearestKit picks the template set whose aperture is nearest a requested angle.
 */
using System;
using System.Collections.Generic;
namespace EVNERIA.Services.CoreShell
{
    internal static partial class CoreShellDakeTemplate
    {
        internal static List<(float x, float y)> Place((float x, float y)[] norm, float cx, float cy, float radius, float openDegCw)
        {
            // The extra slot holds the closing copy of the first point.
            var result = new List<(float, float)>(norm.Length + 1);
            float rad = openDegCw * (float)Math.PI / 180f;
            float c = (float)Math.Cos(rad);
            float s = (float)Math.Sin(rad);
            foreach (var p in norm)
            {
                float nx = p.x;
                float ny = p.y;
                // Standard rotation matrix, the same one RotatePointsAround uses, so two
                // successive rotations add their angles.
                float rx = nx * c - ny * s;
                float ry = nx * s + ny * c;
                result.Add((cx + rx * radius, cy + ry * radius));
            }
            // Only lists with three or more points are closed by repeating the first point;
            // shorter lists come back open.
            if (result.Count >= 3)
            {
                result.Add(result[0]);
            }
            return result;
        }
        internal static List<(float x, float y)> OuterForAperture(
            float cx, float cy, float radius, float openDegCw, float apertureDeg)
        {
            apertureDeg = Math.Max(28f, Math.Min(150f, apertureDeg));
            float a0 = NormalizeDeg(openDegCw);
            float a1 = NormalizeDeg(openDegCw + apertureDeg);
            Polar(cx, cy, radius, a0, out float px0, out float py0);
            Polar(cx, cy, radius, a1, out float px1, out float py1);
            // Example: open 0 and aperture 90 give a0 0 and a1 90, so the sweep of -90 becomes
            // 270. That is the arc left outside the wedge.
            float sweep = a0 - a1;
            if (sweep <= 0.05f)
            {
                sweep += 360f;
            }
            // Arc segments span at most 2.5°, with at least 36 segments; a 270° sweep gives 108.
            int steps = Math.Max(36, (int)Math.Ceiling(sweep / 2.5f));
            // The wedge edge at a0, the centre and the edge at a1 come first, so the cut-out's
            // apex sits at the centre.
            var pts = new List<(float, float)>(steps + 6)
            {
                (px0, py0),
                (cx, cy),
                (px1, py1)
            };
            // At i == steps the angle is a1 + sweep, which equals a0 modulo 360, so the arc ends
            // back at the first wedge edge.
            for (int i = 1; i <= steps; i++)
            {
                float t = (float)i / steps;
                float angle = NormalizeDeg(a1 + sweep * t);
                Polar(cx, cy, radius, angle, out float px, out float py);
                pts.Add((px, py));
            }
            if (pts.Count >= 3)
            {
                pts.Add(pts[0]);
            }
            return pts;
        }
        internal static List<(float x, float y)> VerticalFaceOnCut(
            float cx, float cy, float radius, float cutDegCw)
        {
            return Place(VerticalFaceNorm, cx, cy, radius, cutDegCw);
        }
        internal static List<(float x, float y)> HorizontalFaceOnCut(
            float cx, float cy, float radius, float cutDegCw)
        {
            var pts = Place(HorizontalFaceNorm, cx, cy, radius, 0f);
            // The two rotations add to cutDegCw - 90 in total.
            RotatePointsAround(pts, cx, cy, cutDegCw - 90f);
            return pts;
        }
        internal static List<(float x, float y)> InnerForAperture(
            float cx, float cy, float radius, float openDegCw, float apertureDeg)
        {
            apertureDeg = Math.Max(28f, Math.Min(150f, apertureDeg));
            var pts = Place(InnerLayer1Norm, cx, cy, radius, openDegCw);
            // Aperture 45 gives 0.5 and 135 gives 1.5. The 28° clamp floor gives 0.31, which is
            // lifted to 0.35. Near 90 the template is returned unchanged.
            float widen = Math.Max(0.35f, Math.Min(1.5f, apertureDeg / 90f));
            if (Math.Abs(widen - 1f) < 0.01f)
            {
                return pts;
            }
            // r is the unit vector toward the middle of the opening, matching the direction Polar
            // uses. u is perpendicular to it.
            float ridgeRad = NormalizeDeg(openDegCw + apertureDeg * 0.5f) * (float)Math.PI / 180f;
            float rx = (float)Math.Sin(ridgeRad);
            float ry = -(float)Math.Cos(ridgeRad);
            float ux = -ry;
            float uy = rx;
            for (int i = 0; i < pts.Count; i++)
            {
                float dx = pts[i].x - cx;
                float dy = pts[i].y - cy;
                // Each offset from the centre is split into its part along the bisector and its
                // part across it. Only the cross part is scaled, so points move toward or away
                // from the bisector line.
                float alongR = dx * rx + dy * ry;
                float alongU = dx * ux + dy * uy;
                pts[i] = (
                    cx + rx * alongR + ux * alongU * widen,
                    cy + ry * alongR + uy * alongU * widen);
            }
            return pts;
        }
        internal static List<(float x, float y)> PlaceKitPart(
            (float x, float y)[] norm, float cx, float cy, float radius, float openDegCw)
        {
            return Place(norm, cx, cy, radius, openDegCw);
        }
        private static void RotatePointsAround(
            List<(float x, float y)> pts, float cx, float cy, float degCw)
        {
            // Null lists and near-zero angles are left as they are. Otherwise points are rotated
            // in place.
            if (pts == null || Math.Abs(degCw) < 0.01f)
            {
                return;
            }
            float rad = degCw * (float)Math.PI / 180f;
            float cos = (float)Math.Cos(rad);
            float sin = (float)Math.Sin(rad);
            for (int i = 0; i < pts.Count; i++)
            {
                float x = pts[i].x - cx;
                float y = pts[i].y - cy;
                pts[i] = (cx + x * cos - y * sin, cy + x * sin + y * cos);
            }
        }
        private static void Polar(float cx, float cy, float r, float degCw, out float x, out float y)
        {
            float rad = degCw * (float)Math.PI / 180f;
            // Sine on x and minus cosine on y make 0° point to negative y and angles grow
            // clockwise when y grows downward.
            x = cx + r * (float)Math.Sin(rad);
            y = cy - r * (float)Math.Cos(rad);
        }
        private static float NormalizeDeg(float deg)
        {
            // C# % keeps the dividend's sign, so -30 stays -30 here and becomes 330 below; 720
            // becomes 0.
            deg %= 360f;
            if (deg < 0f)
            {
                deg += 360f;
            }
            return deg;
        }
        internal static List<(float x, float y)> Outer(float cx, float cy, float r, float openDeg)
            => Place(OuterQuarterCutNorm, cx, cy, r, openDeg);
        internal static List<(float x, float y)> VerticalFace(float cx, float cy, float r, float openDeg)
            => VerticalFaceOnCut(cx, cy, r, openDeg);
        internal static List<(float x, float y)> HorizontalFace(float cx, float cy, float r, float openDeg)
            => HorizontalFaceOnCut(cx, cy, r, NormalizeDeg(openDeg + 90f));
        internal static List<(float x, float y)> Inner(float cx, float cy, float r, float openDeg)
            => Place(InnerLayer1Norm, cx, cy, r, openDeg);
        /// <summary>
        /// Expression-bodied, so each read builds a new kit.
        /// </summary>
        internal static CoreShellDakeTemplate.ApertureKit ClassicKit90
            => new CoreShellDakeTemplate.ApertureKit(90f, OuterQuarterCutNorm, VerticalFaceNorm,
                HorizontalFaceNorm, InnerLayer1Norm);
        internal static CoreShellDakeTemplate.ApertureKit SelectNearestKit(float apertureDeg)
        {
            // Requests are clamped to 12–160; a request of 5 is treated as 12.
            apertureDeg = Math.Max(12f, Math.Min(160f, apertureDeg));
            var best = ClassicKit90;
            float bestDist = Math.Abs(best.ApertureDeg - apertureDeg);
            void Consider(CoreShellDakeTemplate.ApertureKit k)
            {
                float d = Math.Abs(k.ApertureDeg - apertureDeg);
                // Strict comparison keeps the earlier kit on a tie, with ClassicKit90 ahead of any
                // baked kit. For a request of 115, a baked kit at 120 (distance 5) replaces
                // ClassicKit90 (distance 25).
                if (d < bestDist)
                {
                    bestDist = d;
                    best = k;
                }
            }
            Consider(ClassicKit90);
            // With no baked kits, ClassicKit90 is returned.
            if (BakedKits != null)
            {
                for (int i = 0; i < BakedKits.Length; i++)
                {
                    Consider(BakedKits[i]);
                }
            }
            return best;
        }
    }
}
