/*
 * Locates a horizontal scale bar in the bottom strip of a BGR image and returns its two end points
 * and pixel length in full-image coordinates. One route thresholds dark pixels in a bright strip,
 * closes small gaps, takes the widest column-projection span, snaps both ends to vertical end caps
 * and then requires OCR scale text near that span. Another route runs Canny and probabilistic
 * Hough on the strip and scores near-horizontal segments by length, vertical position and distance
 * from a text center found with Tesseract first and WinRT OCR as a fallback. The mask helpers take
 * strip-local rows and columns, and their xOffset and yOffset arguments shift results back to the
 * image. The Tesseract lookup writes a temporary PNG, saves and later restores TESSDATA_PREFIX
 * around the engine, and deletes the file afterwards.
 */
using System;

namespace EVNERIA.Services
{
    internal static partial class SemScaleBarOpenCvOcrService
    {
        /// <summary>
        /// The strip is rows y0 to y0+roiH across the full width fullW, so that rectangle must lie
        /// inside bgr. True is returned only when the projection span, both end caps and the OCR
        /// proximity test all succeed and the refined length reaches the minimum.
        /// </summary>
        private static bool TryDetectDarkHorizontalScaleSegmentInBrightStrip(
            OpenCvSharp.Mat bgr,
            int y0,
            int fullW,
            int roiH,
            out double lengthPx,
            out OpenCvSharp.Point2f p0,
            out OpenCvSharp.Point2f p1)
        {
            lengthPx = 0;
            p0 = new OpenCvSharp.Point2f();
            p1 = new OpenCvSharp.Point2f();
            if (bgr == null || bgr.Empty() || roiH < 4 || fullW < 40)
                return false;

            int subW = fullW;
            if (subW < 28)
                return false;

            using (var sub = new OpenCvSharp.Mat(bgr, new OpenCvSharp.Rect(0, y0, subW, roiH)))
            using (var gray = new OpenCvSharp.Mat())
            using (var bin = new OpenCvSharp.Mat())
            using (var morph = new OpenCvSharp.Mat())
            using (var kernel = OpenCvSharp.Cv2.GetStructuringElement(
                OpenCvSharp.MorphShapes.Rect,
                new OpenCvSharp.Size(Math.Max(13, subW / 14), 2)))
            {
                OpenCvSharp.Cv2.CvtColor(sub, gray, OpenCvSharp.ColorConversionCodes.BGR2GRAY);
                OpenCvSharp.Cv2.GaussianBlur(gray, gray, new OpenCvSharp.Size(3, 3), 0);
                double mean = OpenCvSharp.Cv2.Mean(gray).Val0;
                // The cutoff is the strip's mean gray minus BlackStdMax, clamped to 105..215.
                // BinaryInv then marks pixels at or below the cutoff as 255, so the dark bar
                // becomes the foreground.
                int thr = (int)Math.Min(215, Math.Max(105, mean - BlackStdMax));
                OpenCvSharp.Cv2.Threshold(gray, bin, thr, 255, OpenCvSharp.ThresholdTypes.BinaryInv);
                OpenCvSharp.Cv2.MorphologyEx(
                    bin,
                    morph,
                    OpenCvSharp.MorphTypes.Close,
                    kernel);

                // xOffset is 0 because the strip starts at column 0. A column qualifies when its
                // dark count is at least 3% of the tallest column, and the span is rejected when
                // it is wider than 18% of the strip, for example more than 180 px on a 1000 px
                // strip.
                if (!TryGetHorizontalSpanFromBinaryMask(
                        morph,
                        0,
                        y0,
                        fullW,
                        roiH,
                        subW,
                        minPeakFrac: 0.03f,
                        maxWidthFrac: 0.18f,
                        out lengthPx,
                        out p0,
                        out p1))
                    return false;

                // The projection span only gives a rough extent. Both ends are replaced by
                // vertical tick columns, and the candidate fails if either tick is missing.
                if (!TryRefineBrightStripScaleBarByEndCaps(morph, y0, ref p0, ref p1, ref lengthPx))
                    return false;

                // Bright strips may contain dark lines that are not the scale bar. Accept this source only when
                // the OCR text sits beside the candidate scale bar.
                if (!LooksLikeScaleTextNearCandidateSpan(bgr, (float)Math.Min(p0.X, p1.X), (float)Math.Max(p0.X, p1.X), fullW))
                    return false;

                // The debug label is set before the length test, so it is recorded even when the
                // final check rejects the span.
                SetScaleBarDetectDebug(0, "bright-strip dark scale bar");
                // The minimum length is max(8, 1% of width). A 2000 px image needs at least 20 px,
                // and narrow images fall back to 8 px.
                double minLen = Math.Max(8.0, fullW * 0.01);
                return lengthPx >= minLen;
            }
        }

        /// <summary>
        /// p0 and p1 arrive in image coordinates. x is used unchanged because the mask starts at
        /// column 0, while y is moved into mask rows by subtracting yOffset and clamped to the
        /// mask.
        /// </summary>
        private static bool TryRefineBrightStripScaleBarByEndCaps(
            OpenCvSharp.Mat mask,
            int yOffset,
            ref OpenCvSharp.Point2f p0,
            ref OpenCvSharp.Point2f p1,
            ref double lengthPx)
        {
            if (mask == null || mask.Empty())
                return false;

            int yLine = (int)Math.Round((p0.Y + p1.Y) * 0.5 - yOffset);
            yLine = Math.Max(0, Math.Min(mask.Rows - 1, yLine));

            int xLeftGuess = (int)Math.Round(Math.Min(p0.X, p1.X));
            int xRightGuess = (int)Math.Round(Math.Max(p0.X, p1.X));

            // The left end takes the outermost (leftmost) of equally supported columns and the
            // right end takes the rightmost, each within ±10 px of the rough end.
            bool leftOk = TryFindVerticalEndCap(mask, xLeftGuess, yLine, searchRight: true, out float capX0);
            bool rightOk = TryFindVerticalEndCap(mask, xRightGuess, yLine, searchRight: false, out float capX1);
            // The caps must be at least 8 px apart. Otherwise the refinement fails and the rough
            // span is discarded.
            if (!leftOk || !rightOk || capX1 - capX0 < 8f)
                return false;

            // Both ends are written on the same row, so the refined bar is exactly horizontal and
            // its length is the x difference.
            float yPx = yLine + yOffset;
            p0 = new OpenCvSharp.Point2f(capX0, yPx);
            p1 = new OpenCvSharp.Point2f(capX1, yPx);
            lengthPx = capX1 - capX0;
            return true;
        }

        private static bool TryFindVerticalEndCap(
            OpenCvSharp.Mat mask,
            int xGuess,
            int yLine,
            bool searchRight,
            out float capX)
        {
            capX = 0f;
            if (mask == null || mask.Empty())
                return false;

            // Only columns within 10 px of the guess are scanned, clipped to the mask edges, so at
            // most 21 columns are tested.
            int xMin = Math.Max(0, xGuess - 10);
            int xMax = Math.Min(mask.Cols - 1, xGuess + 10);
            int best = 0;
            int bestX = -1;
            for (int x = xMin; x <= xMax; x++)
            {
                int support = CountVerticalDarkSupport(mask, x, yLine);
                // A column needs at least max(3, 16% of the mask's rows) of contiguous vertical
                // support. For example, a 50-row strip requires 8 rows.
                if (support < Math.Max(3, (int)(mask.Rows * 0.16)))
                    continue;
                if (support > best)
                {
                    best = support;
                    bestX = x;
                }
                else if (support == best && bestX >= 0)
                {
                    if (searchRight)
                    {
                        if (x < bestX)
                            bestX = x;
                    }
                    else if (x > bestX)
                    {
                        bestX = x;
                    }
                }
            }

            if (bestX < 0)
                return false;

            capX = bestX;
            return true;
        }

        private static bool LooksLikeScaleTextNearCandidateSpan(
            OpenCvSharp.Mat bgr,
            float tickLeftPx,
            float tickRightPx,
            int imageWidth)
        {
            // The candidate must start at a non-negative x and be wider than 4 px before any OCR
            // runs.
            if (bgr == null || bgr.Empty() || tickLeftPx < 0 || tickRightPx <= tickLeftPx + 4 || imageWidth < 8)
                return false;

            string combined;
            float textCenterPx;
            string bestToken;

            // The full bottom region is read first. The narrower strip is read only if that
            // returns nothing.
            combined = SemWinRtOcrService.TryOcrBottomBarRegion(
                bgr,
                BottomRegionFraction,
                out bestToken,
                0d);

            if (string.IsNullOrWhiteSpace(combined))
            {
                combined = SemWinRtOcrService.TryOcrBottomBarRegion(
                    bgr,
                    ScaleTextStripHeightFraction,
                    out bestToken,
                    0d);
            }

            // When neither OCR pass returns text the candidate is kept. A missing OCR reading does
            // not veto the geometric detection, but text whose scale value cannot be extracted
            // does reject it.
            if (string.IsNullOrWhiteSpace(combined))
                return true;

            double ocrNm;
            if (!SemOcrScaleTextExtractor.TryExtractBestScaleNanometers(combined, out ocrNm, out bestToken, out textCenterPx, tickLeftPx, tickRightPx, imageWidth))
                return false;

            return IsScaleTextCenterCompatibleWithSpan(textCenterPx, tickLeftPx, tickRightPx, imageWidth);
        }

        private static bool IsScaleTextCenterCompatibleWithSpan(float textCenterPx, float tickLeftPx, float tickRightPx, int imageWidth)
        {
            // A negative text center or an invalid span counts as compatible, so an unknown text
            // position never rejects a bar here.
            if (textCenterPx < 0 || tickLeftPx < 0 || tickRightPx <= tickLeftPx)
                return true;

            float tickSpan = tickRightPx - tickLeftPx;
            // The allowed offset is max(20, 0.9 × span, 8% of image width). For example, a 100 px
            // span in a 1000 px image gives max(20, 90, 80) = 90, so the text center must lie
            // between left−90 and right+90.
            float maxOffset = Math.Max(20f, Math.Max(tickSpan * 0.9f, imageWidth * 0.08f));
            return textCenterPx >= tickLeftPx - maxOffset && textCenterPx <= tickRightPx + maxOffset;
        }

        private static int CountVerticalDarkSupport(OpenCvSharp.Mat mask, int xCenter, int yLine)
        {
            if (mask == null || mask.Empty())
                return 0;

            int up = 0;
            // The scan walks upward from yLine through a 3-column band around xCenter. Empty rows
            // before the first hit are skipped, and counting stops at the first empty row after a
            // hit, so only one contiguous dark run is measured.
            for (int y = yLine; y >= 0; y--)
            {
                bool hit = false;
                for (int dx = -1; dx <= 1; dx++)
                {
                    int x = xCenter + dx;
                    if (x < 0 || x >= mask.Cols)
                        continue;
                    if (mask.Get<byte>(y, x) > 0)
                    {
                        hit = true;
                        break;
                    }
                }

                if (hit)
                    up++;
                else if (up > 0)
                    break;
            }

            int down = 0;
            // The downward scan starts one row below yLine. For example, a tick dark in rows
            // 10..30 with yLine 20 gives up = 11 (rows 20..10) and down = 10 (rows 21..30), 21 in
            // total.
            for (int y = Math.Min(mask.Rows - 1, yLine + 1); y < mask.Rows; y++)
            {
                bool hit = false;
                for (int dx = -1; dx <= 1; dx++)
                {
                    int x = xCenter + dx;
                    if (x < 0 || x >= mask.Cols)
                        continue;
                    if (mask.Get<byte>(y, x) > 0)
                    {
                        hit = true;
                        break;
                    }
                }

                if (hit)
                    down++;
                else if (down > 0)
                    break;
            }

            return up + down;
        }

        /// <summary>
        /// The current end points are grown outward along their shared row in mask coordinates,
        /// using a ±1 row band and tolerating short gaps. The result is written back in image
        /// coordinates. The inputs are left untouched when the mask is empty or the local span
        /// collapses.
        /// </summary>
        private static void ExpandHorizontalSpanAlongRow(
            OpenCvSharp.Mat mask,
            int xOffset,
            int yOffset,
            ref OpenCvSharp.Point2f p0,
            ref OpenCvSharp.Point2f p1,
            ref double lengthPx)
        {
            if (mask == null || mask.Empty())
                return;

            int yLine = (int)Math.Round((p0.Y + p1.Y) * 0.5 - yOffset);
            yLine = Math.Max(0, Math.Min(mask.Rows - 1, yLine));

            int xStart = Math.Max(0, (int)Math.Round(Math.Min(p0.X, p1.X)) - xOffset);
            int xEnd = Math.Min(mask.Cols - 1, (int)Math.Round(Math.Max(p0.X, p1.X)) - xOffset);
            if (xEnd <= xStart)
                return;

            int left = ExpandRowDirection(mask, yLine, xStart, step: -1);
            int right = ExpandRowDirection(mask, yLine, xEnd, step: 1);
            if (right <= left)
                return;

            float yPx = yLine + yOffset;
            p0 = new OpenCvSharp.Point2f(xOffset + left, yPx);
            p1 = new OpenCvSharp.Point2f(xOffset + right, yPx);
            lengthPx = right - left;
        }

        private static int ExpandRowDirection(OpenCvSharp.Mat mask, int yLocal, int startX, int step)
        {
            int x = startX;
            int bestX = startX;
            int gap = 0;
            // Up to 8 consecutive empty columns are bridged. The returned position is the last
            // supported column, never an empty one inside a gap.
            const int maxGap = 8;

            while (true)
            {
                // For example, starting at 100 with step 1, with support at 101..110 and 115 only,
                // the 4-column gap is crossed to 115. The nine empty columns after that stop the
                // walk, and 115 is returned.
                int nx = x + step;
                if (nx < 0 || nx >= mask.Cols)
                    break;

                bool support = false;
                for (int dy = Math.Max(0, yLocal - 1); dy <= Math.Min(mask.Rows - 1, yLocal + 1); dy++)
                {
                    if (mask.Get<byte>(dy, nx) > 0)
                    {
                        support = true;
                        break;
                    }
                }

                if (support)
                {
                    bestX = nx;
                    gap = 0;
                }
                else
                {
                    gap++;
                    if (gap > maxGap)
                        break;
                }

                x = nx;
            }

            return bestX;
        }

        /// <summary>
        /// Every row from the top third of the mask downward is split into runs of supported
        /// columns (±1 row band). Long runs that touch or are centered on the text center are
        /// scored. A pair of runs on either side of the text center can also win as one combined
        /// span. The single best row and span is returned in image coordinates.
        /// </summary>
        private static bool TryFindCenteredLongHorizontalRunByRows(
            OpenCvSharp.Mat mask,
            int xOffset,
            int yOffset,
            float textCenterPx,
            out double lengthPx,
            out OpenCvSharp.Point2f p0,
            out OpenCvSharp.Point2f p1)
        {
            lengthPx = 0;
            p0 = default(OpenCvSharp.Point2f);
            p1 = default(OpenCvSharp.Point2f);
            if (mask == null || mask.Empty())
                return false;

            int xCenter = (int)Math.Round(textCenterPx - xOffset);
            xCenter = Math.Max(0, Math.Min(mask.Cols - 1, xCenter));

            double bestScore = 0;
            int bestY = -1;
            int bestX0 = -1;
            int bestX1 = -1;

            int yMin = Math.Max(0, mask.Rows / 3);
            for (int y = yMin; y < mask.Rows; y++)
            {
                var rowRuns = new System.Collections.Generic.List<System.Tuple<int, int>>();
                int segStart = -1;
                int gap = 0;
                // Gaps up to max(6, cols/40) columns stay inside one run. For example, an
                // 800-column mask bridges 20 columns.
                int maxGap = Math.Max(6, mask.Cols / 40);

                for (int x = 0; x < mask.Cols; x++)
                {
                    bool support = false;
                    for (int dy = Math.Max(0, y - 1); dy <= Math.Min(mask.Rows - 1, y + 1); dy++)
                    {
                        if (mask.Get<byte>(dy, x) > 0)
                        {
                            support = true;
                            break;
                        }
                    }

                    if (support)
                    {
                        if (segStart < 0)
                            segStart = x;
                        gap = 0;
                    }
                    else if (segStart >= 0)
                    {
                        gap++;
                        if (gap > maxGap)
                        {
                            // The current x has moved gap columns past the last supported pixel,
                            // so x − gap is that pixel's column.
                            int segEnd = x - gap;
                            if (segEnd > segStart)
                                rowRuns.Add(System.Tuple.Create(segStart, segEnd));
                            segStart = -1;
                            gap = 0;
                        }
                    }
                }

                // A run still open at the row's end is closed at the last column.
                if (segStart >= 0)
                {
                    int tailEnd = mask.Cols - 1;
                    if (tailEnd > segStart)
                        rowRuns.Add(System.Tuple.Create(segStart, tailEnd));
                }

                System.Tuple<int, int> leftRun = null;
                System.Tuple<int, int> rightRun = null;
                foreach (var run in rowRuns)
                {
                    int length = run.Item2 - run.Item1;
                    // Runs shorter than max(24, cols/7) are ignored. A 700-column mask needs about
                    // 100 px.
                    if (length < Math.Max(24, mask.Cols / 7))
                        continue;

                    // The nearest long run ending left of the text center and the nearest starting
                    // right of it are remembered for the pair test below.
                    if (run.Item2 < xCenter)
                    {
                        if (leftRun == null || run.Item2 > leftRun.Item2)
                            leftRun = run;
                    }
                    else if (run.Item1 > xCenter)
                    {
                        if (rightRun == null || run.Item1 < rightRun.Item1)
                            rightRun = run;
                    }

                    // A run qualifies if it overlaps the text center within ±8 px, or if its own
                    // center is within max(36, cols × ScaleTextStripHeightFraction) of it.
                    bool leftTouches = run.Item1 <= xCenter + 8 && run.Item2 >= xCenter - 8;
                    double center = (run.Item1 + run.Item2) * 0.5;
                    double centerDist = Math.Abs(center - xCenter);
                    bool textCentered = centerDist <= Math.Max(36, mask.Cols * ScaleTextStripHeightFraction);

                    if (!leftTouches && !textCentered)
                        continue;

                    // The score rewards length and lower rows (0.4 per row), subtracts 0.15 per
                    // pixel of center offset, and adds BlackStdMax when the run covers the text
                    // center.
                    double score = length
                        - centerDist * 0.15
                        + y * 0.4
                        + (leftTouches ? BlackStdMax : 0);

                    // The current best is re-scored from its stored length, center and row without
                    // any overlap bonus. A challenger must beat that by more than 4. For example,
                    // a stored length of 200, offset 10 and row 30 gives 210.5, so a new run needs
                    // more than 214.5.
                    double bestCenterDist = bestX0 >= 0 && bestX1 >= 0
                        ? Math.Abs((bestX0 + bestX1) * 0.5 - xCenter)
                        : 0;
                    double bestScored = bestScore
                        - bestCenterDist * 0.15
                        + Math.Max(0, bestY) * 0.4;

                    if (score <= bestScored + 4)
                        continue;

                    bestScore = length;
                    bestY = y;
                    bestX0 = run.Item1;
                    bestX1 = run.Item2;
                }

                if (leftRun != null && rightRun != null)
                {
                    // A pair needs a gap of 1..max(40, cols/3) and a total reach above max(48,
                    // cols/4). For example, in an 800-column mask, runs 100–300 and 360–560 with
                    // the text center at 330 on row 40 score 460 − 0 + 16 − 4.8 + 28 = 499.2.
                    int pairGap = rightRun.Item1 - leftRun.Item2;
                    int combined = rightRun.Item2 - leftRun.Item1;
                    int maxPairGap = Math.Max(40, mask.Cols / 3);
                    if (pairGap > 0 && pairGap <= maxPairGap && combined > Math.Max(48, mask.Cols / 4))
                    {
                        double chord = combined;
                        double combinedCenterDist = Math.Abs((leftRun.Item1 + rightRun.Item2) * 0.5 - xCenter);
                        double pairScore = chord
                            - combinedCenterDist * 0.1
                            + y * 0.4
                            - pairGap * 0.08
                            + 28;

                        double bestCenterDist = bestX0 >= 0 && bestX1 >= 0
                            ? Math.Abs((bestX0 + bestX1) * 0.5 - xCenter)
                            : 0;
                        double bestScored = bestScore
                            - bestCenterDist * 0.15
                            + Math.Max(0, bestY) * 0.4;

                        // A pair replaces the best when it beats the re-scored best by more than
                        // 2. Its stored length is the whole chord, so later rows are compared
                        // against the merged span.
                        if (pairScore > bestScored + 2)
                        {
                            bestScore = chord;
                            bestY = y;
                            bestX0 = leftRun.Item1;
                            bestX1 = rightRun.Item2;
                        }
                    }
                }
            }

            // No row producing a positive-width winner leaves the outputs at default and returns
            // false.
            if (bestY < 0 || bestX1 <= bestX0)
                return false;

            float yPx = bestY + yOffset;
            p0 = new OpenCvSharp.Point2f(xOffset + bestX0, yPx);
            p1 = new OpenCvSharp.Point2f(xOffset + bestX1, yPx);
            lengthPx = bestX1 - bestX0;
            return true;
        }

        /// <summary>
        /// The existing line is extended by joining the nearest runs on each side of the text
        /// center along the line's row band. The result is kept only when it is clearly longer than
        /// the current length. The ref values are changed only on success.
        /// </summary>
        private static void TryMergeHorizontalRunsAcrossTextGap(
            OpenCvSharp.Mat mask,
            int xOffset,
            int yOffset,
            float textCenterPx,
            ref OpenCvSharp.Point2f p0,
            ref OpenCvSharp.Point2f p1,
            ref double lengthPx)
        {
            if (mask == null || mask.Empty())
                return;

            int yLine = (int)Math.Round((p0.Y + p1.Y) * 0.5 - yOffset);
            yLine = Math.Max(0, Math.Min(mask.Rows - 1, yLine));

            int xCenter = (int)Math.Round(textCenterPx - xOffset);
            xCenter = Math.Max(0, Math.Min(mask.Cols - 1, xCenter));

            var runs = new System.Collections.Generic.List<System.Tuple<int, int>>();
            int segStart = -1;
            for (int x = 0; x < mask.Cols; x++)
            {
                bool support = false;
                for (int dy = Math.Max(0, yLine - 1); dy <= Math.Min(mask.Rows - 1, yLine + 1); dy++)
                {
                    if (mask.Get<byte>(dy, x) > 0)
                    {
                        support = true;
                        break;
                    }
                }

                if (support)
                {
                    if (segStart < 0)
                        segStart = x;
                }
                else if (segStart >= 0)
                {
                    // A run is recorded only if it spans at least two columns, so isolated single
                    // columns are dropped.
                    if (x - 1 > segStart)
                        runs.Add(System.Tuple.Create(segStart, x - 1));
                    segStart = -1;
                }
            }

            if (segStart >= 0 && mask.Cols - 1 > segStart)
                runs.Add(System.Tuple.Create(segStart, mask.Cols - 1));

            System.Tuple<int, int> leftRun = null;
            System.Tuple<int, int> rightRun = null;
            foreach (var r in runs)
            {
                // Runs shorter than max(8, cols/20) cannot take part in the merge.
                if (r.Item2 - r.Item1 < Math.Max(8, mask.Cols / 20))
                    continue;

                if (r.Item2 < xCenter)
                {
                    if (leftRun == null || r.Item2 > leftRun.Item2)
                        leftRun = r;
                }
                else if (r.Item1 > xCenter)
                {
                    if (rightRun == null || r.Item1 < rightRun.Item1)
                        rightRun = r;
                }
            }

            if (leftRun == null || rightRun == null)
                return;

            int gap = rightRun.Item1 - leftRun.Item2;
            // The gap between the two runs may be at most max(80, cols/4) columns.
            if (gap < 0 || gap > Math.Max(80, mask.Cols / 4))
                return;

            int mergedX0 = leftRun.Item1;
            int mergedX1 = rightRun.Item2;
            int mergedLen = mergedX1 - mergedX0;
            // The merged span must exceed the current length by more than 20 px. For example, a
            // 150 px line is replaced only by a merge longer than 170 px.
            if (mergedLen <= lengthPx + 20)
                return;

            float yPx = yLine + yOffset;
            p0 = new OpenCvSharp.Point2f(xOffset + mergedX0, yPx);
            p1 = new OpenCvSharp.Point2f(xOffset + mergedX1, yPx);
            lengthPx = mergedLen;
        }

        private static bool TryGetHorizontalSpanFromBinaryMask(
            OpenCvSharp.Mat mask,
            int xOffset,
            int yOffset,
            int fullW,
            int roiH,
            int subW,
            float minPeakFrac,
            float maxWidthFrac,
            out double lengthPx,
            out OpenCvSharp.Point2f p0,
            out OpenCvSharp.Point2f p1)
        {
            lengthPx = 0;
            p0 = default(OpenCvSharp.Point2f);
            p1 = default(OpenCvSharp.Point2f);
            if (mask == null || mask.Empty() || subW < 8)
                return false;

            int w = subW;
            // The columns are projected over the first subW columns: each entry counts the nonzero
            // mask pixels in that column across all rows.
            var colCounts = new float[w];
            for (int x = 0; x < w; x++)
            {
                float c = 0;
                for (int y = 0; y < mask.Rows; y++)
                    if (mask.Get<byte>(y, x) > 0)
                        c += 1;
                colCounts[x] = c;
            }

            float maxC = 0;
            for (int x = 0; x < w; x++)
                maxC = Math.Max(maxC, colCounts[x]);
            if (maxC < 1)
                return false;

            // For example, a tallest column of 40 and minPeakFrac 0.03 give minC = max(1, 1.2) =
            // 1.2, so a column needs at least 2 dark pixels.
            float minC = Math.Max(1, maxC * minPeakFrac);
            int bestX0 = -1, bestX1 = -1;
            int cur0 = -1;
            // Up to 2 weak columns inside a span are tolerated. A third consecutive weak column
            // ends it.
            const int maxGapLen = 2;
            int gapRun = 0;
            for (int x = 0; x < w; x++)
            {
                if (colCounts[x] >= minC)
                {
                    if (cur0 < 0)
                        cur0 = x;
                    gapRun = 0;
                }
                else if (cur0 >= 0)
                {
                    gapRun++;
                    if (gapRun > maxGapLen)
                    {
                        // x − gapRun is the last strong column, so the weak tail is excluded from
                        // the span.
                        int segEnd = x - gapRun;
                        if (segEnd > cur0)
                        {
                            // Only a strictly longer span replaces the best, so of equal-length
                            // spans the leftmost is kept.
                            if (bestX0 < 0 || (segEnd - cur0) > (bestX1 - bestX0))
                            {
                                bestX0 = cur0;
                                bestX1 = segEnd;
                            }
                        }
                        cur0 = -1;
                        gapRun = 0;
                    }
                }
            }

            if (cur0 >= 0)
            {
                // A span still open at the last column is closed before its trailing weak columns.
                int segEnd = w - 1 - gapRun;
                if (segEnd > cur0 && (bestX0 < 0 || (segEnd - cur0) > (bestX1 - bestX0)))
                {
                    bestX0 = cur0;
                    bestX1 = segEnd;
                }
            }

            int x0 = bestX0;
            int x1 = bestX1;
            if (x0 < 0 || x1 <= x0)
                return false;
            int fullLen = x1 - x0;
            // The length must be at least max(8, 1.4% of fullW) and at most subW × maxWidthFrac.
            // For example, a 1000 px image with fraction 0.18 accepts 14..180 px.
            if (fullLen < Math.Max(8, fullW * 0.014) || fullLen > subW * maxWidthFrac)
                return false;

            double sumY = 0;
            int cnt = 0;
            for (int y = 0; y < mask.Rows; y++)
                for (int x = x0; x <= x1; x++)
                    if (mask.Get<byte>(y, x) > 0)
                    {
                        sumY += y;
                        cnt++;
                    }

            // The bar's row is the mean row of all set pixels inside the chosen columns. If no
            // pixel is set, the row falls back to 55% of the strip height.
            float rowCenter = cnt > 0 ? (float)(sumY / cnt) : roiH * 0.55f;
            float yPx = yOffset + rowCenter;
            lengthPx = fullLen;
            p0 = new OpenCvSharp.Point2f(xOffset + x0, yPx);
            p1 = new OpenCvSharp.Point2f(xOffset + x1, yPx);
            return true;
        }

        private static bool TryDetectLongestHorizontalLineInBottomBar(
            OpenCvSharp.Mat bgr,
            int y0,
            int w,
            int roiH,
            out double lengthPx,
            out OpenCvSharp.Point2f p0,
            out OpenCvSharp.Point2f p1,
            bool preferLineNearBottomOfRoi = false,
            bool strictRejectOverlayBars = true)
        {
            lengthPx = 0;
            p0 = new OpenCvSharp.Point2f();
            p1 = new OpenCvSharp.Point2f();
            // The text center is estimated from the whole image before the strip is cut. A value
            // of −1 means unknown and turns off the proximity filter below.
            float scaleTextCenterPx = TryEstimateScaleTextCenterPx(bgr, w);
            using (OpenCvSharp.Mat sub = new OpenCvSharp.Mat(bgr, new OpenCvSharp.Rect(0, y0, w, roiH)))
            using (OpenCvSharp.Mat gray = new OpenCvSharp.Mat())
            using (OpenCvSharp.Mat edges = new OpenCvSharp.Mat())
            {
                OpenCvSharp.Cv2.CvtColor(sub, gray, OpenCvSharp.ColorConversionCodes.BGR2GRAY);
                OpenCvSharp.Cv2.GaussianBlur(gray, gray, new OpenCvSharp.Size(3, 3), 0);
                // Canny thresholds of 40 and 120 produce the edge map fed to HoughLinesP.
                // HoughLinesP uses a 1 px and 1° resolution, 50 votes, the minimum length below,
                // and joins pieces separated by up to 20 px.
                OpenCvSharp.Cv2.Canny(gray, edges, 40, 120);
                // For example, a 1200 px wide strip needs segments of 60 px when preferring the
                // bottom, and 100 px otherwise.
                int minLen = preferLineNearBottomOfRoi
                    ? Math.Max(10, w / 20)
                    : Math.Max(20, w / 12);
                var segments = OpenCvSharp.Cv2.HoughLinesP(edges, 1, Math.PI / 180, 50, minLen, 20);
                if (segments.Length == 0)
                    return false;

                double best = double.MinValue;
                double bestLen = 0;
                OpenCvSharp.Point2f best0 = new OpenCvSharp.Point2f(), best1 = new OpenCvSharp.Point2f();

                foreach (var line in segments)
                {
                    int dx = line.P2.X - line.P1.X;
                    int dy = line.P2.Y - line.P1.Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 5)
                        continue;

                    // Segments longer than 48% of the width are dropped in strict mode, and longer
                    // than 60% otherwise.
                    if (len > (strictRejectOverlayBars ? 0.48 : 0.6) * w)
                        continue;
                    double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                    // Atan2 yields angles in −180..180, so these tests keep only segments within
                    // 20° of horizontal in either direction.
                    if (Math.Abs(angle) > 20 && Math.Abs(angle - 180) > 20 && Math.Abs(angle + 180) > 20)
                        continue;

                    double yMid = (line.P1.Y + line.P2.Y) * 0.5;
                    double relY = roiH > 0 ? yMid / roiH : 0;
                    // In strict mode, a line longer than 30% of the width must lie in the bottom
                    // 20% of the strip. When preferring the bottom, any line longer than 22% must
                    // sit at or below 72% of the strip height. Non-strict mode only rejects lines
                    // longer than 58% that lie above mid-height.
                    if (strictRejectOverlayBars)
                    {
                        if (len > 0.30 * w && relY < 0.80)
                            continue;

                        if (!(len <= 0.22 * w || !preferLineNearBottomOfRoi || relY >= 0.72))
                            continue;
                    }
                    else if (len > 0.58 * w && relY < 0.55)
                        continue;

                    // The bottom preference adds 0.126 × relY × len. For example, a 200 px line on
                    // the strip's last row gains about 25.
                    double lineScore = len + (preferLineNearBottomOfRoi ? 0.45 * relY * len * 0.28 : 0);
                    if (scaleTextCenterPx >= 0)
                    {
                        double lineCenterX = (line.P1.X + line.P2.X) * 0.5;
                        double centerDist = Math.Abs(lineCenterX - scaleTextCenterPx);
                        // Lines centered farther than max(42, w × MaxBottomDarkRunFraction) from
                        // the text are rejected. Nearer lines lose 0.65 per pixel of offset.
                        if (centerDist > Math.Max(42, w * MaxBottomDarkRunFraction))
                            continue;
                        lineScore -= centerDist * 0.65;
                    }

                    if (lineScore > best)
                    {
                        best = lineScore;
                        bestLen = len;
                        // Only y needs shifting because the strip starts at column 0.
                        best0 = new OpenCvSharp.Point2f(line.P1.X, line.P1.Y + y0);
                        best1 = new OpenCvSharp.Point2f(line.P2.X, line.P2.Y + y0);
                    }
                }

                // bestLen stays 0 when every segment was filtered out, so nothing is returned.
                if (bestLen < 5)
                    return false;
                lengthPx = bestLen;
                p0 = best0;
                p1 = best1;
                return true;
            }
        }

        /// <summary>
        /// Estimates the horizontal center of the scale text, trying Tesseract first and WinRT OCR as fallback.
        /// </summary>
        private static float TryEstimateScaleTextCenterPx(OpenCvSharp.Mat bgr, int imageWidth)
        {
            // The first success wins, and the order is fixed: Tesseract on the bottom region
            // (negated gray, default zoom), Tesseract on the text strip (inverted Otsu, 4.8×
            // zoom), then WinRT OCR on the same two regions. −1 is returned when all four fail.
            if (bgr == null || bgr.Empty() || imageWidth < 8)
                return -1f;

            if (TryLocateScaleTextCenterPxWithTesseract(bgr, BottomRegionFraction, invertedOtsu: false, TessOcrZoom, out float tessDarkCenter))
                return tessDarkCenter;

            if (TryLocateScaleTextCenterPxWithTesseract(bgr, ScaleTextStripHeightFraction, invertedOtsu: true, 4.8, out float tessStripCenter))
                return tessStripCenter;

            if (SemWinRtOcrService.TryLocateScaleTextCenterPx(bgr, BottomRegionFraction, out float center, 0d))
                return center;

            if (SemWinRtOcrService.TryLocateScaleTextCenterPx(bgr, ScaleTextStripHeightFraction, out center, 0d))
                return center;

            return -1f;
        }

        private static bool TryLocateScaleTextCenterPxWithTesseract(
            OpenCvSharp.Mat bgr,
            double bottomRegionFraction,
            bool invertedOtsu,
            double zoom,
            double expectedNanometers,
            out float centerX)
        {
            centerX = -1f;
            if (bgr == null || bgr.Empty())
                return false;

            string baseDir = System.IO.Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty);
            if (string.IsNullOrEmpty(baseDir) || !SemTesseractDeploymentHelper.IsTesseractDeploymentReady(baseDir))
                return false;

            int h = bgr.Height;
            int w = bgr.Width;
            // The ROI is the bottom fraction of rows. For example, a height of 1000 with fraction
            // 0.1 gives y0 = 900 and 100 rows. If y0 falls outside the image, as with a fraction
            // of 0 or above 1, the whole image is used.
            int y0 = (int)(h * (1.0 - bottomRegionFraction));
            if (y0 < 0 || y0 >= h)
                y0 = 0;

            var roi = new OpenCvSharp.Rect(0, y0, w, h - y0);
            return TryLocateScaleTextCenterInRoiWithTesseract(bgr, roi, baseDir, invertedOtsu, zoom, expectedNanometers, out centerX);
        }

        private static bool TryLocateScaleTextCenterPxWithTesseract(
            OpenCvSharp.Mat bgr,
            double bottomRegionFraction,
            bool invertedOtsu,
            double zoom,
            out float centerX)
        {
            // Passes 0 as the expected value, so the word choice is made without a target scale.
            return TryLocateScaleTextCenterPxWithTesseract(
                bgr,
                bottomRegionFraction,
                invertedOtsu,
                zoom,
                0d,
                out centerX);
        }

        private static bool TryLocateScaleTextCenterInRoiWithTesseract(
            OpenCvSharp.Mat bgr,
            OpenCvSharp.Rect roi,
            string tessDataParentDirectory,
            bool invertedOtsu,
            double zoom,
            double expectedNanometers,
            out float centerX)
        {
            centerX = -1f;
            if (bgr == null || bgr.Empty() || roi.Width < 8 || roi.Height < 4 || string.IsNullOrEmpty(tessDataParentDirectory))
                return false;

            // The ROI is clamped into the image before cropping. A rectangle extending past the
            // right or bottom edge is trimmed, and it is rejected if the trimmed size falls below
            // 8×4.
            roi.X = Math.Max(0, Math.Min(roi.X, bgr.Width - 1));
            roi.Y = Math.Max(0, Math.Min(roi.Y, bgr.Height - 1));
            roi.Width = Math.Min(roi.Width, bgr.Width - roi.X);
            roi.Height = Math.Min(roi.Height, bgr.Height - roi.Y);
            if (roi.Width < 8 || roi.Height < 4)
                return false;

            string baseDir = System.IO.Path.GetFullPath(tessDataParentDirectory);
            if (!SemTesseractDeploymentHelper.IsTesseractDeploymentReady(baseDir))
                return false;

            using (var sub = new OpenCvSharp.Mat(bgr, roi))
            using (var gray = new OpenCvSharp.Mat())
            {
                OpenCvSharp.Cv2.CvtColor(sub, gray, OpenCvSharp.ColorConversionCodes.BGR2GRAY);
                // The inverted-Otsu mode produces a pure black/white image with dark strokes
                // turned white. Otherwise the gray image is simply negated, keeping intermediate
                // tones.
                if (invertedOtsu)
                    OpenCvSharp.Cv2.Threshold(gray, gray, 0, 255, OpenCvSharp.ThresholdTypes.BinaryInv | OpenCvSharp.ThresholdTypes.Otsu);
                else
                    OpenCvSharp.Cv2.BitwiseNot(gray, gray);

                // A zoom of 1 or less falls back to TessOcrZoom. Lanczos upscaling enlarges small
                // glyphs before recognition.
                double z = zoom > 1 ? zoom : TessOcrZoom;
                OpenCvSharp.Cv2.Resize(gray, gray, new OpenCvSharp.Size(0, 0), z, z, OpenCvSharp.InterpolationFlags.Lanczos4);

                // A GUID in the file name gives each call its own temporary file, so concurrent
                // calls do not overwrite each other's image.
                string tmpPng = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "evneria-ocr-wordbox-" + Guid.NewGuid().ToString("N") + ".png");

                try
                {
                    OpenCvSharp.Cv2.ImWrite(tmpPng, gray);

                    // TESSDATA_PREFIX is saved before the engine is created, and the inner finally
                    // restores it whether recognition succeeds or throws.
                    string prevTessPrefix = Environment.GetEnvironmentVariable(
                        "TESSDATA_PREFIX",
                        EnvironmentVariableTarget.Process);
                    try
                    {
                        using (SemTesseractNativeLoader.WithNativeDllSearchPath(baseDir))
                        using (var engine = SemTesseractDeploymentHelper.CreateTesseractEngineWithEnvironmentFallbacks(baseDir))
                        {
                            // Recognition is limited to the characters in this whitelist.
                            engine.SetVariable("tessedit_char_whitelist", "0123456789.nmuMmkKVeEsSUxXWwDdVv()-脳碌渭 μµ");
                            using (var pix = Tesseract.Pix.LoadFromFile(tmpPng))
                            using (var page = engine.Process(pix, Tesseract.PageSegMode.SparseText))
                            using (var iter = page.GetIterator())
                            {
                                var tokenBoxes = new System.Collections.Generic.List<(string Word, Tesseract.Rect Box)>();
                                var tokenDebug = new System.Text.StringBuilder();
                                int tokenPrinted = 0;
                                iter.Begin();
                                // Inside this do-while, continue jumps to the Next() condition, so
                                // skipping an empty or unwanted word still advances the iterator.
                                do
                                {
                                    string word = NormalizeScaleWord(iter.GetText(Tesseract.PageIteratorLevel.Word));
                                    if (string.IsNullOrEmpty(word))
                                        continue;

                                    if (iter.TryGetBoundingBox(Tesseract.PageIteratorLevel.Word, out Tesseract.Rect box))
                                    {
                                        // Every word with a box is kept for selection. Only
                                        // scale-looking words go into the trace, and at most 12 of
                                        // them.
                                        tokenBoxes.Add((word, box));
                                        if (!LooksLikeScaleDebugToken(word))
                                            continue;
                                        if (tokenPrinted >= 12)
                                            continue;
                                        tokenDebug.Append('[').Append(word).Append("] ");
                                        tokenPrinted++;
                                    }
                                }
                                while (iter.Next(Tesseract.PageIteratorLevel.Word));

                                // The picker receives the boxes together with the ROI's left edge
                                // and the zoom factor. The same token trace is written whether or
                                // not a center is chosen.
                                if (TryPickScaleTextCenterFromTesseractWords(tokenBoxes, roi.X, z, expectedNanometers, out centerX))
                                {
                                    AppendScaleBarTrace("Tesseract tokens: " + (tokenDebug.Length > 0 ? tokenDebug.ToString().Trim() : "(none)"));
                                    return true;
                                }

                                AppendScaleBarTrace("Tesseract tokens: " + (tokenDebug.Length > 0 ? tokenDebug.ToString().Trim() : "(none)"));
                            }
                        }
                    }
                    finally
                    {
                        SemTesseractDeploymentHelper.RestoreTessDataPrefixForThisProcess(prevTessPrefix);
                    }
                }
                catch
                {
                    // Any exception from writing the file, loading the engine or recognition turns
                    // into a failed lookup instead of propagating.
                    return false;
                }
                finally
                {
                    try
                    {
                        // Deletion failures are swallowed so cleanup cannot mask the result.
                        if (System.IO.File.Exists(tmpPng))
                            System.IO.File.Delete(tmpPng);
                    }
                    catch
                    {
                    }
                }
            }

            // Reached when recognition finishes but no word yields a center.
            return false;
        }
    }
}
