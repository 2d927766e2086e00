// Stand-in of PowerPoint's object model (type Shape).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Shape : ComObject
    {
        internal _Slide slide;
        internal Shape group;
        internal List<Shape> Items = new List<Shape>();
        internal List<NodePoint> NodeList;
        internal float RefW, RefH;
        internal byte[] PictureData;
        internal float PictureW, PictureH;
        internal float left, top, width, height, rotation;
        internal bool hflip, vflip;
        internal MsoShapeType type;
        internal int id;
        internal Tags tags = new Tags();

        internal Shape(_Slide slide, MsoShapeType type, float l, float t, float w, float h, string kind)
        {
            this.slide = slide;
            this.type = type;
            left = l; top = t; width = w; height = h;
            id = slide.NextShapeId++;
            Props["Name"] = kind + " " + (id - 1);
        }

        public Application Application => slide.Application;
        public dynamic Parent => slide;
        public int Id => id;
        public string Name { get => Get<string>(); set => Set(value); }
        public MsoShapeType Type => type;
        public MsoAutoShapeType AutoShapeType { get => Get(type == MsoShapeType.msoAutoShape ? MsoAutoShapeType.msoShapeRectangle : MsoAutoShapeType.msoShapeNotPrimitive); set => Set(value); }
        public string AlternativeText { get => Get(""); set => Set(value); }
        public string Title { get => Get(""); set => Set(value); }
        public MsoTriState Visible { get => Get(MsoTriState.msoTrue); set => Set(value); }
        public bool Locked { get => Get(false); set => Set(value); }
        public MsoTriState LockAspectRatio { get => Get(type == MsoShapeType.msoPicture ? MsoTriState.msoTrue : MsoTriState.msoFalse); set => Set(value); }
        public MsoTriState HorizontalFlip => hflip ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public MsoTriState VerticalFlip => vflip ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public MsoTriState Connector => type == MsoShapeType.msoLine ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        /// <summary>
        /// This stub always reports msoFalse, whereas PowerPoint gives msoTrue for a shape that
        /// holds a chart.
        /// </summary>
        public MsoTriState HasChart => MsoTriState.msoFalse;
        /// <summary>
        /// A placeholder gives msoFalse in this stub, unlike PowerPoint, where title and body
        /// placeholders have a text frame.
        /// </summary>
        public MsoTriState HasTextFrame => type == MsoShapeType.msoAutoShape || type == MsoShapeType.msoTextBox || type == MsoShapeType.msoFreeform ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public Tags Tags => tags;
        /// <summary>
        /// Every shape except an oval autoshape reports 4 sites in this stub, whereas PowerPoint's
        /// count depends on the shape's geometry.
        /// </summary>
        public int ConnectionSiteCount => type == MsoShapeType.msoAutoShape && AutoShapeType == MsoAutoShapeType.msoShapeOval ? 8 : 4;

        public float Left { get => left; set => SetFrame(value, top, width, height); }
        public float Top { get => top; set => SetFrame(left, value, width, height); }
        public float Width
        {
            get => width;
            set => SetFrame(left, top, value, LockAspectRatio == MsoTriState.msoTrue && width > 0 ? height * value / width : height);
        }
        public float Height
        {
            get => height;
            set => SetFrame(left, top, LockAspectRatio == MsoTriState.msoTrue && height > 0 ? width * value / height : width, value);
        }
        public float Rotation
        {
            get => rotation;
            set { var r = value % 360f; rotation = r < 0 ? r + 360f : r; }
        }

        // Counted over the slide with each group's shapes right after the group.
        public int ZOrderPosition { get { int n = 0; return Position(slide.shapes, ref n); } }

        int Position(List<Shape> list, ref int n)
        {
            foreach (var s in list)
            {
                n++;
                if (s == this) return n;
                int r = Position(s.Items, ref n);
                if (r > 0) return r;
            }
            return 0;
        }
        public Shape ParentGroup => group != null ? TopShape : throw new COMException("This shape is not in a group.");
        public GroupShapes GroupItems => type == MsoShapeType.msoGroup ? new GroupShapes(this) : throw new COMException("This member can only be accessed for a group.");
        public ShapeNodes Nodes => new ShapeNodes(this);

        // The nodes (control points too) in slide points, an n x 2 array counted from 1, as COM hands it over.
        public dynamic Vertices
        {
            get
            {
                var abs = ShapeNodes.Absolute(this);
                if (abs.Count == 0) throw new COMException("This member can only be accessed for a freeform.");
                var a = Array.CreateInstance(typeof(float), new[] { abs.Count, 2 }, new[] { 1, 1 });
                for (int i = 0; i < abs.Count; i++) { a.SetValue(abs[i].X, i + 1, 1); a.SetValue(abs[i].Y, i + 1, 2); }
                return a;
            }
        }

        public FillFormat Fill => Format<FillFormat>();
        public LineFormat Line => Format<LineFormat>();
        public ShadowFormat Shadow => Format<ShadowFormat>();
        public ThreeDFormat ThreeD => Format<ThreeDFormat>();
        public GlowFormat Glow => Format<GlowFormat>();
        public SoftEdgeFormat SoftEdge => Format<SoftEdgeFormat>();
        public PictureFormat PictureFormat => Format<PictureFormat>();
        public Adjustments Adjustments => Part<Adjustments>();
        public ConnectorFormat ConnectorFormat => type == MsoShapeType.msoLine ? Part<ConnectorFormat>() : throw new COMException("This shape is not a connector.");
        public LinkFormat LinkFormat => type == MsoShapeType.msoLinkedPicture ? Part<LinkFormat>() : throw new COMException("This shape is not linked.");
        public TextFrame TextFrame => HasTextFrame == MsoTriState.msoTrue ? Part<TextFrame>() : throw new COMException("This shape does not have a text frame.");
        public TextFrame2 TextFrame2 => new TextFrame2(TextFrame);
        public Model3DFormat Model3D => type == MsoShapeType.mso3DModel ? Part<Model3DFormat>() : throw new COMException("This shape is not a 3D model.");

        // A group's formats apply to all its shapes, as in PowerPoint.
        T Format<T>([System.Runtime.CompilerServices.CallerMemberName] string name = null) where T : ComObject, new()
        {
            if (type != MsoShapeType.msoGroup) return Part<T>(name);
            return new T { Peers = Leaves().Select(s => (ComObject)typeof(Shape).GetProperty(name).GetValue(s)).ToList() };
        }

        internal IEnumerable<Shape> Leaves() => type == MsoShapeType.msoGroup ? Items.SelectMany(i => i.Leaves()) : new[] { this };

        // PowerPoint shows nested groups flattened: GroupItems are the leaves, ParentGroup the outermost group.
        internal Shape TopShape => group == null ? this : group.TopShape;

        internal List<Shape> Container => group != null ? group.Items : slide.shapes;

        internal void SetFrame(float l, float t, float w, float h)
        {
            if (type == MsoShapeType.msoGroup)
            {
                float sx = width != 0 ? w / width : 1f, sy = height != 0 ? h / height : 1f;
                foreach (var c in Items)
                    c.SetFrameRaw(l + (c.left - left) * sx, t + (c.top - top) * sy, c.width * sx, c.height * sy);
            }
            left = l; top = t; width = w; height = h;
            group?.FitToItems();
        }

        void SetFrameRaw(float l, float t, float w, float h)
        {
            var g = group;
            group = null;
            SetFrame(l, t, w, h);
            group = g;
        }

        internal void FitToItems()
        {
            if (Items.Count == 0) return;
            left = Items.Min(i => i.left);
            top = Items.Min(i => i.top);
            width = Items.Max(i => i.left + i.width) - left;
            height = Items.Max(i => i.top + i.height) - top;
            group?.FitToItems();
        }

        public void IncrementLeft(float Increment) => Left = left + Increment;
        public void IncrementTop(float Increment) => Top = top + Increment;
        public void IncrementRotation(float Increment) => Rotation = rotation + Increment;

        public void ScaleWidth(float Factor, MsoTriState RelativeToOriginalSize, MsoScaleFrom fScale = MsoScaleFrom.msoScaleFromTopLeft)
        {
            float w = (RelativeToOriginalSize == MsoTriState.msoTrue && PictureW > 0 ? PictureW : width) * Factor;
            float l = fScale == MsoScaleFrom.msoScaleFromMiddle ? left + (width - w) / 2 : fScale == MsoScaleFrom.msoScaleFromBottomRight ? left + width - w : left;
            SetFrame(l, top, w, height);
        }

        public void ScaleHeight(float Factor, MsoTriState RelativeToOriginalSize, MsoScaleFrom fScale = MsoScaleFrom.msoScaleFromTopLeft)
        {
            float h = (RelativeToOriginalSize == MsoTriState.msoTrue && PictureH > 0 ? PictureH : height) * Factor;
            float t = fScale == MsoScaleFrom.msoScaleFromMiddle ? top + (height - h) / 2 : fScale == MsoScaleFrom.msoScaleFromBottomRight ? top + height - h : top;
            SetFrame(left, t, width, h);
        }

        public void Flip(MsoFlipCmd FlipCmd)
        {
            bool horizontal = FlipCmd == MsoFlipCmd.msoFlipHorizontal;
            if (horizontal) hflip = !hflip; else vflip = !vflip;
            if (type != MsoShapeType.msoGroup && type != MsoShapeType.msoFreeform) return;
            if (type == MsoShapeType.msoGroup)
                foreach (var c in Items)
                {
                    if (horizontal) c.SetFrameRaw(2 * left + width - c.left - c.width, c.top, c.width, c.height);
                    else c.SetFrameRaw(c.left, 2 * top + height - c.top - c.height, c.width, c.height);
                    c.Flip(FlipCmd);
                    c.Rotation = 360f - c.rotation;
                }
            else
                foreach (var n in NodeList)
                {
                    if (horizontal) n.X = RefW - n.X; else n.Y = RefH - n.Y;
                }
        }

        public void ZOrder(MsoZOrderCmd ZOrderCmd)
        {
            var list = Container;
            int i = list.IndexOf(this);
            list.RemoveAt(i);
            switch (ZOrderCmd)
            {
                case MsoZOrderCmd.msoSendToBack: case MsoZOrderCmd.msoSendBehindText: i = 0; break;
                case MsoZOrderCmd.msoBringForward: i = Math.Min(list.Count, i + 1); break;
                case MsoZOrderCmd.msoSendBackward: i = Math.Max(0, i - 1); break;
                default: i = list.Count; break;
            }
            list.Insert(i, this);
        }

        public void Select(MsoTriState Replace = MsoTriState.msoTrue) => slide.Window().Selection.SelectShapes(new[] { this }, Replace != MsoTriState.msoFalse);

        public void Delete()
        {
            var g = group;
            Container.Remove(this);
            slide.Window()?.Selection.Forget(this);
            if (g == null) return;
            if (g.Items.Count == 1) g.Ungroup(); else g.FitToItems();
        }

        public ShapeRange Duplicate()
        {
            var copy = Clone(slide);
            copy.SetFrameRaw(left + 10, top + 10, width, height);
            slide.shapes.Add(copy);
            return new ShapeRange(new[] { copy });
        }

        public void Copy() => Application.Clipboard = new ClipboardContent { Shapes = new List<Shape> { Clone(slide) } };

        public void Cut() { Copy(); Delete(); }

        public ShapeRange Ungroup()
        {
            if ((type == MsoShapeType.msoPicture || type == MsoShapeType.msoLinkedPicture) && EmfDrawing.IsEmf(PictureData)) return ConvertEmfToGroup();
            if (type != MsoShapeType.msoGroup) throw new COMException("This member can only be accessed for a group.");
            var list = Container;
            int at = list.IndexOf(this);
            list.RemoveAt(at);
            double a = rotation * Math.PI / 180;
            float cx = left + width / 2, cy = top + height / 2;
            foreach (var c in Items)
            {
                c.group = group;
                if (rotation != 0)
                {
                    float dx = c.left + c.width / 2 - cx, dy = c.top + c.height / 2 - cy;
                    c.left = cx + (float)(dx * Math.Cos(a) - dy * Math.Sin(a)) - c.width / 2;
                    c.top = cy + (float)(dx * Math.Sin(a) + dy * Math.Cos(a)) - c.height / 2;
                    c.Rotation = c.rotation + rotation;
                }
            }
            list.InsertRange(at, Items);
            slide.Window()?.Selection.Forget(this);
            group?.FitToItems();
            return new ShapeRange(Items);
        }

        // As PowerPoint does, an EMF picture becomes one group of drawing shapes in its place.
        ShapeRange ConvertEmfToGroup()
        {
            var made = EmfDrawing.Convert(this);
            made.ForEach(s => slide.shapes.Remove(s));
            if (made.Count == 0) throw new COMException("This picture holds no drawing to convert.");
            var g = slide.NewShape(MsoShapeType.msoGroup, 0, 0, 0, 0, "Group", false);
            g.group = group;
            g.Items = made;
            made.ForEach(s => s.group = g);
            g.FitToItems();
            var list = Container;
            list[list.IndexOf(this)] = g;
            slide.Window()?.Selection.Forget(this);
            return new ShapeRange(new[] { g });
        }

        public void Export(string PathName, PpShapeFormat Filter, int ScaleWidth = 0, int ScaleHeight = 0, PpExportMode ExportMode = PpExportMode.ppRelativeToSlide)
        {
            // An EMF picture exports its own file as EMF.
            if (Filter == PpShapeFormat.ppShapeFormatEMF && PictureData != null && PictureData.Length > 44 && System.Text.Encoding.ASCII.GetString(PictureData, 40, 4) == " EMF")
            {
                System.IO.File.WriteAllBytes(PathName, PictureData);
                return;
            }
            var page = slide.Presentation.PageSetup;
            float sx = ScaleWidth > 0 ? (ExportMode == PpExportMode.ppRelativeToSlide ? ScaleWidth / page.SlideWidth : ScaleWidth / Math.Max(1f, width)) : 96f / 72f;
            float sy = ScaleHeight > 0 ? (ExportMode == PpExportMode.ppRelativeToSlide ? ScaleHeight / page.SlideHeight : ScaleHeight / Math.Max(1f, height)) : sx;
            using (var bmp = SlideRenderer.RenderShapes(new[] { this }, sx, sy))
                SlideRenderer.Save(bmp, PathName, Filter.ToString().Substring("ppShapeFormat".Length));
        }

        internal Shape Clone(_Slide target, bool keepId = false)
        {
            var c = (Shape)MemberwiseClone();
            c.slide = target;
            c.group = null;
            c.Peers = null;
            c.id = keepId ? id : target.NextShapeId++;
            c.CopyPropsFrom(this);
            if (Name == DefaultName(id)) c.Props["Name"] = DefaultName(c.id);
            c.tags = tags.Clone();
            c.NodeList = NodeList?.Select(n => n.Clone()).ToList();
            c.Items = Items.Select(i => { var k = i.Clone(target, keepId); k.group = c; return k; }).ToList();
            return c;
        }

        string DefaultName(int shapeId) => Name.Substring(0, Math.Max(0, Name.LastIndexOf(' ') + 1)) + (shapeId - 1);
    }
}
