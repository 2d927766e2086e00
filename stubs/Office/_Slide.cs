// Stand-in of PowerPoint's object model (type _Slide).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class _Slide : ComObject
    {
        internal Presentation Presentation;
        internal List<Shape> shapes = new List<Shape>();
        internal int NextShapeId = 2;
        internal int id;
        internal Tags tags = new Tags();

        internal _Slide() { }

        public Application Application => Presentation.Application;
        public dynamic Parent => Presentation;
        public Shapes Shapes => new Shapes(this);
        public int SlideIndex => Presentation.slides.IndexOf((Slide)this) + 1;
        public int SlideID => id;
        public string Name { get => Get("Slide" + id); set => Set(value); }
        public Tags Tags => tags;
        public Master Master => Presentation.SlideMaster;
        public PpSlideLayout Layout { get => Get(PpSlideLayout.ppLayoutBlank); set => Set(value); }
        public CustomLayout CustomLayout { get => Master.CustomLayouts.Item(Master.CustomLayouts.IndexOf(Layout)); set => Layout = value.Layout; }
        public MsoTriState FollowMasterBackground { get => Get(MsoTriState.msoTrue); set => Set(value); }
        public SlideShowTransition SlideShowTransition => Part<SlideShowTransition>();
        public ShapeRange Background => new ShapeRange(new[] { BackgroundShape });

        Shape background;
        internal Shape BackgroundShape
        {
            get
            {
                if (background != null) return background;
                // The background starts as plain white whatever the slide master's background is,
                // whereas PowerPoint's background follows the master.
                background = new Shape(this, MsoShapeType.msoAutoShape, 0, 0, 0, 0, "Background");
                background.Fill.ForeColor.RGB = 0xFFFFFF;
                return background;
            }
        }

        internal DocumentWindow Window() => Presentation.window;

        internal Shape NewShape(MsoShapeType type, float l, float t, float w, float h, string kind, bool add = true)
        {
            // The colours set below are fixed whatever theme the presentation uses, whereas
            // PowerPoint takes them from the theme of the slide's master.
            var s = new Shape(this, type, l, t, w, h, kind);
            // The Office theme: accent 1 fill with a darker outline and white text; lines in accent 1.
            if (type == MsoShapeType.msoAutoShape || type == MsoShapeType.msoFreeform)
            {
                s.Fill.ForeColor.RGB = 0xC47244;
                s.Line.ForeColor.RGB = 0x8F522F;
                s.TextFrame.TextRange.Font.Color.RGB = 0xFFFFFF;
                s.TextFrame.TextRange.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter;
            }
            else if (type == MsoShapeType.msoLine) s.Line.ForeColor.RGB = 0xC47244;
            else if (type != MsoShapeType.msoGroup)
            {
                s.Fill.Visible = MsoTriState.msoFalse;
                s.Line.Visible = MsoTriState.msoFalse;
            }
            if (add) shapes.Add(s);
            return s;
        }

        public void Export(string FileName, string FilterName, int ScaleWidth = 0, int ScaleHeight = 0)
        {
            var page = Presentation.PageSetup;
            int w = ScaleWidth > 0 ? ScaleWidth : (int)(page.SlideWidth * 96 / 72);
            int h = ScaleHeight > 0 ? ScaleHeight : ScaleWidth > 0 ? (int)(w * page.SlideHeight / page.SlideWidth) : (int)(page.SlideHeight * 96 / 72);
            using (var bmp = SlideRenderer.Render((Slide)this, w, h))
                SlideRenderer.Save(bmp, FileName, FilterName);
        }

        public void Select() => Window().GotoSlideAndSelect((Slide)this);

        public SlideRange Duplicate()
        {
            var copy = Presentation.Slides.Insert(SlideIndex, (Slide)this);
            return new SlideRange(new[] { copy });
        }

        public void Copy() => Application.Clipboard = new ClipboardContent { Slides = new List<Slide> { CloneInto(Presentation) } };
        public void Cut() { Copy(); Delete(); }
        public void Delete()
        {
            Presentation.slides.Remove((Slide)this);
            Window()?.SlideRemoved((Slide)this);
        }


        internal Slide CloneInto(Presentation target)
        {
            var c = new Slide { Presentation = target, id = target.NextSlideId++ };
            c.CopyPropsFrom(this);
            c.tags = tags.Clone();
            c.shapes = shapes.Select(s => s.Clone(c, true)).ToList();
            c.NextShapeId = NextShapeId;
            if (background != null) c.BackgroundShape.Fill.CopyPropsFrom(background.Fill);
            return c;
        }
    }
}
