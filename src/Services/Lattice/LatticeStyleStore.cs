/*
 * Saves lattice options as JSON under the user's roaming application data folder and loads them
 * back, wrapped in LatticeStyleFile together with a schema version. Loading falls back to
 * normalized defaults when the file is missing or cannot be read or parsed. Both loading and
 * saving normalize the options before they are used or written.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.Lattice
{
    /// <summary>
    /// The JSON root: a version number plus the options.
    /// </summary>
    [DataContract]
    internal sealed class LatticeStyleFile
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public LatticeOptions Options { get; set; } = new LatticeOptions();
    }

    internal static class LatticeStyleStore
    {
        private const int CurrentVersion = 1;

        public static string GetPath()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Fixed folder and file name under ApplicationData; Save calls GetPath again for the
            // write itself.
            return Path.Combine(folder, "ALVOFEN-LORVARA", "lattice-model-style.json");
        }

        public static LatticeOptions LoadOrDefault()
        {
            string path = GetPath();
            if (!File.Exists(path))
                return CreateDefault();

            // Any failure while reading or deserializing, not only a missing file, gives the
            // defaults.
            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(LatticeStyleFile));
                    var file = (LatticeStyleFile)serializer.ReadObject(ms);
                    // A file without Options yields the defaults, and the loaded options are
                    // normalized so that out-of-range values in an edited file get clamped.
                    var opt = file?.Options ?? CreateDefault();
                    if (opt == null)
                        opt = CreateDefault();
                    opt.Normalize();
                    return opt;
                }
            }
            catch
            {
                return CreateDefault();
            }
        }

        public static void Save(LatticeOptions options)
        {
            // The folder is created first so the first save does not fail; errors from writing are
            // not caught and reach the caller.
            string dir = Path.GetDirectoryName(GetPath());
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // A null argument saves the defaults; otherwise the caller's object is cloned and left
            // unchanged.
            var opt = options?.Clone() ?? CreateDefault();
            opt.Normalize();
            var file = new LatticeStyleFile
            {
                SchemaVersion = CurrentVersion,
                Options = opt
            };

            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(LatticeStyleFile));
                serializer.WriteObject(ms, file);
                string json = Encoding.UTF8.GetString(ms.ToArray());
                File.WriteAllText(GetPath(), json);
            }
        }

        private static LatticeOptions CreateDefault()
        {
            var opt = new LatticeOptions();
            opt.Normalize();
            return opt;
        }
    }
}
