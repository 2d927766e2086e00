/*
 * Checks the shape generators. One-click 3D turns circles into spheres and lines into rods in the
 * selection, and its sphere preset works without a selection. Polyhedron insertion is tested in
 * both solid and stick display modes. Each test starts from a fresh slide, so shape counts and the
 * last shape on it are unambiguous.
 */
using System.Linq;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Shape3D.Polyhedron;
using Microsoft.Office.Core;
using Xunit;
using static EVNERIA.Tests.Shape3D.Shape3DTestKit;

namespace EVNERIA.Tests.Shape3D
{
    public class Shape3DGeneratorTests
    {
        [Fact]
        public void OneClick3D_TurnsCirclesIntoSpheresAndLinesIntoRods()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var oval = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 100, 100, 60, 60);
            var line = slide.Shapes.AddLine(250, 100, 400, 180);
            Select(oval, line);

            var result = ShapeOneClick3DService.Apply(app);

            Assert.Equal(1, result.SphereCount);
            Assert.Equal(1, result.RodCount);
            Assert.Equal(MsoTriState.msoTrue, oval.ThreeD.Visible);
            Assert.Equal(MsoBevelType.msoBevelCircle, oval.ThreeD.BevelTopType);
            // A 60 pt circle becomes a sphere through a round top bevel half its width deep, 30,
            // with no extrusion depth.
            Assert.Equal(30f, oval.ThreeD.BevelTopDepth, 1);
            Assert.Equal(0f, oval.ThreeD.Depth, 3);
            // The rod is taken as the last shape in z-order.
            var rod = slide.Shapes.Cast<Microsoft.Office.Interop.PowerPoint.Shape>().Last();
            Assert.Equal(MsoTriState.msoTrue, rod.ThreeD.Visible);
            Assert.Equal(MsoBevelType.msoBevelCircle, rod.ThreeD.BevelTopType);
        }

        [Fact]
        public void OneClickSpherePreset_WithNothingSelected_InsertsASphereAtTheCentre()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);

            // With nothing selected, the sphere preset inserts a shape instead of refusing as
            // Apply does.
            var result = ShapeOneClick3DService.ApplyPreset(app, ShapeOneClick3DService.PresetKind.Sphere);

            Assert.Equal(1, result.SphereCount);
            var s = Assert.Single(slide.Shapes.Cast<Microsoft.Office.Interop.PowerPoint.Shape>());
            // The shape is centred on half the slide width, and a bevel depth of half its width
            // makes it round.
            Assert.Equal(slide.Master.Width / 2, s.Left + s.Width / 2, 0);
            Assert.Equal(MsoBevelType.msoBevelCircle, s.ThreeD.BevelTopType);
            Assert.Equal(s.Width / 2, s.ThreeD.BevelTopDepth, 1);
        }

        [Fact]
        public void OneClick3D_WithNothingSelected_Refuses()
        {
            var app = TestSlide.NewApp();
            // Apply needs a selection and throws without one.
            Assert.Throws<System.InvalidOperationException>(() => ShapeOneClick3DService.Apply(app));
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(1, 0)]
        [InlineData(2, 0)]
        [InlineData(0, 1)]
        [InlineData(1, 1)]
        [InlineData(2, 1)]
        public void Polyhedron_SolidIsOneThreeDShape_StickIsAGroupOfBallsAndRods(int kind, int mode)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);

            // Kinds 0, 1 and 2 are tetrahedron, cube and octahedron, and mode 0 is solid while
            // mode 1 is stick; either way only one top-level shape is added.
            var shape = Shape3DGeneratorService.InsertPolyhedron(
                app, (Shape3DGeneratorService.PolyhedronKind)kind, 480, 270, mode: (PolyhedronDisplayMode)mode);

            Assert.NotNull(shape);
            Assert.Equal(1, slide.Shapes.Count);
            if (mode == 0)
            {
                Assert.NotEqual(MsoShapeType.msoGroup, shape.Type);
                Assert.Equal(MsoTriState.msoTrue, shape.ThreeD.Visible);
                // The cube is a square extruded by its side; tetra and octa slope their faces with bevels.
                if (kind == 1)
                    Assert.Equal(100f, shape.ThreeD.Depth, 1);
                else
                    Assert.NotEqual(MsoBevelType.msoBevelNone, shape.ThreeD.BevelTopType);
            }
            else
            {
                // Vertices + edges: tetra 4 + 6, cube 8 + 12, octa 6 + 12.
                int[] parts = { 10, 20, 18 };
                Assert.Equal(MsoShapeType.msoGroup, shape.Type);
                // Stick mode groups one ball per vertex and one rod per edge, so a cube gives 8 +
                // 12 = 20 items.
                Assert.Equal(parts[kind], shape.GroupItems.Count);
            }
        }
    }
}
