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
    }
}
