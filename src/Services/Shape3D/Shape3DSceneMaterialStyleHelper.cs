/*
 * Writes outline styling onto PowerPoint shapes through late-bound dynamic access to Shape.ThreeD
 * and Shape.Line, catches COM errors and reports success as a bool. Three entry points decide what
 * to write: one works from scene settings, one from a material recipe, and one clears both the 3D
 * contour and the visible line. All three share the same private writers. Results are combined
 * with the non-short-circuit | operator, so every step runs even after an earlier one fails, and
 * the overall result is true if any step succeeded. MaterialTagStat is a small immutable pair of a
 * tag and a count.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal sealed class MaterialTagStat
    {
        /// <summary>
        /// A null tag is stored as an empty string, so Tag is never null; count is kept as given,
        /// including zero or negative values.
        /// </summary>
        public MaterialTagStat(string tag, int count)
        {
            Tag = tag ?? string.Empty;
            Count = count;
        }

        public string Tag { get; }
        public int Count { get; }
    }

    internal static class Shape3DSceneMaterialStyleHelper
    {
        /// <summary>
        /// Office tri-state msoFalse, used here to hide Shape.Line.
        /// </summary>
        private const int MsoTriStateFalse = 0;

        /// <summary>
        /// 将场景设置中的描边属性原生写入 PPT 形状。
        /// 语义：
        /// 1. 无轮廓样式 → 清除三维轮廓并隐藏线条；
        /// 2. 有色轮廓（LineOleRgb != 0 且线宽 &gt;0.01）→ 按颜色写入 Shape.Line（Visible = MsoTrue），否则隐藏线条；
        /// 3. 轮廓宽度 → 若 &gt;0.01 则写入 ThreeD.ContourWidth，否则归零。
        /// </summary>
        internal static bool TryApplyOutlineFromSettings(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DSceneSettings settings)
        {
            if (shape == null || settings == null)
            {
                return false;
            }

            if (!settings.HasOutlineStyle())
            {
                return TryClearOutlineStyle(shape);
            }

            // Each write is OR-ed into success with |=, which evaluates every call; if the contour
            // write throws and the line write succeeds, the method still returns true.
            bool success = false;
            // Widths at or below 0.01 pt count as none, so 0.005 goes to TryZeroThreeDContour
            // instead of writing a near-zero width.
            if (settings.ContourWidthPt > 0.01f)
            {
                success |= TrySetContourWidth(shape, settings.ContourWidthPt);
            }
            else
            {
                success |= TryZeroThreeDContour(shape);
            }

            // An OLE colour of 0 hides the line even when LineWeightPt is 3.
            if (settings.LineOleRgb != 0 && settings.LineWeightPt > 0.01f)
            {
                success |= TrySetLineOutline(shape, settings.LineOleRgb, settings.LineWeightPt);
            }
            else
            {
                success |= TryHideShapeLine(shape);
            }

            return success;
        }

        /// <summary>
        /// A recipe with an outline style is written directly; a null recipe, or one without an
        /// outline style, clears any existing contour and line on the shape.
        /// </summary>
        internal static bool TryReconcileOutlineStyle(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DMaterialRecipe recipe)
        {
            if (shape == null)
            {
                return false;
            }

            if (recipe != null && recipe.HasOutlineStyle)
            {
                return TryApplyRecipeOutline(shape, recipe);
            }

            return TryClearOutlineStyle(shape);
        }

        internal static bool TryClearOutlineStyle(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            // The single | runs both clears even when the first succeeds; the result is true if
            // either succeeded.
            return TryZeroThreeDContour(shape) | TryHideShapeLine(shape);
        }

        private static bool TryApplyRecipeOutline(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DMaterialRecipe recipe)
        {
            if (shape == null || recipe == null)
            {
                return false;
            }

            bool success = false;
            // In the recipe path NaN means the property is left untouched, whereas the settings
            // path zeroes the contour or hides the line.
            if (!float.IsNaN(recipe.ContourWidthPt))
            {
                success |= TrySetContourWidth(shape, recipe.ContourWidthPt);
            }

            // A zero colour or a NaN weight leaves the current line as it is, with no hiding step.
            if (recipe.LineOleRgb != 0 && !float.IsNaN(recipe.LineWeightPt))
            {
                success |= TrySetLineOutline(shape, recipe.LineOleRgb, recipe.LineWeightPt);
            }

            return success;
        }

        /// <summary>
        /// ContourWidth and ContourSize are tried in separate try blocks, so if one property
        /// assignment is rejected the other is still attempted; true if at least one went through.
        /// </summary>
        private static bool TryZeroThreeDContour(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            bool success = false;
            try
            {
                dynamic threeD = shape.ThreeD;
                threeD.ContourWidth = 0f;
                success = true;
            }
            catch
            {
            }

            try
            {
                dynamic threeD = shape.ThreeD;
                threeD.ContourSize = 0f;
                success = true;
            }
            catch
            {
            }

            return success;
        }

        private static bool TryHideShapeLine(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                dynamic line = shape.Line;
                line.Visible = MsoTriStateFalse;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes ContourWidth, and only if that throws falls back to ContourSize; negative widths
        /// clamp to 0, so -2 becomes 0.
        /// </summary>
        private static bool TrySetContourWidth(Microsoft.Office.Interop.PowerPoint.Shape shape, float widthPt)
        {
            try
            {
                dynamic threeD = shape.ThreeD;
                threeD.ContourWidth = widthPt >= 0f ? widthPt : 0f;
                return true;
            }
            catch
            {
                try
                {
                    dynamic threeD = shape.ThreeD;
                    threeD.ContourSize = widthPt >= 0f ? widthPt : 0f;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Visible is set to -1 (msoTrue) before colour and weight. Non-positive weights fall back
        /// to 1.5 pt, which only the recipe path can reach, because the settings path passes
        /// weights above 0.01. Any exception returns false, even one raised after Visible was
        /// already set.
        /// </summary>
        private static bool TrySetLineOutline(Microsoft.Office.Interop.PowerPoint.Shape shape, int lineOleRgb, float weightPt)
        {
            try
            {
                dynamic line = shape.Line;
                line.Visible = -1;
                line.ForeColor.RGB = lineOleRgb;
                line.Weight = weightPt > 0f ? weightPt : 1.5f;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
