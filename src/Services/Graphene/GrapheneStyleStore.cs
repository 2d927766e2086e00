/*
 * Loads and saves the graphene options as JSON in a file under the user's application-data folder,
 * wrapped in a GrapheneStyleFile with a schema version. Loading falls back to normalized defaults
 * when the file is missing or unreadable or holds no options. Each options object returned or
 * written has been through Normalize.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.Graphene
{
    /// <summary>
    /// 石墨烯图形参数本地持久化：%AppData%\ALVOFEN-LORVARA\graphene-style.json
    /// </summary>
    internal static class GrapheneStyleStore
    {
        private const int CurrentVersion = 1;

        public static string GetPath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA");
            return Path.Combine(dir, "graphene-style.json");
        }

        public static GrapheneOptions LoadOrDefault()
        {
            string path = GetPath();
            if (!File.Exists(path)) return CreateDefault();

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var ser = new DataContractJsonSerializer(typeof(GrapheneStyleFile));
                    // The wrapper's initializers do not run on deserialization, so Options is null
                    // when the JSON lacks it; that case and any parse or I/O error fall through to
                    // defaults.
                    if (ser.ReadObject(ms) is GrapheneStyleFile f && f.Options != null)
                    {
                        f.Options.Normalize();
                        return f.Options;
                    }
                }
            }
            catch
            {
                // 错误样式文件应被忽略
            }

            return CreateDefault();
        }

        public static void Save(GrapheneOptions options)
        {
            string dir = Path.GetDirectoryName(GetPath());
            // CreateDirectory does nothing when the folder already exists.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // A null argument saves defaults, and normalizing a clone leaves the caller's object
            // unchanged.
            var clone = (options ?? CreateDefault()).Clone();
            clone.Normalize();

            var file = new GrapheneStyleFile
            {
                SchemaVersion = CurrentVersion,
                Options       = clone
            };

            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(GrapheneStyleFile));
                ser.WriteObject(ms, file);
                // The serializer's UTF-8 bytes are decoded to text and written back as UTF-8,
                // replacing any existing file.
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        private static GrapheneOptions CreateDefault()
        {
            var o = new GrapheneOptions();
            o.Normalize();
            return o;
        }
    }

    /// <summary>
    /// The top-level JSON object, holding the schema version and the options.
    /// </summary>
    [DataContract]
    internal sealed class GrapheneStyleFile
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public GrapheneOptions Options { get; set; } = new GrapheneOptions();
    }
}
