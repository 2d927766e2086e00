/*
 * Tests for the figure tools. Pure rules are checked directly: crop rectangles for an aspect,
 * batch-crop dialog choices, row-pattern parsing, structure matching and the schematic thumbnail.
 * The slide-level services run against a fresh PowerPoint slide from TestSlide.NewApp, with
 * pictures added through FiguresKit. Where a service opens a dialog, the call is wrapped in an
 * Answerer, optionally given a callback that sets the dialog's controls. Tests that touch user
 * stores restore the file in finally or undo their own change. The Figures collection keeps these
 * tests from running in parallel with each other.
 */
using System;
using System.Collections.Generic;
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

namespace EVNERIA.Tests.Figures
{
    /// <summary>The rules and error paths the figures jobs rest on.</summary>
    [Collection("Figures")]
    public class FigureRuleTests
    {
        /// <summary>
        /// Each row gives width, height, aspect, centre x and y in percent, then the expected rect.
        /// At 400×100 and aspect 2 the full height 100 is kept, so the width is 200, and a 50%
        /// centre (200) gives x = 200 − 100 = 100. At 90% the centre is 360, which would give x
        /// 260; that is clamped to 400 − 200 = 200. With aspect 0 the square side is min(100, 50) =
        /// 50, so x = 50 − 25 = 25.
        /// </summary>
        [Theory]
        [InlineData(400, 100, 2.0, 50, 50, 100, 0, 200, 100)]   // wider than the target: full height, width trimmed
        [InlineData(100, 400, 0.5, 50, 50, 0, 100, 100, 200)]   // taller: full width, height trimmed
        [InlineData(400, 100, 2.0, 90, 50, 200, 0, 200, 100)]   // centre near the edge is clamped inside
        [InlineData(100, 50, 0.0, 50, 50, 25, 0, 50, 50)]       // no aspect falls back to a square
        [InlineData(1, 50, 1.0, 50, 50, 0, 0, 1, 50)]           // under 2 px comes back whole
        public void CropRectForAspect_KeepsTheLargestRectOfTheAspectInsideTheImage(int w, int h, double aspect, double cx, double cy, int x, int y, int rw, int rh)
        {
            // The centre is divided by 100 because the method takes it as a 0–1 fraction of the
            // image size.
            var r = PictureBatchCropOps.CropRectForAspect(w, h, aspect, cx / 100, cy / 100);
            Assert.Equal((x, y, rw, rh), (r.X, r.Y, r.Width, r.Height));
        }

        /// <summary>
        /// The form is built with 2.5 as the first picture's aspect and with a frame available, so
        /// index 4 echoes 2.5 and index 6 exists. Only index 6 sets CropToFrame, and its aspect
        /// reads 0.
        /// </summary>
        [Theory]
        [InlineData(0, 1.0)]
        [InlineData(1, 4.0 / 3)]
        [InlineData(2, 0.75)]
        [InlineData(3, 16.0 / 9)]
        [InlineData(4, 2.5)]    // same as the first picture
        [InlineData(5, 1.5)]    // custom 3:2
        [InlineData(6, 0.0)]    // the selected frame
        public void BatchCropForm_MapsEachChoiceToItsAspect(int index, double aspect)
        {
            using (var f = new PictureBatchCropForm("t", 2.5, hasFrame: true))
            {
                // Setting SelectedIndex alone is enough to update both AspectWOverH and
                // CropToFrame.
                f.RatioBox.SelectedIndex = index;
                Assert.Equal(aspect, f.AspectWOverH, 6);
                Assert.Equal(index == 6, f.CropToFrame);
            }
        }

        [Fact]
        public void BatchCrop_ToAFrameKeepsEachPicturesOverlap_AndSkipsOneOutsideIt()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = FiguresKit.Picture(slide, 100, 100, 200, 100);
            var far = FiguresKit.Picture(slide, 600, 400, 100, 100);
            // The frame (130–190 by 110–150) lies inside picture a (100–300 by 100–200) and far
            // away from far (600–700 by 400–500), so only a overlaps it.
            var frame = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 130, 110, 60, 40);

            // With aspect 0 and a frame given, the crop must come out matching the frame exactly.
            var done = PictureBatchCropService.Apply(app, new[] { a, far }, frame, new PictureBatchCropOptions { AspectWOverH = 0 });

            // Single proves far was left out of the returned list; the last assert shows far is
            // still on the slide.
            var cropped = Assert.Single(done);
            // Rounded outward to whole pixels (0.75 pt).
            Assert.Equal(130, cropped.Left, 0.8);
            Assert.Equal(110, cropped.Top, 0.8);
            Assert.Equal(60, cropped.Width, 0.8);
            Assert.Equal(40, cropped.Height, 0.8);
            Assert.Contains(far, FiguresKit.Shapes(slide));
        }

        [Fact]
        public void BatchCrop_EllipseLeavesTheCornersTransparent()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = FiguresKit.Picture(slide, 100, 100, 200, 100);

            // Aspect 1 on a 200×100 picture gives a square crop with the ellipse inscribed in it.
            // Pixel (1,1) lies outside the ellipse and must have alpha 0, while the centre stays
            // fully opaque.
            var cropped = PictureBatchCropService.Apply(app, new[] { a }, null, new PictureBatchCropOptions { AspectWOverH = 1, Ellipse = true }).Single();

            using (var px = FiguresKit.Pixels(cropped))
            {
                Assert.Equal(0, px.GetPixel(1, 1).A);
                Assert.Equal(255, px.GetPixel(px.Width / 2, px.Height / 2).A);
            }
        }

        [Fact]
        public void BatchCrop_WithoutASelectedPictureRefuses()
        {
            var app = TestSlide.NewApp();
            // The only selected shape is an autoshape, so there is no picture to crop and the
            // dialog call has to throw.
            TestSlide.Of(app).Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 10, 10, 50, 50).Select();
            Assert.Throws<InvalidOperationException>(() => PictureBatchCropService.RunDialog(app, false));
        }

        [Fact]
        public void Arrange_WithoutPicturesRefuses()
        {
            var app = TestSlide.NewApp();
            // The new slide has no shapes, and ExcludeNonPictureShapes leaves nothing to arrange.
            Assert.Throws<InvalidOperationException>(() => ImageArrangeService.Arrange(app, new ArrangeOptions { ExcludeNonPictureShapes = true }));
        }

        [Fact]
        public void ArrangeRowFit_EachRowFillsTheTotalWidth()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // The top-row tops are 20, 25 and 20, and the bottom pair sits at 200 and 205. The
            // asserts expect each set to end up as one row with equal tops.
            var top = new[] { FiguresKit.Picture(slide, 20, 20, 200, 100), FiguresKit.Picture(slide, 200, 25, 100, 100), FiguresKit.Picture(slide, 300, 20, 100, 150) };
            var bottom = new[] { FiguresKit.Picture(slide, 20, 200, 300, 100), FiguresKit.Picture(slide, 260, 205, 100, 100) };
            FiguresKit.Select(slide, top.Concat(bottom).ToArray());

            // ImageWidthCm 16 is 16 × 28.3465 ≈ 453.5 pt, the total width each row must span
            // starting from the leftmost picture at x 20.
            ImageArrangeService.Arrange(app, new ArrangeOptions { ArrangeMode = PictureArrangeMode.PositionRowFitTotalWidth, Columns = 3, ImageWidthCm = 16, ColumnGapCm = 0.5, RowGapCm = 0.5, RowBandRelativeTolerance = 0.1, AdaptiveRowBandTolerance = true });

            foreach (var row in new[] { top, bottom })
            {
                Assert.Equal(20, row.Min(p => p.Left), 0.5);
                Assert.Equal(20 + 453.5, row.Max(p => p.Left + p.Width), 1.0);
                Assert.All(row, p => Assert.Equal(row[0].Top, p.Top, 0.5));
            }
            // The second row must start at or below the bottom of the tallest picture in the first
            // row.
            Assert.True(bottom[0].Top >= top.Max(p => p.Top + p.Height));
        }

        /// <summary>
        /// Same options as the previous test, shared by the row-fit tests that follow.
        /// </summary>
        private static ArrangeOptions RowFit3() => new ArrangeOptions { ArrangeMode = PictureArrangeMode.PositionRowFitTotalWidth, Columns = 3, ImageWidthCm = 16, ColumnGapCm = 0.5, RowGapCm = 0.5, RowBandRelativeTolerance = 0.1, AdaptiveRowBandTolerance = true };

        [Fact]
        public void ArrangeRowFit_ARowOfTwoTakesOneHeightThatFillsTheTotalWidth()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = FiguresKit.Picture(slide, 20, 20, 200, 100);
            var b = FiguresKit.Picture(slide, 300, 22, 100, 100);
            FiguresKit.Select(slide, a, b);

            ImageArrangeService.Arrange(app, RowFit3());

            // Picture a is 2:1 and b is 1:1, so at a common height h the row spans 2h + h plus one
            // 0.5 cm gap (14.17 pt). Solving 3h + 14.17 = 453.5 gives h ≈ 146.4.
            Assert.All(new[] { a, b }, p => Assert.Equal((453.5 - 14.17) / 3, p.Height, 0.5));
            Assert.Equal(20 + 453.5, b.Left + b.Width, 1.0);
        }

        [Fact]
        public void ArrangeRowFit_PillarsOnBothSidesKeepTheirProportions()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // The two 160×300 pictures span the height of both middle rows; the assert checks that
            // fitting the rows did not change their 160:300 ratio.
            var left = FiguresKit.Picture(slide, 20, 20, 160, 300);
            var right = FiguresKit.Picture(slide, 540, 20, 160, 300);
            var mid = new[] { FiguresKit.Picture(slide, 200, 20, 150, 100), FiguresKit.Picture(slide, 370, 20, 150, 100), FiguresKit.Picture(slide, 200, 140, 150, 100), FiguresKit.Picture(slide, 370, 140, 150, 100) };
            FiguresKit.Select(slide, mid.Concat(new[] { left, right }).ToArray());

            ImageArrangeService.Arrange(app, RowFit3());

            Assert.All(new[] { left, right }, p => Assert.Equal(160.0 / 300, p.Width / p.Height, 2));
        }

        [Fact]
        public void ArrangeRowFit_ALeftColumnBesideTwoRowsKeepsItsProportions()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // The 300×400 picture spans both rows of the other four; its 0.75 ratio must survive
            // the fit.
            var side = FiguresKit.Picture(slide, 20, 20, 300, 400);
            var rest = new[] { FiguresKit.Picture(slide, 200, 20, 200, 150), FiguresKit.Picture(slide, 420, 20, 200, 150), FiguresKit.Picture(slide, 200, 200, 200, 150), FiguresKit.Picture(slide, 420, 200, 200, 150) };
            FiguresKit.Select(slide, new[] { side }.Concat(rest).ToArray());

            ImageArrangeService.Arrange(app, RowFit3());

            Assert.Equal(0.75, side.Width / side.Height, 2);
        }

        /// <summary>
        /// Counts are split on commas, semicolons and spaces, including a full-width comma. The "x"
        /// and the 0 are dropped, and empty text yields no counts. The full-width semicolon is
        /// swapped for ';' before parsing.
        /// </summary>
        [Theory]
        [InlineData("2,2, 3", new[] { 2, 2, 3 })]
        [InlineData("1；x，0 4", new[] { 1, 4 })]
        [InlineData("", new int[0])]
        public void RowPatternText_KeepsOnlyPositiveCounts(string text, int[] expected)
            => Assert.Equal(expected, ImageArrangeService.ParseRowPatternText(text.Replace('；', ';')));

        [Fact]
        public void StructureMatcher_FindsATallLeftPillarBesideItsPartners()
        {
            // Tuples are id, name, left, top, width, height. The tall rect covers y 0–225, the
            // full span of both partner rows (0–105 and 120–225), which makes it a left pillar
            // beside a 2×2 block.
            var rects = new List<(int, string, double, double, double, double)>
            {
                (1, "tall", 0, 0, 150, 225), (2, "a", 160, 0, 150, 105), (3, "b", 320, 0, 150, 105),
                (4, "c", 160, 120, 150, 105), (5, "d", 320, 120, 150, 105),
            };

            var plan = ArrangeStructureMatcher.TryMatchStackedBandsFromRects(rects);

            var band = Assert.Single(plan.Bands);
            Assert.Equal(ArrangeLayoutBandKind.SidePillarBlock, band.Kind);
            Assert.Equal(1, band.SidePillar.ShapeId);
            Assert.True(band.SidePillarOnLeft);
            // Reading order puts the pillar first, then the partners row by row.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, plan.EnumerateFiguresInReadingOrder().Select(f => f.ShapeId));
        }

        [Fact]
        public void Schematic_DrawsThePillarInTheAccentColourOnItsSide()
        {
            // Both thumbnails use the same counts and size. x 10 falls in the left pillar and x 80
            // in the right one, so the accent colour at each spot shows which side the pillar was
            // drawn on.
            using (var left = ArrangeStructureSchematicGdi.RenderKind(ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom, new[] { 2, 2 }, 2, 90, 60))
            using (var right = ArrangeStructureSchematicGdi.RenderKind(ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom, new[] { 2, 2 }, 2, 90, 60))
            {
                Assert.Equal(UiTheme.Accent.ToArgb(), left.GetPixel(10, 30).ToArgb());
                Assert.NotEqual(UiTheme.Accent.ToArgb(), left.GetPixel(80, 30).ToArgb());
                Assert.Equal(UiTheme.Accent.ToArgb(), right.GetPixel(80, 30).ToArgb());
            }
        }

        [Theory]
        [InlineData(0, true, false)]    // top right
        [InlineData(1, false, false)]   // top left
        [InlineData(2, true, true)]     // bottom right
        [InlineData(3, false, true)]    // bottom left
        public void InsetExternal_AnchorChoicePutsTheInsetInThatCorner(int anchor, bool right, bool bottom)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var main = FiguresKit.Picture(slide, 100, 100, 400, 300);
            FiguresKit.Select(slide, main, FiguresKit.Picture(slide, 550, 100, 200, 200));
            // The Answerer sets the inset dialog's private _anchor combo. main is 400×300, and the
            // second picture sits to its right.
            using (new Answerer(f => FiguresKit.Field<ComboBox>(f, "_anchor").SelectedIndex = anchor))
                InsetFigureService.RunWithDialog(app, false);

            // The inset is found by its tag. Its centre is compared with main's centre (300, 250)
            // to tell which corner it was placed in.
            var inset = FiguresKit.Shapes(slide).Single(InsetFigureTags.IsInsetPicture);
            float cx = inset.Left + inset.Width / 2, cy = inset.Top + inset.Height / 2;
            Assert.Equal(right, cx > main.Left + main.Width / 2);
            Assert.Equal(bottom, cy > main.Top + main.Height / 2);
        }

        [Theory]
        [InlineData(0, false)]  // single line
        [InlineData(1, true)]   // double line
        public void LocalMagnifyConnector_SingleLineStyleDrawsOneLine(int style, bool two)
        {
            // Circles are turned off on both ends, so both ends of the connector are rectangles.
            var opt = new InsetFigureUserOptions { LocalConnectorStyle = (LocalMagnifyConnectorStyle)style, LocalSampleUseCircle = false, LocalMagnifyUseCircle = false };

            // The call must succeed for both styles; the last out value reports whether a second
            // line was built, which is true only for the double style.
            Assert.True(LocalMagnifyConnectorBuilder.TryBuildLineSegments(100, 100, 40, 30, 300, 80, 120, 90, opt, out _, out _, out bool second));
            Assert.Equal(two, second);
        }

        [Fact]
        public void ExportPdf_WritesOnlyTheCurrentSlide()
        {
            var app = TestSlide.NewApp();
            // The deck gets a second slide and only that slide is exported. A one-page PDF's page
            // tree holds "/Count 1".
            app.ActivePresentation.Slides.Add(2, PpSlideLayout.ppLayoutBlank);
            string path = Path.Combine(FiguresKit.TempDir(), "s.pdf");

            ImageMiscService.ExportSlideToPath(app.ActivePresentation.Slides[2], path, new SlideCompositeExportOptions { Format = SlideCompositeExportFormat.Pdf });

            Assert.Contains("/Count 1 ", File.ReadAllText(path));
        }

        [Fact]
        public void ImportPaths_AreMadeAbsoluteDeduplicatedFilteredAndSorted()
        {
            string dir = FiguresKit.TempDir();
            string b = Path.Combine(dir, "B.png"), a = Path.Combine(dir, "a.jpg"), e = Path.Combine(dir, "c.emf");
            foreach (var f in new[] { a, b, e }) File.WriteAllText(f, "x");

            // The input is b, then a with a leading space, then a again (the conditional yields a
            // either way), a .txt file that was never written, and the .emf. Each existing image
            // is kept once. The order a.jpg, B.png, c.emf shows the sort ignores case, since an
            // ordinal sort would put B first.
            var paths = PictureImportService.NormalizeImportPaths(new[] { b, " " + a, b.ToUpperInvariant() == b ? a : a, Path.Combine(dir, "n.txt"), e }, true);

            Assert.Equal(new[] { a, b, e }, paths);
        }

        [Fact]
        public void CustomLabelPatterns_MissingFileIsEmpty_BlankNameTakesThePattern()
        {
            // The real user file is saved first and written back in finally, so the pattern store
            // ends as it began; if there was no saved file, the file this test created is deleted
            // instead.
            string file = LabelCustomPatternStore.GetPath();
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                if (saved != null) File.Delete(file);
                Assert.Empty(LabelCustomPatternStore.LoadPatterns());
                // A blank name "  " is replaced by the pattern text, which is what the tuple
                // assert checks after reloading.
                var e = LabelCustomPatternStore.AddPattern("  ", "({a})");
                var back = Assert.Single(LabelCustomPatternStore.LoadPatterns());
                Assert.Equal((e.Id, "({a})", "({a})"), (back.Id, back.Name, back.Pattern));
            }
            finally
            {
                if (saved != null) File.WriteAllText(file, saved); else File.Delete(file);
            }
        }

        [Fact]
        public void CleanupDialog_TrimsTheBlackMarginAroundTheSelectedPicture()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            string path = Path.Combine(FiguresKit.TempDir(), "m.png");
            // The 200×100 black image holds a 120×60 orange block at (40,20) with a blue disc
            // inside it. Trimming the black leaves the 2:1 orange block.
            using (var bmp = new Bitmap(200, 100))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                g.FillRectangle(Brushes.Orange, 40, 20, 120, 60);
                g.FillEllipse(Brushes.Blue, 60, 30, 40, 40);
                bmp.Save(path);
            }
            // The picture is inserted at its native size, which the asserts below take as a 150×75
            // pt frame.
            FiguresKit.Select(slide, slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, 100, 100));

            using (var form = new PictureCleanupOptionsForm(app))
            using (new Answerer())
            {
                form.Show();
                // The button is found by its localized caption from UiText, so the test works in
                // either UI language.
                FiguresKit.All<Button>(form).First(b => b.Text == UiLanguageStore.UiText("去黑边", "Trim dark borders")).PerformClick();
            }

            // The trimmed content is fitted back into the old frame.
            var pic = Assert.Single(FiguresKit.Shapes(slide));
            // The 120×60 content is 2:1, like the 150×75 frame, so it fills the frame exactly.
            // Pixel (3,3) is orange because the black margin is gone.
            Assert.Equal(75f, pic.Height);
            Assert.Equal(150, pic.Width, 4.0);
            using (var px = FiguresKit.Pixels(pic))
                Assert.Equal(Color.Orange.ToArgb(), px.GetPixel(3, 3).ToArgb());
        }

        [Fact]
        public void VaultBrowser_FiltersByStarAndBySearchText()
        {
            var app = TestSlide.NewApp();
            // Importing puts both pictures in the vault; arranging is turned off because only the
            // vault entries matter here.
            using (new Answerer())
                PictureImportService.ImportToActiveSlide(app, new[] { FiguresKit.Png(30, 20, Color.Red, Color.Blue), FiguresKit.Png(20, 30, Color.Green, Color.Blue) }, new PictureImportOptions { ArrangeAfterImport = false }, null);
            using (var form = new PictureVaultBrowserForm(app))
            {
                var all = form.Visible().ToList();
                Assert.Equal(2, all.Count);
                // The first entry is starred and the form reloaded. The form's only checkbox
                // filters to starred entries, and its only text box filters by source file name.
                PictureVaultMetaStore.ToggleStar(all[0].AssetId);
                form.Reload();
                FiguresKit.All<CheckBox>(form).Single().Checked = true;
                Assert.Equal(all[0].AssetId, Assert.Single(form.Visible()).AssetId);
                FiguresKit.All<CheckBox>(form).Single().Checked = false;
                FiguresKit.All<TextBox>(form).Single().Text = Path.GetFileName(all[1].SourcePath);
                Assert.Equal(all[1].AssetId, Assert.Single(form.Visible()).AssetId);
                // The star is toggled back so the vault's meta store ends as it began.
                PictureVaultMetaStore.ToggleStar(all[0].AssetId);
            }
        }
    }
}
