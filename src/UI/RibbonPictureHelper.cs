/*
 * Converts a GDI+ Bitmap into an OLE IPictureDisp for ribbon images, choosing a path by host
 * process. Outside WPS, the image is normalized to 32bpp ARGB, near-transparent pixels are
 * cleared, and the result is wrapped as a 32-bit DIB section, with AxHost's converter as fallback.
 * Inside WPS, the pixels are composited onto white and paired with a 1-bit mask built from the
 * original alpha to form an icon. If that fails, an opaque white-backed copy goes through the
 * AxHost converter and then the DIB path. Native handles pass to the OLE picture object, and when
 * OleCreatePictureIndirect fails the handle is deleted here.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using stdole;
using EVNERIA.Services;
using AxHost = System.Windows.Forms.AxHost;

namespace EVNERIA.UI
{
    internal static class RibbonPictureHelper
    {
        /// <summary>
        /// 与 Tesseract 二值化解耦：WPS 上水印内衬偏灰白，15 会把大量像素当成「透明」→ 背景变黑。
        /// </summary>
        private const int AlphaCutoff = 24;

        /// <summary>
        /// PICTDESC picture type codes (1 bitmap, 3 icon), plus the DIB_RGB_COLORS usage flag and
        /// BI_RGB (uncompressed) format used when building DIB sections.
        /// </summary>
        private const int PictypeBitmap = 1;
        private const int PictypeIcon = 3;
        private const int DibRgbColors = 0;
        private const int BiRgb = 0;

        /// <summary>
        /// Passing fOwn = true hands the GDI handle to the created picture object, which frees it
        /// when released, so callers must not delete it after success.
        /// </summary>
        [DllImport("oleaut32.dll", EntryPoint = "OleCreatePictureIndirect")]
        private static extern int OleCreatePictureIndirect(ref PictDesc pictdesc, ref Guid iid,
            bool fOwn, [MarshalAs(UnmanagedType.Interface)] out IPictureDisp ppvObj);

        [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc,
            ref BitmapInfo pbmi, int iUsage, out IntPtr ppvBits, IntPtr hSection, uint dwOffset);

        [DllImport("gdi32.dll", EntryPoint = "CreateBitmap")]
        private static extern IntPtr CreateBitmap(int nWidth, int nHeight, int cPlanes, int cBitsPerPel, byte[] lpvBits);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll", EntryPoint = "CreateIconIndirect", SetLastError = true)]
        private static extern IntPtr CreateIconIndirect(ref IconInfo piconinfo);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        /// <summary>
        /// Returns null for a null bitmap or on any exception, including exceptions from the WPS
        /// path, so callers must handle a missing picture.
        /// </summary>
        public static IPictureDisp FromBitmap(Bitmap bitmap)
        {
            if (bitmap == null) return null;

            try
            {
                // WPS takes a separate icon-based route; the rest of this block is the route for
                // other hosts.
                if (OfficeHostRuntime.PeekIsWpsProcess())
                    return FromBitmapForWps(bitmap);

                // Working on a 32bpp ARGB copy fixes the LockBits byte layout and leaves the
                // caller's bitmap untouched.
                using (Bitmap w = Copy32Bpp(bitmap))
                {
                    // Clears colour under almost-invisible pixels so faint fringes do not show as
                    // dark specks once the DIB is displayed.
                    ZeroNearTransparent(w);
                    var dib = CreateDibPictureDisp(w);
                    // If the DIB section or the OLE wrapper fails, AxHost's conversion of the same
                    // cleaned copy is used instead.
                    return dib ?? PictureDispConverter.ToIPictureDisp(w);
                }
            }
            catch
            {
                return null;
            }
        }

        private static IPictureDisp FromBitmapForWps(Bitmap bitmap)
        {
            // The colour comes from the white-flattened copy and the transparency from the
            // unflattened copy's alpha, so both bitmaps must stay alive until the icon is built.
            using (Bitmap full = Copy32Bpp(bitmap))
            using (Bitmap flattened = FlattenSemiTransparentOnWhite(full))
            {
                var iconDisp = CreateMaskedIconPictureDisp(flattened, full);
                if (iconDisp != null) return iconDisp;

                // An opaque 24bpp image on white loses transparency but avoids alpha handling
                // altogether.
                using (Bitmap opaqueOnWhite = FlattenOpaqueOnWhite(full))
                {
                    var stdDisp = PictureDispConverter.ToIPictureDisp(opaqueOnWhite);
                    return stdDisp ?? CreateDibPictureDisp(opaqueOnWhite);
                }
            }
        }

        /// <summary>
        /// Redraws any source format into a new ARGB bitmap of the same pixel size; the caller owns
        /// and disposes the result.
        /// </summary>
        private static Bitmap Copy32Bpp(Bitmap source)
        {
            var bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Areas the source does not cover stay at alpha 0 instead of taking a colour.
                g.Clear(Color.Transparent);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            }
            return bmp;
        }

        private static void ZeroNearTransparent(Bitmap bitmap)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                int stride = data.Stride;
                // Rows are addressed as y * stride, so this expects a positive stride, as a newly
                // created Bitmap has.
                byte[] pixels = new byte[Math.Abs(stride) * bitmap.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

                for (int y = 0; y < bitmap.Height; y++)
                {
                    int rowOffset = y * stride;
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        // Format32bppArgb stores bytes as B, G, R, A, so offset 3 is alpha.
                        int i = rowOffset + x * 4;
                        // The test is inclusive: alpha 24 becomes fully transparent black, alpha
                        // 25 is kept as is.
                        if (pixels[i + 3] <= AlphaCutoff)
                        {
                            pixels[i] = 0;
                            pixels[i + 1] = 0;
                            pixels[i + 2] = 0;
                            pixels[i + 3] = 0;
                        }
                    }
                }

                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// WPS 使用 alpha 时会出现白底 + 黑字；对半透明像素按 alpha 混合到白底并置为不透明，近乎全透明的像素置为全透明。
        /// </summary>
        private static Bitmap FlattenSemiTransparentOnWhite(Bitmap source)
        {
            var output = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(output))
            {
                // Drawing onto opaque white blends partial alpha with white, e.g. black at alpha
                // 128 comes out as mid-grey at alpha 255.
                g.Clear(Color.White);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            }

            BitmapData src = source.LockBits(new Rectangle(0, 0, source.Width, source.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData dst = output.LockBits(new Rectangle(0, 0, output.Width, output.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                byte[] srcPixels = new byte[Math.Abs(src.Stride) * source.Height];
                byte[] dstPixels = new byte[Math.Abs(dst.Stride) * output.Height];
                Marshal.Copy(src.Scan0, srcPixels, 0, srcPixels.Length);
                Marshal.Copy(dst.Scan0, dstPixels, 0, dstPixels.Length);

                for (int y = 0; y < source.Height; y++)
                {
                    int srcRow = y * src.Stride;
                    int dstRow = y * dst.Stride;
                    for (int x = 0; x < source.Width; x++)
                    {
                        int i = srcRow + x * 4;
                        int o = dstRow + x * 4;
                        int a = srcPixels[i + 3];
                        // Pixels at or below the cutoff become transparent black, matching the
                        // mask bits CreateIconFromArgb sets for the same pixels.
                        if (a <= AlphaCutoff) { dstPixels[o] = 0; dstPixels[o + 1] = 0; dstPixels[o + 2] = 0; dstPixels[o + 3] = 0; continue; }
                        // Every remaining pixel keeps its white-blended colour and is marked fully
                        // opaque.
                        dstPixels[o + 3] = 255;
                    }
                }

                Marshal.Copy(dstPixels, 0, dst.Scan0, dstPixels.Length);
            }
            finally
            {
                source.UnlockBits(src);
                output.UnlockBits(dst);
            }

            return output;
        }

        private static Bitmap FlattenOpaqueOnWhite(Bitmap source)
        {
            // 24bpp has no alpha channel, so every transparent area ends up plain white.
            var output = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(output))
            {
                g.Clear(Color.White);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            }
            return output;
        }

        /// <summary>
        /// Returns null if either the icon or its OLE wrapper cannot be created; on success the
        /// picture owns the icon.
        /// </summary>
        private static IPictureDisp CreateMaskedIconPictureDisp(Bitmap color, Bitmap alphaSource)
        {
            IntPtr hIcon = CreateIconFromArgb(color, alphaSource);
            if (hIcon == IntPtr.Zero) return null;

            // The icon handle goes in the hbitmap field because PICTDESC's bitmap and icon members
            // share the same union slot.
            PictDesc desc = new PictDesc
            {
                cbSizeOfStruct = Marshal.SizeOf(typeof(PictDesc)),
                picType = PictypeIcon,
                hbitmap = hIcon,
                hpal = IntPtr.Zero
            };

            Guid iid = typeof(IPictureDisp).GUID;
            int hr = OleCreatePictureIndirect(ref desc, ref iid, true, out IPictureDisp pictDisp);
            if (hr != 0 || pictDisp == null)
            {
                // The picture did not take ownership, so the icon is destroyed here.
                DestroyIcon(hIcon);
                return null;
            }

            return pictDisp;
        }

        /// <summary>
        /// Builds an HICON from a 32-bit colour bitmap and an AND mask derived from alphaSource,
        /// which is read at the colour bitmap's size.
        /// </summary>
        private static IntPtr CreateIconFromArgb(Bitmap color, Bitmap alphaSource)
        {
            int width = color.Width;
            int height = color.Height;

            IntPtr hBitmapColor = CreateDibSection32(color);
            if (hBitmapColor == IntPtr.Zero) return IntPtr.Zero;

            // Monochrome rows are padded to 16-bit boundaries: width 20 gives ((20 + 15) / 16) * 2
            // = 4 bytes per row.
            int maskStride = ((width + 15) / 16) * 2;
            byte[] maskPixels = new byte[maskStride * height];

            BitmapData alphaData = alphaSource.LockBits(new Rectangle(0, 0, alphaSource.Width, alphaSource.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // One stride-sized buffer is reused, since only one row of alpha is needed at a
                // time.
                byte[] alphaPixels = new byte[Math.Abs(alphaData.Stride)];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(alphaData.Scan0 + y * alphaData.Stride, alphaPixels, 0, Math.Min(alphaPixels.Length, alphaData.Stride));
                    for (int x = 0; x < width; x++)
                    {
                        int a = alphaPixels[x * 4 + 3];
                        if (a <= AlphaCutoff)
                        {
                            // Bits run most-significant first, so x = 9 sets 0x40 in byte 1 of the
                            // row; a set bit marks the pixel transparent, and the zeroed colour
                            // beneath leaves the background unchanged.
                            maskPixels[y * maskStride + (x / 8)] |= (byte)(0x80 >> (x % 8));
                        }
                    }
                }
            }
            finally
            {
                alphaSource.UnlockBits(alphaData);
            }

            // CreateBitmap reads rows top-down, matching the order in which the mask was filled.
            IntPtr hMask = CreateBitmap(width, height, 1, 1, maskPixels);
            if (hMask == IntPtr.Zero)
            {
                DeleteObject(hBitmapColor);
                return IntPtr.Zero;
            }

            IconInfo iconInfo = new IconInfo
            {
                fIcon = true,
                xHotspot = 0,
                yHotspot = 0,
                hbmMask = hMask,
                hbmColor = hBitmapColor
            };

            // CreateIconIndirect copies both bitmaps, so the originals are deleted below whether
            // or not an icon was made.
            IntPtr hIcon = CreateIconIndirect(ref iconInfo);

            DeleteObject(hMask);
            DeleteObject(hBitmapColor);
            return hIcon;
        }

        /// <summary>
        /// Wraps a 32-bit DIB copy of the bitmap as a bitmap-type OLE picture; on OLE failure the
        /// DIB is deleted and null returned.
        /// </summary>
        private static IPictureDisp CreateDibPictureDisp(Bitmap bitmap)
        {
            IntPtr hBitmap = CreateDibSection32(bitmap);
            if (hBitmap == IntPtr.Zero) return null;

            PictDesc desc = new PictDesc
            {
                cbSizeOfStruct = Marshal.SizeOf(typeof(PictDesc)),
                picType = PictypeBitmap,
                hbitmap = hBitmap,
                hpal = IntPtr.Zero
            };

            Guid iid = typeof(IPictureDisp).GUID;
            int hr = OleCreatePictureIndirect(ref desc, ref iid, true, out IPictureDisp pictDisp);
            if (hr != 0 || pictDisp == null)
            {
                DeleteObject(hBitmap);
                return null;
            }

            return pictDisp;
        }

        /// <summary>
        /// Creates a 32bpp DIB section with the bitmap's pixels and returns its handle, or
        /// IntPtr.Zero on failure; the caller owns the handle.
        /// </summary>
        private static IntPtr CreateDibSection32(Bitmap bitmap)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;

            // A positive biHeight makes the DIB bottom-up, so its first stored row is the image's
            // bottom row.
            BitmapInfo bmi = new BitmapInfo
            {
                bmiHeader = new BitmapInfoHeader
                {
                    biSize = Marshal.SizeOf(typeof(BitmapInfoHeader)),
                    biWidth = width,
                    biHeight = height,
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = BiRgb
                }
            };

            // A screen DC is enough for CreateDIBSection with RGB colours; it is released in the
            // finally block.
            IntPtr hdc = GetDC(IntPtr.Zero);
            try
            {
                IntPtr hBitmap = CreateDIBSection(hdc, ref bmi, DibRgbColors, out IntPtr bits, IntPtr.Zero, 0);
                if (hBitmap == IntPtr.Zero || bits == IntPtr.Zero) return IntPtr.Zero;

                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // At 4 bytes per pixel each row is already DWORD-aligned, so DIB rows need no
                    // padding.
                    int rowBytes = width * 4;
                    byte[] row = new byte[rowBytes];
                    for (int y = 0; y < height; y++)
                    {
                        // Flips rows for the bottom-up layout: with height 16, source row 15 is
                        // written to DIB row 0.
                        Marshal.Copy(data.Scan0 + (height - 1 - y) * data.Stride, row, 0, rowBytes);
                        Marshal.Copy(row, 0, bits + (y * rowBytes), rowBytes);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }

                return hBitmap;
            }
            finally
            {
                if (hdc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        /// <summary>
        /// AxHost is subclassed only to reach its protected static GetIPictureDispFromPicture; the
        /// private constructor keeps it from being instantiated.
        /// </summary>
        private sealed class PictureDispConverter : AxHost
        {
            private PictureDispConverter() : base("59EE46BA-C431-11CE-9901-00AA0060C1A5") { }

            public static IPictureDisp ToIPictureDisp(Image image)
            {
                return (IPictureDisp)GetIPictureDispFromPicture(image);
            }
        }

        /// <summary>
        /// Mirrors BITMAPINFO with a single colour-table slot; BI_RGB at 32bpp uses no colour
        /// table.
        /// </summary>
        private struct BitmapInfo
        {
            public BitmapInfoHeader bmiHeader;
            public uint bmiColors;
        }

        private struct BitmapInfoHeader
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        /// <summary>
        /// Mirrors ICONINFO; fIcon true makes an icon rather than a cursor, so the hotspot is not
        /// used.
        /// </summary>
        private struct IconInfo
        {
            [MarshalAs(UnmanagedType.Bool)] public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        /// <summary>
        /// Mirrors PICTDESC for bitmap and icon types; hbitmap also carries an HICON, and hpal is
        /// left zero.
        /// </summary>
        private struct PictDesc
        {
            public int cbSizeOfStruct;
            public int picType;
            public IntPtr hbitmap;
            public IntPtr hpal;
        }
    }
}
