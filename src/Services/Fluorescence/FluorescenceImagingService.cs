/*
 * Turns selected PowerPoint pictures into pseudo-colored fluorescence images, either one picture
 * at a time with a lookup table or by merging 2–3 channel pictures into one composite. The two
 * Run…Dialog entry points gather picture shapes from the current selection, show a modal form, and
 * pass its choices to ApplyPseudoColor or CreateComposite. Both paths take a source PNG (a stored
 * origin if one resolves, otherwise a high-resolution export) and reduce it to one intensity
 * channel with ToIntensityGray. They then color it through FluorescenceLutTables.ApplyToGray,
 * write a temporary PNG, insert it on the slide and tag the new shape. Each output PNG is deleted
 * in a finally block, whether or not insertion succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using EVNERIA.Services.Schematic;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services.Fluorescence
{
    /// <summary>
    /// 荧光伪彩、通道叠合（OpenCvSharp）。
    /// </summary>
    internal static class FluorescenceImagingService
    {
        /// <summary>
        /// Tag keys written on result shapes: TagFluorLut holds the normalized LUT id and
        /// TagFluorComposite holds the blend mode used.
        /// </summary>
        internal const string TagFluorLut = "EVNERIA_FLUOR_LUT";
        internal const string TagFluorComposite = "EVNERIA_FLUOR_COMPOSITE";
        /// <summary>
        /// CreateComposite accepts only these two blend values; anything other than "add" (any
        /// case) falls back to "max".
        /// </summary>
        internal const string BlendMax = "max";
        internal const string BlendAdd = "add";

        public static void RunPseudoColorDialog(Application app)
        {
            var sel = CollectSelectedPictures(app);
            // The list is empty when nothing is selected or the selection holds no picture shapes,
            // so the user is told before any dialog opens.
            if (sel.Count < 1)
            {
                MessageBox.Show(
                    UiLanguageStore.UiText("请先选中一张或多张位图。", "Select one or more pictures."),
                    ProductBrand.Caption("荧光伪彩"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dlg = new FluorescenceLutForm())
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                    return;
                string lutId = dlg.SelectedLutId;
                bool replace = dlg.ReplaceOriginal;
                var done = 0;
                // Each picture is handled on its own; a false result (not a picture, no parent
                // slide, unreadable image) is only left out of the count, and exceptions are not
                // caught here.
                foreach (var pic in sel)
                {
                    if (ApplyPseudoColor(pic, lutId, replace))
                        done++;
                }

                // The warning appears only when every picture failed; partial success shows
                // nothing.
                if (done == 0)
                {
                    MessageBox.Show(
                        UiLanguageStore.UiText("未能处理任何图片。", "No pictures were processed."),
                        ProductBrand.Caption("荧光伪彩"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        public static void RunChannelCompositeDialog(Application app)
        {
            var sel = CollectSelectedPictures(app);
            // Exactly two or three pictures are accepted, and the form is built for that count so
            // it can offer one row per channel.
            if (sel.Count < 2 || sel.Count > 3)
            {
                MessageBox.Show(
                    UiLanguageStore.UiText(
                        "通道叠合请选中 2～3 张同视野通道图（灰度或单色均可）。",
                        "Select 2–3 channel pictures of the same field."),
                    ProductBrand.Caption("通道叠合"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dlg = new FluorescenceCompositeForm(sel.Count))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                    return;
                // Selection order fixes each channel's index, which lines up with the dialog's
                // arrays and with DefaultLutForIndex.
                CreateComposite(sel, dlg.ChannelLutIds, dlg.ChannelEnabled, dlg.BlendMode);
            }
        }

        internal static bool ApplyPseudoColor(Shape pic, string lutId, bool replaceInPlace)
        {
            // Bad input returns false instead of throwing, so the dialog loop can skip it.
            if (pic == null || !ShapePictureHelper.IsPictureShape(pic))
                return false;
            // A Slide parent is needed to replace or add shapes; shapes whose parent is anything
            // else are refused.
            if (!(pic.Parent is Slide slide))
                return false;

            lutId = FluorescenceLutTables.NormalizeId(lutId);
            // The origin is recorded before processing so that a stored source can be preferred
            // over the shape's current look; when none resolves to an existing file, the picture
            // is exported instead.
            SchematicOriginStore.EnsureOrigin(pic);
            var src = SchematicOriginStore.ResolveSourcePngForProcess(pic);
            if (string.IsNullOrEmpty(src) || !File.Exists(src))
                src = SchematicPictureIo.ExportPngHiRes(pic);

            // A GUID in "N" format (32 hex digits) keeps the temporary name unique across repeated
            // runs.
            var outPath = Path.Combine(Path.GetTempPath(), "evneria_fluor_lut_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (var bgr = SchematicPictureIo.ReadBgr(src))
                {
                    if (bgr == null || bgr.Empty())
                        return false;
                    // The LUT is applied to a single intensity value per pixel, so colored input
                    // is collapsed to gray first.
                    using (var gray = ToIntensityGray(bgr))
                    using (var colored = new Mat())
                    {
                        FluorescenceLutTables.ApplyToGray(gray, lutId, colored);
                        SchematicPictureIo.WritePng(outPath, colored);
                    }
                }

                // In-place mode keeps the original box; tags are set only when a replacement shape
                // came back, and the return value reports that.
                if (replaceInPlace)
                {
                    var repl = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, outPath);
                    if (repl != null)
                    {
                        SchematicPictureIo.SetTag(repl, TagFluorLut, lutId);
                        SchematicPictureIo.SetTag(repl, "EVNERIA_SCHEMATIC_FX", "fluor_lut");
                    }

                    return repl != null;
                }

                // Gap is 6% of the width with an 8-point floor: a 200-point picture gets 12, a
                // 100-point one gets 8 rather than 6. The copy sits to the right, same top and
                // size.
                float gap = Math.Max(8f, pic.Width * 0.06f);
                var np = (Shape)((dynamic)slide).Shapes.AddPicture(
                    outPath, false, true,
                    pic.Left + pic.Width + gap, pic.Top, pic.Width, pic.Height);
                SchematicPictureIo.SetTag(np, TagFluorLut, lutId);
                SchematicPictureIo.SetTag(np, "EVNERIA_SCHEMATIC_FX", "fluor_lut");
                return true;
            }
            finally
            {
                // AddPicture is called with LinkToFile false and SaveWithDocument true, so the
                // image is embedded and the temp file can go; this also runs on the early false
                // return.
                SchematicPictureIo.TryDelete(outPath);
            }
        }

        /// <summary>
        /// Builds one RGB composite from channel pictures and inserts it beside them; it throws
        /// InvalidOperationException for fewer than two pictures, a missing slide, an unreadable
        /// channel or no enabled channel.
        /// </summary>
        internal static void CreateComposite(
            IList<Shape> pics,
            IList<string> lutIds,
            IList<bool> enabled,
            string blendMode)
        {
            if (pics == null || pics.Count < 2)
                throw new InvalidOperationException("至少需要 2 张通道图。");
            blendMode = string.Equals(blendMode, BlendAdd, StringComparison.OrdinalIgnoreCase)
                ? BlendAdd
                : BlendMax;

            // The first picture supplies the target slide and the size of the inserted composite
            // shape.
            var first = pics[0];
            if (!(first.Parent is Slide slide))
                throw new InvalidOperationException("无法获取幻灯片。");

            var gray = new List<Mat>();
            var tempPngs = new List<string>();
            try
            {
                Size? size = null;
                for (var i = 0; i < pics.Count; i++)
                {
                    // Disabled channels keep a null placeholder so indexes into gray stay aligned
                    // with pics and lutIds; a missing or short enabled list counts as enabled.
                    if (enabled != null && i < enabled.Count && !enabled[i])
                    {
                        gray.Add(null);
                        continue;
                    }

                    var pic = pics[i];
                    var src = SchematicOriginStore.ResolveSourcePngForProcess(pic);
                    // Only exported PNGs are recorded for deletion; stored source files are never
                    // removed here.
                    if (string.IsNullOrEmpty(src) || !File.Exists(src))
                    {
                        src = SchematicPictureIo.ExportPngHiRes(pic);
                        tempPngs.Add(src);
                    }

                    using (var bgr = SchematicPictureIo.ReadBgr(src))
                    {
                        if (bgr == null || bgr.Empty())
                            throw new InvalidOperationException(
                                UiLanguageStore.UiText("无法读取第 ", "Cannot read channel ") + (i + 1) +
                                UiLanguageStore.UiText(" 张通道图。", "."));
                        // The first enabled channel fixes the pixel size; a later channel of
                        // another size is resized with area interpolation, e.g. 2048×2048 down to
                        // 1024×1024, so Max and Add get equal-sized inputs.
                        if (!size.HasValue)
                            size = bgr.Size();
                        else if (bgr.Size() != size.Value)
                        {
                            using (var resized = new Mat())
                            {
                                Cv2.Resize(bgr, resized, size.Value, 0, 0, InterpolationFlags.Area);
                                var g = ToIntensityGray(resized);
                                gray.Add(g);
                            }

                            continue;
                        }

                        gray.Add(ToIntensityGray(bgr));
                    }
                }

                // The size is still unset only when every channel was disabled.
                if (!size.HasValue)
                    throw new InvalidOperationException("没有启用的通道。");

                using (var merged = new Mat(size.Value, MatType.CV_8UC3, Scalar.All(0)))
                {
                    var hasAny = false;
                    for (var i = 0; i < gray.Count; i++)
                    {
                        if (gray[i] == null)
                            continue;
                        // The dialog's LUT id is used when present; otherwise position picks blue,
                        // green, red, then magenta.
                        var lutId = lutIds != null && i < lutIds.Count
                            ? FluorescenceLutTables.NormalizeId(lutIds[i])
                            : DefaultLutForIndex(i);
                        using (var colored = new Mat())
                        {
                            FluorescenceLutTables.ApplyToGray(gray[i], lutId, colored);
                            // The first colored channel is copied unchanged; later ones are
                            // combined into it.
                            if (!hasAny)
                            {
                                colored.CopyTo(merged);
                                hasAny = true;
                            }
                            else if (blendMode == BlendAdd)
                            {
                                // Add on 8-bit images saturates, so 200 + 100 gives 255; Max keeps
                                // the brighter value per component, so 200 and 100 give 200.
                                using (var sum = new Mat())
                                {
                                    Cv2.Add(merged, colored, sum);
                                    sum.CopyTo(merged);
                                }
                            }
                            else
                                Cv2.Max(merged, colored, merged);
                        }
                    }

                    if (!hasAny)
                        throw new InvalidOperationException(
                            UiLanguageStore.UiText("请至少启用一个通道。", "Enable at least one channel."));

                    var outPath = Path.Combine(
                        Path.GetTempPath(), "evneria_fluor_comp_" + Guid.NewGuid().ToString("N") + ".png");
                    try
                    {
                        SchematicPictureIo.WritePng(outPath, merged);
                        // The composite goes right of the rightmost picture, aligned with the
                        // topmost: pictures at Left 50 and 300, both 200 wide, give right 500, gap
                        // 12, Left 512.
                        float right = first.Left + first.Width;
                        float top = first.Top;
                        for (var i = 1; i < pics.Count; i++)
                        {
                            right = Math.Max(right, pics[i].Left + pics[i].Width);
                            top = Math.Min(top, pics[i].Top);
                        }

                        float gap = Math.Max(8f, first.Width * 0.06f);
                        var bg = (Shape)((dynamic)slide).Shapes.AddPicture(
                            outPath, false, true,
                            right + gap, top, first.Width, first.Height);
                        SchematicPictureIo.SetTag(bg, TagFluorComposite, blendMode);
                        SchematicPictureIo.SetTag(bg, "EVNERIA_SCHEMATIC_FX", "fluor_composite");
                    }
                    finally
                    {
                        SchematicPictureIo.TryDelete(outPath);
                    }
                }
            }
            finally
            {
                // Every gray Mat is disposed even on exceptions, skipping disabled-channel nulls,
                // and exported PNGs are removed.
                foreach (var m in gray)
                    m?.Dispose();
                foreach (var p in tempPngs)
                    SchematicPictureIo.TryDelete(p);
            }
        }

        /// <summary>
        /// Single-channel input is cloned, so the caller always owns and disposes a separate
        /// result.
        /// </summary>
        internal static Mat ToIntensityGray(Mat bgr)
        {
            if (bgr.Channels() == 1)
                return bgr.Clone();
            // Intensity is the per-pixel maximum of the first three channels, e.g. (30, 180, 90)
            // gives 180, so a pure green or red channel keeps its full value; a fourth channel is
            // ignored.
            var ch = Cv2.Split(bgr);
            try
            {
                using (var g = new Mat())
                {
                    Cv2.Max(ch[0], ch[1], g);
                    var lum = new Mat();
                    Cv2.Max(g, ch[2], lum);
                    return lum;
                }
            }
            finally
            {
                // The split planes are freed here, while the returned Mat passes to the caller.
                foreach (var c in ch)
                    c?.Dispose();
            }
        }

        /// <summary>
        /// Fallback LUT by channel position when the dialog supplies no id for that index.
        /// </summary>
        private static string DefaultLutForIndex(int i)
        {
            switch (i)
            {
                case 0:
                    return "blue";
                case 1:
                    return "green";
                case 2:
                    return "red";
                default:
                    return "magenta";
            }
        }

        /// <summary>
        /// Returns only picture shapes, in ShapeRange order; no window, no selection or a non-shape
        /// selection gives an empty list.
        /// </summary>
        private static List<Shape> CollectSelectedPictures(Application app)
        {
            var list = new List<Shape>();
            var win = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (win?.Selection == null)
                return list;
            try
            {
                if (win.Selection.Type != PpSelectionType.ppSelectionShapes)
                    return list;
                foreach (Shape s in win.Selection.ShapeRange)
                {
                    if (ShapePictureHelper.IsPictureShape(s))
                        list.Add(s);
                }
            }
            catch
            {
            }

            return list;
        }
    }
}
