/*
 * Builds a read-only text report of one PowerPoint shape's name, position, visual center, group
 * membership, fill, plane rotation, flips and 3D settings. Two independent try blocks each add one
 * line, so a failure in one still keeps the other's line.
 */
using System.Text;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class CurveSweepBuilder
    {
        /// <summary>
        /// 只读地汇总切片的名称、位置、视觉中心、是否在组合内、填充、平面旋转、翻转
        /// 以及三维属性（可见、深度、旋转 XYZ），便于诊断。不改动幕布任何状态。
        /// </summary>
        internal static string DescribeSliceDiagnostics(Shape slice)
        {
            // A null shape yields an empty report instead of throwing.
            if (slice == null) return string.Empty;
            var sb = new StringBuilder();
            try
            {
                bool hasParent = false;
                // Any exception while reading ParentGroup is swallowed and leaves hasParent false.
                try { hasParent = slice.ParentGroup != null; } catch { }
                float cx, cy;
                Shape3DVisualCenterHelper.GetSlideVisualCenter(slice, out cx, out cy);
                sb.AppendLine($"  名称={slice.Name}  Left={slice.Left:F1}  Top={slice.Top:F1}  幻灯片中心≈({cx:F1},{cy:F1})  在组合内={hasParent}");
            }
            catch { }
            try
            {
                // Every value is read before AppendLine runs, so one failing read drops this whole
                // line. RGB prints as six hex digits, so 255 becomes #0000FF.
                sb.AppendLine(
                    $"  填充RGB=#{(int)((dynamic)slice).Fill.ForeColor.RGB:X6}  Visible={(int)((dynamic)slice).Fill.Visible}  透明度={(float)((dynamic)slice).Fill.Transparency:P0}  " +
                    $"平面Rotation={(float)((dynamic)slice).Rotation:F1}°  VFlip={TryReadFlipFlag((dynamic)slice, "VerticalFlip")}  HFlip={TryReadFlipFlag((dynamic)slice, "HorizontalFlip")}  " +
                    $"三维Visible={(int)((dynamic)slice).ThreeD.Visible}  Depth={(float)((dynamic)slice).ThreeD.Depth:F2} pt  " +
                    $"Rx={(float)((dynamic)slice).ThreeD.RotationX:F1}  Ry={(float)((dynamic)slice).ThreeD.RotationY:F1}  Rz={(float)((dynamic)slice).ThreeD.RotationZ:F1}");
            }
            catch { }
            return sb.ToString();
        }
    }
}
