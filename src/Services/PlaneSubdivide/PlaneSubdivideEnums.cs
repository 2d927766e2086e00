/*
 * Settings for subdividing a plane: algorithm, height displacement, where points are placed and
 * what the source is. Each starts at 0 with its first member.
 */
namespace EVNERIA.Services.PlaneSubdivide
{
    internal enum PlaneSubdivideAlgorithm
    {
        Midpoint,
        CatmullClark,
    }

    /// <summary>
    /// WaveAndNoise (3) is a separate member, not a flag union of WaterWave (1) and RandomNoise
    /// (2).
    /// </summary>
    internal enum PlaneSubdivideHeightMode
    {
        Flat,
        WaterWave,
        RandomNoise,
        WaveAndNoise,
    }

    internal enum PlaneSubdividePlacementMode
    {
        Vertices,
        EdgeMidpoints,
        EdgeUniform,
        FaceCenters,
        FaceGrid,
        FacePoisson,
    }

    internal enum PlaneSubdivideSourceMode
    {
        Rectangle,
        SelectedShape,
    }
}
