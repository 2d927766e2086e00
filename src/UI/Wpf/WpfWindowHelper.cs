using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using EVNERIA.Services;
using IWin32Window = System.Windows.Forms.IWin32Window;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI.Wpf
{
    /// <summary>WPF 对话框与工具窗在 PowerPoint 中的显示：统一样式资源、以 PowerPoint 主窗口为 owner、工具窗置旁与置顶判断。</summary>
    internal static class WpfWindowHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>确保 WPF Application 存在并已合并 EvneRiaDialogStyles.xaml（窗口 XAML 引用其中的键）。</summary>
        internal static void EnsureDialogResources()
        {
            WpfApplicationHost.EnsureEvneRiaDialogStyles();
        }

        internal static bool TryGetPowerPointMainWindowHandle(PowerPointApp app, out IntPtr hwnd)
        {
            return OfficeHostRuntime.TryGetMainWindowHandle(app, out hwnd);
        }

        /// <summary>模态显示；owner 为空时以 PowerPoint 主窗口为 owner（找不到则无 owner）。</summary>
        internal static bool? ShowDialog(Window window, IWin32Window owner = null)
        {
            EnsureDialogResources();
            IntPtr hwnd = owner != null ? owner.Handle : IntPtr.Zero;
            if (hwnd == IntPtr.Zero)
            {
                hwnd = OfficeModalHelper.TryGetHostWindowHandle();
            }

            SetOwner(window, hwnd);
            return window.ShowDialog();
        }

        /// <summary>app 为 PowerPoint Application；owner 为空时取 app 的主窗口。</summary>
        internal static bool? ShowDialog(Window window, object app, IWin32Window owner = null)
        {
            if (owner == null && app is PowerPointApp pptApp && TryGetPowerPointMainWindowHandle(pptApp, out IntPtr hwnd) &&
                hwnd != IntPtr.Zero)
            {
                owner = new Win32WindowFromHandle(hwnd);
            }

            return ShowDialog(window, owner);
        }

        /// <summary>非模态工具窗：owner 为 PowerPoint 主窗口（随其最小化、浮于其上），不占任务栏。</summary>
        internal static void ShowOfficeToolWindow(Window window, PowerPointApp app, bool topmost, bool showActivated)
        {
            EnsureDialogResources();
            if (TryGetPowerPointMainWindowHandle(app, out IntPtr hwnd))
            {
                SetOwner(window, hwnd);
            }

            window.ShowInTaskbar = false;
            window.ShowActivated = showActivated;
            window.Topmost = topmost;
            window.Show();
        }

        /// <summary>把已打开的工具窗重新显示到前面（最小化则还原）。</summary>
        internal static void ActivateOfficeToolWindow(Window window, PowerPointApp app, bool topmost, bool activate)
        {
            var helper = new WindowInteropHelper(window);
            if (helper.Owner == IntPtr.Zero && TryGetPowerPointMainWindowHandle(app, out IntPtr hwnd))
            {
                helper.Owner = hwnd;
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Topmost = topmost;
            if (!window.IsVisible)
            {
                window.Show();
            }

            if (activate)
            {
                window.Activate();
            }
        }

        internal static void ShowNonModal(Window window, IntPtr owner)
        {
            EnsureDialogResources();
            SetOwner(window, owner);
            window.Show();
        }

        /// <summary>把已加载的工具窗放到 PowerPoint 主窗口右侧内沿、功能区下方，并限制在工作区内。</summary>
        internal static void PositionToolWindowBesideHost(Window window, PowerPointApp app)
        {
            try
            {
                if (!TryGetPowerPointMainWindowHandle(app, out IntPtr hwnd) || hwnd == IntPtr.Zero ||
                    !GetWindowRect(hwnd, out NativeRect r))
                {
                    return;
                }

                // GetWindowRect is in device pixels; WPF positions are in device-independent units.
                Matrix toDip = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                Point topRight = toDip.Transform(new Point(r.Right, r.Top));
                Rect work = SystemParameters.WorkArea;
                double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
                double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
                double left = Math.Min(topRight.X, work.Right) - width - 24;
                double top = topRight.Y + 160;
                window.Left = Math.Max(work.Left, left);
                window.Top = Math.Max(work.Top, Math.Min(top, work.Bottom - height));
            }
            catch
            {
                // Placement is cosmetic; the window stays where WPF put it.
            }
        }

        /// <summary>前台窗口是否属于 PowerPoint 进程（含本加载项在该进程中打开的窗口）；无法判断时为 false。</summary>
        internal static bool TryIsOfficeHostProcessForeground(PowerPointApp app)
        {
            try
            {
                IntPtr foreground = GetForegroundWindow();
                if (foreground == IntPtr.Zero)
                {
                    return false;
                }

                GetWindowThreadProcessId(foreground, out uint foregroundPid);
                uint hostPid = (uint)Process.GetCurrentProcess().Id;
                if (TryGetPowerPointMainWindowHandle(app, out IntPtr hwnd) && hwnd != IntPtr.Zero)
                {
                    GetWindowThreadProcessId(hwnd, out hostPid);
                }

                return foregroundPid == hostPid;
            }
            catch
            {
                return false;
            }
        }

        private static void SetOwner(Window window, IntPtr owner)
        {
            if (owner == IntPtr.Zero)
            {
                return;
            }

            try
            {
                new WindowInteropHelper(window).Owner = owner;
            }
            catch
            {
                // A stale handle leaves the window unowned.
            }
        }
    }
}
