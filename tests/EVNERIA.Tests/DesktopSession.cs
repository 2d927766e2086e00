using System;

namespace EVNERIA.Tests
{
    /// <summary>
    /// Unless DESKTOP_SESSION names a non-GTK desktop, Mono's Windows Forms starts GTK+ 2 to read theme colours;
    /// OpenCvSharp's native library brings GTK+ 3, and the two in one process abort it. Set before any form opens.
    /// </summary>
    internal static class DesktopSession
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void AvoidGtk2()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DESKTOP_SESSION")))
                Environment.SetEnvironmentVariable("DESKTOP_SESSION", "KDE");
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
