/*
 * Moves material entries in and out of ZIP packs. Export keeps the first entry per Id and
 * normalizes the Clone of each. It then writes each entry as DataContract JSON plus a 96-pixel PNG
 * swatch into a GUID-named temp folder, adds a Newtonsoft manifest listing the items, and zips
 * that folder to the target path. Import extracts a pack into its own temp folder and reads every
 * JSON file under materials. If none yields an entry, it falls back to one top-level JSON file
 * that holds either a whole library or a single entry. Both directions delete their temp folder in
 * a finally block, whether or not they succeed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 3D 材质包：ZIP（manifest.json + materials/*.json + thumbs/*.png），与单本 JSON 库并存。
    /// </summary>
    internal static class Shape3DMaterialPackService
    {
        /// <summary>
        /// Written into the manifest; import never reads it back.
        /// </summary>
        private const int SchemaVersion = 1;
        private const string ManifestName = "manifest.json";

        /// <summary>
        /// Returns the number of distinct entries written, and throws for a blank path or when
        /// nothing remains after filtering.
        /// </summary>
        internal static int ExportPack(string zipPath, IEnumerable<Shape3DSceneMaterialEntry> entries)
        {
            if (string.IsNullOrWhiteSpace(zipPath))
            {
                throw new ArgumentException("路径无效。", "zipPath");
            }

            // Nulls are dropped and duplicates by Id (ordinal, case-sensitive) keep the first
            // occurrence, so Ids "x", "x", "y" export two entries. Later normalization acts on the
            // objects returned by Clone, not on the caller's.
            var list = (entries ?? Enumerable.Empty<Shape3DSceneMaterialEntry>())
                .Where(e => e != null)
                .Select(e => e.Clone())
                .GroupBy(e => e.Id, StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList();
            if (list.Count == 0)
            {
                throw new InvalidOperationException("没有可导出的材质条目。");
            }

            // A GUID in the folder name keeps separate exports from sharing a staging directory.
            var tempRoot = Path.Combine(Path.GetTempPath(), "yh-mat-pack-" + Guid.NewGuid().ToString("N"));
            var matDir = Path.Combine(tempRoot, "materials");
            var thumbDir = Path.Combine(tempRoot, "thumbs");
            Directory.CreateDirectory(matDir);
            Directory.CreateDirectory(thumbDir);
            try
            {
                var itemsJson = new Newtonsoft.Json.Linq.JArray();
                // Tokens are compared ignoring case, so Ids "ab" and "AB" produce "ab" and "AB_2"
                // rather than two file names that differ only in case.
                var usedTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in list)
                {
                    // Normalizing before serialization means the JSON written records the
                    // normalized values.
                    entry.Normalize();
                    // Different Ids can reduce to the same token, for example "a.b" and "ab" both
                    // become "ab"; a numeric suffix then keeps each entry's file names distinct.
                    var safe = SanitizeFileToken(entry.Id);
                    var baseToken = safe;
                    var suffix = 2;
                    while (!usedTokens.Add(safe))
                    {
                        safe = baseToken + "_" + suffix++;
                    }
                    var jsonPath = Path.Combine(matDir, safe + ".json");
                    WriteEntryJson(entry, jsonPath);
                    var thumbPath = Path.Combine(thumbDir, safe + ".png");
                    // A swatch that fails to render or save is skipped, and its manifest "thumb"
                    // is then null because the file does not exist.
                    try
                    {
                        using (var bmp = Shape3DMaterialSwatchRenderer.Render(entry, 96))
                        {
                            bmp.Save(thumbPath, ImageFormat.Png);
                        }
                    }
                    catch
                    {
                    }

                    itemsJson.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["id"] = entry.Id,
                        ["name"] = entry.Name,
                        ["category"] = entry.Category,
                        ["tags"] = entry.TagsCsv,
                        ["file"] = "materials/" + safe + ".json",
                        ["thumb"] = File.Exists(thumbPath) ? "thumbs/" + safe + ".png" : null
                    });
                }

                var manifest = new Newtonsoft.Json.Linq.JObject
                {
                    ["schemaVersion"] = SchemaVersion,
                    ["kind"] = "yh-lorvara-material-pack",
                    ["libraryVersion"] = "3.0",
                    ["exportedUtc"] = DateTime.UtcNow.ToString("o"),
                    ["count"] = list.Count,
                    ["items"] = itemsJson
                };
                File.WriteAllText(
                    Path.Combine(tempRoot, ManifestName),
                    manifest.ToString(Newtonsoft.Json.Formatting.Indented),
                    new UTF8Encoding(false));

                // ZipFile.CreateFromDirectory throws if the destination exists, so an existing
                // pack is replaced by deleting it first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

                // GetDirectoryName is empty for a bare file name, in which case no folder is
                // created and the current directory is used.
                var driveDir = Path.GetDirectoryName(zipPath);
                if (!string.IsNullOrEmpty(driveDir))
                {
                    Directory.CreateDirectory(driveDir);
                }

                // Passing false for includeBaseDirectory puts manifest.json, materials/ and
                // thumbs/ at the root of the archive.
                ZipFile.CreateFromDirectory(tempRoot, zipPath, CompressionLevel.Optimal, false);
                return list.Count;
            }
            finally
            {
                // Cleanup errors are ignored so they do not replace the return value or an
                // exception already propagating.
                try
                {
                    if (Directory.Exists(tempRoot))
                    {
                        Directory.Delete(tempRoot, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns a possibly empty list and throws FileNotFoundException for a blank or missing
        /// path; the manifest is not consulted.
        /// </summary>
        internal static IList<Shape3DSceneMaterialEntry> ImportPackEntries(string zipPath)
        {
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            {
                throw new FileNotFoundException("未找到材质包。", zipPath);
            }

            var tempRoot = Path.Combine(Path.GetTempPath(), "yh-mat-import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            try
            {
                ZipFile.ExtractToDirectory(zipPath, tempRoot);
                var matDir = Path.Combine(tempRoot, "materials");
                var list = new List<Shape3DSceneMaterialEntry>();
                if (Directory.Exists(matDir))
                {
                    // Every *.json under materials is read regardless of the manifest, and files
                    // that fail to parse are skipped.
                    var files = Directory.GetFiles(matDir, "*.json");
                    foreach (var f in files)
                    {
                        var entry = TryReadEntryJson(f);
                        if (entry != null)
                        {
                            list.Add(entry);
                        }
                    }
                }

                if (list.Count == 0)
                {
                    // Only the first non-manifest JSON at the archive root is tried, which lets a
                    // pack that holds a single library file still import.
                    var single = Directory.GetFiles(tempRoot, "*.json")
                        .FirstOrDefault(f => !string.Equals(Path.GetFileName(f), ManifestName, StringComparison.OrdinalIgnoreCase));
                    if (single != null)
                    {
                        list.AddRange(TryReadLibraryOrEntry(single));
                    }
                }

                return list;
            }
            finally
            {
                try
                {
                    Directory.Delete(tempRoot, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Serializes one entry with DataContractJsonSerializer and writes it as UTF-8 without a
        /// byte-order mark.
        /// </summary>
        private static void WriteEntryJson(Shape3DSceneMaterialEntry entry, string path)
        {
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(Shape3DSceneMaterialEntry));
                ser.WriteObject(ms, entry);
                File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Returns null on any read or parse failure, and normalizes the entry it does read.
        /// </summary>
        private static Shape3DSceneMaterialEntry TryReadEntryJson(string path)
        {
            try
            {
                var text = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                {
                    var ser = new DataContractJsonSerializer(typeof(Shape3DSceneMaterialEntry));
                    var e = (Shape3DSceneMaterialEntry)ser.ReadObject(ms);
                    e?.Normalize();
                    return e;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the library shape first. If that throws or yields no entries, the same file is
        /// read as a single entry, and if that also fails an empty list is returned. A single-entry
        /// file usually lands in the second branch because its library Entries come back null.
        /// </summary>
        private static IList<Shape3DSceneMaterialEntry> TryReadLibraryOrEntry(string path)
        {
            try
            {
                var text = File.ReadAllText(path, Encoding.UTF8);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                {
                    var ser = new DataContractJsonSerializer(typeof(Shape3DSceneMaterialLibraryFile));
                    var lib = (Shape3DSceneMaterialLibraryFile)ser.ReadObject(ms);
                    if (lib?.Entries != null && lib.Entries.Count > 0)
                    {
                        return lib.Entries.Where(e => e != null).Select(e =>
                        {
                            e.Normalize();
                            return e;
                        }).ToList();
                    }
                }
            }
            catch
            {
            }

            var one = TryReadEntryJson(path);
            if (one != null)
            {
                return new List<Shape3DSceneMaterialEntry> { one };
            }

            return new List<Shape3DSceneMaterialEntry>();
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_'; char.IsLetterOrDigit also accepts non-Latin letters
        /// such as Chinese characters. For example "mat.01" becomes "mat01", while a blank Id or
        /// "..." gets a random GUID token.
        /// </summary>
        private static string SanitizeFileToken(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return Guid.NewGuid().ToString("N");
            }

            var chars = id.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray();
            if (chars.Length == 0)
            {
                return Guid.NewGuid().ToString("N");
            }

            return new string(chars);
        }
    }
}
