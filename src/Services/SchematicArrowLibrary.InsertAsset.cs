/*
 * Copies one shape from a category's asset presentation onto a target slide. The asset file is
 * opened, the shape at the given index on its first slide is copied and pasted, and the pasted
 * shape then gets source state restored, its soft edge reapplied, aspect ratio locked and insert
 * layout applied before the use is recorded as recent. Any exception yields null, and an opened
 * asset presentation is closed whether or not the insert succeeds.
 */
using System;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        public static Microsoft.Office.Interop.PowerPoint.Shape TryInsertAsAsset(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Microsoft.Office.Interop.PowerPoint.Slide targetSlide,
            int shapeIndex,
            string categoryId,
            SchematicAssetInsertOptions options)
        {
            // PowerPoint collections are 1-based, so a shape index below 1 is rejected.
            if (app == null || targetSlide == null || shapeIndex < 1)
                return null;
            options = options ?? SchematicAssetInsertOptions.Default;
            options.Normalize();

            EnsureUserLibrary(app);
            string pptxPath = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(pptxPath)) return null;

            object assetPres = null;
            try
            {
                assetPres = ((dynamic)app).Presentations.Open(pptxPath, 0, 0, 0);
                dynamic src = ((dynamic)assetPres).Slides[1].Shapes[shapeIndex];
                float originalWidth = (float)src.Width;
                float originalHeight = (float)src.Height;
                float originalSoftEdge = 0f;
                // Without a readable soft edge the radius stays 0, so the reapply step below is
                // skipped.
                try { originalSoftEdge = (float)src.SoftEdge.Radius; } catch { }

                src.Copy();

                dynamic pastedObj = ((dynamic)targetSlide).Shapes.Paste();

                if (pastedObj == null || (int)pastedObj.Count < 1) return null;
                var pasted = (Microsoft.Office.Interop.PowerPoint.Shape)pastedObj[1];
                string cat = categoryId;
                Schematic3DAssetStateService.TryRestore(cat, (Microsoft.Office.Interop.PowerPoint.Shape)src, pasted);

                // Paste 후 soft edge가 초기화될 수 있으므로 명시적으로 보강 적용.
                if (originalSoftEdge > 0.1f)
                    EnsureSoftEdge(pasted, originalSoftEdge);

                // -1 is msoTrue, so later resizing keeps the shape's proportions.
                try { ((dynamic)pasted).LockAspectRatio = -1; } catch { }
                pasted = ApplyInsertLayout(app, pasted, targetSlide, originalWidth, originalHeight, options, 0);
                SchematicAssetUsageStore.RecordRecent(categoryId, shapeIndex);

                return pasted;
            }
            catch { return null; }
            finally
            {
                TryCloseWithoutSave(assetPres);
            }
        }

    }
}
