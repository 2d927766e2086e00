/*
 * Builds a flat quad mesh and derives sample points from it. Build lays a grid of vertices over a
 * plain rectangle, a bilinear four-corner patch or a rectangle clipped to an outline. It then
 * refines the quads in place a set number of times, either by splitting at midpoints or by
 * Catmull-Clark smoothing, and records the unique edges, bounds and slide offset.
 * CollectPlacementPoints reads that mesh to produce sphere positions in one of several modes, and
 * most modes drop repeats by rounding positions to thousandths. PlaneSubdivideHeightProjection
 * turns mesh-local positions into slide positions, adding an oblique shift for height when height
 * displacement is on.
 */
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.PlaneSubdivide
{
    /// <summary>
    /// Planar subdivision (true plane or clipped quad patch): UV grid → quads → 0..N subdivision steps (midpoint or Catmull-Clark).
    /// Optional clip to an ordered outline.
    /// </summary>
    internal static class PlaneSubdivideGeometry
    {
        /// <summary>
        /// Normalize runs before any option is read, and a null opt falls back to default options.
        /// A selection then sets the width and height. The subdivision loop appends to the same
        /// vertex list the grid was built in, so vertex indices stay valid from level to level.
        /// Each level turns every quad into four: a 2×2 grid has 4 quads, which become 16 after one
        /// level and 64 after two.
        /// </summary>
        internal static PlaneSubdivideMesh Build(PlaneSubdivideOptions opt, PlaneSubdivideSelectionInfo selection = null,
            float? slideCenterX = null, float? slideCenterY = null)
        {
            opt = opt?.Clone() ?? new PlaneSubdivideOptions();
            opt.Normalize();
            if (selection != null)
            {
                opt.WidthPt = selection.WidthPt;
                opt.HeightPt = selection.HeightPt;
            }

            var vertices = new List<(float X, float Y)>();
            var quads = new List<int[]>();

            // The quad patch needs exactly four outline points and wins over clipping. Clipping
            // needs at least three. Any other case, including no selection, falls back to the
            // plain rectangle.
            if (selection != null && selection.IsQuadPatch && selection.OutlineLocal.Count == 4)
                BuildQuadPatchGrid(vertices, quads, selection.OutlineLocal, opt.SegmentsX, opt.SegmentsY);
            else if (selection != null && selection.ClipToOutline && selection.OutlineLocal.Count >= 3)
                BuildClippedGrid(vertices, quads, selection.OutlineLocal, opt.WidthPt, opt.HeightPt, opt.SegmentsX, opt.SegmentsY);
            else
                BuildRectGrid(vertices, quads, opt.WidthPt, opt.HeightPt, opt.SegmentsX, opt.SegmentsY);

            for (int level = 0; level < opt.SubdivideLevels; level++)
                quads = opt.Algorithm == PlaneSubdivideAlgorithm.CatmullClark
                    ? SubdivideQuadsCatmullClarkOnce(vertices, quads)
                    : SubdivideQuadsMidpointOnce(vertices, quads);

            // Edges and bounds are taken only after the last subdivision level, so they describe
            // the final mesh.
            var edges = CollectUniqueEdges(quads);
            ComputeBounds(vertices, out float minX, out float minY, out float maxX, out float maxY);

            float originSlideX = 0;
            float originSlideY = 0;
            // A selection supplies its own offset. Otherwise, when both centre values are given,
            // the offset moves the centre of the bounding box onto them. For example, bounds from
            // 0 to 100 with slideCenterX 300 give originSlideX 300 − 50 = 250. With neither, the
            // offset stays 0.
            if (selection != null)
            {
                originSlideX = selection.OriginSlideX;
                originSlideY = selection.OriginSlideY;
            }
            else if (slideCenterX.HasValue && slideCenterY.HasValue)
            {
                originSlideX = slideCenterX.Value - (minX + maxX) * 0.5f;
                originSlideY = slideCenterY.Value - (minY + maxY) * 0.5f;
            }

            return new PlaneSubdivideMesh(vertices, edges, quads, minX, minY, maxX, maxY, originSlideX, originSlideY);
        }

        /// <summary>
        /// Returns 0 at once when spheres are off. Otherwise it builds the whole mesh, with no
        /// slide centre, only to count the placement points, so it costs as much as a real Build.
        /// </summary>
        internal static int EstimateSphereCount(PlaneSubdivideOptions opt, PlaneSubdivideSelectionInfo selection = null)
        {
            opt = opt?.Clone() ?? new PlaneSubdivideOptions();
            opt.Normalize();
            if (!opt.KeepSpheres)
                return 0;
            var mesh = Build(opt, selection);
            return CollectPlacementPoints(mesh, opt).Count;
        }

        /// <summary>World (slide pt) sample points for sphere placement, deduplicated where applicable.</summary>
        internal static List<(float X, float Y)> CollectPlacementPoints(PlaneSubdivideMesh mesh, PlaneSubdivideOptions opt)
        {
            var result = new List<(float X, float Y)>();
            if (mesh == null || opt == null)
                return result;

            // Normalize is called on the caller's options object here. A Placement value that
            // matches no case adds no points and returns an empty list.
            opt.Normalize();
            switch (opt.Placement)
            {
                case PlaneSubdividePlacementMode.Vertices:
                    // Every entry in the vertex list is returned as is. This includes any vertex
                    // that no remaining quad refers to, such as grid points whose quads were
                    // removed by clipping.
                    foreach (var v in mesh.Vertices)
                        result.Add(v);
                    break;
                case PlaneSubdividePlacementMode.EdgeMidpoints:
                    AddUniqueEdgeMidpoints(mesh, result);
                    break;
                case PlaneSubdividePlacementMode.EdgeUniform:
                    SampleEdgesUniform(mesh, opt.EdgeSampleSpacingPt, result);
                    break;
                case PlaneSubdividePlacementMode.FaceCenters:
                    AddFaceCenters(mesh, result);
                    break;
                case PlaneSubdividePlacementMode.FaceGrid:
                    AddFaceGrid(mesh, opt.FaceGridDivisions, result);
                    break;
                case PlaneSubdividePlacementMode.FacePoisson:
                    AddFacePoisson(mesh, opt, result);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Vertices are laid out row by row, (segX+1)·(segY+1) in all, with index j·(segX+1)+i. For
        /// example, segX 2, segY 1, w 100 and h 50 give x = 0, 50, 100 on the rows y = 0 and y =
        /// 50.
        /// </summary>
        private static void BuildRectGrid(List<(float X, float Y)> vertices, List<int[]> quads, float w, float h, int segX, int segY)
        {
            for (int j = 0; j <= segY; j++)
            for (int i = 0; i <= segX; i++)
                vertices.Add((i / (float)segX * w, j / (float)segY * h));

            AddRectTopology(quads, segX, segY);
        }

        /// <summary>
        /// Corner 0 maps to (u,v)=(0,0), corner 1 to (1,0), corner 2 to (1,1) and corner 3 to
        /// (0,1). The outline order therefore fixes how the grid is oriented. The indexing matches
        /// BuildRectGrid, so the same topology applies.
        /// </summary>
        private static void BuildQuadPatchGrid(List<(float X, float Y)> vertices, List<int[]> quads,
            IList<(float X, float Y)> corners, int segX, int segY)
        {
            var (p0, p1, p2, p3) = (corners[0], corners[1], corners[2], corners[3]);
            for (int j = 0; j <= segY; j++)
            for (int i = 0; i <= segX; i++)
            {
                float u = i / (float)segX;
                float v = j / (float)segY;
                vertices.Add(Bilinear(p0, p1, p2, p3, u, v));
            }
            AddRectTopology(quads, segX, segY);
        }

        private static void BuildClippedGrid(List<(float X, float Y)> vertices, List<int[]> quads,
            IList<(float X, float Y)> outline, float w, float h, int segX, int segY)
        {
            // The grid spans 0..w by 0..h, so the outline has to be in the same local coordinates
            // for the test to mean anything.
            BuildRectGrid(vertices, quads, w, h, segX, segY);
            var keep = new List<int[]>();
            foreach (var q in quads)
            {
                var a = vertices[q[0]];
                var b = vertices[q[1]];
                var c = vertices[q[2]];
                var d = vertices[q[3]];
                float cx = (a.X + b.X + c.X + d.X) * 0.25f;
                float cy = (a.Y + b.Y + c.Y + d.Y) * 0.25f;
                // Each quad is kept or dropped whole, based only on whether its centroid lies
                // inside the outline. A quad that crosses the outline survives when its centre is
                // inside. The vertex list is left untouched, so the indices in the kept quads
                // still point to the right vertices.
                if (PointInPolygon(cx, cy, outline))
                    keep.Add(q);
            }
            quads.Clear();
            quads.AddRange(keep);
        }

        /// <summary>
        /// Each quad goes a → b → c → d: the grid point, its right neighbour, the point diagonally
        /// up-right, then the point above. For example, with segX 2 the row length is 3, so the
        /// quad at i=1, j=0 is {1, 2, 5, 4}.
        /// </summary>
        private static void AddRectTopology(List<int[]> quads, int segX, int segY)
        {
            int row = segX + 1;
            for (int j = 0; j < segY; j++)
            for (int i = 0; i < segX; i++)
            {
                int a = j * row + i;
                int b = a + 1;
                int c = a + row + 1;
                int d = a + row;
                quads.Add(new[] { a, b, c, d });
            }
        }

        private static List<int[]> SubdivideQuadsMidpointOnce(List<(float X, float Y)> vertices, List<int[]> quads)
        {
            // The map from edge key to midpoint index lives for the whole pass. Two quads that
            // share an edge therefore get the same midpoint vertex and stay connected. Each quad's
            // centre vertex is new and belongs to that quad only.
            var edgeMid = new Dictionary<long, int>();
            var result = new List<int[]>(quads.Count * 4);

            foreach (var q in quads)
            {
                // Null or short entries are skipped and give no children, so the result can hold
                // fewer than four times the input count.
                if (q == null || q.Length < 4) continue;
                int v0 = q[0], v1 = q[1], v2 = q[2], v3 = q[3];
                int m01 = GetOrCreateMidpoint(vertices, edgeMid, v0, v1);
                int m12 = GetOrCreateMidpoint(vertices, edgeMid, v1, v2);
                int m23 = GetOrCreateMidpoint(vertices, edgeMid, v2, v3);
                int m30 = GetOrCreateMidpoint(vertices, edgeMid, v3, v0);
                var a0 = vertices[v0];
                var a1 = vertices[v1];
                var a2 = vertices[v2];
                var a3 = vertices[v3];
                int center = vertices.Count;
                vertices.Add(((a0.X + a1.X + a2.X + a3.X) * 0.25f, (a0.Y + a1.Y + a2.Y + a3.Y) * 0.25f));
                // Each child keeps the original corner in the same slot it had in its parent. This
                // keeps the corner order consistent with the parent, so later passes and bilinear
                // sampling see the same orientation.
                result.Add(new[] { v0, m01, center, m30 });
                result.Add(new[] { m01, v1, m12, center });
                result.Add(new[] { center, m12, v2, m23 });
                result.Add(new[] { m30, center, m23, v3 });
            }
            return result;
        }

        private static List<int[]> SubdivideQuadsCatmullClarkOnce(List<(float X, float Y)> vertices, List<int[]> quads)
        {
            // Face points are the plain averages of the four corners, taken from the positions
            // before this pass. Face fi's point later becomes vertex facePointStart + fi.
            var facePoints = new List<(float X, float Y)>(quads.Count);
            foreach (var q in quads)
            {
                var a = vertices[q[0]];
                var b = vertices[q[1]];
                var c = vertices[q[2]];
                var d = vertices[q[3]];
                facePoints.Add(((a.X + b.X + c.X + d.X) * 0.25f, (a.Y + b.Y + c.Y + d.Y) * 0.25f));
            }

            // These maps give, for each edge key, the faces that use it, and for each vertex, the
            // faces and edges that touch it. An edge shared by two faces is added twice to each
            // endpoint's edge list, while a border edge is added once.
            var edgeFaces = new Dictionary<long, List<int>>();
            var vertexFaces = new Dictionary<int, List<int>>();
            var vertexEdges = new Dictionary<int, List<long>>();
            for (int fi = 0; fi < quads.Count; fi++)
            {
                var q = quads[fi];
                RegisterFaceEdge(edgeFaces, q[0], q[1], fi);
                RegisterFaceEdge(edgeFaces, q[1], q[2], fi);
                RegisterFaceEdge(edgeFaces, q[2], q[3], fi);
                RegisterFaceEdge(edgeFaces, q[3], q[0], fi);

                RegisterVertexFace(vertexFaces, q[0], fi);
                RegisterVertexFace(vertexFaces, q[1], fi);
                RegisterVertexFace(vertexFaces, q[2], fi);
                RegisterVertexFace(vertexFaces, q[3], fi);
                RegisterVertexEdge(vertexEdges, q[0], q[1]);
                RegisterVertexEdge(vertexEdges, q[1], q[2]);
                RegisterVertexEdge(vertexEdges, q[2], q[3]);
                RegisterVertexEdge(vertexEdges, q[3], q[0]);
            }

            var edgePointByKey = new Dictionary<long, int>();
            // New positions for the existing vertices go into a separate array and are written
            // back only after the edge points are built. The edge points must read the old
            // positions.
            var updatedOriginal = new (float X, float Y)[vertices.Count];
            for (int v = 0; v < vertices.Count; v++)
            {
                int valence = vertexFaces.TryGetValue(v, out var touchedFaces) ? touchedFaces.Count : 0;
                // A vertex that no quad uses, for example one left behind by clipping, keeps its
                // position.
                if (valence == 0)
                {
                    updatedOriginal[v] = vertices[v];
                    continue;
                }

                float avgFaceX = 0, avgFaceY = 0;
                foreach (var fi in touchedFaces)
                {
                    avgFaceX += facePoints[fi].X;
                    avgFaceY += facePoints[fi].Y;
                }
                avgFaceX /= valence;
                avgFaceY /= valence;

                float avgMidX = 0, avgMidY = 0;
                int edgeCount = 0;
                if (vertexEdges.TryGetValue(v, out var edges))
                {
                    foreach (var ek in edges)
                    {
                        // The key is unpacked as (smaller, larger) index; see PackEdge.
                        int a = (int)(ek >> 32);
                        int b = (int)(ek & 0xffffffff);
                        var pa = vertices[a];
                        var pb = vertices[b];
                        avgMidX += (pa.X + pb.X) * 0.5f;
                        avgMidY += (pa.Y + pb.Y) * 0.5f;
                        edgeCount++;
                    }
                }
                if (edgeCount > 0)
                {
                    avgMidX /= edgeCount;
                    avgMidY /= edgeCount;
                }

                var p = vertices[v];
                float bndX = 0, bndY = 0;
                int bndCount = 0;
                if (edges != null)
                {
                    foreach (var ek in edges)
                    {
                        // Only edges used by a single face count as border edges. Because each one
                        // appears once in the list, bndCount is the number of border edges at this
                        // vertex.
                        if (edgeFaces[ek].Count != 1) continue;
                        int a = (int)(ek >> 32);
                        int b = (int)(ek & 0xffffffff);
                        bndX += (vertices[a].X + vertices[b].X) * 0.5f;
                        bndY += (vertices[a].Y + vertices[b].Y) * 0.5f;
                        bndCount++;
                    }
                }
                if (bndCount > 0)
                {
                    // A border vertex with two border edges moves to p/2 + (m1+m2)/4, where m1 and
                    // m2 are the midpoints of its border edges. For example, p=(0,0) with border
                    // neighbours at (−10,0) and (20,0) gives midpoints −5 and 10, a sum of 5, so x
                    // = (0 + 2.5) × 0.5 = 1.25. Any other count of border edges keeps p.
                    updatedOriginal[v] = valence == 1 || bndCount != 2
                        ? p
                        : ((p.X + bndX * 0.5f) * 0.5f, (p.Y + bndY * 0.5f) * 0.5f);
                    continue;
                }
                // Standard Catmull-Clark vertex rule (F + 2R + (n-3)P) / n. Example: an interior
                // grid vertex with valence 4 gets weight 1, so P' = (F + 2R + P) / 4. Border
                // vertices use the boundary rule above, and a corner with one face stays put.
                float itmOriginalWeight = valence > 0 ? (valence - 3f) : 0f;
                updatedOriginal[v] = (
                    (avgFaceX + 2f * avgMidX + itmOriginalWeight * p.X) / valence,
                    (avgFaceY + 2f * avgMidY + itmOriginalWeight * p.Y) / valence
                );
            }

            // Edge points are built from the pre-update vertex positions, as are the face points
            // captured above. Border edges with a single face keep the plain
            // midpoint, and interior edges average both endpoints with the two adjacent face
            // points.
            foreach (var kv in edgeFaces)
            {
                int a = (int)(kv.Key >> 32);
                int b = (int)(kv.Key & 0xffffffff);
                var pa = vertices[a];
                var pb = vertices[b];
                float mx = (pa.X + pb.X) * 0.5f;
                float my = (pa.Y + pb.Y) * 0.5f;
                if (kv.Value.Count == 2)
                {
                    var fp0 = facePoints[kv.Value[0]];
                    var fp1 = facePoints[kv.Value[1]];
                    mx = (pa.X + pb.X + fp0.X + fp1.X) * 0.25f;
                    my = (pa.Y + pb.Y + fp0.Y + fp1.Y) * 0.25f;
                }
                // The order in which the dictionary is walked decides the numbering of the edge
                // points. The subdivision step below finds them by key, not by position.
                edgePointByKey[kv.Key] = vertices.Count;
                vertices.Add((mx, my));
            }

            // The old vertices keep indices 0..n−1 and only their coordinates change. The quads
            // built below can therefore still use the original corner indices.
            for (int i = 0; i < updatedOriginal.Length; i++)
                vertices[i] = updatedOriginal[i];

            int facePointStart = vertices.Count;
            for (int i = 0; i < facePoints.Count; i++)
                vertices.Add(facePoints[i]);

            var result = new List<int[]>(quads.Count * 4);
            for (int fi = 0; fi < quads.Count; fi++)
            {
                var q = quads[fi];
                int v0 = q[0], v1 = q[1], v2 = q[2], v3 = q[3];
                int f = facePointStart + fi;
                // Every edge of every quad was registered above, so these lookups always find a
                // key.
                int e01 = edgePointByKey[PackEdge(v0, v1)];
                int e12 = edgePointByKey[PackEdge(v1, v2)];
                int e23 = edgePointByKey[PackEdge(v2, v3)];
                int e30 = edgePointByKey[PackEdge(v3, v0)];
                result.Add(new[] { v0, e01, f, e30 });
                result.Add(new[] { e01, v1, e12, f });
                result.Add(new[] { f, e12, v2, e23 });
                result.Add(new[] { e30, f, e23, v3 });
            }
            return result;
        }

        /// <summary>
        /// Collects the indices of the faces that use an edge. One face means a border edge and two
        /// faces means an interior edge.
        /// </summary>
        private static void RegisterFaceEdge(Dictionary<long, List<int>> map, int a, int b, int faceIndex)
        {
            long key = PackEdge(a, b);
            if (!map.TryGetValue(key, out var touchers))
            {
                touchers = new List<int>(2);
                map[key] = touchers;
            }
            touchers.Add(faceIndex);
        }

        private static void RegisterVertexFace(Dictionary<int, List<int>> map, int v, int faceIndex)
        {
            if (!map.TryGetValue(v, out var touched))
            {
                touched = new List<int>(4);
                map[v] = touched;
            }
            touched.Add(faceIndex);
        }

        /// <summary>
        /// Adds the edge key to the lists of both endpoints. It is called once per face, so an edge
        /// is recorded as many times as faces use it.
        /// </summary>
        private static void RegisterVertexEdge(Dictionary<int, List<long>> map, int a, int b)
        {
            long key = PackEdge(a, b);
            if (!map.TryGetValue(a, out var edgesA))
            {
                edgesA = new List<long>(4);
                map[a] = edgesA;
            }
            edgesA.Add(key);
            if (!map.TryGetValue(b, out var edgesB))
            {
                edgesB = new List<long>(4);
                map[b] = edgesB;
            }
            edgesB.Add(key);
        }

        /// <summary>
        /// The smaller index goes in the high 32 bits and the larger one, as unsigned, in the low
        /// 32 bits. This makes (a,b) and (b,a) the same key. For example, both PackEdge(7,3) and
        /// PackEdge(3,7) give 3&lt;&lt;32 | 7.
        /// </summary>
        private static long PackEdge(int a, int b)
        {
            if (a > b) (a, b) = (b, a);
            return ((long)a << 32) | (uint)b;
        }

        /// <summary>
        /// On first sight of an edge it appends the midpoint and records its index. Later calls for
        /// the same edge, in either direction, return that index without adding a vertex.
        /// </summary>
        private static int GetOrCreateMidpoint(List<(float X, float Y)> vertices, Dictionary<long, int> edgeMid, int a, int b)
        {
            long key = PackEdge(a, b);
            if (edgeMid.TryGetValue(key, out int idx))
                return idx;
            var pa = vertices[a];
            var pb = vertices[b];
            idx = vertices.Count;
            vertices.Add(((pa.X + pb.X) * 0.5f, (pa.Y + pb.Y) * 0.5f));
            edgeMid[key] = idx;
            return idx;
        }

        /// <summary>
        /// Each edge is listed once, with the orientation of the first quad that used it. Invalid
        /// quad entries are skipped.
        /// </summary>
        private static List<(int A, int B)> CollectUniqueEdges(IList<int[]> quads)
        {
            var set = new HashSet<long>();
            var edges = new List<(int A, int B)>();
            foreach (var q in quads)
            {
                if (q == null || q.Length < 4) continue;
                AddEdge(set, edges, q[0], q[1]);
                AddEdge(set, edges, q[1], q[2]);
                AddEdge(set, edges, q[2], q[3]);
                AddEdge(set, edges, q[3], q[0]);
            }
            return edges;
        }

        private static void AddEdge(HashSet<long> set, List<(int A, int B)> edges, int a, int b)
        {
            long key = PackEdge(a, b);
            if (set.Add(key))
                edges.Add((a, b));
        }

        /// <summary>
        /// Edges are already unique by index. The position check here only removes midpoints that
        /// land on the same spot within a thousandth.
        /// </summary>
        private static void AddUniqueEdgeMidpoints(PlaneSubdivideMesh mesh, List<(float X, float Y)> result)
        {
            var seen = new HashSet<long>();
            foreach (var e in mesh.Edges)
            {
                int a = e.A;
                int b = e.B;
                var pa = mesh.Vertices[a];
                var pb = mesh.Vertices[b];
                float mx = (pa.X + pb.X) * 0.5f;
                float my = (pa.Y + pb.Y) * 0.5f;
                long key = QuantizeKey(mx, my);
                if (seen.Add(key))
                    result.Add((mx, my));
            }
        }

        private static void SampleEdgesUniform(PlaneSubdivideMesh mesh, float spacing, List<(float X, float Y)> result)
        {
            // The spacing is raised to at least 4 pt, and edges shorter than 0.5 pt are skipped.
            // The edge is cut into n = floor(len/spacing) equal steps, with at least one step, so
            // the real spacing is never smaller than requested. For example, a 25 pt edge with 10
            // pt spacing gives n=2 and samples at t = 0, 0.5 and 1, which are 12.5 pt apart.
            spacing = Math.Max(4f, spacing);
            var seen = new HashSet<long>();
            foreach (var e in mesh.Edges)
            {
                int a = e.A;
                int b = e.B;
                var pa = mesh.Vertices[a];
                var pb = mesh.Vertices[b];
                float dx = pb.X - pa.X;
                float dy = pb.Y - pa.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 0.5) continue;
                int n = Math.Max(1, (int)Math.Floor(len / spacing));
                for (int i = 0; i <= n; i++)
                {
                    float t = i / (float)n;
                    float x = pa.X + dx * t;
                    float y = pa.Y + dy * t;
                    // Both endpoints are sampled on every edge. Vertices shared by neighbouring
                    // edges are therefore produced several times and collapse to one point here.
                    long key = QuantizeKey(x, y);
                    if (seen.Add(key))
                        result.Add((x, y));
                }
            }
        }

        /// <summary>
        /// Adds one centroid per valid quad and removes no repeats.
        /// </summary>
        private static void AddFaceCenters(PlaneSubdivideMesh mesh, List<(float X, float Y)> result)
        {
            foreach (var q in mesh.Quads)
            {
                if (q == null || q.Length < 4) continue;
                var a = mesh.Vertices[q[0]];
                var b = mesh.Vertices[q[1]];
                var c = mesh.Vertices[q[2]];
                var d = mesh.Vertices[q[3]];
                result.Add(((a.X + b.X + c.X + d.X) * 0.25f, (a.Y + b.Y + c.Y + d.Y) * 0.25f));
            }
        }

        /// <summary>
        /// Each quad is cut into divisions×divisions cells, and the centre of each cell is placed
        /// by bilinear interpolation over the quad's corners. For example, 2 divisions sample at u
        /// and v in {0.25, 0.75}. A value below 1 is treated as 1.
        /// </summary>
        private static void AddFaceGrid(PlaneSubdivideMesh mesh, int divisions, List<(float X, float Y)> result)
        {
            divisions = Math.Max(1, divisions);
            var seen = new HashSet<long>();
            foreach (var q in mesh.Quads)
            {
                if (q == null || q.Length < 4) continue;
                var a = mesh.Vertices[q[0]];
                var b = mesh.Vertices[q[1]];
                var c = mesh.Vertices[q[2]];
                var d = mesh.Vertices[q[3]];
                for (int j = 0; j < divisions; j++)
                for (int i = 0; i < divisions; i++)
                {
                    float u = (i + 0.5f) / divisions;
                    float v = (j + 0.5f) / divisions;
                    var p = Bilinear(a, b, c, d, u, v);
                    long key = QuantizeKey(p.X, p.Y);
                    if (seen.Add(key))
                        result.Add(p);
                }
            }
        }

        private static void AddFacePoisson(PlaneSubdivideMesh mesh, PlaneSubdivideOptions opt, List<(float X, float Y)> result)
        {
            // A fixed seed gives the same points on each run of the same runtime. One generator
            // serves all faces, so the points also depend on the order of the quads.
            var rng = new Random(opt.RandomSeed);
            // The minimum distance is 1.8 sphere radii, but never less than 6 pt. For example, a
            // radius of 5 gives 9 pt and a radius of 2 gives 6 pt.
            float minDist = Math.Max(opt.SphereRadiusPt * 1.8f, 6f);
            float minDist2 = minDist * minDist;
            var seen = new HashSet<long>();
            foreach (var q in mesh.Quads)
            {
                if (q == null || q.Length < 4) continue;
                var a = mesh.Vertices[q[0]];
                var b = mesh.Vertices[q[1]];
                var c = mesh.Vertices[q[2]];
                var d = mesh.Vertices[q[3]];
                int want = Math.Max(0, opt.FacePoissonMinPerFace);
                var faceSamples = new List<(float X, float Y)>();
                // Sampling stops at the wanted count or after max(12, 24·want) tries. The spacing
                // test is made only against points of the same face. Points on neighbouring faces
                // are removed only when they round to the same key.
                int attempts = Math.Max(12, want * 24);
                for (int a0 = 0; a0 < attempts && faceSamples.Count < want; a0++)
                {
                    float u = (float)rng.NextDouble();
                    float v = (float)rng.NextDouble();
                    var p = Bilinear(a, b, c, d, u, v);
                    bool ok = true;
                    foreach (var s in faceSamples)
                    {
                        float dx = p.X - s.X;
                        float dy = p.Y - s.Y;
                        if (dx * dx + dy * dy < minDist2)
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (ok)
                        faceSamples.Add(p);
                }
                if (faceSamples.Count == 0 && want > 0)
                    faceSamples.Add(Bilinear(a, b, c, d, 0.5f, 0.5f));

                foreach (var s in faceSamples)
                {
                    long key = QuantizeKey(s.X, s.Y);
                    if (seen.Add(key))
                        result.Add(s);
                }
            }
        }

        /// <summary>
        /// Casts a ray from the point in the +x direction and flips the result at each outline edge
        /// that crosses the point's y-level to its right. An odd number of crossings means the
        /// point is inside. The outline is closed by pairing its last point with its first.
        /// </summary>
        private static bool PointInPolygon(float x, float y, IList<(float X, float Y)> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                float xi = poly[i].X, yi = poly[i].Y;
                float xj = poly[j].X, yj = poly[j].Y;
                if (((yi > y) != (yj > y)) &&
                    (x < (xj - xi) * (y - yi) / (yj - yi + 1e-6f) + xi))
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Mixes the four corners by (u,v). At (0.5, 0.5) the result is the plain average of all
        /// four.
        /// </summary>
        private static (float X, float Y) Bilinear((float X, float Y) p0, (float X, float Y) p1,
            (float X, float Y) p2, (float X, float Y) p3, float u, float v)
        {
            float wx = (1 - u) * (1 - v) * p0.X + u * (1 - v) * p1.X + u * v * p2.X + (1 - u) * v * p3.X;
            float wy = (1 - u) * (1 - v) * p0.Y + u * (1 - v) * p1.Y + u * v * p2.Y + (1 - u) * v * p3.Y;
            return (wx, wy);
        }

        /// <summary>
        /// Positions that round to the same thousandth of a point in both axes get the same key.
        /// This is how the placement modes drop repeated points.
        /// </summary>
        private static long QuantizeKey(float x, float y)
        {
            long xi = (long)Math.Round(x * 1000.0);
            long yi = (long)Math.Round(y * 1000.0);
            return (xi << 32) ^ yi;
        }

        private static void ComputeBounds(IList<(float X, float Y)> vertices, out float minX, out float minY, out float maxX, out float maxY)
        {
            // The min and max start at extreme values so the first vertex replaces them. An empty
            // list then sets all bounds to 0 so those extremes are never returned.
            minX = minY = float.MaxValue;
            maxX = maxY = float.MinValue;
            foreach (var v in vertices)
            {
                minX = Math.Min(minX, v.X);
                minY = Math.Min(minY, v.Y);
                maxX = Math.Max(maxX, v.X);
                maxY = Math.Max(maxY, v.Y);
            }

            if (vertices.Count == 0)
                minX = minY = maxX = maxY = 0;
        }
    }

    /// <summary>
    /// Maps mesh-plane positions to slide space; with height displacement the height is added
    /// through a fixed oblique offset for height cues.
    /// </summary>
    internal static class PlaneSubdivideHeightProjection
    {
        /// <summary>
        /// The same vector is added per point of height. For example, heightPt 10 shifts a point by
        /// +4.2 in X and −5.8 in Y.
        /// </summary>
        private const float ObliqueX = 0.42f;
        private const float ObliqueY = -0.58f;

        /// <summary>
        /// The mesh maps the point to its slide position first, then the height offset is added. A
        /// null mesh returns the local coordinates unchanged, without the height offset.
        /// </summary>
        internal static (float X, float Y) ToProjectedSlide(PlaneSubdivideMesh mesh, float localX, float localY, float heightPt)
        {
            if (mesh == null)
                return (localX, localY);
            float baseX = mesh.ToSlideX(localX);
            float baseY = mesh.ToSlideY(localY);
            float outX = baseX + heightPt * ObliqueX;
            float outY = baseY + heightPt * ObliqueY;
            return (outX, outY);
        }

        internal static (float X, float Y) ToFlatSlide(PlaneSubdivideMesh mesh, float localX, float localY)
        {
            if (mesh == null)
                return (localX, localY);
            return (mesh.ToSlideX(localX), mesh.ToSlideY(localY));
        }

        /// <summary>
        /// With height displacement off, or with no options given, heightPt is ignored and the flat
        /// mapping is used.
        /// </summary>
        internal static (float X, float Y) ToSlide(PlaneSubdivideMesh mesh, PlaneSubdivideOptions opt,
            float localX, float localY, float heightPt)
        {
            if (mesh == null)
                return (localX, localY);
            if (opt != null && opt.UsesHeightDisplacement)
                return ToProjectedSlide(mesh, localX, localY, heightPt);
            return ToFlatSlide(mesh, localX, localY);
        }
    }
}
