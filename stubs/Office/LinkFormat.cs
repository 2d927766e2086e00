// Stand-in of PowerPoint's object model (type LinkFormat).
namespace Microsoft.Office.Interop.PowerPoint
{
    public class LinkFormat : ComObject
    {
        Shape Shape => (Shape)Owner;

        public dynamic Parent => Owner;
        public string SourceFullName { get => (string)Shape.Props["LinkedFile"]; set => Shape.Props["LinkedFile"] = value; }
        public void Update() => Shape.PictureData = System.IO.File.ReadAllBytes(SourceFullName);
        public void BreakLink() { Shape.Props.Remove("LinkedFile"); Shape.type = Microsoft.Office.Core.MsoShapeType.msoPicture; }
    }
}
