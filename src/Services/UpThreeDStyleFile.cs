/*
 * Persists CIF render options as JSON in a subfolder of the user's roaming application data
 * folder, inside a small versioned envelope. LoadOrDefault returns fresh defaults for a missing
 * file and for any read or parse exception. Save lets IO and serialization errors propagate to its
 * caller.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services
{
    /// <summary>
    /// Envelope handled by the data contract JSON serializer; Save sets SchemaVersion from
    /// CurrentVersion.
    /// </summary>
    [DataContract]
    internal sealed class CifRenderStyleFile
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public CifRenderOptions Options { get; set; } = new CifRenderOptions();
    }

    internal static class CifRenderOptionsStore
    {
        private const int CurrentVersion = 1;

        internal static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "cif-render-style.json");
        }

        internal static CifRenderOptions LoadOrDefault()
        {
            string path = GetPath();
            if (!File.Exists(path))
            {
                return new CifRenderOptions();
            }

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new DataContractJsonSerializer(typeof(CifRenderStyleFile));
                    var file = (CifRenderStyleFile)ser.ReadObject(ms);
                    // Loaded options are cloned and passed through the sanitizer, and a file that
                    // parses to null or lacks Options still yields sanitized defaults.
                    return CifRenderOptionsSanitizer.Sanitize(file?.Options?.Clone() ?? new CifRenderOptions());
                }
            }
            catch
            {
                return new CifRenderOptions();
            }
        }

        internal static void Save(CifRenderOptions options)
        {
            string path = GetPath();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                // The subfolder is created on the first save, because writing the file would fail
                // if it did not exist yet.
                Directory.CreateDirectory(dir);
            }

            var file = new CifRenderStyleFile
            {
                SchemaVersion = CurrentVersion,
                Options = options?.Clone() ?? new CifRenderOptions()
            };

            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(CifRenderStyleFile));
                ser.WriteObject(ms, file);
                // The serializer writes UTF-8 bytes, which are decoded to a string and written
                // out, replacing the whole file each time.
                File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }
}
