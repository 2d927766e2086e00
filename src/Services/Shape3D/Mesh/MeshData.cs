// 목적: 오프라인 템플릿 메쉬 컨테이너.
// 설명: GeodesicSphereMeshBuilder / ExternalMeshLoader 출력.
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>삼각형 인덱스로 정의된 3D 메쉬(템플릿 생성 전용).</summary>
    internal sealed class MeshData
    {
        /// <summary>
        /// A null argument becomes an empty array. Non-null lists are stored as passed, so later
        /// changes to them through other references show up here.
        /// </summary>
        internal MeshData(IReadOnlyList<MeshVector3> vertices, IReadOnlyList<int> indices)
        {
            Vertices = vertices ?? Array.Empty<MeshVector3>();
            Indices = indices ?? Array.Empty<int>();
        }

        internal IReadOnlyList<MeshVector3> Vertices { get; }
        internal IReadOnlyList<int> Indices { get; }
        /// <summary>
        /// Integer division drops any leftover indices, so seven indices count as two triangles.
        /// </summary>
        internal int TriangleCount => Indices.Count / 3;
    }

    /// <summary>오프라인 메쉬 단계에서 사용하는 단순 3D 벡터.</summary>
    internal readonly struct MeshVector3
    {
        internal MeshVector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal float X { get; }
        internal float Y { get; }
        internal float Z { get; }

        internal float Length()
        {
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        /// <summary>
        /// A vector shorter than 1e-6 returns (0, 0, 1) instead of dividing by a near-zero length.
        /// </summary>
        internal MeshVector3 Normalized()
        {
            float len = Length();
            if (len < 1e-6f)
                return new MeshVector3(0f, 0f, 1f);
            return new MeshVector3(X / len, Y / len, Z / len);
        }
    }
}
