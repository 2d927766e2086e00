// Stand-in of PowerPoint's object model (type EApplication_SlideSelectionChangedEventHandler).
namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_SlideSelectionChangedEventHandler(SlideRange SldRange);
}
