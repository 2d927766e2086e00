// Stand-in of PowerPoint's object model (type TextRange).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class TextRange : ComObject, IEnumerable
    {
        internal readonly TextFrame Frame;
        readonly int start, length, count;

        internal TextRange(TextFrame frame, int start, int length, int count = 1) { Frame = frame; Owner = frame; this.start = start; this.length = length; this.count = count; }

        bool Whole => start == 1 && length < 0;
        int Len => length < 0 ? Math.Max(0, Frame.Text.Length - start + 1) : Math.Max(0, Math.Min(length, Frame.Text.Length - start + 1));

        public dynamic Parent => Frame;
        public Application Application => Frame.Shape.Application;
        public int Start => start;
        public int Length => Len;
        public int Count => count;

        public string Text
        {
            get => Frame.Text.Length >= start ? Frame.Text.Substring(start - 1, Len) : "";
            set
            {
                var t = Frame.Text;
                int s = Math.Min(start - 1, t.Length);
                Frame.Text = t.Substring(0, s) + (value ?? "") + t.Substring(s + Len);
                if (Whole) Frame.RangeFonts.Clear();
            }
        }

        public Font Font
        {
            get
            {
                if (Whole || (start == 1 && Len == Frame.Text.Length)) return Frame.Font;
                // Each subrange font is kept under its exact start and length and begins as a copy
                // of the frame's font, so ranges that overlap without matching exactly share no
                // formatting, unlike PowerPoint, where formatting belongs to each character.
                if (!Frame.RangeFonts.TryGetValue((start, Len), out var f))
                {
                    f = new Font { Owner = Frame };
                    f.CopyPropsFrom(Frame.Font);
                    Frame.RangeFonts[(start, Len)] = f;
                }
                return f;
            }
        }

        public ParagraphFormat ParagraphFormat => Frame.ParagraphFormat;

        public TextRange Characters(int Start = -1, int Length = -1) =>
            Start < 1 ? new TextRange(Frame, start, length, Len) : new TextRange(Frame, start + Start - 1, Length < 0 ? Math.Max(0, Len - Start + 1) : Math.Min(Length, Math.Max(0, Len - Start + 1)));

        // Paragraphs end at a carriage return.
        public TextRange Paragraphs(int Start = -1, int Length = -1)
        {
            var spans = new List<(int s, int l)>();
            string t = Text;
            int from = 0;
            for (int i = 0; i <= t.Length; i++)
                if (i == t.Length || t[i] == '\r' || t[i] == '\n')
                {
                    spans.Add((from, Math.Min(t.Length, i + 1) - from));
                    from = i + 1;
                    if (i < t.Length - 1 && t[i] == '\r' && t[i + 1] == '\n') { i++; from++; }
                }
            if (Start < 1) return new TextRange(Frame, start, length, spans.Count);
            if (Start > spans.Count) return new TextRange(Frame, start + Len, 0);
            var last = spans[Math.Min(spans.Count, Start + Math.Max(1, Length) - 1) - 1];
            var first = spans[Start - 1];
            return new TextRange(Frame, start + first.s, last.s + last.l - first.s);
        }

        /// <summary>
        /// All the text counts as one run here, whereas PowerPoint splits text into runs of like
        /// formatting.
        /// </summary>
        public TextRange Runs(int Start = -1, int Length = -1) => Start <= 1 ? this : new TextRange(Frame, start + Len, 0);

        public TextRange InsertAfter(string NewText = "")
        {
            int at = start + Len;
            new TextRange(Frame, at, 0).Text = NewText;
            return new TextRange(Frame, at, (NewText ?? "").Length);
        }


        public void Delete() => Text = "";
        public void Select() => Frame.Shape.slide.Window().Selection.SelectText(this);

        public IEnumerator GetEnumerator() => new[] { this }.GetEnumerator();
    }
}
