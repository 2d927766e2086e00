/*
 * Keeps the interface language choice (Chinese or English) in a static field and saves it as a
 * small JSON object in the user's application data folder. Load reads the file and sets the
 * effective language. It falls back to Chinese when the file is missing, unreadable or holds no
 * recognised value. Save sets the effective language first, then writes the file and ignores any
 * error. UiText, IsEnglish and the ribbon index helpers read only the in-memory value, so until
 * Load or Save runs they see the field's default value.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace EVNERIA.Services
{
    /// <summary>
    /// 功能区所选的界面语言（中文/英文），保存在本地 JSON 文件中。
    /// </summary>
    internal static class UiLanguageStore
    {
        private const string FileName = "ui-language.json";

        private static UiLanguagePreference _effective;

        internal static bool IsEnglish => Effective == UiLanguagePreference.English;

        internal static string UiText(string chinese, string english)
        {
            if (IsEnglish)
            {
                // In English mode, a null or empty English text falls back to the Chinese one, and
                // a null Chinese text becomes an empty string.
                return string.IsNullOrEmpty(english) ? chinese ?? string.Empty : english;
            }
            return chinese ?? string.Empty;
        }

        internal static UiLanguagePreference Effective
        {
            get => _effective;
            private set => _effective = value;
        }

        internal static UiLanguagePreference Load()
        {
            var path = GetPath();
            if (!File.Exists(path))
            {
                Effective = UiLanguagePreference.Chinese;
                return Effective;
            }

            try
            {
                var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                var f = JsonConvert.DeserializeObject<UiLanguageFileEnvelope>(json);
                // If the JSON deserializes to null or has no uiLanguage property, the value is
                // treated as "zh".
                var raw = f?.UiLanguage ?? "zh";
                Effective = Normalize(raw);
            }
            catch
            {
                Effective = UiLanguagePreference.Chinese;
            }

            return Effective;
        }

        internal static void Save(UiLanguagePreference lang)
        {
            // The in-memory choice is set before the write, so it stays in effect for this session
            // even if writing the file fails.
            Effective = lang;
            try
            {
                var dir = Path.GetDirectoryName(GetPath()) ?? "";
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var g = new UiLanguageFileEnvelope { UiLanguage = lang == UiLanguagePreference.English ? "en" : "zh" };
                File.WriteAllText(GetPath(), JsonConvert.SerializeObject(g, Formatting.Indented), System.Text.Encoding.UTF8);
            }
            catch
            {
                // ignore
            }
        }

        internal static UiLanguagePreference ParseRibbonLanguageIndex(int index)
        {
            // Only index 1 maps to English; every other index, including negative ones, maps to
            // Chinese, and RibbonLanguageSelectedIndex gives the reverse mapping.
            return index == 1 ? UiLanguagePreference.English : UiLanguagePreference.Chinese;
        }

        internal static int RibbonLanguageSelectedIndex => Effective == UiLanguagePreference.English ? 1 : 0;

        private static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                FileName);
        }

        private static UiLanguagePreference Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return UiLanguagePreference.Chinese;
            }
            var t = raw.Trim().ToLowerInvariant();
            // The check is a prefix match after trimming and lowercasing, so " EN-us " gives
            // English and "fr" gives Chinese.
            return t.StartsWith("en", StringComparison.Ordinal)
                ? UiLanguagePreference.English
                : UiLanguagePreference.Chinese;
        }

        internal sealed class UiLanguageFileEnvelope
        {
            [JsonProperty("uiLanguage")]
            public string UiLanguage { get; set; }
        }
    }
}
