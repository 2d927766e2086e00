// Stand-in of PowerPoint's object model (type EApplication_WindowActivateEventHandler).
namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_WindowActivateEventHandler(Presentation Pres, DocumentWindow Wn);
}
