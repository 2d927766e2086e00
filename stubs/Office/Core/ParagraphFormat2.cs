// Stand-in of PowerPoint's object model (type ParagraphFormat2).
using Microsoft.Office.Interop.PowerPoint;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// Forwards to the older ParagraphFormat; of Office's many members only alignment and spacing
    /// exist here.
    /// </summary>
    public class ParagraphFormat2 : ComObject
    {
        readonly ParagraphFormat format;

        internal ParagraphFormat2(ParagraphFormat format) { this.format = format; Owner = format.Owner; }

        public dynamic Parent => Owner;
        public MsoParagraphAlignment Alignment { get => (MsoParagraphAlignment)(int)format.Alignment; set => format.Alignment = (PpParagraphAlignment)(int)value; }
        public float SpaceBefore { get => format.SpaceBefore; set => format.SpaceBefore = value; }
        public float SpaceAfter { get => format.SpaceAfter; set => format.SpaceAfter = value; }
    }
}
