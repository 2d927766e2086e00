/*
 * Samples points along a circular or radially interpolated helix around a center point, and gives
 * each point a unit tangent. Sample normalizes the options, then evaluates SamplePoint at
 * SegmentCount+1 evenly spaced parameters t from 0 to 1. It takes each tangent from the
 * neighbouring samples through WithTangent or WithTangentFromNeighbors. SampleDoubleHelix runs
 * Sample twice with phase offsets 0 and π, so both strands have equal point counts.
 * BuildRungIndices chooses evenly spaced indices that ExtractNodesAtIndices then reads from a
 * path. HelixPoint is the immutable record of position, tangent and phase that passes between
 * these steps.
 */
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.Spiral
{
    /// <summary>采样圆柱螺旋参数点；螺距沿路径线性累积。</summary>
    internal static class SpiralHelixPath
    {
        private const float TwoPi = (float)(Math.PI * 2.0);

        /// <summary>双螺旋中第二条 strand 的相位偏移（与第一条等同圈数、啮合交叉）。</summary>
        private const float StrandPhaseOffset = (float)Math.PI;

        /// <summary>采样单条螺旋线路径；角度 θ(t)=±2πNt+α，半径与高度随 t 变化，并为每点计算切向。</summary>
        internal static List<HelixPoint> Sample(
            float centerX,
            float centerY,
            SpiralToolOptions opt,
            float phaseRad)
        {
            var path = new List<HelixPoint>();
            if (opt == null)
                return path;

            // Normalize changes the caller's options object in place, so the clamped values stay
            // visible to the caller after sampling.
            opt.Normalize();
            int n = opt.SegmentCount;
            float sign = opt.Clockwise ? 1f : -1f;
            // The height reached at t=1; for example, Turns 2 and PitchPerTurnPt 160 give z from 0
            // to 320.
            float totalPitch = opt.Turns * opt.PitchPerTurnPt;

            // This seeds the backward neighbour; iteration 0 replaces it before any backward
            // difference reads it.
            var prev = SamplePoint(centerX, centerY, opt, 0f, phaseRad, sign, totalPitch);
            // The inclusive bound yields n+1 points, so both the t=0 and t=1 ends are on the path.
            for (int i = 0; i <= n; i++)
            {
                float t = (float)i / n;
                var current = SamplePoint(centerX, centerY, opt, t, phaseRad, sign, totalPitch);
                if (i == 0)
                {
                    // The first point has no predecessor, so its tangent is a forward difference
                    // toward the sample at t=1/n.
                    var fwd = SamplePoint(centerX, centerY, opt, Math.Min(1f, 1f / n), phaseRad, sign, totalPitch);
                    current = WithTangentFromNeighbors(current, current, fwd);
                }
                else if (i == n)
                {
                    // The last point has no successor, so its tangent is a backward difference
                    // from the previous path point.
                    current = WithTangent(prev, current);
                }
                else
                {
                    // Interior tangents use a central difference from prev to next; Math.Min keeps
                    // float round-off from pushing t past 1.
                    var next = SamplePoint(centerX, centerY, opt, Math.Min(1f, t + 1f / n), phaseRad, sign, totalPitch);
                    current = WithTangentFromNeighbors(prev, current, next);
                }

                path.Add(current);
                prev = current;
            }

            return path;
        }

        /// <summary>
        /// 生物式双螺旋：两条同圈数、同向、首尾对齐的 strand（相位相差 π），构成啮合交叉。
        /// 每条 strand 均匀采样，两条路径点数相同。
        /// </summary>
        internal static (List<HelixPoint> Strand1, List<HelixPoint> Strand2) SampleDoubleHelix(
            float centerX,
            float centerY,
            SpiralToolOptions opt)
        {
            var strand1 = Sample(centerX, centerY, opt, 0f);
            var strand2 = Sample(centerX, centerY, opt, StrandPhaseOffset);
            return (strand1, strand2);
        }

        /// <summary>固定间隔梯阶索引；末点始终包含在内。</summary>
        internal static IList<int> BuildRungIndices(int pointCount, int step)
        {
            var indices = new List<int>();
            if (pointCount <= 0)
                return indices;

            // A step below 1 is raised to 1 so that the loop always advances.
            step = Math.Max(1, step);
            for (int i = 0; i < pointCount; i += step)
                indices.Add(i);

            int last = pointCount - 1;
            // This guarantees the final point is included without repeating it. For example, 10
            // points with step 4 give 0, 4, 8, then 9; 9 points with step 4 give 0, 4, 8 only.
            if (indices.Count == 0 || indices[indices.Count - 1] != last)
                indices.Add(last);

            return indices;
        }

        /// <summary>按索引取节点，保证数量与梯阶一致（不经过投影去重）。</summary>
        internal static List<HelixPoint> ExtractNodesAtIndices(IList<HelixPoint> path, IList<int> indices)
        {
            var nodes = new List<HelixPoint>();
            if (path == null || path.Count == 0 || indices == null)
                return nodes;

            foreach (var idx in indices)
            {
                // Out-of-range indices are dropped silently, so the result can be shorter than
                // indices.
                if (idx >= 0 && idx < path.Count)
                    nodes.Add(path[idx]);
            }

            return nodes;
        }

        private static HelixPoint SamplePoint(
            float centerX,
            float centerY,
            SpiralToolOptions opt,
            float t,
            float phaseRad,
            float sign,
            float totalPitch)
        {
            // With sign -1 for counter-clockwise, theta runs 0 to -2πN plus the phase; e.g. Turns
            // 2, t 0.5 gives -2π.
            float theta = sign * t * opt.Turns * TwoPi + phaseRad;
            float radius = ResolveHelixRadius(opt, t);

            float z;
            // A flat plane or a near-zero pitch keeps every point at z=0.
            if (opt.Is2DPlane || totalPitch < 0.0001f)
                z = 0f;
            else
                z = t * totalPitch;

            float x = centerX + radius * (float)Math.Cos(theta);
            float y = centerY + radius * (float)Math.Sin(theta);

            // The tangent stays zero here; Sample fills it in afterwards from the neighbouring
            // points.
            return new HelixPoint(x, y, z, 0f, 0f, 0f, phaseRad);
        }

        private static float ResolveHelixRadius(SpiralToolOptions opt, float t)
        {
            // In the cylindrical case the radius is constant, taken from the start radius unless
            // that is about zero. Otherwise it is interpolated linearly; for example, start 10,
            // end 50 and t 0.25 give 20.
            if (opt.CylindricalHelix && !opt.Is2DPlane)
            {
                float r = opt.StartRadiusPt > 0.01f ? opt.StartRadiusPt : opt.EndRadiusPt;
                return r;
            }

            return opt.StartRadiusPt + (opt.EndRadiusPt - opt.StartRadiusPt) * t;
        }

        private static HelixPoint WithTangent(HelixPoint from, HelixPoint to)
        {
            float dx = to.X - from.X;
            float dy = to.Y - from.Y;
            float dz = to.Z - from.Z;
            Normalize(ref dx, ref dy, ref dz);
            return new HelixPoint(to.X, to.Y, to.Z, dx, dy, dz, to.PhaseRad);
        }

        private static HelixPoint WithTangentFromNeighbors(HelixPoint prev, HelixPoint current, HelixPoint next)
        {
            float dx = next.X - prev.X;
            float dy = next.Y - prev.Y;
            float dz = next.Z - prev.Z;
            Normalize(ref dx, ref dy, ref dz);
            return new HelixPoint(current.X, current.Y, current.Z, dx, dy, dz, current.PhaseRad);
        }

        private static void Normalize(ref float x, ref float y, ref float z)
        {
            float len = (float)Math.Sqrt(x * x + y * y + z * z);
            // A near-zero vector becomes the unit +X direction, so every returned tangent has unit
            // length.
            if (len < 0.00001f)
            {
                x = 1f;
                y = 0f;
                z = 0f;
                return;
            }

            x /= len;
            y /= len;
            z /= len;
        }

        /// <summary>
        /// This is an immutable sample with position in points, a unit tangent (zero before Sample
        /// sets it), and the phase offset of its strand.
        /// </summary>
        internal readonly struct HelixPoint
        {
            internal HelixPoint(float x, float y, float z, float tangentX, float tangentY, float tangentZ, float phaseRad)
            {
                X = x;
                Y = y;
                Z = z;
                TangentX = tangentX;
                TangentY = tangentY;
                TangentZ = tangentZ;
                PhaseRad = phaseRad;
            }

            internal float X { get; }

            internal float Y { get; }

            internal float Z { get; }

            internal float TangentX { get; }

            internal float TangentY { get; }

            internal float TangentZ { get; }

            /// <summary>相位角 α，θ(t) = ω·t + α。</summary>
            internal float PhaseRad { get; }
        }
    }
}
