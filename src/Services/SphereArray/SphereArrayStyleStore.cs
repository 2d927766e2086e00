/*
 * Stores SphereArrayOptions as JSON in the roaming application-data folder, wrapped in a
 * SphereArrayStyleFile with a schema version. LoadOrDefault returns normalized defaults when the
 * file is missing; when the file cannot be read, parsed or validated it also deletes it, so the
 * next load does not meet the same bad data. Save normalizes a clone of the given options, or
 * defaults for null, before writing.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.SphereArray
{
    [DataContract]
    internal sealed class SphereArrayStyleFile
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public SphereArrayOptions Options { get; set; } = new SphereArrayOptions();
    }

    internal static class SphereArrayStyleStore
    {
        private const int CurrentVersion = 1;

        internal static string GetPath()
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(dir, "ALVOFEN-LORVARA", "sphere-array-style.json");
        }

        internal static SphereArrayOptions LoadOrDefault()
        {
            var path = GetPath();
            if (!File.Exists(path))
            {
                return CreateDefault();
            }

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(SphereArrayStyleFile));
                    var file = (SphereArrayStyleFile)serializer.ReadObject(ms);
                    // A JSON null gives no file object, and a missing Options member stays null
                    // because the data-contract serializer does not run property initializers;
                    // both fall back to defaults.
                    var opt = file?.Options ?? CreateDefault();
                    // Slots are filled in and values normalized first, so validation sees the
                    // repaired object.
                    opt.EnsureLayerSlots();
                    opt.Normalize();
                    if (!TryValidate(opt))
                    {
                        DeleteConfigFile();
                        return CreateDefault();
                    }

                    return opt;
                }
            }
            catch
            {
                DeleteConfigFile();
                return CreateDefault();
            }
        }

        internal static void Save(SphereArrayOptions options)
        {
            var dir = Path.GetDirectoryName(GetPath());
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var opt = options?.Clone() ?? CreateDefault();
            opt.Normalize();
            var file = new SphereArrayStyleFile
            {
                SchemaVersion = CurrentVersion,
                Options = opt
            };

            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(SphereArrayStyleFile));
                serializer.WriteObject(ms, file);
                // The serializer writes UTF-8 bytes, which are decoded to a string and written
                // back out as UTF-8 text.
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        /// <summary>
        /// Errors such as a locked file are swallowed, so the load path still returns defaults
        /// instead of throwing.
        /// </summary>
        internal static void DeleteConfigFile()
        {
            try
            {
                var path = GetPath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Valid means exactly four non-null layer entries and a LayerCount from 1 to 4; LayerCount
        /// 0 or 5 rejects the file.
        /// </summary>
        private static bool TryValidate(SphereArrayOptions opt)
        {
            if (opt == null) return false;
            opt.EnsureLayerSlots();
            if (opt.Layers == null || opt.Layers.Length != 4) return false;
            for (int i = 0; i < 4; i++)
            {
                if (opt.Layers[i] == null) return false;
            }

            return opt.LayerCount >= 1 && opt.LayerCount <= 4;
        }

        private static SphereArrayOptions CreateDefault()
        {
            var opt = new SphereArrayOptions();
            opt.Normalize();
            return opt;
        }
    }
}
