/*
 * Places one shape from a category's library presentation onto a caller-supplied slide so that it
 * spans the segment between two points. It opens the library file and reads the source shape's
 * size, rotation and forward direction, taken from stored metadata or detected from the shape. It
 * then copies the shape across, scales it to the inset segment length, centres it and rotates it
 * to the segment's angle. Soft edge, recolouring and shadow are applied afterwards, and any
 * failure yields null.
 */
using System;
using System.Windows;

namespace EVNERIA.Services
{
    /// <summary>
    /// 无语义目录资产：按连线起止点缩放、旋转后放入当前页（与现有箭头工具样式一致）。
    /// </summary>
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// targetSlide 由调用方取得，本方法不要求激活目标页。
        /// </summary>
        public static Microsoft.Office.Interop.PowerPoint.Shape TryPasteOriented(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Microsoft.Office.Interop.PowerPoint.Slide targetSlide,
            int shapeIndex,
            float x1, float y1, float x2, float y2,
            float thicknessPt,
            int colorOleRgb,
            bool fancyBevel,
            bool recolor = false,
            string categoryId = "arrow")
        {
            // shapeIndex is 1-based, matching PowerPoint collection indexing.
            if (app == null || targetSlide == null || shapeIndex < 1) return null;
            EnsureUserLibrary(app);

            string path = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(path)) return null;

            float vx = x2 - x1;
            float vy = y2 - y1;
            float seg = (float)Math.Sqrt(vx * vx + vy * vy);
            // Segments shorter than 12 pt are rejected before any library file is opened.
            if (seg < 12f) return null;

            // Each end is pulled inward by 8% of the length, capped at 10 pt; seg 50 gives inset 4
            // and L 42, while seg 200 gives inset 10 and L 180.
            float inset = Math.Min(10f, seg * 0.08f);
            float ux = vx / seg;
            float uy = vy / seg;
            float sx = x1 + ux * inset;
            float sy = y1 + uy * inset;
            float ex = x2 - ux * inset;
            float ey = y2 - uy * inset;
            float L = (float)Math.Sqrt((ex - sx) * (ex - sx) + (ey - sy) * (ey - sy));
            if (L < 10f) return null;

            float cx = (sx + ex) * 0.5f;
            float cy = (sy + ey) * 0.5f;
            // Slide y grows downward, so a positive angle turns clockwise on the slide.
            float pathAngle = (float)(Math.Atan2(ey - sy, ex - sx) * 180.0 / Math.PI);

            object libraryPresentation = null;
            string tempPath = null;
            try
            {
                libraryPresentation = ((dynamic)app).Presentations.Open(path, 0, 0, 0);
                dynamic shape = ((dynamic)libraryPresentation).Slides[1].Shapes[shapeIndex];

                // Clamped to 1 so the later division and scaling never use a zero size.
                float sw = Math.Max(1f, (float)shape.Width);
                float sh = Math.Max(1f, (float)shape.Height);
                float nativeFwd = 0f;
                // If the rotation cannot be read, it is treated as 0.
                try { nativeFwd = (float)shape.Rotation; } catch { }

                float assetForward;
                SchematicConnectMeta meta = SchematicAssetConnectMetaService.Get(categoryId, shapeIndex);
                // Stored connect metadata for this category and index takes precedence; otherwise
                // the detected direction is snapped to a cardinal angle.
                if (!meta.IsDefault)
                {
                    assetForward = meta.ForwardDegrees;
                    tempPath = "meta";
                }
                else
                {
                    assetForward = DetectNativeForwardDegrees(shape, sw, sh, out tempPath);
                    assetForward = SnapCardinalDeg(assetForward);
                }

                float nativeSoft = 0f;
                try { nativeSoft = (float)shape.SoftEdge.Radius; } catch { }

                // The shape moves between presentations through the clipboard, and only the first
                // pasted shape is used.
                shape.Copy();
                dynamic pastedRange = ((dynamic)targetSlide).Shapes.Paste();
                if (pastedRange == null || pastedRange.Count < 1) return null;
                var pasted = (Microsoft.Office.Interop.PowerPoint.Shape)pastedRange[1];

                Schematic3DAssetStateService.TryRestore(categoryId, (Microsoft.Office.Interop.PowerPoint.Shape)shape, pasted);

                // Clearing the aspect lock lets width and height be set independently below.
                try { ((dynamic)pasted).LockAspectRatio = 0; } catch { }

                float rotationDeg = SnapCardinalDeg(assetForward - nativeFwd);
                // When the net rotation is within 45° of ±90, the asset's forward axis runs along
                // its height, so height is matched to L; e.g. rotationDeg 90, sh 40 and L 120 give
                // scale 3.
                float chosenScale = Math.Abs(Math.Abs(rotationDeg) - 90f) < 45f ? sh : sw;
                float scale = L / Math.Max(1f, chosenScale);
                var newW = sw * scale;
                var newH = sh * scale;

                // Rotation is zeroed before sizing so Left and Top describe the unrotated box;
                // rotating about its centre afterwards keeps it at (cx, cy).
                pasted.Rotation = 0f;
                pasted.Width = newW;
                pasted.Height = newH;

                // Subtracting the asset's own turn brings its forward direction onto the path
                // angle.
                float finalRot = NormalizeDeg(pathAngle - rotationDeg);
                float newLeft = cx - newW * 0.5f;
                float newTop = cy - newH * 0.5f;
                pasted.Left = newLeft;
                pasted.Top = newTop;
                pasted.Rotation = finalRot;

                if (nativeSoft > 0.1f)
                {
                    // The soft-edge factor follows the scale but is clamped to 0.35–2.5, and the
                    // radius is capped at 12% of the smaller side.
                    float scaleHint = Math.Min(Math.Max(scale, 0.35f), 2.5f);
                    float softPt = nativeSoft * scaleHint;
                    EnsureSoftEdge(pasted, Math.Min(softPt, Math.Min(newW, newH) * 0.12f));
                }

                if (recolor)
                {
                    // ApplyHueFamily may return a replacement shape; a null result keeps the
                    // current one.
                    pasted = ApplyHueFamily(app, pasted, colorOleRgb) ?? pasted;
                    if (fancyBevel) TryApplySoftShadow(pasted);
                }
                else if (fancyBevel)
                {
                    TryApplySoftShadow(pasted);
                }

                return pasted;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on every exit from the try, including the null return after an empty paste.
                TryCloseWithoutSave(libraryPresentation);
                TryDeleteFile(tempPath);
            }
        }
    }
}
