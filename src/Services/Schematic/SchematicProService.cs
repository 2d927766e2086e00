/*
 * Applies raster adjustments and RGB channel tools to the selected PowerPoint pictures, using
 * OpenCV for the pixel work. Most dialog entry points follow one path: RequirePics supplies the
 * pictures, settings saved on the first picture seed a modal form, and on OK each picture goes
 * through ProcessInPlace. ProcessInPlace reads the source PNG, then either replays the stored
 * adjustment stack or runs a one-off operation, writes a temporary PNG and swaps it in through
 * ReplacePictureKeepBox. Shape tags carry state between calls: the effect tag, the origin path
 * and, for channel slices, the vault file, group id and sizes. SplitChannels writes those slice
 * tags, and MergeChannels and ProcessInPlace read them back. Temporary PNGs are deleted in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using PpAlign = Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment;

namespace EVNERIA.Services.Schematic
{
    /// <summary>模式图像编辑台 · 专业应用服务（OpenCv 直控）。</summary>
    internal static class SchematicProService
    {
        // ================================================================
        // 位图处理（锐化 / 调色 / 预设）
        // ================================================================

        public static void RunSharpenDialog(Application app)
        {
            // The stored sharpen settings and the preview source both come from the first picture
            // only, so a mixed selection opens with the first picture's values.
            var pics = RequirePics(app);
            var saved = SchematicAdjustStore.TryLoadFirst(pics, "sharpen");
            var srcPath = SchematicOriginStore.ResolveSourcePngForProcess(pics[0]);
            using (var dlg = new SchematicSharpenForm(saved, srcPath))
            {
                // Any result other than OK leaves every picture untouched; nothing has been saved
                // to the adjustment store before this point.
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                {
                    return;
                }

                // Params are captured once and shared, so every picture gets the same record saved
                // under the kind sharpen.
                var adj = dlg.CaptureParams();
                foreach (var pic in pics)
                {
                    // ProcessInPlace invokes this lambda only when no adjustment record is given;
                    // here adj is given, so the pixels come from ReplayAllInPlace after the
                    // sharpen kind is saved and pushed.
                    ProcessInPlace(pic, mat =>
                    {
                        if (dlg.UseHighPass)
                        {
                            SchematicProPictureOps.HighPassOverlayInPlace(mat, dlg.RadiusPx, dlg.Amount);
                        }
                        else
                        {
                            SchematicProPictureOps.UnsharpMaskInPlace(mat, dlg.Amount, dlg.RadiusPx, dlg.Threshold);
                        }
                    }, "sharpen", "sharpen", adj);
                }
            }
        }

        public static void RunColorGradeDialog(Application app)
        {
            // A false answer from the guard aborts before the selection is read; colour grade,
            // levels and curves are the only entry points here that ask first.
            if (!SchematicSlideVersionGuard.OfferSaveBeforeHeavyOp(app, "统一色调"))
            {
                return;
            }

            var pics = RequirePics(app);
            var saved = SchematicAdjustStore.TryLoadFirst(pics, "grade");
            var srcPath = SchematicOriginStore.ResolveSourcePngForProcess(pics[0]);
            using (var dlg = new SchematicColorGradeForm(saved, srcPath))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                {
                    return;
                }

                // The dialog's captured params become the stored record, rather than the
                // t/ti/e/c/s dictionary that ApplyGrade builds for presets.
                ApplyGrade(pics, dlg.Temperature, dlg.Tint, dlg.Exposure, dlg.Contrast, dlg.Saturation, dlg.CaptureParams());
            }
        }

        public static void RunHueSaturationDialog(Application app)
        {
            var pics = RequirePics(app);
            var saved = SchematicAdjustStore.TryLoadFirst(pics, "hue_sat");
            var srcPath = SchematicOriginStore.ResolveSourcePngForProcess(pics[0]);
            using (var dlg = new SchematicHueSaturationForm(saved, srcPath))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                {
                    return;
                }

                var adj = dlg.CaptureParams();
                foreach (var pic in pics)
                {
                    // Unlike the other dialogs, this lambda reads the captured record rather than
                    // the form's properties.
                    ProcessInPlace(pic, mat => SchematicProPictureOps.ApplyHueSaturationFromParams(mat, adj), "hue_sat", "hue_sat", adj);
                }
            }
        }

        public static void RunColorBalanceDialog(Application app)
        {
            var pics = RequirePics(app);
            var saved = SchematicAdjustStore.TryLoadFirst(pics, "color_balance");
            var srcPath = SchematicOriginStore.ResolveSourcePngForProcess(pics[0]);
            using (var dlg = new SchematicColorBalanceForm(saved, srcPath))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                {
                    return;
                }

                var adj = dlg.CaptureParams();
                foreach (var pic in pics)
                {
                    // Argument order must match ColorBalanceInPlace's parameter list: shadows,
                    // then midtones, then highlights, each as cyan-red, magenta-green,
                    // yellow-blue, followed by the luminosity flag.
                    ProcessInPlace(pic, mat => SchematicProPictureOps.ColorBalanceInPlace(
                        mat,
                        dlg.ShadowCyanRed, dlg.ShadowMagentaGreen, dlg.ShadowYellowBlue,
                        dlg.MidCyanRed, dlg.MidMagentaGreen, dlg.MidYellowBlue,
                        dlg.HighCyanRed, dlg.HighMagentaGreen, dlg.HighYellowBlue,
                        dlg.PreserveLuminosity), "color_balance", "color_balance", adj);
                }
            }
        }

        /// <summary>
        /// Maps a preset key to fixed temperature, tint, exposure, contrast and saturation values
        /// and grades every selected picture with them. No dialog or save prompt is shown.
        /// </summary>
        public static void ApplyGradePreset(Application app, string presetKey)
        {
            var pics = RequirePics(app);
            float t = 0, ti = 0, e = 0, c = 8, s = 10;
            // The key is lower-cased with the invariant culture, so "Warm" and "WARM" both select
            // warm; a null or unknown key falls to the default branch (-12, 4, 2, 10, 10).
            switch ((presetKey ?? "").ToLowerInvariant())
            {
                case "nature": t = -22; ti = 6; e = 4; c = 12; s = 8; break;
                case "am": t = 8; ti = -10; e = 2; c = 14; s = 16; break;
                case "warm": t = 28; ti = -4; e = 6; c = 10; s = 12; break;
                case "cyan": t = -35; ti = 12; e = 0; c = 16; s = 18; break;
                // Only bwsoft uses a negative saturation, at -100.
                case "bwsoft": t = 0; ti = 0; e = 2; c = 20; s = -100; break;
                default: t = -12; ti = 4; e = 2; c = 10; s = 10; break;
            }

            // No record is passed, so ApplyGrade builds one from these five values.
            ApplyGrade(pics, t, ti, e, c, s);
        }

        /// <summary>
        /// Hands each selected picture to SchematicOriginStore.RestoreOrigin in turn; an exception
        /// on one picture stops the loop and leaves the earlier pictures restored.
        /// </summary>
        public static void RestoreOrigin(Application app)
        {
            var pics = RequirePics(app);
            foreach (var pic in pics)
            {
                SchematicOriginStore.RestoreOrigin(pic);
            }
        }

        /// <summary>
        /// Opens the stack editor for the first selected picture only; the dialog result is
        /// ignored, so this method applies nothing after the form closes.
        /// </summary>
        public static void RunAdjustStackDialog(Application app)
        {
            var pics = RequirePics(app);
            using (var dlg = new SchematicAdjustStackForm(pics[0]))
            {
                OfficeModalHelper.ShowDialog(dlg);
            }
        }

        /// <summary>在图片旁插入原图副本，仅用于对比。</summary>
        public static void CompareWithOrigin(Application app)
        {
            // Comparison works on exactly one picture at a time.
            var pics = RequirePics(app);
            if (pics.Count != 1)
            {
                throw new InvalidOperationException("对比请一次选中一张图片。");
            }

            var pic = pics[0];
            var slide = pic.Parent as Slide;
            // An existing origin path is preferred; EnsureOrigin is asked only when none is
            // recorded, and the result must still point at a file on disk.
            var originPath = SchematicOriginStore.TryGetOriginPath(pic) ?? SchematicOriginStore.EnsureOrigin(pic);
            if (string.IsNullOrEmpty(originPath) || !File.Exists(originPath))
            {
                throw new InvalidOperationException("尚无原图备份。");
            }

            // The slide is used through dynamic, so AddPicture is late-bound on the COM object.
            dynamic s = slide;
            // The copy goes one width plus an 8% gap to the left, and to the right if that would
            // start left of the slide edge. Example: Left 100, Width 300 gives gap 24 and
            // 100-300-24 = -224, so the copy lands at 100+300+24 = 424.
            var gap = pic.Width * 0.08f;
            var shiftLeft = pic.Left - pic.Width - gap;
            if (shiftLeft < 0)
            {
                shiftLeft = pic.Left + pic.Width + gap;
            }

            // AddPicture embeds the file instead of linking it, at the original's size. The copy
            // is tagged origin_compare, and nothing links it back to the source shape.
            Shape copy = s.Shapes.AddPicture(originPath, false, true, shiftLeft, pic.Top, pic.Width, pic.Height);
            copy.Name = "OriginCompare";
            SchematicPictureIo.SetTag(copy, "EVNERIA_SCHEMATIC_FX", "origin_compare");
        }

        public static void RunLevelsDialog(Application app)
        {
            if (!SchematicSlideVersionGuard.OfferSaveBeforeHeavyOp(app, "色阶"))
            {
                return;
            }

            var pics = RequirePics(app);
            // Levels resolves the preview source before the saved params, the reverse of the other
            // dialogs, and its form takes them in that order.
            var srcPath = SchematicOriginStore.ResolveSourcePngForProcess(pics[0]);
            var saved = SchematicAdjustStore.TryLoadFirst(pics, "levels");
            using (var dlg = new SchematicLevelsForm(srcPath, saved))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                {
                    return;
                }

                var adj = dlg.CaptureParams();
                foreach (var pic in pics)
                {
                    ProcessInPlace(pic, mat => SchematicProPictureOps.LevelsInPlace(mat, dlg.Black, dlg.White, dlg.Gamma, dlg.Channel), "levels", "levels", adj);
                }
            }
        }

        public static void RunCurvesDialog(Application app)
        {
            if (!SchematicSlideVersionGuard.OfferSaveBeforeHeavyOp(app, "曲线"))
            {
                return;
            }

            var pics = RequirePics(app);
            var saved = SchematicAdjustStore.TryLoadFirst(pics, "curves");
            var srcPath = SchematicOriginStore.ResolveSourcePngForProcess(pics[0]);
            using (var dlg = new SchematicCurvesForm(saved, srcPath))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                {
                    return;
                }

                var adj = dlg.CaptureParams();
                foreach (var pic in pics)
                {
                    // Four lookup tables are passed: the combined RGB curve plus one per channel.
                    ProcessInPlace(pic, mat => SchematicProPictureOps.CurvesMultiChannelInPlace(mat, dlg.LutRgb, dlg.LutR, dlg.LutG, dlg.LutB), "curves", "curves", adj);
                }
            }
        }

        // ================================================================
        // 外发光 / 镜头模糊
        // ================================================================

        public static void RunOuterGlowRasterDialog(Application app)
        {
            var pics = RequirePics(app);
            var saved = SchematicAdjustStore.TryLoadFirst(pics, "outer_glow");
            using (var dlg = new SchematicRasterOuterGlowForm(saved))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                {
                    return;
                }

                var adj = dlg.CaptureParams();

                foreach (var pic in pics)
                {
                    // 使用 PowerPoint 原生 Glow 属性，不需重导位图
                    ApplyNativeOuterGlow(pic, dlg.SizePt, dlg.Rgb, dlg.Opacity);

                    // The glow is a native shape effect, so the bitmap and the adjustment stack
                    // are untouched. Only the tag and the saved record change, and this dialog
                    // reads that record back the next time it opens.
                    SchematicPictureIo.SetTag(pic, "EVNERIA_SCHEMATIC_FX", "outer_glow");
                    SchematicAdjustStore.Save(pic, "outer_glow", adj);
                }
            }
        }

        /// <summary>
        /// Writes glow settings onto the shape's Glow format through late binding. Radius is
        /// clamped to 0.5..100 points, and opacity becomes transparency: opacity 0.7 gives
        /// Transparency 0.3, and sizePt 150 is cut to 100. Any COM failure is swallowed, leaving
        /// whatever glow the shape had.
        /// </summary>
        private static void ApplyNativeOuterGlow(Shape shape, float sizePt, int rgb, float opacity)
        {
            try
            {
                // Glow radius in points (0.5 - 100.0)
                // Transparency: 1.0 = invisible, 0.0 = opaque.
                dynamic glow = shape.Glow;
                glow.Radius = Math.Max(0.5f, Math.Min(100f, sizePt));
                glow.Transparency = Math.Max(0f, Math.Min(1f, 1f - opacity));
                // ColorTranslator.ToOle puts red in the low byte. Color.FromArgb on 0xRRGGBB
                // yields alpha 0, which ToOle ignores.
                glow.Color.RGB = ColorTranslator.ToOle(Color.FromArgb(rgb)); // rgb is 0xRRGGBB
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Follows the same load, dialog, record and ProcessInPlace path as sharpen, passing
        /// radius, iris side count and specular settings, and stores the record as lens_blur.
        /// </summary>
        public static void RunLensBlurDialog(Application app)
        {
            var pics = RequirePics(app);
            var saved = SchematicAdjustStore.TryLoadFirst(pics, "lens_blur");
            var srcPath = SchematicOriginStore.ResolveSourcePngForProcess(pics[0]);
            using (var dlg = new SchematicLensBlurForm(saved, srcPath))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                {
                    return;
                }

                var adj = dlg.CaptureParams();
                foreach (var pic in pics)
                {
                    ProcessInPlace(pic, mat => SchematicProPictureOps.LensBlurInPlace(mat, dlg.RadiusPx, dlg.IrisSides, dlg.Specular), "lens_blur", "lens_blur", adj);
                }
            }
        }

        // ================================================================
        // 一键调氛
        // ================================================================

        public static void OneClickCoverMood(Application app)
        {
            var pics = RequirePics(app);
            var srcPath = SchematicOriginStore.ResolveSourcePngForProcess(pics[0]);
            // No saved settings seed this form; only the first picture's source is used for
            // preview.
            using (var dlg = new SchematicCoverMoodForm(srcPath))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                {
                    return;
                }

                foreach (var pic in pics)
                {
                    // No kind or record is passed, so ProcessInPlace runs this lambda directly,
                    // nothing is pushed onto the stack, and the cover_mood effect tag is the only
                    // trace left.
                    ProcessInPlace(pic, mat =>
                    {
                        // Steps run in order: grade, vignette, optional noise, then a fixed
                        // unsharp mask (amount 0.9, radius 1.2, threshold 2). When both noise and
                        // sharpening are on, the noise is sharpened along with the image.
                        SchematicProPictureOps.ColorGradeInPlace(mat, dlg.Temperature, dlg.Tint, dlg.Exposure, dlg.Contrast, dlg.Saturation);
                        SchematicPictureIo.ApplyVignetteInPlace(mat, dlg.VignetteAmount, 45, 10, 55);
                        if (dlg.AddNoise)
                        {
                            SchematicPictureIo.AddNoiseInPlace(mat, dlg.NoiseAmount, true, true);
                        }

                        if (dlg.Sharpen)
                        {
                            SchematicProPictureOps.UnsharpMaskInPlace(mat, 0.9f, 1.2f, 2);
                        }
                    }, "cover_mood");
                }
            }
        }

        /// <summary>
        /// Same load, dialog and ProcessInPlace path as the other raster dialogs. Colour, size,
        /// opacity, edge source and contour choice go to InnerGlowInPlace, and the record is stored
        /// as inner_glow.
        /// </summary>
        public static void RunInnerGlowRasterDialog(Application app)
        {
            var pics = RequirePics(app);
            var saved = SchematicAdjustStore.TryLoadFirst(pics, "inner_glow");
            var srcPath = SchematicOriginStore.ResolveSourcePngForProcess(pics[0]);
            using (var dlg = new SchematicRasterInnerGlowForm(saved, srcPath))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                {
                    return;
                }

                var adj = dlg.CaptureParams();
                foreach (var pic in pics)
                {
                    ProcessInPlace(pic, mat => SchematicProPictureOps.InnerGlowInPlace(
                        mat, dlg.Rgb, dlg.SizePx, dlg.Opacity, dlg.SourceEdge, dlg.UseSubjectContour), "inner_glow", "inner_glow", adj);
                }
            }
        }

        // ================================================================
        // 图像通道（RGB 拆分 / 合并）
        // ================================================================

        /// <summary>
        /// 拆分为 R / G / B 三张灰度通道图，依次排在原图右侧并附标注。
        /// </summary>
        public static void SplitChannels(Application app)
        {
            var pics = RequirePics(app);
            // A split works on exactly one source picture.
            if (pics.Count != 1)
            {
                throw new InvalidOperationException("通道拆分请一次只选中一张图片。");
            }

            var src = pics[0];
            var slide = src.Parent as Slide;
            if (slide == null)
            {
                throw new InvalidOperationException("无法获取幻灯片。");
            }

            // A stored origin PNG is reused only if it exists and passes IsPngSharpEnough.
            // Otherwise a high-resolution export is made and marked temporary so the outer finally
            // deletes it.
            var srcPngPath = SchematicOriginStore.TryGetOriginPath(src);
            var tempOrigin = false;
            if (string.IsNullOrEmpty(srcPngPath) || !File.Exists(srcPngPath) || !IsPngSharpEnough(srcPngPath, src))
            {
                srcPngPath = SchematicPictureIo.ExportPngHiRes(src);
                tempOrigin = true;
            }

            try
            {
                using (var bgr = SchematicPictureIo.ReadBgr(srcPngPath))
                {
                    if (bgr.Empty())
                    {
                        throw new InvalidOperationException("无法读取图片。");
                    }

                    // Cv2.Split returns planes in BGR order, so plane 2 is red, 1 green and 0
                    // blue, which the Plane indices below rely on. The inner finally disposes the
                    // planes.
                    var planes = Cv2.Split(bgr);
                    try
                    {
                        // outW is the gap (8% of the source width) and outW2 the slice width, so
                        // the slices sit side by side right of the source. Example: Left 50, Width
                        // 200 gives gap 16 and lefts 266, 482 and 698.
                        var outW = src.Width * 0.08f;
                        var outW2 = src.Width;
                        var outH = src.Height;
                        // One id per split ties the three slices together in their file names and
                        // in the EVNERIA_CH_GROUP tag.
                        var batchId = Guid.NewGuid().ToString("N");
                        var channels = new[]
                        {
                            new { Name = "R", Plane = 2, Title = "R 红通道（亮=红强）", Accent = Color.FromArgb(220, 40, 40) },
                            new { Name = "G", Plane = 1, Title = "G 绿通道（亮=绿强）", Accent = Color.FromArgb(30, 150, 60) },
                            new { Name = "B", Plane = 0, Title = "B 蓝通道（亮=蓝强）", Accent = Color.FromArgb(40, 90, 220) }
                        };

                        var vaultDir = SchematicPictureIo.GetChannelVaultDir();
                        for (var i = 0; i < channels.Length; i++)
                        {
                            var ch = channels[i];
                            using (var gray = new Mat())
                            {
                                // 单通道转为 BGR 灰度图
                                Cv2.CvtColor(planes[ch.Plane], gray, ColorConversionCodes.GRAY2BGR);
                                // Files go into the channel vault, so later merges and edits can
                                // find them through EVNERIA_CH_FILE; IsInChannelVault accepts only
                                // paths under this folder.
                                var chPath = Path.Combine(vaultDir, batchId + "_" + ch.Name + ".png");
                                SchematicPictureIo.WritePng(chPath, gray);

                                dynamic newSlide = slide;
                                var left = src.Left + src.Width + outW + i * (outW2 + outW);
                                Shape newShape = newSlide.Shapes.AddPicture(
                                    chPath, false, true,
                                    left,
                                    src.Top,
                                    outW2, outH);

                                newShape.Name = "Channel_" + ch.Name;
                                SchematicPictureIo.SetTag(newShape, "EVNERIA_SCHEMATIC_FX", "channel_" + ch.Name);
                                SchematicPictureIo.SetTag(newShape, "EVNERIA_CH_FILE", chPath);
                                SchematicPictureIo.SetTag(newShape, "EVNERIA_CH_GROUP", batchId);
                                // Source size is stored in points and plane size in pixels.
                                // MergeChannels uses the first to size the merged picture, and
                                // ResolveChannelPlanePath uses the second when it re-exports a
                                // slice.
                                SchematicPictureIo.SetTag(newShape, "EVNERIA_CH_SRC_W", src.Width.ToString(CultureInfo.InvariantCulture));
                                SchematicPictureIo.SetTag(newShape, "EVNERIA_CH_SRC_H", src.Height.ToString(CultureInfo.InvariantCulture));
                                SchematicPictureIo.SetTag(newShape, "EVNERIA_CH_PX_W", bgr.Width.ToString(CultureInfo.InvariantCulture));
                                SchematicPictureIo.SetTag(newShape, "EVNERIA_CH_PX_H", bgr.Height.ToString(CultureInfo.InvariantCulture));
                                // The caption sits 4 points below the slice and is as wide as it.
                                AddChannelCaption(slide, left, src.Top + outH + 4f, outW2, ch.Title, ch.Accent);
                            }
                        }
                    }
                    finally
                    {
                        foreach (var ch in planes)
                        {
                            ch?.Dispose();
                        }
                    }
                }
            }
            finally
            {
                // Only a PNG exported in this call is deleted; a stored origin file is kept.
                if (tempOrigin)
                {
                    SchematicPictureIo.TryDelete(srcPngPath);
                }
            }
        }

        /// <summary>
        /// Checks that a PNG has enough pixels for the shape's size at 150 dpi, allowing 15% slack.
        /// Points are 1/72 inch, so a 288-point-wide shape needs 600 px and passes at 510 px or
        /// more. An unreadable file, a null shape, a shape under 1 point on a side or any exception
        /// returns false.
        /// </summary>
        private static bool IsPngSharpEnough(string pngPath, Shape pic)
        {
            try
            {
                using (var mat = SchematicPictureIo.ReadBgr(pngPath))
                {
                    if (mat.Empty() || pic == null || pic.Width < 1f || pic.Height < 1f)
                    {
                        return false;
                    }

                    const double dpi = 150d;
                    var minW = pic.Width * dpi / 72.0;
                    var minH = pic.Height * dpi / 72.0;
                    return mat.Width >= minW * 0.85 && mat.Height >= minH * 0.85;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a centred, bold, 10-point label below a channel slice. The box is at least 36
        /// points wide and 28 tall, and orientation 1 is horizontal text. Errors are swallowed
        /// because a missing label does not affect the slice.
        /// </summary>
        private static void AddChannelCaption(Slide slide, float left, float top, float width, string text, Color accent)
        {
            try
            {
                dynamic s = slide;
                dynamic tb = s.Shapes.AddTextbox(1, left, top, System.Math.Max(36f, width), 28f);
                // The label is named after the first character of the title, which is the channel
                // letter.
                tb.Name = "ChannelLabel_" + text.Substring(0, 1);
                // 0 hides the fill and outline; -1 below is the Office true value for bold.
                tb.Fill.Visible = 0;
                tb.Line.Visible = 0;
                var tr = tb.TextFrame.TextRange;
                tr.Text = text;
                tr.Font.Size = 10f;
                tr.Font.Bold = -1;
                tr.Font.Name = "Microsoft YaHei UI";
                // Builds the same red-in-low-byte value as ColorTranslator.ToOle; for (220, 40,
                // 40) it is 220 + 10240 + 2621440 = 2631900.
                tr.Font.Color.RGB = accent.R + (accent.G << 8) + (accent.B << 16);
                tr.ParagraphFormat.Alignment = (int)PpAlign.ppAlignCenter;
                SchematicPictureIo.SetTag((Shape)tb, "EVNERIA_SCHEMATIC_FX", "channel_label");
            }
            catch { /* 标注非致命 */ }
        }

        /// <summary>
        /// 合并为一张图：三张通道图按标记（或从左到右）对应红、绿、蓝通道。
        /// </summary>
        public static void MergeChannels(Application app)
        {
            var pics = RequirePics(app);
            // A merge needs exactly three slices.
            if (pics.Count != 3)
            {
                throw new InvalidOperationException("通道合并请选中恰好 3 张通道图（R / G / B，建议先拆分再合并）。");
            }

            // Tags or names pick red, green and blue; if any of the three is missing,
            // left-to-right position decides.
            var ordered = ResolveChannelOrder(pics);
            var slide = ordered.R.Parent as Slide;
            if (slide == null)
            {
                throw new InvalidOperationException("无法获取幻灯片。");
            }

            // Each path is either a vault file or a fresh export. Only the paths that
            // IsTempExportPath flags are collected for deletion.
            var pathR = ResolveChannelPlanePath(ordered.R);
            var pathG = ResolveChannelPlanePath(ordered.G);
            var pathB = ResolveChannelPlanePath(ordered.B);
            var tempPaths = new List<string>();
            if (IsTempExportPath(pathR))
            {
                tempPaths.Add(pathR);
            }

            if (IsTempExportPath(pathG))
            {
                tempPaths.Add(pathG);
            }

            if (IsTempExportPath(pathB))
            {
                tempPaths.Add(pathB);
            }

            // The merged PNG is only needed until AddPicture takes it, and the finally block
            // deletes it.
            var outPath = Path.Combine(Path.GetTempPath(), "evneria_merge_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // Planes are read as single-channel grayscale, so any colour in a slice is reduced
                // to one channel before merging.
                using (var rI = Cv2.ImRead(pathR, ImreadModes.Grayscale))
                using (var gI = Cv2.ImRead(pathG, ImreadModes.Grayscale))
                using (var bI = Cv2.ImRead(pathB, ImreadModes.Grayscale))
                {
                    if (rI.Empty() || gI.Empty() || bI.Empty())
                    {
                        throw new InvalidOperationException("无法读取通道图。");
                    }

                    using (var gFit = new Mat())
                    using (var bFit = new Mat())
                    using (var merged = new Mat())
                    {
                        // Red fixes the output size. Green and blue are resized with
                        // nearest-neighbour only when their size differs, so all three Mats match
                        // as Merge requires.
                        var size = rI.Size();
                        if (gI.Size() != size)
                        {
                            Cv2.Resize(gI, gFit, size, 0, 0, InterpolationFlags.Nearest);
                        }
                        else
                        {
                            gI.CopyTo(gFit);
                        }

                        if (bI.Size() != size)
                        {
                            Cv2.Resize(bI, bFit, size, 0, 0, InterpolationFlags.Nearest);
                        }
                        else
                        {
                            bI.CopyTo(bFit);
                        }

                        // Merge order is blue, green, red, to build OpenCV's BGR layout before
                        // writing.
                        Cv2.Merge(new[] { bFit, gFit, rI }, merged);
                        SchematicPictureIo.WritePng(outPath, merged);
                    }
                }

                // The merged picture takes the source size recorded on the red slice at split
                // time. It falls back to that slice's own box when the tags are missing or not
                // above 1.
                if (!TryReadSrcSize(ordered.R, out var outW, out var outH))
                {
                    outW = ordered.R.Width;
                    outH = ordered.R.Height;
                }

                // The merged picture is placed at the leftmost slice edge, 28 points below the
                // lowest slice bottom.
                var mergeGroupX = System.Math.Min(ordered.R.Left, System.Math.Min(ordered.G.Left, ordered.B.Left));
                var mergeGroupY = System.Math.Max(ordered.R.Top + ordered.R.Height,
                    System.Math.Max(ordered.G.Top + ordered.G.Height, ordered.B.Top + ordered.B.Height)) + 28f;

                dynamic newSlide = slide;
                Shape merge = newSlide.Shapes.AddPicture(
                    outPath, false, true,
                    mergeGroupX, mergeGroupY,
                    outW, outH);

                SchematicPictureIo.SetTag(merge, "EVNERIA_SCHEMATIC_FX", "channel_merge");
            }
            finally
            {
                foreach (var tp in tempPaths)
                {
                    SchematicPictureIo.TryDelete(tp);
                }

                SchematicPictureIo.TryDelete(outPath);
            }
        }

        /// <summary>通道切片的平面 PNG（供合并）；优先标记中的文件，再按记录的像素尺寸导出。</summary>
        private static string ResolveChannelPlanePath(Shape sh)
        {
            // A tagged file is used only if it lies inside the channel vault and still exists.
            var file = TryGetShapeTag(sh, "EVNERIA_CH_FILE");
            if (!string.IsNullOrEmpty(file) && IsInChannelVault(file) && File.Exists(file))
            {
                return file;
            }

            // Without a usable vault file, the slice is exported at its recorded pixel size, which
            // keeps the split resolution; the high-resolution export is the last resort.
            if (TryReadPxSize(sh, out var pw, out var ph))
            {
                return SchematicPictureIo.ExportPng(sh, pw, ph);
            }

            return SchematicPictureIo.ExportPngHiRes(sh);
        }

        /// <summary>
        /// Tells whether a path lies inside the channel vault folder. Both paths are made absolute,
        /// and the base gets exactly one trailing separator, so a sibling folder whose name merely
        /// starts with the vault's name does not match. Case is ignored; null, empty or malformed
        /// paths give false.
        /// </summary>
        private static bool IsInChannelVault(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                var baseDir = Path.GetFullPath(SchematicPictureIo.GetChannelVaultDir())
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(path);
                return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Treats any path whose folder lacks ChannelPlanes, compared without case, as a temporary
        /// export to delete; an exception while parsing also counts as temporary.
        /// </summary>
        private static bool IsTempExportPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                var dir = Path.GetDirectoryName(path) ?? string.Empty;
                return dir.IndexOf("ChannelPlanes", StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the three shapes as red, green and blue. Find takes the first shape whose effect
        /// tag is channel_X or whose name is Channel_X, ignoring case. That order is used only when
        /// all three letters are found; otherwise the shapes are sorted by Left, which matches the
        /// layout SplitChannels produces.
        /// </summary>
        private static (Shape R, Shape G, Shape B) ResolveChannelOrder(IList<Shape> pics)
        {
            Shape Find(string suffix)
            {
                foreach (var p in pics)
                {
                    if (string.Equals(TryGetShapeTag(p, "EVNERIA_SCHEMATIC_FX"), "channel_" + suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        return p;
                    }

                    if (string.Equals(p.Name, "Channel_" + suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        return p;
                    }
                }

                return null;
            }

            var r = Find("R");
            var g = Find("G");
            var b = Find("B");
            if (r != null && g != null && b != null)
            {
                return (r, g, b);
            }

            var byX = pics.OrderBy(p => p.Left).ToList();
            return (byX[0], byX[1], byX[2]);
        }

        /// <summary>
        /// Reads the source size in points from the split tags with the invariant culture. Returns
        /// false when a tag is missing, cannot be parsed, or is 1 or less.
        /// </summary>
        private static bool TryReadSrcSize(Shape sh, out float w, out float h)
        {
            w = h = 0;
            var ws = TryGetShapeTag(sh, "EVNERIA_CH_SRC_W");
            var hs = TryGetShapeTag(sh, "EVNERIA_CH_SRC_H");
            return float.TryParse(ws, NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                && float.TryParse(hs, NumberStyles.Float, CultureInfo.InvariantCulture, out h)
                && w > 1 && h > 1;
        }

        /// <summary>
        /// Reads the plane size in pixels. Values of 8 or less are rejected, and the caller then
        /// falls back to a high-resolution export.
        /// </summary>
        private static bool TryReadPxSize(Shape sh, out int w, out int h)
        {
            w = h = 0;
            var ws = TryGetShapeTag(sh, "EVNERIA_CH_PX_W");
            var hs = TryGetShapeTag(sh, "EVNERIA_CH_PX_H");
            return int.TryParse(ws, NumberStyles.Integer, CultureInfo.InvariantCulture, out w)
                && int.TryParse(hs, NumberStyles.Integer, CultureInfo.InvariantCulture, out h)
                && w > 8 && h > 8;
        }

        /// <summary>
        /// Looks up a tag by name without case, walking the 1-based COM Tags collection. Returns
        /// null for a null shape, missing tags, an empty name, no match or any COM error.
        /// </summary>
        private static string TryGetShapeTag(Shape shape, string name)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            try
            {
                for (var i = 1; i <= shape.Tags.Count; i++)
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return shape.Tags.Value(i);
                    }
                }
            }
            catch { }

            return null;
        }

        // ================================================================
        // 填充 / 通道置换
        // ================================================================

        public static void FillPictureIntoShape(Application app)
        {
            // The first picture and the first non-picture shape in the selection are paired; any
            // other selected shapes are ignored.
            var sel = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            var pic = sel.FirstOrDefault(ShapePictureHelper.IsPictureShape);
            var target = sel.FirstOrDefault(s => !ShapePictureHelper.IsPictureShape(s));
            if (pic == null || target == null)
            {
                throw new InvalidOperationException("请同时选中一张图片和一个形状（图将填充到形状）。");
            }

            // AcquireProcessSource reports through temp whether the path is a throwaway file,
            // which the finally block deletes after the fill.
            var srcPath = SchematicPictureIo.AcquireProcessSource(pic, out var temp);
            try
            {
                if (string.IsNullOrEmpty(srcPath) || !File.Exists(srcPath))
                {
                    throw new InvalidOperationException("无法读取图片底片。");
                }

                dynamic d = target;
                // -1 is the Office true value; the fill is made visible before UserPicture sets
                // the image.
                d.Fill.Visible = -1;
                d.Fill.UserPicture(srcPath);
                SchematicPictureIo.SetTag(target, "EVNERIA_SCHEMATIC_FX", "fill_picture");
            }
            finally
            {
                if (temp)
                {
                    SchematicPictureIo.TryDelete(srcPath);
                }
            }
        }

        /// <summary>
        /// Combines two selected pictures through ChannelReplaceInPlace. The lower one in z-order
        /// is modified using the upper one, and the result replaces the lower picture in its box.
        /// </summary>
        public static void ChannelReplace(Application app, string channel)
        {
            // Sorting by ZOrderPosition puts the back picture first; a shape whose position throws
            // sorts as 0.
            var pics = ShapePictureHelper.CollectPrimarySelectedShapes(app)
                .Where(ShapePictureHelper.IsPictureShape)
                .OrderBy(p => { try { return p.ZOrderPosition; } catch { return 0; } })
                .ToList();
            if (pics.Count != 2)
            {
                throw new InvalidOperationException("混合置换请选中恰好两张图片（下层=底，上层=提供通道）。");
            }

            var bottom = pics[0];
            var top = pics[1];
            var slide = bottom.Parent as Slide;
            var bottomPath = SchematicPictureIo.AcquireProcessSource(bottom, out var bottomTemp);
            var topPath = SchematicPictureIo.AcquireProcessSource(top, out var topTemp);
            var outPath = Path.Combine(Path.GetTempPath(), "evneria_crepl_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (var m = SchematicPictureIo.ReadBgr(bottomPath))
                using (var s = SchematicPictureIo.ReadBgr(topPath))
                {
                    SchematicProPictureOps.ChannelReplaceInPlace(m, s, channel);
                    SchematicPictureIo.WritePng(outPath, m);
                }

                // The result is tagged only when ReplacePictureKeepBox returns a shape, with
                // ch_replace_ plus the channel argument as its effect tag.
                var result = SchematicPictureIo.ReplacePictureKeepBox(slide, bottom, outPath, 0, 0, 0, 0);
                if (result != null)
                {
                    SchematicPictureIo.SetTag(result, "EVNERIA_SCHEMATIC_FX", "ch_replace_" + channel);
                }
            }
            finally
            {
                if (bottomTemp)
                {
                    SchematicPictureIo.TryDelete(bottomPath);
                }

                if (topTemp)
                {
                    SchematicPictureIo.TryDelete(topPath);
                }

                SchematicPictureIo.TryDelete(outPath);
            }
        }

        // ================================================================
        // 公共批处理
        // ================================================================

        private static void ApplyGrade(IList<Shape> pics, float t, float ti, float e, float c, float s, Dictionary<string, string> adj = null)
        {
            // Presets arrive without a record, so one is built with keys t, ti, e, c and s in the
            // invariant culture; -22 becomes "-22" under any locale. The dictionary ignores key
            // case.
            if (adj == null)
            {
                adj = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["t"] = t.ToString(CultureInfo.InvariantCulture),
                    ["ti"] = ti.ToString(CultureInfo.InvariantCulture),
                    ["e"] = e.ToString(CultureInfo.InvariantCulture),
                    ["c"] = c.ToString(CultureInfo.InvariantCulture),
                    ["s"] = s.ToString(CultureInfo.InvariantCulture)
                };
            }

            foreach (var pic in pics)
            {
                // Each picture is saved and stacked under the kind grade but tagged color_grade.
                ProcessInPlace(pic, mat => SchematicProPictureOps.ColorGradeInPlace(mat, t, ti, e, c, s), "color_grade", "grade", adj);
            }
        }

        /// <summary>
        /// Re-renders one picture from its source PNG and replaces it on the slide, keeping its
        /// box. With a kind and a record, the record is saved and the kind pushed first, then
        /// ReplayAllInPlace renders the stack; otherwise op runs once. Returns the replacing shape,
        /// or null when the picture is not on a slide or the source cannot be read.
        /// </summary>
        private static Shape ProcessInPlace(Shape pic, Action<Mat> op, string fxTag, string adjustKind = null, Dictionary<string, string> adjust = null)
        {
            var slide = pic.Parent as Slide;
            if (slide == null)
            {
                return null;
            }

            // Channel role and vault file are read from the old shape before it is replaced,
            // because they are written again onto the result below.
            var channelRole = TryGetChannelRole(pic);
            var channelFile = TryGetShapeTag(pic, "EVNERIA_CH_FILE");
            if (!IsInChannelVault(channelFile))
            {
                channelFile = null;
            }

            // 从原始底片处理
            var srcPath = SchematicOriginStore.ResolveSourcePngForProcess(pic);
            // The origin tag falls back to the processing source when no origin is recorded.
            var tagOrigin = SchematicOriginStore.TryGetOriginPath(pic) ?? srcPath;

            if (adjust != null && !string.IsNullOrEmpty(adjustKind))
            {
                // These run before the replay below, which is handed pic after the new kind is
                // saved and pushed.
                SchematicAdjustStore.Save(pic, adjustKind, adjust);
                SchematicAdjustStackService.PushKind(pic, adjustKind);
            }

            var outPath = Path.Combine(Path.GetTempPath(), "evneria_pro_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                Mat alphaSrc = null;
                try
                {
                    // ReadForProcess returns the alpha plane separately. WritePngPreservingAlpha
                    // reattaches it, and the inner finally disposes it.
                    using (var mat = SchematicPictureIo.ReadForProcess(srcPath, out alphaSrc))
                    {
                        if (mat.Empty())
                        {
                            return null;
                        }

                        // Sizes are taken before and after processing, and ReplacePictureKeepBox
                        // receives both pairs.
                        var oldW = mat.Width;
                        var oldH = mat.Height;

                        if (adjust != null && !string.IsNullOrEmpty(adjustKind))
                        {
                            SchematicAdjustStackService.ReplayAllInPlace(mat, pic, alphaSrc);
                        }
                        else
                        {
                            op(mat);
                        }

                        var newW = mat.Width;
                        var newH = mat.Height;
                        SchematicPictureIo.WritePngPreservingAlpha(outPath, mat, alphaSrc);

                        var result = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, outPath, oldW, oldH, newW, newH);
                        if (result != null)
                        {
                            if (!string.IsNullOrEmpty(tagOrigin))
                            {
                                SchematicPictureIo.SetTag(result, "EVNERIA_SCHEMATIC_ORIGIN", tagOrigin);
                            }

                            if (!string.IsNullOrEmpty(channelRole))
                            {
                                // Channel slices keep their role tag and name instead of fxTag, so
                                // TryGetChannelRole and ResolveChannelOrder still recognise them
                                // after editing.
                                SchematicPictureIo.SetTag(result, "EVNERIA_SCHEMATIC_FX", "channel_" + channelRole);
                                try
                                {
                                    result.Name = "Channel_" + channelRole;
                                }
                                catch { }

                                // An edited slice overwrites its vault file, or gets a new edit_
                                // file when it had none, so a later merge reads the edited pixels.
                                // A failed copy leaves the old tag in place.
                                var vaultFile = channelFile;
                                if (string.IsNullOrEmpty(vaultFile))
                                {
                                    vaultFile = Path.Combine(
                                        SchematicPictureIo.GetChannelVaultDir(),
                                        "edit_" + channelRole + "_" + Guid.NewGuid().ToString("N") + ".png");
                                }

                                try
                                {
                                    File.Copy(outPath, vaultFile, true);
                                    SchematicPictureIo.SetTag(result, "EVNERIA_CH_FILE", vaultFile);
                                }
                                catch { /* 便签写入失败不影响位图编辑 */ }
                            }
                            else
                            {
                                SchematicPictureIo.SetTag(result, "EVNERIA_SCHEMATIC_FX", fxTag);
                            }

                            if (adjust != null && !string.IsNullOrEmpty(adjustKind))
                            {
                                // The record is saved again on the result, since that is the shape
                                // ReplacePictureKeepBox returned to hold the picture.
                                SchematicAdjustStore.Save(result, adjustKind, adjust);
                            }
                        }

                        return result;
                    }
                }
                finally
                {
                    alphaSrc?.Dispose();
                }
            }
            finally
            {
                // The temporary output is deleted whether or not the swap succeeded.
                SchematicPictureIo.TryDelete(outPath);
            }
        }

        /// <summary>
        /// Returns R, G or B from the channel_ effect tag, else from a Channel_ name prefix. Other
        /// suffixes are rejected, so channel_label and channel_merge yield null and those shapes
        /// are treated as ordinary pictures.
        /// </summary>
        private static string TryGetChannelRole(Shape pic)
        {
            if (pic == null)
            {
                return null;
            }

            var tag = TryGetShapeTag(pic, "EVNERIA_SCHEMATIC_FX");
            if (!string.IsNullOrEmpty(tag) && tag.StartsWith("channel_", StringComparison.OrdinalIgnoreCase))
            {
                var role = tag.Substring("channel_".Length).ToUpperInvariant();
                if (role == "R" || role == "G" || role == "B")
                {
                    return role;
                }
            }

            if (!string.IsNullOrEmpty(pic.Name) && pic.Name.StartsWith("Channel_", StringComparison.OrdinalIgnoreCase))
            {
                var role = pic.Name.Substring("Channel_".Length).ToUpperInvariant();
                if (role == "R" || role == "G" || role == "B")
                {
                    return role;
                }
            }

            return null;
        }

        /// <summary>
        /// Every entry point except FillPictureIntoShape and ChannelReplace gets its pictures here.
        /// </summary>
        private static List<Shape> RequirePics(Application app) => SchematicRasterizeSelection.RequirePicturesOrRasterize(app);
    }
}
