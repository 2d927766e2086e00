/*
 * Reads and sets a PowerPoint shape's outline through late binding, returning false instead of
 * throwing on any failure.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginVectorToolsService
    {

        private static bool TryGetLineRgb(Microsoft.Office.Interop.PowerPoint.Shape shape, out int rgb)
        {
            // Assigned before the try so every failure path still leaves 0.
            rgb = 0;
            try
            {
                dynamic line = shape.Line;
                var isVisible = (int)line.Visible;
                // A hidden outline yields false rather than a color.
                if (isVisible != MsoTrue) return false;
                rgb = (int)line.ForeColor.RGB;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TrySetLineWeight(Microsoft.Office.Interop.PowerPoint.Shape shape, float weightPt)
        {
            try
            {
                dynamic line = shape.Line;
                // Forced visible so the new weight shows even if the outline was hidden.
                line.Visible = MsoTrue;
                line.Weight = weightPt;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
