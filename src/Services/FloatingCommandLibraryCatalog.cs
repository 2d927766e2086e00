/*
 * Builds one deduplicated list of commands that the floating panel's "more" picker can offer, and
 * filters that list by kind and by free-text query. BuildAll reads four sources in a fixed order.
 * First come plugin commands from the docked quick panel categories, then a hand-written set of
 * color and picture-border shortcuts. Next come ribbon controls from FloatingRibbonCommandBridge,
 * wrapped as "ribbon:" plugin ids, and last come PowerPoint mso controls read from an embedded
 * JSON index. Entries are deduplicated by StableId, so the first source that supplies an id keeps
 * its labels, category and keywords. GetAll and Search both read the same cached list through the
 * Lazy field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// 悬浮窗「更多」候选池：插件命令 + Office mso + Ribbon onAction（去重）。
    /// </summary>
    internal static class FloatingCommandLibraryCatalog
    {
        /// <summary>
        /// One candidate in the picker: the command reference, its bilingual category and extra
        /// search keywords.
        /// </summary>
        internal sealed class Entry
        {
            internal Entry(DockedQuickPanelCommandRef command, string categoryZh, string categoryEn,
                string keywordsZh = null, string keywordsEn = null)
            {
                Command = command;
                CategoryZh = categoryZh;
                CategoryEn = categoryEn;
                // Null keywords become empty strings, so the keyword properties are never null.
                KeywordsZh = keywordsZh ?? string.Empty;
                KeywordsEn = keywordsEn ?? string.Empty;
            }

            internal DockedQuickPanelCommandRef Command { get; }
            internal string CategoryZh { get; }
            internal string CategoryEn { get; }
            internal string KeywordsZh { get; }
            internal string KeywordsEn { get; }

            /// <summary>浮动工具箱编辑模式对应的 cmdId。</summary>
            internal string FloatingCmdId
            {
                get
                {
                    // Plugin commands use their PluginId as is. Mso commands get a "dock_mso_"
                    // prefix, so MsoControlId "Bold" gives "dock_mso_Bold". Any other kind, or an
                    // mso command without a control id, gives null.
                    if (Command == null)
                        return null;
                    if (Command.Kind == DockedQuickPanelCommandKind.Plugin)
                        return Command.PluginId;
                    if (Command.Kind == DockedQuickPanelCommandKind.OfficeMso && !string.IsNullOrEmpty(Command.MsoControlId))
                        return "dock_mso_" + Command.MsoControlId;
                    return null;
                }
            }

            /// <summary>
            /// A blank query matches every entry. Otherwise the trimmed query is searched as a
            /// case-insensitive substring across labels, categories, keywords and ids. For example,
            /// " border " becomes "border" and matches "pic_border_none" through its PluginId.
            /// </summary>
            internal bool Matches(string query)
            {
                if (string.IsNullOrWhiteSpace(query))
                    return true;
                var q = query.Trim();
                return Contains(Command?.LabelZh, q)
                       || Contains(Command?.LabelEn, q)
                       || Contains(CategoryZh, q)
                       || Contains(CategoryEn, q)
                       || Contains(KeywordsZh, q)
                       || Contains(KeywordsEn, q)
                       || Contains(Command?.MsoControlId, q)
                       || Contains(Command?.PluginId, q)
                       || Contains(FloatingCmdId, q);
            }

            /// <summary>
            /// Null or empty text never matches. Comparison is ordinal and ignores case.
            /// </summary>
            private static bool Contains(string hay, string needle)
                => !string.IsNullOrEmpty(hay) && hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Manifest resource name of the JSON array of mso ids and English labels embedded in this
        /// assembly.
        /// </summary>
        private const string MsoIndexResource = "EVNERIA.Data.FloatingPowerPointIdMsoIndex.json";
        /// <summary>
        /// The same prefix that FloatingRibbonCommandBridge.TryDispatch looks for and strips, so
        /// ribbon entries built here dispatch through it.
        /// </summary>
        private const string RibbonPrefix = "ribbon:";

        /// <summary>
        /// Ribbon control ids left out of the picker, matched ordinally and case-sensitively.
        /// </summary>
        private static readonly HashSet<string> RibbonExcludeIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "btnFloatAddCommand",
        };

        /// <summary>
        /// Lazy in its default thread-safe mode runs BuildAll at most once; later callers share
        /// that result, and an exception thrown by BuildAll would be cached as well.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<Entry>> All = new Lazy<IReadOnlyList<Entry>>(BuildAll);

        internal static IReadOnlyList<Entry> GetAll() => All.Value;

        /// <summary>
        /// When both flags are true, pluginOnly wins. The kind filter runs before the text filter.
        /// Entry.Command is never null here because Add rejects null commands.
        /// </summary>
        internal static IReadOnlyList<Entry> Search(string query, bool pluginOnly = false, bool msoOnly = false)
        {
            IEnumerable<Entry> q = All.Value;
            if (pluginOnly)
                q = q.Where(e => e.Command.Kind == DockedQuickPanelCommandKind.Plugin);
            else if (msoOnly)
                q = q.Where(e => e.Command.Kind == DockedQuickPanelCommandKind.OfficeMso);
            if (!string.IsNullOrWhiteSpace(query))
                q = q.Where(e => e.Matches(query));
            // Materializes a new list on each call, so callers get their own copy of the filtered
            // sequence.
            return q.ToList();
        }

        private static IReadOnlyList<Entry> BuildAll()
        {
            // The capacity is only a size hint for the expected number of entries.
            var list = new List<Entry>(2000);
            // Holds the StableIds added so far; ordinal comparison treats ids that differ only in
            // case as distinct.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // Skips null commands, empty ids and ids already seen, so the earliest source wins for
            // any duplicate.
            void Add(DockedQuickPanelCommandRef cmd, string catZh, string catEn, string kwZh = null, string kwEn = null)
            {
                if (cmd == null)
                    return;
                var id = cmd.StableId;
                if (string.IsNullOrEmpty(id) || !seen.Add(id))
                    return;
                list.Add(new Entry(cmd, catZh, catEn, kwZh, kwEn));
            }

            void AddPlugin(string id, string zh, string en, string catZh, string catEn, string kwZh = null, string kwEn = null)
            {
                Add(DockedQuickPanelCatalog.MakePluginShortcut(id, zh, en), catZh, catEn, kwZh, kwEn);
            }

            // Mso entries get the id "mso:"+control id and no plugin id; when no keywords are
            // given, their labels are used as keywords.
            void AddMso(string mso, string zh, string en, string catZh, string catEn, string kwZh = null, string kwEn = null)
            {
                Add(new DockedQuickPanelCommandRef("mso:" + mso, DockedQuickPanelCommandKind.OfficeMso, zh, en, null, mso),
                    catZh, catEn, kwZh ?? zh, kwEn ?? en);
            }

            // Only Plugin-kind commands are taken from the docked categories. Each gets its
            // category titles and uses its own labels as keywords.
            foreach (var cat in DockedQuickPanelCatalog.GetCategories())
            {
                foreach (var cmd in cat.Commands)
                {
                    if (cmd.Kind != DockedQuickPanelCommandKind.Plugin)
                        continue;
                    Add(cmd, cat.TitleZh, cat.TitleEn, cmd.LabelZh, cmd.LabelEn);
                }
            }

            // If an earlier entry already has the same StableId, Add drops these shortcuts.
            AddPlugin("color_scheme", "配色系统", "Color scheme", "配色", "Color", "色卡 调色", "palette");
            AddPlugin("color_apply", "应用上次色卡", "Apply last palette", "配色", "Color", "配色", "color");
            AddPlugin("pic_border_none", "无边框", "No border", "图片边框", "Picture border", "边框", "border");
            AddPlugin("pic_border_color", "边框颜色", "Border color", "图片边框", "Picture border", "颜色 色板", "color");
            AddPlugin("pic_border_weight", "边框线宽", "Border weight", "图片边框", "Picture border", "线宽", "weight");
            AddPlugin("pic_border_dash", "边框虚线", "Border dashes", "图片边框", "Picture border", "虚线 线型", "dash");
            AddPlugin("pic_border_thin", "细边框 0.75pt", "Thin border", "图片边框", "Picture border", "边框", "border");
            AddPlugin("pic_border_medium", "中边框 1.5pt", "Medium border", "图片边框", "Picture border", "边框", "border");
            AddPlugin("pic_border_thick", "粗边框 2.25pt", "Thick border", "图片边框", "Picture border", "边框", "border");

            foreach (var kv in FloatingRibbonCommandBridge.GetControlIdToOnAction())
            {
                var id = kv.Key;
                if (RibbonExcludeIds.Contains(id))
                    continue;
                // Controls without localized labels show their raw control id in both languages.
                if (!RibbonLocalizedUi.TryGetLabels(id, out var zh, out var en))
                {
                    zh = id;
                    en = id;
                }

                // Each blank label is filled from the other one. If zh is blank and en is "Crop",
                // zh becomes "Crop"; if both are blank, zh becomes the id and en then copies it.
                if (string.IsNullOrWhiteSpace(zh))
                    zh = string.IsNullOrWhiteSpace(en) ? id : en;
                if (string.IsNullOrWhiteSpace(en))
                    en = zh;

                // PluginId is "ribbon:<id>", so FloatingCmdId yields exactly what TryDispatch
                // accepts. The control id is prepended to the keywords so it stays searchable.
                var pluginId = RibbonPrefix + id;
                Add(new DockedQuickPanelCommandRef(
                        "plugin:" + pluginId,
                        DockedQuickPanelCommandKind.Plugin,
                        zh,
                        en,
                        pluginId,
                        null),
                    "功能区", "Ribbon", id + " " + zh, id + " " + en);
            }

            // Mso ids without a Chinese override show their English label in Chinese mode too.
            var zhOverrides = BuildMsoZhOverrides();
            foreach (var (mso, labelEn) in LoadMsoIndex())
            {
                if (string.IsNullOrWhiteSpace(mso))
                    continue;
                // A blank English label falls back to the mso id itself.
                var en = string.IsNullOrWhiteSpace(labelEn) ? mso : labelEn.Trim();
                var zh = zhOverrides.TryGetValue(mso, out var o) ? o : en;
                // Every mso entry goes under the same "PowerPoint" category in both languages. Mso
                // ids already taken by earlier sources are skipped by Add.
                AddMso(mso, zh, en, "PowerPoint", "PowerPoint", mso + " " + zh, mso + " " + en);
            }

            return list;
        }

        /// <summary>
        /// Reads the embedded JSON array into (id, English label) pairs. A missing resource returns
        /// an empty list. A parse error is swallowed, and the method returns whatever was collected
        /// before it.
        /// </summary>
        private static List<(string Id, string LabelEn)> LoadMsoIndex()
        {
            var result = new List<(string, string)>(1800);
            try
            {
                using (var s = typeof(FloatingCommandLibraryCatalog).Assembly.GetManifestResourceStream(MsoIndexResource))
                {
                    if (s == null)
                        return result;
                    using (var reader = new StreamReader(s))
                    {
                        var arr = JArray.Parse(reader.ReadToEnd());
                        foreach (var item in arr)
                        {
                            // Non-object items and items with a blank id are skipped. A missing
                            // labelEn becomes an empty string, which BuildAll then replaces with
                            // the id.
                            if (!(item is JObject o))
                                continue;
                            var mso = o["id"]?.Value<string>();
                            var en = o["labelEn"]?.Value<string>();
                            if (!string.IsNullOrWhiteSpace(mso))
                                result.Add((mso.Trim(), en ?? string.Empty));
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>常用项手工中文；其余用英文标签作展示。</summary>
        private static Dictionary<string, string> BuildMsoZhOverrides()
        {
            // Keys are case-sensitive mso ids; a miss falls back to the English label.
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["ObjectsAlignLeftSmart"] = "左对齐",
                ["ObjectsAlignCenterHorizontalSmart"] = "左右居中",
                ["ObjectsAlignRightSmart"] = "右对齐",
                ["ObjectsAlignTopSmart"] = "顶端对齐",
                ["ObjectsAlignMiddleVerticalSmart"] = "上下居中",
                ["ObjectsAlignBottomSmart"] = "底端对齐",
                ["AlignDistributeHorizontally"] = "横向分布",
                ["AlignDistributeVertically"] = "纵向分布",
                ["ObjectsAlignRelativeToContainerSmart"] = "相对于幻灯片对齐",
                ["SizeSameWidth"] = "统一宽度",
                ["SizeSameHeight"] = "统一高度",
                ["ObjectSizeAndPositionDialog"] = "大小和位置…",
                ["ObjectsGroup"] = "组合",
                ["ObjectsUngroup"] = "取消组合",
                ["ObjectsRegroup"] = "重新组合",
                ["ObjectBringToFront"] = "置于顶层",
                ["ObjectSendToBack"] = "置于底层",
                ["ObjectBringForward"] = "上移一层",
                ["ObjectSendBackward"] = "下移一层",
                ["ObjectRotateRight90"] = "顺时针旋转 90°",
                ["ObjectRotateLeft90"] = "逆时针旋转 90°",
                ["ObjectFlipHorizontal"] = "水平翻转",
                ["ObjectFlipVertical"] = "垂直翻转",
                ["ObjectFormatDialog"] = "设置形状格式…",
                ["ObjectFillMoreColorsDialog"] = "填充颜色…",
                ["ObjectBorderOutlineColorMoreColorsDialog"] = "轮廓颜色…",
                ["OutlineColorPicker"] = "图片边框颜色",
                ["ShapeOutlineColorPicker"] = "形状轮廓颜色",
                ["OutlineWeightGallery"] = "轮廓线宽",
                ["OutlineDashesGallery"] = "轮廓虚线",
                ["ShapeFillColorPicker"] = "形状填充",
                ["ShapeEffectsMenu"] = "形状效果",
                ["ShapesUnion"] = "联合",
                ["ShapesCombine"] = "组合（布尔）",
                ["ShapesFragment"] = "拆分",
                ["ShapesIntersect"] = "相交",
                ["ShapesSubtract"] = "剪除",
                ["PictureCrop"] = "裁剪",
                ["PictureChange"] = "更改图片…",
                ["PictureCorrectionsDialog"] = "图片更正…",
                ["PictureColorDialog"] = "图片颜色…",
                ["PictureReset"] = "重置图片",
                ["ObjectSaveAsPicture"] = "另存为图片…",
                ["FontDialog"] = "字体…",
                ["FontSizeIncrease"] = "增大字号",
                ["FontSizeDecrease"] = "减小字号",
                ["Bold"] = "加粗",
                ["Italic"] = "斜体",
                ["Underline"] = "下划线",
                ["Strikethrough"] = "删除线",
                ["FontColorMoreColorsDialogPowerPoint"] = "字体颜色…",
                ["AlignLeft"] = "文本左对齐",
                ["AlignCenter"] = "文本居中",
                ["AlignRight"] = "文本右对齐",
                ["Cut"] = "剪切",
                ["Copy"] = "复制",
                ["Paste"] = "粘贴",
                ["PasteSpecialDialog"] = "选择性粘贴…",
                ["PasteAsPicture"] = "粘贴为图片",
                ["PasteDuplicate"] = "创建副本",
                ["Undo"] = "撤销",
                ["Redo"] = "恢复",
                ["SelectAll"] = "全选",
                ["PictureInsertFromFile"] = "插入图片…",
                ["ShapesInsertGallery"] = "插入形状",
                ["TextBoxInsertHorizontal"] = "横排文本框",
                ["TableInsertGallery"] = "插入表格",
                ["ChartInsert"] = "插入图表",
                ["HyperlinkInsert"] = "插入超链接…",
                ["SlideNew"] = "新建幻灯片",
                ["SlideDelete"] = "删除幻灯片",
                ["DuplicateSelectedSlides"] = "复制幻灯片",
                ["ViewSlideMasterView"] = "幻灯片母版",
                ["ViewGridlinesShowHide"] = "显示/隐藏网格线",
                ["ViewGuidesShowHide"] = "显示/隐藏参考线",
                ["ObjectsSnapToGrid"] = "对齐网格",
            };
        }
    }
}
