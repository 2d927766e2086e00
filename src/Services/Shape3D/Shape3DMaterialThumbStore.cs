/*
 * Caches material thumbnails as PNG files in the thumbs directory, each named from a sanitized
 * entry id, and loads them back as square bitmaps drawn over a checkerboard. A capture exports a
 * PowerPoint shape: either a temporary bevelled oval built off the slide from a material entry, or
 * a shape the caller passes in. The export first groups the shape with an invisible padding
 * rectangle, enlarges the group, writes a raw PNG, then restores the size, ungroups and deletes
 * the pad; if that path fails, the shape is exported directly. The raw PNG is trimmed of
 * transparent or near-white borders, centered on a 720-pixel square card, and the raw file is
 * removed. A file counts as a real thumbnail only when it is larger than 400 bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using Drawing = System.Drawing;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Models;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>내 재질: PNG 캐시만. 0.22.0 — Padding+Group 임시 도형으로 정사각 썸네일 export (PPT 미리보기)</summary>
    internal static class Shape3DMaterialThumbStore
    {
        /// <summary>
        /// Pixel length of the long side of the raw export, and the side length of the saved square
        /// card.
        /// </summary>
        private const int ThumbLongSide = 720; // 0.23.2: 카드 전체 해상도 상향 (업로드 썸은 보통 정사각이라 짧은 변도 720)
        /// <summary>
        /// Office tri-state values that are passed as plain ints through dynamic COM property sets.
        /// </summary>
        private const int MsoFalse = 0;
        private const int MsoTrue = -1;

        // ---------- public API ----------
        internal static string GetDirectory()
        {
            return MaterialLibrarySettingsStore.GetThumbsDirectory();
        }

        internal static string GetPath(string entryId)
        {
            // A blank id gives null, which HasRealThumb, TryLoad and the export pipeline treat as
            // no thumbnail.
            if (string.IsNullOrWhiteSpace(entryId)) return null;
            // Every character other than a letter, digit, '-' or '_' becomes '_', so path
            // separators and dots in an id cannot reach the file name.
            string safe = Sanitize(entryId);
            return Path.Combine(GetDirectory(), safe + ".png");
        }

        internal static bool HasRealThumb(string entryId)
        {
            string path = GetPath(entryId);
            // Files of 400 bytes or less are treated as absent, and any IO exception also yields
            // false.
            try { return !string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).Length > 400; }
            catch { return false; }
        }
        internal static Bitmap TryLoad(string entryId, int size)
        {
            string path = GetPath(entryId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // The whole file is read into memory, so the file handle is closed before decoding
                // and the file can later be overwritten or deleted.
                byte[] bytes = File.ReadAllBytes(path);
                using (var ms = new MemoryStream(bytes))
                using (var img = Drawing.Image.FromStream(ms))
                {
                    // Requested sizes below 32 are raised to 32.
                    size = Math.Max(32, size);
                    var bmp = new Bitmap(size, size, Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        DrawChecker(g, size);
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // The inset is 8% on each side. With size 100 the inset is 8 and avail is
                        // 84, so a 720x720 image is scaled to 84x84 and drawn at (8,8).
                        float inset = size * 0.08f;
                        float avail = size - inset * 2;
                        float scale = Math.Min(avail / img.Width, avail / img.Height);
                        float w = img.Width * scale, h = img.Height * scale;
                        g.DrawImage(img, (size - w) / 2f, (size - h) / 2f, w, h);
                    }
                    return bmp;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// 현재 슬라이드 밖에 임시 원형 도형(베벨 구)을 만들고 entry 재질·필을 적용해 카드 PNG로 저장한 뒤 도형을 삭제.
        /// </summary>
        internal static bool TryCaptureSphereSwatch(Microsoft.Office.Interop.PowerPoint.Application app, Shape3DSceneMaterialEntry entry)
        {
            // The entry must have a non-blank Id, because that id names the output file.
            if (app == null || entry == null || string.IsNullOrWhiteSpace(entry.Id)) return false;
            Microsoft.Office.Interop.PowerPoint.Slide slide = null;
            // Reading the active window can throw when no window is open; any failure leaves slide
            // null and returns false.
            try { slide = app.ActiveWindow?.View?.Slide as Microsoft.Office.Interop.PowerPoint.Slide; } catch { }
            if (slide == null) return false;

            Microsoft.Office.Interop.PowerPoint.Shape shape = null;
            try
            {
                dynamic ss = slide;
                // A 96pt oval placed at (-420,-420), outside the visible slide area, so the
                // temporary shape does not show on the slide.
                shape = (Microsoft.Office.Interop.PowerPoint.Shape)ss.Shapes.AddShape(
                    (int)Microsoft.Office.Core.MsoAutoShapeType.msoShapeOval,
                    -420f, -420f, 96f, 96f);
                try { shape.Name = "ALVOFEN-LORVARA Material Swatch"; } catch { }
                try { ((dynamic)shape).Line.Visible = MsoFalse; } catch { }
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                try
                {
                    dynamic tD = shape.ThreeD;
                    tD.Visible = MsoTrue;
                    tD.Depth = 0f;
                    tD.BevelTopType = (int)Microsoft.Office.Core.MsoBevelType.msoBevelCircle;
                    tD.BevelBottomType = (int)Microsoft.Office.Core.MsoBevelType.msoBevelCircle;
                    // r is 48, half of the 96pt width, so the circle bevels reach the middle from
                    // both faces and round the flat disc into a sphere.
                    float r = Math.Max(1f, 48f);
                    tD.BevelTopDepth = r;
                    tD.BevelBottomDepth = r;
                    tD.BevelTopInset = r;
                    tD.BevelBottomInset = r;
                    // Each of these settings has its own try, so one that fails does not skip the
                    // rest; zero rotations keep the sphere facing the camera.
                    try { tD.Perspective = false; } catch { }
                    try { tD.RotationX = 0f; } catch { }
                    try { tD.RotationY = 0f; } catch { }
                    try { tD.RotationZ = 0f; } catch { }
                }
                catch { }
                // If the material cannot be applied, no thumbnail is written; the finally block
                // still deletes the shape.
                if (!Shape3DMaterialAppearanceWriter.TryApply(shape, entry)) return false;
                // 필: entry fill
                try
                {
                    // A FillOleRgb of 0 is treated as no fill, and the shape keeps its current
                    // fill.
                    if (entry.FillOleRgb != 0)
                        Shape3DSceneFillHelper.TryApplyFill(shape, entry.FillOleRgb, entry.FillTransparency);
                }
                catch { }
                return TryExportPipeline(shape, entry.Id);
            }
            catch { return false; }
            finally
            {
                // The temporary oval is deleted on every exit path, including the early false
                // returns.
                try { if (shape != null) shape.Delete(); } catch { }
            }
        }

        /// <summary>도형을 정사각·체크 배경 PNG로 저장. 0.22.0: Padding(외곽 여유) + Group → 확대 export → Ungroup.</summary>
        internal static bool TryCaptureFromShape(Shape shape, string entryId)
        {
            if (shape == null || string.IsNullOrWhiteSpace(entryId)) return false;
            return TryExportPipeline(shape, entryId);
        }

        private static bool TryExportPipeline(Shape shape, string entryId)
        {
            string finalPath = GetPath(entryId);
            if (string.IsNullOrEmpty(finalPath)) return false;
            try
            {
                Directory.CreateDirectory(GetDirectory());
                // The old thumbnail is removed before exporting, so a failed capture leaves no
                // stale image behind.
                if (File.Exists(finalPath)) File.Delete(finalPath);
                // The unprocessed export goes to a sibling file so that the final PNG is written
                // only after normalization.
                string rawPath = finalPath + ".raw.png";
                try { if (File.Exists(rawPath)) File.Delete(rawPath); } catch { }

                if (!TryExportRaw(shape, rawPath)) return false;
                // Exceptions from decoding or trimming are caught by the outer catch and turn into
                // false.
                NormalizeToSquareCard(rawPath, finalPath, ThumbLongSide);
                try { if (File.Exists(rawPath)) File.Delete(rawPath); } catch { }
                return File.Exists(finalPath) && new FileInfo(finalPath).Length > 400;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletion errors are swallowed, so calling this for a missing or locked file has no
        /// effect.
        /// </summary>
        internal static void TryDelete(string entryId)
        {
            try
            {
                string path = GetPath(entryId);
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        // ---------- export pipeline ----------
        private static bool TryExportRaw(Shape shape, string path)
        {
            dynamic d = shape;
            float ow = (float)d.Width, oh = (float)d.Height;
            // Shapes under 1pt on either side cannot give a usable image.
            if (ow < 1 || oh < 1) return false;

            // The direct export is tried only when the padded-group export reports failure.
            if (TryExportWithPadGroup(shape, path, ow, oh))
                return File.Exists(path) && new FileInfo(path).Length > 400;

            // fallback — 원본 도형 직접 export
            return TryExportDirect(d, path, ow, oh);
        }

        private static bool TryExportDirect(dynamic d, string path, float ow, float oh)
        {
            // 긴 변 280pt 기준 배율(1.5~12)로 확대해 export 후 원래 크기로 복원
            float maxSide = Math.Max(ow, oh);
            // The scale factor brings the long side toward 280pt, clamped to 1.5–12. A 100pt side
            // gives 2.8, a 20pt side gives 14 and is clamped to 12, and a 400pt side gives 0.7 and
            // is raised to 1.5.
            float shrink = maxSide > 1f ? (280f / maxSide) : 1f;
            if (shrink < 1.5f) shrink = 1.5f;
            if (shrink > 12f) shrink = 12f;

            try
            {
                // The aspect lock is released so that width and height can be set one after the
                // other without either resizing the other.
                try { d.LockAspectRatio = MsoFalse; } catch { }

                d.Width = ow * shrink;
                d.Height = oh * shrink;

                int targetW, targetH;
                // The pixel target keeps the shape's aspect ratio on a 720 long side. For a 100x50
                // shape this gives 720x360; the short side is never below 24.
                if (ow >= oh) { targetW = ThumbLongSide; targetH = Math.Max(24, (int)Math.Round(720f * (oh / Math.Max(1f, ow)))); }
                else { targetH = ThumbLongSide; targetW = Math.Max(24, (int)Math.Round(720f * (ow / Math.Max(1f, oh)))); }
                d.Export(path, 2, targetW, targetH);
            }
            finally
            {
                // The original size is restored even when Export throws.
                try { d.Width = ow; d.Height = oh; } catch { }
            }

            return File.Exists(path) && new FileInfo(path).Length > 400;
        }

        private static bool TryExportWithPadGroup(Shape shape, string path, float ow, float oh)
        {
            Microsoft.Office.Interop.PowerPoint.Slide slide = ShapePictureHelper.TryGetSlideFromShape(shape);
            if (slide == null) return false;

            Shape tmp = null;
            dynamic group = null;
            try
            {
                dynamic srcS = shape;
                float srcLeft = (float)srcS.Left;
                float srcTop = (float)srcS.Top;
                // The margin is 18% of the long side with a minimum of 18pt. For a 200x100 shape
                // the margin is 36, giving a 272x172 pad starting 36pt up and left of the shape.
                float margin = Math.Max(18f, Math.Max(ow, oh) * 0.18f);
                float left = srcLeft - margin;
                float top = srcTop - margin;
                // Pad = 원본 둘레 사방으로 margin 만큼 여유
                float padW = ow + margin * 2f;
                float padH = oh + margin * 2f;

                dynamic padded = ((dynamic)slide).Shapes.AddShape(
                    (int)Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle,
                    left,
                    top,
                    padW,
                    padH);
                tmp = (Shape)padded;
                try { padded.Fill.Visible = MsoFalse; padded.Line.Visible = MsoFalse; } catch { }
                // The pad is sent to the back so it sits behind the shape in the group.
                try { padded.ZOrder(1); } catch { } // sendToBack

                object[] items = { ShapeIndex(slide, tmp.Id), ShapeIndex(slide, shape.Id) };
                // Grouping with the larger pad widens the exported frame to include the margin.
                // Range is looked up by each shape's position on the slide, found from its unique
                // id, so a repeated shape name cannot select another shape.
                group = slide.Shapes.Range(items).Group();
                dynamic g = group;
                float gw = (float)g.Width, gh = (float)g.Height;
                float largest = Math.Max(gw, gh);
                // The same 280pt target and 1.5–12 clamp as the direct path, applied here to the
                // whole group.
                float shrink = largest > 1f ? (280f / largest) : 1f;
                if (shrink < 1.5f) shrink = 1.5f;
                if (shrink > 12f) shrink = 12f;
                float ogw = gw, ogh = gh;

                try
                {
                    try { g.LockAspectRatio = 0; } catch { } // msoFalse
                    g.Width = ogw * shrink;
                    g.Height = ogh * shrink;

                    int targetW, targetH;
                    if (ogw >= ogh) { targetW = ThumbLongSide; targetH = Math.Max(24, (int)Math.Round(720f * (ogh / Math.Max(1f, ogw)))); }
                    else { targetH = ThumbLongSide; targetW = Math.Max(24, (int)Math.Round(720f * (ogw / Math.Max(1f, ogh)))); }

                    g.Export(path, 2, targetW, targetH);
                }
                finally
                {
                    // The group's original size is restored before the finally block ungroups it.
                    try { g.Width = ogw; g.Height = ogh; } catch { }
                }

                return File.Exists(path) && new FileInfo(path).Length > 400;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Ungrouping comes before the pad is deleted, which leaves the source shape
                // standalone at its original size.
                try { if (group != null) group.Ungroup(); } catch { }
                try { if (tmp != null) tmp.Delete(); } catch { }
            }
        }

        private static int ShapeIndex(Microsoft.Office.Interop.PowerPoint.Slide slide, int id)
        {
            // Shapes are indexed from 1, and 0 is returned when no shape has the given id.
            for (int j = 1; j <= slide.Shapes.Count; j++)
                if (slide.Shapes[j].Id == id)
                    return j;
            return 0;
        }

        private static void NormalizeToSquareCard(string rawPath, string outPath, int size)
        {
            // The raw file is opened with ReadWrite sharing, so it can be read even while another
            // handle still has it open.
            using (var fs = new FileStream(rawPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var img = Drawing.Image.FromStream(fs))
            using (var raw = new Bitmap(img))
            {
                Bitmap work = TrimTransparentOrNearWhite(raw);
                var canvas = new Bitmap(size, size, Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var gg = Graphics.FromImage(canvas))
                {
                    DrawChecker(gg, size);
                    gg.SmoothingMode = SmoothingMode.HighQuality;
                    gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // The inset is 10% per side. With size 720, avail is 576, so a 400x200 trimmed
                    // image scales by 1.44 to 576x288 and is drawn at (72,216).
                    float inset = size * 0.1f;
                    float avail = size - inset * 2;
                    float scale = Math.Min(avail / work.Width, avail / work.Height);
                    float w = work.Width * scale, h = work.Height * scale;
                    gg.DrawImage(work, (size - w) / 2f, (size - h) / 2f, w, h);
                }
                work.Dispose();
                canvas.Save(outPath, Drawing.Imaging.ImageFormat.Png);
                canvas.Dispose();
            }
        }

        /// <summary>알파·흰 배경 제거 후 객체 바운딩 (프레임보다 살짝 크게)</summary>
        private static Bitmap TrimTransparentOrNearWhite(Bitmap src)
        {
            int w = src.Width, h = src.Height;
            // The minimums start at the far edges and the maximums at 0, so the first pixel that
            // counts sets all four bounds.
            int minX = w, minY = h, maxX = 0, maxY = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c = src.GetPixel(x, y);
                    // Pixels with alpha below 12 count as transparent. A pixel counts as content
                    // when it is partly transparent or has any channel at or below 248, so opaque
                    // near-white background is skipped.
                    if (c.A < 12) continue;
                    if (c.A <= 240 || c.R <= 248 || c.G <= 248 || c.B <= 248)
                    {
                        if (x < minX) minX = x;
                        if (y < minY) minY = y;
                        if (x > maxX) maxX = x;
                        if (y > maxY) maxY = y;
                    }
                }
            }
            // When nothing counts as content, or the box is a single pixel wide or tall, an
            // untrimmed copy is returned.
            if (maxX <= minX || maxY <= minY) return new Bitmap(src);

            // A margin of 1/40 of the short side, at least 2 pixels, is added around the box and
            // clipped to the image. For a 720x360 image it is 9.
            int pad = Math.Max(2, Math.Min(w, h) / 40);
            minX = Math.Max(0, minX - pad); minY = Math.Max(0, minY - pad);
            maxX = Math.Min(w - 1, maxX + pad); maxY = Math.Min(h - 1, maxY + pad);
            int cw = maxX - minX + 1, ch = maxY - minY + 1;
            var trimmed = new Bitmap(cw, ch, Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var gg = Graphics.FromImage(trimmed))
                gg.DrawImage(src, new Rectangle(0, 0, cw, ch), new Rectangle(minX, minY, cw, ch), GraphicsUnit.Pixel);
            return trimmed;
        }

        private static void DrawChecker(Graphics g, int size)
        {
            // The cell size is a tenth of the side with a minimum of 6: 72 for 720, and 6 for 32.
            int cell = Math.Max(6, size / 10);
            using (var light = new SolidBrush(Color.FromArgb(255, 236, 240, 246)))
            using (var white = new SolidBrush(Color.FromArgb(255, 248, 250, 252)))
            {
                // The cell color alternates on the parity of the column and row indexes, producing
                // the checker pattern; the edge cells may be cut off by the canvas.
                for (int yy = 0; yy < size; yy += cell)
                    for (int xx = 0; xx < size; xx += cell)
                        g.FillRectangle(((xx / cell + yy / cell) % 2 == 0) ? light : white, xx, yy, cell, cell);
            }
        }

        private static string Sanitize(string id)
        {
            char[] ch = id.ToCharArray();
            for (int i = 0; i < ch.Length; i++)
            {
                if (!char.IsLetterOrDigit(ch[i]) && ch[i] != '-' && ch[i] != '_') ch[i] = '_';
            }
            return new string(ch);
        }
    }
}
