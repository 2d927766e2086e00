/*
 * Records one selection change: shape counts by kind, the chosen presentation mode, the category,
 * and geometry keys for two-shape selections. Setters are internal, so only code in this assembly
 * fills it in, and the category check, the presentation choice and the counts all read the same
 * instance.
 */
namespace EVNERIA.Services
{
    /// <summary>
    /// 「选择对象」变化时的一次快照：类别判定、呈现模式与计数共享这一份。
    /// </summary>
    internal sealed class FloatingSelectionSnapshot
    {
        public int ShapeCount { get; internal set; }
        public int ArrangePictureCount { get; internal set; }
        public int LoosePictureCount { get; internal set; }
        public int AutoShapeLikeCount { get; internal set; }
        public int TextBoxCount { get; internal set; }
        public int ThreeDCount { get; internal set; }

        public FloatingPanelPresentationMode Presentation { get; internal set; }

        public FloatingSelectionCategory Category { get; internal set; }

        /// <summary>两个形状时的几何关系键。</summary>
        public string TwoShapeSpacingLine { get; internal set; }

        /// <summary>细粒度两形状几何键，与 <see cref="TwoShapeSpacingLine"/> 并列。</summary>
        public string TwoShapeGeometryKey { get; internal set; }

        /// <summary>
        /// Shared instance with every count at zero and null geometry keys, for when there is
        /// nothing to describe.
        /// </summary>
        internal static FloatingSelectionSnapshot Empty { get; } = new FloatingSelectionSnapshot
        {
            ShapeCount = 0,
            Presentation = FloatingPanelPresentationMode.None,
            Category = FloatingSelectionCategory.Unknown,
        };
    }
}
