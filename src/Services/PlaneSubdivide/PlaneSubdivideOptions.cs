/*
 * Holds the plane subdivision settings as a serializable data contract, with defaults set by
 * property initializers. Normalize clamps every numeric setting into a fixed range and turns 3D on
 * when height displacement is active. Clone makes a property-by-property copy, which the style
 * store relies on so that it can normalize and save without changing the caller's object.
 */
using System;
using System.Runtime.Serialization;
using EVNERIA.Services;

namespace EVNERIA.Services.PlaneSubdivide
{
    /// <summary>
    /// Only members marked DataMember are serialized. A property that is added without that
    /// attribute is not persisted.
    /// </summary>
    [DataContract]
    internal sealed class PlaneSubdivideOptions
    {
        [DataMember] public float WidthPt { get; set; } = 280f;
        [DataMember] public float HeightPt { get; set; } = 200f;
        [DataMember] public int SegmentsX { get; set; } = 4;
        [DataMember] public int SegmentsY { get; set; } = 4;
        [DataMember] public PlaneSubdivideSourceMode SourceMode { get; set; }
        [DataMember] public PlaneSubdivideAlgorithm Algorithm { get; set; }
        [DataMember] public int SubdivideLevels { get; set; } = 0;
        [DataMember] public PlaneSubdividePlacementMode Placement { get; set; }
        [DataMember] public int FaceGridDivisions { get; set; } = 2;
        [DataMember] public float EdgeSampleSpacingPt { get; set; } = 24f;
        [DataMember] public int FacePoissonMinPerFace { get; set; } = 1;
        [DataMember] public int RandomSeed { get; set; } = 1;
        [DataMember] public float SphereRadiusPt { get; set; } = 8f;
        [DataMember] public float RodWidthPt { get; set; } = 2f;
        [DataMember] public bool KeepWireframe { get; set; } = true;
        [DataMember] public bool KeepSpheres { get; set; } = true;
        [DataMember] public bool UseThreeD { get; set; } = true;
        [DataMember] public int SphereOleRgb { get; set; } = 7180239;
        [DataMember] public int RodOleRgb { get; set; } = 8160397;
        [DataMember] public float AmplitudePt { get; set; } = 24f;
        [DataMember] public float WaveCyclesX { get; set; } = 3f;
        [DataMember] public float WaveCyclesY { get; set; } = 2f;
        [DataMember] public float NoiseScale { get; set; } = 5f;
        /// <summary>水波+噪波时噪波占比 0~100。</summary>
        [DataMember] public int NoiseMixPercent { get; set; } = 45;
        /// <summary>网格子区域内部填充。</summary>
        [DataMember] public bool KeepFaceFill { get; set; } = true;
        [DataMember] public int FaceFillOleRgb { get; set; } = 10339302;
        [DataMember] public int FaceFillTransparency { get; set; } = 12;
        [DataMember] public PlaneSubdivideHeightMode HeightMode { get; set; }

        /// <summary>
        /// Displacement counts only when the mode is not Flat and the amplitude is above 0.01pt. A
        /// smaller amplitude behaves like a flat surface.
        /// </summary>
        internal bool UsesHeightDisplacement =>
            HeightMode != PlaneSubdivideHeightMode.Flat && AmplitudePt > 0.01f;

        /// <summary>
        /// Clamps each numeric setting in place. For example, SegmentsX 0 becomes 1 and 50 becomes
        /// 32, and WidthPt 1000 becomes 800. The enum modes, the OLE colour values and the Keep
        /// flags are left unchanged.
        /// </summary>
        internal void Normalize()
        {
            WidthPt = Math.Max(40f, Math.Min(800f, WidthPt));
            HeightPt = Math.Max(40f, Math.Min(800f, HeightPt));
            SegmentsX = Math.Max(1, Math.Min(32, SegmentsX));
            SegmentsY = Math.Max(1, Math.Min(32, SegmentsY));
            SubdivideLevels = Math.Max(0, Math.Min(3, SubdivideLevels));
            FaceGridDivisions = Math.Max(1, Math.Min(6, FaceGridDivisions));
            EdgeSampleSpacingPt = Math.Max(6f, Math.Min(120f, EdgeSampleSpacingPt));
            // Zero is allowed here, unlike FaceGridDivisions, whose lower bound is 1.
            FacePoissonMinPerFace = Math.Max(0, Math.Min(8, FacePoissonMinPerFace));
            RandomSeed = Math.Max(0, Math.Min(9999, RandomSeed));
            SphereRadiusPt = Math.Max(2f, Math.Min(40f, SphereRadiusPt));
            RodWidthPt = Math.Max(1f, Math.Min(12f, RodWidthPt));
            AmplitudePt = Math.Max(0f, Math.Min(120f, AmplitudePt));
            WaveCyclesX = Math.Max(0.5f, Math.Min(12f, WaveCyclesX));
            WaveCyclesY = Math.Max(0.5f, Math.Min(12f, WaveCyclesY));
            NoiseScale = Math.Max(0.5f, Math.Min(24f, NoiseScale));
            NoiseMixPercent = Math.Max(0, Math.Min(100, NoiseMixPercent));
            FaceFillTransparency = Math.Max(0, Math.Min(90, FaceFillTransparency));
            // This check runs after AmplitudePt has been clamped, so a negative amplitude, clamped
            // to 0, does not force 3D on. Normalize can only set UseThreeD to true and never
            // resets it to false.
            if (UsesHeightDisplacement)
                UseThreeD = true;
        }

        /// <summary>
        /// Copies all 28 serialized properties without normalizing them. A new DataMember must also
        /// be added here, or Save, which clones first, will write that member's default value
        /// instead of the caller's.
        /// </summary>
        internal PlaneSubdivideOptions Clone()
        {
            return new PlaneSubdivideOptions
            {
                SourceMode = SourceMode,
                Algorithm = Algorithm,
                WidthPt = WidthPt,
                HeightPt = HeightPt,
                SegmentsX = SegmentsX,
                SegmentsY = SegmentsY,
                SubdivideLevels = SubdivideLevels,
                Placement = Placement,
                FaceGridDivisions = FaceGridDivisions,
                EdgeSampleSpacingPt = EdgeSampleSpacingPt,
                FacePoissonMinPerFace = FacePoissonMinPerFace,
                RandomSeed = RandomSeed,
                SphereRadiusPt = SphereRadiusPt,
                RodWidthPt = RodWidthPt,
                KeepWireframe = KeepWireframe,
                KeepSpheres = KeepSpheres,
                UseThreeD = UseThreeD,
                SphereOleRgb = SphereOleRgb,
                RodOleRgb = RodOleRgb,
                HeightMode = HeightMode,
                AmplitudePt = AmplitudePt,
                WaveCyclesX = WaveCyclesX,
                WaveCyclesY = WaveCyclesY,
                NoiseScale = NoiseScale,
                NoiseMixPercent = NoiseMixPercent,
                KeepFaceFill = KeepFaceFill,
                FaceFillOleRgb = FaceFillOleRgb,
                FaceFillTransparency = FaceFillTransparency
            };
        }
    }
}
