// Stand-in of PowerPoint's object model (type ShapeRange).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ShapeRange : ComObject, IEnumerable
    {
        internal readonly List<Shape> list;

        internal ShapeRange(IEnumerable<Shape> shapes) { list = shapes.ToList(); }

        Shape One => list.Count == 1 ? list[0] : list.Count == 0 ? throw new COMException("The range is empty.") : throw new COMException("This member can only be accessed for a single shape.");
        T All<T>(Func<Shape, ComObject> part) where T : ComObject, new() => new T { Peers = list.Select(part).ToList() };

        public Application Application => list.FirstOrDefault()?.Application;
        public dynamic Parent => list.FirstOrDefault()?.slide;
        public int Count => list.Count;
        public Shape Item(object Index) => Pick(list, Index);
        [IndexerName("_Default")] public Shape this[object Index] => Item(Index);
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();

        public int Id => One.Id;
        public string Name { get => One.Name; set => One.Name = value; }
        public MsoShapeType Type => list.Select(s => s.Type).Distinct().Count() == 1 ? list[0].Type : MsoShapeType.msoShapeTypeMixed;
        public MsoAutoShapeType AutoShapeType { get => One.AutoShapeType; set => list.ForEach(s => s.AutoShapeType = value); }
        public MsoTriState HasTextFrame => One.HasTextFrame;
        /// <summary>
        /// When the shapes' values differ, this stub returns the first shape's value, whereas
        /// PowerPoint returns msoTriStateMixed for a range with differing values.
        /// </summary>
        public MsoTriState Visible { get => list[0].Visible; set => list.ForEach(s => s.Visible = value); }
        /// <summary>
        /// When the shapes' values differ, this stub returns the first shape's value, unlike
        /// PowerPoint, which returns msoTriStateMixed.
        /// </summary>
        public MsoTriState LockAspectRatio { get => list[0].LockAspectRatio; set => list.ForEach(s => s.LockAspectRatio = value); }
        public float Rotation { get => list[0].Rotation; set => list.ForEach(s => s.Rotation = value); }
        public string AlternativeText { get => One.AlternativeText; set => list.ForEach(s => s.AlternativeText = value); }
        public int ZOrderPosition => One.ZOrderPosition;
        public Tags Tags => One.Tags;
        public GroupShapes GroupItems => One.GroupItems;
        public Shape ParentGroup => One.ParentGroup;
        public ShapeNodes Nodes => One.Nodes;
        public TextFrame TextFrame => One.TextFrame;
        public TextFrame2 TextFrame2 => One.TextFrame2;
        public Adjustments Adjustments => One.Adjustments;
        public FillFormat Fill => All<FillFormat>(s => s.Fill);
        public LineFormat Line => All<LineFormat>(s => s.Line);
        public ShadowFormat Shadow => All<ShadowFormat>(s => s.Shadow);
        public ThreeDFormat ThreeD => All<ThreeDFormat>(s => s.ThreeD);
        public GlowFormat Glow => All<GlowFormat>(s => s.Glow);
        public SoftEdgeFormat SoftEdge => All<SoftEdgeFormat>(s => s.SoftEdge);
        public PictureFormat PictureFormat => All<PictureFormat>(s => s.PictureFormat);

        // Position and size of a range are those of the box around its shapes.
        public float Left { get => list.Min(s => s.left); set { var d = value - Left; list.ForEach(s => s.Left += d); } }
        public float Top { get => list.Min(s => s.top); set { var d = value - Top; list.ForEach(s => s.Top += d); } }
        public float Width { get => list.Max(s => s.left + s.width) - Left; set => Scale(value / Math.Max(Width, 1e-6f), 1f); }
        public float Height { get => list.Max(s => s.top + s.height) - Top; set => Scale(1f, value / Math.Max(Height, 1e-6f)); }

        void Scale(float sx, float sy)
        {
            float l = Left, t = Top;
            foreach (var s in list) s.SetFrame(l + (s.left - l) * sx, t + (s.top - t) * sy, s.width * sx, s.height * sy);
        }

        public void IncrementLeft(float Increment) => list.ForEach(s => s.IncrementLeft(Increment));
        public void IncrementTop(float Increment) => list.ForEach(s => s.IncrementTop(Increment));
        public void IncrementRotation(float Increment) => list.ForEach(s => s.IncrementRotation(Increment));
        public void ScaleWidth(float Factor, MsoTriState RelativeToOriginalSize, MsoScaleFrom fScale = MsoScaleFrom.msoScaleFromTopLeft) => list.ForEach(s => s.ScaleWidth(Factor, RelativeToOriginalSize, fScale));
        public void ScaleHeight(float Factor, MsoTriState RelativeToOriginalSize, MsoScaleFrom fScale = MsoScaleFrom.msoScaleFromTopLeft) => list.ForEach(s => s.ScaleHeight(Factor, RelativeToOriginalSize, fScale));
        public void Flip(MsoFlipCmd FlipCmd) => list.ForEach(s => s.Flip(FlipCmd));
        public void Delete() => list.ToList().ForEach(s => s.Delete());
        public void Cut() { Copy(); Delete(); }
        public void Export(string PathName, PpShapeFormat Filter, int ScaleWidth = 0, int ScaleHeight = 0, PpExportMode ExportMode = PpExportMode.ppRelativeToSlide) => One.Export(PathName, Filter, ScaleWidth, ScaleHeight, ExportMode);

        public void ZOrder(MsoZOrderCmd ZOrderCmd)
        {
            var order = ZOrderCmd == MsoZOrderCmd.msoSendToBack || ZOrderCmd == MsoZOrderCmd.msoBringForward ? list.OrderByDescending(s => s.ZOrderPosition) : list.OrderBy(s => s.ZOrderPosition);
            foreach (var s in order.ToList()) s.ZOrder(ZOrderCmd);
        }

        public void Select(MsoTriState Replace = MsoTriState.msoTrue) => list[0].slide.Window().Selection.SelectShapes(list, Replace != MsoTriState.msoFalse);

        public void Copy()
        {
            var slide = list[0].slide;
            list[0].Application.Clipboard = new ClipboardContent { Shapes = list.OrderBy(s => s.ZOrderPosition).Select(s => s.Clone(slide)).ToList() };
        }

        public ShapeRange Duplicate() => new ShapeRange(list.Select(s => s.Duplicate()[1]));

        public ShapeRange Ungroup() => new ShapeRange(list.ToList().SelectMany(s => s.Ungroup().list));

        public Shape Group()
        {
            if (list.Count < 2) throw new COMException("ShapeRange.Group : This member can only be accessed for a range of two or more shapes.");
            var slide = list[0].slide;
            var container = list[0].Container;
            var members = container.Where(list.Contains).ToList();
            int at = container.IndexOf(members[members.Count - 1]) - members.Count + 1;
            members.ForEach(m => container.Remove(m));
            var g = slide.NewShape(MsoShapeType.msoGroup, 0, 0, 0, 0, "Group", false);
            g.group = list[0].group;
            g.Items = members;
            members.ForEach(m => m.group = g);
            g.FitToItems();
            container.Insert(Math.Max(0, at), g);
            return g;
        }

        public void Align(MsoAlignCmd AlignCmd, MsoTriState RelativeTo)
        {
            float l = Left, t = Top, r = l + Width, b = t + Height;
            if (RelativeTo == MsoTriState.msoTrue) { var p = list[0].slide.Presentation.PageSetup; l = 0; t = 0; r = p.SlideWidth; b = p.SlideHeight; }
            foreach (var s in list)
                switch (AlignCmd)
                {
                    case MsoAlignCmd.msoAlignLefts: s.Left = l; break;
                    case MsoAlignCmd.msoAlignCenters: s.Left = (l + r - s.width) / 2; break;
                    case MsoAlignCmd.msoAlignRights: s.Left = r - s.width; break;
                    case MsoAlignCmd.msoAlignTops: s.Top = t; break;
                    case MsoAlignCmd.msoAlignMiddles: s.Top = (t + b - s.height) / 2; break;
                    case MsoAlignCmd.msoAlignBottoms: s.Top = b - s.height; break;
                }
        }

        public void Distribute(MsoDistributeCmd DistributeCmd, MsoTriState RelativeTo)
        {
            bool h = DistributeCmd == MsoDistributeCmd.msoDistributeHorizontally;
            var sorted = list.OrderBy(s => h ? s.left : s.top).ToList();
            if (sorted.Count < 2) return;
            float start = h ? Left : Top, end = h ? Left + Width : Top + Height;
            if (RelativeTo == MsoTriState.msoTrue) { var p = list[0].slide.Presentation.PageSetup; start = 0; end = h ? p.SlideWidth : p.SlideHeight; }
            float gap = (end - start - sorted.Sum(s => h ? s.width : s.height)) / (sorted.Count - 1), pos = start;
            foreach (var s in sorted)
            {
                if (h) { s.Left = pos; pos += s.width + gap; } else { s.Top = pos; pos += s.height + gap; }
            }
        }

        // The shapes are replaced by one freeform: the primary's outline for a subtraction, else the box the operation leaves.
        public Shape MergeShapes(MsoMergeCmd MergeCmd, Shape PrimaryShape = null)
        {
            var primary = PrimaryShape ?? list[0];
            float l = Left, t = Top, r = l + Width, b = t + Height;
            if (MergeCmd == MsoMergeCmd.msoMergeIntersect)
            {
                l = list.Max(s => s.left); t = list.Max(s => s.top);
                r = list.Min(s => s.left + s.width); b = list.Min(s => s.top + s.height);
                if (r <= l || b <= t) { Delete(); return null; }
            }
            // This stub builds only the primary's outline or a rectangle, so merging shapes that
            // are not rectangles gives their bounding or overlap box, unlike PowerPoint, which
            // merges the shapes' actual geometry.
            var outline = MergeCmd == MsoMergeCmd.msoMergeSubtract ? SlideRenderer.Outline(primary)
                : new List<System.Drawing.PointF> { new System.Drawing.PointF(l, t), new System.Drawing.PointF(r, t), new System.Drawing.PointF(r, b), new System.Drawing.PointF(l, b) };
            var f = primary.slide.Shapes.BuildFreeform(MsoEditingType.msoEditingAuto, outline[0].X, outline[0].Y);
            foreach (var p in outline.Skip(1).Concat(new[] { outline[0] }))
                f.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, p.X, p.Y);
            var merged = f.ConvertToShape();
            merged.Fill.CopyPropsFrom(primary.Fill);
            merged.Line.CopyPropsFrom(primary.Line);
            var container = primary.slide.shapes;
            container.Remove(merged);
            container.Insert(container.IndexOf(primary.group ?? primary), merged);
            Delete();
            merged.Select();
            return merged;
        }

        internal static Shape Pick(List<Shape> list, object index)
        {
            if (index is string name)
                return list.FirstOrDefault(s => s.Name == name) ?? throw new COMException("Item " + name + " not found in the Shapes collection.");
            int i = Convert.ToInt32(index);
            if (i < 1 || i > list.Count) throw new COMException("The index into the specified collection is out of bounds.");
            return list[i - 1];
        }

        internal static List<Shape> PickMany(List<Shape> list, object index)
        {
            if (index == null || index == System.Type.Missing) return list.ToList();
            if (index is IEnumerable many && !(index is string)) return many.Cast<object>().Select(i => Pick(list, i)).Distinct().ToList();
            return new List<Shape> { Pick(list, index) };
        }
    }
}
