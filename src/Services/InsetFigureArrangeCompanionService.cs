/*
 * Keeps companion inset shapes in step with main pictures after those mains have been moved or
 * resized. A caller first snapshots each main's unrotated slide-space box by shape Id, changes the
 * mains, and then passes the snapshot to the sync method. Sync flattens every slide shape,
 * including group members, and links each inset picture and each tagged decor shape to an arranged
 * main through its tags. Ordinary insets and decor are repositioned by where they sat inside the
 * old main box, mapped onto the new box. Side-panel insets go to their own service, scale bars are
 * resynced, and magnify connector lines are rebuilt per group last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 合并插图组：多主体「智能排版」等改变主体包围盒后，按与主体的几何关系同步配套插图组，
    /// 不依赖标签中「母版」归属，便于另一组（角落插图）跟着主体 A 一起动。
    /// </summary>
    internal static class InsetFigureArrangeCompanionService
    {
        /// <summary>
        /// Shape Type value that puts a decor shape in the connector list instead of the
        /// rectangle-remapped list.
        /// </summary>
        private const int MsoLineType = 9;
        /// <summary>
        /// Shape Type value for a group; the flattening walk descends into shapes of this type.
        /// </summary>
        private const int MsoGroupType = 6;
        /// <summary>
        /// Rotations up to this many degrees still count as unrotated, which absorbs tiny float
        /// drift.
        /// </summary>
        private const float MinRotationEpsilonDeg = 0.1f;
        /// <summary>
        /// Smallest size in points treated as real; it also floors the tolerance in the
        /// near-equality check.
        /// </summary>
        private const float MinGeomEpsilonPt = 0.05f;

        /// <summary>
        /// Axis-aligned box in slide points for a main picture, with left and top summed through
        /// any enclosing groups.
        /// </summary>
        internal readonly struct MainSlideBBox
        {
            internal MainSlideBBox(float left, float top, float width, float height)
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

        /// <summary>用于排版前后公母版洗牌后，仍能按 Id 对上主体（母版落在 Nudge 列表后面时）。</summary>
        internal static Dictionary<int, MainSlideBBox> SnapshotMainSlideBoxes(IEnumerable<Shape> mains)
        {
            // An empty dictionary for null input lets callers skip their own null checks.
            var d = new Dictionary<int, MainSlideBBox>();
            if (mains == null)
            {
                return d;
            }

            foreach (var s in mains)
            {
                if (s == null)
                {
                    continue;
                }

                // Rotated or degenerate mains get no entry, so the later sync leaves their
                // companions untouched.
                if (TryGetMainSlideBBoxNonRotating(s, out var b))
                {
                    // Keyed by shape Id, so a repeated Id keeps only the last box read.
                    d[s.Id] = b;
                }
            }

            return d;
        }

        /// <summary>主体矩形几乎未变时可跳过，减轻适配路径上的 COM 开销。</summary>
        internal static bool MainSlideBBoxNearlyEqual(MainSlideBBox a, MainSlideBBox b, float epsPt)
        {
            // The tolerance never drops below 0.05 pt, so passing 0 still treats sub-0.05
            // differences as equal.
            float e = Math.Max(epsPt, MinGeomEpsilonPt);
            return Math.Abs(a.Left - b.Left) < e
                   && Math.Abs(a.Top - b.Top) < e
                   && Math.Abs(a.Width - b.Width) < e
                   && Math.Abs(a.Height - b.Height) < e;
        }

        /// <summary>单个主体移动/缩放后，按其旧包围盒同步配套插图组。</summary>
        internal static void SyncInsetFiguresFollowingOneMain(Slide slide, Shape mainPicture, MainSlideBBox oldBBox)
        {
            if (slide == null || mainPicture == null)
            {
                return;
            }

            // Wraps one main in a one-entry batch so the single-shape case reuses the full group
            // sync path.
            var mains = new[] { mainPicture };
            SyncInsetFiguresFollowingArrangedMains(slide, mains, new Dictionary<int, MainSlideBBox> { [mainPicture.Id] = oldBBox });
        }

        /// <summary>
        /// 供 <see cref="SyncInsetFiguresFollowingOneMain"/> 复用：按主体图片 Id 的旧包围盒快照，同步各主体的配套插图组。
        /// </summary>
        internal static void SyncInsetFiguresFollowingArrangedMains(
            Slide slide, IEnumerable<Shape> arrangedMains, Dictionary<int, MainSlideBBox> oldBBoxByPictureId)
        {
            // An empty snapshot means no main has a known old box, so there is nothing to map
            // from.
            if (slide == null || arrangedMains == null || oldBBoxByPictureId == null || oldBBoxByPictureId.Count == 0)
            {
                return;
            }

            var mainList = arrangedMains.Where(s => s != null).ToList();
            if (mainList.Count == 0)
            {
                return;
            }

            // A repeated Id keeps the last shape, which then serves as the source of the new box.
            var mainById = new Dictionary<int, Shape>();
            foreach (var m in mainList)
            {
                mainById[m.Id] = m;
            }

            var arrangedIds = new HashSet<int>(mainById.Keys);
            // Flattened once and reused by both passes below, so group members are matched like
            // top-level shapes.
            var flat = CollectFlatShapes(slide.Shapes);

            // First pass: each inset group id whose inset picture belongs to an arranged,
            // snapshotted main is mapped to that main's Id. Ids compare without regard to case,
            // and a later picture with the same id overwrites an earlier one.
            var gidToMainId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in flat)
            {
                if (!InsetFigureTags.IsInsetPicture(s))
                {
                    continue;
                }

                if (!TryParseInt(InsetFigureTags.Get(s, "EVNERIA_INSET_MAIN_ID"), out var mid))
                {
                    continue;
                }

                if (!arrangedIds.Contains(mid) || !oldBBoxByPictureId.ContainsKey(mid))
                {
                    continue;
                }

                string gid = InsetFigureTags.Get(s, "EVNERIA_INSET_GID");
                if (!string.IsNullOrEmpty(gid))
                {
                    gidToMainId[gid] = mid;
                }
            }

            var insetsToMove = new List<ValueTuple<Shape, int>>();
            var nonInsetToTransform = new List<ValueTuple<Shape, int>>();
            var magnifyConnectors = new List<ValueTuple<Shape, int>>();

            // Second pass: inset pictures are linked to their main directly, and decor shapes are
            // linked indirectly through the group-id map built above.
            foreach (var s in flat)
            {
                if (InsetFigureTags.IsInsetPicture(s))
                {
                    if (TryParseInt(InsetFigureTags.Get(s, "EVNERIA_INSET_MAIN_ID"), out var mid))
                    {
                        if (arrangedIds.Contains(mid) && oldBBoxByPictureId.ContainsKey(mid))
                        {
                            insetsToMove.Add(new ValueTuple<Shape, int>(s, mid));
                        }
                    }

                    continue;
                }

                // Only an exact "1" marks a decor shape; any other value, including a missing tag,
                // skips it.
                if (!string.Equals(InsetFigureTags.Get(s, "EVNERIA_INSET_DECOR"), "1", StringComparison.Ordinal))
                {
                    continue;
                }

                string g = InsetFigureTags.Get(s, "EVNERIA_INSET_GID");
                if (string.IsNullOrEmpty(g) || !gidToMainId.TryGetValue(g, out int mainIdForGroup))
                {
                    continue;
                }

                if (!arrangedIds.Contains(mainIdForGroup) || !oldBBoxByPictureId.ContainsKey(mainIdForGroup))
                {
                    continue;
                }

                bool isConnector;
                try
                {
                    // Reading Type late-bound can fail for some shapes, and such a shape is
                    // skipped rather than aborting the sync.
                    isConnector = (int)((dynamic)s).Type == MsoLineType;
                }
                catch
                {
                    continue;
                }

                if (isConnector)
                {
                    magnifyConnectors.Add(new ValueTuple<Shape, int>(s, mainIdForGroup));
                }
                else
                {
                    nonInsetToTransform.Add(new ValueTuple<Shape, int>(s, mainIdForGroup));
                }
            }

            foreach (var pair in insetsToMove)
            {
                // Side-panel insets are not remapped here; their main and old box go to the
                // side-panel service for each such inset found.
                if (InsetFigureTags.IsSidePanelInset(pair.Item1))
                {
                    if (mainById.TryGetValue(pair.Item2, out var mp) && oldBBoxByPictureId.TryGetValue(pair.Item2, out var oldMain))
                    {
                        InsetSidePanelService.SyncFollowingMain(slide, mp, oldMain, null);
                    }

                    try
                    {
                        // Scale-bar errors are swallowed so that one picture cannot stop the rest
                        // from syncing.
                        QuickScaleBarService.SyncScaleBarsForPicture(slide, pair.Item1);
                    }
                    catch
                    {
                    }

                    continue;
                }

                // Ordinary insets keep their relative position and size within the main box.
                TransformShapeRectangleWithMainAffine(pair.Item1, pair.Item2, oldBBoxByPictureId, mainById);
                try
                {
                    QuickScaleBarService.SyncScaleBarsForPicture(slide, pair.Item1);
                }
                catch
                {
                }
            }

            // Decor shapes get the same proportional remap as the insets they go with.
            foreach (var pair in nonInsetToTransform)
            {
                TransformShapeRectangleWithMainAffine(pair.Item1, pair.Item2, oldBBoxByPictureId, mainById);
            }

            // Connector lines are rebuilt after every inset and decor shape has moved, so they are
            // drawn against final positions. Each group id is tried once, and failures are
            // ignored.
            foreach (string gk in gidToMainId.Keys)
            {
                try
                {
                    InsetFigureService.TryReplaceMagnifyConnectorLinesForGroup(slide, gk);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Maps a companion from the old main box to the main's current box, which is read at the
        /// moment of the call. It does nothing if the main is now rotated, either box is
        /// degenerate, or the companion has no usable size.
        /// </summary>
        private static void TransformShapeRectangleWithMainAffine(
            Shape companion, int mainPictureId, Dictionary<int, MainSlideBBox> oldBBoxByPictureId,
            Dictionary<int, Shape> mainById)
        {
            if (companion == null || !oldBBoxByPictureId.TryGetValue(mainPictureId, out var oldM)
                                     || !mainById.TryGetValue(mainPictureId, out var mainSh))
            {
                return;
            }

            if (!TryGetMainSlideBBoxNonRotating(mainSh, out var newM))
            {
                return;
            }

            if (!TryGetShapeSlideBoundingBox(companion, out float left, out float top, out float w, out float h))
            {
                return;
            }

            if (!AffineMapRect(oldM, newM, left, top, w, h, out float nl, out float nt, out float nw, out float nh))
            {
                return;
            }

            try
            {
                // Mapped slide-space values go straight to Left, Top, Width and Height, and COM
                // errors while writing leave the shape as it was.
                companion.Left = nl;
                companion.Top = nt;
                companion.Width = nw;
                companion.Height = nh;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fails on rotation above 0.1 degree, because only an axis-aligned box can be remapped by
        /// the per-axis scaling below. It also fails when the rotation cannot be read.
        /// </summary>
        internal static bool TryGetMainSlideBBoxNonRotating(Shape picture, out MainSlideBBox bbox)
        {
            bbox = default;
            try
            {
                if (Math.Abs((float)picture.Rotation) > MinRotationEpsilonDeg)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            float w = (float)picture.Width;
            float h = (float)picture.Height;
            // Width or height under 0.05 pt gives no box, which also protects later divisions by
            // the old width and height.
            if (w < MinGeomEpsilonPt || h < MinGeomEpsilonPt)
            {
                return false;
            }

            bbox = new MainSlideBBox(
                FigureRegionExportHelper.AccumulateLeftTop(picture, true),
                FigureRegionExportHelper.AccumulateLeftTop(picture, false),
                w,
                h);
            return true;
        }

        /// <summary>
        /// 含组内坐标累加的左上角与宽高（幻灯片坐标，与 <see cref="TryGetMainSlideBBoxNonRotating"/> 同一系）。
        /// </summary>
        private static bool TryGetShapeSlideBoundingBox(
            Shape sh, out float left, out float top, out float width, out float height)
        {
            // The outputs are zeroed first so they are defined on every early return.
            left = top = width = height = 0f;
            if (sh == null)
            {
                return false;
            }

            try
            {
                width = (float)sh.Width;
                height = (float)sh.Height;
            }
            catch
            {
                return false;
            }

            if (width < MinGeomEpsilonPt || height < MinGeomEpsilonPt)
            {
                return false;
            }

            // Accumulated left and top give slide coordinates even for shapes nested inside
            // groups.
            left = FigureRegionExportHelper.AccumulateLeftTop(sh, true);
            top = FigureRegionExportHelper.AccumulateLeftTop(sh, false);
            return true;
        }

        /// <summary>
        /// 主体矩形从 <paramref name="oldM"/> 仿射到 <paramref name="newM"/> 后，点 (sx,sy) 的映射。
        /// </summary>
        private static bool AffineMapPoint(
            in MainSlideBBox oldM, in MainSlideBBox newM, float sx, float sy, out float ox, out float oy)
        {
            ox = oy = 0f;
            // Guards the divisions below; a collapsed old box has no meaningful relative
            // coordinates.
            if (oldM.Width <= MinGeomEpsilonPt || oldM.Height <= MinGeomEpsilonPt)
            {
                return false;
            }

            // Example: with old box (100,50,200x100) and new box (120,60,400x200), the point
            // (150,75) gives u=0.25 and v=0.25 and maps to (220,110).
            float u = (sx - oldM.Left) / oldM.Width;
            float v = (sy - oldM.Top) / oldM.Height;
            ox = newM.Left + u * newM.Width;
            oy = newM.Top + v * newM.Height;
            return true;
        }

        private static bool AffineMapRect(
            in MainSlideBBox oldM, in MainSlideBBox newM,
            float left, float top, float width, float height,
            out float nl, out float nt, out float nw, out float nh)
        {
            nl = nt = nw = nh = 0f;
            if (oldM.Width <= MinGeomEpsilonPt || oldM.Height <= MinGeomEpsilonPt)
            {
                return false;
            }

            // Both corners are expressed relative to the old box. Example: with old
            // (100,50,200x100), new (120,60,400x200) and a companion at (150,75,20x10), u1=v1=0.25
            // and u2=v2=0.35, giving (220,110,40x20).
            float u1 = (left - oldM.Left) / oldM.Width;
            float v1 = (top - oldM.Top) / oldM.Height;
            float u2 = (left + width - oldM.Left) / oldM.Width;
            float v2 = (top + height - oldM.Top) / oldM.Height;
            nl = newM.Left + u1 * newM.Width;
            nt = newM.Top + v1 * newM.Height;
            nw = (u2 - u1) * newM.Width;
            nh = (v2 - v1) * newM.Height;
            // Size is clamped to at least 1 pt, so a companion that shrinks to nothing still stays
            // present.
            nw = Math.Max(nw, 1f);
            nh = Math.Max(nh, 1f);
            // Only the mapped left and top are checked for NaN.
            return !float.IsNaN(nl) && !float.IsNaN(nt);
        }

        private static bool TryParseInt(string s, out int id)
        {
            // Empty or null text fails without parsing. The invariant culture keeps Ids the same
            // whatever the local number format.
            id = 0;
            return !string.IsNullOrEmpty(s)
                   && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        }

        private static List<Shape> CollectFlatShapes(Shapes roots)
        {
            var list = new List<Shape>();
            AppendFlatShapes(roots, list);
            return list;
        }

        private static void AppendFlatShapes(Shapes roots, ICollection<Shape> sink)
        {
            if (roots == null || sink == null)
            {
                return;
            }

            // COM collections are 1-based. The walk is depth-first, and each shape is added before
            // its group children.
            for (int i = 1; i <= roots.Count; i++)
            {
                dynamic d = roots[i];
                sink.Add((Shape)d);
                // If reading Type or GroupItems fails, the shape itself is already listed and only
                // its children are left out.
                try
                {
                    if ((int)d.Type == MsoGroupType)
                    {
                        AppendFlatShapes(d.GroupItems, sink);
                    }
                }
                catch
                {
                }
            }
        }

        private static void AppendFlatShapes(GroupShapes group, ICollection<Shape> sink)
        {
            if (group == null || sink == null)
            {
                return;
            }

            // Same walk for a group's items, so nested groups are flattened at any depth.
            for (int i = 1; i <= group.Count; i++)
            {
                dynamic d = group[i];
                sink.Add((Shape)d);
                try
                {
                    if ((int)d.Type == MsoGroupType)
                    {
                        AppendFlatShapes(d.GroupItems, sink);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
