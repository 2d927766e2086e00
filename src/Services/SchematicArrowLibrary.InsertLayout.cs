/*
 * Sizes, optionally recolors and positions an arrow shape that is already on a slide.
 * ApplyInsertLayout picks a scale factor from the options, resizes the shape, applies the preset
 * appearance, runs ApplyHueFamily when a hue is requested, and then centers the shape on the slide
 * with a stagger offset. ApplyHueFamily picks the recolor route. Pictures go through
 * TryReplacePictureWithHueShifted, which exports a temp PNG, recolors it, deletes the original and
 * inserts a new picture carrying the old name, rotation and tags. Other shapes are recolored in
 * place, with an OOXML-based fallback. A picture recolor can replace the shape, so callers must
 * use the returned Shape.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// 将已插入幻灯片的箭头（矢量 Shape 或 PNG 图片）按预设比例缩放、色相微调后居中。
        /// </summary>
        private static Shape ApplyInsertLayout(
            Application app,
            Shape arrow,
            Slide targetSlide,
            float srcW,
            float srcH,
            SchematicAssetInsertOptions options,
            int staggerIndex)
        {
            // A null arrow returns null before the options are read or normalized.
            if (arrow == null)
            {
                return null;
            }

            options = options ?? SchematicAssetInsertOptions.Default;
            options.Normalize();

            float scale;
            // A target width wins over the other modes. For example, with a target of 100pt, a
            // source of 200pt and ScalePercent 50, the scale is 0.5 × 0.5 = 0.25. The 0.01 guard
            // avoids dividing by a near-zero width.
            if (options.TargetWidthPt > 0f && srcW > 0.01f)
            {
                scale = (options.TargetWidthPt / srcW) * (options.ScalePercent / 100f);
            }
            else if (options.UseNativeSize)
            {
                scale = (options.ScalePercent / 100f);
            }
            else
            {
                // This branch only shrinks. A 400pt source with maxW 200 gives 0.5, while a 100pt
                // source keeps 1 before ScalePercent applies.
                var maxW = options.MaxWidthPt;
                scale = (srcW > maxW ? maxW / srcW : 1f) * (options.ScalePercent / 100f);
            }

            // Using one scale for both sides keeps the source aspect ratio.
            arrow.Width = srcW * scale;
            arrow.Height = srcH * scale;
            ApplyPresetAppearance(arrow, options);

            if (options.HueFamilyOleRgb.HasValue)
            {
                // Recoloring runs after resizing, so a replacement picture copies the scaled
                // bounds. When the recolor returns null, the original shape is kept.
                arrow = ApplyHueFamily(app, arrow, options.HueFamilyOleRgb.Value) ?? arrow;
            }

            // Each stagger index moves the shape 22pt right and down, so index 2 adds 44pt.
            var stagger = staggerIndex * 22f;
            try
            {
                // The slide is cast to dynamic to reach the presentation's PageSetup. On a
                // 960pt-wide page, a 100pt arrow with no offset gets Left = 430.
                dynamic slide = targetSlide;
                var pageW = (float)slide.Parent.PageSetup.SlideWidth;
                var pageH = (float)slide.Parent.PageSetup.SlideHeight;
                arrow.Left = (pageW - arrow.Width) * 0.5f + options.OffsetXPt + stagger;
                arrow.Top = (pageH - arrow.Height) * 0.5f + options.OffsetYPt + stagger;
            }
            catch
            {
                // Fixed coordinates are used when the slide size cannot be read.
                arrow.Left = 200f + options.OffsetXPt + stagger;
                arrow.Top = 180f + options.OffsetYPt + stagger;
            }

            return arrow;
        }

        /// <summary>
        /// 色相调整优先级：
        /// <list type="number">
        /// <item>光栅图 Picture：导出为 PNG，重新着色后 Delete 原图，再 AddPicture 并继承 Name/Rotation/Tags；</item>
        /// <item>矢量 Shape：<see cref="SchematicAssetHueRecolorService"/> 改填充/线条色；</item>
        /// <item>其它情况：回退 <see cref="SchematicAssetHueOoxmlService"/>。</item>
        /// </list>
        /// </summary>
        private static Shape ApplyHueFamily(Application app, Shape arrow, int targetOleRgb)
        {
            if (arrow == null)
            {
                return null;
            }

            // Pictures return on this branch whether or not the replacement worked, so the vector
            // recolor is never tried on them.
            if (ShapePictureHelper.IsPictureShape(arrow))
            {
                var pictureReplaced = TryReplacePictureWithHueShifted(arrow, targetOleRgb);
                return pictureReplaced ?? arrow;
            }

            if (SchematicAssetHueRecolorService.TryShiftToHueFamily(arrow, targetOleRgb))
            {
                return arrow;
            }

            // The OOXML fallback runs only when an Application is available, and this method still
            // returns the arrow it was given.
            if (app != null)
            {
                SchematicAssetHueOoxmlService.TryReplaceWithHueShiftedCopy(app, arrow, targetOleRgb);
            }

            return arrow;
        }

        /// <summary>
        /// 位图色相替换。流程：
        /// <list type="number">
        /// <item>原 Picture 导出为临时 PNG 源；</item>
        /// <item>用 <see cref="SchematicAssetHueRecolorService.TryPreviewShiftBitmap"/> 重新着色；</item>
        /// <item>成功后写临时 PNG 目标；</item>
        /// <item>删除原图，在原位置与尺寸插入新图；</item>
        /// <item>复制 Name/Rotation/Tags 到新图，返回新 Shape。</item>
        /// </list>
        /// 任一步失败时返回 null（由调用方保留原图并仍完成缩放/居中）。
        /// </summary>
        private static Shape TryReplacePictureWithHueShifted(Shape pic, int targetOleRgb)
        {
            if (pic == null || !ShapePictureHelper.IsPictureShape(pic))
            {
                return null;
            }

            string srcPath = null;
            string dstPath = null;
            try
            {
                // GUID-based names keep the input and output temp files unique for each call.
                srcPath = Path.Combine(Path.GetTempPath(), "yh-lorvara-hue-in-" + Guid.NewGuid().ToString("N") + ".png");
                dstPath = Path.Combine(Path.GetTempPath(), "yh-lorvara-hue-out-" + Guid.NewGuid().ToString("N") + ".png");

                ((dynamic)pic).Export(srcPath, (int)PpShapeFormat.ppShapeFormatPNG);

                System.Drawing.Bitmap recolored = null;
                try
                {
                    // The using block disposes the source bitmap right after recoloring, which
                    // releases the file handle on srcPath before it is deleted.
                    using (var sb = new System.Drawing.Bitmap(srcPath))
                    {
                        recolored = SchematicAssetHueRecolorService.TryPreviewShiftBitmap(sb, targetOleRgb);
                    }

                    // A null result means no recolor. The original picture stays untouched because
                    // nothing has been deleted yet.
                    if (recolored == null)
                    {
                        return null;
                    }

                    recolored.Save(dstPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                finally
                {
                    // The recolored bitmap is disposed both after saving and on the early return.
                    recolored?.Dispose();
                }

                if (!File.Exists(dstPath))
                {
                    return null;
                }

                // 继承原 Picture 元数据。
                var originalLeft = pic.Left;
                var originalTop = pic.Top;
                var originalWidth = pic.Width;
                var originalHeight = pic.Height;
                var originalName = pic.Name;
                var originalRotation = 0f;
                // Rotation falls back to 0 when reading it throws.
                try { originalRotation = pic.Rotation; } catch { /* Ignore */ }
                Slide hueParentSlide = null;
                try { hueParentSlide = pic.Parent as Slide; } catch { hueParentSlide = null; }
                // Every check that can fail runs before Delete, so those failures leave the
                // original picture in place.
                if (hueParentSlide == null)
                {
                    return null;
                }

                var originalTags = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                try
                {
                    dynamic tagsCol = pic.Tags;
                    var n = (int)tagsCol.Count;
                    // PowerPoint's Tags collection is 1-based, so the loop runs from 1 to Count
                    // inclusive.
                    for (var i = 1; i <= n; i++)
                    {
                        var k = (string)tagsCol.Name(i);
                        var v = (string)tagsCol.Value(i);
                        originalTags.Add(new System.Collections.Generic.KeyValuePair<string, string>(k, v));
                    }
                }
                catch { /* Ignore */ }

                // 删除原 Picture，在原位置插入重新着色的 PNG（0 = 不链接文件，-1 = 随文档保存）。
                pic.Delete();
                // The new picture is embedded rather than linked, at the original left, top, width
                // and height.
                dynamic added = ((dynamic)hueParentSlide).Shapes.AddPicture(
                    dstPath,
                    0,
                    -1,
                    originalLeft,
                    originalTop,
                    originalWidth,
                    originalHeight);
                if (added == null)
                {
                    return null;
                }

                var newShape = (Shape)added;

                // 恢复 Name/Rotation/Tags。
                try { newShape.Name = originalName; } catch { /* Ignore */ }
                // Rotation is only written when it differs from zero by more than 0.01.
                try { if (Math.Abs(originalRotation) > 0.01f) newShape.Rotation = originalRotation; } catch { /* Ignore */ }
                foreach (var item in originalTags)
                {
                    try { newShape.Tags.Add(item.Key, item.Value); } catch { /* Ignore */ }
                }
                // A value of -1 is the Office true value, which locks the aspect ratio of the new
                // picture.
                try { ((dynamic)newShape).LockAspectRatio = -1; } catch { /* Ignore */ }

                return newShape;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Both temp files are removed on every exit path, including early returns and
                // exceptions.
                TryDeleteFile(srcPath);
                TryDeleteFile(dstPath);
            }
        }
    }
}
