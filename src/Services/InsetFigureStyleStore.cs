/*
 * Saves an inset figure style snapshot as JSON in a fixed file under the user's roaming
 * application data folder, wrapped in a file object that also records a schema version. Loading
 * returns a default snapshot when the file is missing or unreadable. Saving creates the folder if
 * needed and overwrites the file.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services
{
    [DataContract]
    internal sealed class InsetFigureStyleFile
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public InsetFigureStyleSnapshot Style { get; set; } = new InsetFigureStyleSnapshot();
    }

    internal static class InsetFigureStyleStore
    {
        private const int CurrentVersion = 1;

        public static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "inset-figure-style.json");
        }

        public static InsetFigureStyleSnapshot LoadOrDefault()
        {
            string p = GetPath();
            // A missing file is the normal first-run case and yields defaults without calling the
            // serializer.
            if (!File.Exists(p))
                return new InsetFigureStyleSnapshot();
            try
            {
                string json = File.ReadAllText(p, Encoding.UTF8);
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(InsetFigureStyleFile));
                    InsetFigureStyleFile f = (InsetFigureStyleFile)ser.ReadObject(ms);
                    // A JSON null, or a file whose Style comes back null, also yields defaults.
                    // SchemaVersion is read but never compared with CurrentVersion.
                    return f?.Style ?? new InsetFigureStyleSnapshot();
                }
            }
            catch
            {
                // Any read or parse failure, such as malformed JSON, returns defaults instead of
                // throwing.
                return new InsetFigureStyleSnapshot();
            }
        }

        public static void Save(InsetFigureStyleSnapshot s)
        {
            string dir = Path.GetDirectoryName(GetPath());
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // A null snapshot is written as defaults, so a later load returns a default snapshot
            // either way.
            InsetFigureStyleFile f = new InsetFigureStyleFile
            {
                SchemaVersion = CurrentVersion,
                Style = s ?? new InsetFigureStyleSnapshot()
            };
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(InsetFigureStyleFile));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, f);
                // Replaces any existing file with the serialized UTF-8 text. Unlike loading,
                // failures here reach the caller.
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }
}
