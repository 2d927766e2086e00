/*
 * Stores unit-cell edge lengths and angles in degrees, serializable through DataContract and
 * defaulting to a 10-unit cube. It turns them into a lattice matrix whose rows are the a, b and c
 * cell vectors.
 */
using System;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;

namespace EVNERIA.Services.Cif
{
    [DataContract]
    internal sealed class CrystalUnitCell
    {
        [DataMember]
        public double A { get; set; } = 10.0;
        [DataMember]
        public double B { get; set; } = 10.0;
        [DataMember]
        public double C { get; set; } = 10.0;

        [DataMember]
        public double Alpha { get; set; } = 90.0;
        [DataMember]
        public double Beta { get; set; } = 90.0;
        [DataMember]
        public double Gamma { get; set; } = 90.0;

        /// <summary>
        /// Places a along X, b in the XY plane at angle gamma from a, and c in the remaining
        /// direction, so a fractional row vector times this matrix gives a Cartesian point. The
        /// sine floor avoids division by zero at gamma 0 or 180. m22 is chosen so that c has length
        /// C, and its floor keeps the square root real for impossible angle sets.
        /// </summary>
        internal Matrix3D GetLatticeMatrix()
        {
            // CIF 变换矩阵计算（发生于分数坐标转笛卡尔坐标时）
            double alpha = DegToRad(Alpha);
            double beta = DegToRad(Beta);
            double gamma = DegToRad(Gamma);

            double cA = Math.Cos(alpha);
            double cB = Math.Cos(beta);
            double cG = Math.Cos(gamma);
            double sG = Math.Sin(gamma);
            if (Math.Abs(sG) < 1e-8) sG = 1e-8;

            double m00 = A;
            double m01 = 0;
            double m02 = 0;

            double m10 = B * cG;
            double m11 = B * sG;
            double m12 = 0;

            double m20 = C * cB;
            double m21 = C * (cA - cB * cG) / sG;
            // 体积保护
            double m22 = System.Math.Sqrt(System.Math.Max(1e-12, C * C - m20 * m20 - m21 * m21));

            // 返回行优先的矩阵
            return new Matrix3D(
                m00, m01, m02, 0,
                m10, m11, m12, 0,
                m20, m21, m22, 0,
                0,   0,   0,   1
            );
        }

        private static double DegToRad(double deg) => deg * Math.PI / 180.0;

        internal CrystalUnitCell Clone()
        {
            return new CrystalUnitCell { A = A, B = B, C = C, Alpha = Alpha, Beta = Beta, Gamma = Gamma };
        }
    }
}
