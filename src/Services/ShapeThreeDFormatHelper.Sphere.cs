using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>Thinnest ring a donut autoshape can show; thinner lathe rings need freeform or oval subtraction.</summary>
        private const float MinLatheDonutRingWidthPt = 1f;

        /// <summary>Thinnest lathe ring that is drawn at all (the inner radius is clamped to leave 0.25 pt).</summary>
        private const float MinLatheSubtractRingWidthPt = 0.25f;

        /// <summary>Grouped lathe revolve: X 0 / Y 90 / Z 0.</summary>
        private const float LatheRevolveRotationYDeg = 90f;

        private const int MsoAutoShapeDonut = 18;
        private const int MsoAutoShapeBlockArc = 20;

        /// <summary>Largest slide side PowerPoint allows (56 in).</summary>
        private const float SuperScaleMaxShapePt = 4032f;

        /// <summary>PowerPoint accepts ThreeD.Z within ±4000 pt.</summary>
        private const float SuperScaleMaxZPt = 4000f;

        /// <summary>Preset camera for the porous-sphere top view (same numbering as the front camera).</summary>
        private const int CameraOrthographicTop = 11;

        /// <summary>
        /// 圆形 → 球体：棱台取长边一半；isometricScene 为 true 时走等轴侧场景，否则走一键球体正视场景。
        /// </summary>
        internal static void ApplySphere(
            Shape shape,
            double lightAzimuthDeg = 0,
            double lightElevationDeg = 45,
            double ambientLight = 0.45,
            bool isometricScene = false)
        {
            if (shape == null)
                return;
            OfficeThreeDHostCaps.EnsureProbedFromShape(shape);
            Shape3D.Shape3DSelectionHelper.EnsureThreeDVisible(shape);
            ApplySphereThreeD(shape, ComputeSphereBevelPt(shape), lightAzimuthDeg, lightElevationDeg, ambientLight, isometricScene);
            OfficeThreeDHostCaps.NoteBevelDependentAppearance();
        }

        internal static void ApplyPorousSphereThreeD(Shape shape, double lightAzimuthDeg, double lightElevationDeg, double ambientLight)
        {
            if (shape == null)
                return;
            OfficeThreeDHostCaps.EnsureProbedFromShape(shape);
            ApplyPorousSphereThreeDFormat(shape, ComputeSphereBevelPt(shape), lightAzimuthDeg, lightElevationDeg, ambientLight);
        }

        internal static void ApplyPorousSphereFrontView(Shape shape)
        {
            ApplyPorousSpherePresetView(shape, CameraOrthographicFront);
        }

        internal static void ApplyPorousSphereTopView(Shape shape)
        {
            ApplyPorousSpherePresetView(shape, CameraOrthographicTop);
        }
    }
}
