// Stand-in of PowerPoint's object model (type FillFormat).
using System.IO;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class FillFormat : ComObject
    {
        public dynamic Parent => Owner;
        public MsoTriState Visible { get => Get(MsoTriState.msoTrue); set => Set(value); }
        public ColorFormat ForeColor => Part<ColorFormat>();
        public ColorFormat BackColor => Part<ColorFormat>();
        public float Transparency { get => Get(0f); set => Set(value); }
        // A fill hidden without a chosen type ("no fill") reads as mixed, as PowerPoint reports it.
        public MsoFillType Type => Get(Visible == MsoTriState.msoFalse ? MsoFillType.msoFillMixed : MsoFillType.msoFillSolid);
        public MsoGradientStyle GradientStyle => Get(MsoGradientStyle.msoGradientMixed);
        public int GradientVariant => Get(0);
        public float GradientDegree => Get(0f);
        public float GradientAngle { get => Get(0f); set => Set(value); }
        public GradientStops GradientStops => Part<GradientStops>();
        public MsoPatternType Pattern => Get(MsoPatternType.msoPatternMixed);
        public MsoPresetTexture PresetTexture => Get(MsoPresetTexture.msoPresetTextureMixed);

        void Use(MsoFillType type)
        {
            Set(type, nameof(Type));
            Visible = MsoTriState.msoTrue;
        }

        public void Solid() => Use(MsoFillType.msoFillSolid);
        public void Background() => Use(MsoFillType.msoFillBackground);
        public void Patterned(MsoPatternType Pattern) { Use(MsoFillType.msoFillPatterned); Set(Pattern, nameof(Pattern)); }
        public void PresetTextured(MsoPresetTexture PresetTexture) { Use(MsoFillType.msoFillTextured); Set(PresetTexture, nameof(PresetTexture)); }

        public void UserPicture(string PictureFile)
        {
            // A missing or unreadable picture file throws a System.IO exception here, where
            // PowerPoint raises a COMException.
            Set(File.ReadAllBytes(PictureFile), "Picture");
            Use(MsoFillType.msoFillPicture);
        }

        public void TwoColorGradient(MsoGradientStyle Style, int Variant)
        {
            Use(MsoFillType.msoFillGradient);
            Set(Style, nameof(GradientStyle));
            Set(Variant, nameof(GradientVariant));
            Set(Style == MsoGradientStyle.msoGradientHorizontal ? 90f : Style == MsoGradientStyle.msoGradientDiagonalUp ? 315f : Style == MsoGradientStyle.msoGradientDiagonalDown ? 45f : 0f, nameof(GradientAngle));
            GradientStops.Reset(ForeColor.RGB, BackColor.RGB);
        }

        public void OneColorGradient(MsoGradientStyle Style, int Variant, float Degree)
        {
            TwoColorGradient(Style, Variant);
            Set(Degree, nameof(GradientDegree));
        }
    }
}
