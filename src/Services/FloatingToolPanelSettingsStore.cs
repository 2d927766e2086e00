/*
 * Loads and saves the floating panel's user settings as indented JSON under the user's roaming
 * application data folder, keeping a single in-memory instance. Load returns that same object on
 * every call until ResetCache, so changes made by one caller are seen by all callers before Save
 * writes them to disk.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    internal static class FloatingToolPanelSettingsStore
    {
        /// <summary>
        /// Null properties are left out of the written file.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new()
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        private static FloatingToolPanelUserSettings? _cached;

        internal static string GetPath()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA", "floating-panel-settings.json");

        /// <summary>
        /// A missing file or unparsable JSON yields default settings, which are cached as well, so
        /// the file is not read again.
        /// </summary>
        internal static FloatingToolPanelUserSettings Load()
        {
            if (_cached != null)
                return _cached;

            var path = GetPath();
            if (!File.Exists(path))
            {
                _cached = new FloatingToolPanelUserSettings();
                return _cached;
            }

            try
            {
                var jo = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                _cached = jo.ToObject<FloatingToolPanelUserSettings>() ?? new FloatingToolPanelUserSettings();
                // A file without an EnableFloatingToolbar key always loads with the toolbar
                // disabled, whatever the class default is.
                if (jo["EnableFloatingToolbar"] is null)
                    _cached.EnableFloatingToolbar = false;
            }
            catch
            {
                _cached = new FloatingToolPanelUserSettings();
            }

            return _cached;
        }

        internal static void Save(FloatingToolPanelUserSettings? s)
        {
            if (s == null)
                return;

            // The cache is replaced before writing, so a failed write still leaves the new values
            // in use for this session.
            _cached = s;
            try
            {
                var folder = Path.GetDirectoryName(GetPath());
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.WriteAllText(GetPath(), JsonConvert.SerializeObject(s, Json), Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The next Load reads the file again.
        /// </summary>
        internal static void ResetCache() => _cached = null;
    }
}
