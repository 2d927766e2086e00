// Stand-in of PowerPoint's object model (type PictureFormat).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class PictureFormat : ComObject
    {
        Shape Shape => (Shape)Owner;

        public dynamic Parent => Owner;
        public float Brightness { get => Get(0.5f); set => Set(value); }
        public float Contrast { get => Get(0.5f); set => Set(value); }
        public float Transparency { get => Get(0f); set => Set(value); }
        public MsoTriState TransparentBackground { get => Get(MsoTriState.msoFalse); set => Set(value); }

        // Crops are in points of the picture's original size; cropping shrinks the shape on that side.
        public float CropLeft { get => Get(0f); set => Crop(value, true, true); }
        public float CropRight { get => Get(0f); set => Crop(value, true, false); }
        public float CropTop { get => Get(0f); set => Crop(value, false, true); }
        public float CropBottom { get => Get(0f); set => Crop(value, false, false); }

        void Crop(float value, bool horizontal, bool near)
        {
            string name = horizontal ? (near ? "CropLeft" : "CropRight") : (near ? "CropTop" : "CropBottom");
            if (Peers != null) { Set(value, name); return; }
            var s = Shape;
            float visible = horizontal ? s.PictureW - CropLeft - CropRight : s.PictureH - CropTop - CropBottom;
            float scale = visible > 0 ? (horizontal ? s.width : s.height) / visible : 1f;
            float d = (value - Get(0f, name)) * scale;
            Set(value, name);
            if (horizontal) s.SetFrame(near ? s.left + d : s.left, s.top, s.width - d, s.height);
            else s.SetFrame(s.left, near ? s.top + d : s.top, s.width, s.height - d);
        }
    }
}
