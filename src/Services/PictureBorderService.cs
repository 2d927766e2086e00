/*
 * Sets, clears and reads the outline of picture shapes in the current PowerPoint selection through
 * late-bound Line calls. Each setter passes a small lambda to ApplyToSelectedPictures. That method
 * walks the selected shape range, skips shapes that ShapePictureHelper does not treat as pictures,
 * runs the lambda on each remaining one, and throws a localized InvalidOperationException when
 * nothing could be changed. The readers share TryReadFirstLine, which returns the line color,
 * weight and dash style of the first picture whose Line can be read, falling back to 0, 1.5 pt and
 * solid.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using PP = Microsoft.Office.Interop.PowerPoint;
using MsShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    /// <summary>
    /// 选中图片：设置边框（精确 Line API，打开 LineVisible，前景用 OLE 颜色）
    /// </summary>
    internal static class PictureBorderService
    {
        /// <summary>
        /// Office tri-state values, where -1 means true and 0 means false.
        /// </summary>
        private const int MsoTriStateTrue = -1;
        private const int MsoTriStateFalse = 0;
        private const int MsoLineSolid = 1;
        /// <summary>
        /// Selection type value compared with sel.Type after a cast, so only a shape selection
        /// passes.
        /// </summary>
        private const int PpSelectionShapes = 2;

        internal static void ClearBorder(PP.Application app)
        {
            ApplyToSelectedPictures(app, sh =>
            {
                dynamic ln = sh.Line;
                ln.Visible = MsoTriStateFalse;
            });
        }

        internal static void ApplySolidBorder(PP.Application app, float weightPt, int oleRgb)
        {
            // Weights below 0.25 pt are raised to 0.25 pt (for example 0 becomes 0.25), so the
            // border cannot vanish through a zero width.
            if (weightPt < 0.25f) weightPt = 0.25f;
            ApplyToSelectedPictures(app, sh =>
            {
                dynamic ln = sh.Line;
                // The line is made visible first, so the border appears even if it was hidden
                // before.
                ln.Visible = MsoTriStateTrue;
                ln.DashStyle = MsoLineSolid;
                ln.ForeColor.RGB = oleRgb;
                ln.Weight = weightPt;
                // Transparency is reset to opaque; if that write fails, the failure is ignored and
                // the picture still counts as changed.
                try { ln.Transparency = 0f; } catch { }
            });
        }

        /// <summary>仅修改当前线宽（磅），不改颜色。</summary>
        internal static void ApplyWeight(PP.Application app, float weightPt)
        {
            if (weightPt < 0.25f) weightPt = 0.25f;
            ApplyToSelectedPictures(app, sh =>
            {
                dynamic ln = sh.Line;
                ln.Visible = MsoTriStateTrue;
                ln.Weight = weightPt;
                try { ln.Transparency = 0f; } catch { }
            });
        }

        /// <summary>仅修改线型（MSO_LINE_DASH_STYLE 的整数值，如 1 实线、4 虚线 …）。</summary>
        internal static void ApplyDashStyle(PP.Application app, int msoLineDashStyle)
        {
            // Values below 1 fall back to 1, the solid style.
            if (msoLineDashStyle < 1) msoLineDashStyle = 1;
            ApplyToSelectedPictures(app, sh =>
            {
                dynamic ln = sh.Line;
                ln.Visible = MsoTriStateTrue;
                ln.DashStyle = msoLineDashStyle;
                // If the current weight is under 0.25 pt or cannot be read, it becomes 0.75 pt so
                // the dash pattern shows; a failing write is swallowed.
                try { if ((float)ln.Weight < 0.25f) ln.Weight = 0.75f; } catch { try { ln.Weight = 0.75f; } catch { } }
                try { ln.Transparency = 0f; } catch { }
            });
        }

        internal static void ApplyColor(PP.Application app, int oleRgb)
        {
            ApplyToSelectedPictures(app, sh =>
            {
                dynamic ln = sh.Line;
                ln.Visible = MsoTriStateTrue;
                ln.ForeColor.RGB = oleRgb;
                // Same weight guard as in ApplyDashStyle, so a new color is not drawn on a
                // near-zero line.
                try { if ((float)ln.Weight < 0.25f) ln.Weight = 0.75f; } catch { try { ln.Weight = 0.75f; } catch { } }
                try { ln.Transparency = 0f; } catch { }
            });
        }

        /// <summary>读第一张选中的图片的边框颜色（OLE）；无可读则返回 false。</summary>
        internal static bool TryReadFirstBorderColor(PP.Application app, out int oleRgb)
        {
            oleRgb = 0;
            // TryReadFirstLine assigns all its out values itself, so the zero set just above is
            // overwritten.
            return TryReadFirstLine(app, out oleRgb, out _, out _);
        }

        /// <summary>仅读取第一张可用的图片边框粗细（磅）；读失败时 out = 默认 1.5。</summary>
        internal static bool TryReadFirstBorderWeight(PP.Application app, out float weightPt)
        {
            weightPt = 1.5f;
            return TryReadFirstLine(app, out _, out weightPt, out _);
        }

        /// <summary>仅读取第一张可用的图片边框线型（MSO 整数）；读失败时 out = 1 实线。</summary>
        internal static bool TryReadFirstBorderDash(PP.Application app, out int msoDashStyle)
        {
            msoDashStyle = 1;
            return TryReadFirstLine(app, out _, out _, out msoDashStyle);
        }

        /// <summary>
        /// The out values get their defaults before any check, so a false result still leaves 0,
        /// 1.5 and 1.
        /// </summary>
        private static bool TryReadFirstLine(PP.Application app, out int oleRgb, out float weightPt, out int msoDash)
        {
            oleRgb = 0;
            weightPt = 1.5f;
            msoDash = 1;
            if (app?.ActiveWindow?.Selection == null) return false;
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != (PpSelectionType)PpSelectionShapes || sel.ShapeRange.Count < 1) return false;

            // ShapeRange is 1-based, hence the loop runs from 1 to Count.
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                PP.Shape sh = sel.ShapeRange[i];
                if (!ShapePictureHelper.IsPictureShape(sh)) continue;
                // A picture whose line throws on read is skipped, and the next picture is tried.
                try
                {
                    dynamic ln = sh.Line;
                    oleRgb = (int)ln.ForeColor.RGB;
                    // The weight read back is kept at least 0.25 pt, so a stored 0 reads as 0.25.
                    weightPt = Math.Max(0.25f, (float)ln.Weight);
                    msoDash = (int)ln.DashStyle;
                    if (msoDash < 1) { msoDash = 1; }
                    return true;
                }
                catch { }
            }

            return false;
        }

        private static void ApplyToSelectedPictures(PP.Application app, Action<MsShape> action)
        {
            // Unlike the readers, which return false, the setters throw so the caller can show the
            // message.
            if (app?.ActiveWindow?.Selection == null || action == null)
                throw new InvalidOperationException(UiLanguageStore.UiText("无选区。", "No selection."));
            PP.Selection sel = app.ActiveWindow.Selection;
            if (sel.Type != (PpSelectionType)PpSelectionShapes || sel.ShapeRange.Count < 1)
                throw new InvalidOperationException(UiLanguageStore.UiText("请先选中图片。", "Select a picture first."));

            int n = 0;
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                PP.Shape sh = sel.ShapeRange[i];
                if (!ShapePictureHelper.IsPictureShape(sh)) continue;
                try
                {
                    // An exception from the action is swallowed, and that picture is not counted
                    // in n.
                    action(sh);
                    n++;
                }
                catch { }
            }

            // The method throws only when no picture succeeded; a partial success returns quietly.
            if (n == 0)
                throw new InvalidOperationException(UiLanguageStore.UiText("当前选区没有可设置边框的图片。", "No picture in the selection can take a border."));
        }
    }
}
