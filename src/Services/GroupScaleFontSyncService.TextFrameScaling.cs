/*
 * Scales a shape's text font size by a ratio through late-bound PowerPoint calls, reading the text
 * range from either TextFrame2 or TextFrame and clamping the result to 4–400 points; it returns
 * true only when a new size was written, and false when nothing applies or any step throws.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Linq;
using PpShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        private static bool TryScaleTextFontViaTextFrame(PpShape shp, float ratio, bool useTextFrame2)
        {
            try
            {
                dynamic s = shp;
                // Shapes without a text frame are skipped before any text frame property is
                // touched.
                if ((int)s.HasTextFrame != MsoTrue) return false;
                dynamic tf2;

                if (useTextFrame2)
                {
                    try
                    {
                        tf2 = s.TextFrame2;
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    tf2 = s.TextFrame;
                }

                if (tf2 == null) return false;
                if ((int)tf2.HasText != MsoTrue) return false;

                dynamic tr = tf2.TextRange;
                float oldSize = (float)tr.Font.Size;

                // Sizes at or below 0.5 points are not scaled.
                if (oldSize <= 0.5f) return false;

                float newSize = oldSize * ratio;
                if (float.IsNaN(newSize) || float.IsInfinity(newSize)) return false;

                // PowerPoint 字号常见上限 400 磅；超出则钳制到范围内
                const float maxPt = 400f;
                // For example, 12 pt at ratio 0.25 gives 3, which is raised to 4.
                float clamped = Math.Max(4f, Math.Min(maxPt, newSize));
                // A change under 0.001 points counts as no change.
                if (Math.Abs(clamped - oldSize) < 0.001f) return false;

                // Left and Top are saved before the resize and written back after it, so the shape
                // keeps its prior position.
                float l = (float)s.Left;
                float t = (float)s.Top;
                tr.Font.Size = clamped;
                s.Left = l;
                s.Top = t;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
