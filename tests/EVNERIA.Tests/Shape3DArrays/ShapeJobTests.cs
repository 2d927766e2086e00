/*
 * Runs the heavier 3D jobs end to end on a new PowerPoint app per test. The jobs covered are
 * rotation and spike-growth exports into temporary folders, the volume-selection form driven
 * through its buttons, the lathe, curve-lathe and sweep generators, path resampling, and the line
 * scissor session. Each test checks the shapes, files or selection the job leaves behind, and
 * folders are deleted and sessions ended in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Shape3DArrays
{
    /// <summary>Animation export, volume select, lathe, sweep and scissor jobs on the stand-in slide.</summary>
    [Collection("Shape3DArrays")]
    public class ShapeJobTests
    {
        [Fact]
        public void RotationExport_FourFrames_WritesPngsSlidesAndMp4()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Kit.Box(slide, 200, 150, 60).Select();
            string folder = Path.Combine(Path.GetTempPath(), "s3a_rot_" + Guid.NewGuid().ToString("N"));
            try
            {
                string mp4 = Path.Combine(folder, "rotation.mp4");
                // A full 360° turn on Y in four frames steps by 90°, so the frames sit at 0, 90,
                // 180 and 270.
                var r = Shape3DRotationExportService.Run(app, new Shape3DRotationExportOptions
                {
                    Axis = RotationAxis.Y, TotalAngleDeg = 360, FrameCount = 4,
                    CreateSlides = true, ExportPngSequence = true, ExportMp4 = true
                }, folder, null, mp4);

                Assert.Equal(4, r.SlideCount);
                // PNG names are numbered from 001 with three digits; GetFiles gives no fixed
                // order, so the names are sorted before comparing.
                Assert.Equal(new[] { "rot_001.png", "rot_002.png", "rot_003.png", "rot_004.png" },
                    Directory.GetFiles(folder, "*.png").Select(Path.GetFileName).OrderBy(x => x));
                // The MP4 is written at the path passed in and must not be empty.
                Assert.Equal(mp4, r.Mp4Path);
                Assert.True(new FileInfo(mp4).Length > 0);
                var pres = app.ActivePresentation;
                Assert.Equal(4, pres.Slides.Count);
                // The presentation ends with four slides, and the box on the last one carries the
                // 270° frame.
                Assert.Equal(270f, pres.Slides[4].Shapes[1].ThreeD.RotationY, 1);
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        [Fact]
        public void SpikeGrowth_Appear_TwoPerFrame_WritesOneFramePerStep()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var hub = Kit.Ball(slide, 300, 200, 120);
            var spike = Kit.Box(slide, 50, 50, 10);
            spike.Height = 40;
            // Spike and hub are selected together so the sphere job can bind six copies of the 40
            // pt spike to the hub at radius 60.
            Kit.Select(slide, spike, hub);
            SphereDistributionService.CreateFromOptions(app,
                new SphereDistributionOptions { Count = 6, RadiusPt = 60, BindHub = true, Mode = SphereDistributionMode.Copy });
            // The export runs with only the hub selected.
            hub.Select();
            string folder = Path.Combine(Path.GetTempPath(), "s3a_spk_" + Guid.NewGuid().ToString("N"));
            try
            {
                var r = SphereSpikeGrowthExportService.Run(app, new SphereSpikeGrowthExportOptions
                {
                    Mode = SphereSpikeGrowthMode.Appear, SpikesPerFrame = 2, StartFromEmpty = true,
                    CreateSlides = false, ExportPngSequence = true
                }, folder, null, null);

                Assert.Equal(6, r.SpikeCount);
                // Starting empty and adding 2 of the 6 spikes per frame gives frames with 0, 2, 4
                // and 6 spikes, so 4 frames and 4 PNGs.
                Assert.Equal(4, r.FrameCount);
                Assert.Equal(4, Directory.GetFiles(folder, "*.png").Length);
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        [Fact]
        public void VolumeSelect_DefaultSphere_SelectsTheCoreOfTheGrid()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // A 3x3 grid of 20 pt boxes 100 pt apart, listed row by row, so grid[4] is the centre
            // (x 1, y 1).
            var grid = (from y in Enumerable.Range(0, 3) from x in Enumerable.Range(0, 3)
                        select Kit.Box(slide, 100 + x * 100, 100 + y * 100, 20)).ToArray();
            Kit.Select(slide, grid);

            using (var form = new VolumeSelectionForm(app))
            {
                form.Show();
                // The button is found by its exact text; with the form's default sphere, only the
                // centre box is expected to be picked.
                Kit.Find<Button>(form, "选择").PerformClick();
                form.Close();
            }

            var picked = app.ActiveWindow.Selection.ShapeRange.Cast<Shape>().Select(s => s.Name).ToArray();
            Assert.Equal(new[] { grid[4].Name }, picked);
        }

        [Fact]
        public void Lathe_SinPreset_BuildsAGroupOfRings()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);

            int n = Shape3DGeneratorService.InsertLathe(app, 480, 270);

            // The default preset is expected to make more than two rings, all in one group centred
            // at x 480, where it was inserted.
            Assert.True(n > 2);
            var group = Assert.Single(slide.Shapes.Cast<Shape>());
            Assert.Equal(MsoShapeType.msoGroup, group.Type);
            Assert.Equal(480f, group.Left + group.Width / 2, 0);
        }

        [Fact]
        public void CurveLathe_FilledProfileAndAxis_RevolvesIntoRings()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var profile = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 320, 100, 60, 160);
            var axis = slide.Shapes.AddLine(300, 80, 300, 280);
            Kit.Select(slide, profile, axis);
            app.HWND = 1; // a main window, as the host gives PowerPoint's
            var user = new LatheRevolveMeasureOptions();
            // The job's dialog binds the selected profile and axis as it opens, raising PowerPoint's window (user32).
            Assert.True(LatheRevolveBindingService.TryCaptureProfileAndAxisFromSelection(app, user, out _));

            // The revolve options come from the same user options the binding step filled in.
            int n = CurveGeneratorService.LatheFromSelection(app, user.ToRevolveOptions(), user);

            Assert.True(n > 2);
            var group = slide.Shapes.Cast<Shape>().Single(s => s.Type == MsoShapeType.msoGroup);
            // Rings reach the profile's far edge (80 pt from the axis) and are centred on the axis.
            Assert.Equal(160f, group.Width, 0);
            Assert.Equal(300f, group.Left + group.Width / 2, 0);
        }

        [Fact]
        public void CurveSweep_RodOnly_TurnsThePathIntoA3DRod()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var fb = slide.Shapes.BuildFreeform(MsoEditingType.msoEditingAuto, 100, 100);
            fb.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, 200, 180);
            fb.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, 320, 120);
            var path = fb.ConvertToShape();
            path.Fill.Visible = MsoTriState.msoFalse;
            path.Select();

            // The unfilled three-node path is expected to become one new shape with 3D on; 6f is
            // the second argument.
            int n = CurveGeneratorService.SweepRodFromSelection(app, 6f);

            Assert.Equal(1, n);
            var rod = slide.Shapes.Cast<Shape>().Last();
            Assert.Equal(MsoTriState.msoTrue, rod.ThreeD.Visible);
        }

        [Fact]
        public void CurveSweep_ProfileAlongPath_StacksSlicesOnThePath()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var fb = slide.Shapes.BuildFreeform(MsoEditingType.msoEditingAuto, 100, 100);
            fb.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, 250, 160);
            fb.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, 400, 120);
            var path = fb.ConvertToShape();
            path.Fill.Visible = MsoTriState.msoFalse;
            var profile = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 20, 20, 30, 30);
            Kit.Select(slide, path, profile);
            var options = new CurveSweepOptions { GroupAfter = true };
            options.EnsureDefaultStops();
            // Binding reads the selection and records which shape is the path and which is the
            // profile, checked below by ID.
            CurveSweepBindingService.TrySyncBindingsFromSelection(app, options);

            int n = CurveGeneratorService.ProfileSweepFromOptions(app, options);

            Assert.Equal(path.Id, options.PathSourceShapeId);
            Assert.Equal(profile.Id, options.ProfileSourceShapeId);
            Assert.True(n > 10);
            var group = slide.Shapes.Cast<Shape>().Single(s => s.Type == MsoShapeType.msoGroup);
            Assert.Equal(n, group.GroupItems.Count);
            // Three shapes remain: the path, the profile and the group of slices.
            Assert.Equal(3, slide.Shapes.Count);
            // The slices run from the path's first node to its last, not offset by the path's own Left/Top.
            var slices = group.GroupItems.Cast<Shape>().OrderBy(s => s.Id).ToList();
            Assert.Equal(100f, slices[0].Left + slices[0].Width / 2, 0);
            Assert.Equal(100f, slices[0].Top + slices[0].Height / 2, 0);
            Assert.Equal(400f, slices[n - 1].Left + slices[n - 1].Width / 2, 0);
            Assert.Equal(120f, slices[n - 1].Top + slices[n - 1].Height / 2, 0);
        }

        [Fact]
        public void PathResample_StraightLine_PlacesPointsOneSpacingApart()
        {
            var points = ShapeCurvePathSampler.ResamplePolylinePath(new[] { (0f, 0f), (100f, 0f) }, 10f);

            // A 100 pt line at 10 pt spacing gives 11 points, 0 to 100 inclusive; rounding to two
            // decimals absorbs float drift.
            Assert.Equal(Enumerable.Range(0, 11).Select(i => i * 10f), points.Select(p => (float)Math.Round(p.x, 2)));
        }

        [Fact]
        public void VolumeSelect_InvertThenDelete_KeepsOnlyTheCore()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var grid = (from y in Enumerable.Range(0, 3) from x in Enumerable.Range(0, 3)
                        select Kit.Box(slide, 100 + x * 100, 100 + y * 100, 20)).ToArray();
            Kit.Select(slide, grid);

            using (var form = new VolumeSelectionForm(app))
            {
                form.Show();
                Kit.Find<Button>(form, "选择").PerformClick();
                Kit.Find<Button>(form, "反选").PerformClick();
                // After inverting, the 8 outer boxes are selected, so delete leaves only the
                // centre.
                Assert.Equal(8, app.ActiveWindow.Selection.ShapeRange.Count);
                Kit.Find<Button>(form, "删除").PerformClick();
                form.Close();
            }

            var left = Assert.Single(slide.Shapes.Cast<Shape>());
            Assert.Equal(grid[4].Name, left.Name);
        }

        [Fact]
        public void LineScissor_CutAtTheMarker_SplitsTheLine()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var line = slide.Shapes.AddLine(100, 200, 400, 200);
            line.Select();
            try
            {
                LineScissorSession.Activate(app);
                // Activate adds a marker shape carrying the scissor tag; every other shape reads
                // that tag as an empty string.
                var marker = slide.Shapes.Cast<Shape>().Single(s => s.Tags["EVNERIA_LINE_SCISSOR_MARK"] != "");
                // The marker is centred at (250,200), the middle of the line running from x 100 to
                // 400.
                marker.Left = 250 - marker.Width / 2;
                marker.Top = 200 - marker.Height / 2;
                // The line is selected again after the marker is moved and before the cut.
                line.Select();

                Assert.True(LineScissorSession.TryExecuteCutCommand(app));
            }
            finally { LineScissorSession.Deactivate(app); }

            // Filtering on an empty tag leaves out the marker; the cut is expected to leave two
            // line pieces.
            var lines = slide.Shapes.Cast<Shape>().Where(s => s.Tags["EVNERIA_LINE_SCISSOR_MARK"] == "").ToList();
            Assert.Equal(2, lines.Count);
        }
    }
}
