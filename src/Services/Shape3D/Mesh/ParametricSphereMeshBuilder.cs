/*
 * Builds a UV sphere mesh centred on the origin. It uses the same clamps, vertex grid and triangle
 * order as the ellipsoid builder given three equal radii, so the two give matching meshes for
 * equal inputs.
 */
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>
    /// PPT 삽입 구(UV) 메시 전용 — 위치 query·객체 배치와 분리된 동일 파라미터.
    /// </summary>
    internal static class ParametricSphereMeshBuilder
    {
        internal static MeshData BuildUvSphere(float radius, int segments = 24, int rings = 16)
        {
            // The radius is raised to at least 0.5, segments to at least 3 and rings to at least
            // 2.
            radius = Math.Max(0.5f, radius);
            segments = Math.Max(3, segments);
            rings = Math.Max(2, rings);

            List<MeshVector3> v = new List<MeshVector3>((rings + 1) * (segments + 1));
            // Row i is a latitude from the +Z pole (phi 0) to the −Z pole (phi π). The column at
            // theta 2π duplicates theta 0, so the grid needs no wrap-around.
            for (int i = 0; i <= rings; i++)
            {
                float phi = (float)i / rings * (float)Math.PI;
                float sp = (float)Math.Sin(phi);
                float cp = (float)Math.Cos(phi);
                for (int j = 0; j <= segments; j++)
                {
                    float theta = (float)j / segments * (float)(Math.PI * 2.0);
                    float x = radius * sp * (float)Math.Cos(theta);
                    float y = radius * sp * (float)Math.Sin(theta);
                    float z = radius * cp;
                    v.Add(new MeshVector3(x, y, z));
                }
            }

            // Each grid cell yields two triangles, giving rings × segments × 6 indices; the
            // defaults give 16 × 24 × 6 = 2304.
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

            return new MeshData(v, idx);
        }
    }
}
