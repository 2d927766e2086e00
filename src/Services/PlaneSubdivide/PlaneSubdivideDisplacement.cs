/*
 * Computes a Z-only height offset for points on a subdivided plane. The offset is flat zero, a
 * layered sine water wave, a smoothed value noise, or a percentage blend of the last two. Sample
 * maps a local point into the mesh's bounding box as 0..1 coordinates, evaluates both patterns
 * there, and scales the chosen result by AmplitudePt. BuildVertexHeights calls Sample once per
 * mesh vertex. The noise depends only on the point and RandomSeed, so the same inputs give the
 * same heights.
 */
using System;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services.PlaneSubdivide
{
    /// <summary>
    /// 平面高度起伏（水波·随机·混合）位移采样（Z-only）。
    /// </summary>
    internal static class PlaneSubdivideDisplacement
    {
        private const float TwoPi = (float)(Math.PI * 2.0);

        /// <summary>按平面局部坐标采样高度（与 AmplitudePt 同单位）。</summary>
        internal static float Sample(PlaneSubdivideMesh mesh, PlaneSubdivideOptions opt,
            float localX, float localY)
        {
            // Flat mode, missing inputs, or an amplitude at or below 0.01 all yield zero height
            // before any sampling.
            if (mesh == null || opt == null || opt.HeightMode == PlaneSubdivideHeightMode.Flat
                || opt.AmplitudePt <= 0.01f)
                return 0f;
            opt.Normalize();
            // Spans are at least 1 so a zero-width mesh doesn't divide by zero; e.g. MinX 100,
            // MaxX 300 and localX 150 give nx 0.25.
            float spanX = Math.Max(1f, mesh.MaxX - mesh.MinX);
            float spanY = Math.Max(1f, mesh.MaxY - mesh.MinY);
            // 归一化到 [0,1]
            float nx = (localX - mesh.MinX) / spanX;
            float ny = (localY - mesh.MinY) / spanY;

            // Both patterns are computed whatever the mode, and only the switch decides which one
            // is used.
            float wave = SampleWaterWave(nx, ny, opt);      // 水波
            float noise = SampleSmoothNoise(nx, ny, opt);   // 随机噪声（-1..1）

            switch (opt.HeightMode)
            {
                case PlaneSubdivideHeightMode.WaterWave:
                    return opt.AmplitudePt * wave;
                case PlaneSubdivideHeightMode.RandomNoise:
                    return opt.AmplitudePt * noise;
                case PlaneSubdivideHeightMode.WaveAndNoise:
                    // With NoiseMixPercent 25 the result is AmplitudePt times 0.75 of the wave
                    // plus 0.25 of the noise.
                    float mix = opt.NoiseMixPercent / 100f;
                    return opt.AmplitudePt * (wave * (1f - mix) + noise * mix);
            }
            return 0f;
        }

        internal static float[] BuildVertexHeights(PlaneSubdivideMesh mesh, PlaneSubdivideOptions opt)
        {
            if (mesh?.Vertices == null) return Array.Empty<float>();
            // Heights are indexed like mesh.Vertices, and each vertex's first two components are
            // used as local X and Y.
            float[] heights = new float[mesh.Vertices.Count];
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var v = mesh.Vertices[i];
                heights[i] = Sample(mesh, opt, v.Item1, v.Item2);
            }
            return heights;
        }

        private static float SampleWaterWave(float nx, float ny, PlaneSubdivideOptions opt)
        {
            float wave = 0f;
            float cyclesX = Math.Max(0.5f, opt.WaveCyclesX);
            float cyclesY = Math.Max(0.5f, opt.WaveCyclesY);
            // The three terms can reach 1 + 0.38 + 0.22 = 1.6 in magnitude, so the sum is clamped
            // back into -1..1.
            wave += (float)Math.Sin(nx * cyclesX * TwoPi)
                * (float)Math.Cos(ny * cyclesY * TwoPi);
            wave += 0.38f * (float)(Math.Sin((nx * cyclesX * 1.73f + ny * cyclesY * 0.61f) * TwoPi));
            wave += 0.22f * (float)(Math.Sin((nx + ny * 0.7f) * cyclesX * TwoPi));
            return Clamp01Signed(wave);
        }

        /// <summary>2D 平滑噪声（双线性插值哈希），值域 -1..1。</summary>
        private static float SampleSmoothNoise(float nx, float ny, PlaneSubdivideOptions opt)
        {
            float s = Math.Max(0.5f, opt.NoiseScale);
            float fx = nx * s;
            float fy = ny * s;
            // Floor, not a cast, keeps tx and ty within 0..1 for negative coordinates; e.g.
            // NoiseScale 4 and nx 0.3 give fx 1.2, cell 1 and tx 0.2, which smooths to 0.104.
            int ix = (int)Math.Floor(fx);
            int iy = (int)Math.Floor(fy);
            float tx = fx - ix;
            float ty = fy - iy;

            // smoothstep
            float sx = SmoothStep(tx);
            float sy = SmoothStep(ty);

            float v00 = HashUnit(ix, iy, opt.RandomSeed);
            float v10 = HashUnit(ix + 1, iy, opt.RandomSeed);
            float v01 = HashUnit(ix, iy + 1, opt.RandomSeed);
            float v11 = HashUnit(ix + 1, iy + 1, opt.RandomSeed);

            float a = Lerp(v00, v10, sx);
            float b = Lerp(v01, v11, sx);
            float h01 = Lerp(a, b, sy);
            // Hash values lie in 0..1, so this rescales the interpolated result to -1..1.
            return h01 * 2f - 1f;
        }

        private static float HashUnit(int ix, int iy, int seed)
        {
            unchecked
            {
                int h = (seed * 374761393 + ix * 668265263) * 374761393 + iy * 1274126177;
                h = (h ^ (h >> 13)) * 1274126177;
                // Only the low 16 bits are kept, giving 0..65535, which divided by 65535 lands in
                // 0..1.
                h = (h ^ (h >> 16)) & 0xFFFF;
                return h / 65535f;
            }
        }

        private static float SmoothStep(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3f - 2f * t);
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Clamp01Signed(float v) => Math.Max(-1f, Math.Min(1f, v));
    }
}
