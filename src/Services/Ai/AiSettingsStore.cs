/*
 * Persists the AI settings as indented JSON, and the API key as a separate per-user encrypted
 * file, both under the user's application-data folder. One lock guards a cached settings object.
 * Load reads the file at most once until ResetCache clears the cache. Load and Save both hand out
 * or store clones, so callers never share the cached instance. The key is looked up first in
 * environment variables and only then in the encrypted file, and it is never written into the
 * JSON.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EVNERIA.Services.Ai
{
    /// <summary>
    /// 持久化 AI 设置（%AppData%\ALVOFEN-LORVARA\ai-settings.json）与 API Key（ai-key.dpapi）。
    /// API Key 永远不写入明文 JSON。
    /// </summary>
    internal static class AiSettingsStore
    {
        private static readonly object Sync = new object();
        private static AiSettings _cached;
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; a blob decrypts only with the same
        /// bytes under the same Windows user.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ALVOFEN-LORVARA-OpenAI-Compat-AI-v1");

        internal static string GetSettingsPath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA");
            return Path.Combine(dir, "ai-settings.json");
        }

        internal static string GetKeyPath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA");
            return Path.Combine(dir, "ai-key.dpapi");
        }

        /// <summary>
        /// A missing or unreadable settings file yields normalised defaults, and nothing is written
        /// to disk; a parse failure is swallowed silently.
        /// </summary>
        internal static AiSettings Load()
        {
            lock (Sync)
            {
                // Returning a clone keeps callers from mutating the shared cache.
                if (_cached != null)
                    return _cached.Clone();

                string path = GetSettingsPath();
                if (!File.Exists(path))
                {
                    _cached = new AiSettings();
                    _cached.Normalize();
                    return _cached.Clone();
                }

                try
                {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    _cached = JsonConvert.DeserializeObject<AiSettings>(json) ?? new AiSettings();
                }
                catch
                {
                    _cached = new AiSettings();
                }

                _cached.Normalize();
                return _cached.Clone();
            }
        }

        /// <summary>
        /// Normalises the caller's own object in place before storing a clone of it.
        /// </summary>
        internal static void Save(AiSettings settings)
        {
            if (settings == null)
                return;
            settings.Normalize();

            lock (Sync)
            {
                // The cache is replaced before the write, so if writing fails and the error is
                // swallowed, later Load calls in this process return the new settings while the
                // file still holds the old ones.
                _cached = settings.Clone();
                try
                {
                    string dir = Path.GetDirectoryName(GetSettingsPath());
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                    File.WriteAllText(GetSettingsPath(), json, Encoding.UTF8);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// The first non-blank value among four environment variables, checked in this order, wins
        /// over the stored file. A missing file, or any decryption failure (another user, a corrupt
        /// blob, different entropy), returns null.
        /// </summary>
        internal static string TryGetApiKey()
        {
            string env = Environment.GetEnvironmentVariable("EVNERIA_AI_API_KEY");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();

            env = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();

            env = Environment.GetEnvironmentVariable("MOONSHOT_API_KEY");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();

            env = Environment.GetEnvironmentVariable("KIMI_API_KEY");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();

            lock (Sync)
            {
                string keyPath = GetKeyPath();
                if (!File.Exists(keyPath))
                    return null;

                try
                {
                    byte[] protectedBlob = File.ReadAllBytes(keyPath);
                    byte[] plain = ProtectedData.Unprotect(protectedBlob, Entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain).Trim();
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Also true when only an environment variable is set and no key file exists.
        /// </summary>
        internal static bool HasApiKey() => !string.IsNullOrWhiteSpace(TryGetApiKey());

        /// <summary>
        /// A blank key deletes the stored file, and deletion errors are ignored. Otherwise the
        /// trimmed key is encrypted for the current user and overwrites the file; errors from
        /// encrypting or writing are not caught here and reach the caller.
        /// </summary>
        internal static void SaveApiKey(string apiKey)
        {
            lock (Sync)
            {
                string keyPath = GetKeyPath();
                string dir = Path.GetDirectoryName(keyPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    try
                    {
                        if (File.Exists(keyPath))
                            File.Delete(keyPath);
                    }
                    catch
                    {
                        // ignore
                    }
                    return;
                }

                byte[] plain = Encoding.UTF8.GetBytes(apiKey.Trim());
                byte[] blob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(keyPath, blob);
            }
        }

        /// <summary>
        /// Only checks that a non-empty key file exists; it ignores environment variables and does
        /// not try to decrypt.
        /// </summary>
        internal static bool HasStoredApiKeyFile()
        {
            try
            {
                return File.Exists(GetKeyPath()) && new FileInfo(GetKeyPath()).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes the next Load re-read the settings file.
        /// </summary>
        internal static void ResetCache()
        {
            lock (Sync)
                _cached = null;
        }
    }
}
