// Stand-in of PowerPoint's object model (type PageSetup).
namespace Microsoft.Office.Interop.PowerPoint
{
    public class PageSetup : ComObject
    {
        public dynamic Parent => Owner;
        public float SlideWidth { get => Get(960f); set => Set(value); }
        public float SlideHeight { get => Get(540f); set => Set(value); }
    }
}
