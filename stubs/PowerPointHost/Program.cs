// Stand-in host (plays PowerPoint): starts the window; `--click <callback|controlId>` (repeatable) and `--exit-after` script a run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PowerPointHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var clicks = new Queue<string>();
            bool exitAfter = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--click" && i + 1 < args.Length) clicks.Enqueue(args[++i]);
                else if (args[i] == "--exit-after") exitAfter = true;
            }
            try { File.Delete(HostLog.FilePath); } catch (IOException) { }
            HostLog.Write("PowerPointHost " + string.Join(" ", args));
            LoadOpenCvBesideGdiPlus();
            Application.EnableVisualStyles();
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => HostLog.Error("UI thread", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => HostLog.Error("unhandled", e.ExceptionObject as Exception ?? new Exception("" + e.ExceptionObject));
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.Run(new HostForm(clicks, exitAfter));
            HostLog.Write("exit: " + HostLog.ErrorCount + " error(s) logged");
            return HostLog.ErrorCount == 0 ? 0 : 1;
        }

        [DllImport("libc.so.6")]
        private static extern IntPtr dlopen(string path, int flags);

        // Under Mono libgdiplus brings Debian's libjpeg; OpenCV, loaded after it with RTLD_DEEPBIND
        // (RTLD_LAZY | 8), keeps binding its own JPEG code instead of crashing in the other one.
        private static void LoadOpenCvBesideGdiPlus()
        {
            // OpenCV brings GTK+ 3; Mono's Windows Forms would load GTK+ 2 for theme colours unless
            // the desktop is named otherwise, and the two abort one process.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DESKTOP_SESSION")))
                Environment.SetEnvironmentVariable("DESKTOP_SESSION", "KDE");
            var lib = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libOpenCvSharpExtern.so");
            if (Environment.OSVersion.Platform != PlatformID.Unix || !File.Exists(lib))
                return;
            using (new System.Drawing.Bitmap(1, 1)) { }
            dlopen(lib, 1 | 8);
        }
    }
}
