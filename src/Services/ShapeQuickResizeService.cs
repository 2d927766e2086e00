/*
 * Scales each selected PowerPoint shape by separate horizontal and vertical factors while keeping
 * its center point fixed. The public method checks the factors and the selection, then passes each
 * shape in the range to the per-shape helper.
 */
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>保持中心缩放<b>系数</b>，不写死厘米。</summary>
    internal static class ShapeQuickResizeService
    {
        /// <summary>对当前 PowerPoint 选区内每一个对象分别、过中心点缩放；只改尺寸与左上角，不动旋转/翻转。</summary>
        public static void ScaleSelectionAboutCenter(PowerPoint.Application app, double scaleX, double scaleY)
        {
            // NaN needs its own checks because every comparison with NaN is false.
            if (scaleX <= 1e-6 || scaleY <= 1e-6 || double.IsNaN(scaleX) || double.IsNaN(scaleY))
            {
                throw new System.InvalidOperationException("缩放系数无效。");
            }
            if (app?.ActiveWindow?.Selection is null)
            {
                throw new System.InvalidOperationException("无选区。");
            }
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 1)
            {
                throw new System.InvalidOperationException("请选中至少一个对象。");
            }
            // ShapeRange indices start at 1, so the loop runs from 1 to Count.
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                ScaleOneAboutCenter(sel.ShapeRange[i], scaleX, scaleY);
            }
        }

        private static void ScaleOneAboutCenter(PowerPoint.Shape sh, double scaleX, double scaleY)
        {
            // Errors from one shape are swallowed, so the remaining shapes still get scaled.
            try
            {
                float w = sh.Width;
                float h = sh.Height;
                // A shape with zero height, such as a horizontal line, is skipped unchanged.
                if (w < 0.05f || h < 0.05f)
                {
                    return;
                }

                // Example: Left 100 and width 50 give cx 125; with scale 2, nw is 100 and the new
                // Left is 75.
                double cx = sh.Left + w / 2.0;
                double cy = sh.Top + h / 2.0;
                float nw = (float)(w * scaleX);
                float nh = (float)(h * scaleY);
                nw = System.Math.Max(0.1f, nw);
                nh = System.Math.Max(0.1f, nh);
                var lockAr = sh.LockAspectRatio;
                // With the aspect lock on, setting Width would also change Height.
                sh.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                try
                {
                    sh.Width = nw;
                    sh.Height = nh;
                }
                finally
                {
                    sh.LockAspectRatio = lockAr;
                }
                // Positioning happens after resizing, from the center saved beforehand.
                sh.Left = (float)(cx - nw / 2.0);
                sh.Top = (float)(cy - nh / 2.0);
            }
            catch
            { }
        }
    }
}
