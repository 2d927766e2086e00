// 목적: 오프라인 Geodesic Sphere 템플릿 메쉬 생성기(정20면체 에지 중점 반복 분할).
// 설명: 분할 레벨 0~3.
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>정 20면체 반복 분할로 근사 구 메쉬를 만드는 빌더.</summary>
    internal static class GeodesicSphereMeshBuilder
    {
        /// <summary>
        /// The icosahedron corners are built from this ratio of about 1.618, as cyclic permutations
        /// of (±1, ±t, 0).
        /// </summary>
        private static readonly float GoldenRatio = (float)((1.0 + Math.Sqrt(5.0)) / 2.0);

        /// <summary>분할 레벨·반지름(pt)으로 Geodesic Sphere를 생성한다.</summary>
        internal static MeshData Build(float radiusPt, int subdivisionLevel)
        {
            // The radius is floored at 0.5 and the level is clamped to 0–3. Vertex counts for
            // levels 0–3 are 12, 42, 162 and 642; face counts are 20, 80, 320 and 1280.
            radiusPt = Math.Max(0.5f, radiusPt);
            subdivisionLevel = Math.Max(0, Math.Min(3, subdivisionLevel));

            List<MeshVector3> vertices = BuildUnitIcosahedronVertices();
            List<int[]> faces = BuildIcosahedronFaces();

            // 단위 구면에 투영 후 반지름 적용
            var positions = new List<MeshVector3>(vertices.Count);
            // The base vertices are already unit length, so this step only scales them out to
            // radiusPt.
            foreach (MeshVector3 v in vertices)
                positions.Add(ScaleToRadius(v, radiusPt));

            // Each pass appends midpoints to positions and replaces the contents of faces, so both
            // lists grow in place across passes.
            for (int level = 0; level < subdivisionLevel; level++)
                SubdivideInPlace(positions, faces, radiusPt);

            var indices = new List<int>(faces.Count * 3);
            foreach (int[] f in faces)
            {
                indices.Add(f[0]);
                indices.Add(f[1]);
                indices.Add(f[2]);
            }

            return new MeshData(positions, indices);
        }

        /// <summary>분할 레벨에 따른 면(삼각형) 수.</summary>
        internal static int FaceCountForLevel(int subdivisionLevel)
        {
            subdivisionLevel = Math.Max(0, Math.Min(3, subdivisionLevel));
            int count = 20;
            for (int i = 0; i < subdivisionLevel; i++)
                count *= 4;
            return count;
        }

        /// <summary>
        /// Returns twelve points lying on three mutually perpendicular golden rectangles. Each
        /// point is normalised so that all of them lie on the unit sphere.
        /// </summary>
        private static List<MeshVector3> BuildUnitIcosahedronVertices()
        {
            float t = GoldenRatio;
            var raw = new[]
            {
                new MeshVector3(-1f, t, 0f), new MeshVector3(1f, t, 0f),
                new MeshVector3(-1f, -t, 0f), new MeshVector3(1f, -t, 0f),
                new MeshVector3(0f, -1f, t), new MeshVector3(0f, 1f, t),
                new MeshVector3(0f, -1f, -t), new MeshVector3(0f, 1f, -t),
                new MeshVector3(t, 0f, -1f), new MeshVector3(t, 0f, 1f),
                new MeshVector3(-t, 0f, -1f), new MeshVector3(-t, 0f, 1f)
            };

            var list = new List<MeshVector3>(raw.Length);
            foreach (MeshVector3 v in raw)
                list.Add(v.Normalized());

            return list;
        }

        /// <summary>
        /// Lists twenty triangles over the twelve vertex indices from BuildUnitIcosahedronVertices.
        /// The indices depend on the order of that vertex array.
        /// </summary>
        private static List<int[]> BuildIcosahedronFaces()
        {
            var faces = new List<int[]>();
            faces.Add(new[] { 0, 11, 5 });
            faces.Add(new[] { 0, 5, 1 });
            faces.Add(new[] { 0, 1, 7 });
            faces.Add(new[] { 0, 7, 10 });
            faces.Add(new[] { 0, 10, 11 });
            faces.Add(new[] { 1, 5, 9 });
            faces.Add(new[] { 5, 11, 4 });
            faces.Add(new[] { 11, 10, 2 });
            faces.Add(new[] { 10, 7, 6 });
            faces.Add(new[] { 7, 1, 8 });
            faces.Add(new[] { 3, 9, 4 });
            faces.Add(new[] { 3, 4, 2 });
            faces.Add(new[] { 3, 2, 6 });
            faces.Add(new[] { 3, 6, 8 });
            faces.Add(new[] { 3, 8, 9 });
            faces.Add(new[] { 4, 9, 5 });
            faces.Add(new[] { 2, 4, 11 });
            faces.Add(new[] { 6, 2, 10 });
            faces.Add(new[] { 8, 6, 7 });
            faces.Add(new[] { 9, 8, 1 });
            return faces;
        }

        /// <summary>
        /// One dictionary serves the whole pass, so the two triangles sharing an edge reuse a
        /// single midpoint vertex instead of creating duplicates. Each triangle becomes three
        /// corner triangles plus a centre triangle.
        /// </summary>
        private static void SubdivideInPlace(List<MeshVector3> vertices, List<int[]> faces, float radiusPt)
        {
            var edgeMid = new Dictionary<long, int>();
            var newFaces = new List<int[]>(faces.Count * 4);

            foreach (int[] tri in faces)
            {
                int v1 = tri[0];
                int v2 = tri[1];
                int v3 = tri[2];

                int m12 = GetOrCreateMidpoint(vertices, edgeMid, v1, v2, radiusPt);
                int m23 = GetOrCreateMidpoint(vertices, edgeMid, v2, v3, radiusPt);
                int m31 = GetOrCreateMidpoint(vertices, edgeMid, v3, v1, radiusPt);

                // Each corner triangle keeps the parent's rotation order (v1 → m12 → m31 follows
                // v1 → v2 → v3).
                newFaces.Add(new[] { v1, m12, m31 });
                newFaces.Add(new[] { v2, m23, m12 });
                newFaces.Add(new[] { v3, m31, m23 });
                newFaces.Add(new[] { m12, m23, m31 });
            }

            // The caller's list is cleared and refilled instead of reassigned, because Build keeps
            // its own reference to it.
            faces.Clear();
            faces.AddRange(newFaces);
        }

        private static int GetOrCreateMidpoint(
            List<MeshVector3> vertices,
            Dictionary<long, int> edgeMid,
            int i0,
            int i1,
            float radiusPt)
        {
            long key = EdgeKey(i0, i1);
            if (edgeMid.TryGetValue(key, out int existing))
                return existing;

            MeshVector3 mid = MidpointOnSphere(vertices[i0], vertices[i1], radiusPt);
            // The new vertex's index is the list count just before the append.
            int index = vertices.Count;
            vertices.Add(mid);
            edgeMid[key] = index;
            return index;
        }

        /// <summary>
        /// Puts the smaller index in the high 32 bits, so (3, 7) and (7, 3) give the same key, (3
        /// &lt;&lt; 32) | 7. The uint cast keeps the low half from sign-extending into the high
        /// half.
        /// </summary>
        private static long EdgeKey(int a, int b)
        {
            int lo = Math.Min(a, b);
            int hi = Math.Max(a, b);
            return ((long)lo << 32) | (uint)hi;
        }

        /// <summary>
        /// The straight average of two points on the sphere lies inside it. ScaleToRadius pushes
        /// that point back out onto the surface at radiusPt.
        /// </summary>
        private static MeshVector3 MidpointOnSphere(MeshVector3 a, MeshVector3 b, float radiusPt)
        {
            float x = (a.X + b.X) * 0.5f;
            float y = (a.Y + b.Y) * 0.5f;
            float z = (a.Z + b.Z) * 0.5f;
            var mid = new MeshVector3(x, y, z);
            return ScaleToRadius(mid, radiusPt);
        }

        /// <summary>
        /// For a near-zero vector, Normalized falls back to (0, 0, 1), so the result becomes (0, 0,
        /// radiusPt).
        /// </summary>
        private static MeshVector3 ScaleToRadius(MeshVector3 v, float radiusPt)
        {
            MeshVector3 n = v.Normalized();
            return new MeshVector3(n.X * radiusPt, n.Y * radiusPt, n.Z * radiusPt);
        }
    }
}
