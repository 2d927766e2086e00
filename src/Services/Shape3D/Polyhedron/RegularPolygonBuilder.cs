/*
 * Draws a flat regular polygon on a PowerPoint slide from a centre point and a side length. Build
 * normalizes the options, places the vertices on the circumscribed circle with the first one above
 * the centre, and then takes one of two paths. It either hands the vertices and ring edges to
 * BallStickFrameBuilder, or draws a solid freeform with no outline. Null inputs, fewer than three
 * vertices, or a failure while drawing give null.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D.Polyhedron
{
    /// <summary>
    /// 正N边形 平面多边形生成：
    /// - 球棍：N 个顶点按环形棱边交给球棍框架生成。
    /// - 非球棍：纯色实心闭合多边形，关闭描边。
    /// </summary>
    internal static class RegularPolygonBuilder
    {
        /// <summary>
        /// Office enum values are kept as raw ints because the interop calls below go through
        /// dynamic; -1 is the Office true value.
        /// </summary>
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
        private const int MsoTrue = -1;
        private const int MsoFalse = 0;

        internal static Shape Build(Slide slide, float centerX, float centerY,
            RegularPolygonOptions options)
        {
            if (slide == null || options == null) return null;
            options.Normalize();

            var verts = ComputeVertices(centerX, centerY, options.Sides, options.SideLengthPt);
            if (verts.Count < 3) return null;

            if (options.BallStick)
            {
                var edges = BallStickFrameBuilder.BuildRingEdges(verts.Count);
                return BallStickFrameBuilder.Build(slide, verts, edges, options.BallStickStyle,
                    options.RotationCenterCompensate, BallStickAssemblyScene.Planar);
            }

            return BuildFilledPolygon(slide, verts, options.FillOleRgb, options.RotationCenterCompensate);
        }

        internal static List<(float X, float Y)> ComputeVertices(float centerX, float centerY,
            int sides, float sideLengthPt)
        {
            // Clamping keeps the sine non-zero and the result a closed shape. For example, 6 sides
            // of 100 pt give a radius of 100 / (2·0.5) = 100.
            sides = Math.Max(3, sides);
            // 外接圆半径 = 边长 / (2·sin(pi/N))
            float circum = sideLengthPt / (2f * (float)Math.Sin(Math.PI / sides));
            var list = new List<(float X, float Y)>(sides);
            for (int i = 0; i < sides; i++)
            {
                // 首顶点位于圆心上方
                double angle = -Math.PI / 2.0 + 2.0 * Math.PI * i / sides;
                float x = centerX + circum * (float)Math.Cos(angle);
                float y = centerY + circum * (float)Math.Sin(angle);
                list.Add((x, y));
            }
            return list;
        }

        private static Shape BuildFilledPolygon(Slide slide,
            IList<(float X, float Y)> vertices, int fillRgb, bool rotationCenterCompensate)
        {
            try
            {
                dynamic shapes = ((dynamic)slide).Shapes;
                // 自由曲线起点为首顶点 → ConvertToShape 后屏幕坐标即为设定的绝对坐标
                dynamic builder = shapes.BuildFreeform(
                    MsoEditingCorner, vertices[0].X, vertices[0].Y);
                // Vertex 0 is already the start node, so only the remaining vertices are added,
                // each as a straight corner segment.
                for (int i = 1; i < vertices.Count; i++)
                    builder.AddNodes(MsoSegmentLine, MsoEditingCorner, vertices[i].X, vertices[i].Y);

                Shape s = (Shape)builder.ConvertToShape();
                dynamic shape = s;
                shape.Fill.Visible = MsoTrue;
                shape.Fill.Solid();
                shape.Fill.ForeColor.RGB = fillRgb;
                shape.Line.Visible = MsoFalse;

                if (rotationCenterCompensate)
                {
                    float cx = 0f, cy = 0f;
                    // The vertex average equals the requested centre for a regular polygon, so the
                    // visual centre is locked there.
                    foreach (var (X, Y) in vertices) { cx += X; cy += Y; }
                    cx /= vertices.Count;
                    cy /= vertices.Count;
                    Shape3DLocalRotationHelper.LockVisualCenter(s, cx, cy);
                }
                return s;
            }
            catch
            {
                return null;
            }
        }
    }
}
