/*
 * Samples two helical strands around an axis along z and chooses the indices where rungs join
 * them. BuildSample calls SampleStrand twice, with the second strand shifted by π, so at each
 * index its point lies opposite the first across the axis. It then steps through the indices by
 * RungStep and appends the last index if the stepping missed it. ExtractStrandAtIndices reduces a
 * strand to those indices. DnaHelixSample carries the result and replaces null lists with empty
 * arrays.
 */
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.Dna
{
    /// <summary>双螺旋骨架与横杆采样（世界坐标 pt，Z 沿 Helix 轴）。</summary>
    internal static class DnaHelixGeometry
    {
        private const float TwoPi = (float)(Math.PI * 2.0);
        private const float StrandPhaseOffset = (float)Math.PI;

        /// <summary>
        /// Returns segments + 1 points, from z = 0 up to Turns × PitchPerTurnPt, on a circle of
        /// radius HelixRadiusPt. A null `opt` gives an empty list. Normalize clamps the options
        /// object passed in, not a copy.
        /// </summary>
        internal static List<(float x, float y, float z)> SampleStrand(
            float centerX,
            float centerY,
            DnaHelixOptions opt,
            float phaseRad)
        {
            var list = new List<(float x, float y, float z)>();
            if (opt == null)
            {
                return list;
            }

            opt.Normalize();
            int segments = opt.BackboneSegmentCount;
            // Clockwise negates the angle, so it decreases as z rises.
            float dir = opt.Clockwise ? -1f : 1f;
            float totalHeight = opt.Turns * opt.PitchPerTurnPt;

            for (int i = 0; i <= segments; i++)
            {
                // `t` runs from 0 to 1 inclusive. After Normalize, `segments` is at least 24, so
                // the division is never by zero.
                float t = (float)i / segments;
                float ang = dir * t * opt.Turns * TwoPi + phaseRad;
                float x = centerX + opt.HelixRadiusPt * (float)Math.Cos(ang);
                float y = centerY + opt.HelixRadiusPt * (float)Math.Sin(ang);
                float z = t * totalHeight;
                list.Add((x, y, z));
            }

            return list;
        }

        internal static DnaHelixSample BuildSample(float centerX, float centerY, DnaHelixOptions opt)
        {
            opt?.Normalize();
            List<(float x, float y, float z)> s1 = SampleStrand(centerX, centerY, opt, 0f);
            List<(float x, float y, float z)> s2 = SampleStrand(centerX, centerY, opt, StrandPhaseOffset);
            var rungIdx = new List<int>();
            if (opt != null && s1.Count > 1)
            {
                // RungStep is at least 2. For example, with 71 points and step 4 the loop stops at
                // 68, and index 70 is appended below so the top end also gets a rung.
                int step = opt.RungStep;
                for (int i = 0; i < s1.Count; i += step)
                {
                    rungIdx.Add(i);
                }

                int last = s1.Count - 1;
                if (rungIdx.Count == 0 || rungIdx[rungIdx.Count - 1] != last)
                {
                    rungIdx.Add(last);
                }
            }

            return new DnaHelixSample(s1, s2, rungIdx);
        }

        internal static List<(float x, float y, float z)> ExtractStrandAtIndices(
            IList<(float x, float y, float z)> strand,
            IList<int> indices)
        {
            var list = new List<(float x, float y, float z)>();
            if (strand == null || indices == null)
            {
                return list;
            }

            foreach (int idx in indices)
            {
                // Indices outside the strand are skipped rather than raising an error.
                if (idx >= 0 && idx < strand.Count)
                {
                    list.Add(strand[idx]);
                }
            }

            return list;
        }
    }

    internal sealed class DnaHelixSample
    {
        internal DnaHelixSample(
            IList<(float x, float y, float z)> strand1,
            IList<(float x, float y, float z)> strand2,
            IList<int> rungIndices)
        {
            Strand1 = strand1 ?? Array.Empty<(float x, float y, float z)>();
            Strand2 = strand2 ?? Array.Empty<(float x, float y, float z)>();
            RungIndices = rungIndices ?? Array.Empty<int>();
        }

        internal IList<(float x, float y, float z)> Strand1 { get; }

        internal IList<(float x, float y, float z)> Strand2 { get; }

        internal IList<int> RungIndices { get; }
    }
}
