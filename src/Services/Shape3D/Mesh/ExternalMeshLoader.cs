// 목적: 외부 template_*.obj를 MeshData로 로드.
// 설명: v/f 최소 서브셋 파싱, 중심 정렬 후 최대 폭 100으로 스케일, 면은 앞의 세 인덱스만 사용한다.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace EVNERIA.Services.Shape3D.Mesh
{
    internal static class ExternalMeshLoader
    {
        /// <summary>
        /// Returns null when the path is blank or the file is missing, and also when the file
        /// yields no usable vertex or no usable face. Exceptions raised while reading the file are
        /// not caught here.
        /// </summary>
        internal static MeshData TryLoadObj(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            var vertices = new List<(float X, float Y, float Z)>();
            var faces = new List<(int A, int B, int C)>();

            // Reads the file one line at a time, so only the two coordinate and index lists are
            // held in memory.
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                // The prefix includes the space, so "vn" and "vt" lines do not match. A line whose
                // keyword is followed by a tab instead of a space is skipped as well.
                if (line.StartsWith("v ", StringComparison.Ordinal))
                {
                    // A null separator array makes Split break on any whitespace, and
                    // RemoveEmptyEntries absorbs runs of spaces.
                    string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // Coordinates after the third, such as a w component, are ignored. A line with
                    // fewer than three numbers, or with a number that does not parse, is dropped
                    // without error.
                    if (p.Length >= 4
                        && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                        && float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                        vertices.Add((x, y, z));
                    continue;
                }

                if (line.StartsWith("f ", StringComparison.Ordinal))
                {
                    string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // Only the first three corners are read, so the quad "f 1 2 3 4" yields only
                    // the triangle with zero-based indices 0, 1, 2.
                    if (p.Length >= 4
                        && TryParseFaceIndex(p[1], out int a)
                        && TryParseFaceIndex(p[2], out int b)
                        && TryParseFaceIndex(p[3], out int c))
                    {
                        // Indices are not checked against the vertex count at this point.
                        faces.Add((a, b, c));
                    }
                }
            }

            if (vertices.Count == 0 || faces.Count == 0)
                return null;

            // The centre is the mean of all vertices, not the middle of the bounding box. For x
            // values 0 and 10, cx is 5 and the span is 10, so the scale is 10 and the points map
            // to -50 and 50.
            CenterVertices(vertices, out float cx, out float cy, out float cz, out float scale);

            var outVertices = new List<MeshVector3>(vertices.Count);
            foreach ((float x, float y, float z) in vertices)
            {
                outVertices.Add(new MeshVector3((x - cx) * scale, (y - cy) * scale, (z - cz) * scale));
            }

            var indices = new List<int>(faces.Count * 3);
            foreach ((int a, int b, int c) in faces)
            {
                indices.Add(a);
                indices.Add(b);
                indices.Add(c);
            }

            return new MeshData(outVertices, indices);
        }

        /// <summary>
        /// Keeps only the text before the first slash, so "5/2/3" parses as 5 and becomes
        /// zero-based index 4. An index of 0, or a negative relative index such as -1 (which gives
        /// -2), returns false and rejects the whole face.
        /// </summary>
        private static bool TryParseFaceIndex(string token, out int index)
        {
            index = 0;
            int slash = token.IndexOf('/');
            if (slash >= 0)
                token = token.Substring(0, slash);

            if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rawIndex))
                return false;

            index = rawIndex - 1;
            return index >= 0;
        }

        /// <summary>
        /// Sums the vertices and tracks the per-axis minimum and maximum in a single pass. The
        /// centre comes from the sums and the scale from the extents.
        /// </summary>
        private static void CenterVertices(List<(float X, float Y, float Z)> vertices, out float cx, out float cy, out float cz, out float scale)
        {
            cx = cy = cz = 0f;
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach ((float x, float y, float z) in vertices)
            {
                cx += x;
                cy += y;
                cz += z;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                minZ = Math.Min(minZ, z);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
                maxZ = Math.Max(maxZ, z);
            }

            // The floor of 1 prevents division by zero. TryLoadObj already ensures that at least
            // one vertex exists.
            int n = Math.Max(1, vertices.Count);
            cx /= n;
            cy /= n;
            cz /= n;

            float span = Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ));
            // Scaling makes the largest extent 100. When every vertex coincides, the span is about
            // 0, so the scale stays 1 instead of dividing by zero.
            scale = span > 1e-6f ? 100f / span : 1f;
        }
    }
}
