/*
 * Recolors a PowerPoint shape's fill through late-bound COM calls, handing each OLE RGB value to
 * TryShiftOleRgb and writing back the color it produces. Gradient fills are handled stop by stop
 * and solid fills through the foreground color. Any exception in the outer block makes the method
 * report false instead of throwing.
 */
using System;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    public static partial class SchematicAssetHueRecolorService
    {
        /// <summary>
        /// 将形状填充 (纯色前景色, 或渐变的每个停止点) 的颜色按 phaseDeg 度平移色相,
        /// 并保留原有透明度。填充不可见、或既非纯色也非渐变时返回 false。
        /// </summary>
        private static bool ShiftFill(dynamic shape, float phaseDeg)
        {
            // Catches failures from dynamic member access, such as a shape that has no Fill, so
            // they become a false result.
            try
            {
                dynamic fill = shape.Fill;
                // Visible is an Office tri-state value rather than a bool (msoTrue is -1), so any
                // nonzero value counts as visible.
                if (Convert.ToInt32(fill.Visible) == 0) return false;

                int ft = (int)fill.Type;

                if (ft == (int)Microsoft.Office.Core.MsoFillType.msoFillGradient)
                {
                    dynamic stops = fill.GradientStops;
                    int n = (int)stops.Count;
                    bool any = false;
                    // GradientStops is a 1-based COM collection, so the loop runs from 1 to Count
                    // inclusive.
                    for (int i = 1; i <= n; i++)
                    {
                        dynamic stop = stops[i];
                        int from = (int)stop.Color.RGB;
                        // The transparency is captured before the color is changed and reapplied
                        // afterwards; if it cannot be read, 0 (opaque) is written back.
                        float trans = 0f;
                        try
                        {
                            trans = (float)stop.Transparency;
                        }
                        catch { }
                        int to;
                        if (TryShiftOleRgb(from, phaseDeg, out to))
                        {
                            try
                            {
                                // Detaches the color from the theme so that the explicit RGB
                                // written next is the one kept.
                                stop.Color.ObjectThemeColor = (int)Microsoft.Office.Core.MsoThemeColorIndex.msoNotThemeColor;
                            }
                            catch { }
                            stop.Color.RGB = to;
                            try
                            {
                                stop.Transparency = trans;
                            }
                            catch { }
                            any = true;
                        }
                    }
                    // True if at least one stop was recolored; if the shift fails for every stop,
                    // the result is false.
                    return any;
                }

                if (ft == (int)Microsoft.Office.Core.MsoFillType.msoFillSolid)
                {
                    int fc = (int)fill.ForeColor.RGB;
                    float trans = 0f;
                    try
                    {
                        trans = (float)fill.Transparency;
                    }
                    catch { }
                    int nc;
                    // A failed shift leaves the fill untouched.
                    if (!TryShiftOleRgb(fc, phaseDeg, out nc)) return false;
                    try
                    {
                        fill.ForeColor.ObjectThemeColor = (int)Microsoft.Office.Core.MsoThemeColorIndex.msoNotThemeColor;
                    }
                    catch { }
                    fill.ForeColor.RGB = nc;
                    try
                    {
                        fill.Transparency = trans;
                    }
                    catch { }
                    return true;
                }
            }
            catch { }
            // Reached for pattern, texture, picture and other fill types, and after any caught
            // exception.
            return false;
        }
    }
}
