/*
 * Builds a graphene honeycomb lattice out of PowerPoint shapes on the current slide. RunWithDialog
 * checks that a slide is open, shows the options window with the saved style, saves the user's
 * choice and passes it to GenerateOnSlide. GenerateOnSlide takes atom positions and bond index
 * pairs from GrapheneGeometry, centres them on the slide, and inserts a rotated rectangle for each
 * bond and an oval for each atom. It then either hands the shapes to the ball-and-stick 3D
 * converter or groups them itself, trying names first and then z-order positions. Finally it
 * applies the optional 3D tilt and tags the group and its children.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI.Wpf;
using PPShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Graphene
{
    /// <summary>
    /// 石墨烯蜂窝晶格生成：2D 球棍为纯矩形对角线；3D 整体倾角一次定义。
    /// </summary>
    internal static class GrapheneBuilderService
    {
        /// <summary>
        /// These are Office enum values: 9 and 1 are the oval and rectangle autoshape types given
        /// to the late-bound AddShape calls, and 6 is the group type compared with Shape.Type.
        /// </summary>
        private const int MsoShapeOval = 9;
        private const int MsoShapeRectangle = 1;
        private const int MsoShapeGroup = 6;

        public static void RunWithDialog(Application app)
        {
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            var docWindow = ShapePictureHelper.TryGetUiDocumentWindow(app);
            // A document window must be showing a slide, because that slide is where the lattice
            // is drawn.
            if (docWindow == null || docWindow.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            var opt = GrapheneStyleStore.LoadOrDefault();
            EVNERIA.Services.WpfApplicationHost.Ensure();
            var win = new EVNERIA.UI.Wpf.GrapheneOptionsWindow(opt, app);
            // A cancelled dialog, or a null result read as false, returns without saving or
            // generating anything.
            if (!EVNERIA.UI.Wpf.WpfWindowHelper.ShowDialog(win, app).GetValueOrDefault())
            {
                return;
            }

            var chosen = win.UserOptions;
            // The choice is saved before generation, so it is kept even if GenerateOnSlide later
            // throws.
            GrapheneStyleStore.Save(chosen);

            // This is called before any shape is inserted, so the whole generation comes after the
            // undo call.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var group = GenerateOnSlide((Slide)docWindow.View.Slide, chosen);
            if (group != null)
            {
                ShapeThreeDFormatHelper.TrySelectShape(group);
            }
        }

        internal static PPShape GenerateOnSlide(Slide slide, GrapheneOptions opt)
        {
            if (slide == null)
            {
                return null;
            }

            // The options are cloned so that Normalize never changes the caller's object, and null
            // options fall back to the stored style.
            opt = opt?.Clone() ?? GrapheneStyleStore.LoadOrDefault();
            opt.Normalize();
            var lattice = GrapheneGeometry.Build(opt.HexColumns, opt.HexRows, opt.HexEdgeLengthPt);
            // An empty lattice returns null before any shape is inserted.
            if (lattice.Atoms.Count == 0)
            {
                return null;
            }

            float centerX;
            float centerY;
            try
            {
                centerX = slide.Master.Width / 2f;
                centerY = slide.Master.Height / 2f;
            }
            catch
            {
                // The fallback centre (360, 270) is the middle of a 720 by 540 point slide.
                centerX = 360f;
                centerY = 270f;
            }

            // The offset moves the lattice centre onto the slide centre. For example, a lattice
            // centre of (100, 80) and a slide centre of (480, 270) give an offset of (380, 190).
            var offsetX = centerX - lattice.CenterX;
            var offsetY = centerY - lattice.CenterY;
            var isThreeD = opt.Mode == GrapheneDisplayMode.ThreeD;

            // The sphere diameter is at least 4 pt, so a radius of 1.5 gives 4 rather than 3, and
            // a radius of 5 gives 10. Bond width is at least 1 pt.
            var atomDiameter = Math.Max(4f, opt.AtomRadiusPt * 2f);
            var bondWidth = Math.Max(1f, opt.BondWidthPt);
            var sphereRgb = opt.SphereOleRgb;
            var rodRgb = opt.RodOleRgb;

            var parts = new List<PPShape>();

            // Bonds are inserted before atoms, so each sphere added afterwards sits above the rods
            // in z-order and covers their ends.
            foreach (var bond in lattice.Bonds)
            {
                var a = lattice.Atoms[bond.Item1];
                var b = lattice.Atoms[bond.Item2];
                var rod = InsertPlanarRod(
                    slide,
                    offsetX + a.Item1,
                    offsetY + a.Item2,
                    offsetX + b.Item1,
                    offsetY + b.Item2,
                    bondWidth,
                    rodRgb);
                // Rods that are too short, or whose insertion failed, are left out of the group.
                if (rod != null)
                {
                    parts.Add(rod);
                }
            }

            foreach (var atom in lattice.Atoms)
            {
                var cx = offsetX + atom.Item1;
                var cy = offsetY + atom.Item2;
                var left = cx - atomDiameter * 0.5f;
                var top = cy - atomDiameter * 0.5f;
                dynamic ppSlide = slide;
                // AddShape is outside the try block, so a failed insertion ends generation. Only
                // failures while formatting are swallowed, and the sphere then keeps its default
                // look.
                PPShape sphere = ppSlide.Shapes.AddShape(MsoShapeOval, left, top, atomDiameter, atomDiameter);
                try
                {
                    dynamic sphereFormat = sphere;
                    sphereFormat.Fill.Visible = -1;
                    sphereFormat.Fill.ForeColor.RGB = sphereRgb;
                    sphereFormat.Line.Visible = 0;
                }
                catch
                {
                }

                parts.Add(sphere);
            }

            PPShape group;
            if (isThreeD)
            {
                // In 3D mode the converter receives every rod and sphere and returns the sphere
                // and rod counts it converted, along with its group.
                var oneClick = ShapeOneClick3DService.ApplyBallStickThreeD(slide, parts);
                if (oneClick.SphereCount == 0 && oneClick.RodCount == 0)
                {
                    throw new InvalidOperationException("石墨烯未能转换为三维球棍结构。");
                }

                group = oneClick.GroupShape;
                // A missing group is accepted only when there was a single part to convert.
                if (group == null && parts.Count >= 2)
                {
                    throw new InvalidOperationException("石墨烯三维形状未能组合为一个整体，请重试。");
                }
            }
            else
            {
                // GroupShapes returns a lone part as it is, without grouping it.
                group = GroupShapes(slide, parts);
                if (group == null)
                {
                    if (parts.Count >= 2)
                    {
                        throw new InvalidOperationException("石墨烯形状未能组合为一个整体，请重试。");
                    }

                    return null;
                }

                // The 2D group is also prepared for 3D, so that a 3D rotation can be applied to it
                // later.
                Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(group);
            }

            // The tilt applies only in 3D mode and only for angles above 0.01 degrees.
            if (isThreeD && group != null && opt.TiltAngleDeg > 0.01f)
            {
                ApplyUnifiedGroupTilt(group, opt.TiltAngleDeg);
            }

            if (group != null)
            {
                TagBallStickAssembly(group);
            }

            return group;
        }

        /// <summary>
        /// Marks the assembly as ball-and-stick and tags each child as atom or bond. If the shape
        /// is not a group, reading GroupItems fails, that failure is swallowed, and the top-level
        /// tag is still set.
        /// </summary>
        private static void TagBallStickAssembly(PPShape group)
        {
            EVNERIA.Services.Cif.BallStickPptTags.SetTag(group, "EVNERIA_BALLSTICK", "1");
            try
            {
                foreach (PPShape child in group.GroupItems)
                {
                    if (ShapeThreeDFormatHelper.TryIsBallStickSphereLeaf(child))
                    {
                        EVNERIA.Services.Cif.BallStickPptTags.SetTag(child, "EVNERIA_BS_ROLE", "atom");
                    }
                    else if (Shape3DRodRotationHelper.IsRodLike(child))
                    {
                        EVNERIA.Services.Cif.BallStickPptTags.SetTag(child, "EVNERIA_BS_ROLE", "bond");
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Rotates the group as one assembly by the tilt in the first angle argument, with the
        /// other two angles set to zero.
        /// </summary>
        private static void ApplyUnifiedGroupTilt(PPShape group, float tiltDeg)
        {
            Shape3DAssemblyRotationHelper.RotateAssembly(
                new List<PPShape> { group },
                tiltDeg,
                0f,
                0f,
                true,
                group);
        }

        /// <summary>在幻灯片平面插入键棒（矩形，长边沿键方向）。</summary>
        private static PPShape InsertPlanarRod(
            Slide slide,
            float x1,
            float y1,
            float x2,
            float y2,
            float thickness,
            int rgb)
        {
            var dx = x2 - x1;
            var dy = y2 - y1;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Bonds shorter than half a point produce no rod.
            if (length < 0.5)
            {
                return null;
            }

            // The rectangle is laid out horizontally around the bond midpoint and then rotated
            // about its centre to the bond angle. For example, a bond from (0, 0) to (10, 10) has
            // length 14.14 and angle 45, so the rectangle's left edge is 5 − 7.07 = −2.07.
            var midX = (x1 + x2) * 0.5f;
            var midY = (y1 + y2) * 0.5f;
            var angleDeg = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
            var w = Math.Max(1f, thickness);

            try
            {
                dynamic ppSlide = slide;
                PPShape rod = ppSlide.Shapes.AddShape(
                    MsoShapeRectangle,
                    midX - length * 0.5,
                    midY - w * 0.5f,
                    (float)length,
                    w);

                rod.Rotation = angleDeg;
                dynamic rodFormat = rod;
                // -1 and 0 are the Office true and false values for the fill and line Visible
                // flags.
                rodFormat.Fill.Visible = -1;
                rodFormat.Fill.ForeColor.RGB = rgb;
                rodFormat.Line.Visible = 0;
                return rod;
            }
            catch
            {
                // Any failure in insertion or formatting yields null, and the caller then skips
                // this bond.
                return null;
            }
        }

        /// <summary>组合一组已就绪的形状（例如石墨烯平面球/键），统一处理组合并返回组合体。</summary>
        private static PPShape GroupShapes(Slide slide, List<PPShape> shapes)
        {
            if (shapes == null || shapes.Count == 0)
            {
                return null;
            }

            if (shapes.Count == 1)
            {
                // 只有一个形状时无需组合，直接返回
                return shapes[0];
            }

            // Grouping is tried by name first and then by collection position. Duplicate names on the slide can
            // make the name range fail or pick other shapes.
            var grouped = TryGroupByNames(slide, shapes);
            if (grouped != null)
            {
                return grouped;
            }

            grouped = TryGroupByPositions(slide, shapes);
            if (grouped != null)
            {
                return grouped;
            }

            return null;
        }

        /// <summary>按形状名称组合，失败时返回 null。</summary>
        private static PPShape TryGroupByNames(Slide slide, IList<PPShape> shapes)
        {
            try
            {
                // The names go into an object array so that the late-bound Range call accepts them
                // as a set of shape names.
                var names = new object[shapes.Count];
                for (var i = 0; i < shapes.Count; i++)
                {
                    names[i] = shapes[i].Name;
                }

                dynamic ppSlide = slide;
                PPShape group = ppSlide.Shapes.Range(names).Group();
                // The result is returned only if it really is a group shape, and null sends the
                // caller on to the position attempt.
                return IsGroupShape(group) ? group : null;
            }
            catch
            {
                return null;
            }
        }

        private static PPShape TryGroupByPositions(Slide slide, IList<PPShape> shapes)
        {
            try
            {
                // The collection positions (z-order positions of top-level shapes) are passed as a
                // float array so the late-bound Range call takes them as a numeric index array
                // rather than as names.
                var positions = new float[shapes.Count];
                for (var i = 0; i < shapes.Count; i++)
                {
                    // Each shape's z-order position is read from the shape itself at the moment of
                    // grouping.
                    positions[i] = shapes[i].ZOrderPosition;
                }

                dynamic ppSlide = slide;
                PPShape group = ppSlide.Shapes.Range(positions).Group();
                return IsGroupShape(group) ? group : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsGroupShape(PPShape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                dynamic dynShape = shape;
                int type = (int)dynShape.Type;
                // Type is read late-bound, and any failure to read it counts as not a group.
                return type == MsoShapeGroup;
            }
            catch
            {
                return false;
            }
        }
    }
}
