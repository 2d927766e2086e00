/*
 * Saves porous-sphere options as a JSON file in the user's roaming application-data folder and
 * reads them back. Loading returns normalized defaults when the file is missing or cannot be read
 * or parsed, and otherwise normalizes what was read. Saving writes a normalized clone wrapped with
 * a schema version.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.PorousSphere
{
    [DataContract]
    internal sealed class PorousSphereStyleFile
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public PorousSphereOptions Options { get; set; } = new PorousSphereOptions();
    }

    internal static class PorousSphereStyleStore
    {
        /// <summary>
        /// Written into each saved file; LoadOrDefault neither reads nor checks the version.
        /// </summary>
        private const int CurrentVersion = 2;

        public static string GetPath()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA");
            return Path.Combine(dir, "porous-sphere-style.json");
        }

        public static PorousSphereOptions LoadOrDefault()
        {
            var path = GetPath();
            if (!File.Exists(path))
                return CreateDefault();

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new DataContractJsonSerializer(typeof(PorousSphereStyleFile));
                    var file = (PorousSphereStyleFile)ser.ReadObject(ms);
                    // A null result or a file with no options object yields the defaults.
                    var loaded = file?.Options ?? CreateDefault();
                    loaded.Normalize();
                    return loaded;
                }
            }
            catch
            {
                return CreateDefault();
            }
        }

        public static void Save(PorousSphereOptions options)
        {
            var path = GetPath();
            var dir = Path.GetDirectoryName(path);
            // CreateDirectory does nothing when the folder already exists, so the first save
            // creates it and later saves pass through.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Normalizes a clone so the caller's object is not modified; a null argument saves the
            // defaults.
            var snapshot = options?.Clone() ?? CreateDefault();
            snapshot.Normalize();

            var file = new PorousSphereStyleFile
            {
                SchemaVersion = CurrentVersion,
                Options = snapshot,
            };

            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(PorousSphereStyleFile));
                ser.WriteObject(ms, file);
                // Overwrites any earlier file in full.
                File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        private static PorousSphereOptions CreateDefault()
        {
            var options = new PorousSphereOptions();
            options.Normalize();
            return options;
        }
    }
}
