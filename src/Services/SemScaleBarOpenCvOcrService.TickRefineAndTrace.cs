/*
 * Measures a scale bar in a horizontal band of a BGR image that starts at row y0 and is roiH rows
 * tall, returning its pixel length and two endpoints. It tries several strategies one after
 * another: vertical tick spans, bright strips split around caption text, searches of the left
 * strip, and windows local to a text center. Most detectors convert the band to gray and apply the
 * adaptive CLAHE helper. They then threshold at the larger of 145 and mean+42, scan bright runs
 * row by row, and keep the best-scoring candidate. Progress lines go to a caller-supplied
 * StringBuilder. Shared static trace and debug fields are changed only through the three small
 * setters near the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using OpenCvSharp;
using Tesseract;
using Rect = OpenCvSharp.Rect;

namespace EVNERIA.Services
{
    internal static partial class SemScaleBarOpenCvOcrService
    {
        /// <summary>
        /// Gates on the expected bar length in nanometers before searching. Values in (0, 5000) are
        /// skipped, and values from 500000 to 25000000 are skipped when text sits in the left
        /// corner. Otherwise the search needs right-half text unless the value is in [1000, 50000).
        /// Because [1000, 5000) already returned, 20000 passes without right-half text, while
        /// 100000 needs it. A value of zero or less passes the first gate.
        /// </summary>
        private static bool TryRefineVerticalTickScaleBar(Mat bgr, int y0, int roiH, int fullW,
            IReadOnlyList<float> textCenterCandidates, double expectedNanometers, StringBuilder trace,
            out double lengthPx, out Point2f p0, out Point2f p1)
        {
            // Outputs are zeroed so the gate returns yield an empty span, but later rejections
            // return false with the detected values still set.
            lengthPx = 0; p0 = default; p1 = default;

            // 小比例尺跳过底行竖刻度，避免左下误检
            if (expectedNanometers > 0 && expectedNanometers < 5000)
                return false;
            // 左下角有标尺文字时不走竖刻度
            if (expectedNanometers >= 500000 && expectedNanometers <= 25000000 && HasLeftCornerScaleTextCandidate(textCenterCandidates, fullW))
                return false;
            if (!HasRightHalfScaleTextCandidate(textCenterCandidates, fullW)
                && !(expectedNanometers >= 1000 && expectedNanometers < 50000)) return false;

            trace.AppendLine("  vertical-tick refine = try");

            // Try with the extra Otsu edge passes first and fall back to plain Canny edges.
            bool ok = TryDetectVerticalTickScaleSpan(bgr, y0, fullW, roiH, out lengthPx, out p0, out p1, true);
            // The pass with extra Otsu edges runs first; the plain Canny pass runs only when it
            // finds nothing.
            if (!ok)
                ok = TryDetectVerticalTickScaleSpan(bgr, y0, fullW, roiH, out lengthPx, out p0, out p1, false);

            if (!ok)
            {
                trace.AppendLine("  vertical-tick refine = miss");
                return false;
            }

            // Spans under 8 px are treated as noise rather than a bar.
            if (lengthPx < 8)
            {
                trace.AppendLine("  vertical-tick refine = rejected as too short");
                return false;
            }

            // Midpoint of the span regardless of endpoint order; with fullW=1000 it must be at
            // least 420 to be accepted.
            double midX = (Math.Min(p0.X, p1.X) + Math.Max(p0.X, p1.X)) * 0.5;
            // 只接受中点位于右侧的刻度跨度
            double rightMinMid = fullW * 0.42;
            if (midX < rightMinMid)
            {
                trace.AppendLine("  vertical-tick refine = rejected (midX=" + midX.ToString("F1", CultureInfo.InvariantCulture) + ")");
                return false;
            }

            trace.AppendLine("  vertical-tick refine = success, len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture)
                + ", midX = " + midX.ToString("F1", CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Tries each non-negative text center in list order, and the first success wins. A
        /// full-band split search follows only when no candidate lies in the left 30% and no
        /// left-corner text is reported. A null or empty list returns false at once.
        /// </summary>
        private static bool TryDetectScaleBarSplitAroundAnyTextCenter(Mat bgr, int y0, int roiH, int fullW,
            IReadOnlyList<float> textCenterCandidates, StringBuilder trace,
            out double lengthPx, out Point2f p0, out Point2f p1)
        {
            lengthPx = 0;
            p0 = default;
            p1 = default;
            if (textCenterCandidates == null || textCenterCandidates.Count < 1) return false;
            foreach (float c in textCenterCandidates)
            {
                if (c < 0) continue;
                // Each failed attempt may overwrite the out values; only the returned bool says
                // whether they are valid.
                if (TryDetectScaleBarSplitAroundText(bgr, y0, roiH, fullW, c, textCenterCandidates, trace, out lengthPx, out p0, out p1))
                    return true;
            }

            // 复合比例尺有时被文字压成两段：先按文字中心找，不行再做全条搜索
            bool leftTextInCandidates = false;
            foreach (float t in textCenterCandidates)
            {
                // Example: with fullW=1000, a center at 250 counts as left text and blocks the
                // global search, but 320 does not.
                if (t >= 0 && t <= fullW * 0.3f) { leftTextInCandidates = true; break; }
            }
            if (!leftTextInCandidates
                && !HasLeftCornerScaleTextCandidate(textCenterCandidates, fullW)
                && TryFindGlobalEmbeddedSplitBar(bgr, y0, roiH, fullW, textCenterCandidates, trace, out lengthPx, out p0, out p1))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries four strategies in order and returns on the first success: upper-row end caps, a
        /// scored bright strip with end caps, a left vertical-tick span, then a plain bright span.
        /// Each later stage has looser geometry checks.
        /// </summary>
        private static bool TryRefineMmScaleBarInLeftStrip(Mat bgr, int y0, int roiH, int fullW, float textAnchorPx,
            IReadOnlyList<float> textCenterCandidates, StringBuilder trace,
            out double lengthPx, out Point2f p0, out Point2f p1)
        {
            lengthPx = 0;
            p0 = default;
            p1 = default;
            // A negative textAnchorPx means none was supplied, so an anchor is picked from the
            // candidates, which may itself be negative.
            float captionAnchor = textAnchorPx >= 0.0f
                ? textAnchorPx
                : PickMmScaleTextAnchorPx(textCenterCandidates, fullW);
            trace.AppendLine("  mm-left-strip anchor = " + captionAnchor.ToString("F1", CultureInfo.InvariantCulture));
            // A caption counts as left only when the anchor lies in [0, 0.28·fullW]. This switches
            // the length limit, the allowed rows and the scoring formula below.
            bool hasLeftCaption = captionAnchor >= 0f && captionAnchor <= fullW * 0.28f;

            if (TryDetectMmScaleBarUpperRowEndCaps(bgr, y0, roiH, fullW, captionAnchor, out lengthPx, out p0, out p1))
            {
                trace.AppendLine("  mm-left-strip = success (upper-row end-cap), span = ["
                    + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", " + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture)
                    + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                return true;
            }
            // Example for fullW=1000: region 450 px, length 60..300 with a left caption (60..260
            // without), minimum run 31 px, strip rows up to 0.48 (or 0.58), and a left edge at
            // most 20 px (or 80 px).
            int leftRegionW = Math.Max(80, (int)(fullW * 0.45));
            double minLen = Math.Max(40, fullW * 0.06);
            double maxLen = hasLeftCaption ? fullW * 0.30 : fullW * 0.26;
            int minRunW = Math.Max(8, fullW / 32);
            double bestScore = double.NegativeInfinity;
            ScaleBarStripCandidate? best = null;
            double stripYB = hasLeftCaption ? 0.48 : 0.58;
            double stripXR = hasLeftCaption ? fullW * 0.02 : fullW * 0.08;

            // The sub-rectangle must fit inside bgr (leftRegionW columns, rows y0..y0+roiH);
            // OpenCV rejects a region outside the image.
            using (Mat srcRoi = new Mat(bgr, new Rect(0, y0, leftRegionW, roiH)))
            using (Mat gray = new Mat())
            using (Mat mask = new Mat())
            {
                Cv2.CvtColor(srcRoi, gray, ColorConversionCodes.BGR2GRAY);
                ApplyClaheForBottomBarTicks(gray, gray);
                double meanGray = Cv2.Mean(gray).Val0;
                // Keeps only pixels well above the band's mean brightness: a mean of 120 gives a
                // threshold of 162, and a mean of 90 is clamped to 145.
                int thr = Math.Max(145, (int)(meanGray + 42));
                Cv2.Threshold(gray, mask, thr, 255, ThresholdTypes.Binary);

                for (int r = 0; r < mask.Rows; r++)
                {
                    // Row position normalised to 0 at the top and 1 at the bottom; the Max guard
                    // avoids dividing by zero for a single-row mask.
                    double yRel = r / Math.Max(1.0, mask.Rows - 1);
                    if (yRel > stripYB) continue;
                    var runs = CollectBrightRunsOnRow(mask, r);
                    foreach (var (a, b) in runs)
                    {
                        if (b - a < minRunW) continue;
                        ScaleBarStripCandidate cand = BuildStripCandidateFromSpan(mask, y0, r, a, b, roiH, false);
                        if (cand.LengthPx < minLen || cand.LengthPx > maxLen) continue;
                        // Without a left caption, only candidates with detected end caps are kept.
                        if (!cand.HasEndCaps && !hasLeftCaption) continue;
                        float minX = Math.Min(cand.P0.X, cand.P1.X), maxX = Math.Max(cand.P0.X, cand.P1.X);
                        if (minX > stripXR) continue;
                        // Without a left caption, the bar's right end may not pass the anchor by
                        // more than max(28, 4.5% of fullW).
                        if (!hasLeftCaption && captionAnchor >= 0 && maxX > captionAnchor + Math.Max(28, fullW * 0.045)) continue;
                        if (hasLeftCaption && captionAnchor >= 0 && !IsScaleBarAboveTextRowLayout(
                                captionAnchor, cand.P0, cand.P1, y0, roiH, fullW)) continue;

                        // With a left caption, the score favours higher rows and shorter bars.
                        // Example: yRel 0.2, end caps, length 120, fullW 1000 gives 25.2+24−33.6−0
                        // = 15.6. Otherwise it favours length and a right end near the anchor:
                        // length 200, yRel 0.3, anchor 250, maxX 220 gives 200+22.4+31.5 = 253.9.
                        double score = hasLeftCaption
                            ? (0.48 - yRel) * 90 + (cand.HasEndCaps ? 24 : 8) - cand.LengthPx * 0.28
                              - Math.Max(0, cand.LengthPx - fullW * 0.16) * 0.35
                            : cand.LengthPx
                              + (0.58 - yRel) * 80
                              + (captionAnchor >= 0 ? Math.Max(0, 36 - Math.Abs(captionAnchor - maxX) * 0.15) : 0);
                        // Strict comparison, so on a tie the earlier row and run is kept.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = cand;
                        }
                    }
                }
            }

            if (best.HasValue)
            {
                ScaleBarStripCandidate chosen = best.Value;
                lengthPx = chosen.LengthPx; p0 = chosen.P0; p1 = chosen.P1;
                trace.AppendLine("  mm-left-strip = success (end-cap), span = ["
                    + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", "
                    + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture)
                    + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                return true;
            }

            // Used only when no strip candidate survived. The tick span is capped at 32% of fullW
            // with a left caption, or 26% without.
            if (TryDetectLeftVerticalTickScaleSpan(bgr, y0, fullW, roiH, out lengthPx, out p0, out p1))
            {
                double capMax = hasLeftCaption ? fullW * 0.32 : fullW * 0.26;
                if (lengthPx <= capMax && (captionAnchor < 0 || IsScaleBarAboveTextRowLayout(
                        captionAnchor, p0, p1, y0, roiH, fullW)))
                {
                    trace.AppendLine("  mm-left-strip = success (vertical-tick), span = ["
                        + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", "
                        + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture)
                        + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                    return true;
                }
            }

            // Last fallback: scans the left 42% (at least 80 px) and accepts a span 45..26% of
            // fullW long that ends by 30% of fullW.
            int scanW = Math.Max(80, (int)(fullW * 0.42));
            trace.AppendLine("  mm-left-strip bright = [0, " + scanW.ToString(CultureInfo.InvariantCulture) + "]");
            using (Mat srcRoi = new Mat(bgr, new Rect(0, y0, scanW, roiH)))
            using (Mat gray = new Mat())
            using (Mat mask = new Mat())
            {
                Cv2.CvtColor(srcRoi, gray, ColorConversionCodes.BGR2GRAY);
                ApplyClaheForBottomBarTicks(gray, gray);
                double meanGray = Cv2.Mean(gray).Val0;
                int thr = Math.Max(145, (int)(meanGray + 42));
                Cv2.Threshold(gray, mask, thr, 255, ThresholdTypes.Binary);

                if (TryGetHorizontalSpanFromBinaryMask(mask, 0, y0, fullW, roiH, scanW,
                        0.04f, 0.28f,
                        out lengthPx, out p0, out p1)
                    && lengthPx >= Math.Max(45, fullW * 0.06)
                    && lengthPx <= fullW * 0.26
                    && Math.Max(p0.X, p1.X) <= fullW * 0.30
                    && (captionAnchor < 0 || IsScaleBarAboveTextRowLayout(
                        captionAnchor, p0, p1, y0, roiH, fullW)))
                {
                    trace.AppendLine("  mm-left-strip = success (bright), span = ["
                        + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", "
                        + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture)
                        + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                    return true;
                }
            }

            trace.AppendLine("  mm-left-strip = miss");
            return false;
        }

        /// <summary>
        /// Accepts a span whose left end is at or beyond 42% of fullW, less a tolerance, and whose
        /// width is at most 42% of fullW. For fullW=1000 the tolerance is 20, so minX ≥ 400 and the
        /// width ≤ 420.
        /// </summary>
        private static bool IsRightSideVerticalTickSpan(Point2f p0, Point2f p1, int fullW)
        {
            if (fullW <= 0) return false;
            float minX = Math.Min(p0.X, p1.X);
            float maxX = Math.Max(p0.X, p1.X);
            float tol = Math.Max(8f, fullW * 0.02f);
            float leftMin = (float)(fullW * 0.42) - tol;
            return minX >= leftMin && (maxX - minX) <= fullW * 0.42;
        }

        private static bool TryDetectLeftVerticalTickScaleSpan(Mat bgr, int y0, int fullW, int roiH,
            out double lengthPx, out Point2f p0, out Point2f p1)
        {
            lengthPx = 0;
            p0 = default;
            p1 = default;
            // Searches the left 42% of the band: first on blurred gray, then on a CLAHE-enhanced
            // copy if the first projection finds nothing.
            int w = Math.Max(28, (int)(fullW * 0.42));
            if (w < 28 || roiH < 4) return false;
            using (Mat srcRoi = new Mat(bgr, new Rect(0, y0, w, roiH)))
            using (Mat gray = new Mat())
            {
                Cv2.CvtColor(srcRoi, gray, ColorConversionCodes.BGR2GRAY);
                Cv2.GaussianBlur(gray, gray, new OpenCvSharp.Size(3, 3), 0, 0);
                if (TryVerticalTickSpanByColumnProjection(gray, 0, y0, w, roiH, fullW, out lengthPx, out p0, out p1))
                {
                    float a0 = Math.Min(p0.X, p1.X);
                    float a1 = Math.Max(p0.X, p1.X);
                    // A projection hit is accepted only if it starts in the left 10%, ends within
                    // 42%, and is no longer than fullW·LeftScaleStripX1. A rejected first hit
                    // returns false without trying the CLAHE copy.
                    return a0 <= fullW * 0.10 && a1 <= fullW * 0.42
                        && lengthPx <= fullW * LeftScaleStripX1;
                }
                using (Mat claheG = new Mat())
                {
                    ApplyClaheForBottomBarTicks(gray, claheG);
                    Cv2.GaussianBlur(claheG, claheG, new OpenCvSharp.Size(3, 3), 0, 0);
                    if (TryVerticalTickSpanByColumnProjection(claheG, 0, y0, w, roiH, fullW, out lengthPx, out p0, out p1))
                    {
                        float v0 = Math.Min(p0.X, p1.X);
                        float v1 = Math.Max(p0.X, p1.X);
                        return v0 <= fullW * 0.10 && v1 <= fullW * 0.42
                            && lengthPx <= fullW * LeftScaleStripX1;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks over the whole band width for a bar broken by embedded text. On every row it pairs
        /// each bright run with every later run, treats the space between them as the text gap, and
        /// scores the joined span. It then returns the best candidate if its score reaches 50.
        /// </summary>
        private static bool TryFindGlobalEmbeddedSplitBar(Mat bgr, int y0, int roiH, int fullW,
            IReadOnlyList<float> validateCenters, StringBuilder trace,
            out double lengthPx, out Point2f p0, out Point2f p1)
        {
            lengthPx = 0;
            p0 = default;
            p1 = default;
            if (validateCenters == null || validateCenters.Count < 1) return false;

            double minLen = Math.Max(32, fullW * 0.035);
            double maxSelf = fullW * BottomRegionFraction;
            int minRunW = Math.Max(8, fullW / 28);
            double bestScore = double.NegativeInfinity;
            ScaleBarStripCandidate? best = null;

            using (Mat srcRoi = new Mat(bgr, new Rect(0, y0, fullW, roiH)))
            using (Mat gray = new Mat())
            using (Mat mask = new Mat())
            {
                Cv2.CvtColor(srcRoi, gray, ColorConversionCodes.BGR2GRAY);
                ApplyClaheForBottomBarTicks(gray, gray);
                double meanGray = Cv2.Mean(gray).Val0;
                int thr = Math.Max(145, (int)(meanGray + 42));
                Cv2.Threshold(gray, mask, thr, 255, ThresholdTypes.Binary);

                for (int r = 0; r < mask.Rows; r++)
                {
                    var runs = CollectBrightRunsOnRow(mask, r);
                    for (int i = 0; i < runs.Count; i++)
                    {
                        for (int j = i + 1; j < runs.Count; j++)
                        {
                            var gap = runs[i];
                            var after = runs[j];
                            // gapW is the distance from the end of the left run (variable gap) to
                            // the start of the later run.
                            int gapW = after.Item1 - gap.Item2;
                            // For fullW=1000 the gap must be 18..220 px; narrower gaps are not
                            // text breaks and wider ones join unrelated runs.
                            if (gapW < 18 || gapW > Math.Max(80, fullW * 0.22)) continue;
                            int totalLen = after.Item2 - gap.Item1;
                            if (totalLen < minLen || totalLen > maxSelf) continue;
                            // Everything except the gap must be at least two minimum runs wide, so
                            // a tiny run on either side cannot form a bar.
                            if (totalLen - gapW < minRunW * 2) continue;

                            ScaleBarStripCandidate cand = BuildStripCandidateFromSpan(mask, y0, r, gap.Item1, after.Item2, roiH, true);
                            // The joined span is kept only if some text candidate is judged
                            // embedded in it.
                            if (!IsScaleTextEmbeddedInAnyCandidateSpan(validateCenters, cand.P0, cand.P1, fullW)) continue;

                            float p0x = Math.Min(cand.P0.X, cand.P1.X), p1x = Math.Max(cand.P0.X, cand.P1.X);
                            if (totalLen > fullW * BottomRegionFraction) continue;
                            // Drops spans from the far left past mid-image when text is reported
                            // on the right and not in the left corner.
                            if (p0x < fullW * 0.06 && p1x > fullW * 0.52
                                && HasRightHalfScaleTextCandidate(validateCenters, fullW)
                                && !HasLeftCornerScaleTextCandidate(validateCenters, fullW))
                            {
                                continue;
                            }

                            double yRel = r / Math.Max(1.0, mask.Rows - 1);
                            // Example: totalLen 300 at yRel 0.3 with caps scores 90+40+24.5+20 =
                            // 174.5. The same span at yRel 0.8 without caps scores 90+40−45 = 85,
                            // and 100 px at yRel 0.9 scores 7, below the 50 cutoff.
                            double score = totalLen * 0.3 + 40;
                            if (yRel < 0.55)
                                score += 35 * (1 - yRel);
                            else
                                score -= (yRel - 0.55) * 180;
                            if (cand.HasEndCaps)
                                score += 20;

                            if (score > bestScore)
                            {
                                bestScore = score;
                                best = cand;
                            }
                        }
                    }
                }
            }

            if (!best.HasValue || bestScore < 50)
            {
                // This method accepts a null trace, unlike the vertical-tick and left-strip
                // methods.
                trace?.AppendLine("  split-global = miss");
                return false;
            }

            ScaleBarStripCandidate chosen = best.Value;
            lengthPx = chosen.LengthPx;
            p0 = chosen.P0;
            p1 = chosen.P1;
            trace?.AppendLine("  split-global = success, span = ["
                + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", "
                + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture)
                + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Adds a non-blank block to the shared trace: the first block is stored trimmed, later
        /// ones follow on a new line, and whitespace-only input is ignored.
        /// </summary>
        internal static void AppendScaleBarTrace(string block)
        {
            if (string.IsNullOrWhiteSpace(block)) return;
            if (string.IsNullOrWhiteSpace(LastScaleBarDebugTrace))
            {
                LastScaleBarDebugTrace = block.Trim();
            }
            else
            {
                LastScaleBarDebugTrace = (LastScaleBarDebugTrace.TrimEnd() + Environment.NewLine + block.Trim()).Trim();
            }
        }

        internal static void ClearScaleBarDebugTrace()
        {
            LastScaleBarDebugTrace = string.Empty;
        }

        /// <summary>
        /// Finds a bar inside columns x0..x1 of the band relative to a text center. It takes a
        /// thresholded span first, then refines it by end caps. With requireCenterNearText alone it
        /// can instead bridge text gaps by morphological closing. It finally applies the right-edge
        /// and centering constraints. Windows narrower than 24 px fail.
        /// </summary>
        private static bool TryRefineScaleBarInLocalWindow(
            Mat bgr, int y0, int roiH, int fullW,
            float textCenterPx,
            int x0, int x1,
            bool requireRightEdgeBeforeText,
            bool requireCenterNearText,
            float localMaxWidthFrac,
            StringBuilder trace, string windowName,
            out double lengthPx, out Point2f p0, out Point2f p1)
        {
            lengthPx = 0; p0 = default; p1 = default;
            int subW = x1 - x0;
            if (subW < 24)
            {
                if (trace != null) trace.AppendLine("  " + windowName + " detail: window too narrow");
                return false;
            }

            // x0 must be non-negative and x1 must lie within the image width for this
            // sub-rectangle to be valid.
            using (Mat roi = new Mat(bgr, new Rect(x0, y0, subW, roiH)))
            using (Mat gray = new Mat())
            using (Mat mask = new Mat())
            using (Mat fixedMask = new Mat())
            {
                Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                ApplyClaheForBottomBarTicks(gray, gray);
                double mean = Cv2.Mean(gray).Val0;
                int thr = Math.Max(145, (int)(mean + 42));
                if (trace != null)
                    trace.AppendLine("  " + windowName + " detail: subW=" + subW.ToString(CultureInfo.InvariantCulture)
                        + ", roiH=" + roiH.ToString(CultureInfo.InvariantCulture)
                        + ", mean=" + mean.ToString("F1", CultureInfo.InvariantCulture)
                        + ", thr=" + thr.ToString(CultureInfo.InvariantCulture)
                        + ", maxWidthFrac=" + localMaxWidthFrac.ToString("F2", CultureInfo.InvariantCulture));
                Cv2.Threshold(gray, mask, thr, 255, ThresholdTypes.Binary);
                if (!TryGetHorizontalSpanFromBinaryMask(mask, x0, y0, fullW, roiH, subW, 0.05f, localMaxWidthFrac,
                        out lengthPx, out p0, out p1))
                {
                    if (trace != null) trace.AppendLine("  " + windowName + " detail: horizontal span miss");
                    return false;
                }
                if (trace != null)
                    trace.AppendLine("  " + windowName + " detail: raw span = ["
                        + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", "
                        + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture)
                        + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));

                // On success, end-cap refinement rewrites p0, p1 and lengthPx in place.
                if (!TryRefineBrightStripScaleBarByEndCaps(mask, y0, ref p0, ref p1, ref lengthPx))
                {
                    if (trace != null) trace.AppendLine("  " + windowName + " detail: end-cap refine miss");
                    // Closing is only attempted when the bar is expected to straddle the text; a
                    // window that must end before the text fails here instead.
                    if (requireCenterNearText && !requireRightEdgeBeforeText)
                    {
                        // 横向闭运算，桥接被文字打断的横线
                        using (Mat bridged = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(Math.Max(21, subW / 7), 1)))
                        {
                            // The kernel is one row tall and max(21, subW/7) wide, for example 42
                            // px for subW=300, so gaps narrower than that on a row are filled.
                            Cv2.MorphologyEx(mask, fixedMask, MorphTypes.Close, bridged);
                        }
                        if (!TryGetHorizontalSpanFromBinaryMask(fixedMask, x0, y0, fullW, roiH, subW, 0.03f, localMaxWidthFrac,
                                out lengthPx, out p0, out p1))
                        {
                            if (trace != null) trace.AppendLine("  " + windowName + " detail: closed-span miss");
                            return false;
                        }
                        // Both helpers adjust the span by ref; their results are not checked.
                        TryMergeHorizontalRunsAcrossTextGap(fixedMask, x0, y0, textCenterPx, ref p0, ref p1, ref lengthPx);
                        ExpandHorizontalSpanAlongRow(fixedMask, x0, y0, ref p0, ref p1, ref lengthPx);
                        double bestRowRunLen;
                        Point2f rowRunP0, rowRunP1;
                        // The longest centered row run replaces the span only if it is longer by
                        // more than max(BlackStdMax, 2.5% of fullW).
                        if (TryFindCenteredLongHorizontalRunByRows(fixedMask, x0, y0, textCenterPx,
                                out bestRowRunLen, out rowRunP0, out rowRunP1)
                            && bestRowRunLen > lengthPx + Math.Max(BlackStdMax, fullW * 0.025))
                        {
                            p0 = rowRunP0;
                            p1 = rowRunP1;
                            lengthPx = bestRowRunLen;
                            if (trace != null)
                                trace.AppendLine("  " + windowName + " detail: row-run span = ["
                                    + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", "
                                    + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture)
                                    + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            if (trace != null) trace.AppendLine("  " + windowName + " detail: row-run miss");
                        }
                        if (trace != null)
                            trace.AppendLine("  " + windowName + " detail: closed-span = ["
                                + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", "
                                + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture)
                                + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    if (trace != null)
                        trace.AppendLine("  " + windowName + " detail: end-cap span = ["
                            + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", "
                            + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture)
                            + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                }

                // Example: fullW=1000 and a text center at 600 give a margin of max(6, 8) = 8, so
                // the right end must be at most 592.
                if (requireRightEdgeBeforeText)
                {
                    float spanMaxX = (float)Math.Max(p0.X, p1.X);
                    float maxAllowX = textCenterPx - Math.Max(6f, fullW * 0.008f);
                    if (spanMaxX > maxAllowX)
                    {
                        if (trace != null) trace.AppendLine("  " + windowName + " detail: rejected by right-edge-before-text");
                        return false;
                    }
                }

                // The span midpoint must be within max(26, 6% of fullW) of the text center, for
                // example 60 px when fullW=1000.
                if (requireCenterNearText)
                {
                    float midX = (float)((p0.X + p1.X) * 0.5);
                    float allow = Math.Max(26f, fullW * 0.06f);
                    if (Math.Abs(midX - textCenterPx) > allow)
                    {
                        if (trace != null) trace.AppendLine("  " + windowName + " detail: rejected by center-near-text, center=" + midX.ToString("F1", CultureInfo.InvariantCulture));
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Stores debug values for later reading; a null mode is stored as an empty string.
        /// </summary>
        private static void SetScaleBarDetectDebug(int verticalTickPeakCount, string mode)
        {
            LastVerticalTickPeakCount = verticalTickPeakCount;
            LastScaleBarDetectMode = mode ?? string.Empty;
        }

        /// <summary>
        /// 专供 SEM 底栏标尺的 CLAHE：网格尺寸随 ROI 短边自适应。
        /// </summary>
        private static void ApplyClaheForBottomBarTicks(Mat gray8uSrc, Mat dst)
        {
            // Does nothing on a null or empty source or a null destination, leaving dst unchanged;
            // callers pass the same Mat to enhance in place.
            if (gray8uSrc == null || gray8uSrc.Empty() || dst == null) return;
            int smax = Math.Max(1, gray8uSrc.Rows);
            int wmax = Math.Max(1, gray8uSrc.Cols);
            // Example: a 60×1000 ROI gives 60/6 = 10, so a 10×10 grid; a 9-row ROI gives 1, raised
            // to the minimum of 2.
            int grid = Math.Max(2, (int)(Math.Min(smax, wmax) / 6.0));
            using (var c = Cv2.CreateCLAHE(1.6, new OpenCvSharp.Size(grid, grid)))
                c.Apply(gray8uSrc, dst);
        }
    }
}
