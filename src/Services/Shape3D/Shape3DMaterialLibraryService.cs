/*
 * Keeps at most one material library window alive through a static field. A call with a live
 * window rebinds it to the given application, refreshes it, shows it and brings it to the front.
 * If any of those steps throws, the call disposes the window and builds a new one. The FormClosed
 * handler clears the field, so the next call after a close builds a fresh window.
 */
using System;
using EVNERIA.UI;

namespace EVNERIA.Services.Shape3D
{
    internal static class Shape3DMaterialLibraryService
    {
        /// <summary>
        /// A null or disposed value means the next call must construct a new window.
        /// </summary>
        private static MaterialLibraryForm _form;

        /// <summary>
        /// Throws InvalidOperationException when no application instance is passed.
        /// </summary>
        internal static void RunWithDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            if (_form != null && !_form.IsDisposed)
            {
                try
                {
                    _form.BindApplication(app);
                    _form.RefreshLibrary();
                    if (!_form.Visible)
                    {
                        _form.Show();
                    }

                    _form.BringToFront();
                    _form.Activate();
                    return;
                }
                catch
                {
                    // Disposal errors are ignored so that a replacement window can still be
                    // created.
                    try
                    {
                        _form.Dispose();
                    }
                    catch
                    {
                    }

                    _form = null;
                }
            }

            _form = new MaterialLibraryForm(app);
            // Clearing the field on close keeps the reuse branch above from touching a closed
            // form.
            _form.FormClosed += delegate
            {
                _form = null;
            };
            _form.Show();
        }
    }
}
