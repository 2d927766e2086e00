// Stand-in of PowerPoint's object model (type ThreeDFormat).
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ThreeDFormat : ComObject
    {
        // Setting any 3-D property turns the shape's 3-D format on.
        void Put(object value, [CallerMemberName] string name = null)
        {
            Set(value, name);
            Visible = MsoTriState.msoTrue;
        }

        public dynamic Parent => Owner;
        public MsoTriState Visible { get => Get(MsoTriState.msoFalse); set => Set(value); }
        public float RotationX { get => Get(0f); set => Put(Norm(value)); }
        public float RotationY { get => Get(0f); set => Put(Norm(value)); }
        public float RotationZ { get => Get(0f); set => Put(Norm(value)); }
        public float Depth { get => Get(0f); set => Put(value); }
        public float Z { get => Get(0f); set => Put(value); }
        public ColorFormat ExtrusionColor => Part<ColorFormat>();
        public MsoExtrusionColorType ExtrusionColorType { get => Get(MsoExtrusionColorType.msoExtrusionColorAutomatic); set => Put(value); }
        public float ContourWidth { get => Get(0f); set => Put(value); }
        public MsoBevelType BevelTopType { get => Get(MsoBevelType.msoBevelNone); set => Put(value); }
        public float BevelTopInset { get => Get(6f); set => Put(value); }
        public float BevelTopDepth { get => Get(6f); set => Put(value); }
        public MsoBevelType BevelBottomType { get => Get(MsoBevelType.msoBevelNone); set => Put(value); }
        public float BevelBottomInset { get => Get(6f); set => Put(value); }
        public float BevelBottomDepth { get => Get(6f); set => Put(value); }
        public MsoPresetMaterial PresetMaterial { get => Get(MsoPresetMaterial.msoMaterialWarmMatte); set => Put(value); }
        public MsoLightRigType PresetLighting { get => Get(MsoLightRigType.msoLightRigThreePoint); set => Put(value); }
        public float LightAngle { get => Get(0f); set => Put(value); }
        public MsoPresetCamera PresetCamera => Get(MsoPresetCamera.msoCameraOrthographicFront);
        public float FieldOfView { get => Get(0f); set => Put(value); }
        public MsoTriState Perspective { get => Get(MsoTriState.msoFalse); set => Put(value); }

        public void SetPresetCamera(MsoPresetCamera PresetCamera) => Put(PresetCamera, nameof(PresetCamera));
        public void IncrementRotationX(float Increment) => RotationX = Norm(RotationX + Increment);
        public void IncrementRotationY(float Increment) => RotationY = Norm(RotationY + Increment);
        public void IncrementRotationZ(float Increment) => RotationZ = Norm(RotationZ + Increment);

        static float Norm(float a) { a %= 360f; return a < 0 ? a + 360f : a; }
    }
}
