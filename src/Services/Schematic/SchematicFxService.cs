/*
 * Runs the single-picture effect commands on the active slide. Each public Run method checks the
 * selection, seeds a modal dialog from settings stored on the first picture, and on OK applies the
 * result. Pixel effects go through ProcessPictureFromOrigin: it saves the settings and pushes the
 * kind onto the picture's adjustment stack, replays the stack on the source image, writes a temp
 * PNG and swaps the shape in the same box. The paint, crop and mask editors return a finished PNG
 * instead, and the shape's origin is rebound to it. Loupe, underlay and safe zone add new shapes
 * through late-bound calls, and most of their failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using OpenCvSharp;
using Ppt = Microsoft.Office.Interop.PowerPoint;
using SWF = System.Windows.Forms;

namespace EVNERIA.Services.Schematic
{
    /// <summary>单张 FX（光效/摆拍）服务。</summary>
    internal static class SchematicFxService
    {
        /// <summary>
        /// Shape type passed to AddShape for the round loupe frames.
        /// </summary>
        private const int MsoShapeOval = 9;
        /// <summary>
        /// Office tri-state values: false is 0 and true is -1, not 1.
        /// </summary>
        private const int MsoFalse = 0;
        private const int MsoTrue = -1;

        /// <summary>高斯模糊。</summary>
        public static void RunBlurDialog(Ppt.Application app)
        {
            // Returns early when the guard declines, so nothing else runs, not even the selection
            // check.
            if (!SchematicSlideVersionGuard.OfferSaveBeforeHeavyOp(app, "高斯模糊")) return;

            var pics = RequirePictures(app);
            // The starting sigma comes from a "blur" record saved on the first selected picture,
            // falling back to 2.5. ApplyBlur stores the new record, so the next run opens with the
            // last value.
            float initial = SchematicAdjustStore.GetFloat(SchematicAdjustStore.TryLoadFirst(pics, "blur"), "sigma", 2.5f);
            // The preview is best effort. A null path only leaves the dialog without a preview.
            string preview = TryExportPreview(pics[0]);
            using (var dlg = new EVNERIA.UI.SchematicBlurForm(initial, preview))
            {
                if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK) return;
                ApplyBlur(pics, dlg.Sigma);
            }
        }

        /// <summary>一键景深（背景模糊 + 前景锐化）。</summary>
        public static void RunDofDialog(Ppt.Application app)
        {
            if (!SchematicSlideVersionGuard.OfferSaveBeforeHeavyOp(app, "一键景深")) return;

            // The slide is captured here because ApplyDof may need to scan all of its pictures
            // when blurring the background.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");
            var slide = (Ppt.Slide)app.ActiveWindow.View.Slide;
            var pics = RequirePictures(app);
            // One record seeds all three dialog values: sigma defaults to 3.5, blurring others to
            // true and iris sides to 12.
            var loadedDof = SchematicAdjustStore.TryLoadFirst(pics, "dof");
            string preview = TryExportPreview(pics[0]);
            using (var dlg = new EVNERIA.UI.SchematicDofForm(
                SchematicAdjustStore.GetFloat(loadedDof, "sigma", 3.5f),
                SchematicAdjustStore.GetBool(loadedDof, "others", true),
                preview,
                SchematicAdjustStore.GetInt(loadedDof, "iris", 12)))
            {
                if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK) return;
                // With BlurOthersOnSlide the selected pictures stay sharp and every other picture
                // on the slide is blurred. Otherwise each selected picture gets a blurred copy
                // placed beneath it.
                ApplyDof(slide, pics, dlg.Sigma, dlg.BlurOthersOnSlide, dlg.IrisSides);
                foreach (var sh in pics)
                {
                    // The record is saved on the selected shapes after ApplyDof. Neither branch
                    // replaces them, so the record stays with the pictures the user picked and
                    // seeds the next run.
                    SchematicAdjustStore.Save(sh, "dof", new Dictionary<string, string>
                    {
                        ["sigma"] = dlg.Sigma.ToString(CultureInfo.InvariantCulture),
                        ["others"] = dlg.BlurOthersOnSlide ? "1" : "0",
                        ["iris"] = dlg.IrisSides.ToString(CultureInfo.InvariantCulture)
                    });
                }
            }
        }

        /// <summary>橡皮擦。</summary>
        public static void RunEraserDialog(Ppt.Application app)
        {
            RunPaintToolsDialog(app, SchematicPaintToolKind.Eraser);
        }

        /// <summary>局部增亮 / 加暗 / 橡皮擦。</summary>
        public static void RunPaintToolsDialog(Ppt.Application app, SchematicPaintToolKind initial =
            SchematicPaintToolKind.Dodge)
        {
            var pics = RequirePictures(app);
            // The paint editor works on one file, so a multi-selection is refused rather than
            // handled for only the first picture.
            if (pics.Count != 1) throw new InvalidOperationException("局部画笔请一次只选中一张图片。");
            var pic = pics[0];
            bool temp;
            // temp reports whether the returned file was created just for this call. The finally
            // block deletes the file only in that case.
            string path = SchematicPictureIo.AcquireProcessSource(pic, out temp);
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    throw new InvalidOperationException("无法读取图片底片。");
                using (var dlg = new EVNERIA.UI.SchematicPaintToolsForm(path, initial))
                {
                    // Cancel, or OK without a result file, leaves the slide untouched.
                    if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK || string.IsNullOrEmpty(dlg.ResultPngPath)) return;
                    var slide = (Ppt.Slide)app.ActiveWindow.View.Slide;
                    // The edited PNG takes the old picture's place and box. Rebinding the origin
                    // makes later effects start from this edited image.
                    var np = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, dlg.ResultPngPath, 0, 0, 0, 0);
                    if (np != null)
                    {
                        SchematicOriginStore.RebindOriginFromPng(np, dlg.ResultPngPath);
                        // The tag records the tool the dialog opened with, lower-cased. For
                        // example, Eraser gives "paint_eraser".
                        SchematicPictureIo.SetTag(np, "EVNERIA_SCHEMATIC_FX", "paint_" + initial.ToString().ToLowerInvariant());
                    }
                    SchematicPictureIo.TryDelete(dlg.ResultPngPath);
                }
            }
            finally
            {
                if (temp) SchematicPictureIo.TryDelete(path);
            }
        }

        /// <summary>图片裁剪。</summary>
        public static void RunCropDialog(Ppt.Application app)
        {
            var pics = RequirePictures(app);
            if (pics.Count != 1) throw new InvalidOperationException("裁剪请一次只选中一张图片。");
            var pic = pics[0];
            bool temp;
            string path = SchematicPictureIo.AcquireProcessSource(pic, out temp);
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    throw new InvalidOperationException("无法读取图片底片。");
                using (var dlg = new EVNERIA.UI.SchematicCropForm(path))
                {
                    if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK || string.IsNullOrEmpty(dlg.ResultPngPath)) return;
                    var slide = (Ppt.Slide)app.ActiveWindow.View.Slide;
                    // The box is first cut down to the crop rectangle, so the cropped picture keeps its scale.
                    var c = dlg.CropFraction;
                    ((dynamic)pic).LockAspectRatio = MsoFalse;
                    // Left and Top move by fractions of the old size, so they must be set before
                    // Width and Height shrink. Example: width 400 and X 0.25 move Left by 100, and
                    // then Width 0.5 makes the box 200 wide.
                    pic.Left += pic.Width * c.X;
                    pic.Top += pic.Height * c.Y;
                    pic.Width *= c.Width;
                    pic.Height *= c.Height;
                    // The cropped PNG is fitted into the already reduced box, so it keeps the
                    // on-slide scale it had before cropping.
                    var np = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, dlg.ResultPngPath, 0, 0, 0, 0);
                    if (np != null)
                    {
                        SchematicOriginStore.RebindOriginFromPng(np, dlg.ResultPngPath);
                        SchematicPictureIo.SetTag(np, "EVNERIA_SCHEMATIC_FX", "crop");
                    }
                    SchematicPictureIo.TryDelete(dlg.ResultPngPath);
                }
            }
            finally
            {
                if (temp) SchematicPictureIo.TryDelete(path);
            }
        }

        /// <summary>万能蒙版。无选中时是图层蒙版；选中图片为变换底图；选中形状为蒙版来源（自动转图）；图+形 = 初始蒙版。</summary>
        public static void RunMaskBlurDialog(Ppt.Application app, SchematicMaskEffectKind? initialKind = null)
        {
            // The primary selection is tried first; the full selection is only the fallback when
            // that yields nothing.
            var picked = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (picked == null || picked.Count == 0)
                picked = ShapePictureHelper.CollectSelectedShapes(app);
            // Pictures and non-picture shapes are split. At most one picture is the base, and the
            // shapes become the starting mask.
            var pics = picked.Where(ShapePictureHelper.IsPictureShape).ToList();
            var overlays = picked.Where(s => !ShapePictureHelper.IsPictureShape(s)).ToList();

            if (pics.Count == 0)
            {
                // 纯形状进蒙版：自动转为图片（与形状选区栅格化同款），无需先手动「图转图」
                if (overlays.Count >= 1)
                {
                    // With only shapes selected, the first shape is turned into the base picture
                    // in place, and any remaining shapes still serve as the initial mask.
                    var raster = SchematicRasterizeSelection.TryRasterizeShapeInPlace(overlays[0]);
                    if (raster == null)
                        throw new InvalidOperationException("图层蒙版请选中一张图片；或选中形状（将自动转为图片）。");
                    pics = new List<Ppt.Shape> { raster };
                    overlays = overlays.Skip(1).ToList();
                }
                else
                    pics = RequirePictures(app);
            }

            // More than one picture, or none after rasterizing, is refused here.
            if (pics.Count != 1) throw new InvalidOperationException("图层蒙版请选中一张图片；也可同时选中形状作初始蒙版。仅选形状时将自动转为图片。");
            var pic = pics[0];
            bool tempProc;
            string path = SchematicPictureIo.AcquireProcessSource(pic, out tempProc);
            string prefillMask = null;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    throw new InvalidOperationException("无法读取图片底片。");
                if (overlays.Count > 0)
                {
                    int w, h;
                    // The bitmap is opened only to read its size and is disposed at once, so the
                    // mask is built at the source image's pixel size.
                    using (var bmp = new System.Drawing.Bitmap(path)) { w = bmp.Width; h = bmp.Height; }
                    // prefillMask stays null when no shapes are selected, and the dialog then
                    // opens without a starting mask.
                    prefillMask = SchematicShapeMaskBuilder.TryBuildMaskPng(pic, overlays, w, h);
                }

                using (var dlg = new EVNERIA.UI.SchematicUniversalMaskForm(path, prefillMask, initialKind))
                {
                    if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK || string.IsNullOrEmpty(dlg.ResultPngPath)) return;
                    var slide = (Ppt.Slide)app.ActiveWindow.View.Slide;
                    var np = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, dlg.ResultPngPath, 0, 0, 0, 0);
                    if (np != null)
                    {
                        SchematicOriginStore.RebindOriginFromPng(np, dlg.ResultPngPath);
                        SchematicPictureIo.SetTag(np, "EVNERIA_SCHEMATIC_FX", "mask");
                    }
                    SchematicPictureIo.TryDelete(dlg.ResultPngPath);
                }
            }
            finally
            {
                if (tempProc) SchematicPictureIo.TryDelete(path);
                // The prefilled mask file is always deleted, whether the dialog was accepted,
                // cancelled or threw.
                SchematicPictureIo.TryDelete(prefillMask);
            }
        }

        /// <summary>透明度蒙版（即旧「图层蒙版」预设：线性渐隐）。</summary>
        public static void RunOpacityMaskDialog(Ppt.Application app)
        {
            RunMaskBlurDialog(app, SchematicMaskEffectKind.Fade);
        }

        /// <summary>放大镜。</summary>
        public static void RunLoupeDialog(Ppt.Application app)
        {
            var pics = RequirePictures(app);
            if (pics.Count != 1) throw new InvalidOperationException("放大镜请一次只选中一张源图片。");
            string preview = TryExportPreview(pics[0]);
            // The loupe always opens with zoom 2.5, a sample of 0.28 of the short side and a round
            // frame. Nothing is loaded from stored settings.
            using (var dlg = new EVNERIA.UI.SchematicLoupeForm(2.5f, 0.28f, true, preview))
            {
                if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK) return;
                CreateLoupe(app, pics[0], dlg.Zoom, dlg.RoiFraction, dlg.Circular);
            }
        }

        /// <summary>局部暗角。</summary>
        public static void RunVignetteDialog(Ppt.Application app)
        {
            var pics = RequirePictures(app);
            // All four sliders come from one "vignette" record on the first picture. Each defaults
            // to 50 except roundness, which defaults to 0.
            var loadedV = SchematicAdjustStore.TryLoadFirst(pics, "vignette");
            string preview = TryExportPreview(pics[0]);
            using (var dlg = new EVNERIA.UI.SchematicVignetteForm(
                SchematicAdjustStore.GetFloat(loadedV, "amount", 50f),
                SchematicAdjustStore.GetFloat(loadedV, "mid", 50f),
                SchematicAdjustStore.GetFloat(loadedV, "round", 0f),
                SchematicAdjustStore.GetFloat(loadedV, "feather", 50f),
                preview))
            {
                if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK) return;
                ApplyVignette(pics, dlg.Amount, dlg.Midpoint, dlg.Roundness, dlg.Feather);
            }
        }

        /// <summary>形状光效（柔化边缘、阴影、外发光、内发光）。</summary>
        public static void RunSoftFxDialog(Ppt.Application app)
        {
            var targets = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            // Works on any selected shapes, pictures or not. Each effect is set through its own
            // guarded helper, so an object that lacks a property skips just that effect.
            if (targets.Count == 0) throw new InvalidOperationException("请先选中对象。");
            using (var dlg = new EVNERIA.UI.SchematicSoftFxForm(8f, true, true, true, false, 18f, 0x66CCFF))
            {
                if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK) return;
                foreach (var sh in targets)
                {
                    if (dlg.ApplySoftEdge) TrySoftEdge(sh, dlg.SoftEdgePt);
                    if (dlg.ApplyShadow)
                        TryShadow(sh, dlg.ShadowOpacity, dlg.ShadowAngle, dlg.ShadowDistance, dlg.ShadowSize);
                    if (dlg.ApplyOuterGlow)
                        TryOuterGlow(sh, dlg.GlowRadiusPt, dlg.GlowRgb, dlg.GlowOpacity, dlg.GlowSpread);
                    // Outer and inner glow both write the shape's single Glow, so when both boxes
                    // are ticked the inner-glow values are written last and remain.
                    if (dlg.ApplyInnerGlow)
                        TryInnerGlow(sh, dlg.GlowRadiusPt, dlg.GlowRgb, dlg.GlowOpacity, dlg.InnerFromCenter);
                }
            }
        }

        /// <summary>方向模糊。</summary>
        public static void RunMotionBlurDialog(Ppt.Application app)
        {
            var pics = RequirePictures(app);
            // Stored angle and length seed the dialog and default to 0 degrees and 18 pixels.
            var lt = SchematicAdjustStore.TryLoadFirst(pics, "motion_blur");
            string preview = TryExportPreview(pics[0]);
            using (var dlg = new EVNERIA.UI.SchematicMotionBlurForm(
                SchematicAdjustStore.GetFloat(lt, "angle", 0f),
                SchematicAdjustStore.GetInt(lt, "len", 18),
                preview))
            {
                if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK) return;
                ApplyMotionBlur(pics, dlg.AngleDeg, dlg.LengthPx);
            }
        }

        /// <summary>添加噪点。</summary>
        public static void RunNoiseDialog(Ppt.Application app)
        {
            var pics = RequirePictures(app);
            var lt = SchematicAdjustStore.TryLoadFirst(pics, "noise");
            string preview = TryExportPreview(pics[0]);
            using (var dlg = new EVNERIA.UI.SchematicNoiseForm(
                SchematicAdjustStore.GetFloat(lt, "amount", 12f), preview))
            {
                if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK) return;
                // The Gaussian and monochrome choices are not seeded from the record, though
                // ApplyNoise stores them.
                ApplyNoise(pics, dlg.Amount, dlg.GaussianDistribution, dlg.Monochromatic);
            }
        }

        /// <summary>参考文稿封面尺寸，可选出血与文本安全区。</summary>
        public static void RunCoverCanvasDialog(Ppt.Application app)
        {
            if (app?.ActivePresentation == null)
                throw new InvalidOperationException("请先打开演示文稿。");
            using (var dlg = new EVNERIA.UI.SchematicCoverCanvasForm())
            {
                // Returns without changes when no preset was chosen, even after OK.
                if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK || dlg.SelectedPreset == null) return;
                ApplyCoverCanvas(app, dlg.SelectedPreset, dlg.AddSafeZone, dlg.BleedMm);
            }
        }

        /// <summary>强调缩放（选中对象相对中心放大）。</summary>
        public static void RunEmphasisZoomDialog(Ppt.Application app)
        {
            var targets = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            // Scaling acts on every selected object. The optional blur considers only the pictures
            // among them.
            if (targets.Count == 0) throw new InvalidOperationException("请先选中要强调的对象。");
            using (var dlg = new EVNERIA.UI.SchematicEmphasisForm(1.18f, false, 3f))
            {
                if (EVNERIA.UI.OfficeModalHelper.ShowDialog(dlg) != SWF.DialogResult.OK) return;
                foreach (var sh in targets)
                    ScaleAboutCenter(sh, dlg.Scale);

                if (dlg.BlurOthers)
                {
                    if (app.ActiveWindow?.View?.Slide != null)
                    {
                        var slide = (Ppt.Slide)app.ActiveWindow.View.Slide;
                        var fgPictures = targets.Where(ShapePictureHelper.IsPictureShape).ToList();
                        // The scaled pictures are the sharp foreground, and every other picture on
                        // the slide is blurred with the dialog's sigma. If no picture was
                        // selected, nothing is blurred.
                        if (fgPictures.Count > 0) ApplyDof(slide, fgPictures, dlg.BlurSigma, true);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the PNG a picture would be processed from, for dialog previews. Any failure
        /// becomes null, so a missing preview never stops the command.
        /// </summary>
        private static string TryExportPreview(Ppt.Shape pic)
        {
            try
            {
                return pic == null ? null : SchematicOriginStore.ResolveSourcePngForProcess(pic);
            }
            catch { return null; }
        }

        /// <summary>
        /// Replaces one picture with a processed copy and returns the new shape, or null when the
        /// picture has no slide parent, the image is empty or replacement fails.
        /// </summary>
        private static Ppt.Shape ProcessPictureFromOrigin(Ppt.Shape pic, Action<Mat> op, string fxTag,
            string adjustKind = null, Dictionary<string, string> adjust = null)
        {
            if (pic == null || op == null) return null;
            var slide = pic.Parent as Ppt.Slide;
            if (slide == null) return null;

            string src = SchematicOriginStore.ResolveSourcePngForProcess(pic);
            // The origin path is kept so the replacement still points at the first unprocessed
            // image and not at an intermediate result.
            string originPath = SchematicOriginStore.TryGetOriginPath(pic) ?? src;

            bool hasAdjust = adjust != null && !string.IsNullOrEmpty(adjustKind);
            // Settings are saved and pushed onto the old shape first because the replay below
            // reads the stack from that shape, so it already includes this edit.
            if (hasAdjust)
            {
                SchematicAdjustStore.Save(pic, adjustKind, adjust);
                SchematicAdjustStackService.PushKind(pic, adjustKind);
            }

            // A GUID in "N" form gives a unique temp name, so repeated or parallel runs never
            // overwrite each other's file.
            string tmp = Path.Combine(Path.GetTempPath(), "evneria_fx_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                Mat alpha = null;
                try
                {
                    using (Mat bgr = SchematicPictureIo.ReadForProcess(src, out alpha))
                    {
                        if (bgr.Empty()) return null;
                        // With settings the whole stack is replayed, which is why the op lambda
                        // runs only for calls without an adjust record.
                        if (hasAdjust)
                            SchematicAdjustStackService.ReplayAllInPlace(bgr, pic, alpha);
                        else
                            op(bgr);
                        SchematicPictureIo.WritePngPreservingAlpha(tmp, bgr, alpha);
                    }
                }
                finally
                {
                    // The alpha plane comes out through an out parameter, so it is disposed
                    // separately from the colour image, in a finally that also runs when the image
                    // is empty.
                    alpha?.Dispose();
                }

                var np = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, tmp, 0, 0, 0, 0);
                if (np == null) return null;
                if (!string.IsNullOrEmpty(originPath))
                    SchematicPictureIo.SetTag(np, "EVNERIA_SCHEMATIC_ORIGIN", originPath);
                SchematicPictureIo.SetTag(np, "EVNERIA_SCHEMATIC_FX", fxTag);
                // The record and stack entry are written again on the replacement shape, so the
                // next edit or replay finds them there.
                if (hasAdjust)
                {
                    SchematicAdjustStore.Save(np, adjustKind, adjust);
                    SchematicAdjustStackService.PushKind(np, adjustKind);
                }
                return np;
            }
            finally
            {
                // The temp PNG is deleted in every case, including early returns and exceptions.
                SchematicPictureIo.TryDelete(tmp);
            }
        }

        private static List<Ppt.Shape> RequirePictures(Ppt.Application app)
        {
            return SchematicRasterizeSelection.RequirePicturesOrRasterize(app);
        }

        private static void ApplyBlur(IList<Ppt.Shape> pics, float sigma, int irisSides = 0)
        {
            // Sigma is clamped to 0.3 through 250. For example, 0.1 becomes 0.3 and 300 becomes
            // 250.
            sigma = Math.Max(0.3f, Math.Min(250f, sigma));
            // The tag keeps at most two decimals, so 3.456 becomes "3.46". The replay record keeps
            // the full value in sRaw.
            string sig = sigma.ToString("0.##", CultureInfo.InvariantCulture);
            string sRaw = sigma.ToString(CultureInfo.InvariantCulture);
            // The loop runs over a copy because each picture is replaced during the loop.
            foreach (var pic in pics.ToList())
            {
                var np = ProcessPictureFromOrigin(pic, mat =>
                {
                    if (irisSides > 0)
                        SchematicProPictureOps.LensBlurInPlace(mat, sigma, irisSides, 0.15f);
                    else
                        SchematicPictureIo.GaussianBlurInPlace(mat, sigma);
                }, fxTag: irisSides > 0 ? "dof" : "blur",
                   adjustKind: irisSides > 0 ? "lens_blur" : "blur",
                   // The replay runs instead of op, so an iris is stored as a lens-blur entry in
                   // its iris code (3 is 12 sides, 2 is 5, 1 is 8, 0 is 6).
                   adjust: irisSides > 0
                       ? new Dictionary<string, string>
                       {
                           ["radius"] = sRaw,
                           ["iris"] = (irisSides == 12 ? 3 : irisSides == 5 ? 2 : irisSides == 8 ? 1 : 0).ToString(CultureInfo.InvariantCulture),
                           ["spec"] = "15"
                       }
                       : new Dictionary<string, string> { ["sigma"] = sRaw });
                if (np != null)
                    SchematicPictureIo.SetTag(np, "EVNERIA_SCHEMATIC_BLUR_SIGMA", sig);
            }
        }

        /// <summary>
        /// Either blurs every other picture on the slide or adds a blurred underlay beneath each
        /// foreground picture. Sigma is clamped to the same range as ApplyBlur.
        /// </summary>
        private static void ApplyDof(Ppt.Slide slide, IList<Ppt.Shape> foreground, float sigma, bool blurOthers,
            int irisSides = 0)
        {
            sigma = Math.Max(0.3f, Math.Min(250f, sigma));
            var fgIds = new HashSet<int>();
            foreach (var f in foreground)
            {
                // Shapes whose Id cannot be read are left out, which only means they cannot be
                // excluded from the background blur.
                try { fgIds.Add(f.Id); } catch { }
            }

            if (!blurOthers)
            {
                foreach (var fg in foreground.ToList())
                    TryCreateBlurredUnderlay(fg, sigma, irisSides);
                return;
            }

            foreach (var pic in CollectPicturesOnSlide(slide))
            {
                try { if (fgIds.Contains(pic.Id)) continue; }
                catch { continue; }
                // Each background picture goes through ApplyBlur alone, so it gets its own blur or
                // lens-blur record and tags.
                ApplyBlur(new List<Ppt.Shape>(new[] { pic }), sigma, irisSides);
            }
        }

        /// <summary>
        /// Collects the slide's picture shapes into a list that is complete before any replacement
        /// starts, so new shapes are never revisited.
        /// </summary>
        private static List<Ppt.Shape> CollectPicturesOnSlide(Ppt.Slide slide)
        {
            var list = new List<Ppt.Shape>();
            if (slide?.Shapes == null) return list;
            // The shapes collection is 1-based, and items that throw when read are skipped.
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                try
                {
                    var sh = slide.Shapes[i];
                    if (ShapePictureHelper.IsPictureShape(sh)) list.Add(sh);
                }
                catch { }
            }
            return list;
        }

        /// <summary>前景下方加一张同位模糊底图。</summary>
        private static void TryCreateBlurredUnderlay(Ppt.Shape fg, float sigma, int irisSides = 0)
        {
            try
            {
                var slide = fg.Parent as Ppt.Slide;
                if (slide == null) return;
                string src = SchematicOriginStore.ResolveSourcePngForProcess(fg);
                string tmp = Path.Combine(Path.GetTempPath(), "evneria_dof_" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    Mat alpha = null;
                    try
                    {
                        using (Mat bgr = SchematicPictureIo.ReadForProcess(src, out alpha))
                        {
                            if (bgr.Empty()) return;
                            bool hasAlpha = alpha != null && !alpha.Empty();
                            // Colours are multiplied by alpha before blurring so transparent
                            // pixels do not smear their colour into the soft edge, and they are
                            // divided back afterwards.
                            if (hasAlpha) SchematicPictureIo.PremultiplyRgbInPlace(bgr, alpha);
                            if (irisSides > 0)
                            {
                                SchematicProPictureOps.LensBlurInPlace(bgr, sigma, irisSides, 0.15f);
                                // Alpha always gets a Gaussian blur, even with the lens blur, so
                                // the underlay's edge softens by the same sigma as its colours.
                                if (hasAlpha)
                                    SchematicPictureIo.GaussianBlurInPlace(alpha, sigma);
                            }
                            else
                            {
                                SchematicPictureIo.GaussianBlurInPlace(bgr, sigma);
                                if (hasAlpha)
                                    SchematicPictureIo.GaussianBlurInPlace(alpha, sigma);
                            }
                            if (hasAlpha) SchematicPictureIo.UnpremultiplyRgbInPlace(bgr, alpha);
                            SchematicPictureIo.WritePngPreservingAlpha(tmp, bgr, alpha);
                        }
                    }
                    finally
                    {
                        alpha?.Dispose();
                    }

                    // 后期绑定：Shapes.AddPicture 以 object 方式调用
                    Ppt.Shape bg = (Ppt.Shape)((dynamic)slide).Shapes.AddPicture(tmp, MsoFalse, MsoTrue,
                        fg.Left - 6f, fg.Top - 6f, fg.Width + 12f, fg.Height + 12f);
                    SchematicPictureIo.SetTag(bg, "EVNERIA_SCHEMATIC_FX", "dof_under");
                    // Sending the underlay back and then bringing the foreground to the front
                    // keeps the sharp picture above its blurred copy.
                    try { ((dynamic)bg).ZOrder(3); /* msoSendBackward */ } catch { }
                    try { ((dynamic)fg).ZOrder(0); /* msoBringToFront */ } catch { }
                }
                finally
                {
                    SchematicPictureIo.TryDelete(tmp);
                }
            }
            catch { }
        }

        private static void ApplyVignette(IList<Ppt.Shape> pics, float amount, float midpoint, float roundness, float feather)
        {
            // One dictionary is shared by every picture, since all of them get the same settings.
            var dict = new Dictionary<string, string>
            {
                ["amount"] = amount.ToString(CultureInfo.InvariantCulture),
                ["mid"] = midpoint.ToString(CultureInfo.InvariantCulture),
                ["round"] = roundness.ToString(CultureInfo.InvariantCulture),
                ["feather"] = feather.ToString(CultureInfo.InvariantCulture)
            };
            foreach (var pic in pics.ToList())
            {
                ProcessPictureFromOrigin(pic, mat =>
                    SchematicPictureIo.ApplyVignetteInPlace(mat, amount, midpoint, roundness, feather),
                    fxTag: "vignette", adjustKind: "vignette", adjust: dict);
            }
        }

        private static void CreateLoupe(Ppt.Application app, Ppt.Shape source, float zoom, float roiFraction, bool circular)
        {
            // Zoom is held to 1.2 through 6 and the sample fraction to 0.12 through 0.55.
            zoom = Math.Max(1.2f, Math.Min(6f, zoom));
            roiFraction = Math.Max(0.12f, Math.Min(0.55f, roiFraction));
            var slide = (Ppt.Slide)app.ActiveWindow.View.Slide;
            string src = SchematicOriginStore.ResolveSourcePngForProcess(source);
            string tmp = Path.Combine(Path.GetTempPath(), "evneria_loupe_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (var bgr = SchematicPictureIo.ReadBgr(src))
                {
                    if (bgr.Empty()) throw new InvalidOperationException("无法读取源图。");
                    // The pixel sample is a centred square: a fraction of the shorter side, at
                    // least 16 pixels. For example, 800×600 at 0.28 gives cw 168 at (316,216).
                    int cw = (int)(Math.Min(bgr.Cols, bgr.Rows) * roiFraction);
                    cw = Math.Max(16, cw);
                    int cx0 = Math.Max(0, (bgr.Cols - cw) / 2);
                    int cy0 = Math.Max(0, (bgr.Rows - cw) / 2);
                    // These trims only act when the 16-pixel minimum is larger than the image, and
                    // they keep the rectangle inside it.
                    if (cx0 + cw > bgr.Cols) cw = bgr.Cols - cx0;
                    if (cy0 + cw > bgr.Rows) cw = bgr.Rows - cy0;

                    using (var roi = new Mat(bgr, new OpenCvSharp.Rect(cx0, cy0, cw, cw)))
                    using (var scaled = new Mat())
                    {
                        // Output pixels are the sample times the zoom, at least 32. For example,
                        // 168 at zoom 2.5 gives a 420-pixel PNG.
                        int outSz = Math.Max(32, (int)(cw * zoom));
                        Cv2.Resize(roi, scaled, new OpenCvSharp.Size(outSz, outSz), 0, 0, InterpolationFlags.Cubic);
                        SchematicPictureIo.WritePng(tmp, scaled);
                    }
                }

                // The callout's side is the sampled side times the zoom. It sits at 62% of the source
                // width from the left and is lifted by 15% of its own size above the source top,
                // so it overlaps the upper right corner.
                float lw = Math.Min(source.Width, source.Height) * roiFraction * zoom;
                float lx = source.Left + source.Width * 0.62f;
                float ly = source.Top - lw * 0.15f;
                Ppt.Shape img = (Ppt.Shape)((dynamic)slide).Shapes.AddPicture(tmp, MsoFalse, MsoTrue, lx, ly, lw, lw);
                SchematicPictureIo.SetTag(img, "EVNERIA_SCHEMATIC_LOUPE", "1");
                SchematicPictureIo.SetTag(img, "EVNERIA_SCHEMATIC_FX", "loupe");

                Ppt.Shape ring = null;
                try
                {
                    // The frame has the callout's exact box, with no fill and a white line. A
                    // failed shadow still keeps the frame.
                    if (!circular)
                        ring = (Ppt.Shape)((dynamic)slide).Shapes.AddShape(1, lx, ly, lw, lw);
                    else
                        ring = (Ppt.Shape)((dynamic)slide).Shapes.AddShape(MsoShapeOval, lx, ly, lw, lw);
                    dynamic r = ring;
                    r.Fill.Visible = MsoFalse;
                    r.Line.Visible = MsoTrue;
                    r.Line.ForeColor.RGB = 0xFFFFFF;
                    r.Line.Weight = 2.5f;
                    try { r.Shadow.Visible = MsoTrue; r.Shadow.Transparency = 0.45f; r.Shadow.OffsetX = 3f; r.Shadow.OffsetY = 3f; r.Shadow.Blur = 8f; } catch { }
                }
                catch { }

                try
                {
                    // The reference frame marks the sampled square in slide points. It uses the
                    // same centred fraction as the pixel crop, so for the example above it is 84
                    // points wide.
                    float refW = Math.Min(source.Width, source.Height) * roiFraction;
                    float refL = source.Left + (source.Width - refW) * 0.5f;
                    float refT = source.Top + (source.Height - refW) * 0.5f;
                    Ppt.Shape refRing;
                    if (!circular)
                        refRing = (Ppt.Shape)((dynamic)slide).Shapes.AddShape(1, refL, refT, refW, refW);
                    else
                        refRing = (Ppt.Shape)((dynamic)slide).Shapes.AddShape(MsoShapeOval, refL, refT, refW, refW);
                    dynamic refObj = refRing;
                    refObj.Fill.Visible = MsoFalse;
                    refObj.Line.ForeColor.RGB = 0x317DED;
                    refObj.Line.Weight = 1.5f;
                    SchematicPictureIo.SetTag(refRing, "EVNERIA_SCHEMATIC_LOUPE", "roi");
                }
                catch { }

                // Only the callout and its frame are grouped. The reference frame stays separate
                // on the source, and if the frame failed the callout stays ungrouped.
                if (ring != null)
                {
                    try
                    {
                        slide.Shapes.Range(new object[] { img.Name, ring.Name }).Group();
                    }
                    catch { }
                    return;
                }
            }
            finally
            {
                SchematicPictureIo.TryDelete(tmp);
            }
        }

        /// <summary>
        /// Stores angle and length and rewrites each selected picture through
        /// ProcessPictureFromOrigin.
        /// </summary>
        private static void ApplyMotionBlur(IList<Ppt.Shape> pics, float angleDeg, int lengthPx)
        {
            var dict = new Dictionary<string, string>
            {
                ["angle"] = angleDeg.ToString(CultureInfo.InvariantCulture),
                ["len"] = lengthPx.ToString(CultureInfo.InvariantCulture)
            };
            foreach (var pic in pics.ToList())
            {
                ProcessPictureFromOrigin(pic, mat =>
                    SchematicPictureIo.MotionBlurInPlace(mat, angleDeg, lengthPx),
                    fxTag: "motionblur", adjustKind: "motion_blur", adjust: dict);
            }
        }

        private static void ApplyNoise(IList<Ppt.Shape> pics, float amount, bool gaussian, bool mono)
        {
            var dict = new Dictionary<string, string>
            {
                ["amount"] = amount.ToString(CultureInfo.InvariantCulture),
                ["gauss"] = gaussian ? "1" : "0",
                ["mono"] = mono ? "1" : "0"
            };
            foreach (var pic in pics.ToList())
            {
                ProcessPictureFromOrigin(pic, mat =>
                    SchematicPictureIo.AddNoiseInPlace(mat, amount, gaussian, mono),
                    fxTag: "noise", adjustKind: "noise", adjust: dict);
            }
        }

        private static void ApplyCoverCanvas(Ppt.Application app, SchematicCoverPreset preset, bool addSafeZone, float bleedMm)
        {
            var pres = app.ActivePresentation;
            // Bleed arrives in millimetres and is converted to centimetres, and negative values
            // count as none. It is added on both sides, so a 20 cm width with 3 mm bleed becomes
            // 20.6 cm.
            float bleed = Math.Max(0f, bleedMm) / 10f;
            float w = (float)ImageArrangeService.CmToPoints(preset.WidthCm + bleed * 2f);
            float h = (float)ImageArrangeService.CmToPoints(preset.HeightCm + bleed * 2f);
            try
            {
                pres.PageSetup.SlideWidth = w;
                pres.PageSetup.SlideHeight = h;
            }
            catch (Exception ex)
            {
                // A failure to resize the slide is raised again with the message attached, while
                // safe-zone failures below are swallowed.
                throw new InvalidOperationException("无法设置幻灯片尺寸：" + ex.Message);
            }

            // The safe zone needs a slide in view. Without one, only the slide size changes.
            if (!addSafeZone || app.ActiveWindow?.View?.Slide == null) return;
            var slide = (Ppt.Slide)app.ActiveWindow.View.Slide;
            // The band spans the full width at the top and is 12% of the slide height, so a
            // 540-point slide gives a 64.8-point band.
            float sw = h * 0.12f;
            try
            {
                Ppt.Shape sh = (Ppt.Shape)((dynamic)slide).Shapes.AddShape(1, 0f, 0f, w, sw);
                sh.Name = "CoverSafeZone_Title";
                dynamic d = sh;
                d.Fill.Visible = MsoTrue;
                d.Fill.Solid();
                d.Fill.ForeColor.RGB = 0x317DED;
                d.Fill.Transparency = 0.82f;
                d.Line.Visible = MsoTrue;
                d.Line.ForeColor.RGB = 0x317DED;
                d.Line.Weight = 1f;
                d.Line.DashStyle = 4; // msoLineDash
                SchematicPictureIo.SetTag(sh, "EVNERIA_SCHEMATIC_FX", "cover_safe");
                try { d.ZOrder(0); /* msoBringToFront */ } catch { }
            }
            catch { }
        }

        private static void ScaleAboutCenter(Ppt.Shape sh, float scale)
        {
            // Scale is held to 1.02 through 2.5, so the command always enlarges.
            scale = Math.Max(1.02f, Math.Min(2.5f, scale));
            float cx = sh.Left + sh.Width * 0.5f;
            float cy = sh.Top + sh.Height * 0.5f;
            // Both sizes are taken first: with the aspect ratio locked, setting Width already
            // scales Height.
            float w = sh.Width * scale, h = sh.Height * scale;
            sh.Width = w;
            sh.Height = h;
            // Centring uses the size the shape actually took, not w and h, so it stays centred if
            // the host adjusted the size. For example, 100×50 at (0,0) with scale 1.2 becomes
            // 120×60 at (-10,-5).
            sh.Left = cx - sh.Width * 0.5f;
            sh.Top = cy - sh.Height * 0.5f;
        }

        private static void TrySoftEdge(Ppt.Shape shape, float radiusPt)
        {
            // Negative radii become 0, and objects without a soft edge are skipped silently.
            try { ((dynamic)shape).SoftEdge.Radius = Math.Max(0f, radiusPt); }
            catch { }
        }

        private static void TryShadow(Ppt.Shape shape, float opacityPercent, float angleDeg, float distancePt, float sizePt)
        {
            try
            {
                dynamic sh = ((dynamic)shape).Shadow;
                sh.Visible = MsoTrue;
                sh.Style = 1;
                // Opacity in percent becomes transparency: 70 gives 0.3, and values outside 0
                // through 100 are clamped.
                sh.Transparency = Math.Max(0f, Math.Min(1f, 1f - opacityPercent / 100f));
                double rad = angleDeg * Math.PI / 180.0;
                sh.OffsetX = (float)(Math.Cos(rad) * distancePt);
                // Y is negated because slide coordinates grow downward. 45 degrees at 10 points
                // gives offsets of about 7.07 and -7.07, up and to the right.
                sh.OffsetY = (float)(-Math.Sin(rad) * distancePt);
                sh.Blur = Math.Max(0f, sizePt);
            }
            catch { }
        }

        private static void TryOuterGlow(Ppt.Shape shape, float sizePt, int rgb, float opacityPercent, float spreadPercent)
        {
            try
            {
                dynamic g = ((dynamic)shape).Glow;
                // Spread, clamped to 0 through 100, widens the radius by up to half. For example,
                // 18 points with spread 50 gives 22.5, and the result is never below 1.
                float r = Math.Max(1f, sizePt * (1f + Math.Max(0f, Math.Min(100f, spreadPercent)) / 200f));
                g.Radius = r;
                g.Transparency = Math.Max(0f, Math.Min(1f, 1f - opacityPercent / 100f));
                // ToOle turns the colour into the integer with red in the low byte that the Office
                // colour property takes.
                g.Color.RGB = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(rgb)); // rgb is 0xRRGGBB
            }
            catch
            {
                // If the glow cannot be set, a soft edge of half the size is used instead, so the
                // object still gets some effect.
                TrySoftEdge(shape, sizePt * 0.5f);
            }
        }

        private static void TryInnerGlow(Ppt.Shape shape, float sizePt, int rgb, float opacityPercent, bool fromCenter)
        {
            // Inner glow is approximated with a soft edge plus a glow. With size 18, the edge is
            // 21.6 points from the centre or 12.6 otherwise, with floors of 4 and 2.
            float amt = fromCenter ? Math.Max(4f, sizePt * 1.2f) : Math.Max(2f, sizePt * 0.7f);
            TrySoftEdge(shape, amt);
            try
            {
                dynamic g = ((dynamic)shape).Glow;
                g.Radius = Math.Max(2f, sizePt * (fromCenter ? 0.9f : 0.55f));
                // Opacity counts at only 85%, and transparency never drops below 0.15: 100% gives
                // 0.15, and 50% gives 0.575.
                g.Transparency = Math.Max(0.15f, Math.Min(1f, 1f - opacityPercent / 100f * 0.85f));
                g.Color.RGB = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(rgb)); // rgb is 0xRRGGBB
            }
            catch { }
        }
    }
}
