/*
 * Saves the spiral tool's options as a JSON file in the user's roaming application-data folder and
 * reads them back. The options are wrapped in a small container that also carries a schema
 * version. A missing, unreadable or malformed file gives default options, and the options are
 * normalized both when saved and when loaded.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.Spiral
{
    internal static class SpiralToolStyleStore
    {
        /// <summary>
        /// Any failure while reading or deserializing gives fresh defaults instead of an exception.
        /// A file whose Options entry is missing also gives defaults.
        /// </summary>
        public static SpiralToolOptions LoadOrDefault()
        {
            var path = GetPath();
            if (!File.Exists(path))
            {
                return new SpiralToolOptions();
            }

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(SpiralToolStyleFile));
                    var file = (SpiralToolStyleFile)serializer.ReadObject(stream);
                    var opt = file?.Options ?? new SpiralToolOptions();
                    opt.Normalize();
                    return opt;
                }
            }
            catch
            {
                return new SpiralToolOptions();
            }
        }

        public static void Save(SpiralToolOptions options)
        {
            var dir = Path.GetDirectoryName(GetPath());
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Cloning first keeps the caller's object from being normalized as a side effect. A
            // null argument saves the defaults.
            var opt = options?.Clone() ?? new SpiralToolOptions();
            opt.Normalize();
            var file = new SpiralToolStyleFile { Options = opt };
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(SpiralToolStyleFile));
                serializer.WriteObject(stream, file);
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(stream.ToArray()));
            }
        }

        private static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "spiral-tool-style.json");
        }
    }

    [DataContract]
    internal sealed class SpiralToolStyleFile
    {
        /// <summary>
        /// Written as 1 on every save. LoadOrDefault does not check it.
        /// </summary>
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public SpiralToolOptions Options { get; set; } = new SpiralToolOptions();
    }
}
