/*
 * Data types for the docked panel. There are immutable command references grouped into titled
 * categories, each with Chinese and English labels, and a mutable settings object that the
 * controller loads, edits and saves.
 */
using System.Collections.Generic;

namespace EVNERIA.Services {
    internal sealed class DockedQuickPanelCommandRef {
        internal DockedQuickPanelCommandRef(string stableId, DockedQuickPanelCommandKind kind, string labelZh, string labelEn,
            string pluginId = null, string msoControlId = null) {
            StableId = stableId;
            Kind = kind;
            LabelZh = labelZh;
            LabelEn = labelEn;
            PluginId = pluginId;
            MsoControlId = msoControlId;
        }

        internal string StableId { get; }

        internal DockedQuickPanelCommandKind Kind { get; }

        internal string LabelZh { get; }

        internal string LabelEn { get; }
        /// <summary>
        /// The controller reads PluginId for plugin-kind commands and MsoControlId for all other
        /// kinds.
        /// </summary>
        internal string PluginId { get; }

        internal string MsoControlId { get; }
    }

    internal sealed class DockedQuickPanelCategory {
        internal DockedQuickPanelCategory(string titleZh, string titleEn, IReadOnlyList<DockedQuickPanelCommandRef> commands) {
            TitleZh = titleZh;
            TitleEn = titleEn;
            Commands = commands;
        }

        internal string TitleZh { get; }

        internal string TitleEn { get; }

        internal IReadOnlyList<DockedQuickPanelCommandRef> Commands { get; }
    }

    internal sealed class DockedQuickPanelUserSettings {
        public bool EnableDockedQuickPanel { get; set; }

        /// <summary>
        /// When true, changes to the current PowerPoint selection update the docked panel.
        /// </summary>
        public bool LiveSyncSelectionToDockedPanel { get; set; }

        /// <summary>
        /// Defaults to 232; the controller clamps widths to 180–480 when it saves them.
        /// </summary>
        public int PanelWidthPx { get; set; } = 232;
        /// <summary>
        /// Has no initializer, so it stays null until it is assigned.
        /// </summary>
        public List<string> HiddenCommandStableIds { get; set; }
    }
}
