/*
 * Filters shapes in a PowerPoint scope. The two Select methods take the first shape, in scope
 * order, that yields a color and return every shape whose color equals it. The remaining
 * predicates classify a single shape by its text or its type. Each COM property read sits in
 * try/catch, so a shape whose property throws counts as not matching instead of stopping the
 * filter.
 */
using PPT = Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace EVNERIA.Services
{
    internal static partial class OriginVectorToolsService
    {
        /// <summary>
        /// The reference is the first shape with a visible solid fill, so reordering scope can
        /// change the result. The reference itself is included in the output, and a scope with no
        /// such shape throws InvalidOperationException.
        /// </summary>
        private static List<PPT.Shape> SelectBySameFillColor(IReadOnlyList<PPT.Shape> scope)
        {
            var reference = scope.FirstOrDefault(s => TryGetSolidFillRgb(s, out _));
            if (reference == null || !TryGetSolidFillRgb(reference, out var rgb))
                throw new InvalidOperationException("请先在范围内选中带纯色填充的参考形状。");

            return scope.Where(s => TryGetSolidFillRgb(s, out var c) && c == rgb).ToList();
        }

        /// <summary>
        /// Same scheme as the fill filter, but it compares the values that TryGetLineRgb reads.
        /// </summary>
        private static List<PPT.Shape> SelectBySameLineColor(IReadOnlyList<PPT.Shape> scope)
        {
            var reference = scope.FirstOrDefault(s => TryGetLineRgb(s, out _));
            if (reference == null || !TryGetLineRgb(reference, out var rgb))
                throw new InvalidOperationException("请先在范围内选中带线条的参考形状。");

            return scope.Where(s => TryGetLineRgb(s, out var c) && c == rgb).ToList();
        }

        private static bool HasEditableText(PPT.Shape shape)
        {
            try
            {
                // The shape is read through dynamic so HasTextFrame and TextFrame resolve late;
                // any exception from those reads yields false.
                dynamic s = shape;
                if ((int)s.HasTextFrame != MsoTrue) return false;
                return (int)s.TextFrame.HasText == MsoTrue;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsLineLikeShape(PPT.Shape shape)
        {
            try
            {
                // msoLine = 9
                return (int)shape.Type == MsoLineType;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPathLikeWithoutText(PPT.Shape shape)
        {
            // Shapes carrying text are rejected first, so an autoshape with text never counts as
            // path-like.
            if (HasEditableText(shape)) return false;
            try
            {
                int t = (int)shape.Type;
                if (t == MsoFreeformType || t == MsoLineType) return true;
                if (t == MsoAutoShapeType)
                {
                    return !HasEditableText(shape);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsMetafilePicture(PPT.Shape shape)
        {
            try
            {
                int t = (int)shape.Type;            // 13=msoPicture, 18=msoScriptAnchor
                if (t != 13 && t != 18) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryGetSolidFillRgb(PPT.Shape shape, out int rgb)
        {
            // rgb is reset to 0 so it is defined on every false return. Fills that are hidden or
            // not solid fall through to false.
            rgb = 0;
            try
            {
                dynamic s = shape;
                if ((int)s.Fill.Visible == MsoTrue && (int)s.Fill.Type == MsoFillSolid)
                {
                    rgb = (int)s.Fill.ForeColor.RGB;
                    return true;
                }
            }
            catch
            {
                // 非纯色/读取失败
            }
            return false;
        }
    }
}
