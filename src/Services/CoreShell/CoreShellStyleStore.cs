/*
 * Persists the options as JSON under the user's roaming application data folder and reads them
 * back. Loading and saving both run Normalize, so callers get values within the slider ranges, and
 * any failure to read yields the defaults instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.CoreShell
{
    /// <summary>Keeps the last used core-shell options as JSON in the user's roaming application data folder.</summary>
    internal static class CoreShellStyleStore
    {
        public static CoreShellOptions CreateDefault()
        {
            var opt = new CoreShellOptions();
            opt.Normalize();
            return opt;
        }

        /// <summary>A missing file or any read or parse error gives the defaults.</summary>
        public static CoreShellOptions LoadOrDefault()
        {
            var path = GetPath();
            if (!File.Exists(path))
                return CreateDefault();
            try
            {
                using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                {
                    // The serializer does not run the constructor, so a member missing from the
                    // file keeps its zero or null value until Normalize below clamps it. A null
                    // result also falls back to the defaults.
                    var opt = (CoreShellOptions)new DataContractJsonSerializer(typeof(CoreShellOptions)).ReadObject(stream) ?? CreateDefault();
                    opt.Normalize();
                    return opt;
                }
            }
            catch
            {
                return CreateDefault();
            }
        }

        public static void Save(CoreShellOptions options)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
            // A copy is normalized so that the caller's object is left as it was; a null argument
            // saves the defaults.
            var opt = options?.Clone() ?? CreateDefault();
            opt.Normalize();
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(CoreShellOptions)).WriteObject(stream, opt);
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(stream.ToArray()));
            }
        }

        private static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "core-shell-style.json");
        }
    }
}
