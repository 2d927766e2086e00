// Stand-in of PowerPoint's object model (type EApplication_NewPresentationEventHandler).
namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_NewPresentationEventHandler(Presentation Pres);
}
