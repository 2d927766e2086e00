/*
 * Checks SEM particle analysis at two levels: ApplyToPicture on a calibrated slide picture, and
 * Analyze on OpenCV images drawn with discs of known size. For ApplyToPicture, a ModalAnswerer
 * records the text of the single result message box. The Analyze cases pin down the
 * minimum-diameter filter, the dark or bright particle polarity, splitting of touching particles,
 * and the switch from px to nm when a scale is passed. The Sem collection keeps these tests from
 * running in parallel with other classes in that collection.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EVNERIA.Services;
using EVNERIA.UI;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Sem
{
    [Collection("Sem")]
    public class SemParticleTests
    {
        [Fact]
        public void ParticleAnalysis_CalibratedPicture_ReplacedByOverlayWithStatsBeside()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Shape pic;
            // Eleven discs of radius 20 on a 400×300 grid; AddPicture shows it 300 pt wide and
            // calibrates it at 10 nm per source px.
            using (var bmp = SemTestKit.Particles(400, 300, 20, 20, 20, 20, 20, 20, 20, 20, 20))
                pic = SemTestKit.AddPicture(slide, bmp, 60, 100, 10);
            int oldId = pic.Id;
            var options = new SemParticleAnalysisForm(true).Options;

            // The answerer must exist before ApplyToPicture so its timer is already ticking when
            // the result box blocks; Single then requires exactly one box.
            using (var box = new ModalAnswerer())
            {
                SemParticleAnalysisService.ApplyToPicture(app, slide, pic, options);
                Assert.Contains("颗粒数 N = 9", Assert.Single(box.Messages));
            }

            var shapes = slide.Shapes.Cast<Shape>().ToList();
            var overlay = shapes.Single(s => s.Type == Microsoft.Office.Core.MsoShapeType.msoPicture);
            // A new id with only one picture left shows the source was replaced, and the 300 pt
            // width shows the overlay keeps the source's display size.
            Assert.NotEqual(oldId, overlay.Id);
            Assert.Equal(300f, overlay.Width, 1);
            var stats = shapes.Single(s => s.Type == Microsoft.Office.Core.MsoShapeType.msoTextBox).TextFrame.TextRange.Text;
            Assert.Contains("D10 / D50 / D90 = ", stats);
            Assert.Contains(" nm", stats);
            // Discs of 40 source px at 10 nm per source px, measured on the high-resolution export.
            Assert.InRange(double.Parse(Regex.Match(stats, @"中位 = ([\d.]+) nm").Groups[1].Value, CultureInfo.InvariantCulture), 380, 420);
        }

        [Theory]
        [InlineData(8, false, false, 6)]
        [InlineData(20, false, false, 3)]
        [InlineData(8, true, true, 6)]
        [InlineData(8, true, false, 1)]
        public void Analyze_SizeFilterAndPolarity(double minDiameterPx, bool darkParticles, bool darkImage, int expected)
        {
            // darkImage swaps the shades, putting dark discs on a light ground, so the third case
            // still finds all 6, while the 20 px minimum drops the three 12 px discs and leaves 3.
            using (var bgr = new Mat(240, 360, MatType.CV_8UC3, Scalar.All(darkImage ? 230 : 50)))
            {
                // Three discs of 32 px and three of 12 px; with the wrong polarity the background is the one blob.
                for (int i = 0; i < 6; i++)
                    Cv2.Circle(bgr, new Point(60 + (i % 3) * 120, 60 + (i / 3) * 120), i % 2 == 0 ? 16 : 6, Scalar.All(darkImage ? 50 : 230), -1);
                var options = new SemParticleAnalysisOptions { MinDiameterPx = minDiameterPx, DarkParticles = darkParticles, SplitTouching = false };

                // A scale of 0 means uncalibrated, so diameters stay in px.
                using (var result = SemParticleAnalysisService.Analyze(bgr, options, 0))
                {
                    Assert.Equal(expected, result.Count);
                    Assert.Equal("px", result.Unit);
                }
            }
        }

        [Fact]
        public void Analyze_SplitTouching_SmallParticleBesideLargeOneKept()
        {
            using (var bgr = new Mat(240, 360, MatType.CV_8UC3, Scalar.All(50)))
            {
                // A 120 px disc beside a 20 px one: splitting must neither break the large disc
                // into pieces nor drop the small one, so the count is 2.
                Cv2.Circle(bgr, new Point(100, 120), 60, Scalar.All(230), -1);
                Cv2.Circle(bgr, new Point(280, 120), 10, Scalar.All(230), -1);

                using (var result = SemParticleAnalysisService.Analyze(bgr, new SemParticleAnalysisOptions { MinDiameterPx = 8, SplitTouching = true }, 0))
                    Assert.Equal(2, result.Count);
            }
        }

        [Fact]
        public void Analyze_Calibrated_DiametersInNanometres()
        {
            using (var bgr = new Mat(200, 200, MatType.CV_8UC3, new Scalar(40, 40, 40)))
            {
                Cv2.Circle(bgr, new Point(100, 100), 25, Scalar.All(220), -1);

                // Default options at 4 nm per px: the 50 px disc measures 200 nm, checked within
                // ±10.
                using (var result = SemParticleAnalysisService.Analyze(bgr, new SemParticleAnalysisOptions(), 4))
                {
                    Assert.Equal("nm", result.Unit);
                    Assert.InRange(result.D50, 190, 210);
                }
            }
        }
    }
}
