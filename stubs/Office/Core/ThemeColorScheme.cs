// Stand-in of PowerPoint's object model (type ThemeColorScheme).
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Core
{
    public class ThemeColorScheme : Microsoft.Office.Interop.PowerPoint.ComObject, IEnumerable
    {
        // The Office theme's colours as RGB values (red in the low byte), by MsoThemeColorIndex.
        internal static readonly int[] Default =
        {
            0, 0x000000, 0xFFFFFF, 0x6A5444, 0xE6E6E7, 0xC47244, 0x317DED, 0xA5A5A5, 0x00C0FF, 0xD59B5B, 0x47AD70, 0xC16305, 0x724F95,
            0x000000, 0xFFFFFF, 0x6A5444, 0xE6E6E7,
        };

        public int Count => 12;
        public ThemeColor Colors(int ThemeColorSchemeIndex) => Item(ThemeColorSchemeIndex);
        /// <summary>
        /// Colours start from the fixed Default table, not a loaded theme, and indexes 0 and 13 to
        /// 16 also answer here.
        /// </summary>
        public ThemeColor Item(int Index)
        {
            var key = "Color" + Index;
            if (!Props.TryGetValue(key, out var c)) Props[key] = c = new ThemeColor { Owner = this, RGB = Default[Index] };
            return (ThemeColor)c;
        }
        [IndexerName("_Default")] public ThemeColor this[int Index] => Item(Index);
        public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(Item).ToList().GetEnumerator();
    }
}
