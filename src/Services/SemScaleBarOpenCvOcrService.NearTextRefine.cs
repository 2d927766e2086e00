/*
 * Finds a scale bar in the bottom info strip of a BGR image near a given text center, and returns
 * its pixel length and two endpoints. TryRefineScaleBarNearTextCenter gathers the text-center
 * candidates and sets layout flags from the expected nanometer value. It then tries detection
 * paths in a fixed order and returns on the first success. Most detectors here convert a region to
 * gray, apply ApplyClaheForBottomBarTicks, binarize at max(145, mean + 42) and score bright
 * horizontal runs. One StringBuilder trace collects the outcome of each path and is passed to
 * AppendScaleBarTrace before every return after the input checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using OpenCvSharp;
namespace EVNERIA.Services
{
    internal static partial class SemScaleBarOpenCvOcrService
    {
        /// <summary>
        /// Looks for a bar inside a window centered on the text. It tries
        /// TryFindHorizontalBarSplitByTextGap first and falls back to
        /// TryFindCenteredLongHorizontalRunByRows. It then checks the row position, refines the
        /// ends, checks the length and checks that some text center lies inside the span. Any
        /// failure returns false with a trace line.
        /// </summary>
        private static bool TryDetectScaleBarSplitAroundText(Mat bgr, int y0, int roiH, int fullW, float textCenterPx, IReadOnlyList<float> validateTextCenters, StringBuilder trace, out double lengthPx, out Point2f p0, out Point2f p1)
        {
            lengthPx = 0;
            p0 = default(Point2f);
            p1 = default(Point2f);
            // Half-width is 28% of the image width, at least 100 px. For fullW = 1000 and a text
            // center of 500, half = 280 and the window is [220, 780]. For a center of 50 it is
            // clamped to [0, 330].
            int half = Math.Max(100, (int)((double)fullW * 0.28));
            int x0w = Math.Max(0, (int)Math.Floor((double)textCenterPx - (double)half));
            int x1w = Math.Min(fullW, (int)Math.Ceiling((double)textCenterPx + (double)half));
            int w = x1w - x0w;
            // The window shrinks near the image edges. It can even be empty or negative when the
            // center lies beyond the right edge, so tiny windows and strips are rejected before
            // the Rect is built.
            if (w < 48 || roiH < 4)
            {
                trace?.AppendLine("  split-around-text = skipped (window too small)");
                return false;
            }
            trace?.AppendLine("  split-around-text = [" + x0w.ToString(CultureInfo.InvariantCulture) + ", " + x1w.ToString(CultureInfo.InvariantCulture) + "]");
            // The Mat(Mat, Rect) constructor gives a view into bgr. Disposing it releases only
            // this header, not the source image.
            using (Mat roi = new Mat(bgr, new Rect(x0w, y0, w, roiH)))
            using (Mat gray = new Mat())
            using (Mat bin = new Mat())
            {
                Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                ApplyClaheForBottomBarTicks(gray, gray);
                double meanG = Cv2.Mean(gray).Val0;
                // The threshold follows the region's brightness but never drops below 145. A mean
                // of 80 gives 145, and a mean of 120 gives 162.
                int thr = Math.Max(145, (int)(meanG + 42.0));
                Cv2.Threshold(gray, bin, (double)thr, (double)byte.MaxValue, ThresholdTypes.Binary);
                // The second finder runs only if the first fails. Both write the same out values,
                // so the result comes from whichever one succeeded.
                if (!TryFindHorizontalBarSplitByTextGap(bin, x0w, y0, fullW, textCenterPx, out lengthPx, out p0, out p1) && !TryFindCenteredLongHorizontalRunByRows(bin, x0w, y0, textCenterPx, out lengthPx, out p0, out p1))
                {
                    trace?.AppendLine("  split-around-text = miss");
                    return false;
                }
                // Gives the bar's depth within the strip as a fraction of roiH. With y0 = 900,
                // roiH = 100 and p0.Y = 960 the fraction is 0.60, which exceeds 0.52 and is
                // rejected.
                double barRowFrac = ((double)p0.Y - (double)y0) / Math.Max(1.0, roiH);
                if (barRowFrac > 0.52)
                {
                    trace?.AppendLine("  split-around-text = rejected (bar row too low, frac = " + barRowFrac.ToString("F2", CultureInfo.InvariantCulture) + ")");
                    return false;
                }
                // End-cap refinement may move p0, p1 and lengthPx in place, so the length check
                // below applies to the refined span.
                TryRefineBrightStripScaleBarByEndCaps(bin, y0, ref p0, ref p1, ref lengthPx);
                trace?.AppendLine("  split-around-text row y = " + p0.Y.ToString("F1", CultureInfo.InvariantCulture));
                // The minimum length is 3.5% of the width, at least 32 px. For fullW = 1000 that
                // is 35 px.
                if (lengthPx < Math.Max(32.0, (double)fullW * 0.035))
                {
                    trace?.AppendLine("  split-around-text = rejected as too short, len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                    return false;
                }
                // The primary text center is tried first, then every validation center, so a bar
                // passes if any known text sits inside its span.
                if (!IsScaleTextEmbeddedInBarSpan(textCenterPx, p0, p1, fullW) && !IsScaleTextEmbeddedInAnyCandidateSpan(validateTextCenters, p0, p1, fullW))
                {
                    trace?.AppendLine("  split-around-text = rejected (text not embedded in bar span)");
                    return false;
                }
                trace?.AppendLine("  split-around-text = success, span = [" + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", " + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                return true;
            }
        }
        /// <summary>
        /// Passes no alternate centers and 0 for the expected nanometers. A value of 0 leaves every
        /// scale-range flag in the main overload false.
        /// </summary>
        public static bool TryRefineScaleBarNearTextCenter(Mat bgr, float textCenterPx, out double lengthPx, out Point2f p0, out Point2f p1)
        {
            return TryRefineScaleBarNearTextCenter(bgr, textCenterPx, null, 0.0, out lengthPx, out p0, out p1);
        }

        /// <summary>
        /// Passes 0 for the expected nanometers, which the main overload logs as unknown.
        /// </summary>
        public static bool TryRefineScaleBarNearTextCenter(Mat bgr, float textCenterPx, IReadOnlyList<float> alternateTextCenterXs, out double lengthPx, out Point2f p0, out Point2f p1)
        {
            return TryRefineScaleBarNearTextCenter(bgr, textCenterPx, alternateTextCenterXs, 0.0, out lengthPx, out p0, out p1);
        }

        /// <summary>
        /// Main entry point. It tries the paths in order: instrument-green, left windows, mm left
        /// strip, vertical ticks, split-around-text (in the µm range), strip scan, nm left strip,
        /// split-around-text again, and finally mm recovery. The first success returns true with
        /// lengthPx, p0 and p1 set.
        /// </summary>
        public static bool TryRefineScaleBarNearTextCenter(Mat bgr, float textCenterPx, IReadOnlyList<float> alternateTextCenterXs, double expectedNanometers, out double lengthPx, out Point2f p0, out Point2f p1)
        {
            StringBuilder trace = new StringBuilder();
            lengthPx = 0.0;
            p0 = default(Point2f);
            p1 = default(Point2f);
            if (bgr == null || bgr.Empty() || textCenterPx < 0f)
            {
                AppendScaleBarTrace("Local refine skipped: invalid image or text center.");
                return false;
            }
            int fullW = bgr.Width;
            int fullH = bgr.Height;
            // If no preferred strip is found, the bottom 16% of the image is used, at least 8
            // rows. For fullH = 768 this gives roiH = 122 and y0 = 646.
            if (!TryGetPreferredBottomInfoStrip(bgr, out var y0, out var roiH) || roiH < 4)
            {
                roiH = Math.Max(8, (int)((double)fullH * 0.16));
                y0 = fullH - roiH;
            }
            // The primary center is always first. Alternates go through
            // AddScaleTextCenterCandidate, which also receives the image width.
            List<float> textCandidates = new List<float>();
            textCandidates.Add(textCenterPx);
            if (alternateTextCenterXs != null)
            {
                foreach (float cx in alternateTextCenterXs)
                {
                    AddScaleTextCenterCandidate(textCandidates, cx, fullW);
                }
            }
            // The ranges are in nanometers. nanometerScale is [1000, 500000), shortNmScale is (0,
            // 1000) and preferMmLeftLayout is [1e6, 2.5e7]. A value of 2000 sets only
            // nanometerScale, and 5e6 sets only the mm flag. Values in [500000, 1e6), values above
            // 2.5e7, and 0 set none of the three flags.
            bool nanometerScale = expectedNanometers >= 1000.0 && expectedNanometers < 500000.0;
            bool shortNmScale = expectedNanometers > 0.0 && expectedNanometers < 1000.0;
            bool preferMmLeftLayout = expectedNanometers >= 1000000.0 && expectedNanometers <= 2.5E+07;
            bool tryLeftWindow = ShouldTryLeftWindowRefine(textCandidates, fullW, expectedNanometers);
            float scaleTextAnchorPx = preferMmLeftLayout
                ? PickMmScaleTextAnchorPx(textCandidates, fullW)
                : PickLeftScaleTextAnchorPx(textCandidates, textCenterPx, fullW, expectedNanometers);
            // A negative anchor from either picker falls back to the primary center, which is
            // known to be non-negative after the input check.
            if (scaleTextAnchorPx < 0f)
            {
                scaleTextAnchorPx = textCenterPx;
            }
            trace.AppendLine("Local refine");
            trace.AppendLine("  textCenterX = " + textCenterPx.ToString("F1", CultureInfo.InvariantCulture));
            trace.AppendLine("  leftAnchorX = " + scaleTextAnchorPx.ToString("F1", CultureInfo.InvariantCulture));
            trace.AppendLine("  textCenters = [" + string.Join(", ", textCandidates.ConvertAll((float v) => v.ToString("F1", CultureInfo.InvariantCulture))) + "]");
            trace.AppendLine("  expectedNm = " + ((expectedNanometers > 0.0) ? expectedNanometers.ToString("F1", CultureInfo.InvariantCulture) : "(unknown)"));
            trace.AppendLine("  bottomStrip = y" + y0.ToString(CultureInfo.InvariantCulture) + " h" + roiH.ToString(CultureInfo.InvariantCulture));
            // The instrument-green path uses its own strip bounds (sy0, sh), separate from y0 and
            // roiH used by the other paths.
            GetBottomStripForInstrumentGreen(bgr, out var sy0, out var sh);
            float gateAnchor = ((scaleTextAnchorPx >= 0f) ? scaleTextAnchorPx : textCenterPx);
            int greenPxInStrip = CountInstrumentGreenPixelsInBottomLeftStrip(bgr, sy0, sh, fullW);
            trace.AppendLine("  instrument-green strip = y" + sy0.ToString(CultureInfo.InvariantCulture) + " h" + sh.ToString(CultureInfo.InvariantCulture) + ", greenPx = " + greenPxInStrip.ToString(CultureInfo.InvariantCulture));
            if (ShouldTryInstrumentGreenScaleBarPath(bgr, sy0, sh, fullW, gateAnchor))
            {
                // The primary center and the anchor are added without a duplicate check.
                // Alternates are skipped when they lie within max(8, 1% of width) of an entry
                // already present, so for fullW = 1200 the tolerance is 12 px.
                List<float> igTextCandidates = new List<float>();
                igTextCandidates.Add(textCenterPx);
                igTextCandidates.Add(scaleTextAnchorPx);
                if (alternateTextCenterXs != null)
                {
                    foreach (float cx in alternateTextCenterXs)
                    {
                        if (cx >= 0f && !igTextCandidates.Exists((float v) => Math.Abs(v - cx) < Math.Max(8f, (float)fullW * 0.01f)))
                        {
                            igTextCandidates.Add(cx);
                        }
                    }
                }
                // A final attempt passes -1 as the text center after all real centers have failed.
                igTextCandidates.Add(-1f);
                foreach (float textCx in igTextCandidates)
                {
                    if (TryDetectInstrumentGreenScaleBarInLeftStrip(bgr, sy0, sh, fullW, textCx, trace, "  instrument-green", out lengthPx, out p0, out p1))
                    {
                        AppendScaleBarTrace(trace.ToString().Trim());
                        return true;
                    }
                }
                trace.AppendLine("  instrument-green = miss");
            }
            else
            {
                trace.AppendLine("  instrument-green = skipped (gate: greenPx=" + greenPxInStrip.ToString(CultureInfo.InvariantCulture) + ", anchorX=" + gateAnchor.ToString("F1", CultureInfo.InvariantCulture) + ")");
            }
            // Left-window anchors are the picked anchor plus points at 10%, 14%, 18% and 22% of
            // the width. A point is dropped when it lies within max(12, 1.5% of width) of an
            // anchor already kept.
            if (tryLeftWindow)
            {
                List<float> leftRefineAnchors = new List<float>();
                if (scaleTextAnchorPx >= 0f)
                {
                    leftRefineAnchors.Add(scaleTextAnchorPx);
                }
                float[] additionalLeftAnchorFractions = new float[4] { 0.1f, 0.14f, 0.18f, 0.22f };
                foreach (float frac in additionalLeftAnchorFractions)
                {
                    float anchorCandidate = frac * fullW;
                    bool duplicate = false;
                    foreach (float existing in leftRefineAnchors)
                    {
                        // For fullW = 1000 the tolerance is 15 px. With an anchor at 145, the
                        // point at 140 is dropped, while 100, 180 and 220 are kept, tried in that
                        // order after 145.
                        if (Math.Abs(existing - anchorCandidate) < Math.Max(12f, (float)fullW * 0.015f))
                        {
                            duplicate = true;
                            break;
                        }
                    }
                    if (!duplicate)
                    {
                        leftRefineAnchors.Add(anchorCandidate);
                    }
                }
                foreach (float leftAnchor in leftRefineAnchors)
                {
                    if (TryRefineScaleBarLeftWindow(bgr, y0, roiH, fullW, leftAnchor, textCandidates, expectedNanometers, trace, out lengthPx, out p0, out p1))
                    {
                        AppendScaleBarTrace(trace.ToString().Trim());
                        return true;
                    }
                }
            }
            else
            {
                trace.AppendLine("  left-window = skipped (right-half scale text or µm layout)");
            }
            // This dedicated mm detector runs only when the expected value lies in the mm range.
            if (preferMmLeftLayout && TryRefineMmScaleBarInLeftStrip(bgr, y0, roiH, fullW, scaleTextAnchorPx, textCandidates, trace, out lengthPx, out p0, out p1))
            {
                AppendScaleBarTrace(trace.ToString().Trim());
                return true;
            }
            // The vertical-tick detector is tried for every scale range, including an unknown one.
            if (TryRefineVerticalTickScaleBar(bgr, y0, roiH, fullW, textCandidates, expectedNanometers, trace, out lengthPx, out p0, out p1))
            {
                AppendScaleBarTrace(trace.ToString().Trim());
                return true;
            }
            // The mm left-corner layout turns off both split-around-text attempts further down.
            bool leftCornerTextBelow = preferMmLeftLayout && HasLeftCornerScaleTextCandidate(textCandidates, fullW);
            if (leftCornerTextBelow)
            {
                trace.AppendLine("  split-around-text = skipped (mm left-corner text-below-bar layout)");
            }
            // In the µm range, split-around-text runs before the strip scan. Other ranges that are
            // not short nm reach it only after the strip scan, at the later call.
            if (nanometerScale && !leftCornerTextBelow && TryDetectScaleBarSplitAroundAnyTextCenter(bgr, y0, roiH, fullW, textCandidates, trace, out lengthPx, out p0, out p1))
            {
                AppendScaleBarTrace(trace.ToString().Trim());
                return true;
            }
            // The strip scan is skipped for short nm values and for the mm range.
            if (!shortNmScale && !preferMmLeftLayout && TryRefineScaleBarByBottomStripScan(bgr, y0, roiH, fullW, textCandidates, expectedNanometers, trace, out lengthPx, out p0, out p1))
            {
                AppendScaleBarTrace(trace.ToString().Trim());
                return true;
            }
            // Short nm values have one more detector, the left half-width strip scan below.
            if (shortNmScale)
            {
                trace.AppendLine("  strip-scan = skipped (nm corner scale uses left-window only)");
                if (TryRefineNmScaleBarInLeftStrip(bgr, y0, roiH, fullW, textCenterPx, textCandidates, expectedNanometers, trace, out lengthPx, out p0, out p1))
                {
                    AppendScaleBarTrace(trace.ToString().Trim());
                    return true;
                }
            }
            if (!shortNmScale && !leftCornerTextBelow && TryDetectScaleBarSplitAroundAnyTextCenter(bgr, y0, roiH, fullW, textCandidates, trace, out lengthPx, out p0, out p1))
            {
                AppendScaleBarTrace(trace.ToString().Trim());
                return true;
            }
            trace.AppendLine("  all refine paths = miss");
            // This is a last-resort recovery for the mm range. It applies only when the anchor
            // lies in the left 28% of the width.
            if (preferMmLeftLayout && scaleTextAnchorPx >= 0f && scaleTextAnchorPx <= (float)fullW * 0.28f && TryRecoverLeftMmScaleBarSpan(bgr, scaleTextAnchorPx, out lengthPx, out p0, out p1))
            {
                trace.AppendLine("  mm-left-recover = success, span = [" + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", " + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                AppendScaleBarTrace(trace.ToString().Trim());
                return true;
            }
            AppendScaleBarTrace(trace.ToString().Trim());
            return false;
        }

        /// <summary>
        /// Public recovery for a mm bar in the left corner. It uses the same bottom-strip fallback
        /// as the main method, tries the upper-row end-cap detector and then the left vertical-tick
        /// detector. Each hit is logged straight through AppendScaleBarTrace.
        /// </summary>
        public static bool TryRecoverLeftMmScaleBarSpan(Mat bgr, float scaleTextCenterPx, out double lengthPx, out Point2f p0, out Point2f p1)
        {
            lengthPx = 0.0;
            p0 = default(Point2f);
            p1 = default(Point2f);
            if (bgr == null || bgr.Empty() || scaleTextCenterPx < 0f)
            {
                return false;
            }
            int fullW = bgr.Width;
            if (!TryGetPreferredBottomInfoStrip(bgr, out var y0, out var roiH) || roiH < 4)
            {
                int fullH = bgr.Height;
                roiH = Math.Max(8, (int)((double)fullH * 0.16));
                y0 = fullH - roiH;
            }
            if (TryDetectMmScaleBarUpperRowEndCaps(bgr, y0, roiH, fullW, scaleTextCenterPx, out lengthPx, out p0, out p1))
            {
                AppendScaleBarTrace("Recover left mm scale: upper-row end-cap span = [" + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", " + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                return true;
            }
            if (TryDetectLeftVerticalTickScaleSpan(bgr, y0, fullW, roiH, out lengthPx, out p0, out p1))
            {
                AppendScaleBarTrace("Recover left mm scale: left vertical-tick span = [" + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", " + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scans the top 46% of rows in a left region, 38% of the width and at least 72 px wide,
        /// for bright runs. Each run is turned into a strip candidate, and the best-scoring
        /// candidate that meets the length, margin and layout limits is kept.
        /// </summary>
        private static bool TryDetectMmScaleBarUpperRowEndCaps(Mat bgr, int y0, int roiH, int fullW, float textAnchorPx, out double lengthPx, out Point2f p0, out Point2f p1)
        {
            lengthPx = 0.0;
            p0 = default(Point2f);
            p1 = default(Point2f);
            int leftW = Math.Max(72, (int)((double)fullW * 0.38));
            double minLen = Math.Max(36.0, (double)fullW * 0.05);
            // Length must lie in [max(36, 5% of width), 32% of width]. For fullW = 1000 this is
            // [50, 320].
            double maxLen = (double)fullW * 0.32;
            int minRun = Math.Max(6, fullW / 40);
            double topYFracMax = 0.46;
            double minLeftMarginPx = (double)fullW * 0.02;
            ScaleBarStripCandidate? bestCandidate = null;
            double bestStripScore = double.NegativeInfinity;
            using (Mat leftRoi = new Mat(bgr, new Rect(0, y0, leftW, roiH)))
            using (Mat gray = new Mat())
            using (Mat bin = new Mat())
            {
                Cv2.CvtColor(leftRoi, gray, ColorConversionCodes.BGR2GRAY);
                ApplyClaheForBottomBarTicks(gray, gray);
                double meanG = Cv2.Mean(gray).Val0;
                int thr = Math.Max(145, (int)(meanG + 42.0));
                Cv2.Threshold(gray, bin, (double)thr, (double)byte.MaxValue, ThresholdTypes.Binary);
                for (int row = 0; row < bin.Rows; row++)
                {
                    // Row indices map to 0..1 across the strip. Rows only increase, so the loop
                    // can stop at the first row past 0.46.
                    double rowFrac = (double)row / Math.Max(1.0, bin.Rows - 1);
                    if (rowFrac > topYFracMax)
                    {
                        break;
                    }
                    foreach (var run in CollectBrightRunsOnRow(bin, row))
                    {
                        int xa = run.Item1;
                        int xb = run.Item2;
                        // Runs shorter than max(6, fullW / 40) are skipped before a candidate is
                        // built.
                        if (xb - xa < minRun)
                        {
                            continue;
                        }
                        ScaleBarStripCandidate strip = BuildStripCandidateFromSpan(bin, y0, row, xa, xb, roiH, false);
                        if (!(strip.LengthPx < minLen) && !(strip.LengthPx > maxLen))
                        {
                            float l0 = Math.Min(strip.P0.X, strip.P1.X);
                            // The bar's left end must lie within 2% of the width from the image
                            // edge. The text-layout check applies only when a non-negative anchor
                            // is given.
                            if (!(l0 > minLeftMarginPx) && (textAnchorPx < 0f || IsScaleBarAboveTextRowLayout(textAnchorPx, strip.P0, strip.P1, y0, roiH, fullW)))
                            {
                                // Higher rows, end caps (28 against 10) and shorter spans are
                                // favored, with an extra penalty past 18% of width. For fullW =
                                // 1000, rowFrac 0.1 with end caps: length 100 scores 36 + 28 − 30
                                // = 34, while length 200 scores 36 + 28 − 60 − 8 = −4.
                                double score = ((0.46 - rowFrac) * 100.0) + (strip.HasEndCaps ? 28.0 : 10.0) - strip.LengthPx * 0.3 - Math.Max(0.0, strip.LengthPx - (double)fullW * 0.18) * 0.4;
                                if (score > bestStripScore)
                                {
                                    bestStripScore = score;
                                    bestCandidate = strip;
                                }
                            }
                        }
                    }
                }
            }
            if (!bestCandidate.HasValue)
            {
                return false;
            }
            ScaleBarStripCandidate best = bestCandidate.Value;
            lengthPx = best.LengthPx;
            p0 = best.P0;
            p1 = best.P1;
            return true;
        }
        /// <summary>
        /// Tries two windows that start at x = 0. The tight one ends just left of the text. The
        /// wide one reaches past the text and covers at least 30% of the width. Each hit must pass
        /// length, layout and side checks. Expected values in [1e6, 2.5e7] get one more wide mm
        /// window.
        /// </summary>
        private static bool TryRefineScaleBarLeftWindow(Mat bgr, int y0, int roiH, int fullW, float textCenterPx, IReadOnlyList<float> textCenterCandidates, double expectedNanometers, StringBuilder trace, out double lengthPx, out Point2f p0, out Point2f p1)
        {
            lengthPx = 0.0;
            p0 = default(Point2f);
            p1 = default(Point2f);
            // Minimum length depends on the range. For fullW = 1000 it is 65 below 5000 nm, 70 in
            // [500000, 2.5e7], and 80 otherwise, including unknown values.
            double minLen = ((expectedNanometers > 0.0) && (expectedNanometers < 5000.0)) ? Math.Max(50.0, (double)fullW * 0.065) : (((expectedNanometers >= 500000.0 && expectedNanometers <= 2.5E+07)) ? Math.Max(45.0, (double)fullW * 0.07) : Math.Max(70.0, (double)fullW * 0.08));
            int anchorPad = Math.Max(10, (int)((double)fullW * 0.012));
            int x1Tight = Math.Max(0, Math.Min(fullW, (int)Math.Floor((double)textCenterPx - (double)anchorPad)));
            float extent = Math.Max(28f, (float)fullW * 0.05f);
            // For fullW = 1000 and a text center of 150, the pad is 12, so x1Tight = 138. The
            // extent is 50, so x1Wide = 200, raised to the 30% floor of 300.
            int x1Wide = Math.Min(fullW, Math.Max(x1Tight + 8, (int)Math.Ceiling((double)(textCenterPx + extent))));
            x1Wide = Math.Min(fullW, Math.Max(x1Wide, (int)((double)fullW * 0.3)));
            Tuple<int, bool, string>[] windows = new Tuple<int, bool, string>[2]
            {
            Tuple.Create(x1Tight, true, "left-window"),
            Tuple.Create(x1Wide, false, "left-window-wide")
            };
            foreach (Tuple<int, bool, string> window in windows)
            {
                trace.AppendLine("  " + window.Item3 + " = [0, " + window.Item1.ToString(CultureInfo.InvariantCulture) + "]");
                if (!TryRefineScaleBarInLocalWindow(bgr, y0, roiH, fullW, textCenterPx, 0, window.Item1, window.Item2, false, 0.92f, trace, window.Item3, out lengthPx, out p0, out p1))
                {
                    trace.AppendLine("  " + window.Item3 + " = miss");
                    continue;
                }
                if (lengthPx < minLen || !IsScaleBarCompatibleWithTextLayout(textCenterPx, p0, p1, y0, roiH, fullW))
                {
                    trace.AppendLine("  " + window.Item3 + " = rejected, len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                    continue;
                }
                double midX = ((double)Math.Min(p0.X, p1.X) + (double)Math.Max(p0.X, p1.X)) * 0.5;
                // For expected values below 5000 nm, a span whose midpoint is right of 40% of the
                // width is rejected.
                if (expectedNanometers > 0.0 && expectedNanometers < 5000.0 && midX > (double)fullW * 0.4)
                {
                    trace.AppendLine("  " + window.Item3 + " = rejected (nm scale bar should be on left, midX = " + midX.ToString("F1", CultureInfo.InvariantCulture) + ")");
                    continue;
                }
                // When any text center lies in the right half and the expected value is at least
                // 1000, spans centered left of 38% of the width are rejected. The exemption is an
                // expected value in [500000, 2.5e7] together with a text center within the left
                // 32%.
                if (HasRightHalfScaleTextCandidate(textCenterCandidates, fullW) && expectedNanometers >= 1000.0 && (expectedNanometers < 500000.0 || expectedNanometers > 2.5E+07 || !(textCenterPx <= (float)fullW * 0.32f)) && midX < (double)fullW * 0.38)
                {
                    trace.AppendLine("  " + window.Item3 + " = rejected (span on metadata side, midX = " + midX.ToString("F1", CultureInfo.InvariantCulture) + ")");
                    continue;
                }
                trace.AppendLine("  " + window.Item3 + " = success, span = [" + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", " + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                return true;
            }
            if (expectedNanometers >= 1000000.0 && expectedNanometers <= 2.5E+07)
            {
                // The mm fallback window covers 42% of the width, at least 80 px, and also
                // requires the bar to sit above the text row.
                int wideX1 = Math.Max(80, (int)((double)fullW * 0.42));
                trace.AppendLine("  left-window-mm = [0, " + wideX1.ToString(CultureInfo.InvariantCulture) + "]");
                if (TryRefineScaleBarInLocalWindow(bgr, y0, roiH, fullW, textCenterPx, 0, wideX1, false, false, 0.38f, trace, "left-window-mm", out lengthPx, out p0, out p1) && lengthPx >= minLen && IsScaleBarAboveTextRowLayout(textCenterPx, p0, p1, y0, roiH, fullW))
                {
                    trace.AppendLine("  left-window-mm = success, span = [" + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", " + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
                    return true;
                }
                trace.AppendLine("  left-window-mm = miss");
            }
            return false;
        }
        /// <summary>
        /// Scans the left half of the strip for bright runs with end caps. A run is accepted in one
        /// of two forms: a span ending before the anchor text, labeled "classic", or a span
        /// starting at least max(55, 10% of width) right of the anchor. Neither form may contain
        /// the anchor. The highest score wins if it is at least 45.
        /// </summary>
        private static bool TryRefineNmScaleBarInLeftStrip(Mat bgr, int y0, int roiH, int fullW, float primaryTextCenterPx, IReadOnlyList<float> textCenterCandidates, double expectedNanometers, StringBuilder trace, out double lengthPx, out Point2f p0, out Point2f p1)
        {
            lengthPx = 0;
            p0 = default(Point2f);
            p1 = default(Point2f);
            int x1Strip = Math.Max(80, (int)((double)fullW * 0.5));
            // Minimum lengths are max(48, 6.5%) for the classic form and max(28, 4%) for the form
            // right of the anchor. Both forms share a maximum of 30% of the width.
            double minLen = Math.Max(48.0, (double)fullW * 0.065);
            double minLenZeiss = Math.Max(28.0, (double)fullW * 0.04);
            double maxLen = (double)fullW * 0.3;
            int minRun = Math.Max(8, fullW / 32);
            float leftAnchor = PickLeftScaleTextAnchorPx(textCenterCandidates, primaryTextCenterPx, fullW, expectedNanometers);
            if (leftAnchor < 0f)
            {
                leftAnchor = primaryTextCenterPx;
            }
            // For an anchor at 200 and fullW = 1000, candidates of the second form must start at
            // or beyond 300.
            float zeissMinLeftExclusive = leftAnchor + Math.Max(55f, (float)fullW * 0.1f);
            double bestScore = double.NegativeInfinity;
            ScaleBarStripCandidate? bestCandidate = null;
            string bestKind = string.Empty;
            trace.AppendLine("  nm-left-strip = [0, " + x1Strip.ToString(CultureInfo.InvariantCulture) + "]");
            trace.AppendLine("  nm-left-strip anchor = " + leftAnchor.ToString("F1", CultureInfo.InvariantCulture) + ", zeissMinLeft = " + zeissMinLeftExclusive.ToString("F1", CultureInfo.InvariantCulture));
            using (Mat leftRoi = new Mat(bgr, new Rect(0, y0, x1Strip, roiH)))
            using (Mat gray = new Mat())
            using (Mat bin = new Mat())
            {
                Cv2.CvtColor(leftRoi, gray, ColorConversionCodes.BGR2GRAY);
                ApplyClaheForBottomBarTicks(gray, gray);
                double meanG = Cv2.Mean(gray).Val0;
                int thr = Math.Max(145, (int)(meanG + 42.0));
                Cv2.Threshold(gray, bin, (double)thr, (double)byte.MaxValue, ThresholdTypes.Binary);
                for (int row = 0; row < bin.Rows; row++)
                {
                    foreach (var run in CollectBrightRunsOnRow(bin, row))
                    {
                        int xa = run.Item1;
                        int xb = run.Item2;
                        if (xb - xa < minRun)
                        {
                            continue;
                        }
                        ScaleBarStripCandidate cand = BuildStripCandidateFromSpan(bin, y0, row, xa, xb, roiH, false);
                        if (!cand.HasEndCaps)
                        {
                            continue;
                        }
                        float l0 = Math.Min(cand.P0.X, cand.P1.X);
                        double endCapBonus = 0.0;
                        string kind = string.Empty;
                        double localMinLen = minLen;
                        if (leftAnchor >= 0f && IsLeftCornerScaleBarEndsBeforeText(leftAnchor, cand.P0, cand.P1, fullW) && !IsScaleTextEmbeddedInBarSpan(leftAnchor, cand.P0, cand.P1, fullW))
                        {
                            endCapBonus = 58.0;
                            kind = "classic";
                            localMinLen = minLen;
                        }
                        else
                        {
                            if (!(leftAnchor >= 0f) || !(l0 >= zeissMinLeftExclusive) || IsScaleTextEmbeddedInBarSpan(leftAnchor, cand.P0, cand.P1, fullW))
                            {
                                continue;
                            }
                            endCapBonus = 52.0;
                            kind = "zeiss";
                            localMinLen = minLenZeiss;
                        }
                        if (!(cand.LengthPx < localMinLen) && !(cand.LengthPx > maxLen))
                        {
                            double rowBonus = (double)row / Math.Max(1.0, bin.Rows - 1);
                            // The base score is 0.35 per px of length, plus the form bonus (58 or
                            // 52), plus 22. Rows in the top 55% add BlackStdMax scaled by how high
                            // the row is.
                            double score = cand.LengthPx * 0.35 + endCapBonus + 22.0;
                            if (rowBonus < 0.55)
                            {
                                score += BlackStdMax * (1.0 - rowBonus);
                            }
                            // Classic spans lose 0.05 per px of left-end x, which favors bars
                            // nearer the edge. The other form loses 0.03 per px of distance from
                            // its start threshold. A classic span 100 px long in a lower row
                            // starting at x = 20 scores 35 + 58 + 22 − 1 = 114.
                            score = ((!(kind == "classic")) ? (score - Math.Abs((double)l0 - (double)zeissMinLeftExclusive) * 0.03) : (score - (double)l0 * 0.05));
                            if (score > bestScore)
                            {
                                bestScore = score;
                                bestCandidate = cand;
                                bestKind = kind;
                            }
                        }
                    }
                }
            }
            // A best score below 45 counts as a miss even when some candidate was found.
            if (!bestCandidate.HasValue || bestScore < 45.0)
            {
                trace.AppendLine("  nm-left-strip = miss");
                return false;
            }
            ScaleBarStripCandidate best = bestCandidate.Value;
            lengthPx = best.LengthPx;
            p0 = best.P0;
            p1 = best.P1;
            trace.AppendLine("  nm-left-strip = success (" + bestKind + "), span = [" + Math.Min(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + ", " + Math.Max(p0.X, p1.X).ToString("F1", CultureInfo.InvariantCulture) + "], len = " + lengthPx.ToString("F1", CultureInfo.InvariantCulture));
            return true;
        }
    }
}
