/*
 * Runs the cloud particle-analysis and calibration jobs against a ParticleLabServer started on a
 * free local port. The constructor saves that address through the settings form, so each test
 * begins with the add-in pointing at the server. Dispose clears the saved address before it stops
 * the server, so later tests don't keep using it. Tests that need a dead service overwrite the
 * address with another free port where nothing listens.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.SemParticleLab;
using EVNERIA.StandInServers;
using EVNERIA.UI;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Sem
{
    /// <summary>The cloud jobs against the particle-lab stand-in on a free 127.0.0.1 port, set through the settings form.</summary>
    [Collection("Sem")]
    public class SemCloudTests : IDisposable
    {
        private readonly ParticleLabServer _server = new ParticleLabServer();

        public SemCloudTests()
        {
            _server.Start(SemTestKit.FreePort());
            // The address is typed with a trailing slash, and the settings test checks that it is
            // stored without one.
            using (new ModalAnswerer(fill: f => SemTestKit.All<TextBox>(f).Single().Text = _server.BaseUrl + "/"))
                SemCloudCalibrationService.OpenSettings();
        }

        public void Dispose()
        {
            SemParticleLabApiSettings.SaveBaseUrl(string.Empty);
            _server.Dispose();
        }

        [Fact]
        public void Settings_SavedAddressIsUsedWithoutTrailingSlash()
        {
            Assert.Equal(_server.BaseUrl, SemParticleLabApiSettings.BaseUrl);
        }

        /// <summary>
        /// Worked medians: discs of 40 px at 10 nm/px give 400 nm, and with no scale (0) the result
        /// stays in px at 40. With k = 9 the 3600 px picture is uploaded at 2560 px, so the discs
        /// become 256 px and the scale sent becomes 1.25 × 3600 / 2560 ≈ 1.758 nm/px, which still
        /// gives 450 nm.
        /// </summary>
        [Theory]
        [InlineData(10, " nm", 400, 1)]
        [InlineData(0, " px", 40, 1)]
        [InlineData(1.25, " nm", 450, 9)]
        public void CloudParticleAnalysis_OverlayAndStatsFromService(double nmPerPx, string unit, double median, int k)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Shape pic;
            using (var bmp = SemTestKit.Particles(400 * k, 300 * k, Enumerable.Repeat(20 * k, 9).ToArray()))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                // A light info footer with a dark scale bar under the discs: the service leaves it out of the count.
                g.FillRectangle(System.Drawing.Brushes.White, 0, 276 * k, 400 * k, 24 * k);
                // The bar lies inside the white footer band from y 276k to 300k, below the discs,
                // and the count must still be nine.
                g.FillRectangle(System.Drawing.Brushes.Black, 20 * k, 284 * k, 100 * k, 4 * k);
                pic = SemTestKit.AddPicture(slide, bmp, 60, 100, nmPerPx);
            }
            // The analysis replaces the picture with an overlay. The old Id is kept to prove that
            // the remaining picture is a new shape.
            int oldId = pic.Id;
            pic.Select();

            using (var box = new ModalAnswerer())
            {
                SemCloudParticleAnalysisService.RunFromRibbon(app);
                string summary = Assert.Single(box.Messages);
                Assert.Contains("颗粒数 N = 9", summary);
                Assert.Contains("D10 / D50 / D90 = ", summary);
                Assert.Contains(unit, summary);
                // Discs of 40 × k source px: a 3600 px picture is uploaded at 2560 px, and the scale sent follows it.
                Assert.InRange(double.Parse(Regex.Match(summary, @"中位 = ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture), median * 0.9, median * 1.1);
            }

            var overlay = slide.Shapes.Cast<Shape>().Single(s => s.Type == Microsoft.Office.Core.MsoShapeType.msoPicture);
            Assert.NotEqual(oldId, overlay.Id);
            double tagNm;
            // The overlay's nm-per-pixel tag must read back as the scale the source picture was
            // given.
            SemImageIntrinsicsTags.TryGetNmPerPixel(overlay, out tagNm);
            Assert.Equal(nmPerPx, tagNm, 6);
            // The text box added with the overlay must name the engine that the service reported.
            Assert.Contains("【云端】引擎 = microsam", slide.Shapes.Cast<Shape>().Single(s => s.Type == Microsoft.Office.Core.MsoShapeType.msoTextBox).TextFrame.TextRange.Text);
        }

        [Fact]
        public void CloudParticleAnalysis_ServiceDown_ExplainsAndKeepsPicture()
        {
            // A fresh free port has no listener, so connecting to the service fails.
            SemParticleLabApiSettings.SaveBaseUrl("http://127.0.0.1:" + SemTestKit.FreePort());
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Shape pic;
            using (var bmp = SemTestKit.Particles(400, 300, 20))
                pic = SemTestKit.AddPicture(slide, bmp, 60, 100);
            pic.Select();

            using (var box = new ModalAnswerer())
            {
                SemCloudParticleAnalysisService.RunFromRibbon(app);
                Assert.Contains("无法连接 SemParticleLab", Assert.Single(box.Messages));
            }

            // After the failure the slide must hold exactly the original picture.
            Assert.Equal(new[] { pic.Id }, slide.Shapes.Cast<Shape>().Select(s => s.Id));
        }

        [Fact]
        public void CloudCalibrate_BarFoundAndScaledByItsLabel()
        {
            string png = Path.Combine(Path.GetTempPath(), "sem-cloud-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = SemTestKit.SemWithFooter(800, 600, 200, "10 μm"))
                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            var client = new SemParticleLabClient();

            // As the add-in calls it: no bar length, the service reads the label.
            string id = client.UploadAsync(png).GetAwaiter().GetResult();
            var result = client.CalibrateAsync(id).GetAwaiter().GetResult();
            File.Delete(png);

            // The 200 px bar runs from x 40 to 240 on the 800 × 600 image and is labelled 10 μm,
            // so 10000 nm / 200 px gives 50 nm/px.
            Assert.Equal((40, 240, 200, 600, 800), (result.BarX0, result.BarX1, result.BarPx, result.SrcH, result.SrcW));
            Assert.Equal(50, result.NmPerPx, 6);
            Assert.False(string.IsNullOrEmpty(result.CalibKey));
        }

        [Fact]
        public void Client_ServiceErrorDetailBecomesMessage()
        {
            // An unknown upload id makes the service return an error, and the error's detail text
            // must become the exception message.
            var ex = Assert.Throws<SemParticleLabApiException>(() =>
                new SemParticleLabClient().CalibrateAsync("missing").GetAwaiter().GetResult());
            Assert.Equal("upload_id not found", ex.Message);
        }

        [Theory]
        [InlineData(true, "请选中一张电镜图。")]
        [InlineData(false, "请选中电镜图；或同时选中参考线与图片后手动标定。")]
        public void ImageCalibrate_CloudFirstThenLocalFallback(bool cloudUp, string message)
        {
            // Nothing is selected, so both runs only show a message. The message must differ
            // according to whether the cloud service answers.
            if (!cloudUp)
                SemParticleLabApiSettings.SaveBaseUrl("http://127.0.0.1:" + SemTestKit.FreePort());
            var app = TestSlide.NewApp();

            using (var box = new ModalAnswerer())
            {
                SemSmartCalibrationService.CalibrateFromRibbon(app);
                Assert.Equal(message, Assert.Single(box.Messages));
            }
        }
    }
}
