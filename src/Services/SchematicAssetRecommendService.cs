/*
 * Ranks schematic library entries for a PowerPoint user by building a small profile of the current
 * selection and scoring every library entry against it. ReadSelection looks at the first one or
 * two selected shapes for type, aspect ratio, main colour and layout direction. Recommend walks
 * every library category, adds points for favourites, recent use, connector fit, category,
 * proportion and thumbnail colour closeness, and keeps only entries scoring above zero. Thumbnail
 * average colours are computed once per path and kept in a static, lock-guarded cache shared by
 * all calls. AsLibraryEntries strips the scores so results can be listed like ordinary entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using DrawingColor = System.Drawing.Color;
using DrawingBitmap = System.Drawing.Bitmap;

namespace EVNERIA.Services
{
    /// <summary>
    /// 科研配图元素速选：虚拟分类「推荐」+ 当前选区语义画像。
    /// </summary>
    public static class SchematicAssetRecommendService
    {
        public const string VirtualCategoryId = "__recommend__";

        /// <summary>
        /// Keyed by thumbnail path ignoring case; nothing here ever removes an entry, so a
        /// thumbnail replaced on disk keeps its old average for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, DrawingColor> ThumbColorCache =
            new Dictionary<string, DrawingColor>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null when the application is null, collecting the selection throws, or nothing
        /// is selected; otherwise Count is always set even if reading the shape details fails.
        /// </summary>
        public static SchematicSelectionProfile ReadSelection(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null) return null;
            List<Shape> shapes;
            try
            {
                shapes = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            }
            catch
            {
                return null;
            }

            if (shapes == null || shapes.Count == 0)
                return null;

            var p = new SchematicSelectionProfile { Count = shapes.Count };
            try
            {
                var s = shapes[0];
                // Late binding reads Type, Width and Height; any failure inside this block leaves
                // the remaining profile fields at their defaults.
                dynamic ds = s;
                p.ShapeType = (int)ds.Type;
                var w = (float)ds.Width;
                var h = (float)ds.Height;
                // A near-zero height falls back to 1; a 200 by 100 shape gives an Aspect of 2.
                p.Aspect = h > 0.01f ? w / h : 1f;
                p.MainColor = TryReadShapeColor(s);
            }
            catch
            {
                /* ignore */
            }

            // Layout is judged from the first two shapes only: lefts 100 and 300 with tops 50 and
            // 80 give dx 200 and dy 30, so horizontal; equal distances also count as horizontal.
            if (shapes.Count >= 2)
            {
                try
                {
                    var dx = Math.Abs(shapes[1].Left - shapes[0].Left);
                    var dy = Math.Abs(shapes[1].Top - shapes[0].Top);
                    p.HorizontalLayout = dx >= dy;
                }
                catch
                {
                    /* ignore */
                }
            }

            return p;
        }

        /// <summary>
        /// 合并收藏/最近/连线适配/配色/几何因子，返回按分数降序的推荐列表。
        /// </summary>
        public static IReadOnlyList<SchematicRecommendation> Recommend(
            Microsoft.Office.Interop.PowerPoint.Application app,
            SchematicSelectionProfile profile,
            int max = 24)
        {
            // An empty list comes back for a null application; a null profile is allowed, and then
            // only favourite and recent bonuses can score.
            var list = new List<SchematicRecommendation>();
            if (app == null)
                return list;

            var connectKeys = SchematicAssetConnectMetaService.ListConnectFriendlyKeys();
            // Both sets compare case-insensitively so they match keys built by MakeKey regardless
            // of casing.
            var recentSet = new HashSet<string>(
                SchematicAssetUsageStore.ListRecentKeys(32),
                StringComparer.OrdinalIgnoreCase);
            var favoriteSet = new HashSet<string>(
                SchematicAssetUsageStore.ListFavoriteKeys(),
                StringComparer.OrdinalIgnoreCase);

            foreach (var cat in SchematicArrowLibrary.Categories)
            {
                IReadOnlyList<SchematicArrowLibraryEntry> entries;
                try
                {
                    // A category whose listing throws is skipped so one bad category does not
                    // abort the whole recommendation.
                    entries = SchematicArrowLibrary.ListEntries(app, cat.Id, false);
                }
                catch
                {
                    continue;
                }

                foreach (var e in entries)
                {
                    if (e == null) continue;
                    var reasons = new List<string>();
                    double score = 0;
                    var key = SchematicAssetUsageStore.MakeKey(e.CategoryId, e.ShapeIndex);

                    // Points add up: a favourite, recently used arrow with aspect 2.0 while a
                    // connector is needed scores 12 + 8 + 14 + 10 = 44, or 70 if its key is also
                    // connect-friendly.
                    if (favoriteSet.Contains(key))
                    {
                        score += 12;
                        reasons.Add("已收藏");
                    }

                    if (recentSet.Contains(key))
                    {
                        score += 8;
                        reasons.Add("最近用过");
                    }

                    if (profile != null)
                    {
                        // The connector branch and the single-shape branch exclude each other, so
                        // a single selection flagged as needing a connector gets no magnify or
                        // proportion bonus.
                        if (profile.LikelyNeedsConnector)
                        {
                            if (connectKeys.Contains(key))
                            {
                                score += 26;
                                reasons.Add("适合连接");
                            }

                            if (string.Equals(e.CategoryId, "arrow",
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                score += 14;
                                reasons.Add("箭头素材");
                            }

                            var ew = e.NativeHeight > 0.01f ? e.NativeWidth / e.NativeHeight : 1f;
                            if (ew >= 1.8f)
                            {
                                score += 10;
                                reasons.Add("细长易连线");
                            }
                        }
                        else if (profile.Count == 1)
                        {
                            if (string.Equals(e.CategoryId, "magnify",
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                score += 20;
                                reasons.Add("放大强调");
                            }

                            var ew = e.NativeHeight > 0.01f ? e.NativeWidth / e.NativeHeight : 1f;
                            // An entry of aspect 1.5 against a selection of 1.3 differs by 0.2,
                            // under 0.35, and earns 12.
                            var aspectDiff = Math.Abs(ew - profile.Aspect);
                            if (aspectDiff < 0.35f)
                            {
                                score += 12;
                                reasons.Add("比例接近");
                            }
                        }

                        // The colour bonus applies in both branches, whenever a selection colour
                        // was read and the thumbnail yields an average.
                        if (profile.MainColor.HasValue)
                        {
                            var tc = TryReadThumbColor(e.ThumbnailPath);
                            if (tc.HasValue)
                            {
                                var diff = ColorDistance(profile.MainColor.Value, tc.Value);
                                // Under 60 scores 18, 60 up to 110 scores 8, beyond that nothing;
                                // red (255,0,0) against (215,30,0) gives sqrt(40² + 30²) = 50, so
                                // 18.
                                if (diff < 60)
                                {
                                    score += 18;
                                    reasons.Add("配色接近");
                                }
                                else if (diff < 110)
                                {
                                    score += 8;
                                    reasons.Add("配色相近");
                                }
                            }
                        }
                    }

                    // Entries that earned no points are dropped rather than listed with a zero
                    // score.
                    if (score <= 0)
                        continue;

                    list.Add(new SchematicRecommendation
                    {
                        Entry = e,
                        Score = score,
                        Reason = string.Join(" · ", reasons)
                    });
                }
            }

            // Equal scores fall back to display name in the current culture; a max below 1 is
            // raised to 1, so at least one result is kept when any scored.
            return list
                .OrderByDescending(r => r.Score)
                .ThenBy(r => r.Entry.DisplayName, StringComparer.CurrentCulture)
                .Take(max < 1 ? 1 : max)
                .ToList();
        }

        /// <summary>
        /// Entries are returned in recommendation order, skipping null items or items without an
        /// entry.
        /// </summary>
        public static IReadOnlyList<SchematicArrowLibraryEntry> AsLibraryEntries(
            IReadOnlyList<SchematicRecommendation> recs)
        {
            if (recs == null)
                return Array.Empty<SchematicArrowLibraryEntry>();
            return recs.Where(r => r?.Entry != null).Select(r => r.Entry).ToList();
        }

        /// <summary>
        /// Fill colour wins when the fill is visible; a hidden or unreadable fill falls back to the
        /// line colour, and null results when neither can be read.
        /// </summary>
        private static DrawingColor? TryReadShapeColor(Shape shape)
        {
            try
            {
                dynamic s = shape;
                try
                {
                    if ((int)s.Fill.Visible != 0)
                        return FromOle((int)s.Fill.ForeColor.RGB);
                }
                catch
                {
                    /* ignore */
                }

                try
                {
                    if ((int)s.Line.Visible != 0)
                        return FromOle((int)s.Line.ForeColor.RGB);
                }
                catch
                {
                    /* ignore */
                }
            }
            catch
            {
                /* ignore */
            }

            return null;
        }

        /// <summary>
        /// OLE RGB packs red in the low byte and blue in the third; 0xFF8000 becomes red 0, green
        /// 128, blue 255.
        /// </summary>
        private static DrawingColor FromOle(int ole)
        {
            var r = ole & 0xFF;
            var g = (ole >> 8) & 0xFF;
            var b = (ole >> 16) & 0xFF;
            return DrawingColor.FromArgb(r, g, b);
        }

        private static DrawingColor? TryReadThumbColor(string thumbPath)
        {
            // Missing files are never cached, so they are checked again on each call.
            if (string.IsNullOrWhiteSpace(thumbPath) || !File.Exists(thumbPath))
                return null;
            // The lock is released before the image is decoded, so concurrent callers may average
            // the same file; each writes the same value.
            lock (ThumbColorCache)
            {
                if (ThumbColorCache.TryGetValue(thumbPath, out var cached))
                    return cached;
            }

            try
            {
                using (var bmp = new DrawingBitmap(thumbPath))
                {
                    long r = 0, g = 0, b = 0, n = 0;
                    // Sampling follows a grid of roughly 40 by 40 points; a 400-pixel-wide image
                    // steps by 10, while images under 40 pixels are read pixel by pixel.
                    int stepX = Math.Max(1, bmp.Width / 40);
                    int stepY = Math.Max(1, bmp.Height / 40);
                    for (int y = 0; y < bmp.Height; y += stepY)
                    for (int x = 0; x < bmp.Width; x += stepX)
                    {
                        var px = bmp.GetPixel(x, y);
                        // Nearly transparent and near-white pixels are skipped so background does
                        // not pull the average toward white.
                        if (px.A < 40) continue;
                        if (px.R > 236 && px.G > 236 && px.B > 236) continue;
                        r += px.R;
                        g += px.G;
                        b += px.B;
                        n++;
                    }

                    // When every sampled pixel was skipped there is no colour, and nothing is
                    // cached, so the file is sampled again next time.
                    if (n == 0)
                        return null;
                    // Integer division truncates each channel average.
                    var avg = DrawingColor.FromArgb((int)(r / n), (int)(g / n), (int)(b / n));
                    lock (ThumbColorCache)
                    {
                        ThumbColorCache[thumbPath] = avg;
                    }

                    return avg;
                }
            }
            catch
            {
                // An unreadable or invalid image yields null and is not cached.
                return null;
            }
        }

        /// <summary>
        /// Plain Euclidean distance in RGB space, ranging from 0 for identical colours to about
        /// 441.7 for black against white.
        /// </summary>
        private static double ColorDistance(DrawingColor a, DrawingColor b)
        {
            int dr = a.R - b.R;
            int dg = a.G - b.G;
            int db = a.B - b.B;
            return Math.Sqrt(dr * dr + dg * dg + db * db);
        }
    }
}
