/*
 * Locates the material library's files. A fixed settings JSON records an optional root folder, and
 * every path that depends on the root is recomputed from it on each call. Load and Save delegate
 * to LibraryRootPathHelper with this store's settings path and version, so a newly saved root
 * takes effect on the next path lookup.
 */
using System.IO;

namespace EVNERIA.Services
{
    /// <summary>
    /// 材质库「数据根目录」持久化。材质库以 JSON + 纹理/缩略图文件夹的形式落在 <c>EffectiveRoot</c>
    /// 下（默认 %AppData%/ALVOFEN-LORVARA）。
    /// </summary>
    internal static class MaterialLibrarySettingsStore
    {
        private const int CurrentVersion = 1;

        /// <summary>库根目录下的 JSON 文件名。</summary>
        internal const string LibraryFileName = "shape-3d-material-library.json";

        /// <summary>库根目录下用来放材质缩略图的子目录名。</summary>
        internal const string ThumbsFolderName = "material-thumbs";

        /// <summary>库根目录下用来放纹理 PNG 的子目录名。</summary>
        internal const string TexturesFolderName = "material-textures";

        public static string GetSettingsPath()
        {
            return Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "material-library.json");
        }

        /// <summary>
        /// This is the same application-data folder that holds the settings file, so by default the
        /// settings file and the library JSON sit side by side under different names.
        /// </summary>
        public static string GetDefaultRoot()
        {
            return Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA");
        }

        /// <summary>用户没设过时为 <see cref="GetDefaultRoot"/>。</summary>
        public static string GetEffectiveRoot()
        {
            // Reads the settings file on every call; nothing is cached.
            var s = Load();
            return LibraryRootPathHelper.ResolveEffectiveRoot(s.RootPath, GetDefaultRoot());
        }

        /// <summary>库 JSON 完整路径；不自动创建文件。</summary>
        public static string GetLibraryJsonPath()
        {
            return Path.Combine(GetEffectiveRoot(), LibraryFileName);
        }

        /// <summary>材质缩略图目录，按需自动创建。</summary>
        public static string GetThumbsDirectory()
        {
            var p = Path.Combine(GetEffectiveRoot(), ThumbsFolderName);
            // CreateDirectory does nothing when the folder exists, so a deleted folder is
            // recreated on the next call.
            Directory.CreateDirectory(p);
            return p;
        }

        /// <summary>纹理文件目录，按需自动创建。</summary>
        public static string GetTexturesDirectory()
        {
            var p = Path.Combine(GetEffectiveRoot(), TexturesFolderName);
            Directory.CreateDirectory(p);
            return p;
        }

        public static LibraryRootSettingsFile Load()
        {
            return LibraryRootPathHelper.Load(GetSettingsPath());
        }

        public static void Save(LibraryRootSettingsFile settings)
        {
            // CurrentVersion is handed to the helper on every save.
            LibraryRootPathHelper.Save(GetSettingsPath(), settings, CurrentVersion);
        }
    }
}
