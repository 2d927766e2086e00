/*
 * Holds one candidate for volume selection: a shape together with its position, heights and
 * rotation angles, recorded at capture time. There is no logic here, so the values do not follow
 * later changes to the shape.
 */
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>体积筛选的一个候选：形状及其捕获时的体中心、底边高度与 PPT 旋转角。</summary>
    internal sealed class VolumeSelectionSample
    {
        public PptShape Shape { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float BottomZ { get; set; }
        public float CenterHeightZ { get; set; }
        public float Rx { get; set; }
        public float Ry { get; set; }
        public float Rz { get; set; }
    }
}
