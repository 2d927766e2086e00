/*
 * Keeps the schematic asset library's root folder in its own settings file, using the same
 * LibraryRootPathHelper load, save and root-resolution calls as the material store.
 * GetEffectiveRoot rereads those settings on every call.
 */
using System;
using System.IO;

namespace EVNERIA.Services
{
    /// <summary>
    /// 示意图库「当前库根目录」持久化 — 对齐 <see cref="MaterialLibrarySettingsStore"/>。
    /// </summary>
    internal static class SchematicAssetLibrarySettingsStore
    {
        private const int CurrentVersion = 1;

        public static string GetSettingsPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "schematic-asset-library.json");
        }

        /// <summary>
        /// Unlike the material store, the default root is a SchematicAssets subfolder rather than
        /// the application-data folder itself.
        /// </summary>
        public static string GetDefaultRoot()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "SchematicAssets");
        }

        public static string GetEffectiveRoot()
        {
            var s = Load();
            return LibraryRootPathHelper.ResolveEffectiveRoot(s.RootPath, GetDefaultRoot());
        }

        public static LibraryRootSettingsFile Load()
        {
            return LibraryRootPathHelper.Load(GetSettingsPath());
        }

        public static void Save(LibraryRootSettingsFile settings)
        {
            LibraryRootPathHelper.Save(GetSettingsPath(), settings, CurrentVersion);
        }
    }
}
