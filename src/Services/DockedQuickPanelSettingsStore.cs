/*
 * Persists the docked quick panel settings as JSON in a folder under the user's roaming
 * application data, keeping one static cached instance. Load serves the cache. Otherwise it reads
 * the file, and a missing, unparsable or null result falls back to defaults, which are cached too.
 * Save replaces the cache, clamps the width and writes the file, ignoring any I/O error.
 * ResetCache clears the cache so the next Load reads the file again.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// JSON under %APPDATA%\ALVOFEN-LORVARA\docked-quick-panel.json — cached after first load for low overhead.
    /// </summary>
    internal static class DockedQuickPanelSettingsStore
    {
        /// <summary>
        /// Indented output; null properties are left out of the file.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        private static DockedQuickPanelUserSettings _cached;

        internal static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "docked-quick-panel.json");
        }

        internal static DockedQuickPanelUserSettings Load()
        {
            // Every call returns the same instance, so a caller that edits it changes the cached
            // settings without saving.
            if (_cached != null)
                return _cached;

            string path = GetPath();
            if (!File.Exists(path))
            {
                _cached = new DockedQuickPanelUserSettings();
                return _cached;
            }

            try
            {
                string raw = File.ReadAllText(path, System.Text.Encoding.UTF8);
                // JObject.Parse throws unless the text is a single JSON object; that exception
                // lands in the catch below and yields defaults.
                var load = JObject.Parse(raw).ToObject<DockedQuickPanelUserSettings>();
                _cached = load ?? new DockedQuickPanelUserSettings();
            }
            catch
            {
                _cached = new DockedQuickPanelUserSettings();
            }

            return _cached;
        }

        internal static void Save(DockedQuickPanelUserSettings s)
        {
            if (s == null)
                return;

            // The cache takes the new object before the write, so a failed write still leaves the
            // in-memory settings updated.
            _cached = s;
            try
            {
                // Clamps to 180..480, e.g. 600 becomes 480 and 100 becomes 180. This edits the
                // caller's object, which is also the cached one.
                s.PanelWidthPx = Math.Max(180, Math.Min(480, s.PanelWidthPx));
                string dir = Path.GetDirectoryName(GetPath());
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(GetPath(), JsonConvert.SerializeObject(s, Json), System.Text.Encoding.UTF8);
            }
            catch
            {
                /* ignore */
            }
        }

        internal static void ResetCache()
        {
            _cached = null;
        }
    }
}
