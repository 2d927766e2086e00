/*
 * Tests for the picture effects of SchematicFxService, each run through its dialog on a slide with
 * one selected test picture. ModalAnswerer is given a callback that fills the dialog the service
 * opens; SkipVersionThen wraps that callback so the optional version question is skipped first.
 * After each run the tests check three things: the effect tag on the resulting picture, that the
 * result replaces the original in the same box, and pixels sampled at known spots of the gradient
 * and the green square.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Schematic
{
    /// <summary>
    /// The picture effects of SchematicFxService: each reads the picture's pixels, processes them and puts the result
    /// back in the same box. The test picture is 120×90 px (shown as 120×90 px), a red-to-blue gradient with a green square in
    /// its middle; the effects work on a source three times that size.
    /// </summary>
    [Collection("Schematic")]
    public class SchematicPictureFxTests
    {
        /// <summary>Skips the "save a version first?" question, then lets <paramref name="fill"/> set the dialog.</summary>
        internal static Action<Form> SkipVersionThen(Action<Form> fill = null) => f =>
        {
            // One handler serves every modal form. A form with that button is the version question
            // and is only skipped; any other form gets fill, so fill never touches the question
            // form.
            var skip = SchematicTestKit.All<Button>(f).FirstOrDefault(b => b.Text == "跳过");
            if (skip != null) skip.PerformClick();
            else fill?.Invoke(f);
        };

        private static (Application app, Slide slide, Shape pic) SlideWithPicture()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pic = SchematicTestKit.AddPicture(slide);
            // The services act on the current selection, so the picture is selected before any
            // dialog runs.
            pic.Select();
            return (app, slide, pic);
        }

        /// <summary>
        /// Single fails if an effect adds a picture instead of replacing the original.
        /// </summary>
        private static Shape OnlyPicture(Slide slide) => SchematicTestKit.Shapes(slide).Single(s => s.Type == MsoShapeType.msoPicture);

        private static void AssertSameBox(Shape before, Shape after)
        {
            Assert.Equal(before.Left, after.Left, 1);
            Assert.Equal(before.Top, after.Top, 1);
            Assert.Equal(before.Width, after.Width, 1);
            Assert.Equal(before.Height, after.Height, 1);
        }

        [Fact]
        public void Blur_ReplacesPictureWithBlurredCopyInSameBox()
        {
            var (app, slide, pic) = SlideWithPicture();
            float l = pic.Left, w = pic.Width;
            // The radius is set to 12. Pixel x 38 lies 2 px left of the square, which starts at x
            // 40, so a blur must carry green there.
            using (new ModalAnswerer(SkipVersionThen(f => SchematicTestKit.Find<NumericUpDown>(f).Value = 12)))
                SchematicFxService.RunBlurDialog(app);

            var blurred = OnlyPicture(slide);
            Assert.Equal("blur", blurred.Tags["EVNERIA_SCHEMATIC_FX"]);
            Assert.Equal(l, blurred.Left, 1);
            Assert.Equal(w, blurred.Width, 1);
            using (var px = SchematicTestKit.Pixels(blurred))
                Assert.True(px.GetPixel(38, 45).G > 80, "green bleeds out of the square's edge");
        }

        [Fact]
        public void Dof_BlursTheOtherPicturesAndKeepsTheSelectedSharp()
        {
            var (app, slide, fg) = SlideWithPicture();
            var other = SchematicTestKit.AddPicture(slide, 400, 80);
            fg.Select();
            // SkipVersionThen without a fill callback keeps the dialog's default settings.
            using (new ModalAnswerer(SkipVersionThen()))
                SchematicFxService.RunDofDialog(app);

            var pics = SchematicTestKit.Shapes(slide).Where(s => s.Type == MsoShapeType.msoPicture).ToList();
            Assert.Equal(2, pics.Count);
            // Only the unselected picture, at x 400, is tagged dof; the selected one keeps an
            // empty tag, showing it was not processed.
            Assert.Equal("dof", pics.Single(p => p.Left > 300).Tags["EVNERIA_SCHEMATIC_FX"]);
            Assert.Equal("", pics.Single(p => p.Left < 300).Tags["EVNERIA_SCHEMATIC_FX"]);
        }

        [Fact]
        public void Dof_OtherPicturesGetTheIrisBlurThatEndsAtItsRadius()
        {
            var (app, slide, fg) = SlideWithPicture();
            SchematicTestKit.AddPicture(slide, 400, 80);
            fg.Select();
            using (new ModalAnswerer(SkipVersionThen(f => SchematicTestKit.Find<NumericUpDown>(f).Value = 12)))
                SchematicFxService.RunDofDialog(app);

            // The green square starts at x 40. A 12 px iris on the three-times source reaches 4 px out of it; a
            // Gaussian of 12 reaches further.
            using (var px = SchematicTestKit.Pixels(SchematicTestKit.Shapes(slide).Single(s => s.Left > 300)))
            {
                Assert.True(px.GetPixel(38, 45).G > 80, "green bleeds out of the square's edge");
                // x 34 is 6 px outside the square, beyond the 4 px the iris reaches.
                Assert.True(px.GetPixel(34, 45).G < 45, "but not past the iris");
            }
        }

        [Fact]
        public void Mask_WholeMaskDesaturated_TurnsPictureGrey()
        {
            var (app, slide, pic) = SlideWithPicture();
            using (new ModalAnswerer(f =>
            {
                // The first combo picks desaturate, the first number is set to 100, and the button
                // captioned 全部 is clicked before the dialog closes.
                SchematicTestKit.All<ComboBox>(f)[0].SelectedIndex = (int)SchematicMaskEffectKind.Desaturate;
                SchematicTestKit.All<NumericUpDown>(f)[0].Value = 100;
                SchematicTestKit.All<Button>(f).Single(b => b.Text == "全部").PerformClick();
            }))
                SchematicFxService.RunMaskBlurDialog(app, null);

            var masked = OnlyPicture(slide);
            Assert.Equal("mask", masked.Tags["EVNERIA_SCHEMATIC_FX"]);
            AssertSameBox(pic, masked);
            using (var px = SchematicTestKit.Pixels(masked))
            {
                var c = px.GetPixel(60, 45);
                // Nearly equal channels mean grey; c is included in the message so a failure shows
                // the actual colour.
                Assert.True(Math.Abs(c.R - c.G) < 12 && Math.Abs(c.G - c.B) < 12, "the green square is grey now: " + c);
            }
        }

        [Fact]
        public void Eraser_StrokeInTheMiddle_MakesThosePixelsTransparent()
        {
            var (app, slide, _) = SlideWithPicture();
            using (new ModalAnswerer(f =>
            {
                var view = SchematicTestKit.Find<PictureBox>(f);
                var centre = new Point(view.ClientSize.Width / 2, view.ClientSize.Height / 2);
                // The view's mouse handlers are private, so reflection calls them. One press and
                // release at the view centre makes a single eraser dab.
                foreach (var name in new[] { "OnViewMouseDown", "OnViewMouseUp" })
                    f.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(f, new object[] { view, new MouseEventArgs(MouseButtons.Left, 1, centre.X, centre.Y, 0) });
            }))
                SchematicFxService.RunEraserDialog(app);

            var erased = OnlyPicture(slide);
            Assert.Equal("paint_eraser", erased.Tags["EVNERIA_SCHEMATIC_FX"]);
            using (var px = SchematicTestKit.Pixels(erased))
            {
                // The dab clears the centre (60,45), while the corner at (2,2) keeps full alpha.
                Assert.True(px.GetPixel(60, 45).A < 128, "erased in the middle");
                Assert.Equal(255, px.GetPixel(2, 2).A);
            }
        }

        [Fact]
        public void PaintTools_OkWithoutStrokes_KeepsPixels()
        {
            var (app, slide, _) = SlideWithPicture();
            // The dodge tool is confirmed without any stroke. The picture is still replaced and
            // tagged, but its centre stays pure lime.
            using (new ModalAnswerer())
                SchematicFxService.RunPaintToolsDialog(app, SchematicPaintToolKind.Dodge);

            var pic = OnlyPicture(slide);
            Assert.Equal("paint_dodge", pic.Tags["EVNERIA_SCHEMATIC_FX"]);
            using (var px = SchematicTestKit.Pixels(pic))
                Assert.Equal(Color.Lime.ToArgb(), px.GetPixel(60, 45).ToArgb());
        }

        [Fact]
        public void Crop_KeepsTheChosenPixelRect()
        {
            var (app, slide, pic) = SlideWithPicture();
            // A rectangle added after the picture lies above it in z-order; it is used to check
            // that the replaced picture keeps its layer.
            var above = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 0, 0, 20, 20);
            float l = pic.Left, t = pic.Top, w = pic.Width, h = pic.Height;
            using (new ModalAnswerer(f =>
            {
                var n = SchematicTestKit.All<NumericUpDown>(f);
                // The values 120, 90, 120, 90 are in source pixels and pick the middle third of
                // the 360×270 source. That is x 40–80 and y 30–60 of the shown picture, which is
                // where the green square is.
                n[0].Value = 120; n[1].Value = 90; n[2].Value = 120; n[3].Value = 90;
            }))
                SchematicFxService.RunCropDialog(app);

            var cropped = OnlyPicture(slide);
            Assert.Equal("crop", cropped.Tags["EVNERIA_SCHEMATIC_FX"]);
            // The replaced picture keeps its layer, under the shape that was above it.
            Assert.Equal((1, 2), (cropped.ZOrderPosition, above.ZOrderPosition));
            // The crop is the green square (in the source's pixels, three times the shown ones), framed where it was shown.
            Assert.Equal(l + w / 3, cropped.Left, 1);
            Assert.Equal(t + h / 3, cropped.Top, 1);
            Assert.Equal(w / 3, cropped.Width, 1);
            Assert.Equal(h / 3, cropped.Height, 1);
            using (var px = SchematicTestKit.Pixels(cropped))
            {
                Assert.Equal(Color.Lime.ToArgb(), px.GetPixel(2, 2).ToArgb());
                // Pixels 2–3 px in from opposite corners are both lime, so no gradient is left in
                // the crop.
                Assert.Equal(Color.Lime.ToArgb(), px.GetPixel(px.Width - 3, px.Height - 3).ToArgb());
            }
        }

        [Fact]
        public void Loupe_AddsMagnifiedCropWithFrameAndSourceMark()
        {
            var (app, slide, pic) = SlideWithPicture();
            using (new ModalAnswerer())
                SchematicFxService.RunLoupeDialog(app);

            var shapes = SchematicTestKit.Shapes(slide);
            // The marked sample region is the only autoshape; the lens is the only group and holds
            // the magnified picture.
            var roi = shapes.Single(s => s.Type == MsoShapeType.msoAutoShape);
            Assert.Equal("roi", roi.Tags["EVNERIA_SCHEMATIC_LOUPE"]);
            var lens = shapes.Single(s => s.Type == MsoShapeType.msoGroup);
            var img = lens.GroupItems.Cast<Shape>().Single(s => s.Type == MsoShapeType.msoPicture);
            Assert.Equal("loupe", img.Tags["EVNERIA_SCHEMATIC_FX"]);
            // The lens shows the marked sample at the default zoom, 2.5.
            Assert.Equal(roi.Width * 2.5f, img.Width, 1);
            using (var px = SchematicTestKit.Pixels(img))
                Assert.Equal(Color.Lime.ToArgb(), px.GetPixel(px.Width / 2, px.Height / 2).ToArgb());
        }

        [Fact]
        public void Emphasis_ScalesAboutCentre()
        {
            var (app, _, pic) = SlideWithPicture();
            float cx = pic.Left + pic.Width / 2, w = pic.Width;
            using (new ModalAnswerer())
                SchematicFxService.RunEmphasisZoomDialog(app);

            // The default settings scale by 1.18 about the centre, so the left edge moves out by
            // half the added width.
            Assert.Equal(w * 1.18f, pic.Width, 1);
            Assert.Equal(cx, pic.Left + pic.Width / 2, 1);
        }

        [Fact]
        public void Vignette_ChangesCornersMoreThanCentre()
        {
            var (app, slide, _) = SlideWithPicture();
            // The first number, here the strength, is set to 80.
            using (new ModalAnswerer(f => SchematicTestKit.All<NumericUpDown>(f)[0].Value = 80))
                SchematicFxService.RunVignetteDialog(app);

            var pic = OnlyPicture(slide);
            Assert.Equal("vignette", pic.Tags["EVNERIA_SCHEMATIC_FX"]);
            using (var px = SchematicTestKit.Pixels(pic))
            {
                // The centre must stay pure lime while the corner gets darker.
                Assert.Equal(Color.Lime.ToArgb(), px.GetPixel(60, 45).ToArgb());
                var corner = px.GetPixel(1, 1);
                Assert.True(corner.R + corner.G + corner.B < 40 + 252 - 30, "the corner got darker: " + corner);
            }
        }

        [Fact]
        public void SoftFx_SetsSoftEdgeShadowAndGlow()
        {
            var app = TestSlide.NewApp();
            var box = TestSlide.Of(app).Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 100, 80, 60);
            box.Select();
            using (new ModalAnswerer())
                SchematicFxService.RunSoftFxDialog(app);

            Assert.True(box.SoftEdge.Radius > 0);
            Assert.Equal(MsoTriState.msoTrue, box.Shadow.Visible);
            Assert.True(box.Glow.Radius > 0);
        }

        [Fact]
        public void MotionBlur_SmearsAlongTheAngle()
        {
            var (app, slide, _) = SlideWithPicture();
            // The first number is set to 0 and the second to 60. Per the asserts the smear runs
            // horizontally: x 36, left of the square, picks up green, while y 25, above it, does
            // not.
            using (new ModalAnswerer(f => { var n = SchematicTestKit.All<NumericUpDown>(f); n[0].Value = 0; n[1].Value = 60; }))
                SchematicFxService.RunMotionBlurDialog(app);

            var pic = OnlyPicture(slide);
            Assert.Equal("motionblur", pic.Tags["EVNERIA_SCHEMATIC_FX"]);
            using (var px = SchematicTestKit.Pixels(pic))
            {
                Assert.True(px.GetPixel(36, 45).G > 80, "smeared sideways");
                Assert.True(px.GetPixel(60, 25).G < 80, "not smeared up");
            }
        }

        [Fact]
        public void Noise_VariesAFlatArea()
        {
            var (app, slide, _) = SlideWithPicture();
            using (new ModalAnswerer(f => SchematicTestKit.All<NumericUpDown>(f)[0].Value = 40))
                SchematicFxService.RunNoiseDialog(app);

            var pic = OnlyPicture(slide);
            Assert.Equal("noise", pic.Tags["EVNERIA_SCHEMATIC_FX"]);
            using (var px = SchematicTestKit.Pixels(pic))
            {
                // The samples at x 42–77 on row 45 all lie inside the square, which is flat lime
                // before the effect.
                var greens = Enumerable.Range(42, 36).Select(x => px.GetPixel(x, 45).G).Distinct().Count();
                Assert.True(greens > 3, "the flat green square is noisy");
            }
        }

        [Fact]
        public void CoverCanvas_SetsPageSizeWithBleedAndAddsSafeZone()
        {
            var app = TestSlide.NewApp();
            var preset = SchematicCoverPreset.BuiltIn[0];
            using (new ModalAnswerer())
                SchematicFxService.RunCoverCanvasDialog(app);

            var setup = app.ActivePresentation.PageSetup;
            // The page size is the preset plus 0.6 cm in each dimension, converted at 28.3465 pt
            // per cm. The only shape left on the slide is the safe-zone mark.
            Assert.Equal((preset.WidthCm + 0.6f) * 28.3465f, setup.SlideWidth, 0);
            Assert.Equal((preset.HeightCm + 0.6f) * 28.3465f, setup.SlideHeight, 0);
            Assert.Equal("cover_safe", SchematicTestKit.Shapes(TestSlide.Of(app)).Single().Tags["EVNERIA_SCHEMATIC_FX"]);
        }
    }
}
