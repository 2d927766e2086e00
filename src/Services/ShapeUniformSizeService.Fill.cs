/*
 * Copies one shape's fill onto another through late-bound COM calls: visibility first, then a
 * solid, gradient or solid fallback fill, returning false if any call throws.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ShapeUniformSizeService
    {
        private static bool TryCopyFill(Shape template, Shape target)
        {
            try
            {
                dynamic templateShape = template;
                dynamic targetShape = target;
                // Visible is cast to int to compare with -1 (msoTrue); any other value has already
                // been copied and ends the copy as a success.
                int num = (int)templateShape.Fill.Visible;
                targetShape.Fill.Visible = num;
                if (num != -1)
                {
                    return true;
                }
                if ((int)((dynamic)template).Fill.Type == 1)
                {
                    ((dynamic)target).Fill.Solid();
                    ((dynamic)target).Fill.ForeColor.RGB = ((dynamic)template).Fill.ForeColor.RGB;
                    ((dynamic)target).Fill.Transparency = ((dynamic)template).Fill.Transparency;
                    return true;
                }
                // When TryCopyGradientFill returns false, the target falls back to a solid fill in
                // the template's fore color and transparency.
                if (TryCopyGradientFill(((dynamic)template).Fill, ((dynamic)target).Fill))
                {
                    return true;
                }
                ((dynamic)target).Fill.Solid();
                ((dynamic)target).Fill.ForeColor.RGB = ((dynamic)template).Fill.ForeColor.RGB;
                ((dynamic)target).Fill.Transparency = ((dynamic)template).Fill.Transparency;
                return true;
            }
            catch
            {
                // Steps already applied to the target before an exception stay in place.
                return false;
            }
        }
    }
}
