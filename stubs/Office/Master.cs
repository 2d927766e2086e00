// Stand-in of PowerPoint's object model (type Master).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Master : ComObject
    {
        readonly Presentation pres;
        CustomLayouts layouts;

        internal Master(Presentation pres) { this.pres = pres; Owner = pres; }

        public dynamic Parent => pres;
        public Application Application => pres.Application;
        public string Name { get => Get("Office Theme"); set => Set(value); }
        public float Width => pres.PageSetup.SlideWidth;
        public float Height => pres.PageSetup.SlideHeight;
        public CustomLayouts CustomLayouts => layouts ?? (layouts = new CustomLayouts(this));
        public OfficeTheme Theme => Part<OfficeTheme>();
    }
}
