/*
 * Holds one sphere placement: centre point, size in points and rotation in degrees, as plain
 * settable values.
 */
namespace EVNERIA.Services.PorousSphere
{
    /// <summary>
    /// 球体摆放方案：圆心、尺寸（pt）与旋转角度。
    /// </summary>
    internal sealed class PorousSpherePlacement
    {
        internal float CenterX { get; set; }
        internal float CenterY { get; set; }
        internal float SizePt { get; set; }
        internal float RotationDeg { get; set; }
    }
}
