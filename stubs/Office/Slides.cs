// Stand-in of PowerPoint's object model (type Slides).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Slides : ComObject, IEnumerable
    {
        readonly Presentation pres;

        internal Slides(Presentation pres) { this.pres = pres; Owner = pres; }

        public Application Application => pres.Application;
        public dynamic Parent => pres;
        public int Count => pres.slides.Count;
        public Slide Item(object Index) => Pick(pres.slides, Index);
        [IndexerName("_Default")] public Slide this[object Index] => Item(Index);
        public IEnumerator GetEnumerator() => pres.slides.ToList().GetEnumerator();
        public SlideRange Range(object Index = null) => new SlideRange(Index == null ? pres.slides.ToList()
            : Index is IEnumerable many && !(Index is string) ? many.Cast<object>().Select(i => Pick(pres.slides, i)).ToList() : new List<Slide> { Pick(pres.slides, Index) });

        public Slide Add(int Index, PpSlideLayout Layout)
        {
            var s = New(Index);
            s.Layout = Layout;
            return s;
        }

        public Slide AddSlide(int Index, CustomLayout pCustomLayout)
        {
            var s = New(Index);
            s.CustomLayout = pCustomLayout;
            return s;
        }

        Slide New(int index)
        {
            if (index < 1 || index > pres.slides.Count + 1) throw new COMException("Slides.Add : Index out of range.");
            var s = new Slide { Presentation = pres, id = pres.NextSlideId++ };
            pres.slides.Insert(index - 1, s);
            return s;
        }

        internal Slide Insert(int index, Slide source)
        {
            var c = source.CloneInto(pres);
            pres.slides.Insert(index, c);
            return c;
        }

        public SlideRange Paste(int Index = -1)
        {
            var clip = Application.Clipboard?.Slides ?? throw new COMException("Slides.Paste : The clipboard is empty.");
            // An Index past Count + 1 throws ArgumentOutOfRangeException from List.Insert here,
            // where PowerPoint raises a COMException.
            int at = Index < 1 ? pres.slides.Count : Index - 1;
            return new SlideRange(clip.Select((s, i) => Insert(at + i, s)).ToList());
        }

        public int InsertFromFile(string FileName, int Index, int SlideStart = 1, int SlideEnd = -1)
        {
            var src = PresentationFile.Read(FileName, Application);
            var take = src.slides.Skip(SlideStart - 1).Take((SlideEnd < 0 ? src.slides.Count : SlideEnd) - SlideStart + 1).ToList();
            // Index is unchecked here too, giving ArgumentOutOfRangeException instead of a
            // COMException.
            for (int i = 0; i < take.Count; i++) Insert(Index + i, take[i]);
            return take.Count;
        }

        internal static Slide Pick(List<Slide> list, object index)
        {
            if (index is string name) return list.FirstOrDefault(s => s.Name == name) ?? throw new COMException("Item " + name + " not found in the Slides collection.");
            int i = Convert.ToInt32(index);
            if (i < 1 || i > list.Count) throw new COMException("The index into the specified collection is out of bounds.");
            return list[i - 1];
        }
    }
}
