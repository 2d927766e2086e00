/*
 * Builds closed triangle meshes for an axis-aligned ellipsoid and a box centred on the origin.
 * Each is returned as MeshData holding vertex positions and a flat index list with three entries
 * per triangle. The ellipsoid samples a latitude/longitude grid and hands the grid size to a
 * shared index routine that stitches neighbouring rows into quads. The box writes eight corners
 * and splits each face into two triangles. The sphere entry point only forwards to
 * ParametricSphereMeshBuilder.
 */
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>
    /// 생성 전용 파라메트릭 메시 — 임포트한 도형은 ReferenceGeometryResolver 사용.
    /// </summary>
    internal static class ParametricMeshBuilder
    {
        internal static MeshData BuildUvEllipsoid(float rx, float ry, float rz, int segments = 24, int rings = 16)
        {
            // Radii below 0.5 are raised to 0.5, segments to at least 3 and rings to at least 2,
            // so the grid never collapses to an empty or flat set.
            rx = Math.Max(0.5f, rx);
            ry = Math.Max(0.5f, ry);
            rz = Math.Max(0.5f, rz);
            segments = Math.Max(3, segments);
            rings = Math.Max(2, rings);

            // There are rings+1 rows of segments+1 vertices. Phi runs 0..π from the +Z pole to the
            // −Z pole and theta runs 0..2π. The last column repeats the first column's positions,
            // so cells can be indexed without wrapping. The defaults give 17 × 25 = 425 vertices.
            List<MeshVector3> v = new List<MeshVector3>((rings + 1) * (segments + 1));
            for (int i = 0; i <= rings; i++)
            {
                float phi = (float)i / rings * (float)Math.PI;
                float sp = (float)Math.Sin(phi);
                float cp = (float)Math.Cos(phi);
                for (int j = 0; j <= segments; j++)
                {
                    float theta = (float)j / segments * (float)(Math.PI * 2.0);
                    float x = rx * sp * (float)Math.Cos(theta);
                    float y = ry * sp * (float)Math.Sin(theta);
                    float z = rz * cp;
                    v.Add(new MeshVector3(x, y, z));
                }
            }

            List<int> idx = BuildQuadIndices(rings, segments);
            return new MeshData(v, idx);
        }

        /// <summary>
        /// Corners 0–3 lie at z = −hz and corners 4–7 at z = +hz, each set in the order (−,−),
        /// (+,−), (+,+), (−,+) in x,y. Half-extents are clamped to at least 0.5.
        /// </summary>
        internal static MeshData BuildBox(float hx, float hy, float hz)
        {
            hx = Math.Max(0.5f, hx);
            hy = Math.Max(0.5f, hy);
            hz = Math.Max(0.5f, hz);

            MeshVector3[] v =
            {
                new MeshVector3(-hx, -hy, -hz),
                new MeshVector3( hx, -hy, -hz),
                new MeshVector3( hx,  hy, -hz),
                new MeshVector3(-hx,  hy, -hz),
                new MeshVector3(-hx, -hy,  hz),
                new MeshVector3( hx, -hy,  hz),
                new MeshVector3( hx,  hy,  hz),
                new MeshVector3(-hx,  hy,  hz),
            };

            List<int> idx = new List<int>(36);
            // All six faces are wound alike: by the right-hand rule each face normal points toward
            // the centre. For example, 0,1,2,3 on the −Z side yields +Z.
            AddFace(idx, 0, 1, 2, 3);
            AddFace(idx, 4, 7, 6, 5);
            AddFace(idx, 0, 4, 5, 1);
            AddFace(idx, 2, 6, 7, 3);
            AddFace(idx, 0, 3, 7, 4);
            AddFace(idx, 1, 5, 6, 2);

            return new MeshData(v, idx);
        }

        /// <summary>[호환] 구 전용. 신규 코드는 ParametricSphereMeshBuilder.</summary>
        internal static MeshData BuildUvSphere(float radius, int segments = 24, int rings = 16)
        {
            return ParametricSphereMeshBuilder.BuildUvSphere(radius, segments, rings);
        }

        private static List<int> BuildQuadIndices(int rings, int segments)
        {
            // Vertex (i, j) sits at i * stride + j. Each cell between rows i and i+1 becomes
            // triangles (i0,i2,i1) and (i1,i2,i3). With 24 segments the stride is 25, so the first
            // cell uses 0,25,1 and 1,25,26.
            List<int> idx = new List<int>(rings * segments * 6);
            int stride = segments + 1;

            for (int i = 0; i < rings; i++)
            {
                for (int j = 0; j < segments; j++)
                {
                    int i0 = i * stride + j;
                    int i1 = i0 + 1;
                    int i2 = i0 + stride;
                    int i3 = i2 + 1;

                    idx.Add(i0);
                    idx.Add(i2);
                    idx.Add(i1);

                    idx.Add(i1);
                    idx.Add(i2);
                    idx.Add(i3);
                }
            }

            return idx;
        }

        /// <summary>
        /// Splits quad a-b-c-d along the a–c diagonal into triangles (a,b,c) and (a,c,d), keeping
        /// the quad's winding.
        /// </summary>
        private static void AddFace(IList<int> indices, int a, int b, int c, int d)
        {
            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
            indices.Add(a);
            indices.Add(c);
            indices.Add(d);
        }
    }
}
