/*
 * Modes for 3D shape tools: sweeping, lathe integration, layer reordering, line cutting with a
 * stage enum for reporting, axes, preset view ids, fills, padding, scene scope and target,
 * standard views, z regression, sphere distribution and spike growth, and volume selection. All
 * enums but one number from 0 in written order.
 */
namespace EVNERIA.Services.Shape3D
{
    internal enum CurveSweepMode
    {
        ProfileAlongPath,
        RodOnly,
    }

    internal enum LatheIntegralMode
    {
        Simple,
        Fine,
    }

    internal enum LayerReorderMode
    {
        LayerOrder,
        RotationX,
        RotationY,
        BottomHeight,
        Z_Position,
    }

    internal enum LineScissorMode
    {
        Cut,
        AddVertex,
        BruteForceNearest,
        BreakVertex,
    }

    /// <summary>
    /// Thirteen values, 0 to 12, with None as 0. A nonzero value names one of the listed split
    /// stages.
    /// </summary>
    internal enum LineScissorSplitStage
    {
        None,
        MissingShapeOrSlide,
        ReadOpenPath,
        ProjectProbe,
        BuildSlideSegments,
        RefineCutOnBezier,
        LocateCutOnSegments,
        SplitSegmentsAtCut,
        CreateHeadFreeform,
        CreateTailFreeform,
        SplitAtExistingNode,
        DuplicateInsertNode,
        VerticesPath,
    }

    /// <summary>
    /// X, Y and Z are 0, 1 and 2, the same as SphereDistributionAxis, so a cast between the two
    /// keeps the axis.
    /// </summary>
    internal enum RotationAxis
    {
        X,
        Y,
        Z,
    }

    /// <summary>
    /// Values are explicit and run from 4 to 16, with no member at 0. default() and any unset field
    /// hold 0, which names no preset and is not defined for this enum.
    /// </summary>
    internal enum Shape3DEulerViewPresetId
    {
        Isometric = 4,
        IsoLeftFront = 5,
        IsoRightFront = 6,
        IsoTop = 7,
        IsoBottom = 8,
        ObliqueLeft1 = 9,
        ObliqueRight1 = 10,
        ObliqueTop1 = 11,
        ObliqueLeft2 = 12,
        ObliqueRight2 = 13,
        ObliqueTop2 = 14,
        PerspectiveLoose = 15,
        PerspectiveBottom = 16,
    }

    internal enum Shape3DMaterialFillKind
    {
        Solid,
        Picture,
        PresetTexture,
        Pattern,
    }

    /// <summary>
    /// Batch is 0, so an unset direction is Batch, not a single side.
    /// </summary>
    internal enum Shape3DPaddingDirection
    {
        Batch,
        Up,
        Down,
        Left,
        Right,
    }

    internal enum Shape3DSceneApplyScope
    {
        Selection,
        CurrentSlide,
    }

    internal enum Shape3DSceneApplyTarget
    {
        PrimarySelection,
        SelectionLeaves,
        Auto,
    }

    /// <summary>
    /// OrthographicFront (2) and Front (4) are distinct values, not aliases.
    /// </summary>
    internal enum Shape3DStandardView
    {
        IsometricLeftDown,
        Top,
        OrthographicFront,
        Bottom,
        Front,
        Back,
        Left,
        Right,
    }

    internal enum Shape3DZRegressionMode
    {
        Bottom,
        Center,
        Top,
    }

    internal enum SphereDistributionAxis
    {
        X,
        Y,
        Z,
    }

    internal enum SphereDistributionMode
    {
        Copy,
        Distribute,
    }

    internal enum SphereSpikeGrowthMode
    {
        Appear,
        Elongate,
        RadialFade,
    }

    internal enum VolumeSelectionMode
    {
        Sphere,
        Cube,
        Tetrahedron,
        BottomZ,
        Rotation,
    }
}
