/*
 * Holds process-wide state about the host that loaded the add-in: the bound application object and
 * a cached IsWps flag. BindApplication sets both when the add-in connects, and Reset clears both.
 * While no flag is cached, IsWps checks the process name on every access.
 * NoteHostFromCurrentProcess can cache the flag from the process name alone, without binding an
 * object. The window-handle and host-object helpers read host properties late-bound and turn any
 * failure into a fallback.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace EVNERIA.Services
{
    /// <summary>
    /// 宿主（PowerPoint / WPS 演示）绑定与识别：OnConnection 传入的宿主对象、进程名。
    /// </summary>
    internal static class OfficeHostRuntime
    {
        /// <summary>
        /// Null means not yet determined; IsWps then checks the process name each time instead of
        /// reading a cached value.
        /// </summary>
        private static bool? _hostIsWps;

        /// <summary>OnConnection 绑定的宿主对象（断开后为 null），供不带宿主参数的对话框 owner 查找。</summary>
        internal static Microsoft.Office.Interop.PowerPoint.Application Application { get; private set; }

        internal static string MissingApplicationMessage =>
            UiLanguageStore.UiText("未能获取演示程序实例，请重新启动 PowerPoint / WPS 演示后再试。",
                "The presentation host is not available. Restart PowerPoint / WPS Presentation and try again.");

        /// <summary>当前宿主是否为 WPS：按绑定时的宿主对象判定，未绑定时按进程名。</summary>
        internal static bool IsWps => _hostIsWps ?? PeekIsWpsProcess();

        /// <summary>
        /// Casts the host object; a host that is not PowerPoint's application type throws, so the
        /// caller keeps Application null.
        /// </summary>
        internal static Microsoft.Office.Interop.PowerPoint.Application BindApplication(object application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            // The cast comes before any state changes, so a failing cast also leaves the cached
            // flag as it was.
            var app = (Microsoft.Office.Interop.PowerPoint.Application)application;
            // Either signal is enough: the process name, or name and path markers read from the
            // host object.
            _hostIsWps = PeekIsWpsProcess() || HostObjectLooksLikeWps(application);
            Application = app;
            return app;
        }

        internal static void Reset()
        {
            _hostIsWps = null;
            Application = null;
        }

        /// <summary>Records the host from the process name when no host object was bound yet.</summary>
        internal static void NoteHostFromCurrentProcess()
        {
            // Leaves a flag already set by BindApplication alone; that flag also took the host
            // object into account.
            if (!_hostIsWps.HasValue)
                _hostIsWps = PeekIsWpsProcess();
        }

        /// <summary>WPS 演示进程为 wpp.exe（WPS 文字进程 wps.exe 也可加载）。</summary>
        internal static bool PeekIsWpsProcess()
        {
            try
            {
                // The Process object is disposed right after its name is read.
                using (var p = Process.GetCurrentProcess())
                {
                    string name = p.ProcessName ?? string.Empty;
                    return name.Equals("wpp", StringComparison.OrdinalIgnoreCase)
                           || name.Equals("wps", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the host's HWND property; when the host does not expose it, the current process's
        /// main window is used.
        /// </summary>
        internal static bool TryGetMainWindowHandle(object app, out IntPtr hwnd)
        {
            hwnd = IntPtr.Zero;
            if (app == null)
                return false;
            try
            {
                // The property is read late-bound, so any host exposing HWND works. A missing
                // property or a non-numeric value throws, and a zero handle is also passed over;
                // each of these falls through to the process's main window.
                object v = ((dynamic)app).HWND;
                long lp = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                if (lp != 0)
                {
                    hwnd = new IntPtr(lp);
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // MainWindowHandle is zero when the process has no main window, so the method can
                // still return false.
                using (var p = Process.GetCurrentProcess())
                    hwnd = p.MainWindowHandle;
            }
            catch
            {
                hwnd = IntPtr.Zero;
            }

            return hwnd != IntPtr.Zero;
        }

        private static bool HostObjectLooksLikeWps(object application)
        {
            try
            {
                dynamic d = application;
                string name = null;
                string path = null;
                // Each property is read in its own try, so a host without Name can still match by
                // Path. A non-string value becomes null.
                try { name = d.Name as string; } catch { }
                try { path = d.Path as string; } catch { }
                // The Latin markers match case-insensitively, while the Chinese name marker must
                // match exactly.
                return (name != null && (name.IndexOf("WPS", StringComparison.OrdinalIgnoreCase) >= 0
                                         || name.IndexOf("金山", StringComparison.Ordinal) >= 0))
                       || (path != null && (path.IndexOf("WPS Office", StringComparison.OrdinalIgnoreCase) >= 0
                                            || path.IndexOf("Kingsoft", StringComparison.OrdinalIgnoreCase) >= 0));
            }
            catch
            {
                return false;
            }
        }
    }
}
