// Stand-in of PowerPoint's object model (type ParagraphFormat).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ParagraphFormat : ComObject
    {
        public dynamic Parent => Owner;
        public PpParagraphAlignment Alignment { get => Get(PpParagraphAlignment.ppAlignLeft); set => Set(value); }
        public float SpaceWithin { get => Get(1f); set => Set(value); }
        public float SpaceBefore { get => Get(0f); set => Set(value); }
        public float SpaceAfter { get => Get(0f); set => Set(value); }
        public MsoTriState LineRuleWithin { get => Get(MsoTriState.msoTrue); set => Set(value); }
    }
}
