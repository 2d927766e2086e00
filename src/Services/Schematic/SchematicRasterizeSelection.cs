/*
 * Collects the selected PowerPoint shapes and returns them all as pictures, turning each
 * non-picture shape into an embedded PNG. RequirePicturesOrRasterize walks the selection and keeps
 * pictures as they are. It passes every other shape to TryRasterizeShapeInPlace, which exports it
 * through ExportShapePngHiRes, puts the PNG into the shape's box, tags the new picture and deletes
 * the temporary file. After any conversion, TryReselect selects the returned pictures. Most COM
 * calls are wrapped so that a failure drops one shape instead of ending the whole operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EVNERIA.Services;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// 示意图「增强边框 / 背景移除」等：必须先是位图，否则 <see cref="SchematicPictureIo.ReplacePictureKeepBox"/> 会返回 null 并提示「请选择图片」。
    /// <para>本文件提供 <see cref="RequirePicturesOrRasterize"/>（转位图 + <see cref="TryRasterizeShapeInPlace"/>）。</para>
    /// </summary>
    internal static class SchematicRasterizeSelection
    {
        /// <summary>
        /// Every picture made by TryRasterizeShapeInPlace gets the value "1" under this tag, so
        /// later code can tell it came from a converted shape.
        /// </summary>
        internal const string TagRasterizedFromShape = "EVNERIA_SCHEMATIC_RASTERIZED";

        /// <summary>
        /// 收集当前选中的图片；非图片形状就地转为位图后加入结果。
        /// 日报图框组合一律跳过，不做拍扁/模糊化。
        /// </summary>
        public static List<Shape> RequirePicturesOrRasterize(Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            // The primary selection is tried first; the full selection is used only when that
            // gives nothing.
            var selected = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (selected == null || selected.Count == 0)
            {
                selected = ShapePictureHelper.CollectSelectedShapes(app);
            }

            if (selected == null || selected.Count == 0)
            {
                throw new InvalidOperationException("请先选中图片或形状（形状将自动转为图片后处理）。");
            }

            var list = new List<Shape>();
            bool rasterized = false;
            foreach (var raw in selected)
            {
                if (raw == null)
                {
                    continue;
                }

                // 日报图框组合：跳过，勿改源图
                try
                {
                    // If the frame check itself throws, the shape is treated as not being a frame
                    // and is processed normally.
                    if (ShapePictureHelper.IsJournalLayoutFrame(raw))
                    {
                        continue;
                    }
                }
                catch
                {
                }

                if (ShapePictureHelper.IsPictureShape(raw))
                {
                    list.Add(raw);
                    continue;
                }

                // A shape that fails to convert is left out without notice, so the result can be
                // shorter than the selection.
                var pic = TryRasterizeShapeInPlace(raw);
                if (pic != null)
                {
                    list.Add(pic);
                    rasterized = true;
                }
            }

            // Reached when every item was skipped or failed, for example a selection made only of
            // layout frames.
            if (list.Count == 0)
            {
                throw new InvalidOperationException("请先选中图片或形状（形状将自动转为图片后处理）。");
            }

            // Reselection runs only after a conversion, so a selection made only of pictures is
            // left untouched.
            if (rasterized)
            {
                TryReselect(app, list);
            }

            return list;
        }

        /// <summary>将非图片形状导出为 PNG 再嵌回原位，并写入标记便于校验。</summary>
        public static Shape TryRasterizeShapeInPlace(Shape shape)
        {
            if (shape == null || ShapePictureHelper.IsPictureShape(shape))
            {
                return null;
            }

            // Only shapes that sit directly on a slide are converted; shapes with any other parent
            // return null.
            if (!(shape.Parent is Slide slide))
            {
                return null;
            }

            string png = null;
            try
            {
                // 按幻灯片页面尺寸决定导出分辨率，确保大页也能导出高清 PNG
                png = ExportShapePngHiRes(shape);
                if (string.IsNullOrEmpty(png) || !File.Exists(png) || new FileInfo(png).Length < 32)
                {
                    return null;
                }

                var pic = SchematicPictureIo.ReplacePictureKeepBox(slide, shape, png, 0, 0, 0, 0);
                if (pic == null)
                {
                    return null;
                }

                // Tagging and recording the origin are best effort; if either fails, the picture
                // is still returned.
                try
                {
                    SchematicPictureIo.SetTag(pic, TagRasterizedFromShape, "1");
                }
                catch
                {
                }

                try
                {
                    SchematicOriginStore.EnsureOrigin(pic);
                }
                catch
                {
                }

                return pic;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on success and on every early return or exception, so the temporary PNG is
                // removed either way.
                SchematicPictureIo.TryDelete(png);
            }
        }

        /// <summary>
        /// 以幻灯片页面尺寸的 4 倍（宽至少 320px、高至少 240px）导出 PNG，避免大页导出糊字。
        /// </summary>
        private static string ExportShapePngHiRes(Shape shape)
        {
            if (shape == null)
            {
                return null;
            }

            string tmp = Path.Combine(Path.GetTempPath(), "evneria_shape_hi_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // 以幻灯片页面尺寸为基准，按 4 倍放大
                const int minShort = 320;
                const int boost = 4; // 至少 4 倍放大
                // These defaults are used when the presentation's page setup can't be read.
                float slideWPx = 960f;
                float slideHPx = 540f;
                try
                {
                    // 幻灯片页面尺寸在 Interop 里是 COM 动态对象，不能直接强转成托管 float。
                    if (shape.Parent is Slide slide)
                    {
                        dynamic pageSetup = ((dynamic)slide).Parent.PageSetup;
                        slideWPx = (float)pageSetup.SlideWidth;
                        slideHPx = (float)pageSetup.SlideHeight;
                    }
                }
                catch
                {
                }

                // Example: a 960 by 540 page gives 3840 by 2160. A 50 by 40 page gives 200 by 160,
                // which is raised to the floors of 320 by 240.
                int pixW = (int)Math.Round(Math.Max(minShort, slideWPx * boost));
                int pixH = (int)Math.Round(Math.Max(240f, slideHPx * boost));
                dynamic target = shape;
                try
                {
                    // Each failed attempt is retried with fewer arguments: first with the
                    // relative-to-slide mode, then with the size only, then with PowerPoint's
                    // default size. If the last attempt throws, the outer catch deletes the file
                    // and returns null.
                    target.Export(tmp, PpShapeFormat.ppShapeFormatPNG, pixW, pixH, (int)PpExportMode.ppRelativeToSlide);
                }
                catch
                {
                    try
                    {
                        target.Export(tmp, PpShapeFormat.ppShapeFormatPNG, pixW, pixH);
                    }
                    catch
                    {
                        target.Export(tmp, PpShapeFormat.ppShapeFormatPNG);
                    }
                }

                if (!File.Exists(tmp) || new FileInfo(tmp).Length < 32)
                {
                    return null;
                }

                return tmp;
            }
            catch
            {
                SchematicPictureIo.TryDelete(tmp);
                return null;
            }
        }

        /// <summary>
        /// With more than one shape, the shapes are selected together through their names.
        /// </summary>
        private static void TryReselect(Application app, IList<Shape> shapes)
        {
            if (app == null || shapes == null || shapes.Count == 0)
            {
                return;
            }

            try
            {
                if (shapes.Count == 1)
                {
                    dynamic sh = shapes[0];
                    sh.Select();
                    return;
                }

                // Without a parent slide there is no Shapes collection to build a range from, so
                // only the first shape is selected.
                if (!(shapes[0].Parent is Slide slide))
                {
                    dynamic sh0 = shapes[0];
                    sh0.Select();
                    return;
                }

                // Names that can't be read or are empty are dropped, and duplicates are removed so
                // Range receives each name once.
                var names = shapes.Select(s =>
                {
                    try
                    {
                        return s.Name;
                    }
                    catch
                    {
                        return null;
                    }
                }).Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.Ordinal).Cast<object>().ToArray();

                if (names.Length == 0)
                {
                    return;
                }

                dynamic sh2 = ((dynamic)slide).Shapes.Range(names);
                sh2.Select();
            }
            catch
            {
                // If building or selecting the range fails, only the first shape is selected, and
                // errors there are ignored too.
                try
                {
                    dynamic sh = shapes[0];
                    sh.Select();
                }
                catch
                {
                }
            }
        }
    }
}
