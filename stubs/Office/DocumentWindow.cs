// Stand-in of PowerPoint's object model (type DocumentWindow).
using System;
using System.Linq;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class DocumentWindow : ComObject
    {
        internal readonly Application app;
        internal readonly Presentation pres;
        readonly View view;
        readonly Selection selection;

        internal DocumentWindow(Application app, Presentation pres)
        {
            this.app = app;
            this.pres = pres;
            view = new View(this);
            selection = new Selection(this);
        }

        public Application Application => app;
        public dynamic Parent => app;
        public Presentation Presentation => pres;
        public View View => view;
        public Selection Selection => selection;
        public string Caption => pres.Name;
        public PpWindowState WindowState { get => Get(PpWindowState.ppWindowMaximized); set => Set(value); }
        public float Left { get => Get(0f); set => Set(value); }
        public float Top { get => Get(0f); set => Set(value); }
        public float Width { get => Get(960f); set => Set(value); }
        public float Height { get => Get(600f); set => Set(value); }
        /// <summary>
        /// Zero unless set; no real window handle stands behind it.
        /// </summary>
        public int HWND { get => Get(0); set => Set(value); }

        public void Activate() => app.ActivateWindow(this);

        // Where a slide point shows on screen: the host window tells where it draws the slide.
        public PointsToPixels ScreenMapping { get; set; }
        /// <summary>
        /// Without a ScreenMapping these only scale points at 96 dpi, ignoring window position,
        /// slide placement and zoom, unlike Office; 72 points give 96 pixels.
        /// </summary>
        public int PointsToScreenPixelsX(float Points) => ScreenMapping != null ? ScreenMapping(Points, true) : (int)Math.Round(Points * 96 / 72);
        public int PointsToScreenPixelsY(float Points) => ScreenMapping != null ? ScreenMapping(Points, false) : (int)Math.Round(Points * 96 / 72);

        internal void GotoSlideAndSelect(Slide s)
        {
            view.GotoSlide(s.SlideIndex);
            selection.SelectSlides();
        }

        internal void SlideRemoved(Slide s)
        {
            if (view.slide != s) return;
            view.slide = null;
            selection.Unselect();
            if (view.Current != null) app.OnSlideSelectionChanged(new SlideRange(new[] { view.Current }));
        }

        internal void Closed()
        {
            app.windows.Remove(this);
            if (app.active != this) return;
            app.active = null;
            if (app.windows.Count > 0) app.ActivateWindow(app.windows[app.windows.Count - 1]);
        }
    }
}
