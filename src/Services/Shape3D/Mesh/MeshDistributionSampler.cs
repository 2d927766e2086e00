/*
 * Generates point positions and normals for distributing items on the surface of reference
 * geometry, across several nested shells, or through its volume. SamplePoints dispatches on the
 * request's mode to a surface, shell or volume generator. Surface points are snapped to the
 * geometry and volume points are density-warped, then both are region-filtered and wrapped with
 * normals. Finally, unless overlap is allowed or the spacing is tiny, a greedy pass keeps only
 * points at least the minimum separation apart. The older Sample entry takes mode, pattern, mesh
 * and radius directly and runs a parallel raw-or-separated path over the same low-level
 * generators. Seeded calls build their own Random, while unseeded calls all draw from one shared
 * generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVNERIA.Services;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>
    /// Samples point positions on or inside reference geometry: surface, layered shell, or volume.
    /// </summary>
    internal static class MeshDistributionSampler
    {
        /// <summary>
        /// Used by every sampler whose seed is null, so unseeded calls continue one common random
        /// sequence instead of restarting it; a seeded call never touches this instance.
        /// </summary>
        private static readonly Random SharedRandom = new Random();

        /// <summary>Area-weighted uniform points over the mesh triangles.</summary>
        internal static List<MeshVector3> SampleSurfaceUniform(MeshData mesh, int count, int? seed = null)
        {
            // Capacity is clamped at zero because a negative count would make the List constructor
            // throw before the early return below is reached.
            var points = new List<MeshVector3>(Math.Max(0, count));
            if (mesh == null || count <= 0 || mesh.TriangleCount == 0)
                return points;

            var rnd = seed.HasValue ? new Random(seed.Value) : SharedRandom;
            // The prefix-sum array lets one uniform draw over the total area land in a triangle
            // with probability proportional to that triangle's area.
            var cumulative = BuildTriangleCumulativeAreas(mesh, out var totalArea);
            // A mesh whose triangles are all degenerate would leave nothing to pick from, so it
            // yields no points rather than dividing by a near-zero area.
            if (totalArea < 1e-6f)
                return points;

            for (int i = 0; i < count; i++)
            {
                float pick = (float)rnd.NextDouble() * totalArea;
                // The pick lies in [0, totalArea), so the search always returns a valid triangle
                // index.
                int triangleIndex = FindTriangleIndex(cumulative, pick);
                points.Add(SamplePointOnTriangle(mesh, triangleIndex, rnd));
            }

            return points;
        }

        /// <summary>Golden-angle points on an ellipsoid outer shell (semi-axes X/Y/Z).</summary>
        internal static List<MeshVector3> SampleSurfaceFibonacciEllipsoid(float axisX, float axisY, float axisZ, int count)
        {
            var points = new List<MeshVector3>(Math.Max(0, count));
            if (count <= 0)
                return points;

            // Each semi-axis is floored at 0.5, which also keeps the divisions in the denominator
            // below away from zero.
            axisX = Math.Max(0.5f, axisX);
            axisY = Math.Max(0.5f, axisY);
            axisZ = Math.Max(0.5f, axisZ);

            // The golden angle, π(3 − √5), is about 2.39996 radians (about 137.5°); stepping the
            // longitude by it keeps successive points from lining up in meridians.
            double goldenAngle = Math.PI * (3.0 - Math.Sqrt(5.0));

            for (int i = 0; i < count; i++)
            {
                // The half-step offset spaces z = 1 − 2u evenly inside (−1, 1) without hitting the
                // poles; with count = 4, u = 0.125 gives z = 0.75 and the last point gives z =
                // −0.75.
                double u = (i + 0.5) / count;
                double phi = Math.Acos(1.0 - 2.0 * u);
                double theta = i * goldenAngle;
                float nx = (float)(Math.Sin(phi) * Math.Cos(theta));
                float ny = (float)(Math.Sin(phi) * Math.Sin(theta));
                float nz = (float)Math.Cos(phi);
                // For unit direction n, dividing n by sqrt(Σ n_k² / axis_k²) gives the point where
                // the ray meets the ellipsoid, since that point then satisfies (x/a)² + (y/b)² +
                // (z/c)² = 1.
                float denom = (float)Math.Sqrt(
                    (nx * nx) / (axisX * axisX) +
                    (ny * ny) / (axisY * axisY) +
                    (nz * nz) / (axisZ * axisZ));
                if (denom < 1e-6f)
                {
                    points.Add(new MeshVector3(0, 0, axisZ));
                    continue;
                }

                // Scaling the unit direction by 1/denom places each point exactly on the ellipsoid
                // shell, not on a sphere that is later squashed.
                float inv = 1f / denom;
                points.Add(new MeshVector3(nx * inv, ny * inv, nz * inv));
            }

            return points;
        }

        /// <summary>
        /// Same golden-spiral layout as the ellipsoid variant but on a sphere of the given radius
        /// (floored at 0.5), so the points are spread deterministically and nearly evenly by area;
        /// the output depends only on radius and count.
        /// </summary>
        internal static List<MeshVector3> SampleSurfaceFibonacci(float radius, int count)
        {
            var points = new List<MeshVector3>(Math.Max(0, count));
            if (count <= 0)
                return points;

            radius = Math.Max(0.5f, radius);
            double goldenAngle = Math.PI * (3.0 - Math.Sqrt(5.0));

            for (int i = 0; i < count; i++)
            {
                double u = (i + 0.5) / count;
                double phi = Math.Acos(1.0 - 2.0 * u);
                double theta = i * goldenAngle;
                float x = (float)(radius * Math.Sin(phi) * Math.Cos(theta));
                float y = (float)(radius * Math.Sin(phi) * Math.Sin(theta));
                float z = (float)(radius * Math.Cos(phi));
                points.Add(new MeshVector3(x, y, z));
            }

            return points;
        }

        /// <summary>
        /// Draws points uniformly through a solid ball; a seed makes the result repeatable, and no
        /// seed uses the shared generator.
        /// </summary>
        internal static List<MeshVector3> SampleVolumeUniform(float radius, int count, int? seed = null)
        {
            var points = new List<MeshVector3>(Math.Max(0, count));
            if (count <= 0)
                return points;

            radius = Math.Max(0.5f, radius);
            var rnd = seed.HasValue ? new Random(seed.Value) : SharedRandom;

            for (int i = 0; i < count; i++)
            {
                double u = rnd.NextDouble();
                double v = rnd.NextDouble();
                double w = rnd.NextDouble();
                float theta = (float)(2.0 * Math.PI * u);
                // acos(2v − 1) makes cos φ uniform on [−1, 1], which spreads directions evenly
                // over the sphere instead of bunching them at the poles.
                float phi = (float)Math.Acos(2.0 * v - 1.0);
                // The cube root makes the radius follow volume: half the draws fall inside r ≈
                // 0.794·radius, the radius that holds half the ball's volume.
                float r = radius * (float)Math.Pow(w, 1.0 / 3.0);
                float x = r * (float)(Math.Sin(phi) * Math.Cos(theta));
                float y = r * (float)(Math.Sin(phi) * Math.Sin(theta));
                float z = r * (float)Math.Cos(phi);
                points.Add(new MeshVector3(x, y, z));
            }

            return points;
        }

        /// <summary>
        /// Legacy entry point: count ≤ 0 gives an empty list, and otherwise the call returns a raw
        /// pattern or a spacing-filtered one, which can hold fewer than count points.
        /// </summary>
        internal static List<MeshVector3> Sample(
            Shape3DMeshDistributionService.DistributionMode mode,
            Shape3DMeshDistributionService.DistributionPattern pattern,
            MeshData mesh,
            float radius,
            int count,
            bool allowOverlap,
            float minSeparationPt)
        {
            if (count <= 0)
                return new List<MeshVector3>();

            // Separations under 0.01 are treated as no constraint, which also covers zero and
            // negative values.
            if (allowOverlap || minSeparationPt < 0.01f)
                return SampleRaw(mode, pattern, mesh, radius, count);

            return SampleSeparated(mode, pattern, mesh, radius, count, minSeparationPt);
        }

        /// <summary>
        /// Surface mode with the Uniform pattern uses the radius-based Fibonacci sphere and ignores
        /// the mesh, while any other surface pattern samples the mesh by area; non-surface modes
        /// use the regular or random ball fill.
        /// </summary>
        private static List<MeshVector3> SampleRaw(
            Shape3DMeshDistributionService.DistributionMode mode,
            Shape3DMeshDistributionService.DistributionPattern pattern,
            MeshData mesh,
            float radius,
            int count)
        {
            if (mode == Shape3DMeshDistributionService.DistributionMode.Surface)
            {
                return pattern == Shape3DMeshDistributionService.DistributionPattern.Uniform
                    ? SampleSurfaceFibonacci(radius, count)
                    : SampleSurfaceUniform(mesh, count);
            }

            return pattern == Shape3DMeshDistributionService.DistributionPattern.Uniform
                ? SampleVolumeRegular(radius, count)
                : SampleVolumeUniform(radius, count);
        }

        /// <summary>
        /// Spaced points come from two strategies. Deterministic Uniform patterns are
        /// over-generated and thinned. Random patterns use repeated small seeded batches with
        /// rejection until enough points are accepted or the attempt budget runs out.
        /// </summary>
        private static List<MeshVector3> SampleSeparated(
            Shape3DMeshDistributionService.DistributionMode mode,
            Shape3DMeshDistributionService.DistributionPattern pattern,
            MeshData mesh,
            float radius,
            int count,
            float minSeparationPt)
        {
            if (pattern == Shape3DMeshDistributionService.DistributionPattern.Uniform)
            {
                // The pool is 10× the target, at least target + 4, and capped at 480; count 20
                // gives 200 candidates, while count 60 gives 480. Because the pattern is
                // recomputed for the larger count, the kept points are spread over the whole
                // shape.
                int poolSize = Math.Min(Math.Max(count * 10, count + 4), 480);
                var pool = SampleRaw(mode, pattern, mesh, radius, poolSize);
                return TakeSeparated(pool, minSeparationPt, count);
            }

            var accepted = new List<MeshVector3>(count);
            int attempts = 0;
            // This bounds the loop when the separation cannot be met; each attempt draws 6
            // candidates, so count 2 allows 800 attempts (4,800 candidates) before returning what
            // was accepted.
            int maxAttempts = Math.Max(count * 300, 800);
            int seedBase = Environment.TickCount;

            while (accepted.Count < count && attempts < maxAttempts)
            {
                attempts++;
                // Each attempt reseeds from the tick count plus the attempt number, so successive
                // batches differ. Unlike the shared generator, this leaves other callers' random
                // sequences untouched.
                var batch = SampleRandomBatch(mode, mesh, radius, 6, seedBase + attempts);
                foreach (var candidate in batch)
                {
                    if (accepted.Count >= count)
                        break;
                    if (!IsTooClose(candidate, accepted, minSeparationPt))
                        accepted.Add(candidate);
                }
            }

            return accepted;
        }

        private static List<MeshVector3> SampleRandomBatch(
            Shape3DMeshDistributionService.DistributionMode mode,
            MeshData mesh,
            float radius,
            int batchSize,
            int seed)
        {
            return mode == Shape3DMeshDistributionService.DistributionMode.Surface
                ? SampleSurfaceUniform(mesh, batchSize, seed)
                : SampleVolumeUniform(radius, batchSize, seed);
        }

        /// <summary>
        /// Greedy first-fit in candidate order: a point is kept if it is far enough from every
        /// point already kept, so earlier candidates take precedence and the result can be shorter
        /// than targetCount.
        /// </summary>
        private static List<MeshVector3> TakeSeparated(
            IList<MeshVector3> candidates,
            float minSeparationPt,
            int targetCount)
        {
            var accepted = new List<MeshVector3>(targetCount);
            foreach (var candidate in candidates)
            {
                if (accepted.Count >= targetCount)
                    break;
                if (!IsTooClose(candidate, accepted, minSeparationPt))
                    accepted.Add(candidate);
            }

            return accepted;
        }

        /// <summary>
        /// Checks the point against every accepted point, so the cost grows with the size of the
        /// accepted list.
        /// </summary>
        private static bool IsTooClose(MeshVector3 point, IList<MeshVector3> accepted, float minSeparationPt)
        {
            float minSq = minSeparationPt * minSeparationPt;
            foreach (var other in accepted)
            {
                float dx = point.X - other.X;
                float dy = point.Y - other.Y;
                float dz = point.Z - other.Z;
                // Compares squared distances, avoiding a square root; a point at exactly the
                // minimum separation is not too close.
                if ((dx * dx) + (dy * dy) + (dz * dz) < minSq)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A deterministic fill of the ball. It uses golden-spiral directions, with radii taken
        /// from a √2 stride through [0, 1) and cube-rooted to follow volume. For example, i = 1
        /// gives frac(1.914) = 0.914, whose cube root ≈ 0.970 of the radius.
        /// </summary>
        internal static List<MeshVector3> SampleVolumeRegular(float radius, int count)
        {
            var points = new List<MeshVector3>(Math.Max(0, count));
            if (count <= 0)
                return points;

            radius = Math.Max(0.5f, radius);
            double goldenAngle = Math.PI * (3.0 - Math.Sqrt(5.0));

            for (int i = 0; i < count; i++)
            {
                double u = (i + 0.5) / count;
                double phi = Math.Acos(1.0 - 2.0 * u);
                double theta = goldenAngle * i;
                // The radius takes its own even steps (by the square root of 2), apart from the u
                // that sets latitude and the golden-angle longitude, so every latitude reaches
                // from the centre out to the surface.
                float r = radius * (float)Math.Pow((i * Math.Sqrt(2.0) + 0.5) % 1.0, 1.0 / 3.0);
                float x = (float)(r * Math.Sin(phi) * Math.Cos(theta));
                float z = (float)(r * Math.Sin(phi) * Math.Sin(theta));
                float y = (float)(r * Math.Cos(phi));
                // Taken with the swapped local names, the stored vector is (r·sinφ·cosθ,
                // r·sinφ·sinθ, r·cosφ), the same axis layout as the other sphere samplers.
                points.Add(new MeshVector3(x, z, y));
            }

            return points;
        }

        /// <summary>
        /// Entry i holds the summed area of triangles 0..i, so the array is non-decreasing and its
        /// last entry equals totalArea.
        /// </summary>
        private static float[] BuildTriangleCumulativeAreas(MeshData mesh, out float totalArea)
        {
            int triangleCount = mesh.TriangleCount;
            var cumulative = new float[triangleCount];
            totalArea = 0;

            for (int i = 0; i < triangleCount; i++)
            {
                totalArea += TriangleArea(mesh, i);
                cumulative[i] = totalArea;
            }

            return cumulative;
        }

        /// <summary>
        /// A lower-bound binary search returns the first index whose cumulative area is ≥ pick.
        /// With cumulative [1, 3, 6] and pick 2.5, it returns 1. A zero-area triangle repeats the
        /// previous sum, so it is chosen only when pick equals that sum exactly.
        /// </summary>
        private static int FindTriangleIndex(float[] cumulative, float pick)
        {
            int lo = 0;
            int hi = cumulative.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (pick <= cumulative[mid])
                    hi = mid;
                else
                    lo = mid + 1;
            }

            return lo;
        }

        /// <summary>
        /// Reads three consecutive entries of the index buffer, so Indices is laid out as a flat
        /// triangle list.
        /// </summary>
        private static MeshVector3 SamplePointOnTriangle(MeshData mesh, int triangleIndex, Random rnd)
        {
            int i0 = mesh.Indices[triangleIndex * 3];
            int i1 = mesh.Indices[triangleIndex * 3 + 1];
            int i2 = mesh.Indices[triangleIndex * 3 + 2];
            var v0 = mesh.Vertices[i0];
            var v1 = mesh.Vertices[i1];
            var v2 = mesh.Vertices[i2];

            float r1 = (float)rnd.NextDouble();
            float r2 = (float)rnd.NextDouble();
            // Two uniform draws cover the unit square. Reflecting the half outside r1 + r2 ≤ 1
            // folds it back into the triangle and keeps the density uniform. For example, r1 = 0.7
            // and r2 = 0.6 become 0.3 and 0.4, leaving r0 = 0.3.
            if (r1 + r2 > 1f)
            {
                r1 = 1f - r1;
                r2 = 1f - r2;
            }

            float r0 = 1f - r1 - r2;
            return new MeshVector3(
                (v0.X * r0) + (v1.X * r1) + (v2.X * r2),
                (v0.Y * r0) + (v1.Y * r1) + (v2.Y * r2),
                (v0.Z * r0) + (v1.Z * r1) + (v2.Z * r2));
        }

        /// <summary>
        /// Area is half the magnitude of the cross product of the two edges leaving vertex v0.
        /// </summary>
        private static float TriangleArea(MeshData mesh, int triangleIndex)
        {
            int i0 = mesh.Indices[triangleIndex * 3];
            int i1 = mesh.Indices[triangleIndex * 3 + 1];
            int i2 = mesh.Indices[triangleIndex * 3 + 2];
            var v0 = mesh.Vertices[i0];
            var v1 = mesh.Vertices[i1];
            var v2 = mesh.Vertices[i2];

            float ax = v1.X - v0.X;
            float ay = v1.Y - v0.Y;
            float az = v1.Z - v0.Z;
            float bx = v2.X - v0.X;
            float by = v2.Y - v0.Y;
            float bz = v2.Z - v0.Z;
            float cx = (ay * bz) - (az * by);
            float cy = (az * bx) - (ax * bz);
            float cz = (ax * by) - (ay * bx);
            return 0.5f * (float)Math.Sqrt((cx * cx) + (cy * cy) + (cz * cz));
        }

        /// <summary>
        /// Returns an empty list for a null request, a non-positive count or missing geometry.
        /// Otherwise it samples at the requested count and, when spacing applies, thins the result
        /// greedily, so the result never exceeds Count but can fall short.
        /// </summary>
        internal static List<MeshDistributionSamplePoint> SamplePoints(MeshDistributionSampleRequest request)
        {
            if (request == null || request.Count <= 0 || request.Geometry == null)
                return new List<MeshDistributionSamplePoint>();

            var raw = SampleRawPoints(request);
            // Same threshold as the legacy path: overlap allowed or a separation under 0.01
            // returns the raw points unfiltered.
            if (request.AllowOverlap || request.MinSeparationPt < 0.01f)
                return raw;

            return TakeSeparatedPoints(raw, request.MinSeparationPt, request.Count);
        }

        /// <summary>
        /// Builds a capped, unspaced preview. It skips the separation pass entirely and samples by
        /// mode directly.
        /// </summary>
        internal static List<MeshDistributionSamplePoint> SamplePreview(MeshDistributionSampleRequest request, int maxCount = 120)
        {
            if (request == null || request.Geometry == null)
                return new List<MeshDistributionSamplePoint>();

            // The clone keeps the caller's request unchanged.
            var previewRequest = request.Geometry.CloneRequest(request);
            // Count is clamped into [2, maxCount]: a request for 0 previews 2 points, and one for
            // 500 previews 120 (with the default cap).
            previewRequest.Count = Math.Min(maxCount, Math.Max(2, previewRequest.Count));
            previewRequest.AllowOverlap = true;
            return SampleRawPoints(previewRequest);
        }

        /// <summary>
        /// Any mode other than Volume or Shell falls through to surface sampling.
        /// </summary>
        private static List<MeshDistributionSamplePoint> SampleRawPoints(MeshDistributionSampleRequest request)
        {
            switch (request.Mode)
            {
                case MeshDistributionMode.Volume:
                    return BuildVolumeSamples(request);

                case MeshDistributionMode.Shell:
                    return SampleShellPoints(request);

                default:
                    return SampleSurfacePoints(request);
            }
        }

        /// <summary>
        /// Generates positions by pattern, snaps them onto the geometry, applies the region filter
        /// and attaches surface normals. Region filtering happens after generation, so the returned
        /// list can be shorter than Count.
        /// </summary>
        private static List<MeshDistributionSamplePoint> SampleSurfacePoints(MeshDistributionSampleRequest request)
        {
            var geometry = request.Geometry;
            List<MeshVector3> positions;

            switch (request.Pattern)
            {
                case MeshDistributionPattern.PoissonDisk:
                    positions = SampleSurfacePoisson(request);
                    break;

                case MeshDistributionPattern.LatLongGrid:
                    positions = SampleSurfaceLatLong(geometry, request.Count, request.Region, request.CapLatitudeDeg);
                    break;

                case MeshDistributionPattern.Random:
                    // Ball-and-stick geometry with atoms samples the atom spheres directly;
                    // without atoms it falls back to area-weighted sampling of the surface mesh.
                    positions = geometry.Kind == ReferenceGeometryKind.BallStick && geometry.Atoms != null && geometry.Atoms.Count > 0
                        ? SampleBallStickSurfaceRandom(geometry, request.Count, request.Seed)
                        : SampleSurfaceUniform(geometry.SurfaceMesh, request.Count, request.Seed);
                    break;

                default:
                    positions = geometry.Kind == ReferenceGeometryKind.Sphere
                        ? SampleSurfaceFibonacciEllipsoid(geometry.AxisX, geometry.AxisY, geometry.AxisZ, request.Count)
                        : SampleSurfaceUniform(geometry.SurfaceMesh, request.Count, request.Seed);
                    break;
            }

            // Snapping runs before the region test, so the test sees positions that lie on the
            // actual surface.
            positions = SnapSurfacePositions(positions, geometry);
            positions = FilterRegion(positions, request.Region, request.CapLatitudeDeg, geometry);
            return WrapSurface(positions, geometry);
        }

        /// <summary>
        /// Projects each position onto the geometry through SnapToSurface, except for Box geometry,
        /// which is copied unchanged. The method returns a new list, so the caller's list is never
        /// modified.
        /// </summary>
        private static List<MeshVector3> SnapSurfacePositions(IList<MeshVector3> positions, ReferenceGeometryDescriptor geometry)
        {
            if (positions == null || geometry == null || geometry.Kind == ReferenceGeometryKind.Box)
                return positions != null ? new List<MeshVector3>(positions) : new List<MeshVector3>();

            var snapped = new List<MeshVector3>(positions.Count);
            foreach (var p in positions)
                snapped.Add(geometry.SnapToSurface(p));

            return snapped;
        }

        /// <summary>
        /// Approximates Poisson-disk spacing by drawing a large random pool from the surface mesh
        /// and keeping points greedily.
        /// </summary>
        private static List<MeshVector3> SampleSurfacePoisson(MeshDistributionSampleRequest request)
        {
            var geometry = request.Geometry;
            int count = request.Count;
            // With no usable separation set, spacing defaults to 12% of the primary radius with a
            // floor of 2; a radius of 50 gives 6, and a radius of 10 gives 2.
            float minSep = request.MinSeparationPt > 0.01f
                ? request.MinSeparationPt
                : Math.Max(2f, geometry.PrimaryRadius * 0.12f);

            // The pool is 20× the count, capped at 600, so large counts get proportionally fewer
            // spare candidates.
            var pool = SampleSurfaceUniform(geometry.SurfaceMesh, Math.Min(count * 20, 600), request.Seed);
            // The region is filtered before spacing so that out-of-region candidates do not block
            // nearby in-region ones; SampleSurfacePoints filters again afterwards.
            pool = FilterRegion(pool, request.Region, request.CapLatitudeDeg, geometry);
            return TakeSeparated(pool, minSep, count);
        }

        /// <summary>
        /// Places points on latitude rings with even longitude steps, scaled by the three
        /// semi-axes. When rings fail the region test, fewer than count points are produced.
        /// </summary>
        private static List<MeshVector3> SampleSurfaceLatLong(
            ReferenceGeometryDescriptor geometry,
            int count,
            MeshDistributionRegion region,
            float capDeg)
        {
            var points = new List<MeshVector3>(count);
            if (count <= 0)
                return points;

            // Choosing about √(2·count) points per ring keeps rings and points per ring roughly
            // balanced. For count 50, that gives 10 points per ring and 5 rings.
            int pointsPerRing = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(count * 2.0)));
            int rings = Math.Max(2, (int)Math.Ceiling((double)count / pointsPerRing));

            for (int ring = 0, n = 0; ring < rings && n < count; ring++)
            {
                // t is the polar angle at the centre of each of the rings equal-sized bands, so z
                // = cos t runs from near +1 to near −1 without touching the poles.
                float t = (ring + 0.5f) / rings * (float)Math.PI;
                float z = (float)Math.Cos(t);

                // A skipped ring does not advance n, so excluded rings reduce the total instead of
                // shifting their points to other rings.
                if (!PassesRegion(z, region, capDeg))
                    continue;

                // The ring radius is sin t scaled separately by AxisX and AxisY, so each ring is
                // an ellipse lying on the ellipsoid.
                float shellR = geometry.AxisX * (float)Math.Sin(t);
                float shellRy = geometry.AxisY * (float)Math.Sin(t);

                for (int i = 0; i < pointsPerRing && n < count; i++, n++)
                {
                    float phi = (float)i / pointsPerRing * 2f * (float)Math.PI;
                    float x = shellR * (float)Math.Cos(phi);
                    float y = shellRy * (float)Math.Sin(phi);
                    float zScaled = geometry.AxisZ * z;
                    points.Add(new MeshVector3(x, y, zScaled));
                }
            }

            return points;
        }

        /// <summary>
        /// Volume points are generated inside a ball of the primary radius. They are then radially
        /// warped by density bias, region-filtered, and wrapped with a fixed normal.
        /// </summary>
        private static List<MeshDistributionSamplePoint> BuildVolumeSamples(MeshDistributionSampleRequest request)
        {
            var geometry = request.Geometry;
            List<MeshVector3> raw;
            float radius = geometry.PrimaryRadius;

            // PoissonDisk maps to the deterministic golden-spiral fill here, and every other
            // pattern maps to a seeded random fill.
            if (request.Pattern == MeshDistributionPattern.PoissonDisk)
                raw = SampleVolumeRegular(radius, request.Count);
            else
                raw = SampleVolumeUniform(radius, request.Count, request.Seed);

            // Bias runs before the region filter, so the region test sees the final, warped
            // positions.
            raw = ApplyDensityBias(raw, geometry, request.DensityBias);
            raw = FilterRegion(raw, request.Region, request.CapLatitudeDeg, geometry);
            return WrapVolume(raw, geometry);
        }

        /// <summary>
        /// Builds nested shells by taking a surface sample per layer and scaling it toward the
        /// origin. The normals are kept from the surface sample, and the total stops at Count.
        /// </summary>
        private static List<MeshDistributionSamplePoint> SampleShellPoints(MeshDistributionSampleRequest request)
        {
            var geometry = request.Geometry;
            int layers = Math.Max(1, request.ShellLayers);
            // Count is split evenly with rounding up; 10 points over 3 layers gives 4 per layer,
            // and the last layer is trimmed to the remaining 2.
            int perLayer = Math.Max(1, (int)Math.Ceiling((double)request.Count / layers));
            var points = new List<MeshDistributionSamplePoint>(request.Count);

            for (int layer = 0; layer < layers && points.Count < request.Count; layer++)
            {
                // Layers sit at the midpoints of equal radial bands; 3 layers give scales 1/6, 1/2
                // and 5/6, while a single layer stays on the surface at scale 1.
                float shellScale = layers == 1 ? 1f : (layer + 0.5f) / layers;
                var sub = geometry.CloneRequest(request);
                sub.Mode = MeshDistributionMode.Surface;
                // The clone carries the caller's seed and pattern, so layers of equal size repeat
                // the same directional pattern at different radii.
                sub.Count = Math.Min(perLayer, request.Count - points.Count);
                var layerPoints = SampleSurfacePoints(sub);
                foreach (var p in layerPoints)
                {
                    if (points.Count >= request.Count)
                        break;
                    var scaled = new MeshVector3(
                        p.LocalPosition.X * shellScale,
                        p.LocalPosition.Y * shellScale,
                        p.LocalPosition.Z * shellScale);
                    points.Add(new MeshDistributionSamplePoint
                    {
                        LocalPosition = scaled,
                        LocalNormal = p.LocalNormal
                    });
                }
            }

            return points;
        }

        /// <summary>
        /// Atoms are chosen with probability proportional to radius², matching each sphere's
        /// surface area, and a random point is placed on the chosen sphere. The caller guarantees
        /// at least one atom.
        /// </summary>
        private static List<MeshVector3> SampleBallStickSurfaceRandom(ReferenceGeometryDescriptor geometry, int count, int? seed)
        {
            var rnd = seed.HasValue ? new Random(seed.Value) : SharedRandom;
            var atoms = geometry.Atoms;
            var weights = new float[atoms.Count];
            float totalWeight = 0;
            for (int i = 0; i < atoms.Count; i++)
            {
                weights[i] = atoms[i].Radius * atoms[i].Radius;
                totalWeight += weights[i];
            }

            var points = new List<MeshVector3>(count);
            for (int n = 0; n < count; n++)
            {
                float pick = (float)rnd.NextDouble() * totalWeight;
                float acc = 0;
                // Starts at the first atom so that, if float rounding leaves pick just above the
                // final running sum, a valid atom is still used.
                var atom = atoms[0];
                for (int i = 0; i < atoms.Count; i++)
                {
                    acc += weights[i];
                    if (pick <= acc)
                    {
                        atom = atoms[i];
                        break;
                    }
                }

                // The uniform direction times the atom radius, added to the centre, gives a point
                // on that atom's sphere.
                var dir = RandomUnitVector(rnd);
                var p = new MeshVector3(
                    atom.CenterLocal.X + dir.X * atom.Radius,
                    atom.CenterLocal.Y + dir.Y * atom.Radius,
                    atom.CenterLocal.Z + dir.Z * atom.Radius);

                points.Add(p);
            }

            return points;
        }

        /// <summary>
        /// Moves each point along its own ray so its distance from the centre becomes
        /// radius·(r/radius)^exponent, shifting density inward or outward while keeping direction.
        /// </summary>
        private static List<MeshVector3> ApplyDensityBias(IList<MeshVector3> points, ReferenceGeometryDescriptor geometry, float bias)
        {
            bias = Math.Max(0f, Math.Min(1f, bias));
            // Bias is clamped to [0, 1]. Values within 0.05 of 0.5 count as neutral and return an
            // unchanged copy, so the exponent jumps from about 1.6 at bias 0.45 to about 0.89 at
            // 0.55.
            if (Math.Abs(bias - 0.5f) < 0.05f)
                return new List<MeshVector3>(points);

            float radius = geometry.PrimaryRadius;
            var output = new List<MeshVector3>(points.Count);
            foreach (var p in points)
            {
                float r = p.Length();
                float t = radius > 0.01f ? r / radius : 0f;
                // The exponent ranges from 2.5 at bias 0 down to 0.35 at bias 1. Powers above 1
                // pull points toward the centre, powers below 1 push them toward the surface. For
                // example, t = 0.5 with bias 0 gives 0.5^2.5, about 0.18.
                double exponent = bias < 0.5f
                    ? 1.5 + (0.5 - bias) * 2.0
                    : 0.95 - (bias - 0.5) * 1.2;
                float warped = (float)Math.Pow(t, exponent);
                // The scale sets the new length to warped·radius; with radius 50, r = 25 and bias
                // 0, the point moves to about 8.8 from the centre.
                float scale = radius > 0.01f ? (warped * radius) / Math.Max(0.01f, r) : 1f;
                output.Add(new MeshVector3(p.X * scale, p.Y * scale, p.Z * scale));
            }

            return output;
        }

        /// <summary>
        /// Full region, or a null list, skips filtering. Otherwise z is normalised by the primary
        /// radius, not by AxisZ, before the test.
        /// </summary>
        private static List<MeshVector3> FilterRegion(
            IList<MeshVector3> points,
            MeshDistributionRegion region,
            float capDeg,
            ReferenceGeometryDescriptor geometry)
        {
            if (region == MeshDistributionRegion.Full || points == null)
                return new List<MeshVector3>(points);

            // The floor at 0.01 keeps a zero or tiny primary radius from producing an infinite or
            // undefined ratio.
            float r = Math.Max(0.01f, geometry.PrimaryRadius);
            var filtered = new List<MeshVector3>(points.Count);
            foreach (var p in points)
            {
                float zNorm = p.Z / r;
                if (PassesRegion(zNorm, region, capDeg))
                    filtered.Add(p);
            }

            return filtered;
        }

        /// <summary>
        /// The 0.02 tolerance lets points on the equator pass both hemisphere tests.
        /// </summary>
        private static bool PassesRegion(float zNorm, MeshDistributionRegion region, float capDeg)
        {
            switch (region)
            {
                case MeshDistributionRegion.UpperHemisphere:
                    return zNorm >= -0.02f;
                case MeshDistributionRegion.LowerHemisphere:
                    return zNorm <= 0.02f;
                case MeshDistributionRegion.SphericalCap:
                    // capDeg is measured from the +Z pole; a 30° cap gives minZ ≈ 0.866, so points
                    // with normalised z ≥ 0.846 pass.
                    float minZ = (float)Math.Cos(capDeg * Math.PI / 180.0);
                    return zNorm >= minZ - 0.02f;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Each normal comes from the geometry's GetNormal at the already snapped position.
        /// </summary>
        private static List<MeshDistributionSamplePoint> WrapSurface(IList<MeshVector3> positions, ReferenceGeometryDescriptor geometry)
        {
            var points = new List<MeshDistributionSamplePoint>(positions.Count);
            foreach (var p in positions)
            {
                points.Add(new MeshDistributionSamplePoint
                {
                    LocalPosition = p,
                    LocalNormal = geometry.GetNormal(p)
                });
            }

            return points;
        }

        /// <summary>
        /// Interior points have no surface, so each gets the fixed +Z normal.
        /// </summary>
        private static List<MeshDistributionSamplePoint> WrapVolume(IList<MeshVector3> positions, ReferenceGeometryDescriptor geometry)
        {
            var points = new List<MeshDistributionSamplePoint>(positions.Count);
            foreach (var p in positions)
            {
                points.Add(new MeshDistributionSamplePoint
                {
                    LocalPosition = p,
                    LocalNormal = new MeshVector3(0, 0, 1)
                });
            }

            return points;
        }

        /// <summary>
        /// Same greedy first-fit as TakeSeparated, but over sample points; the accepted positions
        /// are re-extracted for every candidate.
        /// </summary>
        private static List<MeshDistributionSamplePoint> TakeSeparatedPoints(
            IList<MeshDistributionSamplePoint> candidates,
            float minSeparationPt,
            int targetCount)
        {
            var accepted = new List<MeshDistributionSamplePoint>(targetCount);
            foreach (var candidate in candidates)
            {
                if (accepted.Count >= targetCount)
                    break;
                if (!IsTooClose(candidate.LocalPosition, ExtractPositions(accepted), minSeparationPt))
                    accepted.Add(candidate);
            }

            return accepted;
        }

        private static List<MeshVector3> ExtractPositions(IList<MeshDistributionSamplePoint> points)
        {
            var list = new List<MeshVector3>(points.Count);
            foreach (var p in points)
                list.Add(p.LocalPosition);
            return list;
        }

        /// <summary>
        /// Uniform direction on the unit sphere: azimuth uniform in [0, 2π) and cos φ uniform in
        /// [−1, 1].
        /// </summary>
        private static MeshVector3 RandomUnitVector(Random rnd)
        {
            double u = rnd.NextDouble();
            double v = rnd.NextDouble();
            double theta = 2.0 * Math.PI * u;
            double phi = Math.Acos(2.0 * v - 1.0);
            return new MeshVector3(
                (float)(Math.Sin(phi) * Math.Cos(theta)),
                (float)(Math.Sin(phi) * Math.Sin(theta)),
                (float)Math.Cos(phi));
        }
    }

    /// <summary>
    /// Gives ReferenceGeometryDescriptor a way to copy a request, which lets samplers change Count,
    /// Mode or AllowOverlap without affecting the caller's request.
    /// </summary>
    internal static class MeshDistributionSampleRequestExtensions
    {
        /// <summary>
        /// Copies every listed field from source but takes Geometry from the receiver; the callers
        /// in this class pass request.Geometry, so the copy keeps the same geometry.
        /// </summary>
        internal static MeshDistributionSampleRequest CloneRequest(this ReferenceGeometryDescriptor geometry, MeshDistributionSampleRequest source)
        {
            return new MeshDistributionSampleRequest
            {
                Mode = source.Mode,
                Pattern = source.Pattern,
                Region = source.Region,
                Geometry = geometry,
                Count = source.Count,
                ShellLayers = source.ShellLayers,
                CapLatitudeDeg = source.CapLatitudeDeg,
                DensityBias = source.DensityBias,
                AllowOverlap = source.AllowOverlap,
                MinSeparationPt = source.MinSeparationPt,
                Seed = source.Seed
            };
        }
    }
}
