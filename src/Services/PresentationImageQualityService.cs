/*
 * Writes PowerPoint's picture-compression, default image resolution and discard-edit-data settings
 * straight into a saved .pptx package, and reads them back. PowerPoint must release the file
 * before it can be edited, so TryApplyToPresentation saves and closes the open presentation,
 * PatchPresentationPackage rewrites ppt/presentation.xml and ppt/presProps.xml inside the zip, and
 * then the file is reopened. After a successful reopen, a presentation tag records the applied
 * options as a compact string. EnsureAppliedBeforeImport compares that tag with the requested
 * options, so the close-and-reopen cycle runs only when they differ.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// PPTX 图像质量设置。
    /// 在 Import 打开演示文稿时，若不符合推荐配置，则保存 → 关闭 → 写入 ppt/presProps.xml 与
    /// ppt/presentation.xml(autoCompressPictures) → 再次打开。
    /// </summary>
    internal static class PresentationImageQualityService
    {
        /// <summary>
        /// Name of the presentation tag that holds the BuildQualityTag string of the last options
        /// applied to it.
        /// </summary>
        private const string QualityTagKey = "EVNERIA_IMGQUALITY";
        private const string PresNamespace = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private const string P14Namespace = "http://schemas.microsoft.com/office/powerpoint/2010/main";
        /// <summary>
        /// Value of the uri attribute that identifies the p:ext element wrapping
        /// p14:discardImageEditData in presProps.xml.
        /// </summary>
        private const string ExtDiscardEditData = "{E76CE94A-603C-4142-B9EB-6D1370010A27}";
        /// <summary>
        /// Value of the uri attribute that identifies the p:ext element wrapping
        /// p14:defaultImageDpi in presProps.xml.
        /// </summary>
        private const string ExtDefaultImageDpi = "{D31A062A-798A-4329-ABDD-BBA856620510}";

        /// <summary>
        /// Import 中导入前调用。失败时仅提示，始终返回 true。
        /// </summary>
        internal static bool EnsureAppliedBeforeImport(Microsoft.Office.Interop.PowerPoint.Application app, PictureImportOptions importOptions)
        {
            if (app == null || importOptions == null || !importOptions.ApplyImageQualityOnImport)
                return true;

            Presentation pres = null;
            // ActivePresentation can throw when no presentation is open, so that case is treated
            // as null and the import goes ahead.
            try { pres = app.ActivePresentation; }
            catch { }

            if (pres == null)
                return true;

            // The tag check avoids closing and reopening the file when the same option combination
            // has already been written.
            if (IsQualityApplied(pres, importOptions))
                return true;

            if (!TryApplyToPresentation(app, pres, importOptions, out string error))
            {
                // Failures only show a warning when there is a message, so a null presentation or
                // null options pass through silently.
                if (!string.IsNullOrWhiteSpace(error))
                    MessageBox.Show(
                        error,
                        UiLanguageStore.UiText("FireLorvara 图像质量", "FireLorvara image quality"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                return true;
            }

            return true;
        }

        /// <summary>保存 → 关闭 → 改包 → 重新打开。</summary>
        internal static bool TryApplyToPresentation(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Presentation presentation,
            PictureImportOptions importOptions,
            out string errorMessage)
        {
            errorMessage = null;
            if (presentation == null || importOptions == null)
                return false;

            var fullPath = TryGetFullName(presentation);
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                errorMessage = UiLanguageStore.UiText(
                    "当前演示文稿尚未保存，无法写入「图像大小和质量」设置。请先保存后再导入。",
                    "Save the presentation before applying image size and quality settings.");
                return false;
            }

            // Only the zip-based .pptx package contains the XML parts that are patched below.
            if (!fullPath.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = UiLanguageStore.UiText(
                    "仅 .pptx 格式支持在导入选项中设置图像质量，请先另存为 .pptx。",
                    "Image quality settings in import options require a .pptx file.");
                return false;
            }

            // The current slide is recorded before the close so the view can return to it after
            // the reopen; 1 is used when the active view has no slide.
            var slideIndex = 1;
            try
            {
                if (app?.ActiveWindow?.View?.Slide is Slide slide)
                    slideIndex = slide.SlideIndex;
            }
            catch { }

            var screenUpdating = true;
            try
            {
                // ScreenUpdating is accessed late-bound, and the original value is kept so the
                // finally block can restore it even if a step fails.
                screenUpdating = (bool)((dynamic)app).ScreenUpdating;
                ((dynamic)app).ScreenUpdating = false;
            }
            catch { }

            try
            {
                // Saving first means the edits made in PowerPoint are in the file before it is
                // rewritten on disk.
                try { presentation.Save(); }
                catch (Exception ex)
                {
                    errorMessage = UiLanguageStore.UiText(
                        "保存演示文稿失败，无法应用图像质量设置：",
                        "Failed to save before applying image quality: ") + ex.Message;
                    return false;
                }

                // Closing releases PowerPoint's hold on the file so ZipFile can open it for
                // update.
                try { presentation.Close(); }
                catch (Exception ex)
                {
                    errorMessage = UiLanguageStore.UiText(
                        "关闭演示文稿失败，无法应用图像质量设置：",
                        "Failed to close presentation for image quality patch: ") + ex.Message;
                    return false;
                }

                try
                {
                    PatchPresentationPackage(fullPath, importOptions);
                }
                catch (Exception ex)
                {
                    // Even if patching fails, the already-closed presentation is reopened on a
                    // best-effort basis so the user does not lose it from the window.
                    try { app.Presentations.Open(fullPath); } catch { }
                    errorMessage = UiLanguageStore.UiText(
                        "写入图像质量设置失败：",
                        "Failed to patch image quality settings: ") + ex.Message;
                    return false;
                }

                dynamic reopened;
                try
                {
                    reopened = app.Presentations.Open(fullPath);
                }
                catch (Exception ex)
                {
                    errorMessage = UiLanguageStore.UiText(
                        "已写入设置但重新打开演示文稿失败：",
                        "Settings were written but reopen failed: ") + ex.Message;
                    return false;
                }

                try
                {
                    // The index is checked against the reopened slide count, and Windows[1] is the
                    // first window of the 1-based COM collection.
                    if (slideIndex > 0 && slideIndex <= reopened.Slides.Count)
                        reopened.Windows[1].View.GotoSlide(slideIndex);
                }
                catch { }

                // The tag is set on the new instance because the old Presentation object was
                // closed; later calls with the same options then stop at IsQualityApplied.
                MarkQualityApplied((Presentation)reopened, importOptions);
                return true;
            }
            finally
            {
                try { ((dynamic)app).ScreenUpdating = screenUpdating; }
                catch { }
            }
        }

        /// <summary>
        /// Rebuilds import options from the package alone, without PowerPoint. Missing parts keep
        /// the defaults set below, and any exception, including malformed XML, makes it return
        /// false.
        /// </summary>
        internal static bool TryReadFromFile(string pptxPath, out PictureImportOptions snapshot)
        {
            snapshot = null;
            if (string.IsNullOrWhiteSpace(pptxPath) || !File.Exists(pptxPath))
                return false;

            try
            {
                using (var archive = ZipFile.OpenRead(pptxPath))
                {
                    var autoCompress = true;
                    var dpi = 330;
                    var discardEdit = false;

                    var presEntry = archive.GetEntry("ppt/presentation.xml");
                    if (presEntry != null)
                    {
                        using (var s = presEntry.Open())
                            autoCompress = ReadAutoCompressPictures(s);
                    }

                    var props = archive.GetEntry("ppt/presProps.xml");
                    if (props != null)
                    {
                        using (var s = props.Open())
                            ReadPresPropsExtensions(s, out dpi, out discardEdit);
                    }

                    snapshot = new PictureImportOptions
                    {
                        DoNotCompressImagesInFile = autoCompress,
                        DefaultImageResolution = MapDpiToResolution(dpi),
                        DiscardImageEditData = discardEdit
                    };
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static void PatchPresentationPackage(string pptxPath, PictureImportOptions importOptions)
        {
            // Both parts are rewritten inside one update-mode archive, and the archive is saved to
            // disk when it is disposed at the end of the using block.
            using (var archive = ZipFile.Open(pptxPath, ZipArchiveMode.Update))
            {
                // The option is the negation of the attribute: DoNotCompressImagesInFile true
                // writes autoCompressPictures="0".
                PatchPresentationXml(archive, !importOptions.DoNotCompressImagesInFile);
                PatchPresPropsXml(
                    archive,
                    (int)importOptions.DefaultImageResolution,
                    importOptions.DiscardImageEditData);
            }
        }

        private static void PatchPresentationXml(ZipArchive archive, bool autoCompressPictures)
        {
            var entry = archive.GetEntry("ppt/presentation.xml");
            if (entry == null)
                throw new InvalidOperationException("presentation.xml missing.");

            string xml;
            using (var stream = entry.Open())
            using (var reader = new StreamReader(stream))
                xml = reader.ReadToEnd();

            // PreserveWhitespace keeps the original formatting of the rest of the part when it is
            // saved again.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("p", PresNamespace);

            var root = doc.DocumentElement;
            if (root == null || root.LocalName != "presentation")
                throw new InvalidOperationException("Invalid presentation.xml root.");

            // SetAttribute either adds the attribute or overwrites an existing value on the root
            // element.
            root.SetAttribute("autoCompressPictures", autoCompressPictures ? "1" : "0");

            // The entry is deleted and then created again, so the new content fully replaces the
            // old bytes and no old data is left over when the new XML is shorter.
            entry.Delete();
            using (var stream = archive.CreateEntry("ppt/presentation.xml", CompressionLevel.Optimal).Open())
            using (var writer = new StreamWriter(stream))
                doc.Save(writer);
        }

        private static void PatchPresPropsXml(ZipArchive archive, int dpi, bool discardEditData)
        {
            var entry = archive.GetEntry("ppt/presProps.xml");
            if (entry == null)
                throw new InvalidOperationException("presProps.xml missing.");

            string xml;
            using (var stream = entry.Open())
            using (var reader = new StreamReader(stream))
                xml = reader.ReadToEnd();

            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("p", PresNamespace);
            ns.AddNamespace("p14", P14Namespace);

            var root = doc.DocumentElement;
            if (root == null || root.LocalName != "presentationPr")
                throw new InvalidOperationException("Invalid presProps.xml root.");

            // Only an extLst that is a direct child of the root counts; if there is none, a new
            // one is appended as the root's last child.
            var extLst = root.SelectSingleNode("p:extLst", ns) as XmlElement;
            if (extLst == null)
            {
                extLst = doc.CreateElement("p", "extLst", PresNamespace);
                root.AppendChild(extLst);
            }

            UpsertExtension(doc, extLst, ExtDiscardEditData, "discardImageEditData", discardEditData ? "1" : "0");
            UpsertExtension(doc, extLst, ExtDefaultImageDpi, "defaultImageDpi", dpi.ToString(CultureInfo.InvariantCulture));

            entry.Delete();
            using (var stream = archive.CreateEntry("ppt/presProps.xml", CompressionLevel.Optimal).Open())
            using (var writer = new StreamWriter(stream))
                doc.Save(writer);
        }

        /// <summary>
        /// Finds the p:ext whose uri matches, ignoring case, anywhere under extLst, or appends a
        /// new one. Its children are then replaced by one p14 element whose val attribute holds the
        /// given value, so repeated calls never produce duplicate entries.
        /// </summary>
        private static void UpsertExtension(XmlDocument doc, XmlElement extLst, string uri, string p14LocalName, string val)
        {
            XmlElement ext = null;
            foreach (XmlElement child in extLst.GetElementsByTagName("ext", PresNamespace))
            {
                if (string.Equals(child.GetAttribute("uri"), uri, StringComparison.OrdinalIgnoreCase))
                {
                    ext = child;
                    // The loop stops before the node is changed, so the live node list is not
                    // modified while it is being enumerated.
                    break;
                }
            }

            if (ext == null)
            {
                ext = doc.CreateElement("p", "ext", PresNamespace);
                ext.SetAttribute("uri", uri);
                extLst.AppendChild(ext);
            }
            else
            {
                while (ext.FirstChild != null)
                    ext.RemoveChild(ext.FirstChild);
            }

            var child14 = doc.CreateElement("p14", p14LocalName, P14Namespace);
            child14.SetAttribute("val", val);
            ext.AppendChild(child14);
        }

        /// <summary>
        /// Returns true when the root's attribute is "0" or "false", meaning pictures are not
        /// compressed. If the attribute is missing it returns false, while a document with no root
        /// returns true.
        /// </summary>
        private static bool ReadAutoCompressPictures(Stream stream)
        {
            var doc = new XmlDocument();
            doc.Load(stream);
            var root = doc.DocumentElement;
            if (root == null)
                return true;
            var attr = root.GetAttribute("autoCompressPictures");
            if (string.IsNullOrEmpty(attr))
                return false;
            return attr == "0" || string.Equals(attr, "false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// XPath searches with // find the p14 elements anywhere in the document, not only inside
        /// extLst.
        /// </summary>
        private static void ReadPresPropsExtensions(Stream stream, out int dpi, out bool discardEditData)
        {
            dpi = 330;
            discardEditData = false;
            var doc = new XmlDocument();
            doc.Load(stream);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("p", PresNamespace);
            ns.AddNamespace("p14", P14Namespace);

            if (doc.SelectSingleNode("//p14:discardImageEditData", ns) is XmlElement discard)
                discardEditData = discard.GetAttribute("val") == "1";

            // The value must parse as a positive integer in the invariant culture; otherwise the
            // default of 330 stays.
            if (doc.SelectSingleNode("//p14:defaultImageDpi", ns) is XmlElement defaultDpi
                && int.TryParse(defaultDpi.GetAttribute("val"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                && parsed > 0)
            {
                dpi = parsed;
            }
        }

        /// <summary>
        /// Thresholds round down to the nearest supported level: for example, 250 becomes Ppi220,
        /// 130 becomes Ppi150 and 100 becomes Ppi96.
        /// </summary>
        private static PictureImportDefaultResolution MapDpiToResolution(int dpi)
        {
            if (dpi >= 300) return PictureImportDefaultResolution.HighFidelity;
            if (dpi >= 200) return PictureImportDefaultResolution.Ppi220;
            if (dpi >= 120) return PictureImportDefaultResolution.Ppi150;
            return PictureImportDefaultResolution.Ppi96;
        }

        private static string TryGetFullName(Presentation presentation)
        {
            if (presentation == null) return null;
            try
            {
                var path = presentation.FullName;
                // A whitespace-only name and a COM exception both return null, which the caller
                // treats as an unsaved presentation.
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            catch { return null; }
        }

        /// <summary>
        /// The result has the form "compress flag|resolution integer|discard flag". For example,
        /// DoNotCompressImagesInFile true and DiscardImageEditData false give
        /// "1|&lt;resolution&gt;|0".
        /// </summary>
        private static string BuildQualityTag(PictureImportOptions importOptions)
        {
            return (importOptions.DoNotCompressImagesInFile ? "1" : "0") + "|" +
                   ((int)importOptions.DefaultImageResolution).ToString(CultureInfo.InvariantCulture) + "|" +
                   (importOptions.DiscardImageEditData ? "1" : "0");
        }

        private static bool IsQualityApplied(Presentation presentation, PictureImportOptions importOptions)
        {
            if (presentation == null || importOptions == null)
                return false;
            try
            {
                var stored = presentation.Tags[QualityTagKey];
                // An ordinal comparison means any change to any of the three options makes the tag
                // stale and forces the options to be applied again.
                return string.Equals(stored, BuildQualityTag(importOptions), StringComparison.Ordinal);
            }
            catch { return false; }
        }

        private static void MarkQualityApplied(Presentation presentation, PictureImportOptions importOptions)
        {
            if (presentation == null || importOptions == null)
                return;
            // The old tag is deleted before Add so the stored value is replaced, and tag errors
            // are ignored because the file has already been patched.
            try { presentation.Tags.Delete(QualityTagKey); } catch { }
            try { presentation.Tags.Add(QualityTagKey, BuildQualityTag(importOptions)); } catch { }
        }
    }
}
