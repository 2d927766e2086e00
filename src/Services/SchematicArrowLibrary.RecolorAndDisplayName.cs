/*
 * Holds the fixed asset categories and the helpers that recolor PowerPoint shapes and give them
 * display names, all through late-bound dynamic calls. TryRecolorTree walks into group members and
 * gives each leaf shape a two-color gradient whose darker end comes from DarkenOle, or a solid
 * fill if the gradient call fails. BuildDisplayName prefers a caller title, then a non-default
 * existing shape name, and otherwise composes category prefix, index and shape kind. The shape
 * property reads in these helpers are wrapped in try/catch, so a failing read falls back instead
 * of throwing.
 */
using System;
using System.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// 加载并写入 arrows.pptx / magnify.pptx / other.pptx
    /// </summary>
    public static partial class SchematicArrowLibrary
    {
        private static readonly object Sync = new object();

        /// <summary>允许粘贴到示意图中的图形分类（固定三类）</summary>
        private static readonly SchematicAssetCategory[] BuiltinCategories = new[]
        {
            new SchematicAssetCategory { Id = "arrow", DisplayName = "箭头", FileName = "arrows.pptx", IsBuiltin = true },
            new SchematicAssetCategory { Id = "magnify", DisplayName = "放大效果", FileName = "magnify.pptx", IsBuiltin = true },
            new SchematicAssetCategory { Id = "other", DisplayName = "其他", FileName = "other.pptx", IsBuiltin = true }
        };

        private static readonly string[] AssetImageExtensions = new[]
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".emf", ".wmf"
        };

        private static void TryRecolorTree(dynamic shape, int colorOleRgb)
        {
            try
            {
                // Type 6 is handled as a group: its children are reached through the 1-based
                // GroupItems collection and recolored recursively, so nested groups are covered
                // too.
                int t = (int)shape.Type;
                if (t == 6)
                {
                    int n = (int)shape.GroupItems.Count;
                    for (int i = 1; i <= n; i++)
                        TryRecolorTree(shape.GroupItems[i], colorOleRgb);
                    return;
                }
                try
                {
                    dynamic fill = shape.Fill;
                    try
                    {
                        // The foreground gets a darkened copy of the color and the background gets
                        // the color itself; if the gradient call throws, the catch switches to a
                        // plain solid fill instead.
                        fill.TwoColorGradient(1, 1);
                        fill.ForeColor.RGB = DarkenOle(colorOleRgb, 0.45f);
                        fill.BackColor.RGB = colorOleRgb;
                    }
                    catch
                    {
                        fill.Solid();
                        fill.ForeColor.RGB = colorOleRgb;
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// The OLE color keeps red in the low byte and blue in bits 16–23. For example, pure red
        /// 0x0000FF with factor 0.45 gives 255*0.45=114.75, truncated to 114 (0x72). Clamping only
        /// matters for factors outside 0..1, and any bits above 23 are dropped.
        /// </summary>
        private static int DarkenOle(int oleRgb, float factor)
        {
            int r = oleRgb & 0xFF;
            int g = (oleRgb >> 8) & 0xFF;
            int b = (oleRgb >> 16) & 0xFF;
            r = Math.Max(0, Math.Min(255, (int)(r * factor)));
            g = Math.Max(0, Math.Min(255, (int)(g * factor)));
            b = Math.Max(0, Math.Min(255, (int)(b * factor)));
            return r | (g << 8) | (b << 16);
        }

        /// <param name="customTitle">非空时优先使用</param>
        private static string BuildDisplayName(dynamic sh, int index, int type, string categoryId, string customTitle)
        {
            // A non-blank custom title wins outright and is returned trimmed.
            if (!string.IsNullOrWhiteSpace(customTitle))
                return customTitle.Trim();

            string prefix;
            var cat = FindCategory(categoryId);
            // A registered category's display name is preferred; the hard-coded prefixes are
            // fallbacks when the lookup finds nothing.
            if (cat != null && !string.IsNullOrWhiteSpace(cat.DisplayName))
                prefix = cat.DisplayName;
            else if (string.Equals(categoryId, CategoryMagnify, StringComparison.OrdinalIgnoreCase))
                prefix = "放大";
            else if (string.Equals(categoryId, CategoryOther, StringComparison.OrdinalIgnoreCase))
                prefix = "素材";
            else
                prefix = "箭头";

            string shapeKind;
            switch (type)
            {
                case 5:
                    shapeKind = "自由形状";
                    break;
                case 6:
                    shapeKind = "组合";
                    break;
                case 13:
                    shapeKind = "图片";
                    break;
                default:
                    try { shapeKind = (int)sh.AutoShapeType == 60 ? "环形" : "形状"; }
                    catch { shapeKind = "形状"; }
                    break;
            }

            string legacy = null;
            try { legacy = (string)sh.Name; } catch { }
            // An existing name is kept only if it doesn't look like a default label, meaning it
            // doesn't contain or start with the listed markers.
            if (!string.IsNullOrWhiteSpace(legacy) &&
                legacy.IndexOf("自由", StringComparison.Ordinal) < 0 &&
                legacy.IndexOf("组合", StringComparison.Ordinal) < 0 &&
                !legacy.StartsWith("Group", StringComparison.OrdinalIgnoreCase) &&
                !legacy.StartsWith("Freeform", StringComparison.OrdinalIgnoreCase) &&
                !legacy.StartsWith("椭圆", StringComparison.Ordinal) &&
                !legacy.StartsWith("矩形", StringComparison.Ordinal))
                return legacy;

            // For example, index 3 with an arrow-category type-5 shape gives "箭头 3 · 自由形状".
            return prefix + " " + index + " · " + shapeKind;
        }
    }
}
