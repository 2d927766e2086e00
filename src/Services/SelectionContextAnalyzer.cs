/*
 * Builds a snapshot of the current PowerPoint selection for the floating command panel. Analyze
 * reads the active window's selection and turns it into an array of shapes: a text selection
 * becomes its single host shape, and a shape selection is copied out of its ShapeRange.
 * AnalyzeShapes then counts pictures, 3D shapes, text-editable shapes and AutoShape-like shapes,
 * adds a spacing description when exactly two shapes are selected, and derives a category and a
 * presentation mode from those counts. Each failure path returns FloatingSelectionSnapshot.Empty
 * instead of throwing. All members are static and keep no state between calls.
 */
using System;
using EVNERIA.Services.Shape3D;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    /// <summary>浮动命令面板用：当前选区快照（与当前页主选择一致）。</summary>
    internal static class SelectionContextAnalyzer
    {
        /// <summary>
        /// Raw integer values, because the code casts Shape.Type and HasTextFrame to int and
        /// compares numbers rather than typed enums.
        /// </summary>
        private const int MsoShapeGroup = 6;
        private const int MsoTextBox = 17;
        private const int MsoPlaceholder = 14;
        private const int MsoTriStateTrue = -1;

        /// <summary>
        /// Each COM read (ActiveWindow, Selection) has its own catch, so a window without an
        /// accessible selection falls back to Empty; the outer catch also covers later reads such
        /// as ShapeRange.
        /// </summary>
        public static FloatingSelectionSnapshot Analyze(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            try
            {
                if (app == null)
                {
                    return FloatingSelectionSnapshot.Empty;
                }

                DocumentWindow window;
                try
                {
                    window = app.ActiveWindow;
                }
                catch
                {
                    return FloatingSelectionSnapshot.Empty;
                }

                if (window == null)
                {
                    return FloatingSelectionSnapshot.Empty;
                }

                Selection sel;
                try
                {
                    sel = window.Selection;
                }
                catch
                {
                    return FloatingSelectionSnapshot.Empty;
                }

                if (sel == null)
                {
                    return FloatingSelectionSnapshot.Empty;
                }

                // When the caret or highlighted text is inside a shape, the selection is treated
                // as that one shape, so the panel still offers shape commands while text is being
                // edited.
                if (sel.Type == PpSelectionType.ppSelectionText)
                {
                    Shape hostFromText = TryGetEditingHostShapeFromTextSelection(sel);
                    if (hostFromText == null)
                    {
                        return FloatingSelectionSnapshot.Empty;
                    }

                    return AnalyzeShapes(new[] { hostFromText });
                }

                // Any other selection type, such as slides or nothing selected, gives Empty.
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    return FloatingSelectionSnapshot.Empty;
                }

                int n = sel.ShapeRange.Count;
                if (n <= 0)
                {
                    return FloatingSelectionSnapshot.Empty;
                }

                var shapes = new Shape[n];
                // ShapeRange indexing is 1-based, so item i goes into array slot i - 1.
                for (int i = 1; i <= n; i++)
                {
                    shapes[i - 1] = sel.ShapeRange[i];
                }

                return AnalyzeShapes(shapes);
            }
            catch
            {
                return FloatingSelectionSnapshot.Empty;
            }
        }

        private static FloatingSelectionSnapshot AnalyzeShapes(Shape[] shapes)
        {
            int n = shapes != null ? shapes.Length : 0;
            if (n <= 0)
            {
                return FloatingSelectionSnapshot.Empty;
            }

            // ShapeCount is the full array length, including any null entries that the loop skips,
            // so the per-kind counts can add up to less than ShapeCount.
            var s = new FloatingSelectionSnapshot { ShapeCount = n };

            for (int i = 0; i < n; i++)
            {
                Shape sh = shapes[i];
                if (sh == null)
                {
                    continue;
                }

                // The counters are independent and not exclusive: one shape can raise
                // ArrangePictureCount, LoosePictureCount and ThreeDCount together.
                if (ShapePictureHelper.IsArrangeTargetPicture(sh))
                {
                    s.ArrangePictureCount++;
                }

                if (ShapePictureHelper.IsPictureShape(sh))
                {
                    s.LoosePictureCount++;
                }

                if (ShapeLooksThreeD(sh))
                {
                    s.ThreeDCount++;
                }

                try
                {
                    int t = (int)sh.Type;
                    // The text test runs first, so an AutoShape whose HasTextFrame reports true
                    // counts as a text box and not as AutoShape-like.
                    if (IsTextEditableShape(sh, t))
                    {
                        s.TextBoxCount++;
                    }
                    else if (t == 1 /* AutoShape */ || t == 9 /* Line */ || t == 24 /* Freeform */ || t == 5 /* Connector */)
                    {
                        s.AutoShapeLikeCount++;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Spacing is described only for exactly two shapes; if the helper fails or throws,
            // both spacing fields keep their default values.
            if (n == 2)
            {
                try
                {
                    Shape a = shapes[0];
                    Shape b = shapes[1];
                    string line;
                    string key;
                    if (ShapeSpacingHelper.TryDescribeTwoShapeSpacing(a, b, out line, out key))
                    {
                        // Null outputs from the helper are stored as empty strings.
                        s.TwoShapeSpacingLine = line ?? string.Empty;
                        s.TwoShapeGeometryKey = key ?? string.Empty;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Classification uses n, which counts null entries, so a skipped entry can stop an
            // all-n test such as MultiPicturesOnly from matching.
            s.Category = Classify(s, n);
            s.Presentation = DecidePresentation(n);
            return s;
        }

        /// <summary>带文本框、或可编辑文字的占位符等（与静态面板「我的文本框」一致的分类）。</summary>
        private static bool IsTextEditableShape(Shape shape, int type)
        {
            // Text box and placeholder types count as text-editable without reading their text
            // frame.
            if (type == MsoTextBox || type == MsoPlaceholder)
            {
                return true;
            }

            // 图片可能误报 HasTextFrame = -1：必须优先于 HasTextFrame 判断
            if (ShapePictureHelper.IsPictureShape(shape) || ShapePictureHelper.IsArrangeTargetPicture(shape))
            {
                return false;
            }

            try
            {
                // HasTextFrame is a tri-state value; only the true value (-1) counts, and false,
                // mixed or a throwing read all give false.
                return (int)shape.HasTextFrame == MsoTriStateTrue;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>选中框文字时 Shape.Type 为 TextFrame；用正文 TextRange.Parent 取回所属 Shape，供浮窗与「同填」仍按图形/SmartArt/表格分支。</summary>
        private static Shape TryGetEditingHostShapeFromTextSelection(Selection sel)
        {
            if (sel == null || sel.Type != PpSelectionType.ppSelectionText)
            {
                return null;
            }

            try
            {
                TextRange tr = sel.TextRange;
                if (tr == null)
                {
                    return null;
                }

                // Walks up two levels, from the TextRange to its parent and then to that object's
                // Parent; if the result is not a Shape, the as-cast yields null and Analyze
                // returns Empty.
                dynamic parent = tr.Parent;
                if (parent == null)
                {
                    return null;
                }

                return parent.Parent as Shape;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True if the shape itself shows 3D, or if it is a group and one of its first 48 children
        /// does; nested groups inside it are checked only through TryIsThreeDVisible and are not
        /// walked further.
        /// </summary>
        private static bool ShapeLooksThreeD(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            // 须与 Reset3DAllShapesHandler：立体效果预设。勿用 SoftEdge.Radius>0 当「整框可见」—
            // 新形状常带默认 softEdge 半径，易误判纯平而跳过重置。
            if (Shape3DSelectionHelper.TryIsThreeDVisible(shape))
            {
                return true;
            }

            try
            {
                int type = (int)shape.Type;
                if (type != MsoShapeGroup)
                {
                    return false;
                }

                GroupShapes gs = shape.GroupItems;
                int count = gs.Count;
                // Caps the number of COM reads on large groups: in a 60-child group whose only 3D
                // child is the 50th, the group counts as flat.
                if (count > 48)
                {
                    count = 48;
                }

                for (int i = 1; i <= count; i++)
                {
                    Shape child = gs[i];
                    if (Shape3DSelectionHelper.TryIsThreeDVisible(child))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        private static FloatingSelectionCategory Classify(FloatingSelectionSnapshot s, int n)
        {
            // For one shape, picture wins over 3D and 3D wins over text, so a single picture with
            // a 3D effect becomes SinglePicture.
            if (n == 1)
            {
                if (s.ArrangePictureCount == 1 || s.LoosePictureCount == 1)
                {
                    return FloatingSelectionCategory.SinglePicture;
                }

                if (s.ThreeDCount == 1)
                {
                    return FloatingSelectionCategory.SingleThreeD;
                }

                if (s.TextBoxCount == 1)
                {
                    return FloatingSelectionCategory.SingleTextOrMixed;
                }

                return FloatingSelectionCategory.SingleShapeNonPicture;
            }

            // Every shape must be both kinds of picture: with 3 shapes, LoosePictureCount 3 and
            // ArrangePictureCount 2, no later test matches either, so the result is MixedElements.
            if (s.LoosePictureCount == n && s.ArrangePictureCount == n)
            {
                return FloatingSelectionCategory.MultiPicturesOnly;
            }

            // All shapes look 3D and none is a loose picture.
            if (s.ThreeDCount == n && s.LoosePictureCount == 0)
            {
                return FloatingSelectionCategory.MultiThreeD;
            }

            // Arrange-picture counts are not checked here, so only loose pictures push a selection
            // into MixedElements.
            if (s.LoosePictureCount == 0)
            {
                return FloatingSelectionCategory.MultiShapesNoPicture;
            }

            return FloatingSelectionCategory.MixedElements;
        }

        private static FloatingPanelPresentationMode DecidePresentation(int n)
        {
            // AnalyzeShapes calls this only after checking that n is above zero, so the None
            // branch is not reached from that call.
            if (n == 0)
            {
                return FloatingPanelPresentationMode.None;
            }

            if (n == 1)
            {
                return FloatingPanelPresentationMode.SingleFine;
            }

            return FloatingPanelPresentationMode.MultiBatch;
        }
    }
}
