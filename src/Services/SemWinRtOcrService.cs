/*
 * Runs the Windows OCR engine on parts of a BGR OpenCV image and finds the horizontal pixel center
 * of a scale-bar label. Each entry point crops a region, either a bottom strip from a start
 * fraction to the right edge or a given rectangle. It converts the crop to grayscale, inverts it
 * and encodes it as PNG, then blocks on an async helper that decodes the PNG into a SoftwareBitmap
 * and calls OcrEngine. The locate methods score word tokens such as "500nm", or "500" followed by
 * "nm". They add the crop offset to the winning word box's center to get a full-image X. The
 * expected-value locator also rewrites LastScaleLocateDebug on every call.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using OpenCvSharp;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace EVNERIA.Services
{
    /// <summary>使用系统 OCR（Windows.Media.Ocr）识别图像区域中的文字。</summary>
    internal static class SemWinRtOcrService
    {
        /// <summary>
        /// Returns the recognized text of the bottom strip. It returns empty when the image is too
        /// small, the OS major version is below 10, encoding fails, OCR finds nothing or OCR
        /// throws, and sets error in all of these except a too-small image or failed encoding. On
        /// success error stays null.
        /// </summary>
        public static string TryOcrBottomBarRegion(Mat bgr, double bottomRegionFraction, out string error, double x0Fraction = 0)
        {
            error = null;
            if (bgr == null || bgr.Empty() || bgr.Height < 4 || bgr.Width < 4)
                return string.Empty;

            // A start fraction outside [0, 1) falls back to full width instead of failing, e.g.
            // 1.2 becomes 0.
            if (x0Fraction < 0 || x0Fraction >= 1) x0Fraction = 0;

            if (Environment.OSVersion.Version.Major < 10)
            {
                error = "Windows.Media.Ocr 需要 Windows 10 或更高。";
                return string.Empty;
            }

            if (!TryEncodeBottomBarToPng(bgr, bottomRegionFraction, out var pngBytes, x0Fraction: x0Fraction))
                return string.Empty;

            try
            {
                // Blocks the calling thread until the async OCR finishes; an exception from
                // decoding or recognition surfaces here and is caught below.
                var (text, err) = OcrPngBytesAsync(pngBytes).ConfigureAwait(false).GetAwaiter().GetResult();
                // A helper error takes priority over the generic no-text message; whitespace-only
                // output counts as empty because the helper trims it.
                if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(err))
                    error = err;
                else if (string.IsNullOrEmpty(text))
                    error = "系统 OCR 未从底栏 ROI 识别到任何字符（可尝试在设置中添加英语，或在下框手填标尺）。";
                return text ?? string.Empty;
            }
            catch (Exception ex)
            {
                error = ex.Message ?? "Windows OCR 失败";
                return string.Empty;
            }
        }

        /// <summary>
        /// OCRs an arbitrary rectangle with the same grayscale-and-invert preprocessing; unlike the
        /// bottom-bar path, an empty result without a helper error leaves error null.
        /// </summary>
        internal static string TryOcrInvertedBgrRegion(Mat bgr, Rect roi, out string error)
        {
            error = null;
            if (bgr == null || bgr.Empty() || roi.Width < 8 || roi.Height < 4) return string.Empty;
            if (Environment.OSVersion.Version.Major < 10)
            {
                error = "Windows.Media.Ocr 需要 Windows 10 或更高。";
                return string.Empty;
            }
            // Clamps the rectangle into the image before cropping, since the Mat ROI constructor
            // needs it fully inside; e.g. on a 100-pixel-wide image, X 95 with Width 20 becomes
            // Width 5, which then fails the size check below.
            roi.X = Math.Max(0, Math.Min(roi.X, bgr.Width - 1));
            roi.Y = Math.Max(0, Math.Min(roi.Y, bgr.Height - 1));
            roi.Width = Math.Min(roi.Width, bgr.Width - roi.X);
            roi.Height = Math.Min(roi.Height, bgr.Height - roi.Y);
            if (roi.Width < 8 || roi.Height < 4) return string.Empty;
            try
            {
                // The sub-Mat shares pixels with bgr, but conversion writes into gray, so the
                // caller's image is not inverted.
                using (var sub = new Mat(bgr, roi))
                using (var gray = new Mat())
                {
                    Cv2.CvtColor(sub, gray, ColorConversionCodes.BGR2GRAY);
                    Cv2.BitwiseNot(gray, gray);
                    if (!Cv2.ImEncode(".png", gray, out var png2) || png2 == null || png2.Length < 1) return string.Empty;
                    var (text, err) = OcrPngBytesAsync(png2).ConfigureAwait(false).GetAwaiter().GetResult();
                    if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(err)) error = err;
                    return text ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message ?? "Windows OCR 失败";
                return string.Empty;
            }
        }

        /// <summary>
        /// Ranks candidates by unit alone: a number joined to nm scores 20, to um or μm 18, and a
        /// bare unit right after a bare number in the same line scores the same. Strict comparison
        /// keeps the first of equal scores. Returns false with centerX -1 when nothing qualifies or
        /// OCR fails.
        /// </summary>
        internal static bool TryLocateScaleTextCenterPx(Mat bgr, double bottomRegionFraction, out float centerX, double x0Fraction = 0)
        {
            centerX = -1f;
            if (bgr == null || bgr.Empty() || bgr.Height < 4 || bgr.Width < 4)
                return false;

            // xOffset is the column where the OCR crop starts; word boxes are relative to the
            // crop, so it is added to every center.
            if (!TryRecognizeBottomBarResult(bgr, bottomRegionFraction, x0Fraction, out var result, out var xOffset, out _))
                return false;
            if (result?.Lines == null)
                return false;

            double? bestCenter = null;
            double bestScore = double.NegativeInfinity;
            foreach (var line in result.Lines)
            {
                var words = line?.Words;
                if (words == null || words.Count < 1)
                    continue;

                for (int i = 0; i < words.Count; i++)
                {
                    var word = words[i];
                    var text = NormalizeWordText(word?.Text);
                    if (string.IsNullOrEmpty(text))
                        continue;

                    var combinedMatch = WordScaleCombined.Match(text);
                    if (combinedMatch.Success)
                    {
                        double score = ScoreScaleUnit(combinedMatch.Groups[2].Value);
                        // Uses the center of the matched substring rather than of the whole word,
                        // so extra characters merged into the word do not shift the result.
                        double center = GetMatchedRectCenterX(word.BoundingRect, text, combinedMatch) + xOffset;
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestCenter = center;
                        }
                        continue;
                    }

                    // Handles labels split into two words, such as "500" then "nm": the unit must
                    // not be the first word, and the word before it must be purely numeric.
                    if (!IsUnitOnlyToken(text) || i <= 0)
                        continue;

                    var prev = words[i - 1];
                    var prevText = NormalizeWordText(prev?.Text);
                    if (!WordNumericOnly.IsMatch(prevText))
                        continue;

                    double splitScore = ScoreScaleUnit(text);
                    // A split label's center is the midpoint of the two word-box centers.
                    double splitCenter = ((GetRectCenterX(prev!.BoundingRect) + GetRectCenterX(word.BoundingRect)) * 0.5) + xOffset;
                    if (splitScore > bestScore)
                    {
                        bestScore = splitScore;
                        bestCenter = splitCenter;
                    }
                }
            }

            if (!bestCenter.HasValue)
                return false;
            centerX = (float)bestCenter.Value;
            return true;
        }

        /// <summary>
        /// Static text written only by the expected-value locator; it holds the result of the most
        /// recent call and has no synchronization.
        /// </summary>
        internal static string LastScaleLocateDebug { get; private set; } = string.Empty;

        /// <summary>
        /// Ranks candidates by closeness to expectedNanometers as well as by unit, and sets the
        /// debug text on every return path.
        /// </summary>
        internal static bool TryLocateScaleTextCenterPxForExpectedValue(Mat bgr, double bottomRegionFraction, double expectedNanometers, out float centerX, double x0Fraction = 0)
        {
            centerX = -1f;
            LastScaleLocateDebug = string.Empty;
            var sb = new StringBuilder();
            if (bgr == null || bgr.Empty() || bgr.Height < 4 || bgr.Width < 4 || expectedNanometers <= 0)
            {
                LastScaleLocateDebug = "WinRT locate skipped: invalid image or expected value.";
                return false;
            }

            if (!TryRecognizeBottomBarResult(bgr, bottomRegionFraction, x0Fraction, out var result, out var xOffset, out _))
            {
                LastScaleLocateDebug = "WinRT locate: OCR result unavailable.";
                return false;
            }
            if (result?.Lines == null)
            {
                LastScaleLocateDebug = "WinRT locate: OCR lines unavailable.";
                return false;
            }

            double? bestCenter = null;
            double bestScore = double.NegativeInfinity;
            int tokenCount = 0;
            foreach (var line in result.Lines)
            {
                var words = line?.Words;
                if (words == null || words.Count < 1)
                    continue;

                for (int i = 0; i < words.Count; i++)
                {
                    var word = words[i];
                    var text = NormalizeWordText(word?.Text);
                    if (string.IsNullOrEmpty(text))
                        continue;

                    // Counts every token that contains a unit substring or a digit, but lists only
                    // the first 12 in the debug text.
                    if (LooksLikeScaleDebugToken(text))
                    {
                        tokenCount++;
                        if (tokenCount <= 12)
                            sb.Append('[').Append(text).Append(']').Append(' ');
                    }

                    var combinedMatch = WordScaleCombined.Match(text);
                    if (combinedMatch.Success)
                    {
                        // A combined token starts from its unit score and loses 100 points per
                        // full relative deviation; e.g. expecting 500, "200nm" scores 20 -
                        // 300/500*100 = -40, while "500nm" keeps 20.
                        double score = ScoreScaleUnit(combinedMatch.Groups[2].Value);
                        if (TryParseScaleNanometers(text, out var parsedNm))
                            score -= Math.Abs(parsedNm - expectedNanometers) / Math.Max(1, expectedNanometers) * 100.0;
                        double center = GetRectCenterX(word.BoundingRect) + xOffset;
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestCenter = center;
                        }
                        continue;
                    }

                    // A bare number is read both as nanometers and as micrometers (times 1000) and
                    // is accepted only within 35% relative deviation. Expecting 500, "0.5" gives
                    // ratio 0 and score 70, and "480" gives 0.04 and 66. These scores of 35 to 70
                    // exceed any combined-token score, which is at most 20.
                    if (WordNumericOnly.IsMatch(text)
                        && double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var numericOnly)
                        && numericOnly > 0)
                    {
                        // Math.Max(1, …) keeps the denominator at least 1 when the expected value
                        // is below 1.
                        double ratioNm = Math.Abs(numericOnly - expectedNanometers) / Math.Max(1, expectedNanometers);
                        double ratioUm = Math.Abs((numericOnly * 1000.0) - expectedNanometers) / Math.Max(1, expectedNanometers);
                        double ratio = Math.Min(ratioNm, ratioUm);
                        if (ratio <= 0.35)
                        {
                            double score = 70.0 - ratio * 100.0;
                            double center = GetRectCenterX(word.BoundingRect) + xOffset;
                            if (score > bestScore)
                            {
                                bestScore = score;
                                bestCenter = center;
                            }
                        }
                    }

                    // A numeric token also reaches this point but fails the unit-only test, so it
                    // is skipped here.
                    if (!IsUnitOnlyToken(text) || i <= 0)
                        continue;

                    var prev = words[i - 1];
                    var prevText = NormalizeWordText(prev?.Text);
                    if (!WordNumericOnly.IsMatch(prevText))
                        continue;

                    double splitScore = ScoreScaleUnit(text);
                    // Joining the two words lets the combined parser read the value, e.g. "0.5" +
                    // "um" as 500 nm, so a split label gets the same deviation penalty as a joined
                    // one.
                    if (TryParseScaleNanometers(prevText + text, out var splitParsedNm))
                        splitScore -= Math.Abs(splitParsedNm - expectedNanometers) / Math.Max(1, expectedNanometers) * 100.0;
                    double splitCenter = ((GetRectCenterX(prev!.BoundingRect) + GetRectCenterX(word.BoundingRect)) * 0.5) + xOffset;
                    if (splitScore > bestScore)
                    {
                        bestScore = splitScore;
                        bestCenter = splitCenter;
                    }
                }
            }

            if (!bestCenter.HasValue)
            {
                // The debug text is the same whether or not a candidate was found; only the return
                // value differs.
                LastScaleLocateDebug = "WinRT tokens: " + (sb.Length > 0 ? sb.ToString().Trim() : "(none)");
                return false;
            }

            centerX = (float)bestCenter.Value;
            LastScaleLocateDebug = "WinRT tokens: " + (sb.Length > 0 ? sb.ToString().Trim() : "(none)");
            return true;
        }

        /// <summary>将底栏中 [x0Fraction, 1] 横向范围（x0Fraction=0 为全宽）的 ROI 转为反相灰度 PNG，供 OCR 使用。</summary>
        private static bool TryEncodeBottomBarToPng(Mat bgr, double bottomRegionFraction, out byte[] pngBytes, double x0Fraction = 0)
        {
            pngBytes = null;
            int h = bgr.Height;
            int w = bgr.Width;
            // y0 is the first row of the bottom strip, e.g. height 1000 and fraction 0.1 give y0
            // 900 and a 100-row strip. A fraction of 0 or less puts y0 at or past the height, and
            // a fraction above 1 makes it negative. Both reset to 0, the full height.
            int y0 = (int)(h * (1.0 - bottomRegionFraction));
            if (y0 < 0 || y0 >= h) y0 = 0;
            if (h - y0 < 2) return false;

            int x0 = (int)(w * x0Fraction);
            if (x0 < 0) x0 = 0;
            // Continues only when more than two columns remain right of x0; e.g. width 100 and
            // fraction 0.5 give x0 50 and a 50-column strip.
            if (x0 >= w - 2) return false;

            int xW = w - x0;
            if (xW < 2) return false;

            using (var roi = new Mat(bgr, new Rect(x0, y0, xW, h - y0)))
            using (var gray = new Mat())
            {
                Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                Cv2.BitwiseNot(gray, gray);
                return Cv2.ImEncode(".png", gray, out pngBytes) && pngBytes != null && pngBytes.Length > 0;
            }
        }

        /// <summary>
        /// Uses the same crop and preprocessing as TryEncodeBottomBarToPng, but returns the
        /// structured OcrResult with word boxes plus the crop's left offset. Returns false if
        /// cropping, encoding or OCR fails or no result comes back.
        /// </summary>
        private static bool TryRecognizeBottomBarResult(
            Mat bgr,
            double bottomRegionFraction,
            double x0Fraction,
            out OcrResult result,
            out int xOffset,
            out string error)
        {
            result = null;
            xOffset = 0;
            error = null;
            if (bgr == null || bgr.Empty() || bgr.Height < 4 || bgr.Width < 4)
                return false;

            int h = bgr.Height;
            int w = bgr.Width;
            int y0 = (int)(h * (1.0 - bottomRegionFraction));
            if (y0 < 0 || y0 >= h) y0 = 0;

            xOffset = (int)(w * x0Fraction);
            if (xOffset < 0) xOffset = 0;
            if (xOffset >= w - 2) return false;
            int xW = w - xOffset;
            if (xW < 2 || h - y0 < 2) return false;

            using (var roi = new Mat(bgr, new Rect(xOffset, y0, xW, h - y0)))
            using (var gray = new Mat())
            {
                Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                Cv2.BitwiseNot(gray, gray);
                if (!Cv2.ImEncode(".png", gray, out var png) || png == null || png.Length < 1) return false;

                try
                {
                    var (matched, err) = OcrPngBytesToResultAsync(png).ConfigureAwait(false).GetAwaiter().GetResult();
                    if (matched == null && !string.IsNullOrEmpty(err))
                        error = err;
                    result = matched;
                    return result != null;
                }
                catch (Exception ex)
                {
                    error = ex.Message ?? "Windows OCR 失败";
                    return false;
                }
            }
        }

        /// <summary>
        /// Copies the PNG into an in-memory WinRT stream, decodes it and runs OCR. It returns
        /// trimmed text, or an error message when the bitmap or engine is missing; decoder and
        /// recognition failures still throw.
        /// </summary>
        private static async System.Threading.Tasks.Task<(string Text, string Error)> OcrPngBytesAsync(byte[] pngBytes)
        {
            var stream = new InMemoryRandomAccessStream();
            var writer = new DataWriter(stream);
            try
            {
                writer.WriteBytes(pngBytes);
                await writer.StoreAsync().AsTask().ConfigureAwait(false);
            }
            finally
            {
                // Detaching before disposing keeps the stream open, since disposing an attached
                // DataWriter also closes its stream.
                writer.DetachStream();
                writer.Dispose();
            }
            // Rewinds after writing so the decoder reads from the first byte.
            stream.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(stream).AsTask().ConfigureAwait(false);
            using var softwareBitmap = await decoder.GetSoftwareBitmapAsync().AsTask().ConfigureAwait(false);
            if (softwareBitmap == null)
                return (string.Empty, "无法将底栏解码为位图。");

            // Prefers an English (US) recognizer and falls back to the user's profile languages;
            // engine is null when neither is available.
            var engine = OcrEngine.TryCreateFromLanguage(new Language("en-US")) ?? OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null)
                return (string.Empty, "无法创建 OcrEngine：请在 Windows「设置 → 时间和语言 → 语言」中添加「英语(美国)」，并在「可选功能」中确认 OCR 相关组件可用。");

            var ocr = await engine.RecognizeAsync(softwareBitmap).AsTask().ConfigureAwait(false);
            var text = ocr?.Text?.Trim() ?? string.Empty;
            return (text, null);
        }

        /// <summary>
        /// Same decode and engine steps as OcrPngBytesAsync, but returns the raw OcrResult so
        /// callers can read per-word bounding boxes.
        /// </summary>
        private static async System.Threading.Tasks.Task<(OcrResult Result, string Error)> OcrPngBytesToResultAsync(byte[] pngBytes)
        {
            var stream = new InMemoryRandomAccessStream();
            var writer = new DataWriter(stream);
            try
            {
                writer.WriteBytes(pngBytes);
                await writer.StoreAsync().AsTask().ConfigureAwait(false);
            }
            finally
            {
                writer.DetachStream();
                writer.Dispose();
            }
            stream.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(stream).AsTask().ConfigureAwait(false);
            using var softwareBitmap = await decoder.GetSoftwareBitmapAsync().AsTask().ConfigureAwait(false);
            if (softwareBitmap == null)
                return (null, "Cannot decode bottom bar bitmap.");

            var engine = OcrEngine.TryCreateFromLanguage(new Language("en-US")) ?? OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null)
                return (null, "Cannot create OcrEngine.");

            var result = await engine.RecognizeAsync(softwareBitmap).AsTask().ConfigureAwait(false);
            return (result, null);
        }

        /// <summary>
        /// Strips surrounding whitespace and inner spaces and maps the micro sign to Greek mu, so
        /// "500 µm" becomes "500μm" for the unit checks.
        /// </summary>
        private static string NormalizeWordText(string text)
        {
            var normalized = (text ?? string.Empty).Trim().Replace("µ", "μ").Replace(" ", string.Empty);
            return normalized;
        }

        private static bool IsUnitOnlyToken(string text)
        {
            var normalized = NormalizeWordText(text).ToLowerInvariant();
            // Compared after lowering, so "NM" and "Um" also count.
            return normalized == "nm" || normalized == "um" || normalized == "μm";
        }

        /// <summary>
        /// nm ranks above um and μm; mm gets 1 and anything else 0.
        /// </summary>
        private static double ScoreScaleUnit(string unitText)
        {
            var normalized = NormalizeWordText(unitText).ToLowerInvariant();
            if (normalized == "nm") return 20;
            if (normalized == "um" || normalized == "μm") return 18;
            if (normalized == "mm") return 1;
            return 0;
        }

        /// <summary>
        /// Converts a token like "0,5μm" to 500 nm. The comma becomes a decimal point and parsing
        /// uses the invariant culture, so the result does not depend on the system locale. A zero
        /// value, an unparseable number or another unit returns false.
        /// </summary>
        private static bool TryParseScaleNanometers(string text, out double nanometers)
        {
            nanometers = 0;
            var normalized = NormalizeWordText(text).ToLowerInvariant();
            var match = WordScaleCombined.Match(normalized);
            if (!match.Success) return false;
            if (!double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value <= 0)
                return false;
            var unit = NormalizeWordText(match.Groups[2].Value).ToLowerInvariant();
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
            return false;
        }

        private static double GetRectCenterX(Windows.Foundation.Rect rect)
        {
            return rect.X + rect.Width * 0.5;
        }

        private static double GetMatchedRectCenterX(Windows.Foundation.Rect rect, string text, Match match)
        {
            if (match == null || !match.Success)
                return GetRectCenterX(rect);

            var normalized = NormalizeWordText(text);
            if (string.IsNullOrEmpty(normalized))
                return GetRectCenterX(rect);

            // Maps the match's character span to a share of the box width, treating characters as
            // evenly spaced; e.g. "x500nm" with the match at index 1 and length 5 gives (1 + 2.5)
            // / 6 ≈ 0.58 of the width from rect.X.
            int textLen = Math.Max(1, normalized.Length);
            int matchIndex = Math.Max(0, Math.Min(textLen - 1, match.Index));
            int matchLen = Math.Max(1, Math.Min(textLen - matchIndex, match.Length));
            double matchCenterNorm = (matchIndex + matchLen * 0.5) / textLen;
            return rect.X + rect.Width * matchCenterNorm;
        }

        /// <summary>
        /// A broad filter used only for the debug list; it does not affect scoring.
        /// </summary>
        private static bool LooksLikeScaleDebugToken(string text)
        {
            var normalized = NormalizeWordText(text);
            if (string.IsNullOrEmpty(normalized)) return false;
            return normalized.IndexOf("nm", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("um", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("μm", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("mm", StringComparison.OrdinalIgnoreCase) >= 0
                || Regex.IsMatch(normalized, @"\d");
        }

        /// <summary>
        /// Group 1 is the number, with an optional dot or comma decimal part, and group 2 is the
        /// unit. The match is unanchored and case-insensitive, so it finds the first such run
        /// inside a longer word.
        /// </summary>
        private static readonly Regex WordScaleCombined = new(@"(?i)(\d+(?:[.,]\d+)?)(nm|um|µm|μm)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored, so the whole token must be a number such as "500" or "0,5".
        /// </summary>
        private static readonly Regex WordNumericOnly = new(@"^\d+(?:[.,]\d+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
