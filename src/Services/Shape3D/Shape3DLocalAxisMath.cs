/*
 * Converts between PowerPoint's X/Y/Z 3D rotation angles and 3×3 rotation matrices, and builds
 * further rotations on those matrices. FromPptAngles multiplies single-axis matrices from
 * AxisRotation as Rz·Ry·Rx, and ToPptAngles reads the three angles back out of that product.
 * RotateLocal and ComposeViewThenSeedAlignment multiply on the right, so they turn a shape about
 * its own axes; ComposeSeedRelativeOrientation multiplies on the left, so it turns in the world
 * frame. AlignVectors and AxisAngle build shortest-arc turns. Every member is static and keeps no
 * state between calls.
 */
using System;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// PPT 三维角度与旋转矩阵互换。矩阵约定 M=Rz·Ry·Rx（列向量，X 向右、Y 向下、Z 朝向观察者）；本地轴=矩阵列向量。
    /// </summary>
    internal static class Shape3DLocalAxisMath
    {
        /// <summary>
        /// Picks which matrix AxisRotation builds; any value other than X or Y falls through to its
        /// Z case.
        /// </summary>
        internal enum LocalAxis
        {
            X,
            Y,
            Z
        }

        internal struct Axis3
        {
            public float X;
            public float Y;
            public float Z;

            public Axis3(float x, float y, float z)
            {
                X = x;
                Y = y;
                Z = z;
            }
        }

        internal struct Matrix3
        {
            public float M00, M01, M02;
            public float M10, M11, M12;
            public float M20, M21, M22;

            internal static Matrix3 Identity
            {
                // All fields left out of the initializer default to 0, so only the diagonal is 1.
                get { return new Matrix3 { M00 = 1f, M11 = 1f, M22 = 1f }; }
            }

            /// <summary>
            /// Row-by-column product a·b, with field Mrc meaning row r and column c; order matters,
            /// and Multiply(a, b) applies b first to a column vector.
            /// </summary>
            internal static Matrix3 Multiply(Matrix3 a, Matrix3 b)
            {
                return new Matrix3
                {
                    M00 = a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20,
                    M01 = a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21,
                    M02 = a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22,
                    M10 = a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20,
                    M11 = a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21,
                    M12 = a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22,
                    M20 = a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20,
                    M21 = a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21,
                    M22 = a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22
                };
            }

            /// <summary>
            /// For a pure rotation the transpose is also its inverse, which
            /// BuildWorldDeltaFromMatrices relies on.
            /// </summary>
            internal Matrix3 Transposed()
            {
                return new Matrix3
                {
                    M00 = M00, M01 = M10, M02 = M20,
                    M10 = M01, M11 = M11, M12 = M21,
                    M20 = M02, M21 = M12, M22 = M22
                };
            }
        }

        private const float DegToRad = (float)(Math.PI / 180.0);
        private const float RadToDeg = (float)(180.0 / Math.PI);

        /// <summary>单轴旋转矩阵（角度制），按 PPT 格式面板角度的正方向。</summary>
        private static Matrix3 AxisRotation(LocalAxis axis, float deg)
        {
            float c = (float)Math.Cos(deg * DegToRad);
            float s = (float)Math.Sin(deg * DegToRad);
            switch (axis)
            {
                case LocalAxis.X:
                    // Standard right-handed turn about X: for 90°, +Y maps to +Z.
                    return new Matrix3 { M00 = 1f, M11 = c, M12 = -s, M21 = s, M22 = c };
                case LocalAxis.Y:
                    // PowerPoint's Y turn lifts +X toward the viewer (+Z), as a rod tilted by RotationY shows.
                    return new Matrix3 { M00 = c, M02 = -s, M11 = 1f, M20 = s, M22 = c };
                default:
                    // Turn about Z: for 90°, M01 = -1 and M10 = 1, so +X maps to +Y (downward on
                    // the slide).
                    return new Matrix3 { M00 = c, M01 = -s, M10 = s, M11 = c, M22 = 1f };
            }
        }

        /// <summary>
        /// The rightmost factor acts first, so X is applied, then Y, then Z.
        /// </summary>
        internal static Matrix3 FromPptAngles(float rotationX, float rotationY, float rotationZ)
        {
            return Matrix3.Multiply(
                AxisRotation(LocalAxis.Z, rotationZ),
                Matrix3.Multiply(AxisRotation(LocalAxis.Y, rotationY), AxisRotation(LocalAxis.X, rotationX)));
        }

        /// <summary>把矩阵拆回 PPT 的 X/Y/Z 角度（0..360）；万向锁时 X 记 0。</summary>
        internal static void ToPptAngles(Matrix3 m, out float rotationX, out float rotationY, out float rotationZ)
        {
            // Float drift can push M20 just past ±1, where Math.Asin returns NaN, so the value is
            // clamped first.
            float sinY = Math.Max(-1f, Math.Min(1f, m.M20));
            // Asin returns -90°..90°, so Y never comes back past a quarter turn; -30° is later
            // reported as 330°.
            float y = (float)Math.Asin(sinY);
            float x, z;
            // In Rz·Ry·Rx, M20 = sin Y, M21 = cos Y·sin X and M22 = cos Y·cos X, so both atan2
            // pairs are valid only while cos Y is not near zero (|Y| more than about a quarter
            // degree from 90°).
            if (Math.Abs(sinY) < 0.99999f)
            {
                x = (float)Math.Atan2(m.M21, m.M22);
                z = (float)Math.Atan2(m.M10, m.M00);
            }
            else
            {
                x = 0f;
                // With X fixed at 0, M01 = -sin Z and M11 = cos Z, so Z alone takes up the whole
                // turn.
                z = (float)Math.Atan2(-m.M01, m.M11);
            }

            rotationX = Normalize360(x * RadToDeg);
            rotationY = Normalize360(y * RadToDeg);
            rotationZ = Normalize360(z * RadToDeg);
        }

        /// <summary>
        /// 绕形状自身（局部）轴旋转：M·R_axis。X / Y 的正向与格式面板角度相反（挤出约定：调用方对 X / Y
        /// 步长取反后即与 PPT 原生增量同向），Z 同向。
        /// </summary>
        internal static Matrix3 RotateLocal(Matrix3 m, LocalAxis axis, float deg)
        {
            // Multiplying on the right turns the shape about its own axis instead of the slide's.
            return Matrix3.Multiply(m, AxisRotation(axis, axis == LocalAxis.Z ? deg : -deg));
        }

        /// <summary>世界系增量：先 X，再 Y，再 Z（与 FromPptAngles 同序）。</summary>
        internal static Matrix3 BuildDeltaMatrix(float deltaX, float deltaY, float deltaZ)
        {
            return FromPptAngles(deltaX, deltaY, deltaZ);
        }

        /// <summary>m0 到 m1 的世界增量：m1·m0ᵀ。</summary>
        internal static Matrix3 BuildWorldDeltaFromMatrices(Matrix3 m1, Matrix3 m0)
        {
            // Because m0ᵀ undoes m0, the result times m0 gives m1 again.
            return Matrix3.Multiply(m1, m0.Transposed());
        }

        /// <summary>
        /// Uses only the upper-left 2×2 block: an in-plane offset (dz = 0) is turned and projected
        /// onto the slide, and the Z part is dropped.
        /// </summary>
        internal static void TransformOffsetXY(Matrix3 m, float dx, float dy, out float x, out float y)
        {
            x = m.M00 * dx + m.M01 * dy;
            y = m.M10 * dx + m.M11 * dy;
        }

        internal static void TransformOffsetXYZ(Matrix3 m, float dx, float dy, float dz, out float x, out float y, out float z)
        {
            x = m.M00 * dx + m.M01 * dy + m.M02 * dz;
            y = m.M10 * dx + m.M11 * dy + m.M12 * dz;
            z = m.M20 * dx + m.M21 * dy + m.M22 * dz;
        }

        /// <summary>
        /// 挤出体中心（沿本地 +Z 挤出方向 depth/2 处）经旋转后在幻灯片平面上相对形状框中心的偏移。
        /// </summary>
        internal static void ProjectCenterOffset(Matrix3 m, float width, float height, float depth, out float offsetX, out float offsetY)
        {
            // The body is symmetric in X and Y about the face centre, so only the depth moves the
            // projected centre; width and height cancel out.
            float z;
            // This is the matrix's Z column scaled by depth/2; for FromPptAngles(0, 90, 0) and
            // depth 40 it gives offsetX = -20 and offsetY = 0. A negative depth is treated as 0,
            // giving no offset.
            TransformOffsetXYZ(m, 0f, 0f, Math.Max(0f, depth) * 0.5f, out offsetX, out offsetY, out z);
        }

        internal static void ExtractLocalAxes(Matrix3 m, out Axis3 axisX, out Axis3 axisY, out Axis3 axisZ)
        {
            // Each local axis is one column of the matrix, as seen in slide coordinates.
            axisX = new Axis3(m.M00, m.M10, m.M20);
            axisY = new Axis3(m.M01, m.M11, m.M21);
            axisZ = new Axis3(m.M02, m.M12, m.M22);
        }

        /// <summary>世界增量在幻灯片平面内的转角（局部 X 轴投影的方位角）。</summary>
        internal static float ExtractPlanarRotationDeg(Matrix3 m)
        {
            // When local X points almost straight along the view axis, its projection has no
            // usable direction, so 0 is returned.
            if (Math.Abs(m.M00) < 1e-6f && Math.Abs(m.M10) < 1e-6f)
                return 0f;
            // The result is -180°..180° and is not normalized; a pure 30° Z turn gives cos 30° and
            // sin 30° here and returns 30.
            return (float)Math.Atan2(m.M10, m.M00) * RadToDeg;
        }

        /// <summary>基准姿态之上，再做把种子方向转到目标方向的最短弧旋转（世界系）。</summary>
        internal static Matrix3 ComposeSeedRelativeOrientation(Matrix3 baseOrientation,
            float seedX, float seedY, float seedZ, float targetX, float targetY, float targetZ)
        {
            // Multiplying on the left applies the alignment in the world frame, after the base
            // orientation.
            return Matrix3.Multiply(AlignVectors(seedX, seedY, seedZ, targetX, targetY, targetZ), baseOrientation);
        }

        /// <summary>先取视图（枢体）姿态，再在其局部系内把种子方向对齐到目标方向。</summary>
        internal static Matrix3 ComposeViewThenSeedAlignment(Matrix3 view,
            float seedX, float seedY, float seedZ, float targetX, float targetY, float targetZ)
        {
            // Multiplying on the right means seed and target are read in the view's own frame.
            return Matrix3.Multiply(view, AlignVectors(seedX, seedY, seedZ, targetX, targetY, targetZ));
        }

        /// <summary>把单位化的 a 转到单位化的 b 的最短弧旋转（Rodrigues）。</summary>
        private static Matrix3 AlignVectors(float ax, float ay, float az, float bx, float by, float bz)
        {
            // A zero-length seed or target has no direction, so no turn is made.
            if (!Normalize(ref ax, ref ay, ref az) || !Normalize(ref bx, ref by, ref bz))
                return Matrix3.Identity;

            // k = a × b is the turn axis; its length s and the dot product c are the sine and
            // cosine of the angle between a and b.
            float kx = ay * bz - az * by;
            float ky = az * bx - ax * bz;
            float kz = ax * by - ay * bx;
            float c = ax * bx + ay * by + az * bz;
            float s = (float)Math.Sqrt(kx * kx + ky * ky + kz * kz);

            // Parallel or opposite vectors leave the cross product near zero, so there is no
            // usable axis from it.
            if (s < 1e-6f)
            {
                if (c > 0f)
                    return Matrix3.Identity;
                // Opposite vectors: a half turn about any axis perpendicular to a.
                if (Math.Abs(ax) < 0.9f) { kx = 0f; ky = -az; kz = ay; }
                else { kx = az; ky = 0f; kz = -ax; }
                // The two candidate axes are perpendicular to a; the branch on |ax| avoids the one
                // that shrinks toward zero when a lies close to the X axis.
                Normalize(ref kx, ref ky, ref kz);
                // Cosine -1 and sine 0 make a half turn.
                return AxisAngle(kx, ky, kz, -1f, 0f);
            }

            return AxisAngle(kx / s, ky / s, kz / s, c, s);
        }

        /// <summary>
        /// Rodrigues' formula for a unit axis (x, y, z), given the cosine c and sine s of the
        /// angle. For axis (0, 0, 1) with c = 0 and s = 1 it gives the same 90° Z turn as
        /// AxisRotation.
        /// </summary>
        private static Matrix3 AxisAngle(float x, float y, float z, float c, float s)
        {
            float t = 1f - c;
            return new Matrix3
            {
                M00 = t * x * x + c, M01 = t * x * y - s * z, M02 = t * x * z + s * y,
                M10 = t * x * y + s * z, M11 = t * y * y + c, M12 = t * y * z - s * x,
                M20 = t * x * z - s * y, M21 = t * y * z + s * x, M22 = t * z * z + c
            };
        }

        private static bool Normalize(ref float x, ref float y, ref float z)
        {
            float len = (float)Math.Sqrt(x * x + y * y + z * z);
            // Vectors shorter than 1e-6 are reported as unusable and left unchanged.
            if (len < 1e-6f)
                return false;
            x /= len;
            y /= len;
            z /= len;
            return true;
        }

        private static float Normalize360(float deg)
        {
            // The C# % operator keeps the sign, so -30 stays -30 here and becomes 330 on the next
            // line.
            deg %= 360f;
            if (deg < 0f) deg += 360f;
            // Rounding noise just below a full turn is read as 0.
            if (deg > 359.9995f) deg = 0f;
            return deg;
        }
    }
}
