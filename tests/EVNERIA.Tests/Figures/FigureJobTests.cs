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
        private static string SemCropFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "sem_calibration_crop.json");

        [Theory]
        [InlineData(false, 137.5f, 75f)]
        [InlineData(true, 145f, 60f)]
        public void BatchCrop_SquaresEachPictureInPlace_SemFirstDropsTheFooter(bool sem, float left, float side)
        {
            string saved = File.Exists(SemCropFile) ? File.ReadAllText(SemCropFile) : null;
            try
            {
                SemCalibrationCropStore.SaveLastFraction(0.2, true);
                var app = TestSlide.NewApp();
                var slide = TestSlide.Of(app);
                var a = FiguresKit.Picture(slide, 100, 80, 200, 100);
                var b = FiguresKit.Picture(slide, 100, 200, 200, 100);
                FiguresKit.Select(slide, a, b);

                using (new Answerer(f =>
                {
                    var form = (PictureBatchCropForm)f;
                    form.RatioBox.SelectedIndex = 0;
                    form.PreviewPosition = false;
                }))
                    PictureBatchCropService.RunDialog(app, sem);

                var pics = FiguresKit.Shapes(slide).OrderBy(s => s.Top).ToList();
                Assert.Equal(2, pics.Count);
                foreach (var p in pics)
                {
                    Assert.Equal(side, p.Width, 1);
                    Assert.Equal(side, p.Height, 1);
                    Assert.Equal(left, p.Left, 1);
                }
                Assert.Equal(80f, pics[0].Top, 1);
            }
            finally
            {
                if (saved != null) File.WriteAllText(SemCropFile, saved); else File.Delete(SemCropFile);
            }
        }

        [Fact]
        public void ImportFolder_InsertsEachPictureAtTenCmWide_SelectedAndBackedUpInTheVault()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var dir = FiguresKit.TempDir();
            FiguresKit.Png(200, 100, System.Drawing.Color.Red, System.Drawing.Color.Blue, dir);
            FiguresKit.Png(100, 100, System.Drawing.Color.Green, System.Drawing.Color.Yellow, dir);
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a picture");
            var opts = new PictureImportOptions { ArrangeAfterImport = false };

            var paths = PictureImportService.CollectImportPathsFromFolder(dir, opts.SortByFileName);
            var (raster, emf) = PictureImportService.ImportMixedFilesToActiveSlide(app, paths, opts, null, opts.DefaultEmfCombineMode, new OriginImportPostContext());

            Assert.Equal((2, 0), (raster, emf));
            var pics = FiguresKit.Shapes(slide);
            Assert.Equal(2, pics.Count);
            Assert.All(pics, p => Assert.Equal(283.46f, p.Width, 1));
            Assert.All(pics, p => Assert.True(PictureVaultStore.TryResolveBlobPath(PictureVaultTags.TryGetAssetId(p), out var blob) && File.Exists(blob)));
            Assert.Equal(2, app.ActiveWindow.Selection.ShapeRange.Count);
        }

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

            PictureImportService.ImportMixedFilesToActiveSlide(app, files, new PictureImportOptions(), arrange, EmfImportCombineMode.Separate, new OriginImportPostContext());

            var pics = FiguresKit.Shapes(slide).OrderBy(p => p.Left).ToList();
            Assert.All(pics, p => Assert.Equal(141.73f, p.Height, 1));
            Assert.Equal(pics[0].Top, pics[1].Top, 1);
            Assert.Equal(pics[0].Left + pics[0].Width + 14.17f, pics[1].Left, 1);
        }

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

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void Arrange_LaysTheSelectionOutInColumns(int modeIndex)
        {
            var mode = (PictureArrangeMode)modeIndex;
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pics = new[] { FiguresKit.Picture(slide, 300, 200, 200, 100), FiguresKit.Picture(slide, 20, 30, 100, 100), FiguresKit.Picture(slide, 150, 40, 100, 200) };
            FiguresKit.Select(slide, pics);
            var opts = new ArrangeOptions { ArrangeMode = mode, Columns = 2, ImageWidthCm = 6, ImageHeightCm = 4, ColumnGapCm = 0.5, RowGapCm = 0.5, RowBandRelativeTolerance = 0.1 };

            ImageArrangeService.Arrange(app, opts);

            // Reading order by position: (20,30), (150,40), then (300,200) on the next row.
            Assert.Equal(20f, pics[1].Left, 1);
            Assert.Equal(30f, pics[1].Top, 1);
            Assert.Equal(pics[1].Left + pics[1].Width + 14.17f, pics[2].Left, 1);
            Assert.Equal(pics[1].Top, pics[2].Top, 1);
            Assert.Equal(20f, pics[0].Left, 1);
            Assert.Equal(30f + Math.Max(pics[1].Height, pics[2].Height) + 14.17f, pics[0].Top, 1);
            if (mode == PictureArrangeMode.UniformHeight) Assert.All(pics, p => Assert.Equal(113.39f, p.Height, 1));
            if (mode == PictureArrangeMode.UniformWidth) Assert.All(pics, p => Assert.Equal(170.08f, p.Width, 1));
            if (mode == PictureArrangeMode.OriginalSizeGrid) Assert.Equal(150f, pics[0].Width, 1);
        }
    }
}
