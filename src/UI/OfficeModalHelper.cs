/*
 * Shows WinForms and WPF dialogs owned by the PowerPoint main window. ShowDialog runs
 * PrepareWinFormsModal, which centres default-placed forms and hooks HandleCreated. It then falls
 * back to the host handle from TryGetHostWindowHandle when no owner is given. For modeless forms,
 * AttachHostOwner writes the host handle into the native owner slot once the window exists; modal
 * forms and forms that already have a WinForms Owner are skipped. Every host lookup turns failure
 * into IntPtr.Zero, so dialogs still open, just unowned.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.UI.Wpf;

namespace EVNERIA.UI
{
    /// <summary>在 PowerPoint 中显示 WinForms 对话框：未指定 owner 时以 PowerPoint 主窗口为 owner，非模态窗口也挂到主窗口下。</summary>
    internal static class OfficeModalHelper
    {
        /// <summary>
        /// Window-long index that, on a top-level window, holds the owner handle rather than a
        /// child's parent.
        /// </summary>
        private const int GwlpHwndParent = -8;

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// 32-bit user32 exports only SetWindowLong, and SetWindowLongPtr exists as an export only
        /// in 64-bit user32, which is why AttachHostOwner picks the entry point from IntPtr.Size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>模态显示；owner 为空时用 PowerPoint 主窗口，找不到则按 WinForms 默认（当前活动窗口）。</summary>
        internal static DialogResult ShowDialog(Form form, IWin32Window owner = null)
        {
            PrepareWinFormsModal(form);
            if (owner == null)
            {
                IntPtr host = TryGetHostWindowHandle();
                if (host != IntPtr.Zero)
                {
                    // Wraps the raw handle so it can be passed where WinForms expects an
                    // IWin32Window.
                    owner = new Win32WindowFromHandle(host);
                }
            }

            return owner != null ? form.ShowDialog(owner) : form.ShowDialog();
        }

        /// <summary>
        /// 显示前调用：默认位置改为屏幕居中；非模态显示（Show）时在句柄创建后把 PowerPoint 主窗口设为原生 owner，
        /// 使窗口浮在 PowerPoint 之上并随其最小化。模态显示由 ShowDialog 的 owner 负责。
        /// </summary>
        internal static void PrepareWinFormsModal(Form form)
        {
            if (form.StartPosition == FormStartPosition.WindowsDefaultLocation)
            {
                form.StartPosition = FormStartPosition.CenterScreen;
            }

            // Unsubscribing first keeps a single handler even when PrepareWinFormsModal runs twice
            // on the same form, for example once directly by a caller and again inside ShowDialog.
            form.HandleCreated -= AttachHostOwner;
            form.HandleCreated += AttachHostOwner;
            // A handle created before this call raises no further HandleCreated, so the owner is
            // attached now.
            if (form.IsHandleCreated)
            {
                AttachHostOwner(form, EventArgs.Empty);
            }
        }

        /// <summary>PowerPoint 主窗口句柄；取不到时为 IntPtr.Zero。</summary>
        internal static IntPtr TryGetHostWindowHandle()
        {
            try
            {
                if (OfficeHostRuntime.TryGetMainWindowHandle(OfficeHostRuntime.Application, out IntPtr hwnd))
                {
                    return hwnd;
                }
            }
            catch
            {
                // No bound host yet: the dialog is shown without an explicit owner.
            }

            return IntPtr.Zero;
        }

        private static void AttachHostOwner(object sender, EventArgs e)
        {
            var form = (Form)sender;
            if (form.Modal || form.Owner != null)
            {
                return;
            }

            IntPtr host = TryGetHostWindowHandle();
            // Skips a form that is itself the host window, which would otherwise be made its own
            // owner.
            if (host == IntPtr.Zero || host == form.Handle)
            {
                return;
            }

            try
            {
                if (IntPtr.Size == 8)
                {
                    SetWindowLongPtr64(form.Handle, GwlpHwndParent, host);
                }
                else
                {
                    SetWindowLong32(form.Handle, GwlpHwndParent, host.ToInt32());
                }
            }
            catch
            {
                // user32 is missing (e.g. Mono): the window stays unowned.
            }
        }

        /// <summary>WPF 窗口的同名入口，交给 WpfWindowHelper（owner 为空时同样取 PowerPoint 主窗口）。</summary>
        internal static bool? ShowDialog(System.Windows.Window window, IWin32Window owner = null)
        {
            return WpfWindowHelper.ShowDialog(window, owner);
        }
    }
}
