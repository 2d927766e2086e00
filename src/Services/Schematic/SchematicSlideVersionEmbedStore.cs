/*
 * Keeps one slide's version history inside the presentation as custom XML parts, so the history
 * travels with the file, and rebuilds the local version folders from it. Writing loads the index
 * from SchematicSlideVersionStore, deletes any part already held for the slide, builds a single
 * slideVersions element with one version child per entry, and adds it as a new part. Each version
 * child carries metadata attributes plus the slide.pptx and thumbnail bytes as base64. Reading
 * finds the part whose slideId matches, decodes each version's files into the folder returned by
 * CreateVersionFolder, and saves a rebuilt index. Parts are reached through late-bound COM calls,
 * and most failures are turned into false or zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// 将单页版本历史嵌入 PPTX 自定义 XML 部件，文件随演示文稿分享，接收者可从文档内还原。
    /// </summary>
    internal static class SchematicSlideVersionEmbedStore
    {
        /// <summary>
        /// Parts are selected by this namespace, so changing it hides every part that files already
        /// hold.
        /// </summary>
        public const string XmlNamespace = "http://schemas.slidehistory.example/slide-versions/v1";
        private static readonly XNamespace Ns = XmlNamespace;

        /// <summary>若演示文稿内存在本页版本包则写入 <see cref="SchematicSlideVersionStore"/> 缓存。</summary>
        public static bool TryHydrateCacheFromPresentation(Microsoft.Office.Interop.PowerPoint.Presentation presentation, string docGuid, int slideId)
        {
            if (presentation == null || string.IsNullOrWhiteSpace(docGuid))
                return false;
            if (!TryFindPartXml(presentation, slideId, out string xml) || string.IsNullOrWhiteSpace(xml))
                return false;

            // Any parse, base64, gzip or file error below returns false; files already written for
            // earlier versions stay on disk and the index is not saved.
            try
            {
                var doc = XDocument.Parse(xml);
                var root = doc.Root;
                if (root == null)
                    return false;

                var list = new List<SchematicSlideVersionInfo>();
                foreach (var vEl in root.Elements(Ns + "version"))
                {
                    var id = (string)vEl.Attribute("id");
                    // Blank ids and ids that are not a single folder name are skipped, so an id
                    // cannot add path levels or point at a parent folder.
                    if (string.IsNullOrWhiteSpace(id) || !IsSingleFolderName(id))
                        continue;
                    var folder = SchematicSlideVersionStore.CreateVersionFolder(docGuid, slideId, id);
                    var pptx = Path.Combine(folder, "slide.pptx");
                    var thumb = Path.Combine(folder, "thumb.png");
                    // A missing or empty pptx or thumb element writes no file, but its path is
                    // still recorded in the entry.
                    WriteDecodedChild(vEl.Element(Ns + "pptx"), pptx);
                    WriteDecodedChild(vEl.Element(Ns + "thumb"), thumb);

                    // Missing attributes fall back: createdUtc to the current time, the counts to
                    // 0, and the text fields to an empty string.
                    list.Add(new SchematicSlideVersionInfo
                    {
                        Id = id,
                        CreatedUtc = ParseUtc((string)vEl.Attribute("createdUtc")),
                        Note = (string)vEl.Attribute("note") ?? "",
                        ShapeCount = ParseInt((string)vEl.Attribute("shapeCount")),
                        PictureCount = ParseInt((string)vEl.Attribute("pictureCount")),
                        TextCount = ParseInt((string)vEl.Attribute("textCount")),
                        ChangeVsPrevious = (string)vEl.Attribute("changeVsPrevious") ?? "",
                        SummaryJson = (string)vEl.Element(Ns + "summary") ?? "",
                        IsAutoBeforeRestore = ParseBool((string)vEl.Attribute("autoBeforeRestore")),
                        ThumbPath = thumb,
                        SlidePptxPath = pptx,
                        IsEmbeddedInPresentation = true
                    });
                }

                // The list is saved even when it is empty; the method reports true only if at
                // least one version was read.
                SchematicSlideVersionStore.SaveIndex(docGuid, slideId, list);
                return list.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>将本页版本历史写入/覆盖演示文件内的自定义 XML 部件（须在活动演示文稿即此对象时调用以持久化文件）。</summary>
        public static void WriteSlideVersionsToPresentation(Microsoft.Office.Interop.PowerPoint.Presentation presentation, string docGuid, int slideId)
        {
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            var list = SchematicSlideVersionStore.LoadIndex(docGuid, slideId);
            // Existing parts are removed before the count check, so an empty index clears the
            // slide's embedded history.
            DeletePartsForSlide(presentation, slideId);
            if (list.Count == 0)
                return;

            // TryFindPartXml and DeletePartsForSlide match parts by the slideId attribute on this
            // root.
            var doc = new XElement(Ns + "slideVersions",
                new XAttribute("schema", "1"),
                new XAttribute("docGuid", docGuid ?? ""),
                new XAttribute("slideId", slideId.ToString(CultureInfo.InvariantCulture)));

            // Sums the raw file sizes before gzip and base64, so the stored text can be about a
            // third larger than this total.
            long totalBytes = 0;
            // Versions are written newest first.
            foreach (var v in list.OrderByDescending(x => x.CreatedUtc))
            {
                var vEl = new XElement(Ns + "version",
                    new XAttribute("id", v.Id ?? ""),
                    new XAttribute("createdUtc", v.CreatedUtc.ToUniversalTime().ToString("o")),
                    new XAttribute("note", v.Note ?? ""),
                    new XAttribute("shapeCount", v.ShapeCount.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("pictureCount", v.PictureCount.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("textCount", v.TextCount.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("changeVsPrevious", v.ChangeVsPrevious ?? ""),
                    new XAttribute("autoBeforeRestore", v.IsAutoBeforeRestore ? "1" : "0"));

                if (!string.IsNullOrEmpty(v.SummaryJson))
                    vEl.Add(new XElement(Ns + "summary", v.SummaryJson));

                // The pptx bytes are always stored raw, while the thumbnail may be gzipped.
                vEl.Add(BuildBinaryElement("pptx", v.SlidePptxPath, preferGzip: false, ref totalBytes));
                vEl.Add(BuildBinaryElement("thumb", v.ThumbPath, preferGzip: true, ref totalBytes));

                doc.Add(vEl);
            }

            // The limit is 83,886,080 raw bytes; by this point the old part has already been
            // deleted, so throwing leaves the slide with no embedded history.
            if (totalBytes > 80 * 1024 * 1024)
                throw new InvalidOperationException("嵌入版本总体积过大（超过约 80MB）。请删除部分旧版后再试，或减少页内图片体积。");

            // DisableFormatting keeps the base64 text and the summary free of added whitespace.
            var xmlStr = new XDocument(new XDeclaration("1.0", "UTF-8", null), doc).ToString(SaveOptions.DisableFormatting);
            AddPart(presentation, xmlStr);
        }

        /// <summary>
        /// True only when a matching part exists and its XML is not blank.
        /// </summary>
        public static bool HasEmbeddedSlide(Microsoft.Office.Interop.PowerPoint.Presentation presentation, int slideId)
            => TryFindPartXml(presentation, slideId, out var xml) && !string.IsNullOrWhiteSpace(xml);

        /// <summary>
        /// Counts the parts in this namespace for every slide, not one; any COM failure gives 0.
        /// </summary>
        public static int CountEmbeddedParts(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
        {
            try
            {
                dynamic parts = presentation.CustomXMLParts;
                dynamic sel = parts.SelectByNamespace(XmlNamespace);
                int c = (int)sel.Count;
                return c;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 旧版保存后演示内可能尚无部件：若 AppData 内仍有版本文件，用文件重写嵌入，使「分享本文件」也能带上版本历史。
        /// </summary>
        public static bool TryMigrateAppDataIntoPresentationIfEmpty(Microsoft.Office.Interop.PowerPoint.Presentation presentation, string docGuid, int slideId)
        {
            if (presentation == null)
                return false;
            // Migration runs only while the slide has no embedded part.
            if (HasEmbeddedSlide(presentation, slideId))
                return false;

            var list = SchematicSlideVersionStore.LoadIndex(docGuid, slideId);
            if (list.Count == 0)
                return false;

            // Only entries whose slide.pptx still exists are kept; a missing thumbnail is still
            // allowed and is written as an empty element.
            var ok = list.Where(v => File.Exists(v.SlidePptxPath)).ToList();
            if (ok.Count == 0)
                return false;

            // The filtered index is saved first because WriteSlideVersionsToPresentation reloads
            // it from the store.
            SchematicSlideVersionStore.SaveIndex(docGuid, slideId, ok);
            WriteSlideVersionsToPresentation(presentation, docGuid, slideId);
            return true;
        }

        /// <summary>
        /// A missing or empty path yields an empty element with comp "none", which
        /// WriteDecodedChild skips on read, and nothing is added to the total.
        /// </summary>
        private static XElement BuildBinaryElement(string localName, string path, bool preferGzip, ref long totalBytes)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return new XElement(Ns + localName, new XAttribute("comp", "none"), "");

            var raw = File.ReadAllBytes(path);
            totalBytes += raw.Length;
            byte[] payload = raw;
            string comp = "none";
            // Gzip is used only above 512 bytes, so a 400-byte thumbnail is stored with comp
            // "none".
            if (preferGzip && raw.Length > 512)
            {
                payload = Gzip(raw);
                comp = "gzip";
            }

            return new XElement(Ns + localName,
                new XAttribute("comp", comp),
                Convert.ToBase64String(payload));
        }

        /// <summary>
        /// Decodes the base64 text, un-gzips it when comp says gzip, and overwrites the file at the
        /// path, creating its directory first.
        /// </summary>
        private static void WriteDecodedChild(XElement? el, string path)
        {
            if (el == null || string.IsNullOrWhiteSpace(el.Value))
                return;
            var comp = (string)el.Attribute("comp") ?? "none";
            var b64 = el.Value.Trim();
            var raw = Convert.FromBase64String(b64);
            // The comp value is compared ignoring case; any value other than gzip is treated as
            // raw bytes.
            if (string.Equals(comp, "gzip", StringComparison.OrdinalIgnoreCase))
                raw = Gunzip(raw);
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, raw);
        }

        /// <summary>
        /// Returns the first part in the namespace whose slideId equals the given id; COM or lookup
        /// errors end in false with a null result.
        /// </summary>
        private static bool TryFindPartXml(Microsoft.Office.Interop.PowerPoint.Presentation presentation, int slideId, out string? xml)
        {
            xml = null;
            try
            {
                dynamic parts = presentation.CustomXMLParts;
                dynamic sel = parts.SelectByNamespace(XmlNamespace);
                int c = (int)sel.Count;
                var sid = slideId.ToString(CultureInfo.InvariantCulture);
                // COM collections are 1-based.
                for (int i = 1; i <= c; i++)
                {
                    dynamic part = sel[i];
                    string? x = part.XML as string;
                    if (string.IsNullOrEmpty(x))
                        continue;
                    // A fast text check comes first: for slide 12 it looks for slideId="12" or
                    // slideId='12', and the closing quote keeps slideId="120" from matching. When
                    // neither form is found, the root attribute is parsed and compared instead.
                    if (x.IndexOf("slideId=\"" + sid + "\"", StringComparison.Ordinal) < 0
                        && x.IndexOf("slideId='" + sid + "'", StringComparison.Ordinal) < 0)
                    {
                        try
                        {
                            var d = XDocument.Parse(x);
                            if (!string.Equals((string?)d.Root?.Attribute("slideId"), sid, StringComparison.Ordinal))
                                continue;
                        }
                        catch
                        {
                            continue;
                        }
                    }

                    xml = x;
                    return true;
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        private static void DeletePartsForSlide(Microsoft.Office.Interop.PowerPoint.Presentation presentation, int slideId)
        {
            try
            {
                dynamic parts = presentation.CustomXMLParts;
                dynamic sel = parts.SelectByNamespace(XmlNamespace);
                int c = (int)sel.Count;
                var sid = slideId.ToString(CultureInfo.InvariantCulture);
                // Counts down from the last index so that deleting a part does not shift the
                // indices still to be visited.
                for (int i = c; i >= 1; i--)
                {
                    dynamic part = sel[i];
                    string? x = part.XML as string;
                    if (string.IsNullOrEmpty(x))
                        continue;
                    bool match = x.IndexOf("slideId=\"" + sid + "\"", StringComparison.Ordinal) >= 0
                                 || x.IndexOf("slideId='" + sid + "'", StringComparison.Ordinal) >= 0;
                    if (!match)
                    {
                        try
                        {
                            var d = XDocument.Parse(x);
                            match = string.Equals((string?)d.Root?.Attribute("slideId"), sid, StringComparison.Ordinal);
                        }
                        catch
                        {
                            match = false;
                        }
                    }

                    if (!match)
                        continue;

                    // Every matching part is deleted, not only the first one.
                    part.Delete();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Not wrapped in a try, so a COM failure here reaches the caller of
        /// WriteSlideVersionsToPresentation.
        /// </summary>
        private static void AddPart(Microsoft.Office.Interop.PowerPoint.Presentation presentation, string xml)
        {
            dynamic parts = presentation.CustomXMLParts;
            parts.Add(xml);
        }

        private static byte[] Gzip(byte[] raw)
        {
            using var mem = new MemoryStream();
            // leaveOpen keeps mem usable after the gzip stream is disposed, and that disposal
            // writes the gzip trailer before ToArray runs.
            using (var gz = new System.IO.Compression.GZipStream(mem, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                gz.Write(raw, 0, raw.Length);
            return mem.ToArray();
        }

        private static byte[] Gunzip(byte[] gz)
        {
            using var gzStream = new MemoryStream(gz);
            using var un = new System.IO.Compression.GZipStream(gzStream, System.IO.Compression.CompressionMode.Decompress);
            using var mem = new MemoryStream();
            un.CopyTo(mem);
            return mem.ToArray();
        }

        private static DateTime ParseUtc(string? s)
        {
            // Text that cannot be parsed gives the current UTC time, so a version with a damaged
            // timestamp sorts as newest the next time it is written.
            if (DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d))
                return d.ToUniversalTime();
            return DateTime.UtcNow;
        }

        private static int ParseInt(string? s)
            => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        private static bool ParseBool(string? s)
            => s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);

        private static bool IsSingleFolderName(string name)
        {
            // The dot names are checked after trimming, while the character checks below run on
            // the untrimmed name.
            var trimmed = name.Trim();
            if (trimmed == "." || trimmed == "..")
                return false;
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                   && name.IndexOf(Path.DirectorySeparatorChar) < 0
                   && name.IndexOf(Path.AltDirectorySeparatorChar) < 0;
        }
    }
}
