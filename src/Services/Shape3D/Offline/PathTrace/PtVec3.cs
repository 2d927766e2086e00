// 목적: Offline PathTrace용 최소 3D 벡터 타입(System.Numerics 없이, .NET Framework 4.7.2 호환)
// 설명: 경로추적 전용 내부 구조체. 메시 워커의 Vector3와 분리하여 파일 경계를 유지한다.
namespace EVNERIA.Services.Shape3D.Offline.PathTrace
{
    /// <summary>Path Trace 전용 3D 벡터(float 워커 경계와 분리).</summary>
    internal struct PtVec3
    {
        /// <summary>
        /// The fields are public and mutable, so a copy of the struct can be changed without
        /// touching the original.
        /// </summary>
        public double X;
        public double Y;
        public double Z;

        /// <summary>좌표 성분으로 벡터를 구성합니다.</summary>
        public PtVec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>영 벡터 (0,0,0).</summary>
        public static PtVec3 Zero { get { return new PtVec3(0, 0, 0); } }
        /// <summary>성분이 모두 1인 단위 곱셈 벡터.</summary>
        public static PtVec3 One { get { return new PtVec3(1, 1, 1); } }

        /// <summary>유클리드 길이.</summary>
        public double Length { get { return System.Math.Sqrt(X * X + Y * Y + Z * Z); } }
        /// <summary>길이의 제곱(sqrt 없이 비교용).</summary>
        public double LengthSquared { get { return X * X + Y * Y + Z * Z; } }
        /// <summary>정규화 벡터. 길이가 0에 가까우면 (0,1,0)을 반환합니다.</summary>
        public PtVec3 Normalized() { double l = Length; if (l < 1e-12) return new PtVec3(0, 1, 0); return this / l; }
        /// <summary>내적 a·b.</summary>
        public static double Dot(PtVec3 a, PtVec3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        /// <summary>외적 a×b.</summary>
        public static PtVec3 Cross(PtVec3 a, PtVec3 b)
        {
            return new PtVec3(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }
        /// <summary>벡터 덧셈.</summary>
        public static PtVec3 operator +(PtVec3 a, PtVec3 b) { return new PtVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        /// <summary>벡터 뺄셈.</summary>
        public static PtVec3 operator -(PtVec3 a, PtVec3 b) { return new PtVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        /// <summary>단항 부정.</summary>
        public static PtVec3 operator -(PtVec3 a) { return new PtVec3(-a.X, -a.Y, -a.Z); }
        /// <summary>스칼라 곱.</summary>
        public static PtVec3 operator *(PtVec3 a, double s) { return new PtVec3(a.X * s, a.Y * s, a.Z * s); }
        /// <summary>스칼라 곱(좌/우).</summary>
        public static PtVec3 operator *(double s, PtVec3 a) { return a * s; }
        /// <summary>성분별 곱(감쇠 반사율 등).</summary>
        public static PtVec3 operator *(PtVec3 a, PtVec3 b) { return new PtVec3(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }
        /// <summary>스칼라로 나눔.</summary>
        public static PtVec3 operator /(PtVec3 a, double s) { return new PtVec3(a.X / s, a.Y / s, a.Z / s); }

        /// <summary>t=0일 때 a, t=1일 때 b.</summary>
        public static PtVec3 Lerp(PtVec3 a, PtVec3 b, double t) { return a * (1.0 - t) + b * t; }
        /// <summary>입사 벡터 반사(표면 법선 n 기준).</summary>
        public static PtVec3 Reflect(PtVec3 i, PtVec3 n) { return i - n * (2.0 * Dot(i, n)); }

        /// <summary>Snell 법칙으로 굴절; 전반사 시 false.</summary>
        public static bool Refract(PtVec3 i, PtVec3 n, double eta, out PtVec3 refracted)
        {
            // The dot product is clamped to [-1,1] so rounding on unit vectors cannot push 1 -
            // cosTheta^2 below zero.
            double cosTheta = System.Math.Min(1.0, System.Math.Max(-1.0, Dot(-i, n)));
            // k is sin^2 of the outgoing angle; with eta 1.5 and cosTheta 0.6, k = 2.25 * 0.64 =
            // 1.44, which is over 1, so it is total internal reflection.
            double k = eta * eta * (1.0 - cosTheta * cosTheta);
            if (k > 1.0) { refracted = Zero; return false; }
            double cosOut = System.Math.Sqrt(1.0 - k);
            // This assumes i and n are unit length and n faces against i; otherwise cosTheta is
            // not a cosine and the result is skewed.
            refracted = i * eta + n * (eta * cosTheta - cosOut);
            return true;
        }

        /// <summary>각 성분을 [0,1]로 클램프.</summary>
        public PtVec3 Clamp01()
        {
            return new PtVec3(
                System.Math.Max(0, System.Math.Min(1, X)),
                System.Math.Max(0, System.Math.Min(1, Y)),
                System.Math.Max(0, System.Math.Min(1, Z)));
        }
    }
}
