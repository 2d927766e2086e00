// Stand-in of PowerPoint's object model (type PpWindowState).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpWindowState
    {
        ppWindowNormal = 1,
        ppWindowMinimized = 2,
        ppWindowMaximized = 3,
    }
}
