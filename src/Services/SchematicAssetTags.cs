/*
 * Keeps each asset's tags as one separator-delimited string and a display color per tag in a JSON
 * sidecar file under the user library root. SplitTags and JoinTags normalize tag strings by
 * trimming entries and dropping case-insensitive duplicates, and the merge, filter and statistics
 * methods build on them. Colors are read from disk once into a shared cache guarded by a lock.
 * SetColor copies that map, edits the copy and passes it to Save, which refreshes the cache and
 * then rewrites the file through a temporary file. A read that fails with an I/O or access error
 * is not cached, so the next call retries, and SetColor will not write over the file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services;

/// <summary>A tag with its asset count and display color.</summary>
public sealed class SchematicTagStat
{
    public string Tag { get; set; }
    public int Count { get; set; }

    /// <summary>Display color of this tag; null when the tag has no color assigned.</summary>
    public Color? Color { get; set; }
}

/// <summary>
/// Per-asset tagging. One comma-separated tag string per asset; per-tag display color kept
/// in a small user-data sidecar next to the library assets.
/// </summary>
public static class SchematicAssetTagService
{
    /// <summary>
    /// Written into the file's "version" field; ReadColorsFromDisk does not check it.
    /// </summary>
    private const int SchemaVersion = 1;
    private const string FileName = "tag-meta-v1.json";

    // Display colors offered for tags.
    public static readonly Color[] Palette =
    {
        Color.FromArgb(0xEF, 0x44, 0x44), // 0 red
        Color.FromArgb(0xF9, 0x73, 0x16), // 1 orange
        Color.FromArgb(0xEA, 0xB3, 0x08), // 2 amber
        Color.FromArgb(0x22, 0xC5, 0x5E), // 3 green
        Color.FromArgb(0x14, 0xB8, 0xA6), // 4 teal
        Color.FromArgb(0x3B, 0x82, 0xF6), // 5 blue
        Color.FromArgb(0x8B, 0x5C, 0xF6), // 6 violet
        Color.FromArgb(0xEC, 0x48, 0x99), // 7 pink
        Color.FromArgb(0x78, 0x71, 0x6C), // 8 neutral
    };

    /// <summary>
    /// Full-width comma and semicolon split tags just like the ASCII ones, so "a，b;c" yields three
    /// tags.
    /// </summary>
    private static readonly char[] Separators = { ',', '，', ';', '；' };
    /// <summary>
    /// Null means not loaded yet. LoadColors hands out this dictionary itself, so callers must not
    /// mutate it; SetColor edits a copy instead.
    /// </summary>
    private static Dictionary<string, Color> _colorCache;
    private static readonly object CacheLock = new object();
    /// <summary>
    /// Static state shared by all callers; ReadColorsFromDisk resets it on every read, and both
    /// LoadColors and SetColor check it right after a read.
    /// </summary>
    private static bool _colorReadFailed;

    public static string ResolvePath()
    {
        return Path.Combine(SchematicArrowLibrary.ResolveUserLibraryRoot(), FileName);
    }

    /// <summary>
    /// Keeps the first spelling of tags that differ only in case, in their original order. For
    /// example, "Red, red ;Blue" gives ["Red", "Blue"]. Null or blank input gives an empty list.
    /// </summary>
    public static List<string> SplitTags(string tagsCsv)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(tagsCsv))
        {
            return result;
        }
        foreach (var part in tagsCsv.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var tag = part.Trim();
            // RemoveEmptyEntries still keeps whitespace-only pieces such as the " " in "a, ,b",
            // which become empty only after Trim.
            if (tag.Length == 0)
            {
                continue;
            }
            if (!result.Any(x => string.Equals(x, tag, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(tag);
            }
        }
        return result;
    }

    /// <summary>
    /// Always joins with a bare ASCII comma, so any separator mix read by SplitTags is written back
    /// in one form.
    /// </summary>
    public static string JoinTags(IEnumerable<string> tags)
    {
        if (tags == null)
        {
            return string.Empty;
        }
        var list = new List<string>();
        foreach (var raw in tags)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var tag = raw.Trim();
            if (list.Any(x => string.Equals(x, tag, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            list.Add(tag);
        }
        return string.Join(",", list);
    }

    /// <summary>
    /// Merges an imported asset's tags into the local ones per the conflict strategy.
    /// Overwrite replaces wholesale, Skip keeps local untouched, any other strategy
    /// returns the union of both tag sets.
    /// </summary>
    public static string MergeTagsCsv(string localCsv, string incomingCsv, SchematicTagMergeStrategy strategy)
    {
        switch (strategy)
        {
            case SchematicTagMergeStrategy.Overwrite:
                return incomingCsv ?? string.Empty;
            case SchematicTagMergeStrategy.Skip:
                return localCsv ?? string.Empty;
            // Local tags keep their order and incoming tags that are new are appended. For
            // example, local "A,b" and incoming "B,c" give "A,b,c". The Overwrite and Skip
            // branches return the raw string without normalizing it.
            default:
                var merged = SplitTags(localCsv);
                foreach (var tag in SplitTags(incomingCsv))
                {
                    if (!merged.Any(x => string.Equals(x, tag, StringComparison.OrdinalIgnoreCase)))
                    {
                        merged.Add(tag);
                    }
                }
                return JoinTags(merged);
        }
    }

    /// <summary>
    /// AND mode: every selected tag must be present. OR mode: at least one selected tag
    /// matches. With no tags selected the input set is returned untouched.
    /// </summary>
    public static IReadOnlyList<SchematicArrowLibraryEntry> FilterByTags(
        IReadOnlyList<SchematicArrowLibraryEntry> entries,
        IReadOnlyList<string> tags,
        bool andMode)
    {
        // When nothing is selected, the same list instance comes back, not a copy.
        if (entries == null || entries.Count == 0 || tags == null || tags.Count == 0)
        {
            return entries ?? System.Array.Empty<SchematicArrowLibraryEntry>();
        }
        var wanted = tags.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
        if (wanted.Count == 0)
        {
            return entries;
        }
        var result = new List<SchematicArrowLibraryEntry>();
        foreach (var entry in entries)
        {
            if (entry == null)
            {
                continue;
            }
            var own = SplitTags(entry.TagsCsv);
            // Counts the wanted tags found among the entry's tags. For example, with wanted [a, b]
            // and own [A], matched is 1: AND mode drops the entry and OR mode keeps it.
            var matched = wanted.Count(w => own.Any(o => string.Equals(o, w, StringComparison.OrdinalIgnoreCase)));
            var keep = andMode ? matched == wanted.Count : matched > 0;
            if (keep)
            {
                result.Add(entry);
            }
        }
        return result;
    }

    /// <summary>Every distinct tag across all library categories with its asset count and display color.</summary>
    public static IReadOnlyList<SchematicTagStat> CollectTagStats(Microsoft.Office.Interop.PowerPoint.Application app)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (app != null)
        {
            foreach (var category in SchematicArrowLibrary.Categories)
            {
                IReadOnlyList<SchematicArrowLibraryEntry> entries;
                // A category whose listing throws is skipped, so the other categories are still
                // counted.
                try
                {
                    entries = SchematicArrowLibrary.ListEntries(app, category.Id, false);
                }
                catch
                {
                    continue;
                }
                foreach (var entry in entries)
                {
                    // SplitTags removes duplicates, so each asset adds at most one to a given
                    // tag's count.
                    foreach (var tag in SplitTags(entry?.TagsCsv))
                    {
                        // For a tag not seen yet, n stays 0 and the count starts at 1.
                        counts.TryGetValue(tag, out var n);
                        counts[tag] = n + 1;
                    }
                }
            }
        }
        var colors = LoadColors();
        var stats = counts
            .Select(kv => new SchematicTagStat { Tag = kv.Key, Count = kv.Value, Color = LookupColor(colors, kv.Key) })
            .ToList();
        // Tags that have a color but no assets yet still belong in the list.
        foreach (var kv in colors)
        {
            // counts ignores case, so a colored "Red" is not listed again beside a counted "red".
            if (!counts.ContainsKey(kv.Key))
            {
                stats.Add(new SchematicTagStat { Tag = kv.Key, Count = 0, Color = kv.Value });
            }
        }
        // Most-used tags come first, and ties are sorted by tag name in the current culture.
        return stats.OrderByDescending(x => x.Count).ThenBy(x => x.Tag, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>Display color of a tag, or null when it has none assigned.</summary>
    public static Color? GetColor(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
        {
            return null;
        }
        return LookupColor(LoadColors(), tag.Trim());
    }

    /// <summary>Assigns (or clears, when color is null) a tag's display color.</summary>
    public static void SetColor(string tag, Color? color)
    {
        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }
        var map = new Dictionary<string, Color>(LoadColors(), StringComparer.OrdinalIgnoreCase);
        // The flag reflects the read that LoadColors just made. Saving a map built from an
        // unreadable file would wipe every other stored color.
        if (_colorReadFailed)
        {
            return;
        }
        var key = tag.Trim();
        // The old key is removed first so that a new spelling, such as "Red" replacing "red", is
        // the one that gets stored.
        var existing = map.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            map.Remove(existing);
        }
        if (color.HasValue)
        {
            map[key] = color.Value;
        }
        Save(map);
    }

    /// <summary>Color of the first tag of an asset that has one; null when none do.</summary>
    public static Color? FirstColorOf(string tagsCsv)
    {
        var tags = SplitTags(tagsCsv);
        if (tags.Count == 0)
        {
            return null;
        }
        var map = LoadColors();
        // The tag order within the string decides which color wins.
        foreach (var tag in tags)
        {
            var c = LookupColor(map, tag);
            if (c.HasValue)
            {
                return c;
            }
        }
        return null;
    }

    private static Color? LookupColor(Dictionary<string, Color> map, string tag)
    {
        if (map == null || string.IsNullOrWhiteSpace(tag))
        {
            return null;
        }
        // Compares keys ignoring case whatever comparer the map itself uses.
        foreach (var kv in map)
        {
            if (string.Equals(kv.Key, tag, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Value;
            }
        }
        return null;
    }

    private static Dictionary<string, Color> LoadColors()
    {
        lock (CacheLock)
        {
            // Only cache access is locked. The disk read runs outside the lock, so two threads may
            // both read, and the later assignment wins.
            if (_colorCache != null)
            {
                return _colorCache;
            }
        }
        var loaded = ReadColorsFromDisk();
        // A failed read is returned but not cached, so the next call tries the disk again.
        if (_colorReadFailed)
        {
            return loaded;
        }
        lock (CacheLock)
        {
            _colorCache = loaded;
            return _colorCache;
        }
    }

    private static Dictionary<string, Color> ReadColorsFromDisk()
    {
        var result = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        _colorReadFailed = false;
        try
        {
            var path = ResolvePath();
            // A missing file counts as a successful read and is cached as an empty map.
            if (!File.Exists(path))
            {
                return result;
            }
            var root = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
            if (!(root["tags"] is JObject tags))
            {
                return result;
            }
            foreach (var prop in tags.Properties())
            {
                var hex = prop.Value?["color"]?.Value<string>();
                // Entries with a missing or malformed color are skipped one by one.
                if (TryParseHex(hex, out var color))
                {
                    result[prop.Name] = color;
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // A file that can't be read is neither cached nor saved over.
            _colorReadFailed = true;
        }
        catch
        {
            // A parse failure just yields no colors.
        }
        // After a parse failure partway through, whatever was collected before it is returned and
        // cached.
        return result;
    }

    private static void Save(Dictionary<string, Color> map)
    {
        // Cache updates even when the disk write below fails.
        lock (CacheLock)
        {
            // Stores a copy, so later changes to the caller's map don't reach the cache.
            _colorCache = new Dictionary<string, Color>(map, StringComparer.OrdinalIgnoreCase);
        }
        try
        {
            var tags = new JObject();
            foreach (var kv in map)
            {
                tags[kv.Key] = new JObject
                {
                    ["color"] = $"#{kv.Value.R:X2}{kv.Value.G:X2}{kv.Value.B:X2}"
                };
            }
            var root = new JObject
            {
                ["version"] = SchemaVersion,
                ["tags"] = tags
            };
            var path = ResolvePath();
            // The text is written to a side file first. The live file is deleted only after that
            // write succeeds, because File.Move here fails when the destination already exists.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, root.ToString(Formatting.Indented), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tmp, path);
        }
        catch
        {
            // Tagging is cosmetic; failure is silently ignored.
        }
    }

    private static bool TryParseHex(string hex, out Color color)
    {
        color = Color.Empty;
        if (string.IsNullOrWhiteSpace(hex))
        {
            return false;
        }
        // Any leading '#' characters are removed, so "3B82F6" and "#3B82F6" are both accepted.
        var h = hex.Trim().TrimStart('#');
        if (h.Length != 6)
        {
            return false;
        }
        if (!int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return false;
        }
        // For example, "3B82F6" parses to 0x3B82F6, which splits into R=0x3B, G=0x82 and B=0xF6,
        // with alpha fixed at 255.
        color = Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        return true;
    }
}
