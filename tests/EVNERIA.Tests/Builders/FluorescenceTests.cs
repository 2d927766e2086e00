using System;
using System.Drawing;
using System.IO;
using System.Linq;
using EVNERIA.Services.Fluorescence;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Builders
{
    [Collection("Builders")]
    public class FluorescenceTests
    {
        /// <summary>A 40×20 px picture at (left, 50) whose left half has colour a and right half colour b.</summary>
        private static Shape AddHalves(Slide slide, float left, Color a, Color b)
        {
            using (var bmp = new Bitmap(40, 20))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(a);
                    using (var brush = new SolidBrush(b))
                        g.FillRectangle(brush, 20, 0, 20, 20);
                }

                string path = Path.Combine(Path.GetTempPath(), "evneria-fluor-" + Guid.NewGuid().ToString("N") + ".png");
                bmp.Save(path);
                return slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, left, 50, 40, 20);
            }
        }

        /// <summary>The picture's own pixels, as the stand-in exports them.</summary>
        private static Bitmap Pixels(Shape pic)
        {
            string path = Path.Combine(Path.GetTempPath(), "evneria-fluor-out-" + Guid.NewGuid().ToString("N") + ".png");
            pic.Export(path, PpShapeFormat.ppShapeFormatPNG);
            using (var img = Image.FromFile(path))
                return new Bitmap(img);
        }

        /// <summary>Pseudo colour with the dialog's default LUT (green): intensity is the brightest channel, the copy goes to the right.</summary>
        [Fact]
        public void PseudoColor_DialogConfirmed_AddsGreenCopyBeside()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pic = AddHalves(slide, 100, Color.FromArgb(200, 10, 30), Color.Black);
            pic.Select();

            using (new ModalAnswerer())
                FluorescenceImagingService.RunPseudoColorDialog(app);

            Shape copy = slide.Shapes[2];
            Assert.Equal(148f, copy.Left);
            Assert.Equal("green", copy.Tags[FluorescenceImagingService.TagFluorLut]);
            using (var px = Pixels(copy))
            {
                Assert.Equal(Color.FromArgb(0, 200, 0).ToArgb(), px.GetPixel(px.Width / 4, px.Height / 2).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), px.GetPixel(px.Width * 3 / 4, px.Height / 2).ToArgb());
            }
        }

        /// <summary>Channel composite with the dialog's defaults (blue, green; maximum) placed right of the rightmost channel.</summary>
        [Fact]
        public void ChannelComposite_DialogConfirmed_MergesChannelsBeside()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = AddHalves(slide, 100, Color.White, Color.Black);
            var b = AddHalves(slide, 200, Color.Black, Color.White);
            slide.Shapes.Range(new[] { a.Name, b.Name }).Select();

            using (new ModalAnswerer())
                FluorescenceImagingService.RunChannelCompositeDialog(app);

            Shape merged = slide.Shapes[3];
            Assert.Equal(248f, merged.Left);
            Assert.Equal("max", merged.Tags[FluorescenceImagingService.TagFluorComposite]);
            using (var px = Pixels(merged))
            {
                Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), px.GetPixel(px.Width / 4, px.Height / 2).ToArgb());
                Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), px.GetPixel(px.Width * 3 / 4, px.Height / 2).ToArgb());
            }
        }

        /// <summary>Adding saturates where channels overlap; the maximum keeps the brighter one.</summary>
        [Theory]
        [InlineData("add", 255)]
        [InlineData("max", 200)]
        [InlineData("anything else", 200)]
        public void Composite_BlendMode(string blend, int expectedRed)
        {
            var slide = TestSlide.Of(TestSlide.NewApp());
            var a = AddHalves(slide, 100, Color.FromArgb(200, 200, 200), Color.Black);
            var b = AddHalves(slide, 200, Color.FromArgb(100, 100, 100), Color.Black);

            FluorescenceImagingService.CreateComposite(new[] { a, b }, new[] { "red", "red" }, null, blend);

            using (var px = Pixels(slide.Shapes[3]))
                Assert.Equal(expectedRed, px.GetPixel(5, 10).R);
        }

        [Fact]
        public void Composite_AllChannelsDisabled_Throws()
        {
            var slide = TestSlide.Of(TestSlide.NewApp());
            var pics = new[] { AddHalves(slide, 100, Color.White, Color.Black), AddHalves(slide, 200, Color.White, Color.Black) };

            Assert.Throws<InvalidOperationException>(() => FluorescenceImagingService.CreateComposite(pics, null, new[] { false, false }, "max"));
            Assert.Equal(2, slide.Shapes.Count);
        }
    }
}
