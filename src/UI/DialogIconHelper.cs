/*
 * Loads dialog PNG assets through RibbonImageProvider and turns them into either a form icon or a
 * header PictureBox. A missing asset leaves the form's icon unchanged or gives an empty picture
 * box.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>与 Ribbon 共用 EVNERIA.UI.Resources 中的 PNG，用于对话框标题栏与正文标题。</summary>
    internal static class DialogIconHelper
    {
        internal static Bitmap TryLoadAsset(string assetKey, int sizePx = 40)
        {
            return RibbonImageProvider.GetDialogAssetBitmap(assetKey, sizePx);
        }

        internal static void TryApplyFormIcon(Form form, string assetKey)
        {
            if (form == null)
            {
                return;
            }

            // A 32 px bitmap is used for the title-bar icon and is disposed once the icon has been
            // copied.
            using (var bmp = TryLoadAsset(assetKey, 32))
            {
                if (bmp == null)
                {
                    return;
                }

                // GetHicon creates a native handle that the Icon from FromHandle does not own. The
                // clone keeps its own copy, and the handle is destroyed in finally.
                IntPtr h = bmp.GetHicon();
                try
                {
                    using (var ico = Icon.FromHandle(h))
                    {
                        form.Icon = (Icon)ico.Clone();
                    }
                }
                finally
                {
                    NativeMethods.DestroyIcon(h);
                }
            }
        }

        internal static PictureBox CreateHeaderIcon(string assetKey, int sizePx = 40)
        {
            // The bitmap is not disposed here because the returned PictureBox keeps using it. It
            // may be null, which leaves an empty box.
            var bmp = TryLoadAsset(assetKey, sizePx);
            return new PictureBox
            {
                Image = bmp,
                Size = new Size(sizePx, sizePx),
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = new Padding(0, 0, 12, 0),
                BackColor = Color.Transparent,
            };
        }

        private static class NativeMethods
        {
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            internal static extern bool DestroyIcon(IntPtr handle);
        }
    }
}
