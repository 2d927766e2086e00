/*
 * Recolors a PowerPoint shape by shifting the hue of the sRGB colors in its DrawingML. The shape
 * is pasted onto a blank slide in a hidden presentation and saved as .pptx. The srgbClr values in
 * the zipped slide XML are rewritten, and the file is reopened so its first shape can be pasted
 * back in place of the original. A reference-counted session keeps one hidden presentation and
 * clip path alive between BeginSession and EndSession. Without a session, each call builds and
 * removes its own temporary presentation and folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 色相偏移：會話 pres 快取 + 匯出（Copy/Paste）。
    /// </summary>
    public static class SchematicAssetHueOoxmlService
    {
        /// <summary>
        /// Integer forms of MsoTriState, PpSlideLayout and PpSaveAsFileType values passed to the
        /// late-bound dynamic calls below.
        /// </summary>
        private const int MsoFalse = 0;
        private const int MsoTrue = -1;
        private const int PpLayoutBlank = 12;
        private const int PpSaveAsOpenXmlPresentation = 24;

        /// <summary>
        /// DrawingML main namespace, bound to the prefix "a" so the XPath can find srgbClr
        /// elements.
        /// </summary>
        private const string ANs = "http://schemas.openxmlformats.org/drawingml/2006/main";

        /// <summary>
        /// Guards every read and write of the session fields below, including the export that
        /// overwrites the shared clip file.
        /// </summary>
        private static readonly object SessionSync = new object();
        private static dynamic _sessionPres;
        private static string _sessionClipPath;
        private static string _sessionRoot;
        /// <summary>
        /// Number of BeginSession calls not yet matched by EndSession; the hidden presentation
        /// lives while this is above zero.
        /// </summary>
        private static int _sessionUsers;

        /// <summary>
        /// Every non-null call increments the user count, but only the call that finds no
        /// presentation creates the temp folder and the hidden presentation with one blank slide.
        /// </summary>
        public static void BeginSession(Application app)
        {
            if (app == null)
                return;

            lock (SessionSync)
            {
                _sessionUsers++;
                if (_sessionPres != null)
                    return;

                try
                {
                    _sessionRoot = Path.Combine(
                        Path.GetTempPath(),
                        "EVNERIA_HueSession_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(_sessionRoot);
                    _sessionClipPath = Path.Combine(_sessionRoot, "clip.pptx");

                    _sessionPres = ((dynamic)app).Presentations.Add(MsoFalse);
                    // PowerPoint collections are 1-based, so deleting index 1 repeatedly empties
                    // the deck before the single blank paste target is added.
                    while (_sessionPres.Slides.Count > 0)
                        _sessionPres.Slides[1].Delete();
                    _sessionPres.Slides.Add(1, PpLayoutBlank);
                }
                catch
                {
                    // A failed setup tears everything down and also resets the user count to 0, so
                    // later calls run without a session.
                    EndSessionCore(force: true);
                }
            }
        }

        /// <summary>
        /// Decrements the count without going below zero; teardown runs whenever the count ends at
        /// zero, including extra calls with no matching BeginSession.
        /// </summary>
        public static void EndSession()
        {
            lock (SessionSync)
            {
                if (_sessionUsers > 0)
                    _sessionUsers--;
                if (_sessionUsers <= 0)
                    EndSessionCore(force: true);
            }
        }

        /// <summary>將原圖轉為色相偏移後的新檔；成功則由新圖取代原圖，關閉來源文稿。</summary>
        public static bool TryReplaceWithHueShiftedCopy(
            Application app,
            Shape shape,
            int targetOleRgb)
        {
            if (app == null || shape == null)
                return false;

            float hueDelta;
            // The hue delta in degrees comes from the shape's current color and the target OLE
            // color; if it cannot be computed, nothing is exported.
            if (!SchematicAssetHueRecolorService.TryComputeHueDeltaFromShape(shape, targetOleRgb, out hueDelta))
                return false;

            // Geometry is captured first because the original shape is deleted before the
            // replacement is positioned.
            float left = shape.Left;
            float top = shape.Top;
            float width = shape.Width;
            float height = shape.Height;
            float rot = 0f;
            // Rotation is read inside a try; if reading fails, the replacement keeps 0.
            try { rot = shape.Rotation; } catch { }

            dynamic parent = shape.Parent;
            dynamic doc = null;
            string preparedPath = null;
            bool tempDir = false;
            string tempRoot = null;

            try
            {
                // Under the lock, the session slide and clip file cannot be cleared or overwritten
                // by another caller mid-export. preparedPath stays null when no session is open.
                lock (SessionSync)
                {
                    if (_sessionPres != null && !string.IsNullOrEmpty(_sessionClipPath))
                    {
                        preparedPath = _sessionClipPath;
                        if (!TryExportShapeIntoSession(shape))
                            return false;
                    }
                }

                // Without a session, a fresh temp folder and a one-off clip presentation are used
                // and deleted in finally.
                if (preparedPath == null)
                {
                    tempDir = true;
                    tempRoot = Path.Combine(Path.GetTempPath(), "EVNERIA_Hue_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempRoot);
                    preparedPath = Path.Combine(tempRoot, "clip.pptx");
                    if (!TryExportShapeClip(app, shape, preparedPath))
                        return false;
                }

                // Returns false when the delta is under 0.5 degrees or no color changed, so the
                // original shape is left untouched.
                if (!TryShiftSrgbHueInPptx(preparedPath, hueDelta))
                    return false;

                doc = ((dynamic)app).Presentations.Open(preparedPath, MsoFalse, MsoFalse, MsoFalse);
                // The clip slide held only the pasted copy, so shape 1 on slide 1 is the recolored
                // shape.
                dynamic src = doc.Slides[1].Shapes[1];
                src.Copy();
                // Pumps pending Windows messages so the copy completes before Paste reads the
                // clipboard.
                System.Windows.Forms.Application.DoEvents();

                dynamic paste = parent.Shapes;
                dynamic pastedRange = paste.Paste();
                if (pastedRange == null || (int)pastedRange.Count < 1)
                    return false;

                // The original is deleted only after a successful paste. If deleting it fails, the
                // pasted shape is removed so the slide does not keep both.
                Shape newShape = (Shape)pastedRange[1];
                try
                {
                    shape.Delete();
                }
                catch
                {
                    try { newShape.Delete(); } catch { }
                    return false;
                }
                // Restores the captured box and rotation on the replacement.
                newShape.Left = left;
                newShape.Top = top;
                newShape.Width = width;
                newShape.Height = height;
                try { newShape.Rotation = rot; } catch { }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Closes the reopened clip. The session clip file is kept for reuse until
                // EndSession; only the per-call folder is removed here.
                SchematicArrowLibrary.TryCloseWithoutSavePublic(doc);
                if (tempDir)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(tempRoot) && Directory.Exists(tempRoot))
                            Directory.Delete(tempRoot, true);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Extracts the .pptx to a temp folder, rewrites each ppt/slides/slide*.xml, repacks and
        /// copies over the source. The source is overwritten only at that last step. Returns false
        /// for a missing file, a delta under 0.5 degrees, no slides folder, no changed color or any
        /// exception.
        /// </summary>
        public static bool TryShiftSrgbHueInPptx(string pptxPath, float hueDeltaDeg)
        {
            if (string.IsNullOrEmpty(pptxPath) || !File.Exists(pptxPath) || Math.Abs(hueDeltaDeg) < 0.5f)
                return false;

            string tempDir = Path.Combine(
                Path.GetTempPath(),
                "EVNERIA_HueXml_" + Guid.NewGuid().ToString("N"));
            // The repack target sits beside the source, outside tempDir, so the archive being
            // written is not inside the folder being zipped.
            string repackPath = pptxPath + ".hue.tmp";

            try
            {
                Directory.CreateDirectory(tempDir);
                ZipFile.ExtractToDirectory(pptxPath, tempDir);

                string slidesDir = Path.Combine(tempDir, "ppt", "slides");
                if (!Directory.Exists(slidesDir))
                    return false;

                bool any = false;
                foreach (string xmlPath in Directory.GetFiles(slidesDir, "slide*.xml"))
                    any |= ShiftSrgbInXmlFile(xmlPath, hueDeltaDeg);

                if (!any)
                    return false;

                // ZipFile.CreateFromDirectory throws if the destination already exists.
                if (File.Exists(repackPath))
                    File.Delete(repackPath);

                ZipFile.CreateFromDirectory(tempDir, repackPath);
                File.Copy(repackPath, pptxPath, overwrite: true);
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
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, true);
                }
                catch { }
                try
                {
                    if (File.Exists(repackPath))
                        File.Delete(repackPath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Caller must hold SessionSync. Clears the session slide, pastes the shape and saves a
        /// copy to the clip path. The session presentation stays open for the next export.
        /// </summary>
        private static bool TryExportShapeIntoSession(Shape src)
        {
            try
            {
                dynamic doc = _sessionPres;
                dynamic slideShapes = doc.Slides[1].Shapes;
                while (slideShapes.Count > 0)
                    slideShapes[1].Delete();

                src.Copy();
                System.Windows.Forms.Application.DoEvents();

                dynamic pastedRange = slideShapes.Paste();
                if (pastedRange == null || (int)pastedRange.Count < 1)
                    return false;

                // A copy of the presentation is saved as .pptx (OOXML). The hue edit works on the zipped
                // slide XML inside that file.
                doc.SaveCopyAs(_sessionClipPath, PpSaveAsOpenXmlPresentation);
                return File.Exists(_sessionClipPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>將 slide XML 中的 srgbClr 依色相偏移後寫回 XML。</summary>
        private static bool ShiftSrgbInXmlFile(string xmlPath, float hueDeltaDeg)
        {
            // PreserveWhitespace keeps the original text layout when the XML is saved back.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(xmlPath);

            var nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("a", ANs);

            // The descendant XPath matches srgbClr at any depth, so fills, lines, text and
            // gradient stops alike are shifted.
            XmlNodeList nodes = doc.SelectNodes("//a:srgbClr", nsMgr);
            if (nodes == null || nodes.Count == 0)
                return false;

            bool changed = false;
            foreach (XmlNode node in nodes)
            {
                var el = node as XmlElement;
                if (el == null)
                    continue;

                string val = el.GetAttribute("val");
                if (string.IsNullOrEmpty(val) || val.Length < 6)
                    continue;

                int b, g, r;
                if (!TryParseHex(val, out r, out g, out b))
                    continue;

                // Packs into OLE order with red in the low byte: r=255, g=128, b=0 gives 0x0080FF.
                // The masks below unpack the shifted value the same way.
                int oleRgb = r | (g << 8) | (b << 16);
                int shifted;
                if (!SchematicAssetHueRecolorService.TryShiftOleRgbPublic(oleRgb, hueDeltaDeg, out shifted))
                    continue;

                int newR = shifted & 0xFF;
                int newG = (shifted >> 8) & 0xFF;
                int newB = (shifted >> 16) & 0xFF;
                // Written back as six uppercase hex digits, e.g. 0x0080FF becomes "FF8000".
                el.SetAttribute("val", newR.ToString("X2") + newG.ToString("X2") + newB.ToString("X2"));
                changed = true;
            }

            // The file is saved only when at least one color changed.
            if (changed)
                doc.Save(xmlPath);
            return changed;
        }

        /// <summary>
        /// Trims the value; anything longer than six characters keeps only the last six, so
        /// "12FF8000" parses as FF, 80, 00. Parsing uses the invariant culture and stops at the
        /// first pair that fails.
        /// </summary>
        private static bool TryParseHex(string hex, out int r, out int g, out int b)
        {
            r = g = b = 0;
            hex = hex.Trim();
            if (hex.Length > 6)
                hex = hex.Substring(hex.Length - 6);

            return int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
                && int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
                && int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
        }

        /// <summary>
        /// Builds a hidden presentation with one blank slide, pastes the shape and saves it as
        /// .pptx at clipPath. The presentation is closed without saving in finally, whether or not
        /// export succeeded.
        /// </summary>
        private static bool TryExportShapeClip(Application app, Shape src, string clipPath)
        {
            dynamic srcDoc = null;
            try
            {
                srcDoc = ((dynamic)app).Presentations.Add(MsoFalse);
                while (srcDoc.Slides.Count > 0)
                    srcDoc.Slides[1].Delete();
                srcDoc.Slides.Add(1, PpLayoutBlank);

                src.Copy();
                System.Windows.Forms.Application.DoEvents();

                dynamic dest = srcDoc.Slides[1].Shapes;
                dynamic pastedRange = dest.Paste();
                if (pastedRange == null || (int)pastedRange.Count < 1)
                    return false;

                srcDoc.SaveAs(clipPath, PpSaveAsOpenXmlPresentation);
                return File.Exists(clipPath);
            }
            catch
            {
                return false;
            }
            finally
            {
                SchematicArrowLibrary.TryCloseWithoutSavePublic(srcDoc);
            }
        }

        /// <summary>
        /// When force is true, the session is torn down regardless of users: the presentation is
        /// closed, the fields and count are reset, and the temp folder is deleted with errors
        /// ignored.
        /// </summary>
        private static void EndSessionCore(bool force)
        {
            if (!force && _sessionUsers > 0)
                return;

            SchematicArrowLibrary.TryCloseWithoutSavePublic(_sessionPres);
            _sessionPres = null;
            _sessionClipPath = null;
            _sessionUsers = 0;

            try
            {
                if (!string.IsNullOrEmpty(_sessionRoot) && Directory.Exists(_sessionRoot))
                    Directory.Delete(_sessionRoot, true);
            }
            catch { }

            _sessionRoot = null;
        }
    }
}
