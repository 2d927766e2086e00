// Stand-in of PowerPoint's object model (type CustomLayout).
namespace Microsoft.Office.Interop.PowerPoint
{
    public class CustomLayout : ComObject
    {
        internal readonly PpSlideLayout Layout;

        internal CustomLayout(Master master, string name, PpSlideLayout layout) { Owner = master; Props["Name"] = name; Layout = layout; }

        public dynamic Parent => Owner;
        public string Name { get => Get<string>(); set => Set(value); }
    }
}
