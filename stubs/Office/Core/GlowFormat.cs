// Stand-in of PowerPoint's object model (type GlowFormat).
namespace Microsoft.Office.Core
{
    public class GlowFormat : Microsoft.Office.Interop.PowerPoint.ComObject
    {
        public dynamic Parent => Owner;
        public float Radius { get => Get(0f); set => Set(value); }
        public float Transparency { get => Get(0f); set => Set(value); }
        public Microsoft.Office.Interop.PowerPoint.ColorFormat Color => Part<Microsoft.Office.Interop.PowerPoint.ColorFormat>();
    }
}
