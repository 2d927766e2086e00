/*
 * Keeps per-machine star, tag and note metadata for vault assets in a JSON file under the user's
 * application data folder, apart from any presentation. Each read and write reloads the whole file
 * inside one static lock and works on the item list; Upsert and Remove then rewrite the file.
 * Nothing is cached in memory. Items are matched by AssetId ignoring case. A file that exists but
 * hits I/O or access errors makes writers back off, while a file that fails to parse is treated as
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services
{
    /// <summary>
    /// One entry per asset, read and written by DataContractJsonSerializer.
    /// </summary>
    [DataContract]
    internal sealed class PictureVaultAssetMeta
    {
        [DataMember]
        public string AssetId { get; set; }

        [DataMember]
        public bool Starred { get; set; }

        [DataMember]
        public string Tags { get; set; }

        [DataMember]
        public string Note { get; set; }
    }

    [DataContract]
    internal sealed class PictureVaultMetaFile
    {
        /// <summary>
        /// SaveFile resets this to 1 on every write.
        /// </summary>
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public List<PictureVaultAssetMeta> Items { get; set; } = new List<PictureVaultAssetMeta>();
    }

    /// <summary>机器级收藏、标签与备注（不写入 pptx），位于 %AppData%\\ALVOFEN-LORVARA\\vault-meta.json。</summary>
    internal static class PictureVaultMetaStore
    {
        /// <summary>
        /// Serializes the load-modify-save sequences within this process only; other processes
        /// writing the same file are not coordinated.
        /// </summary>
        private static readonly object Gate = new object();

        public static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "vault-meta.json");
        }

        /// <summary>
        /// A later item with the same id in any letter case overwrites an earlier one, and null
        /// items or blank ids are dropped. A null from LoadFile yields an empty map.
        /// </summary>
        public static Dictionary<string, PictureVaultAssetMeta> LoadMap()
        {
            lock (Gate)
            {
                var file = LoadFile();
                var map = new Dictionary<string, PictureVaultAssetMeta>(StringComparer.OrdinalIgnoreCase);
                if (file?.Items == null)
                {
                    return map;
                }

                foreach (var item in file.Items)
                {
                    if (item != null && !string.IsNullOrWhiteSpace(item.AssetId))
                    {
                        map[item.AssetId] = item;
                    }
                }

                return map;
            }
        }

        /// <summary>
        /// Returns the stored object or a fresh one that is not saved until Upsert. A blank id
        /// yields a meta with no AssetId, which Upsert ignores.
        /// </summary>
        public static PictureVaultAssetMeta GetOrCreate(string assetId)
        {
            if (string.IsNullOrWhiteSpace(assetId))
            {
                return new PictureVaultAssetMeta();
            }

            var map = LoadMap();
            if (map.TryGetValue(assetId, out var existing) && existing != null)
            {
                return existing;
            }

            return new PictureVaultAssetMeta { AssetId = assetId };
        }

        public static void Upsert(PictureVaultAssetMeta meta)
        {
            if (meta == null || string.IsNullOrWhiteSpace(meta.AssetId))
            {
                return;
            }

            lock (Gate)
            {
                var file = LoadFile();
                if (file == null)
                {
                    // Null means the file exists but could not be read; returning keeps it from
                    // being replaced by a file holding only this item.
                    return;
                }

                if (file.Items == null)
                {
                    file.Items = new List<PictureVaultAssetMeta>();
                }

                // Replaces the first match ignoring case in place, keeping list order; otherwise
                // appends.
                var index = file.Items.FindIndex(x =>
                    x != null && string.Equals(x.AssetId, meta.AssetId, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    file.Items[index] = meta;
                }
                else
                {
                    file.Items.Add(meta);
                }

                SaveFile(file);
            }
        }

        /// <summary>
        /// Flips the flag and returns the new value, so an asset with no metadata becomes starred
        /// and true comes back.
        /// </summary>
        public static bool ToggleStar(string assetId)
        {
            var meta = GetOrCreate(assetId);
            meta.Starred = !meta.Starred;
            Upsert(meta);
            return meta.Starred;
        }

        public static void Remove(string assetId)
        {
            if (string.IsNullOrWhiteSpace(assetId))
            {
                return;
            }

            lock (Gate)
            {
                var file = LoadFile();
                if (file?.Items == null || file.Items.Count == 0)
                {
                    return;
                }

                // Comparing counts avoids rewriting the file when nothing matched.
                var before = file.Items.Count;
                file.Items.RemoveAll(x =>
                    x != null && string.Equals(x.AssetId, assetId, StringComparison.OrdinalIgnoreCase));
                if (file.Items.Count != before)
                {
                    SaveFile(file);
                }
            }
        }

        private static PictureVaultMetaFile LoadFile()
        {
            var path = GetPath();
            // A missing file is a normal empty state that writers may then create.
            if (!File.Exists(path))
            {
                return new PictureVaultMetaFile();
            }

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // The text is read as UTF-8 and turned back into UTF-8 bytes for the
                    // serializer.
                    return (PictureVaultMetaFile)new DataContractJsonSerializer(typeof(PictureVaultMetaFile))
                        .ReadObject(stream) ?? new PictureVaultMetaFile();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A file that cannot be read right now yields null so callers do not rewrite it.
                return null;
            }
            catch
            {
                // Any other failure, such as malformed JSON, counts as an empty file, so the next
                // Upsert replaces the unparsable content.
                return new PictureVaultMetaFile();
            }
        }

        private static void SaveFile(PictureVaultMetaFile file)
        {
            var path = GetPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            file.SchemaVersion = 1;
            // Null items and items with blank ids are pruned on every save.
            file.Items = file.Items?.Where(x => x != null && !string.IsNullOrWhiteSpace(x.AssetId)).ToList()
                         ?? new List<PictureVaultAssetMeta>();

            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(PictureVaultMetaFile)).WriteObject(stream, file);
                // Replaces the whole file; write errors propagate to the caller.
                File.WriteAllText(path, Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8);
            }
        }
    }
}
