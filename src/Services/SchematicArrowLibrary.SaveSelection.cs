/*
 * Copies the shapes selected in PowerPoint into a category's library presentation. Each shape goes
 * through the clipboard onto that file's first slide. The pasted copy has its colours forced to
 * absolute RGB, its 3D state captured against the original, and an optional title written. The
 * file is then saved and closed, the category cache is invalidated, and the number of pasted
 * shapes is returned.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Font = System.Drawing.Font;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// The returned count can be below the selection size, because a shape that fails to copy
        /// or paste is skipped silently.
        /// </summary>
        public static int SaveSelectionToLibrary(Microsoft.Office.Interop.PowerPoint.Application app, string categoryId, string title = null)
        {
            if (app == null)
                throw new System.InvalidOperationException("PowerPoint 未就绪。");
            var shapes = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (shapes == null || shapes.Count == 0)
                throw new System.InvalidOperationException("请先在幻灯片中选中要保存到素材库的对象。");
            EnsureUserLibrary(app);
            var catPath = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(catPath))
                throw new System.InvalidOperationException("无效分类。");
            dynamic tempPres = null;
            int added = 0;
            try
            {
                // Opens the category file writable and without a window (all three MsoTriState
                // flags are false).
                tempPres = ((dynamic)app).Presentations.Open(catPath, 0, 0, 0);
                var slide = tempPres.Slides[1];
                foreach (var shape in shapes)
                {
                    if (shape == null) continue;
                    try
                    {
                        shape.Copy();
                        var pastedShape = slide.Shapes.Paste();
                        if (pastedShape != null && pastedShape.Count >= 1)
                        {
                            var pasted = pastedShape[1];
                            ForceShapeColorsToAbsoluteRgb(pasted);
                            Schematic3DAssetStateService.CaptureForLibrary(
                                categoryId,
                                shape,
                                (Microsoft.Office.Interop.PowerPoint.Shape)pasted);
                            if (!string.IsNullOrWhiteSpace(title))
                            {
                                // Numbering uses the success count, so with title "Arrow" and
                                // three shapes the names are "Arrow 1", "Arrow 2" and "Arrow 3",
                                // even if an earlier shape failed.
                                string tt = shapes.Count == 1 ? title.Trim() : title.Trim() + " " + (added + 1);
                                TryWriteAssetTitle(pasted, tt);
                                try { pasted.Name = SanitizeShapeName(tt); } catch { }
                            }
                            added++;
                        }
                    }
                    catch
                    {
                    }
                }
                tempPres.Save();
            }
            finally
            {
                // Runs even when Open or Save throws; in that case the cache is not invalidated.
                TryClose((object)tempPres);
            }
            InvalidateCache(categoryId);
            return added;
        }
    }
}
