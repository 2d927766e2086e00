// Stand-in of PowerPoint's object model (type View).
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class View : ComObject
    {
        readonly DocumentWindow window;
        internal Slide slide;

        internal View(DocumentWindow window) { this.window = window; Owner = window; }

        public Application Application => window.Application;
        public dynamic Parent => window;
        public dynamic Slide => Current;
        internal Slide Current => slide ?? (slide = window.Presentation.slides.FirstOrDefault());
        /// <summary>
        /// Fixed at 100 until set, where PowerPoint reports the window's zoom.
        /// </summary>
        public int Zoom { get => Get(100); set => Set(value); }

        public void GotoSlide(int Index)
        {
            var next = Slides.Pick(window.Presentation.slides, Index);
            if (next == slide) return;
            slide = next;
            window.Selection.Unselect();
            window.Application.OnSlideSelectionChanged(new SlideRange(new[] { next }));
        }

        public void Paste()
        {
            var pasted = (Current ?? throw new COMException("View.Paste : no slide.")).Shapes.Paste();
            pasted.Select();
        }
    }
}
