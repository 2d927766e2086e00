/*
 * Defines a named canvas size in centimetres, a fixed list of built-in presets and a display text
 * that joins the name with the size.
 */
using System.Collections.Generic;

namespace EVNERIA.Services.Schematic
{
    /// <summary>封面画布尺寸预设（cm）。</summary>
    internal sealed class SchematicCoverPreset
    {
        public string Name { get; set; }
        public float WidthCm { get; set; }
        public float HeightCm { get; set; }

        public override string ToString()
        {
            // "0.##" drops trailing zeros and uses the current culture, so 25 shows as "25",
            // 33.867 shows as "33.87", and the separator may be a comma.
            return Name + "  " + WidthCm.ToString("0.##") + "×" + HeightCm.ToString("0.##") + " cm";
        }

        /// <summary>
        /// Built once for the whole process. The list is read-only, but the entries have public
        /// setters, so changing one entry affects every user.
        /// </summary>
        public static IReadOnlyList<SchematicCoverPreset> BuiltIn { get; } = new List<SchematicCoverPreset>
        {
            new SchematicCoverPreset { Name = "宽幅封面 4:3", WidthCm = 25f, HeightCm = 18.75f },
            new SchematicCoverPreset { Name = "竖幅封面 3:4", WidthCm = 18f, HeightCm = 24f },
            new SchematicCoverPreset { Name = "方幅封面 1:1", WidthCm = 20f, HeightCm = 20f },
            new SchematicCoverPreset { Name = "Nature 系近似竖幅", WidthCm = 17.5f, HeightCm = 23f },
            new SchematicCoverPreset { Name = "Adv. Mater. 系近似", WidthCm = 21f, HeightCm = 28f },
            new SchematicCoverPreset { Name = "横版海报感 16:9", WidthCm = 33.87f, HeightCm = 19.05f },
            new SchematicCoverPreset { Name = "标准 16:9 幻灯", WidthCm = 33.867f, HeightCm = 19.05f },
            new SchematicCoverPreset { Name = "标准 4:3 幻灯", WidthCm = 25.4f, HeightCm = 19.05f }
        };
    }
}
