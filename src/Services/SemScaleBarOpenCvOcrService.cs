/*
 * Finds the scale bar's pixel length and end points in an SEM image, and the horizontal position
 * of its value text. TryDetectLongestHorizontalScaleBar runs a fixed cascade of detectors over
 * strips near the bottom of the image and returns at the first accepted result. After each
 * tick-span detection it reads the shared LastVerticalTickPeakCount (above 18 counts as dense),
 * together with the span's x position, to decide whether to reject that span and try the left-tick
 * or mm end-cap detectors instead. Text location tries Tesseract on two strip heights, then a
 * sliding-window Tesseract pass that looks for expected tokens, then the WinRT service, and
 * records each attempt in LastScaleBarDebugTrace. The string-based estimators take a matched
 * token's position inside normalized OCR text and map it to an x pixel through
 * MapScaleTokenCenterFracForBottomBar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using OpenCvSharp;
using IOPath = System.IO.Path;
using IOSize = OpenCvSharp.Size;

namespace EVNERIA.Services
{
    /// <summary>
    /// 比例尺 µm / 比例尺 nm 且采集方式=SEM 时：优先 Tesseract（与版本记录一致，关掉后易「无底部左侧比例尺区域」），辅以 OpenCvSharp 与 WinRT。
    /// </summary>
    internal static partial class SemScaleBarOpenCvOcrService
    {
        /// <summary>
        /// Read right after each TryDetectVerticalTickScaleSpan call. A count above 18 makes the
        /// cascade distrust the span and try TryDetectLeftVerticalTickScaleSpan or
        /// TryDetectMmScaleBarUpperRowEndCaps first; a count of 18 or less lets a left-starting
        /// span be accepted.
        /// </summary>
        public static int LastVerticalTickPeakCount { get; private set; }

        /// <summary>
        /// Strip height, as a fraction of image height, for the first Tesseract pass and the first
        /// WinRT pass; the trace labels these passes "bottom36%".
        /// </summary>
        private const double BottomRegionFraction = 0.36;
        /// <summary>
        /// Fallback strip height for the focused OCR pass when no preferred bottom strip is found.
        /// For example, a 1000 px tall image gives a 160 px strip starting at y = 840 (never less
        /// than 8 px).
        /// </summary>
        private const double InfoStripHeightFraction = 0.16;
        private const double MaxBottomDarkRunFraction = 0.18;
        /// <summary>
        /// Upscale factor for the first Tesseract pass; the tighter second pass uses 4.8 instead.
        /// </summary>
        private const double TessOcrZoom = 3.5;
        private const double WinRtRightOnlyX0 = 0.42;
        private const double LeftScaleStripX1 = 0.38;

        /// <summary>
        /// 比例尺「µm/nm 数字—黑条—µm/nm 数字」：区块需基本接近纯黑底（与<b>闪灰点</b>区分：噪声常 &gt;38 均值或偏灰）。
        /// </summary>
        private const byte BlackMeanMax = 38;
        private const double BlackStdMax = 18.0;
        private const double MaxBottomBrightRunFraction = 0.16;

        private const double BrightScaleLeftRegionFraction = 0.42;
        private const double VerticalScaleRoiX0Fraction = 0.42;

        /// <summary>
        /// Strip height fraction for the second ("tight14%") Tesseract and WinRT passes.
        /// </summary>
        private const double ScaleTextStripHeightFraction = 0.14;

        private const int MinVerticalTickSegmentCount = 5;
        private const int MinReliableUiTickCount = 5;

        /// <summary>
        /// Returns false at once for a null, empty, or smaller-than-8-px image. Otherwise it walks
        /// the cascade and returns true at the first accepted detection. Every failed detector also
        /// writes to lengthPx, p0 and p1, so when the method returns false these hold whatever the
        /// last line detector left there. Some success paths do not set debug text, which is why
        /// the debug state is cleared first.
        /// </summary>
        public static bool TryDetectLongestHorizontalScaleBar(
            Mat bgr,
            out double lengthPx,
            out Point2f p0,
            out Point2f p1)
        {
            lengthPx = 0;
            p0 = p1 = new Point2f();
            SetScaleBarDetectDebug(0, "");
            if (bgr == null || bgr.Empty() || bgr.Height < 8 || bgr.Width < 8)
            {
                return false;
            }

            int h = bgr.Height;
            int w = bgr.Width;

            // First path: the light bottom strip, used only if it is at least 4 px tall and
            // ShouldTryInstrumentGreenScaleBarPath agrees before the green-bar search runs.
            if (TryGetPreferredBottomLightInfoStrip(bgr, out int lightBarY, out int lightBarH)
                && lightBarH >= 4
                && ShouldTryInstrumentGreenScaleBarPath(bgr, lightBarY, lightBarH, w, -1f)
                && TryDetectInstrumentGreenScaleBarInLeftStrip(bgr, lightBarY, lightBarH, w, -1f, null, null, out lengthPx, out p0, out p1))
            {
                SetScaleBarDetectDebug(0, "light-bar instrument green scale bar");
                return true;
            }

            if (TryGetPreferredBottomInfoStrip(bgr, out int botEarly, out int botHEarly)
                && botHEarly >= 4)
            {
                // The green-bar checks use their own strip from GetBottomStripForInstrumentGreen
                // rather than botEarly/botHEarly; the tick and bright-segment detectors below
                // still use botEarly.
                GetBottomStripForInstrumentGreen(bgr, out int gy, out int gH);
                if (ShouldTryInstrumentGreenScaleBarPath(bgr, gy, gH, w, -1f)
                    && TryDetectInstrumentGreenScaleBarInLeftStrip(bgr, gy, gH, w, -1f, null, null, out lengthPx, out p0, out p1))
                {
                    SetScaleBarDetectDebug(0, "bottom-bar instrument green scale bar");
                    return true;
                }

                // The final true argument is also passed in the first stack and lower-strip
                // passes; later repeats pass false.
                if (TryDetectVerticalTickScaleSpan(bgr, botEarly, w, botHEarly, out lengthPx, out p0, out p1, true))
                {
                    // tickMinX and tickSpan describe the tick span just found. The checks below
                    // use them as fractions of the width.
                    float tickMinX = Math.Min(p0.X, p1.X);
                    float tickSpan = Math.Max(p0.X, p1.X) - tickMinX;
                    // Even after a tick hit, a green bar in the green strip takes precedence and
                    // replaces the tick result.
                    if (TryDetectInstrumentGreenScaleBarInLeftStrip(bgr, gy, gH, w, -1f, null, null, out double gLen, out Point2f gP0, out Point2f gP1))
                    {
                        lengthPx = gLen;
                        p0 = gP0;
                        p1 = gP1;
                        // The debug text notes a correction when the tick span started beyond 24%
                        // of the width.
                        SetScaleBarDetectDebug(0, tickMinX > w * 0.24
                            ? "bottom-bar instrument green scale bar (corrected tick)"
                            : "bottom-bar instrument green scale bar");
                        return true;
                    }

                    // A span starting right of 25% of the width, or a dense peak count, is
                    // re-checked with the left-tick and mm end-cap detectors. If neither succeeds,
                    // control falls through to the checks below with the out values they wrote.
                    // Example: with w = 1000, tickMinX = 300 exceeds 250 and triggers this.
                    if (tickMinX > w * 0.25f || LastVerticalTickPeakCount > 18)
                    {
                        if (TryDetectLeftVerticalTickScaleSpan(bgr, botEarly, w, botHEarly, out double metaLen, out Point2f metaP0, out Point2f metaP1)
                            || TryDetectMmScaleBarUpperRowEndCaps(bgr, botEarly, botHEarly, w, -1f, out metaLen, out metaP0, out metaP1))
                        {
                            lengthPx = metaLen;
                            p0 = metaP0;
                            p1 = metaP1;
                            SetScaleBarDetectDebug(LastVerticalTickPeakCount,
                                "bottom-bar left mm scale bar (corrected metadata tick)");
                            return true;
                        }
                    }

                    // 仪器横轴刻度会误判为「左侧竖刻度」。跨度过宽或偏右即视为横轴刻度,改走明亮比例尺段检测。
                    if (tickSpan <= w * 0.42 && tickMinX <= w * 0.24)
                    {
                        // Inside the narrow-left case, a span wider than 22% of the width, or a
                        // dense count, triggers a left-tick retry. Its length must be at least
                        // max(40, 5% of w) and under 92% of tickSpan. Example: w = 1200 and
                        // tickSpan = 400 give a minimum of 60 and an upper limit of 368.
                        if ((tickSpan > w * 0.22f || LastVerticalTickPeakCount > 18)
                            && TryDetectLeftVerticalTickScaleSpan(bgr, botEarly, w, botHEarly, out double lvsLenCorrect, out Point2f lvsP0Correct, out Point2f lvsP1Correct)
                            && lvsLenCorrect >= Math.Max(40.0, w * 0.05)
                            && lvsLenCorrect < tickSpan * 0.92)
                        {
                            lengthPx = lvsLenCorrect;
                            p0 = lvsP0Correct;
                            p1 = lvsP1Correct;
                            SetScaleBarDetectDebug(LastVerticalTickPeakCount, "bottom-bar left vertical tick scale bar (corrected wide span)");
                            return true;
                        }
                        // When that retry is not taken or fails, true is returned with whatever
                        // the last detector call left in the out parameters.
                        return true;
                    }
                    // For a span that is too wide or too far right, a bright segment is accepted
                    // only when its left end lies within the left 28% of the width.
                    if (TryDetectBrightHorizontalScaleSegment(bgr, botEarly, w, botHEarly, out lengthPx, out p0, out p1)
                        && Math.Min(p0.X, p1.X) <= w * 0.28)
                    {
                        SetScaleBarDetectDebug(0, "bottom-bar bright scale bar (corrected wide tick)");
                        return true;
                    }
                    if (TryDetectLeftVerticalTickScaleSpan(bgr, botEarly, w, botHEarly, out lengthPx, out p0, out p1))
                    {
                        SetScaleBarDetectDebug(0, "bottom-bar left vertical tick scale bar (corrected wide tick)");
                        return true;
                    }
                }
                else if (TryDetectInstrumentGreenScaleBarInLeftStrip(bgr, gy, gH, w, -1f, null, null, out lengthPx, out p0, out p1))
                {
                    SetScaleBarDetectDebug(0, "bottom-bar instrument green scale bar");
                    return true;
                }

                // The colored bar is tried before the bright segment. Neither sets debug text, so
                // the text cleared at entry stays empty.
                if (TryDetectColoredHorizontalScaleBar(bgr, botEarly, w, botHEarly, out lengthPx, out p0, out p1)
                    || TryDetectBrightHorizontalScaleSegment(bgr, botEarly, w, botHEarly, out lengthPx, out p0, out p1))
                {
                    return true;
                }
            }

            // Next, a dark segment inside the light bottom strip, again requiring a strip at least
            // 4 px tall.
            if (TryGetPreferredBottomLightInfoStrip(bgr, out int lightY, out int lightH)
                && lightH >= 4
                && TryDetectDarkHorizontalScaleSegmentInBrightStrip(bgr, lightY, w, lightH, out lengthPx, out p0, out p1))
            {
                return true;
            }

            // Strip heights from 4.2% to 16% of the image height, each anchored to the bottom edge
            // with at least 6 px. For example, h = 768 and 0.042 give th = 32 and y0 = 736.
            double[] bottomStackFractions = { 0.042, 0.055, 0.07, 0.085, 0.1, 0.125, 0.16 };
            foreach (double frac in bottomStackFractions)
            {
                int th = Math.Max(6, (int)(h * frac));
                int y0 = h - th;
                // Only spans that IsRightSideVerticalTickSpan accepts are considered in this loop.
                if (TryDetectVerticalTickScaleSpan(bgr, y0, w, th, out lengthPx, out p0, out p1, true)
                    && IsRightSideVerticalTickSpan(p0, p1, w))
                {
                    // A dense span prefers the left-tick or end-cap result. A dense span with
                    // neither alternative is not returned, and the loop moves on to the next
                    // height.
                    if (LastVerticalTickPeakCount > 18 &&
                        (TryDetectLeftVerticalTickScaleSpan(bgr, y0, w, th, out lengthPx, out p0, out p1)
                         || TryDetectMmScaleBarUpperRowEndCaps(bgr, y0, th, w, -1f, out lengthPx, out p0, out p1)))
                    {
                        SetScaleBarDetectDebug(LastVerticalTickPeakCount, "bottom-bar left mm scale bar (over metadata tick)");
                        return true;
                    }
                    if (LastVerticalTickPeakCount <= 18)
                    {
                        return true;
                    }
                }
            }

            // Lower strip starting at 64% of the height; for example, h = 1000 gives y = 640 and a
            // 360 px strip.
            int secondStripY = (int)(h * 0.64);
            if (secondStripY >= h - 1)
            {
                secondStripY = 0;
            }

            int secondStripH = h - secondStripY;
            // Same dense and non-dense handling as the stack loop above, applied once to the wider
            // lower strip.
            if (TryDetectVerticalTickScaleSpan(bgr, secondStripY, w, secondStripH, out lengthPx, out p0, out p1, true)
                && IsRightSideVerticalTickSpan(p0, p1, w))
            {
                if (LastVerticalTickPeakCount > 18 &&
                    (TryDetectLeftVerticalTickScaleSpan(bgr, secondStripY, w, secondStripH, out lengthPx, out p0, out p1)
                     || TryDetectMmScaleBarUpperRowEndCaps(bgr, secondStripY, secondStripH, w, -1f, out lengthPx, out p0, out p1)))
                {
                    SetScaleBarDetectDebug(LastVerticalTickPeakCount, "bottom-bar left mm scale bar (over metadata tick)");
                    return true;
                }
                if (LastVerticalTickPeakCount <= 18)
                {
                    return true;
                }
            }

            // Left tick detection on the wide lower strip runs before the tick passes without
            // the extra Otsu edges. The intent is that a left scale bar is taken before an
            // instrument axis can match.
            if (TryDetectLeftVerticalTickScaleSpan(bgr, secondStripY, w, secondStripH, out lengthPx, out p0, out p1))
            {
                SetScaleBarDetectDebug(0, "bottom-bar left vertical tick scale bar");
                return true;
            }

            // The preferred bottom strip again, now with the final flag false. A span starting
            // within the left 25% with 18 or fewer peaks is accepted directly.
            if (TryGetPreferredBottomInfoStrip(bgr, out int botY, out int botH)
                && botH >= 4
                && TryDetectVerticalTickScaleSpan(bgr, botY, w, botH, out lengthPx, out p0, out p1, false))
            {
                // A right-starting or dense span returns only if the left-tick or end-cap detector
                // succeeds; otherwise the cascade continues.
                if (Math.Min(p0.X, p1.X) > w * 0.25f
                    || LastVerticalTickPeakCount > 18)
                {
                    if (TryDetectLeftVerticalTickScaleSpan(bgr, botY, w, botH, out lengthPx, out p0, out p1)
                        || TryDetectMmScaleBarUpperRowEndCaps(bgr, botY, botH, w, -1f, out lengthPx, out p0, out p1))
                    {
                        SetScaleBarDetectDebug(LastVerticalTickPeakCount, "bottom-bar left mm scale bar (over metadata tick)");
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }

            // Repeats the bottom strip heights without the extra Otsu edges. Here a span is also rejected
            // when its centre lies right of 42% of the width.
            double[] moreBottomFractions = { 0.042, 0.055, 0.07, 0.085, 0.1, 0.125, 0.16 };
            foreach (double frac in moreBottomFractions)
            {
                int th = Math.Max(6, (int)(h * frac));
                int y0 = h - th;
                if (TryDetectVerticalTickScaleSpan(bgr, y0, w, th, out lengthPx, out p0, out p1, false))
                {
                    float tickMinX = Math.Min(p0.X, p1.X);
                    // Midpoint of the span, compared below with 42% of the width.
                    double tickCenterX = (Math.Min(p0.X, p1.X) + Math.Max(p0.X, p1.X)) * 0.5;
                    if (tickMinX > w * 0.25f || tickCenterX > w * 0.42 || LastVerticalTickPeakCount > 18)
                    {
                        if (TryDetectLeftVerticalTickScaleSpan(bgr, y0, w, th, out double metaLen, out Point2f metaP0, out Point2f metaP1)
                            || TryDetectMmScaleBarUpperRowEndCaps(bgr, y0, th, w, -1f, out metaLen, out metaP0, out metaP1))
                        {
                            lengthPx = metaLen;
                            p0 = metaP0;
                            p1 = metaP1;
                            SetScaleBarDetectDebug(LastVerticalTickPeakCount, "bottom-bar left mm scale bar (over metadata tick)");
                            return true;
                        }
                    }
                    // The acceptance test does not look at the centre. A span that starts within
                    // 25% but is centred past 42%, and finds no alternative, is still returned
                    // here.
                    if (tickMinX <= w * 0.25f && LastVerticalTickPeakCount <= 18)
                    {
                        return true;
                    }
                }
            }

            // The same centre-aware test on the lower 36% strip with the final flag false.
            if (TryDetectVerticalTickScaleSpan(bgr, secondStripY, w, secondStripH, out lengthPx, out p0, out p1, false))
            {
                float tickMinX = Math.Min(p0.X, p1.X);
                double tickCenterX = (Math.Min(p0.X, p1.X) + Math.Max(p0.X, p1.X)) * 0.5;
                if (tickMinX > w * 0.25f || tickCenterX > w * 0.42 || LastVerticalTickPeakCount > 18)
                {
                    if (TryDetectLeftVerticalTickScaleSpan(bgr, secondStripY, w, secondStripH, out double metaLen, out Point2f metaP0, out Point2f metaP1)
                        || TryDetectMmScaleBarUpperRowEndCaps(bgr, secondStripY, secondStripH, w, -1f, out metaLen, out metaP0, out metaP1))
                    {
                        lengthPx = metaLen;
                        p0 = metaP0;
                        p1 = metaP1;
                        SetScaleBarDetectDebug(LastVerticalTickPeakCount, "bottom-bar left mm scale bar (over metadata tick)");
                        return true;
                    }
                }
                if (tickMinX <= w * 0.25f && LastVerticalTickPeakCount <= 18)
                {
                    return true;
                }
            }

            // Covers the lowest 16% of the image; for example, h = 1000 gives y0 = 840 and a 160
            // px strip. The colored bar is tried before the bright segment.
            int topStripY0 = Math.Max(0, (int)(h * 0.84));
            int topStripH = h - topStripY0;
            if (topStripH >= 4
                && (TryDetectColoredHorizontalScaleBar(bgr, topStripY0, w, topStripH, out lengthPx, out p0, out p1)
                    || TryDetectBrightHorizontalScaleSegment(bgr, topStripY0, w, topStripH, out lengthPx, out p0, out p1)))
            {
                return true;
            }

            // Last resort: the longest horizontal line in the lower 36% strip, first with both
            // flags true, then with the last flag false.
            bool diag1 = TryDetectLongestHorizontalLineInBottomBar(bgr, secondStripY, w, secondStripH, out lengthPx, out p0, out p1, true, true);
            if (diag1)
            {
                SetScaleBarDetectDebug(0, "搴曟爮妯\uE046嚎(闇嶅か)");
                return true;
            }
            bool diag2 = TryDetectLongestHorizontalLineInBottomBar(bgr, secondStripY, w, secondStripH, out lengthPx, out p0, out p1, true, false);
            if (diag2)
            {
                SetScaleBarDetectDebug(0, "搴曟爮妯\uE046嚎(闇嶅か)");
            }

            // The result of the second line search is the method's result.
            return diag2;
        }

        /// <summary>
        /// 依次用 Tesseract、定向窗口 OCR 与 WinRT 定位比例尺数值文字的中心 X。
        /// </summary>
        public static bool TryLocateScaleTextCenterPxForExpectedValue(
            Mat bgr,
            double expectedNanometers,
            out float centerX)
        {
            // Every return path below writes the accumulated trace to LastScaleBarDebugTrace, so
            // callers can see which pass hit or missed.
            var trace = new StringBuilder();
            centerX = -1f;
            // A non-positive expected value is rejected, because every pass matches text against
            // it.
            if (bgr == null || bgr.Empty() || expectedNanometers <= 0)
            {
                LastScaleBarDebugTrace = "Scale-text locate skipped: invalid image or expected scale value.";
                return false;
            }

            trace.AppendLine("Scale-text locate");
            trace.AppendLine("  expected = " + expectedNanometers.ToString("F3", CultureInfo.InvariantCulture) + " nm");

            string exeDir = IOPath.GetFullPath(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty);

            // Both Tesseract passes need a non-empty base directory; otherwise the trace records
            // them as unavailable and the focused and WinRT passes still run.
            if (!string.IsNullOrEmpty(exeDir))
            {
                // Pass order: a 36% strip at 3.5x zoom with the flag false, then a 14% strip at
                // 4.8x with the flag true.
                if (TryLocateScaleTextCenterPxWithTesseract(bgr,
                        BottomRegionFraction,
                            false, TessOcrZoom, expectedNanometers, out centerX))
                {
                    trace.AppendLine("  Tesseract(bottom36%) = success, centerX = " + centerX.ToString("F1", CultureInfo.InvariantCulture));
                    LastScaleBarDebugTrace = trace.ToString().Trim();
                    return true;
                }

                trace.AppendLine("  Tesseract(bottom36%) = miss");

                if (TryLocateScaleTextCenterPxWithTesseract(bgr,
                        ScaleTextStripHeightFraction,
                        true,
                        4.8,
                        expectedNanometers, out centerX))
                {
                    trace.AppendLine("  Tesseract(tight14%) = success, centerX = " + centerX.ToString("F1", CultureInfo.InvariantCulture));
                    LastScaleBarDebugTrace = trace.ToString().Trim();
                    return true;
                }

                trace.AppendLine("  Tesseract(tight14%) = miss");
            }
            else
            {
                trace.AppendLine("  Tesseract = unavailable (empty plugin directory)");
            }

            // The focused pass does its own readiness check on the base directory, so it can run
            // even when the Tesseract passes were skipped.
            if (TryLocateScaleTextCenterPxByFocusedTargetOcr(bgr, expectedNanometers, out centerX))
            {
                trace.AppendLine("  FocusedTargetOcr = success, centerX = " + centerX.ToString("F1", CultureInfo.InvariantCulture));
                LastScaleBarDebugTrace = trace.ToString().Trim();
                return true;
            }

            trace.AppendLine("  FocusedTargetOcr = miss");

            // WinRT passes mirror the two strip heights. The service's LastScaleLocateDebug is
            // copied into the trace on both success and miss.
            if (SemWinRtOcrService.TryLocateScaleTextCenterPxForExpectedValue(
                    bgr, BottomRegionFraction, expectedNanometers, out centerX, 0d))
            {
                trace.AppendLine("  WinRT(bottom36%) = success, centerX = " + centerX.ToString("F1", CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(SemWinRtOcrService.LastScaleLocateDebug))
                {
                    trace.AppendLine("    " + SemWinRtOcrService.LastScaleLocateDebug);
                }
                LastScaleBarDebugTrace = trace.ToString().Trim();
                return true;
            }

            trace.AppendLine("  WinRT(bottom36%) = miss");
            if (!string.IsNullOrWhiteSpace(SemWinRtOcrService.LastScaleLocateDebug))
            {
                trace.AppendLine("    " + SemWinRtOcrService.LastScaleLocateDebug);
            }

            if (SemWinRtOcrService.TryLocateScaleTextCenterPxForExpectedValue(
                    bgr, ScaleTextStripHeightFraction, expectedNanometers, out centerX, 0d))
            {
                trace.AppendLine("  WinRT(tight14%) = success, centerX = " + centerX.ToString("F1", CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(SemWinRtOcrService.LastScaleLocateDebug))
                {
                    trace.AppendLine("    " + SemWinRtOcrService.LastScaleLocateDebug);
                }
                LastScaleBarDebugTrace = trace.ToString().Trim();
                return true;
            }

            trace.AppendLine("  WinRT(tight14%) = miss");
            if (!string.IsNullOrWhiteSpace(SemWinRtOcrService.LastScaleLocateDebug))
            {
                trace.AppendLine("    " + SemWinRtOcrService.LastScaleLocateDebug);
            }

            LastScaleBarDebugTrace = trace.ToString().Trim();
            return false;
        }

        /// <summary>
        /// Slides a window across the bottom strip, OCRs each window, and returns the centre of the
        /// window whose text best contains one of the expected tokens. With w = 1000 the window is
        /// 220 px wide (never under 120) and the step is 44 px (never under 12), so x0 runs 0, 44,
        /// ..., 780. Returns false when the image or expected value is invalid, Tesseract is not
        /// ready, no token can be built, or no window matches.
        /// </summary>
        private static bool TryLocateScaleTextCenterPxByFocusedTargetOcr(
            Mat bgr,
            double expectedNanometers,
            out float centerX)
        {
            centerX = -1f;
            if (bgr == null || bgr.Empty() || expectedNanometers <= 0)
            {
                return false;
            }

            string exeDir = IOPath.GetFullPath(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty);
            if (string.IsNullOrEmpty(exeDir) || !SemTesseractDeploymentHelper.IsTesseractDeploymentReady(exeDir))
            {
                return false;
            }

            // The token order matters, because each later token index costs 2 points of score.
            var targetTokens = BuildFocusedScaleTargetTokens(expectedNanometers);
            if (targetTokens.Count < 1)
            {
                return false;
            }

            // Without a usable preferred strip (at least 4 px tall), the strip falls back to
            // InfoStripHeightFraction of the height at the bottom.
            if (!TryGetPreferredBottomInfoStrip(bgr, out int baselineY, out int baselineH)
                || baselineH < 4)
            {
                baselineH = Math.Max(8, (int)(bgr.Height * InfoStripHeightFraction));
                baselineY = bgr.Height - baselineH;
            }

            int w = bgr.Width;
            int windowW = Math.Max(120, (int)(w * 0.22));
            int step = Math.Max(12, windowW / 5);
            var bestScore = double.NegativeInfinity;
            float bestCenter = -1f;
            string bestTrace = null;

            // When the image is narrower than the window, only x0 = 0 runs, and the window is
            // clipped to the image width.
            for (int x0 = 0; x0 <= Math.Max(0, w - windowW); x0 += step)
            {
                var roi = new Rect(x0, baselineY, Math.Min(windowW, w - x0), baselineH);
                if (roi.Width < 24)
                {
                    continue;
                }

                string raw = TryOcrBgrSubRectForScaleTarget(bgr, roi, exeDir, out string _);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // Window text is normalized and lowercased the same way as the tokens, so the
                // ordinal search below compares like with like.
                var norm = NormalizeScaleWord(raw).ToLowerInvariant();
                for (int ti = 0; ti < targetTokens.Count; ti++)
                {
                    string token = targetTokens[ti];
                    int idx = norm.IndexOf(token, StringComparison.Ordinal);
                    if (idx < 0)
                    {
                        continue;
                    }

                    // Counts every character outside the token, wherever it lies, so windows with
                    // less extra text score higher. Example: "500nm 2" against token "500nm" at
                    // index 0 gives 7 − 5 = 2 and a score of 98.
                    int trailing = Math.Max(0, norm.Length - token.Length);
                    double score = 100.0 - trailing - ti * 2.0;
                    // Ties keep the earlier window, because only a strictly higher score replaces
                    // the best.
                    if (score <= bestScore)
                    {
                        continue;
                    }

                    bestScore = score;
                    bestCenter = x0 + roi.Width * 0.5f;
                    bestTrace = "FocusedTargetOcr window=[" +
                                roi.X.ToString(CultureInfo.InvariantCulture) +
                                "," +
                                (roi.X + roi.Width).ToString(CultureInfo.InvariantCulture) +
                                "] text=[" +
                                norm +
                                "]";
                }
            }

            // A negative centre means no window contained any token.
            if (bestCenter < 0f)
            {
                return false;
            }

            centerX = bestCenter;
            AppendScaleBarTrace(bestTrace ?? string.Empty);
            return true;
        }

        /// <summary>
        /// Builds the ordered, deduplicated, normalized strings to search for. For 2000 nm, before
        /// normalization, they are "2000nm", "2um" and "2.0um"; for 1500 nm the two µm forms are
        /// both "1.5um" and collapse into one. A value like 999.6 rounds to "1000nm" but gets no µm
        /// forms, because it is below 1000.
        /// </summary>
        private static List<string> BuildFocusedScaleTargetTokens(double expectedNanometers)
        {
            var tokens = new List<string>();
            if (expectedNanometers <= 0)
            {
                return tokens;
            }

            double rounded = Math.Round(expectedNanometers);
            tokens.Add(rounded.ToString("F0", CultureInfo.InvariantCulture) + "nm");
            if (expectedNanometers >= 1000.0)
            {
                double um = expectedNanometers / 1000.0;
                tokens.Add(um.ToString("0.###", CultureInfo.InvariantCulture) + "um");
                tokens.Add(um.ToString("0.0##", CultureInfo.InvariantCulture) + "um");
            }

            // Deduplication runs after normalization, since two raw forms may normalize to the
            // same word; the first occurrence keeps its place in the order.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var ordered = new List<string>();
            foreach (var t in tokens)
            {
                var word = NormalizeScaleWord(t).ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(word) || !seen.Add(word))
                {
                    continue;
                }
                ordered.Add(word);
            }

            return ordered;
        }

        /// <summary>
        /// Returns the trimmed single-line OCR text of a clipped sub-rectangle, or an empty string
        /// when the rectangle is too small (under 16×4 px) or the engine throws. In the throw case
        /// engineError carries the exception message.
        /// </summary>
        private static string TryOcrBgrSubRectForScaleTarget(Mat bgr, Rect roi, string tessDataParentDirectory, out string engineError)
        {
            engineError = null;
            if (bgr == null || bgr.Empty() || roi.Width < 16 || roi.Height < 4)
            {
                return string.Empty;
            }

            // Clamps the rectangle's origin into the image, then trims its size to the image edge.
            // The size is checked again afterwards, because clipping can shrink it below the
            // minimum.
            roi.X = Math.Max(0, Math.Min(roi.X, bgr.Width - 1));
            roi.Y = Math.Max(0, Math.Min(roi.Y, bgr.Height - 1));
            roi.Width = Math.Min(roi.Width, bgr.Width - roi.X);
            roi.Height = Math.Min(roi.Height, bgr.Height - roi.Y);
            if (roi.Width < 16 || roi.Height < 4)
            {
                return string.Empty;
            }

            using (var crop = new Mat(bgr, roi))
            using (var gray = new Mat())
            {
                Cv2.CvtColor(crop, gray, ColorConversionCodes.BGR2GRAY);
                // Inversion turns bright glyphs into dark ones on a light ground before the 5x
                // Lanczos upscale.
                Cv2.BitwiseNot(gray, gray);
                Cv2.Resize(gray, gray, new IOSize(0, 0), 5.0, 5.0, InterpolationFlags.Lanczos4);

                // A GUID in the file name keeps concurrent calls from sharing a temporary image.
                string tempPng = IOPath.Combine(IOPath.GetTempPath(), "evneria-ocr-target-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    Cv2.ImWrite(tempPng, gray);
                    // The process-level TESSDATA_PREFIX is saved before the engine is created and
                    // restored in the finally block, even when OCR throws.
                    string savedPrefix = Environment.GetEnvironmentVariable("TESSDATA_PREFIX", EnvironmentVariableTarget.Process);
                    try
                    {
                        using (SemTesseractNativeLoader.WithNativeDllSearchPath(tessDataParentDirectory))
                        using (var tess = SemTesseractDeploymentHelper.CreateTesseractEngineWithEnvironmentFallbacks(tessDataParentDirectory))
                        {
                            // The whitelist limits the output to digits, the dot, the letters n,
                            // m, u, M, the micro signs and space.
                            tess.SetVariable("tessedit_char_whitelist", "0123456789.nmuMμµ ");
                            using (var pix = Tesseract.Pix.LoadFromFile(tempPng))
                            using (var page = tess.Process(pix, Tesseract.PageSegMode.SingleLine))
                            {
                                return (page.GetText() ?? string.Empty).Trim();
                            }
                        }
                    }
                    finally
                    {
                        SemTesseractDeploymentHelper.RestoreTessDataPrefixForThisProcess(savedPrefix);
                    }
                }
                catch (Exception ex)
                {
                    engineError = ex.Message;
                    return string.Empty;
                }
                finally
                {
                    // Deletion failures are swallowed, so a locked temporary file never replaces
                    // the OCR result or the error.
                    try
                    {
                        if (File.Exists(tempPng))
                        {
                            File.Delete(tempPng);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>当分词路径未命中时，按纯字符串位置估算。</summary>
        public static bool TryEstimateScaleTextCenterPxFromOcrString(
            string ocrRaw,
            double expectedNanometers,
            int imageWidth,
            out float centerX)
        {
            // Works only from the text order, not from OCR boxes, so the resulting x is an
            // estimate scaled from character position to image width.
            centerX = -1f;
            if (string.IsNullOrWhiteSpace(ocrRaw) || expectedNanometers <= 0 || imageWidth < 8)
            {
                return false;
            }

            var n = NormalizeScaleWord(ocrRaw).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(n))
            {
                return false;
            }

            var re = ScaleWordCombinedRegex;
            Match best = null;
            var bestScore = double.NegativeInfinity;
            foreach (Match m in re.Matches(n))
            {
                if (!m.Success)
                {
                    continue;
                }

                // Score = unit score minus the token's percentage deviation from the expected
                // value. Example: expected 500 nm, a "50nm" match loses 450/500 × 100 = 90 points,
                // while "500nm" loses nothing.
                var suf = ScoreScaleUnitToken(m.Groups[2].Value);
                if (TryParseScaleNanometers(m.Value, out double nv))
                {
                    // 与期望偏离较大的分词，降低误选
                    suf -= Math.Abs(nv - expectedNanometers) / Math.Max(1.0, expectedNanometers) * 100.0;
                }
                // Strict comparison keeps the earliest match on ties.
                if (suf > bestScore)
                {
                    bestScore = suf;
                    best = m;
                }
            }

            if (best == null || !best.Success || n.Length < 1)
            {
                return false;
            }

            // Example: in a 40-character string, a 5-character token at index 2 gives (2 + 2.5)/40
            // = 0.1125, which the mapping turns into 0.04 + 0.09 = 0.13 of the image width.
            double centerFrac = (best.Index + best.Length * 0.5) / Math.Max(1.0, n.Length);
            centerFrac = MapScaleTokenCenterFracForBottomBar(centerFrac, best.Length, expectedNanometers);
            centerX = (float)(imageWidth * centerFrac);
            AppendScaleBarTrace(
                "String-order fallback: token [" +
                best.Value +
                "] -> centerX = " +
                centerX.ToString("F1", CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// 当「大倍数 nm」与「小倍数 mm」同时出现时（如 150.00 nm 与 1.500 mm），
        /// 优先用最左侧的 nm 强度切点，降低把底部比例尺票 OCR 整体右移为 中英右侧区域 的风险。
        /// </summary>
        public static bool TryEstimateLeftmostNmScaleTextCenterPxFromOcrString(
            string ocrRaw,
            int imageWidth,
            out float centerX)
        {
            centerX = -1f;
            if (string.IsNullOrWhiteSpace(ocrRaw) || imageWidth < 8)
            {
                return false;
            }

            var n = NormalizeScaleWord(ocrRaw).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(n))
            {
                return false;
            }

            var re = ScaleWordCombinedRegex;
            Match best = null;
            var bestScore = double.NegativeInfinity;
            foreach (Match m in re.Matches(n))
            {
                if (!m.Success || !TryParseScaleNanometers(m.Value, out double nano))
                {
                    continue;
                }

                // Tokens of 5000 nm or more are ignored here, as are digits starting with "1.5" or
                // "1,5" followed by a digit, such as 1.500.
                if (nano >= 5000.0)
                {
                    continue;
                }

                if (Regex.IsMatch(m.Groups[1].Value, @"^1[.,]5\d", RegexOptions.CultureInvariant))
                {
                    continue;
                }

                var suf = m.Groups.Count > 2
                    ? m.Groups[2].Value
                    : m.Value;
                // The match must contain "nm" in its unit group or in its whole text.
                if (suf.IndexOf("nm", StringComparison.OrdinalIgnoreCase) < 0 &&
                    m.Value.IndexOf("nm", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                double frac = (m.Index + m.Length * 0.5) / Math.Max(1.0, n.Length);
                // Example: a centre fraction of 0.1 and digits "150.00" give 100 − 12 + 48 = 136,
                // plus 10 because the value lies in the 50–5000 nm band.
                double s = 100.0 - frac * 120.0 + m.Groups[1].Value.Length * 8; // 靠左、长位数略优
                if (nano >= 50.0 && nano <= 5000.0)
                {
                    s += 10;
                }
                if (s > bestScore)
                {
                    bestScore = s;
                    best = m;
                }
            }

            if (best == null || !best.Success)
            {
                return false;
            }

            double centerFrac = (best.Index + best.Length * 0.5) / Math.Max(1.0, n.Length);
            // The chosen token's own value is passed to the mapping, so tokens right of 22% always
            // use the sub-5000 nm branch.
            double expectedForBucket = TryParseScaleNanometers(best.Value, out double nv) ? nv : 0;
            centerFrac = MapScaleTokenCenterFracForBottomBar(centerFrac, best.Length, expectedForBucket);
            centerX = (float)(imageWidth * centerFrac);
            AppendScaleBarTrace(
                "Leftmost-nm token: [" +
                best.Value +
                "] -> centerX = " +
                centerX.ToString("F1", CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Picks the leftmost mm token whose value lies between 0.5 mm and 25 mm (500000 to 2.5e7
        /// nm) and that passes the metadata filters, then maps its text position to an x pixel.
        /// Returns false when no token qualifies.
        /// </summary>
        public static bool TryEstimateLeftmostMmScaleTextCenterPxFromOcrString(
            string ocrRaw,
            int imageWidth,
            out float centerX)
        {
            centerX = -1f;
            if (string.IsNullOrWhiteSpace(ocrRaw) || imageWidth < 8)
            {
                return false;
            }

            var n = NormalizeScaleWord(ocrRaw).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(n))
            {
                return false;
            }

            var re = ScaleWordCombinedRegex;
            Match best = null;
            var bestScore = double.NegativeInfinity;
            foreach (Match m in re.Matches(n))
            {
                if (!m.Success || !TryParseScaleNanometers(m.Value, out double nCand))
                {
                    continue;
                }

                if (nCand < 500000.0
                    || nCand > 2.5e7)
                {
                    continue;
                }

                var mmSuf = m.Groups.Count > 2 ? m.Groups[2].Value : m.Value;
                var mmOnlyWord = mmSuf.IndexOf("mm", StringComparison.OrdinalIgnoreCase) >= 0
                                 || m.Value.IndexOf("mm", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!mmOnlyWord)
                {
                    continue;
                }

                // WD 27.15 mm 等仪器表位末尾的 mm 并非比例尺刻度
                int wdLook = Math.Max(0, m.Index - 12);
                // The window starts up to 12 characters before the token and is token length plus
                // 16 long. For example, a token of length 8 at index 20 gives characters 8 to 31,
                // which is 4 past the token end.
                if (Regex.IsMatch(n.Substring(wdLook, Math.Min(n.Length - wdLook, m.Length + 16)), @"(?i)(wd|fw|pres|hv|det)\s*[=:]?\s*\d"))
                {
                    continue;
                }

                var mmDigits = m.Groups[1].Value;
                // Only digit groups without a dot followed by three digits are considered; a value
                // such as 1.500 is skipped here.
                if (!Regex.IsMatch(mmDigits, @"\d+\.\d{3}", RegexOptions.CultureInvariant))
                {
                    if (double.TryParse(
                            mmDigits.Replace(',', '.'),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out double vInt)
                        && SemOcrScaleTextExtractor.IsLikelyScaleBarMmValue(vInt)
                        && !SemOcrScaleTextExtractor.IsLikelyInstrumentMetadataMmMatch(n, m))
                    {
                        double fracI = (m.Index + m.Length * 0.5) / Math.Max(1.0, n.Length);
                        // The centre fraction costs 130 points per unit width, each digit
                        // character adds 6, and a decimal point with a digit after it adds 12.
                        double s = 100.0 - fracI * 130.0 + m.Groups[1].Value.Length * 6;
                        if (Regex.IsMatch(m.Groups[1].Value, @"\d+\.\d", RegexOptions.CultureInvariant))
                        {
                            s += 12;
                        }

                        // A smaller index always wins, whatever the score; the score decides only
                        // between matches at the same index.
                        if (best == null || m.Index < best.Index || (m.Index == best.Index && s > bestScore))
                        {
                            bestScore = s;
                            best = m;
                        }
                    }
                }
            }

            if (best == null || !best.Success)
            {
                return false;
            }

            double p = (best.Index + best.Length * 0.5) / Math.Max(1.0, n.Length);
            // A fixed 1500000 nm is passed, so a token right of 22% uses the wide branch of the
            // mapping.
            p = MapScaleTokenCenterFracForBottomBar(p, best.Length, 1500000.0);
            centerX = (float)(imageWidth * p);
            AppendScaleBarTrace(
                "Leftmost-mm token: [" +
                best.Value +
                "] -> centerX = " +
                centerX.ToString("F1", CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Converts a token's centre fraction in the text into a fraction of the image width.
        /// Positions up to 0.22 are scaled and shifted to 0.04 + 0.8 × raw, clamped to [0.04,
        /// 0.22]; for example, raw 0.1 gives 0.12. Positions further right are ignored in favour of
        /// the token length: with a positive expected value under 5000 nm, a 5-character token
        /// gives 0.085 + 0.0125 = 0.0975 within [0.07, 0.13]. Otherwise a 6-character token gives
        /// 0.10 + 0.021 = 0.121 within [0.08, 0.20].
        /// </summary>
        private static double MapScaleTokenCenterFracForBottomBar(double rawCenterFrac, int tokenLength, double expectedNanometers)
        {
            if (rawCenterFrac <= 0.22)
            {
                return Math.Max(0.04, Math.Min(0.22, 0.04 + rawCenterFrac * 0.80));
            }

            if (expectedNanometers > 0 && expectedNanometers < 5000.0)
            {
                return Math.Max(0.07, Math.Min(0.13, 0.085 + tokenLength * 0.0025));
            }

            return Math.Max(0.08, Math.Min(0.20, 0.10 + tokenLength * 0.0035));
        }

    }
}
