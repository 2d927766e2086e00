/*
 * Persists plane subdivision options as JSON in a fixed file under the user's roaming application
 * data folder, wrapped together with a schema version. Loading falls back to normalized defaults
 * when the file is missing or cannot be read or parsed. Saving normalizes a clone first, so stored
 * values are always within range.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Runtime.Serialization.Json;

namespace EVNERIA.Services.PlaneSubdivide
{
    [DataContract]
    internal sealed class PlaneSubdivideStyleFile
    {
        /// <summary>
        /// The version is written on save but is not checked on load.
        /// </summary>
        [DataMember] public int SchemaVersion { get; set; } = 1;
        [DataMember] public PlaneSubdivideOptions Options { get; set; } = new PlaneSubdivideOptions();
    }

    internal static class PlaneSubdivideStyleStore
    {
        private const int CurrentVersion = 1;

        public static string GetPath()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA");
            return Path.Combine(dir, "plane-subdivide-style.json");
        }

        public static PlaneSubdivideOptions LoadOrDefault()
        {
            var path = GetPath();
            if (!File.Exists(path))
                return CreateDefault();
            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(PlaneSubdivideStyleFile));
                    var file = (PlaneSubdivideStyleFile)serializer.ReadObject(stream);
                    // A file without Options yields the defaults. Missing members can arrive as
                    // zero or false, because the data contract serializer does not run the
                    // property initializers. Normalize then raises them; for example, a missing
                    // WidthPt of 0 becomes 40.
                    var opts = file?.Options ?? CreateDefault();
                    opts.Normalize();
                    return opts;
                }
            }
            catch
            {
                // Any read or parse failure silently returns the defaults, and the file on disk is
                // left unchanged.
                return CreateDefault();
            }
        }

        public static void Save(PlaneSubdivideOptions options)
        {
            var dir = Path.GetDirectoryName(GetPath());
            // The folder is created before writing, and CreateDirectory does nothing if the folder
            // already exists.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Normalizing a clone leaves the caller's options unchanged. A null argument saves the
            // defaults.
            var opts = options?.Clone() ?? CreateDefault();
            opts.Normalize();
            var file = new PlaneSubdivideStyleFile { SchemaVersion = CurrentVersion, Options = opts };
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(PlaneSubdivideStyleFile));
                serializer.WriteObject(stream, file);
                // Write failures are not caught here and reach the caller.
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(stream.ToArray()));
            }
        }

        private static PlaneSubdivideOptions CreateDefault()
        {
            var o = new PlaneSubdivideOptions();
            o.Normalize();
            return o;
        }
    }
}
