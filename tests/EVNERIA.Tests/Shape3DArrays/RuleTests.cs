/*
 * Rule tests for the volume-selection, array, path, sphere, rotation-export and reference-sphere
 * jobs. Pure IsMatch checks run on sample points. Other tests pass option sets each job must
 * refuse with a given message, or make small runs whose shape, file or slide counts are checked.
 * The spike-growth case saves through the settings store and backs up and restores the file at the
 * path it reads.
 */
using System;
using System.Linq;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Shape3D.Mesh;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Shape3DArrays
{
    /// <summary>Rules and refusals the array, volume and export jobs rest on.</summary>
    [Collection("Shape3DArrays")]
    public class RuleTests
    {
        [Theory]
        [InlineData("Sphere", 30f, 0f, 0f, true)]
        [InlineData("Sphere", 0f, 51f, 0f, false)]
        [InlineData("Cube", 49f, -49f, 49f, true)]
        [InlineData("Cube", 51f, 0f, 0f, false)]
        [InlineData("Tetrahedron", 0f, 0f, 0f, true)]
        [InlineData("Tetrahedron", 28f, 28f, 28f, true)]
        [InlineData("Tetrahedron", -28f, -28f, -28f, false)]
        public void VolumeMatch_PointAgainstEachShape(string mode, float x, float y, float z, bool inside)
        {
            // With Size 50 the sphere keeps (30,0,0) and drops (0,51,0), and the cube keeps 49 on
            // every axis but drops 51 on one. The tetrahedron keeps the origin and (28,28,28) but
            // not (-28,-28,-28).
            var o = new VolumeSelectionOptions { Mode = Parse<VolumeSelectionMode>(mode), Size = 50f, SizeX = 100f, SizeY = 100f, SizeZ = 100f };
            Assert.Equal(inside, Shape3DVolumeSelectionService.IsMatch(new VolumeSelectionSample { X = x, Y = y, Z = z }, o));
        }

        [Theory]
        [InlineData(20f, true)]
        [InlineData(35f, false)]
        [InlineData(5f, false)]
        public void VolumeMatch_HollowSphereKeepsOnlyTheShell(float distance, bool inside)
        {
            var o = new VolumeSelectionOptions { Mode = VolumeSelectionMode.Sphere, Size = 30f, InnerRadius = 10f };
            // Outer radius 30 and inner radius 10 leave a shell: 20 matches, 35 is outside and 5
            // falls in the hollow.
            Assert.Equal(inside, Shape3DVolumeSelectionService.IsMatch(new VolumeSelectionSample { X = distance }, o));
        }

        [Theory]
        [InlineData(355f, 350f, 10f, true)]
        [InlineData(5f, 350f, 10f, true)]
        [InlineData(180f, 350f, 10f, false)]
        [InlineData(-30f, 320f, 340f, true)]
        [InlineData(360.2f, 0f, 0f, true)]
        public void VolumeMatch_RotationRangeWrapsThroughZero(float rx, float min, float max, bool inside)
        {
            var o = new VolumeSelectionOptions { Mode = VolumeSelectionMode.Rotation, UseRotationX = true, RxMin = min, RxMax = max };
            // The test expects angles to wrap: with 350 to 10 it keeps 355 and 5 but not 180, -30
            // counts as 330 inside 320 to 340, and 360.2 matches the 0 to 0 range.
            Assert.Equal(inside, Shape3DVolumeSelectionService.IsMatch(new VolumeSelectionSample { Rx = rx }, o));
        }

        [Theory]
        [InlineData("Sphere", "内半径不能大于外半径。")]
        [InlineData("BottomZ", "底边高度下限不能大于上限。")]
        [InlineData("Rotation", "请至少勾选一个旋转轴。")]
        public void VolumeSelect_InvalidRanges_AreRefused(string mode, string message)
        {
            var app = TestSlide.NewApp();
            var box = Kit.Box(TestSlide.Of(app), 10, 10);
            // One options set fails every mode: inner radius 20 exceeds Size 10, ZMin 5 exceeds
            // ZMax 1, and no rotation axis is ticked. Each mode is expected to report only its own
            // fault.
            var o = new VolumeSelectionOptions
            {
                Mode = Parse<VolumeSelectionMode>(mode), Size = 10f, InnerRadius = 20f, ZMin = 5f, ZMax = 1f,
                UseRotationX = false, UseRotationY = false, UseRotationZ = false
            };
            var ex = Assert.Throws<InvalidOperationException>(() =>
                Shape3DVolumeSelectionService.ApplySelection(app, new[] { new VolumeSelectionSample { Shape = box } }, o, false, out _));
            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void Array_OneCellGridOrEmptySelection_IsRefused()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // Nothing is selected yet, so the first refusal is for the empty selection.
            Assert.Equal("请先选中至少一个对象。", Assert.Throws<InvalidOperationException>(() =>
                Shape3DArrayService.CreateArray(app, new Shape3DArrayOptions())).Message);
            Kit.Box(slide, 10, 10).Select();
            // Counts of 0, 1 and -3 leave no axis above 1, so the one-cell grid is refused.
            Assert.Equal("阵列份数至少在一个方向上大于 1。", Assert.Throws<InvalidOperationException>(() =>
                Shape3DArrayService.CreateArray(app, new Shape3DArrayOptions { CountX = 0, CountY = 1, CountZ = -3 })).Message);
            // The box is still the only shape, so a refused array leaves no copies behind.
            Assert.Equal(1, slide.Shapes.Count);
        }

        [Fact]
        public void AlongLine_WithoutAPathOrWithoutObjects_IsRefused()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Kit.Box(slide, 10, 10).Select();
            // Only a box is selected, so the path check fails first; StartsWith leaves the rest of
            // the message free.
            Assert.StartsWith("请先选中一条路径", Assert.Throws<InvalidOperationException>(() =>
                Shape3DArrayExtendedService.CreateAlongLine(app, new PathDistributionOptions())).Message);
            // Selecting the line replaces the box in the selection, leaving a path with nothing to
            // distribute.
            slide.Shapes.AddLine(0, 0, 100, 0).Select();
            Assert.Equal("请至少选中一个要沿路径分布的对象。", Assert.Throws<InvalidOperationException>(() =>
                Shape3DArrayExtendedService.CreateAlongLine(app, new PathDistributionOptions())).Message);
        }

        [Fact]
        public void Sphere_BindHubWithoutHub_AndDistributeWithOneTemplate_AreRefused()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Kit.Box(slide, 10, 10, 10).Select();
            // A lone box with hub binding on and no hub is refused; the same single selection then
            // fails the two-object minimum of distribute mode.
            Assert.StartsWith("绑球跟随已开启", Assert.Throws<InvalidOperationException>(() =>
                SphereDistributionService.CreateFromOptions(app, new SphereDistributionOptions { BindHub = true })).Message);
            Assert.Equal("分布模式请选中至少 2 个对象。", Assert.Throws<InvalidOperationException>(() =>
                SphereDistributionService.CreateFromOptions(app,
                    new SphereDistributionOptions { BindHub = false, Mode = SphereDistributionMode.Distribute })).Message);
        }

        [Theory]
        [InlineData(false, 360f, "请至少勾选一种输出方式。")]
        [InlineData(true, 0f, "总角度不能为 0。")]
        public void RotationExport_NoOutputOrZeroAngle_IsRefused(bool slides, float angle, string message)
        {
            var app = TestSlide.NewApp();
            Kit.Box(TestSlide.Of(app), 10, 10).Select();
            var o = new Shape3DRotationExportOptions { CreateSlides = slides, TotalAngleDeg = angle };
            // The folder and file arguments are null, and the slide count must still be 1 after
            // the refusal.
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(() =>
                Shape3DRotationExportService.Run(app, o, null, null, null)).Message);
            Assert.Equal(1, app.ActivePresentation.Slides.Count);
        }

        [Fact]
        public void RotationExport_OnlyPngs_RestoresThePoseAndAddsNoSlides()
        {
            var app = TestSlide.NewApp();
            var box = Kit.Box(TestSlide.Of(app), 10, 10);
            box.ThreeD.RotationX = 20f;
            box.Select();
            // Each run gets a unique temp folder, removed in finally even when an assertion fails.
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "s3a_rx_" + Guid.NewGuid().ToString("N"));
            try
            {
                var r = Shape3DRotationExportService.Run(app, new Shape3DRotationExportOptions
                {
                    Axis = RotationAxis.X, TotalAngleDeg = 90, FrameCount = 3, CreateSlides = false, ExportPngSequence = true
                }, folder, null, null);

                // Three frames of a 90° turn on X give three PNGs and no slides, and the box's
                // RotationX is back at its starting 20.
                Assert.Equal(0, r.SlideCount);
                Assert.Equal(3, System.IO.Directory.GetFiles(folder).Length);
                Assert.Equal(1, app.ActivePresentation.Slides.Count);
                Assert.Equal(20f, box.ThreeD.RotationX, 1);
            }
            finally { if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true); }
        }

        [Fact]
        public void ReferenceSphere_OtherSlide_IsRefused()
        {
            var app = TestSlide.NewApp();
            // A SlideId one above the current slide's ID names a slide other than the one shown.
            var o = new MeshDistributionOptions { SlideId = TestSlide.Of(app).SlideID + 1 };
            Assert.Equal("请切换到设置模板/参考体时的那张幻灯片。", Assert.Throws<InvalidOperationException>(() =>
                Shape3DMeshDistributionService.CreateFromOptions(app, o)).Message);
        }

        [Theory]
        [InlineData("Full", 20)]
        [InlineData("UpperHemisphere", 10)]
        [InlineData("LowerHemisphere", 10)]
        public void ReferenceSphere_RegionKeepsItsPartOfTheSurface(string region, int expected)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // A 120 pt ball centred at (300,200) is the reference, and a 10 pt box is the
            // template.
            var reference = Kit.Ball(slide, 300, 200, 120);
            var template = Kit.Box(slide, 50, 50, 10);
            var o = new MeshDistributionOptions
            {
                SlideId = slide.SlideID, ReferenceShapeId = reference.Id, TemplateShapeIds = { template.Id },
                Count = 20, Region = Parse<MeshDistributionRegion>(region), GroupAfter = false
            };
            // Twenty copies cover the full surface, and either hemisphere is expected to keep half
            // of them, 10.
            Assert.Equal(expected, Shape3DMeshDistributionService.CreateFromOptions(app, o));
        }

        [Theory]
        [InlineData("Appear")]
        [InlineData("Elongate")]
        [InlineData("RadialFade")]
        public void SpikeGrowthSettings_ModeSurvivesSaveAndLoad(string name)
        {
            var mode = Parse<SphereSpikeGrowthMode>(name);
            string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ALVOFEN-LORVARA", "sphere_spike_growth_export.json");
            // The existing settings file is kept as bytes so the finally block can restore it, or
            // delete the file if there was none.
            byte[] kept = System.IO.File.Exists(file) ? System.IO.File.ReadAllBytes(file) : null;
            SphereSpikeGrowthExportOptions loaded;
            try
            {
                SphereSpikeGrowthExportOptionsStore.Save(new SphereSpikeGrowthExportOptions { Mode = mode, StartLengthPercent = 80, EndLengthPercent = 50 });
                loaded = SphereSpikeGrowthExportOptionsStore.LoadOrDefault();
            }
            finally
            {
                if (kept == null) System.IO.File.Delete(file); else System.IO.File.WriteAllBytes(file, kept);
            }
            // The asserts run after the restore, so a failure still leaves the original file in
            // place.
            Assert.Equal(mode, loaded.Mode);
            Assert.Equal(80f, loaded.StartLengthPercent);
            Assert.Equal(80f, loaded.EndLengthPercent);
        }

        /// <summary>
        /// Enum.Parse throws on a name the enum lacks, so a typo in InlineData fails the test.
        /// </summary>
        private static T Parse<T>(string name) => (T)Enum.Parse(typeof(T), name);
    }
}
