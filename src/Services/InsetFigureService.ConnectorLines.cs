/*
 * Draws the dashed rectangle that marks a magnified region, and rebuilds the connector lines that
 * join that rectangle to its magnified inset picture. TryReplaceMagnifyConnectorLinesForGroup
 * finds both shapes of a group by their GID tag and reads their unrotated slide bounds. It then
 * loads options from the style store and passes everything to ReplaceMagnifyConnectorLines. That
 * method deletes the old connectors and draws either a concave fill or one or two lines. The line
 * style is read back from the existing box, so rebuilt connectors match it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi.Enums;

namespace EVNERIA.Services
{
    // 嵌入图：局部放大的虚线框与连接线的添加与重建
    internal static partial class InsetFigureService
    {
        /// <summary>
        /// Creates an AutoShape of type 1 with a fully transparent fill and tags it with the DECOR
        /// marker and the group id, so later group lookups can find it. Fill and line styling
        /// failures are each swallowed, so the box is still returned. Null is returned only if
        /// creating or tagging the shape fails.
        /// </summary>
        private static Shape AddDashedBox(Slide slide, float l, float t, float w, float h, string gid, InsetFigureUserOptions opt)
        {
            try
            {
                Shape box = (Shape)((dynamic)slide).Shapes.AddShape(1, l, t, w, h);
                try { ((dynamic)box.Fill).Transparency = 1f; } catch { }
                try { ApplyDecorLineStyle(box.Line, InsetDecorLineStyle.FromOptions(opt)); } catch { }
                InsetFigureTags.SetOrAdd(box, "EVNERIA_INSET_DECOR", "1");
                InsetFigureTags.SetOrAdd(box, "EVNERIA_INSET_GID", gid);
                return box;
            }
            catch { return null; }
        }

        // 删除该组「局部放大」的连接线后按矩形重新生成（矩形移动后保持对齐）
        internal static bool TryReplaceMagnifyConnectorLinesForGroup(Slide slide, string gid)
        {
            // Returns false if the slide is null, the gid is empty, either shape is missing, or
            // either shape's bounds can't be read. Once the replace step is called it returns
            // true, even if no line ends up drawn.
            if (slide == null || string.IsNullOrEmpty(gid)) return false;
            Shape decorBox = null;
            Shape decorInset = null;
            List<Shape> shapes = new List<Shape>();
            AppendAllShapes(slide.Shapes, shapes);
            foreach (Shape sh in shapes)
            {
                // The group id is compared case-insensitively. If several shapes match a role, the
                // last one found wins.
                if (!string.Equals(InsetFigureTags.Get(sh, "EVNERIA_INSET_GID"), gid, StringComparison.OrdinalIgnoreCase)) continue;
                if (InsetFigureTags.IsInsetPicture(sh)
                    && string.Equals(InsetFigureTags.Get(sh, "EVNERIA_INSET_MODE"), "magnify", StringComparison.Ordinal))
                    decorInset = sh;
                else
                {
                    int st;
                    // Oval decor shapes are skipped. A shape whose type can't be read is also not
                    // taken as the box.
                    if (string.Equals(InsetFigureTags.Get(sh, "EVNERIA_INSET_DECOR"), "1", StringComparison.Ordinal)
                        && TryGetShapeType(sh, out st)
                        && st != (int)MsoAutoShapeType.msoShapeOval)
                        decorBox = sh;
                }
            }
            if (decorBox == null || decorInset == null) return false;
            float rL, rT, rW, rH, iL, iT, iW, iH;
            if (!GetRectSlideAabbUnrotated(decorBox, out rL, out rT, out rW, out rH)) return false;
            if (!GetRectSlideAabbUnrotated(decorInset, out iL, out iT, out iW, out iH)) return false;
            // Options come fresh from the store. A side-panel inset gets the preset for its stored
            // placement, and any other inset is forced to the double-line connector style.
            var opt = InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
            if (InsetFigureTags.IsSidePanelInset(decorInset))
                ApplySidePanelDataFigurePreset(opt, InsetFigureTags.ReadSidePanelPlacement(decorInset));
            else
                opt.LocalConnectorStyle = LocalMagnifyConnectorStyle.DoubleLine;
            // A null result from TryReadDecorLineStyle makes ReplaceMagnifyConnectorLines fall
            // back to the style from the options.
            ReplaceMagnifyConnectorLines(slide, gid, rL, rT, rW, rH, iL, iT, iW, iH, opt, TryReadDecorLineStyle(decorBox));
            return true;
        }

        // 两条连接线：插图主要位于上下方向时连接上下边，否则连接左右边
        internal static bool TryComputeMagnifyConnectorSegments(
            float rL, float rT, float rW, float rH, float iL, float iT, float iW, float iH,
            out InsetConnectorSegment segA, out InsetConnectorSegment segB)
        {
            segA = default(InsetConnectorSegment);
            segB = default(InsetConnectorSegment);
            // Any non-positive width or height returns false and leaves both segments at their
            // defaults.
            if (rW <= 0 || rH <= 0 || iW <= 0 || iH <= 0) return false;
            float rRight = rL + rW, rBot = rT + rH, iRight = iL + iW, iBot = iT + iH;
            // cx and cy are the offset of the inset's centre from the rectangle's centre.
            float cx = iL + iW * 0.5f - (rL + rW * 0.5f), cy = iT + iH * 0.5f - (rT + rH * 0.5f);
            float ax = Math.Abs(cx), ay = Math.Abs(cy);
            // Connectors go vertical only when the offset is clearly vertical. For example, with
            // cx=20 and cy=200, 20 < 70, so the lines run from the rectangle's bottom corners to
            // the inset's top corners. With cx=100 and cy=200, 100 ≥ 70, so this test fails and
            // the lines go sideways instead.
            if (ay > ax && ax < ay * 0.35f)
            {
                if (cy >= 0)
                {
                    segA = new InsetConnectorSegment(rL, rBot, iL, iT);
                    segB = new InsetConnectorSegment(rRight, rBot, iRight, iT);
                }
                else
                {
                    segA = new InsetConnectorSegment(rL, rT, iL, iBot);
                    segB = new InsetConnectorSegment(rRight, rT, iRight, iBot);
                }
            }
            else if (cx <= 0)
            {
                segA = new InsetConnectorSegment(rL, rT, iRight, iT);
                segB = new InsetConnectorSegment(rL, rBot, iRight, iBot);
            }
            else
            {
                segA = new InsetConnectorSegment(rRight, rT, iL, iT);
                segB = new InsetConnectorSegment(rRight, rBot, iL, iBot);
            }
            return true;
        }
        private static void ReplaceMagnifyConnectorLines(
            Slide slide, string gid,
            float rL, float rT, float rW, float rH,
            float iL, float iT, float iW, float iH,
            InsetFigureUserOptions connectorOpt,
            InsetDecorLineStyle? lineStyle)
        {
            if (slide == null || string.IsNullOrEmpty(gid)) return;
            // If no options are passed, the stored style is loaded.
            var optConn = connectorOpt ?? InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
            var ds = lineStyle ?? InsetDecorLineStyle.FromOptions(optConn);
            // Old connectors are deleted before the style check, so the None style just clears
            // them.
            DeleteMagnifyConnectorLinesForGroup(slide, gid);
            if (optConn.LocalConnectorStyle == LocalMagnifyConnectorStyle.None) return;
            List<ValueTuple<float, float>> poly;
            // When the concave path builds, the fill replaces the lines and no segments are drawn.
            if (optConn.LocalConnectorStyle == LocalMagnifyConnectorStyle.Concave
                && LocalMagnifyConnectorBuilder.TryBuildConcavePath(rL, rT, rW, rH, iL, iT, iW, iH, optConn, out poly))
            {
                LocalMagnifyConnectorBuilder.TryAddConcaveFill(slide, gid, poly, optConn, ds);
                return;
            }
            InsetConnectorSegment segA;
            InsetConnectorSegment segB;
            bool hasB;
            if (!LocalMagnifyConnectorBuilder.TryBuildLineSegments(
                    rL, rT, rW, rH, iL, iT, iW, iH, optConn, out segA, out segB, out hasB))
            {
                // If the builder can't produce segments, the two-segment geometry above is used
                // instead. If that also fails, nothing is drawn.
                if (!TryComputeMagnifyConnectorSegments(rL, rT, rW, rH, iL, iT, iW, iH, out segA, out segB))
                    return;
            }
            AddConnectorLineDecor(slide, gid, segA, ds);
            // The second segment is drawn only when hasB is set.
            if (hasB)
                AddConnectorLineDecor(slide, gid, segB, ds);
        }

        /// <summary>
        /// Reads the weight, dash style and RGB colour of the shape's line. Any failure while
        /// reading them returns null.
        /// </summary>
        private static InsetDecorLineStyle? TryReadDecorLineStyle(Shape decorShape)
        {
            if (decorShape == null) return null;
            try
            {
                dynamic ln = decorShape.Line;
                float w = (float)ln.Weight;
                int dash = (int)ln.DashStyle;
                int rgb = (int)ln.ForeColor.RGB;
                return new InsetDecorLineStyle(w, dash, rgb);
            }
            catch { return null; }
        }

        // ---------------- shared decor (dashed box + linear connector lines) ----------------
        private static void ApplyDecorLineStyle(object line, InsetDecorLineStyle style)
        {
            // Visible is set to -1 (msoTrue) so that a hidden line shows up.
            try { dynamic ln = line; ln.Visible = -1; } catch { }
            dynamic l = line;
            l.Weight = style.WeightPt;
            l.DashStyle = style.DashStyle;
            try
            {
                dynamic ln2 = line;
                // The theme colour is set to 0 before the RGB is assigned. This step has its own
                // try block, so a line that rejects it still gets its colour. Errors from Weight,
                // DashStyle or RGB are not caught here and reach the caller.
                ln2.ForeColor.ObjectThemeColor = 0;
            }
            catch { }
            l.ForeColor.RGB = style.ColorOleRgb;
        }
    }
}
