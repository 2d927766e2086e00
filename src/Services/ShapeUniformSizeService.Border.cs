/*
 * Copies a template shape's outline onto a target shape through late-bound COM calls, returning
 * false instead of throwing on failure.
 */
using System.Windows.Forms;
using PptInterop = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ShapeUniformSizeService
    {
        private static bool TryCopyBorder(PptInterop.Shape template, PptInterop.Shape target)
        {
            try
            {
                dynamic source = template;
                dynamic dest = target;
                int visible = (int)source.Line.Visible;
                dest.Line.Visible = visible;
                // -1 is Office's msoTrue, so line details are copied only when the outline is
                // visible.
                if (visible == -1)
                {
                    dest.Line.ForeColor.RGB = source.Line.ForeColor.RGB;
                    dest.Line.Weight = source.Line.Weight;
                    dest.Line.DashStyle = source.Line.DashStyle;
                    dest.Line.Transparency = source.Line.Transparency;
                    // A failed Style copy is ignored, keeping the earlier properties and still
                    // returning true.
                    try { dest.Line.Style = source.Line.Style; } catch { }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
