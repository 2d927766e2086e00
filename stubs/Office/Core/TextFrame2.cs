// Stand-in of PowerPoint's object model (type TextFrame2).
using Microsoft.Office.Interop.PowerPoint;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// Forwards each property to the wrapped older TextFrame, so both views share one state; few of
    /// Office's TextFrame2 members exist here.
    /// </summary>
    public class TextFrame2 : ComObject
    {
        readonly TextFrame frame;

        internal TextFrame2(TextFrame frame) { this.frame = frame; Owner = frame.Owner; }

        public dynamic Parent => Owner;
        public TextRange2 TextRange => new TextRange2(frame.TextRange);
        public MsoTriState HasText => frame.HasText;
        public float MarginLeft { get => frame.MarginLeft; set => frame.MarginLeft = value; }
        public float MarginRight { get => frame.MarginRight; set => frame.MarginRight = value; }
        public float MarginTop { get => frame.MarginTop; set => frame.MarginTop = value; }
        public float MarginBottom { get => frame.MarginBottom; set => frame.MarginBottom = value; }
        public MsoTriState WordWrap { get => frame.WordWrap; set => frame.WordWrap = value; }
        public MsoAutoSize AutoSize { get => (MsoAutoSize)(int)frame.AutoSize; set => frame.AutoSize = (PpAutoSize)(int)value; }
        public MsoVerticalAnchor VerticalAnchor { get => frame.VerticalAnchor; set => frame.VerticalAnchor = value; }
        public MsoTextOrientation Orientation { get => frame.Orientation; set => frame.Orientation = value; }
    }
}
