/*
 * Moves one shape from the first slide of one category's template presentation to the first slide
 * of another's, using a clipboard copy and paste. The shape's title and 3D asset state are carried
 * over, the original is deleted, and both files are saved. It returns false for bad arguments,
 * unresolved paths, an empty paste or any exception. Both presentations are closed in every case.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// 将已经通过右键菜单库管理器定位的素材，从旧分类剪切并粘贴到新分类，
        /// 然后保存两个分类模板。
        /// </summary>
        public static bool MoveAssetToCategory(
            Microsoft.Office.Interop.PowerPoint.Application app,
            string fromCategoryId,
            int shapeIndex,
            string toCategoryId)
        {
            // shapeIndex is 1-based, as PowerPoint's Shapes collection is. Moving to the same
            // category, compared case-insensitively, is rejected.
            if (app == null ||
                shapeIndex < 1 ||
                string.IsNullOrEmpty(fromCategoryId) ||
                string.IsNullOrEmpty(toCategoryId) ||
                string.Equals(fromCategoryId, toCategoryId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            EnsureUserLibrary(app);

            string fromPath = ResolveCategoryPath(fromCategoryId);
            string toPath = ResolveCategoryPath(toCategoryId);
            if (string.IsNullOrEmpty(fromPath) || string.IsNullOrEmpty(toPath)) return false;

            dynamic fromPres = null;
            dynamic toPres = null;
            try
            {
                dynamic pptApp = app;
                // The three zeros are msoFalse for ReadOnly, Untitled and WithWindow, so the file
                // opens writable with no visible window.
                fromPres = pptApp.Presentations.Open(fromPath, 0, 0, 0);
                toPres = pptApp.Presentations.Open(toPath, 0, 0, 0);

                dynamic sourceShape = fromPres.Slides[1].Shapes[shapeIndex];
                // The title is read before copying so it can be written onto the pasted shape.
                dynamic displayName = TryReadAssetTitle(sourceShape);
                sourceShape.Copy();

                dynamic pastedRange = toPres.Slides[1].Shapes.Paste();
                if (pastedRange != null && (int)pastedRange.Count >= 1)
                {
                    dynamic pasted = pastedRange[1];
                    ForceShapeColorsToAbsoluteRgb(pasted);
                    Schematic3DAssetStateService.CaptureForLibrary(toCategoryId, (Shape)sourceShape, (Shape)pasted);
                    if (!string.IsNullOrWhiteSpace(displayName))
                    {
                        TryWriteAssetTitle(pasted, displayName);
                    }
                }
                else
                {
                    return false;
                }

                // The asset id is read before Delete, because the source shape cannot be queried
                // afterwards.
                string movedAssetId = Schematic3DAssetStateService.ReadAssetId((Shape)sourceShape);
                sourceShape.Delete();

                // The target is saved first. If the source save throws, the asset stays in both
                // files and false is returned.
                toPres.Save();
                fromPres.Save();

                Schematic3DAssetStateService.RemoveIfUnreferenced(fromCategoryId, movedAssetId, (Slide)fromPres.Slides[1]);
                InvalidateCache(fromCategoryId);
                InvalidateCache(toCategoryId);
                return true;
            }
            catch
            {
                // Steps already done are not rolled back.
                return false;
            }
            finally
            {
                TryClose(fromPres);
                TryClose(toPres);
            }
        }
    }
}
