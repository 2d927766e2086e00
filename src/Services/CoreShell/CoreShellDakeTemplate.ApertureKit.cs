/*
 * Bundles an aperture angle with four named arrays of 2D points into one readonly value.
 */
using HelixToolkit.Wpf;
using Media3D = System.Windows.Media.Media3D;

namespace EVNERIA.Services.CoreShell
{
    internal static partial class CoreShellDakeTemplate
    {
        internal readonly struct ApertureKit
        {
            public readonly float ApertureDeg;
            /// <summary>
            /// Readonly fields stop reassignment only; the array elements can still be changed
            /// through any shared reference.
            /// </summary>
            public readonly (float X, float Y)[] Outer;
            public readonly (float X, float Y)[] Vertical;
            public readonly (float X, float Y)[] Horizontal;
            public readonly (float X, float Y)[] Inner;
            /// <summary>
            /// Stores each array reference as given, without copying or null checks.
            /// </summary>
            public ApertureKit(float apertureDeg, (float X, float Y)[] outer, (float X, float Y)[] vertical, (float X, float Y)[] horizontal, (float X, float Y)[] inner) { ApertureDeg = apertureDeg; Outer = outer; Vertical = vertical; Horizontal = horizontal; Inner = inner; }
        }
    }
}
