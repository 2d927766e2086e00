/*
 * Locates a scale bar in the bottom strip of an image with OpenCV and reports its pixel length and
 * two endpoints in full-image coordinates. Each detector is tried on its own. One runs Hough on an
 * edge image to find rows of short vertical ticks, then keeps the longest evenly spaced run of
 * tick centers. One gates and then scans a left-corner mask of greenish pixels for horizontal runs
 * and picks the best-scoring one. Two others threshold colored or bright pixels and pass the mask
 * to a shared span helper. Successful detectors record a tick count and a label through
 * SetScaleBarDetectDebug.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Input;
using Microsoft.Win32;
using Microsoft.Office.Interop.PowerPoint;
using Media = System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using WpfPoint3D = System.Windows.Media.Media3D.Point3D;
using WpfMaterial = System.Windows.Media.Media3D.Material;
using WpfMaterialGroup = System.Windows.Media.Media3D.MaterialGroup;
using WpfModel3DGroup = System.Windows.Media.Media3D.Model3DGroup;
using WpfRotateTransform3D = System.Windows.Media.Media3D.RotateTransform3D;
using WpfAxisAngleRotation3D = System.Windows.Media.Media3D.AxisAngleRotation3D;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCV = OpenCvSharp;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;
using WinMouse = System.Windows.Input.Mouse;

namespace EVNERIA.Services
{
    internal static partial class SemScaleBarOpenCvOcrService
    {
        /// <summary>无白条线、无红绿刻度时：用竖线 Hough 找左右两端刻度（如 1 um | | | |）。</summary>
        private static bool TryHoughVerticalTicksFromEdges(
            OpenCV.Mat edges,
            int roiH,
            int fullW,
            int x0,
            int y0,
            out double lengthPx,
            out OpenCV.Point2f p0,
            out OpenCV.Point2f p1)
        {
            // Outputs are cleared first so every early false return leaves zero length and default
            // points.
            lengthPx = 0;
            p0 = default;
            p1 = default;
            // Tick length limits scale with the strip height, e.g. roiH = 200 gives minLen 4 and
            // maxLen 104, so tall strokes such as letters or borders are dropped later.
            int minLen = Math.Max(2, (int)(roiH * 0.022));
            int maxLen = (int)(roiH * 0.52);
            // Probabilistic Hough with 1 px / 1 degree resolution, 6 votes, minimum length minLen
            // and a gap of up to 10 px, returning segments in edge-image coordinates.
            var segs = OpenCV.Cv2.HoughLinesP(edges, 1, Math.PI / 180.0, 6, minLen, 10);
            if (segs.Length == 0)
                return false;

            var yMids = new List<float>(segs.Length);
            var xMins = new List<float>(segs.Length);
            var xMaxs = new List<float>(segs.Length);
            for (int k = 0; k < segs.Length; k++)
            {
                var s = segs[k];
                int dx = s.P2.X - s.P1.X;
                int dy = s.P2.Y - s.P1.Y;
                double segLen = Math.Sqrt((double)dx * dx + (double)dy * dy);
                // The lower bound lets through segments one pixel shorter than minLen, but never
                // below 2 px.
                if (segLen < Math.Max(2, minLen - 1) || segLen > maxLen)
                    continue;
                if (!IsNearlyVerticalLineSegment(dx, dy, segLen))
                    continue;
                float x1 = s.P1.X, x2 = s.P2.X;
                float xMin = Math.Min(x1, x2), xMax = Math.Max(x1, x2);
                // Even when the angle passes, a segment drifting more than 9 px sideways is not
                // treated as a tick.
                if (xMax - xMin > 9.0f)
                    continue;
                float yMid = (s.P1.Y + s.P2.Y) * 0.5f;
                yMids.Add(yMid);
                xMins.Add(xMin);
                xMaxs.Add(xMax);
            }
            // Fewer than five tick-like segments cannot form a scale, so detection stops here.
            if (yMids.Count < 5)
                return false;

            // Sorting is needed for the median. A copy is sorted so yMids still matches xMins/xMaxs by
            // index, since the helper reads them by index.
            var ySorted = new List<float>(yMids);
            ySorted.Sort();
            // Takes the upper median for even counts, e.g. 6 values gives index 3 of the sorted
            // copy.
            float medianY = ySorted[ySorted.Count / 2];
            // Band half-width is at least 7 px or 20% of the strip, e.g. roiH = 200 gives 40 px
            // around the median row.
            float yBand = Math.Max(7.0f, roiH * 0.20f);
            int cnt = 0;
            float sumY = 0;
            for (int i = 0; i < yMids.Count; i++)
            {
                if (Math.Abs(yMids[i] - medianY) > yBand)
                    continue;
                sumY += yMids[i];
                cnt++;
            }
            if (cnt < 5)
                return false;
            // The mean midpoint of the in-band ticks becomes the shared y of both endpoints, so
            // the reported bar is always horizontal.
            float yLine = (float)(sumY / cnt);

            // The helper applies the same medianY/yBand filter, so it works on the same tick set
            // counted above.
            if (!TryComputeTickSpanExcludingTextGap(
                    xMins, xMaxs, yMids, medianY, yBand,
                    out float minLeft, out float maxRight, out int tickUsed, out int uiTicksSpan))
                return false;

            float span = maxRight - minLeft;
            // Spans shorter than max(16, 2% of image width) are rejected, e.g. fullW = 1280 needs
            // at least 25.6 px.
            if (span < Math.Max(16.0, fullW * 0.02))
                return false;
            // rightStrip is the width from the ROI left edge to the image's right edge. With x0 =
            // 0 and fullW = 1000, a span over 720 px is refused as too wide to be a scale bar.
            int rightStrip = fullW - x0;
            if (rightStrip > 20 && span > 0.72f * rightStrip)
                return false;

            lengthPx = span;
            // Adding x0/y0 turns ROI coordinates back into full-image coordinates.
            p0 = new OpenCV.Point2f(x0 + minLeft, y0 + yLine);
            p1 = new OpenCV.Point2f(x0 + maxRight, y0 + yLine);
            SetScaleBarDetectDebug(uiTicksSpan, "搴曟爮闇嶅か绔栫嚎");
            return true;
        }

        /// <summary>只沿 X 统计刻度，不把横向起止画成一整条线（左刻度只会给出跨度起点）。</summary>
        private static bool TryComputeTickSpanExcludingTextGap(
            IReadOnlyList<float> xMins,
            IReadOnlyList<float> xMaxs,
            IReadOnlyList<float> yMids,
            float medianY,
            float yBand,
            out float minLeft,
            out float maxRight,
            out int usedTickSegmentCount,
            out int uiSpanTickEstimate)
        {
            minLeft = maxRight = 0;
            usedTickSegmentCount = 0;
            uiSpanTickEstimate = 0;

            // centers holds in-band tick centers, and idxMap[k] gives the index of the k-th center
            // in the caller's parallel lists.
            var centers = new List<float>();
            var idxMap = new List<int>();
            for (int i = 0; i < yMids.Count; i++)
            {
                if (Math.Abs(yMids[i] - medianY) > yBand)
                    continue;
                idxMap.Add(i);
                centers.Add((xMins[i] + xMaxs[i]) * 0.5f);
            }

            if (centers.Count < 5)
                return false;

            // ord sorts the centers left to right without moving them, so ctr[j] and
            // idxMap[ord[j]] refer to the same tick.
            int[] ord = new int[centers.Count];
            for (int i = 0; i < ord.Length; i++)
                ord[i] = i;
            Array.Sort(ord, (a, b) => centers[a].CompareTo(centers[b]));

            var ctr = new float[ord.Length];
            for (int j = 0; j < ord.Length; j++)
                ctr[j] = centers[ord[j]];

            // With no evenly spaced run found, every sorted center is used unless the trailing gap
            // check below trims one.
            int runL = 0;
            int runU = ctr.Length - 1;
            if (TryGetLongestEquidistantCenterRun(ctr, out int segFirst, out int segLast))
            {
                runL = segFirst;
                runU = segLast;
            }
            else
            {
                // Fallback trimming: if the last gap is much wider than the typical gap, the
                // rightmost center is treated as a stray. If the median gap is 10 and gaps end 10,
                // 30, then 30 > max(10, 19) and 30 > 11.2, so the last center is dropped.
                if (ctr.Length >= 4)
                {
                    var gaps = new double[ctr.Length - 1];
                    for (int g = 0; g < gaps.Length; g++)
                        gaps[g] = ctr[g + 1] - ctr[g];
                    if (gaps.Length >= 2)
                    {
                        double med = MedianDoubleArraySegment(gaps, 0, Math.Max(1, gaps.Length - 1));
                        // Guards against a near-zero median making the 1.9 × med test meaningless.
                        if (med < 0.1)
                            med = 1.0;
                        double lastGap = gaps[gaps.Length - 1];
                        double prevGap = gaps[gaps.Length - 2];
                        if (lastGap > Math.Max(10.0, 1.9 * med) && lastGap > prevGap * 1.12)
                            runU = ctr.Length - 2;
                    }
                }
            }

            if (runU - runL + 1 < 5)
                return false;

            // The span starts from the first tick of the run and then widens to the outer segment
            // extents, not just the centers.
            int firstIx = idxMap[ord[runL]];
            minLeft = xMins[firstIx];
            maxRight = xMaxs[firstIx];
            for (int j = runL; j <= runU; j++)
            {
                int ix = idxMap[ord[j]];
                if (xMins[ix] < minLeft) minLeft = xMins[ix];
                if (xMaxs[ix] > maxRight) maxRight = xMaxs[ix];
            }

            usedTickSegmentCount = runU - runL + 1;
            float c0 = ctr[runL];
            float c1 = ctr[runU];
            var segWidthsDbg = new float[runU - runL + 1];
            for (int j = runL; j <= runU; j++)
            {
                int ix = idxMap[ord[j]];
                segWidthsDbg[j - runL] = xMaxs[ix] - xMins[ix];
            }

            // Median width of the used segments decides how far the span may reach past the outer
            // tick centers.
            float medSegW = MedianFloatArray(segWidthsDbg);
            if (medSegW < 0.4f)
                medSegW = 0.4f;
            // Example: median width 4 gives capAllow 1, so with c0 = 100 and a leftmost xMin of 97
            // the span starts at 99, which trims slanted or fused end segments.
            float capAllow = Math.Max(0.35f, medSegW * 0.25f);

            minLeft = Math.Max(minLeft, c0 - capAllow);
            maxRight = Math.Min(maxRight, c1 + capAllow);

            // 参与刻度统计的 Hough 段数即 Where-is-my-scale-bar 的 UI 次数（含端帽竖线）
            uiSpanTickEstimate = usedTickSegmentCount;

            // Clipping can collapse the span, so a zero or negative width fails.
            return maxRight > minLeft;
        }

        /// <summary>
        /// Returns the upper median (index Length/2) of a sorted clone, so the caller's array keeps
        /// its order. Null or empty input yields 0.
        /// </summary>
        private static float MedianFloatArray(float[] a)
        {
            if (a == null || a.Length == 0)
                return 0;
            var b = (float[])a.Clone();
            Array.Sort(b);
            return b[b.Length / 2];
        }

        /// <summary>
        /// 在左→右的刻度 X 中心序列里找「间距近似等长」的最长连续段（排除中间的字母间大空隙）。
        /// 支持刻度不齐、共线段碎片等情况。
        /// </summary>
        private static bool TryGetLongestEquidistantCenterRun(float[] sortedCenters, out int firstIndex, out int lastIndex)
        {
            // Needs at least five centers, that is four gaps, for a run of five ticks to be
            // possible.
            firstIndex = lastIndex = 0;
            if (sortedCenters == null || sortedCenters.Length < 5)
                return false;

            var gaps = new double[sortedCenters.Length - 1];
            for (int g = 0; g < gaps.Length; g++)
                gaps[g] = sortedCenters[g + 1] - sortedCenters[g];

            // Gaps under 1 px, such as two fragments of one tick, are left out of the median
            // estimate. The run scan still compares them with gLo like any other gap.
            var pos = new List<double>(gaps.Length);
            for (int g = 0; g < gaps.Length; g++)
                if (gaps[g] >= 1.0)
                    pos.Add(gaps[g]);
            if (pos.Count < 4)
                return false;
            pos.Sort();
            double median = pos[pos.Count / 2];
            if (median < 0.5)
                median = 1.0;

            // A gap counts as regular if it lies within 0.52 to 1.85 times the median, e.g. median
            // 20 accepts 10.4 to 37.
            double gLo = 0.52 * median;
            double gHi = 1.85 * median;
            // Marks the point 55% of the way across the centers, e.g. centers from 100 to 500 give
            // 320. A run must end at or beyond it to pass the right-biased pass.
            double roiRightBiasThreshold = sortedCenters[0] + (sortedCenters[sortedCenters.Length - 1] - sortedCenters[0]) * 0.55;
            int bestStart = -1, bestEnd = -1, bestCount = 0;
            double bestRight = double.MinValue;

            // Scans maximal stretches of consecutive in-band gaps. A stretch from gap g to gap r
            // covers centers g through r+1, which is r−g+2 centers.
            bool TryAcceptRun(bool requireRightBias)
            {
                bool acceptedAny = false;
                int g = 0;
                while (g < gaps.Length)
                {
                    if (gaps[g] < gLo || gaps[g] > gHi)
                    {
                        g++;
                        continue;
                    }

                    int r = g;
                    while (r + 1 < gaps.Length && gaps[r + 1] >= gLo && gaps[r + 1] <= gHi)
                        r++;

                    int nCenters = r - g + 2;
                    float runMaxX = sortedCenters[r + 1];
                    float runMinX = sortedCenters[g];
                    double runWidth = Math.Max(1.0, runMaxX - runMinX);
                    bool isRightSideRun = runMaxX >= roiRightBiasThreshold;

                    // Ranking: more centers wins; on a tie the run ending further right wins; if
                    // the right ends are within 0.5 px, the narrower run wins.
                    if (nCenters >= 5 && (!requireRightBias || isRightSideRun))
                    {
                        bool better = false;
                        if (nCenters > bestCount)
                        {
                            better = true;
                        }
                        else if (nCenters == bestCount && runMaxX > bestRight)
                        {
                            better = true;
                        }
                        else if (nCenters == bestCount &&
                                 Math.Abs(runMaxX - bestRight) < 0.5 &&
                                 bestStart >= 0 &&
                                 bestEnd >= 0)
                        {
                            double bestWidth = Math.Max(1.0, sortedCenters[bestEnd + 1] - sortedCenters[bestStart]);
                            if (runWidth < bestWidth)
                                better = true;
                        }

                        if (better)
                        {
                            bestStart = g;
                            bestEnd = r;
                            bestCount = nCenters;
                            bestRight = runMaxX;
                        }
                        // Set for any qualifying run, even one that does not beat the best, so a
                        // successful right-biased pass stops the unbiased pass from running.
                        acceptedAny = true;
                    }

                    g = r + 1;
                }

                return acceptedAny;
            }

            // Runs reaching the right part are tried first. Only when none has five centers is
            // every run considered, and the best-* state is still unset at that point.
            if (!TryAcceptRun(requireRightBias: true))
                TryAcceptRun(requireRightBias: false);

            if (bestStart < 0 || bestCount < 5)
                return false;

            firstIndex = bestStart;
            // bestEnd is a gap index, so the last center of the run is bestEnd + 1.
            lastIndex = bestEnd + 1;
            return true;
        }

        /// <summary>
        /// Same upper-median rule as MedianFloatArray, working on a list copy so the input array is
        /// not reordered.
        /// </summary>
        private static double MedianDoubleArray(double[] a)
        {
            if (a == null || a.Length == 0)
                return 0;
            var list = new List<double>(a);
            list.Sort();
            return list[list.Count / 2];
        }

        private static bool IsNearlyVerticalLineSegment(double dx, double dy, double segLen)
        {
            // Segments shorter than 1 px have no usable direction and are refused.
            if (segLen < 1.0)
                return false;
            double adx = Math.Abs(dx);
            if (adx < 0.1)
                return true;
            // Angle from vertical is asin(|dx| / length). dx = 3 with length 10 gives about 17.5°
            // and is accepted, while dx = 4 gives about 23.6° and is rejected.
            double ang = Math.Asin(adx / segLen) * 180.0 / Math.PI;
            return ang < 22.0;
        }
        private static void GetBottomStripForInstrumentGreen(OpenCV.Mat bgr, out int y0, out int stripH)
        {
            y0 = 0;
            stripH = 0;
            if (bgr == null || bgr.Empty())
                return;

            int H = bgr.Height;
            // The strip is at least 10 px and at least 16% of the height, or
            // ScaleTextStripHeightFraction of it if that is larger.
            int H1 = Math.Max(10, (int)(H * Math.Max(0.16, ScaleTextStripHeightFraction)));
            int yDefault = Math.Max(0, H - H1);
            // An info strip found by TryGetPreferredBottomInfoStrip is only used if it is at least
            // 4 px tall, and its start is never placed below the default start.
            if (TryGetPreferredBottomInfoStrip(bgr, out int preferredY0, out int preferredH) && preferredH >= 4)
            {
                y0 = Math.Min(preferredY0, yDefault);
                stripH = H - y0;
            }
            else if (TryGetPreferredBottomLightInfoStrip(bgr, out int lightY0, out int lightH) && lightH >= 4)
            {
                y0 = lightY0;
                stripH = lightH;
            }
            else
            {
                y0 = yDefault;
                stripH = H1;
            }
            // The strip is always anchored at the image bottom and never shorter than H1. For
            // example, H = 1000 with fraction 0.16 gives H1 = 160, so a 60 px light strip at 900
            // becomes y0 = 840 with height 160.
            stripH = Math.Max(stripH, H1);
            y0 = Math.Max(0, H - stripH);
        }

        /// <summary>
        /// 仅当底栏串联左侧绿色比例尺时再进红框左侧小图层，避免在地图层起一堆无关线。
        /// </summary>
        private static bool ShouldTryInstrumentGreenScaleBarPath(
            OpenCV.Mat bgr,
            int y0,
            int roiH,
            int fullW,
            float textCenterPx)
        {
            // Strips under 4 px or images under 40 px wide are never considered.
            if (bgr == null || bgr.Empty() || roiH < 4 || fullW < 40)
                return false;
            // The cheap pixel count runs first, and a clear absence of green pixels rules the
            // green path out before the costlier checks.
            if (!HasInstrumentGreenPixelsInBottomLeftStrip(bgr, y0, roiH, fullW))
                return false;
            // Accepts the green path when the given strip sits inside the light info strip,
            // allowing 2 px of slack at each edge.
            if (TryGetPreferredBottomLightInfoStrip(bgr, out int ly0, out int lH) && lH >= 4
                && y0 >= ly0 - 2 && y0 + roiH <= ly0 + lH + 2)
            {
                return true;
            }
            // A scale label found in the left 24% of the width is enough. A negative textCenterPx
            // means no label was found and skips this test.
            if (textCenterPx >= 0f && textCenterPx <= fullW * 0.24f)
                return true;
            return HasInstrumentGreenScaleBarRowInLeftCorner(bgr, y0, roiH, fullW);
        }

        private static int CountInstrumentGreenPixelsInBottomLeftStrip(OpenCV.Mat bgr, int y0, int roiH, int fullW)
        {
            if (bgr == null || bgr.Empty() || roiH < 4 || fullW < 40)
                return 0;
            // Only the left part of the strip is examined, at least 48 px or 48% of the width.
            int wFan = Math.Max(48, (int)(fullW * 0.48));
            using (var roi = new OpenCV.Mat(bgr, new OpenCV.Rect(0, y0, wFan, roiH)))
            using (var mask = new OpenCV.Mat())
            {
                FillInstrumentGreenHsvMask(roi, mask);
                return OpenCV.Cv2.CountNonZero(mask);
            }
        }

        private static bool HasInstrumentGreenPixelsInBottomLeftStrip(OpenCV.Mat bgr, int y0, int roiH, int fullW)
        {
            int wFan = Math.Max(48, (int)(fullW * 0.48));
            int nz = CountInstrumentGreenPixelsInBottomLeftStrip(bgr, y0, roiH, fullW);
            // The green pixel count must reach max(8, wFan/22), e.g. fullW = 1000 gives wFan 480
            // and a threshold of 21 pixels.
            int minNz = Math.Max(8, wFan / 22);
            return nz >= minNz;
        }

        private static bool HasInstrumentGreenScaleBarRowInLeftCorner(OpenCV.Mat bgr, int y0, int roiH, int fullW)
        {
            if (bgr == null || bgr.Empty() || roiH < 4 || fullW < 40)
                return false;
            int wFan = Math.Max(48, (int)(fullW * 0.48));
            // Runs must be at least max(12 px, 2.2% of width) and at most 24% of width to count as
            // a bar row.
            double lenMinFan = Math.Max(12.0, fullW * 0.022);
            double capAllowPx = fullW * 0.24;
            using (var roi = new OpenCV.Mat(bgr, new OpenCV.Rect(0, y0, wFan, roiH)))
            using (var mask = new OpenCV.Mat())
            {
                FillInstrumentGreenHsvMask(roi, mask);
                // The top 22% of the strip is skipped, and rows are scanned downward from there.
                int yRowStart = Math.Max(0, (int)(roiH * 0.22));
                for (int y = yRowStart; y < mask.Rows; y++)
                {
                    var spans = CollectBrightRunsOnRow(mask, y);
                    foreach (var sp in spans)
                    {
                        int segLen = sp.Item2 - sp.Item1;
                        if (segLen < lenMinFan)
                            continue;
                        if (segLen > capAllowPx)
                            continue;
                        var cand = BuildStripCandidateFromSpan(mask, y0, y, sp.Item1, sp.Item2, roiH, false);
                        // Only candidates with detected end caps confirm a bar row. The first such
                        // run starting in the left 28% answers true.
                        if (!cand.HasEndCaps)
                            continue;
                        float roiMinX = Math.Min(cand.P0.X, cand.P1.X);
                        if (roiMinX > fullW * 0.28)
                            continue;
                        return true;
                    }
                }
            }
            return false;
        }
        private static bool TryDetectInstrumentGreenScaleBarInLeftStrip(
            OpenCV.Mat bgr,
            int y0,
            int roiH,
            int fullW,
            float textCenterPx,
            StringBuilder trace,
            string tracePrefix,
            out double lengthPx,
            out OpenCV.Point2f p0,
            out OpenCV.Point2f p1)
        {
            lengthPx = 0;
            p0 = default;
            p1 = default;
            if (bgr == null || bgr.Empty() || roiH < 4 || fullW < 40)
                return false;

            int wFan = Math.Max(48, (int)(fullW * 0.48));
            double lenMin = Math.Max(12.0, fullW * 0.022);
            // 绿色比例尺在左角：两「比例尺」字之间极少超过 ~18% 画宽；用 26% 防误吞大片
            double lenMax = fullW * 0.26;
            // Runs shorter than max(4, fullW/55) px are skipped before the costlier candidate
            // build.
            int minColParTol = Math.Max(4, fullW / 55);
            double bestScore = double.NegativeInfinity;
            SemScaleBarOpenCvOcrService.ScaleBarStripCandidate best = default;
            bool has = false;

            using (var roi = new OpenCV.Mat(bgr, new OpenCV.Rect(0, y0, wFan, roiH)))
            using (var mask = new OpenCV.Mat())
            using (var mask2 = new OpenCV.Mat())
            using (var kdil = OpenCV.Cv2.GetStructuringElement(OpenCV.MorphShapes.Rect, new OpenCV.Size(1, 3), new OpenCV.Point(-1, -1)))
            {
                FillInstrumentGreenHsvMask(roi, mask);
                // A 1×3 vertical dilation joins rows split by one pixel so runs are found on the
                // dilated mask. Candidates are still built from the undilated mask.
                OpenCV.Cv2.Dilate(mask, mask2, kdil, null, iterations: 1, borderType: OpenCV.BorderTypes.Constant);
                // Strips under 10 px are scanned from the top row, taller ones from 12% down.
                int yBegin = roiH < 10 ? 0 : Math.Max(0, (int)(roiH * 0.12));
                for (int y = yBegin; y < mask2.Rows; y++)
                {
                    var spans = CollectBrightRunsOnRow(mask2, y);
                    foreach (var sp in spans)
                    {
                        int segLen = sp.Item2 - sp.Item1;
                        if (segLen < minColParTol)
                            continue;

                        var cand = BuildStripCandidateFromSpan(mask, y0, y, sp.Item1, sp.Item2, roiH, false);
                        if (cand.LengthPx < lenMin || cand.LengthPx > lenMax)
                            continue;

                        float roiMinX = Math.Min(cand.P0.X, cand.P1.X);
                        float roiMaxX = Math.Max(cand.P0.X, cand.P1.X);
                        double roiMidX = (roiMinX + roiMaxX) * 0.5;
                        // The bar must start within the left 34% of the width, because the green
                        // bar is expected in the left corner.
                        if (roiMinX > fullW * 0.34)
                            continue;

                        double yn = y / Math.Max(1.0, mask2.Rows - 1.0);
                        // Score adds 0.3 per px of length, a base of 48, a bonus of BlackStdMax
                        // with end caps or 4 without, and up to 26 × (yn − 0.35) for rows in the
                        // lower part. Example without caps: length 100, yn 0.5, label inside the
                        // span gives 30 + 52 + 3.9 + 48 = 133.9.
                        double score = cand.LengthPx * 0.3;
                        // 端帽不可见时仍要从最亮行+水平段拿到候选，不能一律判作废
                        score += 48.0 + (cand.HasEndCaps ? BlackStdMax : 4.0);
                        if (yn > 0.35)
                            score += 26.0 * (yn - 0.35);
                        // If a label position is known, a span covering it (± max(16, 2.5% of
                        // width)) earns +48. Otherwise 0.15 is lost per px between span middle and
                        // label.
                        if (textCenterPx >= 0)
                        {
                            float xtol = Math.Max(16f, fullW * 0.025f);
                            if (textCenterPx >= roiMinX - xtol && textCenterPx <= roiMaxX + xtol)
                                score += 48.0;
                            else
                                score -= Math.Abs(roiMidX - textCenterPx) * 0.15;
                        }
                        else
                            score -= roiMinX * 0.04;

                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = cand;
                            has = true;
                        }
                    }
                }
            }

            // The best score must reach 36. For example, a 40 px capless span at roiMinX 200 with
            // no label and yn at most 0.35 scores 12 + 52 − 8 = 56 and passes.
            if (!has || bestScore < 12.0 * 3)
            {
                // Trace lines are written only when a trace builder is supplied.
                trace?.AppendLine(tracePrefix + " = miss");
                return false;
            }
            lengthPx = best.LengthPx;
            p0 = best.P0;
            p1 = best.P1;
            trace?.AppendLine(tracePrefix + " = success, span = ["
                                 + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", "
                                 + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + "], len = "
                                 + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
            return true;
        }

        private static void FillInstrumentGreenHsvMask(OpenCV.Mat bgrRoi, OpenCV.Mat maskOut)
        {
            using (var hsv = new OpenCV.Mat())
            using (var hsvMask = new OpenCV.Mat())
            using (var rgMask = new OpenCV.Mat())
            using (var rgDiff = new OpenCV.Mat())
            using (var gbDiff = new OpenCV.Mat())
            using (var rgBin = new OpenCV.Mat())
            using (var gbBin = new OpenCV.Mat())
            using (var gBin = new OpenCV.Mat())
            {
                OpenCV.Cv2.CvtColor(bgrRoi, hsv, OpenCV.ColorConversionCodes.BGR2HSV);
                // First test: a hue/saturation/value band from (22, 16, 20) to (102, 255, 255).
                OpenCV.Cv2.InRange(hsv, new OpenCV.Scalar(22, 16, 20), new OpenCV.Scalar(102, 255, 255), hsvMask);

                // Second test: green must beat red and blue by more than 16 and exceed 52,
                // catching greens the HSV band misses.
                var ch = OpenCV.Cv2.Split(bgrRoi);
                try
                {
                    using (var b = ch[0])
                    using (var g = ch[1])
                    using (var r = ch[2])
                    {
                        OpenCV.Cv2.Subtract(g, r, rgDiff);
                        OpenCV.Cv2.Subtract(g, b, gbDiff);
                        OpenCV.Cv2.Threshold(rgDiff, rgBin, 16, 255, OpenCV.ThresholdTypes.Binary);
                        OpenCV.Cv2.Threshold(gbDiff, gbBin, 16, 255, OpenCV.ThresholdTypes.Binary);
                        OpenCV.Cv2.Threshold(g, gBin, 52, 255, OpenCV.ThresholdTypes.Binary);
                        OpenCV.Cv2.BitwiseAnd(rgBin, gbBin, rgMask);
                        OpenCV.Cv2.BitwiseAnd(rgMask, gBin, rgMask);
                    }
                }
                finally
                {
                    // The split channel mats are disposed in finally so they are released even if
                    // a threshold step throws.
                    foreach (var m in ch)
                        m.Dispose();
                }

                // The result is the union of both tests. maskOut must be a caller-owned Mat and
                // receives the size of bgrRoi.
                OpenCV.Cv2.BitwiseOr(hsvMask, rgMask, maskOut);
            }
        }

        private static bool TryDetectColoredHorizontalScaleBar(OpenCV.Mat bgr, int y0, int fullW, int roiH, out double lengthPx, out OpenCV.Point2f p0, out OpenCV.Point2f p1)
        {
            lengthPx = 0;
            p0 = default;
            p1 = default;
            if (bgr == null || bgr.Empty() || roiH < 4 || fullW < 40)
                return false;

            // The left 12% of the width is skipped, and strips narrower than 28 px are refused.
            int x0 = (int)(fullW * 0.12);
            int w0 = fullW - x0;
            if (w0 < 28)
                return false;

            using (var strip = new OpenCV.Mat(bgr, new OpenCV.Rect(x0, y0, w0, roiH)))
            using (var hsv = new OpenCV.Mat())
            using (var mask = new OpenCV.Mat())
            using (var mask2 = new OpenCV.Mat())
            using (var red0 = new OpenCV.Mat())
            using (var red1 = new OpenCV.Mat())
            using (var orMat = new OpenCV.Mat())
            using (var k = OpenCV.Cv2.GetStructuringElement(OpenCV.MorphShapes.Rect, new OpenCV.Size(Math.Max(15, w0 / 18), 3)))
            {
                OpenCV.Cv2.CvtColor(strip, hsv, OpenCV.ColorConversionCodes.BGR2HSV);

                // 黄绿 / 橙黄 / 青蓝（仅色相环，不限制偏暗）
                OpenCV.Cv2.InRange(hsv, new OpenCV.Scalar(28, 45, 35), new OpenCV.Scalar(95, 255, 255), red0);   // 黄绿
                OpenCV.Cv2.InRange(hsv, new OpenCV.Scalar(12, 45, 45), new OpenCV.Scalar(32, 255, 255), red1);   // 橙/金黄
                OpenCV.Cv2.InRange(hsv, new OpenCV.Scalar(78, 35, 35), new OpenCV.Scalar(105, 255, 255), orMat);  // 青蓝

                OpenCV.Cv2.BitwiseOr(red0, red1, mask);
                OpenCV.Cv2.BitwiseOr(mask, orMat, mask);
                // Too few colored pixels, under max(20, w0/6), means no bar is present.
                if (OpenCV.Cv2.CountNonZero(mask) < Math.Max(20, w0 / 6))
                    return false;

                // Two closing passes with a wide flat kernel (at least 15 px by 3 px) join broken
                // pieces of a bar into one horizontal blob.
                OpenCV.Cv2.MorphologyEx(mask, mask2, OpenCV.MorphTypes.Close, k, iterations: 2);
                // The span helper receives the ROI offset and the fractions 0.06 and 0.72 of w0 as
                // its length bounds.
                if (!TryGetHorizontalSpanFromBinaryMask(mask2, x0, y0, fullW, roiH, w0, 0.06f, 0.72f, out lengthPx, out p0, out p1))
                    return false;
                SetScaleBarDetectDebug(0, "bottom-bar colored scale bar");
                // The final minimum is max(8, 1.4% of width), e.g. 14 px at fullW = 1000. The
                // debug label is set before this check, so it can be recorded even when false is
                // returned.
                return lengthPx >= Math.Max(8.0, fullW * 0.014);
            }
        }

        /// <summary>
        /// 底栏带内明亮灰白细长段（数值刻度线等），与灰背景分离；须电镜底栏带用。
        /// </summary>
        private static bool TryDetectBrightHorizontalScaleSegment(
            OpenCV.Mat bgr,
            int y0,
            int fullW,
            int roiH,
            out double lengthPx,
            out OpenCV.Point2f p0,
            out OpenCV.Point2f p1)
        {
            lengthPx = 0;
            p0 = default;
            p1 = default;
            if (bgr == null || bgr.Empty() || roiH < 4 || fullW < 40)
                return false;

            // The bright-segment search uses the full image width starting at x = 0.
            int x0 = 0;
            int w0 = fullW - x0;
            if (w0 < 28)
                return false;

            using (var strip = new OpenCV.Mat(bgr, new OpenCV.Rect(x0, y0, w0, roiH)))
            using (var gray = new OpenCV.Mat())
            using (var bin = new OpenCV.Mat())
            using (var mask2 = new OpenCV.Mat())
            using (var k = OpenCV.Cv2.GetStructuringElement(OpenCV.MorphShapes.Rect, new OpenCV.Size(Math.Max(17, w0 / 16), 2)))
            {
                OpenCV.Cv2.CvtColor(strip, gray, OpenCV.ColorConversionCodes.BGR2GRAY);
                // CLAHE runs in place on gray before the mean is taken, so the threshold follows
                // the enhanced image.
                ApplyClaheForBottomBarTicks(gray, gray);
                var mean = OpenCV.Cv2.Mean(gray);
                // Threshold is mean + 42 but never below 145, e.g. mean 80 gives 145 and mean 120
                // gives 162.
                int th = (int)(mean.Val0 + 42.0);
                th = Math.Max(145, th);
                OpenCV.Cv2.Threshold(gray, bin, th, 255, OpenCV.ThresholdTypes.Binary);
                // Opening with a kernel of at least 17 px by 2 px keeps only horizontal strokes at
                // least that long, removing text and noise.
                OpenCV.Cv2.MorphologyEx(bin, mask2, OpenCV.MorphTypes.Open, k, iterations: 1);
                if (!TryGetHorizontalSpanFromBinaryMask(mask2, x0, y0, fullW, roiH, w0, 0.05f, 0.78f, out lengthPx, out p0, out p1))
                    return false;
                // End-cap refinement reads the unopened binary image, since opening may have
                // erased thin vertical caps. It can adjust p0, p1 and lengthPx.
                if (!TryRefineBrightStripScaleBarByEndCaps(bin, y0, ref p0, ref p1, ref lengthPx))
                    return false;
                // A candidate is kept only if scale text appears near its x range in the full
                // image.
                if (!LooksLikeScaleTextNearCandidateSpan(
                        bgr,
                        Math.Min(p0.X, p1.X),
                        Math.Max(p0.X, p1.X),
                        fullW))
                    return false;
                SetScaleBarDetectDebug(0, "搴曟爮浜\uE1BDí鏉℃瘮渚嬪昂");
                return lengthPx >= Math.Max(8.0, fullW * 0.014);
            }
        }
    }
}
