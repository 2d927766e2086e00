/*
 * Supplies icons for ribbon controls, floating and docked toolbar commands, and dialog titles.
 * Add-in commands get a drawn placeholder, a transparent 32-bit square with a rounded outline in
 * the brand ink colour. It is drawn once per pixel size and shared by every caller at that size.
 * Built-in commands go through the host image lookup, cached per control id, and fall back to the
 * shared 24 px placeholder. The ribbon also holds one IPictureDisp made from the 32 px
 * placeholder, which is rebuilt lazily after ClearPictureCache. Dialog icons are the exception:
 * each call gets a fresh bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using EVNERIA.Services;
using stdole;

namespace EVNERIA.UI
{
    /// <summary>
    /// 功能区、浮动/停靠工具条与对话框标题的图标。本仓库不带图标美术资源：加载项自己的命令用程序绘制的空白占位图
    /// （透明底 + 品牌色圆角框，同一尺寸共用一张缓存图）；PowerPoint 内置命令取宿主的 GetImageMso 图标。
    /// </summary>
    internal static class RibbonImageProvider
    {
        /// <summary>
        /// Pixel size for ribbon icons, used for both the picture and the bitmap path.
        /// </summary>
        private const int RibbonIconPx = 32;
        /// <summary>
        /// Pixel size for floating and docked toolbar icons, including host icons looked up for
        /// built-in commands.
        /// </summary>
        private const int ToolbarIconPx = 24;
        /// <summary>浮动工具箱里 PowerPoint 内置命令的 cmdId 前缀（见 FloatingCommandLibraryCatalog）。</summary>
        private const string FloatingMsoPrefix = "dock_mso_";

        /// <summary>
        /// Keyed by pixel size; entries are never removed or disposed, which is why the
        /// shared-bitmap getters forbid callers to dispose what they return.
        /// </summary>
        private static readonly Dictionary<int, Bitmap> BitmapCache = new Dictionary<int, Bitmap>();
        /// <summary>
        /// Keyed by control id, with null stored under the empty string; a value may be the shared
        /// placeholder instance itself, so one Bitmap can sit under several keys here and in
        /// BitmapCache.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> MsoCache = new Dictionary<string, Bitmap>();
        /// <summary>
        /// A single picture serves every ribbon control, since controlId is ignored.
        /// </summary>
        private static IPictureDisp _ribbonPicture;

        /// <summary>功能区 getImage 回调用的图片；转换失败时为 null（控件无图标）。</summary>
        internal static IPictureDisp GetPictureForControl(string controlId)
        {
            // Built lazily; if the conversion yields null the field stays null and the next
            // callback tries again.
            if (_ribbonPicture == null)
            {
                _ribbonPicture = RibbonPictureHelper.FromBitmap(GetCachedPlaceholder(RibbonIconPx));
            }

            return _ribbonPicture;
        }

        internal static void ClearPictureCache()
        {
            // Drops only the picture; the placeholder bitmap stays in BitmapCache, so the next
            // GetPictureForControl converts the same bitmap again.
            _ribbonPicture = null;
        }

        /// <summary>返回共享的缓存位图，调用方不得释放。</summary>
        internal static Bitmap GetBitmapForRibbonControl(string controlId)
        {
            return GetCachedPlaceholder(RibbonIconPx);
        }

        /// <summary>返回共享的缓存位图，调用方不得释放。</summary>
        internal static Bitmap GetBitmapForFloatingCommand(string commandId)
        {
            // Ordinal prefix match, e.g. "dock_mso_X" strips the 9-character prefix and looks up
            // "X"; a null id skips the lookup and gets the placeholder.
            if (commandId != null && commandId.StartsWith(FloatingMsoPrefix, StringComparison.Ordinal))
            {
                return GetMsoBitmap(commandId.Substring(FloatingMsoPrefix.Length));
            }

            return GetCachedPlaceholder(ToolbarIconPx);
        }

        /// <summary>返回共享的缓存位图，调用方不得释放。</summary>
        internal static Bitmap GetBitmapForDockedCommand(DockedQuickPanelCommandRef command)
        {
            // A null command or any kind other than OfficeMso gets the 24 px placeholder.
            if (command != null && command.Kind == DockedQuickPanelCommandKind.OfficeMso)
            {
                return GetMsoBitmap(command.MsoControlId);
            }

            return GetCachedPlaceholder(ToolbarIconPx);
        }

        /// <summary>每次新建一张位图，归调用方所有（DialogIconHelper 会释放它）。</summary>
        internal static Bitmap GetDialogAssetBitmap(string assetKey, int sizePx)
        {
            // assetKey is ignored and nothing is cached, so every call allocates a new bitmap at
            // the requested size.
            return DrawPlaceholder(sizePx);
        }

        /// <summary>The host's icon for a built-in command; a failed lookup caches the placeholder so it is not retried.</summary>
        private static Bitmap GetMsoBitmap(string msoControlId)
        {
            string key = msoControlId ?? string.Empty;
            if (!MsoCache.TryGetValue(key, out Bitmap bmp))
            {
                // The original id, possibly null, goes to the lookup; a null result caches the
                // shared placeholder under this key so the lookup is not repeated.
                bmp = OfficeCommandBarsHelper.TryGetImageMsoBitmap(msoControlId, ToolbarIconPx) ?? GetCachedPlaceholder(ToolbarIconPx);
                MsoCache[key] = bmp;
            }

            return bmp;
        }

        private static Bitmap GetCachedPlaceholder(int sizePx)
        {
            // The first request for a size draws the bitmap; later requests return that same
            // instance.
            if (!BitmapCache.TryGetValue(sizePx, out Bitmap bmp))
            {
                bmp = DrawPlaceholder(sizePx);
                BitmapCache[sizePx] = bmp;
            }

            return bmp;
        }

        private static Bitmap DrawPlaceholder(int sizePx)
        {
            // Sizes below 8 are raised to 8, e.g. sizePx 4 gives an 8×8 bitmap.
            int size = Math.Max(8, sizePx);
            Bitmap bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Pen width is size/16 with a 1.5 floor: 32 px gives 2.0 and 24 px gives 1.5.
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen pen = new Pen(EvneRiaBrandColors.IconInk, Math.Max(1.5f, size / 16f)))
            using (GraphicsPath path = new GraphicsPath())
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // For 32 px: inset 4, side 24 and corner radius 6, so each corner arc sits in a
                // 12×12 box at (4,4), (16,4), (16,16) and (4,16).
                float inset = size / 8f;
                float side = size - 2 * inset;
                float r = side / 4f;
                // Arcs run top-left, top-right, bottom-right, then bottom-left, each sweeping 90°
                // from its start angle; GraphicsPath joins consecutive arcs with straight edges,
                // and CloseFigure adds the final left edge.
                path.AddArc(inset, inset, r * 2, r * 2, 180, 90);
                path.AddArc(inset + side - r * 2, inset, r * 2, r * 2, 270, 90);
                path.AddArc(inset + side - r * 2, inset + side - r * 2, r * 2, r * 2, 0, 90);
                path.AddArc(inset, inset + side - r * 2, r * 2, r * 2, 90, 90);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }

            return bmp;
        }
    }
}
