/*
 * Exercises the calibrated scale bar tools on a picture of known scale. A bar of set physical
 * length is inserted, then restyled through the format dialog, relengthed from its edited label,
 * moved along with its picture, and captured from one picture and replicated onto others.
 * SlideWithBar builds the common start and returns the picture with the bar's line and text box,
 * found by the calibrated-bar tag. Capture must run before apply within a test, and the format
 * test resets the stored settings when it ends.
 */
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Sem
{
    /// <summary>
    /// Calibrated scale bars on a 400×300 px picture at 10 nm/px shown at 0.75 pt/px (1 µm = 75 pt). One class, since
    /// the format settings and the capture template are stored per user / per process.
    /// </summary>
    [Collection("Sem")]
    public class SemScaleBarTests
    {
        /// <summary>
        /// Worked: 400 px at 10 nm/px is 4 µm across, and 1 µm is 100 px, which is 75 pt at 0.75
        /// pt/px; so 75 pt, the label "1 μm" and 1000 nm agree with each other.
        /// </summary>
        private static (Application app, Slide slide, Shape pic, Shape line, Shape text) SlideWithBar()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Shape pic;
            using (var bmp = SemTestKit.Particles(400, 300, 20))
                pic = SemTestKit.AddPicture(slide, bmp, 100, 100, 10);
            QuickScaleBarService.InsertCalibratedReferenceBar(app, pic, 75f, "1 μm", 1000);
            // Each bar part carries the tag value "1"; Single then demands exactly one line and
            // one text box among them.
            var parts = slide.Shapes.Cast<Shape>().Where(s => s.Tags[QuickScaleBarService.TagQsbCalBar] == "1").ToList();
            return (app, slide, pic, parts.Single(s => s.Type == Microsoft.Office.Core.MsoShapeType.msoLine),
                parts.Single(s => s.Type == Microsoft.Office.Core.MsoShapeType.msoTextBox));
        }

        [Fact]
        public void InsertCalibratedBar_LineInsidePictureAndTextAboveIt()
        {
            var (_, _, pic, line, text) = SlideWithBar();

            Assert.Equal(75f, line.Width, 1);
            // The whole line must lie within the picture's horizontal extent.
            Assert.True(line.Left >= pic.Left && line.Left + line.Width <= pic.Left + pic.Width);
            // The text must end at or above the line's top, with 0.5 pt of slack.
            Assert.True(text.Top + text.Height <= line.Top + 0.5f);
            Assert.Equal("1 μm", text.TextFrame.TextRange.Text);
        }

        [Fact]
        public void FormatSettings_SavedAndAppliedToSlideBars()
        {
            var (app, slide, _, line, text) = SlideWithBar();
            try
            {
                using (var box = new ModalAnswerer(fill: f =>
                       {
                           var numbers = SemTestKit.All<NumericUpDown>(f);
                           // The first two numeric fields end up as line weight and font size, as
                           // the assertions below show; the bold box is found by its caption.
                           numbers[0].Value = 2m;
                           numbers[1].Value = 16m;
                           SemTestKit.All<CheckBox>(f).First(c => c.Text == "粗体").Checked = true;
                       }))
                {
                    QuickScaleBarService.ShowFormatSettingsDialog(app);
                    // The dialog reports how many bar parts it updated on the current slide, here
                    // the line and the text, 2.
                    Assert.Contains("已更新当前幻灯片 2 个标尺部件", Assert.Single(box.Messages));
                }

                Assert.Equal(2f, line.Line.Weight);
                Assert.Equal(16f, text.TextFrame.TextRange.Font.Size);
                Assert.Equal(Microsoft.Office.Core.MsoTriState.msoTrue, text.TextFrame.TextRange.Font.Bold);
                // Reloading the store shows that the new weight was persisted, not only applied.
                Assert.Equal(2d, SemScaleBarFormatStore.Load().LineWeightPt);
            }
            finally
            {
                // A new default format file is saved so the changed settings do not carry into
                // other tests.
                SemScaleBarFormatStore.Save(new SemScaleBarFormatFile());
            }
        }

        [Fact]
        public void Relength_EditedLabel_LineFollowsPhysicalLength()
        {
            var (app, _, _, line, text) = SlideWithBar();
            // Worked: 2 μm is 2000 nm, twice the calibrated 1000 nm, so the 75 pt line should grow
            // to 150 pt and the reference tag should become 2000.
            text.TextFrame.TextRange.Text = "2 μm";
            text.Select();

            QuickScaleBarService.ApplyCalibratedScaleTextToLineLength(app);

            Assert.Equal(150f, line.Width, 1);
            Assert.Equal("2000", text.Tags[QuickScaleBarService.TagQsbRefNm]);
        }

        [Fact]
        public void Relength_UnparsableLabel_ExplainsAndKeepsLine()
        {
            var (app, _, _, line, text) = SlideWithBar();
            // A label with no number or unit to parse.
            text.TextFrame.TextRange.Text = "scale";
            text.Select();

            using (var box = new ModalAnswerer())
            {
                QuickScaleBarService.ApplyCalibratedScaleTextToLineLength(app);
                // The reason is shown in a message box, which the answerer closes, and nothing is
                // thrown.
                Assert.Contains("无法从文字中解析标度", Assert.Single(box.Messages));
            }

            Assert.Equal(75f, line.Width, 1);
        }

        [Fact]
        public void Sync_MovedPicture_BarFollows()
        {
            var (_, slide, pic, line, text) = SlideWithBar();
            // Offsets of the line and the text from the picture's corner, taken before the move.
            float dx = line.Left - pic.Left, dy = text.Top - pic.Top;
            pic.Left += 40;
            pic.Top += 25;

            // Sync works on the whole slide and needs no selection; both offsets must hold after
            // the picture moves by 40 and 25 pt.
            QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);

            Assert.Equal(dx, line.Left - pic.Left, 1);
            Assert.Equal(dy, text.Top - pic.Top, 1);
        }

        [Fact]
        public void CaptureThenApply_NothingSelected_CopiesBarToOtherPictures()
        {
            var (app, slide, pic, line, text) = SlideWithBar();
            using (var bmp = SemTestKit.Particles(400, 300, 30))
                SemTestKit.AddPicture(slide, bmp, 420, 100);
            // Capture takes the picture together with its bar line and text.
            slide.Shapes.Range(new[] { pic.Name, line.Name, text.Name }).Select();
            SemScaleReplicationService.CaptureFromSelection(app);
            // With nothing selected, apply falls back to the whole slide, which the wholeSlide
            // flag reports.
            app.ActiveWindow.Selection.Unselect();

            int n = SemScaleReplicationService.ApplyToSelectionOrWholeSlide(app, out bool wholeSlide);

            Assert.True(wholeSlide);
            // Only the second picture counts as a target.
            Assert.Equal(1, n);
            // The target may be replaced by a copy with its footer cropped; the bar keeps its right inset.
            var target = slide.Shapes.Cast<Shape>().Single(s => s.Type == Microsoft.Office.Core.MsoShapeType.msoPicture && s.Id != pic.Id);
            // Shapes with ids above the target's are the parts added for it.
            var shapes = slide.Shapes.Cast<Shape>().Where(s => s.Id > target.Id).ToList();
            Assert.Equal("1 μm", shapes.Single(s => s.Type == Microsoft.Office.Core.MsoShapeType.msoTextBox).TextFrame.TextRange.Text);
            var copyLine = shapes.Single(s => s.Type == Microsoft.Office.Core.MsoShapeType.msoLine);
            // The gap from the line's right end to the picture's right edge must be the same on
            // both pictures, to 1 decimal.
            Assert.Equal(line.Left + line.Width - pic.Left - pic.Width, copyLine.Left + copyLine.Width - target.Left - target.Width, 1);
        }

        [Fact]
        public void CaptureThenApply_OnNextSlide_PictureWithReferenceIdGetsBar()
        {
            var (app, slide, pic, line, text) = SlideWithBar();
            slide.Shapes.Range(new[] { pic.Name, line.Name, text.Name }).Select();
            SemScaleReplicationService.CaptureFromSelection(app);
            // A blank slide 2 is added and shown, so apply works on it.
            var next = app.ActivePresentation.Slides.Add(2, PpSlideLayout.ppLayoutBlank);
            app.ActiveWindow.View.GotoSlide(2);
            using (var bmp = SemTestKit.Particles(400, 300, 30))
                Assert.Equal(pic.Id, SemTestKit.AddPicture(next, bmp, 100, 100).Id);

            // Nothing is selected on slide 2, so the whole slide is used and one bar is added.
            Assert.Equal(1, SemScaleReplicationService.ApplyToSelectionOrWholeSlide(app, out _));
            Assert.Single(next.Shapes.Cast<Shape>(), s => s.Type == Microsoft.Office.Core.MsoShapeType.msoLine);
        }

        [Fact]
        public void CaptureThenApply_OnNextSlide_NoCalibrationFromOtherPictureWithReferenceId()
        {
            var (app, slide, pic, line, text) = SlideWithBar();
            slide.Shapes.Range(new[] { pic.Name, line.Name, text.Name }).Select();
            SemScaleReplicationService.CaptureFromSelection(app);
            var next = app.ActivePresentation.Slides.Add(2, PpSlideLayout.ppLayoutBlank);
            app.ActiveWindow.View.GotoSlide(2);
            Shape target;
            using (var bmp = SemTestKit.Particles(200, 150, 30))
                Assert.Equal(pic.Id, SemTestKit.AddPicture(next, bmp, 20, 100, 50).Id);
            using (var bmp = SemTestKit.Particles(400, 300, 30))
                target = SemTestKit.AddPicture(next, bmp, 300, 100);
            // Only the second picture is selected, so it alone gets a bar.
            target.Select();

            Assert.Equal(1, SemScaleReplicationService.ApplyToSelectionOrWholeSlide(app, out _));
            // The target's bar keeps 75 pt, the captured calibration for this picture size, and
            // takes nothing from the same-id picture.
            Assert.Equal(75f, next.Shapes.Cast<Shape>().Single(s => s.Type == Microsoft.Office.Core.MsoShapeType.msoLine).Width, 1);
        }

        [Fact]
        public void Capture_PictureOnly_RefusedWithReason()
        {
            var (app, _, pic, _, _) = SlideWithBar();
            // The picture is selected alone, without its bar parts.
            pic.Select();

            var ex = Assert.Throws<System.InvalidOperationException>(() => SemScaleReplicationService.CaptureFromSelection(app));
            // The message asks for the bar line to be selected as well.
            Assert.Contains("请同时选中标尺线段", ex.Message);
        }
    }
}
