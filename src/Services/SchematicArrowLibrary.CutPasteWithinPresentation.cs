/*
 * Puts a copy of a shape onto a destination slide, duplicating it in place when source and
 * destination share a slide index and otherwise going through the clipboard with a retried paste.
 * Either way, the first resulting shape goes through ForceShapeColorsToAbsoluteRgb and is returned
 * through the out parameter.
 */
using System;
using System.IO.Compression;
using System.Threading;
using System.Windows;
using PPLib = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        private static bool TryCutPasteWithinPresentation(
            dynamic pres,
            dynamic shape,
            dynamic destSlide,
            out PPLib.Shape pastedShape)
        {
            pastedShape = null;
            try
            {
                // Any failure in the duplicate route is swallowed, so the clipboard route still
                // runs.
                if ((int)shape.Parent.SlideIndex == (int)destSlide.SlideIndex)
                {
                    dynamic dup = shape.Duplicate();
                    if (dup != null && (int)dup.Count >= 1)
                    {
                        ForceShapeColorsToAbsoluteRgb(dup[1]);
                        pastedShape = (PPLib.Shape)dup[1];
                        return true;
                    }
                }
            }
            catch { }

            Exception clipErr = null;
            try
            {
                shape.Copy();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("导入失败：无法复制形状到剪贴板。请关闭占用剪贴板的程序（远程桌面剪贴板、截图工具等）后重试。", ex);
            }

            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    // The delay grows by 20 ms per attempt: none at first, then 20, 40 … 180 ms,
                    // about 0.9 s over all ten tries.
                    if (attempt > 0)
                        Thread.Sleep(20 * attempt);
                    System.Windows.Forms.Application.DoEvents();
                    TryActivatePresentationWindow(pres);

                    dynamic ss = destSlide.Shapes.Paste();
                    if (ss != null && (int)ss.Count >= 1)
                    {
                        ForceShapeColorsToAbsoluteRgb(ss[1]);
                        pastedShape = (PPLib.Shape)ss[1];
                        return true;
                    }
                }
                catch (Exception ex) { clipErr = ex; System.Windows.Forms.Application.DoEvents(); }
            }

            // This throws only if some paste threw; if every paste just returned no shapes, the
            // caller gets false.
            if (clipErr != null)
                throw new InvalidOperationException("导入粘贴失败（剪贴板不可用）。请关闭其他占用剪贴板的程序，确保 PowerPoint 窗口可见后重试。", clipErr);
            return false;
        }
    }
}
