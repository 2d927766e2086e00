/*
 * Stores layout templates as one JSON document in the roaming application-data folder and draws
 * small preview thumbnails of them. LayoutTemplateStore reads and writes a LayoutTemplateFile
 * wrapper through DataContractJsonSerializer. It returns and saves entries newest first by their
 * parsed creation time. Each LayoutTemplateEntry carries a LayoutTemplateData snapshot of UI
 * settings, mostly raw text-box strings and list indexes. LayoutTemplatePreviewRenderer turns an
 * entry into a 96×58 bitmap of orange placeholder blocks. It chooses the block layout from the
 * template name, saved figure geometries, a row pattern or a plain grid, tried in a fixed order.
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
    /// Root object of the JSON file; SaveAll sets schemaVersion to the store's current version on
    /// every write.
    /// </summary>
    [DataContract]
    internal sealed class LayoutTemplateFile
    {
        [DataMember(Name = "schemaVersion")]
        public int SchemaVersion { get; set; }

        /// <summary>
        /// After reading, this may be null or empty, and LoadTemplates treats both as having no
        /// templates.
        /// </summary>
        [DataMember(Name = "templates")]
        public List<LayoutTemplateEntry> Templates { get; set; }
    }

    [DataContract]
    internal sealed class LayoutTemplateEntry
    {
        /// <summary>
        /// LoadTemplates drops entries whose id is null, empty or whitespace.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>ISO 8601（UTC），用于排序与展示。</summary>
        [DataMember(Name = "createdUtc")]
        public string CreatedUtc { get; set; }

        [DataMember(Name = "data")]
        public LayoutTemplateData Data { get; set; }

        /// <summary>
        /// Parses CreatedUtc in the invariant culture with RoundtripKind. A trailing Z yields a UTC
        /// value, and an explicit offset yields local time that is converted back to UTC. Blank or
        /// unparseable text returns the current UTC time, so such an entry sorts as newest and its
        /// label shows today's date.
        /// </summary>
        public DateTime GetCreatedUtcInstant()
        {
            if (!string.IsNullOrWhiteSpace(CreatedUtc) &&
                DateTime.TryParse(CreatedUtc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            {
                // RoundtripKind leaves text with no zone marker as Unspecified. SpecifyKind labels
                // it UTC without shifting the clock value, whereas ToUniversalTime would treat it
                // as local and shift it.
                if (dt.Kind == DateTimeKind.Unspecified)
                    return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                return dt.ToUniversalTime();
            }

            return DateTime.UtcNow;
        }

        /// <summary>
        /// Builds "name · yyyy-MM-dd" from the creation instant converted to the machine's time
        /// zone, and substitutes "未命名" for a blank name. Near midnight the shown local date can
        /// differ from the UTC date that is stored.
        /// </summary>
        public string GetDisplayLabel()
        {
            var local = GetCreatedUtcInstant().ToLocalTime();
            var n = string.IsNullOrWhiteSpace(Name) ? "未命名" : Name.Trim();
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "{0} · {1:yyyy-MM-dd}", n, local);
        }
    }

    /// <summary>与「合图与导出」界面控件对应。</summary>
    [DataContract]
    internal sealed class LayoutTemplateData
    {
        // ── 排序 ───────────────────────────────────────────────────────────
        [DataMember(Name = "sortIndex")]
        public int SortIndex { get; set; }
        /// <summary>
        /// When a preview is built, this is passed to ImageArrangeService.ResolveRowPatternList,
        /// with 0 used if the data object is null.
        /// </summary>
        [DataMember(Name = "arrangeIndex")]
        public int ArrangeIndex { get; set; }
        [DataMember(Name = "excludeNonPictures")]
        public bool ExcludeNonPictures { get; set; }

        // ── 布局 ───────────────────────────────────────────────────────────
        [DataMember(Name = "colsText")]
        public string ColsText { get; set; }
        /// <summary>
        /// Gap and size fields store text-box contents verbatim rather than numbers, so whatever
        /// was typed is saved as is.
        /// </summary>
        [DataMember(Name = "colGapText")]
        public string ColGapText { get; set; }
        [DataMember(Name = "rowGapText")]
        public string RowGapText { get; set; }
        [DataMember(Name = "imgWText")]
        public string ImgWText { get; set; }
        [DataMember(Name = "imgHText")]
        public string ImgHText { get; set; }
        /// <summary>
        /// The previewer parses this as a positive invariant-culture number and uses 0.1 when it is
        /// empty, zero, negative or unparseable.
        /// </summary>
        [DataMember(Name = "rowBandTolText")]
        public string RowBandTolText { get; set; }
        [DataMember(Name = "seedGridBeforePositionRow")]
        public bool SeedGridBeforePositionRow { get; set; }
        /// <summary>
        /// Given to ImageArrangeService.ResolveRowPatternList together with the name, arrange
        /// index, column count and row tolerance when a preview is drawn.
        /// </summary>
        [DataMember(Name = "rowPatternText")]
        public string RowPatternText { get; set; }

        /// <summary>
        /// 保存模板时各图片的相对几何，缩略预览优先按此绘制。
        /// </summary>
        [DataMember(Name = "figureGeometries")]
        public List<LayoutFigureGeometry> FigureGeometries { get; set; }

        /// <summary>
        /// 保存模板时另一侧占位盒的尺寸（pt），0 表示未保存。
        /// </summary>
        [DataMember(Name = "refGroupWidthPt")]
        public double RefGroupWidthPt { get; set; }
        [DataMember(Name = "refGroupHeightPt")]
        public double RefGroupHeightPt { get; set; }

        // ── 图题 ───────────────────────────────────────────────────────────
        [DataMember(Name = "titFontIndex")]
        public int TitFontIndex { get; set; }
        [DataMember(Name = "titSizeText")]
        public string TitSizeText { get; set; }
        [DataMember(Name = "titSizeIndex")]
        public int TitSizeIndex { get; set; }
        [DataMember(Name = "titColorOle")]
        public int TitColorOle { get; set; }
        [DataMember(Name = "titGapText")]
        public string TitGapText { get; set; }
        [DataMember(Name = "titEditText")]
        public string TitEditText { get; set; }
        [DataMember(Name = "titBold")]
        public bool TitBold { get; set; }
        [DataMember(Name = "titCenter")]
        public bool TitCenter { get; set; }
        [DataMember(Name = "titFontName")]
        public string TitFontName { get; set; }
        [DataMember(Name = "titPlacementIndex")]
        public int TitPlacementIndex { get; set; }
        [DataMember(Name = "titGroupWithPicture")]
        public bool TitGroupWithPicture { get; set; }

        // ── 标注（子图标签）───────────────────────────────────────────────
        [DataMember(Name = "lblSizeText")]
        public string LblSizeText { get; set; }
        [DataMember(Name = "lblSizeIndex")]
        public int LblSizeIndex { get; set; }
        [DataMember(Name = "lblFontIndex")]
        public int LblFontIndex { get; set; }
        [DataMember(Name = "lblColorOle")]
        public int LblColorOle { get; set; }
        [DataMember(Name = "lblTplIndex")]
        public int LblTplIndex { get; set; }
        [DataMember(Name = "lblTemplateKey")]
        public string LblTemplateKey { get; set; }
        [DataMember(Name = "lblAnchorIndex")]
        public int LblAnchorIndex { get; set; }
        [DataMember(Name = "lblOffYText")]
        public string LblOffYText { get; set; }
        [DataMember(Name = "lblOffXText")]
        public string LblOffXText { get; set; }
        [DataMember(Name = "lblBold")]
        public bool LblBold { get; set; }
        [DataMember(Name = "lblItalic")]
        public bool LblItalic { get; set; }
        [DataMember(Name = "lblFontName")]
        public string LblFontName { get; set; }
        [DataMember(Name = "lblStartText")]
        public string LblStartText { get; set; }
        [DataMember(Name = "lblAuto")]
        public bool LblAuto { get; set; }
        [DataMember(Name = "lblReadingOrderIndex")]
        public int LblReadingOrderIndex { get; set; }
        [DataMember(Name = "lblHasFill")]
        public bool LblHasFill { get; set; }
        [DataMember(Name = "lblFillColorOle")]
        public int LblFillColorOle { get; set; }
        [DataMember(Name = "lblFillTransparency")]
        public float LblFillTransparency { get; set; }

        // ── 导出 ───────────────────────────────────────────────────────────
        [DataMember(Name = "exportDpiText")]
        public string ExportDpiText { get; set; }
        [DataMember(Name = "exportFmtIndex")]
        public int ExportFmtIndex { get; set; }
        [DataMember(Name = "exportOpenFolder")]
        public bool ExportOpenFolder { get; set; }
        [DataMember(Name = "exportPngTransparent")]
        public bool ExportPngTransparent { get; set; }
        [DataMember(Name = "applyTemplateAutoAddLabels")]
        public bool ApplyTemplateAutoAddLabels { get; set; }
    }

    /// <summary>
    /// 图片相对 role 区域的标准化矩形（0‑1 左上为原点）。
    /// 序列化字段用缩写稳定字符串名，避免重命名内部属性时数据兼容破裂。
    /// </summary>
    [DataContract]
    internal sealed class LayoutFigureGeometry
    {
        /// <summary>
        /// Values are expected in the 0-1 range. The previewer rejects the whole geometry list if
        /// any width or height is below 0.0001.
        /// </summary>
        [DataMember(Name = "rl")] public double RelLeft { get; set; }
        [DataMember(Name = "rt")] public double RelTop { get; set; }
        [DataMember(Name = "rw")] public double RelWidth { get; set; }
        [DataMember(Name = "rh")] public double RelHeight { get; set; }
    }

    /// <summary>
    /// Holds no cached state: every LoadTemplates reads the file from disk, and every SaveAll
    /// rewrites it whole.
    /// </summary>
    internal static class LayoutTemplateStore
    {
        /// <summary>
        /// SaveAll writes this into schemaVersion on every save.
        /// </summary>
        private const int CurrentSchemaVersion = 2;

        /// <summary>
        /// Uses the same application-data subfolder as the library settings stores; only SaveAll
        /// creates the file itself.
        /// </summary>
        public static string GetStorePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA",
                "layout-templates.json");
        }

        /// <summary>
        /// Returns an empty list for a missing file, blank content, a null or empty templates
        /// array, or any exception while reading or parsing, so a corrupt file looks the same as
        /// having no templates.
        /// </summary>
        public static List<LayoutTemplateEntry> LoadTemplates()
        {
            try
            {
                var path = GetStorePath();
                if (!File.Exists(path))
                    return new List<LayoutTemplateEntry>();
                var json = File.ReadAllText(path);
                var file = DeserializeFile(json);
                if (file?.Templates == null || file.Templates.Count == 0)
                    return new List<LayoutTemplateEntry>();
                // Null entries must be removed before OrderByDescending calls GetCreatedUtcInstant
                // on each one; entries without an id are dropped here as well.
                return file.Templates
                    .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Id))
                    .OrderByDescending(t => t.GetCreatedUtcInstant())
                    .ToList();
            }
            catch
            {
                return new List<LayoutTemplateEntry>();
            }
        }

        /// <summary>
        /// Replaces the whole file with the given list, re-sorted newest first. The list and each
        /// of its entries must be non-null. I/O and serialization errors reach the caller, because
        /// nothing here catches them.
        /// </summary>
        public static void SaveAll(IReadOnlyList<LayoutTemplateEntry> templates)
        {
            var path = GetStorePath();
            var dir = Path.GetDirectoryName(path);
            // The folder does not exist before the first save; CreateDirectory does nothing when
            // it is already there.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Sorting here keeps the on-disk order the same as the order LoadTemplates returns.
            var sorted = templates.OrderByDescending(t => t.GetCreatedUtcInstant()).ToList();
            var file = new LayoutTemplateFile { SchemaVersion = CurrentSchemaVersion, Templates = sorted };
            var json = SerializeFile(file);
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Builds a new serializer on each call. Binding it to the wrapper type also brings in the
        /// entry, data and geometry contracts through the wrapper's members.
        /// </summary>
        private static DataContractJsonSerializer CreateSerializer()
        {
            return new DataContractJsonSerializer(typeof(LayoutTemplateFile));
        }

        /// <summary>
        /// Returns null for blank text; malformed JSON throws from ReadObject, and LoadTemplates
        /// catches that.
        /// </summary>
        private static LayoutTemplateFile DeserializeFile(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            // The text from File.ReadAllText is re-encoded as UTF-8 bytes because the JSON
            // serializer reads from a stream.
            var bytes = Encoding.UTF8.GetBytes(json);
            using (var ms = new MemoryStream(bytes, false))
            {
                return (LayoutTemplateFile)CreateSerializer().ReadObject(ms);
            }
        }

        private static string SerializeFile(LayoutTemplateFile file)
        {
            using (var ms = new MemoryStream())
            {
                CreateSerializer().WriteObject(ms, file);
                // DataContractJsonSerializer writes UTF-8 by default, so decoding the buffer as
                // UTF-8 gives back the JSON text.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }

    /// <summary>
    /// Has no mutable state. Every layout is computed in 0-1 fractions of the thumbnail and scaled
    /// to pixels only at draw time.
    /// </summary>
    static class LayoutTemplatePreviewRenderer
    { 
        #region =========================== 3.1 配置参数 ===============================================
        /// <summary>
        /// Size in pixels. The bitmap is rendered at 96 DPI, so these are also the drawing units.
        /// </summary>
        internal const int ThumbWidth = 96;
        internal const int ThumbHeight = 58;
        #endregion

        #region =========================== 7.1 内部画刷资源池 ==============================
        /// <summary>
        /// Brushes are created and frozen once when the type initializes, which makes them
        /// immutable and usable from any rendering thread.
        /// </summary>
        private static readonly System.Windows.Media.Brush BackgroundBrush = CreateFrozenBrush("#F8FAFC");
        private static readonly System.Windows.Media.Brush BorderBrush = CreateFrozenBrush("#E2E8F0");
        private static readonly System.Windows.Media.Brush CellBrush = CreateFrozenBrush("#FDBA74");
        private static readonly System.Windows.Media.Brush FeaturedCellBrush = CreateFrozenBrush("#ED7D31");
        #endregion

        /// <summary>布局模板缩略预览 — 单个占位块（0‑1 相对坐标）</summary>
        private readonly struct LayoutPreviewCell
        {
            internal LayoutPreviewCell(double x, double y, double width, double height, bool isFeatured)
            {
                X = x; Y = y; Width = width; Height = height; IsFeatured = isFeatured;
            }

            internal double X { get; }
            internal double Y { get; }
            internal double Width { get; }
            internal double Height { get; }
            internal bool IsFeatured { get; }

            /// <summary>
            /// Scales the fractions to the canvas; for example, an X of 0.08 on the 96-pixel width
            /// becomes 7.68 pixels.
            /// </summary>
            internal System.Windows.Rect ToPixelRect(int canvasW, int canvasH)
            {
                return new System.Windows.Rect(
                    X * canvasW,
                    Y * canvasH,
                    Width * canvasW,
                    Height * canvasH);
            }
        }

        #region =========================== 3.2 模板缩略预览渲染 ==============================
        /// <summary>按模板保存的板式信息生成一张板式缩略图（橙色矩形占位块）。</summary>
        internal static System.Windows.Media.ImageSource Render(
            LayoutTemplateEntry entry,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> liveSlidePictures = null)
        {
            // liveSlidePictures is only passed through to ResolveRowPatternList and may be null.
            var cells = ResolvePreviewCells(entry, liveSlidePictures);
            var dv = new System.Windows.Media.DrawingVisual();
            using (var ctx = dv.RenderOpen())
            {
                // Shifting by half a pixel and shrinking by one centres the 1-pixel pen on pixel
                // rows and columns, so the border stays inside the bitmap and stays sharp.
                ctx.DrawRoundedRectangle(
                    BackgroundBrush, new System.Windows.Media.Pen(BorderBrush, 1),
                    new System.Windows.Rect(0.5, 0.5, ThumbWidth - 1, ThumbHeight - 1),
                    6, 6);
                foreach (var cell in cells)
                {
                    var rect = cell.ToPixelRect(ThumbWidth, ThumbHeight);
                    // Cells thinner than one pixel are skipped; for example, a 0.01-wide cell
                    // would be 0.96 pixels on the 96-pixel width.
                    if (rect.Width < 1 || rect.Height < 1) continue;
                    ctx.DrawRoundedRectangle(
                        cell.IsFeatured ? FeaturedCellBrush : CellBrush, null,
                        rect, 2.5, 2.5);
                }
            }

            // At 96 DPI one drawing unit equals one pixel, and Pbgra32 keeps the corners outside
            // the rounded background transparent.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                ThumbWidth, ThumbHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            // Freezing makes the bitmap immutable so it can be handed to another thread.
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Uses the first source that matches, in this order: pillar names (left is checked before
        /// right), then saved geometries with at least two figures, then a row pattern parsed from
        /// the name with at least two rows. After that come the pattern resolved by
        /// ImageArrangeService, a cols*rows grid written in the name, and finally a grid of
        /// ColsText columns over two rows. A null entry or null data still reaches that last grid.
        /// </summary>
        private static IReadOnlyList<LayoutPreviewCell> ResolvePreviewCells(
            LayoutTemplateEntry entry,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> liveSlidePictures)
        {
            var data = entry?.Data;
            var name = entry?.Name ?? string.Empty;
            // Only ResolveRowPatternList uses this tolerance.
            var rowTol = ParsePositiveDouble(data?.RowBandTolText, 0.1);

            // A name that contains both "左大" and "右大" matches here first, so the pillar is drawn
            // on the left.
            if (TryResolveLeftPillarFromName(name, out var pr, out var pc))
                return BuildLeftPillarCells(pr, pc);

            if (TryResolveRightPillarFromName(name, out pr, out pc))
                return BuildRightPillarCells(pr, pc);

            // 曾保存过图片真实几何时优先照抄；这是裸网格算不出来的分组/错位形态。
            var fromGeometry = TryBuildCellsFromFigureGeometries(data?.FigureGeometries);
            // Null means the geometries are missing or invalid, and a single figure is not enough
            // to copy.
            if (fromGeometry != null && fromGeometry.Count >= 2)
                return fromGeometry;

            var parsedRows = ImageArrangeService.TryParseRowPatternFromLabel(name);
            if (parsedRows.Count >= 2)
                return BuildRowPatternCells(parsedRows);

            var rowPattern = ImageArrangeService.ResolveRowPatternList(
                data?.RowPatternText,
                name,
                data?.ArrangeIndex ?? 0,
                ParsePositiveInt(data?.ColsText, 2),
                liveSlidePictures,
                rowTol);
            // An empty pattern falls through to grid parsing of the name.
            if (rowPattern.Count > 0)
                return BuildRowPatternCells(rowPattern);

            if (TryParseUniformGridFromName(name, out var gc, out var rows))
                return BuildUniformGridCells(gc, rows);

            // For example, ColsText "3" gives three columns over two rows, six equal cells; blank
            // or non-positive text gives 2×2.
            var cols = Math.Max(1, ParsePositiveInt(data?.ColsText, 2));
            return BuildUniformGridCells(cols, 2);
        }

        /// <summary>
        /// Maps each 0-1 rectangle into the inner band from 0.06 to 0.94 (scale 0.88). For example,
        /// RelLeft 0.5 and RelWidth 0.5 give x 0.5 and w 0.44, which is 48 and about 42.2 pixels
        /// wide. Sizes are floored at 0.04, and a figure at least 0.55 wide or tall is featured.
        /// One null or near-zero-sized figure rejects the whole list.
        /// </summary>
        private static IReadOnlyList<LayoutPreviewCell> TryBuildCellsFromFigureGeometries(
            IReadOnlyList<LayoutFigureGeometry> geometries)
        {
            if (geometries == null || geometries.Count < 2) return null;

            var cells = new List<LayoutPreviewCell>(geometries.Count);
            foreach (var g in geometries)
            {
                if (g == null || g.RelWidth < 0.0001 || g.RelHeight < 0.0001) return null;
                var x = 0.06 + g.RelLeft * 0.88;
                var y = 0.06 + g.RelTop * 0.88;
                var w = Math.Max(0.04, g.RelWidth * 0.88);
                var h = Math.Max(0.04, g.RelHeight * 0.88);
                var featured = g.RelWidth >= 0.55 || g.RelHeight >= 0.55;
                cells.Add(new LayoutPreviewCell(x, y, w, h, featured));
            }
            return cells;
        }

        /// <summary>
        /// Matches only when the name contains both "左大" and "右". The out values hold a 2×2 partner
        /// grid even when it returns false.
        /// </summary>
        private static bool TryResolveLeftPillarFromName(
            string name,
            out int partnerRows,
            out int partnerCols)
        {
            partnerRows = 2;
            partnerCols = 2;
            if (string.IsNullOrWhiteSpace(name) || !name.Contains("左大"))
                return false;
            if (!name.Contains("右"))
                return false;
            InferPartnerGridFromName(name, out partnerRows, out partnerCols);
            return true;
        }

        /// <summary>
        /// The mirror of the left check: it requires both "右大" and "左".
        /// </summary>
        private static bool TryResolveRightPillarFromName(
            string name,
            out int partnerRows,
            out int partnerCols)
        {
            partnerRows = 2;
            partnerCols = 2;
            if (string.IsNullOrWhiteSpace(name) || !name.Contains("右大"))
                return false;
            if (!name.Contains("左"))
                return false;
            InferPartnerGridFromName(name, out partnerRows, out partnerCols);
            return true;
        }

        /// <summary>
        /// The first rule that matches wins. "四" or a 2×2 token gives two rows by two columns,
        /// otherwise "二" or a 2×1 token gives two rows of one column, and any other name keeps 2×2.
        /// </summary>
        private static void InferPartnerGridFromName(string name, out int partnerRows, out int partnerCols)
        {
            partnerRows = 2;
            partnerCols = 2;
            if (name.Contains("四") || name.Contains("2×2") || name.Contains("2x2") || name.Contains("2*2"))
            {
                partnerRows = 2;
                partnerCols = 2;
                return;
            }
            if (name.Contains("二") || name.Contains("2×1") || name.Contains("2x1"))
            {
                partnerRows = 2;
                partnerCols = 1;
            }
        }

        /// <summary>
        /// Example: "3×2" becomes "3*2" after ×, x and X are replaced. The first '*' is at index 1,
        /// so the left digits give 3 columns and the right digits give 2 rows. A '*' at the very
        /// start or end, or a side with no positive digits, returns false.
        /// </summary>
        private static bool TryParseUniformGridFromName(string name, out int cols, out int rows)
        {
            cols = 0;
            rows = 0;
            if (string.IsNullOrWhiteSpace(name)) return false;
            var normalized = name.Replace('×', '*').Replace('x', '*').Replace('X', '*');
            var star = normalized.IndexOf('*');
            if (star <= 0 || star >= normalized.Length - 1) return false;
            var left = ExtractLeadingInt(normalized, 0, star);
            var right = ExtractLeadingInt(normalized, star + 1, normalized.Length);
            if (left < 1 || right < 1) return false;
            cols = left;
            rows = right;
            return true;
        }

        /// <summary>
        /// Joins every digit in the range, not only the leading ones, so "a1b2" yields 12. No
        /// digits or an overflowing value returns 0.
        /// </summary>
        private static int ExtractLeadingInt(string text, int start, int endExclusive)
        {
            var digits = new string(text.Skip(start).Take(endExclusive - start).Where(char.IsDigit).ToArray());
            return ParsePositiveInt(digits, 0);
        }

        /// <summary>
        /// The pattern must be non-empty, because pattern[0] is read; each entry is the cell count
        /// of one row. Example [1,2]: each row is (0.84-0.035)/2 = 0.4025 tall. Row 0 at y 0.08 is
        /// one featured cell 0.84 wide, and row 1 at y 0.5175 holds two cells 0.4025 wide at x 0.08
        /// and 0.5175.
        /// </summary>
        private static IReadOnlyList<LayoutPreviewCell> BuildRowPatternCells(
            IReadOnlyList<int> pattern)
        {
            var cells = new List<LayoutPreviewCell>();
            var rows = Math.Max(1, pattern.Count);
            const double top = 0.08;
            const double contentW = 0.84;
            var gap = 0.035 * Math.Max(0, rows - 1);
            // Rows share the 0.84 height the same way cells share the width, since the content box
            // is square in fractions.
            var rowH = (contentW - gap) / rows;

            for (var r = 0; r < rows; r++)
            {
                var nCells = Math.Max(1, pattern[r]);
                var y = top + r * (rowH + 0.035);
                var cellGap = 0.035 * Math.Max(0, nCells - 1);
                var w = (0.84 - cellGap) / nCells;
                // A lone cell is highlighted only when the pattern has more than one row.
                var singleBalance = nCells == 1 && rows > 1;
                for (var c = 0; c < nCells; c++)
                {
                    var x = 0.08 + c * (w + 0.035);
                    cells.Add(new LayoutPreviewCell(x, y, w, rowH, singleBalance));
                }
            }

            return cells;
        }

        /// <summary>
        /// Inputs below 1 are raised to 1. Example 2×2: cells are (0.84-0.035)/2 = 0.4025 on each
        /// side and start at 0.08 and 0.5175.
        /// </summary>
        private static IReadOnlyList<LayoutPreviewCell> BuildUniformGridCells(int cols, int rows)
        {
            cols = Math.Max(1, cols);
            rows = Math.Max(1, rows);
            var cells = new List<LayoutPreviewCell>(cols * rows);
            const double contentW = 0.84;
            const double contentH = 0.84;
            const double left = 0.08;
            const double top = 0.08;
            var colGap = 0.035 * Math.Max(0, cols - 1);
            var rowGap = 0.035 * Math.Max(0, rows - 1);
            var cellW = (contentW - colGap) / cols;
            var cellH = (contentH - rowGap) / rows;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    var x = left + c * (cellW + 0.035);
                    var y = top + r * (cellH + 0.035);
                    cells.Add(new LayoutPreviewCell(x, y, cellW, cellH, false));
                }
            }
            return cells;
        }

        private static IReadOnlyList<LayoutPreviewCell> BuildLeftPillarCells(
            int partnerRows,
            int partnerCols)
        {
            return BuildSidePillarCells(partnerRows, partnerCols, pillarOnLeft: true);
        }

        private static IReadOnlyList<LayoutPreviewCell> BuildRightPillarCells(
            int partnerRows,
            int partnerCols)
        {
            return BuildSidePillarCells(partnerRows, partnerCols, pillarOnLeft: false);
        }

        /// <summary>一侧大图柱 + 另一侧小图网格的预览槽位，左或右统一参数。</summary>
        private static IReadOnlyList<LayoutPreviewCell> BuildSidePillarCells(
            int partnerRows,
            int partnerCols,
            bool pillarOnLeft)
        {
            // Clamping keeps AppendPartnerGrid from dividing by zero rows or columns.
            partnerRows = Math.Max(1, partnerRows);
            partnerCols = Math.Max(1, partnerCols);
            var cells = new List<LayoutPreviewCell>(1 + partnerRows * partnerCols);
            const double contentW = 0.84;
            const double contentH = 0.84;
            const double left = 0.08;
            const double top = 0.08;

            if (pillarOnLeft)
            {
                // The pillar is 0.36 wide and the gap 0.04, leaving a partner band of
                // 0.84-0.36-0.04 = 0.44. Here the pillar starts at 0.08 and the band runs from
                // 0.48 to 0.92.
                var pillarW = 0.36;
                var partnerW = contentW - pillarW - 0.04;
                cells.Add(new LayoutPreviewCell(left, top, pillarW, contentH, true));
                AppendPartnerGrid(cells, left + pillarW + 0.04, top, left + pillarW + 0.04 + partnerW,
                    contentH, partnerRows, partnerCols, 0.04);
            }
            else
            {
                // Mirrored: the band runs from 0.08 to 0.52, and the pillar starts at 0.56 and
                // ends at 0.92.
                var pillarW = 0.36;
                var partnerW = contentW - pillarW - 0.04;
                AppendPartnerGrid(cells, left, top, left + partnerW,
                    contentH, partnerRows, partnerCols, 0.04);
                cells.Add(new LayoutPreviewCell(left + partnerW + 0.04, top, pillarW, contentH, true));
            }

            return cells;
        }

        /// <summary>
        /// Fills the band between left and right with a rows×cols grid separated by gap; rows and
        /// cols must be at least 1. Example: 2×2 in a band 0.44 wide and 0.84 tall with gap 0.04
        /// gives cells 0.2 wide and 0.4 tall.
        /// </summary>
        private static void AppendPartnerGrid(
            ICollection<LayoutPreviewCell> cells,
            double left,
            double top,
            double right,
            double bandHeight,
            int rows,
            int cols,
            double gap)
        {
            var contentW = right - left;
            var colGap = gap * Math.Max(0, cols - 1);
            var rowGap = gap * Math.Max(0, rows - 1);
            var cellW = (contentW - colGap) / cols;
            var cellH = (bandHeight - rowGap) / rows;
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                {
                    var x = left + c * (cellW + gap);
                    var y = top + r * (cellH + gap);
                    cells.Add(new LayoutPreviewCell(x, y, cellW, cellH, false));
                }
            }
        }

        /// <summary>
        /// True when any part occurs in the text as an ordinal substring; blank text always gives
        /// false.
        /// </summary>
        private static bool ContainsAny(string text, params string[] parts)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            return parts.Any(p => text.Contains(p));
        }

        /// <summary>
        /// Trims the text and parses it in the invariant culture. Null, unparseable, overflowing,
        /// zero or negative input returns the fallback, so "0" yields the fallback.
        /// </summary>
        private static int ParsePositiveInt(string text, int fallback)
        {
            if (int.TryParse(text?.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0)
                return value;
            return fallback;
        }

        /// <summary>
        /// Under the invariant culture "1.5" parses, while "1,5" fails and returns the fallback.
        /// </summary>
        private static double ParsePositiveDouble(string text, double fallback)
        {
            if (double.TryParse(text?.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0)
                return value;
            return fallback;
        }

        /// <summary>
        /// Converts a #RRGGBB string with ColorConverter and freezes the brush before it is stored
        /// in a static field.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(string hex)
        {
            var b = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
        #endregion
    }
}
