/*
 * Settings for offline rendering: camera, engine, layout, lighting, material and quality. Two
 * enums carry alias members that share a number with another member.
 */
namespace EVNERIA.Services.Shape3D.Offline
{
    internal enum OfflineRenderCamera
    {
        Iso,
        Front,
        Top,
        Left,
        Perspective,
    }

    /// <summary>
    /// Photoreal equals Helix (both 0), so a test against either name matches the other. ToString
    /// or GetName on 0 may return either name.
    /// </summary>
    internal enum OfflineRenderEngine
    {
        Helix,
        PathTrace,
        /// <summary>The raster (non path-traced) engine under the name the builders use.</summary>
        Photoreal = Helix,
    }

    internal enum OfflineRenderLayout
    {
        Single,
        QuadViews,
        Strip3,
    }

    internal enum OfflineRenderLighting
    {
        Soft,
        Bright,
        Dramatic,
        Studio,
    }

    /// <summary>
    /// Auto is 3, not 0. An unset material is Matte.
    /// </summary>
    internal enum OfflineRenderMaterial
    {
        Matte,
        Plastic,
        Metal,
        Auto,
        WarmMatte,
        SoftMetal,
        Clear,
        Powder,
        DarkEdge,
        SoftEdge,
        Subsurface,
    }

    /// <summary>
    /// Fine equals High (2) and Ultra is 3. A comparison such as quality &gt;= High therefore also
    /// holds for Fine. Draft (0) is the default.
    /// </summary>
    internal enum OfflineRenderQuality
    {
        Draft,
        Standard,
        High,
        Ultra,
        /// <summary>"高清" under the name the preview step-down uses.</summary>
        Fine = High,
    }
}
