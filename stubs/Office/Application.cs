// Stand-in of PowerPoint's object model (type Application).
namespace Microsoft.Office.Interop.PowerPoint
{
    public class Application : _Application
    {
        public event EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;
        public event EApplication_AfterShapeSizeChangeEventHandler AfterShapeSizeChange;
        public event EApplication_SlideSelectionChangedEventHandler SlideSelectionChanged;
        public event EApplication_WindowActivateEventHandler WindowActivate;
        public event EApplication_PresentationOpenEventHandler PresentationOpen;
        public event EApplication_NewPresentationEventHandler NewPresentation;

        /// <summary>
        /// These events fire only through these methods; PowerPoint raises them itself on user
        /// actions.
        /// </summary>
        internal void OnWindowSelectionChange(Selection s) => WindowSelectionChange?.Invoke(s);
        internal void OnSlideSelectionChanged(SlideRange r) => SlideSelectionChanged?.Invoke(r);
        internal void OnWindowActivate(Presentation p, DocumentWindow w) => WindowActivate?.Invoke(p, w);
        internal void OnPresentationOpen(Presentation p) => PresentationOpen?.Invoke(p);
        internal void OnNewPresentation(Presentation p) => NewPresentation?.Invoke(p);

        // The host raises this after the user resized a shape on screen.
        public void OnAfterShapeSizeChange(Shape shp) => AfterShapeSizeChange?.Invoke(shp);
    }
}
