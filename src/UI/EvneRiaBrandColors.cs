/*
 * Holds the add-in's orange brand palette twice, as hex strings and as System.Drawing colors, plus
 * extra tints for the docked panel's scroll background and its divider line.
 */
using System.Drawing;

namespace EVNERIA.UI
{
    /// <summary>品牌色（线稿黑 + 小橙区块标题）。</summary>
    internal static class EvneRiaBrandColors
    {
        /// <summary>
        /// Each hex constant spells the same RGB value as one Color field below, so the two must be
        /// changed together: #ED7D31 is Accent's 237, 125, 49, and SectionHex matches SectionTitle.
        /// </summary>
        internal const string AccentHex = "#ED7D31";
        internal const string AccentHoverHex = "#F09850";
        internal const string AccentPressedHex = "#C85F24";
        internal const string SectionHex = "#D97706";

        internal static readonly Color Accent = Color.FromArgb(237, 125, 49);
        internal static readonly Color AccentHover = Color.FromArgb(240, 152, 80);
        internal static readonly Color AccentPressed = Color.FromArgb(200, 95, 36);
        /// <summary>SectionTitle 前景色（略深于纯 Accent 以提升可读性）。</summary>
        internal static readonly Color SectionTitle = Color.FromArgb(217, 119, 6);
        /// <summary>程序化 24px 图标笔触。</summary>
        internal static readonly Color IconInk = Accent;
        /// <summary>已停靠任务窗格滚动区背景色。</summary>
        internal static readonly Color DockedPanelScrollBack = Color.FromArgb(0xFF, 0xF7, 0xED);
        /// <summary>首个分区滚动后的橙色氛围分隔线。</summary>
        internal static readonly Color DockedSectionRuleLine = Color.FromArgb(0xFD, 0xBA, 0x74);
    }
}
