/*
 * Builds one PowerPoint autoshape to stand in for a polyhedron. A tetrahedron gets an equilateral
 * triangle and every other kind gets a square. ShapeThreeDFormatHelper then gives the shape bevel
 * or extrusion depth scaled from the clamped size. After that the shape gets a solid fill with no
 * outline and a shared 3D finishing step. Shape creation and filling use late-bound dynamic calls
 * inside try/catch, so a failed call yields null or is skipped instead of throwing.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D.Polyhedron
{
    internal static class PolyhedronSolidBevelBuilder
    {
        private const int MsoAutoShapeRectangle = 1;
        private const int MsoAutoShapeIsoscelesTriangle = 7;
        private const int DefaultSolidRgb = 0x4472C4;

        internal static Shape Build(
            Slide slide,
            Shape3DGeneratorService.PolyhedronKind kind,
            float centerX,
            float centerY,
            float sizePt)
        {
            if (slide == null)
            {
                return null;
            }

            // Sizes under 20 points are raised to 20, so an input of 5 becomes 20, and that
            // clamped value also feeds the depth helpers.
            sizePt = Math.Max(20f, sizePt);

            Shape shape;
            switch (kind)
            {
                case Shape3DGeneratorService.PolyhedronKind.Tetrahedron:
                    shape = AddEquilateralTriangle(slide, centerX, centerY, sizePt);
                    ShapeThreeDFormatHelper.ApplyTetrahedronSlantBevel(shape, sizePt);
                    OfficeThreeDHostCaps.NoteBevelDependentAppearance();
                    break;
                case Shape3DGeneratorService.PolyhedronKind.Octahedron:
                    shape = AddSquare(slide, centerX, centerY, sizePt);
                    ShapeThreeDFormatHelper.ApplyOctahedronSlantBevel(shape, sizePt);
                    OfficeThreeDHostCaps.NoteBevelDependentAppearance();
                    break;
                // Any kind not matched above gets the square with solid extrusion and does not
                // call NoteBevelDependentAppearance.
                default:
                    shape = AddSquare(slide, centerX, centerY, sizePt);
                    ShapeThreeDFormatHelper.ApplyCubeSolidExtrusion(shape, sizePt);
                    break;
            }

            // A failed AddShape leaves shape null, so the caller gets null and no fill or
            // finishing step runs.
            if (shape == null)
            {
                return null;
            }

            ApplySolidFill(shape, DefaultSolidRgb);
            ShapeThreeDFormatHelper.ApplyPolyhedronBevelSolidThreeD(shape);
            return shape;
        }

        private static Shape AddSquare(Slide slide, float centerX, float centerY, float sidePt)
        {
            try
            {
                dynamic s = slide;
                // Left and top are offset by half the side so the square is centred on
                // centerX/centerY; centre (100, 100) with side 40 gives left and top of 80.
                float left = centerX - sidePt * 0.5f;
                float top = centerY - sidePt * 0.5f;
                object obj = s.Shapes.AddShape(MsoAutoShapeRectangle, left, top, sidePt, sidePt);
                return (Shape)obj;
            }
            catch
            {
                return null;
            }
        }

        private static Shape AddEquilateralTriangle(Slide slide, float centerX, float centerY, float sidePt)
        {
            try
            {
                // 0.8660254 is √3/2, the height of an equilateral triangle with side sidePt; side
                // 40 gives height ≈34.64, and subtracting half of it from centerY centres the
                // bounding box vertically.
                float height = sidePt * 0.8660254f;
                dynamic s = slide;
                float left = centerX - sidePt * 0.5f;
                float top = centerY - height * 0.5f;
                object obj = s.Shapes.AddShape(MsoAutoShapeIsoscelesTriangle, left, top, sidePt, height);
                return (Shape)obj;
            }
            catch
            {
                return null;
            }
        }

        private static void ApplySolidFill(Shape shape, int rgb)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                object sh = shape;
                dynamic f = ((dynamic)sh).Fill;
                // In Office interop -1 is msoTrue and 0 is msoFalse, so the fill is shown and the
                // outline below is hidden.
                f.Visible = -1;
                f.Solid();
                f.ForeColor.RGB = rgb;
                ((dynamic)((dynamic)sh).Line).Visible = 0;
            }
            catch
            {
            }
        }
    }
}
