/*
 * Implements two editing commands on shapes inside PowerPoint groups. One selects every
 * bottom-level shape in the selection's shared top-level group that matches the selected reference
 * shapes on one property. The other offsets the selected shapes, or the leaves of selected groups,
 * along X, Y and the 3D Z axis. Both read the current selection through ShapePictureHelper and
 * find the shared outermost group by walking ParentGroup links. They flatten nested groups into
 * leaf shapes before comparing or moving them. Most COM property reads are wrapped in try/catch,
 * so a shape that throws is skipped or treated as not matching.
 */
using System;
using System.Collections.Generic;
using EVNERIA.Services.Shape3D;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>组合内联选 / 组合内移动 的核心服务。</summary>
    internal static class GroupInnerEditService
    {
        /// <summary>
        /// The first three constants are compared with integer casts of the Shape.Type,
        /// Fill/Line/ThreeD Visible and Fill.Type values read through COM. SizeTolerancePt is the
        /// inclusive tolerance for NearlyEqual: widths 100 and 100.5 match (difference 0.5), but
        /// 100 and 100.6 do not.
        /// </summary>
        private const int MsoShapeGroup = 6;
        private const int MsoTriStateTrue = -1;
        private const int MsoFillSolid = 1;
        private const double SizeTolerancePt = 0.51;

        /// <summary>
        /// Returns the number of leaves selected, or 0 when nothing matches; in that case the
        /// current selection is left untouched. The candidates are every leaf of the common root,
        /// so the reference shapes are compared along with the rest.
        /// </summary>
        internal static int SelectMatching(global::Microsoft.Office.Interop.PowerPoint.Application app, GroupInnerSelectMode mode)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");
            var primary = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (primary.Count == 0)
                throw new InvalidOperationException("请先选中组合内的参考对象。");
            // A lone selected group cannot act as the reference, because reference snapshots skip
            // groups and the list would come out empty.
            if (primary.Count == 1 && TryIsGroup(primary[0]))
                throw new InvalidOperationException("请点选组内对象作为参考，或双击进入组合后再选择。");

            Shape commonRoot = ResolveCommonRootGroup(primary);
            if (commonRoot == null)
                throw new InvalidOperationException("所选对象不在同一组合内。请选中同一组合中的参考对象。");

            // Each candidate is read with the same mode as the references, so the snapshots hold
            // the same fields.
            List<GroupInnerSnapshot> refs = BuildReferenceSnapshots(primary, mode);
            if (refs.Count == 0)
                throw new InvalidOperationException("无法读取参考对象的属性。");

            var leaves = CollectLeafShapes(commonRoot);
            List<Shape> matched = new List<Shape>();
            foreach (Shape leaf in leaves)
            {
                if (MatchesMode(mode, refs, ReadSnapshot(leaf, mode)))
                    matched.Add(leaf);
            }
            if (matched.Count == 0)
                return 0;

            SmartSelectionService.ApplySelectionToShapes(app, matched);
            return matched.Count;
        }

        internal static int MoveSelection(global::Microsoft.Office.Interop.PowerPoint.Application app, float deltaX, float deltaY)
            => MoveSelection(app, deltaX, deltaY, 0f);

        /// <summary>
        /// The three-argument overload does the work; the two-argument form passes a Z offset of 0.
        /// It returns how many shapes had at least one axis applied, counting each leaf of a
        /// selected group separately.
        /// </summary>
        internal static int MoveSelection(global::Microsoft.Office.Interop.PowerPoint.Application app, float deltaX, float deltaY, float deltaZ)
        {
            // Offsets below 0.001 pt on every axis are a no-op and return 0, before the selection
            // is read or an undo entry is started.
            if (Math.Abs(deltaX) < 0.001f && Math.Abs(deltaY) < 0.001f && Math.Abs(deltaZ) < 0.001f)
                return 0;

            var primary = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (primary.Count == 0)
                throw new InvalidOperationException("请先选中要移动的组内对象。");
            if (primary.Count == 1 && TryIsGroup(primary[0]))
                throw new InvalidOperationException("请双击进入组合后选中要移动的子对象。");

            Shape commonRoot = ResolveCommonRootGroup(primary);
            // A selection whose shapes share no root group is still accepted when the helper
            // reports a child shape-range selection.
            if (commonRoot == null && !ShapePictureHelper.HasChildShapeRangeSelection(app))
                throw new InvalidOperationException("请选中同一组合内的子对象后再移动。");

            // This runs after the checks above, so invalid selections throw before it is called.
            // It also runs before any shape is offset.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            int moved = 0;
            foreach (Shape shape in primary)
            {
                // A selected group is moved by offsetting each of its leaves, not the group shape
                // itself.
                if (TryIsGroup(shape))
                {
                    foreach (Shape leaf in CollectLeafShapes(shape))
                    {
                        if (TryOffsetShapeAxes(leaf, deltaX, deltaY, deltaZ))
                            moved++;
                    }
                }
                else if (TryOffsetShapeAxes(shape, deltaX, deltaY, deltaZ))
                    moved++;
            }
            return moved;
        }

        /// <summary>选区所属范围：公共根组合的底层子对象；单个组合则为其底层子对象；否则为所选对象本身。</summary>
        internal static List<Shape> CollectDomainBoundShapes(global::Microsoft.Office.Interop.PowerPoint.Application app)
        {
            var primary = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (primary == null || primary.Count == 0)
                return new List<Shape>();
            Shape commonRoot = ResolveCommonRootGroup(primary);
            if (commonRoot != null)
                return CollectLeafShapes(commonRoot);
            if (primary.Count == 1 && TryIsGroup(primary[0]))
                return CollectLeafShapes(primary[0]);
            return new List<Shape>(primary);
        }

        /// <summary>
        /// Same group-to-leaves expansion as MoveSelection, without its validation. Null non-group
        /// entries are dropped, and a null selection yields an empty list.
        /// </summary>
        internal static List<Shape> CollectMovedLeaves(global::Microsoft.Office.Interop.PowerPoint.Application app)
        {
            var primary = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            var leaves = new List<Shape>();
            if (primary == null)
                return leaves;
            foreach (Shape shape in primary)
            {
                if (TryIsGroup(shape))
                    leaves.AddRange(CollectLeafShapes(shape));
                else if (shape != null)
                    leaves.Add(shape);
            }
            return leaves;
        }

        /// <summary>
        /// Axes whose offset is under 0.001 pt are skipped. The result is true if any attempted
        /// axis call reported success.
        /// </summary>
        private static bool TryOffsetShapeAxes(Shape shape, float dx, float dy, float dz)
        {
            if (shape == null)
                return false;
            bool any = false;
            if (Math.Abs(dx) >= 0.001f)
                any |= TryIncrementLeft(shape, dx);
            if (Math.Abs(dy) >= 0.001f)
                any |= TryIncrementTop(shape, dy);
            if (Math.Abs(dz) >= 0.001f)
                any |= TryOffsetBottomZ(shape, dz);
            return any;
        }

        /// <summary>
        /// First tries IncrementLeft and, if that throws, writes Left directly. If Left afterwards
        /// still differs from the value read before by less than 0.01 pt, it writes before + dx
        /// explicitly. Example: Left 50, dx 10, still reads 50 after IncrementLeft, so Left is set
        /// to 60. Returns false only if the fallback write or the read before it throws.
        /// </summary>
        private static bool TryIncrementLeft(Shape shape, float dx)
        {
            try
            {
                dynamic s = shape;
                float leftBefore;
                try
                {
                    leftBefore = (float)s.Left;
                }
                catch
                {
                    // NaN marks an unreadable starting position, which disables the verification
                    // step below.
                    leftBefore = float.NaN;
                }
                try
                {
                    s.IncrementLeft(dx);
                }
                catch
                {
                    float cur = (float)s.Left;
                    s.Left = cur + dx;
                }
                try
                {
                    float leftAfter = (float)s.Left;
                    if (!float.IsNaN(leftBefore) && Math.Abs(leftAfter - leftBefore) < 0.01f)
                        s.Left = leftBefore + dx;
                }
                catch
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mirrors TryIncrementLeft for the Top property: it increments, falls back to a direct
        /// write, and re-writes Top when the position did not change.
        /// </summary>
        private static bool TryIncrementTop(Shape shape, float dy)
        {
            try
            {
                dynamic s = shape;
                float topBefore;
                try
                {
                    topBefore = (float)s.Top;
                }
                catch
                {
                    topBefore = float.NaN;
                }
                try
                {
                    s.IncrementTop(dy);
                }
                catch
                {
                    float cur = (float)s.Top;
                    s.Top = cur + dy;
                }
                try
                {
                    float topAfter = (float)s.Top;
                    if (!float.IsNaN(topBefore) && Math.Abs(topAfter - topBefore) < 0.01f)
                        s.Top = topBefore + dy;
                }
                catch
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The shape's 3D format is made visible before Z is adjusted. Any failure in either step
        /// returns false.
        /// </summary>
        private static bool TryOffsetBottomZ(Shape shape, float dz)
        {
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic three = shape.ThreeD;
                three.Z = (float)three.Z + dz;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for an empty list, for any shape that is not inside a group, or when two
        /// shapes resolve to outermost groups with different Ids.
        /// </summary>
        private static Shape ResolveCommonRootGroup(IReadOnlyList<Shape> shapes)
        {
            Shape root = null;
            foreach (Shape shape in shapes)
            {
                Shape found = FindRootGroup(shape);
                if (found == null)
                    return null;
                if (root == null)
                    root = found;
                else if (root.Id != found.Id)
                    return null;
            }
            return root;
        }

        /// <summary>
        /// Walks ParentGroup upward and keeps the last non-null parent, which is the outermost
        /// group. A shape with no parent yields null, and a ParentGroup read that throws is treated
        /// as reaching the top.
        /// </summary>
        private static Shape FindRootGroup(Shape shape)
        {
            Shape last = null;
            try
            {
                Shape cur = shape;
                while (cur != null)
                {
                    Shape p = null;
                    try
                    {
                        p = cur.ParentGroup;
                    }
                    catch
                    {
                        p = null;
                    }
                    if (p == null)
                        break;
                    last = p;
                    cur = p;
                }
            }
            catch
            {
                return null;
            }
            return last;
        }

        /// <summary>
        /// Any exception, including one from a null shape, counts as not a group.
        /// </summary>
        private static bool TryIsGroup(Shape shape)
        {
            try
            {
                return (int)shape.Type == MsoShapeGroup;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flattens nested groups depth-first in GroupItems order; a non-group root is added as
        /// itself. If enumeration throws partway, the leaves collected before the failure stay in
        /// the list.
        /// </summary>
        private static void CollectLeafShapes(Shape root, List<Shape> list)
        {
            if (root == null || list == null)
                return;
            if (!TryIsGroup(root))
            {
                list.Add(root);
                return;
            }
            try
            {
                foreach (Shape item in root.GroupItems)
                    CollectLeafShapes(item, list);
            }
            catch
            {
            }
        }

        private static List<Shape> CollectLeafShapes(Shape root)
        {
            var list = new List<Shape>();
            CollectLeafShapes(root, list);
            return list;
        }

        /// <summary>
        /// Group shapes and shapes whose size cannot be read contribute no snapshot.
        /// </summary>
        private static List<GroupInnerSnapshot> BuildReferenceSnapshots(IReadOnlyList<Shape> shapes, GroupInnerSelectMode mode)
        {
            var result = new List<GroupInnerSnapshot>();
            foreach (Shape shape in shapes)
            {
                if (TryIsGroup(shape))
                    continue;
                GroupInnerSnapshot snap = ReadSnapshot(shape, mode);
                if (snap != null)
                    result.Add(snap);
            }
            return result;
        }

        /// <summary>
        /// A candidate matches when it agrees with at least one reference, so selecting several
        /// references widens the set of matching shapes.
        /// </summary>
        private static bool MatchesMode(GroupInnerSelectMode mode, IReadOnlyList<GroupInnerSnapshot> references, GroupInnerSnapshot candidate)
        {
            if (candidate == null)
                return false;
            foreach (GroupInnerSnapshot reference in references)
            {
                if (ReferenceMatches(mode, reference, candidate))
                    return true;
            }
            return false;
        }

        private static bool ReferenceMatches(GroupInnerSelectMode mode, GroupInnerSnapshot reference, GroupInnerSnapshot candidate)
        {
            switch (mode)
            {
                // Two shapes without a readable solid fill match regardless of colour; two solid
                // fills must have identical RGB values.
                case GroupInnerSelectMode.FillColor:
                    return reference.HasSolidFill == candidate.HasSolidFill
                        && (!reference.HasSolidFill || reference.SolidFillRgb == candidate.SolidFillRgb);
                case GroupInnerSelectMode.LineColor:
                    return reference.LineVisible == candidate.LineVisible
                        && (!reference.LineVisible || reference.LineColorRgb == candidate.LineColorRgb);
                // Size compares width and height only, each within SizeTolerancePt.
                case GroupInnerSelectMode.Size:
                    return NearlyEqual(reference.WidthPt, candidate.WidthPt)
                        && NearlyEqual(reference.HeightPt, candidate.HeightPt);
                case GroupInnerSelectMode.Width:
                    return NearlyEqual(reference.WidthPt, candidate.WidthPt);
                case GroupInnerSelectMode.Height:
                    return NearlyEqual(reference.HeightPt, candidate.HeightPt);
                // Shapes whose 3D format is not visible match each other; when both have it, Z (or
                // Depth below) must agree within the tolerance.
                case GroupInnerSelectMode.BottomZ:
                    return reference.HasThreeD == candidate.HasThreeD
                        && (!reference.HasThreeD || NearlyEqual(reference.ThreeDZ, candidate.ThreeDZ));
                case GroupInnerSelectMode.Depth:
                    return reference.HasThreeD == candidate.HasThreeD
                        && (!reference.HasThreeD || NearlyEqual(reference.ThreeDDepth, candidate.ThreeDDepth));
                default:
                    return false;
            }
        }

        /// <summary>
        /// Property values captured from one shape for comparison; fields not read for the current
        /// mode keep their defaults of false or 0.
        /// </summary>
        private sealed class GroupInnerSnapshot
        {
            internal float WidthPt { get; set; }
            internal float HeightPt { get; set; }
            internal bool HasSolidFill { get; set; }
            internal int SolidFillRgb { get; set; }
            internal bool LineVisible { get; set; }
            internal int LineColorRgb { get; set; }
            internal bool HasThreeD { get; set; }
            internal float ThreeDZ { get; set; }
            internal float ThreeDDepth { get; set; }
        }

        /// <summary>
        /// Returns null when width or height cannot be read. The other properties are read only for
        /// the modes that use them, and a failure there just leaves the defaults.
        /// </summary>
        private static GroupInnerSnapshot ReadSnapshot(Shape shape, GroupInnerSelectMode mode)
        {
            if (shape == null)
                return null;
            GroupInnerSnapshot snap = new GroupInnerSnapshot();
            try
            {
                snap.WidthPt = (float)shape.Width;
                snap.HeightPt = (float)shape.Height;
            }
            catch
            {
                return null;
            }

            if (mode == GroupInnerSelectMode.FillColor || mode == GroupInnerSelectMode.Size)
                TryReadFill(shape, snap);
            if (mode == GroupInnerSelectMode.LineColor || mode == GroupInnerSelectMode.Size)
                TryReadLine(shape, snap);
            if (mode == GroupInnerSelectMode.BottomZ || mode == GroupInnerSelectMode.Depth)
                TryReadThreeD(shape, snap);

            return snap;
        }

        /// <summary>
        /// HasSolidFill is set only when the fill is visible and of the solid type, so gradient,
        /// picture or hidden fills all read as no solid fill.
        /// </summary>
        private static void TryReadFill(Shape shape, GroupInnerSnapshot snap)
        {
            try
            {
                dynamic fill = shape.Fill;
                if ((int)fill.Visible != MsoTriStateTrue)
                    return;
                if ((int)fill.Type != MsoFillSolid)
                    return;
                snap.HasSolidFill = true;
                snap.SolidFillRgb = (int)fill.ForeColor.RGB;
            }
            catch
            {
            }
        }

        /// <summary>
        /// If reading the colour throws after the visibility check, LineVisible stays true with RGB
        /// 0.
        /// </summary>
        private static void TryReadLine(Shape shape, GroupInnerSnapshot snap)
        {
            try
            {
                dynamic line = shape.Line;
                snap.LineVisible = (int)line.Visible == MsoTriStateTrue;
                if (snap.LineVisible)
                    snap.LineColorRgb = (int)line.ForeColor.RGB;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Z and Depth are read only when the 3D format is visible; otherwise both stay 0.
        /// </summary>
        private static void TryReadThreeD(Shape shape, GroupInnerSnapshot snap)
        {
            try
            {
                dynamic three = shape.ThreeD;
                snap.HasThreeD = (int)three.Visible == MsoTriStateTrue;
                if (snap.HasThreeD)
                {
                    snap.ThreeDZ = (float)three.Z;
                    snap.ThreeDDepth = (float)three.Depth;
                }
            }
            catch
            {
            }
        }

        private static bool NearlyEqual(float a, float b)
            => Math.Abs(a - b) <= SizeTolerancePt;
    }
}
