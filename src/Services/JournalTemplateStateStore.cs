/*
 * Loads and saves a small per-user JSON state object in the roaming application-data folder. It
 * holds items such as the last selected journal id and whether the journal module is enabled. A
 * process-wide lock serialises each file read and write. Load turns a missing, unreadable or
 * malformed file into a default state instead of throwing, and Save creates the folder when
 * needed. The convenience methods are built on Load and Save.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace EVNERIA.Services
{
    /// <summary>
    /// Persists UI state under %APPDATA%\ALVOFEN-LORVARA\journal_ui_state.json (last template selection, module switch).
    /// </summary>
    public static class JournalTemplateStateStore
    {
        private static readonly object Sync = new object();

        private const string AppFolderName = "ALVOFEN-LORVARA";
        private const string StateFileName = "journal_ui_state.json";

        private static readonly JsonSerializerSettings JsonRead = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore
        };

        private static readonly JsonSerializerSettings JsonWrite = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        public static string GetStateFilePath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppFolderName);
            return Path.Combine(dir, StateFileName);
        }

        public static JournalUiState Load()
        {
            lock (Sync)
            {
                string path = GetStateFilePath();
                if (!File.Exists(path))
                    return new JournalUiState();
                try
                {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    var s = JsonConvert.DeserializeObject<JournalUiState>(json, JsonRead);
                    // DeserializeObject returns null for JSON text such as "null", hence the
                    // fallback.
                    return s ?? new JournalUiState();
                }
                catch
                {
                    // Any failure, including bad JSON or an I/O error, falls back to defaults. The
                    // unreadable file stays on disk until the next Save overwrites it.
                    return new JournalUiState();
                }
            }
        }

        public static void Save(JournalUiState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            lock (Sync)
            {
                string path = GetStateFilePath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                string json = JsonConvert.SerializeObject(state, JsonWrite);
                // UTF8Encoding(false) writes no byte-order mark; the output is indented, with null
                // fields omitted.
                File.WriteAllText(path, json, new UTF8Encoding(false));
            }
        }

        public static void SaveLastJournalId(string journalId)
        {
            // Rewrites the whole state file, keeping every other field that was loaded from it.
            var st = Load();
            st.LastJournalId = journalId;
            Save(st);
        }

        public static bool IsModuleEnabled()
        {
            // Reads the file on every call; the overload taking a state avoids a second read when
            // the state is already loaded.
            return IsModuleEnabled(Load());
        }

        /// <summary>Use when you already loaded state in the same operation (same object as <see cref="Load"/> result).</summary>
        public static bool IsModuleEnabled(JournalUiState state)
        {
            // A null state counts as disabled, and the module is on only when EnableJournalModule
            // is exactly true.
            return state != null && state.EnableJournalModule == true;
        }
    }
}
