/*
 * Makes the size, width, height, fill, border, line weight or font of selected PowerPoint shapes
 * match the first selected shape. ApplyUnify collects the selection and validates the template. It
 * then hands each remaining shape to ApplyToShape, which dispatches to a per-kind Try method, and
 * counts the shapes that return true. The size methods shown here turn any failure into false, so
 * one stubborn shape does not stop the rest.
 */
using System;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>统一控件样式（以选中集合中的第一个为模板）。</summary>
    internal static partial class ShapeUniformSizeService
    {
        private const int MsoTriStateTrue = -1;
        private const int MsoFillSolid = 1;

        /// <summary>
        /// Returns how many targets changed, never counting the template: three selected shapes
        /// that all succeed give 2. Font mode gathers shapes through a different selection helper
        /// than the other kinds.
        /// </summary>
        internal static int ApplyUnify(Application app, ShapeUniformSizeService.ShapeUnifyKind kind)
        {
            var shapes = kind == ShapeUniformSizeService.ShapeUnifyKind.Font
                ? ShapePictureHelper.CollectPrimarySelectedShapes(app)
                : ShapePictureHelper.CollectSelectedShapes(app);

            // With fewer than two shapes there is no target, so the call throws a message asking
            // for a multi-selection instead of returning 0.
            if (shapes.Count < 2)
            {
                throw new System.InvalidOperationException("请多选至少两个对象，以第一个为模板。");
            }

            Shape template = shapes[0];
            // The template is checked once, before any target is modified.
            ShapeUniformSizeService.ValidateTemplate(template, kind);

            int n = 0;
            // The loop starts at 1 to skip the template; a false result is simply left out of the
            // count.
            for (int i = 1; i < shapes.Count; i++)
            {
                if (ShapeUniformSizeService.ApplyToShape(template, shapes[i], kind))
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// Discards the count, so callers of this shortcut only learn of a too-small selection
        /// through the exception.
        /// </summary>
        internal static void UniformWidthPreserveAspect(Application app)
            => ShapeUniformSizeService.ApplyUnify(app, ShapeUniformSizeService.ShapeUnifyKind.Width);

        internal static void UniformHeightPreserveAspect(Application app)
            => ShapeUniformSizeService.ApplyUnify(app, ShapeUniformSizeService.ShapeUnifyKind.Height);

        internal static string DescribeKind(ShapeUniformSizeService.ShapeUnifyKind kind)
        {
            // Kinds not listed fall back to the generic label 样式.
            switch (kind)
            {
                case ShapeUniformSizeService.ShapeUnifyKind.Size:
                    return "尺寸";
                case ShapeUniformSizeService.ShapeUnifyKind.Width:
                    return "宽度";
                case ShapeUniformSizeService.ShapeUnifyKind.Height:
                    return "高度";
                case ShapeUniformSizeService.ShapeUnifyKind.Fill:
                    return "填充";
                case ShapeUniformSizeService.ShapeUnifyKind.Border:
                    return "边框";
                case ShapeUniformSizeService.ShapeUnifyKind.LineWeight:
                    return "线宽";
                case ShapeUniformSizeService.ShapeUnifyKind.Font:
                    return "字体";
                default:
                    return "样式";
            }
        }

        private static bool ApplyToShape(Shape template, Shape target, ShapeUniformSizeService.ShapeUnifyKind kind)
        {
            // Unlisted kinds return false and so add nothing to ApplyUnify's count.
            switch (kind)
            {
                case ShapeUniformSizeService.ShapeUnifyKind.Size:
                    return ShapeUniformSizeService.TryUniformSize(template, target);
                case ShapeUniformSizeService.ShapeUnifyKind.Width:
                    return ShapeUniformSizeService.TryUniformWidthPreserveAspect(template, target);
                case ShapeUniformSizeService.ShapeUnifyKind.Height:
                    return ShapeUniformSizeService.TryUniformHeightPreserveAspect(template, target);
                case ShapeUniformSizeService.ShapeUnifyKind.Fill:
                    return ShapeUniformSizeService.TryCopyFill(template, target);
                case ShapeUniformSizeService.ShapeUnifyKind.Border:
                    return ShapeUniformSizeService.TryCopyBorder(template, target);
                case ShapeUniformSizeService.ShapeUnifyKind.LineWeight:
                    return ShapeUniformSizeService.TryCopyLineWeight(template, target);
                case ShapeUniformSizeService.ShapeUnifyKind.Font:
                    return ShapeUniformSizeService.TryCopyFont(template, target);
                default:
                    return false;
            }
        }

        private static bool TryUniformSize(Shape template, Shape target)
        {
            try
            {
                // Properties are set through dynamic dispatch on the COM shape, and any exception
                // becomes false.
                dynamic t = target;
                t.Width = (float)template.Width;
                t.Height = (float)template.Height;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>宽度：与模板一致并按模板比例缩放高度。</summary>
        private static bool TryUniformWidthPreserveAspect(Shape template, Shape target)
        {
            float templateWidth = (float)template.Width;
            // A near-zero template width would shrink every target to nothing, so the method gives
            // up before touching the target.
            if (templateWidth < 0.01f)
            {
                return false;
            }

            try
            {
                dynamic t = target;
                // Both dimensions are read before either is written, so the height is scaled from
                // its original value even if setting Width changes Height.
                float curW = (float)t.Width;
                float curH = (float)t.Height;
                if (curW < 0.01f)
                {
                    return false;
                }

                // Example: template width 200 and a target of 100 by 50 give scale 2, so the
                // target becomes 200 by 100. The 0.01 check above keeps this divisor away from
                // zero.
                float scale = templateWidth / curW;
                t.Width = templateWidth;
                t.Height = curH * scale;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>高度：与模板一致并按模板比例缩放宽度。</summary>
        private static bool TryUniformHeightPreserveAspect(Shape template, Shape target)
        {
            float templateHeight = (float)template.Height;
            if (templateHeight < 0.01f)
            {
                return false;
            }

            try
            {
                dynamic t = target;
                float curH = (float)t.Height;
                float curW = (float)t.Width;
                if (curH < 0.01f)
                {
                    return false;
                }

                // This mirrors the width case: a template height of 60 on a target of 120 by 30
                // gives scale 2, so the target becomes 240 by 60.
                float scale = templateHeight / curH;
                t.Height = templateHeight;
                t.Width = curW * scale;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
