// Stand-in of PowerPoint's object model (type GradientStop).
namespace Microsoft.Office.Core
{
    public class GradientStop : Microsoft.Office.Interop.PowerPoint.ComObject
    {
        public Microsoft.Office.Interop.PowerPoint.ColorFormat Color => Part<Microsoft.Office.Interop.PowerPoint.ColorFormat>();
        public float Position { get => Get(0f); set => Set(value); }
        public float Transparency { get => Get(0f); set => Set(value); }
    }
}
