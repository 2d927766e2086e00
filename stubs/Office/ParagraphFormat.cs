// Stand-in of PowerPoint's object model (type ParagraphFormat).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>
    /// Only three members exist here; PowerPoint's ParagraphFormat has more, such as Bullet.
    /// </summary>
    public class ParagraphFormat : ComObject
    {
        public dynamic Parent => Owner;
        public PpParagraphAlignment Alignment { get => Get(PpParagraphAlignment.ppAlignLeft); set => Set(value); }
        public float SpaceBefore { get => Get(0f); set => Set(value); }
        public float SpaceAfter { get => Get(0f); set => Set(value); }
    }
}
