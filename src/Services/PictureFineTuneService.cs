/*
 * Edits the active PowerPoint selection through COM: it mirrors and rotates shapes, nudges a
 * picture's brightness and contrast, and copies one picture's brightness and contrast to other
 * selected pictures. Single-picture entry points validate the selection with RequireSinglePicture.
 * The multi-shape variants gather shapes with RequireSelectedShapes. Both kinds delegate to the
 * shared shape-level helpers ToggleFlipHorizontalShape, ToggleFlipVerticalShape and
 * RotateShapeDelta. Those helpers use dynamic late binding and wrap COM errors in
 * InvalidOperationException, keeping the original as the inner exception. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    /// <summary>
    /// 位图精调（PowerPoint 对象模型）：旋转、翻转、亮度与对比度。
    /// 旋转使用 <c>Shape.Rotation</c>（度）；翻转使用 <c>Shape.Flip</c>（垂直 / 水平）。
    /// 亮度 / 对比度使用 PictureFormat <c>Brightness</c> / <c>Contrast</c>（约定域 <c>-1f</c>～<c>1f</c>，线性叠加）。
    /// </summary>
    internal static class PictureFineTuneService
    {
        /// <summary>
        /// These are the Office MsoTriState values for true (-1) and false (0), and the flip
        /// fallback only ever writes one of these two.
        /// </summary>
        private const int MsoTriStateTrue = -1;
        private const int MsoTriStateFalse = 0;

        /// <summary>
        /// Throws unless the active window holds a shape selection of exactly one shape that
        /// ShapePictureHelper.IsPictureShape accepts, and returns that shape.
        /// </summary>
        private static Shape RequireSinglePicture(Application app)
        {
            if (app?.ActiveWindow?.Selection == null)
                throw new InvalidOperationException("无选区。");
            var sel = app.ActiveWindow.Selection;
            // Because || short-circuits, ShapeRange.Count is only read once the selection is known
            // to be a shape selection.
            if (sel.Type != PpSelectionType.ppSelectionShapes ||
                sel.ShapeRange.Count != 1)
                throw new InvalidOperationException("请仅选中一张图片。");
            // ShapeRange is a 1-based COM collection, so index 1 is the only selected shape.
            var sh = sel.ShapeRange[1];
            if (!ShapePictureHelper.IsPictureShape(sh))
                throw new InvalidOperationException("当前对象不是位图。");
            return sh;
        }

        /// <summary>对当前单选位图横向镜像（切换当前水平翻转状态）。</summary>
        public static void ToggleFlipHorizontal(Application app)
        {
            var sh = RequireSinglePicture(app);
            ToggleFlipHorizontalShape(sh);
        }

        /// <summary>对当前单选位图纵向镜像（切换当前垂直翻转状态）。</summary>
        public static void ToggleFlipVertical(Application app)
        {
            var sh = RequireSinglePicture(app);
            ToggleFlipVerticalShape(sh);
        }

        /// <summary>旋转：顺时针相对当前角度 +90°。</summary>
        public static void Rotate90(Application app)
        {
            var sh = RequireSinglePicture(app);
            RotateShapeDelta(sh, 90f);
        }

        /// <summary>在要点对象上单选时，按给定相对角度旋转（度）。</summary>
        public static void RotateSingleShapeDelta(Application app, float deltaDegrees)
        {
            // Unlike RequireSinglePicture, this does no picture check, so any single selected
            // shape can be rotated.
            if (app?.ActiveWindow?.Selection == null)
                throw new InvalidOperationException("无选区。");
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count != 1)
                throw new InvalidOperationException("请仅选中一个对象。");
            RotateShapeDelta(sel.ShapeRange[1], deltaDegrees);
        }

        // ----------------------------------------------------------------
        // 以下方法操作当前选中的所有形状
        // ----------------------------------------------------------------

        /// <summary>将当前选区中所有形状横向翻转（各自独立切换）。</summary>
        internal static void ToggleFlipHorizontalShapesInSelection(Application app)
        {
            // An exception from one shape is swallowed so the remaining shapes still toggle, and
            // the caller is not told which shapes failed; only an empty or non-shape selection
            // throws.
            foreach (var sh in RequireSelectedShapes(app))
            {
                try { ToggleFlipHorizontalShape(sh); }
                catch { }
            }
        }

        /// <summary>将当前选区中所有形状纵向翻转（各自独立切换）。</summary>
        internal static void ToggleFlipVerticalShapesInSelection(Application app)
        {
            foreach (var sh in RequireSelectedShapes(app))
            {
                try { ToggleFlipVerticalShape(sh); }
                catch { }
            }
        }

        /// <summary>将当前选区中所有形状同步旋转相同角度（delta 相对当前角度）。</summary>
        internal static void RotateShapesInSelection(Application app, float deltaDegrees)
        {
            foreach (var sh in RequireSelectedShapes(app))
            {
                // Each shape wraps from its own angle, so with a delta of 20 shapes at 30° and
                // 350° end at 50° and 10°.
                try { RotateShapeDelta(sh, deltaDegrees); }
                catch { }
            }
        }

        internal static void ToggleFlipHorizontalShape(Shape sh)
        {
            if (sh == null) throw new InvalidOperationException("无形状。");
            try
            {
                // Dynamic binding resolves Flip and the flip properties at runtime; if Flip fails,
                // the property toggle below is tried instead.
                dynamic d = sh;
                try
                {
                    // msoFlipHorizontal
                    d.Flip(0);
                    // Returning here stops the fallback from toggling a second time, which would
                    // undo the flip just made.
                    return;
                }
                catch
                {
                }
                // 降级：显式读出合法 TriState，避免托管绑定产生非法枚举
                d.HorizontalFlip = ReadTriState(d.HorizontalFlip) == MsoTriStateFalse ? MsoTriStateTrue : MsoTriStateFalse;
            }
            catch (Exception ex)
            {
                // Only a failure of the fallback reaches this point, because a failed Flip call is
                // swallowed first.
                throw new InvalidOperationException("无法翻转：" + ex.Message, ex);
            }
        }

        internal static void ToggleFlipVerticalShape(Shape sh)
        {
            if (sh == null) throw new InvalidOperationException("无形状。");
            try
            {
                dynamic d = sh;
                try
                {
                    // msoFlipVertical
                    d.Flip(1);
                    return;
                }
                catch
                {
                }
                // This mirrors the horizontal fallback: a current state of False becomes True, and
                // any other state becomes False.
                d.VerticalFlip = ReadTriState(d.VerticalFlip) == MsoTriStateFalse ? MsoTriStateTrue : MsoTriStateFalse;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法翻转：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Maps whatever the binding returns onto exactly one of the two constants: null and
        /// unconvertible values give False, a bool maps directly, and any nonzero integer gives
        /// True.
        /// </summary>
        private static int ReadTriState(object value)
        {
            if (value == null) return MsoTriStateFalse;
            // MsoTriState 底层为 Int32；部分托管绑定会返回 Boolean，需单独处理。
            if (value is bool b)
                return b ? MsoTriStateTrue : MsoTriStateFalse;
            try
            {
                int v = Convert.ToInt32(value);
                // Both 1 and -1 count as True here, so the toggle's comparison with False stays
                // correct either way.
                return v == MsoTriStateFalse ? MsoTriStateFalse : MsoTriStateTrue;
            }
            catch
            {
                return MsoTriStateFalse;
            }
        }

        /// <summary>
        /// Adds delta to the current Rotation and wraps the result into [0, 360); for example 300 +
        /// 90 = 390 becomes 30, and 10 − 45 = −35 becomes 325. A null shape fails inside the try
        /// and is rethrown wrapped.
        /// </summary>
        internal static void RotateShapeDelta(Shape sh, float deltaDegrees)
        {
            try
            {
                dynamic d = sh;
                float cur = (float)(d.Rotation);
                float next = cur + deltaDegrees;
                while (next < 0) next += 360;
                while (next >= 360) next -= 360;
                d.Rotation = next;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法旋转：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies every selected shape into a managed list for the callers to loop over, and throws
        /// when the selection has no shapes.
        /// </summary>
        private static List<Shape> RequireSelectedShapes(Application app)
        {
            if (app?.ActiveWindow?.Selection == null)
                throw new InvalidOperationException("无选区。");
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 1)
                throw new InvalidOperationException("请选中至少一个对象。");
            var list = new List<Shape>();
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
                list.Add(sel.ShapeRange[i]);
            return list;
        }

        /// <summary>
        /// 亮度：与 <see cref="PictureFormat.Brightness"/> 一致，约定域 [-1,1]（即使原图为 0～1 也在 COM 内叠加 + 夹紧）。
        /// <c>delta</c> 建议 ±0.01（±1%）。
        /// </summary>
        public static void AdjustBrightness(Application app, float delta)
        {
            var sh = RequireSinglePicture(app);
            try
            {
                dynamic pic = sh.PictureFormat;
                // The sum is clamped so that repeated nudges stop at the bound, for example 0.995
                // + 0.01 is written as 1.
                float c = (float)pic.Brightness;
                pic.Brightness = Clamp(c + delta, -1f, 1f);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法调整亮度：" + ex.Message, ex);
            }
        }

        /// <summary>对比度：约定域 [-1,1]；<c>delta</c> 建议 ±0.01（±1%）。</summary>
        public static void AdjustContrast(Application app, float delta)
        {
            var sh = RequireSinglePicture(app);
            try
            {
                dynamic pic = sh.PictureFormat;
                // Uses the same read, add and clamp steps as brightness, applied to Contrast.
                float c = (float)pic.Contrast;
                pic.Contrast = Clamp(c + delta, -1f, 1f);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法调整对比度：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 将参考图（第一张选中）的亮度/对比度原样赋给其余各选中位图 <see cref="PictureFormat.Brightness"/> / <see cref="PictureFormat.Contrast"/>。
        /// </summary>
        /// <returns>成功写入的 <b>其他图</b> 张数（不包括作为参考的第一张）。</returns>
        public static int CopyBrightnessContrastFromFirstSelectedPicture(Application app)
        {
            // Element 0 of the helper's list is taken as the reference picture, and every later
            // element is a target.
            var list = ShapePictureHelper.CollectSelectedTargetPictures(app);
            if (list == null || list.Count < 2)
                throw new InvalidOperationException("请至少选中两张可排版位图；第一张将作为亮度/对比度的参考。");

            // The reference values are read outside any try, so a failure here propagates
            // unwrapped.
            dynamic src = list[0].PictureFormat;
            float b = (float)src.Brightness;
            float c = (float)src.Contrast;
            int n = 0;
            for (int i = 1; i < list.Count; i++)
            {
                try
                {
                    dynamic d = list[i].PictureFormat;
                    // Both values are clamped to [-1, 1]. If the brightness write succeeds but the
                    // contrast write throws, the picture keeps the new brightness but is not
                    // counted.
                    d.Brightness = Clamp(b, -1f, 1f);
                    d.Contrast = Clamp(c, -1f, 1f);
                    n++;
                }
                catch
                {
                    // 单张失败则跳过
                }
            }

            // Throwing when no write succeeded means a returned count is always at least 1.
            if (n == 0)
                throw new InvalidOperationException("未能将参考图的亮度/对比度应用到其他选中图。");

            return n;
        }

        /// <summary>
        /// Returns lo below the range, hi above it, and v otherwise; NaN passes through unchanged
        /// because both comparisons are false.
        /// </summary>
        private static float Clamp(float v, float lo, float hi) =>
            v < lo ? lo : v > hi ? hi : v;
    }
}
