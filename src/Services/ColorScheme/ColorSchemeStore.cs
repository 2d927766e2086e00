/*
 * Persists the color-scheme options as a versioned JSON wrapper file in the user's roaming
 * application-data folder, with GetPath supplying the one location that both reading and writing
 * use. LoadOrDefault deserializes the wrapper with DataContractJsonSerializer, runs Normalize and
 * returns the options. A missing file or any read or parse failure gives normalized defaults
 * instead. Save normalizes whatever Clone returns, wraps it with CurrentVersion and overwrites the
 * file.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Newtonsoft.Json;

namespace EVNERIA.Services.ColorScheme
{
    internal static class ColorSchemeStore
    {
        private const int CurrentVersion = 1;

        public static string GetPath()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA");
            return Path.Combine(folder, "color-scheme-style.json");
        }

        public static ColorSchemeOptions LoadOrDefault()
        {
            string path = GetPath();
            if (!File.Exists(path))
            {
                return CreateDefault();
            }

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                // The text is turned back into UTF-8 bytes because DataContractJsonSerializer
                // reads from a stream, not from a string.
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ColorSchemeStyleFile));
                    ColorSchemeStyleFile file = serializer.ReadObject(ms) as ColorSchemeStyleFile;
                    // A wrapper that deserializes to null, or one with no Options, falls back to
                    // defaults.
                    ColorSchemeOptions options = file?.Options ?? CreateDefault();
                    if (options == null)
                    {
                        options = CreateDefault();
                    }

                    // Loaded values go through Normalize before they are returned, just as
                    // defaults do.
                    options.Normalize();
                    return options;
                }
            }
            catch
            {
                // Any exception from reading or deserializing lands here, such as an IO error or
                // malformed JSON, so callers never see a load failure.
                return CreateDefault();
            }
        }

        public static void Save(ColorSchemeOptions options)
        {
            string path = GetPath();
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(folder);
            }

            // Normalize runs on the value Clone returns, not on the caller's object. Null options
            // saves the defaults.
            ColorSchemeOptions clone = options?.Clone() ?? CreateDefault();
            clone.Normalize();
            ColorSchemeStyleFile file = new ColorSchemeStyleFile
            {
                SchemaVersion = CurrentVersion,
                Options = clone
            };

            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ColorSchemeStyleFile));
                serializer.WriteObject(ms, file);
                string json = Encoding.UTF8.GetString(ms.ToArray());
                // This overwrites any existing file completely. No encoding is passed, so
                // WriteAllText writes UTF-8.
                File.WriteAllText(path, json);
            }
        }

        private static ColorSchemeOptions CreateDefault()
        {
            ColorSchemeOptions options = new ColorSchemeOptions();
            options.Normalize();
            return options;
        }
    }
}
