// Stand-in of PowerPoint's object model (type ShadowFormat).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ShadowFormat : ComObject
    {
        public dynamic Parent => Owner;
        public MsoTriState Visible { get => Get(MsoTriState.msoFalse); set => Set(value); }
        public ColorFormat ForeColor => Part<ColorFormat>();
        public float Transparency { get => Get(0.6f); set { Set(value); Visible = MsoTriState.msoTrue; } }
        public float OffsetX { get => Get(0f); set { Set(value); Visible = MsoTriState.msoTrue; } }
        public float OffsetY { get => Get(0f); set { Set(value); Visible = MsoTriState.msoTrue; } }
        public float Blur { get => Get(0f); set { Set(value); Visible = MsoTriState.msoTrue; } }
        public float Size { get => Get(100f); set { Set(value); Visible = MsoTriState.msoTrue; } }
        public MsoShadowStyle Style { get => Get(MsoShadowStyle.msoShadowStyleOuterShadow); set { Set(value); Visible = MsoTriState.msoTrue; } }
    }
}
