/*
 * Turns a chain of cubic curve segments into one point list, then rebuilds that list as an open
 * PowerPoint freeform with its fill and line visibility set. The list holds a start point followed
 * by three points per curve, so its length is 1 + 3n. The flatten step rejects line segments and
 * joins wider than a chain tolerance. The build step checks for the same 1 + 3n layout, so the
 * flattened list can be passed straight in.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 将 PowerPoint 自由曲线片段扁平化为顶点，并据此重建开放的 freeform 形状。
    /// </summary>
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// 若整条链是「一条连续 Bézier」且段首尾连续，扁平化为单条 freeform 的节点序列；
        /// 否则返回 false（含直线段或段间不连续）。
        /// </summary>
        internal static bool TryFlattenBezierSegmentsToVertices(IReadOnlyList<SlideFreeformSegment> segments,
            out List<(float X, float Y)> vertices)
        {
            vertices = null;
            if (segments == null || segments.Count < 1) return false;

            float tol = ComputeSegmentChainTolerance(segments);
            // Only the first segment's P0 is stored. Later P0s are only compared with the previous
            // end, so each segment adds three points: 2 segments give 1 + 6 = 7.
            vertices = new List<(float X, float Y)> { segments[0].P0 };
            foreach (var s in segments)
            {
                if (s.IsLine)
                {
                    return false; // 混合 L：不能当一条连续 Bézier
                }

                var last = vertices[vertices.Count - 1];
                // On a gap the method returns false, leaving the out list partly filled.
                if (Distance(last, s.P0) > tol)
                {
                    return false; // 段间裂隙>>渲染不为一条 Bézier
                }

                vertices.Add(s.P1);
                vertices.Add(s.P2);
                vertices.Add(s.P3);
            }

            if (vertices.Count < 4) return false;
            return (vertices.Count - 1) % 3 == 0;
        }

        internal static Shape TryCreateOpenFreeformFromVertices(Slide slide, IReadOnlyList<(float X, float Y)> vertices)
        {
            if (slide == null || vertices == null || vertices.Count < 4) return null;
            if ((vertices.Count - 1) % 3 != 0) return null;

            try
            {
                dynamic dSlide = slide;
                var builder = dSlide.Shapes.BuildFreeform(1, vertices[0].X, vertices[0].Y);
                // Steps by three; each AddNodes call takes two control points and an end point.
                // For 7 vertices, i = 0 and i = 3 give two curves.
                for (int i = 0; i + 3 < vertices.Count; i += 3)
                {
                    builder.AddNodes(1, 1,
                        vertices[i + 1].X, vertices[i + 1].Y,
                        vertices[i + 2].X, vertices[i + 2].Y,
                        vertices[i + 3].X, vertices[i + 3].Y);
                }

                Shape shape = (Shape)builder.ConvertToShape();
                dynamic dShape = shape;
                dShape.Fill.Visible = MsoTriStateFalse;
                dShape.Line.Visible = MsoTriStateTrue;
                return shape;
            }
            catch
            {
                // Any exception from the dynamic COM calls becomes a null result.
                return null;
            }
        }
    }
}
