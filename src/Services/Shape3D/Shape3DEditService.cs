/*
 * Two selection-wide edits on PowerPoint 3-D shapes. AdjustColors collects the selected leaf
 * shapes, opens a new undo entry, and runs each visible fill, line and custom extrusion colour
 * through an HSB shift and scale. ReorderLayers and the group variants pick a sort key per shape:
 * ThreeD.Z, effective bottom height, or body-centre height after a trial rotation. They bucket
 * that key by a step size and rewrite the z-order so higher keys end in front. COM errors are
 * swallowed per shape, so a failing shape is skipped rather than stopping the batch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>三维整体调色（HSB）与三维图层重排（按层高 / 底边高度 / 旋转视角下的深度重排前后顺序）。</summary>
    internal static class Shape3DEditService
    {
        /// <summary>
        /// Office tri-state true is -1; 2 is the custom extrusion colour type; 0 and 1 are the
        /// ZOrder commands bring to front and send to back.
        /// </summary>
        private const int MsoTrue = -1;
        private const int MsoExtrusionColorCustom = 2;
        private const int ZOrderBringToFront = 0;
        private const int ZOrderSendToBack = 1;

        /// <summary>
        /// Shifts hue (degrees) and scales saturation / brightness (percent, -100..100, HSB) of the
        /// fill, line and custom extrusion colour of every selected leaf; returns the leaves changed.
        /// </summary>
        internal static int AdjustColors(Application app, float hueShiftDeg, float saturationPct, float brightnessPct)
        {
            List<Shape> targets = Shape3DSelectionHelper.CollectTargets(app);
            // Started after targets are collected and before the first colour write, so it
            // precedes every change this loop makes.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            int count = 0;
            foreach (Shape shape in targets)
            {
                bool changed = false;
                try
                {
                    dynamic s = shape;
                    if ((int)s.Fill.Visible == MsoTrue)
                        changed |= TryAdjust(s.Fill.ForeColor, hueShiftDeg, saturationPct, brightnessPct);
                    if ((int)s.Line.Visible == MsoTrue)
                        changed |= TryAdjust(s.Line.ForeColor, hueShiftDeg, saturationPct, brightnessPct);
                    if ((int)s.ThreeD.Visible == MsoTrue && (int)s.ThreeD.ExtrusionColorType == MsoExtrusionColorCustom)
                        changed |= TryAdjust(s.ThreeD.ExtrusionColor, hueShiftDeg, saturationPct, brightnessPct);
                }
                catch
                {
                }

                // A shape counts once however many of its parts changed; an exception after one
                // part changed still counts it, because the flag was already set.
                if (changed)
                    count++;
            }

            return count;
        }

        internal static LayerReorderMode ReadLayerReorderMode()
        {
            // Only two modes come from settings: depth coordinate maps to Z_Position, anything
            // else to LayerOrder.
            return LayerReorderSettingsStore.LoadOrDefault().QuickMode == LayerReorderQuickMode.DepthCoordinate
                ? LayerReorderMode.Z_Position
                : LayerReorderMode.LayerOrder;
        }

        internal static string DescribeLayerReorderMode(LayerReorderMode mode)
        {
            switch (mode)
            {
                case LayerReorderMode.RotationX:
                    return "图层重排·X 旋转视角";
                case LayerReorderMode.RotationY:
                    return "图层重排·Y 旋转视角";
                case LayerReorderMode.BottomHeight:
                    return "图层重排·底边高度";
                case LayerReorderMode.Z_Position:
                    return "图层重排·深度坐标";
                // Covers LayerOrder and any value without its own case.
                default:
                    return "图层重排·层高";
            }
        }

        /// <summary>
        /// Restacks the selected units back to front: by layer height (ThreeD.Z), by bottom height,
        /// or by body-centre depth seen after turning the selection by the X / Y step. Heights
        /// within one Z step count as one layer and keep their current order.
        /// </summary>
        internal static int ReorderLayers(Application app, float zStepPt, float rotationStepDeg, LayerReorderMode mode)
        {
            List<Shape> units = Shape3DSelectionHelper.CollectLayerReorderUnits(app, out _);
            // Fewer than two units cannot be reordered, so the call throws instead of silently
            // doing nothing.
            if (units.Count < 2)
                throw new InvalidOperationException("图层重排需选中至少两个对象（或含 ≥2 子件的组合）。");

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            Func<Shape, float> key;
            switch (mode)
            {
                case LayerReorderMode.BottomHeight:
                    key = Shape3DArrayPlacement.ReadEffectiveBottomZ;
                    break;
                case LayerReorderMode.RotationX:
                case LayerReorderMode.RotationY:
                    // The pivot is computed once for all units, so each body centre is rotated
                    // about the same point.
                    Shape3DVisualCenterHelper.ComputeSlideVisualPivot(units, out float pivotX, out float pivotY);
                    // The view turns by the step about X only or Y only; the other angles stay 0.
                    Shape3DLocalAxisMath.Matrix3 view = mode == LayerReorderMode.RotationX
                        ? Shape3DLocalAxisMath.FromPptAngles(rotationStepDeg, 0f, 0f)
                        : Shape3DLocalAxisMath.FromPptAngles(0f, rotationStepDeg, 0f);
                    key = s => LayerReorderBodyCenterHelper.TryReadRotatedBodyCenterHeightPt(s, pivotX, pivotY, view);
                    break;
                // LayerOrder and Z_Position both land here and sort by ThreeD.Z.
                default:
                    key = ReadZ;
                    break;
            }

            return RestackByKey(units, key, zStepPt);
        }

        /// <summary>Restacks the group's members so higher layers (ThreeD.Z, in steps of zStepPt) sit in front.</summary>
        internal static int ReorderLatheGroupLayers(Shape group, float zStepPt)
        {
            if (group == null)
                return 0;
            var members = new List<Shape>();
            try
            {
                foreach (Shape child in group.GroupItems)
                    members.Add(child);
            }
            catch
            {
                return 0;
            }

            // With 0 or 1 member nothing is restacked and the member count is returned.
            return members.Count < 2 ? members.Count : RestackByKey(members, ReadZ, zStepPt);
        }

        /// <summary>Restacks shapes by body-centre height: the highest ends frontmost.</summary>
        internal static int ReorderLayerOrderForShapes(IList<Shape> shapes)
        {
            return LayerReorderBodyCenterHelper.ReorderStackByBodyCenterHeight(shapes);
        }

        private static int RestackByKey(IList<Shape> shapes, Func<Shape, float> key, float stepPt)
        {
            // A step at or below 0.001 pt falls back to 1 pt. Layers are rounding buckets, not a
            // fixed distance: with step 10, Z 3 and 4.9 round to 0 and share a layer; Z 5 also
            // rounds to 0 (ties go to even); Z 6 rounds to 1.
            float step = stepPt > 0.001f ? stepPt : 1f;
            // OrderBy is stable, so units of one layer keep their current back-to-front order.
            List<Shape> backToFront = shapes.Where(s => s != null)
                .OrderBy(ShapeThreeDFormatHelper.TryReadZOrderPosition)
                .ToList()
                .OrderBy(s => Math.Round(key(s) / step))
                .ToList();
            // Sending each shape to back and then bringing each to front in list order leaves them
            // stacked as listed, the last one frontmost, above shapes outside the list.
            foreach (Shape shape in backToFront)
                TryZOrder(shape, ZOrderSendToBack);
            foreach (Shape shape in backToFront)
                TryZOrder(shape, ZOrderBringToFront);
            // Returns the number of non-null shapes sorted, whether or not any of them moved.
            return backToFront.Count;
        }

        /// <summary>
        /// An unreadable Z counts as 0, which puts the shape in the bucket around 0.
        /// </summary>
        private static float ReadZ(Shape shape)
        {
            try
            {
                return (float)((dynamic)shape).ThreeD.Z;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// ZOrder failures are ignored, so one failing shape does not stop the rest.
        /// </summary>
        private static void TryZOrder(Shape shape, int cmd)
        {
            try
            {
                ((dynamic)shape).ZOrder(cmd);
            }
            catch
            {
            }
        }

        private static bool TryAdjust(dynamic colorFormat, float hueShiftDeg, float saturationPct, float brightnessPct)
        {
            try
            {
                int ole = (int)colorFormat.RGB;
                int next = AdjustOle(ole, hueShiftDeg, saturationPct, brightnessPct);
                // An unchanged result is not written back and returns false, so no-op adjustments
                // are not counted as changes.
                if (next == ole)
                    return false;
                colorFormat.RGB = next;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>HSB adjust of an OLE colour: positive percentages move toward full, negative toward zero.</summary>
        private static int AdjustOle(int ole, float hueShiftDeg, float saturationPct, float brightnessPct)
        {
            // FromOle reads the 0xBBGGRR value; the maths below is HSV, where brightness is the
            // largest channel, not HSL lightness.
            Color c = ColorTranslator.FromOle(ole);
            float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            float delta = max - min;
            float h = 0f;
            if (delta > 1e-6f)
            {
                // For red-max colours the % keeps the sign when blue exceeds green: (1, 0, 0.5)
                // gives -0.5, so h is -30 until the normalisation below turns it into 330.
                if (max == r) h = 60f * (((g - b) / delta) % 6f);
                else if (max == g) h = 60f * ((b - r) / delta + 2f);
                else h = 60f * ((r - g) / delta + 4f);
            }

            float s = max > 1e-6f ? delta / max : 0f;
            float v = max;

            // The double modulo maps any shift, negative ones included, into [0, 360): 330 + 60
            // gives 30.
            h = ((h + hueShiftDeg) % 360f + 360f) % 360f;
            s = Scale(s, saturationPct);
            v = Scale(v, brightnessPct);

            float cc = v * s;
            float x = cc * (1f - Math.Abs((h / 60f) % 2f - 1f));
            float m = v - cc;
            float rr, gg, bb;
            // h is below 360, so the sector is 0..5 and the default branch is sector 5; for
            // example, h 210 falls in sector 3, with blue the largest channel.
            switch ((int)(h / 60f) % 6)
            {
                case 0: rr = cc; gg = x; bb = 0f; break;
                case 1: rr = x; gg = cc; bb = 0f; break;
                case 2: rr = 0f; gg = cc; bb = x; break;
                case 3: rr = 0f; gg = x; bb = cc; break;
                case 4: rr = x; gg = 0f; bb = cc; break;
                default: rr = cc; gg = 0f; bb = x; break;
            }

            return ColorTranslator.ToOle(Color.FromArgb(ToByte(rr + m), ToByte(gg + m), ToByte(bb + m)));
        }

        /// <summary>
        /// pct is clamped to ±100. Positive values move toward 1 by that share and negative values
        /// toward 0: 0.4 at +50 gives 0.7, at -50 gives 0.2, and at -100 gives 0.
        /// </summary>
        private static float Scale(float value, float pct)
        {
            float k = Math.Max(-1f, Math.Min(1f, pct / 100f));
            return k >= 0f ? value + (1f - value) * k : value * (1f + k);
        }

        private static int ToByte(float v)
        {
            // Clamps to 0..1 before scaling so rounding errors cannot push a channel past 255.
            return (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
        }
    }
}
