/*
 * Builds a runtime randomization domain around a selection's bounding box and manages helper guide
 * shapes on a slide. Build widens the Z range for volume kinds, clamps the margin, and creates a
 * primary layer and, when a blend is set, a secondary layer through CreateLayer. CreateLayer pads
 * the box, then may replace it with the last target's bounds or a matching vector boundary shape,
 * and for cylinders may apply manual radius, height and offset values. ClearGuides deletes shapes
 * whose names begin with the guide or heat prefixes. DrawGuides clears those shapes first unless
 * told not to, then draws layer guides and the heatmap.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    /// <summary>
    /// Shape 对象随机化域：绘制辅助边界/密度热力图，并将映射场作用于采样嘈声。
    /// </summary>
    internal static partial class ShapeFieldDomainEngine
    {
        /// <summary>
        /// Office tri-state true is -1, which is why ThreeD.Visible is compared against this rather
        /// than 1.
        /// </summary>
        private const int MsoTrue = -1;
        private const int MsoFalse = 0;
        private const int MsoAutoShapeRectangle = 1;
        private const int MsoAutoShapeOval = 9;
        private const int MsoAutoShapeCan = 13;
        private const int MsoAutoShapeCube = 14;
        private const int MsoBevelCircle = 3;
        private const int MsoLineDash = 4;
        private const int MsoSendToBack = 1;
        private const float GuideFillTransparency = 0.38f;
        /// <summary>
        /// Name prefixes that ClearGuides matches with ordinal StartsWith, so every guide or heat
        /// shape name must begin with one of them.
        /// </summary>
        private const string GuideTag = "EVNERIA_FIELD_GUIDE";
        private const string HeatTag = "EVNERIA_FIELD_HEAT";
        private const int MsoCameraIsometricLeftDown = 25;
        private const int MsoCameraOrthographicFront = 19;
        private const int MsoExtrusionColorCustom = 1;
        private const int MsoMaterialMatte = 3;
        private const int MsoBevelNone = 1;

        /// <summary>
        /// Bounds arrive as the selection's left, top, right, bottom and Z extent; the returned
        /// domain holds the options and both layers.
        /// </summary>
        public static RuntimeDomain Build(
            ShapeFieldDomainOptions opt,
            IList<Shape> targets,
            float minL,
            float minT,
            float maxR,
            float maxB,
            float minZ,
            float maxZ,
            int fallbackSeed)
        {
            opt = opt ?? new ShapeFieldDomainOptions();
            // A floor of 1pt keeps later size-based math from working on a zero or negative size,
            // for example a selection that is a single vertical line.
            float boxW = Math.Max(1f, maxR - minL);
            float boxH = Math.Max(1f, maxB - minT);
            // Each kind gets a chance to widen Z, but once the first call has made the span at
            // least 1pt, the second call returns without changing anything.
            ExpandZIfNeeded(opt.Kind, ref minZ, ref maxZ, boxW, boxH);
            ExpandZIfNeeded(opt.SecondaryKind, ref minZ, ref maxZ, boxW, boxH);
            ExpandZForExtrusionDepth(opt.Kind, opt.SecondaryKind, targets, ref minZ, ref maxZ);
            // The margin percent is clamped to -45..80 and turned into a fraction, so 10 becomes
            // 0.1 and negative values shrink the box.
            float margin = Math.Max(-45f, Math.Min(80f, opt.MarginPercent)) / 100f;
            RuntimeLayer primary = CreateLayer(
                opt.Kind, minL, minT, maxR, maxB, minZ, maxZ, boxW, boxH, margin, opt, targets, fallbackSeed);
            // The secondary layer exists only when both a secondary kind and a blend mode are set;
            // its fallback seed is offset so it does not reuse the primary's fallback seed.
            RuntimeLayer secondary = opt.SecondaryKind == RandomizeDomainKind.None || opt.BlendMode == DomainBlendMode.None
                ? RuntimeLayer.Empty
                : CreateLayer(opt.SecondaryKind, minL, minT, maxR, maxB, minZ, maxZ, boxW, boxH, margin, opt,
                    targets, fallbackSeed + 9176);
            return new RuntimeDomain(opt, primary, secondary);
        }

        public static void ClearGuides(Slide slide)
        {
            if (slide == null) return;
            try
            {
                // Walks backwards because deleting from the 1-based Shapes collection shifts the
                // indices of later shapes.
                for (int i = slide.Shapes.Count; i >= 1; i--)
                {
                    Shape shape = null;
                    // The per-shape try lets one failing shape be skipped without stopping the
                    // rest of the sweep.
                    try
                    {
                        shape = slide.Shapes[i];
                        string name = shape.Name ?? string.Empty;
                        if (name.StartsWith(GuideTag, StringComparison.Ordinal) ||
                            name.StartsWith(HeatTag, StringComparison.Ordinal))
                        {
                            shape.Delete();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static void DrawGuides(Slide slide, RuntimeDomain domain, bool clearExisting = true)
        {
            if (slide == null || domain == null || domain.Options.Kind == RandomizeDomainKind.None) return;
            if (clearExisting) ClearGuides(slide);
            if (domain.Options.DrawGuide)
            {
                // With clearing, names end in "_P"; without it, the kind name is appended so
                // guides from several calls stay apart, while all still match GuideTag for
                // ClearGuides.
                string suffix = clearExisting ? "_P" : "_" + domain.Options.Kind.ToString();
                DrawLayerGuide(slide, domain.Primary, GuideTag + suffix, 0xC0504D);
                // Uses the same kind-and-blend condition that Build used to decide whether to
                // create the secondary layer.
                if (domain.Secondary.Kind != RandomizeDomainKind.None
                    && domain.Options.BlendMode != DomainBlendMode.None)
                {
                    DrawLayerGuide(slide, domain.Secondary, GuideTag + suffix + "S", 0x548235);
                }
            }
            if (domain.Options.DrawHeatmap)
            {
                DrawHeatmap(slide, domain);
            }
        }

        private static void ExpandZIfNeeded(
            RandomizeDomainKind kind,
            ref float minZ,
            ref float maxZ,
            float boxW,
            float boxH)
        {
            if (!IsVolumeKind(kind)) return;
            // Only a nearly flat Z range, under 1pt, is widened.
            if (maxZ - minZ >= 1f) return;
            // The span is 35% of the smaller box side with a 24pt floor: a 200x100 box gives 35,
            // so Z grows by 17.5 on each side, while a 40x40 box gives the 24pt floor.
            float span = Math.Max(24f, Math.Min(boxW, boxH) * 0.35f);
            minZ -= span * 0.5f;
            maxZ += span * 0.5f;
        }

        /// <summary>
        /// 基于形状 Extrusion 的 Depth（pt）扩展 Z 域上下界，
        /// 便于热力/域与 BEV 拉伸场视觉对齐。
        /// </summary>
        private static void ExpandZForExtrusionDepth(
            RandomizeDomainKind primary,
            RandomizeDomainKind secondary,
            IList<Shape> targets,
            ref float minZ,
            ref float maxZ)
        {
            // Skipped unless at least one of the two kinds is Box, Sphere or Cylinder.
            if (!IsVolumeKind(primary) && !IsVolumeKind(secondary)) return;
            float maxDepth = 0f;
            if (targets != null)
            {
                foreach (var sh in targets)
                {
                    if (sh == null) continue;
                    try
                    {
                        dynamic td = sh.ThreeD;
                        if ((int)td.Visible == MsoTrue)
                        {
                            // Only visible extrusions count, each contributing half its absolute
                            // depth; shapes whose ThreeD cannot be read are ignored.
                            maxDepth = Math.Max(maxDepth, Math.Abs((float)td.Depth) * 0.5f);
                        }
                    }
                    catch { }
                }
            }
            // The result is added on top of any earlier widening: a largest depth of 30 gives
            // 15+2=17 per side, and no extrusion at all still gives 8.
            maxDepth = Math.Max(maxDepth + 2f, 8f);
            minZ -= maxDepth;
            maxZ += maxDepth;
        }

        private static bool IsVolumeKind(RandomizeDomainKind kind)
        {
            return kind == RandomizeDomainKind.Box || kind == RandomizeDomainKind.Sphere ||
                   kind == RandomizeDomainKind.Cylinder;
        }

        private static RuntimeLayer CreateLayer(
            RandomizeDomainKind kind,
            float minL,
            float minT,
            float maxR,
            float maxB,
            float minZ,
            float maxZ,
            float boxW,
            float boxH,
            float margin,
            ShapeFieldDomainOptions opt,
            IList<Shape> targets,
            int seed)
        {
            if (kind == RandomizeDomainKind.None)
            {
                return RuntimeLayer.Empty;
            }

            // Padding scales with the box on each axis: boxW 200 with margin 0.1 adds 20pt left
            // and right.
            float padXY = boxW * margin;
            float padY = boxH * margin;
            // A 0.01 floor on the Z span avoids zero Z padding when the span has collapsed.
            float padZ = Math.Max(0.01f, maxZ - minZ) * margin;

            float l = minL - padXY;
            float t = minT - padY;
            float r = maxR + padXY;
            float b = maxB + padY;
            float z0 = minZ - padZ;
            float z1 = maxZ + padZ;

            Shape boundary = null;
            // ReferenceShape replaces the padded XY box with the last target's own bounds, so the
            // margin does not apply to them, while Z keeps its padding.
            if (kind == RandomizeDomainKind.ReferenceShape && targets != null && targets.Count > 0)
            {
                boundary = targets[targets.Count - 1];
                try
                {
                    l = boundary.Left;
                    t = boundary.Top;
                    r = boundary.Left + boundary.Width;
                    b = boundary.Top + boundary.Height;
                }
                catch { }
            }

            Shape drawnBoundary;
            // A matching vector boundary shape overrides both the padded box and the reference
            // bounds, and also becomes the layer's boundary shape.
            bool drawnBounds = TryApplyDrawnVolumeBoundary(kind, targets, ref l, ref t, ref r, ref b,
                ref z0, ref z1, out drawnBoundary);
            if (drawnBounds && drawnBoundary != null)
            {
                boundary = drawnBoundary;
            }

            // 圆柱：参数框覆盖优先；否则规范化为圆 AABB（拉伸后常为长圆角矩形，若仍用原包围盒会变窄条）
            if (kind == RandomizeDomainKind.Cylinder && opt != null)
            {
                // Manual bounds run when no drawn boundary was found, even with no overrides set,
                // which squares the box into a circle's bounding square; a drawn cylinder is
                // changed only when an override exists.
                if (!drawnBounds || HasCylinderManualOverride(opt))
                {
                    ApplyCylinderManualBounds(opt, ref l, ref t, ref r, ref b, ref z0, ref z1);
                }
            }

            // Frequency is floored at 0.2 and contrast clamped to 0..1; a positive NoiseSeed from
            // the options wins over the per-layer fallback seed.
            return new RuntimeLayer(
                kind,
                l,
                t,
                r,
                b,
                z0,
                z1,
                opt.LinearAxis,
                Math.Max(0.2f, opt.NoiseFrequency),
                Clamp01(opt.NoiseContrast),
                opt.NoiseSeed > 0 ? opt.NoiseSeed : seed,
                boundary);
        }

        /// <summary>
        /// 若存在与域类型匹配的矢量边界形状（后绘制覆盖），用其包围盒替代自动包围盒或局数参数；否则返回 false。
        /// </summary>
        private static bool TryApplyDrawnVolumeBoundary(
            RandomizeDomainKind kind,
            IList<Shape> targets,
            ref float left,
            ref float top,
            ref float right,
            ref float bottom,
            ref float z0,
            ref float z1,
            out Shape boundary)
        {
            boundary = null;
            if (!TryFindVolumeBoundaryShape(kind, targets, out boundary) || boundary == null)
            {
                return false;
            }

            try
            {
                float sl = boundary.Left;
                float st = boundary.Top;
                // Width and height are floored at 1pt so radius and ratio math stay positive.
                float sw = Math.Max(1f, boundary.Width);
                float sh = Math.Max(1f, boundary.Height);
                // The boundary's Z center anchors the new Z range in every case.
                float cz = Shape3DArrayPlacement.ReadZ(boundary);
                float depth = 0f;
                try
                {
                    dynamic td = boundary.ThreeD;
                    if ((int)td.Visible == MsoTrue)
                    {
                        depth = Math.Abs((float)td.Depth);
                    }
                }
                catch { }

                switch (kind)
                {
                    case RandomizeDomainKind.Cylinder:
                        // The cylinder radius comes from the width alone: a 100pt-wide shape at
                        // left 50 gives a center of 100 and a span of 50..150, with the same
                        // radius applied vertically.
                        float cx = sl + sw * 0.5f;
                        float cyy = st + sh * 0.5f;
                        float rr = Math.Max(1f, sw * 0.5f);
                        left = cx - rr;
                        right = cx + rr;
                        top = cyy - rr;
                        bottom = cyy + rr;
                        float cylH;
                        try
                        {
                            int shapeAst = (int)((dynamic)boundary).AutoShapeType;
                            // A near-round oval with a deep extrusion counts as a cylinder lying
                            // along Z, so its depth is the height: an 80x80 oval with depth 120
                            // reaches max(40,60)=60 and gives 120.
                            if (shapeAst == MsoAutoShapeOval && depth >= Math.Max(40f, sw * 0.75f))
                            {
                                cylH = Math.Max(depth, 1f);
                            }
                            else
                            {
                                // For other shapes, such as a Can, the drawn height is used, and a
                                // larger extrusion depth can only raise it.
                                cylH = Math.Max(sh, 1f);
                                if (depth > cylH)
                                {
                                    cylH = depth;
                                }
                            }
                        }
                        catch
                        {
                            // If AutoShapeType cannot be read, the larger of height and depth is
                            // used.
                            cylH = Math.Max(Math.Max(sh, depth), 1f);
                        }

                        z0 = cz - cylH * 0.5f;
                        z1 = cz + cylH * 0.5f;
                        return true;
                    case RandomizeDomainKind.Box:
                        left = sl;
                        top = st;
                        right = sl + sw;
                        bottom = st + sh;
                        // Box depth is at least half the smaller side: a 200x100 rectangle without
                        // extrusion gets 50, so Z runs from cz-25 to cz+25.
                        float boxDepth = Math.Max(Math.Max(depth, Math.Min(sw, sh) * 0.5f), 1f);
                        z0 = cz - boxDepth * 0.5f;
                        z1 = cz + boxDepth * 0.5f;
                        return true;
                    case RandomizeDomainKind.Sphere:
                        float ex = sl + sw * 0.5f;
                        float ey = st + sh * 0.5f;
                        // The sphere radius is half the smaller side, so a 300x200 oval gives
                        // radius 100 in X, Y and Z.
                        float rad = Math.Max(1f, Math.Min(sw, sh) * 0.5f);
                        left = ex - rad;
                        right = ex + rad;
                        top = ey - rad;
                        bottom = ey + rad;
                        z0 = cz - rad;
                        z1 = cz + rad;
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                // Any failed property read clears the out shape so callers never get a boundary
                // with partial bounds.
                boundary = null;
                return false;
            }
        }

        /// <summary>
        /// 供 UI/调试：当前批次内是否存在可用的矢量边界形状。
        /// </summary>
        internal static bool TryFindVolumeBoundaryShape(
            RandomizeDomainKind kind,
            IList<Shape> targets,
            out Shape boundary)
        {
            boundary = null;
            // At least two targets are required, so a lone shape is never taken as its own
            // boundary.
            if (targets == null || targets.Count < 2)
            {
                return false;
            }

            // 约定：矢量域形状必须最后添加（Z 序最上层），可避免「中间包裹」歧义
            Shape candidate = targets[targets.Count - 1];
            if (candidate == null || !MatchesVolumeBoundaryShape(kind, candidate))
            {
                return false;
            }

            boundary = candidate;
            return true;
        }

        internal static bool MatchesVolumeBoundaryShape(RandomizeDomainKind kind, Shape shape)
        {
            if (shape == null) return false;
            try
            {
                // If reading AutoShapeType throws, the outer catch returns false.
                int autoType = (int)((dynamic)shape).AutoShapeType;
                switch (kind)
                {
                    case RandomizeDomainKind.Cylinder:
                        // A Can shape always matches Cylinder, with no size or extrusion check.
                        if (autoType == MsoAutoShapeCan)
                        {
                            return true;
                        }

                        if (autoType != MsoAutoShapeOval) return false;
                        float rw = Math.Max(1f, shape.Width);
                        float rh = Math.Max(1f, shape.Height);
                        // Roundness tolerance is 12% of the larger side: 100x90 gives 0.10 and
                        // passes, 100x85 gives 0.15 and fails.
                        if (Math.Abs(rw - rh) / Math.Max(rw, rh) > 0.12f) return false;
                        try
                        {
                            dynamic td = shape.ThreeD;
                            float depth = Math.Abs((float)td.Depth);
                            // The extrusion must reach max(40, 75% of the smaller side) and be
                            // visible; this mirrors the flat-oval test used for cylinder height.
                            float minFlat = Math.Max(40f, Math.Min(rw, rh) * 0.75f);
                            if ((int)td.Visible == MsoTrue && depth >= minFlat)
                            {
                                return true;
                            }
                        }
                        catch { }
                        return false;
                    case RandomizeDomainKind.Box:
                        // Box accepts either a cube or a plain rectangle.
                        return autoType == MsoAutoShapeCube || autoType == MsoAutoShapeRectangle;
                    case RandomizeDomainKind.Sphere:
                        if (autoType != MsoAutoShapeOval)
                        {
                            return false;
                        }

                        float w = Math.Max(1f, shape.Width);
                        float h = Math.Max(1f, shape.Height);
                        // Sphere uses the same 12% roundness test with no extrusion check, so a
                        // deep round oval matches both Sphere and Cylinder and the requested kind
                        // decides.
                        return Math.Abs(w - h) / Math.Max(w, h) <= 0.12f;
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        private static bool HasCylinderManualOverride(ShapeFieldDomainOptions opt)
        {
            if (opt == null) return false;
            // Values at or below 0.5pt, or offsets within ±0.5pt, are treated as unset.
            return opt.CylinderRadiusPt > 0.5f
                || opt.CylinderHeightPt > 0.5f
                || Math.Abs(opt.CylinderCenterOffsetXPt) > 0.5f
                || Math.Abs(opt.CylinderCenterOffsetYPt) > 0.5f;
        }

        private static void ApplyCylinderManualBounds(
            ShapeFieldDomainOptions opt,
            ref float left,
            ref float top,
            ref float right,
            ref float bottom,
            ref float z0,
            ref float z1)
        {
            // The center is the current box center moved by the manual offsets.
            float cx = (left + right) * 0.5f + opt.CylinderCenterOffsetXPt;
            float cy = (top + bottom) * 0.5f + opt.CylinderCenterOffsetYPt;
            // Without a manual radius, the smaller half-extent is used: a 200x80 box gives r=40,
            // so the result is an 80x80 square around the shifted center.
            float autoR = Math.Max(1f, Math.Min((right - left) * 0.5f, (bottom - top) * 0.5f));
            float r = opt.CylinderRadiusPt > 0.5f ? opt.CylinderRadiusPt : autoR;
            left = cx - r;
            right = cx + r;
            top = cy - r;
            bottom = cy + r;

            // Height stays centered on the current Z middle: z0=-20 and z1=40 with a 100pt height
            // become -40..60.
            float zc = (z0 + z1) * 0.5f;
            float autoH = Math.Max(1f, z1 - z0);
            float h = opt.CylinderHeightPt > 0.5f ? opt.CylinderHeightPt : autoH;
            z0 = zc - h * 0.5f;
            z1 = zc + h * 0.5f;
        }

    }
}
