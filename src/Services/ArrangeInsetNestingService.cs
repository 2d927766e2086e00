/*
 * Finds small shapes that sit mostly inside a larger shape, takes them out of the set used for
 * layout, and records each one's position as fractions of its host so it can be put back once the
 * host has moved. Detect merges tagged side-panel bindings from InsetSidePanelService with the
 * containment found here, then collapses chains so each binding points at an outermost host.
 * ApplyInsetCountsToPlan writes per-host inset counts into a plan. RestoreInsets runs after the
 * hosts have their final geometry and resizes and moves each inset from its stored fractions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 子图嵌套识别：把“完全位于另一主图内部的小图”从主集合中剔除，
    /// 以“嵌套块（子图 ⊆ 主图）”整体参与排版，排版后再把子图相对位置无缝还原。
    /// </summary>
    internal static class ArrangeInsetNestingService
    {
        /// <summary>
        /// An inset may cover at most 42% of a candidate host's area; a 100×100 host admits insets
        /// up to 4,200.
        /// </summary>
        private const double MaxAreaRatio = 0.42;
        /// <summary>
        /// At least 70% of the inset's own area must overlap the host, so a shape straddling the
        /// host's edge with a smaller share does not count as nested.
        /// </summary>
        private const double MinContainFraction = 0.70;

        /// <summary>
        /// Geometry is read once from each COM shape so the nested loops below compare plain
        /// doubles.
        /// </summary>
        private struct Snap
        {
            public Shape Shape;
            public int Id;
            public string Name;
            public double Left, Top, Width, Height;
            public double Right => Left + Width;
            public double Bottom => Top + Height;
            public double Area => Width * Height;
            public double Cx => Left + Width * 0.5;
            public double Cy => Top + Height * 0.5;
        }

        /// <summary>
        /// InsetIds lists every shape removed from Hosts, whether it is a tagged side panel or a
        /// geometric inset.
        /// </summary>
        public sealed class NestingResult
        {
            public List<Shape> Hosts { get; set; } = new List<Shape>();
            public List<ArrangeInsetBinding> Bindings { get; set; } = new List<ArrangeInsetBinding>();
            public HashSet<int> InsetIds { get; set; } = new HashSet<int>();
        }

        public static NestingResult Detect(IReadOnlyList<Shape> shapes)
        {
            var result = new NestingResult();
            if (shapes == null || shapes.Count == 0) return result;

            // Tagged inset ids are recorded before the geometric pass, so the skip further down
            // keeps a tagged side panel from getting a second binding.
            List<ArrangeInsetBinding> taggedSidePanels = InsetSidePanelService.DetectTaggedSidePanelBindings(shapes);
            HashSet<int> taggedInsetIds = new HashSet<int>(taggedSidePanels.Select(b => b.InsetShapeId));
            result.Bindings.AddRange(taggedSidePanels);

            foreach (int taggedInsetId in taggedInsetIds)
            {
                result.InsetIds.Add(taggedInsetId);
            }

            var snaps = new List<Snap>();
            foreach (var sh in shapes)
            {
                // A shape whose properties throw is skipped; sizes are floored at 0.001 so the
                // later divisions by a host's width or height never divide by zero.
                try
                {
                    snaps.Add(new Snap
                    {
                        Shape = sh,
                        Id = sh.Id,
                        Name = sh.Name,
                        Left = sh.Left,
                        Top = sh.Top,
                        Width = Math.Max(0.001, sh.Width),
                        Height = Math.Max(0.001, sh.Height)
                    });
                }
                catch
                {
                }
            }
            if (snaps.Count < 2)
            {
                result.Hosts = snaps.Select(s => s.Shape).ToList();
                return result;
            }

            // 最小的先判：每个小图寻找最小的包容它的候选主图。
            foreach (var inset in snaps.OrderBy(s => s.Area))
            {
                Snap? parent = null;
                double parentArea = double.MaxValue;
                foreach (var host in snaps)
                {
                    if (host.Id == inset.Id) continue;
                    // For a 100×100 host, a 30×40 inset (1,200) passes this test; the near-equal
                    // check below still rejects an inset at least 72% of the host's width and 55%
                    // of its height, such as 75×60.
                    if (inset.Area > host.Area * MaxAreaRatio) continue;
                    // 子图中心必须在主图内部
                    if (inset.Cx < host.Left || inset.Cx > host.Right || inset.Cy < host.Top || inset.Cy > host.Bottom) continue;
                    // 几何交集覆盖子图大部分面积
                    double overlap = IntersectionArea(inset, host);
                    // For the 30×40 inset the overlap must reach 840; if only 600 of it lies
                    // inside the host, the host is rejected.
                    if (overlap < inset.Area * MinContainFraction) continue;
                    // 若 inset 与主图几乎等大，倾向不视为子图
                    if (inset.Width >= host.Width * 0.72 && inset.Height >= host.Height * 0.55) continue;

                    // The smallest passing host wins, and strict less-than keeps the first one
                    // seen when two have equal area.
                    if (host.Area < parentArea)
                    {
                        parentArea = host.Area;
                        parent = host;
                    }
                }

                if (parent == null) continue;
                // The parent search still runs for tagged side panels; this skip leaves their
                // existing binding as the only one.
                if (result.InsetIds.Contains(inset.Id)) continue;
                var hostSnap = parent.Value;

                // A shape bound here may already be the host of a smaller inset handled earlier;
                // PromoteBindingsToOuterHost resolves that double role.
                result.InsetIds.Add(inset.Id);
                // Host at (100,50) sized 200×100 and inset at (150,60) sized 40×30 give RelLeft
                // 0.25, RelTop 0.1, RelWidth 0.2, RelHeight 0.3.
                result.Bindings.Add(new ArrangeInsetBinding
                {
                    HostShapeId = hostSnap.Id,
                    InsetShapeId = inset.Id,
                    InsetDisplayName = string.IsNullOrWhiteSpace(inset.Name) ? $"图{inset.Id}" : inset.Name,
                    RelLeft = (inset.Left - hostSnap.Left) / hostSnap.Width,
                    RelTop = (inset.Top - hostSnap.Top) / hostSnap.Height,
                    RelWidth = inset.Width / hostSnap.Width,
                    RelHeight = inset.Height / hostSnap.Height
                });
            }

            result.Hosts = snaps.Where(s => !result.InsetIds.Contains(s.Id)).Select(s => s.Shape).ToList();
            // Promotion leaves Hosts as it is, because intermediate shapes are already excluded as
            // insets.
            result.Bindings = PromoteBindingsToOuterHost(result.Bindings, result.InsetIds, snaps);
            return result;
        }

        /// <summary>当某子图被挂在另一个 inset 内部时，将绑定折叠到同一张顶层宿主上。</summary>
        private static List<ArrangeInsetBinding> PromoteBindingsToOuterHost(
            List<ArrangeInsetBinding> bindings,
            HashSet<int> insetIds,
            List<Snap> snaps)
        {
            if (bindings == null || bindings.Count == 0) return bindings ?? new List<ArrangeInsetBinding>();
            // Fractions are recomputed from the pre-layout snapshot geometry, the same geometry
            // Detect used.
            var byId = snaps.ToDictionary(s => s.Id, s => s);
            var bindByInset = bindings.ToDictionary(b => b.InsetShapeId, b => b);
            // Iterates a copy while mutating bindings in place; bindByInset holds the same
            // objects, so a parent promoted earlier shortens later climbs.
            foreach (var b in bindings.ToList())
            {
                int topHost = b.HostShapeId;
                int guard = 0;
                // Climbs while the current host is itself a bound inset: A on B, B on C, C unbound
                // ends at C.
                while (insetIds.Contains(topHost) && bindByInset.TryGetValue(topHost, out var parent))
                {
                    // At most eight hops, which also ends the walk if the bindings form a cycle.
                    if (guard++ >= 8) break;
                    topHost = parent.HostShapeId;
                }
                if (topHost == b.HostShapeId) continue;
                // Ids absent from the snapshot, such as shapes whose properties could not be read,
                // leave the binding unchanged.
                if (!byId.ContainsKey(topHost) || !byId.ContainsKey(b.InsetShapeId)) continue;
                var host = byId[topHost];
                var inset = byId[b.InsetShapeId];
                b.HostShapeId = topHost;
                b.RelLeft = (inset.Left - host.Left) / host.Width;
                b.RelTop = (inset.Top - host.Top) / host.Height;
                b.RelWidth = inset.Width / host.Width;
                b.RelHeight = inset.Height / host.Height;
            }
            return bindings;
        }

        /// <summary>
        /// Each side length is clamped at zero, so disjoint rectangles give zero area.
        /// </summary>
        private static double IntersectionArea(Snap a, Snap b)
        {
            double left = Math.Max(a.Left, b.Left);
            double top = Math.Max(a.Top, b.Top);
            double right = Math.Min(a.Right, b.Right);
            double bottom = Math.Min(a.Bottom, b.Bottom);
            double iw = Math.Max(0, right - left);
            double ih = Math.Max(0, bottom - top);
            return iw * ih;
        }

        /// <summary>把行级排版里的嵌套子图入列显式计入 InsetCount，便于 UI / 导出 JSON 标注。</summary>
        public static void ApplyInsetCountsToPlan(ArrangeStructurePlan plan)
        {
            if (plan?.Insets == null || plan.Insets.Count == 0) return;
            // Two bindings on host 7 give InsetCount 2 on every figure reference with ShapeId 7;
            // figures with no insets keep their existing InsetCount.
            var counts = plan.Insets.GroupBy(b => b.HostShapeId).ToDictionary(g => g.Key, g => g.Count());

            void Mark(ArrangeFigureRef fig)
            {
                if (fig == null) return;
                if (counts.TryGetValue(fig.ShapeId, out var c)) fig.InsetCount = c;
            }

            if (plan.SidePillar != null) Mark(plan.SidePillar);
            if (plan.SpanCells != null)
            {
                foreach (var f in plan.SpanCells) Mark(f);
            }

            if (plan.Rows != null)
            {
                foreach (var r in plan.Rows)
                {
                    foreach (var f in r.Figures) Mark(f);
                }
            }

            if (plan.Bands != null)
            {
                foreach (var b in plan.Bands)
                {
                    if (b == null) continue;
                    Mark(b.SidePillar);
                    if (b.Figures != null)
                    {
                        foreach (var f in b.Figures) Mark(f);
                    }
                    if (b.PartnerRows != null)
                    {
                        foreach (var r in b.PartnerRows)
                        {
                            if (r?.Figures == null) continue;
                            foreach (var f in r.Figures) Mark(f);
                        }
                    }
                }
            }
        }

        /// <summary>在宿主主图最终几何就绪后，按相对坐标把子图放回无缝位置。</summary>
        public static void RestoreInsets(Slide slide, IReadOnlyList<Shape> allShapes, IReadOnlyList<ArrangeInsetBinding> bindings)
        {
            if (allShapes == null || bindings == null || bindings.Count == 0) return;
            // Shapes whose Id throws are dropped from the index, and bindings naming a missing
            // host or inset are skipped.
            var byId = new Dictionary<int, Shape>();
            foreach (var sh in allShapes)
            {
                try { byId[sh.Id] = sh; } catch { }
            }
            foreach (var b in bindings)
            {
                if (!byId.TryGetValue(b.HostShapeId, out var host)) continue;
                if (!byId.TryGetValue(b.InsetShapeId, out var inset)) continue;

                if (b.IsSidePanel)
                {
                    InsetSidePanelService.RestoreSidePanelBinding(slide, b, host, inset);
                    continue;
                }

                try
                {
                    double hl = host.Left;
                    double ht = host.Top;
                    double hw = Math.Max(0.001, host.Width);
                    double hh = Math.Max(0.001, host.Height);

                    // Sizes stay between 2% and 95% of the host.
                    double rl = Clamp01(b.RelLeft);
                    double rt = Clamp01(b.RelTop);
                    double rw = Math.Max(0.02, Math.Min(0.95, b.RelWidth));
                    double rh = Math.Max(0.02, Math.Min(0.95, b.RelHeight));

                    // 防止溢出到宿主外侧
                    if (rl + rw > 0.98) rw = Math.Max(0.02, 0.98 - rl);
                    // Far edges are trimmed back to 98% of the host: RelLeft 0.9 with RelWidth 0.3
                    // becomes width 0.08; offsets above 0.96 can still pass that line because of
                    // the 0.02 floor.
                    if (rt + rh > 0.98) rh = Math.Max(0.02, 0.98 - rt);

                    // Host now 400×200 at (0,0) with fractions 0.25, 0.1, 0.2, 0.3 puts the inset
                    // at (100,20) sized 80×60.
                    double newW = hw * rw;
                    double newH = hh * rh;
                    double newLeft = hl + hw * rl;
                    double newTop = ht + hh * rt;

                    inset.Width = (float)newW;
                    inset.Height = (float)newH;
                    inset.Left = (float)newLeft;
                    inset.Top = (float)newTop;

                    // 0 = msoBringToFront
                    try { ((dynamic)inset).ZOrder(0); } catch { }

                    // 子图自身带的比例尺立刻跟随它的放置结果，避免 nested 场景漏同步。
                    if (slide != null)
                    {
                        try { QuickScaleBarService.SyncScaleBarsForPicture(slide, inset); } catch { }
                    }
                }
                catch
                {
                    // 子图异常不影响主图排版
                }
            }
        }

        /// <summary>
        /// Without a slide, geometry is restored the same way, but scale-bar syncing is skipped.
        /// </summary>
        public static void RestoreInsets(IReadOnlyList<Shape> allShapes, IReadOnlyList<ArrangeInsetBinding> bindings)
        {
            RestoreInsets(null, allShapes, bindings);
        }

        /// <summary>
        /// NaN passes through unchanged, since both comparisons are false.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (v < 0d) return 0d;
            if (v > 1d) return 1d;
            return v;
        }
    }
}
