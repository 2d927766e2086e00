/*
 * Choices for core-shell output: whether a core is drawn, and the shell cut style. ShellOnly and
 * Quarter are the zero defaults.
 */
namespace EVNERIA.Services.CoreShell
{
    internal enum CoreShellContentKind
    {
        ShellOnly,
        ShellAndCore,
    }

    internal enum CoreShellStyleKind
    {
        Quarter,
        Eighth,
        Convex,
    }
}
