/*
 * Keeps picture-vault metadata on PowerPoint shapes and builds preview thumbnails for vault files.
 * PictureVaultTags reads and writes shape tags through GetTag and SetTag, which match names
 * case-insensitively. The tags hold an asset id, an optional precal and schematic origin id, an
 * EMF import mode, and an origin box in points stored as invariant-culture text; MigrateVaultTags
 * copies them from one shape to a replacement. PictureVaultThumbCache turns a file path into a
 * 96-pixel square preview, drawing raster or metafile sources scaled to fit and centred. It saves
 * the result as PNG under a thumbs folder of the vault root, keyed by asset id and file write
 * time, and failures in loading, drawing or saving yield small text placeholders instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Font = System.Drawing.Font;

namespace EVNERIA.Services
{
    /// <summary>
    /// Vault metadata on shapes (tags): asset id, EMF mode, origin layout for scale identity.
    /// </summary>
    internal static class PictureVaultTags
    {
        /// <summary>
        /// Tag names used for shape metadata; lookups match them case-insensitively, so a tag
        /// stored in another letter case is still found and replaced.
        /// </summary>
        public const string TagAssetId = "EVNERIA_ASSET_ID";
        public const string TagPrecalAssetId = "EVNERIA_PRECAL_ASSET_ID";
        public const string TagSchematicOriginAssetId = "EVNERIA_SCHEM_ORIGIN_ASSET";
        public const string TagEmfImportMode = "EVNERIA_EMF_IMPORT_MODE";
        /// <summary>
        /// Values stored under TagEmfImportMode; SetEmfImportMode accepts any non-blank string, so
        /// these three are conventions for callers rather than an enforced set.
        /// </summary>
        public const string EmfModeMetafile = "metafile";
        public const string EmfModeSeparateGroup = "separate_group";
        public const string EmfModeSeparateParts = "separate_parts";

        /// <summary>Origin slide box in PPT points.</summary>
        public const string TagOriginWidthPt = "EVNERIA_VAULT_W_PT";
        /// <summary>
        /// The four origin tags hold float text in G9 invariant form and are written together by
        /// SetOriginLayoutPt; readers require only width and height.
        /// </summary>
        public const string TagOriginHeightPt = "EVNERIA_VAULT_H_PT";
        public const string TagOriginLeftPt = "EVNERIA_VAULT_L_PT";
        public const string TagOriginTopPt = "EVNERIA_VAULT_T_PT";

        /// <summary>
        /// Returns null when the shape, its Tags collection or the tag is absent; these getters do
        /// not trim or validate the stored value.
        /// </summary>
        public static string TryGetAssetId(Shape shape)
        {
            return GetTag(shape, TagAssetId);
        }

        public static string TryGetPrecalAssetId(Shape shape)
        {
            return GetTag(shape, TagPrecalAssetId);
        }

        public static string TryGetSchematicOriginAssetId(Shape shape)
        {
            return GetTag(shape, TagSchematicOriginAssetId);
        }

        /// <summary>
        /// A null or empty value leaves any existing tag untouched, because SetTag returns before
        /// deleting anything.
        /// </summary>
        public static void SetAssetId(Shape shape, string assetId)
        {
            SetTag(shape, TagAssetId, assetId);
        }

        public static void SetPrecalAssetId(Shape shape, string assetId)
        {
            SetTag(shape, TagPrecalAssetId, assetId);
        }

        public static void SetSchematicOriginAssetId(Shape shape, string assetId)
        {
            SetTag(shape, TagSchematicOriginAssetId, assetId);
        }

        public static string TryGetEmfImportMode(Shape shape)
        {
            return GetTag(shape, TagEmfImportMode);
        }

        /// <summary>
        /// A blank or whitespace mode deletes the tag instead, so passing null clears an earlier
        /// mode that SetTag alone would keep.
        /// </summary>
        public static void SetEmfImportMode(Shape shape, string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
            {
                RemoveTag(shape, TagEmfImportMode);
                return;
            }

            SetTag(shape, TagEmfImportMode, mode);
        }

        /// <summary>
        /// Stamps every non-null shape with the same asset id, mode and origin box, e.g. all parts
        /// produced from one metafile import; nothing is written when assetId is blank, and the
        /// origin box follows SetOriginLayoutPt's size rule.
        /// </summary>
        public static void ApplyEmfVaultTags(IEnumerable<Shape> shapes,
            string assetId,
            string emfMode,
            float leftPt,
            float topPt,
            float widthPt,
            float heightPt)
        {
            if (shapes == null || string.IsNullOrWhiteSpace(assetId))
            {
                return;
            }

            foreach (Shape shape in shapes)
            {
                if (shape == null)
                {
                    continue;
                }

                SetAssetId(shape, assetId);
                SetEmfImportMode(shape, emfMode);
                SetOriginLayoutPt(shape, leftPt, topPt, widthPt, heightPt);
            }
        }

        public static void SetOriginLayoutPt(Shape shape, float leftPt, float topPt, float widthPt, float heightPt)
        {
            // Boxes of 0.5 pt or less in either dimension count as unknown and write nothing, so
            // any existing origin tags stay as they were.
            if (shape == null || widthPt <= 0.5f || heightPt <= 0.5f)
            {
                return;
            }

            // G9 with the invariant culture gives enough digits for a float to round-trip and
            // always uses a dot separator, so TryParseTagFloat reads the same value back under any
            // locale.
            SetTag(shape, TagOriginLeftPt, leftPt.ToString("G9", System.Globalization.CultureInfo.InvariantCulture));
            SetTag(shape, TagOriginTopPt, topPt.ToString("G9", System.Globalization.CultureInfo.InvariantCulture));
            SetTag(shape, TagOriginWidthPt, widthPt.ToString("G9", System.Globalization.CultureInfo.InvariantCulture));
            SetTag(shape, TagOriginHeightPt, heightPt.ToString("G9", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Succeeds only when the width and height tags parse and both exceed 0.5 pt; left and top
        /// are optional and fall back to the shape's current Left and Top.
        /// </summary>
        public static bool TryGetOriginLayoutPt(Shape shape, out float leftPt, out float topPt, out float widthPt, out float heightPt)
        {
            leftPt = 0f;
            topPt = 0f;
            widthPt = 0f;
            heightPt = 0f;
            if (shape == null)
            {
                return false;
            }

            // If width parses but height does not, widthPt keeps the parsed number while the
            // method returns false, so outputs should be ignored on failure.
            if (!TryParseTagFloat(shape, TagOriginWidthPt, out widthPt) ||
                !TryParseTagFloat(shape, TagOriginHeightPt, out heightPt))
            {
                return false;
            }

            if (!TryParseTagFloat(shape, TagOriginLeftPt, out leftPt))
            {
                leftPt = shape.Left;
            }

            if (!TryParseTagFloat(shape, TagOriginTopPt, out topPt))
            {
                topPt = shape.Top;
            }

            return widthPt > 0.5f && heightPt > 0.5f;
        }

        /// <summary>Width/height only (legacy callers).</summary>
        public static bool TryGetOriginSizePt(Shape shape, out float widthPt, out float heightPt)
        {
            float l, t;
            return TryGetOriginLayoutPt(shape, out l, out t, out widthPt, out heightPt);
        }

        /// <summary>
        /// Empty or whitespace text counts as missing; NumberStyles.Float accepts exponent forms
        /// such as 1.5E+02, which G9 can emit.
        /// </summary>
        private static bool TryParseTagFloat(Shape shape, string tagName, out float value)
        {
            value = 0f;
            string raw = GetTag(shape, tagName);
            return !string.IsNullOrWhiteSpace(raw) &&
                   float.TryParse(raw, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Legacy overload: does not overwrite origin size tags.</summary>
        public static void ApplyEmfVaultTags(IEnumerable<Shape> shapes, string assetId, string emfMode)
        {
            // Unlike the longer overload, this one leaves existing origin tags as they are; a
            // blank emfMode still removes the mode tag.
            if (shapes == null || string.IsNullOrWhiteSpace(assetId))
            {
                return;
            }

            foreach (Shape shape in shapes)
            {
                if (shape == null)
                {
                    continue;
                }

                SetAssetId(shape, assetId);
                SetEmfImportMode(shape, emfMode);
            }
        }

        /// <summary>
        /// Walks the 1-based Tags collection from the end and deletes only the first match it
        /// meets, which is the last matching index; an index that throws is skipped.
        /// </summary>
        private static void RemoveTag(Shape shape, string name)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            for (int i = shape.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        shape.Tags.Delete(shape.Tags.Name(i));
                        break;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies only values present on the old shape, so a tag already on the new shape survives
        /// when the old one lacks it. The origin layout is copied only if TryGetOriginLayoutPt
        /// succeeds, and a missing left or top then becomes the old shape's current position.
        /// </summary>
        public static void MigrateVaultTags(Shape oldShape, Shape newShape)
        {
            if (oldShape == null || newShape == null)
            {
                return;
            }

            string assetId = TryGetAssetId(oldShape);
            if (!string.IsNullOrWhiteSpace(assetId))
            {
                SetAssetId(newShape, assetId);
            }

            string precal = TryGetPrecalAssetId(oldShape);
            if (!string.IsNullOrWhiteSpace(precal))
            {
                SetPrecalAssetId(newShape, precal);
            }

            string origin = TryGetSchematicOriginAssetId(oldShape);
            if (!string.IsNullOrWhiteSpace(origin))
            {
                SetSchematicOriginAssetId(newShape, origin);
            }

            string emfMode = TryGetEmfImportMode(oldShape);
            if (!string.IsNullOrWhiteSpace(emfMode))
            {
                SetEmfImportMode(newShape, emfMode);
            }

            float ol, ot, ow, oh;
            if (TryGetOriginLayoutPt(oldShape, out ol, out ot, out ow, out oh))
            {
                SetOriginLayoutPt(newShape, ol, ot, ow, oh);
            }
        }

        /// <summary>
        /// Scans the 1-based Tags collection linearly and returns the first name matching
        /// case-insensitively; per-item errors are swallowed so one bad entry does not stop the
        /// search.
        /// </summary>
        private static string GetTag(Shape shape, string name)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            for (int i = 1; i <= shape.Tags.Count; i++)
            {
                try
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return shape.Tags.Value(i);
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Works as replace-then-add: an existing tag of that name is deleted first so the stored
        /// value is the new one, and an empty name or value returns without touching the shape.
        /// </summary>
        private static void SetTag(Shape shape, string name, string value)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
            {
                return;
            }

            for (int i = shape.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        shape.Tags.Delete(shape.Tags.Name(i));
                        break;
                    }
                }
                catch
                {
                }
            }

            // Add sits outside any try, so a failure here propagates to the caller.
            shape.Tags.Add(name, value);
        }
    }

    /// <summary>
    /// Caches 96-pixel previews of vault files as PNG under the vault root's thumbs folder, sharded
    /// by the first two characters of the asset id.
    /// </summary>
    internal static class PictureVaultThumbCache
    {
        /// <summary>
        /// Edge length in pixels of both thumbnails and placeholders.
        /// </summary>
        private const int ThumbSize = 96;

        /// <summary>
        /// Follows PictureVaultStore's current effective root, so changing that root points both
        /// the cache and ClearAll at a different folder.
        /// </summary>
        public static string GetCacheRoot()
        {
            return Path.Combine(PictureVaultStore.GetEffectiveVaultRoot(), "thumbs");
        }

        /// <summary>
        /// Returns a new Image that the caller owns and should dispose. A blank asset id or missing
        /// file gives a placeholder and an unsupported type shows its extension. Otherwise a cached
        /// PNG is used if present, or the source is rendered, saved and returned.
        /// </summary>
        public static Image GetOrCreate(string assetId, string absolutePath)
        {
            Image placeholder = MakePlaceholder(string.IsNullOrEmpty(absolutePath) ? "缺失" : "…");
            if (string.IsNullOrWhiteSpace(assetId))
            {
                return placeholder;
            }

            if (string.IsNullOrEmpty(absolutePath) || !File.Exists(absolutePath))
            {
                return MakePlaceholder("缺失");
            }

            bool raster = PictureVaultStore.IsRasterImagePath(absolutePath);
            bool vector = PictureVaultEmfHelper.IsVectorMetafilePath(absolutePath);
            // Files that are neither raster nor metafile, e.g. a PDF, get a placeholder showing
            // their extension text.
            if (!raster && !vector)
            {
                return MakePlaceholder(Path.GetExtension(absolutePath) ?? "?");
            }

            try
            {
                // The cache name includes the file's last write time, so an edited source misses
                // the old PNG and is rendered again; stale PNGs remain until ClearAll.
                string cachePath = GetCachePath(assetId, absolutePath);
                if (File.Exists(cachePath))
                {
                    using (FileStream stream = File.OpenRead(cachePath))
                    using (Image img = Image.FromStream(stream))
                    {
                        // Copying into a new Bitmap lets the file stream close, since an Image
                        // from FromStream needs its stream open for its whole lifetime.
                        return new Bitmap(img);
                    }
                }

                using (Image source = OpenPreviewSource(absolutePath, vector))
                using (Bitmap bitmap = new Bitmap(ThumbSize, ThumbSize))
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // Uses the same dark background as MakePlaceholder, so the margins around
                    // non-square images match placeholder tiles.
                    g.Clear(Color.FromArgb(40, 40, 44));
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                    DrawFitted(g, source, ThumbSize);

                    string dir = Path.GetDirectoryName(cachePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // Saving comes before the copy is returned; a failed save falls to the catch
                    // and yields a placeholder even though drawing succeeded.
                    bitmap.Save(cachePath, ImageFormat.Png);
                    // Returns a copy because bitmap is disposed when the using block ends.
                    return new Bitmap(bitmap);
                }
            }
            catch
            {
                // Any load, draw or save failure lands here; metafile paths show the text EMF and
                // raster paths a different fixed label.
                return MakePlaceholder(vector ? "EMF" : "损坏");
            }
        }

        /// <summary>
        /// For vector files, tries the Metafile constructor first and falls back to Image.FromFile
        /// if it throws; raster paths go straight to Image.FromFile.
        /// </summary>
        private static Image OpenPreviewSource(string absolutePath, bool isMetafile)
        {
            if (isMetafile)
            {
                try
                {
                    return new Metafile(absolutePath);
                }
                catch
                {
                    return Image.FromFile(absolutePath);
                }
            }

            return Image.FromFile(absolutePath);
        }

        private static void DrawFitted(Graphics g, Image src, int size)
        {
            if (src == null || size <= 0)
            {
                return;
            }

            float sw;
            float sh;
            // Metafile sizes can be very large; above 8000 in either direction the source is
            // treated as 1000 by 1000, which stretches it over the whole square whatever its real
            // aspect.
            if (src is Metafile)
            {
                sw = Math.Max(1, src.Width);
                sh = Math.Max(1, src.Height);
                if (sw > 8000 || sh > 8000)
                {
                    sw = sh = 1000;
                }
            }
            else
            {
                sw = Math.Max(1, src.Width);
                sh = Math.Max(1, src.Height);
            }

            // Uses one uniform scale so the longer side fits, then centres the result. E.g. a
            // 400×200 source gives scale = min(96/400, 96/200) = 0.24, drawn as 96×48 at (0, 24);
            // smaller sources are scaled up the same way.
            float scale = Math.Min(size / sw, size / sh);
            int dw = Math.Max(1, (int)Math.Round(sw * scale));
            int dh = Math.Max(1, (int)Math.Round(sh * scale));
            int dx = (size - dw) / 2;
            int dy = (size - dh) / 2;
            g.DrawImage(src, dx, dy, dw, dh);
        }

        /// <summary>
        /// Deletes every PNG under the cache root, subfolders included, and returns how many
        /// deletions succeeded; files that cannot be deleted are skipped and folders are left in
        /// place.
        /// </summary>
        public static int ClearAll()
        {
            string root = GetCacheRoot();
            if (!Directory.Exists(root))
            {
                return 0;
            }

            int n = 0;
            foreach (string file in Directory.EnumerateFiles(root, "*.png", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                    n++;
                }
                catch
                {
                }
            }

            return n;
        }

        /// <summary>
        /// Builds root/shard/idprefix_hash.png. The hash is the first 8 bytes (16 hex characters)
        /// of SHA-256 over the asset id, a bar and the UTC write-time ticks; if the time cannot be
        /// read, the ticks count as 0.
        /// </summary>
        private static string GetCachePath(string assetId, string absolutePath)
        {
            long stamp = 0;
            try
            {
                stamp = File.GetLastWriteTimeUtc(absolutePath).Ticks;
            }
            catch
            {
            }

            string key = assetId + "|" + stamp;
            string hash;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                System.Text.StringBuilder sb = new System.Text.StringBuilder(16);
                for (int i = 0; i < 8; i++)
                {
                    sb.Append(bytes[i].ToString("x2"));
                }

                hash = sb.ToString();
            }

            // Ids shorter than two characters share the 00 shard. The name prefix is at most 16
            // characters of the id, and the hash separates ids that share a prefix.
            string shard = assetId.Length >= 2 ? assetId.Substring(0, 2) : "00";
            return Path.Combine(GetCacheRoot(), shard, assetId.Substring(0, Math.Min(16, assetId.Length)) + "_" + hash + ".png");
        }

        /// <summary>
        /// The caller owns the returned bitmap. Text is drawn once at offset (8, 40) without
        /// wrapping, so long text is cut off at the right edge.
        /// </summary>
        private static Image MakePlaceholder(string text)
        {
            Bitmap bmp = new Bitmap(ThumbSize, ThumbSize);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(40, 40, 44));
                using (Font font = new Font("Segoe UI", 9f))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(180, 180, 190)))
                {
                    g.DrawString(text ?? "?", font, brush, 8f, 40f);
                }
            }

            return bmp;
        }
    }
}
