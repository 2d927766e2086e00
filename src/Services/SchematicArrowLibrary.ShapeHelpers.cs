/*
 * Helpers for the arrow library that work on PowerPoint shapes and COM objects through late-bound
 * dynamic calls. Each one swallows every exception, so a missing property or a failed call leaves
 * the shape or file unchanged without stopping the caller. The angle helpers fold degrees into one
 * range and pick which dimension of a shape lies along the arrow's forward direction.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>设置箭头的柔化边缘半径（不小于 0.5）。</summary>
        private static void EnsureSoftEdge(Shape arrow, float radius)
        {
            // A zero or negative radius is raised to 0.5, so a small soft edge is still applied.
            try { dynamic d = arrow; d.SoftEdge.Radius = Math.Max(0.5f, radius); } catch { }
        }

        private static float ForwardAxisLength(float w, float h, float localForwardDeg)
        {
            const float halfHorizontalToVerticalTolerance = 45f;
            float normalized = Math.Abs(NormalizeDeg(localForwardDeg));
            // Forward counts as horizontal only when the folded angle lies strictly between 45 and
            // 135. For example, 200 folds to -160, whose absolute value is 160, so the width is
            // returned.
            bool isHorizontalForward = Math.Abs(normalized - 90f) < halfHorizontalToVerticalTolerance;
            return isHorizontalForward ? h : w;
        }

        private static float NormalizeDeg(float deg)
        {
            // C# keeps the dividend's sign here, and the two checks then move the value into
            // (-180, 180]. For example, -190 becomes 170.
            deg %= 360f;
            if (deg > 180f) deg -= 360f;
            if (deg <= -180f) deg += 360f;
            return deg;
        }

        private static void TryCloseWithoutSave(object libObj)
        {
            // Saved is set to -1 (true) in its own try, so Close still runs if that assignment
            // fails.
            try { if (libObj == null) return; dynamic p = libObj; try { p.Saved = -1; } catch { } p.Close(); }
            catch { } 
        }

        private static void TryDeleteFile(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }

        private static void TryClose(object libObj)
        {
            try { if (libObj != null) { dynamic p = libObj; p.Close(); } }
            catch { }
        }

        /// <summary>以指定颜色重新着色箭头；fancyBevel 为 true 时再加柔和投影（见 <see cref="TryApplySoftShadow"/>）。</summary>
        private static void ApplyFill(Shape arrow, int colorOleRgb, bool fancyBevel)
        {
            try
            {
                TryRecolorTree(arrow, colorOleRgb);
                if (fancyBevel) TryApplySoftShadow(arrow);
            }
            catch { }
        }

        /// <summary>开启柔和投影，使箭头在白底上有立体感（与 ApplyFill fancyBevel=true 一起使用）。</summary>
        private static void TryApplySoftShadow(Shape arrow)
        {
            try
            {
                dynamic sh = arrow.Shadow;
                sh.Visible = -1;
                sh.Transparency = 0.55f;
                sh.Blur = 5.0f;
                sh.OffsetX = 1.2f;
                sh.OffsetY = 1.8f;
            }
            catch { }
        }
    }
}
