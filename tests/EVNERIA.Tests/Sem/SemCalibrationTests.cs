/*
 * Checks how SEM pictures are calibrated. It runs the batch calibration form on pictures with
 * drawn info footers, and tests the parsers that turn length text into nanometres.
 */
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.UI;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Sem
{
    [Collection("Sem")]
    public class SemCalibrationTests
    {
        [Fact]
        public void ImageCalibrate_SeveralPictures_BatchListReadsEachScaleBar()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Shape a, b;
            using (var bmp = SemTestKit.SemWithFooter(800, 600, 200, "10 μm"))
                a = SemTestKit.AddPicture(slide, bmp, 20, 20);
            using (var bmp = SemTestKit.SemWithFooter(800, 600, 120, "200 nm"))
                b = SemTestKit.AddPicture(slide, bmp, 40, 40);

            // Picture a has a 200 px bar labelled 10 μm, and b has a 120 px bar labelled 200 nm.
            // Analyze must list both labels in selection order, give both the same confidence text
            // and select exactly one row.
            using (var form = new SemBatchCalibrationForm(app, slide, new[] { a, b }))
            {
                form.Analyze();

                var rows = form.Rows.Items.Cast<ListViewItem>().ToList();
                Assert.Equal(new[] { "10 μm", "200 nm" }, rows.Select(r => r.SubItems[1].Text));
                Assert.All(rows, r => Assert.Equal("高置信·建议确认", r.SubItems[3].Text));
                Assert.Single(rows, r => r.Selected);
            }
            // Analyzing without applying must leave only the two pictures on the slide.
            Assert.Equal(2, slide.Shapes.Count);
        }
        /// <summary>The length rule behind relength, manual calibration and the confirm windows (values from the code's own hint).</summary>
        [Theory]
        [InlineData("100μm", 100000)]
        [InlineData("5 um", 5000)]
        [InlineData("20 miu", 20000)]
        [InlineData("200 nm", 200)]
        [InlineData("1,5 µm", 1500)]
        [InlineData("2 mm", 2000000)]
        [InlineData("1 m", 1e9)]
        [InlineData("350", 350)]
        public void PhysicalLength_ParsedToNanometres(string text, double nm)
        {
            // Units scale to nanometres: μm, um and miu by 1000, mm by 1e6 and m by 1e9. A comma
            // works as the decimal point (1,5 µm gives 1500), and a bare number is taken as nm.
            Assert.True(SemPhysicalLengthParser.TryParsePhysicalNanometers(text, out double parsed));
            Assert.Equal(nm, parsed, 6);
        }

        [Theory]
        [InlineData("20um", 20000)]
        [InlineData("15um", 1500)]
        public void OcrScaleText_TwoDigitMicrometres(string ocr, double nm)
        {
            // 20um gives 20000 nm but 15um gives 1500 nm, so the extractor does not simply
            // multiply the digits by 1000.
            Assert.True(SemOcrScaleTextExtractor.TryExtractBestScaleNanometers(ocr, out double parsed, out _));
            Assert.Equal(nm, parsed, 6);
        }

        [Theory]
        [InlineData("")]
        [InlineData("scale")]
        [InlineData("0 nm")]
        [InlineData("-5 um")]
        public void PhysicalLength_Rejected(string text)
        {
            // Empty text, text without a number, zero and negative lengths must all fail.
            Assert.False(SemPhysicalLengthParser.TryParsePhysicalNanometers(text, out _));
        }
    }
}
