// Stand-in of PowerPoint's object model (type Shapes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Shapes : ComObject, IEnumerable
    {
        readonly _Slide slide;

        internal Shapes(_Slide slide) { this.slide = slide; Owner = slide; }

        public Application Application => slide.Application;
        public dynamic Parent => slide;
        public int Count => slide.shapes.Count;
        public Shape Item(object Index) => ShapeRange.Pick(slide.shapes, Index);
        [IndexerName("_Default")] public Shape this[object Index] => Item(Index);
        public IEnumerator GetEnumerator() => slide.shapes.ToList().GetEnumerator();

        public ShapeRange Range(object Index = null) => new ShapeRange(ShapeRange.PickMany(slide.shapes, Index));

        public void SelectAll() => Range().Select();

        public ShapeRange Paste()
        {
            var picture = ClipboardContent.OtherPicture();
            if (picture != null)
            {
                var s = AddPicture(picture, MsoTriState.msoFalse, MsoTriState.msoTrue, 0, 0);
                var page = slide.Presentation.PageSetup;
                s.Left = (page.SlideWidth - s.Width) / 2;
                s.Top = (page.SlideHeight - s.Height) / 2;
                return new ShapeRange(new[] { s });
            }
            var clip = Application.Clipboard?.Shapes ?? throw new COMException("Shapes.Paste : The clipboard is empty.");
            var pasted = clip.Select(s => s.Clone(slide)).ToList();
            slide.shapes.AddRange(pasted);
            return new ShapeRange(pasted);
        }

        public Shape AddShape(MsoAutoShapeType Type, float Left, float Top, float Width, float Height)
        {
            var kind = Enum.IsDefined(typeof(MsoAutoShapeType), Type) ? Regex.Replace(Type.ToString().Replace("msoShape", ""), "(?<=[a-z])(?=[A-Z0-9])", " ") : "Shape";
            var s = slide.NewShape(MsoShapeType.msoAutoShape, Left, Top, Width, Height, kind);
            s.AutoShapeType = Type;
            return s;
        }

        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height)
        {
            var s = slide.NewShape(MsoShapeType.msoTextBox, Left, Top, Width, Height, "TextBox");
            s.TextFrame.Orientation = Orientation;
            s.TextFrame.AutoSize = PpAutoSize.ppAutoSizeShapeToFitText;
            return s;
        }

        public Shape AddPicture(string FileName, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width = -1, float Height = -1)
        {
            if (!File.Exists(FileName)) throw new FileNotFoundException("The specified file wasn't found.", FileName);
            var bytes = File.ReadAllBytes(FileName);
            float w, h;
            using (var img = Image.FromStream(new MemoryStream(bytes)))
            {
                w = img.Width * 72f / (img.HorizontalResolution > 0 ? img.HorizontalResolution : 96f);
                h = img.Height * 72f / (img.VerticalResolution > 0 ? img.VerticalResolution : 96f);
            }
            if (Width > 0 && Height <= 0) { h *= Width / w; w = Width; }
            else if (Height > 0 && Width <= 0) { w *= Height / h; h = Height; }
            else if (Width > 0) { w = Width; h = Height; }
            var type = LinkToFile == MsoTriState.msoTrue ? MsoShapeType.msoLinkedPicture : MsoShapeType.msoPicture;
            var s = slide.NewShape(type, Left, Top, w, h, "Picture");
            s.PictureData = bytes;
            s.PictureW = w;
            s.PictureH = h;
            return s;
        }

        // The model file is kept; the shape draws as a plain box.
        public Shape Add3DModel(string FileName, MsoTriState LinkToFile = MsoTriState.msoFalse, MsoTriState SaveWithDocument = MsoTriState.msoTrue, float Left = 0, float Top = 0, float Width = -1, float Height = -1)
        {
            if (!File.Exists(FileName)) throw new FileNotFoundException("The specified file wasn't found.", FileName);
            var s = slide.NewShape(MsoShapeType.mso3DModel, Left, Top, Width > 0 ? Width : 200, Height > 0 ? Height : 200, "3D Model");
            s.Props["ModelFile"] = File.ReadAllBytes(FileName);
            s.Line.Visible = MsoTriState.msoTrue;
            return s;
        }

        public Shape AddLine(float BeginX, float BeginY, float EndX, float EndY) => AddConnector(MsoConnectorType.msoConnectorStraight, BeginX, BeginY, EndX, EndY);

        public Shape AddConnector(MsoConnectorType Type, float BeginX, float BeginY, float EndX, float EndY)
        {
            var kind = Type == MsoConnectorType.msoConnectorElbow ? "Elbow Connector" : Type == MsoConnectorType.msoConnectorCurve ? "Curved Connector" : "Straight Connector";
            var s = slide.NewShape(MsoShapeType.msoLine, Math.Min(BeginX, EndX), Math.Min(BeginY, EndY), Math.Abs(EndX - BeginX), Math.Abs(EndY - BeginY), kind);
            s.hflip = EndX < BeginX;
            s.vflip = EndY < BeginY;
            s.ConnectorFormat.Type = Type;
            return s;
        }

        public FreeformBuilder BuildFreeform(MsoEditingType EditingType, float X1, float Y1) => new FreeformBuilder(slide, EditingType, X1, Y1);
    }
}
