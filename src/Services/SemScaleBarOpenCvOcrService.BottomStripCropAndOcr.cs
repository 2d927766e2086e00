/*
 * Finds the bottom information bar of an SEM image and reads its scale text with OCR. Per-row
 * statistics drive the bar detection: mean luma, dark-pixel fraction and spread, each sampled
 * across the row. Heuristics walk upward from the last row to measure a dark or bright strip, and
 * a smoothed luminance profile gives a second estimate; the two are fused and clamped to a crop
 * height. The public OCR entry runs several Tesseract passes over different sub-rectangles and
 * merges their text without repeats. When Tesseract yields nothing, it falls back to
 * SemWinRtOcrService regions. Helpers pick the scale word among Tesseract words, score unit tokens
 * and convert value-plus-unit text to nanometers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OpenCvSharp;
using Tesseract;

namespace EVNERIA.Services
{
    internal static partial class SemScaleBarOpenCvOcrService
    {
        /// <summary>
        /// Word bounds are in a zoomed ROI, so each candidate x is divided by zoom and offset by
        /// roiX to give original-image pixels. Both single-token matches ("5um") and
        /// number-then-unit word pairs ("5", "um") compete on one score. The highest-scoring center
        /// wins.
        /// </summary>
        static bool TryPickScaleTextCenterFromTesseractWords(
            List<(string text, Tesseract.Rect bounds)> words,
            int roiX,
            double zoom,
            double expectedNanometers,
            out float centerX)
        {
            // The out value is set before any early return, so a false result always leaves -1 in
            // centerX.
            centerX = -1;
            // zoom is a divisor below, so values at or under 0.01 are rejected rather than
            // producing huge coordinates.
            if (words == null || words.Count < 1 || zoom <= 0.01)
            {
                return false;
            }

            // bestCenter stays null until some word qualifies. Starting bestScore at negative
            // infinity lets the first candidate win even when its penalized score is negative.
            double? bestCenter = null;
            double bestScore = double.NegativeInfinity;

            for (int i = 0; i < words.Count; i++)
            {
                string wordText = words[i].text;
                // Group 1 of ScaleWordCombinedRegex is read as the number and group 2 as the unit,
                // as TryParseScaleNanometers also assumes.
                Match combinedMatch = ScaleWordCombinedRegex.Match(wordText);
                if (combinedMatch.Success)
                {
                    double combinedScore = ScoreScaleUnitToken(combinedMatch.Groups[2].Value);
                    double combinedNm;
                    // The penalty is the relative error in percent. With 5000 nm expected and
                    // "2um" parsed as 2000 nm, it is |2000-5000|/5000*100 = 60, so the base score
                    // 18 drops to -42. A word that cannot be parsed keeps its unscored base value.
                    if (expectedNanometers > 0
                        && TryParseScaleNanometers(wordText, out combinedNm))
                    {
                        combinedScore -= Math.Abs(combinedNm - expectedNanometers)
                            / Math.Max(1.0, expectedNanometers)
                            * 100.0;
                    }

                    // The center is that of the matched substring, not of the whole word box, so
                    // surrounding text in the same word does not shift it.
                    double combinedCenter = roiX + GetMatchedRectCenterX(words[i].bounds, wordText, combinedMatch) / zoom;
                    // The comparison is strict, so on equal scores the earlier candidate is kept.
                    if (combinedScore > bestScore)
                    {
                        bestScore = combinedScore;
                        bestCenter = combinedCenter;
                    }
                }

                // The split case needs a pure number word directly followed by a word that is only
                // a unit. The last word has no successor and is skipped here.
                if (i + 1 < words.Count
                    && ScaleWordNumberRegex.IsMatch(wordText)
                    && IsScaleUnitWord(words[i + 1].text))
                {
                    double split = ScoreScaleUnitToken(words[i + 1].text);
                    double splitNm;
                    // The words are joined without a space; NormalizeScaleWord would remove one
                    // anyway before parsing.
                    string splitText = wordText + words[i + 1].text;
                    if (expectedNanometers > 0
                        && TryParseScaleNanometers(splitText, out splitNm))
                    {
                        split -= Math.Abs(splitNm - expectedNanometers)
                            / Math.Max(1.0, expectedNanometers)
                            * 100.0;
                    }

                    // Averaging the four x edges gives the midpoint between the two word centers.
                    // For bounds 100..140 and 150..190 at zoom 4, (100+140+150+190)*0.25 = 145,
                    // then 145/4 = 36.25, plus roiX.
                    double splitEndInRoi = roiX
                        + (words[i].bounds.X1 + words[i].bounds.X2 + words[i + 1].bounds.X1 + words[i + 1].bounds.X2) * 0.25 / zoom;
                    // For the same index, the combined match was scored first, so an equal split
                    // score does not replace it.
                    if (split > bestScore)
                    {
                        bestScore = split;
                        bestCenter = splitEndInRoi;
                    }
                }
            }

            if (!bestCenter.HasValue)
            {
                return false;
            }

            centerX = (float)bestCenter.Value;
            return true;
        }

        /// <summary>
        /// A null input becomes empty. The text is trimmed and all spaces are removed. The micro
        /// sign and the other listed characters are mapped to Greek mu, so later comparisons
        /// against "μm" succeed.
        /// </summary>
        static string NormalizeScaleWord(string text)
        {
            return (text ?? string.Empty)
                .Trim()
                .Replace(" ", string.Empty)
                .Replace("µ", "μ")
                .Replace("渭", "μ")
                .Replace("碌", "μ");
        }

        /// <summary>
        /// Returns true for normalized text containing any unit substring (case-insensitive, so
        /// "NM" or "MM" also count) or any digit. Empty or null input returns false.
        /// </summary>
        static bool LooksLikeScaleDebugToken(string text)
        {
            string normalized = NormalizeScaleWord(text);
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            return normalized.IndexOf("nm", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("um", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("μm", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("mm", StringComparison.OrdinalIgnoreCase) >= 0
                || Regex.IsMatch(normalized, @"\d");
        }

        /// <summary>
        /// Assumes equal-width characters across the box and maps the match's position within the
        /// text to an x coordinate. For a box from 0 to 80, text length 8, and a match at index 4
        /// with length 4, the ratio is (4+2)/8 = 0.75, giving x = 60. Without a successful match,
        /// or with empty text, it returns the box midpoint.
        /// </summary>
        static double GetMatchedRectCenterX(Tesseract.Rect rect, string text, Match match)
        {
            if (match == null || !match.Success)
            {
                return (rect.X1 + rect.X2) * 0.5;
            }

            string normalizedText = NormalizeScaleWord(text);
            if (string.IsNullOrEmpty(normalizedText))
            {
                return (rect.X1 + rect.X2) * 0.5;
            }

            // Width is at least 1, and the index and length clamps keep the ratio within (0, 1],
            // so the result stays inside the box.
            double width = Math.Max(1, rect.X2 - rect.X1);
            int textLength = Math.Max(1, normalizedText.Length);
            int matchIndex = Math.Max(0, Math.Min(textLength - 1, match.Index));
            int matchLength = Math.Max(1, Math.Min(textLength - matchIndex, match.Length));
            double matchCenterRatio = (matchIndex + matchLength * 0.5) / textLength;
            return rect.X1 + width * matchCenterRatio;
        }

        /// <summary>
        /// Accepts only a word that is exactly a nanometre or micrometre unit after normalizing and
        /// lowercasing. Unlike TryParseScaleNanometers, "mm" is not accepted here.
        /// </summary>
        static bool IsScaleUnitWord(string text)
        {
            string normalized = NormalizeScaleWord(text).ToLowerInvariant();
            return normalized == "nm" || normalized == "um" || normalized == "μm";
        }

        /// <summary>
        /// nm scores 20 and micrometres score 18; anything else scores 0. Against these bases, the
        /// relative-error penalty in the picker outweighs the unit bonus once the mismatch passes
        /// 20%.
        /// </summary>
        static double ScoreScaleUnitToken(string unit)
        {
            string normalized = NormalizeScaleWord(unit).ToLowerInvariant();
            if (normalized == "nm")
            {
                return 20.0;
            }
            if (normalized == "um" || normalized == "μm")
            {
                return 18.0;
            }
            return 0.0;
        }

        /// <summary>
        /// Parses the first value-plus-unit match in the normalized, lowercased text. A comma is
        /// accepted as the decimal separator and invariant culture is used, so "0,5μm" yields 0.5 *
        /// 1000 = 500 nm. Zero or negative values, unparsable numbers and units other than nm, um,
        /// μm or mm return false with nanometers left at 0.
        /// </summary>
        static bool TryParseScaleNanometers(string text, out double nanometers)
        {
            nanometers = 0;
            string normalized = NormalizeScaleWord(text).ToLowerInvariant();
            // The regex runs on the lowercased text, so its unit group is compared below in
            // lowercase.
            Match match = ScaleWordCombinedRegex.Match(normalized);
            if (!match.Success)
            {
                return false;
            }

            double value;
            if (!double.TryParse(
                    match.Groups[1].Value.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out value)
                || value <= 0)
            {
                return false;
            }

            string unit = NormalizeScaleWord(match.Groups[2].Value).ToLowerInvariant();
            if (unit == "nm")
            {
                nanometers = value;
                return true;
            }
            if (unit == "um" || unit == "μm")
            {
                nanometers = value * 1000.0;
                return true;
            }
            if (unit == "mm")
            {
                nanometers = value * 1000000.0;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts rows upward from the bottom edge while each row reads as info-bar content. The
        /// count stops at the first row that fails that test, or at a row that looks like the main
        /// image field once at least one bar row was counted. The scan never rises above 70% of the
        /// height, nor beyond 240 rows or the MaxBottomDarkRunFraction share of the height.
        /// </summary>
        static int CountBottomConsecutiveDarkInfoStripRows(Mat bgr)
        {
            if (bgr == null || bgr.Empty())
            {
                return 0;
            }

            int h = bgr.Height, w = bgr.Width;
            // Images shorter than 8 rows or narrower than 4 columns are treated as having no
            // strip.
            if (h < 8 || w < 4)
            {
                return 0;
            }

            // The reference luma comes from the central band, so the row thresholds below adapt to
            // how bright the image itself is.
            double refL = GetCentralViewReferenceMeanLuma(bgr, h, w);
            int maxStrip = Math.Min(240, Math.Min(h, (int)(h * MaxBottomDarkRunFraction) + 1));
            int yTop = Math.Max(0, Math.Max((int)(h * 0.7), h - maxStrip));

            int run = 0;
            for (int y = h - 1; y >= yTop; y--)
            {
                // Pixels whose channel mean is below 62 count as dark for this scan.
                GetRowLumaAndDarkRatioSampled(bgr, y, w, 62, out var m, out var sd, out var dark);
                // The main-field test runs before the bar test, so a row that would pass both ends
                // the run. It is skipped for the bottom row, which is judged by the bar test
                // alone.
                if (run > 0 && IsRowLikelyMainSemFieldForBottomCrop(m, dark, sd, refL))
                {
                    break;
                }

                if (!IsRowLikelyBottomInfoBarContent(m, dark, sd, refL))
                {
                    // If the bottom row itself is not bar content, there is no strip and 0 is
                    // returned at once.
                    if (run == 0 && y == h - 1)
                    {
                        return 0;
                    }

                    break;
                }

                run++;
            }

            // The run is capped at the strip fraction of the height plus 4 rows.
            int cap = (int)(h * MaxBottomDarkRunFraction) + 4;
            if (run > cap)
            {
                run = cap;
            }

            return run;
        }

        /// <summary>
        /// Averages row means over about ten rows spread between 20% and 66% of the height. For h =
        /// 500 the band is rows 100 to 330 with step 23, sampling rows 100, 123, …, 307 (ten rows).
        /// If no row is sampled, 100 is returned.
        /// </summary>
        static double GetCentralViewReferenceMeanLuma(Mat bgr, int h, int w)
        {
            int y0 = Math.Max(0, (int)(h * 0.2));
            int y1 = Math.Min(h - 1, (int)(h * 0.66));
            // Keeps the band at least one row tall, so very short images still sample a row.
            if (y1 <= y0)
            {
                y1 = Math.Min(h - 1, y0 + 1);
            }

            // The step is at least 1, so narrow bands still advance.
            int stepY = Math.Max(1, (y1 - y0) / 10);
            double accum = 0;
            int n = 0;
            for (int y = y0; y < y1; y += stepY)
            {
                GetRowBgrMeanStdSampled(bgr, y, w, out double m, out _);
                accum += m;
                n++;
            }

            return n < 1 ? 100.0 : accum / n;
        }

        /// <summary>
        /// Samples about 200 columns; for w = 1000 the step is 5. Per-pixel luma is the plain mean
        /// of the three channels. darkRatio is the share of samples below darkThr, and std is the
        /// population standard deviation from a second pass over the same columns.
        /// </summary>
        static void GetRowLumaAndDarkRatioSampled(
            Mat bgr,
            int y,
            int w,
            byte darkThr,
            out double meanL,
            out double std,
            out double darkRatio)
        {
            int stepX = Math.Max(1, w / 200);
            int n = 0, cnt = 0;
            double s = 0;
            for (int x = 0; x < w; x += stepX)
            {
                var p = bgr.Get<Vec3b>(y, x);
                double m = (p.Item0 + p.Item1 + p.Item2) / 3.0;
                s += m;
                n++;
                if (m < darkThr)
                {
                    cnt++;
                }
            }

            // Guards the divisions below when no column was sampled.
            if (n < 1)
            {
                n = 1;
            }

            meanL = s / n;
            darkRatio = (double)cnt / n;
            // With a single sample the spread is defined as 0.
            if (n < 2)
            {
                std = 0;
                return;
            }

            double s2 = 0;
            for (int x = 0; x < w; x += stepX)
            {
                var p = bgr.Get<Vec3b>(y, x);
                double m = (p.Item0 + p.Item1 + p.Item2) / 3.0;
                s2 += (m - meanL) * (m - meanL);
            }

            std = Math.Sqrt(s2 / n);
        }

        /// <summary>
        /// Bright counterpart of the dark-strip counter. It scans at most 220 rows, or 16% of the
        /// height plus one, and never above 72% of it. Pixels below 108 count as dark here.
        /// </summary>
        static int CountBottomConsecutiveBrightInfoStripRows(Mat bgr)
        {
            if (bgr == null || bgr.Empty())
            {
                return 0;
            }

            int h = bgr.Height, w = bgr.Width;
            if (h < 8 || w < 4)
            {
                return 0;
            }

            double refL = GetCentralViewReferenceMeanLuma(bgr, h, w);
            int maxStrip = Math.Min(220, Math.Min(h, (int)(h * 0.16) + 1));
            int yTop = Math.Max(0, Math.Max((int)(h * 0.72), h - maxStrip));

            int run = 0;
            for (int y = h - 1; y >= yTop; y--)
            {
                GetRowLumaAndDarkRatioSampled(bgr, y, w, 108, out var m, out var sd, out var darkF);
                // Once a bar row is counted, a row no brighter than the larger of 1.01 times the
                // reference and 152, with under 30% dark samples, is taken as the main field and
                // ends the run.
                if (run > 0 && m < Math.Max(refL * 1.01, 152) && darkF < 0.30)
                {
                    break;
                }

                if (!IsRowLikelyBrightBottomInfoBarContent(m, darkF, sd, refL))
                {
                    if (run == 0 && y == h - 1)
                    {
                        return 0;
                    }

                    break;
                }

                run++;
            }

            // Same cap as the scan band: 16% of the height plus 4 rows.
            int cap = (int)(h * 0.16) + 4;
            if (run > cap)
            {
                run = cap;
            }

            return run;
        }

        /// <summary>
        /// A row counts as a bright bar in three cases: it is far brighter than the reference (over
        /// the larger of 178 and 1.1×refL), or moderately brighter with under 34% dark samples, or
        /// over 152 with some texture (sd &gt; 6) and under 42% dark. With refL = 150 the first
        /// test needs a mean above 178, since 165 &lt; 178.
        /// </summary>
        static bool IsRowLikelyBrightBottomInfoBarContent(double m, double darkF, double sd, double refL)
        {
            if (m > Math.Max(178, refL * 1.1))
            {
                return true;
            }

            if (m > Math.Max(162, refL * 1.05) && darkF < 0.34)
            {
                return true;
            }

            if (m > 152 && sd > 6 && darkF < 0.42)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports a bright bottom strip only when at least 3 rows qualify. Its height is limited
        /// to 16% of the image plus 4 rows, and y0 is the first strip row from the top.
        /// </summary>
        static bool TryGetPreferredBottomLightInfoStrip(Mat bgr, out int y0, out int stripH)
        {
            y0 = 0;
            stripH = 0;
            if (bgr == null || bgr.Empty())
            {
                return false;
            }

            int h = bgr.Height;
            if (h < 8)
            {
                return false;
            }

            int run = CountBottomConsecutiveBrightInfoStripRows(bgr);
            if (run < 3)
            {
                return false;
            }

            stripH = Math.Min(run, Math.Max(4, (int)(h * 0.16) + 4));
            y0 = Math.Max(0, h - stripH);
            return true;
        }

        /// <summary>
        /// A row looks like the imaged field when it is reasonably bright with very few dark
        /// samples; the looser tests also require a low spread relative to the reference. With refL
        /// = 120, m = 115, 5% dark and sd 20, the first test fails (115 ≤ 122) but the second
        /// passes (115 &gt; 102, 115 &gt; 111.6, 0.05 &lt; 0.085, 20 &lt; 32).
        /// </summary>
        static bool IsRowLikelyMainSemFieldForBottomCrop(double m, double darkF, double sd, double refL)
        {
            if (m > 122 && darkF < 0.08)
            {
                return true;
            }

            if (m > 102 && m > refL * 0.93 && darkF < 0.085 && sd < 32)
            {
                return true;
            }

            if (m > 95 && m > refL * 0.90 && darkF < 0.070 && sd < 28)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A row counts as bar content if more than 10.5% of samples are dark, its mean is under
        /// 84% of the reference, it is moderately dark and not perfectly flat, or its mean is
        /// simply under 96. With refL = 150, a row mean of 120 passes through the second test
        /// because 120 &lt; 126.
        /// </summary>
        static bool IsRowLikelyBottomInfoBarContent(double m, double darkF, double sd, double refL)
        {
            if (darkF > 0.105)
            {
                return true;
            }

            if (m < refL * 0.84)
            {
                return true;
            }

            if (m < 108 && m < refL * 0.90)
            {
                if (sd > 1.5 || darkF > 0.04)
                {
                    return true;
                }
            }

            if (m < 96)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Combines the raw dark run with the fused crop estimate, which keeps at least 55% of the
        /// height (and at least 8 rows). When both are at least 3, the smaller one is used unless
        /// they differ by more than the larger of 6 rows and 3% of the height, in which case the
        /// crop estimate wins. For h = 800 the tolerance is 24: crop 60 with run 50 gives 50, while
        /// crop 90 with run 50 gives 90.
        /// </summary>
        static bool TryGetPreferredBottomInfoStrip(Mat bgr, out int y0, out int stripH)
        {
            y0 = 0;
            stripH = 0;
            if (bgr == null || bgr.Empty())
            {
                return false;
            }

            int h = bgr.Height;
            if (h < 8)
            {
                return false;
            }

            int run = CountBottomConsecutiveDarkInfoStripRows(bgr);
            int minKeepPreferred = Math.Max(8, (int)(h * 0.55));
            // EstimateRowsToCropFromBottom runs the same dark-run count internally, so stripEst
            // equals run here.
            int crop = EstimateRowsToCropFromBottom(bgr, minKeepPreferred, out int stripEst, out int stepEst);

            int pick = 0;
            if (crop >= 3 && run >= 3)
            {
                pick = Math.Min(crop, run);
                if (Math.Abs(crop - run) > Math.Max(6, (int)(0.03 * h)))
                {
                    pick = crop;
                }
            }
            else if (crop >= 3)
            {
                pick = crop;
            }
            else if (run >= 3)
            {
                pick = run;
            }

            if (pick < 3)
            {
                return false;
            }

            // The picked height is capped at the strip fraction plus 4 rows, with a floor of 4 on
            // the cap.
            stripH = Math.Min(pick, Math.Max(4, (int)(h * MaxBottomDarkRunFraction) + 4));
            y0 = Math.Max(0, h - stripH);
            return true;
        }

        /// <summary>
        /// Returns the raw dark run as a strip, without fusing it with the luminance-step estimate.
        /// At least 3 rows are required.
        /// </summary>
        static bool TryGetBottomConsecutiveDarkInfoStrip(Mat bgr, out int y0, out int stripH)
        {
            y0 = 0;
            stripH = 0;
            if (bgr == null || bgr.Empty())
            {
                return false;
            }

            int h = bgr.Height;
            if (h < 8)
            {
                return false;
            }

            int run = CountBottomConsecutiveDarkInfoStripRows(bgr);
            if (run < 3)
            {
                return false;
            }

            stripH = run;
            y0 = h - stripH;
            return true;
        }

        /// <summary>
        /// Like GetRowLumaAndDarkRatioSampled, but samples about 256 columns and reports only mean
        /// and population spread. A single sample leaves std at 0.
        /// </summary>
        static void GetRowBgrMeanStdSampled(Mat bgr, int y, int w, out double mean, out double std)
        {
            mean = 0;
            std = 0;
            int stepX = Math.Max(1, w / 256);
            int n = 0;
            double s = 0;
            for (int x = 0; x < w; x += stepX)
            {
                var p = bgr.Get<Vec3b>(y, x);
                s += (p.Item0 + p.Item1 + p.Item2) / 3.0;
                n++;
            }

            if (n < 1)
            {
                n = 1;
            }

            mean = s / n;
            if (n < 2)
            {
                return;
            }

            double s2 = 0;
            for (int x = 0; x < w; x += stepX)
            {
                var p = bgr.Get<Vec3b>(y, x);
                double m = (p.Item0 + p.Item1 + p.Item2) / 3.0;
                s2 += (m - mean) * (m - mean);
            }

            std = Math.Sqrt(s2 / n);
        }

        /// <summary>
        /// Samples about 48 columns and returns true at the first sample whose channel is at or
        /// above thr.
        /// </summary>
        static bool RowHasBrightBgrSampled(Mat bgr, int y, int w, byte thr)
        {
            int stepX = Math.Max(1, w / 48);
            for (int x = 0; x < w; x += stepX)
            {
                var p = bgr.Get<Vec3b>(y, x);
                if (p.Item0 >= thr || p.Item1 >= thr || p.Item2 >= thr)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the dark-strip count and the luminance-step estimate, fuses them, then clamps the
        /// result so that at least minKeepRows remain. The two raw estimates are exposed through
        /// the out parameters and are set to 0 before any early return.
        /// </summary>
        public static int EstimateRowsToCropFromBottom(Mat bgr, int minKeepRows, out int stripRowEstimate, out int luminanceStepEstimate)
        {
            stripRowEstimate = 0;
            luminanceStepEstimate = 0;
            if (bgr == null || bgr.Empty() || bgr.Height < 4)
            {
                return 0;
            }

            int h = bgr.Height, w = bgr.Width;
            if (w < 4)
            {
                return 0;
            }

            double refL = GetCentralViewReferenceMeanLuma(bgr, h, w);
            stripRowEstimate = CountBottomConsecutiveDarkInfoStripRows(bgr);
            luminanceStepEstimate = EstimateCropRowsByLuminanceStep(bgr, minKeepRows, refL);

            int raw = FuseBottomCropRowEstimates(bgr, minKeepRows, stripRowEstimate, luminanceStepEstimate);
            return ClampBottomCropRows(bgr.Height, minKeepRows, raw);
        }

        public static int EstimateRowsToCropFromBottom(Mat bgr, int minKeepRows)
        {
            return EstimateRowsToCropFromBottom(bgr, minKeepRows, out _, out _);
        }

        /// <summary>
        /// Builds a bottom-up luma profile (index 0 is the last row) and smooths it over 5 rows.
        /// The strip level is the average of the first few entries. The cut is placed where the
        /// profile rises above that level by LeftScaleStripX1 times the gap to the reference luma.
        /// The result is a row count from the bottom, or 0 when no convincing step is found.
        /// </summary>
        static int EstimateCropRowsByLuminanceStep(Mat bgr, int minKeepRows, double refLuma)
        {
            if (bgr == null || bgr.Empty())
            {
                return 0;
            }

            int h = bgr.Height, w = bgr.Width;
            if (h < 12 || w < 8)
            {
                return 0;
            }

            // maxCrop is the highest row index left out of the scan, so only the bottom n rows are
            // profiled. It is the largest of minKeepRows, 68% of the height, and the height minus
            // the strip fraction minus 4. With h = 1000 and minKeepRows 550, at most the bottom
            // 320 rows are profiled.
            int maxCrop = Math.Max(minKeepRows, Math.Max((int)(h * 0.68), h - (int)(h * MaxBottomDarkRunFraction) - 4));
            int n = h - maxCrop;
            // With fewer than 6 profile rows, no estimate is attempted.
            if (n < 6)
            {
                return 0;
            }

            var raw = new double[n];
            for (int k = 0; k < n; k++)
            {
                int y = h - 1 - k;
                GetRowLumaAndDarkRatioSampled(bgr, y, w, 62, out double m, out _, out _);
                raw[k] = m;
            }

            var sm = SmoothBottomProfile(raw, 5);
            // The strip-level window is 2.5% of the height, held between 3 and 12 rows; h = 400
            // gives 10.
            int prolog = Math.Max(3, Math.Min(12, (int)(h * 0.025)));
            double stripAvg = 0;
            for (int i = 0; i < prolog && i < sm.Length; i++)
            {
                stripAvg += sm[i];
            }

            stripAvg /= prolog;
            // The gap is floored at BlackStdMax, so a strip almost as bright as the field still
            // gets a nonzero margin.
            double denom = Math.Max(BlackStdMax, refLuma - stripAvg);
            double thr = stripAvg + LeftScaleStripX1 * denom;

            int cut = 0;
            // Three consecutive smoothed rows must clear the threshold, so one bright text row
            // inside the strip does not end it. The cut is one past the first of those rows.
            for (int i = 0; i < sm.Length - 2; i++)
            {
                if (sm[i] >= thr && sm[i + 1] >= thr && sm[i + 2] >= thr)
                {
                    cut = i + 1;
                    break;
                }
            }

            // Fallback: the largest upward step between adjacent smoothed rows, counted only where
            // the lower row is still under 72% of the reference. It is accepted if the step is at
            // least 8 and lies at index 3 or more.
            if (cut < 3)
            {
                double maxJump = 0;
                int jumpAt = 0;
                for (int i = 0; i < sm.Length - 1; i++)
                {
                    double d = sm[i + 1] - sm[i];
                    if (d > maxJump && sm[i] < refLuma * 0.72)
                    {
                        maxJump = d;
                        jumpAt = i + 1;
                    }
                }

                if (maxJump >= 8 && jumpAt >= 3)
                {
                    cut = jumpAt;
                }
            }

            if (cut < 3)
            {
                return 0;
            }

            return cut;
        }

        /// <summary>
        /// Centered moving average whose window shrinks at the array ends. With window 5, half is
        /// 2, so element 0 averages raw[0..2]. An even window such as 4 still spans 5 elements, and
        /// empty or null input returns an empty array.
        /// </summary>
        static double[] SmoothBottomProfile(double[] raw, int window)
        {
            if (raw == null || raw.Length == 0)
            {
                return Array.Empty<double>();
            }

            int half = Math.Max(1, window) / 2;
            var outP = new double[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                int a = Math.Max(0, i - half);
                int b = Math.Min(raw.Length - 1, i + half);
                double s = 0;
                int c = 0;
                for (int j = a; j <= b; j++)
                {
                    s += raw[j];
                    c++;
                }

                outP[i] = c > 0 ? s / c : raw[i];
            }

            return outP;
        }

        /// <summary>
        /// Estimates of 3 or more rows count as valid. When both are valid but differ by more than
        /// the larger of 10 rows and 5% of the height, the luminance step is trusted; otherwise the
        /// smaller one is used. With h = 600 the tolerance is 30: strip 20 and step 25 give 20,
        /// while strip 80 and step 25 give 25. A single valid estimate is used as is.
        /// </summary>
        static int FuseBottomCropRowEstimates(Mat bgr, int minKeepRows, int stripRows, int stepRows)
        {
            int h = bgr.Height, w = bgr.Width;
            bool okStrip = stripRows >= 3;
            bool okStep = stepRows >= 3;

            if (okStrip && okStep)
            {
                if (Math.Abs(stripRows - stepRows) > Math.Max(10, (int)(0.05 * h)))
                {
                    return stepRows;
                }

                return Math.Min(stripRows, stepRows);
            }

            if (okStep)
            {
                return stepRows;
            }

            if (okStrip)
            {
                return stripRows;
            }

            // With neither estimate valid, this counts bottom rows that are near-black and
            // uniform, never going above row index minKeepRows.
            int rows = 0;
            for (int y = h - 1; y >= minKeepRows; y--)
            {
                if (!RowLooksLikeInfoBarRow(bgr, y, w))
                {
                    break;
                }

                rows++;
            }

            return rows;
        }

        /// <summary>
        /// Negative input becomes 0. The crop is capped at the smaller of height minus minKeepRows
        /// and the strip fraction plus 4. For h = 100 and minKeepRows 90, a request of 30 rows is
        /// cut to at most 10.
        /// </summary>
        static int ClampBottomCropRows(int imageHeight, int minKeepRows, int cropRows)
        {
            if (imageHeight < 1)
            {
                return 0;
            }

            int maxCrop = Math.Min(Math.Max(0, imageHeight - minKeepRows),
                (int)(imageHeight * MaxBottomDarkRunFraction) + 4);
            int raw = Math.Max(0, cropRows);
            if (raw > maxCrop)
            {
                raw = maxCrop;
            }

            // Re-checks the keep floor, so the kept height never falls below minKeepRows.
            if (imageHeight - raw < minKeepRows)
            {
                raw = Math.Max(0, imageHeight - minKeepRows);
            }

            return raw;
        }

        /// <summary>
        /// Sampling about 200 columns, a row looks like a bar row only if its overall mean is at
        /// most 38 and the per-pixel luma spread around that mean is below BlackStdMax. That
        /// describes a near-uniform very dark row.
        /// </summary>
        static bool RowLooksLikeInfoBarRow(Mat bgr, int y, int w)
        {
            int stepX = Math.Max(1, w / 200);
            int n = 0;
            double rs = 0, gs = 0, bs = 0;
            for (int x = 0; x < w; x += stepX)
            {
                var p = bgr.Get<Vec3b>(y, x);
                rs += p.Item0;
                gs += p.Item1;
                bs += p.Item2;
                n++;
            }

            if (n < 1)
            {
                n = 1;
            }

            double rm = rs / n, gm = gs / n, bmm = bs / n;
            double l = (rm + gm + bmm) / 3;
            if (l > 38)
            {
                return false;
            }

            double vr = 0;
            for (int x2 = 0; x2 < w; x2 += stepX)
            {
                var p = bgr.Get<Vec3b>(y, x2);
                double m = (p.Item0 + p.Item1 + p.Item2) / 3.0;
                vr += (m - l) * (m - l);
            }

            return Math.Sqrt(vr / n) < BlackStdMax;
        }

        /// <summary>
        /// Public entry. The left-bottom strip is read first in every case. When the Tesseract data
        /// is ready, the bottom region is read plainly and inverted, followed by the tight right
        /// strip and the tick span. Non-empty merged text is returned with any extra right-strip
        /// SemWinRtOcrService text. Otherwise two SemWinRtOcrService regions are tried in turn, and
        /// empty is returned when all fail.
        /// </summary>
        public static string TryOcrSemBottomBarBest(
            Mat bgr,
            string tessDataParentDirectory,
            out string engineError,
            float tickSpanLeftPx = -1f,
            float tickSpanRightPx = -1f)
        {
            engineError = null;
            // dataPath stays null without a directory, which skips every Tesseract pass guarded
            // below.
            string dataPath = string.IsNullOrEmpty(tessDataParentDirectory)
                ? null
                : Path.GetFullPath(tessDataParentDirectory);

            string tA = string.Empty, tB = string.Empty, tStrip = string.Empty, tSpan = string.Empty;
            string eA = null, eB = null, eStrip = null, eSpan = null;
            string scaleStripTesseractMerged, scaleStripErr;

            scaleStripTesseractMerged = TryOcrLeftBottomScaleStrip(bgr, tessDataParentDirectory, out scaleStripErr);
            if (!string.IsNullOrEmpty(dataPath) && SemTesseractDeploymentHelper.IsTesseractDeploymentReady(dataPath))
            {
                tA = TryOcrSemBottomRegionImpl(bgr, tessDataParentDirectory, false, out eA);
                // If the first pass reports an engine initialisation failure, the remaining
                // Tesseract passes are skipped and that error is copied to their slots.
                if (!LooksLikeTesseractInitFailure(eA))
                {
                    tB = TryOcrSemBottomRegionImpl(bgr, tessDataParentDirectory, true, out eB);
                    tStrip = TryOcrTightBottomScaleStrip(bgr, tessDataParentDirectory, false, out eStrip);
                    tSpan = TryOcrTickSpanRegion(bgr, tessDataParentDirectory, tickSpanLeftPx, tickSpanRightPx, out eSpan);
                }
                else
                {
                    eB = eA;
                    eStrip = eA;
                    eSpan = eA;
                }
            }

            // Fragment order matters: a later fragment already contained in the earlier text is
            // dropped.
            string merged = MergeOcrFragments(scaleStripTesseractMerged, tA, tB, tStrip, tSpan);
            if (!string.IsNullOrWhiteSpace(merged))
            {
                return AppendRightStripWinRtIfUsable(merged, bgr);
            }

            string winText, winErr;
            // Runs only when every Tesseract fragment is blank.
            winText = SemWinRtOcrService.TryOcrBottomBarRegion(bgr, BottomRegionFraction, out winErr, 0.0);
            if (!string.IsNullOrWhiteSpace(winText))
            {
                return AppendRightStripWinRtIfUsable(winText.Trim(), bgr);
            }

            string winStripText, winStripErr;
            // The narrower strip call is tried only if the full bottom-region call returned blank
            // text.
            winStripText = SemWinRtOcrService.TryOcrBottomBarRegion(
                bgr,
                ScaleTextStripHeightFraction,
                out winStripErr,
                0.42);
            if (!string.IsNullOrWhiteSpace(winStripText))
            {
                return AppendRightStripWinRtIfUsable(winStripText.Trim(), bgr);
            }

            // The failure message is built only when both bottom-region passes are blank. It uses
            // the SemWinRtOcrService error and the first two Tesseract errors; the strip and span
            // errors are not included.
            if (string.IsNullOrWhiteSpace(tA) && string.IsNullOrWhiteSpace(tB))
            {
                engineError = BuildOcrFailureMessage(winErr, eA, eB, dataPath);
            }

            return string.Empty;
        }

        /// <summary>
        /// Trims each fragment and skips blank ones, as well as any fragment already present
        /// (ordinal substring) in the text built so far, then joins the rest with single spaces.
        /// ("5 um", "5 um", "x1000") gives "5 um x1000". ("5", "5 um") gives "5 5 um", because the
        /// longer later fragment is not contained in "5".
        /// </summary>
        static string MergeOcrFragments(params string[] parts)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                string t = (parts[i] ?? string.Empty).Trim();
                if (t.Length < 1)
                {
                    continue;
                }

                if (sb.Length > 0 && sb.ToString().IndexOf(t, StringComparison.Ordinal) >= 0)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }

                sb.Append(t);
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Crops the bottom ScaleTextStripHeightFraction of the height (at least 8 rows), from 42%
        /// of the width to the right edge, and reads it at zoom 4.2. On images under 8 rows, y0 is
        /// negative; TryOcrBgrSubRect then clamps the rectangle.
        /// </summary>
        static string TryOcrTightBottomScaleStrip(Mat bgr, string tessDataParentDirectory, bool invertedOtsuAndScale, out string engineError)
        {
            engineError = null;
            if (bgr == null || bgr.Empty())
            {
                return string.Empty;
            }

            int h = bgr.Height, w = bgr.Width;
            int strip = Math.Max(8, (int)(h * ScaleTextStripHeightFraction));
            int y0 = h - strip;
            int x0 = (int)(w * 0.42);
            var r = new OpenCvSharp.Rect(x0, y0, w - x0, strip);
            return TryOcrBgrSubRect(bgr, r, tessDataParentDirectory, invertedOtsuAndScale, 4.2, out engineError);
        }

        /// <summary>
        /// Needs a left tick at 0 or beyond and a right tick more than 4 px further right. The span
        /// is widened by 6% of the width on the left and 8% on the right. For w = 1000 and ticks at
        /// 300 and 500, it covers 240 to 580. The region must be at least 24 px wide and is read
        /// inverted with Otsu at zoom 4.8.
        /// </summary>
        static string TryOcrTickSpanRegion(
            Mat bgr,
            string tessDataParentDirectory,
            float tickLeftPx,
            float tickRightPx,
            out string engineError)
        {
            engineError = null;
            if (bgr == null || bgr.Empty() || tickLeftPx < 0f || tickRightPx <= tickLeftPx + 4f)
            {
                return string.Empty;
            }

            int h = bgr.Height, w = bgr.Width;
            int strip = Math.Max(8, (int)(h * ScaleTextStripHeightFraction));
            int y0 = h - strip;
            int x0 = (int)Math.Max(0, Math.Floor(Math.Min(tickLeftPx, tickRightPx) - w * 0.06));
            int x1 = (int)Math.Min(w, Math.Ceiling(Math.Max(tickLeftPx, tickRightPx) + w * 0.08));
            if (x1 - x0 < 24)
            {
                return string.Empty;
            }

            var r = new OpenCvSharp.Rect(x0, y0, x1 - x0, strip);
            return TryOcrBgrSubRect(bgr, r, tessDataParentDirectory, true, 4.8, out engineError);
        }

        /// <summary>
        /// Clamps the rectangle to the image and converts it to gray. Text is made dark on light by
        /// either Otsu inverted binarisation or plain inversion, then upscaled with Lanczos. The
        /// result goes to a temporary PNG that Tesseract reads in sparse-text mode. Any exception
        /// becomes engineError with an empty return.
        /// </summary>
        static string TryOcrBgrSubRect(Mat bgr, OpenCvSharp.Rect roi, string tessDataParentDirectory, bool invertedOtsu, double zoom, out string engineError)
        {
            engineError = null;
            if (bgr == null || bgr.Empty() || roi.Width < 8 || roi.Height < 4)
            {
                return string.Empty;
            }

            // The origin is clamped into the image first, then width and height are shrunk so the
            // rectangle does not cross the right or bottom edge. The size check is repeated after
            // clamping.
            roi.X = Math.Max(0, Math.Min(roi.X, bgr.Width - 1));
            roi.Y = Math.Max(0, Math.Min(roi.Y, bgr.Height - 1));
            roi.Width = Math.Min(roi.Width, bgr.Width - roi.X);
            roi.Height = Math.Min(roi.Height, bgr.Height - roi.Y);
            if (roi.Width < 8 || roi.Height < 4)
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(tessDataParentDirectory))
            {
                return string.Empty;
            }

            string dataPath = Path.GetFullPath(tessDataParentDirectory);
            if (!SemTesseractDeploymentHelper.IsTesseractDeploymentReady(dataPath))
            {
                return string.Empty;
            }

            using (var sub = new Mat(bgr, roi))
            using (var gray = new Mat())
            {
                Cv2.CvtColor(sub, gray, ColorConversionCodes.BGR2GRAY);
                if (invertedOtsu)
                {
                    Cv2.Threshold(gray, gray, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
                }
                else
                {
                    Cv2.BitwiseNot(gray, gray);
                }

                // A zoom of 1.0 or below falls back to TessOcrZoom.
                double z = zoom > 1.0 ? zoom : TessOcrZoom;
                Cv2.Resize(gray, gray, new OpenCvSharp.Size(0, 0), z, z, InterpolationFlags.Lanczos4);
                // A GUID in the file name keeps concurrent calls from sharing a temp file.
                string tmp = Path.Combine(Path.GetTempPath(), "evneria-ocr-sub-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    Cv2.ImWrite(tmp, gray);
                    // The current TESSDATA_PREFIX is saved before engine creation and restored in
                    // the finally block, including when creation or recognition throws.
                    string prev = Environment.GetEnvironmentVariable("TESSDATA_PREFIX", EnvironmentVariableTarget.Process);
                    try
                    {
                        using (SemTesseractNativeLoader.WithNativeDllSearchPath(dataPath))
                        using (var engine = SemTesseractDeploymentHelper.CreateTesseractEngineWithEnvironmentFallbacks(
                            dataPath))
                        {
                            // Restricts recognition to the listed characters plus space.
                            engine.SetVariable("tessedit_char_whitelist", "0123456789.nmuMmkKVeEsSUxXWwDdVv()-脳碌渭 ");
                            using (var pix = Pix.LoadFromFile(tmp))
                            using (var page = engine.Process(pix, PageSegMode.SparseText))
                            {
                                // Returning inside the using blocks still runs both finally
                                // blocks, so the environment is restored and the temp file is
                                // deleted.
                                return (page.GetText() ?? string.Empty).Trim();
                            }
                        }
                    }
                    finally
                    {
                        SemTesseractDeploymentHelper.RestoreTessDataPrefixForThisProcess(prev);
                    }
                }
                catch (Exception ex)
                {
                    engineError = ex.Message;
                    return string.Empty;
                }
                finally
                {
                    // Deletion errors are swallowed, so cleanup never replaces the OCR result or
                    // the captured error.
                    try
                    {
                        if (File.Exists(tmp))
                        {
                            File.Delete(tmp);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// For images at least 80 px wide, runs SemWinRtOcrService on the bottom region with 0.42
        /// and appends its trimmed text after a space, unless mainText already contains it. In
        /// every other case mainText is returned unchanged, without trimming.
        /// </summary>
        static string AppendRightStripWinRtIfUsable(string mainText, Mat bgr)
        {
            if (bgr == null || bgr.Empty() || bgr.Width < 80 || string.IsNullOrWhiteSpace(mainText))
            {
                return mainText;
            }

            string r, er;
            r = SemWinRtOcrService.TryOcrBottomBarRegion(bgr, BottomRegionFraction, out er, 0.42);
            if (string.IsNullOrWhiteSpace(r))
            {
                return mainText;
            }

            string trimR = r.Trim();
            if (trimR.Length < 1)
            {
                return mainText;
            }

            if (mainText.IndexOf(trimR, StringComparison.Ordinal) >= 0)
            {
                return mainText;
            }

            return (mainText.Trim() + " " + trimR).Trim();
        }

        /// <summary>
        /// Case-insensitive substring checks covering both spellings of the engine initialisation
        /// failure message.
        /// </summary>
        static bool LooksLikeTesseractInitFailure(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return false;
            }

            return msg.IndexOf("Failed to initialise", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("Failed to initialize", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("initialise tesseract engine", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("initialize tesseract engine", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// key is the first non-empty Tesseract error. The opening sentence depends on whether the
        /// deployment at dataRoot is ready, and winErr is appended when present. Then exactly one
        /// closing part follows: init-failure guidance, the raw Tesseract error, a fixed notice
        /// when Tesseract is not deployed, or a manual-entry prompt.
        /// </summary>
        static string BuildOcrFailureMessage(string winErr, string e1, string e2, string dataRoot)
        {
            string key = !string.IsNullOrEmpty(e1) ? e1 : e2;
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(dataRoot) && SemTesseractDeploymentHelper.IsTesseractDeploymentReady(dataRoot))
            {
                sb.Append("Tesseract was available and Windows OCR fallback was also tried, but no scale text was recognized from the bottom bar.");
            }
            else
            {
                sb.Append("No scale text was recognized automatically from the bottom bar.");
            }

            if (!string.IsNullOrEmpty(winErr))
            {
                sb.Append(" ").Append(winErr);
            }

            if (LooksLikeTesseractInitFailure(key))
            {
                sb.Append(" Tesseract could not initialize in the current environment. Please type the scale text manually, for example 5 um or 10.0 um.");
            }
            else if (!string.IsNullOrEmpty(key))
            {
                sb.Append(" Tesseract: ").Append(key);
            }
            else if (string.IsNullOrEmpty(dataRoot) || !SemTesseractDeploymentHelper.IsTesseractDeploymentReady(dataRoot))
            {
                // Reached only when there is no Tesseract error text and the deployment is missing
                // or not ready.
                sb.Append("锛堟湭瀹屾暣閮ㄧ讲 Tesseract 鏃朵粎渚濊禆绯荤粺 OCR锛涘彲鎵嬪～鏍囧害銆傦級");
            }
            else
            {
                sb.Append(" Please type the scale text manually in the box below.");
            }

            return sb.ToString();
        }
    }
}
