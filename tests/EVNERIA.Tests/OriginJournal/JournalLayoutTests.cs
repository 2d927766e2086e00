/*
 * Tests for the journal features: applying a journal template's label style and column width to
 * selected pictures, the column-width guide frame, submission preflight findings, and saving
 * layout templates through their dialog. Each test works on a fresh PowerPoint slide from
 * TestSlide. Tests that write user libraries wrap them in UserFilesGuard, and the JournalUserFiles
 * collection keeps these tests from running in parallel. Pictures come from a local helper that
 * writes a plain 400×300 PNG to a temp file and inserts it at a given width.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.OriginJournal
{
    [Collection("JournalUserFiles")]
    public class JournalLayoutTests
    {
        /// <summary>
        /// Picks the built-in template with id "generic" from the merged list; Single throws if
        /// that id is missing or appears twice.
        /// </summary>
        private static JournalTemplate Generic() => JournalTemplateStore.GetMergedTemplates().Single(j => j.Id == "generic");

        private static Shape Picture(Slide slide, float left, float top, float widthPt)
        {
            // Each call uses a new GUID file name, so pictures never share a temp file.
            string path = Path.Combine(Path.GetTempPath(), "oj-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(400, 300))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.SteelBlue);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            // The picture is embedded rather than linked (not linked, saved with the document), so
            // the temp file can be deleted right after insertion.
            var pic = slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, left, top, widthPt);
            File.Delete(path);
            return pic;
        }

        /// <summary>
        /// Points per millimetre: 72 pt per inch divided by 25.4 mm per inch, about 2.835.
        /// </summary>
        private const float PtPerMm = 72f / 25.4f;

        [Fact]
        public void JournalApply_DoubleColumn_PicturesFitTheWidthAndGetJournalLabels()
        {
            using (new UserFilesGuard(JournalTemplateStore.GetUserLibraryPath()))
            {
                var app = TestSlide.NewApp();
                var slide = TestSlide.Of(app);
                var a = Picture(slide, 20, 40, 400);
                var b = Picture(slide, 430, 40, 400);
                slide.Shapes.Range(new object[] { a.Name, b.Name }).Select();
                var j = Generic();

                var lo = new LabelOptions { FontSizePt = 4, FontName = "Arial", Template = LabelTemplateKind.UpperParen, StartNumber = 1 };
                // The order of these steps matters. The template overrides the label options first
                // (the asserts show 6 pt bold replacing 4 pt). The left outset is then computed
                // from those final options, and only after that are the pictures fitted and
                // labelled.
                JournalStyleBridge.ApplyToLabelOptions(j, lo);
                double outset = LabelGroupBoundsHelper.ComputeLeftOutsetPoints(lo);
                JournalLayoutApplyHelper.FitSelectedPicturesToMaxWidthCm(app, j.DoubleColumnCm, outset);
                ImageLabelService.AddLabelsForSelectedPicturesOnly(app, lo);

                Assert.Equal(6f, lo.FontSizePt);
                Assert.True(lo.Bold);
                // The span from a's left edge to b's right edge must stay within 175 mm, with 0.5
                // pt of slack for rounding.
                Assert.True(b.Left + b.Width - a.Left <= 175 * PtPerMm + 0.5);
                // The labels are the only shapes with text; sorting the texts makes the check
                // independent of creation order.
                var labels = slide.Shapes.Cast<Shape>().Where(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.HasText == MsoTriState.msoTrue)
                    .Select(s => s.TextFrame.TextRange.Text).OrderBy(t => t).ToArray();
                Assert.Equal(new[] { "a", "b" }, labels);
            }
        }

        [Fact]
        public void JournalCanvasGuide_FrameOfTheColumnWidthDrawnOnceAndRemoved()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pic = Picture(slide, 50, 60, 200);
            pic.Select();
            var j = new JournalTemplate { SingleColumnCm = 8.5, DoubleColumnCm = 17.5 };

            // The guide is updated twice in a row, double column then single. The Single assert
            // below proves the second call replaces the first, leaving one frame 8.5 cm wide.
            JournalCanvasGuideService.UpdateGuideForJournal(app, j, 2);
            JournalCanvasGuideService.UpdateGuideForJournal(app, j, 1);

            var frame = Assert.Single(slide.Shapes.Cast<Shape>(), s => s.Tags["EVNERIA_JOURNAL_FRAME"] == "1");
            Assert.Equal(85 * PtPerMm, frame.Width, 1);
            Assert.Equal(pic.Left, frame.Left);
            // The frame is aligned with the selected picture's left edge and sits at the back of
            // the z-order.
            Assert.Equal(1, frame.ZOrderPosition);

            JournalCanvasGuideService.RemoveGuidesOnSlide(slide);
            Assert.Equal(1, slide.Shapes.Count);
        }

        [Fact]
        public void SubmissionPreflight_UnbrokenEmfAndTooSmallTextFail()
        {
            using (new UserFilesGuard(JournalTemplateStore.GetUserLibraryPath()))
            {
                var app = TestSlide.NewApp();
                var slide = TestSlide.Of(app);
                string emf = Path.Combine(Path.GetTempPath(), "oj-" + Guid.NewGuid().ToString("N") + ".emf");
                // A rectangle is drawn into an EMF and inserted as a picture, and a 4 pt text box
                // is added. Together they give a failure in the "Origin·组合" category and a size
                // failure naming 4 pt. The report lists a failure first.
                new EmfWriter().Pen(0, 1).Rectangle(10, 10, 90, 60).Save(emf, 100, 80);
                slide.Shapes.AddPicture(emf, MsoTriState.msoFalse, MsoTriState.msoTrue, 10, 10);
                File.Delete(emf);
                OjKit.Text(slide, "tiny", 200, 10, 60, 20, 0, 4);

                var rep = SubmissionPreflightService.Run(app, Generic(), 600, SlideCompositeExportFormat.Tiff, "TIFF", 2);

                Assert.Contains(rep.Findings, f => f.Category == "Origin·组合" && f.Severity == SubmissionPreflightSeverity.Fail);
                Assert.Contains(rep.Findings, f => f.Category == "Origin·字号" && f.Severity == SubmissionPreflightSeverity.Fail && f.Detail.Contains("4 pt"));
                Assert.Equal(SubmissionPreflightSeverity.Fail, rep.Findings[0].Severity);
            }
        }

        [Fact]
        public void SubmissionPreflight_NoPresentationOpenIsReported()
        {
            // A fresh Application with no presentation open yields exactly one finding, a failure.
            var rep = SubmissionPreflightService.Run(new Microsoft.Office.Interop.PowerPoint.Application(), Generic(), 600, SlideCompositeExportFormat.Tiff, "TIFF", 0);

            Assert.Equal(("文档", SubmissionPreflightSeverity.Fail), (rep.Findings.Single().Category, rep.Findings.Single().Severity));
        }

        [Fact]
        public void SubmissionPreflight_ThickBitmapStrokesPassTheLineWidthCheck()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            string path = Path.Combine(Path.GetTempPath(), "oj-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(400, 300))
            using (var g = Graphics.FromImage(bmp))
            using (var pen = new Pen(Color.Black, 12))
            {
                g.Clear(Color.White);
                // On the slide the picture is 300 pt wide for 400 px, so the 12 px strokes become
                // 12 × 300/400 = 9 pt, well above the 2 pt minimum.
                g.DrawRectangle(pen, 40, 40, 320, 220);
                g.DrawLine(pen, 40, 150, 360, 150);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, 20, 20, 300);
            File.Delete(path);
            var j = new JournalTemplate { MinLineWidthPt = 2 };

            var rep = SubmissionPreflightService.Run(app, j, 600, SlideCompositeExportFormat.Tiff, "TIFF", 0);

            Assert.Equal(SubmissionPreflightSeverity.Pass, rep.Findings.Single(f => f.Category == "嵌入位图线宽").Severity);
        }

        [Theory]
        [InlineData(2, "Pass")]
        [InlineData(5, "Warn")]
        public void SubmissionPreflight_SubfigureGapComparedWithTheJournalSpacing(int gapMm, string expected)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = Picture(slide, 20, 40, 100);
            // The second picture sits gapMm millimetres to the right of a. A 2 mm gap matches the
            // template's 2 mm spacing and passes; 5 mm is reported as a warning.
            Picture(slide, a.Left + a.Width + gapMm * PtPerMm, 40, 100);
            var j = new JournalTemplate { SubFigureColumnGapMm = 2, SubFigureRowGapMm = 2, CheckSubfigureSpacing = true };

            var rep = SubmissionPreflightService.Run(app, j, 600, SlideCompositeExportFormat.Tiff, "TIFF", 0);

            Assert.Equal(expected, rep.Findings.Single(f => f.Category == "子图间距").Severity.ToString());
        }

        [Fact]
        public void LayoutTemplateSave_DialogNameStoredAsNewThenUpdated()
        {
            using (new UserFilesGuard(LayoutTemplateStore.GetStorePath()))
            {
                // The store is seeded with a single entry, id t1, with three columns, which the
                // dialog is opened on.
                var entry = new LayoutTemplateEntry { Id = "t1", Name = "Old", CreatedUtc = DateTime.UtcNow.ToString("o"), Data = new LayoutTemplateData { ColsText = "3" } };
                LayoutTemplateStore.SaveAll(new[] { entry });

                using (var dlg = new SaveLayoutTemplateForm(LayoutTemplateStore.LoadTemplates(), 0))
                {
                    dlg.Show();
                    // The second radio button chooses updating the existing entry; the name is
                    // given padding that the dialog must trim.
                    All<RadioButton>(dlg)[1].Checked = true;
                    All<TextBox>(dlg).Single().Text = "  Two rows  ";
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                    Assert.Equal(LayoutTemplateSaveIntent.UpdateExisting, dlg.Intent);
                    Assert.Equal("t1", dlg.EntryIdToUpdate);
                    Assert.Equal("Two rows", dlg.TemplateName);
                }

                // The dialog only reports the intent, id and name. The test writes the rename
                // itself, then checks that the stored layout data survives.
                var all = LayoutTemplateStore.LoadTemplates();
                all[0].Name = "Two rows";
                LayoutTemplateStore.SaveAll(all);
                var stored = Assert.Single(LayoutTemplateStore.LoadTemplates());
                Assert.Equal("Two rows", stored.Name);
                Assert.Equal("3", stored.Data.ColsText);
            }
        }

        /// <summary>
        /// Collects every control of type T below root, depth first, including controls inside
        /// nested containers.
        /// </summary>
        private static T[] All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c))).ToArray();
    }
}
