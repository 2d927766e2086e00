/*
 * Makes sure a WPF Application object exists in the host process so WPF dialogs can be shown, and
 * merges the shared dialog style dictionary into it once. Both steps run under the same lock.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace EVNERIA.Services
{
    /// <summary>
    /// 方案库等 WPF 对话框在<b>非宿主 UI 线程</b>调用 <see cref="Window.ShowDialog"/> 时，必须存在 <see cref="System.Windows.Application"/>。
    /// 宿主加载项（WPS/WPP 进程）只加载程序集、无 Main，故默认不会创建 Application。
    /// </summary>
    internal static class WpfApplicationHost
    {
        private static readonly object Gate = new object();

        /// <summary>是否已尝试合并主题字典（对话框配色）。</summary>
        private static bool _dialogStylesMerged;

        internal static void Ensure()
        {
            lock (Gate)
            {
                if (System.Windows.Application.Current != null)
                    return;
                // Constructing an Application sets Application.Current for the process, and
                // explicit shutdown mode keeps it alive after the last dialog closes.
                var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            }
        }

        /// <summary>在已存在 <see cref="System.Windows.Application"/> 后合并 <c>UI/Wpf/EvneRiaDialogStyles.xaml</c>，失败时静默忽略。</summary>
        internal static void EnsureEvneRiaDialogStyles()
        {
            lock (Gate)
            {
                // Gate is already held here, but C# locks are reentrant on the same thread, so the
                // nested lock in Ensure does not block.
                Ensure();
                if (_dialogStylesMerged)
                    return;
                TryMergeTheme("pack://application:,,,/ALVOFEN-LORVARA;component/UI/Wpf/EvneRiaDialogStyles.xaml");
                _dialogStylesMerged = true;
            }
        }

        private static void TryMergeTheme(string packUri)
        {
            try
            {
                var app = System.Windows.Application.Current;
                if (app == null)
                    return;
                // A bad URI or missing resource throws here and is swallowed below, leaving the
                // application resources unchanged.
                var rd = new ResourceDictionary { Source = new Uri(packUri, UriKind.Absolute) };
                app.Resources.MergedDictionaries.Add(rd);
            }
            catch
            {
                // 资源缺失时静默失败，窗口仍使用控件默认样式。
            }
        }
    }
}
