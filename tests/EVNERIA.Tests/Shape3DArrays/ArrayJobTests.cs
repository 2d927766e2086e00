/*
 * Runs the array and distribution services on live slides: grid arrays, placement along lines and
 * polylines, orbits, progressive fills, spike spheres and mesh distributions on a reference ball.
 * Each test builds its shapes with Kit and either selects them or passes their ids. It then calls
 * one service and checks the returned count and where the shapes end up, reading a centre as Left
 * + Width/2 and Top + Height/2. The shared Shape3DArrays collection keeps xUnit from running these
 * tests in parallel with each other.
 */
using System;
using System.Linq;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Shape3DArrays
{
    /// <summary>The array and distribution jobs, called as their ribbon callbacks call them with the options their dialogs return.</summary>
    [Collection("Shape3DArrays")]
    public class ArrayJobTests
    {
        [Fact]
        public void QuickArray_UnifiedScaleTwo_MakesSevenCopies()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Kit.Box(slide, 100, 100).Select();

            // Two places per axis on three axes makes 8 places. The original fills one, so 7
            // copies are made, and GroupAfter leaves a single group of 8.
            var options = new Shape3DArrayOptions { Scale = 2, CountX = 2, CountY = 2, CountZ = 2, DepthPt = 10, GroupAfter = true };
            int n = Shape3DArrayService.CreateArray(app, options);

            Assert.Equal(7, n);
            var group = Assert.Single(slide.Shapes.Cast<Shape>());
            Assert.Equal(MsoShapeType.msoGroup, group.Type);
            Assert.Equal(8, group.GroupItems.Count);
        }

        [Fact]
        public void AdvancedArray_CountsPerAxis_AreKept()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Kit.Box(slide, 100, 100).Select();

            // Only X repeats: 3 places along X means 2 new copies. No spacing is set in the
            // options, and the lefts are expected to step by 40 pt from 100.
            var options = new Shape3DArrayOptions { CountX = 3, CountY = 1, CountZ = 1, GroupAfter = false };
            int n = Shape3DArrayService.CreateArray(app, options);

            Assert.Equal(2, n);
            var lefts = slide.Shapes.Cast<Shape>().Select(s => s.Left).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { 100f, 140f, 180f }, lefts);
        }

        [Fact]
        public void AlongLine_FivePlaces_EndsOnThePathEnds()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var line = slide.Shapes.AddLine(100, 300, 500, 300);
            var box = Kit.Box(slide, 50, 50, 20);
            Kit.Select(slide, line, box);

            // Count 5 spreads five boxes from end to end of the 400 pt line, 100 pt apart. The
            // five include the selected box itself, as n and the shape count both show.
            int n = Shape3DArrayExtendedService.CreateAlongLine(app,
                new PathDistributionOptions { Count = 5, GroupAfter = false }, groupAfter: false);

            Assert.Equal(5, n);
            var centers = slide.Shapes.Cast<Shape>().Where(s => s.Type != MsoShapeType.msoLine)
                .Select(s => s.Left + s.Width / 2).OrderBy(x => x).ToArray();
            Assert.Equal(5, centers.Length);
            Assert.Equal(100f, centers[0], 0);
            Assert.Equal(500f, centers[4], 0);
        }

        [Fact]
        public void AlongLine_PathLineInAGroup_EndsOnThePathEnds()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var line = slide.Shapes.AddLine(100, 300, 500, 300);
            var label = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 280, 320, 40, 20);
            var group = slide.Shapes.Range(new object[] { line.Name, label.Name }).Group();
            var box = Kit.Box(slide, 50, 50, 20);
            Kit.Select(slide, group, box);

            int n = Shape3DArrayExtendedService.CreateAlongLine(app,
                new PathDistributionOptions { Count = 5, GroupAfter = false }, groupAfter: false);

            // A grouped line's Left/Top are slide positions, as PowerPoint reports them.
            Assert.Equal(5, n);
            // The path group is the only group left on the slide, so filtering it out leaves the
            // five boxes, which must all lie on the line at y = 300.
            var centers = slide.Shapes.Cast<Shape>().Where(s => s.Type != MsoShapeType.msoGroup)
                .Select(s => (x: s.Left + s.Width / 2, y: s.Top + s.Height / 2)).OrderBy(c => c.x).ToArray();
            Assert.Equal(5, centers.Length);
            Assert.Equal(100f, centers[0].x, 0);
            Assert.Equal(500f, centers[4].x, 0);
            Assert.All(centers, c => Assert.Equal(300f, c.y, 0));
        }

        [Fact]
        public void AlongLine_WithoutCopyFill_TwoObjectsSitOnThePathEnds()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var line = slide.Shapes.AddLine(100, 300, 500, 300);
            var a = Kit.Box(slide, 50, 50, 20);
            var b = Kit.Box(slide, 80, 50, 20);
            Kit.Select(slide, line, a, b);

            // With CopyFill off nothing is copied: the two selected boxes are moved onto the two
            // path ends. Count 5 is not reached, so n is 2.
            int n = Shape3DArrayExtendedService.CreateAlongLine(app,
                new PathDistributionOptions { Count = 5, CopyFill = false, GroupAfter = false }, groupAfter: false);

            Assert.Equal(2, n);
            var centers = new[] { a, b }.Select(s => s.Left + s.Width / 2).OrderBy(x => x).ToArray();
            Assert.Equal(100f, centers[0], 0);
            Assert.Equal(500f, centers[1], 0);
        }

        [Fact]
        public void AlongLine_FourVertexPolyline_PlacesCopiesOnItsCorners()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // The freeform zigzags through four vertices, (100,300), (200,100), (300,300) and
            // (400,100), and four places are expected to land on them.
            var b = slide.Shapes.BuildFreeform(MsoEditingType.msoEditingCorner, 100, 300);
            b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, 200, 100);
            b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, 300, 300);
            b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, 400, 100);
            var path = b.ConvertToShape();
            var box = Kit.Box(slide, 50, 50, 20);
            Kit.Select(slide, path, box);

            int n = Shape3DArrayExtendedService.CreateAlongLine(app,
                new PathDistributionOptions { Count = 4, GroupAfter = false }, groupAfter: false);

            Assert.Equal(4, n);
            var centers = slide.Shapes.Cast<Shape>().Where(s => s.Type != MsoShapeType.msoFreeform)
                .Select(s => (x: s.Left + s.Width / 2, y: s.Top + s.Height / 2)).OrderBy(c => c.x).ToArray();
            var corners = new[] { (x: 100f, y: 300f), (x: 200f, y: 100f), (x: 300f, y: 300f), (x: 400f, y: 100f) };
            // Sorted by x, each centre is paired with its corner and must lie within 2 pt of it on
            // both axes.
            Assert.All(corners.Zip(centers, (k, c) => Math.Max(Math.Abs(k.x - c.x), Math.Abs(k.y - c.y))), d => Assert.InRange(d, 0f, 2f));
        }

        [Fact]
        public void Orbit_FourCopiesAroundZ_SitOneRadiusFromTheCentre()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Kit.Box(slide, 200, 200, 20).Select();

            // GroupAfter is not set here, yet the test expects a single group on the slide
            // afterwards.
            int n = Shape3DArrayExtendedService.CreateOrbit(app,
                new OrbitDistributionOptions { Axis = Shape3DArrayExtendedService.OrbitAxis.Z, Count = 4, RadiusPt = 60 });

            Assert.Equal(4, n);
            var group = Assert.Single(slide.Shapes.Cast<Shape>());
            foreach (Shape s in group.GroupItems)
            {
                // The box at (200, 200) with size 20 has its centre at (210, 210), the orbit
                // centre; each member must sit 60 pt from it, the radius.
                float dx = s.Left + s.Width / 2 - 210, dy = s.Top + s.Height / 2 - 210;
                Assert.Equal(60f, (float)Math.Sqrt(dx * dx + dy * dy), 0);
            }
        }

        [Fact]
        public void Progressive_TwoSelectedFilledToFour_CopiesTouchWithTheGap()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = Kit.Box(slide, 100, 200, 20);
            var b = Kit.Box(slide, 130, 200, 20);
            Kit.Select(slide, a, b);

            // The boxes a at 100 and b at 130, each 20 wide, are filled out to four places. Each
            // left is 20 + 5 = 25 past the previous one, giving 100, 125, 150 and 175. So b moves
            // in from 130, and 2 copies are made.
            int n = Shape3DArrayExtendedService.CreateProgressive(app,
                new ProgressiveDistributionOptions { Count = 4, StepXPt = 5, StepYPt = 0, StepZPt = 0, GroupAfter = false });

            Assert.Equal(2, n);
            var lefts = slide.Shapes.Cast<Shape>().Select(s => s.Left).OrderBy(x => x).ToArray();
            Assert.Equal(4, lefts.Length);
            Assert.Equal(new[] { 100f, 125f, 150f, 175f }, lefts);
        }

        [Fact]
        public void Progressive_TwoSelectedFilledToFour_GroupsAllFour()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = Kit.Box(slide, 100, 200, 20);
            var b = Kit.Box(slide, 130, 200, 20);
            Kit.Select(slide, a, b);

            Shape3DArrayExtendedService.CreateProgressive(app,
                new ProgressiveDistributionOptions { Count = 4, StepXPt = 5, StepYPt = 0, StepZPt = 0, GroupAfter = true });

            // With GroupAfter set, the two selected boxes and both copies end up in one group of
            // four.
            var group = Assert.Single(slide.Shapes.Cast<Shape>());
            Assert.Equal(4, group.GroupItems.Count);
        }

        [Fact]
        public void Sphere_BoundToHub_PlacesCountSpikesOnTheHub()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var hub = Kit.Ball(slide, 300, 200, 120);
            var spike = Kit.Box(slide, 50, 50, 10);
            spike.Height = 40;
            Kit.Select(slide, spike, hub);

            // Six spikes are reported and the slide ends with seven shapes: the hub and six
            // spikes, with no template left over beside them.
            int n = SphereDistributionService.CreateFromOptions(app,
                new SphereDistributionOptions { Count = 6, RadiusPt = 60, BindHub = true, Mode = SphereDistributionMode.Copy });

            Assert.Equal(6, n);
            Assert.Equal(7, slide.Shapes.Count);
        }

        [Fact]
        public void ReferenceSphere_SurfaceMode_PlacesCountCopies()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var reference = Kit.Ball(slide, 300, 200, 120);
            var template = Kit.Box(slide, 50, 50, 10);
            // The shapes are named by slide and shape ids rather than by the selection; the
            // reference is the 120 pt ball centred at (300, 200).
            var options = new EVNERIA.Services.Shape3D.Mesh.MeshDistributionOptions
            {
                SlideId = slide.SlideID,
                ReferenceShapeId = reference.Id,
                TemplateShapeIds = { template.Id },
                Count = 8,
                GroupAfter = false
            };

            int n = Shape3DMeshDistributionService.CreateFromOptions(app, options);

            Assert.Equal(8, n);
        }

        [Fact]
        public void ReferenceSphere_VolumeSurfaceDenseBias_PushesCopiesFurtherOutTheFurtherItGoes()
        {
            // Builds a fresh slide on each call with the same seed of 7, so the two runs differ
            // only in DensityBias. It returns the mean front-view distance of the copies from the
            // ball's centre.
            double MeanDistance(float bias)
            {
                var app = TestSlide.NewApp();
                var slide = TestSlide.Of(app);
                var reference = Kit.Ball(slide, 300, 200, 120);
                var template = Kit.Box(slide, 50, 50, 10);
                Shape3DMeshDistributionService.CreateFromOptions(app, new EVNERIA.Services.Shape3D.Mesh.MeshDistributionOptions
                {
                    SlideId = slide.SlideID, ReferenceShapeId = reference.Id, TemplateShapeIds = { template.Id },
                    Mode = EVNERIA.Services.Shape3D.Mesh.MeshDistributionMode.Volume,
                    Pattern = EVNERIA.Services.Shape3D.Mesh.MeshDistributionPattern.Random,
                    Count = 40, DensityBias = bias, UseRandomSeed = true, RandomSeed = 7, GroupAfter = false
                });
                // Skip(2) passes over the ball and the template, the first two shapes added.
                return slide.Shapes.Cast<Shape>().Skip(2)
                    .Average(s => Math.Sqrt(Math.Pow(s.Left + s.Width / 2 - 300, 2) + Math.Pow(s.Top + s.Height / 2 - 200, 2)));
            }

            // A bias of 1 must place copies further out on average than a bias of 0.6.
            Assert.True(MeanDistance(1f) > MeanDistance(0.6f));
        }

        [Fact]
        public void ReferenceSphere_VolumeLattice_UpperHalfReachesTheOuterShell()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var reference = Kit.Ball(slide, 300, 200, 120);
            var template = Kit.Box(slide, 50, 50, 10);
            Shape3DMeshDistributionService.CreateFromOptions(app, new EVNERIA.Services.Shape3D.Mesh.MeshDistributionOptions
            {
                SlideId = slide.SlideID, ReferenceShapeId = reference.Id, TemplateShapeIds = { template.Id },
                Mode = EVNERIA.Services.Shape3D.Mesh.MeshDistributionMode.Volume,
                Pattern = EVNERIA.Services.Shape3D.Mesh.MeshDistributionPattern.PoissonDisk,
                Region = EVNERIA.Services.Shape3D.Mesh.MeshDistributionRegion.UpperHemisphere,
                Count = 40, GroupAfter = false
            });

            // A point of the upper half ball beyond 0.85 of the radius (51 pt) from the centre, seen from the front.
            Assert.Contains(slide.Shapes.Cast<Shape>().Skip(2),
                s => Math.Sqrt(Math.Pow(s.Left + s.Width / 2 - 300, 2) + Math.Pow(s.Top + s.Height / 2 - 200, 2)) > 51);
        }

        [Fact]
        public void SpikeNormalDebug_CopiesTemplateAroundTheHub()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var hub = Kit.Ball(slide, 300, 200, 100);
            var spike = Kit.Box(slide, 50, 50, 10);
            spike.Height = 30;

            // The debug run takes the template and hub by id without any selection, and reports
            // one copy for each step of Count.
            int n = SpikeNormalOrientDebugService.Run(app, new SpikeNormalOrientDebugService.Options
            {
                TemplateShapeId = spike.Id,
                HubShapeId = hub.Id,
                SlideId = slide.SlideID,
                Count = 5
            });

            Assert.Equal(5, n);
        }
    }
}
