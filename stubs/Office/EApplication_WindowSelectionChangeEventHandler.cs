// Stand-in of PowerPoint's object model (type EApplication_WindowSelectionChangeEventHandler).
namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_WindowSelectionChangeEventHandler(Selection Sel);
}
