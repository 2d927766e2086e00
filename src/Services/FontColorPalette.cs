/*
 * A fixed table of eight named font colors, converted once into OLE color integers, with name and
 * color arrays sharing the same indexes. Any out-of-range index returns entry 0 instead of
 * throwing.
 */
using System.Drawing;

namespace EVNERIA.Services
{
    /// <summary>字体快捷调色板（OLE BGR 格式）。</summary>
    internal static class FontColorPalette
    {
        private static readonly int[] OleRgb;

        private static readonly string[] Names;

        static FontColorPalette()
        {
            var defs = new[]
            {
                Color.Black,
                Color.FromArgb(64, 64, 64),
                Color.FromArgb(192, 0, 0),
                Color.FromArgb(0, 112, 192),
                Color.FromArgb(0, 176, 80),
                Color.FromArgb(255, 192, 0),
                Color.FromArgb(112, 48, 160),
                Color.White
            };
            Names = new[] { "黑色", "深灰", "红色", "蓝色", "绿色", "橙色", "紫色", "白色" };
            OleRgb = new int[defs.Length];
            for (var i = 0; i < defs.Length; i++)
                OleRgb[i] = ColorTranslator.ToOle(defs[i]);
        }

        public static int Count => Names.Length;

        public static string GetName(int index)
        {
            if (index < 0 || index >= Names.Length)
                return Names[0];
            return Names[index];
        }

        /// <summary>与 ColorTranslator.ToOle 格式一致。</summary>
        public static int GetOleRgb(int index)
        {
            if (index < 0 || index >= OleRgb.Length)
                return OleRgb[0];
            return OleRgb[index];
        }
    }
}
