using System;
using System.IO;

namespace EVNERIA.Tests
{
    /// <summary>Sets up the test process before any test runs.</summary>
    internal static class DesktopSession
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Prepare()
        {
            // Unless DESKTOP_SESSION names a non-GTK desktop, Mono's Windows Forms starts GTK+ 2 to read theme
            // colours; OpenCvSharp's native library brings GTK+ 3, and the two in one process abort it.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DESKTOP_SESSION")))
                Environment.SetEnvironmentVariable("DESKTOP_SESSION", "KDE");
            // The jobs keep their settings in the user's profile: the tests start from a profile of their own.
            string profile = Path.Combine(Path.GetTempPath(), "evneria-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(profile, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(profile, "data"));
        }

        /// <summary>
        /// Mono runs a form's posted work (awaits, the ribbon's re-reads) on the thread that made the process's
        /// first control; the tests run on pool threads, so this test's thread takes that place, as PowerPoint's
        /// one UI thread would.
        /// </summary>
        internal static void ResumeFormAwaitsOnThisThread()
        {
            var field = typeof(System.Windows.Forms.WindowsFormsSynchronizationContext).GetField("invoke_control",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var control = new System.Windows.Forms.Control();
            control.CreateControl();
            field?.SetValue(null, control);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
