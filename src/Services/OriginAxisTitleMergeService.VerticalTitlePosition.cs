/*
 * Moves a vertically rotated Y-axis title on a PowerPoint slide so that it lines up with the
 * column of left-side tick labels. TryRepairVerticalAxisTitlePosition collects text fragments from
 * the search roots and derives a target from the tick-column X positions, or estimates one from
 * fragment bounds when no tick column is found. It then picks the vertical fragments that look
 * like a merged Y-axis title and resolves each one to a live Shape.
 * SnapVerticalAxisTitleToTickColumn reads the shape's size, font size and rotation and passes them
 * to NudgeShapeCenterTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static void TryRepairVerticalAxisTitlePosition(Slide slide, IReadOnlyList<Shape> searchRoots, bool matchMetafileLayout = false)
        {
            if (slide == null || searchRoots == null)
            {
                return;
            }

            // Two collections are made: the full set drives title selection and the fallback
            // bounds, and the set built with the flag set is used only to detect the tick column.
            var allFragments = CollectTextFragmentsFromRoots(searchRoots);
            var partialFragments = CollectTextFragmentsFromRoots(searchRoots, true);
            // Nothing is repaired only when both collections are empty; either one alone is enough
            // to continue.
            if (allFragments.Count == 0 && partialFragments.Count == 0)
            {
                return;
            }

            List<double> tickSpineXs;
            double tickSpineInnerLeft;
            if (!TryGetLeftVerticalTickColumn(partialFragments, out tickSpineXs, out tickSpineInnerLeft))
            {
                // 回退：排除已合并的竖排标题及横/竖轴标题片段，用其余片段的边界估算 spine；不足两个时使用全部片段。
                var candidates = allFragments.Where(f => f != null
                                                         && !LooksLikeFullyMergedVerticalAxisTitle(f.Text)
                                                         && !FragmentLooksLikeHorizontalAxisTitle(f)
                                                         && !FragmentLooksLikeVerticalAxisTitle(f)).ToList();
                if (candidates.Count < 2)
                {
                    candidates = allFragments;
                }

                double otherMin, otherMax;
                double frameMinX, frameMaxX, frameSpanX;
                // The out order is min, frameMin, max, frameMax; only the two frame X values are
                // used, and failure leaves the title where it is.
                if (!TryGetFragmentsBounds(candidates, out otherMin, out frameMinX, out otherMax, out frameMaxX))
                {
                    return;
                }

                // The span is clamped to at least 1 so the estimate stays defined. For example,
                // frameMinX 100 and frameMaxX 300 give a span of 200 and a spine X of 100 + 96 =
                // 196.
                frameSpanX = Math.Max(frameMaxX - frameMinX, 1);
                tickSpineXs = new List<double> { frameMinX + frameSpanX * 0.48 };
                // NaN marks that no measured inner-left edge of the tick column exists; it is
                // passed on to NudgeShapeCenterTo unchanged.
                tickSpineInnerLeft = double.NaN;
            }
            // The target is the midpoint of the extreme tick X values, so ticks at 40 and 60 give
            // 50; with the single fallback value, the target equals that value.
            var targetCy = (tickSpineXs.Min() + tickSpineXs.Max()) * 0.5;

            foreach (var f in allFragments)
            {
                if (f == null || string.IsNullOrEmpty(f.ShapeName))
                {
                    continue;
                }

                string txt = (f.Text ?? string.Empty).Trim();
                bool verticalReading = IsVerticalRotation(f.Rotation);
                bool allInOne = verticalReading && LooksLikeFullyMergedVerticalAxisTitle(txt);
                // The second case accepts a vertical text that matches the Y-axis keyword pattern
                // and contains either '(' or "vs" in any letter case.
                bool originAxisYFlipAlignedVerticalTitle = verticalReading && VerticalAxisTitleKeywordRegex.IsMatch(txt)
                    && (txt.IndexOf('(') >= 0 || txt.IndexOf("vs", StringComparison.OrdinalIgnoreCase) >= 0);

                // A fragment that also looks like a horizontal axis title is skipped even when one
                // of the vertical tests matched.
                if (!(allInOne || originAxisYFlipAlignedVerticalTitle) || FragmentLooksLikeHorizontalAxisTitle(f))
                {
                    continue;
                }

                try
                {
                    // Lookup falls back from exact shape name to text hint to tag. The tag search
                    // ignores the fragment and returns the first tagged shape it finds.
                    var sh = TryFindShapeByName(slide, searchRoots, f.ShapeName)
                             ?? TryFindShapeByTextHint(slide, searchRoots, txt, true)
                             ?? TryFindVerticalAxisTitleShapeByTag(slide, searchRoots);

                    if (sh == null)
                    {
                        continue;
                    }

                    SnapVerticalAxisTitleToTickColumn(sh, f, targetCy, tickSpineInnerLeft, matchMetafileLayout);
                }
                catch
                {
                    // 单项失败跳过。
                }
            }
        }

        /// <summary>
        /// Depth-first search for the first shape whose tag EVNERIA_ORIGIN_AXIS_TITLE equals "Y",
        /// compared case-insensitively; returns null when no shape matches.
        /// </summary>
        private static Shape TryFindVerticalAxisTitleShapeByTag(Slide slide, IReadOnlyList<Shape> searchRoots)
        {
            Shape best = null;
            void Walk(Shape sh)
            {
                if (sh == null || best != null)
                {
                    return;
                }

                try
                {
                    dynamic dynShape = sh;
                    // A group is never matched itself; its 1-based GroupItems are searched
                    // recursively, and the walk stops as soon as a match is set.
                    if ((int)dynShape.Type == MsoGroupShapeType)
                    {
                        int n = (int)dynShape.GroupItems.Count;
                        for (int i = 1; i <= n; i++)
                        {
                            Walk((Shape)dynShape.GroupItems[i]);
                            if (best != null)
                            {
                                return;
                            }
                        }
                        return;
                    }

                    bool tagged = false;
                    // Any error while reading tags counts as untagged, so the walk moves on to the
                    // next shape.
                    try
                    {
                        dynamic tags = dynShape.Tags;
                        int n = (int)tags.Count;
                        for (int i = 1; i <= n; i++)
                        {
                            if (string.Equals(tags.Name(i) as string, "EVNERIA_ORIGIN_AXIS_TITLE",
                                    StringComparison.OrdinalIgnoreCase)
                                && string.Equals(tags.Value(i) as string, "Y",
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                tagged = true;
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }

                    if (!tagged)
                    {
                        return;
                    }

                    best = sh;
                }
                catch
                {
                }
            }

            if (searchRoots != null)
            {
                foreach (var root in searchRoots)
                {
                    Walk(root);
                    if (best != null)
                    {
                        return best;
                    }
                }
            }

            // The slide's top-level shapes are scanned only when none of the search roots held a
            // tagged shape.
            if (slide != null)
            {
                int sc = slide.Shapes.Count;
                for (int i = 1; i <= sc; i++)
                {
                    Walk(slide.Shapes[i]);
                    if (best != null)
                    {
                        return best;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Shapes smaller than one point in either dimension are left untouched.
        /// </summary>
        private static void SnapVerticalAxisTitleToTickColumn(Shape shape, TextFragment fragment, double targetCy, double tickLeft, bool matchMetafileLayout)
        {
            if (shape == null)
            {
                return;
            }
            dynamic dynShape = shape;
            double width = (double)dynShape.Width;
            double height = (double)dynShape.Height;
            if (width < 1 || height < 1)
            {
                return;
            }
            // The font size starts from the fragment when it is above 0.5 pt and otherwise
            // defaults to 12. The shape's live font size overrides it whenever it can be read.
            var fragmentFontPt = fragment != null && fragment.FontSizePt > 0.5f ? (double)fragment.FontSizePt : 12;
            try
            {
                fragmentFontPt = shape.TextFrame.TextRange.Font.Size;
            }
            catch
            {
            }

            // Rotation comes from the shape when it can be read, then from the fragment, and is 0
            // if neither is available.
            var rot = 0d;
            try
            {
                rot = (double)dynShape.Rotation;
            }
            catch
            {
                if (fragment != null)
                {
                    rot = fragment.Rotation;
                }
            }

            NudgeShapeCenterTo(dynShape, targetCy, tickLeft, rot, fragmentFontPt, matchMetafileLayout);
        }
    }
}
