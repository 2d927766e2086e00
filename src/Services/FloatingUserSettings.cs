/*
 * Settings objects for the floating toolbar; FloatingPinnedCommandsService reads and edits
 * PinnedCommands through the settings store. PinnedFloatingCommand decides whether it is visible
 * by mapping a selection category to one flag and testing it against its stored VisibleIn bits.
 * SmartDynamicSwitch and AutoShowOnSelection default to true. The order lists and PinnedCommands
 * stay null until something sets them.
 */
using System.Collections.Generic;

namespace EVNERIA.Services
{
    /// <summary>
    /// A null list here means it has never been set; FloatingPinnedCommandsService creates
    /// PinnedCommands on demand.
    /// </summary>
    internal sealed class FloatingToolPanelUserSettings
    {
        /// <summary>悬浮工具栏总开关。</summary>
        public bool EnableFloatingToolbar { get; set; }

        /// <summary>对象切换智能匹配；默认开。</summary>
        public bool SmartDynamicSwitch { get; set; } = true;

        /// <summary>悬浮工具栏窗口左上角屏幕坐标（Screen）。</summary>
        public int LastWindowLeft { get; set; }

        /// <summary>悬浮工具栏窗口左上角屏幕坐标（Screen）。</summary>
        public int LastWindowTop { get; set; }

        /// <summary>选中对象时自动显示悬浮窗；默认开。</summary>
        public bool AutoShowOnSelection { get; set; } = true;

        /// <summary>单图按钮顺序。</summary>
        public List<string> SinglePictureGroupOrder { get; set; }

        /// <summary>单非图按钮顺序。</summary>
        public List<string> SingleShapeGroupOrder { get; set; }

        /// <summary>单 3D 按钮顺序。</summary>
        public List<string> SingleThreeDGroupOrder { get; set; }

        /// <summary>批量命令顺序。</summary>
        public List<string> BatchGroupOrder { get; set; }

        /// <summary>用户常用项；最多 20。</summary>
        public List<PinnedFloatingCommand> PinnedCommands { get; set; }
    }

    /// <summary>设置页「常用」固定项。</summary>
    internal sealed class PinnedFloatingCommand
    {
        /// <summary>
        /// Looked up by FloatingPinnedCommandsService using exact ordinal comparison.
        /// </summary>
        public string CmdId { get; set; }
        public string Tooltip { get; set; }

        /// <summary>
        /// 可见情境位掩码；缺失表示全部显示。
        /// 与 <see cref="PinnedFloatingVisibleContexts"/> 一致。
        /// </summary>
        public int? VisibleIn { get; set; }

        /// <summary>
        /// A missing value means All. A stored integer is cast as is, so any bit it holds is kept.
        /// </summary>
        internal PinnedFloatingVisibleContexts ResolvedVisibleIn
            => VisibleIn.HasValue ? (PinnedFloatingVisibleContexts)VisibleIn.Value : PinnedFloatingVisibleContexts.All;

        /// <summary>
        /// A category that maps to None, such as Unknown, always shows the item; otherwise any
        /// overlapping bit is enough. With SinglePicture and MultiPictures set,
        /// SingleShapeNonPicture needs SingleShape, finds no overlap, and the item is hidden.
        /// </summary>
        internal bool IsVisibleFor(FloatingSelectionCategory category)
        {
            var need = MapCategory(category);
            if (need == PinnedFloatingVisibleContexts.None)
                return true;
            return (ResolvedVisibleIn & need) != 0;
        }

        /// <summary>
        /// Copies all three fields into a new object, so edits to the copy do not change this one.
        /// </summary>
        internal PinnedFloatingCommand Clone()
            => new PinnedFloatingCommand { CmdId = CmdId, Tooltip = Tooltip, VisibleIn = VisibleIn };

        /// <summary>
        /// Each listed category maps to exactly one context flag; any other category maps to None.
        /// </summary>
        internal static PinnedFloatingVisibleContexts MapCategory(FloatingSelectionCategory category)
        {
            switch (category)
            {
                case FloatingSelectionCategory.SinglePicture:
                    return PinnedFloatingVisibleContexts.SinglePicture;
                case FloatingSelectionCategory.SingleShapeNonPicture:
                    return PinnedFloatingVisibleContexts.SingleShape;
                case FloatingSelectionCategory.SingleTextOrMixed:
                    return PinnedFloatingVisibleContexts.SingleText;
                case FloatingSelectionCategory.SingleThreeD:
                    return PinnedFloatingVisibleContexts.SingleThreeD;
                case FloatingSelectionCategory.MultiPicturesOnly:
                    return PinnedFloatingVisibleContexts.MultiPictures;
                case FloatingSelectionCategory.MultiShapesNoPicture:
                    return PinnedFloatingVisibleContexts.MultiShapes;
                case FloatingSelectionCategory.MultiThreeD:
                    return PinnedFloatingVisibleContexts.MultiThreeD;
                case FloatingSelectionCategory.MixedElements:
                    return PinnedFloatingVisibleContexts.Mixed;
                default:
                    return PinnedFloatingVisibleContexts.None;
            }
        }
    }
}
