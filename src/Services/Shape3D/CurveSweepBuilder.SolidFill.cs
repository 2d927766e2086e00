/*
 * Forces an opaque solid fill of the given RGB colour onto a PowerPoint shape, recursing into
 * groups so each member shape is formatted. Late-bound dynamic calls are used, and any exception
 * is swallowed.
 */
using System;
using System.Windows.Media.Media3D;
using PPT = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 扫掠/挤出建模器 (Sweep & Extrude)
    /// </summary>
    internal static partial class CurveSweepBuilder
    {
        private static void TryApplyExplicitSolidFill(
            PPT::Shape shape,
            int fillRgb,
            bool debugOutline,
            string debugName)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                // Type 6 is msoGroup; each child is formatted and the group itself is skipped. If
                // reading the type throws, the shape is formatted as a single shape instead.
                if ((int)((dynamic)shape).Type == 6)
                {
                    foreach (PPT::Shape childShape in shape.GroupItems)
                    {
                        TryApplyExplicitSolidFill(childShape, fillRgb, debugOutline, debugName);
                    }

                    return;
                }
            }
            catch
            {
                // ignore and continue with single-shape formatting attempt
            }

            try
            {
                dynamic shapeProxy = shape;
                // -1 is msoTrue; making the fill visible and solid comes before the colour and
                // zero transparency.
                shapeProxy.Fill.Visible = -1;
                shapeProxy.Fill.Solid();
                shapeProxy.Fill.ForeColor.RGB = fillRgb;
                shapeProxy.Fill.Transparency = 0f;

                // Debug mode draws a black 3-point outline and renames the shape if a name is
                // given.
                if (debugOutline)
                {
                    shapeProxy.Line.Visible = -1;
                    shapeProxy.Line.Weight = 3f;
                    shapeProxy.Line.ForeColor.RGB = 0;
                    if (!string.IsNullOrEmpty(debugName))
                    {
                        shapeProxy.Name = debugName;
                    }
                }
                else
                {
                    // 0 is msoFalse, which hides the outline.
                    shapeProxy.Line.Visible = 0;
                }
            }
            catch
            {
            }
        }
    }
}
