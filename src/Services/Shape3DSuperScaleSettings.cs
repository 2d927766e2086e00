/*
 * Persists one scale factor as JSON in a fixed file under the user's application-data folder,
 * using DataContractJsonSerializer in both directions. LoadOrDefault returns a new default
 * instance when the file is absent, when reading or parsing throws, or when the result is not this
 * settings type, so callers always get a non-null object. Save creates the folder if needed,
 * serializes to memory, then overwrites the file as UTF-8 text, and a null argument writes the
 * defaults.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services
{
    /// <summary>超级放大参数（保存到用户目录，快捷键：Insert / Home / End）。</summary>
    [DataContract]
    internal sealed class Shape3DSuperScaleSettings
    {
        /// <summary>
        /// Defaults to 1.10 when the file is missing or unreadable, and also when the JSON has no
        /// factor member, because the default is set before deserialization fills the members it
        /// finds.
        /// </summary>
        [DataMember]
        public float Factor { get; set; } = 1.10f;

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            Factor = 1.10f;
        }
    }

    /// <summary>存储路径：%APPDATA%\ALVOFEN-LORVARA\shape-3d-super-scale.json</summary>
    internal static class Shape3DSuperScaleSettingsStore
    {
        internal static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "shape-3d-super-scale.json");
        }

        internal static Shape3DSuperScaleSettings LoadOrDefault()
        {
            string path = GetPath();
            // A missing file is the normal first-run case, so it returns defaults without entering
            // the try block.
            if (!File.Exists(path))
                return new Shape3DSuperScaleSettings();

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                // The decoded text is turned back into UTF-8 bytes because the serializer reads
                // from a stream rather than from a string.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new DataContractJsonSerializer(typeof(Shape3DSuperScaleSettings));
                    var obj = ser.ReadObject(ms) as Shape3DSuperScaleSettings;
                    // The as-cast yields null for an unexpected root type, and that is replaced by
                    // defaults instead of being returned.
                    return obj ?? new Shape3DSuperScaleSettings();
                }
            }
            catch
            {
                return new Shape3DSuperScaleSettings();
            }
        }

        internal static void Save(Shape3DSuperScaleSettings settings)
        {
            // CreateDirectory does nothing if the folder already exists, so calling Save
            // repeatedly is fine.
            string dir = Path.GetDirectoryName(GetPath());
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(Shape3DSuperScaleSettings));
                ser.WriteObject(ms, settings ?? new Shape3DSuperScaleSettings());
                // WriteAllText replaces the whole file, so an earlier value is fully overwritten
                // rather than merged.
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }
}
