/*
 * Keeps lathe revolve measure options as JSON under the roaming application data folder.
 * LoadOrDefault reads the file and falls back to a fresh options object on any problem. Save
 * serializes the options and overwrites the file. SaveTemplateCapture chains the two, so a
 * template capture is merged into the stored options rather than replacing them.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static class LatheRevolveMeasureOptionsStore
    {
        internal static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA", "lathe-revolve-measure.json");
        }

        internal static LatheRevolveMeasureOptions LoadOrDefault()
        {
            var path = GetPath();
            // A missing file is the normal first-run case and yields defaults without further disk
            // access.
            if (!File.Exists(path))
            {
                return new LatheRevolveMeasureOptions();
            }

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new DataContractJsonSerializer(typeof(LatheRevolveMeasureOptions));
                    var obj = ser.ReadObject(ms) as LatheRevolveMeasureOptions;
                    return obj ?? new LatheRevolveMeasureOptions();
                }
            }
            catch
            {
                // Unreadable, malformed or wrongly typed JSON all end here as defaults, so a bad
                // file never stops loading.
                return new LatheRevolveMeasureOptions();
            }
        }

        /// <summary>
        /// There is no exception handling here, so a failure to create the folder or write the file
        /// reaches the caller; null options are written as defaults.
        /// </summary>
        internal static void Save(LatheRevolveMeasureOptions options)
        {
            var path = GetPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(LatheRevolveMeasureOptions));
                ser.WriteObject(ms, options ?? new LatheRevolveMeasureOptions());
                File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        internal static void SaveTemplateCapture(LatheTemplateRingCapture capture)
        {
            // Loading first keeps every stored field that the capture does not change.
            var loaded = LoadOrDefault();
            loaded.ApplyTemplateCapture(capture);
            Save(loaded);
        }
    }
}
