// Stand-in of PowerPoint's object model (type TextRange2).
using System.Collections;
using Microsoft.Office.Interop.PowerPoint;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// Forwards to the wrapped older TextRange and wraps each range it returns; most of Office's
    /// TextRange2 members are absent.
    /// </summary>
    public class TextRange2 : ComObject, IEnumerable
    {
        readonly TextRange range;

        internal TextRange2(TextRange range) { this.range = range; Owner = range.Frame; }

        public dynamic Parent => Owner;
        public string Text { get => range.Text; set => range.Text = value; }
        public int Start => range.Start;
        public int Length => range.Length;
        public int Count => range.Count;
        public Font2 Font => new Font2(range.Font);
        public ParagraphFormat2 ParagraphFormat => new ParagraphFormat2(range.ParagraphFormat);
        public TextRange2 Characters(int Start = -1, int Length = -1) => new TextRange2(range.Characters(Start, Length));
        public TextRange2 Paragraphs(int Start = -1, int Length = -1) => new TextRange2(range.Paragraphs(Start, Length));
        public TextRange2 Runs(int Start = -1, int Length = -1) => new TextRange2(range.Runs(Start, Length));
        public TextRange2 InsertAfter(string NewText = "") => new TextRange2(range.InsertAfter(NewText));
        public void Delete() => range.Delete();
        public void Select() => range.Select();
        public IEnumerator GetEnumerator() => new[] { this }.GetEnumerator();
    }
}
