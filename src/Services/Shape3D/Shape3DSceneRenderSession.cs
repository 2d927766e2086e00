/*
 * Keeps a weak reference to the one scene render window that is currently open, so that slide
 * selection changes can be passed on to it. Register replaces any earlier window, and Unregister
 * clears the reference only when it is given that same window. IsActive and
 * TryHandleSelectionChanged both resolve the window through TryGet. On another thread, TryGet
 * reports the window as available and leaves the loaded check to the queued callback. The handler
 * runs at once on the window's thread, or is queued at Background priority, and any exception is
 * swallowed.
 */
using System;
using System.Runtime.CompilerServices;
using EVNERIA.UI.Wpf;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 当前打开的「更多三维场景 / 渲染」窗口与幻灯片联动（选区变化时请求吸附）。
    /// </summary>
    internal static class Shape3DSceneRenderSession
    {
        /// <summary>
        /// Weak, so a window that is closed without Unregister can still be collected; null means
        /// no window is currently tracked.
        /// </summary>
        private static WeakWindowRef _activeWindow;

        internal static bool IsActive
        {
            get
            {
                SceneRenderWindow window;
                return _activeWindow != null && _activeWindow.TryGet(out window);
            }
        }

        internal static void Register(SceneRenderWindow window)
        {
            if (window == null)
                return;

            // Replaces any previous registration, because only one window is tracked at a time.
            _activeWindow = new WeakWindowRef(window);
        }

        internal static void Unregister(SceneRenderWindow window)
        {
            if (window == null)
                return;

            // A window that has already been replaced by a newer Register leaves the newer
            // registration in place.
            if (_activeWindow != null && _activeWindow.IsTarget(window))
                _activeWindow = null;
        }

        internal static void TryHandleSelectionChanged(Application app)
        {
            if (app == null)
                return;

            SceneRenderWindow window;
            if (_activeWindow == null || !_activeWindow.TryGet(out window))
                return;

            // Errors from the dispatcher or the window are swallowed, so a selection event never
            // raises an error from here.
            try
            {
                var dispatcher = window.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted)
                    return;

                // On the window's own thread TryGet has already confirmed IsLoaded, so the handler
                // is called directly.
                if (dispatcher.CheckAccess())
                {
                    window.HandleHostSelectionChanged(app);
                    return;
                }

                // Queued at Background priority, behind pending input and rendering. IsLoaded is
                // checked again on the window's thread because TryGet could not check it from
                // here.
                dispatcher.BeginInvoke(
                    new Action(delegate
                    {
                        if (window.IsLoaded)
                            window.HandleHostSelectionChanged(app);
                    }),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            catch
            {
            }
        }

        private sealed class WeakWindowRef
        {
            private readonly WeakReference _reference;

            internal WeakWindowRef(SceneRenderWindow window)
            {
                _reference = new WeakReference(window);
            }

            internal bool IsTarget(SceneRenderWindow window)
            {
                // Compares by reference identity; returns false once the window has been
                // collected.
                return _reference.IsAlive && _reference.Target == (object)window;
            }

            internal bool TryGet(out SceneRenderWindow window)
            {
                // A collected target yields null here, so the method returns false.
                window = _reference.Target as SceneRenderWindow;
                if (window == null)
                    return false;

                // Any exception from the access or loaded checks is treated as not available.
                try
                {
                    // Off the window's thread the loaded state is checked later on that thread.
                    if (!window.CheckAccess())
                        return true;

                    return window.IsLoaded;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
