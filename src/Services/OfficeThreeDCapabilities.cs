/*
 * Builds host capability profiles for Effect3D writes as a set of settable boolean flags, with two
 * preset factories: one turning every flag on, one turning on only HasThreeD. Nothing here detects
 * the host; callers choose a profile.
 */
namespace EVNERIA.Services
{
    /// <summary>
    /// 描述当前 Office 宿主在写入 Effect3D(camera / bevel / lightRig) 层时
    /// 支持的语义。
    /// </summary>
    internal sealed class OfficeThreeDCapabilities
    {
        internal bool HasThreeD { get; set; }

        internal bool BevelWritesStick { get; set; }

        internal bool CameraPresetWritesStick { get; set; }

        internal bool PerspectiveIsDegrees { get; set; }

        internal bool LightAngleWritesStick { get; set; }

        internal bool HasAmbientIntensity { get; set; }

        /// <summary>
        /// All fields on. **PowerPoint** 把整套 Effect3D 语义都接受。
        /// </summary>
        internal static OfficeThreeDCapabilities FullPowerPoint()
        {
            // Each call returns a new instance, so a caller changing a flag on the result does not
            // affect later profiles.
            return new OfficeThreeDCapabilities
            {
                HasThreeD = true,
                BevelWritesStick = true,
                CameraPresetWritesStick = true,
                PerspectiveIsDegrees = true,
                LightAngleWritesStick = true,
                HasAmbientIntensity = true
            };
        }

        /// <summary>
        /// **WPS 假定契约**:支持 3D,其余字段全部关闭。
        /// </summary>
        internal static OfficeThreeDCapabilities AssumedWps()
        {
            // Differs from FullPowerPoint only in that the five flags after HasThreeD are false;
            // HasThreeD stays true in both.
            return new OfficeThreeDCapabilities
            {
                HasThreeD = true,
                BevelWritesStick = false,
                CameraPresetWritesStick = false,
                PerspectiveIsDegrees = false,
                LightAngleWritesStick = false,
                HasAmbientIntensity = false
            };
        }
    }
}
