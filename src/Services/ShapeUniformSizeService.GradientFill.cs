/*
 * Copies a gradient fill from one Office fill object to another through late-bound dynamic calls,
 * returning true only when the gradient shape, fore color and transparency are all written.
 */
using System;
using System.Windows.Forms;
using MsoTriState = NetOffice.OfficeApi.Enums.MsoTriState;
using EVNERIA.Models;

namespace EVNERIA.Services
{
    internal static partial class ShapeUniformSizeService
    {
        private static bool TryCopyGradientFill(object srcFill, object dstFill)
        {
            try
            {
                dynamic sf = srcFill;
                int gType = (int)sf.Type; // msoFillGradient=3
                if (gType != 3) return false;

                int style = (int)sf.GradientStyle;
                int variant = (int)sf.GradientVariant;
                float degree = (float)sf.GradientDegree;

                int c1 = (int)sf.ForeColor.RGB;
                int c2 = (int)sf.BackColor.RGB;
                float tr = (float)sf.Transparency;

                // If the one-color call throws, a two-color gradient with the same style and
                // variant is applied instead, and the degree is dropped.
                try { dynamic df = dstFill; df.OneColorGradient(style, variant, degree); }
                catch { dynamic df = dstFill; df.TwoColorGradient(style, variant); }

                { dynamic df = dstFill; df.ForeColor.RGB = c1; }
                // A failure setting the back color is ignored and does not fail the copy.
                try { dynamic df = dstFill; df.BackColor.RGB = c2; } catch { }
                { dynamic df = dstFill; df.Transparency = tr; }

                return true;
            }
            catch
            {
                // Any exception yields false, and the destination fill may already be partly
                // changed.
                return false;
            }
        }
    }
}
