/*
 * Applies 3D formatting to PowerPoint shapes through the late-bound ThreeD object. Each method
 * makes 3D visible, sets the extrusion depth, clears or sets one or both bevel sides through
 * shared helpers, then zeroes the contour. Every step runs inside a try whose catch swallows
 * failures, so a shape that rejects a property keeps whatever was applied before it.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        internal static void ApplyTetrahedronSlantBevel(Shape shape, float sidePt)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic td = shape.ThreeD;
                // -1 is msoTrue in the Office tri-state convention.
                td.Visible = -1;
                // Zero depth leaves the bevel as the only source of the 3D look.
                td.Depth = 0f;
                ClearBevel(td, false);
                // Inset and height scale with the side; for sidePt 100 this passes 50 and 81.6.
                ApplySlantBevelSide(td, true, sidePt * 0.5f, sidePt * 0.816f);
                TryZeroContour(td);
            }
            catch
            {
            }
        }

        internal static void ApplyCubeSolidExtrusion(Shape shape, float sidePt)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic td = shape.ThreeD;
                td.Visible = -1;
                // Clamped to at least 1 point, so a zero or negative sidePt still yields depth 1.
                td.Depth = Math.Max(1f, sidePt);
                // Both bevel sides are cleared so the extrusion alone forms the solid.
                ClearBevel(td, true);
                ClearBevel(td, false);
                TryZeroContour(td);
            }
            catch
            {
                // ignored
            }
        }

        private static void ApplyDualSlantBevel(Shape shape, float insetPt, float heightPt)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic td = shape.ThreeD;
                td.Visible = -1;
                td.Depth = 0f;
                // Both sides get the same inset and height.
                ApplySlantBevelSide(td, true, insetPt, heightPt);
                ApplySlantBevelSide(td, false, insetPt, heightPt);
                TryZeroContour(td);
            }
            catch
            {
                // ignored
            }
        }
    }
}
