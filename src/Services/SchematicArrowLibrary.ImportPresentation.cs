/*
 * Imports qualifying shapes from a PPTX file into a category's library presentation through
 * PowerPoint automation. The source is opened once only to count its slides, and all of them are
 * then inserted after the library's last slide. Each inserted slide is scanned, qualifying shapes
 * are moved onto the library's first slide with their 3D state captured, and the slide is deleted.
 * After saving, the category's cached data and its thumbnail PNGs are cleared so they are rebuilt.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using MagickImage = ImageMagick.MagickImage;
using MagickImageCollection = ImageMagick.MagickImageCollection;
using QuantizeSettings = ImageMagick.QuantizeSettings;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using SharpShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// Returns how many shapes were moved into the library; throws if the app, the file or the
        /// category is invalid.
        /// </summary>
        public static int ImportFromPresentation(PowerPoint.Application app, string sourcePptxPath, string categoryId)
        {
            if (app == null || string.IsNullOrEmpty(sourcePptxPath) || !File.Exists(sourcePptxPath))
            {
                throw new InvalidOperationException("请选择有效的 PPTX 文件。");
            }

            EnsureUserLibrary(app);
            string destDir = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(destDir))
            {
                throw new InvalidOperationException("无效分类。");
            }

            // Keeps the slide range end at least 1 even when the source reports zero slides.
            int startIndexHold = 1;
            object sourcePres = null;
            try
            {
                // Opens read-only (-1) and without a window (0), only to read the slide count; it
                // is closed in the finally block before the library is edited.
                sourcePres = ((dynamic)app).Presentations.Open(sourcePptxPath, -1, 0, 0);
                int n = (int)((dynamic)sourcePres).Slides.Count;
                startIndexHold = Math.Max(1, n);
            }
            finally
            {
                TryClose(sourcePres);
            }

            int imported = 0;
            object mainPres = null;
            try
            {
                mainPres = ((dynamic)app).Presentations.Open(destDir, 0, 0, -1);
                dynamic mainObj = mainPres;
                TryMinimizePresentationWindows(mainObj);
                int slideIndex = (int)mainObj.Slides.Count;
                if (slideIndex < 1)
                {
                    throw new InvalidOperationException("素材库文件损坏（无幻灯片）。");
                }

                // Inserts source slides 1..n after the last library slide; e.g. 3 library slides
                // and 5 source slides become slides 4–8.
                mainObj.Slides.InsertFromFile(sourcePptxPath, slideIndex, 1, startIndexHold);
                int slideCount = (int)mainObj.Slides.Count;
                dynamic anchorSlide = mainObj.Slides[1];
                // Walks the inserted slides from the last one down, so deleting a slide does not
                // shift the numbers still to be visited.
                for (int slideNo = slideCount; slideNo > slideIndex; slideNo--)
                {
                    dynamic s = mainObj.Slides[slideNo];
                    // Shapes are also walked backward because each cut removes one from the
                    // collection.
                    for (int i = (int)s.Shapes.Count; i >= 1; i--)
                    {
                        dynamic shape = s.Shapes[i];
                        int pInner = 0;
                        float w = 0f;
                        float h = 0f;
                        if (!TryReadShapeMeta(shape, out pInner, out w, out h))
                        {
                            continue;
                        }

                        if (!IsLibraryCandidate(pInner, w, h))
                        {
                            continue;
                        }

                        SharpShape copied = null;
                        if (TryCutPasteWithinPresentation(mainObj, shape, anchorSlide, out copied))
                        {
                            Schematic3DAssetStateService.CaptureForLibrary(categoryId, (SharpShape)shape, copied);
                            imported++;
                        }
                    }
                    // Deletion failures are ignored, which can leave that slide in the saved file.
                    try
                    {
                        s.Delete();
                    }
                    catch
                    {
                    }
                }

                mainObj.Save();
            }
            finally
            {
                TryClose(mainPres);
            }

            // Cleared only after the library is saved and closed.
            InvalidateCache(categoryId);
            try
            {
                // Removes this category's thumbnails; any error while listing or deleting them is
                // ignored.
                foreach (string thumbPath in Directory.GetFiles(ResolveThumbCacheDir(), categoryId + "_*.png"))
                {
                    try
                    {
                        File.Delete(thumbPath);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return imported;
        }
    }
}
