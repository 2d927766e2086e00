using System;
using System.Linq;
using EVNERIA.Services.Lattice;
using EVNERIA.Services.PlaneSubdivide;
using Microsoft.Office.Core;
using Xunit;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Builders
{
    [Collection("Builders")]
    public class LatticeAndPlaneTests
    {
        /// <summary>Lattice job, dialog confirmed: a 4×4×3 simple cubic lattice (fast mode) grouped and selected.</summary>
        [Fact]
        public void Lattice_DialogConfirmed_GroupsSpheresAndRods()
        {
            var app = TestSlide.NewApp();
            LatticeStyleStore.Save(new LatticeOptions());

            using (new ModalAnswerer())
                LatticeBuilderService.RunWithDialog(app);

            Shape group = app.ActiveWindow.Selection.ShapeRange[1];
            Assert.Equal(MsoShapeType.msoGroup, group.Type);
            var items = group.GroupItems.Cast<Shape>().ToList();
            Assert.Equal(48, items.Count(s => s.AutoShapeType == MsoAutoShapeType.msoShapeOval));
            Assert.Contains(items, s => s.AutoShapeType == MsoAutoShapeType.msoShapeRectangle);
            Assert.Equal(1, TestSlide.Of(app).Shapes.Count);
        }

        /// <summary>Atom caps: 3D spheres stop at 200 atoms, the fast flat mode at 500, before anything is drawn.</summary>
        [Theory]
        [InlineData(false, 6, true)]
        [InlineData(true, 6, false)]
        [InlineData(true, 8, true)]
        public void Lattice_AtomCapDependsOnMode(bool fast, int edge, bool throws)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var opt = new LatticeOptions { Columns = edge, Rows = edge, Layers = edge, FastMode = fast, KeepSticks = false };

            var ex = Record.Exception(() => LatticeBuilderService.GenerateOnSlide(slide, opt));

            Assert.Equal(throws, ex is InvalidOperationException);
            Assert.Equal(throws ? 0 : 1, slide.Shapes.Count);
        }

        /// <summary>A 2×2×2 simple cubic cell gets a rod on each of its 12 edges and none across a face.</summary>
        [Fact]
        public void Lattice_SimpleCubicBondsOnlyNeighbours()
        {
            var scene = LatticeGeometry.Build(new LatticeOptions { Columns = 2, Rows = 2, Layers = 2, KeepSticks = true });

            Assert.Equal(12, scene.Bonds.Count);
        }

        /// <summary>Plane subdivision job, dialog confirmed: a flat 4×4 grid of straight-edged face triangles, rods and vertex spheres.</summary>
        [Fact]
        public void PlaneSubdivide_DialogConfirmed_BuildsStraightFacesRodsAndSpheres()
        {
            var app = TestSlide.NewApp();
            PlaneSubdivideStyleStore.Save(new PlaneSubdivideOptions());

            using (new ModalAnswerer())
                PlaneSubdivideBuilderService.RunWithDialog(app);

            Shape group = app.ActiveWindow.Selection.ShapeRange[1];
            var items = group.GroupItems.Cast<Shape>().ToList();
            var faces = items.Where(s => s.Type == MsoShapeType.msoFreeform).ToList();
            Assert.Equal(32, faces.Count);
            Assert.All(faces, f => Assert.All(f.Nodes.Cast<ShapeNode>().Skip(1), n => Assert.Equal(MsoSegmentType.msoSegmentLine, n.SegmentType)));
            Assert.All(faces, f => Assert.Equal(70f, f.Width, 1));
            Assert.Equal(25, items.Count(s => s.AutoShapeType == MsoAutoShapeType.msoShapeOval));
            Assert.Equal(40, items.Count(s => s.AutoShapeType == MsoAutoShapeType.msoShapeRectangle));
        }

        [Fact]
        public void PlaneSubdivide_TooManySpheres_ThrowsBeforeDrawing()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var opt = new PlaneSubdivideOptions { SegmentsX = 32, SegmentsY = 32, KeepFaceFill = false };

            Assert.Throws<InvalidOperationException>(() => PlaneSubdivideBuilderService.GenerateOnSlide(slide, opt, app));
            Assert.Equal(0, slide.Shapes.Count);
        }
    }
}
