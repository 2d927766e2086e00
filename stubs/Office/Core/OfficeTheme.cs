// Stand-in of PowerPoint's object model (type OfficeTheme).
namespace Microsoft.Office.Core
{
    public class OfficeTheme : Microsoft.Office.Interop.PowerPoint.ComObject
    {
        public dynamic Parent => Owner;
        public ThemeColorScheme ThemeColorScheme => Part<ThemeColorScheme>();
    }
}
