/*
 * Computes the point outlines for a layered shell diagram with a wedge-shaped opening, per-layer
 * pairs of side parts, a central heart, and per-layer fill colors. Resolve is the main path. It
 * clamps sizes from the options, places CoreShellDakeTemplate kit parts in an unrotated frame,
 * scales and shifts them in axes tied to the opening, then rotates everything by the opening
 * direction and adds a wedge cutter. Helpers share one convention: for angle θ, (sin θ, −cos θ) is
 * the unit vector along it and (cos θ, sin θ) the perpendicular, and most edit point lists in
 * place. A second path samples a heart outline from two rotated ellipses by ray bisection, then
 * splits or projects it, with a teardrop fallback.
 */
using System;
using System.Collections.Generic;
using EVNERIA.Services.ColorTools;

namespace EVNERIA.Services.CoreShell
{
    internal static class CoreShellGeometry
    {
        /// <summary>教程底板椭圆相对心臂的默认交叉半角（°）。</summary>
        internal const float DefaultEllipseCrossHalfDeg = 38f;

        /// <summary>模板底板的开口角（°）。</summary>
        internal const float TemplateApertureDeg = 90f;

        /// <summary>
        /// Base opening size per style before the ellipse-cross factor in ResolveApertureDeg is
        /// applied: Eighth gives 45, Convex 120, and every other style falls back to the template's
        /// 90.
        /// </summary>
        internal static float GetBaseApertureDeg(CoreShellStyleKind style)
        {
            switch (style)
            {
                case CoreShellStyleKind.Eighth: return 45f;
                case CoreShellStyleKind.Convex: return 120f;
                default: return TemplateApertureDeg;
            }
        }

        /// <summary>左右椭圆相对开口轴的有效半角（°）。</summary>
        internal static float ResolveCrossHalfDeg(CoreShellOptions options)
        {
            // Normalize is called on the instance the caller passed; unlike Resolve, no clone is
            // made first.
            options.Normalize();
            // The cross angle comes from how far apart the two ellipse rotations are, regardless
            // of which one is larger.
            float split = Math.Abs(options.HorizEllipseRotationDeg - options.VertEllipseRotationDeg);
            // Near-equal rotations (under 8° apart) keep the default 38°; otherwise half the split
            // is clamped to 12–75°. For example, H=100 and V=20 give split 80 and a result of 40;
            // a split of 200 gives 100, which is clamped to 75.
            if (split < 8f) return DefaultEllipseCrossHalfDeg;
            return Math.Max(12f, Math.Min(75f, split * 0.5f));
        }

        /// <summary>形状开口边缘插入弧长（°）；风格尺寸 × 椭圆交叉角系数。</summary>
        internal static float ResolveApertureDeg(CoreShellOptions options)
        {
            options.Normalize();
            float baseDeg = GetBaseApertureDeg(options.Style);
            float cross = ResolveCrossHalfDeg(options);
            // The style size is scaled by how far the cross angle departs from the 38° default.
            // For example, Eighth (45) with cross 40 gives 45·40/38 ≈ 47.4. Convex (120) with
            // cross 75 gives about 236.8, which the clamp below reduces to 150.
            float aperture = baseDeg * (cross / DefaultEllipseCrossHalfDeg);
            return Math.Max(28f, Math.Min(150f, aperture));
        }

        /// <summary>按开口方向与交叉半角计算竖、横椭圆的旋转角。</summary>
        internal static void ResolveEllipseRotations(
            CoreShellOptions options,
            float openDeg,
            out float rotVertDeg,
            out float rotHorizDeg)
        {
            options.Normalize();
            float crossHalf = ResolveCrossHalfDeg(options);
            // avg and split nudge both rotations by the same small fractions. For example, openDeg
            // 0, V=20, H=100: crossHalf 40, avg 60, split 40. rotVert = 0−40+15−6 = −31 and
            // rotHoriz = 0+40+15+6 = 61, both before NormalizeDeg.
            float avg = 0.5f * (options.VertEllipseRotationDeg + options.HorizEllipseRotationDeg);
            float split = 0.5f * (options.HorizEllipseRotationDeg - options.VertEllipseRotationDeg);
            rotVertDeg = SummaryDiagramGeometry.NormalizeDeg(openDeg - crossHalf + avg * 0.25f - split * 0.15f);
            rotHorizDeg = SummaryDiagramGeometry.NormalizeDeg(openDeg + crossHalf + avg * 0.25f + split * 0.15f);
        }

        /// <summary>遮罩轴长（点）；十字交叉角由 rotation 差值与 <see cref="ResolveCrossHalfDeg"/> 表达。</summary>
        internal static void ResolveEllipseAxes(
            CoreShellOptions options,
            float scaleR,
            float foreshorten,
            out float vertHalfW,
            out float vertHalfH,
            out float horizHalfW,
            out float horizHalfH)
        {
            options.Normalize();
            float diam = scaleR * 2f;
            // 46 and 52 are the percent values that give a ratio of 1, so default percents
            // reproduce the base proportions exactly.
            float vw = options.VertEllipseWidthPercent / 46f;
            float vh = options.VertEllipseHeightPercent / 52f;
            float hw = options.HorizEllipseWidthPercent / 46f;
            float hh = options.HorizEllipseHeightPercent / 52f;
            // The vertical ellipse uses 0.473 of the diameter for width and 0.723 for height; the
            // horizontal ellipse swaps them. foreshorten only shrinks heights. For scaleR=100 at
            // default percents, the half-axes are 47.3×72.3 and 72.3×47.3. The floors (12% and 22%
            // of scaleR) stop tiny percents from collapsing an ellipse.
            vertHalfW = Math.Max(scaleR * 0.12f, diam * 0.473f * 0.5f * vw);
            vertHalfH = Math.Max(scaleR * 0.22f, diam * 0.723f * 0.5f * vh * foreshorten);
            horizHalfW = Math.Max(scaleR * 0.12f, diam * 0.723f * 0.5f * hw);
            horizHalfH = Math.Max(scaleR * 0.22f, diam * 0.473f * 0.5f * hh * foreshorten);
        }

        /// <summary>
        /// 按模板套件放置杯体、两侧心臂与金心，按用户参数缩放后再旋转到开口方向。
        /// </summary>
        internal static CoreShellResolvedGeometry Resolve(CoreShellOptions options, float centerX, float centerY)
        {
            // Works on Clone's result, or on fresh default options when null is passed, so
            // Normalize here never touches the caller's instance.
            options = options?.Clone() ?? new CoreShellOptions();
            options.Normalize();

            float outerR = options.OuterDiameterPt * 0.5f;
            // Shell thickness is the percent of the outer radius, clamped to 4–45% of it. Example:
            // diameter 200 and 30% give outerR 100, shellThk 30, corePlaneR 70. corePlaneR never
            // drops below 18% of outerR.
            float shellThk = Math.Max(outerR * 0.04f, Math.Min(outerR * 0.45f, outerR * (options.TotalShellThicknessPercent / 100f)));
            float corePlaneR = Math.Max(outerR * 0.18f, outerR - shellThk);
            int layers = options.ShellLayerCount;
            // Math.Max(1, …) avoids division by zero when the layer count is 0; in that case no
            // layer is added below.
            float layerStep = shellThk / Math.Max(1, layers);

            float openDeg = SummaryDiagramGeometry.NormalizeDeg(options.OpeningDirectionDeg);
            float aperture = ResolveApertureDeg(options);
            float halfAp = aperture * 0.5f;
            // The opening runs from openDeg to openDeg + aperture, so the left edge is the opening
            // direction itself and the right edge is aperture degrees past it.
            float openLeftDeg = openDeg;
            float openRightDeg = SummaryDiagramGeometry.NormalizeDeg(openDeg + aperture);

            var r = new CoreShellResolvedGeometry
            {
                CenterX = centerX,
                CenterY = centerY,
                OuterRadiusPt = outerR,
                InnerRadiusPt = corePlaneR,
                IncludeCore = options.Content == CoreShellContentKind.ShellAndCore,
                BiteHalfApertureDeg = halfAp,
                BiteLeftDegCw = openLeftDeg,
                BiteRightDegCw = openRightDeg,
                BiteApexDistancePt = outerR * 0.02f,
            };

            // Rings are cut from the outside inward in equal steps. With outerR 100, shellThk 30
            // and 3 layers, this gives (100,90), (90,80), (80,70). The Max calls keep each outer
            // radius at least 1pt past its inner one and every inner radius at least 1.5pt.
            for (int i = 0; i < layers; i++)
            {
                float oLayer = outerR - layerStep * i;
                float iLayer = outerR - layerStep * (i + 1);
                r.Layers.Add(new CoreShellLayerRadii(
                    Math.Max(iLayer + 1f, oLayer),
                    Math.Max(1.5f, iLayer)));
            }

            float coreDiam = options.OuterDiameterPt * (options.InnerCoreSizePercent / 100f);
            // The core radius is half the percent-of-diameter size, kept between 4pt and 85% of
            // the core plane radius. For example, 200pt at 40% gives 40, and the cap is 59.5 when
            // corePlaneR is 70.
            r.CoreRadiusPt = Math.Max(4f, Math.Min(corePlaneR * 0.85f, coreDiam * 0.5f));

            float openMid = SummaryDiagramGeometry.NormalizeDeg(openDeg + aperture * 0.5f);
            float bite = aperture;
            // 33% is the neutral depth. At 100% the scale is about 1.23 and at 0% about 0.88,
            // clamped to 0.72–1.25.
            float depthScale = 1f + 0.35f * ((options.DepthFeelPercent - 33f) / 100f);
            depthScale = Math.Max(0.72f, Math.Min(1.25f, depthScale));

            // Every part below is placed with rotation 0. The vertical arm uses axis 0 and the
            // horizontal arm uses axis `bite`, both in the unrotated template frame. The turn to
            // openDeg happens only once, near the end of this method.
            var kit = CoreShellDakeTemplate.SelectNearestKit(bite);
            // 椭圆宽高比例
            float vw = options.VertEllipseWidthPercent / 46f;
            float vh = options.VertEllipseHeightPercent / 52f;
            float hw = options.HorizEllipseWidthPercent / 46f;
            float hh = options.HorizEllipseHeightPercent / 52f;
            float offV = outerR * (options.VertSectorOffsetPercent / 100f);
            float offH = outerR * (options.HorizSectorOffsetPercent / 100f);

            r.ShellBodyPoints = CoreShellDakeTemplate.PlaceKitPart(kit.Outer, centerX, centerY, outerR, 0f);

            for (int i = 0; i < layers; i++)
            {
                // Each layer's arm pair sits at that layer's outer ring radius, but never closer
                // than 4% of outerR outside the core plane. For example, 100, 90, 80 for the
                // three-layer case above.
                float riPos = Math.Max(corePlaneR + outerR * 0.04f, outerR - layerStep * i);
                List<(float, float)> v = CoreShellDakeTemplate.PlaceKitPart(kit.Vertical, centerX, centerY, riPos, 0f);
                List<(float, float)> h = CoreShellDakeTemplate.PlaceKitPart(kit.Horizontal, centerX, centerY, riPos, 0f);
                // Each scale is skipped when within 0.02 of 1. Height factors scale along the
                // part's axis and width factors scale across it: axis 0 for the vertical arm, axis
                // `bite` for the horizontal one.
                if (Math.Abs(depthScale - 1f) > 0.02f)
                {
                    ScaleInOpeningFrame(v, centerX, centerY, 0f, depthScale, 1f);
                    ScaleInOpeningFrame(h, centerX, centerY, bite, depthScale, 1f);
                }

                if (Math.Abs(vw - 1f) > 0.02f)
                {
                    ScaleInOpeningFrame(v, centerX, centerY, 0f, 1f, vw);
                }

                if (Math.Abs(vh - 1f) > 0.02f)
                {
                    ScaleInOpeningFrame(v, centerX, centerY, 0f, vh, 1f);
                }

                if (Math.Abs(hw - 1f) > 0.02f)
                {
                    ScaleInOpeningFrame(h, centerX, centerY, bite, 1f, hw);
                }

                if (Math.Abs(hh - 1f) > 0.02f)
                {
                    ScaleInOpeningFrame(h, centerX, centerY, bite, hh, 1f);
                }

                // The vertical arm is shifted to the negative side of its axis and the horizontal
                // arm to the positive side of its own. Only the vertical arm is then slid along
                // axis 0 so its farthest point touches radius riPos.
                OffsetAcrossOpening(v, centerX, centerY, 0f, -offV);
                OffsetAcrossOpening(h, centerX, centerY, bite, offH);
                AlignFlushToShellRim(v, centerX, centerY, 0f, riPos);
                r.HeartPairs.Add(new CoreShellHeartPair { ScaleRadiusPt = riPos, LeftHeart = v, RightHeart = h });
            }

            // Radius of the innermost arm pair, using the same formula as riPos with i = layers −
            // 1. It becomes outerR when there are no layers.
            float heartInner = layers <= 0
                ? outerR
                : Math.Max(corePlaneR + outerR * 0.04f, outerR - layerStep * (layers - 1));
            // 壳层厚度对应的金心缩放系数。
            float shellWallGap = (100f - options.TotalShellThicknessPercent) / 84f;
            // Example: thickness 30% gives 70/84 ≈ 0.833, so the value is 83.3 for outerR 100.
            // With three layers heartInner is 80, so the cap is 70.4. The 0.5–1.02 clamp then
            // leaves 70.4.
            float orangeDiameter = outerR * shellWallGap;
            // 多层时金心不得顶穿最内层心臂。
            if (layers > 1)
            {
                orangeDiameter = Math.Min(orangeDiameter, heartInner * 0.88f);
            }

            // 金心尺寸限制在外半径的 0.5–1.02 倍之间。
            orangeDiameter = Math.Max(outerR * 0.5f, Math.Min(outerR * 1.02f, orangeDiameter));

            r.OrangeHeartPoints = CoreShellDakeTemplate.PlaceKitPart(kit.Inner, centerX, centerY, orangeDiameter, 0f);
            // The central part only receives the depth scale along axis 0; none of the width or
            // height factors apply to it.
            if (Math.Abs(depthScale - 1f) > 0.02f)
            {
                ScaleInOpeningFrame(r.OrangeHeartPoints, centerX, centerY, 0f, depthScale, 1f);
            }

            // The rotation runs only after all frame-relative scaling and offsets, because those
            // steps assume the unrotated axes 0 and `bite`.
            if (Math.Abs(openDeg) > 0.05f)
            {
                RotatePointsAround(r.ShellBodyPoints, centerX, centerY, openDeg);
                foreach (CoreShellHeartPair pr in r.HeartPairs)
                {
                    RotatePointsAround(pr.LeftHeart, centerX, centerY, openDeg);
                    RotatePointsAround(pr.RightHeart, centerX, centerY, openDeg);
                }

                RotatePointsAround(r.OrangeHeartPoints, centerX, centerY, openDeg);
            }

            // The cutter uses the world angles directly and needs no rotation. Its radius of 1.15×
            // outerR reaches past the rim so the whole opening is covered.
            r.BiteCutterPoints = BuildWedgeCutter(centerX, centerY, outerR * 1.15f, openLeftDeg, openRightDeg, openMid);

            return r;
        }

        /// <summary>
        /// 把越过切线（开口一侧）的点沿法线投回切线附近。
        /// </summary>
        internal static void ClipFaceToShellSideOfCut(List<(float X, float Y)> pts, float cx, float cy, float cutDegCw, bool intoBitePositive)
        {
            if (pts == null || pts.Count == 0) return;
            // (cos, sin) of the cut angle is the normal to the line through the center along the
            // cut. intoBitePositive picks which side counts as past the cut.
            float ba = cutDegCw * (float)Math.PI / 180f;
            float sd = (float)Math.Sin(ba);
            float cd = -(float)Math.Cos(ba);
            float nxA = -cd;
            float nyA = sd;
            float nx = intoBitePositive ? nxA : -nxA;
            float ny = intoBitePositive ? nyA : -nyA;
            for (int i = 0; i < pts.Count; i++)
            {
                float rx = pts[i].X - cx;
                float ry = pts[i].Y - cy;
                float s = rx * nx + ry * ny;
                // Points more than 0.02 past the line are moved back along the normal to exactly
                // 0.02; points on the other side stay as they are. For example, s=5 moves the
                // point back 4.98.
                if (s > 0.02f)
                {
                    pts[i] = (pts[i].X - nx * (s - 0.02f), pts[i].Y - ny * (s - 0.02f));
                }
            }
        }

        /// <summary>按目标开口角沿横向缩放底板轮廓。</summary>
        internal static void RemapKitAperture(
            List<(float X, float Y)> pts,
            float cx,
            float cy,
            float openDeg,
            float templateApertureDeg,
            float targetApertureDeg,
            bool recircularizeRim = false,
            float rimRadius = 0f)
        {
            if (pts == null || pts.Count == 0) return;
            // Differences under 1.5° are ignored. The ratio is clamped to 0.35–1.5, so 90→45 gives
            // 0.5 and 90→150 gives 1.667, capped at 1.5.
            if (Math.Abs(targetApertureDeg - templateApertureDeg) < 1.5f) return;
            float scale = targetApertureDeg / Math.Max(1f, templateApertureDeg);
            scale = Math.Max(0.35f, Math.Min(1.5f, scale));
            // Scaling happens only across the template opening's mid-axis, which widens or narrows
            // the contour sideways while keeping its length along the axis.
            float openMid = SummaryDiagramGeometry.NormalizeDeg(openDeg + templateApertureDeg * 0.5f);
            ScaleInOpeningFrame(pts, cx, cy, openMid, 1f, scale);

            // 重新圆整：外沿附近的点推回到底板圆周上。
            if (!recircularizeRim || rimRadius < 1f) return;
            // Points at 90% of rimRadius or farther from the center are pushed exactly onto
            // rimRadius, whether inward or outward. Because rimRadius is at least 1 here, any
            // point reaching this step has a nonzero radius.
            float referenceRadius = rimRadius * 0.90f;
            for (int i = 0; i < pts.Count; i++)
            {
                float dx = pts[i].X - cx;
                float dy = pts[i].Y - cy;
                float radius = (float)Math.Sqrt(dx * dx + dy * dy);
                if (radius < referenceRadius)
                {
                    continue;
                }

                float scaleToReference = rimRadius / radius;
                pts[i] = (cx + dx * scaleToReference, cy + dy * scaleToReference);
            }
        }

        /// <summary>沿开口角局部坐标分别缩放。</summary>
        internal static void ScaleInOpeningFrame(List<(float X, float Y)> pts, float cx, float cy, float openDeg, float alongScale, float acrossScale)
        {
            if (pts == null || pts.Count == 0) return;
            if (Math.Abs(alongScale - 1f) < 0.0001f && Math.Abs(acrossScale - 1f) < 0.0001f) return;
            // (sd, cd) and (ex, ey) form an orthonormal basis along and across the angle. Each
            // point is split into u and v, each part is scaled, and the point is rebuilt. Scales
            // of 1 would return the same point.
            float ba = openDeg * (float)Math.PI / 180f;
            float sd = (float)Math.Sin(ba);
            float cd = -(float)Math.Cos(ba);
            float ex = -cd;
            float ey = sd;
            for (int i = 0; i < pts.Count; i++)
            {
                float rx = pts[i].X - cx;
                float ry = pts[i].Y - cy;
                float u = rx * sd + ry * cd;
                float v = rx * ex + ry * ey;
                pts[i] = (
                    cx + sd * u * alongScale + ex * v * acrossScale,
                    cy + cd * u * alongScale + ey * v * acrossScale);
            }
        }

        internal static void OffsetAcrossOpening(List<(float X, float Y)> pts, float cx, float cy, float openDeg, float acrossPt)
        {
            // The whole list is translated by acrossPt along the across-axis (cos, sin); shifts
            // under 0.05 are ignored.
            if (pts == null || pts.Count == 0 || Math.Abs(acrossPt) < 0.05f) return;
            float ba = openDeg * (float)Math.PI / 180f;
            float sd = (float)Math.Sin(ba);
            float cd = -(float)Math.Cos(ba);
            float nx = -cd;
            float ny = sd;
            for (int i = 0; i < pts.Count; i++)
            {
                (float x, float y) = pts[i];
                pts[i] = (x + nx * acrossPt, y + ny * acrossPt);
            }
        }

        /// <summary>
        /// Builds a closed fan polygon: the center, an arc at radius rimR, then the center again.
        /// </summary>
        private static List<(float X, float Y)> BuildWedgeCutter(float cx, float cy, float rimR, float leftDeg, float rightDeg, float openDeg)
        {
            var list = new List<(float X, float Y)>
            {
                (cx, cy),
            };
            float start = leftDeg;
            float end = rightDeg;
            // The sweep is wrapped into −180..180, so the arc takes the shorter way between the
            // two angles. A near-zero sweep is replaced by 90°.
            float sweep = end - start;
            if (sweep > 180f) sweep -= 360f;
            if (sweep < -180f) sweep += 360f;
            if (Math.Abs(sweep) < 0.1f) sweep = TemplateApertureDeg;
            // Roughly one arc point every 5°, with at least 8 steps. For example, a 90° sweep
            // gives 18 steps, 19 arc points and 21 points in total.
            int steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) / 5f));
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                float ang = SummaryDiagramGeometry.NormalizeDeg(start + sweep * t);
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rimR, ang, out float px, out float py);
                list.Add((px, py));
            }

            list.Add((cx, cy));
            return list;
        }

        /// <summary>从右角顺时针扫到左角的圆弧轮廓，末尾接缺口顶点。</summary>
        internal static List<(float X, float Y)> BuildBittenDisk(float cx, float cy, float radius, float rightDeg, float leftDeg, float apexX, float apexY)
        {
            // The arc always runs forward from rightDeg to leftDeg. For example, right 90 and left
            // 0 give −90, which becomes 270, so n=108 and the list holds 109 arc points plus the
            // apex. Angles passed to PolarFromClockwiseTop can exceed 360.
            float sweep = leftDeg - rightDeg;
            if (sweep <= 0.05f) sweep += 360f;
            int n = Math.Max(36, (int)Math.Ceiling(sweep / 2.5f));
            List<(float X, float Y)> pts = new List<(float X, float Y)>(n + 4);
            for (int i = 0; i <= n; i++)
            {
                float t = i / (float)n;
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, radius, rightDeg + sweep * t, out float px, out float py);
                pts.Add((px, py));
            }

            pts.Add((apexX, apexY));
            return pts;
        }

        /// <summary>
        /// 心形轮廓：两个旋转椭圆在腰线以上取并集、以下取交集；
        /// 在局部坐标沿射线二分采样边界，再投影到世界坐标。
        /// </summary>
        internal static List<(float X, float Y)> SampleTutorialHeartOutline(float cx, float cy, float scaleR, float foreshorten,
            CoreShellOptions options, float rotVertDeg, float rotHorizDeg, float openDeg, float coverRadiusPt, float halfApertureDeg, int samples)
        {
            ResolveEllipseAxes(options, scaleR, foreshorten, out float vaw, out float vah, out float haw, out float hah);
            // The ellipse rotations are made relative to the opening, so the outline is built in a
            // frame where the opening axis is fixed.
            float crossV = SummaryDiagramGeometry.NormalizeDeg(rotVertDeg - openDeg);
            float crossH = SummaryDiagramGeometry.NormalizeDeg(rotHorizDeg - openDeg);
            float waistY = FindEllipseCrossWaistY(scaleR, vaw, vah, haw, hah, crossV, crossH);

            bool inside(float x, float y)
            {
                return InTutorialHeartLocal(x, y, vaw, vah, haw, hah, crossV, crossH, waistY);
            }

            float lcx = 0f;
            // Rays start slightly off the origin at (0, −0.12·scaleR). The bisection finds one
            // boundary crossing per ray, which assumes the shape crosses each ray once from this
            // point.
            float lcy = -scaleR * 0.12f;
            int n = Math.Max(64, samples);
            List<(float X, float Y)> local = new List<(float X, float Y)>(n + 1);
            for (int i = 0; i < n; i++)
            {
                double th = i * (Math.PI * 2 / n);
                float dx = (float)Math.Cos(th);
                float dy = (float)Math.Sin(th);
                float lo = 0f;
                float hi = scaleR * 1.35f;
                // There are 22 halvings of [0, 1.35·scaleR]. Rays whose result stays within 3% of
                // scaleR (for example, when the start lies outside the shape) add no point.
                for (int iter = 0; iter < 22; iter++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (inside(lcx + dx * mid, lcy + dy * mid))
                        lo = mid;
                    else
                        hi = mid;
                }

                if (lo > scaleR * 0.03f)
                    local.Add((lcx + dx * lo, lcy + dy * lo));
            }

            // With fewer than 12 usable rays, the full teardrop replaces the sampled outline,
            // since leftHalf is null.
            if (local.Count < 12)
            {
                return FallbackTeardropPair(cx, cy, coverRadiusPt, foreshorten, openDeg, null);
            }

            local = SmoothClosed(local, 3);
            return ProjectLocalToWorld(local, cx, cy, openDeg, coverRadiusPt, halfApertureDeg);
        }

        internal static bool InTutorialHeartLocal(float x, float y,
            float vaw, float vah, float haw, float hah, float crossVDeg, float crossHDeg, float waistY)
        {
            bool L = PointInRotatedEllipse(x, y, 0f, 0f, vaw, vah, crossVDeg);
            bool R = PointInRotatedEllipse(x, y, 0f, 0f, haw, hah, crossHDeg);
            // Outside both ellipses is outside. Where y is at most waistY, either ellipse is
            // enough (union). Past the waist, a point must be in both (intersection).
            if (!L && !R)
                return false;
            if (y <= waistY)
                return true;
            return L && R;
        }

        /// <summary>在 0–0.9 倍半径内查找并集宽度与交集宽度最接近的 Y，作为腰线。</summary>
        internal static float FindEllipseCrossWaistY(float scaleR, float vaw, float vah, float haw, float hah,
            float crossVDeg, float crossHDeg)
        {
            // bestY defaults to 8% of scaleR, which is used when no row qualifies.
            float bestY = scaleR * 0.08f;
            float best = float.MaxValue;
            // Scans 81 rows from y=0 to 0.9·scaleR, each with 121 columns over ±1.15·scaleR.
            // vMin/vMax track the union's extent and hMin/hMax the intersection's, despite their
            // names.
            for (int iy = 0; iy <= 80; iy++)
            {
                float y = scaleR * 0.9f * (iy / 80f);
                float vMin = float.MaxValue;
                float vMax = float.MinValue;
                float hMin = float.MaxValue;
                float hMax = float.MinValue;
                bool has = false;
                bool both = false;
                for (int ix = 0; ix <= 120; ix++)
                {
                    float x = -scaleR * 1.15f + scaleR * 2.3f * (ix / 120f);
                    bool vIn = PointInRotatedEllipse(x, y, 0f, 0f, vaw, vah, crossVDeg);
                    bool hIn = PointInRotatedEllipse(x, y, 0f, 0f, haw, hah, crossHDeg);
                    if (vIn || hIn)
                    {
                        has = true;
                        if (x < vMin) vMin = x;
                        if (x > vMax) vMax = x;
                    }

                    if (vIn && hIn)
                    {
                        both = true;
                        if (x < hMin) hMin = x;
                        if (x > hMax) hMax = x;
                    }
                }

                if (!has || !both)
                    continue;
                float wv = vMax - vMin;
                float wh = hMax - hMin;
                // Rows with no overlap, or overlap narrower than 2% of scaleR, are skipped. Among
                // the rest, the row where union and intersection widths differ least wins; on ties
                // the earlier (smaller y) row is kept.
                if (wh < scaleR * 0.02f)
                    continue;
                float d = Math.Abs(wv - wh);
                if (d < best)
                {
                    best = d;
                    bestY = y;
                }
            }

            return bestY;
        }

        private static List<(float X, float Y)> ResampleClosed(List<(float X, float Y)> src, float ox, float oy, int count)
        {
            var res = new List<(float X, float Y)>(count);
            for (int i = 0; i < count; i++)
            {
                // Casts count rays starting at −π. For each ray, bestT grows to the farthest
                // projection of a source point that lies close to the ray (within max(2, 15% of
                // bestT)) or beats bestT by more than 2%.
                double th = -Math.PI + i * (2 * Math.PI / count);
                float dx = (float)Math.Cos(th);
                float dy = (float)Math.Sin(th);
                float bestT = 0f;
                foreach ((float X, float Y) v in src)
                {
                    float rx = v.X - ox;
                    float ry = v.Y - oy;
                    float along = rx * dx + ry * dy;
                    if (along <= bestT) continue;
                    float across = Math.Abs(rx * dy - ry * dx);
                    if (across < Math.Max(2f, bestT * 0.15f) || along > bestT * 1.02f)
                        bestT = along;
                }

                // If no source point reaches 1 unit along the ray, the source point at the
                // proportional index is copied instead.
                if (bestT < 1f)
                {
                    int k = (int)Math.Round((th + Math.PI) / (2 * Math.PI) * (src.Count - 1));
                    k = Math.Max(0, Math.Min(src.Count - 1, k));
                    res.Add(src[k]);
                }
                else
                    res.Add((ox + dx * bestT, oy + dy * bestT));
            }

            return res;
        }

        private static List<(float X, float Y)> SmoothClosed(List<(float X, float Y)> pts, int iterations)
        {
            // Lists with fewer than 6 points, and zero iterations, return the same list instance;
            // otherwise each pass builds a new list.
            if (pts == null || pts.Count < 6) return pts;
            List<(float X, float Y)> cur = pts;
            for (int it = 0; it < iterations; it++)
            {
                var next = new List<(float X, float Y)>(cur.Count);
                for (int i = 0; i < cur.Count; i++)
                {
                    (float X, float Y) prev = cur[(i - 1 + cur.Count) % cur.Count];
                    (float X, float Y) p = cur[i];
                    (float X, float Y) nxt = cur[(i + 1) % cur.Count];
                    // Each pass uses a 1-2-1 weighted average with wraparound, so the first and
                    // last points are smoothed as neighbors of each other.
                    next.Add(((prev.X + p.X * 2 + nxt.X) * 0.25f, (prev.Y + p.Y * 2 + nxt.Y) * 0.25f));
                }

                cur = next;
            }

            return cur;
        }

        /// <summary>从完整心形轮廓取开口轴一侧最长的连续段，两端投影到中缝后闭合。</summary>
        internal static List<(float X, float Y)> SplitHeartHalf(List<(float X, float Y)> full, float cx, float cy, float openDeg, bool leftHalf)
        {
            if (full == null || full.Count < 4) return new List<(float X, float Y)>();
            float ba = openDeg * (float)Math.PI / 180f;
            float sd = (float)Math.Sin(ba);
            float cd = -(float)Math.Cos(ba);
            float ex = -cd;
            float ey = sd;
            List<(float X, float Y)> raw = new List<(float X, float Y)>(full.Count);
            for (int i = 0; i < full.Count; i++)
            {
                (float X, float Y) p = full[i];
                // Drops consecutive points closer than 0.5, then drops the last point if it lies
                // within 2 of the first, so the closing duplicate does not count as an extra
                // point.
                if (raw.Count > 0)
                {
                    (float X, float Y) prev = raw[raw.Count - 1];
                    float ddx = p.X - prev.X;
                    float ddy = p.Y - prev.Y;
                    if (ddx * ddx + ddy * ddy < 0.25f) continue;
                }

                raw.Add(p);
            }

            if (raw.Count >= 2)
            {
                (float X, float Y) first = raw[0];
                (float X, float Y) last = raw[raw.Count - 1];
                float gdx = first.X - last.X;
                float gdy = first.Y - last.Y;
                if (gdx * gdx + gdy * gdy < 4f) raw.RemoveAt(raw.Count - 1);
            }

            if (raw.Count < 4)
                return FallbackTeardropPair(cx, cy, EstimateScale(full, cx, cy), 1f, openDeg, leftHalf);

            bool[] mask = new bool[raw.Count];
            for (int i = 0; i < raw.Count; i++)
            {
                float side = (raw[i].X - cx) * ex + (raw[i].Y - cy) * ey;
                // A point counts as on the requested side when its across-axis offset is within 8
                // of that side, so points near the center line belong to both halves.
                mask[i] = leftHalf ? side <= 8f : side >= -8f;
            }

            int n = raw.Count;
            int bestStart = 0;
            int bestLen = 0;
            // Runs are measured only from their first point, where the previous point is unmasked.
            // If every point is masked there is no run start, bestLen stays 0, and the fallback
            // below is used.
            for (int i = 0; i < n; i++)
            {
                if (!mask[i]) continue;
                if (mask[(i - 1 + n) % n]) continue;
                int len = 0;
                int p = i;
                while (mask[p] && len < n)
                {
                    len++;
                    p = (p + 1) % n;
                }

                if (len > bestLen)
                {
                    bestLen = len;
                    bestStart = i;
                }
            }

            if (bestLen < 3)
                return FallbackTeardropPair(cx, cy, EstimateScale(full, cx, cy), 1f, openDeg, leftHalf);

            float backX = cx;
            float backY = cy;
            float seamX = cx;
            float seamY = cy;
            float bestBackU = float.MinValue;
            float bestSeamU = float.MinValue;
            var chain = new List<(float X, float Y)>(bestLen);
            for (int k = 0; k < bestLen; k++)
            {
                (float X, float Y) p = raw[(bestStart + k) % n];
                chain.Add(p);
                // u is the negative of `along`. The back point is the one farthest opposite the
                // opening, and the seam point is the one farthest toward it.
                float u = -(p.X - cx) * sd - (p.Y - cy) * cd;
                float along = (p.X - cx) * sd + (p.Y - cy) * cd;
                if (u > bestBackU)
                {
                    bestBackU = u;
                    backX = p.X;
                    backY = p.Y;
                }

                if (along > bestSeamU)
                {
                    bestSeamU = along;
                    seamX = p.X;
                    seamY = p.Y;
                }
            }

            (float X, float Y) seam = ProjectToSeam(backX, backY, cx, cy, ex, ey);
            (float X, float Y) seamOpposite = ProjectToSeam(seamX, seamY, cx, cy, ex, ey);
            (float X, float Y) startPt = chain[0];
            (float X, float Y) endPt = chain[chain.Count - 1];
            float startU = (startPt.X - cx) * sd + (startPt.Y - cy) * cd;
            float endU = (endPt.X - cx) * sd + (endPt.Y - cy) * cd;
            // The chain is reversed when needed so it starts at its end lying farther along the
            // opening.
            if (startU < endU)
                chain.Reverse();

            // Closes the half: seamOpposite (the foot of the farthest-forward point on the center
            // line), the chain, seam (the foot of the back point), then seamOpposite again.
            var halfList = new List<(float X, float Y)>(chain.Count + 3) { seamOpposite };
            halfList.AddRange(chain);
            halfList.Add(seam);
            halfList.Add(seamOpposite);
            return halfList;
        }

        private static (float X, float Y) ProjectToSeam(float x, float y, float cx, float cy, float sideX, float sideY)
        {
            // Removes the component along (sideX, sideY), which must be a unit vector, dropping
            // the point onto the line through the center.
            float side = (x - cx) * sideX + (y - cy) * sideY;
            return (x - sideX * side, y - sideY * side);
        }

        /// <summary>按绕中心的极角排序。</summary>
        private static List<(float X, float Y)> OrderFan(List<(float X, float Y)> pts, float cx, float cy)
        {
            // Sorts the given list in place by atan2 angle, in the range −π..π, and returns that
            // same list.
            pts.Sort(delegate((float X, float Y) a, (float X, float Y) b)
            {
                double aa = Math.Atan2(a.Y - cy, a.X - cx);
                double bb = Math.Atan2(b.Y - cy, b.X - cx);
                return aa.CompareTo(bb);
            });
            return pts;
        }

        private static float EstimateScale(List<(float X, float Y)> full, float cx, float cy)
        {
            float maxR = 0f;
            foreach ((float X, float Y) p in full)
            {
                float dx = p.X - cx;
                float dy = p.Y - cy;
                float d = (float)Math.Sqrt(dx * dx + dy * dy);
                if (d > maxR) maxR = d;
            }

            // Farthest distance from the center, but never below 8.
            return Math.Max(8f, maxR);
        }

        private static CoreShellHeartPair BuildDakeFacePair(float cx, float cy, float diam, float outerR, float foreshorten,
            CoreShellOptions options, float openDeg, float halfApertureDeg)
        {
            // Samples one full local outline and splits it by the sign of local x. The
            // vertical-style box (0.473×0.723 of diam) takes the left half and the
            // horizontal-style box (0.723×0.473) takes the right half.
            ResolveEllipseRotations(options, openDeg, out float rotV, out float rotH);
            List<(float X, float Y)> full = SampleTutorialHeartOutlineLocal(diam * 0.5f, foreshorten, options, rotV, rotH, openDeg, 72);
            List<(float X, float Y)> leftLocal = SplitHeartHalfLocal(full, leftHalf: true);
            List<(float X, float Y)> rightLocal = SplitHeartHalfLocal(full, leftHalf: false);

            float leftHalfW = diam * 0.473f;
            float leftHalfH = diam * 0.723f;
            float rightHalfW = diam * 0.723f;
            float rightHalfH = diam * 0.473f;
            // Box corners are fixed fractions of diam relative to the center. The left box starts
            // at the top of the outer circle, cy − outerR.
            float leftLeft = cx - leftHalfW * 0.5f - 0.013f * diam;
            float leftTop = cy - outerR;
            float rightLeft = cx + 0.138f * diam - rightHalfW * 0.5f;
            float rightTop = cy + 0.013f * diam - rightHalfH * 0.5f;

            CoreShellHeartPair pair = new CoreShellHeartPair();
            pair.LeftHeart = MapLocalIntoScreenAabb(leftLocal, leftLeft, leftTop, leftHalfW, leftHalfH);
            pair.RightHeart = MapLocalIntoScreenAabb(rightLocal, rightLeft, rightTop, rightHalfW, rightHalfH);
            // Both halves are fitted to their boxes in the unrotated frame, then turned together
            // by openDeg around the center.
            RotatePointsAround(pair.LeftHeart, cx, cy, openDeg);
            RotatePointsAround(pair.RightHeart, cx, cy, openDeg);
            return pair;
        }

        private static List<(float X, float Y)> BuildDakeInnerHeart(float cx, float cy, float innerDiam, float outerR, float foreshorten,
            CoreShellOptions options, float openDeg, float halfApertureDeg)
        {
            ResolveEllipseRotations(options, openDeg, out float rotV, out float rotH);
            List<(float X, float Y)> local = SampleTutorialHeartOutlineLocal(innerDiam * 0.5f, foreshorten, options, rotV, rotH, openDeg, 64);
            float outer = outerR * 2f;
            // The inner outline is fitted into an innerDiam square whose corner is offset by fixed
            // fractions of the outer diameter, then rotated by openDeg.
            float left = cx + 0.11f * outer - innerDiam * 0.5f;
            float top = cy - 0.118f * outer - innerDiam * 0.5f;
            List<(float X, float Y)> screen = MapLocalIntoScreenAabb(local, left, top, innerDiam, innerDiam);
            RotatePointsAround(screen, cx, cy, openDeg);
            return screen;
        }

        private static List<(float X, float Y)> MapLocalIntoScreenAabb(List<(float X, float Y)> local,
            float left, float top, float w, float h)
        {
            // Fewer than 3 points give an empty list. Otherwise the outline's bounding box is
            // stretched to fill w×h.
            if (local == null || local.Count < 3) return new List<(float X, float Y)>();
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            foreach ((float X, float Y) p in local)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }

            float rw = Math.Max(0.001f, maxX - minX);
            float rh = Math.Max(0.001f, maxY - minY);
            List<(float X, float Y)> screen = new List<(float X, float Y)>(local.Count + 1);
            foreach ((float X, float Y) p in local)
            {
                float x = p.X;
                float y = p.Y;
                float sx = left + ((x - minX) / rw) * w;
                // Y is flipped, so the largest local y lands at `top`. The 0.001 floor on rw and
                // rh avoids division by zero for a flat outline.
                float sy = top + ((maxY - y) / rh) * h;
                screen.Add((sx, sy));
            }

            // Appends the first point again to close the ring.
            if (screen.Count >= 3) screen.Add(screen[0]);
            return screen;
        }

        private static void RotatePointsAround(List<(float X, float Y)> pts, float cx, float cy, float degCw)
        {
            // Uses the standard rotation matrix: a positive degCw turns +X toward +Y. Angles under
            // 0.01° and null lists are skipped.
            if (pts == null || Math.Abs(degCw) < 0.01f) return;
            float th = degCw * (float)Math.PI / 180f;
            float cos = (float)Math.Cos(th);
            float sin = (float)Math.Sin(th);
            for (int i = 0; i < pts.Count; i++)
            {
                float rx = pts[i].X - cx;
                float ry = pts[i].Y - cy;
                pts[i] = (cx + rx * cos - ry * sin, cy + rx * sin + ry * cos);
            }
        }

        private static List<(float X, float Y)> SampleTutorialHeartOutlineLocal(float scaleR, float foreshorten,
            CoreShellOptions options, float rotVertDeg, float rotHorizDeg, float openDeg, int samples)
        {
            // Same ray-bisection sampling as SampleTutorialHeartOutline, but with at least 48
            // rays, 20 halvings and 2 smoothing passes, and no fallback. A sparse result is
            // returned as it is.
            ResolveEllipseAxes(options, scaleR, foreshorten, out float vaw, out float vah, out float haw, out float hah);
            float crossV = SummaryDiagramGeometry.NormalizeDeg(rotVertDeg - openDeg);
            float crossH = SummaryDiagramGeometry.NormalizeDeg(rotHorizDeg - openDeg);
            float waistY = FindEllipseCrossWaistY(scaleR, vaw, vah, haw, hah, crossV, crossH);

            bool inside(float x, float y)
            {
                return InTutorialHeartLocal(x, y, vaw, vah, haw, hah, crossV, crossH, waistY);
            }

            float lcx = 0f;
            float lcy = -scaleR * 0.12f;
            int n = Math.Max(48, samples);
            List<(float X, float Y)> local = new List<(float X, float Y)>(n);
            for (int i = 0; i < n; i++)
            {
                double th = i * (Math.PI * 2 / n);
                float dx = (float)Math.Cos(th);
                float dy = (float)Math.Sin(th);
                float lo = 0f;
                float hi = scaleR * 1.35f;
                for (int iter = 0; iter < 20; iter++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (inside(lcx + dx * mid, lcy + dy * mid))
                        lo = mid;
                    else
                        hi = mid;
                }

                if (lo > scaleR * 0.03f)
                    local.Add((lcx + dx * lo, lcy + dy * lo));
            }

            return SmoothClosed(local, 2);
        }

        private static List<(float X, float Y)> SplitHeartHalfLocal(List<(float X, float Y)> local, bool leftHalf)
        {
            if (local == null || local.Count < 4) return new List<(float X, float Y)>();
            List<(float X, float Y)> half = new List<(float X, float Y)>();
            foreach ((float X, float Y) p in local)
            {
                // Points with |x| ≤ 2 go to both halves, in their original order.
                if (leftHalf && p.X <= 2f) half.Add(p);
                if (!leftHalf && p.X >= -2f) half.Add(p);
            }

            // If the split keeps fewer than 3 points, a copy of the whole outline is returned
            // instead.
            if (half.Count < 3) return new List<(float X, float Y)>(local);
            return half;
        }

        /// <summary>沿开口方向平移轮廓，使其在该方向上的最外点落在给定半径的杯沿上。</summary>
        internal static void AlignFlushToShellRim(List<(float X, float Y)> pts, float cx, float cy,
            float openDeg, float rimRadiusPt)
        {
            if (pts == null || pts.Count == 0) return;
            float ba = openDeg * (float)Math.PI / 180f;
            // (sin, −cos) is the along-axis. Every point is shifted by rimRadiusPt minus the
            // largest projection. For example, rim 90 and max projection 84 give a 6pt shift
            // outward.
            float nx = (float)Math.Sin(ba);
            float ny = -(float)Math.Cos(ba);
            float maxDot = float.MinValue;
            for (int i = 0; i < pts.Count; i++)
            {
                float d = (pts[i].X - cx) * nx + (pts[i].Y - cy) * ny;
                if (d > maxDot) maxDot = d;
            }

            if (maxDot < -1e6f) return;
            float shift = rimRadiusPt - maxDot;
            for (int i = 0; i < pts.Count; i++)
            {
                (float X, float Y) v = pts[i];
                pts[i] = (v.X + nx * shift, v.Y + ny * shift);
            }
        }

        /// <summary>把局部心形轮廓按开口方向缩放、旋转到世界坐标并闭合。</summary>
        private static List<(float X, float Y)> ProjectLocalToWorld(List<(float X, float Y)> local, float cx, float cy,
            float openDeg, float coverRadiusPt, float halfApertureDeg)
        {
            float ba = openDeg * (float)Math.PI / 180f;
            float sd = (float)Math.Sin(ba);
            float cd = -(float)Math.Cos(ba);
            float ex = -cd;
            float ey = sd;
            float lMaxY = float.MinValue;
            float lMinY = float.MaxValue;
            float lOuterAbsMax = 0f;
            foreach ((float X, float Y) p in local)
            {
                if (p.Y > lMaxY) lMaxY = p.Y;
                if (p.Y < lMinY) lMinY = p.Y;
                float absX = Math.Abs(p.X);
                if (absX > lOuterAbsMax) lOuterAbsMax = absX;
            }

            // baseScale maps the local y span onto coverRadiusPt. `side` puts the largest local y
            // at the center and the smallest at coverRadiusPt along the opening.
            float lSpanY = Math.Max(0.001f, lMaxY - lMinY);
            float baseScale = coverRadiusPt / lSpanY;
            // The half aperture is floored at 10°.
            float halfAperture = Math.Max(10f, halfApertureDeg);
            float halfApertureRad = halfAperture * (float)Math.PI / 180f;
            float coverageByOpening = coverRadiusPt * 0.473f;
            float widthByOpening = coverRadiusPt * (float)Math.Tan(halfApertureRad) * 1.05f;
            // Across the axis, the widest point is scaled to the larger of 0.473·cover and
            // cover·tan(halfAperture)·1.05. For example, cover 100 at 45° gives 105, so a local
            // max |x| of 50 gets a scale of 2.1.
            float targetOuter = Math.Max(coverageByOpening, widthByOpening);
            float scale = lOuterAbsMax > 0.001f ? targetOuter / lOuterAbsMax : baseScale;
            int n = local.Count;
            var world = new List<(float X, float Y)>(n + 1);
            for (int i = 0; i < n; i++)
            {
                float lx = local[i].X;
                float ly = local[i].Y;
                float side = (lMaxY - ly) * baseScale;
                // The across-axis is (ex, ey) and the along-axis is (sd, cd). The ring is closed
                // by repeating the first point when there are at least 3 points.
                world.Add((cx + ex * lx * scale + sd * side, cy + ey * lx * scale + cd * side));
            }

            if (world.Count >= 3) world.Add(world[0]);
            return world;
        }

        internal static bool PointInRotatedEllipse(float x, float y, float cx, float cy, float a, float b, float rotDegCw)
        {
            // Degenerate axes count as outside. The point is turned by −rotDegCw into the
            // ellipse's own frame and tested with a 0.2% tolerance.
            if (a < 0.001f || b < 0.001f) return false;
            float rot = -rotDegCw * (float)Math.PI / 180f;
            float dx = x - cx;
            float dy = y - cy;
            float ux = dx * (float)Math.Cos(rot) - dy * (float)Math.Sin(rot);
            float uy = dx * (float)Math.Sin(rot) + dy * (float)Math.Cos(rot);
            float nx = ux / a;
            float ny = uy / b;
            return nx * nx + ny * ny <= 1.002f;
        }

        private static List<(float X, float Y)> FallbackTeardropPair(float cx, float cy, float scaleR, float foreshorten,
            float openDeg, bool? leftHalf)
        {
            float ba = openDeg * (float)Math.PI / 180f;
            float sd = (float)Math.Sin(ba);
            float cd = -(float)Math.Cos(ba);
            float ex = -cd;
            float ey = sd;
            var pts = new List<(float X, float Y)>();
            int bs = 36;
            // Uses a circle arc of radius 0.48·scaleR from −0.15π to π (37 samples), centered at x
            // = −0.28·scaleR for the left or full shape and +0.28·scaleR for the right. For a
            // half, arc points on the wrong side of x=±0.5 are skipped.
            for (int i = 0; i <= bs; i++)
            {
                float t = i / (float)bs;
                float th = (float)(-0.15 * Math.PI + 1.15 * Math.PI * t);
                float rx = scaleR * 0.48f;
                float ry = scaleR * 0.48f;
                float ox = (leftHalf == false ? 1f : -1f) * scaleR * 0.28f;
                if (leftHalf == null) ox = -scaleR * 0.28f;
                float lx = ox + rx * (float)Math.Cos(th);
                float ly = -scaleR * 0.15f * foreshorten + ry * (float)Math.Sin(th);
                if (leftHalf == true && lx > 0.5f) continue;
                if (leftHalf == false && lx < -0.5f) continue;
                // Local x maps along the across-axis and local y maps opposite the opening
                // direction.
                pts.Add((cx + ex * lx - sd * ly, cy + ey * lx - cd * ly));
            }

            // Tip point at 0.92·scaleR, opposite the opening direction.
            pts.Add((cx - sd * scaleR * 0.92f, cy - cd * scaleR * 0.92f));
            // For the full shape, a mirrored arc centered at +0.28·scaleR is appended in reverse
            // order. A half is instead bracketed by the center at both ends, making a closed
            // wedge.
            if (leftHalf == null)
            {
                for (int i = bs; i >= 0; i--)
                {
                    float t = i / (float)bs;
                    float th = (float)(-0.15 * Math.PI + 1.15 * Math.PI * t);
                    float rx = scaleR * 0.48f;
                    float ry = scaleR * 0.48f;
                    float lx = scaleR * 0.28f + rx * (float)Math.Cos(th);
                    float ly = -scaleR * 0.15f * foreshorten + ry * (float)Math.Sin(th);
                    pts.Add((cx + ex * lx - sd * ly, cy + ey * lx - cd * ly));
                }
            }
            else
            {
                pts.Insert(0, (cx, cy));
                pts.Add((cx, cy));
            }

            return pts;
        }

        internal static int ResolveLayerFillOle(CoreShellOptions options, int layerIndex, int layerCount)
        {
            options.Normalize();
            int outer = ColorCore.HexToOle(options.OuterShellHex);
            // Single-layer shells and layer 0 use the outer color. Deeper layers move toward the
            // inner color, reaching only halfway at the last layer. For example, 3 layers give t =
            // 0, 0.25, 0.5.
            if (layerCount <= 1 || layerIndex <= 0) return outer;
            int inner = ColorCore.HexToOle(options.InnerWallHex);
            float t = (float)layerIndex / (float)(layerCount - 1);
            return LerpOle(outer, inner, t * 0.5f);
        }

        internal static int ShadeOle(int ole, float factor)
        {
            // Each channel is multiplied, rounded and clamped to 0–255, with red in the low byte.
            // For example, 200 becomes 160 at factor 0.8 and 255 at 1.5. Bits above the third byte
            // are dropped.
            int Ch(int v) => Math.Max(0, Math.Min(255, (int)Math.Round(v * factor)));
            int r = Ch(ole & 0xFF);
            int g = Ch((ole >> 8) & 0xFF);
            int b = Ch((ole >> 16) & 0xFF);
            return r | (g << 8) | (b << 16);
        }

        private static int LerpOle(int a, int b, float t)
        {
            // t is clamped to 0–1, and each of the low three bytes is interpolated and rounded
            // separately.
            t = Math.Max(0f, Math.Min(1f, t));
            int ar = a & 0xFF;
            int ag = (a >> 8) & 0xFF;
            int ab = (a >> 16) & 0xFF;
            int br = b & 0xFF;
            int bg = (b >> 8) & 0xFF;
            int bb = (b >> 16) & 0xFF;
            int r = (int)Math.Round(ar + (br - ar) * t);
            int g = (int)Math.Round(ag + (bg - ag) * t);
            int bl = (int)Math.Round(ab + (bb - ab) * t);
            return r | (g << 8) | (bl << 16);
        }
    }
}
