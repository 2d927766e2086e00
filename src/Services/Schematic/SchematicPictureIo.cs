/*
 * Moves pictures between PowerPoint shapes, temporary PNG files, OpenCV Mats and GDI+ bitmaps, and
 * applies pixel effects to those Mats. The export methods render a shape through COM Export into a
 * uniquely named temp PNG, with fallbacks to simpler Export overloads, and ExportPngForCloud sizes
 * its output from recorded source pixels or from a measured default export. A processing round
 * trip reads a PNG with ReadForProcess to split BGR from alpha, runs the in-place effects, and
 * writes the result back with WritePngPreservingAlpha. Premultiplying before a blur and
 * unpremultiplying after it keeps transparent edge pixels from bleeding colour.
 * ReplacePictureKeepBox then swaps the slide picture for the new file while keeping its tags,
 * name, stacking position and box centre.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// 示意图图片 I/O：导出、Alpha、预览位图互转。
    /// </summary>
    internal static class SchematicPictureIo
    {
        /// <summary>
        /// Shape tag names. SetTag matches existing names ignoring case, so writing one of these
        /// replaces any earlier value for that name rather than adding a second entry.
        /// </summary>
        internal const string TagSchematicFx = "EVNERIA_SCHEMATIC_FX";
        internal const string TagBlurSigma = "EVNERIA_SCHEMATIC_BLUR_SIGMA";
        internal const string TagLoupe = "EVNERIA_SCHEMATIC_LOUPE";
        internal const string TagChannelFile = "EVNERIA_CH_FILE";
        internal const string TagChannelSrcW = "EVNERIA_CH_SRC_W";
        internal const string TagChannelSrcH = "EVNERIA_CH_SRC_H";
        internal const string TagChannelPxW = "EVNERIA_CH_PX_W";
        internal const string TagChannelPxH = "EVNERIA_CH_PX_H";
        internal const string TagChannelGroup = "EVNERIA_CH_GROUP";

        /// <summary>
        /// Exports at PowerPoint's default size to a new temp path whose GUID "N" part makes each
        /// name unique. Exceptions from Export are not caught, and the caller owns the file and
        /// must delete it, for example with TryDelete.
        /// </summary>
        internal static string ExportPng(Shape shape)
        {
            string tmp = Path.Combine(Path.GetTempPath(),
                "evneria_sch_" + Guid.NewGuid().ToString("N") + ".png");
            ((dynamic)shape).Export(tmp, PpShapeFormat.ppShapeFormatPNG);
            return tmp;
        }

        /// <summary>按目标像素尺寸导出 PNG（失败时退回默认导出）。</summary>
        internal static string ExportPng(Shape shape, int widthPx, int heightPx)
        {
            // The same temp naming as the default overload is used, so one cleanup routine covers
            // both kinds of file.
            string tmp = Path.Combine(Path.GetTempPath(),
                "evneria_sch_" + Guid.NewGuid().ToString("N") + ".png");
            // The target is clamped to 16..12000 pixels per side, so a request of 20000 becomes
            // 12000 and a request of 5 becomes 16.
            widthPx = Math.Max(16, Math.Min(12000, widthPx));
            heightPx = Math.Max(16, Math.Min(12000, heightPx));
            // Example: a 960 pt slide, a 240 pt wide shape and widthPx 800 give 800 × 960 / 240 =
            // 3200 as the slide width, which renders the shape about 800 px wide. If anything here
            // throws, the default export is used, so the file may not match widthPx × heightPx.
            try
            {
                // Export takes the size of the whole slide in pixels, so it is scaled from the
                // shape's own size to give the shape widthPx × heightPx.
                dynamic pageSetup = ((dynamic)shape.Parent).Parent.PageSetup;
                ((dynamic)shape).Export(tmp, PpShapeFormat.ppShapeFormatPNG,
                    (int)Math.Round(widthPx * (float)pageSetup.SlideWidth / shape.Width),
                    (int)Math.Round(heightPx * (float)pageSetup.SlideHeight / shape.Height));
            }
            catch
            {
                ((dynamic)shape).Export(tmp, PpShapeFormat.ppShapeFormatPNG);
            }

            return tmp;
        }

        /// <summary>
        /// 远端 API 专用：按中间图本征像素尺寸导出 PNG。
        /// 优先使用 SemImageIntrinsicsTags 记录的源像素尺寸；
        /// 无记录时退回 COM 导出并用 OpenCV 读回实际像素做上限缩放。
        /// </summary>
        internal static string ExportPngForCloud(Shape shape, int maxSide, out long bytesOut)
        {
            // bytesOut stays 0 on every path that returns null.
            bytesOut = 0;
            if (shape == null) return null;

            // The long-side limit is clamped to 512..4096.
            maxSide = Math.Max(512, Math.Min(4096, maxSide));
            // comTmp is an intermediate file that the finally block deletes, and writeTmp is the
            // file handed to the caller. Moving a path from comTmp into writeTmp and nulling
            // comTmp transfers ownership, so the returned file is not deleted.
            string comTmp = null;
            string writeTmp = null;
            try
            {
                int srcW = 0;
                int srcH = 0;
                // A failure to read the intrinsic size is swallowed and leaves both sizes at 0,
                // which selects the measured fallback below.
                try
                {
                    int nativeW;
                    int nativeH;
                    // A recorded size of 16 px or less on either side counts as no record.
                    if (SemImageIntrinsicsTags.TryGetSourcePixelSize(shape, out nativeW, out nativeH)
                        && nativeW > 16 && nativeH > 16)
                    {
                        srcW = nativeW;
                        srcH = nativeH;
                    }
                }
                catch
                {
                }

                if (srcW > 0 && srcH > 0)
                {
                    // Example: a 6000×3000 source with maxSide 4096 gives scale 0.6827 and a
                    // target of 4096×2048. Each side has a floor of 16.
                    int longSide = Math.Max(srcW, srcH);
                    if (longSide > maxSide)
                    {
                        double scale = maxSide / (double)longSide;
                        srcW = Math.Max(16, (int)Math.Round(srcW * scale));
                        srcH = Math.Max(16, (int)Math.Round(srcH * scale));
                    }

                    // With a known source size, the shape is exported directly at the target pixel
                    // size and no intermediate file is created.
                    writeTmp = ExportPng(shape, srcW, srcH);
                }
                else
                {
                    // Without a recorded size, the default export is read back to learn its actual
                    // pixel size.
                    comTmp = ExportPng(shape);
                    if (string.IsNullOrEmpty(comTmp) || !File.Exists(comTmp)) return null;

                    // The probe is read as 3-channel colour. A resized output written from it
                    // therefore has no alpha, whereas an unresized COM file is returned byte for
                    // byte.
                    using (Mat probe = Cv2.ImRead(comTmp, ImreadModes.Color))
                    {
                        // If OpenCV cannot decode the export, the COM file is returned unchanged
                        // rather than failing.
                        if (probe == null || probe.Empty())
                        {
                            writeTmp = comTmp;
                            comTmp = null;
                        }
                        else
                        {
                            srcW = probe.Width;
                            srcH = probe.Height;
                            int k = Math.Max(srcW, srcH);
                            // If the export is already within the limit, it becomes the result as
                            // it is.
                            if (k <= maxSide)
                            {
                                writeTmp = comTmp;
                                comTmp = null;
                            }
                            else
                            {
                                // Example: a 5000×2500 export with maxSide 2048 gives scale 0.4096
                                // and a resize to 2048×1024. Area interpolation is used because
                                // this step only shrinks.
                                double scale = maxSide / (double)k;
                                int w2 = Math.Max(16, (int)Math.Round(srcW * scale));
                                int h2 = Math.Max(16, (int)Math.Round(srcH * scale));
                                writeTmp = Path.Combine(Path.GetTempPath(),
                                    "evneria_cloud_" + Guid.NewGuid().ToString("N") + ".png");
                                using (Mat resized = new Mat())
                                {
                                    Cv2.Resize(probe, resized, new OpenCvSharp.Size(w2, h2), 0, 0,
                                        InterpolationFlags.Area);
                                    // If the resized write fails, the result falls back to the
                                    // unresized COM file.
                                    if (!Cv2.ImWrite(writeTmp, resized) || !File.Exists(writeTmp))
                                    {
                                        writeTmp = comTmp;
                                        comTmp = null;
                                    }
                                }
                            }
                        }
                    }
                }

                // These are the last resorts: first a fresh default export, then the hi-res
                // slide-scaled export. Null is returned only when none of them produced a file.
                if (string.IsNullOrEmpty(writeTmp) || !File.Exists(writeTmp))
                    writeTmp = ExportPng(shape);
                if (string.IsNullOrEmpty(writeTmp) || !File.Exists(writeTmp))
                    writeTmp = ExportPngHiRes(shape);
                if (string.IsNullOrEmpty(writeTmp) || !File.Exists(writeTmp)) return null;

                // The size reported is the on-disk byte length of the returned PNG.
                bytesOut = new FileInfo(writeTmp).Length;
                return writeTmp;
            }
            finally
            {
                // The intermediate COM export is deleted only if it did not become the returned
                // file. The paths are compared ignoring case, and deletion errors are ignored.
                try
                {
                    if (!string.IsNullOrEmpty(comTmp) && File.Exists(comTmp)
                        && !string.Equals(comTmp, writeTmp, StringComparison.OrdinalIgnoreCase))
                        File.Delete(comTmp);
                }
                catch
                {
                }
            }
        }

        /// <summary>从 PPT 高清渲染导出（临时关闭 LockAspectRatio，导出后还原尺寸与位置）。</summary>
        internal static string ExportPngHiRes(Shape shape)
        {
            // Renders the picture at 100% of its own image size on a slide scaled ×4. The shape's
            // geometry is changed during the export and restored in finally, even if the export
            // throws.
            if (shape == null) return null;
            string tmp = Path.Combine(Path.GetTempPath(),
                "evneria_hi_" + Guid.NewGuid().ToString("N") + ".png");

            // The original position, size and aspect lock are captured first so that the finally
            // block can put the shape back exactly.
            float origLeft = shape.Left, origTop = shape.Top;
            float origW = shape.Width, origH = shape.Height;
            object origLk = null;
            dynamic dynShape = shape;
            try
            {
                try
                {
                    // The aspect lock is released so the height and width scales below apply
                    // independently. If it cannot be read, origLk stays null.
                    origLk = dynShape.LockAspectRatio;
                    dynShape.LockAspectRatio = 0;
                }
                catch
                {
                }

                // Scaling both dimensions to 1.0 relative to the original picture returns the
                // shape to its native image size before export. Failures are ignored, and the
                // export then uses the current size.
                try
                {
                    // -1 = msoTrue（相对原始图片尺寸缩放）
                    dynShape.ScaleHeight(1.0f, -1);
                    dynShape.ScaleWidth(1.0f, -1);
                }
                catch
                {
                }

                // 按幻灯片尺寸 ×4 换算导出像素
                const float dpScale = 4f;
                // The default 960×540 pt is used when the parent is not a Slide or the page setup
                // cannot be read.
                float slideW = 960f, slideH = 540f;
                try
                {
                    Slide slide = shape.Parent as Slide;
                    if (slide != null)
                    {
                        dynamic pageSetup = ((dynamic)slide).Parent.PageSetup;
                        slideW = (float)pageSetup.SlideWidth;
                        slideH = (float)pageSetup.SlideHeight;
                    }
                }
                catch
                {
                }

                // Example: a 960×540 pt slide gives an export page of 3840×2160 px.
                int pageW = (int)Math.Round(slideW * dpScale);
                int pageH = (int)Math.Round(slideH * dpScale);
                try
                {
                    // The five-argument Export is tried first, then the four-argument form, and
                    // finally the default size when both overloads throw.
                    dynShape.Export(tmp, PpShapeFormat.ppShapeFormatPNG,
                        pageW, pageH, 1);
                }
                catch
                {
                    try
                    {
                        dynShape.Export(tmp, PpShapeFormat.ppShapeFormatPNG,
                            pageW, pageH);
                    }
                    catch
                    {
                        dynShape.Export(tmp, PpShapeFormat.ppShapeFormatPNG);
                    }
                }
                // A missing file, or one under 32 bytes, is treated as a failed render and
                // exported again at default size. Exceptions from that retry propagate after
                // geometry is restored.
                if (!File.Exists(tmp) || new FileInfo(tmp).Length < 32)
                    dynShape.Export(tmp, PpShapeFormat.ppShapeFormatPNG);
                return tmp;
            }
            finally
            {
                // The lock is cleared first so width and height can be restored independently,
                // then position, then the original lock. If the lock could not be read, the shape
                // is left unlocked.
                try
                {
                    dynShape.LockAspectRatio = 0;
                    dynShape.Width = origW;
                    dynShape.Height = origH;
                    dynShape.Left = origLeft;
                    dynShape.Top = origTop;
                    if (origLk != null) dynShape.LockAspectRatio = origLk;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns a per-user folder under LocalApplicationData. CreateDirectory does nothing when
        /// the folder already exists, so repeated calls are harmless.
        /// </summary>
        internal static string GetChannelVaultDir()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ALVOFEN-LORVARA", "ChannelPlanes");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// 替换 PNG 内容，保持 PPT 外接矩形中心不变。
        /// </summary>
        internal static Shape ReplacePictureKeepBox(Slide slide, Shape pic, string pngPath,
            int srcPxW = 0, int srcPxH = 0, int dstPxW = 0, int dstPxH = 0)
        {
            // Invalid input returns null before pic is touched. Past this check, the original
            // shape is deleted, and callers must use the returned shape.
            if (slide == null || pic == null || string.IsNullOrEmpty(pngPath) || !File.Exists(pngPath))
                return null;

            // The old id is captured before deletion because tags on other shapes that refer to it
            // are rebound to the new id at the end.
            int origId = pic.Id;
            float origLeft = pic.Left, origTop = pic.Top, origW = pic.Width, origH = pic.Height;

            // 高分辨率程序化图：按像素比扩大包围盒，中心不变
            if (srcPxW > 0 && srcPxH > 0 && dstPxW > srcPxW && dstPxH > srcPxH)
            {
                float scaleX = origW * (dstPxW / (float)srcPxW);
                float scaleY = origH * (dstPxH / (float)srcPxH);
                origLeft -= (scaleX - origW) * 0.5f;
                origTop -= (scaleY - origH) * 0.5f;
                origW = scaleX;
                origH = scaleY;
            }

            string origName = pic.Name;
            int origZ = 1;
            // If the stacking position cannot be read, it defaults to 1.
            try { origZ = (int)((dynamic)pic).ZOrderPosition; } catch { }

            // Tags are copied before Delete because they are lost with the shape.
            var tags = SnapshotTags(pic);
            pic.Delete();

            // The PNG is embedded (LinkToFile false, SaveWithDocument true) into the adjusted box,
            // so the source file is not needed by the slide afterwards.
            var newShape = (Shape)((dynamic)slide).Shapes.AddPicture(
                pngPath, false, true, origLeft, origTop, origW, origH);

            ApplyTags(newShape, tags);
            try
            {
                // A failure to restore the name is ignored, and PowerPoint's generated name is
                // kept.
                if (!string.IsNullOrEmpty(origName)) newShape.Name = origName;
            }
            catch
            {
            }
            // The replacement is added on top of the stack, so it steps back to the old Z position
            // (ZOrderPosition is read-only). The id changes, so references to the old id are
            // rebound next.
            ShapeThreeDFormatHelper.TryMatchZOrder(newShape, origZ);
            try
            {
                // Rebinding errors are swallowed, so the new shape is returned even if some
                // references still hold the old id.
                SemShapeTagRebindHelper.RebindEvneriaPictureIdReferences(slide, origId, newShape.Id);
            }
            catch
            {
            }
            return newShape;
        }

        /// <summary>
        /// Reads as 3-channel BGR, dropping any alpha. OpenCV returns an empty Mat for an
        /// unreadable file.
        /// </summary>
        internal static Mat ReadBgr(string path)
        {
            return Cv2.ImRead(path, ImreadModes.Color);
        }

        /// <summary>读入素材，拆分为 BGR + 可选 Alpha。</summary>
        internal static Mat ReadForProcess(string path, out Mat alpha)
        {
            // Returns a non-null Mat, which is empty when the file is missing or unreadable. alpha
            // is set only for 4-channel input, and the caller owns both Mats.
            alpha = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new Mat();
            using (Mat raw = Cv2.ImRead(path, ImreadModes.Unchanged))
            {
                if (raw == null || raw.Empty()) return new Mat();
                // For 4-channel input, the planes are split so BGR and alpha can be processed
                // separately. Alpha is cloned so it survives the disposal of the split planes in
                // finally.
                if (raw.Channels() == 4)
                {
                    Mat[] ch = Cv2.Split(raw);
                    try
                    {
                        Mat bgr = new Mat();
                        Cv2.Merge(new[] { ch[0], ch[1], ch[2] }, bgr);
                        alpha = ch[3].Clone();
                        return bgr;
                    }
                    finally
                    {
                        foreach (Mat m in ch) m?.Dispose();
                    }
                }

                // Grayscale is expanded to three identical channels and has no alpha.
                if (raw.Channels() == 1)
                {
                    Mat bgr = new Mat();
                    Cv2.CvtColor(raw, bgr, ColorConversionCodes.GRAY2BGR);
                    return bgr;
                }

                // Any other channel count is returned as a clone, because raw is disposed when the
                // using block ends.
                return raw.Clone();
            }
        }

        internal static void WritePngPreservingAlpha(string path, Mat bgr, Mat alpha)
        {
            // Empty input writes nothing and leaves any existing file at path untouched.
            if (bgr == null || bgr.Empty()) return;
            // A missing alpha, or one whose size differs from bgr, gives a plain BGR PNG.
            if (alpha == null || alpha.Empty() || alpha.Size() != bgr.Size())
            {
                WritePng(path, bgr);
                return;
            }

            Mat[] ch = Cv2.Split(bgr);
            try
            {
                // A source with fewer than three channels is written without alpha.
                if (ch.Length < 3)
                {
                    WritePng(path, bgr);
                    return;
                }

                using (Mat out4 = new Mat())
                {
                    // Only the first three planes of bgr are used, so any existing fourth channel
                    // is replaced by the given alpha.
                    Cv2.Merge(new[] { ch[0], ch[1], ch[2], alpha }, out4);
                    WritePng(path, out4);
                }
            }
            finally
            {
                foreach (Mat m in ch) m?.Dispose();
            }
        }

        /// <summary>模糊前 RGB × α（预乘），消除轮廓白边。</summary>
        internal static void PremultiplyRgbInPlace(Mat bgr, Mat alpha)
        {
            // Nothing happens when either input is empty, bgr has fewer than 3 channels, or the
            // sizes differ.
            if (bgr == null || bgr.Empty() || alpha == null || alpha.Empty()
                || bgr.Channels() < 3 || alpha.Size() != bgr.Size()) return;
            Mat[] ch = Cv2.Split(bgr);
            try
            {
                using (Mat alpha01 = new Mat())
                {
                    // Alpha is scaled to 0..1 in float.
                    alpha.ConvertTo(alpha01, MatType.CV_32FC1, 1.0 / 255.0);
                    for (int i = 0; i < 3; i++)
                    {
                        using (Mat f = new Mat())
                        using (Mat o = new Mat())
                        {
                            // Example: a channel value of 200 at alpha 128 gives 200 × 0.502 =
                            // 100.4, which is stored as 100.
                            ch[i].ConvertTo(f, MatType.CV_32FC1);
                            Cv2.Multiply(f, alpha01, o);
                            o.ConvertTo(ch[i], MatType.CV_8UC1);
                        }
                    }
                }

                // All split planes are merged back into bgr, so a fourth channel, if present,
                // passes through unchanged.
                Cv2.Merge(ch, bgr);
            }
            finally
            {
                foreach (Mat m in ch) m?.Dispose();
            }
        }

        /// <summary>模糊后 RGB ÷ α，还原直通色再写盘（α=0 区清黑，避免残影边）。</summary>
        internal static void UnpremultiplyRgbInPlace(Mat bgr, Mat alpha)
        {
            if (bgr == null || bgr.Empty() || alpha == null || alpha.Empty()
                || bgr.Channels() < 3 || alpha.Size() != bgr.Size()) return;
            Mat[] ch = Cv2.Split(bgr);
            try
            {
                using (Mat alpha01 = new Mat())
                using (Mat alphaSafe = new Mat())
                using (Mat invalid = new Mat())
                using (Mat opaque = new Mat())
                {
                    // alphaSafe floors alpha at 1e-4 to avoid division by zero. The threshold
                    // marks pixels with alpha above 1 as opaque, so invalid covers alpha 0 and 1.
                    alpha.ConvertTo(alpha01, MatType.CV_32FC1, 1.0 / 255.0);
                    Cv2.Max(alpha01, 1e-4, alphaSafe);
                    Cv2.Threshold(alpha, opaque, 1, 255, ThresholdTypes.Binary);
                    Cv2.BitwiseNot(opaque, invalid);
                    for (int i = 0; i < 3; i++)
                    {
                        using (Mat f = new Mat())
                        using (Mat o = new Mat())
                        {
                            ch[i].ConvertTo(f, MatType.CV_32FC1);
                            // Example: a premultiplied value of 100 at alpha 128 gives 100 / 0.502
                            // = 199.2, which is stored as 199. Results above 255 saturate when
                            // converted back to 8 bits.
                            Cv2.Divide(f, alphaSafe, o);
                            o.ConvertTo(ch[i], MatType.CV_8UC1);
                            // Pixels with alpha of 1 or less are forced to black, because dividing
                            // by the floored alpha would amplify blur residue there.
                            ch[i].SetTo(Scalar.All(0), invalid);
                        }
                    }
                }

                Cv2.Merge(ch, bgr);
            }
            finally
            {
                foreach (Mat m in ch) m?.Dispose();
            }
        }

        /// <summary>取得处理源 PNG 路径：优先原图存档，否则临时导出（deleteWhenDone 表示用后删除）。</summary>
        internal static string AcquireProcessSource(Shape pic, out bool deleteWhenDone)
        {
            // deleteWhenDone is false for an archived origin file, which must not be deleted, and
            // true only for a fresh temp export.
            deleteWhenDone = false;
            if (pic == null) return null;
            try
            {
                // Errors from the origin store are swallowed and lead to a live export of the
                // shape.
                SchematicOriginStore.EnsureOrigin(pic);
                string src = SchematicOriginStore.ResolveSourcePngForProcess(pic);
                if (!string.IsNullOrEmpty(src) && File.Exists(src))
                    return src;
            }
            catch
            {
            }

            // ExportPng is reached only if the hi-res export returns null. Exceptions from the
            // export itself propagate.
            deleteWhenDone = true;
            return ExportPngHiRes(pic) ?? ExportPng(pic);
        }

        /// <summary>
        /// Returns a new Bitmap that the caller must dispose. It returns null for an empty Mat or
        /// for a channel count other than 1, 3 or 4.
        /// </summary>
        internal static Bitmap MatBgrToBitmap(Mat bgr)
        {
            if (bgr == null || bgr.Empty()) return null;
            Mat work = null;
            Mat src = bgr;
            try
            {
                if (bgr.Channels() == 1)
                {
                    work = new Mat();
                    Cv2.CvtColor(bgr, work, ColorConversionCodes.GRAY2BGR);
                    src = work;
                }
                else if (bgr.Channels() == 4)
                {
                    work = new Mat();
                    Cv2.CvtColor(bgr, work, ColorConversionCodes.BGRA2BGR);
                    src = work;
                }
                else if (bgr.Channels() != 3)
                {
                    return null;
                }

                int w = src.Width;
                int h = src.Height;
                // Format24bppRgb stores bytes in B, G, R order, matching OpenCV's BGR, so rows are
                // copied without swapping channels.
                Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                Rectangle rect = new Rectangle(0, 0, w, h);
                System.Drawing.Imaging.BitmapData data = bmp.LockBits(rect,
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                try
                {
                    // Rows are copied one at a time because OpenCV's step and the GDI+ stride can
                    // differ; the stride is padded to 4 bytes. Example: a width of 5 needs 15
                    // bytes per row, while the stride is 16.
                    int srcStep = (int)src.Step();
                    int dstStride = data.Stride;
                    int rowBytes = Math.Min(srcStep, Math.Min(dstStride, w * 3));
                    byte[] row = new byte[rowBytes];
                    for (int y = 0; y < h; y++)
                    {
                        // Each row passes through a managed buffer, copying only the pixel bytes
                        // and never the padding.
                        Marshal.Copy(IntPtr.Add(src.Data, y * srcStep), row, 0, rowBytes);
                        Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * dstStride), rowBytes);
                    }
                }
                finally
                {
                    bmp.UnlockBits(data);
                }

                return bmp;
            }
            finally
            {
                work?.Dispose();
            }
        }

        /// <summary>BGRA 预览：背景 + straight alpha 合成 BGR 再转位图。</summary>
        internal static Bitmap MatToPreviewBitmap(Mat bgr, Mat alpha)
        {
            if (bgr == null || bgr.Empty()) return null;
            // Without a usable single-channel alpha of matching size, the colour image is shown as
            // it is.
            if (alpha == null || alpha.Empty() || alpha.Size() != bgr.Size() || alpha.Channels() != 1)
                return MatBgrToBitmap(bgr);
            // Transparent areas show over a fixed light backdrop, and the composite is disposed
            // once the bitmap has copied it.
            using (Mat comp = CompositeStraightAlphaOnBackdrop(bgr, alpha,
                       new Scalar(248, 248, 250)))
                return MatBgrToBitmap(comp);
        }

        /// <summary>直通 Alpha 合成到纯色背景：comp = fg×α + bg×(1−α)。</summary>
        internal static Mat CompositeStraightAlphaOnBackdrop(Mat bgr, Mat alpha, Scalar bgBgr)
        {
            // result starts filled with the backdrop and is returned unchanged when alpha is
            // missing. The caller owns the returned Mat.
            Mat result = new Mat(bgr.Size(), MatType.CV_8UC3, bgBgr);
            if (bgr == null || bgr.Empty() || alpha == null || alpha.Empty()) return result;

            Mat[] fg = Cv2.Split(bgr);
            Mat[] bg = Cv2.Split(result);
            try
            {
                using (Mat a01 = new Mat())
                using (Mat invA = new Mat())
                {
                    alpha.ConvertTo(a01, MatType.CV_32FC1, 1.0 / 255.0);
                    // invA = 1 − α, used as the backdrop weight.
                    Cv2.Subtract(new Scalar(1), a01, invA);
                    for (int ch = 0; ch < 3; ch++)
                    {
                        using (Mat fgF = new Mat())
                        using (Mat bgF = new Mat())
                        using (Mat sum = new Mat())
                        using (Mat term2 = new Mat())
                        {
                            fg[ch].ConvertTo(fgF, MatType.CV_32FC1);
                            bg[ch].ConvertTo(bgF, MatType.CV_32FC1);
                            // Example: foreground 200, backdrop 248 and α 0.25 give 200 × 0.25 +
                            // 248 × 0.75 = 236.
                            Cv2.Multiply(fgF, a01, term2);
                            Cv2.Multiply(bgF, invA, sum);
                            Cv2.Add(term2, sum, term2);
                            // Each blended channel is written into the backdrop planes, which are
                            // then merged into result.
                            term2.ConvertTo(bg[ch], MatType.CV_8UC1);
                        }
                    }
                }

                Cv2.Merge(bg, result);
            }
            finally
            {
                foreach (Mat m in fg) m?.Dispose();
                foreach (Mat m in bg) m?.Dispose();
            }

            return result;
        }

        /// <summary>由 OpenCV 写 PNG。</summary>
        internal static void WritePng(string path, Mat mat)
        {
            // The format follows the extension of path. The return value of ImWrite is ignored, so
            // a failed write is silent here.
            Cv2.ImWrite(path, mat);
        }

        internal static void GaussianBlurInPlace(Mat bgr, double radiusPx)
        {
            // Radii below 0.15 do nothing, and sigma is clamped to 0.15..250.
            if (bgr == null || bgr.Empty() || radiusPx < 0.15) return;
            double sigma = Math.Max(0.15, Math.Min(250d, radiusPx));
            // The kernel is odd and spans about ±2σ. Example: sigma 3 gives 6 × 2 + 1 = 13, while
            // sigma 0.4 gives 1, which is raised to 3.
            int k = Math.Max(3, ((int)(sigma * 2)) * 2 + 1);
            Cv2.GaussianBlur(bgr, bgr, new OpenCvSharp.Size(k, k), sigma, 0,
                BorderTypes.Reflect101);
        }

        internal static void MotionBlurInPlace(Mat bgr, float angleDeg, int distancePx)
        {
            if (bgr == null || bgr.Empty()) return;
            // The distance is clamped to 1..999, and 1 px means no blur.
            distancePx = Math.Max(1, Math.Min(999, distancePx));
            if (distancePx < 2) return;

            int k = distancePx;
            // An even distance is raised to the next odd size, so 10 becomes 11 and the kernel has
            // a centre pixel.
            if ((k & 1) == 0) k++;

            using (Mat kernel = CreateMotionBlurKernel(k, angleDeg))
            {
                // Depth −1 keeps bgr's depth, and the anchor −1,−1 centres the kernel. Reflected
                // borders avoid dark edges.
                Cv2.Filter2D(bgr, bgr, -1, kernel, new OpenCvSharp.Point(-1, -1), 0, BorderTypes.Reflect101);
            }
        }

        internal static void AddNoiseInPlace(Mat bgr, float amountPercent, bool gaussianDistribution = true,
            bool monochromatic = false)
        {
            // Amounts below 0.5 do nothing. sigma = amount × 0.2, clamped to 0.5..80, so an amount
            // of 50 gives sigma 10. Uniform noise spans ±sigma.
            if (bgr == null || bgr.Empty() || amountPercent < 0.5f) return;
            double sigma = Math.Max(0.5, Math.Min(80, amountPercent * 0.2));
            // Signed 16-bit buffers allow negative noise and an intermediate sum outside 0..255.
            // The noise is 3-channel, so bgr is expected to be 3-channel 8-bit.
            using (Mat noise = new Mat(bgr.Size(), MatType.CV_16SC3))
            using (Mat src = new Mat())
            using (Mat sum = new Mat())
            {
                if (gaussianDistribution)
                    Cv2.Randn(noise, Scalar.All(0), Scalar.All(sigma));
                else
                    Cv2.Randu(noise, Scalar.All(-sigma), Scalar.All(sigma));

                // For monochromatic noise, the first channel's noise is copied to every channel,
                // so each pixel shifts equally in B, G and R.
                if (monochromatic)
                {
                    using (Mat gray = new Mat())
                    {
                        Mat[] ch = Cv2.Split(noise);
                        try
                        {
                            ch[0].CopyTo(gray);
                            for (int i = 0; i < ch.Length; i++)
                                gray.CopyTo(ch[i]);
                            Cv2.Merge(ch, noise);
                        }
                        finally
                        {
                            foreach (Mat m in ch) m?.Dispose();
                        }
                    }
                }

                bgr.ConvertTo(src, MatType.CV_16SC3);
                Cv2.Add(src, noise, sum);
                // Sums are saturated back to 0..255.
                sum.ConvertTo(bgr, MatType.CV_8UC3);
            }
        }

        /// <summary>
        /// Fills an 8-bit single-channel mask with a 0..255 ramp. Null gives L2R, matching ignores
        /// case, and unknown modes fall to the L2R default.
        /// </summary>
        internal static void FillGradientMask(Mat grayMask, string mode)
        {
            if (grayMask == null || grayMask.Empty()) return;
            int rows = grayMask.Rows;
            int cols = grayMask.Cols;
            double cx = (cols - 1) * 0.5;
            double cy = (rows - 1) * 0.5;
            double maxR = Math.Sqrt(cx * cx + cy * cy);
            mode = (mode ?? "L2R").ToUpperInvariant();

            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < cols; x++)
                {
                    double t;
                    switch (mode)
                    {
                        case "R2L":
                            // Max(1, cols − 1) keeps a one-pixel-wide mask from dividing by zero.
                            // Example for L2R with 5 columns: 0, 64, 128, 191, 255.
                            t = 1d - x / Math.Max(1d, (cols - 1));
                            break;
                        case "T2B":
                            t = y / Math.Max(1d, (rows - 1));
                            break;
                        case "B2T":
                            t = 1d - y / Math.Max(1d, (rows - 1));
                            break;
                        case "RADIAL":
                            // RADIAL is 255 at the centre and falls to 0 at the corners, since
                            // maxR is the centre-to-corner distance. RADIAL_INV is the reverse.
                            t = 1d - Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / maxR;
                            break;
                        case "RADIAL_INV":
                            t = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / maxR;
                            break;
                        default:
                            t = x / Math.Max(1d, (cols - 1));
                            break;
                    }

                    t = Math.Max(0d, Math.Min(1d, t));
                    grayMask.Set(y, x, (byte)Math.Round(t * 255d));
                }
            }
        }

        /// <summary>
        /// Draws a one-pixel line of ones through the kernel centre at angleDeg. dy is negated
        /// because image rows grow downward, so positive angles point up-right.
        /// </summary>
        private static Mat CreateMotionBlurKernel(int size, float angleDeg)
        {
            Mat k = new Mat(size, size, MatType.CV_32FC1, Scalar.All(0));
            double rad = angleDeg * Math.PI / 180.0;
            double dx = Math.Cos(rad);
            double dy = -Math.Sin(rad);
            int cx = size / 2;

            for (int i = 0; i < size; i++)
            {
                int o = i - cx;
                int x = (int)Math.Round(cx + dx * o);
                int y = (int)Math.Round(cx + dy * o);
                if (x >= 0 && x < size && y >= 0 && y < size)
                    k.Set(y, x, 1.0f);
            }

            // The kernel is normalised to sum to 1 so brightness is preserved. Example: size 5 at
            // angle 0 fills the middle row, with each cell at 0.2. Cells hit twice by rounding
            // count once.
            double sum = Cv2.Sum(k).Val0;
            if (sum > 1e-6) Cv2.Multiply(k, 1.0 / sum, k);
            return k;
        }

        /// <summary>
        /// Multiplies the image by an elliptical gain map. Positive amounts darken the outside, and
        /// negative amounts brighten it.
        /// </summary>
        internal static void ApplyVignetteInPlace(Mat bgr, float amount, float midpoint = 50f, float roundness = 0f, float feather = 50f)
        {
            if (bgr == null || bgr.Empty() || Math.Abs(amount) < 0.5f) return;

            amount = (float)Math.Max(-100, Math.Min(100, amount));
            midpoint = (float)Math.Max(0, Math.Min(100, midpoint));
            roundness = (float)Math.Max(-100, Math.Min(100, roundness));
            feather = (float)Math.Max(0, Math.Min(100, feather));

            int rows = bgr.Rows;
            int cols = bgr.Cols;

            double cx = (cols - 1) * 0.5;
            double cy = (rows - 1) * 0.5;

            // roundness 调整椭圆横纵半径的比例
            double kx = 1.0 + roundness / 200.0;
            double ky = 1.0 + (-roundness) / 200.0;

            // 等效半径，比例下限 0.35
            double rx = cx * Math.Max(0.35, kx);
            double ry = cy * Math.Max(0.35, ky);

            // 中点 / 羽化
            double inner = midpoint / 100.0;
            double featherW = Math.Max(0.05, feather / 100.0);

            using (Mat gain01 = new Mat(rows, cols, MatType.CV_32FC1))
            {
                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < cols; x++)
                    {
                        // Coordinates are normalised by the ellipse radii, so r = 1 at the axis
                        // ends.
                        double dx = (x - cx) / Math.Max(1e-6, rx);
                        double dy = (y - cy) / Math.Max(1e-6, ry);

                        double r = Math.Sqrt(dx * dx + dy * dy);

                        double a = inner;
                        // The falloff runs from r = midpoint up to midpoint + 1.2 × feather,
                        // capped at 1.8. Example with the defaults: a = 0.5, b = 1.1, and r = 0.8
                        // gives t = 0.5.
                        double b = Math.Min(1.8, inner + featherW * 1.2);

                        double t = (r - a) / Math.Max(1e-6, (b - a));
                        t = Math.Max(0, Math.Min(1, t));
                        t = t * t * (3 - 2 * t); // smoothstep

                        // 中心增益 1，向外按 amount 衰减
                        double gain = 1.0 - (amount / 100.0) * t;
                        gain = Math.Max(0.05, Math.Min(1.8, gain));

                        gain01.Set(y, x, (float)gain);
                    }
                }

                using (Mat bgrF = new Mat())
                {
                    // Float conversion lets gains above 1 exceed 255 temporarily. The final
                    // conversion to 8 bits saturates.
                    bgr.ConvertTo(bgrF, MatType.CV_32FC3);

                    Mat[] ch = Cv2.Split(bgrF);
                    try
                    {
                        for (int i = 0; i < ch.Length; i++)
                            Cv2.Multiply(ch[i], gain01, ch[i]);

                        Cv2.Merge(ch, bgrF);
                        bgrF.ConvertTo(bgr, MatType.CV_8UC3);
                    }
                    finally
                    {
                        foreach (Mat m in ch) m?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new Mat that the caller owns. Where the mask is 255 the sharp image is kept,
        /// and where it is 0 the blurred one is used. All inputs must be the same size.
        /// </summary>
        internal static Mat BlendSharpBlur(Mat sharpBgr, Mat blurBgr, Mat maskGray)
        {
            using (Mat alpha = new Mat())
            using (Mat invAlpha = new Mat())
            {
                maskGray.ConvertTo(alpha, MatType.CV_32FC1, 1.0 / 255.0);
                // The mask is softened with a 21×21 Gaussian, so hard mask edges become a gradual
                // transition between the two images.
                Cv2.GaussianBlur(alpha, alpha, new OpenCvSharp.Size(21, 21), 0, 0, BorderTypes.Reflect101);
                Cv2.Subtract(new Scalar(1), alpha, invAlpha);

                using (Mat sharpF = new Mat())
                using (Mat blurF = new Mat())
                using (Mat outF = new Mat())
                {
                    sharpBgr.ConvertTo(sharpF, MatType.CV_32FC3);
                    blurBgr.ConvertTo(blurF, MatType.CV_32FC3);
                    Mat[] s = Cv2.Split(sharpF);
                    Mat[] b = Cv2.Split(blurF);
                    Mat[] o = new Mat[s.Length];
                    try
                    {
                        for (int i = 0; i < s.Length; i++)
                        {
                            using (Mat left = new Mat())
                            using (Mat right = new Mat())
                            {
                                Cv2.Multiply(s[i], alpha, left);
                                Cv2.Multiply(b[i], invAlpha, right);
                                o[i] = new Mat();
                                Cv2.Add(left, right, o[i]);
                            }
                        }

                        Cv2.Merge(o, outF);
                        Mat final = new Mat();
                        outF.ConvertTo(final, MatType.CV_8UC3);
                        return final;
                    }
                    finally
                    {
                        foreach (Mat m in s) m?.Dispose();
                        foreach (Mat m in b) m?.Dispose();
                        foreach (Mat m in o) m?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Deletion errors are ignored, and null or missing paths are skipped.
        /// </summary>
        internal static void TryDelete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Any existing tag whose name matches ignoring case is removed first, then the new value
        /// is added. A null value is stored as an empty string, and COM failures are swallowed.
        /// </summary>
        internal static void SetTag(Shape shape, string name, string value)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name)) return;
            try
            {
                for (int i = shape.Tags.Count; i >= 1; i--)
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        shape.Tags.Delete(shape.Tags.Name(i));
                        break;
                    }
                }

                shape.Tags.Add(name, value ?? string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// COM tag indexes are 1-based. Entries that fail to read are skipped rather than aborting
        /// the snapshot.
        /// </summary>
        private static List<Tuple<string, string>> SnapshotTags(Shape pic)
        {
            var list = new List<Tuple<string, string>>();
            if (pic?.Tags == null) return list;
            for (int i = 1; i <= pic.Tags.Count; i++)
            {
                try
                {
                    list.Add(Tuple.Create(
                        pic.Tags.Name(i),
                        pic.Tags.Value(i)));
                }
                catch { }
            }

            return list;
        }

        /// <summary>
        /// Entries with empty names are skipped. If Add fails, SetTag retries by deleting any
        /// existing tag of that name first.
        /// </summary>
        private static void ApplyTags(Shape pic, IList<Tuple<string, string>> snapshot)
        {
            if (pic?.Tags == null || snapshot == null) return;
            foreach (var t in snapshot)
            {
                if (string.IsNullOrEmpty(t.Item1)) continue;
                try
                {
                    pic.Tags.Add(t.Item1, t.Item2 ?? string.Empty);
                }
                catch
                {
                    try { SetTag(pic, t.Item1, t.Item2); } catch { }
                }
            }
        }
    }
}
