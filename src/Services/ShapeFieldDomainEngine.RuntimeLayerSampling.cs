/*
 * Constrains points to a randomize domain, tests points against a rotated reference shape, and
 * produces smooth value noise. ClampPoint picks a rule by Kind: clamp each axis for rectangular
 * kinds, pull the point back along its ray for ellipse, sphere and cylinder kinds, or snap to the
 * centre for ReferenceShape. PointInReference falls back to InRect when there is no reference
 * shape or when reading it throws. The two corner collectors read a PowerPoint shape's geometry,
 * either as four rotated 2D corners or as eight 3D box corners. ValueNoise2D builds on Hash01, and
 * Empty supplies a layer of kind None.
 */
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using System;
using System.Collections.Generic;
using System.Linq;


namespace EVNERIA.Services
{
    internal static partial class ShapeFieldDomainEngine
    {
        internal readonly partial struct RuntimeLayer
        {
            /// <summary>
            /// Changes x, y and z in place only when the point lies outside the domain; points
            /// already inside are left as they are. Kinds not listed, such as None, leave the point
            /// unchanged.
            /// </summary>
            public void ClampPoint(ref float x, ref float y, ref float z)
            {
                switch (Kind)
                {
                    case RandomizeDomainKind.Rect:
                    case RandomizeDomainKind.Linear:
                    case RandomizeDomainKind.Noise:
                        // Rect, Linear and Noise clamp only x and y, so z passes through unchanged
                        // for these kinds.
                        x = Math.Max(Left, Math.Min(Right, x));
                        y = Math.Max(Top, Math.Min(Bottom, y));
                        break;
                    case RandomizeDomainKind.Ellipse:
                    case RandomizeDomainKind.Radial:
                        {
                            // The point is scaled into unit-circle space and, if it lies outside,
                            // divided by its length. Example: centre (0,0), RadiusX 100, RadiusY
                            // 50, point (200,0) gives nx=2 and d=4, so inv=2 and x becomes 100,
                            // which is on the rim.
                            var nx = (x - CenterX) / RadiusX;
                            var ny = (y - CenterY) / RadiusY;
                            var d = nx * nx + ny * ny;
                            if (d > 1 && d > 1e-8f)
                            {
                                var inv = (float)Math.Sqrt(d);
                                x = CenterX + nx / inv * RadiusX;
                                y = CenterY + ny / inv * RadiusY;
                            }
                            break;
                        }
                    case RandomizeDomainKind.Box:
                        x = Math.Max(Left, Math.Min(Right, x));
                        y = Math.Max(Top, Math.Min(Bottom, y));
                        z = Math.Max(MinZ, Math.Min(MaxZ, z));
                        break;
                    case RandomizeDomainKind.Sphere:
                        {
                            // Projects an outside point onto the sphere surface along the ray from
                            // the centre. Example: radius 10 and offset (30,40,0) give d=2500>100
                            // and inv=50, so the point moves to offset (6,8,0).
                            var nx = x - CenterX;
                            var ny = y - CenterY;
                            var nz = z - CenterZ;
                            var d = nx * nx + ny * ny + nz * nz;
                            var radius = SphereRadius;
                            if (d > radius * radius && d > 1e-8f)
                            {
                                var inv = (float)Math.Sqrt(d);
                                x = CenterX + nx / inv * radius;
                                y = CenterY + ny / inv * radius;
                                z = CenterZ + nz / inv * radius;
                            }
                            break;
                        }
                    case RandomizeDomainKind.Cylinder:
                        {
                            // Depth is clamped to the slab first, then the horizontal offset is
                            // projected onto the circle, so the cap and the wall are handled
                            // independently.
                            z = Math.Max(MinZ, Math.Min(MaxZ, z));
                            var nx = x - CenterX;
                            var ny = y - CenterY;
                            var d = nx * nx + ny * ny;
                            var radius = CylinderRadius;
                            if (d > radius * radius && d > 1e-8f)
                            {
                                var inv = (float)Math.Sqrt(d);
                                x = CenterX + nx / inv * radius;
                                y = CenterY + ny / inv * radius;
                            }
                            break;
                        }
                    case RandomizeDomainKind.ReferenceShape:
                        // An outside point is not projected to the nearest edge. It jumps to the
                        // domain centre.
                        if (!PointInReference(x, y)) { x = CenterX; y = CenterY; }
                        break;
                }
            }


            /// <summary>
            /// Inclusive bounds test that allows 0.001 of slack on every side, so points that land
            /// exactly on an edge after clamping still count as inside.
            /// </summary>
            private bool InRect(float x, float y)
            {
                return x >= Left - 0.001f && x <= Right + 0.001f &&
                       y >= Top - 0.001f && y <= Bottom + 0.001f;
            }

            /// <summary>
            /// Takes the shape's centre as the pivot and undoes its Rotation, so the test runs in
            /// the shape's own unrotated frame. Any exception, including from the dynamic member
            /// reads, falls back to the layer's own rectangle.
            /// </summary>
            private bool PointInReference(float x, float y)
            {
                if (Reference == null) return InRect(x, y);
                try
                {
                    var cx = Reference.Left + Reference.Width * 0.5f;
                    var cy = Reference.Top + Reference.Height * 0.5f;

                    // 把世界点逆变换到旋转前的形状坐标系。
                    var hw = Reference.Width * 0.5f;
                    var hh = Reference.Height * 0.5f;
                    var theta = -Reference.Rotation * (float)Math.PI / 180f;
                    var c = (float)Math.Cos(theta);
                    var s = (float)Math.Sin(theta);
                    var dx = x - cx;
                    var dy = y - cy;
                    var ux = dx * c - dy * s;
                    var uy = dx * s + dy * c;

                    // An oval auto-shape is treated as an elliptical reference: the point is normalised by the
                    // half-axes and tested against the unit circle, with the 1.002 bound allowing
                    // slight overshoot at the rim. Each half-axis is at least 1 so a zero-size
                    // reference cannot divide by zero.
                    if ((int)((dynamic)Reference).Type == 1 && (int)((dynamic)Reference).AutoShapeType == 9)
                    {
                        var nx = ux / Math.Max(1f, hw);
                        var ny = uy / Math.Max(1f, hh);
                        return nx * nx + ny * ny <= 1.002f;
                    }

                    // Any shape other than the oval case is tested as its rotated bounding
                    // rectangle, with 0.001 of slack.
                    return Math.Abs(ux) <= hw + 0.001f && Math.Abs(uy) <= hh + 0.001f;
                }
                catch { return InRect(x, y); }
            }

            /// <summary>
            /// Clears and refills the caller's lists with four corners in the order top-left,
            /// top-right, bottom-right, bottom-left of the unrotated box. Each corner is rotated by
            /// the shape's Rotation about its centre.
            /// </summary>
            private static void CollectOrientedCorners(Shape s, List<float> xs, List<float> ys)
            {
                xs.Clear();
                ys.Clear();
                var cx = s.Left + s.Width / 2f;
                var cy = s.Top + s.Height / 2f;
                var hw = s.Width * .5f;
                var hh = s.Height * .5f;
                float rot = 0f;
                // If Rotation cannot be read, the corners stay axis-aligned instead of the call
                // failing.
                try { rot = s.Rotation; } catch { }
                var c = (float)Math.Cos(rot * (float)Math.PI / 180f);
                var sn = (float)Math.Sin(rot * (float)Math.PI / 180f);
                float[] lx = { -hw, hw, hw, -hw };
                float[] ly = { -hh, -hh, hh, hh };
                for (int i = 0; i < 4; i++)
                {
                    xs.Add(cx + lx[i] * c - ly[i] * sn);
                    ys.Add(cy + lx[i] * sn + ly[i] * c);
                }
            }

            /// <summary>
            /// 当布尔三维旋转生效时收集“各向任意旋转”的轴对齐世界包络顶点。
            /// 返回值含义：成功 true，xs/ys/zs 为 8 个顶点的世界坐标。
            /// 当三维旋转实际为默认或读取失败时返回 false，由调用方继续走 2D 包盒。
            /// </summary>
            private static bool TryCollectOrientedCorners3D(
                Shape s, out List<float> xs, out List<float> ys, out List<float> zs)
            {
                // The out lists stay null on every false return, so callers must check the result
                // before using them.
                xs = null; ys = null; zs = null;
                if (s == null) return false;

                float rx = 0f, ry = 0f, rz = 0f, depth = 0f;
                bool threeDOk = false;
                try
                {
                    dynamic td = s.ThreeD;
                    if ((int)td.Visible == -1) // MsoTriState.msoTrue
                    {
                        threeDOk = true;
                        rx = (float)td.RotationX;
                        ry = (float)td.RotationY;
                        rz = (float)td.RotationZ;
                        try { depth = (float)td.Depth; } catch { depth = 0f; }
                    }
                }
                catch { return false; }

                if (!threeDOk) return false;

                // 若三维旋转不足以影响轴对齐形包，直接退回 2D（避免额外 3D 展开）。
                const float eps = 0.05f;
                if (Math.Abs(rx) < eps && Math.Abs(ry) < eps && Math.Abs(rz) < eps && depth < 1f)
                    return false;

                var cx = s.Left + s.Width * 0.5f;
                var cy = s.Top + s.Height * 0.5f;
                var cz = Shape3DArrayPlacement.ReadZ(s);

                // Each half-extent is at least 0.5, and depth counts as at least 1, so a flat or
                // zero-size shape still yields a box with volume.
                var hx = Math.Max(0.5f, s.Width * 0.5f);
                var hy = Math.Max(0.5f, s.Height * 0.5f);
                var hz = Math.Max(0.5f, Math.Max(depth, 1f) * 0.5f);

                // The matrix is built from the three ThreeD angles only. The shape's 2D Rotation
                // is applied separately below, after the 3D transform.
                var M = Shape3DLocalAxisMath.FromPptAngles(rx, ry, rz);

                float rotZ = 0f;
                try { rotZ = s.Rotation; } catch { }
                var aZ = rotZ * (float)Math.PI / 180f;
                var cosZ = (float)Math.Cos(aZ);
                var sinZ = (float)Math.Sin(aZ);

                xs = new List<float>(8);
                ys = new List<float>(8);
                zs = new List<float>(8);

                // Indices 0 to 3 are the back face at -hz and indices 4 to 7 are the front face at
                // +hz, each running in the same corner order as the 2D collector.
                float[] lox = { -hx, hx, hx, -hx, -hx, hx, hx, -hx };
                float[] loy = { -hy, -hy, hy, hy, -hy, -hy, hy, hy };
                float[] loz = { -hz, -hz, -hz, -hz, hz, hz, hz, hz };

                for (int i = 0; i < 8; i++)
                {
                    float wax, way, waz;
                    Shape3DLocalAxisMath.TransformOffsetXYZ(
                        M, lox[i], loy[i], loz[i], out wax, out way, out waz);

                    // Rotates the transformed offset in the slide plane by the shape's Rotation.
                    // The z offset is not affected, so it is added to the shape's Z unchanged.
                    var ex = wax * cosZ - way * sinZ;
                    var ey = wax * sinZ + way * cosZ;
                    xs.Add(cx + ex);
                    ys.Add(cy + ey);
                    zs.Add(cz + waz);
                }
                return true;
            }

            /// <summary>
            /// Bilinear interpolation of hashed values at the four surrounding integer lattice
            /// points, with eased weights. The result stays within 0 to 1 and varies continuously.
            /// Floor keeps negative inputs correct: x = -0.3 gives x0 = -1 and tx = 0.7.
            /// </summary>
            private static float ValueNoise2D(float x, float y, int seed)
            {
                var x0 = (int)Math.Floor(x);
                var y0 = (int)Math.Floor(y);
                var tx = x - x0;
                var ty = y - y0;
                // Smoothstep easing, 3t²−2t³. Example: tx = 0.5 maps to 0.25·2 = 0.5, and the ends
                // 0 and 1 map to themselves, so slopes flatten at lattice points.
                tx = tx * tx * (3f - 2f * tx);
                ty = ty * ty * (3f - 2f * ty);
                var n00 = Hash01(x0, y0, seed);
                var n10 = Hash01(x0 + 1, y0, seed);
                var n01 = Hash01(x0, y0 + 1, seed);
                var n11 = Hash01(x0 + 1, y0 + 1, seed);
                var a = n00 + (n10 - n00) * tx;
                var b = n01 + (n11 - n01) * tx;
                return a + (b - a) * ty;
            }

            /// <summary>
            /// Deterministic lattice hash: the same x, y and seed always return the same value.
            /// Changing the seed changes the whole noise field.
            /// </summary>
            private static float Hash01(int x, int y, int seed)
            {
                var n = x * 374761393 + y * 668265263 + seed * 982451653;
                n = (n ^ (int)((uint)n >> 13)) * 1274126177;
                // Keeps the low 24 bits and divides by their maximum, 16777215, so the result lies
                // in 0 to 1 inclusive.
                return ((uint)((n ^ (int)((uint)n >> 16)) & 0x00FFFFFF)) / 16777215f;
            }

            /// <summary>
            /// A shared default layer of kind None, for which ClampPoint leaves points unchanged.
            /// </summary>
            public static RuntimeLayer Empty { get; } = new RuntimeLayer(RandomizeDomainKind.None, 0, 0, 1, 1, 0, 0, DomainLinearAxis.LeftToRight, 1f, 0.5f, 1, null);
        }
    }
}
