/*
 * Keeps one PPTX shape library per category under the user's library root, along with a folder of
 * PNG thumbnails and a JSON index snapshot for each category. EnsureUserLibrary makes sure every
 * category file exists, copying the arrow file from a bundled seed. It then runs a one-time pass
 * that unzips the arrow PPTX, rewrites the theme colour references in its slide XML as fixed RGB
 * values, and zips it back. ListEntries answers from a per-category in-memory cache guarded by
 * Sync. On a miss it reads the index snapshot if its stored file length and write time still match
 * the PPTX, and otherwise calls BuildIndexFromCom. Thumbnail replacement and baking call
 * InvalidateCache so that later listings reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Xml;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// Category ids. ResolveCategoryPath falls back to the arrow category for an unknown id,
        /// and ListEntries treats a null or empty id as arrow.
        /// </summary>
        public const string CategoryArrow = "arrow";
        public const string CategoryMagnify = "magnify";
        public const string CategoryOther = "other";

        public const string TagAssetTitle = "EVNERIA_ASSET_TITLE";
        public const string TagAssetTags = "EVNERIA_ASSET_TAGS";
        private const int MsoTrue = -1,
            MsoFalse = 0,
            MsoShapeTypeGroup = 6,
            PpShapeFormatPng = 2,
            PpLayoutBlank = 12,
            PpSaveAsOpenXmlPresentation = 24,
            ThumbTargetLongSide = 720;
        /// <summary>
        /// Names the thumbnail folder (thumbs/v8 under the root). Changing it sends every lookup to
        /// a new, empty folder.
        /// </summary>
        private const string ThumbVersion = "v8";
        private const int MsoFillSolid = 1, MsoFillGradient = 3, MsoGradientHorizontal = 1;
        /// <summary>
        /// Entry lists keyed by category id, compared case-insensitively. ListEntries creates the
        /// dictionary on first store and reads and writes it only inside lock (Sync).
        /// </summary>
        private static Dictionary<string, List<SchematicArrowLibraryEntry>> _cacheByCategory;
        private static List<SchematicAssetCategory> _categories;

        /// <summary>索引文件名 = {category}.index-v1.json，PPTX 修改时间变化后自动失效。</summary>
        private const string IndexFileSuffix = ".index-v1.json";
        private static object _thumbSessionLib;
        private static string _thumbSessionCategory;

        public static IReadOnlyList<SchematicAssetCategory> Categories
        {
            get { return LoadCategories(); }
        }

        public static bool IsAvailable
        {
            get
            {
                // True when either the bundled seed file or the user root folder exists, so an
                // empty root folder is enough.
                return !string.IsNullOrEmpty(ResolveBundledSeedPath())
                    || Directory.Exists(ResolveUserLibraryRoot());
            }
        }

        public static string ResolveUserLibraryRoot()
        {
            return SchematicAssetLibrarySettingsStore.GetEffectiveRoot();
        }

        /// <summary>把素材库从一个文件夹迁移到另一个文件夹</summary>
        public static string MigrateLibraryRoot(string oldRoot, string newRoot)
        {
            // Checked before any folder is created or copied. This method only copies; it writes
            // no setting, so ResolveUserLibraryRoot keeps returning whatever the settings store
            // holds.
            if (LibraryRootPathHelper.IsSamePath(oldRoot, newRoot))
                throw new InvalidOperationException("新目录与当前库相同。");

            Directory.CreateDirectory(newRoot);
            LibraryRootPathHelper.CopyDirectoryIfExists(oldRoot, newRoot);

            InvalidateCache(null);
            return "已迁移素材库到：" + newRoot;
        }

        public static string ResolveThumbCacheDir()
        {
            // Created on every call, so callers can write into the returned path without checking
            // for it first.
            string dir = Path.Combine(ResolveUserLibraryRoot(), "thumbs", ThumbVersion);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>素材管理中「更换素材」后调用：替换缩略图缓存并刷新列表。</summary>
        public static void ReplaceThumbnailCache(string categoryId, int shapeIndex, string sourceImagePath)
        {
            // Shape indices are 1-based. Category "arrow" with index 7 maps to arrow_007.png, the
            // same D3 naming the bake step's "_*.png" pattern deletes.
            if (string.IsNullOrWhiteSpace(categoryId) || shapeIndex < 1)
                return;
            try
            {
                string dest = Path.Combine(ResolveThumbCacheDir(), categoryId + "_" + shapeIndex.ToString("D3") + ".png");
                // A failed delete is ignored; the later copy passes overwrite=true, so it still
                // replaces the file if the lock has been released by then.
                if (File.Exists(dest))
                {
                    try { File.Delete(dest); }
                    catch { /* 可能被 Image 控件占用 */ }
                }

                // With no usable source, the slot is left without a cached image and only the
                // category cache is invalidated.
                if (string.IsNullOrWhiteSpace(sourceImagePath) || !File.Exists(sourceImagePath))
                {
                    InvalidateCache(categoryId);
                    return;
                }

                if ((Path.GetExtension(sourceImagePath) ?? "").Equals(".png", StringComparison.OrdinalIgnoreCase))
                    File.Copy(sourceImagePath, dest, true);
                else
                    File.Copy(sourceImagePath, dest, true);

                // Invalidated only after the copy, so the next listing attaches the new file.
                InvalidateCache(categoryId);
            }
            catch { /* swallow error */ }
        }

        /// <summary>安装包内置种子（箭头类；只读模板，复制到用户文件夹）</summary>
        public static string ResolveBundledSeedPath()
        {
            try
            {
                // The seed is looked up in Data/ArrowLibrary next to the assembly. Any exception
                // while resolving it yields null, the same result as a missing file.
                string asm = System.IO.Path.GetDirectoryName(typeof(SchematicArrowLibrary).Assembly.Location);
                if (!string.IsNullOrEmpty(asm))
                {
                    string p = System.IO.Path.Combine(asm, "Data", "ArrowLibrary", "箭头合集-附件.pptx");
                    if (File.Exists(p)) return p;
                }
            }
            catch { /* swallow error */ }
            return null;
        }
        public static string ResolveLibraryPath()
        {
            return ResolveCategoryPath(CategoryArrow);
        }

        public static string ResolveCategoryPath(string categoryId)
        {
            // An unknown id resolves to the arrow file. Null is returned only if neither category
            // is found.
            SchematicAssetCategory c = FindCategory(categoryId) ?? FindCategory(CategoryArrow);
            if (c == null) return null;
            return Path.Combine(ResolveUserLibraryRoot(), c.FileName);
        }

        /// <summary>确保用户文件夹中每个分类都有库文件；箭头类从内置种子复制，其余创建空库。</summary>
        public static void EnsureUserLibrary(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // The existence checks and file creation run under the shared lock, but the bake that
            // follows runs outside it.
            lock (Sync)
            {
                string root = ResolveUserLibraryRoot();
                foreach (SchematicAssetCategory c in Categories)
                {
                    string path = Path.Combine(root, c.FileName);
                    // A file counts as present only above 1024 bytes, so zero-length or tiny files
                    // are replaced. The arrow category is overwritten from the seed when one
                    // exists; every other category gets CreateEmptyLibraryFile.
                    if (File.Exists(path) && new FileInfo(path).Length > 1024L)
                        continue;

                    if (c.Id == CategoryArrow)
                    {
                        string seed = ResolveBundledSeedPath();
                        if (!string.IsNullOrEmpty(seed))
                            File.Copy(seed, path, true);
                        else
                            CreateEmptyLibraryFile(app, path);
                    }
                    else
                    {
                        CreateEmptyLibraryFile(app, path);
                    }
                }
            }

            // Runs on every call, but returns at once after the first successful bake because the
            // marker file then exists.
            TryBakeCategoryRgb(app, CategoryArrow);
        }

        /// <summary>一次性把分类库的主题色烘焙为 RGB，并清除旧缩略图与旧标记。</summary>
        private static void TryBakeCategoryRgb(Microsoft.Office.Interop.PowerPoint.Application app, string categoryId)
        {
            // A per-category marker; only its existence is checked. Until a bake succeeds and
            // writes it, each EnsureUserLibrary call tries again.
            string marker = Path.Combine(ResolveUserLibraryRoot(), categoryId + ".rgb-baked-v4");
            if (File.Exists(marker)) return;

            string pptx = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(pptx) || !File.Exists(pptx)) return;

            try
            {
                // The arrow file is recopied from the seed before baking, so baking always starts
                // from unbaked seed content, and any changes in the user's arrow file are replaced
                // at this point.
                if (string.Equals(categoryId, CategoryArrow, StringComparison.OrdinalIgnoreCase))
                {
                    string seed = ResolveBundledSeedPath();
                    if (!string.IsNullOrEmpty(seed) && File.Exists(seed))
                        File.Copy(seed, pptx, true);
                }
                // On failure the method returns before the marker is written, so the old
                // thumbnails stay and the bake is retried later.
                if (!TryBakePptxSchemeToSrgb(pptx)) return;

                try
                {
                    // Removes this category's PNGs rendered from the pre-bake colours, both in the
                    // current thumbnail folder and in a v5 subfolder nested inside it.
                    string cache = ResolveThumbCacheDir();
                    foreach (string f in Directory.GetFiles(cache, categoryId + "_*.png"))
                        File.Delete(f);
                    string cache5 = Path.Combine(cache, "v5");
                    if (Directory.Exists(cache5))
                    {
                        foreach (string f in Directory.GetFiles(cache5, categoryId + "_*.png"))
                            File.Delete(f);
                    }
                }
                catch { /* swallow error */ }

                // The marker is written only after a successful bake. The older v2 and v3 markers
                // are then removed one by one, ignoring errors.
                File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
                foreach (string legacy in new[] { "v2", "v3" })
                {
                    try
                    {
                        string oldMarker = Path.Combine(ResolveUserLibraryRoot(), categoryId + ".rgb-baked-" + legacy);
                        if (File.Exists(oldMarker)) File.Delete(oldMarker);
                    }
                    catch { /* swallow error */ }
                }

                InvalidateCache(categoryId);
            }
            catch { /* swallow error */ }
        }

        /// <summary>
        /// 从 PPTX 内嵌 theme1 取「配色方案」RGB，并将 schemeClr 烘焙为绝对 srgbClr，写回同一 pptx。
        /// 效果与「在 PowerPoint 里覆盖主题颜色后保存」一致，渲染稳定、无字段混用。
        /// </summary>
        private static bool TryBakePptxSchemeToSrgb(string pptxPath)
        {
            // Works in a fresh temp folder with a GUID name. The original PPTX is written only by
            // the final copy of the rezipped package, and the finally block removes the temp
            // folder whatever the outcome.
            if (string.IsNullOrEmpty(pptxPath) || !File.Exists(pptxPath)) return false;

            string temp = Path.GetTempPath();
            string work = Path.Combine(temp, "yh-lorvara-bake-" + Guid.NewGuid().ToString("N"));
            string unpack = Path.Combine(work, "u");
            string tmpFile = Path.Combine(work, "out.pptx");
            try
            {
                Directory.CreateDirectory(unpack);
                ZipFile.ExtractToDirectory(pptxPath, unpack);

                string themePath = Path.Combine(unpack, "ppt", "theme", "theme1.xml");
                // A missing theme1.xml or slides folder returns false, so the caller writes no
                // marker.
                if (!File.Exists(themePath)) return false;

                Dictionary<string, System.Drawing.Color> theme = LoadThemeColorMap(themePath);
                string slidesDir = Path.Combine(unpack, "ppt", "slides");
                if (!Directory.Exists(slidesDir)) return false;

                // Only ppt/slides/slide*.xml files are rewritten; layouts and masters keep their
                // scheme references.
                foreach (string slideXml in Directory.GetFiles(slidesDir, "slide*.xml"))
                    BakeSchemeColorsInXmlFile(slideXml, theme);

                if (File.Exists(tmpFile)) File.Delete(tmpFile);
                // includeBaseDirectory is false, so the zip entries keep the package-relative
                // paths (ppt/..., [Content_Types].xml) taken from the unpacked folder.
                ZipFile.CreateFromDirectory(unpack, tmpFile, CompressionLevel.Optimal, false);

                File.Copy(tmpFile, pptxPath, true);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(work)) Directory.Delete(work, true);
                }
                catch { /* swallow error */ }
            }
        }

        private static Dictionary<string, System.Drawing.Color> LoadThemeColorMap(string themeXmlPath)
        {
            // Slot names are compared case-insensitively. A slot takes its srgbClr val first,
            // otherwise its sysClr lastClr. A slot with neither, or missing entirely, leaves its
            // key absent.
            Dictionary<string, System.Drawing.Color> map = new Dictionary<string, System.Drawing.Color>(StringComparer.OrdinalIgnoreCase);
            XmlDocument doc = new XmlDocument();
            doc.Load(themeXmlPath);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);

            void add(string key, string xpath)
            {
                XmlElement slot = doc.SelectSingleNode(xpath, nsmgr) as XmlElement;
                if (slot == null) return;

                XmlElement srgb = slot.SelectSingleNode(".//a:srgbClr", nsmgr) as XmlElement;
                if (srgb != null)
                {
                    // ColorFromHex returns Gray for malformed values, so a bad hex string becomes
                    // gray rather than being skipped.
                    map[key] = ColorFromHex(srgb.GetAttribute("val"));
                    return;
                }

                XmlElement sys = slot.SelectSingleNode(".//a:sysClr", nsmgr) as XmlElement;
                if (sys != null)
                {
                    string last = sys.GetAttribute("lastClr");
                    if (!string.IsNullOrEmpty(last))
                        map[key] = ColorFromHex(last);
                }
            }

            // The prefix is registered after the local function is defined but before its first
            // call. The function captures nsmgr, so every add call sees the a: prefix.
            nsmgr.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
            add("dk1", "/a:theme/a:themeElements/a:clrScheme/a:dk1");
            add("lt1", "/a:theme/a:themeElements/a:clrScheme/a:lt1");
            add("dk2", "/a:theme/a:themeElements/a:clrScheme/a:dk2");
            add("lt2", "/a:theme/a:themeElements/a:clrScheme/a:lt2");
            add("accent1", "/a:theme/a:themeElements/a:clrScheme/a:accent1");
            add("accent2", "/a:theme/a:themeElements/a:clrScheme/a:accent2");
            add("accent3", "/a:theme/a:themeElements/a:clrScheme/a:accent3");
            add("accent4", "/a:theme/a:themeElements/a:clrScheme/a:accent4");
            add("accent5", "/a:theme/a:themeElements/a:clrScheme/a:accent5");
            add("accent6", "/a:theme/a:themeElements/a:clrScheme/a:accent6");
            add("hlink", "/a:theme/a:themeElements/a:clrScheme/a:hlink");
            add("folHlink", "/a:theme/a:themeElements/a:clrScheme/a:folHlink");

            // Slides often reference tx1/bg1/tx2/bg2 instead of the slot names. For example,
            // schemeClr val="tx1" resolves to dk1's colour, and a missing dk1 leaves tx1 absent
            // too.
            if (map.ContainsKey("dk1")) map["tx1"] = map["dk1"];
            if (map.ContainsKey("lt1")) map["bg1"] = map["lt1"];
            if (map.ContainsKey("dk2")) map["tx2"] = map["dk2"];
            if (map.ContainsKey("lt2")) map["bg2"] = map["lt2"];
            return map;
        }

        private static void BakeSchemeColorsInXmlFile(string xmlPath, Dictionary<string, System.Drawing.Color> theme)
        {
            // PreserveWhitespace keeps the slide XML's original formatting when it is saved back.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(xmlPath);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");

            XmlNodeList nodes = doc.SelectNodes("//a:schemeClr", nsmgr);
            if (nodes == null || nodes.Count == 0) return;

            // Walks the matched nodes from last to first, replacing each in place with a new
            // srgbClr element.
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                XmlElement schemeClr = nodes[i] as XmlElement;
                if (schemeClr == null || schemeClr.ParentNode == null) continue;

                string schemeName = schemeClr.GetAttribute("val");
                System.Drawing.Color baseColor;
                // Names that are not in the map, such as phClr or a slot the theme lacks, are left
                // as schemeClr references.
                if (string.IsNullOrEmpty(schemeName) || !theme.TryGetValue(schemeName, out baseColor))
                    continue;

                // DrawingML uses thousandths of a percent, so 100000 means 100% and leaves the
                // colour unchanged. Shade and tint are applied only when the element is present.
                int lumMod = 100000, lumOff = 0, shade = 100000, tint = 100000;
                bool hasShade = false, hasTint = false;
                foreach (XmlNode child in schemeClr.ChildNodes)
                {
                    XmlElement el = child as XmlElement;
                    if (el == null) continue;
                    int v;
                    if (el.LocalName == "lumMod" && int.TryParse(el.GetAttribute("val"), out v)) lumMod = v;
                    else if (el.LocalName == "lumOff" && int.TryParse(el.GetAttribute("val"), out v)) lumOff = v;
                    else if (el.LocalName == "shade" && int.TryParse(el.GetAttribute("val"), out v)) { shade = v; hasShade = true; }
                    else if (el.LocalName == "tint" && int.TryParse(el.GetAttribute("val"), out v)) { tint = v; hasTint = true; }
                }

                System.Drawing.Color c = ApplyColorTransforms(
                    baseColor,
                    lumMod,
                    lumOff,
                    hasShade ? (int?)shade : null,
                    hasTint ? (int?)tint : null);

                XmlElement srgb = doc.CreateElement("a", "srgbClr", "http://schemas.openxmlformats.org/drawingml/2006/main");
                srgb.SetAttribute("val", ColorToHex(c));
                // Only the alpha, alphaMod and alphaOff children are carried over. Any other
                // child, such as satMod, is applied through none of the transforms and is not
                // copied.
                foreach (XmlNode child in schemeClr.ChildNodes)
                {
                    XmlElement el = child as XmlElement;
                    if (el != null && (el.LocalName == "alpha" || el.LocalName == "alphaMod" || el.LocalName == "alphaOff"))
                        srgb.AppendChild(el.CloneNode(true));
                }

                schemeClr.ParentNode.ReplaceChild(srgb, schemeClr);
            }

            doc.Save(xmlPath);
        }

        /// <summary>
        /// Applies lumMod/lumOff first, then shade, then tint. For example, FF0000 with lumMod
        /// 75000 gives HLS (0, 0.5, 1), lightness 0.375, then BF0000.
        /// </summary>
        private static System.Drawing.Color ApplyColorTransforms(
            System.Drawing.Color c,
            int lumMod, int lumOff,
            int? shade, int? tint)
        {
            float h, l, s;
            ColorToHls(c, out h, out l, out s);

            // Lightness is scaled, offset, and then clamped to 0..1. lumMod 50000 with lumOff
            // 50000 moves l=0.2 to 0.6.
            l = l * (lumMod / 100000f) + (lumOff / 100000f);
            if (l < 0f) l = 0f;
            if (l > 1f) l = 1f;
            c = HlsToColor(h, l, s);

            if (shade.HasValue)
            {
                // Shade scales each RGB channel. For example, shade 50000 turns channel 200 into
                // 100.
                float k = shade.Value / 100000f;
                c = System.Drawing.Color.FromArgb(c.A,
                    ClampByte((int)(c.R * k)),
                    ClampByte((int)(c.G * k)),
                    ClampByte((int)(c.B * k)));
            }
            if (tint.HasValue)
            {
                // Tint blends toward white. For example, tint 40000 turns channel 0 into
                // 0*0.4+255*0.6 = 153.
                float t = tint.Value / 100000f;
                c = System.Drawing.Color.FromArgb(c.A,
                    ClampByte((int)(c.R * t + 255f * (1f - t))),
                    ClampByte((int)(c.G * t + 255f * (1f - t))),
                    ClampByte((int)(c.B * t + 255f * (1f - t))));
            }
            return c;
        }

        /// <summary>
        /// Keeps computed channels in the 0..255 byte range, for example when lumOff pushes values
        /// out of range.
        /// </summary>
        private static int ClampByte(int v)
        {
            if (v < 0) return 0;
            if (v > 255) return 255;
            return v;
        }

        /// <summary>
        /// Reads the first six hex digits as R, G, B and ignores anything after them, so "FF8000"
        /// gives 255,128,0. Shorter or non-hex input gives Gray.
        /// </summary>
        private static System.Drawing.Color ColorFromHex(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length < 6) return System.Drawing.Color.Gray;
            try
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                return System.Drawing.Color.FromArgb(r, g, b);
            }
            catch { return System.Drawing.Color.Gray; }
        }

        private static string ColorToHex(System.Drawing.Color c)
        {
            // Six uppercase hex digits without alpha, the form srgbClr val takes.
            return c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        private static void ColorToHls(System.Drawing.Color c, out float h, out float l, out float s)
        {
            // Standard RGB-to-HSL with every component in 0..1. Red FF0000 gives l=0.5,
            // s=1/(1+0)=1 and h=0.
            float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            l = (max + min) / 2f;
            // When all channels are equal the colour is a gray, and hue and saturation are set to
            // 0.
            if (Math.Abs(max - min) < 1e-6f)
            {
                s = 0f;
                h = 0f;
                return;
            }
            float d = max - min;
            s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
            if (Math.Abs(max - r) < 1e-6f)
                h = (g - b) / d + (g < b ? 6f : 0f);
            else if (Math.Abs(max - g) < 1e-6f)
                h = (b - r) / d + 2f;
            else
                h = (r - g) / d + 4f;
            // The raw hue runs 0..6 in sixths of the colour wheel; dividing by 6 gives 0..1, which
            // HlsToColor expects.
            h /= 6f;
        }

        private static System.Drawing.Color HlsToColor(float h, float l, float s)
        {
            float r, g, b;
            // Zero saturation gives a gray whose three channels all equal the lightness.
            if (s <= 1e-6f)
            {
                r = g = b = l;
            }
            else
            {
                float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
                float p = 2f * l - q;
                // Red, green and blue sample the hue a third of a turn apart. The results are
                // rounded and clamped to bytes with alpha 255.
                r = HueToRgb(p, q, h + 1f / 3f);
                g = HueToRgb(p, q, h);
                b = HueToRgb(p, q, h - 1f / 3f);
            }
            return System.Drawing.Color.FromArgb(
                ClampByte((int)Math.Round(r * 255f)),
                ClampByte((int)Math.Round(g * 255f)),
                ClampByte((int)Math.Round(b * 255f)));
        }

        private static float HueToRgb(float p, float q, float t)
        {
            // Wraps t into 0..1 once; that is enough because h stays in 0..1 and the offsets are
            // ±1/3.
            if (t < 0f) t += 1f;
            if (t > 1f) t -= 1f;
            if (t < 1f / 6f) return p + (q - p) * 6f * t;
            if (t < 1f / 2f) return q;
            if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
            return p;
        }


        private static void ForceShapeColorsToAbsoluteRgb(object shape)
        {
        }

        /// <summary>
        /// 读取并缓存形状库：优先磁盘快照（带用户命名与标签），需要缩略图时补渲染。
        /// </summary>
        public static IReadOnlyList<SchematicArrowLibraryEntry> ListEntries(
            Microsoft.Office.Interop.PowerPoint.Application app,
            string categoryId = CategoryArrow,
            bool ensureThumbnails = false)
        {
            // A null application returns an empty list without touching any file.
            if (app == null) return Array.Empty<SchematicArrowLibraryEntry>();
            categoryId = string.IsNullOrEmpty(categoryId) ? CategoryArrow : categoryId;
            // Called on every request, even a cache hit, so missing library files are recreated
            // before anything is read.
            EnsureUserLibrary(app);

            lock (Sync)
            {
                // A cached list is returned unless thumbnails are requested and ThumbnailsReady
                // reports them not ready.
                if (_cacheByCategory != null
                    && _cacheByCategory.TryGetValue(categoryId, out List<SchematicArrowLibraryEntry> cached)
                    && (!ensureThumbnails || ThumbnailsReady(cached)))
                    return cached;
            }

            string path = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Array.Empty<SchematicArrowLibraryEntry>();

            // Tries the disk snapshot first, then PowerPoint COM, then falls back to an empty
            // list. The empty list is cached like any other result.
            List<SchematicArrowLibraryEntry> list = TryLoadIndex(categoryId, path);
            if (list == null)
                list = BuildIndexFromCom(app, categoryId, path);
            if (list == null)
                list = new List<SchematicArrowLibraryEntry>();
            AttachExistingThumbnailPaths(categoryId, list);

            if (ensureThumbnails)
            {
                // Thumbnails are requested for every entry's index, and paths are attached again
                // afterwards so newly rendered files are picked up.
                EnsureThumbnails(app, categoryId, list.Select(e => e.ShapeIndex).ToList());
                AttachExistingThumbnailPaths(categoryId, list);
            }

            lock (Sync)
            {
                if (_cacheByCategory == null)
                    _cacheByCategory = new Dictionary<string, List<SchematicArrowLibraryEntry>>(StringComparer.OrdinalIgnoreCase);
                _cacheByCategory[categoryId] = list;
            }
            return list;
        }

        private static string ResolveIndexPath(string categoryId)
        {
            return Path.Combine(ResolveUserLibraryRoot(), categoryId + IndexFileSuffix);
        }

        /// <summary>读取磁盘快照。pptx 大小 + 最后修改时间须与 JSON 一致才有效。</summary>
        private static List<SchematicArrowLibraryEntry> TryLoadIndex(string categoryId, string pptxPath)
        {
            try
            {
                // The snapshot is valid only if it exists next to the PPTX and its recorded length
                // and write time match the file exactly.
                string indexPath = ResolveIndexPath(categoryId);
                if (!File.Exists(indexPath) || !File.Exists(pptxPath)) return null;

                FileInfo fi = new FileInfo(pptxPath);
                string raw = File.ReadAllText(indexPath, Encoding.UTF8);
                JObject root;
                // DateParseHandling.None keeps pptxLastWriteUtc as the exact string that was
                // saved. Without it Json.NET would parse the string into a DateTime, and
                // Value<string> could return a differently formatted text that fails the ordinal
                // comparison.
                using (JsonTextReader reader = new JsonTextReader(new StringReader(raw)) { DateParseHandling = DateParseHandling.None })
                    root = JObject.Load(reader);
                // A missing pptxLength becomes -1, which never equals a real length, so the
                // snapshot is rejected.
                long expectLen = root.Value<long?>("pptxLength") ?? -1;
                string expectTime = root.Value<string>("pptxLastWriteUtc");
                string nowTime = fi.LastWriteTimeUtc.ToString("o");
                if (expectLen != fi.Length || !string.Equals(expectTime, nowTime, StringComparison.Ordinal))
                    return null;

                JArray arr = root["entries"] as JArray;
                if (arr == null) return null;
                List<SchematicArrowLibraryEntry> list = new List<SchematicArrowLibraryEntry>(arr.Count);
                // An element that is not an object fails the cast; the catch then returns null and
                // the caller rebuilds. A missing displayName becomes a default label followed by
                // the index.
                foreach (JObject o in arr)
                {
                    list.Add(new SchematicArrowLibraryEntry
                    {
                        CategoryId = categoryId,
                        ShapeIndex = o.Value<int?>("shapeIndex") ?? 0,
                        ShapeType = o.Value<int?>("shapeType") ?? 0,
                        NativeWidth = o.Value<float?>("nativeWidth") ?? 0f,
                        NativeHeight = o.Value<float?>("nativeHeight") ?? 0f,
                        CustomTitle = o.Value<string>("customTitle"),
                        DisplayName = o.Value<string>("displayName") ?? ("素材 " + (o.Value<int?>("shapeIndex") ?? 0)),
                        TagsCsv = o.Value<string>("tags"),
                        ThreeDAssetId = o.Value<string>("threeDAssetId")
                    });
                }
                // Entries without a valid 1-based shapeIndex (defaulted to 0) are dropped.
                return list.Where(e => e.ShapeIndex >= 1).ToList();
            }
            catch { return null; }
        }

        /// <summary>写入磁盘快照。后续打开首个视图不再打开 pptx。</summary>
        private static void SaveIndex(string categoryId, string pptxPath, IList<SchematicArrowLibraryEntry> list)
        {
            try
            {
                // The length and write time are taken now, so this must run after the last write
                // to the PPTX. Otherwise TryLoadIndex rejects the snapshot on the next load.
                FileInfo fi = new FileInfo(pptxPath);
                JArray arr = new JArray();
                foreach (SchematicArrowLibraryEntry e in list)
                {
                    arr.Add(new JObject
                    {
                        ["shapeIndex"] = e.ShapeIndex,
                        ["shapeType"] = e.ShapeType,
                        ["nativeWidth"] = e.NativeWidth,
                        ["nativeHeight"] = e.NativeHeight,
                        ["customTitle"] = e.CustomTitle,
                        ["displayName"] = e.DisplayName,
                        ["tags"] = e.TagsCsv,
                        ["threeDAssetId"] = e.ThreeDAssetId
                    });
                }
                // The version value is written but not checked by TryLoadIndex; only the length
                // and timestamp decide validity.
                JObject root = new JObject
                {
                    ["version"] = 1,
                    ["pptxLength"] = fi.Length,
                    ["pptxLastWriteUtc"] = fi.LastWriteTimeUtc.ToString("o"),
                    ["entries"] = arr
                };
                // Write failures are ignored, and an older index file stays on disk. It is used
                // only if its stamps still match the PPTX.
                File.WriteAllText(ResolveIndexPath(categoryId), root.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
            }
            catch { /* best-effort */ }
        }
    }
}
