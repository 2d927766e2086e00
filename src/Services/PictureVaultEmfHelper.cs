/*
 * Links PowerPoint vector picture imports to the picture vault. After an EMF or WMF import, it
 * picks a binding mode and registers the asset on the resulting shapes. It can also export a
 * pasted metafile shape to a temporary EMF and ingest that file. Other helpers find or delete
 * top-level slide shapes tagged with an asset id, merge their bounds, and derive a restore layout
 * whose height follows the source aspect ratio. The class holds no state of its own; shapes and
 * PictureVaultStore carry it, and COM failures become false results or skipped shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>PowerPoint 矢量（EMF/WMF）导入收口后的金库登记与已粘贴矢量的捕获。</summary>
    internal static class PictureVaultEmfHelper
    {
        /// <summary>
        /// This is the group value of Office's MsoShapeType enumeration, compared as an int in
        /// IsGroupShape.
        /// </summary>
        private const int MsoGroupType = 6;

        /// <summary>
        /// Decides by extension only, ignoring case, so "a.EMF" and "b.wmf" pass without the file
        /// being opened; null or blank paths give false.
        /// </summary>
        public static bool IsVectorMetafilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Path.GetExtension returns an empty string for a name with no extension, so such a
            // path falls through to false.
            var ext = Path.GetExtension(path);
            return ext.Equals(".emf", StringComparison.OrdinalIgnoreCase)
                   || ext.Equals(".wmf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>EMF/WMF 导入底层收口后登记金库来源（一个选中对象一次登记）。</summary>
        public static void ApplyTagsAfterEmfImport(
            Presentation presentation,
            Slide slide,
            IReadOnlyList<Shape> resultShapes,
            string assetId,
            EmfImportCombineMode combineMode,
            PictureImportOptions importOptions,
            float leftPt,
            float topPt,
            float widthPt,
            float heightPt)
        {
            // Any missing input ends the method silently, so callers get no signal that nothing
            // was bound.
            if (presentation == null || slide == null || resultShapes == null || resultShapes.Count == 0
                || string.IsNullOrWhiteSpace(assetId))
            {
                return;
            }

            // The mode decides how many shapes are bound: "separate_parts" binds every result
            // shape, while "metafile" and "separate_group" bind only the first. For example, three
            // broken-apart parts get three bindings, but a single group gets one.
            var mode = ResolveEmfImportMode(combineMode, resultShapes, importOptions);
            var bindTargets = mode == "separate_parts"
                ? (IReadOnlyList<Shape>)resultShapes
                : new List<Shape> { resultShapes[0] };

            // Stores the resolved mode, the raw combine mode name and the original import
            // rectangle as the origin layout.
            PictureVaultStore.BindAssetToShapes(
                presentation,
                slide,
                bindTargets,
                assetId,
                mode,
                combineMode.ToString(),
                PictureVaultOriginLayout.From(leftPt, topPt, widthPt, heightPt));
        }

        /// <summary>
        /// Passing a zero raster size means only a metafile blob can change the height.
        /// </summary>
        public static PictureVaultOriginLayout ResolveRestoreLayout(Shape target, string blobPath)
        {
            return ResolveRestoreLayout(target, blobPath, 0, 0);
        }

        /// <summary>
        /// Keeps the target's position and width and recomputes the height from the source's
        /// proportions. With a null target it starts from 0,0 and a 100 by 100 pt box.
        /// </summary>
        public static PictureVaultOriginLayout ResolveRestoreLayout(Shape target, string blobPath, int rasterSrcW, int rasterSrcH)
        {
            const float defaultWidth = 100f;
            var left = target != null ? target.Left : 0f;
            var top = target != null ? target.Top : 0f;
            var width = target != null ? target.Width : defaultWidth;
            var height = target != null ? target.Height : defaultWidth;

            // The metafile aspect is taken first and read as width over height, so a 200 pt wide
            // target with aspect 2.0 becomes 100 pt high. Aspects at or below 0.01 are rejected
            // because they would inflate the height.
            if (!string.IsNullOrWhiteSpace(blobPath)
                && IsVectorMetafilePath(blobPath)
                && PictureImportService.TryGetEmfLayoutSizePublic(blobPath, out var aspect)
                && aspect > 0.01)
            {
                height = (float)(width / aspect);
            }
            else if (rasterSrcW > 0 && rasterSrcH > 0)
            {
                // The raster fallback scales by source height over width: a 1600 by 900 source on
                // a 320 pt wide target gives 180 pt. If neither branch applies, the target's own
                // height stays.
                height = (float)(width * ((double)rasterSrcH / rasterSrcW));
            }

            return PictureVaultOriginLayout.From(left, top, width, height);
        }

        /// <summary>将已粘贴的 Metafile 形状导出为 EMF 并入库（若可用）。</summary>
        public static bool TryIngestPastedMetafileCapture(Presentation presentation, Shape pastedMetafile, out string assetId)
        {
            // Cleared first so the early false returns leave the out value null.
            assetId = null;
            if (presentation == null || pastedMetafile == null)
            {
                return false;
            }

            // A GUID-based name in the temp folder keeps concurrent captures from colliding.
            var tempPath = Path.Combine(Path.GetTempPath(), "evneria-vault-emf-" + Guid.NewGuid().ToString("N") + ".emf");
            try
            {
                ((dynamic)pastedMetafile).Export(tempPath, PpShapeFormat.ppShapeFormatEMF);
                // Covers an Export call that returns without writing a file.
                if (!File.Exists(tempPath))
                {
                    return false;
                }

                // Ingests under origin kind "paste_emf". The finally block then deletes the temp
                // file, so the vault must keep its own copy by the time this returns.
                return PictureVaultStore.TryIngestFileToVault(
                    presentation,
                    tempPath,
                    "paste_emf",
                    null,
                    out assetId);
            }
            catch
            {
                return false;
            }
            finally
            {
                TryDeleteFile(tempPath);
            }
        }

        /// <summary>仅收集当前页顶层、与 AssetId 绑定的形状（不含 EMF 折叠组的子形状）。</summary>
        public static List<Shape> CollectTopLevelShapesWithAssetId(Slide slide, string assetId)
        {
            // Always returns a list, empty for a null slide or blank id.
            var result = new List<Shape>();
            if (slide == null || string.IsNullOrWhiteSpace(assetId))
            {
                return result;
            }

            // The Shapes collection is 1-based. Only the slide's direct shapes are visited;
            // children inside groups are not walked.
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var shape = slide.Shapes[i];
                var shapeAsset = PictureVaultTags.TryGetAssetId(shape);
                // Asset ids match ignoring case, as the meta store's lookups do.
                if (string.Equals(shapeAsset, assetId, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(shape);
                }
            }

            return result;
        }

        /// <summary>
        /// Collects every match first and deletes afterwards, so removing shapes cannot shift slide
        /// indices during the scan.
        /// </summary>
        public static void DeleteTopLevelShapesWithAssetId(Slide slide, string assetId)
        {
            var shapes = CollectTopLevelShapesWithAssetId(slide, assetId);
            for (var i = 0; i < shapes.Count; i++)
            {
                try
                {
                    // A shape that fails to delete is skipped and the rest are still attempted.
                    shapes[i].Delete();
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>合并多个顶层形状的轴对齐包围盒；无法读取 Left/Top/Width/Height 的形状跳过。</summary>
        public static bool TryGetShapesBoundsPt(
            IReadOnlyList<Shape> shapes,
            out float left,
            out float top,
            out float width,
            out float height)
        {
            // Outputs are zeroed so they are defined on the early false returns.
            left = 0f;
            top = 0f;
            width = 0f;
            height = 0f;
            if (shapes == null || shapes.Count == 0)
            {
                return false;
            }

            // The sentinels start inverted so the first readable shape's edges replace them.
            double minL = double.MaxValue;
            double minT = double.MaxValue;
            double maxR = double.MinValue;
            double maxB = double.MinValue;
            var found = false;
            for (var i = 0; i < shapes.Count; i++)
            {
                var shp = shapes[i];
                if (shp == null)
                {
                    continue;
                }

                try
                {
                    found = true;
                    minL = Math.Min(minL, shp.Left);
                    minT = Math.Min(minT, shp.Top);
                    maxR = Math.Max(maxR, shp.Left + shp.Width);
                    maxB = Math.Max(maxB, shp.Top + shp.Height);
                }
                catch
                {
                    // 无效形状跳过，不参与合并
                }
            }

            // Returns false when no shape was read or the union has no positive extent.
            if (!found || maxR <= minL || maxB <= minT)
            {
                return false;
            }

            // Example: shapes at (10,20,30,40) and (50,10,20,20) give right edges 40 and 70 and
            // bottoms 60 and 30, merging to left 10, top 10, width 60, height 50.
            left = (float)minL;
            top = (float)minT;
            width = (float)(maxR - minL);
            height = (float)(maxB - minT);

            // Boxes of half a point or less still fill the outputs but report false, the same
            // threshold as PictureVaultOriginLayout.IsValid.
            return width > 0.5f && height > 0.5f;
        }

        /// <summary>
        /// The checks run in order. Group combine mode gives "metafile" outright. A lone result
        /// that is a group, or a lone result with EmfGroupForScaleAfterBreakApart set, gives
        /// "separate_group". Anything else gives "separate_parts".
        /// </summary>
        private static string ResolveEmfImportMode(
            EmfImportCombineMode combineMode,
            IReadOnlyList<Shape> resultShapes,
            PictureImportOptions importOptions)
        {
            if (combineMode == EmfImportCombineMode.Group)
            {
                return "metafile";
            }

            if (resultShapes.Count == 1 && IsGroupShape(resultShapes[0]))
            {
                return "separate_group";
            }

            if (importOptions != null
                && importOptions.EmfGroupForScaleAfterBreakApart
                && resultShapes.Count == 1)
            {
                return "separate_group";
            }

            return "separate_parts";
        }

        private static bool IsGroupShape(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                // Type is read late-bound; a shape whose Type cannot be read counts as not a
                // group.
                return (int)((dynamic)shape).Type == MsoGroupType;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Best-effort cleanup: a locked or vanished file is left without raising.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
