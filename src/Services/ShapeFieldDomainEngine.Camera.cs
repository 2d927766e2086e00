/*
 * Sets a preset camera on a late-bound 3D format object, first through SetPresetCamera and then
 * through the PresetCamera property, ignoring any failure.
 */
namespace EVNERIA.Services
{
    internal static partial class ShapeFieldDomainEngine
    {
        private static void ApplyFrontViewCamera(dynamic threeD) => TrySetCamera(threeD, MsoCameraOrthographicFront);

        private static void TrySetIsometricCamera(dynamic threeD) => TrySetCamera(threeD, MsoCameraIsometricLeftDown);

        private static void TrySetCamera(dynamic threeD, int camera)
        {
            // If the method call throws, the property is tried; if that also throws, the camera is
            // left as it was.
            try { threeD.SetPresetCamera(camera); }
            catch { try { threeD.PresetCamera = camera; } catch { } }
        }
    }
}
