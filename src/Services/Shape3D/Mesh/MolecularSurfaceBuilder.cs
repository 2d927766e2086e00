/*
 * Walks a PowerPoint shape tree and turns each shape tagged with the atom role into a sphere. The
 * sphere's center is the shape's bounding-box midpoint plus depth, offset by a caller-supplied
 * reference point. Groups are descended recursively, so atoms nested at any depth are found, but
 * group shapes themselves are never collected. A shape that throws while being read is dropped
 * without error. A fresh list is returned per call, and it is empty for a null root.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D.Mesh
{
    internal static class MolecularSurfaceBuilder
    {
        /// <summary>
        /// Compared with the shape's Type, read late-bound, to detect a group.
        /// </summary>
        private const int MsoShapeGroup = 6;

        internal static List<AtomSphere> TryCollectAtoms(Shape root, float refCx, float refCy, float refCz)
        {
            var sink = new List<AtomSphere>();
            if (root == null) return sink;
            CollectRecursive(root, refCx, refCy, refCz, sink);
            return sink;
        }

        private static void CollectRecursive(Shape shape, float refCx, float refCy, float refCz, List<AtomSphere> sink)
        {
            if (shape == null) return;
            try
            {
                if ((int)((dynamic)shape).Type == MsoShapeGroup)
                {
                    foreach (Shape child in shape.GroupItems)
                        CollectRecursive(child, refCx, refCy, refCz, sink);
                    return;
                }

                if (!IsAtom(shape)) return;

                // Radius is half the larger side, e.g. a 20x30 shape gives r = 15, so the sphere
                // reaches the box's longer extent.
                float cx = shape.Left + shape.Width * 0.5f;
                float cy = shape.Top + shape.Height * 0.5f;
                float cz = ReadZ(shape);
                float r = Math.Max(shape.Width, shape.Height) * 0.5f;
                // Shapes whose larger side is under 0.2 are dropped.
                if (r < 0.1f) return;

                sink.Add(new AtomSphere
                {
                    CenterLocal = new MeshVector3(cx - refCx, cy - refCy, cz - refCz),
                    Radius = r
                });
            }
            catch { }
        }

        private static bool IsAtom(Shape shape)
        {
            try
            {
                Tags tags = shape.Tags;
                // The Tags collection is 1-based. Name and value are matched ignoring case, and
                // the first match returns true.
                for (int i = 1; i <= tags.Count; i++)
                {
                    if (string.Equals(tags.Name(i), "EVNERIA_BS_ROLE", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(tags.Value(i), "atom", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        private static float ReadZ(Shape shape)
        {
            try
            {
                // Depth comes from the late-bound ThreeD.Z. Any failure yields 0, which places the
                // atom at the reference depth plane before the offset.
                float z = (float)((dynamic)shape).ThreeD.Z;
                return z;
            }
            catch { return 0f; }
        }
    }
}
