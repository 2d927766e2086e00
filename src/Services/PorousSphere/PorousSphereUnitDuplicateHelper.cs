/*
 * Produces a copy of a template shape on a slide by trying three routes in order and returning the
 * first shape obtained. The routes are a late-bound Duplicate call with its own helper fallback, a
 * slide-root duplicate helper, and a clipboard copy-and-paste loop. Before any attempt the slide
 * is activated for editing and the template is made visible. Exceptions inside each route are
 * swallowed, so a total failure surfaces as null rather than as an exception.
 */
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.PorousSphere
{
    /// <summary>Duplicate unit shapes on a slide, falling back to copy and paste.</summary>
    internal static class PorousSphereUnitDuplicateHelper
    {
        /// <summary>
        /// Office tri-state value for true; 0 is written for false.
        /// </summary>
        private const int MsoTriStateTrue = -1;

        internal static PowerPointShape TryDuplicateUnit(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            PowerPointShape template)
        {
            // A null template or slide returns null before any window activation or visibility
            // change.
            if (template == null || slide == null)
                return null;

            PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);
            // Visibility is not restored afterward, so a hidden template stays visible after this
            // call.
            TrySetVisible(template, true);

            PowerPointShape dup = TryDuplicateViaApi(template);
            if (dup != null)
                return dup;

            dup = Shape3DArrayPlacement.TryDuplicateShapeToSlideRoot(template, slide);
            if (dup != null)
                return dup;

            return TryDuplicateViaPaste(slide, template);
        }

        private static PowerPointShape TryDuplicateViaApi(PowerPointShape template)
        {
            try
            {
                dynamic shape = template;
                // Duplicate returns a shape range whose items are 1-based, so index 1 is the first
                // copy.
                dynamic collection = shape.Duplicate();
                if (collection != null && ((dynamic)collection).Count >= 1)
                {
                    return (PowerPointShape)((dynamic)collection)[1];
                }
            }
            catch { }

            // Reached when Duplicate throws, returns null or returns an empty range.
            return Shape3DArrayPlacement.DuplicateShape(template);
        }

        private static PowerPointShape TryDuplicateViaPaste(Slide slide, PowerPointShape template)
        {
            try
            {
                template.Copy();
                // Up to six paste attempts run with growing pauses: none, then 12, 24, 36, 48 and
                // 60 ms.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    if (attempt > 0)
                        Thread.Sleep(12 * attempt);
                    // Pumps pending UI messages so clipboard work can settle between attempts.
                    System.Windows.Forms.Application.DoEvents();
                    try
                    {
                        slide.Shapes.Paste();
                        // The pasted shape is taken as the last item in the slide's shape
                        // collection.
                        return slide.Shapes[slide.Shapes.Count];
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        private static void TrySetVisible(PowerPointShape shape, bool visible)
        {
            if (shape == null) return;
            try
            {
                dynamic s = shape;
                s.Visible = visible
                    ? MsoTriStateTrue
                    : 0;
            }
            catch { }
        }
    }
}
