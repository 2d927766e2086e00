/*
 * Renders a scene to a WPF bitmap by Monte Carlo path tracing. Render builds a camera basis, then
 * traces several jittered rays per pixel in parallel rows. Trace picks a shading routine by
 * material kind, and those routines call Trace recursively with depth + 1 until _maxDepth or a
 * miss. Each row uses its own Random, seeded from _rng on the calling thread before the parallel
 * loop starts. Averaged radiance is scaled by exposure, clamped, gamma-corrected with a square
 * root and packed as BGRA bytes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVNERIA.Services.Shape3D.Offline.PathTrace
{
    internal sealed class OfflinePathTracer
    {
        private readonly PtScene _scene;
        /// <summary>
        /// Samples per pixel, at least 1, so the 1.0 / _spp average in Render never divides by
        /// zero.
        /// </summary>
        private readonly int _spp;
        /// <summary>
        /// At least 2, so every camera ray gets at least one bounce past its first hit.
        /// </summary>
        private readonly int _maxDepth;
        /// <summary>
        /// Read only on the calling thread to make the per-row seeds, so each Render call advances
        /// it and later renders get different noise.
        /// </summary>
        private readonly Random _rng;

        public OfflinePathTracer(PtScene scene, int spp, int maxDepth, int seed = 1)
        {
            _scene = scene ?? throw new ArgumentNullException(nameof(scene));
            _spp = Math.Max(1, spp);
            _maxDepth = Math.Max(2, maxDepth);
            _rng = new Random(seed);
        }

        public BitmapSource Render(
            int width,
            int height,
            PtVec3 camPos,
            PtVec3 camTarget,
            PtVec3 camUp,
            double orthoWidth,
            bool perspective,
            double fovDeg,
            float exposure)
        {
            // Both sides are raised to at least 64 pixels, so the bitmap returned can be larger
            // than requested.
            width = Math.Max(64, width);
            height = Math.Max(64, height);

            // right and up are rebuilt by cross products, so camUp need not be perpendicular to
            // the view, but if it is parallel to the view the basis degenerates.
            var forward = (camTarget - camPos).Normalized();
            var right = PtVec3.Cross(forward, camUp).Normalized();
            var up = PtVec3.Cross(right, forward).Normalized();
            double aspect = width / (double)height;

            var pixels = new byte[width * height * 4];
            // Random is not thread-safe, so parallel rows never share _rng; these seeds are drawn
            // first and each row mixes one with its own index.
            int[] localSeeds = new int[Environment.ProcessorCount];
            for (int i = 0; i < localSeeds.Length; i++)
                localSeeds[i] = _rng.Next();

            Parallel.For(0, height, y =>
            {
                // Rows y and y + ProcessorCount share a base seed, so the XOR with y * 977 keeps
                // their sequences apart; the result therefore also depends on the machine's core
                // count.
                var rng = new Random(localSeeds[y % localSeeds.Length] ^ (y * 977));
                for (int x = 0; x < width; x++)
                {
                    PtVec3 acc = PtVec3.Zero;
                    for (int s = 0; s < _spp; s++)
                    {
                        // Jitters the sample inside the pixel, then maps it to [-1, 1] with py
                        // flipped so image row 0 is the top, e.g. x = 0 with a jitter of 0.5 in a
                        // 100-pixel width gives px = -0.99.
                        double sx = (x + rng.NextDouble()) / width;
                        double sy = (y + rng.NextDouble()) / height;
                        double px = (sx - 0.5) * 2.0;
                        double py = (0.5 - sy) * 2.0;

                        PtRay ray;
                        if (perspective)
                        {
                            // Distance of the image plane for a half-height of 1, e.g. fovDeg = 60
                            // gives 1 / tan(30°) ≈ 1.732; px is widened by aspect so pixels stay
                            // square.
                            double tan = 1.0 / Math.Tan(fovDeg * Math.PI / 360.0);
                            var dir = (forward * tan + right * (px * aspect) + up * py).Normalized();
                            ray = new PtRay(camPos, dir);
                        }
                        else
                        {
                            double hw = orthoWidth * 0.5;
                            // Half-height follows from aspect, e.g. orthoWidth 4 at aspect 2 gives
                            // a 2 by 1 half-extent; every ray is parallel to forward.
                            double hh = hw / aspect;
                            var o = camPos + right * (px * hw) + up * (py * hh);
                            ray = new PtRay(o, forward);
                        }

                        acc += Trace(ray, rng, 0);
                    }

                    PtVec3 c = (acc * (1.0 / _spp) * exposure).Clamp01();
                    // Square root approximates gamma 2, e.g. a clamped 0.25 becomes 0.5 and then
                    // byte 128.
                    c = new PtVec3(Math.Sqrt(c.X), Math.Sqrt(c.Y), Math.Sqrt(c.Z));
                    int idx = (y * width + x) * 4;
                    // Pbgra32 stores blue, green, red, alpha; alpha is always 255, so
                    // premultiplying leaves the colour bytes unchanged.
                    pixels[idx] = (byte)(c.Z * 255 + 0.5);
                    pixels[idx + 1] = (byte)(c.Y * 255 + 0.5);
                    pixels[idx + 2] = (byte)(c.X * 255 + 0.5);
                    pixels[idx + 3] = 255;
                }
            });

            var bmp = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            bmp.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), pixels, width * 4, 0);
            // Freezing makes the bitmap usable from threads other than the one that created it.
            bmp.Freeze();
            return bmp;
        }

        private PtVec3 Trace(PtRay ray, Random rng, int depth)
        {
            // Paths cut off at the depth limit add no light.
            if (depth >= _maxDepth)
                return PtVec3.Zero;

            // The 1e-4 minimum distance skips hits on the surface the ray just left.
            if (!_scene.Hit(ray, 1e-4, 1e6, out PtHit hit))
                return MissColor(ray.Direction);

            var n = hit.Normal;
            // The normal is turned to face the incoming ray; front records whether the ray arrived
            // from the outward side, which glass and subsurface need.
            bool front = PtVec3.Dot(ray.Direction, n) < 0;
            if (!front)
                n = -n;

            switch (hit.Material.Kind)
            {
                case PtMaterialKind.Metal:
                    return ShadeMetal(ray, hit, n, rng, depth);
                case PtMaterialKind.Glass:
                    return ShadeGlass(ray, hit, n, front, rng, depth);
                case PtMaterialKind.Subsurface:
                    return ShadeSss(ray, hit, n, front, rng, depth);
                case PtMaterialKind.Plastic:
                    return ShadePlastic(ray, hit, n, rng, depth);
                default:
                    return ShadeLambert(ray, hit, n, rng, depth);
            }
        }

        private PtVec3 ShadeLambert(PtRay ray, PtHit hit, PtVec3 n, Random rng, int depth)
        {
            // Directions are cosine-weighted, so the cosine term and the sampling density cancel
            // and the bounce is weighted by albedo alone.
            var direct = DirectLight(hit.Point, n, rng) * hit.Material.Albedo;
            var d = SampleCosineHemisphere(n, rng);
            var bounce = new PtRay(hit.Point + n * 1e-4, d);
            var indirect = Trace(bounce, rng, depth + 1) * hit.Material.Albedo;
            return direct + indirect;
        }

        private PtVec3 ShadePlastic(PtRay ray, PtHit hit, PtVec3 n, Random rng, int depth)
        {
            double rough = Math.Max(0.02, hit.Material.Roughness);
            // Chance of a glossy bounce: 0.365 at the 0.02 roughness floor, falling to 0.12 at
            // roughness 1; otherwise the surface is shaded as diffuse.
            double kSpec = 0.12 + (1.0 - rough) * 0.25;
            if (rng.NextDouble() < kSpec)
            {
                var r = PtVec3.Reflect(ray.Direction, n);
                r = (r + SampleUnitSphere(rng) * rough * 0.35).Normalized();
                // Fuzz that pushes the lobe below the surface falls back to diffuse rather than
                // being lost.
                if (PtVec3.Dot(r, n) <= 0)
                    return ShadeLambert(ray, hit, n, rng, depth);
                return Trace(new PtRay(hit.Point + n * 1e-4, r), rng, depth + 1) * new PtVec3(0.85, 0.85, 0.85);
            }
            return ShadeLambert(ray, hit, n, rng, depth);
        }

        private PtVec3 ShadeMetal(PtRay ray, PtHit hit, PtVec3 n, Random rng, int depth)
        {
            double rough = Math.Max(0.0, hit.Material.Roughness);
            var reflected = PtVec3.Reflect(ray.Direction, n);
            reflected = (reflected + SampleUnitSphere(rng) * rough * 0.55).Normalized();
            // Unlike plastic, a fuzzed reflection below the surface is treated as absorbed.
            if (PtVec3.Dot(reflected, n) <= 0)
                return PtVec3.Zero;
            return Trace(new PtRay(hit.Point + n * 1e-4, reflected), rng, depth + 1) * hit.Material.Albedo;
        }

        private PtVec3 ShadeGlass(PtRay ray, PtHit hit, PtVec3 n, bool front, Random rng, int depth)
        {
            double ior = Math.Max(1.01, hit.Material.Ior);
            double etaI = front ? 1.0 / ior : ior;
            double cos = Math.Min(1.0, Math.Max(0.0, PtVec3.Dot(-ray.Direction, n)));
            // Schlick's approximation; for ior 1.5, r0 = 0.04, so head-on rays reflect about 4% of
            // the time and grazing rays almost always.
            double r0 = (1.0 - ior) / (1.0 + ior);
            r0 *= r0;
            double fresnel = r0 + (1.0 - r0) * Math.Pow(1.0 - cos, 5.0);
            // If Refract fails, the ray reflects, as in total internal reflection; the refracted
            // ray starts just behind the surface.
            if (rng.NextDouble() < fresnel || !PtVec3.Refract(ray.Direction, n, etaI, out var refracted))
            {
                var refl = PtVec3.Reflect(ray.Direction, n);
                return Trace(new PtRay(hit.Point + n * 1e-4, refl), rng, depth + 1);
            }
            return Trace(new PtRay(hit.Point - n * 1e-4, refracted), rng, depth + 1) * hit.Material.Albedo;
        }

        private PtVec3 ShadeSss(PtRay ray, PtHit hit, PtVec3 n, bool front, Random rng, int depth)
        {
            // Random walk inside the hit primitive; without a primitive to query it falls back to
            // diffuse.
            var prim = _scene.FindPrim(hit.PrimId);
            if (prim == null)
                return ShadeLambert(ray, hit, n, rng, depth);

            double sigmaT = Math.Max(0.15, hit.Material.SigmaT);
            PtVec3 albedo = hit.Material.ScatterAlbedo;

            PtVec3 p = hit.Point - n * 1e-3;
            PtVec3 throughput = PtVec3.One;

            for (int step = 0; step < 12; step++)
            {
                PtVec3 d = SampleUnitSphere(rng).Normalized();
                double u = rng.NextDouble();
                // Free-flight distance is exponential with mean 1 / sigmaT, e.g. sigmaT 0.5 and u
                // ≈ 0.632 give s ≈ 2.
                double s = -Math.Log(Math.Max(1e-6, 1.0 - u)) / sigmaT;
                if (!prim.ExitDistance(p, d, out double tExit))
                    break;
                // If the flight reaches the boundary before scattering, the walk leaves there and
                // gathers diffuse bounce and sun light around the estimated exit normal.
                if (s >= tExit)
                {
                    PtVec3 exitP = p + d * Math.Max(1e-4, tExit);
                    PtVec3 exitN = EstimateExitNormal(prim, exitP, d);
                    var outRay = new PtRay(exitP + exitN * 1e-4, SampleCosineHemisphere(exitN, rng));
                    PtVec3 outRad = Trace(outRay, rng, depth + 1);
                    PtVec3 directExit = DirectLight(exitP, exitN, rng);
                    return throughput * albedo * (directExit + outRad);
                }

                p = p + d * s;
                if (!prim.Contains(p))
                    break;
                // Each scatter multiplies by albedo; a grey 0.5 albedo falls below the 0.05 cutoff
                // after four scatters, and the walk never runs more than 12 steps.
                throughput = throughput * albedo;
                if (Math.Max(throughput.X, Math.Max(throughput.Y, throughput.Z)) < 0.05)
                    break;
            }

            // 若无法可靠逃逸，退化为近表面漫反射 + 间接
            return DirectLight(hit.Point, n, rng) * albedo * 0.65
                   + Trace(new PtRay(hit.Point + n * 1e-4, SampleCosineHemisphere(n, rng)), rng, depth + 1) * albedo * 0.35;
        }

        private static PtVec3 EstimateExitNormal(IPtPrimitive prim, PtVec3 p, PtVec3 dir)
        {
            const double e = 1e-3;
            // 尝试探测法线（仅用于近似）
            var nx = prim.Contains(p + new PtVec3(e, 0, 0)) ? -1.0 : 1.0;
            var ny = prim.Contains(p + new PtVec3(0, e, 0)) ? -1.0 : 1.0;
            var nz = prim.Contains(p + new PtVec3(0, 0, e)) ? -1.0 : 1.0;
            // 球体回退：
            if (prim is PtSphere s)
                return (p - s.Center).Normalized();
            var v = new PtVec3(nx, ny, nz);
            if (v.LengthSquared < 1e-8)
                return (-dir).Normalized();
            return v.Normalized();
        }

        private PtVec3 DirectLight(PtVec3 p, PtVec3 n, Random rng)
        {
            var origin = p + n * 1e-4;
            // Negated so the shadow ray points toward the sun; the small jitter softens shadow
            // edges.
            var ld = -_scene.SunDirection;
            ld = (ld + SampleUnitSphere(rng) * 0.02).Normalized();
            var shadowRay = new PtRay(origin, ld);
            // Any hit along the shadow ray counts as blocked, leaving a dim sky ambient term.
            if (_scene.Hit(shadowRay, 1e-4, 1e6, out _))
                return _scene.SkyColor * 0.12;

            double cos = Math.Max(0.0, PtVec3.Dot(n, ld));
            // Lambert sun term with the 1/π factor, plus a fixed sky ambient.
            return _scene.SunColor * (cos / Math.PI) + _scene.SkyColor * 0.18;
        }

        private PtVec3 MissColor(PtVec3 dir)
        {
            if (_scene.WhiteBackground)
                return PtVec3.One;
            // Blends by height: straight up gives sky, straight down ground, horizontal an even
            // mix.
            double t = 0.5 * (dir.Normalized().Y + 1.0);
            return PtVec3.Lerp(_scene.GroundColor, _scene.SkyColor, t);
        }

        private static PtVec3 SampleUnitSphere(Random rng)
        {
            // Rejection sampling in the cube; points outside the unit ball or near the origin are
            // dropped so the normalized result is uniform over directions, with about 52% of tries
            // accepted.
            while (true)
            {
                double x = rng.NextDouble() * 2.0 - 1.0;
                double y = rng.NextDouble() * 2.0 - 1.0;
                double z = rng.NextDouble() * 2.0 - 1.0;
                double len = x * x + y * y + z * z;
                if (len < 1e-8 || len > 1.0)
                    continue;
                double inv = 1.0 / Math.Sqrt(len);
                return new PtVec3(x * inv, y * inv, z * inv);
            }
        }

        private static PtVec3 SampleCosineHemisphere(PtVec3 n, Random rng)
        {
            double r1 = rng.NextDouble();
            double r2 = rng.NextDouble();
            // Uniform disk sample lifted to the hemisphere; y = sqrt(1 - r1) makes the density
            // proportional to the cosine about the local up axis.
            double r = Math.Sqrt(r1);
            double theta = 2.0 * Math.PI * r2;
            double x = r * Math.Cos(theta);
            double z = r * Math.Sin(theta);
            double y = Math.Sqrt(Math.Max(0.0, 1.0 - r1));

            var w = n.Normalized();
            // The helper axis is chosen not nearly parallel to w, so the cross product stays well
            // defined; local y is mapped onto n.
            var a = Math.Abs(w.X) > 0.1 ? new PtVec3(0, 1, 0) : new PtVec3(1, 0, 0);
            var u = PtVec3.Cross(a, w).Normalized();
            var v = PtVec3.Cross(w, u);
            return (u * x + v * z + w * y).Normalized();
        }
    }
}
