/*
 * Applies rounded formatting to PowerPoint shapes, 3D formats and lines through late binding, and
 * wraps each property set so a failure is ignored instead of thrown. Rounded rectangles are passed
 * on to TrySetFullRoundCapsule, and the bevel, contour, arrow and cap helpers each take their
 * format object typed as object. GroupSceneSnapshot holds rotation, perspective and camera values
 * for a group's 3D scene.
 */
using System;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        internal sealed class GroupSceneSnapshot
        {
            internal float RotationX { get; set; }
            internal float RotationY { get; set; }
            internal float RotationZ { get; set; }
            internal float Perspective { get; set; }
            internal float PlanarRotation { get; set; }
            internal int PresetCamera { get; set; }
            internal bool HasPresetCamera { get; set; }
        }

        private static void TryRoundCapsuleAdjustments(Shape shape)
        {
            try
            {
                dynamic dynShape = shape;
                // Both sides are cast to int so the dynamic AutoShapeType value can be compared
                // with the enum member; shapes of any other autoshape type are left as they are.
                if ((int)dynShape.AutoShapeType == (int)MsoAutoShapeType.msoShapeRoundedRectangle)
                {
                    TrySetFullRoundCapsule(shape);
                }
            }
            catch
            {
            }
        }

        private static void ApplyCircleBevel(object threeD, float bevelPt)
        {
            // Depth and inset are clamped to at least 0.5 pt: 0 or -3 becomes 0.5, while 4 stays
            // 4. The same value on top and bottom gives a matching circular bevel on both faces.
            float d = Math.Max(0.5f, bevelPt);
            try
            {
                dynamic dyn = threeD;
                dyn.BevelTopType = (int)MsoBevelType.msoBevelCircle;
                dyn.BevelBottomType = (int)MsoBevelType.msoBevelCircle;
                dyn.BevelTopDepth = d;
                dyn.BevelBottomDepth = d;
                dyn.BevelTopInset = d;
                dyn.BevelBottomInset = d;
            }
            catch
            {
            }
        }

        private static void TryZeroContour(object threeD)
        {
            string[] names = new string[] { "ContourWidth", "ContourSize" };
            // Each name has its own try block, so a missing or rejected property does not stop the
            // next name from being set to zero.
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    dynamic dyn = threeD;
                    // Property set by name through late binding; any
                    // exception is swallowed.
                    ((object)dyn).GetType().InvokeMember(names[i], System.Reflection.BindingFlags.SetProperty, null, (object)dyn, new object[] { 0f });
                }
                catch
                {
                }
            }
        }

        private static void TryClearLineArrows(object line)
        {
            try
            {
                dynamic dyn = line;
                // Both ends share one try block, so if the begin arrow cannot be set, the end
                // arrow is skipped as well.
                dyn.BeginArrowheadStyle = (int)MsoArrowheadStyle.msoArrowheadNone;
                dyn.EndArrowheadStyle = (int)MsoArrowheadStyle.msoArrowheadNone;
            }
            catch
            {
            }
        }

        private static void TrySetRoundLineCap(object line)
        {
            string[] names = new string[] { "CapStyle", "LineCapStyle", "EndCapStyle" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    dynamic dyn = line;
                    ((object)dyn).GetType().InvokeMember(names[i], System.Reflection.BindingFlags.SetProperty, null, (object)dyn, new object[] { (int)MsoLineCapStyle.msoLineCapRound });
                    // Stops after the first name that accepts the round cap, so a later name is
                    // tried only when every earlier one throws.
                    return;
                }
                catch
                {
                }
            }
        }
    }
}
