/*
 * Keeps scale-bar calibration for PowerPoint picture shapes in shape tags: nanometres per source
 * pixel, source pixel width and height, a calibrated flag and a source label. SetCalibrationTags
 * writes all five tags, replacing any existing ones, and ClearCalibrationTags removes them. The
 * Try readers parse the tags with invariant culture and reject values that are missing, unparsable
 * or not positive. The two derive methods rescale the stored nanometres per pixel to another pixel
 * width, so they succeed only on a shape that already carries these tags.
 */
using System.Globalization;

namespace EVNERIA.Services
{
    /// <summary>
    /// 장면 이미지 개체(그림)의 스케일바 교정. 수치는 PowerPoint 그림 개체의 <b>태그</b>에 저장합니다.
    /// </summary>
    internal static class SemImageIntrinsicsTags
    {
        /// <summary>
        /// Tag names are matched case-insensitively by GetTag, RemoveTag and SetOrAddTag.
        /// </summary>
        public const string TagNmPerPixel = "EVNERIA_PIC_NMPP";
        public const string TagSrcPixelsW = "EVNERIA_PIC_PXW";
        public const string TagSrcPixelsH = "EVNERIA_PIC_PXH";
        public const string TagCalSource = "EVNERIA_PIC_CAL_SRC";

        /// <summary>
        /// Set to "1" by SetCalibrationTags; none of the readers here checks it.
        /// </summary>
        public const string TagCalibrated = "EVNERIA_PIC_CAL";

        /// <summary>원본 px당 나노미터를 태그에서 읽습니다.</summary>
        public static bool TryGetNmPerPixel(Microsoft.Office.Interop.PowerPoint.Shape pic, out double nmPerPixel)
        {
            // The out value stays 0 on every false return.
            nmPerPixel = 0;
            if (pic == null)
                return false;
            double v;
            var raw = GetTag(pic, TagNmPerPixel);
            // A missing tag gives null, which fails to parse. Invariant Float parsing matches the
            // invariant "G17" text that SetCalibrationTags writes. Zero and negative values are
            // rejected.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v <= 0)
                return false;
            nmPerPixel = v;
            return true;
        }

        /// <summary>
        /// Tags is indexed from 1. Returns the value of the first matching name, or null. An
        /// exception at one index skips only that entry.
        /// </summary>
        private static string GetTag(Microsoft.Office.Interop.PowerPoint.Shape sh, string name)
        {
            if (sh?.Tags == null || string.IsNullOrEmpty(name)) return null;
            for (int i = 1; i <= sh.Tags.Count; i++)
            {
                try
                {
                    var key = sh.Tags.Name(i);
                    if (string.Equals(key, name, System.StringComparison.OrdinalIgnoreCase))
                        return sh.Tags.Value(i);
                }
                catch { }
            }

            return null;
        }

        public static bool TryGetSourcePixelSize(Microsoft.Office.Interop.PowerPoint.Shape pictureShape, out int widthPx, out int heightPx)
        {
            widthPx = 0;
            heightPx = 0;
            if (pictureShape == null)
                return false;

            // Both sizes must be positive. If the height fails, widthPx keeps its parsed value
            // while the method returns false, so callers must check the return value.
            if (!int.TryParse(GetTag(pictureShape, TagSrcPixelsW), NumberStyles.Integer, CultureInfo.InvariantCulture, out widthPx) || widthPx <= 0)
                return false;
            if (!int.TryParse(GetTag(pictureShape, TagSrcPixelsH), NumberStyles.Integer, CultureInfo.InvariantCulture, out heightPx) || heightPx <= 0)
                return false;
            return true;
        }

        /// <summary>
        /// 내보낸 하위 그림의 px당 나노미터를 원본 그림 태그에서 환산합니다.<br/>
        /// <c>nmPerExport = nmPerSrc × srcPx / expPx</c>
        /// </summary>
        internal static bool TryDeriveNmPerPixelForExportedSecondaryPicture(
            Microsoft.Office.Interop.PowerPoint.Shape secondaryPictureShape,
            int exportedWidthPx,
            int exportedHeightPx,
            out double nmPerPixelExported)
        {
            nmPerPixelExported = 0;
            if (secondaryPictureShape == null || exportedWidthPx <= 0 || exportedHeightPx <= 0)
                return false;
            double nmBase;
            if (!TryGetNmPerPixel(secondaryPictureShape, out nmBase))
                return false;
            int srcW, srcH;
            if (!TryGetSourcePixelSize(secondaryPictureShape, out srcW, out srcH) || srcW <= 0 || srcH <= 0)
                return false;
            // Only the width ratio is used; the height is checked but not used. Tags are read from
            // the secondary shape itself. For example, nmBase 2, srcW 4000 and an exported width
            // of 1000 give 8 nm per exported pixel.
            nmPerPixelExported = nmBase * srcW / exportedWidthPx;
            return nmPerPixelExported > 0;
        }

        internal static bool TryDeriveNmPerPixelForMagnifyCrop(
            Microsoft.Office.Interop.PowerPoint.Shape main,
            double sampleWidthFrac,
            int sharpWidthPx,
            out double nmPerPixelSharp)
        {
            nmPerPixelSharp = 0;
            // sampleWidthFrac is the sampled share of the main picture's source width. Values at
            // or below 1e-9 fail, and values above 1 are clamped to the full width.
            if (main == null || sampleWidthFrac <= 1e-9 || sharpWidthPx <= 0)
                return false;
            if (sampleWidthFrac > 1.0)
                sampleWidthFrac = 1.0;

            double nmMainPx;
            if (!TryGetNmPerPixel(main, out nmMainPx) || nmMainPx <= 0)
                return false;
            int mSrcW;
            if (!TryGetSourcePixelSize(main, out mSrcW, out _) || mSrcW <= 0)
                return false;

            // The real width covered by the sample. For example, 0.25 × 4000 px × 2 nm gives 2000
            // nm, and a sharp width of 500 px then gives 4 nm per pixel.
            double spanPrimaryNm = sampleWidthFrac * mSrcW * nmMainPx;
            if (spanPrimaryNm <= 0)
                return false;
            nmPerPixelSharp = spanPrimaryNm / sharpWidthPx;
            return nmPerPixelSharp > 0;
        }

        /// <summary>캘리브레이션 확정 시 그림에 태그 기록(PPTX에 유지)</summary>
        public static void SetCalibrationTags(
            Microsoft.Office.Interop.PowerPoint.Shape pictureShape,
            double nmPerPixel,
            int srcWidthPx,
            int srcHeightPx,
            string source)
        {
            if (pictureShape == null)
                return;
            // Each call first deletes a same-named tag, so writing again replaces the old values.
            SetOrAddTag(pictureShape, TagCalibrated, "1");
            // "G17" keeps enough digits for the double to parse back to the same value.
            SetOrAddTag(pictureShape, TagNmPerPixel, nmPerPixel.ToString("G17", CultureInfo.InvariantCulture));
            SetOrAddTag(pictureShape, TagSrcPixelsW, srcWidthPx.ToString(CultureInfo.InvariantCulture));
            SetOrAddTag(pictureShape, TagSrcPixelsH, srcHeightPx.ToString(CultureInfo.InvariantCulture));
            // An empty or null source is stored as "unknown".
            SetOrAddTag(pictureShape, TagCalSource, string.IsNullOrEmpty(source) ? "unknown" : source);

            // 그림의 고유 ID를 보장합니다.
            SemPictureBindIdService.EnsureBindUid(pictureShape);
        }

        /// <summary>개체 자체를 교체할 때 이전 캘리브레이션 태그가 남지 않도록 제거합니다.</summary>
        public static void ClearCalibrationTags(Microsoft.Office.Interop.PowerPoint.Shape pictureShape)
        {
            if (pictureShape == null)
                return;
            RemoveTag(pictureShape, TagCalibrated);
            RemoveTag(pictureShape, TagNmPerPixel);
            RemoveTag(pictureShape, TagSrcPixelsW);
            RemoveTag(pictureShape, TagSrcPixelsH);
            RemoveTag(pictureShape, TagCalSource);
        }

        private static void RemoveTag(Microsoft.Office.Interop.PowerPoint.Shape sh, string name)
        {
            if (sh?.Tags == null || string.IsNullOrEmpty(name))
                return;
            // Scans from the end and stops after the first match, so only one entry with this name
            // is deleted.
            for (int i = sh.Tags.Count; i >= 1; i--)
            {
                try
                {
                    var key = sh.Tags.Name(i);
                    if (string.Equals(key, name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        sh.Tags.Delete(sh.Tags.Name(i));
                        break;
                    }
                }
                catch { }
            }
        }

        private static void SetOrAddTag(Microsoft.Office.Interop.PowerPoint.Shape sh, string name, string value)
        {
            if (sh?.Tags == null)
                return;
            for (int i = sh.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(sh.Tags.Name(i), name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Deletes an existing same-named tag before adding, so the new value is
                        // stored under this name's casing.
                        sh.Tags.Delete(sh.Tags.Name(i));
                        break;
                    }
                }
                catch { }
            }

            // Add runs even when the lookup loop hit exceptions or found no match.
            sh.Tags.Add(name, value);
        }
    }
}
