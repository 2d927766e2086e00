/*
 * Blends two selected slide pictures and writes the result back into the upper one, and also
 * inverts pictures in place. The selection is sorted by Z order, so the lower shape is the
 * backdrop and the upper one is the blend layer. ShowBlendPanel and ApplyBlend both end in
 * ApplyBlendCore, which reads both source PNGs and bakes them through BlendMatsByGeometry. That
 * method maps each upper pixel to slide points, bilinearly samples the backdrop there and hands
 * both colours to SchematicBlendMath, after which the upper picture is replaced and tagged.
 * LastMode, LastOpacity and LastFillOpacity are static and carry the last parameters between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OpenCvSharp;
using EVNERIA.Services;
using EVNERIA.UI;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// 原理图「混合」：两图按 Z 序叠放时，下层为<b>底</b>，上层为<b>混合层</b>（u/t 作用于上层）。
    /// 结果替换<b>上层</b>图片；下层保持不变。
    /// </summary>
    internal static class SchematicBlendService
    {
        /// <summary>
        /// Tag names that store the mode name and the 0–100 opacity and fill percentages on the
        /// result shape; TryReadBlendParams reads them back to seed the panel the next time.
        /// </summary>
        internal const string TagBlendMode = "EVNERIA_BLEND_MODE";
        internal const string TagBlendOpacity = "EVNERIA_BLEND_OPACITY";
        internal const string TagBlendFill = "EVNERIA_BLEND_FILL";

        /// <summary>
        /// Remembered parameters shared by every caller for the life of the process; the panel
        /// updates all three on OK, while ApplyBlend updates only the mode and reuses the stored
        /// opacity and fill.
        /// </summary>
        internal static SchematicBlendMode LastMode { get; private set; } = SchematicBlendMode.Multiply;
        internal static float LastOpacity { get; private set; } = 1f;
        internal static float LastFillOpacity { get; private set; } = 1f;

        /// <summary>
        /// Case-insensitive parse of the text after the prefix, so "btnSchematicBlend_multiply"
        /// gives Multiply; null, empty, a wrong prefix or an unknown suffix returns false.
        /// </summary>
        public static bool TryParseModeFromControlId(string id, out SchematicBlendMode mode)
        {
            mode = SchematicBlendMode.Normal;
            if (string.IsNullOrEmpty(id) || !id.StartsWith("btnSchematicBlend_", StringComparison.Ordinal))
                return false;
            return Enum.TryParse(id.Substring("btnSchematicBlend_".Length),
                true, out mode);
        }

        /// <summary>弹出混合面板，确认后按所选参数混合</summary>
        public static void ShowBlendPanel(PowerPoint.Application app, SchematicBlendMode? initialMode = null)
        {
            // RequireTwoPictures returns the shapes sorted by Z order, so index 0 is the lower
            // picture.
            var pics = RequireTwoPictures(app);
            var basePic = pics[0];
            var blendPic = pics[1];

            SchematicOriginStore.EnsureOrigin(blendPic);
            // The upper source is resolved the same way ApplyBlendCore resolves it, so the panel
            // previews the input that the bake will read.
            string blendSrc = SchematicOriginStore.ResolveSourcePngForProcess(blendPic);

            bool baseOwned = false;
            // The backdrop may be a temporary export; baseOwned tells the finally block to delete
            // it.
            string basePreview = AcquireBlendBackdrop(basePic, out baseOwned);

            TryReadBlendParams(blendPic, out SchematicBlendMode? storedMode, out int? storedOpacity, out int? storedFill);
            // Precedence is the explicit argument, then the mode tagged on the upper picture, then
            // LastMode; for opacity, a LastOpacity of 0.75 becomes 75.
            SchematicBlendMode mode = initialMode ?? storedMode ?? LastMode;
            int opacity = storedOpacity ?? (int)Math.Round(LastOpacity * 100f);
            int fill = storedFill ?? (int)Math.Round(LastFillOpacity * 100f);

            try
            {
                using (var panel = new SchematicBlendPanelForm(
                           basePreview,
                           blendSrc,
                           basePic.Left, basePic.Top, basePic.Width, basePic.Height,
                           blendPic.Left, blendPic.Top, blendPic.Width, blendPic.Height,
                           mode, opacity, fill))
                {
                    // Cancel returns without touching the remembered parameters; the finally block
                    // still deletes an exported backdrop.
                    if (OfficeModalHelper.ShowDialog(panel, null) != System.Windows.Forms.DialogResult.OK) return;
                    LastMode = panel.SelectedMode;
                    // The panel works in percent, while the stored values and the blend math use
                    // 0–1 fractions.
                    LastOpacity = panel.OpacityPercent / 100f;
                    LastFillOpacity = panel.FillOpacityPercent / 100f;
                    // The panel's point offset is passed on so that ApplyBlendCore moves the upper
                    // shape before baking.
                    ApplyBlendCore(basePic, blendPic, LastMode, LastOpacity, LastFillOpacity,
                        panel.OffsetXPt, panel.OffsetYPt);
                }
            }
            finally
            {
                if (baseOwned) SchematicPictureIo.TryDelete(basePreview);
            }
        }

        /// <summary>工具栏快捷模式（无偏移）</summary>
        public static void ApplyBlend(PowerPoint.Application app, SchematicBlendMode mode)
        {
            // Toolbar path: there is no dialog and no offset, so the bake reuses the current
            // LastOpacity and LastFillOpacity.
            var pics = RequireTwoPictures(app);
            LastMode = mode;
            ApplyBlendCore(pics[0], pics[1], mode, LastOpacity, LastFillOpacity, 0f, 0f);
        }

        public static void SetOpacityViaDialog(PowerPoint.Application app)
        {
            ShowBlendPanel(app);
        }

        /// <summary>
        /// 下层为底，上层按 t 混合后合成为 BGRA（上层透明处输出透明）。
        /// 返回新建 Mat，调用方负责 Dispose。
        /// </summary>
        public static Mat ComposeBakeUpperToBgra(
            Mat baseBgr, Mat baseAlpha,
            float baseL, float baseT, float baseW, float baseH,
            Mat blendBgr, Mat blendAlpha,
            float blendL, float blendT, float blendW, float blendH,
            SchematicBlendMode mode, float opacity, float fill,
            float offsetXPt = 0f, float offsetYPt = 0f)
        {
            // Sizes are in points and later act as divisors when slide points are mapped back to
            // backdrop pixels, so sizes below 0.001 are rejected.
            if (baseBgr == null || blendBgr == null || baseBgr.Empty() || blendBgr.Empty())
                throw new ArgumentException("混合源图无效。");
            if (baseW < 0.001f || baseH < 0.001f || blendW < 0.001f || blendH < 0.001f)
                throw new ArgumentException("混合形状尺寸无效。");

            // A missing alpha, or one whose size does not match its image, becomes a fully opaque
            // mask; a valid one is cloned, so disposing here never touches the caller's Mats.
            using (var baseA = EnsureAlpha(baseAlpha, baseBgr.Size()))
            using (var blendA = EnsureAlpha(blendAlpha, blendBgr.Size()))
            {
                // The offset moves only the upper layer, which shifts where its pixels land on the
                // backdrop.
                return BlendMatsByGeometry(baseBgr, baseA, baseL, baseT, baseW, baseH,
                    blendBgr, blendA, blendL + offsetXPt, blendT + offsetYPt, blendW, blendH,
                    mode, opacity, fill);
            }
        }

        /// <summary>
        /// Each selected picture is processed on its own: read, invert colours, write, replace it
        /// inside the same box, then rebind the origin and tag.
        /// </summary>
        public static void Invert(PowerPoint.Application app)
        {
            var pics = SchematicRasterizeSelection.RequirePicturesOrRasterize(app);
            foreach (PowerPoint.Shape pic in pics)
            {
                // Shapes whose parent is not a slide are skipped.
                if (!(pic.Parent is PowerPoint.Slide slide)) continue;
                bool srcOwned;
                string src = SchematicPictureIo.AcquireProcessSource(pic, out srcOwned);
                string outPath = Path.Combine(Path.GetTempPath(), "evneria_inv_" + Guid.NewGuid().ToString("N") + ".png");
                Mat preservedAlpha = null;
                try
                {
                    using (var bgr = SchematicPictureIo.ReadForProcess(src, out preservedAlpha))
                    {
                        // A continue inside try still runs the finally block, so the temporary
                        // files are deleted.
                        if (bgr.Empty()) continue;
                        // Only the three colour channels are inverted; for example, BGR
                        // (10,200,255) becomes (245,55,0). The alpha was read separately and is
                        // written back unchanged.
                        Cv2.BitwiseNot(bgr, bgr);
                        SchematicPictureIo.WritePngPreservingAlpha(outPath, bgr, preservedAlpha);
                    }
                    var replaced = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, outPath);
                    if (replaced != null)
                    {
                        // The rebind reads outPath, so it must run before the finally block
                        // deletes that file.
                        SchematicOriginStore.RebindOriginFromPng(replaced, outPath);
                        SchematicPictureIo.SetTag(replaced, "EVNERIA_SCHEMATIC_FX", "invert");
                    }
                }
                finally
                {
                    preservedAlpha?.Dispose();
                    if (srcOwned) SchematicPictureIo.TryDelete(src);
                    SchematicPictureIo.TryDelete(outPath);
                }
            }
        }

        private static List<PowerPoint.Shape> RequireTwoPictures(PowerPoint.Application app)
        {
            var pics = SchematicRasterizeSelection.RequirePicturesOrRasterize(app);
            // Exactly two shapes are required: one backdrop and one blend layer.
            if (pics.Count != 2)
                throw new InvalidOperationException("图片混合请选中恰好两张图片（或形状）：下层=底，上层=混合层。形状将自动转为图片。");
            // Ascending Z order puts the lower shape first; a shape whose position throws counts
            // as 0. OrderBy is stable, so ties keep the selection order.
            return pics.OrderBy(p => { try { return p.ZOrderPosition; } catch { return 0; } }).ToList();
        }

        /// <summary>
        /// basePic = 底图，blendPic = 混合层；结果替换混合层。
        /// </summary>
        private static void ApplyBlendCore(
            PowerPoint.Shape basePic, PowerPoint.Shape blendPic,
            SchematicBlendMode mode, float opacity, float fill,
            float offsetXPt, float offsetYPt)
        {
            if (!(basePic.Parent is PowerPoint.Slide slide))
                throw new InvalidOperationException("无法获取幻灯片。");

            SchematicOriginStore.EnsureOrigin(blendPic);
            // The logical origin is read before the shape is replaced, so it can be copied onto
            // the new shape after the replacement.
            string blendLogical = SchematicOriginStore.TryGetOriginPath(blendPic);
            string blendSrc = SchematicOriginStore.ResolveSourcePngForProcess(blendPic);
            bool baseOwned = false;
            string baseSrc = AcquireBlendBackdrop(basePic, out baseOwned);
            string outPath = Path.Combine(Path.GetTempPath(), "evneria_blend_" + Guid.NewGuid().ToString("N") + ".png");
            Mat basePa = null;
            Mat blendPa = null;
            try
            {
                // The offset is applied to the shape itself first, so the geometry read below
                // already includes it; that is why 0 offsets are passed to the bake. Offsets
                // within 0.01 pt are ignored.
                if (Math.Abs(offsetXPt) > 0.01f || Math.Abs(offsetYPt) > 0.01f)
                {
                    blendPic.Left += offsetXPt;
                    blendPic.Top += offsetYPt;
                }

                // ReadForProcess sets basePa and blendPa as out values; they are disposed in
                // finally because they live outside these using blocks.
                using (var baseBgr = SchematicPictureIo.ReadForProcess(baseSrc, out basePa))
                using (var blendBgr = SchematicPictureIo.ReadForProcess(blendSrc, out blendPa))
                {
                    if (baseBgr.Empty() || blendBgr.Empty()) throw new InvalidOperationException("无法读取选中图片。");
                    using (var composed = ComposeBakeUpperToBgra(
                               baseBgr, basePa, basePic.Left, basePic.Top, basePic.Width, basePic.Height,
                               blendBgr, blendPa, blendPic.Left, blendPic.Top, blendPic.Width, blendPic.Height,
                               mode, opacity, fill, 0f, 0f))
                        SchematicPictureIo.WritePng(outPath, composed);
                }

                // The upper picture is replaced inside its box, which already includes the offset;
                // the lower picture is left untouched.
                var result = SchematicPictureIo.ReplacePictureKeepBox(slide, blendPic, outPath);
                if (result == null) throw new InvalidOperationException("无法写回上层混合结果。");
                if (!string.IsNullOrEmpty(blendLogical))
                    SchematicPictureIo.SetTag(result, "EVNERIA_SCHEMATIC_ORIGIN", blendLogical);
                // The parameters are stored as clamped percentages so that reopening the panel on
                // this shape restores them.
                WriteBlendParams(result, mode, opacity, fill);
            }
            finally
            {
                basePa?.Dispose();
                blendPa?.Dispose();
                if (baseOwned) SchematicPictureIo.TryDelete(baseSrc);
                SchematicPictureIo.TryDelete(outPath);
            }
        }

        /// <summary>底图输入：优先源 PNG，否则导出当前形状为临时 PNG。</summary>
        private static string AcquireBlendBackdrop(PowerPoint.Shape pic, out bool deleteWhenDone)
        {
            // The resolved source PNG is used if it exists. Any exception from the origin store is
            // swallowed and falls back to exporting the shape, which sets deleteWhenDone.
            deleteWhenDone = false;
            try
            {
                SchematicOriginStore.EnsureOrigin(pic);
                string source = SchematicOriginStore.ResolveSourcePngForProcess(pic);
                if (!string.IsNullOrEmpty(source) && File.Exists(source))
                    return source;
            }
            catch { }

            return ExportCurrentPng(pic, out deleteWhenDone);
        }

        private static string ExportCurrentPng(PowerPoint.Shape pic, out bool deleteWhenDone)
        {
            deleteWhenDone = true;
            // The high-resolution export is tried first, and the standard export only when it
            // returns null.
            string backdrop = SchematicPictureIo.ExportPngHiRes(pic) ?? SchematicPictureIo.ExportPng(pic);
            if (string.IsNullOrEmpty(backdrop) || !File.Exists(backdrop))
                throw new InvalidOperationException("无法导出下层图片。");
            return backdrop;
        }

        private static void WriteBlendParams(PowerPoint.Shape pic, SchematicBlendMode mode, float opacity, float fill)
        {
            SchematicPictureIo.SetTag(pic, "EVNERIA_SCHEMATIC_FX", "blend");
            SchematicPictureIo.SetTag(pic, TagBlendMode, mode.ToString());
            SchematicPictureIo.SetTag(pic, TagBlendOpacity,
                ((int)Math.Round(Math.Max(0f, Math.Min(1f, opacity)) * 100)).ToString(CultureInfo.InvariantCulture));
            SchematicPictureIo.SetTag(pic, TagBlendFill,
                ((int)Math.Round(Math.Max(0f, Math.Min(1f, fill)) * 100)).ToString(CultureInfo.InvariantCulture));
        }

        private static void TryReadBlendParams(PowerPoint.Shape pic,
            out SchematicBlendMode? mode, out int? opacityPercent, out int? fillPercent)
        {
            // Anything that cannot be read stays null, so the caller falls back to its own
            // defaults. The mode comes from its own tag first, otherwise from an FX tag of the
            // form "blend:<mode>".
            mode = null;
            opacityPercent = null;
            fillPercent = null;
            if (pic == null) return;
            string rawMode = TryGetTag(pic, TagBlendMode);
            if (!string.IsNullOrEmpty(rawMode) && Enum.TryParse(rawMode, true, out SchematicBlendMode parsedMode))
                mode = parsedMode;
            else
            {
                string fx = TryGetTag(pic, "EVNERIA_SCHEMATIC_FX");
                if (!string.IsNullOrEmpty(fx) && fx.StartsWith("blend:", StringComparison.OrdinalIgnoreCase)
                    && Enum.TryParse(fx.Substring("blend:".Length), true, out SchematicBlendMode fxMode))
                    mode = fxMode;
            }
            if (TryParsePercent(TryGetTag(pic, TagBlendOpacity), out int op)) opacityPercent = op;
            if (TryParsePercent(TryGetTag(pic, TagBlendFill), out int fp)) fillPercent = fp;
        }

        private static bool TryParsePercent(string raw, out int pct)
        {
            // Integers are parsed with the invariant culture and clamped, so "150" gives 100 and
            // "-5" gives 0. Empty or non-integer text returns false, and callers then ignore pct.
            pct = 100;
            if (string.IsNullOrEmpty(raw)) return false;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out pct)) return false;
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
            return true;
        }

        private static string TryGetTag(PowerPoint.Shape shape, string name)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                // The Tags collection is 1-based and names are matched case-insensitively; any COM
                // error is swallowed and yields null.
                for (int i = 1; i <= shape.Tags.Count; i++)
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        return shape.Tags.Value(i);
                }
            }
            catch { }
            return null;
        }

        private static Mat EnsureAlpha(Mat alpha, OpenCvSharp.Size size)
        {
            // The mask must match the image's pixel size, because BlendMatsByGeometry indexes
            // colour and alpha with the same offset.
            if (alpha != null && !alpha.Empty() && alpha.Size() == size)
                return alpha.Clone();
            return new Mat(size, MatType.CV_8UC1, Scalar.All(255));
        }

        private static Mat BlendMatsByGeometry(
            Mat baseBgr, Mat baseAlpha,
            float baseL, float baseT, float baseW, float baseH,
            Mat blendBgr, Mat blendAlpha,
            float blendL, float blendT, float blendW, float blendH,
            SchematicBlendMode mode, float opacity, float fill)
        {
            // The output has the upper layer's pixel size. Pixel centres map to slide points; for
            // example, with 200 columns, blendL 100 and blendW 50, x=0 gives fx 0.0025 and slideX
            // 100.125.
            int rows = blendBgr.Rows;
            int cols = blendBgr.Cols;
            int n = rows * cols;
            Vec3b[] blendPx = new Vec3b[n];
            // Pixels are copied into managed arrays so that the parallel loop reads plain arrays
            // instead of the Mats.
            blendBgr.GetArray<Vec3b>(out blendPx);
            blendAlpha.GetArray<byte>(out byte[] blendA);

            int baseRows = baseBgr.Rows;
            int baseCols = baseBgr.Cols;
            int bn = baseRows * baseCols;
            Vec3b[] basePx = new Vec3b[bn];
            baseBgr.GetArray<Vec3b>(out basePx);
            baseAlpha.GetArray<byte>(out byte[] baseA);

            // Each row writes only its own index range, so the parallel rows never touch the same
            // elements.
            Vec4b[] outArr = new Vec4b[n];
            opacity = Math.Max(0f, Math.Min(1f, opacity));
            fill = Math.Max(0f, Math.Min(1f, fill));

            Parallel.For(0, rows, y =>
            {
                int row = y * cols;
                float fy = (y + 0.5f) / rows;
                float slideY = blendT + fy * blendH;
                for (int x = 0; x < cols; x++)
                {
                    int i = row + x;
                    Vec3b px = blendPx[i];
                    float ua = blendA[i] / 255f;
                    // Fully transparent upper pixels stay transparent black and skip sampling
                    // altogether.
                    if (ua < 1e-5f)
                    {
                        outArr[i] = new Vec4b(0, 0, 0, 0);
                        continue;
                    }

                    float fx = (x + 0.5f) / cols;
                    float slideX = blendL + fx * blendW;

                    SampleBase(basePx, baseA, baseCols, baseRows,
                        baseL, baseT, baseW, baseH,
                        slideX, slideY,
                        out float pr, out float pg, out float pb, out float pa);

                    SchematicBlendMath.CompositePixelBakeUpper(
                        mode, pr, pg, pb, pa, px.Item2 / 255f, px.Item1 / 255f, px.Item0 / 255f, ua, opacity, fill,
                        out float outR, out float outG, out float outB, out float outA);

                    // Written back in BGRA order to match CV_8UC4.
                    outArr[i] = new Vec4b(ToByte(outB), ToByte(outG), ToByte(outR), ToByte(outA));
                }
            });

            // The new Mat belongs to the caller, which must dispose it.
            var outMat = new Mat(rows, cols, MatType.CV_8UC4);
            outMat.SetArray<Vec4b>(outArr);
            return outMat;
        }

        private static void SampleBase(
            Vec3b[] pixels, byte[] alpha, int cols, int rows,
            float baseL, float baseT, float baseW, float baseH,
            float slideX, float slideY,
            out float r, out float g, out float b, out float a)
        {
            // Inverse mapping from a slide point to backdrop pixel coordinates. The -0.5 puts
            // pixel centres on whole numbers; for example, baseL 0, baseW 100, 200 columns and
            // slideX 100.125 give fx 199.75.
            float fx = ((slideX - baseL) / baseW) * cols - 0.5f;
            float fy = ((slideY - baseT) / baseH) * rows - 0.5f;
            // Points more than one pixel outside the backdrop sample as transparent black.
            if (fx < -1f || fy < -1f || fx > cols || fy > rows)
            {
                r = g = b = a = 0f;
                return;
            }

            // Floor rather than a cast, so -0.3 gives -1 instead of 0. In the 199.75 example, x1
            // is 200, which lies outside and contributes zero, so the edge fades out.
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            int x1 = x0 + 1;
            int y1 = y0 + 1;
            float tx = fx - x0;
            float ty = fy - y0;

            // Neighbours outside the image come back as zeros, so colour and alpha blend towards
            // transparent at the borders.
            SampleBasePixel(pixels, alpha, cols, rows, x0, y0, out float r00, out float g00, out float b00, out float a00);
            SampleBasePixel(pixels, alpha, cols, rows, x1, y0, out float r10, out float g10, out float b10, out float a10);
            SampleBasePixel(pixels, alpha, cols, rows, x0, y1, out float r01, out float g01, out float b01, out float a01);
            SampleBasePixel(pixels, alpha, cols, rows, x1, y1, out float r11, out float g11, out float b11, out float a11);

            // Interpolation runs horizontally on both rows, then vertically, with the same weights
            // for colour and alpha.
            float rx0 = r00 + (r10 - r00) * tx;
            float gx0 = g00 + (g10 - g00) * tx;
            float bx0 = b00 + (b10 - b00) * tx;
            float ax0 = a00 + (a10 - a00) * tx;

            float rx1 = r01 + (r11 - r01) * tx;
            float gx1 = g01 + (g11 - g01) * tx;
            float bx1 = b01 + (b11 - b01) * tx;
            float ax1 = a01 + (a11 - a01) * tx;

            r = rx0 + (rx1 - rx0) * ty;
            g = gx0 + (gx1 - gx0) * ty;
            b = bx0 + (bx1 - bx0) * ty;
            a = ax0 + (ax1 - ax0) * ty;
        }

        private static void SampleBasePixel(
            Vec3b[] pixels, byte[] alpha, int cols, int rows, int x, int y,
            out float r, out float g, out float b, out float a)
        {
            // Out-of-range coordinates give transparent black instead of indexing outside the
            // arrays.
            if (x < 0 || y < 0 || x >= cols || y >= rows)
            {
                r = g = b = a = 0f;
                return;
            }
            // The arrays are row-major, so colour and alpha share the index y*cols+x.
            Vec3b p = pixels[y * cols + x];
            r = p.Item2 / 255f;
            g = p.Item1 / 255f;
            b = p.Item0 / 255f;
            a = alpha[y * cols + x] / 255f;
        }

        private static byte ToByte(float v01)
        {
            // The value is scaled, clamped and rounded, so 1.2 gives 255 and -0.1 gives 0.
            float v = v01 * 255f;
            if (v < 0f) return 0;
            if (v > 255f) return 255;
            return (byte)Math.Round(v);
        }
    }
}
