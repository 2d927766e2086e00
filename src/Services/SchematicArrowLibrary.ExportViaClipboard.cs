/*
 * Exports a shape as an image by copying it through the clipboard into a temporary presentation,
 * enlarging the pasted copy and exporting that copy to path. Each of the two passes creates its
 * own temporary presentation and closes it in finally, so a rejected paste or an exception simply
 * moves on to the next pass.
 */
using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingImage = System.Drawing.Image;
using DrawingInterpolationMode = System.Drawing.Drawing2D.InterpolationMode;
using FontAlignment = Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment;
using SysAppendix = System.Windows.FontStyles;
using EVNERIA;
using EVNERIA.Services;
using System.Runtime.CompilerServices;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// 클립보드 경유 복사·붙여넣기(Shape.Copy). 임시 프레젠테이션에 붙여넣은 뒤 긴 변을 boostLongSidePt 쪽으로 확대(1~12배)해 내보냄.
        /// 붙여넣은 도형이 원본 크기와 맞지 않거나 파일이 200바이트 이하이면 한 번 더 시도.
        /// </summary>
        private static bool TryExportShapeViaClipboard(object shape, string path, float boostLongSidePt, float srcW, float srcH)
        {
            const int attempts = 2;
            for (int pass = 0; pass < attempts; pass++)
            {
                object pastePres = null;
                try
                {
                    dynamic app = ((dynamic)shape).Application;
                    if (app == null)
                        return false;
                    pastePres = app.Presentations.Add(0);
                    dynamic slide = ((dynamic)pastePres).Slides.Add(1, PpLayoutBlank);
                    ((dynamic)shape).Copy();

                    // Only the retry waits briefly before pasting; the first pass pastes at once.
                    if (pass > 0)
                        Thread.Sleep(40);

                    dynamic destRange = slide.Shapes.Paste();
                    // An empty paste skips to the next pass, and finally still closes this pass's
                    // presentation.
                    if (destRange == null || destRange.Count < 1)
                        continue;
                    dynamic f = destRange[1];
                    float w = (float)f.Width, hgt = (float)f.Height;
                    if (!ClipboardPasteMatchesSource(shape, f, srcW, srcH, w, hgt))
                        continue;
                    float longSrc = Math.Max(w, hgt);
                    // Example: with a 100x50 paste and boostLongSidePt 600, scale is 6, giving
                    // 600x300; a request of 2000 clamps to 12, and a long side of 1pt or less
                    // keeps scale 1.
                    float scale = longSrc > 1f ? boostLongSidePt / longSrc : 1f;
                    if (scale < 1f) scale = 1f;
                    if (scale > 12f) scale = 12f;
                    if (scale > 1.01f)
                    {
                        try
                        {
                            // Unlocking lets width and height be set one after the other; both use
                            // the same factor, so the proportions stay the same.
                            f.LockAspectRatio = 0;
                            f.Width = w * scale;
                            f.Height = hgt * scale;
                        }
                        catch { }
                    }
                    try
                    {
                        f.Left = 36f;
                        f.Top = 36f;
                    }
                    catch { }
                    f.Export(path, 2);
                    var fi = new FileInfo(path);
                    // A file of 200 bytes or less counts as failed and leads to another pass, or
                    // to false after the last one.
                    if (File.Exists(path) && fi.Length > 200L)
                        return true;
                }
                catch { }
                finally
                {
                    TryCloseWithoutSave(pastePres);
                }
            }
            return false;
        }
    }
}
