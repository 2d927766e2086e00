/*
 * Exercises the arrange tools of the 3D services: centre alignment to a reference shape, moving a
 * plane rotation into the 3D rotation, reordering layers by height and shifting colours. Each test
 * opens a fresh app and slide through TestSlide and builds boxes with the statically imported
 * AddBox. It then selects them, calls one service entry point, and checks both the returned count
 * and the resulting positions, z-order or colours.
 */
using System.Linq;
using EVNERIA.Services.Shape3D;
using Microsoft.Office.Core;
using Xunit;
using static EVNERIA.Tests.Shape3D.Shape3DTestKit;

namespace EVNERIA.Tests.Shape3D
{
    public class Shape3DArrangeTests
    {
        [Fact]
        public void CenterAlign_MovesTheOthersOntoTheReferenceSceneCentre()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var big = AddBox(slide, 100, 100, 120, 120, depth: 30);
            var small = AddBox(slide, 400, 300, 40, 40, depth: 10);
            small.ThreeD.Z = 50;
            Select(big, small);

            // Two shapes are selected and one of them is the reference, so the expected count of 1
            // is the single other shape moved onto it.
            Assert.Equal(1, Shape3DCenterAlignService.AlignToReference(app, Shape3DCenterAlignService.AlignAxes.Xyz));

            // The reference is looked up through the same helper rather than assumed to be the big
            // box, so the asserts hold whichever rule picks it.
            var reference = Shape3DVisualCenterHelper.PickReferenceShape(new[] { big, small }.ToList());
            var other = reference == big ? small : big;
            Shape3DCenterAlignService.TryGetSceneCenter(reference, out float rx, out float ry, out float rz);
            Shape3DCenterAlignService.TryGetSceneCenter(other, out float ox, out float oy, out float oz);
            // Precision 1 compares the centres rounded to one decimal place, so sub-point drift
            // from the 3D math still passes.
            Assert.Equal(rx, ox, 1);
            Assert.Equal(ry, oy, 1);
            Assert.Equal(rz, oz, 1);
        }

        [Fact]
        public void CenterAlign_MovesTheShapesOfASelectedGroupOntoTheReferenceCentre()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var big = AddBox(slide, 100, 100, 120, 120);
            var a = AddBox(slide, 400, 300, 40, 40);
            var b = AddBox(slide, 500, 300, 40, 40);
            var group = slide.Shapes.Range(new object[] { a.Name, b.Name }).Group();
            Select(big, group);

            // The group counts as its two members, not as one shape. The big box spans 100 to 220
            // on both axes, so each member's centre must land on (160, 160); Z is not among the
            // axes here.
            Assert.Equal(2, Shape3DCenterAlignService.AlignToReference(app, Shape3DCenterAlignService.AlignAxes.X | Shape3DCenterAlignService.AlignAxes.Y));

            // A grouped shape's Left/Top are slide positions, as PowerPoint reports them.
            foreach (var s in new[] { a, b })
            {
                Assert.Equal(160f, s.Left + s.Width / 2, 1);
                Assert.Equal(160f, s.Top + s.Height / 2, 1);
            }
        }

        [Fact]
        public void CenterAlign_WithOneShape_Refuses()
        {
            var app = TestSlide.NewApp();
            Select(AddBox(TestSlide.Of(app), 100, 100));
            // A single selected shape leaves nothing to move onto a reference, and the test
            // expects an exception rather than a count of zero.
            Assert.Throws<System.InvalidOperationException>(
                () => Shape3DCenterAlignService.AlignToReference(app, Shape3DCenterAlignService.AlignAxes.X));
        }

        [Fact]
        public void SelectionBoxUpright_MovesThePlaneRotationIntoTheThreeDRotation()
        {
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100, 120, 40, depth: 10);
            a.Rotation = 30;
            Select(a);

            // The 30° plane rotation must be cleared and carried over as 30° of ThreeD.RotationZ,
            // which is what leaves the selection box upright.
            Assert.Equal(1, Shape3DSelectionBoxUprightService.Apply(app));

            Assert.Equal(0f, a.Rotation, 2);
            Assert.Equal(30f, a.ThreeD.RotationZ, 1);
        }

        [Fact]
        public void LayerReorder_ByLayerHeight_PutsHigherLayersInFront()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var top = AddBox(slide, 100, 100);
            var middle = AddBox(slide, 120, 110);
            var bottom = AddBox(slide, 140, 120);
            top.ThreeD.Z = 30;
            middle.ThreeD.Z = 15;
            bottom.ThreeD.Z = 0;
            Select(top, middle, bottom);

            // The Z heights 30, 15 and 0 are 15 apart. After the reorder, a higher Z must have a
            // higher ZOrderPosition, which PowerPoint draws further in front, and all three shapes
            // are counted.
            Assert.Equal(3, Shape3DEditService.ReorderLayers(app, 5f, 15f, LayerReorderMode.LayerOrder));

            Assert.True(bottom.ZOrderPosition < middle.ZOrderPosition);
            Assert.True(middle.ZOrderPosition < top.ZOrderPosition);
        }

        [Fact]
        public void LatheGroupReorder_StacksMembersByHeight_AndTreatsOneStepAsOneLayer()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var high = AddBox(slide, 100, 100);
            var low = AddBox(slide, 100, 100);
            var nearLow = AddBox(slide, 100, 100);
            high.ThreeD.Z = 20;
            low.ThreeD.Z = 2;
            nearLow.ThreeD.Z = 1.7f;
            var group = slide.Shapes.Range(new object[] { high.Name, low.Name, nearLow.Name }).Group();

            // With a step of 1, nearLow at 1.7 and low at 2 differ by only 0.3 and so share one
            // layer, while high at 20 forms its own.
            Assert.Equal(3, Shape3DEditService.ReorderLatheGroupLayers(group, 1f));

            // GroupItems are read in index order, which the assert takes as back-to-front order.
            var order = group.GroupItems.Cast<Microsoft.Office.Interop.PowerPoint.Shape>().Select(s => s.ThreeD.Z).ToList();
            // low and nearLow share one layer and keep their order; the high ring ends in front.
            Assert.Equal(new[] { 2f, 1.7f, 20f }, order);
        }

        [Fact]
        public void ColorAdjust_ShiftsHueAndBrightnessOfFillLineAndExtrusion()
        {
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100);
            a.Fill.ForeColor.RGB = 0x0000FF;            // red (OLE 0x00BBGGRR)
            a.Line.ForeColor.RGB = 0x000080;            // dark red
            a.ThreeD.ExtrusionColorType = MsoExtrusionColorType.msoExtrusionColorCustom;
            a.ThreeD.ExtrusionColor.RGB = 0x0000FF;
            Select(a);

            // A first argument of 120 shifts the hue by 120°, taking pure red to pure green in the
            // fill, line and custom extrusion colours alike. Dark red 0x80 becomes dark green
            // 0x80, so the hue step keeps each colour's level.
            Assert.Equal(1, Shape3DEditService.AdjustColors(app, 120f, 0f, 0f));
            Assert.Equal(0x00FF00, a.Fill.ForeColor.RGB);   // red + 120° = green
            Assert.Equal(0x008000, a.Line.ForeColor.RGB);
            Assert.Equal(0x00FF00, a.ThreeD.ExtrusionColor.RGB);

            // A third argument of -50 halves brightness: the green channel 255 becomes 128, that
            // is 0x008000.
            Shape3DEditService.AdjustColors(app, 0f, 0f, -50f);
            Assert.Equal(0x008000, a.Fill.ForeColor.RGB);   // half brightness
        }
    }
}
