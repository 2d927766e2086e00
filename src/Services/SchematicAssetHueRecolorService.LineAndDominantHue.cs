/*
 * Shifts a shape's outline colour by a hue offset, and finds an asset's dominant hue as a weighted
 * circular mean of the hue votes collected from the shape tree under a root shape.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 스키매틱 에셋(여러 도형·invK 그룹)을 한 몸으로 보고, 주된 색상(H)을 기준으로 색상을 회전해 맞춤.
    /// </summary>
    public static partial class SchematicAssetHueRecolorService
    {
        private static bool ShiftLine(object shape, float hueDeltaDeg)
        {
            try
            {
                dynamic line = ((dynamic)shape).Line;
                int visible = (int)line.Visible;
                // A hidden outline (Visible 0) is left untouched and counts as not shifted; any
                // exception also returns false.
                if (visible == 0) return false;
                if (!TryShiftOleRgb((int)line.ForeColor.RGB, hueDeltaDeg, out int bgr24)) return false;
                // msoNotThemeColor
                try { line.ForeColor.ObjectThemeColor = 0; } catch { }
                line.ForeColor.RGB = bgr24;
                return true;
            }
            catch { return false; }
        }

        private static bool TryFindDominantHue(
            Microsoft.Office.Interop.PowerPoint.Shape root, out float hueDeg)
        {
            hueDeg = 0;
            double sx = 0, sy = 0, sw = 0;
            CollectHueVotes(root, ref sx, ref sy, ref sw);
            // Zero total weight means nothing voted, so no dominant hue is reported.
            if (sw < 1e-6) return false;
            hueDeg = (float)(Math.Atan2(sx / sw, sy / sw) * 180.0 / Math.PI);
            // Atan2 gives -180..180 degrees, so -90 becomes 270, keeping the result in 0..360.
            if (hueDeg < 0) hueDeg += 360f;
            return true;
        }
    }
}
