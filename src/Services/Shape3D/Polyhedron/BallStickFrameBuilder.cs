/*
 * Draws a flat ball-and-stick frame on a PowerPoint slide from 2D vertex positions and index-pair
 * edges. It adds one rectangle "bond" per usable edge and one oval "atom" per vertex, and tags
 * each shape with its role. The collected shapes go to
 * ShapeOneClick3DService.ApplyBallStickThreeD. Its group, or the lone shape, is then tagged and
 * optionally passed to rotation-center compensation. Each shape is created inside its own try, so
 * a failed shape is left out and does not stop the build.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.Shape3D.Polyhedron
{
    internal static class BallStickFrameBuilder
    {
        /// <summary>
        /// Shape-type ids passed to AddShape: the oval is used for atoms and the rectangle for
        /// bonds.
        /// </summary>
        private const int MsoShapeOval = 9;
        private const int MsoShapeRectangle = 1;

        internal static Shape Build(Slide slide,
            IList<(float x, float y)> vertices,
            IList<(int a, int b)> edges,
            BallStickStyle style,
            bool rotationCenterCompensate,
            BallStickAssemblyScene scene = BallStickAssemblyScene.SpatialTilted)
        {
            // Edges may be null, but a frame needs at least one vertex.
            if (slide == null || vertices == null || vertices.Count == 0)
                return null;
            // Normalize runs before any diameter is read, and it acts on the caller's style
            // object.
            style = style ?? new BallStickStyle();
            style.Normalize();
            return BuildPlanarOneClick(slide, vertices, edges, style, rotationCenterCompensate);
        }

        /// <summary>
        /// Joins each vertex to the next and wraps the last one back to 0. For example, a count of
        /// 3 gives (0,1), (1,2), (2,0). A count of 1 gives (0,0), which TryAddPlanarRod drops as
        /// zero length.
        /// </summary>
        internal static List<(int a, int b)> BuildRingEdges(int vertexCount)
        {
            var list = new List<(int a, int b)>(vertexCount);
            for (int i = 0; i < vertexCount; i++)
                list.Add((i, (i + 1) % vertexCount));
            return list;
        }

        private static Shape BuildPlanarOneClick(Slide slide,
            IList<(float x, float y)> vertices,
            IList<(int a, int b)> edges,
            BallStickStyle style,
            bool rotationCenterCompensate)
        {
            float d = style.SphereDiameterPt;
            float bondD = style.RodDiameterPt;

            var members = new List<Shape>();

            // Rods are added before atoms so that each later oval sits above the rod ends in
            // z-order.
            if (edges != null)
            {
                foreach (var (i, j) in edges)
                {
                    // Index pairs outside the vertex list are skipped without error.
                    if (i < 0 || j < 0 || i >= vertices.Count || j >= vertices.Count)
                        continue;
                    var rod = TryAddPlanarRod(slide, vertices[i], vertices[j], bondD, style.RodOleRgb);
                    if (rod != null)
                        members.Add(rod);
                }
            }

            for (int i = 0; i < vertices.Count; i++)
            {
                var atom = TryAddFlatAtom(slide, vertices[i], d, style.SphereOleRgb);
                if (atom != null)
                    members.Add(atom);
            }

            if (members.Count == 0)
                return null;

            var applied = ShapeOneClick3DService.ApplyBallStickThreeD(slide, members);
            // With no group returned, a single member stands in; with several members and no
            // group, the build yields null.
            var group = applied.GroupShape ?? (members.Count == 1 ? members[0] : null);
            if (group == null)
                return null;

            BallStickPptTags.SetTag(group, "EVNERIA_BALLSTICK", "1");
            if (rotationCenterCompensate)
                PolyhedronAssemblyHelper.ApplyRotationCenterCompensation(group);

            return group;
        }

        private static Shape TryAddFlatAtom(Slide slide, (float x, float y) vertex, float diameter, int rgb)
        {
            try
            {
                // The oval's bounding box is centred on the vertex.
                float left = vertex.x - diameter / 2f;
                float top = vertex.y - diameter / 2f;
                dynamic s = slide;
                Shape shape = (Shape)s.Shapes.AddShape(MsoShapeOval, left, top, diameter, diameter);
                dynamic o = shape;
                // In Office interop, -1 means true and 0 means false.
                o.Fill.Visible = -1;
                o.Fill.ForeColor.RGB = rgb;
                o.Line.Visible = 0;
                BallStickPptTags.SetTag(shape, "EVNERIA_BS_ROLE", "atom");
                return shape;
            }
            catch
            {
                return null;
            }
        }

        private static Shape TryAddPlanarRod(Slide slide,
            (float x, float y) a,
            (float x, float y) b,
            float bondD,
            int rgb)
        {
            float dx = b.x - a.x;
            float dy = b.y - a.y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // Vertices closer than half a point, such as coincident ones, get no rod.
            if (len < 0.5f)
                return null;

            float cx = (a.x + b.x) * 0.5f;
            float cy = (a.y + b.y) * 0.5f;
            // Example: from (0,0) to (10,10), len is about 14.14, the centre is (5,5) and the
            // angle is 45. The horizontal rectangle is centred on the midpoint and then rotated
            // about its own centre.
            float angDeg = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
            // Rods are never thinner than one point.
            float thick = Math.Max(1f, bondD);

            try
            {
                dynamic s = slide;
                Shape shape = (Shape)s.Shapes.AddShape(
                    MsoShapeRectangle,
                    cx - len * 0.5f,
                    cy - thick * 0.5f,
                    len,
                    thick);
                shape.Rotation = angDeg;
                dynamic o = shape;
                o.Fill.Visible = -1;
                o.Fill.ForeColor.RGB = rgb;
                o.Line.Visible = 0;
                BallStickPptTags.SetTag(shape, "EVNERIA_BS_ROLE", "bond");
                return shape;
            }
            catch
            {
                return null;
            }
        }
    }
}
