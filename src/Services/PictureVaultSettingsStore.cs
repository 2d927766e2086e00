/*
 * Reads and writes the vault's machine-wide settings file, a JSON document under the user's
 * application data folder next to the default vault directory. Load returns default settings when
 * the file is missing, unreadable or malformed, so backup counts as on and no backup root is set.
 * Save creates the folder, stamps the schema version and rewrites the whole file.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services
{
    internal static class PictureVaultSettingsStore
    {
        /// <summary>
        /// Stamped into every file that Save writes.
        /// </summary>
        private const int CurrentVersion = 1;

        public static string GetSettingsPath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "ALVOFEN-LORVARA", "picture-vault.json");
        }

        /// <summary>
        /// Computed from application data, not read from settings; BackupRootPath is a separate
        /// field.
        /// </summary>
        public static string GetDefaultVaultRoot()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "ALVOFEN-LORVARA", "vault");
        }

        public static bool IsBackupEnabled()
        {
            // 默认开启机器备份（未写入 picture-vault.json 时视为 true）
            var settings = Load();
            // A null BackupEnabled, from an absent field or an absent file, counts as enabled.
            return settings.BackupEnabled ?? true;
        }

        public static PictureVaultSettingsFile Load()
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                return new PictureVaultSettingsFile();
            }

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(PictureVaultSettingsFile));
                    return (PictureVaultSettingsFile)serializer.ReadObject(stream) ?? new PictureVaultSettingsFile();
                }
            }
            catch
            {
                // Any read or parse error falls back to defaults, so the next Save overwrites the
                // bad file.
                return new PictureVaultSettingsFile();
            }
        }

        public static void Save(PictureVaultSettingsFile settings)
        {
            var path = GetSettingsPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // A null argument saves a default file, which omits BackupEnabled and so keeps backup
            // on. A non-null argument has its SchemaVersion changed in place.
            var model = settings ?? new PictureVaultSettingsFile();
            model.SchemaVersion = CurrentVersion;

            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(PictureVaultSettingsFile));
                serializer.WriteObject(stream, model);
                // Overwrites the whole file using WriteAllText's default encoding; write errors
                // propagate.
                File.WriteAllText(GetSettingsPath(), Encoding.UTF8.GetString(stream.ToArray()));
            }
        }
    }
}
