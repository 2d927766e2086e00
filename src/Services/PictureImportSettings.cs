/*
 * Stores picture import options as JSON in the roaming application data folder, inside an envelope
 * that also carries a schema number. LoadOrDefault and Save both find the file through GetPath, so
 * they always use the same location. Loading falls back to fresh default options when the file is
 * missing or cannot be read.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
namespace EVNERIA.Services
{
    /// <summary>
    /// Envelope written to disk; its two DataMember properties become the top-level JSON members.
    /// </summary>
    [DataContract]
    internal sealed class PictureImportSettingsFile
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public PictureImportOptions Options { get; set; } = new PictureImportOptions();
    }

    internal static class PictureImportStore
    {
        /// <summary>
        /// Save writes this number into every file in place of the envelope's default.
        /// </summary>
        private const int CurrentVersion = 8;

        public static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "picture-import.json");
        }

        public static PictureImportOptions LoadOrDefault()
        {
            var path = GetPath();
            if (!File.Exists(path))
                return new PictureImportOptions();

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new DataContractJsonSerializer(typeof(PictureImportSettingsFile));
                    var obj = (PictureImportSettingsFile)ser.ReadObject(ms);
                    // A null result or an absent Options member gives defaults, so this method
                    // never returns null.
                    return obj?.Options != null ? obj.Options : new PictureImportOptions();
                }
            }
            catch
            {
                // Any read or parse error, such as malformed JSON, is handled like a missing file.
                return new PictureImportOptions();
            }
        }

        public static void Save(PictureImportOptions options)
        {
            var dir = Path.GetDirectoryName(GetPath());
            // Creates the settings folder on first save; CreateDirectory does nothing when it
            // already exists.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // A null argument is saved as default options, so a later load still finds an Options
            // object.
            var file = new PictureImportSettingsFile
            {
                SchemaVersion = CurrentVersion,
                Options = options ?? new PictureImportOptions()
            };
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(PictureImportSettingsFile));
                ser.WriteObject(ms, file);
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }
}
