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
            using (var bmp = SemTestKit.SemWithFooter(800, 600, 120, "500 nm"))
                b = SemTestKit.AddPicture(slide, bmp, 40, 40);

            using (var form = new SemBatchCalibrationForm(app, slide, new[] { a, b }))
            {
                form.Analyze();

                var rows = form.Rows.Items.Cast<ListViewItem>().ToList();
                Assert.Equal(new[] { "10 μm", "500 nm" }, rows.Select(r => r.SubItems[1].Text));
                Assert.All(rows, r => Assert.Equal("高置信·建议确认", r.SubItems[3].Text));
                Assert.Single(form.Rows.SelectedItems);
            }
            Assert.Equal(2, slide.Shapes.Count);
        }
    }
}
