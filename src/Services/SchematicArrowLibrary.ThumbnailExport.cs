/*
 * Reads PowerPoint shape properties through late-bound dynamic calls, filters shapes that qualify
 * for the arrow library, checks whether cached thumbnail files are usable, and exports thumbnails.
 * TryExportThumbnail tries the isolated route first (a duplicate, then the clipboard) and upscales
 * the result, falling back to the shape's own Export. Exceptions are swallowed throughout, so
 * failures show up as false or a missing file rather than a throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using SystemPath = System.Windows.Shapes.Path;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// The outputs are zeroed before the try, so any property read that throws returns false
        /// with type, width and height all 0.
        /// </summary>
        private static bool TryReadShapeMeta(dynamic sh, out int type, out float w, out float h)
        {
            type = 0;
            w = 0;
            h = 0;
            try
            {
                type = (int)sh.Type;
                w = (float)sh.Width;
                h = (float)sh.Height;
                return true;
            }
            catch
            {
                return false;
            }
        }
        private static bool IsLibraryCandidate(int type, float w, float h)
        {
            // 自选图形(1) 任意多边形(5) 组合(6) 图片(13)
            if (type != 1 && type != 5 && type != 6 && type != 13)
                return false;
            // Both sides must be at least 8 points, so a 100 by 6 line is rejected.
            return w >= 8f && h >= 8f;
        }

        private static bool ThumbnailsReady(IReadOnlyList<SchematicArrowLibraryEntry> list)
        {
            // A null or empty list counts as ready, so there is nothing to regenerate.
            if (list == null || list.Count == 0)
                return true;
            for (int i = 0; i < list.Count; i++)
            {
                string p = list[i].ThumbnailPath;
                if (string.IsNullOrEmpty(p) || !File.Exists(p))
                    return false;
                var fi = new FileInfo(p);
                // A file under 200 bytes is treated as unusable, which makes the whole list not
                // ready.
                if (fi.Length < 200)
                    return false;
            }

            return true;
        }
        private static void TryExportThumbnail(dynamic shape, string path)
        {
            try
            {
                // An existing file over 800 bytes is kept as is, while smaller ones are exported
                // again.
                if (File.Exists(path) && new FileInfo(path).Length > 800)
                    return;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                float lw = (float)shape.Width;
                float lh = (float)shape.Height;
                if (lw < 0.5f || lh < 0.5f) return;
                // The direct export below runs if the isolated export fails or the upscale returns
                // false.
                if (TryExportShapeIsolated(shape, path, 280f) && UpscaleThumbnailFileIfNeeded(path, ThumbTargetLongSide))
                    return;

                try
                {
                    // The upscale result is ignored here, and any exception is discarded.
                    shape.Export(path, 2);
                    UpscaleThumbnailFileIfNeeded(path, ThumbTargetLongSide);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 先复制形状副本导出，失败时再经剪贴板导出（长边按 boostLongSidePt 放大）。
        /// </summary>
        private static bool TryExportShapeIsolated(dynamic shape, string path, float boostLongSidePt)
        {
            float lw;
            float lh;
            try
            {
                lw = (float)shape.Width;
                lh = (float)shape.Height;
            }
            catch
            {
                return false;
            }
            if (lw < 0.5f || lh < 0.5f)
                return false;

            // The clipboard route runs only when the duplicate route returns false.
            if ((bool)TryExportShapeByDuplicate(shape, path, lw, lh))
                return true;

            if ((bool)TryExportShapeViaClipboard(shape, path, boostLongSidePt, lw, lh))
                return true;
            return false;
        }
    }
}
