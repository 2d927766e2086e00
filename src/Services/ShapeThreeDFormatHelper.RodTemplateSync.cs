/*
 * Copies a template shape's 3-D look onto a target shape: helper calls prepare the target and copy
 * its visual, then depth, visibility, perspective and preset camera are copied through late-bound
 * access. Errors are swallowed, so the sync is best effort and can stop partway.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        internal static void TrySyncOneClickRodThreeDFromTemplate(Shape template, Shape target)
        {
            // A null on either side makes the call a no-op.
            if (template == null || target == null)
                return;
            Shape3D.Shape3DSelectionHelper.EnsureThreeDVisible(target);
            TryCopyRodVisualFromTemplate(template, target);
            try
            {
                dynamic sourceThreeD = template.ThreeD;
                dynamic targetThreeD = target.ThreeD;
                targetThreeD.Visible = sourceThreeD.Visible;
                targetThreeD.Depth = sourceThreeD.Depth;
                targetThreeD.Perspective = sourceThreeD.Perspective;
                try
                {
                    // If setting the camera by method throws, direct assignment is tried; if that
                    // fails too, the camera stays unchanged and the rest still runs.
                    targetThreeD.SetPresetCamera((int)sourceThreeD.PresetCamera);
                }
                catch
                {
                    try
                    {
                        targetThreeD.PresetCamera = sourceThreeD.PresetCamera;
                    }
                    catch
                    {
                    }
                }
                ResetThreeDRotations(targetThreeD);
                if ((float)sourceThreeD.Perspective < 1f)
                {
                    ApplyOneClickCenterPivotZ(target);
                }
            }
            catch
            {
            }
            // Kept outside the 3-D try block so the flat rotation is cleared even when the 3-D
            // copy failed.
            try
            {
                target.Rotation = 0f;
            }
            catch
            {
            }
        }
    }
}
