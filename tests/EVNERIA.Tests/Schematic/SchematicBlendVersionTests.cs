/*
 * Drives the blend, invert, light-path and slide-version services on a live PowerPoint slide, and
 * checks their results by exporting pixels or by reading shapes and version lists. Dialogs are
 * answered by ModalAnswerer. Its fill action sets a form's private controls by reflection before
 * the form is accepted, so field names such as _opacity, _txtNote and _timeline must match the
 * forms. Stack builds the two-layer fixture that the blend tests share. The other tests each set
 * up their own slide.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using static EVNERIA.Tests.Schematic.SchematicFormKit;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Schematic
{
    /// <summary>Blend modes, invert, the light path beam and the slide versions.</summary>
    [Collection("Schematic")]
    public class SchematicBlendVersionTests
    {
        /// <summary>The gradient picture with a flat grey picture (128) on top of it, in the same box; both selected.</summary>
        private static (Application app, Slide slide, Bitmap basePx) Stack()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var bottom = SchematicTestKit.AddPicture(slide);
            Shape top;
            // The grey layer has the same pixel size as the default gradient picture and is placed
            // at the bottom picture's Left and Top, so the two layers overlap exactly.
            using (var grey = new Bitmap(120, 90))
            {
                using (var g = Graphics.FromImage(grey)) g.Clear(Color.FromArgb(128, 128, 128));
                top = SchematicTestKit.AddPicture(slide, grey, bottom.Left, bottom.Top);
            }
            slide.Shapes.Range(new[] { bottom.Name, top.Name }).Select();
            // The base pixels are read before any blend runs, so each test compares its result
            // with the untouched lower layer.
            return (app, slide, SchematicTestKit.Pixels(bottom));
        }

        /// <summary>
        /// The second row uses a lower-case mode name, and the parse is still expected to accept
        /// it.
        /// </summary>
        [Theory]
        [InlineData("btnSchematicBlend_Multiply", -1)]
        [InlineData("btnSchematicBlend_screen", 1)]
        public void BlendMode_FromControlId_DarkensOrLightensTheBase(string controlId, int sign)
        {
            var (app, slide, basePx) = Stack();
            Assert.True(SchematicBlendService.TryParseModeFromControlId(controlId, out var mode));
            // Full opacity and fill: the panel otherwise starts from the session's last values.
            using (new ModalAnswerer(f => Field<NumericUpDown>(f, "_opacity").Value = Field<NumericUpDown>(f, "_fill").Value = 100))
                SchematicBlendService.ShowBlendPanel(app, mode);

            // Index 1 is the second shape once the panel finishes. Its pixel at (60, 10) lies in
            // the gradient above the green square, where the base is about R 127, G 40, B 128 (sum
            // 295), so a grey-128 multiply must lower that sum and screen must raise it.
            var result = SchematicTestKit.Shapes(slide)[1];
            using (var px = SchematicTestKit.Pixels(result))
            {
                Color b = basePx.GetPixel(60, 10), r = px.GetPixel(60, 10);
                // Only the sign of the change in the channel sum is checked, so the exact blend
                // formula does not matter here.
                Assert.Equal(sign, Math.Sign((r.R + r.G + r.B) - (b.R + b.G + b.B)));
            }
        }

        /// <summary>
        /// A numeric suffix is accepted, and 2 maps to Multiply. An unknown name, a wrong prefix or
        /// null all fail and leave the mode at Normal.
        /// </summary>
        [Theory]
        [InlineData("btnSchematicBlend_2", true, "Multiply")]
        [InlineData("btnSchematicBlend_Nonsense", false, "Normal")]
        [InlineData("btnBlend_Multiply", false, "Normal")]
        [InlineData(null, false, "Normal")]
        public void BlendMode_ControlIdRule(string controlId, bool ok, string expected)
        {
            Assert.Equal(ok, SchematicBlendService.TryParseModeFromControlId(controlId, out var mode));
            Assert.Equal(expected, mode.ToString());
        }

        [Fact]
        public void BlendOpacity_ZeroOpacity_MakesTheUpperLayerClear()
        {
            var (app, slide, _) = Stack();
            // Passing null opens the panel with no preset mode. Only the opacity is set, and zero
            // must give a fully transparent pixel in the upper layer.
            using (new ModalAnswerer(f => Field<NumericUpDown>(f, "_opacity").Value = 0))
                SchematicBlendService.ShowBlendPanel(app, null);

            using (var px = SchematicTestKit.Pixels(SchematicTestKit.Shapes(slide)[1]))
                Assert.Equal(0, px.GetPixel(60, 10).A);
        }

        [Fact]
        public void BlendInvert_InvertsColours()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            SchematicTestKit.AddPicture(slide).Select();

            SchematicBlendService.Invert(app);

            // Single shows that invert changes the picture in place instead of adding a shape, and
            // the tag records which effect was applied.
            var pic = SchematicTestKit.Shapes(slide).Single();
            Assert.Equal("invert", pic.Tags["EVNERIA_SCHEMATIC_FX"]);
            // Pixel (60, 45) lies inside the lime square (x 40 to 80, y 30 to 60), so inverting
            // (0, 255, 0) must give (255, 0, 255).
            using (var px = SchematicTestKit.Pixels(pic))
                Assert.Equal(Color.FromArgb(255, 0, 255).ToArgb(), px.GetPixel(60, 45).ToArgb());
        }

        [Fact]
        public void BlendMode_OnePicture_Throws()
        {
            var app = TestSlide.NewApp();
            SchematicTestKit.AddPicture(TestSlide.Of(app)).Select();
            // Blending needs at least two selected pictures, so a single picture must throw.
            Assert.Throws<InvalidOperationException>(() => SchematicBlendService.ShowBlendPanel(app, SchematicBlendMode.Multiply));
        }

        [Fact]
        public void LightPath_StraightLine_AddsBeamPicture()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var line = slide.Shapes.AddLine(100, 200, 500, 200);
            line.Select();
            // There is no fill action, so the dialog is accepted with its default settings.
            using (new ModalAnswerer())
                SchematicLightPathService.RunDialog(app);

            // Skip(1) drops the original line, which is the first shape, and keeps everything the
            // job added after it.
            var added = SchematicTestKit.Shapes(slide).Skip(1).ToList();
            Assert.NotEmpty(added);
            var beam = added.First(s => s.Type == MsoShapeType.msoPicture);
            // The beam must cover x 100 to 500, and its vertical centre must lie within 2 pt of
            // the line's y of 200.
            Assert.True(beam.Left <= 100 && beam.Left + beam.Width >= 500, "the beam spans the line");
            Assert.InRange(beam.Top + beam.Height / 2, 198f, 202f);
        }

        [Fact]
        public void LightPath_NothingLineLike_Throws()
        {
            var app = TestSlide.NewApp();
            TestSlide.Of(app).Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 10, 10, 50, 50).Select();
            // A rectangle is not taken as a path, so the job must throw.
            Assert.Throws<InvalidOperationException>(() => SchematicLightPathService.RunDialog(app));
        }

        [Fact]
        public void SlideVersions_SaveChangeRestore()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var box = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 100, 80, 60);
            box.Name = "Box";

            // The fill types a note, clicks the button that stores the current page as a version,
            // then closes the manager.
            using (new ModalAnswerer(f =>
            {
                Field<TextBox>(f, "_txtNote").Text = "first";
                Click(f, "存当前版");
                f.Close();
            }))
                SchematicSlideVersionService.RunManagerDialog(app);

            var v = Assert.Single(SchematicSlideVersionService.ListVersions(app));
            Assert.Equal("first", v.Note);
            Assert.Equal(1, v.ShapeCount);

            // This moves one shape and adds an oval, so the diff against the saved version must
            // report the added shape as +1.
            box.Left = 300;
            slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 10, 10, 20, 20);
            Assert.Contains("+1", SchematicSlideVersionService.DiffVersionAgainstCurrent(slide, v).ShortText);

            // The second pass selects the saved version in the timeline and clicks the restore
            // button. Any message box the restore shows is answered with Yes.
            using (new ModalAnswerer(f =>
            {
                Field<EVNERIA.UI.SchematicSlideVersionTimeline>(f, "_timeline").SelectVersionId(v.Id);
                Click(f, "恢复此版");
                f.Close();
            }, DialogResult.Yes))
                SchematicSlideVersionService.RunManagerDialog(app);

            // The oval is gone and Box is back at Left 100, to one decimal place.
            var restored = Assert.Single(SchematicTestKit.Shapes(slide));
            Assert.Equal("Box", restored.Name);
            Assert.Equal(100f, restored.Left, 1);
            // The restore kept the page as it was just before as another version.
            Assert.Equal(2, SchematicSlideVersionService.ListVersions(app).Count);
        }

        [Fact]
        public void SlideVersions_RestoreOntoEmptyPage()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 100, 80, 60).Name = "Box";
            // The version is saved directly through the service, without the manager dialog.
            var v = SchematicSlideVersionService.SaveCurrentVersion(app, "first");
            SchematicTestKit.Shapes(slide).Single().Delete();

            // There is no fill, and every message box the restore shows gets Yes.
            using (new ModalAnswerer(null, DialogResult.Yes))
                Assert.True(SchematicSlideVersionService.RestoreVersion(app, v.Id));

            Assert.Equal("Box", Assert.Single(SchematicTestKit.Shapes(slide)).Name);
        }

        [Fact]
        public void SlideVersionDiff_Rules()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 100, 80, 60);
            a.Name = "A";
            var before = SchematicSlideVersionSnapshot.Capture(slide);

            // Two captures of an unchanged slide must compare as identical. The two string
            // arguments are labels that these assertions don't check.
            Assert.True(SchematicSlideVersionSnapshot.Diff(before, SchematicSlideVersionSnapshot.Capture(slide), "x", "y").IsIdentical);
            // A 0.04 pt shift is below the comparison's rounding and must still count as
            // identical.
            a.Left += 0.04f;
            Assert.True(SchematicSlideVersionSnapshot.Diff(before, SchematicSlideVersionSnapshot.Capture(slide), "x", "y").IsIdentical, "sub-rounding drift is no change");
            a.Left += 5f;
            a.Width += 5f;
            // A 5 pt move and a 5 pt widening of the same shape are counted separately, one as
            // moved and one as resized.
            var d = SchematicSlideVersionSnapshot.Diff(before, SchematicSlideVersionSnapshot.Capture(slide), "x", "y");
            Assert.False(d.IsIdentical);
            Assert.Equal("移1 · 缩1", d.ShortText);
            // A diff from a null snapshot treats the earlier page as empty, so it shows shape
            // count 0 to 1 with one shape added.
            Assert.Equal("形状 0→1 · +1", SchematicSlideVersionSnapshot.Diff(null, before, "x", "y").ShortText);
        }
    }
}
