/*
 * Holds one generated planar mesh and the display names for point placement modes. The mesh keeps
 * vertex positions in local coordinates, edges as pairs of vertex indices, quad faces as index
 * arrays, the local bounds, and a slide origin that maps local points onto the slide.
 */
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.PlaneSubdivide
{
    internal sealed class PlaneSubdivideMesh
    {
        internal PlaneSubdivideMesh(
            IList<(float X, float Y)> vertices,
            IList<(int A, int B)> edges,
            IList<int[]> quads,
            float minX,
            float minY,
            float maxX,
            float maxY,
            float originSlideX,
            float originSlideY)
        {
            // Null collections become empty arrays, so Vertices, Edges and Quads are never null;
            // non-null lists are stored as the same references that were passed in.
            Vertices = vertices ?? Array.Empty<(float, float)>();
            Edges = edges ?? Array.Empty<(int, int)>();
            Quads = quads ?? Array.Empty<int[]>();
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
            OriginSlideX = originSlideX;
            OriginSlideY = originSlideY;
        }

        internal IList<(float X, float Y)> Vertices { get; }
        internal IList<(int A, int B)> Edges { get; }
        internal IList<int[]> Quads { get; }
        internal float MinX { get; }
        internal float MinY { get; }
        internal float MaxX { get; }
        internal float MaxY { get; }
        internal float OriginSlideX { get; }
        internal float OriginSlideY { get; }
        /// <summary>
        /// The center is the midpoint of the stored bounds and not of the vertices; for example,
        /// MinX 0 and MaxX 280 give 140.
        /// </summary>
        internal float CenterX => (MinX + MaxX) * 0.5f;
        internal float CenterY => (MinY + MaxY) * 0.5f;

        /// <summary>
        /// Local to slide mapping is a plain offset with no scaling or rotation; for example,
        /// origin 100 plus local 20 gives slide 120.
        /// </summary>
        internal float ToSlideX(float localX) => OriginSlideX + localX;
        internal float ToSlideY(float localY) => OriginSlideY + localY;
    }

    internal static class PlaneSubdividePlacementNames
    {
        internal static readonly string[] All =
        {
            "顶点",
            "边中点",
            "沿边均匀",
            "面心",
            "面内网格",
            "面内 Poisson"
        };
    }
}
