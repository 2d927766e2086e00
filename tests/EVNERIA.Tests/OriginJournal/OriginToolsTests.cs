/*
 * Runs the Origin import and vector tools against PowerPoint. A hand-built Origin-style EMF is
 * imported from a file or pasted from the clipboard, and must come out as editable shapes with its
 * split X title joined. Slides built by OriginGraph test selecting by kind or colour, batch style
 * changes, axis-title merging, Y-title repair and the outlined-text check. Jobs that show modal
 * notices run inside a MessageAnswerer, which answers and records them, and results are read back
 * through OjKit's leaf and text walkers.
 */
using System;
using System.IO;
using System.Linq;
using EVNERIA.Services;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.OriginJournal
{
    public class OriginToolsTests
    {
        /// <summary>An Origin-like EMF: plot frame, tick labels, an X title drawn as two runs, a rotated Y title.</summary>
        private static string WriteOriginEmf()
        {
            // A GUID in the name keeps repeated or parallel runs from sharing one file.
            string path = Path.Combine(Path.GetTempPath(), "origin-" + Guid.NewGuid().ToString("N") + ".emf");
            new EmfWriter()
                .Pen(0, 1).NullBrush().Rectangle(80, 20, 380, 220)
                .Line(80, 120, 86, 120)
                .Polyline16(90, 200, 150, 150, 250, 100, 370, 60)
                .Font(13, 0).TextAlign(24 + 6)
                .Text(80, 240, "0").Text(230, 240, "50").Text(380, 240, "100")
                .TextAlign(24 + 2).Text(72, 224, "0").Text(72, 124, "5").Text(72, 24, "10")
                .Font(16, 0).TextAlign(24).Text(190, 275, "Time").Text(232, 275, "(s)")
                .Font(16, 900).TextAlign(24 + 6).Text(30, 120, "Intensity (a.u.)")
                .Save(path, 400, 300);
            return path;
        }

        [Fact]
        public void OriginOneClickImport_EmfBrokenApartIntoEditableGroupWithMergedXTitle()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            string path = WriteOriginEmf();
            var opts = PictureImportStore.LoadOrDefault();
            opts.ApplyOriginImportPreset();
            // Preflight is forced off after the preset is applied, so the preset's choice for it
            // does not apply here.
            opts.PreflightEmfBeforeImport = false;

            int n;
            // A new, unsaved presentation cannot take the import's image-quality setting: PowerPoint's answer is a notice.
            using (var box = new MessageAnswerer())
            {
                n = OriginImportWorkflowService.RunOneClickImportFromFiles(app, new[] { path }, opts, new OriginImportPostContext { JournalMaxWidthCm = 17.5 });
                Assert.Contains(".pptx", Assert.Single(box.Messages));
            }
            // Deleted only after the import has returned.
            File.Delete(path);

            Assert.True(n > 0);
            // Only top-level shapes are checked here: the EMF must not remain as a picture.
            Assert.DoesNotContain(slide.Shapes.Cast<Shape>(), s => s.Type == MsoShapeType.msoPicture);
            var texts = OjKit.Texts(slide);
            // The two runs "Time" and "(s)" must become one box, with no separate "(s)" left over.
            Assert.Contains("Time (s)", texts);
            Assert.DoesNotContain("(s)", texts);
            Assert.Contains("Intensity (a.u.)", texts);
            // The frame and curve must turn into freeform shapes somewhere inside the imported
            // groups.
            Assert.Contains(OjKit.AllLeaves(slide), s => s.Type == MsoShapeType.msoFreeform);
        }

        [Fact]
        public void OriginPasteVector_ClipboardEmfBecomesEditableShapes()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            string path = WriteOriginEmf();
            // The raw EMF bytes go on the clipboard in the enhanced-metafile format, so the file
            // is not needed after this.
            System.Windows.Forms.Clipboard.SetData(System.Windows.Forms.DataFormats.EnhancedMetafile, File.ReadAllBytes(path));
            File.Delete(path);
            var opts = PictureImportStore.LoadOrDefault();

            // The kind is read before the paste, while the clipboard still holds the data set
            // above.
            var kind = PictureImportService.DetectClipboardPasteKind();
            int n;
            using (new MessageAnswerer())
                n = PictureImportService.PasteSmartFromClipboard(app, opts, EmfImportCombineMode.Separate, new OriginImportPostContext());

            Assert.Equal(PictureImportService.ClipboardPasteKind.VectorMetafile, kind);
            Assert.True(n > 0);
            // Unlike the file import test, this walks into groups, so no picture may remain at any
            // depth.
            Assert.DoesNotContain(OjKit.AllLeaves(slide), s => s.Type == MsoShapeType.msoPicture);
            Assert.Contains("Intensity (a.u.)", OjKit.Texts(slide));
        }

        [Fact]
        public void SelectText_AndLines_PickOnlyThatKindInsideTheSelectedGroup()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // Single-piece titles give 6 tick labels + 1 X + 1 Y = 8 text boxes.
            var graph = OjKit.OriginGraph(slide, new[] { "Time (s)" }, new[] { "Intensity" });
            graph.Select();

            // The count reported is that of the children selected, not of the group holding them.
            int selected = OriginVectorToolsService.SelectByKind(app, OriginVectorToolsService.OriginSelectKind.TextOnly, out int matched);
            Assert.Equal((8, 8), (selected, matched));
            // The new selection is a child range inside the group, not the group itself.
            var picked = app.ActiveWindow.Selection.ChildShapeRange.Cast<Shape>().ToList();
            Assert.Equal(8, picked.Count);
            Assert.All(picked, s => Assert.Equal(MsoShapeType.msoTextBox, s.Type));

            // The group is selected again because the text pick left a child selection; the graph
            // holds no line shapes (its frame is a rectangle), so a lines-only pick must be
            // refused.
            graph.Select();
            Assert.Throws<InvalidOperationException>(() => OriginVectorToolsService.SelectByKind(app, OriginVectorToolsService.OriginSelectKind.LinesOnly, out _));
        }

        [Fact]
        public void SelectSameFill_AndSameLine_MatchTheFirstColouredShape()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 10, 10, 20, 20);
            var b = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 40, 10, 20, 20);
            var c = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 70, 10, 20, 20);
            // a and c share a fill value and a and b share a line value; c's line is hidden, so it
            // cannot match on line colour.
            a.Fill.ForeColor.RGB = c.Fill.ForeColor.RGB = 0x0000FF;
            b.Fill.ForeColor.RGB = 0x00FF00;
            a.Line.ForeColor.RGB = b.Line.ForeColor.RGB = 0x123456;
            c.Line.Visible = MsoTriState.msoFalse;
            slide.Shapes.Range(new object[] { a.Name, b.Name, c.Name }).Group().Select();

            // a is the reference for both picks: fill matches a and c, line matches a and b. Ids
            // are sorted because selection order is not what is tested.
            OriginVectorToolsService.SelectByKind(app, OriginVectorToolsService.OriginSelectKind.SameFillColor, out int fill);
            Assert.Equal(2, fill);
            Assert.Equal(new[] { a.Id, c.Id }, app.ActiveWindow.Selection.ChildShapeRange.Cast<Shape>().Select(s => s.Id).OrderBy(i => i));

            OriginVectorToolsService.SelectByKind(app, OriginVectorToolsService.OriginSelectKind.SameLineColor, out int line);
            Assert.Equal(2, line);
            Assert.Equal(new[] { a.Id, b.Id }, app.ActiveWindow.Selection.ChildShapeRange.Cast<Shape>().Select(s => s.Id).OrderBy(i => i));
        }

        [Fact]
        public void StyleBatch_DialogChoicesApplyFontSizeAndLineWeightToTheSelection()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var graph = OjKit.OriginGraph(slide, new[] { "Time (s)" }, new[] { "Intensity" });
            var line = slide.Shapes.AddLine(10, 10, 50, 10);
            slide.Shapes.Range(new object[] { graph.Name, line.Name }).Select();

            OriginStyleBatchRequest req;
            // The form is shown before the click because Button.PerformClick does nothing while
            // the button cannot be selected, and a hidden one cannot; Request is read after OK has
            // run.
            using (var form = new OriginStyleBatchForm())
            {
                form.CmbFont.Text = "Times New Roman";
                form.ChkSize.Checked = true;
                form.NumSize.Value = 9;
                form.ChkLine.Checked = true;
                form.NumLine.Value = 1.5m;
                form.Show();
                form.BtnOk.PerformClick();
                req = form.Request;
            }

            // The graph's 8 text boxes take the font and size; only the added line counts for line
            // weight, not the rectangle frame.
            Assert.Equal(8, OriginVectorToolsService.ApplyFontToTextInSelection(app, req.FontName));
            Assert.Equal(8, OriginVectorToolsService.ApplyFontSizeToTextInSelection(app, req.FontSizePt));
            Assert.Equal(1, OriginVectorToolsService.ApplyLineWidthToLinesInSelection(app, req.LineWeightPt));
            Assert.All(OjKit.Leaves(graph).Where(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.HasText == MsoTriState.msoTrue),
                s => { Assert.Equal("Times New Roman", s.TextFrame.TextRange.Font.Name); Assert.Equal(9f, s.TextFrame.TextRange.Font.Size); });
            Assert.Equal(1.5f, line.Line.Weight);
        }

        [Theory]
        [InlineData(0f)]
        [InlineData(-2f)]
        public void StyleBatch_NonPositiveSizesAreRefused(float value)
        {
            var app = TestSlide.NewApp();
            // A fresh application with nothing set up; both 0 and −2 must be refused by both
            // methods with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => OriginVectorToolsService.ApplyFontSizeToTextInSelection(app, value));
            Assert.Throws<InvalidOperationException>(() => OriginVectorToolsService.ApplyLineWidthToLinesInSelection(app, value));
        }

        /// <summary>
        /// Each row gives X and Y title pieces split by '|' and the one title each must become; the
        /// third row checks that "⁻¹" comes out as "-1".
        /// </summary>
        [Theory]
        [InlineData("Time|(s)", "Intensity|(a.u.)", "Time (s)", "Intensity (a.u.)")]
        [InlineData("Raman|shift|(cm|-1|)", "Raman intensity|(a.u.)", "Raman shift (cm-1)", "Raman intensity (a.u.)")]
        [InlineData("Raman|shift|(cm⁻¹)", "Intensity (a.u.)", "Raman shift (cm-1)", "Intensity (a.u.)")]
        [InlineData("Specific capacity|(mAh g|-1|)", "Voltage|(V)", "Specific capacity (mAh g-1)", "Voltage (V)")]
        public void MergeAxisTitles_SplitTitlesJoinIntoOneBoxEach(string x, string y, string xTitle, string yTitle)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // Every piece gets its own box, so e.g. "Raman|shift|(cm|-1|)" gives five X boxes.
            OjKit.OriginGraph(slide, x.Split('|'), y.Split('|')).Select();
            var ctx = ShapePictureHelper.CollectSelectedShapes(app);

            // Fragments are counted, then merged, then the merged titles are laid out, in that
            // order.
            int peek = OriginAxisTitleMergeService.PeekAxisTitleFragmentCount(ctx);
            int merged = OriginAxisTitleMergeService.MergeAxisTitlesOnSlide(slide, ctx);
            OriginAxisTitleMergeService.FinalizeImportedAxisTitleLayoutOnShapes(slide, ctx);

            Assert.True(peek >= 2);
            Assert.True(merged >= 1);
            // Texts lists the six tick labels first, so what follows must be exactly one X title
            // and then one Y title.
            Assert.Equal(new[] { xTitle, yTitle }, OjKit.Texts(slide).Skip(6));
            // The unit exponent "-1" is raised; the rest of the title is not.
            var box = OjKit.AllLeaves(slide).Single(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.TextRange.Text == xTitle);
            // Positions are 1-based; for "Raman shift (cm-1)" (18 characters) the raised ones are
            // 16 "-" and 17 "1", not the closing parenthesis.
            var raised = Enumerable.Range(1, xTitle.Length).Where(i => box.TextFrame.TextRange.Characters(i, 1).Font.Superscript == MsoTriState.msoTrue);
            Assert.Equal(xTitle.EndsWith("-1)") ? new[] { xTitle.Length - 2, xTitle.Length - 1 } : new int[0], raised);
            // The X title stays below the plot; the Y title is centred on the left ticks (centres 60 to 260).
            var yBox = OjKit.AllLeaves(slide).Single(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.TextRange.Text == yTitle);
            Assert.InRange(box.Top, 285, 295);
            // Stacking alone does not centre: "Raman intensity|(a.u.)" spans y 65 to 220 (109 + 46
            // tall), centre 142.5, so the layout step must move it into this range.
            Assert.InRange(yBox.Top + yBox.Height / 2, 150, 170);
        }

        [Fact]
        public void MergeAxisTitles_WholeTitlesAreLeftAlone()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // The titles are already whole, so nothing merges and all 8 text boxes remain.
            OjKit.OriginGraph(slide, new[] { "Time (s)" }, new[] { "Intensity (a.u.)" }).Select();
            var ctx = ShapePictureHelper.CollectSelectedShapes(app);

            Assert.Equal(0, OriginAxisTitleMergeService.MergeAxisTitlesOnSlide(slide, ctx));
            Assert.Equal(8, OjKit.Texts(slide).Length);
        }

        [Fact]
        public void RepairYAxisTitle_TitleMovedBackToTheMiddleOfTheTickColumn()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var graph = OjKit.OriginGraph(slide, new[] { "Raman shift (cm-1)" }, new[] { "Intensity (a.u.)" });
            var title = OjKit.Leaves(graph).Single(s => s.TextFrame.TextRange.Text == "Intensity (a.u.)");
            // "Intensity (a.u.)" is 116 long, so its centre starts at 162; moving it 60 down puts
            // the centre at 222.
            title.Top += 60;
            graph.Select();

            // Returns a success flag and a detail string, used as the assertion message if it
            // fails.
            var (ok, detail) = OriginAxisTitleMergeService.ForceRepairVerticalAxisTitleOnShapes(slide, ShapePictureHelper.CollectSelectedShapes(app));

            Assert.True(ok, detail);
            // Left tick label centres run from 60 to 260: the middle is 160.
            Assert.InRange(title.Top + title.Height / 2, 150, 170);
        }

        [Fact]
        public void OutlinedTextCheck_PictureOnlyIsFullyOutlined_EditableTextIsNot()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            string path = WriteOriginEmf();
            // Inserted as a plain picture and not broken apart, so the slide has no editable text
            // boxes.
            slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, 0, 0);
            File.Delete(path);

            using (var box = new MessageAnswerer())
            {
                // The check reports through one modal message, whose text must carry the verdict
                // asserted below.
                OriginVectorToolsService.ShowOutlinedTextCheckDialog(app);
                Assert.Contains("疑似整图文字已轮廓化", Assert.Single(box.Messages));
            }

            // Shapes is 1-based, and the picture is the only shape on the slide.
            slide.Shapes[1].Delete();
            OjKit.OriginGraph(slide, new[] { "Time (s)" }, new[] { "Intensity" });
            // This call returns the verdict directly, with no dialog; all 8 of the graph's boxes
            // count as editable text.
            var editable = OriginVectorToolsService.AnalyzeOutlinedTextOnSlide(slide);
            Assert.False(editable.LikelyFullyOutlined || editable.LikelyPartiallyOutlined);
            Assert.Equal(8, editable.EditableTextShapeCount);
        }

        /// <summary>
        /// ASCII digits with comma grouping, a leading ASCII minus and exponent notation count as
        /// ticks; a Unicode minus sign, a superscript unit exponent and plain words do not.
        /// </summary>
        [Theory]
        [InlineData("1,000", true)]
        [InlineData("-0.5", true)]
        [InlineData("1e5", true)]
        [InlineData("−1", false)]
        [InlineData("cm⁻¹", false)]
        [InlineData("Time", false)]
        public void TickLabelRule_NumbersAreTicksButUnitExponentsAreNot(string text, bool tick)
        {
            Assert.Equal(tick, OriginAxisTitleMergeService.IsPureNumericAxisTickLabel(text));
        }
    }
}
