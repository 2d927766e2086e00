/*
 * Toggles the visibility of inset-figure decorations for each inset group touched by the current
 * PowerPoint selection. ToggleDecorations collects distinct group ids from the selected shapes,
 * flattens the slide's shapes once, then handles each group in turn. For a group, it finds
 * decoration shapes and inset pictures tagged with that gid. ResolveToggleShouldShow picks one
 * direction for the whole group. Both kinds of shape are then switched together, and a
 * hidden-marker tag records the hidden state. Showing a picture's border re-applies a line style
 * taken from the group or from the stored default snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    internal static partial class InsetFigureService
    {
        public static void ToggleDecorations(Application app)
        {
            // Without an active slide view there is nothing to act on, so the method returns
            // silently and shows no message.
            if (app == null || app.ActiveWindow?.View?.Slide == null) return;
            var selectedGIds = TryCollectSelectedInsetGroupIds(app);
            if (selectedGIds.Count == 0)
            {
                MessageBox.Show("请先选中图中图的内嵌图、虚线框或引线。", ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var fSlide = (Slide)app.ActiveWindow.View.Slide;
            var flatShapes = new List<Shape>();
            // Flattening once lets every group search scan the same list instead of walking the
            // slide's shapes per group.
            AppendAllShapes(fSlide.Shapes, flatShapes);
            foreach (var gid in selectedGIds)
                ToggleDecorationsForGroup(fSlide, flatShapes, gid);
        }

        /// <summary>从 PowerPoint 选区读出选中形状标签中的图中图分组 id（多段虚线会共用同一 gid）。</summary>
        private static List<string> TryCollectSelectedInsetGroupIds(Application app)
        {
            var out0 = new List<string>();
            try
            {
                var sel = app?.ActiveWindow?.Selection;
                if (sel == null || sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 1)
                    return out0;
                // Ids that differ only in case count as one group, matching the case-insensitive
                // comparison used when filtering shapes by gid.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 1; i <= sel.ShapeRange.Count; i++)
                {
                    var gid = TryGetInsetGroupIdFromShape(sel.ShapeRange[i]);
                    if (string.IsNullOrEmpty(gid) || !seen.Add(gid))
                        continue;
                    out0.Add(gid);
                }
            }
            catch
            {
                // ignore
            }

            // A COM error while reading the selection stops collection early and returns the ids
            // gathered so far; an empty list makes the caller show its hint.
            return out0;
        }

        private static void ToggleDecorationsForGroup(Slide slide, List<Shape> flat, string gid)
        {
            if (string.IsNullOrEmpty(gid)) return;
            // Decorations need both a matching gid and a non-empty decor tag. Inset pictures are
            // matched separately through IsInsetPicture.
            var decs = flat.Where(s => string.Equals(InsetFigureTags.Get(s, "EVNERIA_INSET_GID"), gid, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(InsetFigureTags.Get(s, "EVNERIA_INSET_DECOR")))
                .ToList();
            var insetPics = flat.Where(s => string.Equals(InsetFigureTags.Get(s, "EVNERIA_INSET_GID"), gid, StringComparison.OrdinalIgnoreCase) && InsetFigureTags.IsInsetPicture(s))
                .ToList();
            if (decs.Count == 0 && insetPics.Count == 0) return;

            // One decision covers the whole group so its parts stay in step. For example, if one
            // dashed segment is hidden and another shown, both become visible.
            var show = ResolveToggleShouldShow(decs, insetPics);

            foreach (var d in decs)
            {
                try
                {
                    ((dynamic)d).Visible = show ? -1 : 0;
                    // Visible takes -1 for true and 0 for false. The hidden tag mirrors the new
                    // state so the next toggle's decision can read it.
                    if (show) InsetFigureTags.Remove(d, "EVNERIA_INSET_DECOR_HID");
                    else InsetFigureTags.SetOrAdd(d, "EVNERIA_INSET_DECOR_HID",
                        "1");
                }
                catch
                {
                    // ignore
                }
            }

            // The group's own line style is preferred; the saved style snapshot or its default is
            // used only when the group yields none.
            var fromGroup = TryReadGroupDecorLineStyle(slide, gid);
            var lineProto = fromGroup ?? InsetDecorLineStyle.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
            foreach (var p in insetPics)
            {
                try
                {
                    dynamic pd = p;
                    // Only the picture's border line is toggled; the picture itself stays visible.
                    pd.Line.Visible = show ? -1 : 0;
                    if (show)
                    {
                        ApplyDecorLineStyle(pd.Line, lineProto);
                        InsetFigureTags.Remove(p, "EVNERIA_INSET_DECOR_HID");
                    }
                    else
                        InsetFigureTags.SetOrAdd(p, "EVNERIA_INSET_DECOR_HID",
                            "1");
                }
                catch
                {
                    // ignore
                }
            }
        }

        private static bool ResolveToggleShouldShow(IReadOnlyList<Shape> decs, IReadOnlyList<Shape> insetPics)
        {
            // Decoration shapes decide when the group has any; inset pictures decide only
            // otherwise.
            if (decs != null && decs.Count > 0)
            {
                // Any hidden tag means show. Otherwise the group is shown only when every
                // decoration is invisible, so a partly visible set gets hidden.
                if (decs.Any(d => InsetFigureTags.Get(d, "EVNERIA_INSET_DECOR_HID") == "1"))
                    return true;
                return decs.All(d => !IsShapeVisibleMso(d));
            }

            if (insetPics.Any(p => InsetFigureTags.Get(p, "EVNERIA_INSET_DECOR_HID") == "1"))
                return true;
            return insetPics.All(p => !IsInsetBorderVisible(p));
        }

        private static bool IsInsetBorderVisible(Shape insetPicture)
        {
            if (insetPicture == null) return false;
            try
            {
                // Any nonzero Line.Visible counts as visible. A failed read counts as not visible,
                // which tilts the toggle toward showing.
                return Convert.ToInt32(((dynamic)insetPicture).Line.Visible, CultureInfo.InvariantCulture) != 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsShapeVisibleMso(Shape s)
        {
            if (s == null) return false;
            try
            {
                return Convert.ToInt32(((dynamic)s).Visible, CultureInfo.InvariantCulture) != 0;
            }
            catch
            {
                return false;
            }
        }
    }

}
