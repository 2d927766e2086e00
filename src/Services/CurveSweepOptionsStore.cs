/*
 * Persists curve sweep options as a JSON file under the roaming application-data folder, using
 * DataContractJsonSerializer both to read and to write. LoadOrDefault returns a new default object
 * when the file is missing, fails to read or parse, or deserializes to null. Both loading and
 * saving call EnsureDefaultStops, so stored and returned objects get the same stop normalization.
 * GetPath is the one source of the file location for both directions.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    /// <summary>持久化扫掠参数（JSON，缺字段用默认值，便于增量扩展）。</summary>
    internal static class CurveSweepOptionsStore
    {
        internal static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "curve-sweep-options.json");
        }

        internal static CurveSweepOptions LoadOrDefault()
        {
            string path = GetPath();
            // A missing file gives defaults without touching the disk; nothing is written until
            // Save is called.
            if (!File.Exists(path))
                return CreateDefault();
            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                // The serializer reads from a stream, so the text is turned back into UTF-8 bytes.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new DataContractJsonSerializer(typeof(CurveSweepOptions));
                    var o = (CurveSweepOptions)ser.ReadObject(ms);
                    if (o == null)
                        return CreateDefault();
                    // Loaded objects are normalized like defaults, so fields absent from older
                    // files still get their stops.
                    o.EnsureDefaultStops();
                    return o;
                }
            }
            catch
            {
                // Any exception, such as an I/O error or malformed JSON, yields defaults; the next
                // Save then overwrites that file.
                return CreateDefault();
            }
        }

        internal static void Save(CurveSweepOptions options)
        {
            // A null argument skips this step; the default written below is normalized by
            // CreateDefault instead.
            options?.EnsureDefaultStops();
            string path = GetPath();
            string dir = Path.GetDirectoryName(path);
            // The folder is created first so the first save on a machine does not fail on a
            // missing directory.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            using (var bytes = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(CurveSweepOptions));
                ser.WriteObject(bytes, options ?? CreateDefault());
                string json = Encoding.UTF8.GetString(bytes.ToArray());
                // Overwrites any existing file with the full serialized object.
                File.WriteAllText(path, json);
            }
        }

        private static CurveSweepOptions CreateDefault()
        {
            var o = new CurveSweepOptions();
            o.EnsureDefaultStops();
            return o;
        }
    }
}
