/*
 * Builds the magnifier decoration on PowerPoint slides: a border on the inset picture, transparent
 * oval or rounded-rectangle outlines over the magnified area, and a soft edge that rounds the
 * picture. It also deletes or reorders the connector shapes of one inset group. Shapes of one
 * inset are linked through the EVNERIA_INSET_GID tag, and the EVNERIA_INSET_DECOR tag selects
 * which of them to act on. COM members are reached through dynamic, and most steps sit in their
 * own try/catch so one failing property does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using HelixToolkit.Wpf;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi.Enums;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    internal static partial class InsetFigureService
    {
        /// <summary>
        /// Returns true only when the line was made visible and styled without an exception; a null
        /// picture or any COM failure returns false.
        /// </summary>
        private static bool ApplyInsetPictureBorder(Shape insetPicture, InsetDecorLineStyle style)
        {
            if (insetPicture == null) return false;
            try
            {
                dynamic pic = insetPicture;
                pic.Line.Visible = MsoTriState.msoTrue;
                ApplyDecorLineStyle(pic.Line, style);
                return true;
            }
            catch { return false; }
        }

        private static void TryHidePictureBorder(Shape insetPicture)
        {
            if (insetPicture == null) return;
            try
            {
                ((dynamic)insetPicture).Line.Visible = MsoTriState.msoFalse;
            }
            catch { }
        }

        // ---圆形/椭圆放大镜外圈 ---
        private static void AddMagnifyOvalOutline(Slide slide, float left, float top, float width, float height, string gid, InsetFigureUserOptions opt)
        {
            if (slide == null || opt == null) return;
            try
            {
                dynamic doc = slide;
                // msoShapeOval = 9
                Shape o = (Shape)doc.Shapes.AddShape(9, left, top, width, height);
                // A transparency of 1 makes the interior fully see-through, so only the outline
                // shows over the magnified region.
                try { o.Fill.Transparency = 1f; } catch { }
                try { ApplyDecorLineStyle(o.Line, InsetDecorLineStyle.FromOptions(opt)); } catch { }
                // The group id ties this outline to its inset; lookups by this tag compare it
                // ignoring case.
                InsetFigureTags.SetOrAdd(o, "EVNERIA_INSET_GID", gid);
                try { ((dynamic)o).ZOrder(MsoZOrderCmd.msoBringToFront); } catch { }
            }
            catch { }
        }

        // ---方形/圆角矩形放大镜外框 ---
        private static void AddMagnifyRectOutline(Slide slide, float left, float top, float width, float height, string gid, InsetFigureUserOptions opt)
        {
            if (slide == null || opt == null) return;
            try
            {
                dynamic doc = slide;
                // msoShapeRoundedRectangle = 5
                Shape r = (Shape)doc.Shapes.AddShape(5, left, top, width, height);
                try { r.Fill.Transparency = 1f; } catch { }
                try
                {
                    // The percent is clamped to 0–50 and scaled by 0.9/100: 30 gives 0.27, and 80
                    // is clamped to 50, giving 0.45.
                    float pct = Math.Max(0f, Math.Min(50f, opt.LocalMagnifyCornerRadiusPercent));
                    ((dynamic)r).Adjustments[1] = pct / 100f * 0.9f;
                }
                catch { }
                try { ApplyDecorLineStyle(r.Line, InsetDecorLineStyle.FromOptions(opt)); } catch { }
                InsetFigureTags.SetOrAdd(r, "EVNERIA_INSET_GID", gid);
                try { ((dynamic)r).ZOrder(MsoZOrderCmd.msoBringToFront); } catch { }
            }
            catch { }
        }

        // ---图片级“圆角”软边 ---
        private static void TryApplyMagnifyCornerSoftEdge(Shape pic, float frameW, float frameH, float cornerRadiusPercent)
        {
            // Below 1 percent the method returns early, so the picture's current soft edge is left
            // as it is.
            if (pic == null || cornerRadiusPercent < 1f) return;
            try
            {
                float basic = Math.Min(frameW, frameH);
                // The radius scales with the shorter frame side. A 200×100 frame at 20 percent
                // gives 100 × 0.2 × 0.35 = 7, and it never goes below 0.5.
                float radius = Math.Max(0.5f, basic * (cornerRadiusPercent / 100f) * 0.35f);
                ((dynamic)pic).SoftEdge.Radius = radius;
            }
            catch { }
        }

        private static void DeleteMagnifyConnectorLinesForGroup(Slide slide, string gid)
        {
            if (slide == null || string.IsNullOrEmpty(gid)) return;
            // Shapes are first copied into a list, so deleting them does not change the collection
            // being iterated.
            var acc = new List<Shape>();
            AppendAllShapes(slide.Shapes, acc);
            foreach (Shape s in acc)
            {
                string tag = InsetFigureTags.Get(s, "EVNERIA_INSET_DECOR");
                // Decor tags "2" and "3" always match, while "1" matches only when the shape is an
                // oval auto shape; the group id must match as well.
                if ((string.Equals(tag, "2", StringComparison.Ordinal) ||
                     string.Equals(tag, "3", StringComparison.Ordinal) ||
                     (tag == "1" && TryGetShapeType(s, out var t) && t == (int)MsoAutoShapeType.msoShapeOval)) &&
                    string.Equals(InsetFigureTags.Get(s, "EVNERIA_INSET_GID"), gid, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed delete is ignored, so the remaining matching shapes are still
                    // removed.
                    try { s.Delete(); } catch { }
                }
            }
        }

        private static void BringMagnifyConnectorToFront(Slide slide, string gid)
        {
            if (slide == null || string.IsNullOrEmpty(gid)) return;
            var acc = new List<Shape>();
            AppendAllShapes(slide.Shapes, acc);
            foreach (Shape s in acc)
            {
                if (string.Equals(InsetFigureTags.Get(s, "EVNERIA_INSET_GID"), gid, StringComparison.OrdinalIgnoreCase))
                {
                    string d = InsetFigureTags.Get(s, "EVNERIA_INSET_DECOR");
                    // Only decor "2" and "3" are raised. They are raised in list order, so the
                    // last one in the list ends up on top.
                    if (string.Equals(d, "3", StringComparison.Ordinal) || string.Equals(d, "2", StringComparison.Ordinal))
                        try { ((dynamic)s).ZOrder(MsoZOrderCmd.msoBringToFront); } catch { }
                }
            }
        }
    }
}
