/*
 * Supplies geometry for the polyhedron builders. Build fills a Mesh with vertex, edge and face
 * lists for a tetrahedron, octahedron or cube. ProjectIso maps a 3D point to slide coordinates,
 * FaceSortKey gives each face a depth value, and ShadeFace derives a face colour from its normal
 * and a fixed light. Edges and faces hold positions in the Vertices list, so the three lists must
 * be filled together.
 */
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.Shape3D.Polyhedron
{
    internal static class PolyhedronGeometry
    {
        /// <summary>
        /// cos 30° and sin 30°, which lay the x and y axes at 30° from horizontal in the
        /// projection.
        /// </summary>
        private const float IsoCos30 = 0.8660254f;
        private const float IsoSin30 = 0.5f;

        /// <summary>
        /// Returned unshaded for faces with fewer than three vertices or a degenerate normal.
        /// </summary>
        private const int BaseFaceRgb = 0x4472C4;

        internal static Mesh Build(Shape3DGeneratorService.PolyhedronKind kind, float sizePt)
        {
            var mesh = new Mesh();
            // Size is floored at 10 pt and scaled by 0.45: sizePt 100 gives s = 45, so cube
            // corners sit at ±45 and cube edges are 90 pt. Any kind other than tetrahedron or
            // octahedron builds a cube.
            float s = Math.Max(10f, sizePt) * 0.45f;

            switch (kind)
            {
                case Shape3DGeneratorService.PolyhedronKind.Tetrahedron:
                    AddTetrahedron(mesh, s);
                    break;
                case Shape3DGeneratorService.PolyhedronKind.Octahedron:
                    AddOctahedron(mesh, s);
                    break;
                default:
                    AddCube(mesh, s);
                    break;
            }

            return mesh;
        }

        internal static (float x, float y) ProjectIso(float vx, float vy, float vz, float centerX, float centerY)
        {
            // Example: vertex (45, 45, 45) around centre (360, 270) gives x = 360 + 0 = 360 and y
            // = 270 + 45 + 90 × 0.5 = 360; z adds straight to y.
            var sx = centerX + (vx - vy) * IsoCos30;
            var sy = centerY + vz + (vx + vy) * IsoSin30;
            return (sx, sy);
        }

        internal static float FaceSortKey(Mesh mesh, int[] face)
        {
            float sum = 0f;
            foreach (int i in face)
            {
                var v = mesh.Vertices[i];
                // This is the same depth term as the projected y offset, so the key is the face's
                // mean projected y minus centerY; larger keys lie lower on the slide.
                sum += v.z + (v.x + v.y) * 0.5f;
            }

            return sum / face.Length;
        }

        /// <summary>返回以 BGR(低字节为蓝) 表示的填充色。</summary>
        internal static int ShadeFace(Mesh mesh, int[] face)
        {
            if (face.Length < 3)
                return BaseFaceRgb;

            var p0 = mesh.Vertices[face[0]];
            var p1 = mesh.Vertices[face[1]];
            var p2 = mesh.Vertices[face[2]];

            // The normal is the cross product of p0→p1 and p0→p2, so it depends on vertex order;
            // every face listed in this class is wound so the normal points outward.
            float ax = p1.x - p0.x;
            float ay = p1.y - p0.y;
            float az = p1.z - p0.z;
            float bx = p2.x - p0.x;
            float by = p2.y - p0.y;
            float bz = p2.z - p0.z;

            float nx = ay * bz - az * by;
            float ny = az * bx - ax * bz;
            float nz = ax * by - ay * bx;
            float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Guards against collinear first vertices, which would otherwise divide by zero.
            if (len < 1e-6f)
                return BaseFaceRgb;

            nx /= len;
            ny /= len;
            nz /= len;

            const float lx = 0.35f, ly = -0.25f, lz = 0.90f;
            // 0.995 is 0.35² + 0.25² + 0.90², so this normalises the light vector.
            float lightLen = (float)Math.Sqrt(0.995f);

            float lambert = (nx * lx + ny * ly + nz * lz) / lightLen;
            // Brightness runs from 0.28 for faces turned away from the light up to 1; the cube's
            // +z face has lambert ≈ 0.90 and factor ≈ 0.93.
            float factor = 0.28f + 0.72f * Math.Max(0f, lambert);
            return ShadeBgr(BaseFaceRgb, factor);
        }

        private static int ShadeBgr(int bgr, float factor)
        {
            // Each channel is scaled and truncated separately; with factor ≤ 1 no channel exceeds
            // 255, so 0xFF × 0.5 gives 127.
            factor = Math.Max(0.18f, Math.Min(1f, factor));
            int blue = (int)((bgr & 0xFF) * factor);
            int green = (int)(((bgr >> 8) & 0xFF) * factor);
            int red = (int)(((bgr >> 16) & 0xFF) * factor);
            return red << 16 | (green << 8) | blue;
        }

        private static void AddTetrahedron(Mesh mesh, float scale)
        {
            // These are alternate corners of a ±1 cube, so all six edges have length 2√2 × scale.
            AddVertex(mesh, 1f, 1f, 1f, scale);
            AddVertex(mesh, 1f, -1f, -1f, scale);
            AddVertex(mesh, -1f, 1f, -1f, scale);
            AddVertex(mesh, -1f, -1f, 1f, scale);

            AddEdge(mesh, 0, 1);
            AddEdge(mesh, 0, 2);
            AddEdge(mesh, 0, 3);
            AddEdge(mesh, 1, 2);
            AddEdge(mesh, 1, 3);
            AddEdge(mesh, 2, 3);

            mesh.Faces.Add(new[] { 0, 1, 2 });
            mesh.Faces.Add(new[] { 0, 3, 1 });
            mesh.Faces.Add(new[] { 0, 2, 3 });
            mesh.Faces.Add(new[] { 1, 3, 2 });
        }

        private static void AddOctahedron(Mesh mesh, float scale)
        {
            // Unit points on the three axes; each of the 12 edges joins two of them, with length
            // √2 × scale.
            AddVertex(mesh, 1f, 0f, 0f, scale);
            AddVertex(mesh, -1f, 0f, 0f, scale);
            AddVertex(mesh, 0f, 1f, 0f, scale);
            AddVertex(mesh, 0f, -1f, 0f, scale);
            AddVertex(mesh, 0f, 0f, 1f, scale);
            AddVertex(mesh, 0f, 0f, -1f, scale);

            AddEdge(mesh, 0, 2);
            AddEdge(mesh, 2, 1);
            AddEdge(mesh, 1, 3);
            AddEdge(mesh, 3, 0);
            AddEdge(mesh, 0, 4);
            AddEdge(mesh, 2, 4);
            AddEdge(mesh, 1, 4);
            AddEdge(mesh, 3, 4);
            AddEdge(mesh, 0, 5);
            AddEdge(mesh, 2, 5);
            AddEdge(mesh, 1, 5);
            AddEdge(mesh, 3, 5);

            mesh.Faces.Add(new[] { 4, 0, 2 });
            mesh.Faces.Add(new[] { 4, 2, 1 });
            mesh.Faces.Add(new[] { 4, 1, 3 });
            mesh.Faces.Add(new[] { 4, 3, 0 });
            mesh.Faces.Add(new[] { 5, 2, 0 });
            mesh.Faces.Add(new[] { 5, 1, 2 });
            mesh.Faces.Add(new[] { 5, 3, 1 });
            mesh.Faces.Add(new[] { 5, 0, 3 });
        }

        private static void AddCube(Mesh mesh, float scale)
        {
            AddVertex(mesh, -1f, -1f, -1f, scale);
            AddVertex(mesh, 1f, -1f, -1f, scale);
            AddVertex(mesh, 1f, 1f, -1f, scale);
            AddVertex(mesh, -1f, 1f, -1f, scale);
            AddVertex(mesh, -1f, -1f, 1f, scale);
            AddVertex(mesh, 1f, -1f, 1f, scale);
            AddVertex(mesh, 1f, 1f, 1f, scale);
            AddVertex(mesh, -1f, 1f, 1f, scale);

            AddEdge(mesh, 0, 1);
            AddEdge(mesh, 1, 2);
            AddEdge(mesh, 2, 3);
            AddEdge(mesh, 3, 0);
            AddEdge(mesh, 4, 5);
            AddEdge(mesh, 5, 6);
            AddEdge(mesh, 6, 7);
            AddEdge(mesh, 7, 4);
            AddEdge(mesh, 0, 4);
            AddEdge(mesh, 1, 5);
            AddEdge(mesh, 2, 6);
            AddEdge(mesh, 3, 7);

            // Face order is +z, −z, +x, −x, +y, −y.
            mesh.Faces.Add(new[] { 4, 5, 6, 7 });
            mesh.Faces.Add(new[] { 1, 0, 3, 2 });
            mesh.Faces.Add(new[] { 5, 1, 2, 6 });
            mesh.Faces.Add(new[] { 0, 4, 7, 3 });
            mesh.Faces.Add(new[] { 3, 7, 6, 2 });
            mesh.Faces.Add(new[] { 0, 1, 5, 4 });
        }

        private static void AddVertex(Mesh mesh, float x, float y, float z, float scale)
        {
            mesh.Vertices.Add((x * scale, y * scale, z * scale));
        }

        private static void AddEdge(Mesh mesh, int a, int b)
        {
            mesh.Edges.Add((a, b));
        }

        /// <summary>
        /// Holds plain lists with no checks; builders add vertices first and then index into them.
        /// </summary>
        internal sealed class Mesh
        {
            internal List<(float x, float y, float z)> Vertices { get; } = new List<(float, float, float)>();
            internal List<(int a, int b)> Edges { get; } = new List<(int, int)>();
            internal List<int[]> Faces { get; } = new List<int[]>();
        }
    }
}
