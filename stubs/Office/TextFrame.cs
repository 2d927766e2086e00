// Stand-in of PowerPoint's object model (type TextFrame).
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class TextFrame : ComObject
    {
        // Fonts of ranges inside the text, by start and length.
        internal Dictionary<(int, int), Font> RangeFonts = new Dictionary<(int, int), Font>();

        internal Shape Shape => (Shape)Owner;
        internal string Text { get => Get("", "Text"); set { Set(value ?? "", "Text"); Fit(); } }

        public dynamic Parent => Owner;
        public TextRange TextRange => new TextRange(this, 1, -1);
        public MsoTriState HasText => Text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public float MarginLeft { get => Get(7.2f); set { Set(value); Fit(); } }
        public float MarginRight { get => Get(7.2f); set { Set(value); Fit(); } }
        public float MarginTop { get => Get(3.6f); set { Set(value); Fit(); } }
        public float MarginBottom { get => Get(3.6f); set { Set(value); Fit(); } }
        public MsoTriState WordWrap { get => Get(MsoTriState.msoTrue); set { Set(value); Fit(); } }
        public PpAutoSize AutoSize { get => Get(PpAutoSize.ppAutoSizeNone); set { Set(value); Fit(); } }
        public MsoTextOrientation Orientation { get => Get(MsoTextOrientation.msoTextOrientationHorizontal); set => Set(value); }
        public MsoVerticalAnchor VerticalAnchor { get => Get(Shape.type == MsoShapeType.msoTextBox ? MsoVerticalAnchor.msoAnchorTop : MsoVerticalAnchor.msoAnchorMiddle); set => Set(value); }

        internal Font Font => Part<Font>();
        internal ParagraphFormat ParagraphFormat => Part<ParagraphFormat>();

        // A frame that sizes its shape to the text follows every change of text, font or margins.
        internal void Fit()
        {
            if (Peers != null || Owner == null || AutoSize != PpAutoSize.ppAutoSizeShapeToFitText) return;
            var s = Shape;
            // The new size comes from System.Drawing's MeasureString on a 1×1 bitmap, not from
            // PowerPoint's own text layout, so line breaks and heights can differ from what
            // PowerPoint would give.
            var size = Measure(WordWrap == MsoTriState.msoTrue ? Math.Max(1f, s.width - MarginLeft - MarginRight) : 0f);
            float w = WordWrap == MsoTriState.msoTrue ? s.width : size.Width + MarginLeft + MarginRight;
            s.SetFrame(s.left, s.top, w, size.Height + MarginTop + MarginBottom);
        }

        internal SizeF Measure(float width)
        {
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            using (var f = Font.ToDrawingFont(GraphicsUnit.Pixel))
            {
                var text = Text.Length > 0 ? Text.Replace('\r', '\n').Replace('\v', '\n') : " ";
                return width > 0 ? g.MeasureString(text, f, new SizeF(width, 100000f)) : g.MeasureString(text, f);
            }
        }
    }
}
