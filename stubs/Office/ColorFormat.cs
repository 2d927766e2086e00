// Stand-in of PowerPoint's object model (type ColorFormat).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ColorFormat : ComObject
    {
        public dynamic Parent => Owner;
        public int RGB { get => Get(0); set { Set(value); Set(MsoThemeColorIndex.msoNotThemeColor, nameof(ObjectThemeColor)); Set(MsoColorType.msoColorTypeRGB, nameof(Type)); } }
        public MsoColorType Type => Get(MsoColorType.msoColorTypeRGB);
        public float Brightness { get => Get(0f); set => Set(value); }
        public MsoThemeColorIndex ObjectThemeColor
        {
            get => Get(MsoThemeColorIndex.msoNotThemeColor);
            set
            {
                // RGB comes from the static ThemeColorScheme.Default table here, not from the
                // presentation's own theme as in PowerPoint.
                if (value > 0) RGB = ThemeColorScheme.Default[(int)value];
                Set(value);
                if (value > 0) Set(MsoColorType.msoColorTypeScheme, nameof(Type));
            }
        }
    }
}
