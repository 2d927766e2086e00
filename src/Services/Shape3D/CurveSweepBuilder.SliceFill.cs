/*
 * Gives a PowerPoint shape a solid, fully opaque fill of the given RGB colour, recursing into
 * group members so only leaf shapes are styled. With debugOutline set, it also draws a thick black
 * outline and renames the shape; otherwise it hides the outline. All failures are swallowed.
 */
using NetOffice.OfficeApi.Enums;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 曲线扫掠生成器
    /// </summary>
    internal static partial class CurveSweepBuilder
    {
        private static void ApplySliceFillRecursive(PptShape shape, int fillRgb, bool debugOutline)
        {
            if (shape == null) return;

            try
            {
                // If reading Type throws, the empty catch lets the shape be styled as a single
                // shape.
                if ((int)((dynamic)shape).Type == (int)MsoShapeType.msoGroup)
                {
                    foreach (PptShape child in shape.GroupItems)
                    {
                        ApplySliceFillRecursive(child, fillRgb, debugOutline);
                    }
                    // Returning here keeps the group itself from being styled.
                    return;
                }
            }
            catch
            {
            }

            // A failure here stops the remaining steps, which can leave the shape partly styled.
            try
            {
                dynamic slice = shape;
                slice.Fill.Visible = (int)MsoTriState.msoTrue;
                // Solid() is guarded on its own, so a failure there still lets the colour and
                // transparency be set.
                try
                {
                    slice.Fill.Solid();
                }
                catch
                {
                }
                slice.Fill.ForeColor.RGB = fillRgb;
                slice.Fill.Transparency = 0f;

                if (debugOutline)
                {
                    slice.Line.Visible = (int)MsoTriState.msoTrue;
                    slice.Line.Weight = 2.75f;
                    slice.Line.ForeColor.RGB = 0;

                    try { slice.Name = "EVNERIA-SweepSlice"; } catch { }
                }
                else
                {
                    slice.Line.Visible = (int)MsoTriState.msoFalse;
                }
            }
            catch
            {
            }
        }
    }
}
