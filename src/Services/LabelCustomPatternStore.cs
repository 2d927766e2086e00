/*
 * Keeps the user's custom label patterns as a JSON array in a file under the roaming
 * application-data folder, using DataContractJsonSerializer. LoadPatterns reads and parses the
 * whole file on each call. AddPattern builds on it: it loads the current list, appends one entry
 * with a fresh id, and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services
{
    /// <summary>用户自定义的标注模板（如「Fig. {n}」），Id 写入标注的模板标签 "c:&lt;Id&gt;"。</summary>
    [DataContract]
    internal sealed class LabelCustomPatternEntry
    {
        /// <summary>
        /// The id is a Guid in "N" format: 32 hex digits with no hyphens. A "c:" template tag
        /// refers to the pattern by this id.
        /// </summary>
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Pattern { get; set; }
    }

    internal static class LabelCustomPatternStore
    {
        public static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "label-custom-patterns.json");
        }

        /// <summary>A missing or unreadable file gives an empty list.</summary>
        public static List<LabelCustomPatternEntry> LoadPatterns()
        {
            string p = GetPath();
            if (!File.Exists(p))
                return new List<LabelCustomPatternEntry>();
            try
            {
                // The text is read as UTF-8 and turned back into bytes because the serializer
                // reads from a stream.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(File.ReadAllText(p, Encoding.UTF8))))
                {
                    var ser = new DataContractJsonSerializer(typeof(List<LabelCustomPatternEntry>));
                    // A file holding a top-level JSON null deserializes to null, which is replaced
                    // here so the caller gets an empty list instead.
                    return (List<LabelCustomPatternEntry>)ser.ReadObject(ms) ?? new List<LabelCustomPatternEntry>();
                }
            }
            catch
            {
                // Any read or parse error gives an empty list. A later AddPattern then rewrites
                // the file with only its new entry.
                return new List<LabelCustomPatternEntry>();
            }
        }

        /// <summary>Appends a pattern with a new id and rewrites the file.</summary>
        public static LabelCustomPatternEntry AddPattern(string name, string pattern)
        {
            var list = LoadPatterns();
            // A blank name falls back to the pattern text, so name "  " with pattern "Fig. {n}"
            // stores Name "Fig. {n}". A null pattern is stored as empty, while Name then stays
            // null.
            var entry = new LabelCustomPatternEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(name) ? pattern : name.Trim(),
                Pattern = pattern ?? string.Empty
            };
            list.Add(entry);
            // Creates the folder on the first save; the call does nothing when the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<LabelCustomPatternEntry>)).WriteObject(ms, list);
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(ms.ToArray()), Encoding.UTF8);
            }

            return entry;
        }
    }
}
