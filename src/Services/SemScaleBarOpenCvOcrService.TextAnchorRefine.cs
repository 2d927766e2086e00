/*
 * Finds the horizontal pixel position of a SEM scale-bar label and uses it to pick the scale-bar
 * line in a bottom strip of the image. Several independent estimators (image-based locate,
 * OCR-string parsing, leftmost nm/mm token parsing, WinRT OCR on two crop heights) feed one
 * deduplicated candidate list. Magnitude-dependent rules choose a primary from that list, and the
 * remaining candidates become alternates. PickScaleTextCenterForRefine later reconciles that
 * primary with a separate OCR-extract center. The strip scan binarizes the strip, collects bright
 * runs per row, builds single-run and split-merge candidates and scores them against the text
 * candidates. Expected values are nanometers, so the 5000, 50000, 500000 and 1000000–25000000
 * bands mean 5 µm, 50 µm, 0.5 mm and 1–25 mm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using OpenCvSharp;

namespace EVNERIA.Services
{
    internal static partial class SemScaleBarOpenCvOcrService
    {
        /// <summary>
        ///     解析比例尺文案中 µm / nm 的水平中心（像素）。
        ///     右侧 OCR 在降采样或高 DPI 下可能整条未命中或误检，故与画线 refine 共用同一套候选逻辑。
        /// </summary>
        public static bool TryResolveScaleTextCenterCandidatesForRefine(
            Mat bgr,
            string ocrCombined,
            double expectedNanometers,
            out float primaryCenterX,
            out float[] alternateCenterXs)
        {
            // Outputs are set to -1 and an empty array first, so every false return leaves a
            // defined "not found" state for the caller.
            primaryCenterX = -1;
            alternateCenterXs = Array.Empty<float>();
            // A non-positive expected value is rejected here because all band checks below assume
            // a positive magnitude.
            if (bgr == null || bgr.Empty() || expectedNanometers <= 0)
            {
                return false;
            }

            // Sources are added in a fixed order, and AddScaleTextCenterCandidate drops any value
            // within max(12, 1.5% of width) of an earlier one, so earlier sources win
            // near-duplicates. Example at width 1000: the gap is 15 px, so 400 followed by 410
            // keeps only 400.
            var candidates = new List<float>();

            float spanX;
            // boundsHit and spanX are kept, not just added, because the engine-versus-string
            // disagreement trace below needs both.
            var boundsHit = TryLocateScaleTextCenterPxForExpectedValue(bgr, expectedNanometers, out spanX);
            if (boundsHit)
            {
                AddScaleTextCenterCandidate(candidates, spanX, bgr.Width);
            }

            float strX;
            var strHit = TryEstimateScaleTextCenterPxFromOcrString(ocrCombined, expectedNanometers, bgr.Width, out strX);
            if (strHit)
            {
                AddScaleTextCenterCandidate(candidates, strX, bgr.Width);
            }

            float nmX;
            // Leftmost nm token parsed from the OCR text. The same call is repeated later to
            // override the primary for small values.
            if (TryEstimateLeftmostNmScaleTextCenterPxFromOcrString(ocrCombined, bgr.Width, out nmX))
            {
                AddScaleTextCenterCandidate(candidates, nmX, bgr.Width);
            }

            float mmX;
            // Leftmost mm token parsed from the OCR text. Like the nm estimate, it is reused below
            // as a primary override for the 0.5–25 mm range.
            if (TryEstimateLeftmostMmScaleTextCenterPxFromOcrString(ocrCombined, bgr.Width, out mmX))
            {
                AddScaleTextCenterCandidate(candidates, mmX, bgr.Width);
            }

            float modeMm;
            if (SemOcrScaleTextExtractor.TryLocateMmScaleTextCenterPxForExpectedValue(
                    ocrCombined, expectedNanometers, bgr.Width, out modeMm))
            {
                AddScaleTextCenterCandidate(candidates, modeMm, bgr.Width);
            }

            float winrt;
            // WinRT OCR over the bottom-region crop. Its result becomes a candidate only when the
            // expected value is at least 1000 nm.
            if (SemWinRtOcrService.TryLocateScaleTextCenterPxForExpectedValue(
                    bgr, BottomRegionFraction, expectedNanometers, out winrt, 0.42)
                && expectedNanometers >= 1000)
            {
                AddScaleTextCenterCandidate(candidates, winrt, bgr.Width);
            }

            float winrtStrip;
            // Second WinRT pass over the narrower text-strip crop, with the same 1000 nm gate.
            if (SemWinRtOcrService.TryLocateScaleTextCenterPxForExpectedValue(
                    bgr, ScaleTextStripHeightFraction, expectedNanometers, out winrtStrip, 0.42)
                && expectedNanometers >= 1000)
            {
                AddScaleTextCenterCandidate(candidates, winrtStrip, bgr.Width);
            }

            // No source produced a usable non-negative position.
            if (candidates.Count < 1)
            {
                return false;
            }

            // This only writes a trace. For values of 50 µm and up, when both engine and string
            // hits exist and differ by more than max(50, 8% of width) (96 px at width 1200), both
            // stay in the candidate list.
            if (boundsHit && strHit && expectedNanometers >= 50000)
            {
                var stringRightHalf = Math.Max(50f, bgr.Width * 0.08f);
                if (Math.Abs(spanX - strX) > stringRightHalf)
                {
                    AppendScaleBarTrace(
                        "Text center resolve: engineX=" + spanX.ToString("F1", CultureInfo.InvariantCulture)
                        + " vs stringX=" + strX.ToString("F1", CultureInfo.InvariantCulture)
                        + " -> candidates include string/right-crop");
                }
            }

            // The rule-based pick may still be replaced by the left-anchored overrides below.
            primaryCenterX = PickPrimaryScaleTextCenterForRefine(candidates, expectedNanometers, bgr.Width);

            // Below 5 µm, a leftmost nm token within the left 22% of the width overrides the pick.
            // Example at width 1000: nmLeft = 150 ≤ 220 wins. This band is disjoint from the mm
            // bands, so this override and the mm overrides never both apply.
            if (expectedNanometers > 0
                && expectedNanometers < 5000
                && TryEstimateLeftmostNmScaleTextCenterPxFromOcrString(ocrCombined, bgr.Width, out var nmLeft)
                && nmLeft >= 0
                && nmLeft <= bgr.Width * 0.22f)
            {
                primaryCenterX = nmLeft;
            }
            // For 1–25 mm, the mm-mode locate wins if it lies within the left 32% of the width.
            if (expectedNanometers >= 1000000
                && expectedNanometers <= 25000000
                && SemOcrScaleTextExtractor.TryLocateMmScaleTextCenterPxForExpectedValue(
                    ocrCombined, expectedNanometers, bgr.Width, out var modeMmPrimary)
                && modeMmPrimary >= 0
                && modeMmPrimary <= bgr.Width * 0.32f)
            {
                primaryCenterX = modeMmPrimary;
            }
            else if (expectedNanometers >= 500000
                     && expectedNanometers <= 25000000
                     && TryEstimateLeftmostMmScaleTextCenterPxFromOcrString(
                         ocrCombined, bgr.Width, out var mmLeft)
                     && mmLeft >= 0
                     && mmLeft <= bgr.Width * 0.30f)
            {
                primaryCenterX = mmLeft;
            }

            // Alternates are candidates farther from the final primary than the same dedup gap.
            // After an override, the previously picked value can therefore appear here as an
            // alternate.
            var alternates = new List<float>();
            foreach (var c in candidates)
            {
                if (Math.Abs(c - primaryCenterX) > Math.Max(12f, bgr.Width * 0.015f))
                {
                    alternates.Add(c);
                }
            }

            alternateCenterXs = alternates.ToArray();
            // The trace lists every candidate, including the one chosen as primary.
            AppendScaleBarTrace(
                "Text center candidates: primary=" + primaryCenterX.ToString("F1", CultureInfo.InvariantCulture)
                + ", all=[" + string.Join(", ", candidates.ConvertAll(v => v.ToString("F1", CultureInfo.InvariantCulture))) + "]");
            return true;
        }

        /// <summary>
        ///     画线 refine 使用的比例尺文案中心（不叠右侧 refinement，避免 OCR 漂移错配条长）。
        /// </summary>
        public static float PickScaleTextCenterForRefine(
            float resolvedPrimaryCenterX,
            float ocrExtractCenterX,
            IReadOnlyList<float> alternateCenterXs,
            int fullW,
            double expectedNanometers)
        {
            // Without a width no fractional limits can be formed, so the resolved primary is
            // preferred and the OCR-extract center is the fallback.
            if (fullW <= 0)
            {
                return resolvedPrimaryCenterX >= 0 ? resolvedPrimaryCenterX : ocrExtractCenterX;
            }

            // leftmostTextX becomes the smallest of the primary and the alternates that lie in [0,
            // 48% of width], or stays -1 if none qualifies.
            var leftLimit = fullW * 0.48f;
            var leftmostTextX = -1f;
            if (resolvedPrimaryCenterX >= 0 && resolvedPrimaryCenterX <= leftLimit)
            {
                leftmostTextX = resolvedPrimaryCenterX;
            }

            if (alternateCenterXs != null)
            {
                foreach (var altCenter in alternateCenterXs)
                {
                    if (altCenter < 0 || altCenter > leftLimit)
                    {
                        continue;
                    }

                    if (leftmostTextX < 0 || altCenter < leftmostTextX)
                    {
                        leftmostTextX = altCenter;
                    }
                }
            }

            // For 1–25 mm, the leftmost text wins unless the OCR extract is also on the left and
            // differs from it by more than max(24, 4% of width). Example at width 1000 with
            // leftmost 150: an extract at 200 (off by 50 > 40) is returned, while an extract at
            // 170 yields 150.
            if (expectedNanometers >= 1000000
                && expectedNanometers <= 25000000
                && leftmostTextX >= 0)
            {
                if (ocrExtractCenterX < 0 || ocrExtractCenterX > leftLimit)
                {
                    return leftmostTextX;
                }

                if (Math.Abs(ocrExtractCenterX - leftmostTextX) > Math.Max(24f, fullW * 0.04f))
                {
                    return ocrExtractCenterX;
                }

                return leftmostTextX;
            }

            // The 1–25 mm case with left text has already returned, so this effectively serves
            // 0.5–1 mm. Leftmost text is used when the OCR extract is absent or right of the
            // limit.
            if (expectedNanometers >= 500000
                && expectedNanometers <= 25000000
                && leftmostTextX >= 0
                && (ocrExtractCenterX < 0 || ocrExtractCenterX > leftLimit))
            {
                return leftmostTextX;
            }

            // For any magnitude, an OCR extract right of the 48% limit loses to left-side text
            // when such text exists.
            if (leftmostTextX >= 0 && ocrExtractCenterX > leftLimit)
            {
                return leftmostTextX;
            }

            // Below 50 µm, the leftmost text replaces an extract that lies more than max(40, 8% of
            // width) away from it. Below 5 µm it also replaces an extract more than max(18, 2.5%)
            // to its right. Example at width 1000 with leftmost 100: an extract at 130 is within
            // 80, but under 5 µm 130 > 125, so 100 is returned.
            if (expectedNanometers > 0
                && expectedNanometers < 50000
                && leftmostTextX >= 0)
            {
                if (ocrExtractCenterX < 0 || ocrExtractCenterX > leftLimit)
                {
                    return leftmostTextX;
                }

                var offThreshold = Math.Max(40d, fullW * 0.08d);
                if (Math.Abs(ocrExtractCenterX - leftmostTextX) > offThreshold)
                {
                    return leftmostTextX;
                }

                if (expectedNanometers < 5000
                    && ocrExtractCenterX > leftmostTextX + Math.Max(18f, fullW * 0.025f))
                {
                    return leftmostTextX;
                }
            }

            // Falls back to the OCR extract, then to the resolved primary. The result can be -1
            // when neither exists.
            return ocrExtractCenterX >= 0 ? ocrExtractCenterX : resolvedPrimaryCenterX;
        }

        /// <summary>
        /// Negative positions and a non-positive width are ignored. Because duplicates are judged
        /// against values already in the list, insertion order decides which of two close estimates
        /// survives.
        /// </summary>
        private static void AddScaleTextCenterCandidate(List<float> list, float x, int fullW)
        {
            if (list == null || x < 0 || fullW <= 0)
            {
                return;
            }

            var minGap = Math.Max(12f, fullW * 0.015f);
            foreach (var existing in list)
            {
                if (Math.Abs(existing - x) < minGap)
                {
                    return;
                }
            }

            list.Add(x);
        }

        private static float PickPrimaryScaleTextCenterForRefine(
            IReadOnlyList<float> candidates,
            double expectedNanometers,
            int fullW)
        {
            if (candidates == null || candidates.Count < 1)
            {
                return -1;
            }

            // A lone candidate is returned whatever its position.
            if (candidates.Count == 1)
            {
                return candidates[0];
            }

            // The small-value rule falls through to the later rules when no candidate lies in the
            // left 48%.
            if (expectedNanometers > 0 && expectedNanometers < 5000)
            {
                // 30 nm / 50 nm 等：比例尺文案在左下角，body 取最左侧候选，避免被右侧 OCR 错配带偏。
                var leftmostLimit = fullW * 0.48f;
                var leftmostAny = -1f;
                foreach (var c in candidates)
                {
                    if (c < 0 || c > leftmostLimit)
                    {
                        continue;
                    }

                    if (leftmostAny < 0 || c < leftmostAny)
                    {
                        leftmostAny = c;
                    }
                }

                if (leftmostAny >= 0)
                {
                    return leftmostAny;
                }
            }

            // For 1–25 mm, this takes the largest x among candidates in [8%, 32%] of the width.
            // Candidates in the left 8% are skipped. If none qualifies, control reaches the ≥50 µm
            // rule, because these values also satisfy it.
            if (expectedNanometers >= 1000000 && expectedNanometers <= 25000000)
            {
                var leftmostDenom = fullW * 0.32f;
                var leftmostDenomAny = -1f;
                foreach (var c in candidates)
                {
                    if (c < fullW * 0.08f || c > leftmostDenom)
                    {
                        continue;
                    }

                    if (leftmostDenomAny < 0 || c > leftmostDenomAny)
                    {
                        leftmostDenomAny = c;
                    }
                }

                if (leftmostDenomAny >= 0)
                {
                    return leftmostDenomAny;
                }
            }
            else if (expectedNanometers >= 500000
                     && expectedNanometers <= 25000000)
            {
                var leftmostAny = fullW * 0.35f;
                var leftmostAnyMatch = -1f;
                foreach (var c in candidates)
                {
                    if (c < 0 || c > leftmostAny)
                    {
                        continue;
                    }

                    if (leftmostAnyMatch < 0 || c < leftmostAnyMatch)
                    {
                        leftmostAnyMatch = c;
                    }
                }

                if (leftmostAnyMatch >= 0)
                {
                    return leftmostAnyMatch;
                }
            }

            // For 50 µm and up, this takes the rightmost candidate at or beyond 35% of the width.
            // If every candidate is further left, it still takes the rightmost one overall.
            if (expectedNanometers >= 50000)
            {
                var rightMin = fullW * 0.35f;

                var rightMax = -1f;
                foreach (var c in candidates)
                {
                    if (c >= rightMin && c > rightMax)
                    {
                        rightMax = c;
                    }
                }

                if (rightMax >= 0)
                {
                    return rightMax;
                }

                // Seeding from the first element makes sure a value is returned even when no
                // candidate reaches 35%.
                rightMax = candidates[0];
                foreach (var c in candidates)
                {
                    if (c > rightMax)
                    {
                        rightMax = c;
                    }
                }

                return rightMax;
            }

            // For 1–50 µm, the rightmost candidate from 35% of the width onward is chosen.
            // Otherwise control falls through to the distance rule.
            if (expectedNanometers >= 1000 && expectedNanometers < 50000)
            {
                var rightHalfMin = fullW * 0.35f;
                var rightHalfMax = -1f;
                foreach (var c in candidates)
                {
                    if (c >= rightHalfMin && c > rightHalfMax)
                    {
                        rightHalfMax = c;
                    }
                }

                if (rightHalfMax >= 0)
                {
                    return rightHalfMax;
                }
            }

            // The final rule picks the candidate at or left of 55% of the width that is nearest to
            // 22% of the width (0.4 × 0.55). Example at width 1000 with candidates 100, 300, 700:
            // 700 is skipped and 300 (distance 80) beats 100 (distance 120). If all candidates lie
            // beyond 55%, candidates[0] is returned.
            var working = fullW * 0.55f;
            var best = candidates[0];
            var bestDist = float.MaxValue;
            foreach (var c in candidates)
            {
                if (c > working)
                {
                    continue;
                }

                var dist = Math.Abs(c - working * 0.4f);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = c;
                }
            }

            return best;
        }

        /// <summary>
        /// Scans a bottom strip for the scale-bar line and returns its endpoints in full-image
        /// coordinates. The caller must keep rows y0 through y0+roiH inside the image, because the
        /// strip is cut out as an ROI of bgr.
        /// </summary>
        private static bool TryRefineScaleBarByBottomStripScan(
            Mat bgr,
            int y0,
            int roiH,
            int fullW,
            IReadOnlyList<float> textCenterCandidates,
            double expectedNanometers,
            System.Text.StringBuilder trace,
            out double lengthPx,
            out Point2f p0,
            out Point2f p1)
        {
            lengthPx = 0;
            p0 = default;
            p1 = default;
            // A strip at least 4 rows high and 32 px wide, plus at least one text position, is
            // required, because scoring depends entirely on text positions.
            if (bgr == null || bgr.Empty() || roiH < 4 || fullW < 32 || textCenterCandidates == null
                || textCenterCandidates.Count < 1)
            {
                return false;
            }

            // Single runs may reach 30% of the width and split merges 50%. The 1–25 mm band
            // tightens these to a minimum of max(35, 5%), single runs ≤ 26% and merges ≤ 24%.
            // Example at width 1000: the defaults are 60/300/500, and the mm band uses 50/260/240.
            var minBar = Math.Max(40, fullW * 0.06);
            var maxSpanPx = fullW * 0.30;
            var maxBarLen = fullW * 0.50;
            if (expectedNanometers >= 1000000 && expectedNanometers <= 25000000)
            {
                minBar = Math.Max(35, fullW * 0.05);
                maxSpanPx = fullW * 0.26;
                maxBarLen = fullW * 0.24;
            }

            // Integer division gives 35 at width 1000. Each half of a split bar must average at
            // least this length.
            var minRunForSplit = Math.Max(8, fullW / 28);
            double bestScore = double.NegativeInfinity;
            ScaleBarStripCandidate? best = null;

            using (var stripBgr = new Mat(bgr, new Rect(0, y0, fullW, roiH)))
            using (var gray = new Mat())
            using (var bin = new Mat())
            {
                Cv2.CvtColor(stripBgr, gray, ColorConversionCodes.BGR2GRAY);
                // CLAHE runs in place on the gray image so faint bar ends survive the global
                // threshold.
                ApplyClaheForBottomBarTicks(gray, gray);
                var meanVal = Cv2.Mean(gray).Val0;
                // The threshold follows the strip mean plus 42, with a floor of 145. A mean of 80
                // gives 145 and a mean of 150 gives 192. Only pixels strictly above it become 255.
                var binTh = Math.Max(145, (int)(meanVal + 42));
                Cv2.Threshold(gray, bin, binTh, 255, ThresholdTypes.Binary);

                var candidates = new List<ScaleBarStripCandidate>();
                for (var yLocal = 0; yLocal < bin.Rows; yLocal++)
                {
                    var runs = CollectBrightRunsOnRow(bin, yLocal);
                    foreach (var run in runs)
                    {
                        // Run ends are inclusive, so this length is one less than the pixel count.
                        var len = run.Item2 - run.Item1;
                        if (len < minBar || len > maxSpanPx)
                        {
                            continue;
                        }

                        // Endpoints may move during end-cap refinement, so the length is checked
                        // again, and single runs without end caps are discarded.
                        var single = BuildStripCandidateFromSpan(
                            bin, y0, yLocal, run.Item1, run.Item2, roiH, isSplitMerge: false);
                        if (single.LengthPx < minBar
                            || single.LengthPx > maxSpanPx
                            || !single.HasEndCaps)
                        {
                            continue;
                        }

                        candidates.Add(single);
                    }

                    // Any later run on the same row, not only the adjacent one, is paired with an
                    // earlier run. Runs come in ascending x order, so the gap is right.start minus
                    // left.end. A gap of 18 to max(80, 22% of width) is treated as a bar broken by
                    // a label.
                    for (var i = 0; i < runs.Count; i++)
                    {
                        for (var j = i + 1; j < runs.Count; j++)
                        {
                            var left = runs[i];
                            var right = runs[j];
                            var gapPx = right.Item1 - left.Item2;
                            if (gapPx < 18 || gapPx > Math.Max(80, fullW * 0.22))
                            {
                                continue;
                            }

                            var mergedLen = right.Item2 - left.Item1;
                            if (mergedLen < minBar || mergedLen > maxBarLen)
                            {
                                continue;
                            }

                            // Merged length minus the gap approximates the bar pixels. Example:
                            // runs 100–180 and 240–320 give a gap of 60, a merged length of 220
                            // and about 160 bar pixels, which clears 70 at width 1000.
                            var barLenApprox = mergedLen - gapPx;
                            if (barLenApprox < minRunForSplit * 2)
                            {
                                continue;
                            }

                            // Split-merge candidates are not required to have end caps. Scoring
                            // gives them a separate bonus instead.
                            var cand = BuildStripCandidateFromSpan(
                                bin, y0, yLocal, left.Item1, right.Item2, roiH, isSplitMerge: true);
                            if (cand.LengthPx < minBar || cand.LengthPx > maxBarLen)
                            {
                                continue;
                            }

                            candidates.Add(cand);
                        }
                    }
                }

                // Only a strictly higher score replaces the best, so on ties the candidate found
                // first, from an upper row, is kept.
                foreach (var cand in candidates)
                {
                    var score = ScoreScaleBarStripCandidate(cand, textCenterCandidates, fullW, expectedNanometers);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = cand;
                    }
                }
            }

            // The acceptance floor is max(55, 5% of width): 55 at width 1000 and 100 at width
            // 2000. Rejected candidates score negative infinity and never pass.
            var minScanScore = Math.Max(55.0, fullW * 0.05);
            if (!best.HasValue || bestScore < minScanScore)
            {
                trace?.AppendLine(
                    "  strip-scan = miss (bestScore=" + bestScore.ToString("F1", CultureInfo.InvariantCulture)
                    + ")");
                return false;
            }

            // The chosen points are already in full-image coordinates because
            // BuildStripCandidateFromSpan added y0.
            var chosen = best.Value;
            lengthPx = chosen.LengthPx;
            p0 = chosen.P0;
            p1 = chosen.P1;
            trace?.AppendLine(
                "  strip-scan = success, span = ["
                + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", "
                + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + "], len = "
                + lengthPx.ToString("F1", CultureInfo.InvariantCulture) + ", score = "
                + bestScore.ToString("F1", CultureInfo.InvariantCulture)
                + (chosen.IsSplitMerge ? ", split-merge" : ", single-run")
                + (chosen.HasEndCaps ? ", end-caps" : string.Empty));
            return true;
        }

        /// <summary>
        /// The strip starts at column 0, so local x equals image x and only y gets the offset.
        /// RowFrac spans 0 at the strip top to 1 at the bottom row. End-cap refinement may rewrite
        /// both points and the length through ref.
        /// </summary>
        private static ScaleBarStripCandidate BuildStripCandidateFromSpan(
            Mat bin,
            int yOffset,
            int yLocal,
            int leftLocal,
            int rightLocal,
            int roiH,
            bool isSplitMerge)
        {
            var p0 = new Point2f(leftLocal, yLocal + yOffset);
            var p1 = new Point2f(rightLocal, yLocal + yOffset);
            var lengthPx = (double)(rightLocal - leftLocal);
            var hasCaps = TryRefineBrightStripScaleBarByEndCaps(bin, yOffset, ref p0, ref p1, ref lengthPx);
            return new ScaleBarStripCandidate
            {
                P0 = p0,
                P1 = p1,
                LengthPx = lengthPx,
                RowFrac = yLocal / Math.Max(1f, (float)(roiH - 1)),
                HasEndCaps = hasCaps,
                IsSplitMerge = isSplitMerge
            };
        }

        private static double ScoreScaleBarStripCandidate(
            ScaleBarStripCandidate cand,
            IReadOnlyList<float> textCenterCandidates,
            int fullW,
            double expectedNanometers)
        {
            var spanL = Math.Min(cand.P0.X, cand.P1.X);
            var spanR = Math.Max(cand.P0.X, cand.P1.X);
            var lenPx = cand.LengthPx;
            var lenFrac = lenPx / Math.Max(1, (double)fullW);
            const double maxSpanFrac = 0.30;
            const double maxSpanFracSplit = 0.50;
            var minBar = Math.Max(40.0, fullW * 0.06);

            // The base limits are applied again here regardless of the magnitude band, with a 30%
            // cap for single runs and 50% for split merges.
            if (lenPx < minBar)
            {
                return double.NegativeInfinity;
            }

            if (cand.IsSplitMerge)
            {
                if (lenFrac > maxSpanFracSplit)
                {
                    return double.NegativeInfinity;
                }
            }
            else if (lenFrac > maxSpanFrac)
            {
                return double.NegativeInfinity;
            }

            // Length gives 0.12 points per px, capped at 4% of the width. A 300 px bar at width
            // 1000 scores min(36, 40) = 36.
            var score = Math.Min(lenPx * 0.12, fullW * 0.04);
            if (cand.HasEndCaps)
            {
                score += 32;
            }

            if (cand.IsSplitMerge)
            {
                score += 22;
            }

            // Bars wider than 22% of the image lose 280 per unit of fraction, so a bar at 0.30 of
            // the width loses 22.4.
            if (lenFrac > 0.22)
            {
                score -= (lenFrac - 0.22) * 280;
            }

            // Rows above 55% of the strip gain up to 35 at the top, and lower rows lose 160 per
            // unit. The bottom row (1.0) loses 72.
            if (cand.RowFrac < 0.55)
            {
                score += 35 * (1 - cand.RowFrac);
            }
            else
            {
                score -= (cand.RowFrac - 0.55) * 160;
            }

            // Bars that start within max(12, 4% of width) of the left edge gain 18.
            if (spanL <= Math.Max(12, fullW * 0.04))
            {
                score += 18;
            }

            // Despite its name, textPenalty is added as a bonus, taking the strongest relation
            // over all text candidates. Text inside the span gives 72 and a bar ending textGap
            // before the text gives 58, plus 12 per such text left of 45%. A bar center within
            // max(28, 7% of width) of text gives 42. Each text also costs 0.12 points per px of
            // distance from the bar center.
            var barCenter = (spanL + spanR) * 0.5;
            var textPenalty = 0;
            var edgePad = Math.Max(6.0, fullW * 0.012);
            var textGap = Math.Max(8.0, fullW * 0.012);
            foreach (var textPx in textCenterCandidates)
            {
                if (textPx < 0)
                {
                    continue;
                }

                if (textPx >= spanL + edgePad && textPx <= spanR - edgePad)
                {
                    textPenalty = Math.Max(textPenalty, 72);
                }
                else if (spanR <= textPx - textGap)
                {
                    textPenalty = Math.Max(textPenalty, 58);
                    if (textPx <= fullW * 0.45)
                    {
                        score += 12;
                    }
                }

                if (Math.Abs(barCenter - textPx) <= Math.Max(28.0, fullW * 0.07))
                {
                    textPenalty = Math.Max(textPenalty, 42);
                }

                score -= Math.Abs(barCenter - textPx) * 0.12;
            }

            score += textPenalty;
            // A candidate with no relation to any text is kept only when it has end caps.
            if (textPenalty < 1 && !cand.HasEndCaps)
            {
                return double.NegativeInfinity;
            }

            // From 50 µm up, a single run must contain a text center inside its span and lie in
            // the upper 52% of the strip. Split merges are exempt from both checks.
            if (expectedNanometers >= 50000)
            {
                if (!cand.IsSplitMerge && !IsScaleTextEmbeddedInAnyCandidateSpan(
                        textCenterCandidates, cand.P0, cand.P1, fullW))
                {
                    return double.NegativeInfinity;
                }

                if (cand.RowFrac > 0.52 && !cand.IsSplitMerge)
                {
                    return double.NegativeInfinity;
                }
            }

            // In the 1–25 mm band, split merges and bars wider than 26% are rejected, and a right
            // end beyond 30% costs 420 per unit (0.35 of the width loses 21).
            if (expectedNanometers >= 1000000
                && expectedNanometers <= 25000000)
            {
                if (cand.IsSplitMerge)
                {
                    return double.NegativeInfinity;
                }

                if (lenFrac > 0.26)
                {
                    return double.NegativeInfinity;
                }

                if (spanR > fullW * 0.30)
                {
                    score -= (spanR / fullW - 0.30) * 420;
                }

                // denomTextX is the largest text position in [8%, 32%] of the width, the same
                // choice PickMmScaleTextAnchorPx makes. A bar extending past it by more than
                // max(24, 4% of width) is rejected, and one in the upper 58% of the strip gains
                // 48.
                var denomTextX = -1f;
                foreach (var c in textCenterCandidates)
                {
                    if (c >= fullW * 0.08f && c <= fullW * 0.32f && c > denomTextX)
                    {
                        denomTextX = c;
                    }
                }

                if (denomTextX >= 0 && spanR > denomTextX + Math.Max(24.0, fullW * 0.04))
                {
                    return double.NegativeInfinity;
                }

                if (denomTextX >= 0 && cand.RowFrac <= 0.58)
                {
                    score += 48;
                }
            }

            // Below 5 µm the bar center must lie in the left 42%, and starts beyond 12% lose 120
            // per unit of fraction.
            if (expectedNanometers > 0
                && expectedNanometers < 5000)
            {
                if (barCenter > fullW * 0.42)
                {
                    return double.NegativeInfinity;
                }

                if (spanL > fullW * 0.12)
                {
                    score -= (spanL / fullW - 0.12) * 120;
                }
            }

            return score;
        }

        /// <summary>
        /// Returns the largest text position in [8%, 32%] of the width, or -1 when none qualifies
        /// or the inputs are missing.
        /// </summary>
        private static float PickMmScaleTextAnchorPx(
            IReadOnlyList<float> textCenterCandidates,
            int fullW)
        {
            if (textCenterCandidates == null || fullW <= 0)
            {
                return -1;
            }

            var result = -1f;
            foreach (var c in textCenterCandidates)
            {
                if (c >= fullW * 0.08f
                    && c <= fullW * 0.32f
                    && c > result)
                {
                    result = c;
                }
            }

            return result;
        }

        /// <summary>
        /// Applies only below 5 µm. It returns the leftmost text position within 48% of the width.
        /// Without one it returns the fallback when that is at or left of the limit, and -1
        /// otherwise. A negative fallback passes through unchanged.
        /// </summary>
        private static float PickLeftScaleTextAnchorPx(
            IReadOnlyList<float> textCenterCandidates,
            float fallbackCenterPx,
            int fullW,
            double expectedNanometers)
        {
            if (expectedNanometers <= 0 || expectedNanometers >= 5000
                || textCenterCandidates == null || textCenterCandidates.Count < 1)
            {
                return fallbackCenterPx;
            }

            var leftLimit = fullW * 0.48f;
            var leftmost = -1f;
            foreach (var c in textCenterCandidates)
            {
                if (c < 0 || c > leftLimit)
                {
                    continue;
                }

                if (leftmost < 0 || c < leftmost)
                {
                    leftmost = c;
                }
            }

            if (leftmost >= 0)
            {
                return leftmost;
            }

            return fallbackCenterPx <= leftLimit ? fallbackCenterPx : leftmost;
        }

        /// <summary>
        /// True when at least one non-negative text position lies strictly inside the bar span,
        /// using the same edge padding as IsScaleTextEmbeddedInBarSpan.
        /// </summary>
        private static bool IsScaleTextEmbeddedInAnyCandidateSpan(
            IReadOnlyList<float> textCenterCandidates,
            Point2f p0,
            Point2f p1,
            int fullW)
        {
            if (textCenterCandidates == null)
            {
                return false;
            }

            foreach (var textPx in textCenterCandidates)
            {
                if (textPx >= 0 && IsScaleTextEmbeddedInBarSpan(textPx, p0, p1, fullW))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The threshold is 52% of the width, so positions between 48% and 52% count as neither
        /// left-limit nor right-half text.
        /// </summary>
        private static bool HasRightHalfScaleTextCandidate(IReadOnlyList<float> textCenterCandidates, int fullW)
        {
            if (textCenterCandidates == null)
            {
                return false;
            }

            var halfW = fullW * 0.52f;
            foreach (var c in textCenterCandidates)
            {
                if (c >= halfW)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// The left corner means [0, 30%] of the width. Negative positions are excluded.
        /// </summary>
        private static bool HasLeftCornerScaleTextCandidate(
            IReadOnlyList<float> textCenterCandidates,
            int fullW)
        {
            if (textCenterCandidates == null)
            {
                return false;
            }

            var leftLimit = fullW * 0.30f;
            foreach (var c in textCenterCandidates)
            {
                if (c >= 0 && c <= leftLimit)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The checks run in order and the first match decides. 1–25 mm gives true. 0.5–25 mm with
        /// text in the left 30% gives true, and 50 µm to under 1 mm otherwise gives false. Below 5
        /// µm gives true. Any text in the right half gives false, as does any text beyond 48%. Only
        /// then is the answer true.
        /// </summary>
        private static bool ShouldTryLeftWindowRefine(
            IReadOnlyList<float> textCenterCandidates,
            int fullW,
            double expectedNanometers)
        {
            if (textCenterCandidates == null || textCenterCandidates.Count < 1)
            {
                return false;
            }

            if (expectedNanometers >= 1000000
                && expectedNanometers <= 25000000)
            {
                return true;
            }

            if (expectedNanometers >= 500000
                && expectedNanometers <= 25000000
                && HasLeftCornerScaleTextCandidate(textCenterCandidates, fullW))
            {
                return true;
            }

            if (expectedNanometers >= 50000
                && expectedNanometers < 1000000)
            {
                return false;
            }

            if (expectedNanometers > 0
                && expectedNanometers < 5000)
            {
                return true;
            }

            if (expectedNanometers >= 1000
                && expectedNanometers < 50000
                && HasRightHalfScaleTextCandidate(textCenterCandidates, fullW))
            {
                return false;
            }

            if (HasRightHalfScaleTextCandidate(textCenterCandidates, fullW))
            {
                return false;
            }

            // This catches text between 48% and 52% of the width, which the right-half test
            // misses.
            foreach (var c in textCenterCandidates)
            {
                if (c > fullW * 0.48f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Thin wrapper that discards the alternates and succeeds only when a non-negative primary
        /// was resolved.
        /// </summary>
        public static bool TryResolveScaleTextCenterPxForRefine(
            Mat bgr,
            string ocrCombined,
            double expectedNanometers,
            out float centerX)
        {
            centerX = -1;
            if (!TryResolveScaleTextCenterCandidatesForRefine(
                    bgr, ocrCombined, expectedNanometers, out centerX, out _))
            {
                return false;
            }

            return centerX >= 0;
        }

        /// <summary>
        /// The text center must sit inside the span by at least max(6, 1.2% of width) on each side.
        /// Example at width 1000 (pad 12) with a bar from 100 to 300: text at 290 is not embedded
        /// because it exceeds 288.
        /// </summary>
        private static bool IsScaleTextEmbeddedInBarSpan(
            float textCenterPx,
            Point2f p0,
            Point2f p1,
            int fullW)
        {
            if (textCenterPx < 0 || fullW <= 0)
            {
                return false;
            }

            var spanL = Math.Min(p0.X, p1.X);
            var spanR = Math.Max(p0.X, p1.X);
            var edgePad = Math.Max(6.0, fullW * 0.012);
            return textCenterPx >= spanL + edgePad && textCenterPx <= spanR - edgePad;
        }

        /// <summary>
        /// True when the bar's right end lies at least max(8, 1.2% of width) to the left of the
        /// text center. The left end of the bar is not checked.
        /// </summary>
        private static bool IsLeftCornerScaleBarEndsBeforeText(
            float textCenterPx,
            Point2f p0,
            Point2f p1,
            int fullW)
        {
            if (textCenterPx < 0 || fullW <= 0)
            {
                return false;
            }

            var spanR = Math.Max(p0.X, p1.X);
            var gap = Math.Max(8.0, fullW * 0.012);
            return spanR <= textCenterPx - gap;
        }

        /// <summary>
        /// Text must fall within the bar span widened by max(12, 2.2% of width), and the bar's mean
        /// row, taken relative to y0, must lie in the upper 62% of the region. The points are in
        /// image coordinates, hence the subtraction of y0.
        /// </summary>
        private static bool IsScaleBarAboveTextRowLayout(
            float textCenterPx,
            Point2f p0,
            Point2f p1,
            int y0,
            int roiH,
            int fullW)
        {
            if (textCenterPx < 0 || fullW <= 0 || roiH < 4)
            {
                return false;
            }

            var spanL = Math.Min(p0.X, p1.X);
            var spanR = Math.Max(p0.X, p1.X);
            var xTol = Math.Max(12.0, fullW * 0.022);
            if (textCenterPx < spanL - xTol || textCenterPx > spanR + xTol)
            {
                return false;
            }

            var barRowFrac = ((p0.Y + p1.Y) * 0.5 - y0) / Math.Max(1, (double)roiH);
            return barRowFrac <= 0.62;
        }

        /// <summary>
        /// Accepts a bar drawn above its label, or a bar that ends before the label with a gap of
        /// at most max(32, 5.5% of width). Example at width 1000: gaps from 12 to 55 px are
        /// accepted.
        /// </summary>
        private static bool IsScaleBarCompatibleWithTextLayout(
            float textCenterPx,
            Point2f p0,
            Point2f p1,
            int y0,
            int roiH,
            int fullW)
        {
            if (IsScaleBarAboveTextRowLayout(textCenterPx, p0, p1, y0, roiH, fullW))
            {
                return true;
            }

            if (!IsLeftCornerScaleBarEndsBeforeText(textCenterPx, p0, p1, fullW))
            {
                return false;
            }

            var spanR = Math.Max(p0.X, p1.X);
            const double maxGapPastTextLeft = 0.055;
            if (textCenterPx - spanR > Math.Max(32, fullW * maxGapPastTextLeft))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// bin is a crop whose origin is (xOffset, yOffset) in the image. For each row, the bright
        /// run nearest the text on each side is joined across the label into one bar. Results are
        /// returned in image coordinates.
        /// </summary>
        private static bool TryFindHorizontalBarSplitByTextGap(
            Mat bin,
            int xOffset,
            int yOffset,
            int fullW,
            float textCenterPx,
            out double lengthPx,
            out Point2f p0,
            out Point2f p1)
        {
            lengthPx = 0;
            p0 = default;
            p1 = default;
            if (bin == null || bin.Empty())
            {
                return false;
            }

            // Text outside the crop is clamped to the nearest crop column, so the left/right split
            // still has a reference point.
            var textLocalX = (int)Math.Round(textCenterPx - xOffset);
            textLocalX = Math.Max(0, Math.Min(bin.Cols - 1, textLocalX));
            // Runs must keep max(10, 2.2% of width) of clearance from the text center. The minimum
            // segment length is based on the crop width rather than the full width.
            var textClear = Math.Max(10, (int)(fullW * 0.022));
            var minSegLen = Math.Max(8, bin.Cols / 28);

            const double maxRowFrac = 0.58;
            var bestScore = double.NegativeInfinity;
            var bestY = -1;
            var bestLeft = 0;
            var bestRight = 0;

            for (var yLocal = 0; yLocal < bin.Rows; yLocal++)
            {
                var runs = CollectBrightRunsOnRow(bin, yLocal);
                (int Item1, int Item2) leftRun = default;
                var hasLeft = false;
                (int Item1, int Item2) rightRun = default;
                var hasRight = false;

                foreach (var r in runs)
                {
                    var len = r.Item2 - r.Item1;
                    if (len < minSegLen)
                    {
                        continue;
                    }

                    // Of the runs left of the text, the one ending closest to it is kept. Of the
                    // runs to the right, the one starting closest to it is kept.
                    if (r.Item2 <= textLocalX - textClear)
                    {
                        if (!hasLeft || r.Item2 > leftRun.Item2)
                        {
                            leftRun = r;
                            hasLeft = true;
                        }
                    }
                    else if (r.Item1 >= textLocalX + textClear)
                    {
                        if (!hasRight || r.Item1 < rightRun.Item1)
                        {
                            rightRun = r;
                            hasRight = true;
                        }
                    }
                }

                if (!hasLeft || !hasRight)
                {
                    continue;
                }

                // A joined span shorter than max(32, 3.5% of width) is ignored.
                var mergedLen = rightRun.Item2 - leftRun.Item1;
                if (mergedLen < Math.Max(32.0, fullW * 0.035))
                {
                    continue;
                }

                var midPos = (leftRun.Item1 + rightRun.Item2) * 0.5;
                var rowFracLocal = yLocal / Math.Max(1d, (double)(bin.Rows - 1));
                // The score is the merged length minus a quarter of the midpoint's offset from the
                // text. Rows below 58% lose 120 per unit of fraction. Higher rows gain up to 6.3
                // at a fraction of 0.42, falling to 0 at the top row.
                var score = mergedLen - Math.Abs(midPos - textLocalX) * 0.25;
                if (rowFracLocal > maxRowFrac)
                {
                    score -= (rowFracLocal - maxRowFrac) * 120;
                }
                else
                {
                    score += (0.42 - Math.Abs(rowFracLocal - 0.42)) * 15;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    bestY = yLocal;
                    bestLeft = leftRun.Item1;
                    bestRight = rightRun.Item2;
                }
            }

            if (bestY < 0 || bestRight <= bestLeft)
            {
                return false;
            }

            var rowGlobal = bestY + yOffset;
            p0 = new Point2f(xOffset + bestLeft, rowGlobal);
            p1 = new Point2f(xOffset + bestRight, rowGlobal);
            // Length is end minus start with inclusive ends, which matches how the strip scan
            // measures runs.
            lengthPx = bestRight - bestLeft;
            return true;
        }

        /// <summary>
        ///     在二值图的指定行（含上下相邻行）采集亮像素连续游程。
        /// </summary>
        private static List<(int start, int end)> CollectBrightRunsOnRow(
            Mat bin,
            int yLocal)
        {
            // bin must be a single-channel 8-bit image because pixels are read as bytes. A column
            // counts as bright if any of the rows y-1..y+1 (clamped to the image) is non-zero,
            // which bridges bars that shift by one row. Runs come out in ascending x order and do
            // not overlap.
            var runs = new List<(int start, int end)>();
            var start = -1;
            var span = bin.Cols;

            for (var x = 0; x < span; x++)
            {
                var dense = false;
                for (var sy = Math.Max(0, yLocal - 1); sy <= Math.Min(bin.Rows - 1, yLocal + 1); sy++)
                {
                    if (bin.Get<byte>(sy, x) <= 0)
                    {
                        continue;
                    }

                    dense = true;
                    break;
                }

                if (dense)
                {
                    if (start < 0)
                    {
                        start = x;
                    }
                }
                else if (start >= 0)
                {
                    // Runs are stored as inclusive (start, end) pairs, and single-pixel runs are
                    // dropped. Example: bright columns 3–5 give (3, 5).
                    if (x - 1 > start)
                    {
                        runs.Add((start, x - 1));
                    }

                    start = -1;
                }
            }

            // A run still open at the last column is closed there, again only when it covers at
            // least two pixels.
            if (start >= 0 && bin.Cols - 1 > start)
            {
                runs.Add((start, bin.Cols - 1));
            }

            return runs;
        }
    }
}
