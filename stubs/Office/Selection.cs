// Stand-in of PowerPoint's object model (type Selection).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Selection : ComObject
    {
        readonly DocumentWindow window;
        internal List<Shape> shapes = new List<Shape>();
        internal TextRange text;
        internal bool slides;

        internal Selection(DocumentWindow window) { this.window = window; Owner = window; }

        public Application Application => window.Application;
        public dynamic Parent => window;
        public PpSelectionType Type => text != null ? PpSelectionType.ppSelectionText : shapes.Count > 0 ? PpSelectionType.ppSelectionShapes
            : slides ? PpSelectionType.ppSelectionSlides : PpSelectionType.ppSelectionNone;
        public bool HasChildShapeRange => shapes.Any(s => s.group != null);
        public ShapeRange ChildShapeRange => HasChildShapeRange ? new ShapeRange(shapes) : throw new COMException("Selection.ChildShapeRange : Nothing appropriate is currently selected.");
        public ShapeRange ShapeRange
        {
            get
            {
                if (shapes.Count == 0) throw new COMException("Selection.ShapeRange : Nothing appropriate is currently selected.");
                return new ShapeRange(shapes.Select(s => s.TopShape).Distinct());
            }
        }
        /// <summary>
        /// Gives only the current slide, never several selected slides as PowerPoint can.
        /// </summary>
        public SlideRange SlideRange => window.View.Current is Slide s ? new SlideRange(new[] { s }) : throw new COMException("Selection.SlideRange : Nothing appropriate is currently selected.");
        public TextRange TextRange => text ?? (shapes.Count == 1 && shapes[0].HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue ? shapes[0].TextFrame.TextRange
            : throw new COMException("Selection.TextRange : Nothing appropriate is currently selected."));

        public void Unselect() => Change(new List<Shape>(), null, false);

        // What the host window or the code selects; PowerPoint then raises WindowSelectionChange.
        public void SelectShapes(IEnumerable<Shape> add, bool replace)
        {
            var next = replace ? new List<Shape>() : shapes.ToList();
            next.AddRange(add.Where(s => !next.Contains(s)));
            var slide = next.Select(s => s.slide).FirstOrDefault();
            if (slide != null && window.View.Current != slide) window.View.GotoSlide(slide.SlideIndex);
            Change(next, null, false);
        }

        public void SelectText(TextRange range) => Change(new List<Shape> { range.Frame.Shape }, range, false);

        public void SelectSlides() => Change(new List<Shape>(), null, true);

        internal void Forget(Shape s)
        {
            if (shapes.Contains(s) || text?.Frame.Shape == s) Change(shapes.Where(x => x != s).ToList(), null, slides);
        }

        void Change(List<Shape> next, TextRange range, bool slideSelection)
        {
            if (next.SequenceEqual(shapes) && range == text && slideSelection == slides) return;
            shapes = next;
            text = range;
            slides = slideSelection;
            window.Application.OnWindowSelectionChange(this);
        }
    }
}
