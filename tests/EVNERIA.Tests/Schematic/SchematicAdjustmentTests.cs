/*
 * Runs SchematicProService picture jobs on a one-picture slide, with their dialogs filled in by a
 * ModalAnswerer. Each test checks the resulting shape's EVNERIA_SCHEMATIC_FX tag, its recorded
 * adjustment order and its pixels against a bitmap taken before the job. Most tests go through
 * Run, which builds the slide, passes the fill action through SkipVersionThen, finds the single
 * picture left and returns the before and after bitmaps. The other tests cover the native glow,
 * the stack dialog, restore and compare, fill-into-shape and channel split, merge and replace,
 * calling the service directly.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using static EVNERIA.Tests.Schematic.SchematicFormKit;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Schematic
{
    /// <summary>
    /// The colour and filter adjustments of SchematicProService: each is recomputed from the picture's origin, written
    /// back as a new picture in the same box, and recorded in the picture's adjustment stack.
    /// </summary>
    [Collection("Schematic")]
    public class SchematicAdjustmentTests
    {
        /// <summary>
        /// The picture is selected because each job is given only the application; before holds its
        /// pixels at that moment.
        /// </summary>
        private static (Application app, Slide slide, Bitmap before) SlideWithPicture()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pic = SchematicTestKit.AddPicture(slide);
            pic.Select();
            return (app, slide, SchematicTestKit.Pixels(pic));
        }

        /// <summary>
        /// Single: a job must replace the picture, not leave a second one beside it.
        /// </summary>
        private static Shape Picture(Slide slide) => SchematicTestKit.Shapes(slide).Single(s => s.Type == MsoShapeType.msoPicture);

        /// <summary>Runs one adjustment job through its dialog and returns the new picture, checked for its tag and its stack entry.</summary>
        private static (Shape pic, Bitmap before, Bitmap after) Run(Action<Application> job, Action<Form> fill, string fxTag, string stackKind)
        {
            var (app, slide, before) = SlideWithPicture();
            // The answerer lives only while the job runs; fill reaches the dialog through
            // SchematicPictureFxTests.SkipVersionThen.
            using (new ModalAnswerer(SchematicPictureFxTests.SkipVersionThen(fill)))
                job(app);
            var pic = Picture(slide);
            Assert.Equal(fxTag, pic.Tags["EVNERIA_SCHEMATIC_FX"]);
            // A null stackKind skips the stack check, for jobs that record no stack entry.
            if (stackKind != null)
                Assert.Contains(stackKind, SchematicAdjustStackService.LoadOrder(pic));
            return (pic, before, SchematicTestKit.Pixels(pic));
        }

        [Fact]
        public void Sharpen_RaisesEdgeContrast()
        {
            var (_, before, after) = Run(SchematicProService.RunSharpenDialog, f => Field<NumericUpDown>(f, "_amount").Value = 3, "sharpen", "sharpen");
            Assert.True(Diff(before, after) > 0.5);
        }

        [Fact]
        public void ColorGrade_WarmTemperature_RaisesRedOverBlue()
        {
            var (_, before, after) = Run(SchematicProService.RunColorGradeDialog, f => Field<NumericUpDown>(f, "_temp").Value = 60, "color_grade", "grade");
            // The same pixel is compared before and after on its red-minus-blue gap, which a
            // warmer setting must widen.
            Color b = before.GetPixel(60, 10), a = after.GetPixel(60, 10);
            Assert.True(a.R - a.B > b.R - b.B, $"{b} -> {a}");
        }

        [Fact]
        public void GradePreset_Warm_RaisesRedOverBlue()
        {
            // Applied directly as a preset with no dialog to fill, hence the null fill.
            var (_, before, after) = Run(app => SchematicProService.ApplyGradePreset(app, "warm"), null, "color_grade", "grade");
            Color b = before.GetPixel(60, 10), a = after.GetPixel(60, 10);
            Assert.True(a.R - a.B > b.R - b.B, $"{b} -> {a}");
        }

        [Fact]
        public void HueSaturation_HueTurn_MovesGreenTowardBlue()
        {
            var (_, _, after) = Run(SchematicProService.RunHueSaturationDialog, f => Field<NumericUpDown>(f, "_hue").Value = 120, "hue_sat", "hue_sat");
            var c = after.GetPixel(60, 45);
            Assert.True(c.B > c.G, "green turned 120° becomes blue: " + c);
        }

        [Fact]
        public void ColorBalance_MidtonesTowardRed()
        {
            var (_, before, after) = Run(SchematicProService.RunColorBalanceDialog, f => Field<NumericUpDown>(f, "_cr").Value = 80, "color_balance", "color_balance");
            Assert.True(after.GetPixel(60, 10).R > before.GetPixel(60, 10).R);
        }

        [Fact]
        public void Levels_RaisedBlackPoint_DarkensMidtones()
        {
            var (_, before, after) = Run(SchematicProService.RunLevelsDialog, f => Field<NumericUpDown>(f, "_black").Value = 100, "levels", "levels");
            Assert.True(after.GetPixel(60, 10).R < before.GetPixel(60, 10).R);
        }

        [Fact]
        public void Curves_ContrastPreset_ChangesPixels()
        {
            // The curves dialog is driven by clicking a preset button by its label instead of
            // setting a field.
            var (_, before, after) = Run(SchematicProService.RunCurvesDialog, f => Click(f, "增强对比"), "curves", "curves");
            Assert.True(Diff(before, after) > 1);
        }

        [Fact]
        public void LensBlur_BlursTheSquareEdge()
        {
            // Pixel (38,45) is the probe for green carried out by a 30 px radius.
            var (_, _, after) = Run(SchematicProService.RunLensBlurDialog, f => Field<NumericUpDown>(f, "_radius").Value = 30, "lens_blur", "lens_blur");
            Assert.True(after.GetPixel(38, 45).G > 60, "green spreads out: " + after.GetPixel(38, 45));
        }

        [Fact]
        public void InnerGlow_ChangesPixels()
        {
            var (_, before, after) = Run(SchematicProService.RunInnerGlowRasterDialog, null, "inner_glow", "inner_glow");
            Assert.True(Diff(before, after) > 1);
        }

        [Fact]
        public void OuterGlow_SetsNativeGlowOnThePicture()
        {
            var (app, slide, _) = SlideWithPicture();
            // Answered directly, without SkipVersionThen. The result is a native glow rather than
            // changed pixels, so Run's checks do not fit.
            using (new ModalAnswerer(f => Field<NumericUpDown>(f, "_size").Value = 20))
                SchematicProService.RunOuterGlowRasterDialog(app);

            var pic = Picture(slide);
            Assert.Equal("outer_glow", pic.Tags["EVNERIA_SCHEMATIC_FX"]);
            // The size field's 20 must arrive unchanged as the glow radius.
            Assert.Equal(20f, pic.Glow.Radius);
            // The default cyan 0x66CCFF, in Office's BGR order.
            Assert.Equal(0xFFCC66, pic.Glow.Color.RGB);
        }

        [Fact]
        public void CoverMood_ChangesPixels()
        {
            // Cover mood records no stack entry, hence null for stackKind.
            var (_, before, after) = Run(SchematicProService.OneClickCoverMood, null, "cover_mood", null);
            Assert.True(Diff(before, after) > 1);
        }

        [Fact]
        public void Adjustments_StackInOrder_AndAdjustStackReordersAndRebuilds()
        {
            var (app, slide, before) = SlideWithPicture();
            using (new ModalAnswerer(SchematicPictureFxTests.SkipVersionThen(f => Field<NumericUpDown>(f, "_black").Value = 100)))
                SchematicProService.RunLevelsDialog(app);
            // The levels job replaced the picture, so the new one is selected before the next job.
            Picture(slide).Select();
            using (new ModalAnswerer(SchematicPictureFxTests.SkipVersionThen(f => Field<NumericUpDown>(f, "_temp").Value = 60)))
                SchematicProService.RunColorGradeDialog(app);
            var pic = Picture(slide);
            // Entries appear in the order the jobs ran.
            Assert.Equal(new[] { "levels", "grade" }, SchematicAdjustStackService.LoadOrder(pic));

            pic.Select();
            // Picks the second entry, clicks two buttons by their labels and closes the dialog;
            // afterwards grade must come before levels and the picture must carry the adjust_stack
            // tag.
            using (new ModalAnswerer(f =>
            {
                Field<ListBox>(f, "_list").SelectedIndex = 1;
                Click(f, "上移");
                Click(f, "从原图重算");
                f.Close();
            }))
                SchematicProService.RunAdjustStackDialog(app);

            pic = Picture(slide);
            Assert.Equal(new[] { "grade", "levels" }, SchematicAdjustStackService.LoadOrder(pic));
            Assert.Equal("adjust_stack", pic.Tags["EVNERIA_SCHEMATIC_FX"]);
        }

        [Fact]
        public void RestoreOrigin_BringsBackTheOriginalPixels()
        {
            var (app, slide, before) = SlideWithPicture();
            using (new ModalAnswerer(SchematicPictureFxTests.SkipVersionThen(f => Field<NumericUpDown>(f, "_black").Value = 100)))
                SchematicProService.RunLevelsDialog(app);
            Picture(slide).Select();

            // No dialog: the job acts on the picture left selected above.
            SchematicProService.RestoreOrigin(app);

            var pic = Picture(slide);
            Assert.Equal("restored", pic.Tags["EVNERIA_SCHEMATIC_FX"]);
            Assert.Empty(SchematicAdjustStackService.LoadOrder(pic));
            // A Diff below 2 counts as the original pixels being back; the bitmap is disposed once
            // measured.
            using (var after = SchematicTestKit.Pixels(pic))
                Assert.True(Diff(before, after) < 2);
        }

        [Fact]
        public void CompareWithOrigin_AddsOriginalCopyBeside()
        {
            var (app, slide, before) = SlideWithPicture();
            using (new ModalAnswerer(SchematicPictureFxTests.SkipVersionThen(f => Field<NumericUpDown>(f, "_black").Value = 100)))
                SchematicProService.RunLevelsDialog(app);
            var pic = Picture(slide);
            pic.Select();

            SchematicProService.CompareWithOrigin(app);

            var copy = SchematicTestKit.Shapes(slide).Single(s => s.Name == "OriginCompare");
            Assert.Equal("origin_compare", copy.Tags["EVNERIA_SCHEMATIC_FX"]);
            // Wholly right or wholly left of the edited picture, so the two never overlap
            // horizontally.
            Assert.True(copy.Left > pic.Left + pic.Width || copy.Left + copy.Width < pic.Left);
            // The copy's pixels must match the picture from before the levels change, not the
            // edited one.
            using (var px = SchematicTestKit.Pixels(copy))
                Assert.True(Diff(before, px) < 2);
        }

        [Fact]
        public void FillToShape_FillsTheShapeWithThePicture()
        {
            var (app, slide, _) = SlideWithPicture();
            var pic = Picture(slide);
            var oval = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 300, 100, 120, 90);
            // Both the picture and the oval are selected; the oval, not the picture, must get the
            // fill and the tag.
            slide.Shapes.Range(new[] { pic.Name, oval.Name }).Select();

            SchematicProService.FillPictureIntoShape(app);

            Assert.Equal(MsoFillType.msoFillPicture, oval.Fill.Type);
            Assert.Equal("fill_picture", oval.Tags["EVNERIA_SCHEMATIC_FX"]);
        }

        [Fact]
        public void SplitThenMerge_GivesThreeGreyChannelsAndTheColourBack()
        {
            var (app, slide, before) = SlideWithPicture();
            SchematicProService.SplitChannels(app);

            // Channel shapes are picked by name prefix and must appear in R, G, B slide order.
            var channels = SchematicTestKit.Shapes(slide).Where(s => s.Name.StartsWith("Channel_")).ToList();
            Assert.Equal(new[] { "Channel_R", "Channel_G", "Channel_B" }, channels.Select(c => c.Name));
            using (var g = SchematicTestKit.Pixels(channels[1]))
            {
                var c = g.GetPixel(60, 45);
                // Where the square is, the green plane is near full and is shown as grey, so all
                // three components are high.
                Assert.True(c.R > 240 && c.G > 240 && c.B > 240, "green plane is white where the square is: " + c);
            }

            // All three channel shapes, in R, G, B order, are selected together for the merge.
            slide.Shapes.Range(channels.Select(c => c.Name).ToArray()).Select();
            SchematicProService.MergeChannels(app);

            var merged = SchematicTestKit.Shapes(slide).Single(s => s.Tags["EVNERIA_SCHEMATIC_FX"] == "channel_merge");
            using (var px = SchematicTestKit.Pixels(merged))
                Assert.Equal(Color.Lime.ToArgb(), px.GetPixel(px.Width / 2, px.Height / 2).ToArgb());
        }

        [Fact]
        public void ChannelReplace_TakesTheGreenChannelFromTheUpperPicture()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var bottom = SchematicTestKit.AddPicture(slide);
            Shape top;
            // A plain white 120×90 picture at (300,80); added second, it is the upper picture.
            using (var white = new Bitmap(120, 90))
            {
                using (var g = Graphics.FromImage(white)) g.Clear(Color.White);
                top = SchematicTestKit.AddPicture(slide, white, 300, 80);
            }
            // Bottom is named before top; the green channel must come from the upper, white
            // picture.
            slide.Shapes.Range(new[] { bottom.Name, top.Name }).Select();

            SchematicProService.ChannelReplace(app, "G");

            var result = SchematicTestKit.Shapes(slide).Single(s => s.Tags["EVNERIA_SCHEMATIC_FX"] == "ch_replace_G");
            using (var px = SchematicTestKit.Pixels(result))
            {
                // At (10,10), green must be a full 255 from the white picture while red stays low
                // from the lower one.
                var c = px.GetPixel(10, 10);
                Assert.Equal(255, c.G);
                Assert.True(c.R < 60, "red kept from the lower picture: " + c);
            }
        }
    }
}
