/*
 * Carries the resolved radii and outlines of one icon in slide points: the centre, the radii, the
 * opening's angles, and point lists for the shell body, each layer's pair of cut faces, a further
 * heart outline and the cutter of the opening.
 */
using System.Collections.Generic;

namespace EVNERIA.Services.CoreShell
{
    /// <summary>Slide-point outlines of one core-shell icon, produced by <see cref="CoreShellGeometry.Resolve"/>.</summary>
    internal sealed class CoreShellResolvedGeometry
    {
        public float CenterX { get; set; }
        public float CenterY { get; set; }
        public float OuterRadiusPt { get; set; }
        public float InnerRadiusPt { get; set; }
        public float CoreRadiusPt { get; set; }
        public bool IncludeCore { get; set; }
        public float BiteHalfApertureDeg { get; set; }
        public float BiteLeftDegCw { get; set; }
        public float BiteRightDegCw { get; set; }
        public float BiteApexDistancePt { get; set; }
        /// <summary>
        /// This list is get-only and created empty, so producers add to it rather than replace it.
        /// ShellBodyPoints and the other point lists have setters and may be swapped whole.
        /// </summary>
        public List<CoreShellLayerRadii> Layers { get; } = new List<CoreShellLayerRadii>();
        public List<(float X, float Y)> ShellBodyPoints { get; set; } = new List<(float X, float Y)>();
        public List<CoreShellHeartPair> HeartPairs { get; } = new List<CoreShellHeartPair>();
        public List<(float X, float Y)> OrangeHeartPoints { get; set; } = new List<(float X, float Y)>();
        public List<(float X, float Y)> BiteCutterPoints { get; set; } = new List<(float X, float Y)>();
    }

    /// <summary>The two cut faces of one shell layer: the left (first cut edge) and the right (second cut edge).</summary>
    internal sealed class CoreShellHeartPair
    {
        public float ScaleRadiusPt { get; set; }
        public List<(float X, float Y)> LeftHeart { get; set; } = new List<(float X, float Y)>();
        public List<(float X, float Y)> RightHeart { get; set; } = new List<(float X, float Y)>();
    }

    internal sealed class CoreShellLayerRadii
    {
        /// <summary>
        /// Both radii are fixed at construction and have no setters, so an instance never changes
        /// once built.
        /// </summary>
        public CoreShellLayerRadii(float outerRadiusPt, float innerRadiusPt)
        {
            OuterRadiusPt = outerRadiusPt;
            InnerRadiusPt = innerRadiusPt;
        }

        public float OuterRadiusPt { get; }
        public float InnerRadiusPt { get; }
    }
}
