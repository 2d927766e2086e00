/*
 * Tests the calibrated measuring commands on a picture whose nm-per-pixel scale is set when it is
 * added. Each label must match the chain from slide points to source pixels to nanometres, and it
 * carries tags for the measure kind and the picture Id. A shape outside the picture gets only a
 * message. With only the picture selected, a command adds a draft shape and leaves a draft form
 * open, and that form then saves or removes the draft.
 */
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using WinFormsApp = System.Windows.Forms.Application;

namespace EVNERIA.Tests.Sem
{
    /// <summary>Calibrated measuring: a 400×300 px picture at 10 nm/px drawn at 0.75 pt/px, so 75 pt on the slide is 1 µm.</summary>
    [Collection("Sem")]
    public class SemMeasureTests
    {
        /// <summary>
        /// At 0.75 pt/px the picture spans x 100 to 400 and y 100 to 325 on the slide. At the
        /// default 10 nm/px, one point is about 13.33 nm.
        /// </summary>
        private static (Application app, Slide slide, Shape pic) CalibratedSlide(double nmPerPx = 10)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            using (var bmp = SemTestKit.Particles(400, 300, 20))
                return (app, slide, SemTestKit.AddPicture(slide, bmp, 100, 100, nmPerPx));
        }

        [Fact]
        public void MeasureLength_SelectedLine_AddsLabelBoundToPicture()
        {
            var (app, slide, pic) = CalibratedSlide();
            // A 75 pt line is 100 px, which is 1000 nm, shown as 1.00 μm.
            slide.Shapes.AddLine(150, 200, 225, 200).Select();

            SemCalibratedMeasureService.MeasureLineLengthAndAnnotate(app);

            var label = Assert.Single(SemTestKit.Measures(slide));
            Assert.Equal("1.00 μm", label.TextFrame.TextRange.Text);
            Assert.Equal("length", label.Tags[SemCalibratedMeasureService.TagMeasureKind]);
            Assert.Equal(pic.Id.ToString(), label.Tags[SemCalibratedMeasureService.TagPicId]);
        }

        /// <summary>
        /// A 30 pt axis is 40 px, or 400 nm. For a 30 × 60 oval the third value is the geometric
        /// mean, √(400 × 800) ≈ 565.7 nm.
        /// </summary>
        [Theory]
        [InlineData(30f, 30f, "400.0 nm")]
        [InlineData(30f, 60f, "400.0 nm  800.0 nm  565.7 nm")]
        public void MeasureDiameter_SelectedOval(float w, float h, string expected)
        {
            var (app, slide, _) = CalibratedSlide();
            slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 200, 150, w, h).Select();

            SemCalibratedMeasureService.MeasureEllipseDiametersAndAnnotate(app);

            Assert.Equal(expected, Assert.Single(SemTestKit.Measures(slide)).TextFrame.TextRange.Text);
        }

        [Fact]
        public void MeasureAngle_TwoLines_ShowsAcuteAndSupplement()
        {
            var (app, slide, _) = CalibratedSlide();
            // One line is horizontal and the other rises at 45°, so the label gives the acute
            // angle followed by its supplement.
            var a = slide.Shapes.AddLine(150, 200, 225, 200);
            var b = slide.Shapes.AddLine(150, 150, 180, 180);
            slide.Shapes.Range(new[] { a.Name, b.Name }).Select();

            SemCalibratedMeasureService.MeasureAngleBetweenTwoLinesAndAnnotate(app);

            Assert.Equal("45.0°  135.0°", Assert.Single(SemTestKit.Measures(slide)).TextFrame.TextRange.Text);
        }

        [Fact]
        public void MeasureAngle_RisingAndFallingLines_RightAngle()
        {
            var (app, slide, _) = CalibratedSlide();
            // Two diagonals that cross at right angles give 90° both ways.
            var a = slide.Shapes.AddLine(150, 150, 180, 180);
            var b = slide.Shapes.AddLine(150, 180, 180, 150);
            slide.Shapes.Range(new[] { a.Name, b.Name }).Select();

            SemCalibratedMeasureService.MeasureAngleBetweenTwoLinesAndAnnotate(app);

            Assert.Equal("90.0°  90.0°", Assert.Single(SemTestKit.Measures(slide)).TextFrame.TextRange.Text);
        }

        [Fact]
        public void MeasureLength_OutsideCalibratedPicture_ExplainsAndAddsNothing()
        {
            var (app, slide, _) = CalibratedSlide();
            // The line at y 50, from x 600 to 650, lies outside the picture's box, so no
            // calibrated picture is found under it.
            slide.Shapes.AddLine(600, 50, 650, 50).Select();

            using (var box = new ModalAnswerer())
            {
                SemCalibratedMeasureService.MeasureLineLengthAndAnnotate(app);
                Assert.Contains("未在坐标处找到已标定", Assert.Single(box.Messages));
            }

            Assert.Empty(SemTestKit.Measures(slide));
        }

        [Fact]
        public void MeasureLength_NothingSelected_DraftLineSavedThroughDraftWindow()
        {
            var (app, slide, pic) = CalibratedSlide();
            pic.Select();

            // With only the picture selected, the command returns while a draft line and a
            // modeless draft form are still open.
            SemCalibratedMeasureService.MeasureLineLengthAndAnnotate(app);

            var draft = slide.Shapes.Cast<Shape>().Single(s => s.Tags[SemCalibratedMeasureService.TagMeasureDraft] == "1");
            // The draft line is 180 pt wide, which is 240 px, so it measures 2400 nm once
            // accepted.
            Assert.Equal(180f, draft.Width, 1);
            var form = WinFormsApp.OpenForms.OfType<SemMeasureDraftForm>().Single();
            ((Button)form.AcceptButton).PerformClick();

            Assert.Equal("2.40 μm", Assert.Single(SemTestKit.Measures(slide)).TextFrame.TextRange.Text);
            // Accepting must clear the draft tag to an empty string and dispose the form.
            Assert.Equal("", draft.Tags[SemCalibratedMeasureService.TagMeasureDraft]);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void MeasureDiameter_DraftCancelled_RemovesDraftOval()
        {
            var (app, slide, pic) = CalibratedSlide();
            pic.Select();

            SemCalibratedMeasureService.MeasureEllipseDiametersAndAnnotate(app);
            // Closing the draft form without accepting must delete the draft oval, leaving only
            // the picture.
            WinFormsApp.OpenForms.OfType<SemMeasureDraftForm>().Single().Close();

            Assert.Equal(new[] { pic.Id }, slide.Shapes.Cast<Shape>().Select(s => s.Id));
        }
    }
}
