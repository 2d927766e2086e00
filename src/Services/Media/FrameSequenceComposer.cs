/*
 * Turns a list of image files on disk into an animated GIF (through Magick.NET) or an MP4-style
 * video (through OpenCV), with one shared per-frame delay. Both public writers reject an empty
 * frame list or a blank output path and create the output folder before writing. The GIF path
 * loads every frame into one collection, reduces it to one 256-colour palette and writes it in one
 * go. The video path sizes the video from the first frame, tries several codecs, and streams each
 * frame through WriteVideoFrame, which pads any frame whose size differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ImageMagick;
using OpenCvSharp;

namespace EVNERIA.Services.Media
{
    internal static class FrameSequenceComposer
    {
        internal static void WriteGif(IList<string> framePaths, string outputPath, float delaySeconds)
        {
            if (framePaths == null || framePaths.Count == 0)
            {
                throw new InvalidOperationException("没有可合成的帧。");
            }
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("输出路径无效。", nameof(outputPath));
            }

            // GIF delays are counted in hundredths of a second, so the seconds value is floored at
            // 0.03 and scaled: 0.1 s gives 10, and 0.01 s is raised to 0.03 and gives 3.
            var delay = Math.Max(2, (int)Math.Round(Math.Max(0.03f, delaySeconds) * 100f));
            // GetDirectoryName returns null for a root path, so "." keeps CreateDirectory from
            // receiving null.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? ".");
            using (var collection = new MagickImageCollection())
            {
                foreach (var framePath in framePaths)
                {
                    var image = new MagickImage(framePath);
                    image.AnimationDelay = (uint)delay;
                    image.GifDisposeMethod = GifDisposeMethod.Background;
                    // Each frame's page is reset to its own full size at the origin, so no offset
                    // stored in the source image shifts it inside the animation.
                    image.Page = new MagickGeometry(0, 0, image.Width, image.Height);
                    collection.Add(image);
                }

                if (collection.Count == 0)
                {
                    throw new InvalidOperationException("没有可写入的 GIF 帧。");
                }

                // An iteration count of 0 on the first frame makes the GIF loop forever.
                collection[0].AnimationIterations = 0;
                // GIF frames can hold at most 256 colours, so the whole collection is quantized
                // here, with dithering turned off.
                collection.Quantize(new QuantizeSettings
                {
                    Colors = 256,
                    DitherMethod = DitherMethod.No
                });
                // Applies ImageMagick's layer optimization to the frames before they are written
                // to disk.
                collection.Optimize();
                collection.Write(outputPath);
            }
        }

        internal static void WriteMp4(IList<string> framePaths, string outputPath, float delaySeconds)
        {
            if (framePaths == null || framePaths.Count == 0)
            {
                throw new InvalidOperationException("没有可合成的帧。");
            }
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("输出路径无效。", nameof(outputPath));
            }

            // The frame rate is the inverse of the delay, clamped to 1 to 60 fps: 0.1 s gives 10
            // fps, 0.01 s is raised to 0.03 s and gives about 33.3 fps, and 2 s gives 0.5, which
            // is raised to 1 fps.
            var fps = 1.0 / Math.Max(0.03, delaySeconds);
            fps = Math.Max(1, Math.Min(60, fps));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? ".");

            using (var first = new Mat(framePaths[0], ImreadModes.Color))
            {
                if (first.Empty())
                {
                    throw new InvalidOperationException("无法读取首帧：" + framePaths[0]);
                }

                var width = first.Width;
                var height = first.Height;
                // Odd dimensions are rounded up to even, since common video codecs need even
                // sizes; a 101x75 first frame gives a 102x76 video.
                if ((width & 1) != 0)
                {
                    width++;
                }
                if ((height & 1) != 0)
                {
                    height++;
                }

                var size = new Size(width, height);
                VideoWriter writer = null;
                Exception lastError = null;
                // Codecs are tried in this order and the first writer that opens is kept; writers
                // that fail to open are disposed, and the last exception is kept for the error
                // message.
                var fourCcCandidates = new[] { FourCC.MP4V, FourCC.XVID, FourCC.MJPG };
                foreach (var fourCc in fourCcCandidates)
                {
                    try
                    {
                        var candidate = new VideoWriter(outputPath, fourCc, fps, size, true);
                        if (candidate.IsOpened())
                        {
                            writer = candidate;
                            break;
                        }
                        candidate.Dispose();
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                    }
                }

                if (writer == null)
                {
                    throw new InvalidOperationException("无法创建视频写入器。" + (lastError != null ? " " + lastError.Message : string.Empty));
                }

                // Disposing the writer once all frames are written closes the output file.
                using (writer)
                {
                    // The already-loaded first frame is written directly instead of being read
                    // from disk a second time.
                    WriteVideoFrame(writer, first, size);
                    for (var i = 1; i < framePaths.Count; i++)
                    {
                        using (var frame = new Mat(framePaths[i], ImreadModes.Color))
                        {
                            if (frame.Empty())
                            {
                                throw new InvalidOperationException("无法读取帧：" + framePaths[i]);
                            }
                            WriteVideoFrame(writer, frame, size);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a frame unchanged when it already matches the video size; otherwise it copies the
        /// frame's top-left area onto a white canvas of that size, cropping anything larger. A
        /// 101x75 frame in a 102x76 video gets one white column on the right and one white row at
        /// the bottom.
        /// </summary>
        private static void WriteVideoFrame(VideoWriter writer, Mat source, Size size)
        {
            if (source.Width == size.Width && source.Height == size.Height)
            {
                writer.Write(source);
                return;
            }

            using (var canvas = new Mat(size, MatType.CV_8UC3, new Scalar(255, 255, 255)))
            {
                var width = Math.Min(source.Width, size.Width);
                var height = Math.Min(source.Height, size.Height);
                // Both Mats are regions that share memory with their parents, so CopyTo writes
                // straight into the canvas.
                using (var dst = new Mat(canvas, new Rect(0, 0, width, height)))
                using (var src = new Mat(source, new Rect(0, 0, width, height)))
                {
                    src.CopyTo(dst);
                }
                writer.Write(canvas);
            }
        }
    }
}
