/*
 * Reads the line weight or font from a template shape and applies it to target shapes.
 * ValidateTemplate throws when the template has nothing readable for the chosen kind, while the
 * copy methods return false on any read or write failure so the caller can carry on. Line
 * properties are reached late-bound through dynamic, and every COM exception is turned into false.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    #region 图形统一大小

    internal static partial class ShapeUniformSizeService
    {
        private static void ValidateTemplate(Shape template, ShapeUnifyKind kind)
        {
            // Kinds other than these two pass without any check.
            switch (kind)
            {
                case ShapeUnifyKind.LineWeight:
                    if (!TryGetLineWeight(template, out float lineWeight))
                        throw new InvalidOperationException("第一个对象没有可见线条或边框，无法读取线宽。");
                    break;
                case ShapeUnifyKind.Font:
                    if (!TryGetFontName(template, out string fontName))
                        throw new InvalidOperationException("第一个对象没有可编辑文本，无法读取字体。");
                    break;
            }
        }

        private static bool TryCopyLineWeight(Shape template, Shape target)
        {
            if (!TryGetLineWeight(template, out float weightPt)) return false;
            return TrySetLineWeight(target, weightPt);
        }

        private static bool TryCopyFont(Shape template, Shape target)
        {
            if (!TryGetFontName(template, out string fontName)) return false;
            return TrySetFontName(target, fontName);
        }

        private static bool TryGetLineWeight(Shape shape, out float weightPt)
        {
            weightPt = 0;
            try
            {
                dynamic line = shape;
                // A hidden outline counts as having no weight, even though Weight may still hold a
                // value.
                if ((int)line.Line.Visible != MsoTriStateTrue)
                    return false;
                weightPt = (float)line.Line.Weight;
                // The small threshold treats effectively zero weights, such as 0.00005 pt, as
                // absent.
                return weightPt > 0.0001f;
            }
            catch
            {
                // Shapes that expose no Line, or that throw on access, end up here.
                return false;
            }
        }

        private static bool TrySetLineWeight(Shape shape, float weightPt)
        {
            try
            {
                dynamic line = shape;
                // Visible is set before Weight so that a target with a hidden outline actually
                // shows the copied weight.
                line.Line.Visible = MsoTriStateTrue;
                line.Line.Weight = weightPt;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    #endregion
}
