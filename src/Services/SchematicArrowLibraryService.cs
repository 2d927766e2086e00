/*
 * Opens the material library window in two ways: a browse window kept as one shared non-modal
 * instance in a static field, and a modal style picker created fresh on each call. RunBrowse makes
 * sure the user library exists and checks that it is available. It then either brings back the
 * existing window or creates, prepares and shows a new one, and any exception from that step is
 * rethrown with its type name and message. TryPickStyle returns false without showing anything
 * when the library is unavailable.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    /// <summary>
    /// 素材库入口服务（Phase 2）。
    /// 浏览模式复用单一非模态窗口；
    /// 连线风格选择走老路径模态同形态窗口（方案 §7.1）。
    /// </summary>
    internal static class SchematicArrowLibraryService
    {
        /// <summary>
        /// Holds the one browse window; its FormClosed handler sets it back to null, so a closed
        /// window is not shown again.
        /// </summary>
        private static SchematicArrowLibraryForm _browseForm;

        /// <summary>非模态打开素材库浏览窗口（单实例，可最小化常驻）。</summary>
        public static void RunBrowse(Application app)
        {
            if (app == null)
                throw new InvalidOperationException("PowerPoint 未就绪。");
            // The user library is set up before the availability check, so a library that did not
            // exist yet can still pass the check.
            SchematicArrowLibrary.EnsureUserLibrary(app);
            if (!SchematicArrowLibrary.IsAvailable)
                throw new InvalidOperationException(
                    "素材库不可用。请检查本机库目录是否可写；公共素材请到官网免费下载："
                    + "https://materials-site.example/materials.html");

            try
            {
                // The IsDisposed test stops a window that is disposed, while the field still
                // points to it, from being reused.
                if (_browseForm != null && !_browseForm.IsDisposed)
                {
                    OfficeModalHelper.PrepareWinFormsModal(_browseForm);
                    if (!_browseForm.Visible)
                        _browseForm.Show();
                    // Show does not restore a minimized window, so the state is reset before the
                    // window is brought forward and activated.
                    if (_browseForm.WindowState == FormWindowState.Minimized)
                        _browseForm.WindowState = FormWindowState.Normal;
                    _browseForm.BringToFront();
                    _browseForm.Activate();
                    return;
                }

                _browseForm = new SchematicArrowLibraryForm(app, SchematicArrowLibraryMode.Browse);
                OfficeModalHelper.PrepareWinFormsModal(_browseForm);
                // Setting the field to null here makes the next RunBrowse build a new window.
                _browseForm.FormClosed += (_, __) => _browseForm = null;
                _browseForm.Show();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "打开素材库失败：" + ex.GetType().Name + " — " + ex.Message, ex);
            }
        }

        /// <summary>示意图连线完成后弹出风格选择（素材库可用时）。</summary>
        public static bool TryPickStyle(Application app, out int shapeIndex)
        {
            shapeIndex = 0;
            if (app == null || !SchematicArrowLibrary.IsAvailable)
                return false;

            using (var f = new SchematicArrowLibraryForm(app, SchematicArrowLibraryMode.PickStyle))
            {
                if (OfficeModalHelper.ShowDialog(f, null) != DialogResult.OK)
                    return false;
                shapeIndex = f.SelectedShapeIndex;
                // An OK result with an index of 0 or below still counts as no choice, though
                // shapeIndex keeps that value.
                return shapeIndex > 0;
            }
        }
    }
}
