/*
 * Runs built-in PowerPoint commands and fetches built-in icons by control id through the
 * application's CommandBars, which is reached by late binding. A host instance bound once lets
 * callers fetch icons without passing the application.
 */
using System;

namespace EVNERIA.Services
{
    /// <summary>
    /// PowerPoint 原生命令：通过 CommandBars.ExecuteMso 触发内置命令，并通过 CommandBars.GetImageMso 取内置图标。
    /// </summary>
    internal static class OfficeCommandBarsHelper
    {
        /// <summary>启动时绑定的宿主实例，供不传应用实例的重载使用。</summary>
        private static Microsoft.Office.Interop.PowerPoint.Application _hostApp;

        /// <summary>
        /// Until this is called, the icon overload without an application returns null.
        /// </summary>
        internal static void BindHostApplication(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            _hostApp = app;
        }

        /// <param name="errorMessage">失败详情，便于 UI 反馈。</param>
        internal static bool TryExecuteMso(Microsoft.Office.Interop.PowerPoint.Application app, string controlId, out string errorMessage)
        {
            errorMessage = null;
            // Empty input fails before any COM call, with a message localised through
            // UiLanguageStore.
            if (app == null || string.IsNullOrWhiteSpace(controlId))
            {
                errorMessage = UiLanguageStore.UiText("无法执行内置命令（宿主或命令名为空）。", "Cannot run built-in command (application or id missing).");
                return false;
            }

            // The call is late-bound through dynamic, and any exception it throws is returned as
            // errorMessage.
            try
            {
                ((dynamic)app).CommandBars.ExecuteMso(controlId.Trim());
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>使用已绑定的宿主实例从 CommandBars 取 GetImageMso；失败时返回 null。</summary>
        internal static System.Drawing.Bitmap TryGetImageMsoBitmap(string msoControlId, int sizePx = 32)
        {
            return TryGetImageMsoBitmap(_hostApp, msoControlId, sizePx);
        }

        internal static System.Drawing.Bitmap TryGetImageMsoBitmap(Microsoft.Office.Interop.PowerPoint.Application app, string msoControlId, int sizePx = 32)
        {
            // Sizes under 8 pixels are rejected, and the image is requested square at sizePx by
            // sizePx.
            if (app == null || string.IsNullOrWhiteSpace(msoControlId) || sizePx < 8)
                return null;
            try
            {
                dynamic cb = ((dynamic)app).CommandBars;
                object ipicDisp = cb.GetImageMso(msoControlId.Trim(), sizePx, sizePx);
                if (ipicDisp == null)
                    return null;
                using (System.Drawing.Image raw = OlePictureConverter.ToImage(ipicDisp))
                {
                    if (raw == null)
                        return null;
                    // Copying into a new Bitmap lets the converted image be disposed here. The
                    // caller owns the returned bitmap.
                    return new System.Drawing.Bitmap(raw);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Subclasses AxHost only to reach its protected static GetPictureFromIPicture, and is
        /// never instantiated.
        /// </summary>
        private sealed class OlePictureConverter : System.Windows.Forms.AxHost
        {
            private OlePictureConverter() : base("59EE46BA-797D-4CE8-8B85-F5C1D6B8A8E0") { }

            internal static System.Drawing.Image ToImage(object pictureDisp)
            {
                if (pictureDisp == null)
                    return null;
                try
                {
                    return System.Windows.Forms.AxHost.GetPictureFromIPicture(pictureDisp);
                }
                catch
                {
                    // Conversion errors become null, matching the null-on-failure result of
                    // TryGetImageMsoBitmap.
                    return null;
                }
            }
        }
    }
}
