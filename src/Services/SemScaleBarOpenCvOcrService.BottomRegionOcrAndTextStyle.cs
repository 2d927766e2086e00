/*
 * Reads the scale-bar label text from the bottom of an SEM image with OCR, and defines the font
 * and paragraph settings for that label's text box. TryOcrLeftBottomScaleStrip cuts a left-hand
 * bottom band and its lower half out of the BGR image, runs three Tesseract reads with different
 * inversion and zoom plus one WinRT read, and merges the four strings. TryOcrSemBottomRegion
 * converts the bottom 36% of the image to gray, inverts and enlarges it, writes it to a temporary
 * PNG and runs Tesseract on that file inside a scoped native-DLL search path, restoring
 * TESSDATA_PREFIX afterwards. Two regexes match either a number with a length unit or a bare
 * number.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using OpenCvSharp;
using Tesseract;
using Rect = OpenCvSharp.Rect;

namespace EVNERIA.Services
{
    /// <summary>
    /// Single-scale-bar extraction: bottom-band fusion (threshold → cluster → OCR), left bottom-strip OCR,
    /// and SEM bottom-area bright-pixel majority merge. Strip detection is OpenCV-only and independent of WinRT line detection.
    /// </summary>
    internal static partial class SemScaleBarOpenCvOcrService
    {
        /// <summary>
        /// OCR left bottom scale corner: lower strip inverted and normal, bottom band inverted, then WinRT invert of the lower strip; results are merged.
        /// </summary>
        public static string TryOcrLeftBottomScaleStrip(Mat bgr, string tessDataParentDirectory, out string engineError)
        {
            engineError = null;
            if (bgr == null || bgr.Empty())
            {
                return string.Empty;
            }

            int h = bgr.Height;
            int w = bgr.Width;
            // The band is at least 12 rows and the strip at least 10 rows. For example, if h times
            // the fraction truncates to 30, then bottomH is 30, stripH is 15 and stripY is h minus
            // 15. If it truncates to 12, stripH is max(10, 6), which is 10.
            int bottomH = Math.Max(12, (int)(h * BottomRegionFraction));
            int stripH = Math.Max(10, bottomH / 2);
            int stripY = h - stripH;
            int stripW = Math.Max(48, (int)(w * LeftScaleStripX1));
            // Both regions start at x = 0 and their width is capped at the image width. roiLower
            // is the lower part of roiBottomAndLower and shares its bottom edge.
            Rect roiBottomAndLower = new Rect(0, h - bottomH, Math.Min(stripW, w), bottomH);
            Rect roiLower = new Rect(0, stripY, Math.Min(stripW, w), stripH);

            // The same lower strip is read inverted and non-inverted at different zoom factors,
            // because the label may be light-on-dark or dark-on-light and its size is not known in
            // advance.
            string bothEnhanced = TryOcrBgrSubRect(
                bgr, roiLower, tessDataParentDirectory, invertedOtsu: true, zoom: 7.0, out engineError);
            // Only the first Tesseract call's error reaches engineError. The errors from the other
            // reads go to ignoredError and are overwritten in turn.
            string left = TryOcrBgrSubRect(
                bgr, roiLower, tessDataParentDirectory, invertedOtsu: false, zoom: 5.5, out string ignoredError);
            string right = TryOcrBgrSubRect(
                bgr, roiBottomAndLower, tessDataParentDirectory, invertedOtsu: true, zoom: 6.0, out ignoredError);
            // This WinRT read uses a separate engine from Tesseract, so it can still return text
            // when the Tesseract calls return nothing.
            string winrt = SemWinRtOcrService.TryOcrInvertedBgrRegion(bgr, roiLower, out ignoredError);

            // The four results are passed in a fixed order: the inverted strip, the normal strip,
            // the inverted band, then the WinRT result.
            return MergeOcrFragments(new[] { bothEnhanced, left, right, winrt });
        }

        /// <summary>
        /// Legacy: inverted grayscale of the bottom 36% only (no fusion). Reserved for tooling.
        /// </summary>
        public static string TryOcrSemBottomRegion(Mat bgr, string tessDataParentDirectory)
        {
            // Passing false selects the plain BitwiseNot branch rather than Otsu binarization, and
            // any engine error is discarded.
            return TryOcrSemBottomRegionImpl(bgr, tessDataParentDirectory, false, out _);
        }

        private static string TryOcrSemBottomRegionImpl(
            Mat bgr,
            string tessDataParentDirectory,
            bool invertedOtsuAndScale,
            out string engineError)
        {
            engineError = null;
            if (bgr == null || bgr.Empty())
            {
                return string.Empty;
            }

            int h = bgr.Height;
            int w = bgr.Width;
            // The region starts at 64% of the height. For example, with h = 500, y0 is 320 and the
            // region is 180 rows tall.
            int y0 = (int)(h * 0.64);
            if (y0 < 0 || y0 >= h)
            {
                y0 = 0;
            }

            if (string.IsNullOrEmpty(tessDataParentDirectory))
            {
                return string.Empty;
            }

            string parent = Path.GetFullPath(tessDataParentDirectory);
            string engFile = Path.Combine(parent, "tessdata", "eng.traineddata");
            // A missing eng.traineddata returns an empty string while engineError stays null, so
            // callers see the same result as when no text was found.
            if (!File.Exists(engFile))
            {
                return string.Empty;
            }

            if (!SemTesseractDeploymentHelper.AreNativeRuntimeDllsPresent(parent))
            {
                string sub = SemTesseractDeploymentHelper.NativeBitnessSubfolder;
                engineError =
                    "Native OCR runtime was not found under " + sub + "\\tesseract50.dll and " + sub
                    + "\\leptonica-1.82.0.dll next to ALVOFEN-LORVARA.dll.";
                return string.Empty;
            }

            // The ROI Mat is only a view of bgr and is disposed right after the colour conversion.
            // Every later step works on gray alone.
            using (Mat gray = new Mat())
            {
                Rect roi = new Rect(0, y0, w, h - y0);
                using (Mat bottom = new Mat(bgr, roi))
                {
                    Cv2.CvtColor(bottom, gray, ColorConversionCodes.BGR2GRAY);
                }

                if (invertedOtsuAndScale)
                {
                    // With Otsu the threshold is chosen from the histogram, so the 0 argument is
                    // not used. BinaryInv turns light-on-dark text into dark-on-light before the
                    // image is enlarged.
                    Cv2.Threshold(gray, gray, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
                    Cv2.Resize(gray, gray, new Size(0, 0), TessOcrZoom, TessOcrZoom, InterpolationFlags.Lanczos4);
                }
                else
                {
                    // This branch inverts the gray levels without binarizing, so anti-aliased
                    // edges keep their intermediate values.
                    Cv2.BitwiseNot(gray, gray);
                    Cv2.Resize(gray, gray, new Size(0, 0), TessOcrZoom, TessOcrZoom, InterpolationFlags.Lanczos4);
                }

                // A GUID in the file name keeps concurrent calls from overwriting each other's
                // image. The file is how the Mat is passed to Tesseract's Pix loader.
                string tempPng = Path.Combine(
                    Path.GetTempPath(),
                    "evneria-ocr-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    Cv2.ImWrite(tempPng, gray);
                    // The current process value is saved before the engine is built, so the inner
                    // finally can restore it whether OCR succeeds or throws.
                    string prevPrefix = Environment.GetEnvironmentVariable("TESSDATA_PREFIX", EnvironmentVariableTarget.Process);
                    try
                    {
                        // The search-path scope is opened before the engine is created and is
                        // disposed after it, so the native DLLs resolve during engine
                        // construction.
                        using (SemTesseractNativeLoader.WithNativeDllSearchPath(parent))
                        using (TesseractEngine engine = SemTesseractDeploymentHelper.CreateTesseractEngineWithEnvironmentFallbacks(parent))
                        {
                            // Tesseract's output is limited to the characters in this set, which
                            // include digits, unit letters, parentheses, hyphen and space.
                            engine.SetVariable(
                                "tessedit_char_whitelist",
                                "0123456789.nmuMmkKVeEsSUxXWwDdVv()-\u8133 ");
                            using (Pix pix = Pix.LoadFromFile(tempPng))
                            using (Page page = engine.Process(pix, PageSegMode.SparseText))
                            {
                                // The trimmed text is computed first. After that, the finally
                                // blocks restore the prefix and delete the temp file.
                                return (page.GetText() ?? string.Empty).Trim();
                            }
                        }
                    }
                    finally
                    {
                        SemTesseractDeploymentHelper.RestoreTessDataPrefixForThisProcess(prevPrefix);
                    }
                }
                catch (Exception ex)
                {
                    string msg = ex.Message ?? string.Empty;
                    // Long messages are cut to 200 characters plus "...". For example, a
                    // 250-character message becomes 203 characters.
                    if (msg.Length > 200)
                    {
                        msg = msg.Substring(0, 200) + "...";
                    }

                    engineError = msg;
                    return string.Empty;
                }
                finally
                {
                    // Any failure while deleting is swallowed, so cleanup cannot replace the
                    // returned text or the error already stored.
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

        /// <summary>Diagnostics: length+threshold strip search succeeded.</summary>
        public static string LastScaleBarDetectMode { get; private set; } = string.Empty;

        /// <summary>Diagnostics: ROI and threshold attempts when <see cref="LastScaleBarDetectMode"/> is empty.</summary>
        public static string LastScaleBarDebugTrace { get; private set; } = string.Empty;

        /// <summary>
        /// Holds one possible scale-bar segment: its two end points, its length in pixels, its row
        /// fraction, and flags for end caps and for a split-and-merge origin.
        /// </summary>
        private struct ScaleBarStripCandidate
        {
            public OpenCvSharp.Point2f P0;
            public OpenCvSharp.Point2f P1;
            public double LengthPx;
            public float RowFrac;
            public bool HasEndCaps;
            public bool IsSplitMerge;
        }

        /// <summary>
        /// The pattern matches case-insensitively and accepts a dot or comma as the decimal mark
        /// and both micro sign variants. For example, "2,5 µm" captures "2,5" and "µm". "10 mmx"
        /// does not match, because the lookahead rejects a letter after the unit.
        /// </summary>
        private static readonly Regex ScaleWordCombinedRegex = new Regex(
            @"(?i)(\d+(?:[.,]\d+)?)\s*(nm|um|μm|µm|mm)(?![a-z])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The whole string must be a number. "0.5" matches, while "0.5nm" and " 5" do not.
        /// </summary>
        private static readonly Regex ScaleWordNumberRegex = new Regex(
            @"^\d+(?:[.,]\d+)?$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }

    /// <summary>Text styling for the scale-label TextBox when SEM width is driven by rectangle width.</summary>
    internal readonly struct SemScaleCapturedTextStyle
    {
        public SemScaleCapturedTextStyle(
            string fontName,
            float fontSizePt,
            bool bold,
            bool italic,
            int fontColorRgb,
            int paragraphAlign,
            float paraSpaceBeforePt,
            float paraSpaceAfterPt,
            int lineSpacingRule,
            float lineSpacing)
        {
            // A null font name falls back to Arial. The other values are stored without checks and
            // cannot change, because the struct is readonly.
            FontName = fontName ?? "Arial";
            FontSizePt = fontSizePt;
            Bold = bold;
            Italic = italic;
            FontColorRgb = fontColorRgb;
            ParagraphAlign = paragraphAlign;
            ParaSpaceBeforePt = paraSpaceBeforePt;
            ParaSpaceAfterPt = paraSpaceAfterPt;
            LineSpacingRule = lineSpacingRule;
            LineSpacing = lineSpacing;
        }

        public string FontName { get; }
        public float FontSizePt { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int FontColorRgb { get; }
        public int ParagraphAlign { get; }
        public float ParaSpaceBeforePt { get; }
        public float ParaSpaceAfterPt { get; }
        public int LineSpacingRule { get; }
        public float LineSpacing { get; }
    }
}
