/*
 * Runs each figures job the way its ribbon callback would, on a fresh presentation from TestSlide,
 * and checks the result on the slide or on disk. Each test places pictures with FiguresKit and
 * selects them, then calls the service. Any dialog the job opens is answered by an Answerer scoped
 * with using, whose optional lambda first sets the form's controls. Sizes are checked in points: a
 * 200 × 100 pixel picture lands as 150 × 75 pt, and centimetre options turn into points at 28.3465
 * pt per cm, so a 0.5 cm gap appears as 14.17. Tests that change a stored settings file read it
 * first and write it back, or delete it, in a finally block, so later tests see the profile as it
 * was.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Figures
{
    /// <summary>Each figures job as its ribbon callback runs it, its dialogs answered, checked on the slide or on disk.</summary>
    [Collection("Figures")]
    public class FigureJobTests
    {
        /// <summary>
        /// The file where the SEM crop keeps its last footer fraction; the batch-crop test saves it
        /// and puts it back because it writes a fraction of its own.
        /// </summary>
        private static string SemCropFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "sem_calibration_crop.json");

        /// <summary>
        /// Both cases crop the same two 150 × 75 pt pictures to squares. Plain crop keeps the full
        /// 75 pt height and centres it: left = 100 + (150 − 75) / 2 = 137.5. SEM first drops the
        /// stored 0.2 footer, 75 × (1 − 0.2) = 60, then centres a 60 pt square: left = 100 + (150 −
        /// 60) / 2 = 145.
        /// </summary>
        [Theory]
        [InlineData(false, 137.5f, 75f)]
        [InlineData(true, 145f, 60f)]
        public void BatchCrop_SquaresEachPictureInPlace_SemFirstDropsTheFooter(bool sem, float left, float side)
        {
            // Null here means there was no file before the test, so the finally block deletes the
            // one the test made instead of restoring text.
            string saved = File.Exists(SemCropFile) ? File.ReadAllText(SemCropFile) : null;
            try
            {
                // Stores the footer fraction 0.2 that the SEM run is expected to take off the
                // bottom of each picture.
                SemCalibrationCropStore.SaveLastFraction(0.2, true);
                var app = TestSlide.NewApp();
                var slide = TestSlide.Of(app);
                var a = FiguresKit.Picture(slide, 100, 80, 200, 100);
                var b = FiguresKit.Picture(slide, 100, 200, 200, 100);
                // The batch crop works on the current selection, so both pictures must be selected
                // before the dialog runs.
                FiguresKit.Select(slide, a, b);

                using (new Answerer(f =>
                {
                    // The first ratio entry gives equal width and height in the asserts below. The
                    // preview position is switched off so the dialog needs no further input.
                    var form = (PictureBatchCropForm)f;
                    form.RatioBox.SelectedIndex = 0;
                    form.PreviewPosition = false;
                }))
                    PictureBatchCropService.RunDialog(app, sem);

                // Sorting by Top keeps the first picture first, so the Top check below refers to
                // the picture placed at 80.
                var pics = FiguresKit.Shapes(slide).OrderBy(s => s.Top).ToList();
                Assert.Equal(2, pics.Count);
                foreach (var p in pics)
                {
                    // Width and height must equal the expected side within 1 pt, which proves the
                    // crop is square and not just scaled.
                    Assert.Equal(side, p.Width, 1);
                    Assert.Equal(side, p.Height, 1);
                    Assert.Equal(left, p.Left, 1);
                }
                // The top edge stays at 80 in both cases, so the crop trims symmetrically in x and
                // only from the bottom in the SEM case.
                Assert.Equal(80f, pics[0].Top, 1);
            }
            finally
            {
                // Restores the stored fraction, or removes the file when none existed, even if an
                // assert failed.
                if (saved != null) File.WriteAllText(SemCropFile, saved); else File.Delete(SemCropFile);
            }
        }

        /// <summary>
        /// Two PNGs and a text file go into the folder. Only the two pictures should import, each
        /// at 10 cm = 283.46 pt wide, both left selected, and each tagged with a vault asset whose
        /// blob exists on disk.
        /// </summary>
        [Fact]
        public void ImportFolder_InsertsEachPictureAtTenCmWide_SelectedAndBackedUpInTheVault()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var dir = FiguresKit.TempDir();
            FiguresKit.Png(200, 100, System.Drawing.Color.Red, System.Drawing.Color.Blue, dir);
            FiguresKit.Png(100, 100, System.Drawing.Color.Green, System.Drawing.Color.Yellow, dir);
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a picture");
            // Arranging is turned off so the width check sees the import size and not a layout.
            var opts = new PictureImportOptions { ArrangeAfterImport = false };

            // The folder scan does the filtering here: the import call receives only what this
            // returns, and the (2, 0) count shows notes.txt was not among them.
            var paths = PictureImportService.CollectImportPathsFromFolder(dir, opts.SortByFileName);
            (int, int) r;
            // An unsaved presentation gets the image-quality warning, answered here.
            using (new Answerer())
                r = PictureImportService.ImportMixedFilesToActiveSlide(app, paths, opts, null, opts.DefaultEmfCombineMode, new OriginImportPostContext());
            var (raster, emf) = r;

            // The tuple is (raster pictures, EMF files); two PNGs and no metafiles give (2, 0).
            Assert.Equal((2, 0), (raster, emf));
            var pics = FiguresKit.Shapes(slide);
            Assert.Equal(2, pics.Count);
            Assert.All(pics, p => Assert.Equal(283.46f, p.Width, 1));
            // Each picture must carry an asset id that resolves to a blob path, and that file must
            // exist, so the vault backup happened at import.
            Assert.All(pics, p => Assert.True(PictureVaultStore.TryResolveBlobPath(PictureVaultTags.TryGetAssetId(p), out var blob) && File.Exists(blob)));
            Assert.Equal(2, app.ActiveWindow.Selection.ShapeRange.Count);
        }

        /// <summary>
        /// With arrange options passed, the new pictures get a uniform height of 5 cm = 141.73 pt
        /// in two columns with a 0.5 cm = 14.17 pt gap between them.
        /// </summary>
        [Fact]
        public void ImportPictures_ArrangesTheNewPicturesWhenAsked()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var files = new[]
            {
                FiguresKit.Png(200, 100, System.Drawing.Color.Red, System.Drawing.Color.Blue),
                FiguresKit.Png(100, 100, System.Drawing.Color.Green, System.Drawing.Color.Yellow),
            };
            var arrange = new ArrangeOptions { ArrangeMode = PictureArrangeMode.UniformHeight, Columns = 2, ImageHeightCm = 5, ColumnGapCm = 0.5 };

            using (new Answerer())
                PictureImportService.ImportMixedFilesToActiveSlide(app, files, new PictureImportOptions(), arrange, EmfImportCombineMode.Separate, new OriginImportPostContext());

            // Ordering by Left gives the column order, so pics[1] must start one gap after the
            // right edge of pics[0].
            var pics = FiguresKit.Shapes(slide).OrderBy(p => p.Left).ToList();
            Assert.All(pics, p => Assert.Equal(141.73f, p.Height, 1));
            Assert.Equal(pics[0].Top, pics[1].Top, 1);
            Assert.Equal(pics[0].Left + pics[0].Width + 14.17, pics[1].Left, 0.1);
        }

        /// <summary>
        /// Four 150 × 112.5 pt pictures near a 2 × 2 grid, each off by a few points, all selected.
        /// Reading order is top-left, top-right, bottom-left, bottom-right, which is also the array
        /// order the asserts index.
        /// </summary>
        private static (Application app, Slide slide, Shape[] pics) TwoByTwo()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pics = new[]
            {
                FiguresKit.Picture(slide, 40, 40, 200, 150), FiguresKit.Picture(slide, 210, 44, 200, 150),
                FiguresKit.Picture(slide, 42, 170, 200, 150), FiguresKit.Picture(slide, 212, 168, 200, 150),
            };
            FiguresKit.Select(slide, pics);
            return (app, slide, pics);
        }

        /// <summary>
        /// Row-fit layout for two columns filling 16 cm = 453.5 pt, with 0.5 cm gaps both ways; the
        /// 0.1 relative band tolerance is what lets tops 4 pt apart count as one row.
        /// </summary>
        private static ArrangeOptions RowFit() => new ArrangeOptions
        {
            ArrangeMode = PictureArrangeMode.PositionRowFitTotalWidth, Columns = 2, ImageWidthCm = 16, ColumnGapCm = 0.5, RowGapCm = 0.5, RowBandRelativeTolerance = 0.1, AdaptiveRowBandTolerance = true,
        };

        /// <summary>
        /// Checks a 2 × 2 grid: shared tops per row, shared left per column, the span from the
        /// first left to the second picture's right edge equal to totalWidth, and a 14.17 pt row
        /// gap under the first row.
        /// </summary>
        private static void AssertGrid(Shape[] pics, double totalWidth)
        {
            Assert.Equal(pics[0].Top, pics[1].Top, 0.1);
            Assert.Equal(pics[2].Top, pics[3].Top, 0.1);
            Assert.Equal(pics[0].Left, pics[2].Left, 0.1);
            // The span is measured from pics[0].Left to the right edge of pics[1], so it includes
            // both widths and the column gap.
            Assert.Equal(totalWidth, pics[1].Left + pics[1].Width - pics[0].Left, 0.5);
            Assert.Equal(pics[0].Top + pics[0].Height + 14.17, pics[2].Top, 0.5);
        }

        /// <summary>
        /// The best-match planner must recognise the grid, list the figures in reading order by
        /// shape id, and apply a layout 453.5 pt wide.
        /// </summary>
        [Fact]
        public void ArrangeRowFit_MatchesTheGridAndFillsTheTotalWidth()
        {
            var (app, _, pics) = TwoByTwo();

            Assert.True(ArrangeStructureWorkflow.TryRunBestMatch(app, RowFit(), out var plan));

            // Comparing ids and not shape objects ties the plan's figure order to the array order
            // of TwoByTwo.
            Assert.Equal(pics.Select(p => p.Id), plan.EnumerateFiguresInReadingOrder().Select(f => f.ShapeId));
            AssertGrid(pics, 453.5);
        }

        /// <summary>
        /// The preview path applies the plan only after its dialog is confirmed; the Answerer
        /// records the forms it saw, which proves the preview form actually opened.
        /// </summary>
        [Fact]
        public void StructurePreview_AppliesThePlanConfirmedInTheDialog()
        {
            var (app, _, pics) = TwoByTwo();
            bool applied;
            using (var ans = new Answerer())
            {
                applied = ArrangeStructureWorkflow.TryRunWithPreview(app, RowFit());
                Assert.Contains(nameof(ArrangeStructurePreviewForm), ans.Seen);
            }

            Assert.True(applied);
            AssertGrid(pics, 453.5);
        }

        /// <summary>
        /// Rough alignment only evens out tops inside each row. The two pictures 4 and 2 pt off
        /// must move, so the count is at least 2, and the rows must stay apart.
        /// </summary>
        [Fact]
        public void RoughAlignTops_PutsEachRowOnOneTop()
        {
            var (_, _, pics) = TwoByTwo();

            int moved = ImageArrangeService.RoughAlignRowTops(pics, RowFit());

            Assert.True(moved >= 2);
            Assert.Equal(pics[0].Top, pics[1].Top, 0.1);
            Assert.Equal(pics[2].Top, pics[3].Top, 0.1);
            // Rows must not collapse into one, which would also satisfy the two equalities above.
            Assert.NotEqual(pics[0].Top, pics[2].Top);
        }

        /// <summary>
        /// Label settings shared by the label tests; the UpperParen template gives texts such as
        /// "(A)", numbering starts at 1, and the anchor defaults to each picture's top-left corner.
        /// </summary>
        private static LabelOptions Labels(LabelAnchor anchor = LabelAnchor.PictureTopLeft) => new LabelOptions
        {
            FontSizePt = 12, FontName = "Arial", Template = LabelTemplateKind.UpperParen, Anchor = anchor, StartNumber = 1, AutoRenumber = true, FontColorOleRgb = 0,
        };

        /// <summary>
        /// Labels are found by their EVNERIA_LABEL tag and not by position, so other text boxes on
        /// the slide are ignored.
        /// </summary>
        private static System.Collections.Generic.List<Shape> LabelsOn(Slide slide)
            => FiguresKit.Shapes(slide).Where(s => s.Tags["EVNERIA_LABEL"] == "1").ToList();

        /// <summary>
        /// Labels go onto the selected pictures in reading order: the picture at index i must have
        /// a label at its top-left, within 0.5 pt, reading "(A)" to "(D)".
        /// </summary>
        [Fact]
        public void AddLabel_LabelsSelectedPicturesInReadingOrderAtTheirTopLeft()
        {
            var (app, slide, pics) = TwoByTwo();

            ImageLabelService.AddLabelsForSelectedPicturesOnly(app, Labels());

            var labels = LabelsOn(slide);
            Assert.Equal(4, labels.Count);
            for (int i = 0; i < 4; i++)
            {
                // Single fails if two labels share a corner, so this also checks one label per
                // picture.
                var lbl = labels.Single(l => Math.Abs(l.Left - pics[i].Left) < 0.5 && Math.Abs(l.Top - pics[i].Top) < 0.5);
                Assert.Equal("(" + (char)('A' + i) + ")", lbl.TextFrame.TextRange.Text);
            }
        }

        /// <summary>
        /// With nothing selected, refresh works on the labels already on the slide; switching the
        /// anchor to bottom-right moves each label so its bottom-right corner meets a picture's
        /// bottom-right corner.
        /// </summary>
        [Fact]
        public void UpdateLabel_RefreshesExistingLabelsOnTheSlideWhenNothingIsSelected()
        {
            var (app, slide, pics) = TwoByTwo();
            ImageLabelService.AddLabelsForSelectedPicturesOnly(app, Labels());
            // Clearing the selection is what makes the refresh take the whole-slide branch; the
            // call must return true because labels exist.
            app.ActiveWindow.Selection.Unselect();

            Assert.True(ImageLabelService.TryRefreshAllLabelsIfAny(app, Labels(LabelAnchor.PictureBottomRight)));

            var labels = LabelsOn(slide);
            Assert.Equal(4, labels.Count);
            Assert.All(pics, p => Assert.Contains(labels, l => Math.Abs(l.Left + l.Width - p.Left - p.Width) < 0.5 && Math.Abs(l.Top + l.Height - p.Top - p.Height) < 0.5));
        }

        /// <summary>
        /// Placement 0 puts the title under the picture and 1 above it, separated by GapCm = 0.5 cm
        /// = 14.17 pt. The picture spans 200 to 275 pt in height, so below gives top = 200 + 75 +
        /// 14.17 = 289.17, and above gives bottom = 200 − 14.17 = 185.83.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void InsertTitle_PutsATaggedCaptionBelowOrAboveEachPicture(int placement)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pic = FiguresKit.Picture(slide, 100, 200, 200, 100);
            FiguresKit.Select(slide, pic);

            ImageTitleService.AddTitles(app, new TitleOptions { FontName = "Arial", FontSizePt = 14, GapCm = 0.5, Text = "Fig", Placement = (TitlePlacement)placement, Center = true });

            // The title is found by its EVNERIA_TITLE tag, which the service is expected to set to
            // "1".
            var title = FiguresKit.Shapes(slide).Single(s => s.Tags["EVNERIA_TITLE"] == "1");
            Assert.Equal("Fig", title.TextFrame.TextRange.Text);
            Assert.Equal(100f, title.Left);
            if (placement == 0) Assert.Equal(200 + 75 + 14.17, title.Top, 0.1);
            else Assert.Equal(200 - 14.17, title.Top + title.Height, 0.1);
        }

        /// <summary>
        /// A copy is made first and given the same name as picture a. Grouping must still pair each
        /// caption with its own selected picture, and the unselected copy must stay a lone picture.
        /// </summary>
        [Fact]
        public void InsertTitle_GroupsEachCaptionWithItsOwnPicture_EvenWhenTheyShareAName()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var copy = FiguresKit.Picture(slide, 100, 300, 200, 100);
            var a = FiguresKit.Picture(slide, 100, 100, 200, 100);
            var b = FiguresKit.Picture(slide, 400, 100, 200, 100);
            FiguresKit.Select(slide, a, b);
            // Renaming after selection means only the name is shared; the copy stays unselected
            // and lower in the z-order than a.
            copy.Name = a.Name;

            ImageTitleService.AddTitles(app, new TitleOptions { FontName = "Arial", FontSizePt = 14, Text = "Fig", GroupWithPicture = true });

            // Everything but the copy must be one of the two groups, so no caption is left loose
            // on the slide.
            var groups = FiguresKit.Shapes(slide).Where(s => s != copy).ToList();
            Assert.Equal(2, groups.Count);
            Assert.Equal(MsoShapeType.msoPicture, copy.Type);
            foreach (var g in groups)
            {
                Assert.Equal(MsoShapeType.msoGroup, g.Type);
                var items = g.GroupItems.Cast<Shape>().ToList();
                var pic = Assert.Single(items, s => s.Type == MsoShapeType.msoPicture);
                // Each group has exactly one picture and one tagged title at the same left,
                // matching the left-aligned placement seen in the title test.
                Assert.Equal(pic.Left, Assert.Single(items, s => s.Tags["EVNERIA_TITLE"] == "1").Left);
            }
        }

        /// <summary>
        /// Draws five black bars tilted 4° about the centre of a white 400 × 200 bitmap, deskews it
        /// after a yes answer, then exports the result and re-measures the angle with the same
        /// estimator, expecting under ±0.6°.
        /// </summary>
        [Fact]
        public void WbDeskew_RotatesATiltedBlotLevelAfterConfirmation()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            string path = Path.Combine(Path.GetTempPath(), "fig-wb-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new System.Drawing.Bitmap(400, 200))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                // Moving the origin to the bitmap centre makes the 4° rotation turn the bars about
                // the middle, so they stay inside the image.
                g.TranslateTransform(200, 100);
                g.RotateTransform(4);
                for (int i = 0; i < 5; i++)
                    g.FillRectangle(System.Drawing.Brushes.Black, -170 + i * 70, -12, 50, 24);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            var pic = slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, 50, 50);
            FiguresKit.Select(slide, pic);

            // Every dialog is answered Yes, and exactly one must appear, which is the confirmation
            // before the rotation is applied.
            using (var ans = new Answerer(answer: DialogResult.Yes))
            {
                WesternBlotPrepService.DeskewSelectedPictures(app);
                Assert.Single(ans.Seen);
            }

            var fixedPic = Assert.Single(FiguresKit.Shapes(slide));
            // A different id shows the deskew puts a new picture in place of the old one instead
            // of rotating the old shape.
            Assert.NotEqual(pic.Id, fixedPic.Id);
            string outPath = path + ".out.png";
            fixedPic.Export(outPath, PpShapeFormat.ppShapeFormatPNG);
            // The exported PNG goes through OpenCvSharp so the same angle estimate used on input
            // is applied to the output.
            using (var m = OpenCvSharp.Cv2.ImRead(outPath))
                Assert.InRange(WesternBlotPrepService.EstimateDeskewAngleDegrees(m), -0.6, 0.6);
        }

        /// <summary>
        /// Imports one generated PNG through the normal import path with arranging off, so it gets
        /// vault tags, and returns the last shape on the slide, which is taken to be the new
        /// picture.
        /// </summary>
        private static Shape ImportOne(Application app, int w = 200, int h = 100)
        {
            using (new Answerer())
                PictureImportService.ImportToActiveSlide(app, new[] { FiguresKit.Png(w, h, System.Drawing.Color.Red, System.Drawing.Color.Blue) }, new PictureImportOptions { ArrangeAfterImport = false }, null);
            return FiguresKit.Shapes(TestSlide.Of(app)).Last();
        }

        /// <summary>
        /// Restore must bring back the vault original after a crop and a move: same asset id, same
        /// left, top and width as the edited picture, height from the original's 2:1 aspect, and no
        /// crop.
        /// </summary>
        [Fact]
        public void RestoreOrigin_PutsTheImportedOriginalBackAfterAnEdit()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pic = ImportOne(app);
            string asset = PictureVaultTags.TryGetAssetId(pic);
            // The crop changes the visible aspect; the 30 pt move checks that restore uses the
            // current position and not the import one.
            pic.PictureFormat.CropLeft = 40;
            pic.Left += 30;
            float w = pic.Width, l = pic.Left, t = pic.Top;
            FiguresKit.Select(slide, pic);

            Assert.True(PictureRestoreService.TryRestoreSelectedToOrigin(app, out var message), message);

            // The whole original comes back where the edited picture was, as wide, at its own 2:1 aspect.
            var restored = Assert.Single(FiguresKit.Shapes(slide));
            Assert.Equal(asset, PictureVaultTags.TryGetAssetId(restored));
            Assert.Equal((l, t, w), (restored.Left, restored.Top, restored.Width));
            // A 200 × 100 source is 2:1, so at the kept width the height must be w / 2.
            Assert.Equal(w / 2, restored.Height, 0.1);
            Assert.Equal(0f, restored.PictureFormat.CropLeft);
        }

        /// <summary>
        /// Export writes the vault blob of the selected picture to the path given in the save
        /// dialog; the byte compare proves it is a copy of that blob and not a re-render of the
        /// slide.
        /// </summary>
        [Fact]
        public void ExportOrigin_CopiesTheVaultFileToTheChosenPath()
        {
            var app = TestSlide.NewApp();
            var pic = ImportOne(app);
            FiguresKit.Select(TestSlide.Of(app), pic);
            string target = Path.Combine(FiguresKit.TempDir(), "orig.png");
            bool ok;
            string message;
            using (new Answerer(f => FileDialogKit.Answer(f, target)))
                ok = PictureRestoreService.TryExportSelectedOrigin(app, out message);

            Assert.True(ok, message);
            // The blob path is resolved again here so the comparison uses the same file the vault
            // holds for this asset.
            PictureVaultStore.TryResolveBlobPath(PictureVaultTags.TryGetAssetId(pic), out var blob);
            Assert.Equal(File.ReadAllBytes(blob), File.ReadAllBytes(target));
        }

        /// <summary>
        /// Deleting the picture leaves its asset in the presentation's vault, so the browser must
        /// still list exactly that one asset, and inserting it must put back a picture with the
        /// same asset id.
        /// </summary>
        [Fact]
        public void VaultBrowser_ListsThePresentationsAssetsAndInsertsOne()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pic = ImportOne(app);
            string asset = PictureVaultTags.TryGetAssetId(pic);
            pic.Delete();

            using (var form = new PictureVaultBrowserForm(app))
            using (new Answerer())
            {
                form.Show();
                var view = Assert.Single(form.Visible());
                Assert.Equal(asset, view.AssetId);
                FiguresKit.All<ListView>(form)[0].Items[0].Selected = true;
                // The insert button is found through the same UiText call with both language
                // strings, so the lookup follows whichever UI language is active.
                FiguresKit.All<Button>(form).First(b => b.Text == UiLanguageStore.UiText("插入到当前页", "Insert on slide")).PerformClick();
            }

            Assert.Equal(asset, PictureVaultTags.TryGetAssetId(Assert.Single(FiguresKit.Shapes(slide))));
        }

        /// <summary>
        /// The settings form must accept a custom root; afterwards both the stored settings and the
        /// effective vault root report that folder.
        /// </summary>
        [Fact]
        public void VaultSettings_SavesACustomBackupRoot()
        {
            string file = PictureVaultSettingsStore.GetSettingsPath();
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                string root = FiguresKit.TempDir();
                PictureVaultSettingsFile result = null;
                // The private _useDefaultRoot and _customRoot controls are set through
                // FiguresKit.Field, as a user would, before the dialog is answered.
                using (new Answerer(f =>
                {
                    FiguresKit.Field<CheckBox>(f, "_useDefaultRoot").Checked = false;
                    FiguresKit.Field<TextBox>(f, "_customRoot").Text = root;
                }))
                    Assert.True(PictureVaultSettingsForm.TryShow(null, PictureVaultSettingsStore.Load(), out result));
                // TryShow only returns the edited settings; saving them is a separate step, and
                // without it the Load below would see the old root.
                PictureVaultSettingsStore.Save(result);

                Assert.Equal(root, PictureVaultSettingsStore.Load().BackupRootPath);
                Assert.Equal(root, PictureVaultStore.GetEffectiveVaultRoot());
            }
            finally
            {
                if (saved != null) File.WriteAllText(file, saved); else File.Delete(file);
            }
        }

        /// <summary>
        /// Grouping a picture and its caption text box must leave one group that
        /// GroupScaleFontSyncService recognises as a font-sync group.
        /// </summary>
        [Fact]
        public void GroupScale_GroupsTheSelectionAsAFontSyncGroup()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = FiguresKit.Picture(slide, 50, 50, 100, 100);
            var b = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 50, 130, 100, 20);
            b.TextFrame.TextRange.Text = "caption";
            FiguresKit.Select(slide, a, b);

            ImageMiscService.GroupSelectionForScale(app);

            var g = Assert.Single(FiguresKit.Shapes(slide));
            Assert.Equal(MsoShapeType.msoGroup, g.Type);
            Assert.True(GroupScaleFontSyncService.IsFontSyncGroup(g));
        }

        /// <summary>
        /// Format indices 0, 1, 7 and 8 are expected to write PNG, JPEG, PDF and SVG; each file is
        /// identified by its leading signature bytes: 0x89 "PNG", FF D8, "%PDF" and "&lt;svg".
        /// </summary>
        [Theory]
        [InlineData(0, "png", new byte[] { 0x89, 0x50, 0x4E, 0x47 })]
        [InlineData(1, "jpg", new byte[] { 0xFF, 0xD8 })]
        [InlineData(7, "pdf", new byte[] { 0x25, 0x50, 0x44, 0x46 })]
        [InlineData(8, "svg", new byte[] { 0x3C, 0x73, 0x76, 0x67 })]
        public void ExportSlide_WritesTheWholeSlideInTheChosenFormat(int format, string ext, byte[] magic)
        {
            var app = TestSlide.NewApp();
            FiguresKit.Picture(TestSlide.Of(app), 100, 100, 200, 100);
            string target = Path.Combine(FiguresKit.TempDir(), "slide." + ext);
            // The save dialog gets the target path and any later question is answered No, so the
            // test only checks the written file.
            using (new Answerer(f => FileDialogKit.Answer(f, target), DialogResult.No))
                ImageMiscService.ExportCurrentSlideComposite(app, new SlideCompositeExportOptions { Dpi = 96, Format = (SlideCompositeExportFormat)format });

            Assert.Equal(magic, File.ReadAllBytes(target).Take(magic.Length));
        }

        /// <summary>
        /// Exports only the union of the two selected pictures. a spans 100 to 250 and b spans 260
        /// to 335 in x, both 100 to 175 in y, so the union is 235 × 75 pt; with 4 pt on each side
        /// that is 243 × 83 pt, and at 144 dpi = 2 px/pt about 486 × 166 px.
        /// </summary>
        [Fact]
        public void ExportRegion_WritesOnlyTheSelectedFiguresWithAMargin()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = FiguresKit.Picture(slide, 100, 100, 200, 100);
            var b = FiguresKit.Picture(slide, 260, 100, 100, 100);
            // A third picture far away must stay out of the exported region.
            FiguresKit.Picture(slide, 600, 400, 100, 100);
            FiguresKit.Select(slide, a, b);
            string target = Path.Combine(FiguresKit.TempDir(), "region.png");
            using (new Answerer(f => FileDialogKit.Answer(f, target), DialogResult.No))
                ImageMiscService.ExportFigureRegionComposite(app, new SlideCompositeExportOptions { Dpi = 144, Format = SlideCompositeExportFormat.Png });

            // Union 100..335 × 100..175 pt plus 4 pt each side, at 2 px/pt.
            using (var img = new System.Drawing.Bitmap(target))
            {
                Assert.InRange(img.Width, 484, 488);
                Assert.InRange(img.Height, 164, 168);
            }
            // The slide keeps its three shapes and only one presentation is open, so nothing
            // created for the export is left behind.
            Assert.Equal(3, FiguresKit.Shapes(slide).Count);
            Assert.Single(app.Presentations.Cast<Presentation>());
        }

        /// <summary>Mono's X11 clipboard hands no image back in-process, so only the run and its refusal are checked.</summary>
        [Fact]
        public void CopyLarge_CopiesASelectedPictureAndRefusesWhenNoneIsSelected()
        {
            // An oval is not a picture, so copying must throw InvalidOperationException; then,
            // with a picture selected, the same call must finish without throwing.
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 10, 10, 50, 50).Select();
            Assert.Throws<InvalidOperationException>(() => ImageMiscService.CopyLargeImage(app));

            FiguresKit.Select(slide, FiguresKit.Picture(slide, 100, 100, 200, 100));
            ImageMiscService.CopyLargeImage(app);
        }

        /// <summary>
        /// Replacing keeps the old frame and layer. The square 60 × 60 green file is shown in the
        /// old 150 × 75 pt frame at (100, 100), stays under the picture that was above the old one,
        /// and the old shape is gone.
        /// </summary>
        [Fact]
        public void ReplacePicture_PutsTheChosenFileInTheOldFrame()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var old = FiguresKit.Picture(slide, 100, 100, 200, 100);
            var above = FiguresKit.Picture(slide, 150, 120, 200, 100);
            FiguresKit.Select(slide, old);
            string file = FiguresKit.Png(60, 60, System.Drawing.Color.Green, System.Drawing.Color.Green);
            using (new Answerer(f => FileDialogKit.Answer(f, file)))
                Assert.True(PictureReplaceService.TryReplaceSelectedPictureFromDialog(app));

            // The new picture keeps the old one's layer, under the picture that was above it.
            var shapes = FiguresKit.Shapes(slide);
            // FiguresKit.Shapes lists shapes bottom to top here, so index 0 is the lowest layer
            // and the new picture must be there.
            var pic = shapes[0];
            Assert.Equal((2, above.Id), (shapes.Count, shapes[1].Id));
            Assert.NotEqual(old.Id, pic.Id);
            Assert.Equal((100f, 100f, 150f, 75f), (pic.Left, pic.Top, pic.Width, pic.Height));
            using (var px = FiguresKit.Pixels(pic))
                Assert.Equal(System.Drawing.Color.Green.ToArgb(), px.GetPixel(px.Width / 4, px.Height / 2).ToArgb());
        }

        /// <summary>
        /// Selects a 300 × 225 pt main picture together with an unfilled 40 × 30 pt rectangle on
        /// top of it that marks the region to sample.
        /// </summary>
        private static (Application app, Slide slide, Shape main) MainWithSample()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var main = FiguresKit.Picture(slide, 100, 100, 400, 300);
            var rect = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 130, 130, 40, 30);
            rect.Fill.Visible = MsoTriState.msoFalse;
            FiguresKit.Select(slide, main, rect);
            return (app, slide, main);
        }

        /// <summary>
        /// Single fails if the slide holds no inset or more than one, so each caller also checks
        /// that exactly one inset was made.
        /// </summary>
        private static Shape InsetOf(Slide slide) => FiguresKit.Shapes(slide).Single(InsetFigureTags.IsInsetPicture);

        /// <summary>
        /// Local magnify must place the inset fully inside the main picture, keep the sample's
        /// 40:30 aspect within 0.05, replace the marker rectangle with tagged decor, and show red
        /// at the inset centre, the colour the test expects the sampled corner of the main picture
        /// to have.
        /// </summary>
        [Fact]
        public void InsetLocalMagnify_EmbedsTheSampledRegionInACornerOfTheMain()
        {
            var (app, slide, main) = MainWithSample();
            using (new Answerer())
                InsetFigureService.RunWithDialog(app, true);

            var inset = InsetOf(slide);
            Assert.InRange(inset.Left, main.Left, main.Left + main.Width - inset.Width);
            Assert.InRange(inset.Top, main.Top, main.Top + main.Height - inset.Height);
            Assert.Equal(40.0 / 30.0, inset.Width / inset.Height, 0.05);
            // The sample rectangle gives way to the tagged decor and connectors.
            Assert.DoesNotContain(FiguresKit.Shapes(slide), s => s.Type == MsoShapeType.msoAutoShape && string.IsNullOrEmpty(InsetFigureTags.Get(s, "EVNERIA_INSET_GID")));
            using (var px = FiguresKit.Pixels(inset))
                Assert.Equal(System.Drawing.Color.Red.ToArgb(), px.GetPixel(px.Width / 2, px.Height / 2).ToArgb());
        }

        /// <summary>
        /// With two pictures selected and the external mode, the second picture becomes an inset
        /// that must lie fully within the first.
        /// </summary>
        [Fact]
        public void InsetExternalImage_EmbedsTheSecondPictureInTheFirst()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var main = FiguresKit.Picture(slide, 100, 100, 400, 300);
            var second = FiguresKit.Picture(slide, 550, 100, 200, 200);
            FiguresKit.Select(slide, main, second);
            using (new Answerer())
                InsetFigureService.RunWithDialog(app, false);

            var inset = InsetOf(slide);
            Assert.InRange(inset.Left, main.Left, main.Left + main.Width - inset.Width);
            Assert.InRange(inset.Top, main.Top, main.Top + main.Height - inset.Height);
        }

        /// <summary>
        /// Direction 0° at 150 pt puts the inset to the right of the sample, so the two leader
        /// lines, tagged decor "2", must end on the inset frame's left edge, one at its top corner
        /// and one at its bottom.
        /// </summary>
        [Fact]
        public void CalloutMagnify_RoundSampleSquareInset_LinesEndOnTheInsetsCorners()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            FiguresKit.Select(slide, FiguresKit.Picture(slide, 100, 100, 400, 300));
            var opt = new InsetFigureUserOptions { LocalSampleCenterXPercent = 30, LocalSampleCenterYPercent = 50, LocalMagnifyDirectionDeg = 0, LocalMagnifyDistancePt = 150, LocalMagnifyOuterScalePercent = 150, LocalMagnifyUseCircle = false, LocalConnectorStyle = LocalMagnifyConnectorStyle.DoubleLine };
            using (new Answerer())
                InsetFigureService.RunCalloutLocalMagnify(app, slide, opt);

            // The sample keeps the default round shape; the inset is square.
            var frame = FiguresKit.Shapes(slide).Single(s => s.Type == MsoShapeType.msoAutoShape && s.AutoShapeType == MsoAutoShapeType.msoShapeRoundedRectangle);
            var lines = FiguresKit.Shapes(slide).Where(s => InsetFigureTags.Get(s, "EVNERIA_INSET_DECOR") == "2").ToList();
            Assert.Equal(2, lines.Count);
            foreach (var l in lines)
            {
                // A line's bounding box gives no direction, so the flip flags decide which corner
                // is the end checked against the frame: flipped ends sit at Left or Top, unflipped
                // ones at Left + Width or Top + Height.
                float x = l.HorizontalFlip == MsoTriState.msoTrue ? l.Left : l.Left + l.Width;
                float y = l.VerticalFlip == MsoTriState.msoTrue ? l.Top : l.Top + l.Height;
                Assert.Equal(frame.Left, x, 0.5);
                Assert.True(Math.Abs(y - frame.Top) < 0.5 || Math.Abs(y - frame.Top - frame.Height) < 0.5, $"{y} not at {frame.Top} or {frame.Top + frame.Height}");
            }
        }

        /// <summary>
        /// The inset group's decorations, all sharing its EVNERIA_INSET_GID, must hide together
        /// with the inset's border and come back on a second toggle.
        /// </summary>
        [Fact]
        public void InsetToggleDecor_HidesThenShowsTheGroupsDecorations()
        {
            var (app, slide, _) = MainWithSample();
            using (new Answerer())
                InsetFigureService.RunWithDialog(app, true);
            var inset = InsetOf(slide);
            string gid = InsetFigureTags.Get(inset, "EVNERIA_INSET_GID");
            // The dashed sample box (decor 1), the leader lines (decor 2) and the inset's border toggle together.
            var decor = FiguresKit.Shapes(slide).Where(s => InsetFigureTags.Get(s, "EVNERIA_INSET_GID") == gid && !string.IsNullOrEmpty(InsetFigureTags.Get(s, "EVNERIA_INSET_DECOR"))).ToList();
            // Three decor shapes are expected with this gid: the sample box and two leader lines,
            // each with a non-empty EVNERIA_INSET_DECOR tag.
            Assert.Equal(3, decor.Count);
            // A leader line selected alone picks its group.
            FiguresKit.Select(slide, decor.First(s => InsetFigureTags.Get(s, "EVNERIA_INSET_DECOR") == "2"));

            using (new Answerer())
                InsetFigureService.ToggleDecorations(app);
            Assert.All(decor, d => Assert.Equal(MsoTriState.msoFalse, d.Visible));
            Assert.Equal(MsoTriState.msoFalse, inset.Line.Visible);
            FiguresKit.Select(slide, inset);
            InsetFigureService.ToggleDecorations(app);
            Assert.All(decor, d => Assert.Equal(MsoTriState.msoTrue, d.Visible));
            Assert.Equal(MsoTriState.msoTrue, inset.Line.Visible);
        }

        /// <summary>
        /// The style dialog edits the selected inset when one is selected and the stored default
        /// when none is; applying the default to the slide restyles the inset to it. The style file
        /// is saved and restored around the test.
        /// </summary>
        [Fact]
        public void InsetStyleOptions_RestylesTheSelectedGroupAndApplyToSlideUsesTheDefault()
        {
            string file = InsetFigureStyleStore.GetPath();
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                var (app, slide, _) = MainWithSample();
                using (new Answerer())
                    InsetFigureService.RunWithDialog(app, true);
                var inset = InsetOf(slide);
                FiguresKit.Select(slide, inset);

                // Setting the private _lineWt box to 3 must change the selected inset's line
                // weight to 3 pt.
                using (new Answerer(f => FiguresKit.Field<NumericUpDown>(f, "_lineWt").Value = 3m))
                    InsetFigureService.ShowStyleOptionsDialog(app);
                Assert.Equal(3f, inset.Line.Weight, 0.01);

                // The default is read before it is applied, so the next check compares the inset
                // with the stored weight and not a hard-coded value.
                var style = InsetFigureStyleStore.LoadOrDefault();
                using (new Answerer())
                    InsetFigureService.ApplyDefaultStyleToDecorationsOnSlide(app);
                Assert.Equal(style.LineWeightPt, inset.Line.Weight, 0.01);

                // With nothing selected the dialog edits the default and restyles the slide's insets.
                app.ActiveWindow.Selection.Unselect();
                using (new Answerer(f => FiguresKit.Field<NumericUpDown>(f, "_lineWt").Value = 0.5m))
                    InsetFigureService.ShowStyleOptionsDialog(app);
                Assert.Equal(0.5f, inset.Line.Weight, 0.01);
            }
            finally
            {
                if (saved != null) File.WriteAllText(file, saved); else File.Delete(file);
            }
        }

        /// <summary>
        /// Saving settings with backup on and a folder that does not yet exist, then opening the
        /// vault folder, must create that folder.
        /// </summary>
        [Fact]
        public void OpenVaultFolder_CreatesTheVaultRoot()
        {
            string file = PictureVaultSettingsStore.GetSettingsPath();
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                string root = Path.Combine(FiguresKit.TempDir(), "vault");
                PictureVaultSettingsStore.Save(new PictureVaultSettingsFile { BackupEnabled = true, BackupRootPath = root });

                PictureRestoreService.OpenVaultFolderInExplorer(TestSlide.NewApp());

                Assert.True(Directory.Exists(root));
            }
            finally
            {
                if (saved != null) File.WriteAllText(file, saved); else File.Delete(file);
            }
        }

        /// <summary>
        /// One mode keeps an imported EMF as a single picture (Group); the other breaks it into
        /// editable shapes in one font-sync group holding no pictures. Preflight, axis-title
        /// merging and journal-width fitting are off so only the import mode matters.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void ImportEmf_BreaksApartIntoEditableShapesOrKeepsTheMetafile(int combine)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var opts = new PictureImportOptions { PreflightEmfBeforeImport = false, MergeAxisTitlesAfterBreakApart = false, FitToJournalWidthAfterImport = false };
            var mode = (EmfImportCombineMode)combine;
            int n;
            using (new Answerer())
                n = OriginImportWorkflowService.RunFileImportWithPostProcess(app, new[] { EmfKit.Write() }, opts, mode, new OriginImportPostContext());

            // The workflow returns a count of what it imported; a single EMF must give more than
            // zero.
            Assert.True(n > 0);
            var top = Assert.Single(FiguresKit.Shapes(slide));
            if (mode == EmfImportCombineMode.Group)
                Assert.Equal(MsoShapeType.msoPicture, top.Type);
            else
            {
                Assert.Equal(MsoShapeType.msoGroup, top.Type);
                Assert.True(GroupScaleFontSyncService.IsFontSyncGroup(top));
                Assert.DoesNotContain(top.GroupItems.Cast<Shape>(), s => s.Type == MsoShapeType.msoPicture);
            }
        }

        /// <summary>
        /// Twelve 3 pt strips at a 20 pt step, drawn as rectangle records, must come back as one
        /// group of twelve shapes, placed after an existing group of two that stays untouched.
        /// </summary>
        [Fact]
        public void BreakApartEmf_ManyThinFillStripsComeBackAsOneLiveGroup_BesideAnotherGroup()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            FiguresKit.Picture(slide, 500, 10, 40, 40);
            FiguresKit.Picture(slide, 500, 60, 40, 40);
            // Grouping shapes 1 and 2 builds the existing group before the EMF is added, so the
            // assert can check it keeps its two items and its place in the order.
            var other = slide.Shapes.Range(new object[] { 1, 2 }).Group();
            // Each entry is a record type followed by a rectangle of left, top, right and bottom:
            // 20 to 380 wide and three units tall, moving down 20 per strip.
            var strips = Enumerable.Range(0, 12).Select(i => new[] { 43, 20, 20 + 20 * i, 380, 23 + 20 * i }).ToList();   // EMR_RECTANGLE
            var emf = slide.Shapes.AddPicture(EmfKit.Write(strips), MsoTriState.msoFalse, MsoTriState.msoTrue, 50, 50);

            var parts = EmfBreakApartService.BreakApartToEditableShapes(emf);

            var group = Assert.Single(parts);
            // The slide order must be the old group first and the new group second, so break-apart
            // leaves the other group's layer alone.
            Assert.Equal(new[] { other, group }, FiguresKit.Shapes(slide));
            Assert.Equal(12, group.GroupItems.Count);
            Assert.Equal(2, other.GroupItems.Count);
        }

        /// <summary>
        /// A 150 × 225 pt picture on the left must span two rows of two 150 × 105 pt pictures: it
        /// stays at (40, 40), the first row starts at its top one gap to its right, the second row
        /// sits one gap lower, both rows' bottoms meet its bottom within 1 pt, and the layout fills
        /// 453.5 pt.
        /// </summary>
        [Fact]
        public void ArrangeRowFit_TallLeftColumnSpansTheRowsBesideIt()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var tall = FiguresKit.Picture(slide, 40, 40, 200, 300);
            var a = FiguresKit.Picture(slide, 200, 40, 200, 140);
            var a2 = FiguresKit.Picture(slide, 360, 40, 200, 140);
            var b = FiguresKit.Picture(slide, 200, 160, 200, 140);
            var b2 = FiguresKit.Picture(slide, 360, 160, 200, 140);
            FiguresKit.Select(slide, tall, a, a2, b, b2);

            Assert.True(ArrangeStructureWorkflow.TryRunBestMatch(app, RowFit(), out _));

            Assert.Equal((40f, 40f), (tall.Left, tall.Top));
            Assert.Equal(tall.Top, a.Top, 0.5);
            Assert.Equal(a.Left, b.Left, 0.5);
            Assert.Equal(a2.Left, b2.Left, 0.5);
            Assert.Equal(tall.Left + tall.Width + 14.17, a.Left, 0.5);
            Assert.Equal(a.Top + a.Height + 14.17, b.Top, 0.5);
            Assert.Equal(tall.Top + tall.Height, b.Top + b.Height, 1.0);
            Assert.Equal(453.5, a2.Left + a2.Width - tall.Left, 1.0);
        }

        /// <summary>
        /// ApplyToCurrent switches the existing text-layout slide to blank; InsertAfterCurrent adds
        /// a second slide and makes it the current one, which TestSlide.Of then returns.
        /// </summary>
        [Fact]
        public void BlankLayout_SwitchesTheSlideOrInsertsABlankOneAfterIt()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            slide.Layout = PpSlideLayout.ppLayoutText;

            BlankSlideLayoutService.Apply(app, BlankSlideLayoutMode.ApplyToCurrent);
            Assert.Equal(PpSlideLayout.ppLayoutBlank, slide.Layout);

            BlankSlideLayoutService.Apply(app, BlankSlideLayoutMode.InsertAfterCurrent);
            Assert.Equal(2, app.ActivePresentation.Slides.Count);
            Assert.Equal(2, TestSlide.Of(app).SlideIndex);
        }

        /// <summary>
        /// Only the top-left corners trade places: a keeps its 150 pt width at b's old corner, and
        /// b keeps 75 pt at a's.
        /// </summary>
        [Fact]
        public void Swap_ExchangesTheTopLeftCornersOfTwoPictures()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = FiguresKit.Picture(slide, 50, 60, 200, 100);
            var b = FiguresKit.Picture(slide, 400, 300, 100, 100);
            FiguresKit.Select(slide, a, b);

            ImageArrangeService.SwapTwoSelectedPictures(app);

            Assert.Equal((400f, 300f, 150f), (a.Left, a.Top, a.Width));
            Assert.Equal((50f, 60f, 75f), (b.Left, b.Top, b.Width));
        }

        /// <summary>
        /// Each row's top is set from the lowest bottom of the row above plus the 0.8 cm = 22.68 pt
        /// row gap. The first row's tops are 40 and 41 with 75 pt heights, so the taller bottom is
        /// 116 and not 115.
        /// </summary>
        [Fact]
        public void ArrangeContentFrame_EachRowStartsTheRowGapBelowItsTallestPicture()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pics = new[] { FiguresKit.Picture(slide, 40, 40, 100, 100), FiguresKit.Picture(slide, 300, 41, 110, 100), FiguresKit.Picture(slide, 40, 250, 110, 100), FiguresKit.Picture(slide, 300, 251, 100, 100) };
            FiguresKit.Select(slide, pics);

            ImageArrangeService.Arrange(app, new ArrangeOptions { ArrangeMode = PictureArrangeMode.ContentFrameBorderAlign, ColumnGapCm = 0.5, RowGapCm = 0.8, ImageWidthCm = 30 });

            Assert.Equal(pics[2].Top, pics[3].Top, 1);
            Assert.Equal(22.68, pics[2].Top - Math.Max(pics[0].Top + pics[0].Height, pics[1].Top + pics[1].Height), 0.1);
        }

        /// <summary>
        /// Two pictures given the same name must not confuse the arrange: the text box at the third
        /// picture's corner must keep its offset from that picture after it moves.
        /// </summary>
        [Fact]
        public void ArrangeContentFrame_PicturesSharingANameStillTakeTheirLabelsAlong()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pics = new[] { FiguresKit.Picture(slide, 40, 40, 100, 100), FiguresKit.Picture(slide, 300, 41, 110, 100), FiguresKit.Picture(slide, 40, 250, 110, 100), FiguresKit.Picture(slide, 300, 251, 100, 100) };
            FiguresKit.Select(slide, pics);
            pics[1].Name = pics[0].Name;
            var label = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 40, 250, 20, 20);
            label.TextFrame.TextRange.Text = "c";
            // The offsets are taken before arranging so they can be checked against the picture's
            // new position.
            float dx = label.Left - pics[2].Left, dy = label.Top - pics[2].Top;

            ImageArrangeService.Arrange(app, new ArrangeOptions { ArrangeMode = PictureArrangeMode.ContentFrameBorderAlign, ColumnGapCm = 0.5, RowGapCm = 0.8, ImageWidthCm = 30 });

            Assert.Equal(pics[2].Left + dx, label.Left, 1);
            Assert.Equal(pics[2].Top + dy, label.Top, 1);
        }

        /// <summary>
        /// With ByName sorting, "Fig a" takes the first place at left 40 even though it was
        /// selected second, and "Fig b" follows one 14.17 pt gap to its right.
        /// </summary>
        [Fact]
        public void ArrangeContentFrame_ByNameFillsThePlacesInNameOrder()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pics = new[] { FiguresKit.Picture(slide, 40, 40, 100, 100), FiguresKit.Picture(slide, 300, 41, 100, 100) };
            pics[0].Name = "Fig b";
            pics[1].Name = "Fig a";
            FiguresKit.Select(slide, pics);

            ImageArrangeService.Arrange(app, new ArrangeOptions { ArrangeMode = PictureArrangeMode.ContentFrameBorderAlign, SortMode = PictureSortMode.ByName, ColumnGapCm = 0.5, RowGapCm = 0.8, ImageWidthCm = 30 });

            Assert.Equal(40f, pics[1].Left, 1);
            Assert.Equal(pics[1].Left + pics[1].Width + 14.17, pics[0].Left, 1);
        }

        /// <summary>Equal height goes through the ribbon in <see cref="FigureRibbonTests"/>; these are the other sizing branches.</summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Arrange_LaysTheSelectionOutInColumns(int modeIndex)
        {
            // Index 1 and 2 are the two sizing branches checked by the last two ifs: UniformWidth
            // and OriginalSizeGrid.
            var mode = (PictureArrangeMode)modeIndex;
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // The pictures are out of reading order on purpose: 150 × 75 at (300, 200), 75 × 75 at
            // (20, 30), 75 × 150 at (150, 40), so index 1 is first to read, then 2, then 0.
            var pics = new[] { FiguresKit.Picture(slide, 300, 200, 200, 100), FiguresKit.Picture(slide, 20, 30, 100, 100), FiguresKit.Picture(slide, 150, 40, 100, 200) };
            FiguresKit.Select(slide, pics);
            var opts = new ArrangeOptions { ArrangeMode = mode, Columns = 2, ImageWidthCm = 6, ImageHeightCm = 4, ColumnGapCm = 0.5, RowGapCm = 0.5, RowBandRelativeTolerance = 0.1 };

            ImageArrangeService.Arrange(app, opts);

            // Reading order by position: (20,30), (150,40), then (300,200) on the next row.
            Assert.Equal(20f, pics[1].Left, 1);
            Assert.Equal(30f, pics[1].Top, 1);
            Assert.Equal(pics[1].Left + pics[1].Width + 14.17, pics[2].Left, 0.1);
            Assert.Equal(pics[1].Top, pics[2].Top, 1);
            Assert.Equal(20f, pics[0].Left, 1);
            // The second row starts below the taller of the two first-row pictures: 30 + that
            // height + 14.17.
            Assert.Equal(30 + Math.Max(pics[1].Height, pics[2].Height) + 14.17, pics[0].Top, 0.1);
            // UniformWidth gives every picture 6 cm = 170.08 pt; OriginalSizeGrid leaves the 200 ×
            // 100 px picture at its 150 pt import width.
            if (mode == PictureArrangeMode.UniformWidth) Assert.All(pics, p => Assert.Equal(170.08f, p.Width, 1));
            if (mode == PictureArrangeMode.OriginalSizeGrid) Assert.Equal(150f, pics[0].Width, 1);
        }
    }
}
