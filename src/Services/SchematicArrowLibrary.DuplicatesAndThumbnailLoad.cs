/*
 * Groups library entries into likely duplicates and loads scaled preview images, with helpers for
 * a shape's asset-tag value and the cached category list. FindDuplicateGroups runs a union-find
 * over the entries and merges them in three passes: equal size/type/name keys, equal type/name
 * keys, then close 64-bit average hashes of the PNG previews. FilterDuplicateEntriesOnly first
 * attaches existing preview paths for each category so the hash pass has images to read, then
 * flattens the groups. LoadThumbnail scales a preview, clears near-white and near-black pixels
 * when the image has little transparency of its own, and can lay it over the current backdrop.
 * LoadCategories builds the category list once under the Sync lock and serves every later call
 * from that cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services {
    public static partial class SchematicArrowLibrary {
        #region 名片标签

        /// <summary>
        /// Scans the shape's tag collection by 1-based index for a name matching TagAssetTags,
        /// ignoring case, and returns the first non-blank value after NormalizeTagsCsv; a blank
        /// match is skipped and the scan goes on. It returns null when no tag matches or when any
        /// call on the dynamic object throws.
        /// </summary>
        private static string TryReadAssetTags(dynamic shape) {
            try {
                dynamic tags = shape.Tags;
                int count = (int)tags.Count;
                for (int i = 1; i <= count; i++) {
                    if (string.Equals((string)tags.Name(i), TagAssetTags, StringComparison.OrdinalIgnoreCase)) {
                        string value = (string)tags.Value(i);
                        if (!string.IsNullOrWhiteSpace(value))
                            return NormalizeTagsCsv(value);
                    }
                }
            } catch {
            }
            return null;
        }

        /// <summary>
        /// Replaces the tag rather than appending: the old value is deleted first, so a null or
        /// blank tagsCsv leaves the shape with no such tag. A failing delete is caught separately
        /// so the add still runs, and any other failure is ignored.
        /// </summary>
        private static void TryWriteAssetTags(dynamic shape, string tagsCsv) {
            if (shape == null)
                return;
            try {
                dynamic tags = shape.Tags;
                try {
                    tags.Delete(TagAssetTags);
                } catch {
                }
                if (!string.IsNullOrWhiteSpace(tagsCsv))
                    tags.Add(TagAssetTags, tagsCsv.Trim());
            } catch {
            }
        }

        #endregion

        #region 查重

        /// <summary>按尺寸/类型/名称指纹、名称指纹与预览平均哈希把名片归并为重复组（每组至少 2 项，按组大小降序）。</summary>
        public static IReadOnlyList<IReadOnlyList<SchematicArrowLibraryEntry>> FindDuplicateGroups(IReadOnlyList<SchematicArrowLibraryEntry> entries) {
            IReadOnlyList<IReadOnlyList<SchematicArrowLibraryEntry>> empty = Array.Empty<IReadOnlyList<SchematicArrowLibraryEntry>>();
            // Fewer than two entries can never form a group, so the empty result is returned
            // early; the same check repeats after filtering.
            if (entries == null || entries.Count < 2)
                return empty;

            // Entries whose ShapeIndex is below 1 take no part; indexes into this filtered list
            // are the node numbers of the union-find.
            List<SchematicArrowLibraryEntry> list = entries.Where(e => e != null && e.ShapeIndex >= 1).ToList();
            if (list.Count < 2)
                return empty;

            int n = list.Count;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++)
                parent[i] = i;

            // Union-find root lookup with path halving: each step points a node at its
            // grandparent, so later lookups walk shorter chains.
            int Find(int x) {
                while (parent[x] != x) {
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }

            // Joins two sets by hanging the second root under the first; calling it on members of
            // one set changes nothing.
            void Union(int first, int second) {
                int ra = Find(first);
                int rb = Find(second);
                if (ra != rb)
                    parent[rb] = ra;
            }

            // Buckets entries by the key the function returns and links every member of a bucket
            // to its first member. A null or empty key keeps the entry out of this pass, which is
            // how BuildNameTypeFingerprint opts out for generic names.
            Action<Func<SchematicArrowLibraryEntry, string>> unionByKeyFunc = keyFn => {
                Dictionary<string, List<int>> groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                for (int i = 0; i < n; i++) {
                    string k = keyFn(list[i]);
                    if (string.IsNullOrEmpty(k)) continue;
                    if (!groups.TryGetValue(k, out List<int> ls)) {
                        ls = new List<int>();
                        groups[k] = ls;
                    }
                    ls.Add(i);
                }
                foreach (KeyValuePair<string, List<int>> kv in groups) {
                    if (kv.Value.Count < 2) continue;
                    int a0 = kv.Value[0];
                    for (int k = 1; k < kv.Value.Count; k++)
                        Union(a0, kv.Value[k]);
                }
            };
            // The passes add links but never remove them, so grouping is transitive across passes:
            // if A matches B by metadata and B matches C by hash, all three land in one group.
            unionByKeyFunc(e => BuildMetaFingerprint(e, 8));
            unionByKeyFunc(e => BuildNameTypeFingerprint(e));
            UnionByPerceptualHamming(list, Union);

            // Collects entries by final root; within a root the entries keep the order of the
            // filtered list until the sort below.
            Dictionary<int, List<SchematicArrowLibraryEntry>> byRoot = new Dictionary<int, List<SchematicArrowLibraryEntry>>();
            for (int i = 0; i < n; i++) {
                int r = Find(i);
                if (!byRoot.TryGetValue(r, out List<SchematicArrowLibraryEntry> bucket)) {
                    bucket = new List<SchematicArrowLibraryEntry>();
                    byRoot[r] = bucket;
                }
                bucket.Add(list[i]);
            }

            List<IReadOnlyList<SchematicArrowLibraryEntry>> groups2 = new List<IReadOnlyList<SchematicArrowLibraryEntry>>();
            foreach (KeyValuePair<int, List<SchematicArrowLibraryEntry>> kvp in byRoot) {
                if (kvp.Value.Count < 2)
                    continue;
                // Members of a group are ordered by ShapeIndex so the lowest-indexed shape comes
                // first.
                kvp.Value.Sort((a, b) => a.ShapeIndex.CompareTo(b.ShapeIndex));
                groups2.Add(kvp.Value);
            }

            // Largest groups come first; List.Sort is not stable, so groups of equal size have no
            // fixed order.
            groups2.Sort((a, b) => b.Count.CompareTo(a.Count));
            return groups2;
        }

        /// <summary>用预览图的 8×8 平均哈希补充指纹查重；按哈希高 12 位分桶，只比较同桶与相邻桶内的名片。</summary>
        private static void UnionByPerceptualHamming(IList<SchematicArrowLibraryEntry> list, Action<int, int> union) {
            int n = list.Count;
            // A null hash marks an entry with no readable preview; such entries are kept out of
            // the buckets and never compared here.
            ulong?[] hashes = new ulong?[n];
            for (int i = 0; i < n; i++)
                hashes[i] = TryComputeAverageHash(list[i].ThumbnailPath);

            Dictionary<int, List<int>> buckets = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++) {
                if (!hashes[i].HasValue) continue;
                // The top 12 hash bits are the last twelve cells of the 8×8 grid in row-major
                // order; close hashes usually share them, so buckets bound how many pairs are
                // compared.
                int key = (int)(hashes[i].Value >> 52);
                if (!buckets.TryGetValue(key, out List<int> lst)) {
                    lst = new List<int>();
                    buckets[key] = lst;
                }
                lst.Add(i);
            }

            foreach (KeyValuePair<int, List<int>> bk in buckets) {
                // Comparing against the buckets numbered one below and one above catches some near
                // matches whose high bits differ slightly; hashes that differ more in those bits
                // are never compared.
                int[] dirs = { bk.Key - 1, bk.Key, bk.Key + 1 };
                List<int> merged = new List<int>(bk.Value);
                foreach (int d in dirs) {
                    if (d == bk.Key) continue;
                    if (buckets.TryGetValue(d, out List<int> nbr))
                        merged.AddRange(nbr);
                }
                merged.Sort();
                for (int i = 0; i < merged.Count; i++) {
                    int a = merged[i];
                    if (!hashes[a].HasValue) continue;
                    for (int j = i + 1; j < merged.Count; j++) {
                        int b = merged[j];
                        // The merged list is sorted, so each pair is checked once per bucket
                        // visit; a pair from adjacent buckets can be checked again from the other
                        // bucket, which only repeats a harmless union.
                        if (b <= a || !hashes[b].HasValue) continue;
                        // Up to 14 of 64 bits may differ for two previews to count as the same
                        // image.
                        if (HammingDistance(hashes[a].Value, hashes[b].Value) <= 14)
                            union(a, b);
                    }
                }
            }
        }

        /// <summary>
        /// Counts set bits of the XOR; each x &amp;= x - 1 clears the lowest set bit, so the loop
        /// runs once per differing bit.
        /// </summary>
        private static int HammingDistance(ulong a, ulong b) {
            ulong x = a ^ b;
            int c = 0;
            while (x != 0) {
                c++;
                x &= x - 1;
            }
            return c;
        }

        /// <summary>
        /// 库内重复组对话框用：只返回 <see cref="FindDuplicateGroups"/> 判定为重复的名片；
        /// 查重前先按分类调用 <see cref="AttachExistingThumbnailPaths"/> 补挂已有 PNG 预览。
        /// </summary>
        public static IReadOnlyList<SchematicArrowLibraryEntry> FilterDuplicateEntriesOnly(
            IReadOnlyList<SchematicArrowLibraryEntry> entries) {
            // Returns a flat list of the duplicate groups' members, largest group first; entries
            // that match nothing are dropped.
            if (entries == null || entries.Count == 0)
                return Array.Empty<SchematicArrowLibraryEntry>();

            // 先补全当前分类集合上的已有 PNG，再查重，避免 ThumbnailPath 尚未生成时查不到重复组
            foreach (IGrouping<string, SchematicArrowLibraryEntry> catBatch in entries.GroupBy(e => e.CategoryId ?? string.Empty)) {
                // Entries with a null or empty CategoryId get no thumbnail attachment but still
                // take part in the duplicate check below.
                if (string.IsNullOrEmpty(catBatch.Key)) continue;
                AttachExistingThumbnailPaths(catBatch.Key, catBatch.ToList());
            }

            // The full input is passed in; FindDuplicateGroups itself drops null entries and those
            // with ShapeIndex below 1.
            IReadOnlyList<IReadOnlyList<SchematicArrowLibraryEntry>> groups = FindDuplicateGroups(entries);
            if (groups.Count == 0)
                return Array.Empty<SchematicArrowLibraryEntry>();

            List<SchematicArrowLibraryEntry> kept = new List<SchematicArrowLibraryEntry>();
            foreach (IReadOnlyList<SchematicArrowLibraryEntry> g in groups)
                kept.AddRange(g);
            return kept;
        }

        /// <summary>
        /// Prefers CustomTitle over DisplayName, lowercases it, then strips a trailing copy marker
        /// and after that a trailing number. For example "Item 12 copy" becomes "item 12" and then
        /// "item"; "Box (3)" becomes "box".
        /// </summary>
        private static string NormalizeAssetName(SchematicArrowLibraryEntry e) {
            string name = (e.CustomTitle ?? e.DisplayName ?? string.Empty).Trim().ToLowerInvariant();
            // 去掉常见副本/复制标记（如 "副本1", "copy 2", "(3)"）
            name = Regex.Replace(name, @"(\s*副本\d*|\s*copy\s*\d*|\s*\(\d+\))$", string.Empty, RegexOptions.IgnoreCase).Trim();
            // 去掉末尾纯数字后缀（如 靶材1 → 靶材）
            name = Regex.Replace(name, @"[\s_\-]*\d+$", string.Empty).Trim();
            return name;
        }

        /// <summary>
        /// Rounds width and height to the nearest multiple of the bucket, at least 1. With a bucket
        /// of 8, a 43×20 shape gives 40x16 (2.5 rounds to 2 under Math.Round's default), so shapes
        /// a few points apart share a key.
        /// </summary>
        private static string BuildMetaFingerprint(SchematicArrowLibraryEntry e, int sizeBucketPt) {
            int bucket = Math.Max(1, sizeBucketPt);
            int wb = (int)Math.Round(e.NativeWidth / bucket) * bucket;
            int hb = (int)Math.Round(e.NativeHeight / bucket) * bucket;
            string normName = NormalizeAssetName(e);
            // An empty name becomes "#", so unnamed shapes still match on type and bucketed size
            // alone.
            if (string.IsNullOrEmpty(normName))
                normName = "#";
            return "meta:" + e.ShapeType + "|" + wb + "x" + hb + "|" + normName;
        }

        private static string BuildNameTypeFingerprint(SchematicArrowLibraryEntry e) {
            string normName = NormalizeAssetName(e);
            // Returns null for empty or "#" names so that unnamed shapes are grouped only by the
            // size-aware key.
            if (string.IsNullOrEmpty(normName) || normName == "#")
                return null;
            // 太短的名字（如单字母、编号）匹配易误报，跳过
            if (normName.Length < 2 || normName == "箭头" || normName == "放大" || normName == "素材" 
                || normName == "形状" || normName == "矩形" || normName == "椭圆" || normName == "自由曲线")
                return null;
            // Unlike the meta key, this ignores size, so two shapes with the same type and
            // normalized name match at any dimensions.
            return "name:" + e.ShapeType + "|" + normName;
        }

        private static ulong? TryComputeAverageHash(string thumbPath) {
            if (string.IsNullOrEmpty(thumbPath) || !File.Exists(thumbPath))
                return null;
            try {
                // FileShare.ReadWrite lets the preview be read while another handle has it open
                // for writing.
                using (FileStream fs = new FileStream(thumbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    using (Image img = Image.FromStream(fs)) {
                        using (Bitmap small = new Bitmap(8, 8, PixelFormat.Format24bppRgb)) {
                            using (Graphics g = Graphics.FromImage(small)) {
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                                // Transparent areas are drawn over white, so a transparent PNG and
                                // the same image on white produce the same hash.
                                g.Clear(Color.White);
                                g.DrawImage(img, 0, 0, 8, 8);
                            }
                            int[] gray = new int[64];
                            long sum = 0;
                            int idx = 0;
                            for (int y = 0; y < 8; y++) {
                                for (int x = 0; x < 8; x++) {
                                    Color c = small.GetPixel(x, y);
                                    // Integer luma with 30/59/11 weights; for pure red (255,0,0)
                                    // this gives 76.
                                    int gval = (c.R * 30 + c.G * 59 + c.B * 11) / 100;
                                    gray[idx++] = gval;
                                    sum += gval;
                                }
                            }
                            int mean = (int)(sum / 64);
                            ulong h = 0UL;
                            for (int i = 0; i < 64; i++) {
                                // Bit i is set when cell i, counted row by row, is at least the
                                // mean gray, so a uniform image sets all 64 bits.
                                if (gray[i] >= mean)
                                    h |= 1UL << i;
                            }
                            return h;
                        }
                    }
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Returns a new image the caller must dispose, or null if the file is missing or cannot be
        /// read or drawn.
        /// </summary>
        public static Image LoadThumbnail(string path, int maxW, int maxH, bool includeBackdrop = true) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            try {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image img = Image.FromStream(fs)) {
                    // Fits the image inside maxW×maxH while keeping its aspect ratio and may scale
                    // up; for a 200×100 image and a 64×64 box the scale is 0.32, giving 64×32.
                    float scale = Math.Min((float)maxW / img.Width, (float)maxH / img.Height);
                    // A zero or negative box size would give a non-positive scale, so the image is
                    // then drawn at its own size.
                    if (scale <= 0f) scale = 1f;
                    int w = Math.Max(1, (int)Math.Round(img.Width * scale));
                    int h = Math.Max(1, (int)Math.Round(img.Height * scale));

                    using (Bitmap shape = new Bitmap(w, h, PixelFormat.Format32bppArgb)) {
                        using (Graphics g = Graphics.FromImage(shape)) {
                            g.Clear(Color.Transparent);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(img, 0, 0, w, h);
                        }

                        // Images with enough partial transparency keep their pixels; otherwise
                        // near-white and near-black areas are treated as a solid background and
                        // cleared.
                        if (!HasSoftTransparency(shape))
                            KnockOutBackdrop(shape);

                        if (!includeBackdrop)
                            return new Bitmap(shape);

                        SchematicLibraryPreviewBackdropKind kind = SchematicLibraryPreviewBackdrop.Current();
                        Bitmap composed = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                        // The backdrop style comes from SchematicLibraryPreviewBackdrop.Current()
                        // each time this runs, so previews follow the current setting.
                        SchematicLibraryPreviewBackdrop.FillBitmap(composed, kind, 8);
                        using (Graphics gb = Graphics.FromImage(composed)) {
                            gb.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                            gb.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            gb.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            gb.DrawImage(shape, 0, 0, w, h);
                        }

                        return composed;
                    }
                }
            } catch {
                return null;
            }
        }

        private static bool HasSoftTransparency(Bitmap bmp) {
            if (bmp == null || bmp.Width < 1 || bmp.Height < 1)
                return false;
            int visibleTransparent = 0;
            int samples = 0;
            // Samples a grid of about 24 by 24 points rather than every pixel; small images are
            // sampled at every pixel.
            int stepX = Math.Max(1, bmp.Width / 24);
            int stepY = Math.Max(1, bmp.Height / 24);
            for (int y = 0; y < bmp.Height; y += stepY)
                for (int x = 0; x < bmp.Width; x += stepX) {
                    samples++;
                    if (bmp.GetPixel(x, y).A < 250)
                        visibleTransparent++;
                }
            // At least one sample in twenty must have alpha below 250; with 576 samples, 29 are
            // needed.
            return samples > 0 && visibleTransparent * 20 >= samples;
        }

        private static void KnockOutBackdrop(Bitmap bmp) {
            if (bmp == null)
                return;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++) {
                    Color c = bmp.GetPixel(x, y);
                    // Nearly transparent pixels are left as they are.
                    if (c.A < 8)
                        continue;
                    int maxc = Math.Max(c.R, Math.Max(c.G, c.B));
                    int minc = Math.Min(c.R, Math.Min(c.G, c.B));
                    int chroma = maxc - minc;
                    int lum = (c.R + c.G + c.B) / 3;
                    // Pixels that are near-grey and very light (average at least 245, channel
                    // spread at most 12) or very dark (average at most 18, spread at most 10)
                    // become fully transparent; coloured pixels stay even when they are bright or
                    // dark.
                    if (lum >= 245 && chroma <= 12) {
                        bmp.SetPixel(x, y, Color.Transparent);
                    } else if (lum <= 18 && chroma <= 10) {
                        bmp.SetPixel(x, y, Color.Transparent);
                    }
                }
        }

        #endregion

        #region 分类列表与持久化

        /// <summary>
        /// Matches the id ignoring case against the cached category list; a null or empty id or an
        /// unknown id gives null.
        /// </summary>
        private static SchematicAssetCategory FindCategory(string id) {
            if (string.IsNullOrEmpty(id))
                return null;

            foreach (SchematicAssetCategory c in LoadCategories()) {
                if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
                    return c;
            }
            return null;
        }

        /// <summary>分类列表的磁盘文件（内置分类的显示名与自定义分类）</summary>
        private static string CategoriesJsonPath() {
            return Path.Combine(ResolveUserLibraryRoot(), "categories.json");
        }

        private static IReadOnlyList<SchematicAssetCategory> LoadCategories() {
            // The list is built once and cached in _categories; later calls return the same
            // instance even if categories.json changes.
            lock (Sync) {
                if (_categories != null)
                    return _categories;

                List<SchematicAssetCategory> list = new List<SchematicAssetCategory>();
                // Built-in categories are copied first so the file can rename them without
                // touching BuiltinCategories.
                foreach (SchematicAssetCategory b in BuiltinCategories) {
                    list.Add(new SchematicAssetCategory {
                        Id = b.Id,
                        DisplayName = b.DisplayName,
                        FileName = b.FileName,
                        IsBuiltin = true
                    });
                }

                try {
                    string capath = CategoriesJsonPath();
                    if (File.Exists(capath)) {
                        string json = File.ReadAllText(capath, Encoding.UTF8);
                        JObject root = JObject.Parse(json);
                        JArray arr = root["categories"] as JArray;
                        if (arr != null) {
                            foreach (JToken tok in arr) {
                                string id = (string)tok["id"];
                                // Uses "nameZh" when present and falls back to "name".
                                string name = (string)tok["nameZh"] ?? (string)tok["name"];
                                string file = (string)tok["file"];
                                bool builtin = tok["builtin"] != null && (bool)tok["builtin"];
                                // Records without an id or a file name are skipped.
                                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(file))
                                    continue;
                                int bi = list.FindIndex(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                                // A record whose id matches a built-in category, ignoring case,
                                // only renames it; its file name and built-in flag stay as defined
                                // in code.
                                if (bi >= 0) {
                                    if (!string.IsNullOrWhiteSpace(name))
                                        list[bi].DisplayName = name;
                                } else {
                        // Unknown ids become new categories that take their name from the id when
                        // none is given.
                        list.Add(new SchematicAssetCategory(){Id = id, DisplayName = string.IsNullOrWhiteSpace(name) ? id : name, FileName = file, IsBuiltin = builtin});
                                }
                            }
                        }
                    }
                } catch {
                    // 忽略缓存损坏
                }

                // Whatever was added before a parse error is kept, since the catch leaves the list
                // in place and it is still cached.
                _categories = list;
                return _categories;
            }
        }

        #endregion
    }
}
