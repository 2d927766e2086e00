/*
 * Builds a ball-and-stick drawing of a 3D polyhedron mesh on a slide: vertices are projected
 * isometrically around the given centre, then handed with the mesh's edges to the frame builder as
 * a planar scene.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D.Polyhedron
{
    internal static class PolyhedronBallStickBuilder
    {
        internal static Shape Build(Slide slide, PolyhedronGeometry.Mesh mesh, float centerX, float centerY, BallStickStyle style = null)
        {
            if (slide == null || mesh == null || mesh.Vertices.Count == 0)
                return null;

            style = style ?? new BallStickStyle();
            style.Normalize();

            // Points keep the vertex order, so the mesh's edge index pairs still refer to the
            // right projected points.
            var projected = new List<(float x, float y)>(mesh.Vertices.Count);
            foreach (var v in mesh.Vertices)
            {
                var p = PolyhedronGeometry.ProjectIso(v.x, v.y, v.z, centerX, centerY);
                projected.Add((p.x, p.y));
            }

            return BallStickFrameBuilder.Build(
                slide,
                projected,
                mesh.Edges,
                style,
                rotationCenterCompensate: false,
                scene: BallStickAssemblyScene.Planar);
        }
    }
}
