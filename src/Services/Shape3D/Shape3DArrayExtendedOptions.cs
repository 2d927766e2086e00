/*
 * Holds settings for three ways of laying out copies of a shape: around an axis, along a path, and
 * by repeating per-copy offsets. Each class is a mutable property bag with defaults. Each one
 * builds its own ShapeFieldDomainOptions when constructed, so changing one object's Field leaves
 * the others alone. Every Field starts with Kind None and with clamping and guide drawing switched
 * on.
 */
namespace EVNERIA.Services.Shape3D
{
    internal sealed class OrbitDistributionOptions
    {
        /// <summary>
        /// Axis has no initializer, so it starts at the zero value of the OrbitAxis enum.
        /// </summary>
        public Shape3DArrayExtendedService.OrbitAxis Axis { get; set; }
        public int Count { get; set; } = 6;
        public float TotalAngleDeg { get; set; } = 360f;
        public float RadiusPt { get; set; } = 50f;
        public bool GroupAfter { get; set; } = true;
        public ShapeFieldDomainOptions Field { get; set; } = new ShapeFieldDomainOptions
        {
            Kind = RandomizeDomainKind.None,
            Clamp = true,
            ClampExtents = true,
            DrawGuide = true,
        };
    }

    internal sealed class PathDistributionOptions
    {
        public int Count { get; set; } = 12;
        public bool CopyFill { get; set; } = true;
        public bool RotateAlongTangent { get; set; } = true;
        public bool KeepPath { get; set; } = true;
        public bool GroupAfter { get; set; } = true;
        public ShapeFieldDomainOptions Field { get; set; } = new ShapeFieldDomainOptions
        {
            Kind = RandomizeDomainKind.None,
            Clamp = true,
            ClampExtents = true,
            DrawGuide = true,
        };
    }

    internal sealed class ProgressiveDistributionOptions
    {
        public int Count { get; set; } = 12;
        public bool CopyFill { get; set; } = true;
        public float StepXPt { get; set; } = 12f;
        public float StepYPt { get; set; } = -8f;
        public float StepZPt { get; set; } = 12f;
        /// <summary>
        /// The depth, rotation and scale steps have no initializer, so they start at 0. Only the X,
        /// Y and Z steps begin with non-zero values.
        /// </summary>
        public float StepDepthPt { get; set; }
        public float StepRotationXDeg { get; set; }
        public float StepRotationYDeg { get; set; }
        public float StepRotationZDeg { get; set; }
        public float StepScale { get; set; }
        public bool StepXEnabled { get; set; } = true;
        public bool StepYEnabled { get; set; } = true;
        public bool StepZEnabled { get; set; } = true;
        public bool GroupAfter { get; set; } = true;
        public ShapeFieldDomainOptions Field { get; set; } = new ShapeFieldDomainOptions
        {
            Kind = RandomizeDomainKind.None,
            Clamp = true,
            ClampExtents = true,
            DrawGuide = true,
        };
    }
}
