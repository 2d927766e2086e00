/*
 * Keeps dashed decor rectangles that are tied to a magnify inset in step with that inset. When a
 * rectangle's slide bounding box moves or resizes,
 * InsetFigureService.TryRefreshMagnifyInsetForDecorRect is called to refresh it. Poll compares
 * each rectangle on the active slide with a per-id snapshot dictionary and refreshes only when a
 * change exceeds a small tolerance. The size-change and selection handlers write the same
 * dictionary before refreshing, so the next Poll does not repeat the work. Snapshots reset
 * whenever the active slide index changes or no slide can be read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 轮询维护 <see cref="DecorSnapshots"/>：与「局部放大」绑定的标示矩形（<see cref="InsetFigureTags"/> · DECOR=1 · GID）左上角与外包宽高变化时，刷新预览。
    /// 无原图几何变化则不调用；Undo 等引起的虚线几何变化与用户拖动等价。
    /// </summary>
    internal static class InsetFigureDecorFollowService
    {
        private readonly struct DecorBBox
        {
            internal DecorBBox(float left, float top, float width, float height)
            {
                Left = left;
                Top = top;
                Width = width;
                Height = height;
            }

            internal float Left { get; }
            internal float Top { get; }
            internal float Width { get; }
            internal float Height { get; }
        }

        private const int MsoAutoShape = 1;

        /// <summary>
        /// Per-field tolerance in points. A Left that goes from 100 to 100.3 counts as unchanged,
        /// while 100 to 100.4 triggers a refresh.
        /// </summary>
        private const float BboxEpsilonPt = 0.35f;

        /// <summary>
        /// Holds the last box seen for each decor rectangle id on the slide recorded in
        /// _lastSlideIndex. An id with no entry is treated as changed.
        /// </summary>
        private static readonly Dictionary<int, DecorBBox> DecorSnapshots = new Dictionary<int, DecorBBox>();

        private static int _lastSlideIndex;

        /// <summary>
        /// Records the new box before refreshing, so the following Poll finds an equal snapshot and
        /// does not refresh a second time. The refresh still runs when the box cannot be read.
        /// </summary>
        internal static void HandleAfterShapeSizeChange(PowerPoint.Shape shp)
        {
            if (shp == null)
            {
                return;
            }

            if (!IsMagnifyDecorRectangle(shp))
            {
                return;
            }

            PowerPoint.Slide slide = ShapePictureHelper.TryGetSlideFromShape(shp);
            if (slide == null)
            {
                return;
            }

            DecorBBox b;
            if (TryGetDecorBBox(shp, out b))
            {
                DecorSnapshots[shp.Id] = b;
            }

            InsetFigureService.TryRefreshMagnifyInsetForDecorRect(null, slide, shp);
        }

        /// <summary>
        /// Meant to run repeatedly. Each pass refreshes every rectangle whose box differs from its
        /// snapshot, including rectangles seen for the first time, then drops the snapshots of
        /// rectangles no longer collected.
        /// </summary>
        internal static void Poll(PowerPoint.Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                ClearSnapshots();
                return;
            }

            PowerPoint.Slide slide;
            try
            {
                // Any failure reading or casting the view's slide is handled like having no slide.
                slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
            }
            catch
            {
                ClearSnapshots();
                return;
            }

            int idx = slide.SlideIndex;
            // Ids are only compared within one slide. Switching slides discards every snapshot, so
            // each rectangle on the new slide is refreshed once during this pass.
            if (idx != _lastSlideIndex)
            {
                DecorSnapshots.Clear();
                _lastSlideIndex = idx;
            }

            List<PowerPoint.Shape> decors = CollectMagnifyDecorRectangles(slide);
            HashSet<int> seen = new HashSet<int>();
            foreach (PowerPoint.Shape d in decors)
            {
                int id = d.Id;
                seen.Add(id);
                DecorBBox b;
                // A rectangle whose box cannot be read is still marked as seen, so its old
                // snapshot survives this pass.
                if (!TryGetDecorBBox(d, out b))
                {
                    continue;
                }

                DecorBBox oldB;
                if (DecorSnapshots.TryGetValue(id, out oldB) && DecorBBoxNearlyEqual(oldB, b))
                {
                    continue;
                }

                DecorSnapshots[id] = b;
                InsetFigureService.TryRefreshMagnifyInsetForDecorRect(app, slide, d);
            }

            // If the dictionary holds more entries than ids seen this pass, at least one key
            // belongs to a rectangle that is gone. Keys are gathered first and removed after the
            // loop, because a Dictionary cannot be modified while its Keys are being enumerated.
            if (DecorSnapshots.Count <= seen.Count)
            {
                return;
            }

            List<int> stale = new List<int>();
            foreach (int k in DecorSnapshots.Keys)
            {
                if (!seen.Contains(k))
                {
                    stale.Add(k);
                }
            }

            foreach (int k in stale)
            {
                DecorSnapshots.Remove(k);
            }
        }

        /// <summary>选择变化后：选中的标示矩形若已移动或缩放，立即刷新其局部放大图。</summary>
        internal static void RefreshDecorLabelsAfterShapeSizeChange(PowerPoint.Application app)
        {
            var sel = app?.ActiveWindow?.Selection;
            if (sel == null || sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes)
            {
                return;
            }

            foreach (PowerPoint.Shape sh in sel.ShapeRange)
            {
                DecorBBox b, oldB;
                // A selected decor rectangle whose box is new, or differs beyond the tolerance,
                // goes to HandleAfterShapeSizeChange. That method reads the box again, stores it
                // and refreshes.
                if (IsMagnifyDecorRectangle(sh) && TryGetDecorBBox(sh, out b)
                    && !(DecorSnapshots.TryGetValue(sh.Id, out oldB) && DecorBBoxNearlyEqual(oldB, b)))
                {
                    HandleAfterShapeSizeChange(sh);
                }
            }
        }

        /// <summary>选择变化（Connect 合并后调用）：不再单选主图时清空手动几何跟随的基线。</summary>
        internal static void TryAttachEnvironmentCalibrationLabelAfterSelectionChange(PowerPoint.Application app)
        {
            InsetFigureManualGeometryFollowService.HandleWindowSelectionChanged(app);
        }

        private static void ClearSnapshots()
        {
            DecorSnapshots.Clear();
            _lastSlideIndex = 0;
        }

        /// <summary>收集页面上带标示标记、且 GID 与「局部放大」插图绑定的矩形；供本服务轮询几何变化。</summary>
        private static List<PowerPoint.Shape> CollectMagnifyDecorRectangles(PowerPoint.Slide slide)
        {
            List<PowerPoint.Shape> all = new List<PowerPoint.Shape>();
            InsetFigureService.AppendAllShapesPublic(slide.Shapes, all);
            // The first pass collects the GIDs of inset pictures whose mode tag is "magnify"; both
            // comparisons ignore case. The second pass keeps only decor rectangles whose GID is in
            // that set, so a rectangle bound to another mode, or to no picture, is never polled.
            HashSet<string> magnifyGids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PowerPoint.Shape sh in all)
            {
                if (!InsetFigureTags.IsInsetPicture(sh))
                {
                    continue;
                }

                if (!string.Equals(InsetFigureTags.Get(sh, "EVNERIA_INSET_MODE"), "magnify", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string gid = InsetFigureTags.Get(sh, "EVNERIA_INSET_GID");
                if (string.IsNullOrEmpty(gid))
                {
                    continue;
                }

                magnifyGids.Add(gid);
            }

            List<PowerPoint.Shape> rects = new List<PowerPoint.Shape>();
            foreach (PowerPoint.Shape sh in all)
            {
                if (!IsMagnifyDecorRectangle(sh))
                {
                    continue;
                }

                string gid = InsetFigureTags.Get(sh, "EVNERIA_INSET_GID");
                if (string.IsNullOrEmpty(gid))
                {
                    continue;
                }

                if (!magnifyGids.Contains(gid))
                {
                    continue;
                }

                rects.Add(sh);
            }

            return rects;
        }

        private static bool IsMagnifyDecorRectangle(PowerPoint.Shape sh)
        {
            if (sh == null)
            {
                return false;
            }

            // The decor tag must be exactly "1"; a value such as " 1" or "true" does not qualify.
            string deco = InsetFigureTags.Get(sh, "EVNERIA_INSET_DECOR");
            if (string.IsNullOrWhiteSpace(deco) || deco != "1")
            {
                return false;
            }

            try
            {
                // Type is read through dynamic, and any exception counts as "not a rectangle". A
                // shape that fails this read is skipped instead of aborting the whole poll.
                return (int)((dynamic)sh).Type == MsoAutoShape;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryGetDecorBBox(PowerPoint.Shape sh, out DecorBBox box)
        {
            box = default(DecorBBox);
            float left;
            float top;
            float width;
            float height;
            if (!InsetFigureService.TryGetShapeSlideAabbUnrotatedPublic(sh, out left, out top, out width, out height))
            {
                return false;
            }

            box = new DecorBBox(left, top, width, height);
            return true;
        }

        private static bool DecorBBoxNearlyEqual(DecorBBox a, DecorBBox b)
        {
            return Math.Abs(a.Left - b.Left) < BboxEpsilonPt &&
                   Math.Abs(a.Top - b.Top) < BboxEpsilonPt &&
                   Math.Abs(a.Width - b.Width) < BboxEpsilonPt &&
                   Math.Abs(a.Height - b.Height) < BboxEpsilonPt;
        }
    }
}
