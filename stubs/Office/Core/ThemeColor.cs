// Stand-in of PowerPoint's object model (type ThemeColor).
namespace Microsoft.Office.Core
{
    public class ThemeColor : Microsoft.Office.Interop.PowerPoint.ComObject
    {
        public dynamic Parent => Owner;
        public int RGB { get => Get(0); set => Set(value); }
    }
}
