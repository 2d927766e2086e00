/*
 * Builds a category's library index by opening a pptx through PowerPoint COM, keeping only
 * candidate shapes from the first slide, and saving the entries. A companion step maps each entry
 * to a cached PNG thumbnail named by category and zero-padded shape index. Build errors are
 * swallowed, the presentation is closed in finally, and whatever entries were gathered are
 * returned.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Newtonsoft.Json;
using PP = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 示意图箭头/连线素材库。
    /// </summary>
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// 通过 COM 打开 pptx，扫描第一张幻灯片的全部形状，收集素材库候选条目并保存索引。
        /// 失败不抛异常，返回已收集到的条目。
        /// </summary>
        private static List<SchematicArrowLibraryEntry> BuildIndexFromCom(Application app, string categoryId, string pptxPath)
        {
            var list = new List<SchematicArrowLibraryEntry>();
            object pres = null;
            try
            {
                dynamic comApp = app;
                // Opens the file read-only and without a window; -1 is msoTrue and 0 is msoFalse.
                pres = comApp.Presentations.Open(pptxPath, -1, 0, 0);
                // 只取第一张幻灯片
                dynamic slide = ((dynamic)pres).Slides[1];
                int shCount = (int)slide.Shapes.Count;
                // COM Shapes are 1-based, so ShapeIndex stores this 1-based position, which the
                // thumbnail file name reuses.
                for (int idx = 1; idx <= shCount; idx++)
                {
                    dynamic sh = slide.Shapes[idx];
                    if (!TryReadShapeMeta(sh, out int shType, out float nw, out float nh)) continue;
                    if (!IsLibraryCandidate(shType, nw, nh)) continue;
                    string customTitle = TryReadAssetTitle(sh);
                    list.Add(new SchematicArrowLibraryEntry
                    {
                        CategoryId = categoryId,
                        ShapeIndex = idx,
                        ShapeType = shType,
                        NativeWidth = nw,
                        NativeHeight = nh,
                        CustomTitle = customTitle,
                        DisplayName = BuildDisplayName(sh, idx, shType, categoryId, customTitle),
                        TagsCsv = TryReadAssetTags(sh),
                        ThreeDAssetId = Schematic3DAssetStateService.ReadAssetId((PP.Shape)sh),
                    });
                }
                // Reached only when the whole scan succeeds; after an exception the partial list
                // is returned unsaved.
                SaveIndex(categoryId, pptxPath, list);
            }
            catch { }
            finally { TryCloseWithoutSave(pres); }
            return list;
        }


        private static void AttachExistingThumbnailPaths(string categoryId, IList<SchematicArrowLibraryEntry> list)
        {
            if (list == null) return;
            string cacheDir = ResolveThumbCacheDir();
            foreach (var e in list)
            {
                // For category "x" and ShapeIndex 7, this gives "x_007.png" in the cache
                // directory.
                string thumb = Path.Combine(cacheDir, categoryId + "_" + e.ShapeIndex.ToString("D3") + ".png");
                // A file of 200 bytes or less counts as missing, leaving ThumbnailPath null.
                e.ThumbnailPath = File.Exists(thumb) && new FileInfo(thumb).Length > 200 ? thumb : null;
            }
        }

    }
}
