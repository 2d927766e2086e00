/*
 * Declares the three coordinate modes for freeform nodes as an enum nested in the partial
 * ShapeCurvePathSampler class, so callers name a mode.
 */
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 自由曲线 Shape 在「最近构建帧」下采样点，并转换到幻灯片页面 Pt 坐标。
    /// </summary>
    internal static partial class ShapeCurvePathSampler
    {
        internal enum FreeformNodeCoordMode
        {
            LocalTransform,
            DirectSlide,
            ShapeOriginOffset
        }
    }
}
