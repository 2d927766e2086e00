/*
 * Keeps the user's pinned floating commands in persisted settings. Pin and Unpin each load
 * settings from FloatingToolPanelSettingsStore, edit PinnedCommands, and save back. IsPinned only
 * reads a settings object that the caller has already loaded. The list is capped at MaxPinned
 * entries, and the oldest entry is evicted first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    /// <summary>持久化的用户「常用」命令。</summary>
    internal static class FloatingPinnedCommandsService
    {
        /// <summary>
        /// When the list is full, pinning a new command evicts the first entry.
        /// </summary>
        private const int MaxPinned = 20;

        /// <summary>
        /// Returns false for null settings, a null list or an empty id. The id is compared
        /// ordinally and is not trimmed.
        /// </summary>
        internal static bool IsPinned(FloatingToolPanelUserSettings settings, string cmdId)
        {
            if (settings?.PinnedCommands == null || string.IsNullOrEmpty(cmdId))
                return false;
            return settings.PinnedCommands.Any(p =>
                p != null && string.Equals(p.CmdId, cmdId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns false only for a blank id or a meta command; every other call ends in a save.
        /// The tooltip falls back to the trimmed id.
        /// </summary>
        internal static bool Pin(string cmdId, string tooltip)
        {
            if (string.IsNullOrWhiteSpace(cmdId))
                return false;
            if (IsMetaCommand(cmdId))
                return false;
            var settings = FloatingToolPanelSettingsStore.Load();
            if (settings.PinnedCommands == null)
                settings.PinnedCommands = new List<PinnedFloatingCommand>();
            var tip = string.IsNullOrWhiteSpace(tooltip) ? cmdId.Trim() : tooltip.Trim();
            var existing = settings.PinnedCommands.FirstOrDefault(p =>
                p != null && string.Equals(p.CmdId, cmdId, StringComparison.Ordinal));
            // Re-pinning a command only refreshes its tooltip; its position in the list stays the
            // same.
            if (existing != null)
            {
                existing.Tooltip = tip;
                FloatingToolPanelSettingsStore.Save(settings);
                return true;
            }

            // New pins are appended at the end, so index 0 is the oldest. With 20 pinned, pinning
            // a 21st drops the first.
            if (settings.PinnedCommands.Count >= MaxPinned)
                settings.PinnedCommands.RemoveAt(0);

            settings.PinnedCommands.Add(new PinnedFloatingCommand
            {
                CmdId = cmdId.Trim(),
                Tooltip = tip,
            });
            FloatingToolPanelSettingsStore.Save(settings);
            return true;
        }

        /// <summary>
        /// Removes every entry with this id and saves only when at least one was removed. It
        /// returns false, without saving, when nothing matched.
        /// </summary>
        internal static bool Unpin(string cmdId)
        {
            if (string.IsNullOrWhiteSpace(cmdId))
                return false;
            var settings = FloatingToolPanelSettingsStore.Load();
            if (settings.PinnedCommands == null || settings.PinnedCommands.Count == 0)
                return false;
            var removed = settings.PinnedCommands.RemoveAll(p =>
                p != null && string.Equals(p.CmdId, cmdId, StringComparison.Ordinal));
            if (removed <= 0)
                return false;
            FloatingToolPanelSettingsStore.Save(settings);
            return true;
        }

        /// <summary>
        /// Ids of panel entries that Pin refuses to store.
        /// </summary>
        private static bool IsMetaCommand(string cmdId)
        {
            return string.Equals(cmdId, "floating_settings", StringComparison.Ordinal)
                   || string.Equals(cmdId, "floating_mixed_tip", StringComparison.Ordinal);
        }
    }
}
