/*
 * Turns OCR text read from the scale-bar area of an SEM image into a scale length in nanometres, a
 * short display string, and an estimated X pixel position of the chosen text. Every public entry
 * point first normalises the text with PreprocessScaleOcrText, gathers number-plus-unit candidates
 * with CollectScaleMatches, and reads their value and unit with TryParseMatchValue. The entry
 * points then differ only in how they filter and pick a candidate: best heuristic Score overall,
 * leftmost nm, leftmost µm, leftmost mm, µm near a tick span, or the mm reading closest to an
 * expected value. The pixel position assumes the text is spread evenly across the image width, so
 * the midpoint of the match as a fraction of the string length is scaled by imageWidth. The class
 * keeps no mutable state, only static compiled regexes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EVNERIA.Services
{
    /// <summary>NOR SEM 底部比例标尺 OCR 文本解析（与比例尺 ROI 处理相关）。</summary>
    internal static class SemOcrScaleTextExtractor
    {
        /// <summary>
        /// Convenience overload that drops the estimated text centre and keeps the same tick-span
        /// and width inputs; a tick span given as -1 means "no span known".
        /// </summary>
        public static bool TryExtractBestScaleNanometers(string ocr, out double nanometers, out string displayHint, float tickSpanLeftPx = -1f, float tickSpanRightPx = -1f,
            int imageWidth = 0)
        {
            // The inner return value is discarded because it already equals nanometers > 0, which
            // is recomputed here.
            _ = TryExtractBestScaleNanometers(ocr, out nanometers, out displayHint, out _, tickSpanLeftPx, tickSpanRightPx, imageWidth);
            return nanometers > 0;
        }

        /// <summary>
        /// <paramref name="selectedTextCenterPx"/>：被选为标尺读数的文本在图上的估算 X 中心（像素）。
        /// </summary>
        public static bool TryExtractBestScaleNanometers(
            string ocr,
            out double nanometers,
            out string displayHint,
            out float selectedTextCenterPx,
            float tickSpanLeftPx = -1f,
            float tickSpanRightPx = -1f,
            int imageWidth = 0)
        {
            // Outputs are reset first, so every early false return leaves 0, an empty hint and a
            // centre of -1.
            nanometers = 0;
            displayHint = string.Empty;
            selectedTextCenterPx = -1f;
            if (string.IsNullOrWhiteSpace(ocr))
            {
                return false;
            }

            string t = PreprocessScaleOcrText(ocr);
            var matches = CollectScaleMatches(t);
            if (matches.Count == 0)
            {
                return false;
            }

            // As soon as any nm or µm candidate exists, every mm candidate is dropped, so "WD 5.0
            // mm 200 nm" is judged only on "200 nm"; mm readings compete only when nothing else
            // was found.
            bool hasNonMm = matches.Any(IsNonMillimeterScaleMatch);
            if (hasNonMm)
            {
                matches = matches.Where(IsNonMillimeterScaleMatch).ToList();
                if (matches.Count == 0)
                {
                    return false;
                }
            }

            // Removes metadata-like µm values, bare leftmost µm integers and truncated or small nm
            // fragments before scoring.
            matches = matches.Where(m => !ShouldRejectScaleMatch(t, m)).ToList();
            if (matches.Count == 0)
            {
                return false;
            }

            // Ranks by highest Score, then by the earliest position in the text, then by the
            // longest number text, so of two equal scores at equal index "300" beats "30".
            var best = matches
                .Select(m => new { M = m, S = Score(t, m, tickSpanLeftPx, tickSpanRightPx, imageWidth) })
                .OrderByDescending(x => x.S)
                .ThenBy(x => x.M.Index)
                .ThenByDescending(x => x.M.Groups[1].Value.Length)
                .First();

            // A score below -10 means the winner was heavily penalised (for example the -30 for a
            // directly preceding FW label), and nothing is returned rather than a doubtful value.
            if (best.S < -10)
            {
                return false;
            }

            Match m0 = best.M;
            // The value and unit are re-read from the winning match; a unit that cannot be
            // classified as nm, µm or mm ends the call with false.
            if (!TryParseMatchValue(m0, out double n, out bool unitIsNm, out bool unitIsUm, out bool unitIsMm))
            {
                return false;
            }

            if (unitIsNm)
            {
                nanometers = n;
            }
            else if (unitIsUm)
            {
                // µm and mm are converted to nm, for example 1.5 µm gives 1500 nm and 5.0 mm gives
                // 5,000,000 nm.
                nanometers = n * 1000.0;
            }
            else if (unitIsMm)
            {
                nanometers = n * 1e6;
            }
            else
            {
                return false;
            }

            displayHint = BuildDisplay(nanometers);
            // The centre is estimated from the match midpoint: in a 40-character string a match at
            // index 4 with length 6 has midpoint 7, fraction 0.175, which on a 1024-pixel image
            // gives about 179 px; without a positive width the centre stays -1.
            if (imageWidth > 0 && t.Length > 0)
            {
                double textFracX = (m0.Index + m0.Length * 0.5) / Math.Max(1.0, t.Length);
                selectedTextCenterPx = (float)(textFracX * imageWidth);
            }

            return nanometers > 0;
        }

        /// <summary>部份机型标尺字符串左端带 "300nm"、横条右侧带 "30.0um"，仅在最左区域重筛 nm，后续仍走文字解析+标尺定位。</summary>
        public static bool TryExtractLeftmostCornerNmScaleNanometers(string ocr, int imageWidth, out double nanometers, out string displayHint,
            out float selectedTextCenterPx)
        {
            nanometers = 0;
            displayHint = string.Empty;
            selectedTextCenterPx = -1f;
            if (string.IsNullOrWhiteSpace(ocr))
            {
                return false;
            }

            string t = PreprocessScaleOcrText(ocr);
            // A common nm value written at the very start of the string wins outright, before any
            // candidate scan.
            if (TryExtractExplicitLeftCommonNmScale(t, imageWidth, out double lead, out string leadHint, out float leadCenter))
            {
                nanometers = lead;
                displayHint = leadHint;
                selectedTextCenterPx = leadCenter;
                return true;
            }

            // Tracks the leftmost surviving nm candidate; bestScore only decides between
            // candidates that start at the same index.
            Match best = null;
            int bestIdx = int.MaxValue;
            int bestScore = int.MinValue;
            foreach (Match m in CollectScaleMatches(t))
            {
                // Only candidates whose unit parses as nm are considered here; µm and mm readings
                // are skipped.
                if (!TryParseMatchValue(m, out double n, out bool nm, out bool um, out bool mm) || !nm)
                {
                    continue;
                }

                string numText = m.Groups[1].Value;
                // Numbers beginning with 1.5 followed by another digit, such as "1.55", are never
                // taken as nm readings on this path.
                if (Regex.IsMatch(numText, @"^1[.,]5\d", RegexOptions.CultureInvariant))
                {
                    continue;
                }

                // Accepted nm values lie between 1 and 10000 inclusive.
                if (n < 1 || n > 10000)
                {
                    continue;
                }

                if (IsLikelyInstrumentMetadataUmMatch(t, n, m))
                {
                    continue;
                }

                if (IsLikelyTruncatedScalePrefix(t, m))
                {
                    continue;
                }

                // A small value under 15 nm is skipped when a common nm value already appears in
                // the left part of the string.
                if (n < 15 && HasLeftSegmentCommonNmScaleHint(t, m.Index))
                {
                    continue;
                }

                // Only the left 42% of the text is searched, so in a 100-character string a match
                // starting past index 42 is ignored.
                if (t.Length > 0 && m.Index > (int)(t.Length * 0.42))
                {
                    continue;
                }

                // Scored without a tick span; common SEM nm values such as 300 get an extra 6
                // points.
                int sc = Score(t, m, -1f, -1f, imageWidth);
                if (IsCommonSemNanometerScale(n))
                {
                    sc += 6;
                }

                // A further-left candidate always replaces the current one, whatever its score; at
                // the same index a higher score wins.
                if (m.Index < bestIdx || (m.Index == bestIdx && sc > bestScore))
                {
                    bestIdx = m.Index;
                    bestScore = sc;
                    best = m;
                }
                else if (m.Index == bestIdx && sc == bestScore && best != null)
                {
                    string prevNum = best.Groups[1].Value;
                    if (numText.Length <= prevNum.Length)
                    {
                        if (!IsCommonSemNanometerScale(n))
                        {
                            continue;
                        }

                        // The previous number is re-parsed with comma read as a decimal point; a
                        // failed parse counts as 0, which is never a common value.
                        double prevVal2 = double.TryParse(prevNum.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double pv) ? pv : 0;
                        if (IsCommonSemNanometerScale(prevVal2))
                        {
                            continue;
                        }
                    }

                    best = m;
                }
            }

            // The winner is parsed again to confirm its unit is still nm before any output is
            // written.
            if (best == null || !best.Success ||
                !TryParseMatchValue(best, out double unitN, out bool fromNm, out _, out _) || !fromNm)
            {
                return false;
            }

            nanometers = unitN;
            displayHint = BuildDisplay(nanometers);
            if (imageWidth > 0 && t.Length > 0)
            {
                double textFracX = (best.Index + best.Length * 0.5) / Math.Max(1.0, t.Length);
                selectedTextCenterPx = (float)(textFracX * imageWidth);
            }

            return nanometers > 0;
        }

        /// <summary>
        /// 横条 OCR 横坐标与右侧纯竖线过近时（OCR 只识别出中间一截 um），在横条左右扩展窗口内优先选 μm 类读数。
        /// </summary>
        public static bool TryExtractUmScaleInTickWindow(string ocr, float tickLeftPx, float tickRightPx, int imageWidth,
            out double nanometers, out string displayHint, out float selectedTextCenterPx)
        {
            nanometers = 0;
            displayHint = string.Empty;
            selectedTextCenterPx = -1f;
            // Requires a positive image width and a valid span with 0 <= left < right; otherwise
            // nothing is searched.
            if (string.IsNullOrWhiteSpace(ocr) || imageWidth < 1 || tickLeftPx < 0 || tickRightPx <= tickLeftPx)
            {
                return false;
            }

            string t = PreprocessScaleOcrText(ocr);
            // The window extends the span by 7% of the width but at least 28 px, so a 1000 px
            // image gets 70 px and a 300 px image gets 28 px on each side.
            float slop = Math.Max(28f, imageWidth * 0.07f);
            Match best = null;
            int bestScore = int.MinValue;
            foreach (Match m in CollectScaleMatches(t))
            {
                // Only µm readings above 0 and up to 500 µm take part.
                if (!TryParseMatchValue(m, out double n, out _, out bool um, out _) || !um || n <= 0 || n > 500)
                {
                    continue;
                }

                if (IsLikelyInstrumentMetadataUmMatch(t, n, m))
                {
                    continue;
                }

                if (ShouldRejectScaleMatch(t, m))
                {
                    continue;
                }

                // The candidate centre uses the same even-spread estimate as the returned centre,
                // and it must fall inside the widened span.
                float cx = (float)((m.Index + m.Length * 0.5) / Math.Max(1.0, t.Length) * imageWidth);
                if (cx < tickLeftPx - slop || cx > tickRightPx + slop)
                {
                    continue;
                }

                // Scoring with the tick span rewards text lying over the bar; common scale-bar µm
                // values get another 12 points.
                int sc = Score(t, m, tickLeftPx, tickRightPx, imageWidth);
                if (IsLikelyScaleBarUmValue(n))
                {
                    sc += 12;
                }

                // Strictly greater, so on equal scores the first candidate in list order is kept.
                if (sc > bestScore)
                {
                    bestScore = sc;
                    best = m;
                }
            }

            // Same -10 floor as the general path; the winner is re-parsed to make sure it is still
            // a µm reading.
            if (best == null || bestScore < -10 || !TryParseMatchValue(best, out double n0, out _, out bool umBest, out _) || !umBest)
            {
                return false;
            }

            nanometers = n0 * 1000.0;
            displayHint = BuildDisplay(nanometers);
            selectedTextCenterPx = (float)((best.Index + best.Length * 0.5) / Math.Max(1.0, t.Length) * imageWidth);
            return nanometers > 0;
        }

        /// <summary>从串左侧区域选取标尺条常见 μm 读数（粘贴图左缘区优先于 OCR 串靠后的 μm）。</summary>
        public static bool TryExtractLeftmostCornerUmScaleNanometers(string ocr, int imageWidth, out double nanometers, out string displayHint,
            out float selectedTextCenterPx)
        {
            nanometers = 0;
            displayHint = string.Empty;
            selectedTextCenterPx = -1f;
            if (string.IsNullOrWhiteSpace(ocr))
            {
                return false;
            }

            string t = PreprocessScaleOcrText(ocr);
            // An explicit 1.5 µm reading at the start of the string wins before any candidate
            // scan.
            if (TryExtractExplicitLeftDecimalUmAtStart(t, imageWidth, out double la, out string hintA, out float centerA))
            {
                nanometers = la;
                displayHint = hintA;
                selectedTextCenterPx = centerA;
                return true;
            }

            Match best = null;
            int bestIdx = int.MaxValue;
            int bestScore = int.MinValue;
            double bestVal = 0;
            foreach (Match m in CollectScaleMatches(t))
            {
                // Only µm readings between 0.3 and 500 µm are considered.
                if (!TryParseMatchValue(m, out double n0, out _, out bool um, out _) || !um || n0 < 0.3 || n0 > 500)
                {
                    continue;
                }

                if (IsLikelyInstrumentMetadataUmMatch(t, n0, m))
                {
                    continue;
                }

                string intPart = m.Groups[1].Value;
                // Numbers with two or three decimals, such as 12.345, are skipped once they start
                // after the first 12% of the text.
                if (Regex.IsMatch(intPart, @"\d+\.\d{2,3}", RegexOptions.CultureInvariant) && m.Index > (int)(t.Length * 0.12))
                {
                    continue;
                }

                // As in the nm path, matches starting beyond 42% of the string length are ignored.
                if (t.Length > 0 && m.Index > (int)(t.Length * 0.42))
                {
                    continue;
                }

                if (!IsLikelyScaleBarUmValue(n0))
                {
                    // An uncommon two-digit reading near the start is read as a lost decimal point
                    // when a tenth of it is a common value: 15 becomes 1.5, while 37 is still
                    // skipped because 3.7 is not common.
                    if (m.Index <= (int)(t.Length * 0.12) && n0 >= 10 && n0 <= 99 &&
                        Math.Abs((n0 / 10.0) - Math.Round(n0 / 10.0, 1)) < 0.05 && IsLikelyScaleBarUmValue(n0 / 10.0))
                    {
                        n0 /= 10.0;
                    }
                    else
                    {
                        continue;
                    }
                }

                int sc = Score(t, m, -1f, -1f, imageWidth);
                if (IsLikelyScaleBarUmValue(n0))
                {
                    sc += 8;
                }

                // The leftmost candidate wins; bestVal keeps the value after any divide-by-ten
                // correction, so the result is computed from it and not by parsing the match text
                // again.
                if (m.Index < bestIdx || (m.Index == bestIdx && sc > bestScore))
                {
                    bestIdx = m.Index;
                    bestScore = sc;
                    best = m;
                    bestVal = n0;
                }
            }

            if (best == null || !best.Success || bestVal <= 0)
            {
                return false;
            }

            nanometers = bestVal * 1000.0;
            displayHint = BuildDisplay(nanometers);
            if (imageWidth > 0 && t.Length > 0)
            {
                double textFracX = (best.Index + best.Length * 0.5) / Math.Max(1.0, t.Length);
                selectedTextCenterPx = (float)(textFracX * imageWidth);
            }

            return nanometers > 0;
        }

        /// <summary>左缘区仅识别 mm（如 5.0 mm）时，提前于全串 OCR，与横条几何中心解耦。</summary>
        public static bool TryExtractLeftmostCornerMmScaleNanometers(string ocr, int imageWidth, out double nanometers, out string displayHint,
            out float selectedTextCenterPx)
        {
            nanometers = 0;
            displayHint = string.Empty;
            selectedTextCenterPx = -1f;
            if (string.IsNullOrWhiteSpace(ocr))
            {
                return false;
            }

            string t = PreprocessScaleOcrText(ocr);
            Match best = null;
            int bestIdx = int.MaxValue;
            int bestScore = int.MinValue;
            foreach (Match m in CollectScaleMatches(t))
            {
                // Only matches whose unit is mm, both by token and by parsed unit, are considered.
                if (!IsMillimeterScaleMatch(m) || !TryParseMatchValue(m, out double n0, out _, out _, out bool mm) || !mm)
                {
                    continue;
                }

                // The value must look like a common scale-bar mm reading or a whole number from 1
                // to 20.
                if (!IsLikelyScaleBarMmValue(n0))
                {
                    continue;
                }

                if (IsLikelyInstrumentMetadataMmMatch(t, m))
                {
                    continue;
                }

                if (n0 < 0.3 || n0 > 25)
                {
                    continue;
                }

                string intPart = m.Groups[1].Value;
                // A number with three decimals, such as 5.190, is treated as an instrument value
                // and not as a scale.
                if (Regex.IsMatch(intPart, @"\d+\.\d{3}", RegexOptions.CultureInvariant))
                {
                    continue;
                }

                // The window runs from 14 characters before the match to 8 characters after its
                // end, clipped to the string; a WD, FW, PRES, HV or DET label followed by a digit
                // inside it disqualifies the match.
                int i0 = Math.Max(0, m.Index - 14);
                int i1 = Math.Min(t.Length - i0, m.Length + 22);
                if (i1 > 0 && Regex.IsMatch(t.Substring(i0, i1), @"(?i)\b(wd|fw|pres|hv|det)\s*[=:]?\s*\d", RegexOptions.CultureInvariant))
                {
                    continue;
                }

                int sc = Score(t, m, -1f, -1f, imageWidth);
                // As in the other left-corner paths, the earliest match wins and score only breaks
                // ties at the same index.
                if (m.Index < bestIdx || (m.Index == bestIdx && sc > bestScore))
                {
                    bestIdx = m.Index;
                    bestScore = sc;
                    best = m;
                }
            }

            if (best == null || !best.Success || !TryParseMatchValue(best, out double n, out _, out _, out bool unitIsMm) || !unitIsMm)
            {
                return false;
            }

            nanometers = n * 1e6;
            displayHint = BuildDisplay(nanometers);
            if (imageWidth > 0 && t.Length > 0)
            {
                double textFracX = (best.Index + best.Length * 0.5) / Math.Max(1.0, t.Length);
                selectedTextCenterPx = (float)(textFracX * imageWidth);
            }

            return nanometers > 0;
        }

        /// <summary>
        /// 在 OCR 串中寻找与期望值（nm）最接近的 mm 读数，返回其在粘贴图上的估算 X 中心（0～imageWidth）。
        /// </summary>
        public static bool TryLocateMmScaleTextCenterPxForExpectedValue(string ocr, double expectedNanometers, int imageWidth,
            out float centerX)
        {
            centerX = -1f;
            // The expected value must be at least 1e6 nm (1 mm) and the image at least 8 px wide.
            if (string.IsNullOrWhiteSpace(ocr) || expectedNanometers < 1e6 || imageWidth < 8)
            {
                return false;
            }

            string t = PreprocessScaleOcrText(ocr);
            Match best = null;
            double bestErr = double.PositiveInfinity;
            foreach (Match m in CollectScaleMatches(t))
            {
                if (!IsMillimeterScaleMatch(m) || !TryParseMatchValue(m, out double n0, out _, out _, out bool mm) || !mm)
                {
                    continue;
                }

                if (!IsLikelyScaleBarMmValue(n0) || IsLikelyInstrumentMetadataMmMatch(t, m))
                {
                    continue;
                }

                // Relative error against the expectation: with 5e6 nm expected, 5.2 mm gives 0.04
                // and is kept, 5.5 mm gives 0.1 and is dropped by the 8% limit.
                double errNm = Math.Abs((n0 * 1e6) - expectedNanometers) / Math.Max(1.0, expectedNanometers);
                if (errNm > 0.08)
                {
                    continue;
                }

                // Keeps the closest reading; on equal error the first one in list order stays.
                if (errNm < bestErr)
                {
                    bestErr = errNm;
                    best = m;
                }
            }

            if (best == null || !best.Success || t.Length < 1)
            {
                return false;
            }

            // Unlike the other paths, the centre is required here, so success means a non-negative
            // X was computed.
            double fx = (best.Index + best.Length * 0.5) / Math.Max(1.0, t.Length);
            centerX = (float)(fx * imageWidth);
            return centerX >= 0;
        }

        /// <summary>
        /// Accepts 0.3 to 25 mm when within max(0.06, 6%) of a listed value, so 2.45 counts as 2.5;
        /// otherwise only whole numbers from 1 to 20 within 0.02 pass, so 7.01 is accepted and 7.3
        /// is not.
        /// </summary>
        internal static bool IsLikelyScaleBarMmValue(double n)
        {
            if (n < 0.3 || n > 25)
            {
                return false;
            }

            double[] common = { 0.5, 1, 1.5, 2, 2.5, 5, 10, 20, 50, 100, 200, 500 };
            foreach (double c in common)
            {
                if (Math.Abs(n - c) <= Math.Max(0.06, c * 0.06))
                {
                    return true;
                }
            }

            bool isInt = Math.Abs(n - Math.Round(n)) < 0.02 && n >= 1 && n <= 20;
            return isInt;
        }

        /// <summary>标尺条 μm 常见读数（0.5/1/1.5/2/2.5/5/10/20/50/100/200/500 μm）。</summary>
        internal static bool IsLikelyScaleBarUmValue(double n)
        {
            // Tolerance is max(0.04, 4%) of each listed value: 48.5 counts as 50 (allowed gap 2),
            // 1.46 counts as 1.5 (allowed gap 0.06), and 3.7 matches nothing.
            if (n < 0.3 || n > 500)
            {
                return false;
            }

            double[] common = { 0.5, 1, 1.5, 2, 2.5, 5, 10, 20, 50, 100, 200, 500 };
            foreach (double c in common)
            {
                if (Math.Abs(n - c) <= Math.Max(0.04, c * 0.04))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// NOR 粘贴图文件名/管理器里常见 FW=19 um、WD=5.19（与 mm 情况同理：「x.x um」整得像 5.19 要当仪器号剔除）。
        /// </summary>
        internal static bool IsLikelyInstrumentMetadataUmMatch(string full, double umValue, Match m = null)
        {
            // A match directly after a '.' is a fragment of a longer decimal, such as the "19 um"
            // inside "5.19 um", and is treated as metadata.
            if (m != null && m.Success && !string.IsNullOrEmpty(full) && m.Index > 0 && full[m.Index - 1] == '.')
            {
                return true;
            }

            if (m != null && m.Success && !string.IsNullOrEmpty(full))
            {
                // Looks at up to 18 characters before the match for WD, FW, PRES, HV, DET or MAG
                // labels followed by a digit.
                int i0 = Math.Max(0, m.Index - 18);
                string before = full.Substring(i0, m.Index - i0);
                if (Regex.IsMatch(before, @"(?i)\b(wd|fw|pres|hv|det|mag)\s*[=:]?\s*\d", RegexOptions.CultureInvariant))
                {
                    return true;
                }

                // Text ending in a number followed by x or × (a magnification form such as "5000
                // x") right before the match also marks it as metadata.
                if (Regex.IsMatch(before, @"(?i)\d+\s*[x×]\s*\d*\.?\d*\s*$", RegexOptions.CultureInvariant))
                {
                    return true;
                }

                // A number with two or three decimal digits, such as 5.19, is treated as an
                // instrument value.
                if (Regex.IsMatch(m.Groups[1].Value, @"\d+\.\d{2,3}", RegexOptions.CultureInvariant))
                {
                    return true;
                }

                // Preceding text ending in 3+ digits with 1-2 decimals, or in a digits:two-digits
                // form such as 12:34, marks the match as metadata.
                if (Regex.IsMatch(before, @"(?i)\d{3,}\.\d{1,2}$|\d{1,2}:\d{2}$"))
                {
                    return true;
                }
            }

            // The values 19.0 and 5.19 are always rejected, with or without a match.
            if (Math.Abs(umValue - 19.0) < 0.01 || Math.Abs(umValue - 5.19) < 0.02)
            {
                return true;
            }

            // Without a match to inspect, values from 0.5 to 50 are also rejected when within 2%
            // of one of the listed values.
            if (m == null)
            {
                bool zoneLike = umValue >= 0.5 && umValue <= 50;
                if (zoneLike)
                {
                    double[] phantomUmEx = { 1.55, 4.85, 5.19, 19.0 };
                    foreach (double c in phantomUmEx)
                    {
                        if (Math.Abs(umValue - c) <= Math.Max(0.02, c * 0.02))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same label, magnification and decimal checks as the µm version, but flags
        /// only three-decimal numbers and has no fixed rejected values; a null or failed match is
        /// never flagged.
        /// </summary>
        internal static bool IsLikelyInstrumentMetadataMmMatch(string full, Match m)
        {
            if (m == null || !m.Success || string.IsNullOrEmpty(full))
            {
                return false;
            }

            int i0 = Math.Max(0, m.Index - 18);
            string before = full.Substring(i0, m.Index - i0);
            if (Regex.IsMatch(before, @"(?i)\b(wd|fw|pres|hv|det|mag)\s*[=:]?\s*\d", RegexOptions.CultureInvariant))
            {
                return true;
            }

            if (Regex.IsMatch(before, @"(?i)\d+\s*[x×]\s*\d*\.?\d*\s*$", RegexOptions.CultureInvariant))
            {
                return true;
            }

            if (Regex.IsMatch(m.Groups[1].Value, @"\d+\.\d{3}", RegexOptions.CultureInvariant))
            {
                return true;
            }

            return false;
        }

        private static bool IsMillimeterScaleMatch(Match m)
        {
            if (m == null || !m.Success)
            {
                return false;
            }

            // PatternScale matches carry the unit in group 2; the glued patterns capture only the
            // number, so for them the whole match text is searched for "mm".
            if (m.Groups.Count > 2 && m.Groups[2].Success)
            {
                return NormalizeUnitToken(m.Groups[2].Value) == "mm";
            }

            return m.Value.IndexOf("mm", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns PatternScale matches first, then glued µm, then glued nm, so the list is not
        /// ordered by position; glued matches are mostly repeats of scale matches and are added
        /// only for forms PatternScale misses, such as "200n m".
        /// </summary>
        private static List<Match> CollectScaleMatches(string t)
        {
            var matches = new List<Match>();
            for (Match m = PatternScale.Match(t); m.Success; m = m.NextMatch())
            {
                matches.Add(m);
            }

            for (Match m2 = PatternGluedUm.Match(t); m2.Success; m2 = m2.NextMatch())
            {
                bool dup = false;
                foreach (Match x in matches)
                {
                    // A glued match counts as a duplicate when it starts within 2 characters of
                    // any match already kept.
                    if (Math.Abs(x.Index - m2.Index) <= 2)
                    {
                        dup = true;
                        break;
                    }
                }

                if (!dup)
                {
                    matches.Add(m2);
                }
            }

            for (Match m2 = PatternGluedNm.Match(t); m2.Success; m2 = m2.NextMatch())
            {
                bool dup = false;
                foreach (Match x in matches)
                {
                    if (Math.Abs(x.Index - m2.Index) <= 2)
                    {
                        dup = true;
                        break;
                    }
                }

                if (!dup)
                {
                    matches.Add(m2);
                }
            }

            return matches;
        }

        private static bool IsNonMillimeterScaleMatch(Match m)
        {
            if (m == null || !m.Success)
            {
                return false;
            }

            // With a captured unit group the normalised token decides; otherwise the lower-cased
            // match text is searched for nm, um or the other listed tokens.
            if (m.Groups.Count > 2 && m.Groups[2].Success)
            {
                string u = NormalizeUnitToken(m.Groups[2].Value);
                return u == "nm" || u == "um";
            }

            string v = m.Value.ToLowerInvariant();
            return v.IndexOf("nm", StringComparison.Ordinal) >= 0 ||
                   v.IndexOf("um", StringComparison.Ordinal) >= 0 ||
                   v.IndexOf("娓璵", StringComparison.Ordinal) >= 0 ||
                   v.IndexOf("纰宮", StringComparison.Ordinal) >= 0;
        }

        private static bool TryParseMatchValue(Match m0, out double n, out bool unitIsNm, out bool unitIsUm, out bool unitIsMm)
        {
            n = 0;
            unitIsNm = false;
            unitIsUm = false;
            unitIsMm = false;
            if (m0 == null || !m0.Success)
            {
                return false;
            }

            // A comma is read as a decimal point, so "1,5" parses as 1.5 with the invariant
            // culture; zero, negative or unparseable values fail.
            if (!double.TryParse(m0.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
            {
                return false;
            }

            if (n <= 0)
            {
                return false;
            }

            // A captured unit group is normalised and must be exactly nm, um or mm.
            if (m0.Groups.Count > 2 && m0.Groups[2].Success)
            {
                string u = NormalizeUnitToken(m0.Groups[2].Value);
                unitIsNm = u == "nm";
                unitIsUm = u == "um";
                unitIsMm = u == "mm";
                return unitIsNm || unitIsUm || unitIsMm;
            }

            // Without a unit group the text is tested in precedence order nm, then µm forms, then
            // mm, so at most one flag is set.
            string v = m0.Value.ToLowerInvariant();
            unitIsNm = v.IndexOf("nm", StringComparison.Ordinal) >= 0;
            unitIsUm = !unitIsNm && (v.IndexOf("um", StringComparison.Ordinal) >= 0 ||
                                     v.IndexOf("渭m", StringComparison.Ordinal) >= 0);
            unitIsMm = !unitIsNm && !unitIsUm && v.IndexOf("mm", StringComparison.Ordinal) >= 0;
            return unitIsNm || unitIsUm || unitIsMm;
        }

        /// <summary>
        /// Additive heuristic where a higher score is more scale-like. For example, "200 nm" at
        /// index 0 of a 30-character string with no tick span and no instrument labels nearby gets
        /// 8 (left third) + 2 (nm) + 3 (typical magnitude) + 3 (three digits) + 5 (common value) +
        /// 2 (length 6 / 3) = 23.
        /// </summary>
        private static int Score(string full, Match m, float tickLeftPx, float tickRightPx, int imageWidth)
        {
            string numText = m.Groups[1].Value;
            int s = 0;
            // +5 when the match ends within the last 4 characters of the text.
            if (m.Index + m.Length >= full.Length - 4)
            {
                s += 5;
            }

            // Without a usable tick span, matches starting at or beyond 35% of the text get +5.
            if (tickLeftPx < 0 || tickRightPx <= tickLeftPx)
            {
                if (full.Length > 0 && m.Index >= (int)(full.Length * 0.35))
                {
                    s += 5;
                }
            }

            // Matches in the left 32% get +8 and those starting at or beyond 55% lose 6, whatever
            // the tick span.
            if (full.Length > 0 && m.Index <= (int)(full.Length * 0.32))
            {
                s += 8;
            }

            if (full.Length > 0 && m.Index >= (int)(full.Length * 0.55))
            {
                s -= 6;
            }

            // A tick span wider than 42% of the image is treated as unreliable and ignored for the
            // position terms below.
            if (imageWidth > 0 && tickLeftPx >= 0 && tickRightPx > tickLeftPx && (tickRightPx - tickLeftPx) > imageWidth * 0.42)
            {
                tickLeftPx = -1f;
                tickRightPx = -1f;
            }

            if (imageWidth > 0 && tickLeftPx >= 0 && tickRightPx > tickLeftPx)
            {
                // Uses the match start, not its midpoint: inside the span widened by 10% of the
                // width it gets +12; outside it, a distance over 8% of the width costs 12 and over
                // 4% costs 6.
                double textFracX = (double)m.Index / Math.Max(1, full.Length) * imageWidth;
                const double slopFrac = 0.10;
                double slop = imageWidth * slopFrac;
                if (textFracX >= tickLeftPx - slop && textFracX <= tickRightPx + slop)
                {
                    s += 12;
                }
                else
                {
                    double distPx = textFracX < tickLeftPx ? tickLeftPx - textFracX : textFracX - tickRightPx;
                    if (distPx > imageWidth * 0.08)
                    {
                        s -= 12;
                    }
                    else if (distPx > imageWidth * 0.04)
                    {
                        s -= 6;
                    }
                }
            }

            // Unit tests use group 2 when present, otherwise the whole match text.
            string unitText = m.Groups.Count > 2 && m.Groups[2].Success ? m.Groups[2].Value : m.Value;
            string unitLower = unitText.ToLowerInvariant();
            if (unitLower.IndexOf("um", StringComparison.Ordinal) >= 0 ||
                unitText.IndexOf("μ", StringComparison.Ordinal) >= 0 ||
                unitText.IndexOf("µ", StringComparison.Ordinal) >= 0 ||
                unitText.IndexOf("渭", StringComparison.Ordinal) >= 0)
            {
                s += 4;
                // µm readings get +4 but lose 28 when they look like instrument metadata, which
                // leaves a net -24.
                if (double.TryParse(numText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double umV) &&
                    IsLikelyInstrumentMetadataUmMatch(full, umV, m))
                {
                    s -= 28;
                }
            }

            if (unitLower.IndexOf("nm", StringComparison.Ordinal) >= 0)
            {
                s += 2;
            }

            // The context runs from 12 characters before the match to 12 after its end; instrument
            // labels there cost 10, and an FW label costs another 24.
            int i0 = Math.Max(0, m.Index - 12);
            int i1 = Math.Min(full.Length - i0, m.Length + 24);
            if (i1 > 0)
            {
                string ctx = full.Substring(i0, i1);
                if (InstrumentNoise.IsMatch(ctx))
                {
                    s -= 10;
                    if (Regex.IsMatch(ctx, @"(?i)\bfw\s*$|\bfw\s*[=:]?\s*$|\bfw\s+\d", RegexOptions.CultureInvariant))
                    {
                        s -= 24;
                    }
                }
            }

            // An FW label in the last 8 characters before the match costs 30 more, which on its
            // own is enough to fall below the -10 floor.
            int i2 = Math.Max(0, m.Index - 8);
            string before8 = full.Substring(i2, m.Index - i2);
            if (Regex.IsMatch(before8, @"(?i)\bfw\s*[=:]?\s*$", RegexOptions.CultureInvariant))
            {
                s -= 30;
            }

            // mm-only terms: WD anywhere earlier costs 8, labels within the nearby window cost 28,
            // three decimals cost 18, one or two decimals gain 10, the left 28% gains 16, and
            // every mm reading loses a flat 3.
            if (unitLower.IndexOf("mm", StringComparison.Ordinal) >= 0)
            {
                if (m.Index > 0 && full.Substring(0, m.Index).IndexOf("wd", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    s -= 8;
                }

                int j0 = Math.Max(0, m.Index - 14);
                int j1 = Math.Min(full.Length - j0, m.Length + 20);
                if (j1 > 0)
                {
                    string mctx = full.Substring(j0, j1);
                    if (Regex.IsMatch(mctx, @"(?i)\b(wd|fw|pres|hv|det)\s*[=:]?\s*\d", RegexOptions.CultureInvariant))
                    {
                        s -= 28;
                    }
                }

                if (Regex.IsMatch(numText, @"\d+\.\d{3}", RegexOptions.CultureInvariant))
                {
                    s -= 18;
                }
                else if (Regex.IsMatch(numText, @"\d+\.\d{1,2}\z", RegexOptions.CultureInvariant))
                {
                    s += 10;
                }

                if (full.Length > 0 && m.Index <= (int)(full.Length * 0.28))
                {
                    s += 16;
                }

                s -= 3;
            }

            // Any decimal separator adds 2, and two or more decimal digits add another 4.
            if (numText.IndexOf('.') >= 0 || numText.IndexOf(',') >= 0)
            {
                s += 2;
            }

            if (Regex.IsMatch(numText, @"[.,]\d{2,}\z", RegexOptions.CultureInvariant | RegexOptions.Compiled))
            {
                s += 4;
            }

            if (double.TryParse(numText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double nVal) &&
                IsTypicalScaleMagnitude(nVal, unitText))
            {
                s += 3;
            }

            // nm readings gain one point per digit, at most 6, so "300" gets 3 and "1000000" gets
            // 6, plus 5 for a common SEM value.
            if (unitLower.IndexOf("nm", StringComparison.Ordinal) >= 0)
            {
                int digits = numText.Replace(",", string.Empty).Replace(".", string.Empty).Length;
                s += Math.Min(6, digits);
                if (IsCommonSemNanometerScale(nVal))
                {
                    s += 5;
                }
            }

            // A short nm reading that looks like a cut-off "300 nm" loses 14.
            if (IsLikelyTruncatedScalePrefix(full, m))
            {
                s -= 14;
            }

            // Longer matches gain up to 3 points (length / 3), so a 9-character match already
            // reaches the maximum.
            if (m.Length > 0)
            {
                s += Math.Min(3, m.Length / 3);
            }

            return s;
        }

        /// <summary>
        /// The unit text is checked in the order µm, nm, mm; any other unit is never typical.
        /// </summary>
        private static bool IsTypicalScaleMagnitude(double n, string unitText)
        {
            var u = unitText.ToLowerInvariant();
            if (u.IndexOf("um", StringComparison.Ordinal) >= 0 || u.IndexOf("渭", StringComparison.Ordinal) >= 0)
            {
                return n >= 0.5 && n <= 500;
            }

            if (u.IndexOf("nm", StringComparison.Ordinal) >= 0)
            {
                return n >= 1 && n <= 500000;
            }

            if (u.IndexOf("mm", StringComparison.Ordinal) >= 0)
            {
                return n >= 0.3 && n <= 50;
            }

            return false;
        }

        /// <summary>
        /// Tolerance is max(1, 2%) of each listed value, so 295 to 305 counts as 300 and 49 to 51
        /// counts as 50.
        /// </summary>
        private static bool IsCommonSemNanometerScale(double n)
        {
            if (n <= 0)
            {
                return false;
            }

            double[] common = { 50, 100, 200, 300, 500, 1000, 2000, 5000 };
            foreach (double c in common)
            {
                if (Math.Abs(n - c) <= Math.Max(1.0, c * 0.02))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// "3nm" 等短匹配是否为 "300nm" 最左段被 OCR 截断（"30|nm|330|..." 一类）。
        /// </summary>
        private static bool IsLikelyTruncatedScalePrefix(string full, Match shortMatch)
        {
            // Only number texts of one or two characters can be judged truncated, and only when
            // the unit is nm.
            if (shortMatch == null || !shortMatch.Success || string.IsNullOrEmpty(full))
            {
                return false;
            }

            string nStr = shortMatch.Groups[1].Value;
            if (nStr.Length >= 3)
            {
                return false;
            }

            bool isNm = shortMatch.Groups.Count > 2 && shortMatch.Groups[2].Success && NormalizeUnitToken(shortMatch.Groups[2].Value) == "nm";
            if (!isNm)
            {
                isNm = shortMatch.Value.ToLowerInvariant().IndexOf("nm", StringComparison.Ordinal) >= 0;
            }

            if (!isNm)
            {
                return false;
            }

            // A 3-6 digit nm reading within 6 characters before or 8 after the match, as in "30 nm
            // 300nm", marks the short reading as a fragment.
            int a = Math.Max(0, shortMatch.Index - 6);
            int b = Math.Min(full.Length, shortMatch.Index + shortMatch.Length + 8);
            string window = full.Substring(a, b - a);
            if (Regex.Match(window, @"(?i)(\d{3,6})\s*(?:nm|n\s*m)", RegexOptions.Compiled | RegexOptions.CultureInvariant).Success)
            {
                return true;
            }

            // "300 n" anywhere from the start up to 12 characters past the match start marks
            // readings of 3 or 30 as fragments.
            int h0 = Math.Min(full.Length, shortMatch.Index + 12);
            if (Regex.IsMatch(full.Substring(0, h0), @"(?i)300\s*n", RegexOptions.Compiled | RegexOptions.CultureInvariant))
            {
                if (nStr == "30" || nStr == "3")
                {
                    return true;
                }
            }

            string after = shortMatch.Index + shortMatch.Length < full.Length
                ? full.Substring(shortMatch.Index + shortMatch.Length)
                : string.Empty;
            // "3nm" followed by "30..." and "30nm" followed by "0..." are read as pieces of a
            // split 300.
            if (nStr == "3" && Regex.IsMatch(after, @"^\s*30+\d*", RegexOptions.CultureInvariant))
            {
                return true;
            }

            if (nStr == "30" && Regex.IsMatch(after, @"^\s*0+\d*", RegexOptions.CultureInvariant))
            {
                return true;
            }

            if (nStr == "3" || nStr == "3.3" || nStr == "3.300")
            {
                // 串中已有完整的 "300 nm" 时，短读数视为其截断
                if (Regex.IsMatch(full, @"(?i)(?<![.\d])300\s*nm|\b300nm", RegexOptions.CultureInvariant))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>图片左侧区域若已出现常见 SEM 比例 nm，则排除「X + 百/十级数值」一类，避免只读成小读数（如 50 等）。</summary>
        private static bool HasLeftSegmentCommonNmScaleHint(string full, int matchIndex)
        {
            if (string.IsNullOrEmpty(full))
            {
                return false;
            }

            // The head reaches at least 16 characters past the match and at least 35% of the
            // string: with 100 characters and a match at 10, the first 35 characters are checked.
            int limit = Math.Max(matchIndex + 16, (int)(full.Length * 0.35));
            string head = full.Substring(0, Math.Min(full.Length, limit));
            return Regex.IsMatch(
                head,
                @"(?i)(?<![.\d])(?:300|200|100|500|50|1000)\s*nm|\b(?:300|200|100|500|50|1000)nm",
                RegexOptions.CultureInvariant);
        }

        private static bool TryExtractExplicitLeftCommonNmScale(string t, int imageWidth, out double nanometers, out string displayHint,
            out float selectedTextCenterPx)
        {
            nanometers = 0;
            displayHint = string.Empty;
            selectedTextCenterPx = -1f;
            if (string.IsNullOrWhiteSpace(t))
            {
                return false;
            }

            // The number must be one of the listed common values and sit at the very start of the
            // string after optional whitespace.
            Match m = Regex.Match(t, @"(?i)^\s*(300|200|100|500|50|1000)(?:\s+|\s*)nm\b", RegexOptions.CultureInvariant);
            if (!m.Success)
            {
                m = Regex.Match(t, @"(?i)^\s*(300|200|100|500|50|1000)nm\b", RegexOptions.CultureInvariant);
            }

            // The match must also start no later than max(6, 8% of the length).
            if (!m.Success || m.Index > Math.Max(6, (int)(t.Length * 0.08)))
            {
                return false;
            }

            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) || n <= 0)
            {
                return false;
            }

            nanometers = n;
            displayHint = BuildDisplay(nanometers);
            if (imageWidth > 0 && t.Length > 0)
            {
                double textFracX = (m.Index + m.Length * 0.5) / Math.Max(1.0, t.Length);
                selectedTextCenterPx = (float)(textFracX * imageWidth);
            }

            return true;
        }

        private static string BuildDisplay(double nanometers)
        {
            // Values under 0.1 nm display as "0"; below 1000 the value is rounded to whole nm,
            // with midpoints going to the even neighbour, so 250.5 shows "250 nm".
            if (nanometers < 0.1)
            {
                return "0";
            }

            if (nanometers < 1e3)
            {
                return Math.Round(nanometers, 0).ToString(CultureInfo.InvariantCulture) + " nm";
            }

            // Larger values use up to six significant digits in µm or mm: 1500 gives "1.5 μm" and
            // 5e6 gives "5 mm".
            if (nanometers < 1e6)
            {
                return (nanometers / 1e3).ToString("G6", CultureInfo.InvariantCulture) + " μm";
            }

            return (nanometers / 1e6).ToString("G6", CultureInfo.InvariantCulture) + " mm";
        }

        private static string PreprocessScaleOcrText(string ocr)
        {
            if (string.IsNullOrWhiteSpace(ocr))
            {
                return string.Empty;
            }

            // Line breaks, full-width punctuation and special spaces are turned into ASCII and
            // runs of whitespace collapse to one space, so the later patterns see one flat line.
            string t = ocr.Replace('\r', ' ').Replace('\n', ' ');
            t = t.Replace("。", ".").Replace("．", ".").Replace("，", ",");
            t = t.Replace("\u00A0", " ").Replace("\u3000", " ");
            t = Regex.Replace(t, @"\s+", " ");

            // 修复 OCR 把左端 "300 nm" 截断或拆分的常见读法
            t = Regex.Replace(t, @"(?i)(?<![.\d])3\s*nm\s*330", "300 nm 330", RegexOptions.CultureInvariant);
            // These rewrites run before the unit splitting below, because they rely on the
            // original "3nm330"-style adjacency.
            t = Regex.Replace(t, @"(?i)(?<![.\d])30\s*nm\s*0(?=\d)", "300 nm 0", RegexOptions.CultureInvariant);
            t = Regex.Replace(t, @"(?i)(?<![.\d])3\.300\s*nm\b", "300 nm", RegexOptions.CultureInvariant);
            t = Regex.Replace(t, @"(?i)(?<![.\d])3\.3\s*nm\b(?=\s*330)", "300 nm", RegexOptions.CultureInvariant);
            // A number-unit pair glued to a following digit or letter is split off: "200nm300"
            // becomes "200 nm 300" and "1.5umWD" becomes "1.5 um WD".
            t = Regex.Replace(t, @"(\d+(?:[.,]\d+)?)(mm|um|nm)(?=\d)", "$1 $2 ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            t = Regex.Replace(t, @"(\d+(?:[.,]\d+)?)(mm|um|nm)(?=[A-Za-z])", "$1 $2 ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // OCR 在数字与单位之间读出度数符号（如 150°um）时改写为 "150.0 um"
            t = OcrDecimalAsDegree.Replace(t, m =>
            {
                string u = m.Groups[2].Value;
                // The unit is stripped of spaces and lower-cased so "u M" compares as "um"; any
                // other unit leaves the text unchanged.
                u = Regex.Replace(u, @"\s+", string.Empty, RegexOptions.Compiled);
                u = u.Replace("渭", "u");
                u = u.ToLowerInvariant();
                if (u != "um" && u != "nm")
                {
                    return m.Value;
                }

                return m.Groups[1].Value + ".0 " + u;
            });
            // 数字之间的字母 O 视为数字 0
            t = Regex.Replace(t, @"(?<=\d)O(?=\d)", "0", RegexOptions.Compiled);
            // 数字后跟字母 O 再接单位（如 1Oum）时改写为 "1.0 um"
            t = OcrLetterOBeforeUm.Replace(t, m =>
            {
                // Runs after the O-between-digits rewrite, so "1O5um" has already become "105um"
                // and only Os directly before the unit reach this step.
                string u = m.Groups[2].Value;
                u = Regex.Replace(u, @"\s+", string.Empty, RegexOptions.Compiled);
                u = u.Replace("渭", "u");
                u = u.ToLowerInvariant();
                if (u != "um" && u != "nm")
                {
                    return m.Value;
                }

                return m.Groups[1].Value + ".0 " + u;
            });
            // From here on the micro sign and Greek mu are plain "u", which the patterns below
            // expect.
            t = t.Replace("μ", "u").Replace("µ", "u");
            // μ 被 OCR 误读成 p 时（如 20pm）改为 um
            t = Regex.Replace(t, @"(?i)(\d+)pm\b", "$1 um", RegexOptions.CultureInvariant);
            // 去掉小数点两侧的空白
            t = Regex.Replace(t, @"(?i)(\d+)\s*\.\s*(\d+)\s*(um|u\s*m|nm|mm)\b", "$1.$2 $3", RegexOptions.CultureInvariant);
            t = Regex.Replace(t, @"(?i)(\d{4,})(\d\.\d{2})(um|u\s*m)\b", "$1 $2 $3 ", RegexOptions.CultureInvariant);
            // Two digits plus um at the very start that are not a common scale value are read as
            // a lost decimal point. For example, "15um" becomes "1.5 um".
            t = Regex.Replace(t, @"(?i)^(\d{2})(um|u\s*m)\b", m =>
            {
                // Only when the two digits open the string and are not a common µm value; "50um"
                // stays as it is, while "37um" becomes "3.7 um".
                if (double.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out double n) &&
                    n >= 10 && n <= 99 && !IsLikelyScaleBarUmValue(n))
                {
                    return (n / 10.0).ToString("G3", CultureInfo.InvariantCulture) + " um";
                }

                return m.Value;
            }, RegexOptions.CultureInvariant);
            // After the decimal-point cleanup, a reading split as "1 0.0 um" becomes "10.0 um".
            t = Regex.Replace(t, @"(?i)(?<![\d.])1\s+0\s*\.\s*0\s*u\s*m\b", "10.0 um", RegexOptions.CultureInvariant);
            // A run of zeros then ones after a µm reading is removed: "10.0 um 0011 x" becomes
            // "10.0 um x".
            t = Regex.Replace(t, @"(?i)((?:\d+(?:\.\d+)?)\s*um)\s+0+\s*1+\s*", "$1 ", RegexOptions.CultureInvariant);

            return t;
        }

        private static string NormalizeUnitToken(string unit)
        {
            if (string.IsNullOrWhiteSpace(unit))
            {
                return string.Empty;
            }

            // Lower-cases, removes spaces and maps the listed mu-like characters to "u", so "U m"
            // and "µm" both become "um"; a doubled "uum" collapses to "um".
            string u = unit.ToLowerInvariant().Replace(" ", string.Empty);
            u = u.Replace("µ", "u").Replace("μ", "u").Replace("渭", "u").Replace("碌", "u");
            u = u.Replace("uum", "um");
            if (u == "pm")
            {
                u = "um";
            }   // OCR 把 μm 的 μ 误读成 p

            return u;
        }

        /// <summary>过滤易被误读为标尺的 FW、薄量纲 μm、左缘裸整数 μm。</summary>
        private static bool ShouldRejectScaleMatch(string full, Match m)
        {
            // A null or failed match, or an empty text, is always rejected.
            if (m == null || !m.Success || string.IsNullOrEmpty(full))
            {
                return true;
            }

            // A match whose value or unit cannot be read is not rejected here.
            if (!TryParseMatchValue(m, out double value, out bool unitIsNm, out bool unitIsUm, out bool unitIsMm))
            {
                return false;
            }

            if (unitIsUm && IsLikelyInstrumentMetadataUmMatch(full, value, m))
            {
                return true;
            }

            // A common µm value is kept at once and skips the checks below.
            if (unitIsUm && IsLikelyScaleBarUmValue(value))
            {
                return false;
            }

            // An uncommon µm value written as a bare integer in the first 18% of the text, such as
            // "37 um", is rejected.
            if (unitIsUm && !IsLikelyScaleBarUmValue(value))
            {
                string intPart = m.Groups[1].Value;
                if (!intPart.Contains(".") && !intPart.Contains(",") && m.Index <= (int)(full.Length * 0.18))
                {
                    return true;
                }
            }

            // nm readings are rejected when they look like a cut-off "300 nm" or are under 15 with
            // a common nm value already in the left part.
            if (unitIsNm)
            {
                if (IsLikelyTruncatedScalePrefix(full, m))
                {
                    return true;
                }

                if (value < 15 && HasLeftSegmentCommonNmScaleHint(full, m.Index))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>左侧只识别出 "1.5" + "um" + m 扰源时，小数点为清晰数字.数字后紧跟 um，不能误判为 15 nm 等。</summary>
        private static bool TryExtractExplicitLeftDecimalUmAtStart(string t, int imageWidth, out double nanometers,
            out string displayHint, out float selectedTextCenterPx)
        {
            nanometers = 0;
            displayHint = string.Empty;
            selectedTextCenterPx = -1f;
            if (string.IsNullOrWhiteSpace(t))
            {
                return false;
            }

            // Tries, in order, a clean "1.5 um" at the start, then "1 . 5 um" at the start, then
            // "1.5" with extra digits before a unit; the last two always yield exactly 1500 nm.
            Match m = PatternLeftStartDecimalUm.Match(t);
            if (!m.Success)
            {
                m = PatternSplitOnePointFiveUm.Match(t);
                if (m.Success)
                {
                    return FinishLeftExplicitUm(1500, m, t, imageWidth, out nanometers, out displayHint, out selectedTextCenterPx);
                }

                m = PatternLeftOnePointFiveMisreadAsNm.Match(t);
                // That last pattern is not anchored, so its match must start no later than max(8,
                // 32% of the length); "1.55nm" there is still read as 1.5 µm.
                if (m.Success && m.Index <= Math.Max(8, (int)(t.Length * 0.32)))
                {
                    return FinishLeftExplicitUm(1500, m, t, imageWidth, out nanometers, out displayHint, out selectedTextCenterPx);
                }

                return false;
            }

            // The start pattern's number is parsed with comma as a decimal point, so "1,5" gives
            // 1500 nm.
            if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) || n <= 0)
            {
                return false;
            }

            return FinishLeftExplicitUm(n * 1000.0, m, t, imageWidth, out nanometers, out displayHint, out selectedTextCenterPx);
        }

        /// <summary>
        /// Shared tail of the explicit 1.5 µm paths: copies the value, builds the hint and
        /// estimates the centre from the match midpoint, leaving -1 when there is no width or
        /// match.
        /// </summary>
        private static bool FinishLeftExplicitUm(double nanometers, Match m, string t, int imageWidth,
            out double nanometersOut, out string displayHint, out float selectedTextCenterPx)
        {
            nanometersOut = nanometers;
            displayHint = BuildDisplay(nanometers);
            selectedTextCenterPx = -1f;
            if (imageWidth > 0 && t.Length > 0 && m != null && m.Success)
            {
                double textFracX = (m.Index + m.Length * 0.5) / Math.Max(1.0, t.Length);
                selectedTextCenterPx = (float)(textFracX * imageWidth);
            }

            return nanometersOut > 0;
        }

        // (?<![.\d]) prevents matching embedded "...5" inside "...15k" etc.
        private static readonly Regex PatternScale = new Regex(
            @"(?i)(?<![.\d])(\d+(?:[.,]\d+)?)\s*(nm|um|mm|碌m|渭m|碌[ ]*m|u[ ]*m|渭|pm)\b",
            RegexOptions.Compiled);
        /// <summary>
        /// Number directly followed by a µm form, with no space allowed before the unit and no unit
        /// group, so callers fall back to searching the match text for the unit.
        /// </summary>
        private static readonly Regex PatternGluedUm = new Regex(
            @"(?i)(?<![.\d])(\d+(?:[.,]\d+)?)(?:um|碌m|渭m|u\s*m|pm)\b",
            RegexOptions.Compiled);
        /// <summary>
        /// Number directly followed by nm or "n m"; this catches "200n m", which PatternScale does
        /// not.
        /// </summary>
        private static readonly Regex PatternGluedNm = new Regex(
            @"(?i)(?<![.\d])(\d+(?:[.,]\d+)?)(?:nm|n\s*m)\b",
            RegexOptions.Compiled);

        /// <summary>图片最左显示 1.5 um（OCR 常为 1.5u.k / 1.5um+噪声）；仅当串首即为 1.5 小数 + um，避免与左缘 FW 串被误匹配。</summary>
        private static readonly Regex PatternLeftStartDecimalUm = new Regex(
            @"(?i)^\s*(1[.,]5)\s*(?:um|u\s*m|µm|pm)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // 串首 "1.5" 的小数点两侧带空白时 -> 1.5 um
        private static readonly Regex PatternSplitOnePointFiveUm = new Regex(
            @"(?i)^\s*(1)\s*[.,]\s*(5)\s*(?:um|u\s*m|µm|pm)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // "1.5" 后粘连多余数字再接单位时仍按 1.5 um 处理
        private static readonly Regex PatternLeftOnePointFiveMisreadAsNm = new Regex(
            @"(?i)(?<![.\d])(1[.,]5)\d*(?:nm|um|u\s*m|pm)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Instrument-label markers such as kV, SE(, WD, FW, MAG, DET, ACC V, SPOT and
        /// magnification forms like "x 20k"; Score subtracts points when one appears near a
        /// candidate.
        /// </summary>
        private static readonly Regex InstrumentNoise = new Regex(
            @"(?i)(k\s*v|se\s*\(|wd\s|fw\s|mag\s|脳\s*\d|x\s*\d+\.?\d*\s*k|det|acc\s*v|spot\s)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Up to six digits not preceded by a digit, then one of the listed degree-like symbols,
        /// then a µm or nm unit; the replacement turns the symbol into ".0".
        /// </summary>
        private static readonly Regex OcrDecimalAsDegree = new Regex(
            @"(?<!\d)(\d{1,6})\s*[鈩冣剦\u00B0\u2103\u2109]\s*(um|碌m|渭m|u\s*m|u\s*M|nm)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// One or more letter Os, matched without regard to case, between a number and a µm or nm
        /// unit.
        /// </summary>
        private static readonly Regex OcrLetterOBeforeUm = new Regex(
            @"(?i)(\d{1,6})\s*O+\s*(um|碌m|渭m|nm)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
