/*
 * Builds a comparable fingerprint of a PowerPoint slide, stores it as JSON and describes the
 * differences between two fingerprints in short and detailed text. Capture reads each shape
 * through COM and records a key, rounded geometry and a text prefix, then hashes the whole list.
 * Diff first compares those hashes and only walks the shape lists by key when the hashes differ.
 * The trailing info class carries version metadata, and three of its properties are excluded from
 * JSON.
 */
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EVNERIA.Services.Schematic
{
    internal static class SchematicSlideVersionSnapshot
    {
        /// <summary>
        /// Geometry deltas up to 0.6 points are ignored: on rounded values, Left 100.0 → 100.6 is
        /// not a move, 100.0 → 100.7 is.
        /// </summary>
        private const float GeomEpsilon = 0.6f;
        private const int MsoLinkedPicture = 11;
        private const int MsoPicture = 13;
        private const int MsoFillPicture = 6;

        /// <summary>
        /// Returns a summary whose ContentHash is "empty" when the slide or its Shapes is null, so
        /// two such summaries compare as identical in Diff.
        /// </summary>
        public static SchematicSlideVersionSummary Capture(Slide slide)
        {
            var shapes = new List<SchematicShapeFingerprint>();
            int picCount = 0, textCount = 0;
            if (slide?.Shapes == null)
                return new SchematicSlideVersionSummary { Shapes = shapes, ContentHash = "empty" };

            // Counts names case-insensitively, so "Box" then "box" get suffixes 0 and 1 even
            // though each key keeps its own spelling.
            var nameSeen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // COM Shapes collections are 1-based; a shape that throws on access is skipped rather
            // than aborting the capture.
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                Shape sh = null;
                try { sh = slide.Shapes[i]; } catch { continue; }
                if (sh == null) continue;
                var rawName = SafeName(sh);
                // dup is how many earlier shapes had this name, so two type-1 shapes named "Box"
                // get keys "1|Box|0" and "1|Box|1".
                if (!nameSeen.TryGetValue(rawName, out var dup)) dup = 0;
                nameSeen[rawName] = dup + 1;
                // Type is read late-bound and cast to int; if the read fails the type stays 0 and
                // becomes part of the key.
                int shType = 0;
                try
                {
                    dynamic d = sh;
                    shType = (int)d.Type;
                }
                catch { }
                bool isPic = IsPictureShape(sh);
                if (isPic) picCount++;
                string txt = TryTextBrief(sh);
                if (!string.IsNullOrEmpty(txt)) textCount++;
                shapes.Add(new SchematicShapeFingerprint
                {
                    Key = $"{shType.ToString(CultureInfo.InvariantCulture)}|{rawName}|{dup.ToString(CultureInfo.InvariantCulture)}",
                    Name = rawName,
                    Type = shType,
                    IsPicture = isPic,
                    Left = Round1(SafeFloat(() => sh.Left)),
                    Top = Round1(SafeFloat(() => sh.Top)),
                    Width = Round1(SafeFloat(() => sh.Width)),
                    Height = Round1(SafeFloat(() => sh.Height)),
                    TextBrief = txt
                });
            }

            var summary = new SchematicSlideVersionSummary
            {
                ShapeCount = shapes.Count,
                PictureCount = picCount,
                TextCount = textCount,
                Shapes = shapes
            };
            // Counts are set first, but the hash reads only the shape list.
            summary.ContentHash = HashSummary(summary);
            return summary;
        }

        public static string ToJson(SchematicSlideVersionSummary summary)
        {
            // A null summary serializes as a default instance instead of the JSON literal null.
            return JsonConvert.SerializeObject(summary ?? new SchematicSlideVersionSummary());
        }

        public static SchematicSlideVersionSummary FromJson(string json)
        {
            // Blank or unparsable JSON yields null, which Diff treats as a slide with no shapes.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonConvert.DeserializeObject<SchematicSlideVersionSummary>(json);
            }
            catch
            {
                return null;
            }
        }

        public static SchematicSlideVersionDiff Diff(
            SchematicSlideVersionSummary from, SchematicSlideVersionSummary to,
            string fromLabel, string toLabel)
        {
            // Null inputs become empty summaries, and a null Shapes list on a passed-in summary is
            // replaced in place on that object.
            if (from == null) from = new SchematicSlideVersionSummary { Shapes = new List<SchematicShapeFingerprint>() };
            if (to == null) to = new SchematicSlideVersionSummary { Shapes = new List<SchematicShapeFingerprint>() };
            from.Shapes = from.Shapes ?? new List<SchematicShapeFingerprint>();
            to.Shapes = to.Shapes ?? new List<SchematicShapeFingerprint>();

            // An empty hash never counts as a match, so summaries without a hash always go through
            // the full comparison.
            if (!string.IsNullOrEmpty(from.ContentHash)
                && string.Equals(from.ContentHash, to.ContentHash, StringComparison.Ordinal))
            {
                return new SchematicSlideVersionDiff
                {
                    IsIdentical = true,
                    ShortText = $"与{toLabel ?? "对照"}相同",
                    DetailText = "形状指纹一致，未见增删或位移/改字。"
                };
            }

            // Shapes are matched only by key, so renaming a shape or changing its type shows up as
            // one removal plus one addition, not as a change.
            var fromMap = from.Shapes.ToDictionary(s => s.Key, s => s, StringComparer.Ordinal);
            var toMap = to.Shapes.ToDictionary(s => s.Key, s => s, StringComparer.Ordinal);
            var added = to.Shapes.Where(s => !fromMap.ContainsKey(s.Key)).ToList();
            var removed = from.Shapes.Where(s => !toMap.ContainsKey(s.Key)).ToList();
            var moved = new List<string>();
            var resized = new List<string>();
            var textChanged = new List<string>();
            foreach (var kv in toMap)
            {
                if (!fromMap.TryGetValue(kv.Key, out var o)) continue;
                var n = kv.Value;
                if (Math.Abs(o.Left - n.Left) > GeomEpsilon || Math.Abs(o.Top - n.Top) > GeomEpsilon)
                    moved.Add(n.Name);
                if (Math.Abs(o.Width - n.Width) > GeomEpsilon || Math.Abs(o.Height - n.Height) > GeomEpsilon)
                    resized.Add(n.Name);
                // Only the stored 24-character prefix is compared, so edits after that point go
                // unnoticed.
                if (!string.Equals(o.TextBrief ?? "", n.TextBrief ?? "", StringComparison.Ordinal))
                    textChanged.Add(n.Name);
            }

            var parts = new List<string>();
            if (from.ShapeCount != to.ShapeCount)
                parts.Add($"形状 {from.ShapeCount}→{to.ShapeCount}");
            if (from.PictureCount != to.PictureCount)
                parts.Add($"图 {from.PictureCount}→{to.PictureCount}");
            if (added.Count > 0) parts.Add($"+{added.Count}");
            if (removed.Count > 0) parts.Add($"-{removed.Count}");
            if (moved.Count > 0) parts.Add($"移{moved.Count}");
            if (resized.Count > 0) parts.Add($"缩{resized.Count}");
            if (textChanged.Count > 0) parts.Add($"字{textChanged.Count}");
            // Reached when the hashes differ but nothing passes the thresholds, e.g. a shape
            // shifted by 0.3 points changes the hash yet is not reported as moved.
            if (parts.Count == 0) parts.Add("细微差异");

            var detail = new StringBuilder();
            detail.AppendFormat(CultureInfo.CurrentCulture, "对照：{0} → {1}\r\n",
                fromLabel ?? "A", toLabel ?? "B");
            detail.AppendFormat(CultureInfo.CurrentCulture,
                "形状 {0}→{1} · 图片 {2}→{3} · 含文本 {4}→{5}\r\n",
                from.ShapeCount, to.ShapeCount,
                from.PictureCount, to.PictureCount,
                from.TextCount, to.TextCount);
            AppendNameList(detail, "新增", added.Select(a => a.Name).ToList());
            AppendNameList(detail, "删除", removed.Select(a => a.Name).ToList());
            AppendNameList(detail, "移动", moved);
            AppendNameList(detail, "缩放", resized);
            AppendNameList(detail, "改字", textChanged);

            return new SchematicSlideVersionDiff
            {
                IsIdentical = false,
                ShortText = string.Join(" · ", parts),
                DetailText = detail.ToString().TrimEnd()
            };
        }

        /// <summary>
        /// Writes "title（total）：" followed by at most 8 distinct names; the total counts
        /// duplicates, so the ellipsis also appears when repeated names leave fewer distinct names
        /// than the total.
        /// </summary>
        private static void AppendNameList(StringBuilder sb, string title, List<string> names)
        {
            if (names == null || names.Count == 0) return;
            var take = names.Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
            sb.Append(title);
            sb.Append("（");
            sb.Append(names.Count.ToString(CultureInfo.CurrentCulture));
            sb.Append("）：");
            sb.Append(string.Join("、", take));
            if (names.Count > take.Count) sb.Append("…");
            sb.Append("\r\n");
        }

        /// <summary>
        /// Sorting by key makes the hash independent of z-order, so reordering shapes alone does
        /// not change it, while any geometry change of 0.1 or more or any change to the text prefix
        /// does.
        /// </summary>
        private static string HashSummary(SchematicSlideVersionSummary summary)
        {
            var sb = new StringBuilder();
            foreach (var fp in summary.Shapes.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                sb.Append(fp.Key).Append(';')
                    .Append(fp.Left.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
                    .Append(fp.Top.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
                    .Append(fp.Width.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
                    .Append(fp.Height.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
                    .Append(fp.TextBrief ?? "")
                    .Append('|');
            }
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var hex = new StringBuilder(16);
                // Only the first 8 bytes of the SHA-256 digest are kept, giving a 16-character
                // lowercase hex string.
                for (int i = 0; i < 8; i++) hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>
        /// A shape counts as a picture when its type matches either picture constant, or failing
        /// that when its fill type is a picture fill; any COM error falls through to false.
        /// </summary>
        private static bool IsPictureShape(Shape sh)
        {
            try
            {
                dynamic d = sh;
                int t = (int)d.Type;
                if (t == MsoPicture || t == MsoLinkedPicture)
                    return true;
            }
            catch { }
            try
            {
                dynamic d = sh;
                return (int)d.Fill.Type == MsoFillPicture;
            }
            catch { return false; }
        }

        private static string TryTextBrief(Shape sh)
        {
            try
            {
                dynamic d = sh;
                // -1 is the Office true value, so any other HasTextFrame result means no text
                // frame.
                if ((int)d.HasTextFrame != -1) return null;
                string t = d.TextFrame.TextRange.Text;
                if (string.IsNullOrWhiteSpace(t)) return null;
                // Line breaks become spaces before cutting to 24 characters, so multi-line text
                // compares as one line.
                t = t.Replace("\r", " ").Replace("\n", " ").Trim();
                return t.Length <= 24 ? t : t.Substring(0, 24);
            }
            catch { return null; }
        }

        private static string SafeName(Shape sh)
        {
            try
            {
                var n = sh.Name;
                // Blank names and unreadable names map to the same placeholder, so such shapes
                // share one name counter in Capture.
                return string.IsNullOrWhiteSpace(n) ? "未命名" : n.Trim();
            }
            catch { return "未命名"; }
        }

        private static float SafeFloat(Func<float> f)
        {
            // Unreadable geometry becomes 0 rather than failing the capture.
            try { return f(); } catch { return 0f; }
        }

        /// <summary>
        /// Rounds to one decimal with midpoints away from zero, e.g. 12.25 becomes 12.3 and -12.25
        /// becomes -12.3.
        /// </summary>
        private static float Round1(float v) => (float)Math.Round(v, 1, MidpointRounding.AwayFromZero);
    }

    internal sealed class SchematicSlideVersionInfo
    {
        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string Note { get; set; }
        public int ShapeCount { get; set; }
        public int PictureCount { get; set; }
        public int TextCount { get; set; }
        public string SummaryJson { get; set; }
        public string ChangeVsPrevious { get; set; }
        /// <summary>
        /// This and the other JsonIgnore properties are left out when the object is serialized, so
        /// they must be filled in again after loading.
        /// </summary>
        [JsonIgnore] public string ThumbPath { get; set; }
        [JsonIgnore] public string SlidePptxPath { get; set; }
        public bool IsAutoBeforeRestore { get; set; }
        [JsonIgnore] public bool IsEmbeddedInPresentation { get; set; }
    }
}
