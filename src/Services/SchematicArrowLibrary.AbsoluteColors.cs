/*
 * Copies absolute RGB fill colors from one PowerPoint shape to another through late-bound calls,
 * walking group children in pairs and handling only solid and gradient fills. Other fill types are
 * left untouched, and failures are swallowed, so a copy may end partway.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Management;
using Microsoft.Office.Interop.PowerPoint;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Core;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PowerPointPresentation = Microsoft.Office.Interop.PowerPoint.Presentation;
using PowerPointSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        // Shape fill colors can fall back to Automatic/theme colors on a copied shape.
        // Re-apply the absolute (non-theme) fill colors of the source shape, recursing
        // into groups so group children keep their colors.
        private static void ReassertAbsoluteColors(dynamic src, dynamic dst)
        {
            // Any COM or binder exception is caught here, so a failure leaves dst partly updated
            // instead of throwing to the caller.
            try
            {
                if ((int)src.Type == (int)MsoShapeType.msoGroup)
                {
                    // Children are paired by 1-based index; with 5 source and 4 destination items,
                    // only the first 4 pairs are visited.
                    int n = Math.Min((int)src.GroupItems.Count, (int)dst.GroupItems.Count);
                    for (int ci = 1; ci <= n; ci++)
                        ReassertAbsoluteColors(src.GroupItems[ci], dst.GroupItems[ci]);
                    // A group's own Fill is never read; only its children are recolored.
                    return;
                }

                try
                {
                    dynamic srcFill = src.Fill, dstFill = dst.Fill;
                    int ft = (int)srcFill.Type;
                    if (ft == 3) // msoFillGradient — copy each gradient stop
                    {
                        var srcStops = srcFill.GradientStops;
                        var dstStops = dstFill.GradientStops;
                        // Stops are paired by index up to the smaller count; extra stops on either
                        // side keep their colors.
                        int nStops = Math.Min((int)srcStops.Count, (int)dstStops.Count);
                        for (int i = 1; i <= nStops; i++)
                        {
                            int gc = (int)srcStops[i].Color.RGB;
                            // Clearing the theme link is attempted before each RGB write; if it
                            // throws, the RGB write still runs.
                            try { dstStops[i].Color.ObjectThemeColor = 0; } catch { }
                            dstStops[i].Color.RGB = gc;
                            try { dstStops[i].Transparency = srcStops[i].Transparency; } catch { }
                        }
                        try { dstFill.GradientAngle = srcFill.GradientAngle; } catch { }
                    }
                    else if (ft == 1) // msoFillSolid
                    {
                        // The source RGB is read before dst is touched, so a failed read changes
                        // nothing.
                        int rgb = (int)srcFill.ForeColor.RGB;
                        try { dstFill.ForeColor.ObjectThemeColor = 0; } catch { }
                        dstFill.ForeColor.RGB = rgb;
                        try { dstFill.Transparency = srcFill.Transparency; } catch { }
                    }
                }
                catch { }
            }
            catch { }
        }
    }
}
