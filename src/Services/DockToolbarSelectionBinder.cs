/*
 * Reads and writes the position, rotation, picture brightness, fill opacity and line weight of the
 * current PowerPoint selection, converting PowerPoint's values to and from 0..100 toolbar scales.
 * Geometry, fill and line calls go through TryGetSingleSelectedShape and act only when exactly one
 * shape is selected, while the brightness calls scan the whole shape selection for pictures. Try*
 * methods return false when there is no suitable selection or a COM call throws. Every call reads
 * the selection afresh, so no state is kept between calls.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>嵌入 PPT 工具条：用当前单选类型驱动的绑定。</summary>
    internal static class DockToolbarSelectionBinder
    {
        /// <summary>
        /// COM true value, written to Visible so the fill or line is switched on before its other
        /// properties are set.
        /// </summary>
        private const int ComMsoTrue = -1;

        /// <summary>
        /// The null-conditional chain treats a missing window or selection as no match; ShapeRange
        /// is 1-based, hence sr[1] for the only item.
        /// </summary>
        internal static bool TryGetSingleSelectedShape(Application app, out Shape sh)
        {
            sh = null;
            if (app?.ActiveWindow?.Selection?.Type != PpSelectionType.ppSelectionShapes)
                return false;
            ShapeRange sr = app.ActiveWindow.Selection.ShapeRange;
            if (sr.Count != 1)
                return false;
            sh = sr[1];
            return true;
        }

        internal static bool TryReadPrimaryGeometry(Application app, out double left, out double top, out float rotation)
        {
            left = top = 0;
            rotation = 0;
            if (!TryGetSingleSelectedShape(app, out Shape sh))
                return false;
            try
            {
                left = sh.Left;
                top = sh.Top;
                // Left and top are assigned before Rotation is read, so on a caught failure they
                // may already hold real values even though false is returned.
                rotation = (float)((dynamic)sh).Rotation;
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryApplyPrimaryGeometry(Application app, double left, double top, float rotation)
        {
            if (!TryGetSingleSelectedShape(app, out Shape sh))
                return false;
            try
            {
                // The move is written before the rotation, so if setting Rotation throws the shape
                // has already moved although false is returned.
                sh.Left = (float)left;
                sh.Top = (float)top;
                // Wraps the angle into [0, 360), e.g. -90 becomes 270 and 450 becomes 90.
                rotation = ClampRot(rotation);
                ((dynamic)sh).Rotation = rotation;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>图片亮度：PPT <see cref="PictureFormat.Brightness"/> 约 0…1；UI 0～100，50＝PPT 0.5。</summary>
        internal static bool TryReadPictureBrightnessUi(Application app, out int uiPercent)
        {
            // Stays 50, the UI value for PPT 0.5, when no picture is read.
            uiPercent = 50;
            if (app?.ActiveWindow?.Selection?.Type != PpSelectionType.ppSelectionShapes)
                return false;
            ShapeRange sr = app.ActiveWindow.Selection.ShapeRange;
            // Only the first picture in the selection is read; a COM error on it returns false
            // instead of trying the next picture.
            for (int i = 1; i <= sr.Count; i++)
            {
                Shape sh = sr[i];
                if (!ShapePictureHelper.IsPictureShape(sh))
                    continue;
                try
                {
                    dynamic pic = sh.PictureFormat;
                    float pptBri = (float)pic.Brightness;
                    uiPercent = (int)Math.Round(PowerPointBrightnessToUi(pptBri));
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        internal static void ApplyPictureBrightnessUiToSelection(Application app, int uiPercent)
        {
            if (app?.ActiveWindow?.Selection?.Type != PpSelectionType.ppSelectionShapes)
                return;
            // Converted once and written to every picture in the selection; a failure on one shape
            // is swallowed so the others still update.
            float pptBri = UiPercentToBrightness(ClampInt(uiPercent, 0, 100));
            ShapeRange sr = app.ActiveWindow.Selection.ShapeRange;
            for (int i = 1; i <= sr.Count; i++)
            {
                Shape sh = sr[i];
                if (!ShapePictureHelper.IsPictureShape(sh))
                    continue;
                try
                {
                    dynamic pic = sh.PictureFormat;
                    pic.Brightness = pptBri;
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        /// <summary>填充不透明度 0～100（1－Transparency）。</summary>
        internal static bool TryReadFillOpaquePercent(Application app, out int opaquePercent)
        {
            opaquePercent = 100;
            if (!TryGetSingleSelectedShape(app, out Shape sh))
                return false;
            try
            {
                dynamic fill = sh.Fill;
                // A hidden fill (Visible 0) counts as success and keeps the default of 100 %
                // opaque.
                if ((int)fill.Visible == 0)
                    return true;
                double tr = (double)fill.Transparency;
                // Example: Transparency 0.25 gives round(0.75 × 100) = 75.
                opaquePercent = (int)Math.Round((1.0 - tr) * 100.0);
                opaquePercent = ClampInt(opaquePercent, 0, 100);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryApplyFillOpaquePercent(Application app, int opaquePercent)
        {
            if (!TryGetSingleSelectedShape(app, out Shape sh))
                return false;
            opaquePercent = ClampInt(opaquePercent, 0, 100);
            try
            {
                dynamic fill = sh.Fill;
                fill.Visible = ComMsoTrue;
                // Example: 75 % opaque gives (100 − 75) / 100 = 0.25 transparency.
                fill.Transparency = (float)((100 - opaquePercent) / 100.0);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryReadLineWeightPt(Application app, out decimal weightPt)
        {
            weightPt = 0;
            if (!TryGetSingleSelectedShape(app, out Shape sh))
                return false;
            try
            {
                dynamic line = sh.Line;
                // A hidden line counts as success with weight 0.
                if ((int)line.Visible == 0)
                    return true;
                float w = (float)line.Weight;
                // Rounds to two decimals, e.g. 1.234 pt becomes 1.23.
                weightPt = (decimal)Math.Round((double)(w * 100f)) / 100m;
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryApplyLineWeightPt(Application app, decimal weightPt)
        {
            if (!TryGetSingleSelectedShape(app, out Shape sh))
                return false;
            // Clamped to 0..24 pt; the line is still made visible when the weight is 0.
            decimal w = Math.Max(0m, Math.Min(24m, weightPt));
            try
            {
                dynamic line = sh.Line;
                line.Visible = ComMsoTrue;
                line.Weight = (float)w;
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static float UiPercentToBrightness(float uiPct)
        {
            // Rounds and clamps to 0..100 first, then divides by 100, so UI 50 gives the neutral
            // 0.5 and UI 0 gives 0.
            float f = ClampInt((int)Math.Round(uiPct), 0, 100) / 100f;
            if (f < 0f) return 0f;
            if (f > 1f) return 1f;
            return f;
        }

        /// <summary>
        /// Maps the editor brightness range 0..1 onto the 0..100 scale, so 0 gives 0, 0.5 gives 50
        /// and 1 gives 100; the result is clamped because the read value is not checked.
        /// </summary>
        private static float PowerPointBrightnessToUi(float pptBri)
        {
            double u = pptBri * 100f;
            return (float)Math.Max(0, Math.Min(100, Math.Round(u)));
        }

        private static float ClampRot(float rot)
        {
            // Adds or subtracts 360 until the angle is in range, e.g. 725 → 365 → 5.
            while (rot < 0)
                rot += 360;
            while (rot >= 360)
                rot -= 360;
            return rot;
        }

        private static int ClampInt(int v, int lo, int hi)
        {
            // Bounds are inclusive: values below lo return lo, values above hi return hi.
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }
    }
}
