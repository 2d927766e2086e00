// Stand-in of PowerPoint's object model (type SlideRange).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class SlideRange : ComObject, IEnumerable
    {
        readonly List<Slide> list;

        internal SlideRange(IEnumerable<Slide> slides) { list = slides.ToList(); }

        public int Count => list.Count;
        public Slide Item(object Index) => Slides.Pick(list, Index);
        [IndexerName("_Default")] public Slide this[object Index] => Item(Index);
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();
        public Application Application => list[0].Application;
        public dynamic Parent => list[0].Presentation;
        public Shapes Shapes => list[0].Shapes;
        public int SlideIndex => list[0].SlideIndex;
        public int SlideID => list[0].SlideID;
        public string Name => list[0].Name;
        public Tags Tags => list[0].Tags;
        public Master Master => list[0].Master;
        public SlideShowTransition SlideShowTransition => list[0].SlideShowTransition;
        public void Select() => list[0].Select();
        public void Delete() => list.ForEach(s => s.Delete());
        public void Copy() => Application.Clipboard = new ClipboardContent { Slides = list.Select(s => s.CloneInto(s.Presentation)).ToList() };
        public SlideRange Duplicate() => new SlideRange(list.Select(s => s.Duplicate()[1]));
    }
}
