/*
 * Merges a cluster of separate text fragments that together form one chart axis title into a
 * single text shape on a PowerPoint slide, then restyles that shape. TryMergeCluster filters and
 * gates the cluster, saves the anchor shape's text, builds the merged shape with one of two
 * strategies, and validates the result, restoring the saved text if it is rejected. Font profiles
 * are read through COM from the cluster's main fragment, from each fragment's own shape and from
 * the best-scoring title of the opposite axis, then reconciled. The caller's removeNames set and
 * added list are shared state: consumed shape names go into the first and the new shape into the
 * second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Every false return happens before any fragment shape is deleted; true means the merged
        /// shape passed validation, was styled and was appended to added.
        /// </summary>
        static bool TryMergeCluster(
            Slide slide,
            List<TextFragment> cluster,
            bool horizontal,
            HashSet<string> removeNames,
            List<Shape> added,
            IReadOnlyList<TextFragment> allFragments,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap)
        {
            if (cluster == null || cluster.Count < 2)
                return false;

            // Fragments already consumed by an earlier merge are dropped, so a cluster that
            // shrinks below two live fragments is skipped rather than merged with a stale shape
            // name.
            var ordered = cluster.Where(f => f != null && !removeNames.Contains(f.ShapeName)).ToList();
            if (ordered.Count < 2)
                return false;

            if (ClusterMixesOppositeAxisTitles(ordered))
                return false;

            if (!ClusterPassesAxisTitleSafetyGate(ordered, horizontal))
                return false;

            Shape merged = null;
            string mergedTextBackup = null;
            // The median size lets the ordering and anchor helpers tell body letters from smaller
            // script pieces; for example, sizes 12, 12 and 8 give 12.
            double medF = Median(ordered.Select(c => (double)c.FontSizePt).ToList());
            var ordLetters = horizontal
                ? OrderHorizontalFragments(ordered, medF)
                : OrderVerticalAxisTitleFragments(ordered);
            string anchorName = PickMergeAnchorShapeName(ordLetters, medF);
            // The restore calls below write this backup into the merged shape, so the text is read
            // now, before either merge strategy runs.
            if (!string.IsNullOrEmpty(anchorName))
            {
                // If no ordered fragment carries the picked name, the first ordered fragment is
                // used to resolve the shape.
                var anchorFrag = ordLetters.FirstOrDefault(f => string.Equals(f.ShapeName, anchorName, StringComparison.OrdinalIgnoreCase))
                    ?? ordLetters.FirstOrDefault();
                try
                {
                    var sh = ResolveShapeForFragment(slide, searchRoots, shapeMap, anchorFrag)
                        ?? TryFindShapeByName(slide, searchRoots, anchorName);
                    if (sh != null)
                        mergedTextBackup = sh.TextFrame.TextRange.Text ?? string.Empty;
                }
                catch
                {
                    // ignore
                }
            }

            // The structured merge is tried first and plain concatenation only if it fails. Both
            // overwrite anchorName, and the delete loop below spares the shape with that returned
            // name.
            if (!TryCreateMergedTextShape(slide, ordered, horizontal, searchRoots, shapeMap, out merged, out anchorName)
                && !TrySimpleConcatMergedTextShape(slide, ordered, horizontal, searchRoots, shapeMap, out merged, out anchorName))
            {
                return false;
            }

            // Any exception while reading the merged text counts as a rejection, just like failing
            // IsValidMergedAxisTitle.
            try
            {
                double szGate = Median(ordered.Select(f => (double)f.FontSizePt).ToList());
                var merGate = (merged.TextFrame.TextRange.Text ?? string.Empty).Trim();
                if (!IsValidMergedAxisTitle(merGate, szGate))
                {
                    TryRestoreMergedShapeText(merged, mergedTextBackup);
                    return false;
                }
            }
            catch
            {
                TryRestoreMergedShapeText(merged, mergedTextBackup);
                return false;
            }

            double medianFont = Median(ordered.Select(f => (double)f.FontSizePt).ToList());
            var capturedFont = CaptureFontProfileFromCluster(slide, ordered, medianFont, searchRoots, shapeMap);
            // The exponent profile comes from the cluster if possible; otherwise every fragment on
            // the slide is searched.
            var lorvaraSuper = CaptureExponentFontProfileFromCluster(slide, ordered, medianFont, searchRoots, shapeMap)
                ?? CaptureExponentFontProfileFromCluster(slide, allFragments, medianFont, searchRoots, shapeMap);
            var fontByShape = BuildFontProfileMap(slide, ordered, searchRoots, shapeMap);
            var lettersForMergedStyle = horizontal
                ? OrderHorizontalFragments(ordered, medianFont)
                : OrderVerticalAxisTitleFragments(ordered);
            var refCap = CaptureReferenceAxisFontFromPool(slide, allFragments, horizontal, searchRoots, shapeMap);
            // The body profile is settled before the exponent profile is normalized, because
            // normalization takes the final body profile as input.
            capturedFont = HarmonizeAxisTitleFontProfile(capturedFont, refCap, fontByShape, allFragments, medianFont);
            lorvaraSuper = NormalizeExponentFontProfile(lorvaraSuper, capturedFont);

            // Deletion comes after all font reads above, since those resolve the fragments' shapes
            // by name.
            foreach (var f in ordered)
            {
                if (!string.IsNullOrEmpty(f.ShapeName)
                    && !string.Equals(f.ShapeName, anchorName, StringComparison.OrdinalIgnoreCase))
                {
                    // Recording the name makes later clusters and the orphan-append helpers skip
                    // this fragment.
                    removeNames.Add(f.ShapeName);
                    TryDeleteShape(slide, f, searchRoots, shapeMap);
                }
            }

            double minLetterFontPt = Median(ordered.Select(f => (double)f.FontSizePt).ToList());
            // Horizontal titles may pick up stray exponents and Raman units nearby; vertical
            // titles may pick up a stray charge plus sign.
            if (horizontal)
            {
                TryAppendNearbyOrphanExponents(slide, merged, allFragments, removeNames, minLetterFontPt, searchRoots, ref lorvaraSuper);
                TryAppendNearbyOrphanRamanUnits(slide, merged, allFragments, removeNames, minLetterFontPt, searchRoots);
            }
            else
            {
                TryAppendNearbyOrphanChargePlus(slide, merged, allFragments, removeNames, minLetterFontPt, searchRoots);
            }
            // Styling runs after the orphan appends, so it applies to the merged shape's final
            // text.
            TryApplyCapturedFontToMergedShape(merged, capturedFont, lorvaraSuper, fontByShape, lettersForMergedStyle, horizontal, medianFont);

            if (!horizontal)
                TryRepairVerticalAxisTitlePosition(slide, searchRoots, true);

            added.Add(merged);
            return true;
        }

        /// <summary>
        /// 提取主合并文本框的字体（供上下标复制使用）。
        /// 注意：MSI 交叉编译后 COM 变量可能被标记 COMObject 类型，显式转 TextRange 会失败；此处用动态绑定。
        /// </summary>
        private static FontProfile CaptureFontProfileFromTextRange(dynamic textRange)
        {
            // A null range yields null without touching COM.
            if (textRange == null)
                return null;

            dynamic font;
            FontProfile result;
            // A failure on any single property discards the whole profile, so callers never get a
            // partly filled one. Bold and Italic are kept as integer tri-state values, not
            // booleans.
            try
            {
                font = textRange.Font;
                result = new FontProfile();
                result.Name = font.Name as string;
                result.Size = (float)font.Size;
                result.Bold = (int)font.Bold;
                result.Italic = (int)font.Italic;
                result.ColorRgb = (int)font.Color.RGB;
                result.Superscript = TryReadTriState(font, "Superscript");
            }
            catch
            {
                result = null;
            }

            return result;
        }

        private static FontProfile CaptureFontProfileFromCluster(
            Slide slide,
            IReadOnlyList<TextFragment> cluster,
            double medianFontPt,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap)
        {
            // The helper picks the fragment whose font best represents the cluster's body text,
            // using the median size; null means no usable source.
            var source = PickPrimaryFontSourceFragment(cluster, medianFontPt);
            if (source == null)
                return null;

            try
            {
                var sh = ResolveShapeForFragment(slide, searchRoots, shapeMap, source)
                    ?? TryFindShapeByName(slide, searchRoots, source.ShapeName);
                if (sh == null)
                    return null;
                return CaptureFontProfileFromTextRange(sh.TextFrame.TextRange);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keys ignore case. When several fragments share a shape name, only the first one is read.
        /// Shapes that cannot be resolved or read are simply absent from the map.
        /// </summary>
        private static Dictionary<string, FontProfile> BuildFontProfileMap(
            Slide slide,
            IReadOnlyList<TextFragment> cluster,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap)
        {
            var map = new Dictionary<string, FontProfile>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in cluster ?? Array.Empty<TextFragment>())
            {
                if (f == null || string.IsNullOrEmpty(f.ShapeName) || map.ContainsKey(f.ShapeName))
                    continue;

                try
                {
                    var sh = ResolveShapeForFragment(slide, searchRoots, shapeMap, f)
                        ?? TryFindShapeByName(slide, searchRoots, f.ShapeName);
                    if (sh == null)
                        continue;
                    var profile = CaptureFontProfileFromTextRange(sh.TextFrame.TextRange);
                    if (profile != null)
                        map[f.ShapeName] = profile;
                }
                catch
                {
                    // ignore
                }
            }

            return map;
        }

        private static FontProfile CaptureReferenceAxisFontFromPool(
            Slide slide,
            IReadOnlyList<TextFragment> pool,
            bool mergingHorizontal,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap)
        {
            TextFragment best = null;
            double bestScore = -1d;
            foreach (var f in pool ?? Array.Empty<TextFragment>())
            {
                // Interior plot annotations, texts shorter than two characters and pure numeric
                // tick labels cannot serve as a title reference.
                if (f == null || string.IsNullOrEmpty(f.ShapeName) || IsLikelyPlotInteriorAnnotation(f))
                    continue;

                string text = (f.Text ?? string.Empty).Trim();
                if (text.Length < 2 || IsPureNumericAxisTickLabel(text))
                    continue;

                // The reference is the other axis's title: merging a horizontal title looks for a
                // vertical one, and the reverse, by shape geometry or keyword match.
                bool oppositeAxisTitle = mergingHorizontal
                    ? FragmentLooksLikeVerticalAxisTitle(f) || VerticalAxisTitleKeywordRegex.IsMatch(text)
                    : FragmentLooksLikeHorizontalAxisTitle(f) || HorizontalAxisTitleKeywordRegex.IsMatch(text);
                if (!oppositeAxisTitle)
                    continue;

                // Letters weigh six times as much as other characters, and a voltage title or an
                // "a.u." or "(V)" unit adds 80. For example, "Voltage (V)" has 11 characters and 8
                // letters, giving 11 + 48 + 80 = 139.
                double score = text.Length + text.Count(char.IsLetter) * 6d;
                if (CompleteVoltageTitleRegex.IsMatch(text)
                    || text.IndexOf("a.u.", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("(V)", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 80d;
                }

                // The comparison is strict, so on a tie the earliest fragment in the pool is kept.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = f;
                }
            }

            if (best == null)
                return null;

            try
            {
                var sh = ResolveShapeForFragment(slide, searchRoots, shapeMap, best)
                    ?? TryFindShapeByName(slide, searchRoots, best.ShapeName);
                if (sh == null)
                    return null;

                var profile = CaptureFontProfileFromTextRange(sh.TextFrame.TextRange);
                if (profile == null)
                    return null;

                // The canonical body size overrides the size read from the shape. If it is not
                // above 0.5 pt, the fragment's recorded size is used, and if that is also too
                // small, the shape's own size stays.
                double poolMedian = Median((pool ?? Array.Empty<TextFragment>()).Select(f => (double)f.FontSizePt).ToList());
                float canonical = ResolveCanonicalAxisTitleBodySize(pool, null, poolMedian, profile, null);
                if (canonical > 0.5f)
                    profile.Size = canonical;
                else if (best.FontSizePt > 0.5f)
                    profile.Size = best.FontSizePt;
                return profile;
            }
            catch
            {
                return null;
            }
        }

        private static FontProfile HarmonizeAxisTitleFontProfile(
            FontProfile captured,
            FontProfile oppositeAxis,
            Dictionary<string, FontProfile> fontByShape,
            IReadOnlyList<TextFragment> pool,
            double medianFontPt)
        {
            // Order of preference: a copy of the cluster's own profile if it has a usable size,
            // else a copy of the opposite-axis profile.
            if (captured != null && captured.Size > 0.5f)
                return CloneFontProfile(captured);

            if (oppositeAxis != null && oppositeAxis.Size > 0.5f)
                return CloneFontProfile(oppositeAxis);

            // This point is reached only when neither profile has a size above 0.5 pt. A captured
            // profile is then kept with the canonical size, and with no captured profile the
            // result is null.
            float canonical = ResolveCanonicalAxisTitleBodySize(pool, fontByShape, medianFontPt, captured, oppositeAxis);
            if (captured != null)
            {
                var result = CloneFontProfile(captured);
                if (canonical > 0.5f)
                    result.Size = canonical;
                return result;
            }

            return null;
        }
    }
}
