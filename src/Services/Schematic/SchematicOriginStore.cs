/*
 * Keeps one origin raster per picture, which post-processing reads from and restore puts back, and
 * records where it lives in shape tags. EnsureOrigin looks for it in a fixed order: an existing
 * tagged path (moved out of the legacy folder and possibly swapped for a higher-resolution
 * capture), then the schematic-origin asset id, then the picture's own asset id, and last a fresh
 * export that is ingested into the vault or copied into the legacy folder. Each successful binding
 * writes the path tag and the id tag together, and a capture tag of "hires" stops later upgrade
 * attempts. RestoreOrigin and ResolveSourcePngForProcess are built on this lookup, while
 * RebindOriginFromPng replaces the origin with a given PNG.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// 后期处理原图：优先从贴图池 (<see cref="PictureVaultStore"/>) 解析 LR 原图。
    /// 临时 TEMP 路径只读，不作为 Models 持久绑定。
    /// </summary>
    internal static class SchematicOriginStore
    {
        /// <summary>
        /// Holds an absolute file path; TryGetOriginPath trusts it only while that file still
        /// exists.
        /// </summary>
        internal const string TagOriginPath = "EVNERIA_SCHEMATIC_ORIGIN";
        internal const string TagOriginId = "EVNERIA_SCHEMATIC_ORIGIN_ID";
        /// <summary>
        /// Set to "hires" once an origin counts as high resolution, after which
        /// TryUpgradeLowResOrigin returns at once.
        /// </summary>
        internal const string TagOriginCapture = "EVNERIA_SCHEMATIC_ORIGIN_CAP";

        /// <summary>
        /// Returns null for a null shape, or when every lookup fails and the export yields no file.
        /// </summary>
        public static string EnsureOrigin(Shape pic)
        {
            if (pic == null) return null;

            string existing = TryGetOriginPath(pic);
            if (!string.IsNullOrEmpty(existing))
            {
                // Migration returns null unless the path lies in the legacy folder, so the tagged
                // path is kept; the result, moved or not, is then offered for a resolution
                // upgrade.
                var migrated = TryMigrateLegacyFileIntoVault(pic, existing) ?? existing;
                return TryUpgradeLowResOrigin(pic, migrated) ?? migrated;
            }

            // The dedicated origin asset id is tried before the picture's general asset id, so an
            // ingested origin takes precedence.
            string originAssetId = PictureVaultTags.TryGetSchematicOriginAssetId(pic);
            if (TryBindResolvedRaster(pic, originAssetId, out var ingested))
                return ingested;

            string assetId = PictureVaultTags.TryGetAssetId(pic);
            if (TryBindResolvedRaster(pic, assetId, out var fallback))
            {
                // Recording the fallback id as the origin id lets later lookups find it through
                // the schematic-origin tag directly.
                PictureVaultTags.SetSchematicOriginAssetId(pic, assetId);
                return fallback;
            }

            return CaptureAndIngest(pic);
        }

        /// <summary>解析原图绝对路径（池内 LR 或旧版 legacy 文件）。</summary>
        public static string TryGetOriginPath(Shape pic)
        {
            // Any exception from tag reads or vault lookups ends in null rather than propagating.
            try
            {
                string p = TryGetTag(pic, TagOriginPath);
                // A tag that points at a deleted file falls through to the vault lookups.
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;

                // The PictureVaultTags origin id wins over the local id tag; either way the blob
                // must exist and be a raster image.
                if (PictureVaultStore.TryResolveBlobPath(
                        PictureVaultTags.TryGetSchematicOriginAssetId(pic) ?? TryGetTag(pic, TagOriginId),
                        out var originResolved)
                    && File.Exists(originResolved)
                    && PictureVaultStore.IsRasterImagePath(originResolved))
                {
                    return originResolved;
                }

                // The picture's own asset is the last resort, with the same existence and raster
                // checks.
                if (PictureVaultStore.TryResolveBlobPath(
                        PictureVaultTags.TryGetAssetId(pic),
                        out var resolved)
                    && File.Exists(resolved)
                    && PictureVaultStore.IsRasterImagePath(resolved))
                {
                    return resolved;
                }
            }
            catch { }
            return null;
        }

        public static void RestoreOrigin(Shape pic)
        {
            // TryGetOriginPath only reads tags, while EnsureOrigin may export and ingest a new
            // capture; both failing leads to the exception below.
            string p = TryGetOriginPath(pic) ?? EnsureOrigin(pic);
            if (string.IsNullOrEmpty(p) || !File.Exists(p))
                throw new InvalidOperationException("没有可还原的原图备份。请先对图片做一次后期处理以建立备份。");

            Slide slide = pic.Parent as Slide;
            if (slide == null) throw new InvalidOperationException("无法获取幻灯片。");

            // The id is read from the original shape before the replacement so it can be written
            // onto the new one.
            string tagOriginId = PictureVaultTags.TryGetSchematicOriginAssetId(pic)
                ?? PictureVaultTags.TryGetAssetId(pic);
            Shape ns = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, p, 0, 0, 0, 0);
            // A null replacement leaves nothing to tag, and the method returns quietly.
            if (ns == null) return;
            SchematicPictureIo.SetTag(ns, TagOriginPath, p);
            // The restored picture starts with an empty adjustment stack, so no earlier step is
            // replayed by the next adjustment.
            SchematicAdjustStackService.ClearOrder(ns);
            if (!string.IsNullOrWhiteSpace(tagOriginId))
            {
                SchematicPictureIo.SetTag(ns, TagOriginId, tagOriginId);
                PictureVaultTags.SetSchematicOriginAssetId(ns, tagOriginId);
            }
            // TryUpgradeLowResOrigin treats "restored" like an unprocessed picture, so an upgrade
            // can still happen without its byte-size test.
            SchematicPictureIo.SetTag(ns, "EVNERIA_SCHEMATIC_FX", "restored");
        }

        public static string RebindOriginFromPng(Shape pic, string pngPath)
        {
            if (pic == null || string.IsNullOrEmpty(pngPath) || !File.Exists(pngPath))
                return null;

            Slide slide = pic.Parent as Slide;
            Presentation pres = slide?.Parent as Presentation;
            // Ingesting needs both the slide and its presentation; if either is missing, or any
            // vault step fails, the PNG is copied into the legacy folder instead.
            if (pres != null && slide != null
                && PictureVaultStore.TryIngestSchematicRaster(
                    pres, slide, pic, pngPath, out var newOriginId)
                && PictureVaultStore.TryResolveBlobPath(newOriginId, out var blobPath)
                && File.Exists(blobPath))
            {
                PictureVaultTags.SetSchematicOriginAssetId(pic, newOriginId);
                SchematicPictureIo.SetTag(pic, TagOriginPath, blobPath);
                SchematicPictureIo.SetTag(pic, TagOriginId, newOriginId);
                // Marked "hires" whatever the PNG's real size, so no later upgrade replaces it.
                SchematicPictureIo.SetTag(pic, TagOriginCapture, "hires");
                SchematicAdjustStackService.ClearOrder(pic);
                return blobPath;
            }

            // The adjustment order is cleared on both paths; exceptions from the legacy copy are
            // not caught here.
            string fallback = FallbackLegacyCopy(pic, pngPath);
            SchematicAdjustStackService.ClearOrder(pic);
            return fallback;
        }

        /// <summary>
        /// Unlike EnsureOrigin, an existing path is not moved out of the legacy folder, only
        /// offered for an upgrade.
        /// </summary>
        public static string ResolveSourcePngForProcess(Shape pic)
        {
            string existing = TryGetOriginPath(pic);
            if (!string.IsNullOrEmpty(existing))
                return TryUpgradeLowResOrigin(pic, existing) ?? existing;
            return EnsureOrigin(pic);
        }

        /// <summary>
        /// All four checks must pass before any tag is written; a blank id returns false with the
        /// tags untouched. The schematic-origin asset tag is left for the caller to set.
        /// </summary>
        private static bool TryBindResolvedRaster(Shape pic, string assetId, out string path)
        {
            path = null;
            if (string.IsNullOrWhiteSpace(assetId)
                || !PictureVaultStore.TryResolveBlobPath(assetId, out string blob)
                || !File.Exists(blob)
                || !PictureVaultStore.IsRasterImagePath(blob))
                return false;

            SchematicPictureIo.SetTag(pic, TagOriginPath, blob);
            SchematicPictureIo.SetTag(pic, TagOriginId, assetId);
            path = blob;
            return true;
        }

        private static string CaptureAndIngest(Shape pic)
        {
            Slide slide = pic.Parent as Slide;
            Presentation pres = slide?.Parent as Presentation;

            // The normal export is used only when the high-resolution export returns null.
            string tmp = SchematicPictureIo.ExportPngHiRes(pic)
                ?? SchematicPictureIo.ExportPng(pic);
            try
            {
                // Returning inside the try still runs the finally block, which deletes the
                // temporary file.
                if (string.IsNullOrEmpty(tmp) || !File.Exists(tmp)) return null;

                if (pres != null && slide != null
                    && PictureVaultStore.TryIngestSchematicRaster(
                        pres, slide, pic, tmp, out var assetId)
                    && PictureVaultStore.TryResolveBlobPath(assetId, out var blobPath)
                    && File.Exists(blobPath))
                {
                    PictureVaultTags.SetSchematicOriginAssetId(pic, assetId);
                    SchematicPictureIo.SetTag(pic, TagOriginPath, blobPath);
                    SchematicPictureIo.SetTag(pic, TagOriginId, assetId);
                    SchematicPictureIo.SetTag(pic, TagOriginCapture, "hires");
                    return blobPath;
                }

                // The legacy copy is made before the finally block deletes the temporary export.
                return FallbackLegacyCopy(pic, tmp);
            }
            finally
            {
                // The vault or legacy folder holds its own copy by now, so the temporary export is
                // always removed.
                SchematicPictureIo.TryDelete(tmp);
            }
        }

        /// <summary>
        /// Returns a new path only when a better capture was stored; null means keep the existing
        /// path, which callers do with ??.
        /// </summary>
        private static string TryUpgradeLowResOrigin(Shape pic, string existingPath)
        {
            try
            {
                if (string.IsNullOrEmpty(existingPath) || !File.Exists(existingPath) || pic == null)
                    return null;

                // An origin already marked "hires" is never re-read or re-exported.
                if (string.Equals(TryGetTag(pic, TagOriginCapture), "hires", StringComparison.OrdinalIgnoreCase))
                    return null;

                int exW, exH;
                // Only the dimensions are kept; the image is disposed before the export starts.
                using (var existing = SchematicPictureIo.ReadBgr(existingPath))
                {
                    if (existing == null || existing.Empty()) return null;
                    exW = existing.Width;
                    exH = existing.Height;
                }

                // The longer side decides: 1600x900 gives 1600, so the origin is marked "hires"
                // with no export, while 1200x800 goes on to an upgrade attempt.
                if (Math.Max(exW, exH) >= 1600)
                {
                    SchematicPictureIo.SetTag(pic, TagOriginCapture, "hires");
                    return null;
                }

                string hires = SchematicPictureIo.ExportPngHiRes(pic);
                if (string.IsNullOrEmpty(hires) || !File.Exists(hires)) return null;

                try
                {
                    using (var hi = SchematicPictureIo.ReadBgr(hires))
                    {
                        if (hi == null || hi.Empty()) return null;
                        int hiW = hi.Width, hiH = hi.Height;
                        // The new capture needs at least twice the pixel count: for 1200x800
                        // (960,000 pixels), 2400x1600 (3,840,000) passes and 1600x1000 (1,600,000)
                        // does not.
                        if (hiW * hiH < exW * exH * 2) return null;

                        string fx = TryGetTag(pic, "EVNERIA_SCHEMATIC_FX");
                        long hiBytes = new FileInfo(hires).Length;
                        long exBytes = new FileInfo(existingPath).Length;
                        // When the effect tag names anything other than "restored" or
                        // "origin_compare", the hi-res file must also be at least three times the
                        // existing file's bytes, for example 1,200,000 against 400,000, or the
                        // existing origin is kept.
                        if (!string.IsNullOrEmpty(fx)
                            && !string.Equals(fx, "restored", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(fx, "origin_compare", StringComparison.OrdinalIgnoreCase)
                            && hiBytes < exBytes * 3L)
                        {
                            return null;
                        }

                        Slide slide = pic.Parent as Slide;
                        Presentation pres = slide?.Parent as Presentation;
                        if (pres != null && slide != null
                            && PictureVaultStore.TryIngestSchematicRaster(
                                pres, slide, pic, hires, out var assetId)
                            && PictureVaultStore.TryResolveBlobPath(assetId, out var blobPath)
                            && File.Exists(blobPath))
                        {
                            PictureVaultTags.SetSchematicOriginAssetId(pic, assetId);
                            SchematicPictureIo.SetTag(pic, TagOriginPath, blobPath);
                            SchematicPictureIo.SetTag(pic, TagOriginId, assetId);
                            SchematicPictureIo.SetTag(pic, TagOriginCapture, "hires");
                            return blobPath;
                        }

                        string fallback = FallbackLegacyCopy(pic, hires);
                        if (!string.IsNullOrEmpty(fallback))
                            SchematicPictureIo.SetTag(pic, TagOriginCapture, "hires");
                        return fallback;
                    }
                }
                finally
                {
                    // The temporary hi-res export is deleted on every path, including the early
                    // returns above.
                    SchematicPictureIo.TryDelete(hires);
                }
            }
            catch
            {
                // Any failure here, including in the legacy copy, yields null so the caller keeps
                // the existing origin.
                return null;
            }
        }

        /// <summary>
        /// Writes a new GUID-named PNG into the legacy folder and stores that GUID as the id tag,
        /// not a vault asset id; the schematic-origin asset tag is not set, so later lookups find
        /// this file only through the path tag.
        /// </summary>
        private static string FallbackLegacyCopy(Shape pic, string tmpPng)
        {
            string id = Guid.NewGuid().ToString("N");
            string dir = PictureVaultStore.GetLegacySchematicOriginsDir();
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, id + ".png");
            File.Copy(tmpPng, dest, true);
            SchematicPictureIo.SetTag(pic, TagOriginPath, dest);
            SchematicPictureIo.SetTag(pic, TagOriginId, id);
            SchematicPictureIo.SetTag(pic, TagOriginCapture, "hires");
            return dest;
        }

        private static string TryMigrateLegacyFileIntoVault(Shape pic, string existingPath)
        {
            try
            {
                string legacyDir = PictureVaultStore.GetLegacySchematicOriginsDir();
                // Membership is a case-insensitive substring test on the path; paths outside the
                // legacy folder give null.
                if (string.IsNullOrEmpty(legacyDir)
                    || existingPath.IndexOf(legacyDir, StringComparison.OrdinalIgnoreCase) < 0)
                    return null;

                Slide slide = pic.Parent as Slide;
                Presentation pres = slide?.Parent as Presentation;
                if (pres == null || slide == null) return null;

                // The legacy file is ingested from its current location and is not deleted
                // afterwards.
                if (!PictureVaultStore.TryIngestSchematicRaster(
                        pres, slide, pic, existingPath, out var assetId))
                    return null;

                if (!PictureVaultStore.TryResolveBlobPath(assetId, out var blobPath)
                    || !File.Exists(blobPath))
                    return null;

                // The capture tag is left unchanged, so EnsureOrigin's following upgrade check
                // still runs for a migrated origin.
                PictureVaultTags.SetSchematicOriginAssetId(pic, assetId);
                SchematicPictureIo.SetTag(pic, TagOriginPath, blobPath);
                SchematicPictureIo.SetTag(pic, TagOriginId, assetId);
                return blobPath;
            }
            catch { return null; }
        }

        private static string TryGetTag(Shape shape, string name)
        {
            // A missing tag, a COM failure or a non-string value all give null.
            try { return shape.Tags[name] as string; }
            catch { return null; }
        }
    }
}
