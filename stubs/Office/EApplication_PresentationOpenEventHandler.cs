// Stand-in of PowerPoint's object model (type EApplication_PresentationOpenEventHandler).
namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_PresentationOpenEventHandler(Presentation Pres);
}
