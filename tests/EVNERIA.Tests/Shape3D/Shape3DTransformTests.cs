/*
 * Tests of the 3D transform service, each on a new PowerPoint app. Each test builds boxes with
 * AddBox, selects them, calls one service method and reads Z, depth, size or bevel back from the
 * shapes, compared to a few decimal places.
 */
using EVNERIA.Services.Shape3D;
using Microsoft.Office.Core;
using Xunit;
using static EVNERIA.Tests.Shape3D.Shape3DTestKit;

namespace EVNERIA.Tests.Shape3D
{
    public class Shape3DTransformTests
    {
        [Fact]
        public void ZUpAndDown_MoveEverySelectedShapeByTheStep()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = AddBox(slide, 100, 100);
            var b = AddBox(slide, 300, 100);
            a.ThreeD.Z = 10;
            Select(a, b);

            // The call returns how many shapes it moved: a goes from Z 10 to 15 and b from 0 to 5.
            Assert.Equal(2, Shape3DTransformService.OffsetZ(app, 5f));
            Assert.Equal(15f, a.ThreeD.Z, 3);
            Assert.Equal(5f, b.ThreeD.Z, 3);

            Shape3DTransformService.OffsetZ(app, -5f);
            Assert.Equal(10f, a.ThreeD.Z, 3);
        }

        [Fact]
        public void DepthPlusMinus_ChangesExtrusionDepth()
        {
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100, depth: 20);
            Select(a);

            Shape3DTransformService.OffsetDepth(app, 4f);
            Assert.Equal(24f, a.ThreeD.Depth, 3);
            // Taking 30 from a depth of 24 would give -6; the test only expects the result not to
            // go below zero.
            Shape3DTransformService.OffsetDepth(app, -30f);
            Assert.True(a.ThreeD.Depth >= 0f);
        }

        [Fact]
        public void StackZ_PutsEachShapeOnTopOfTheOneBelow()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var low = AddBox(slide, 100, 100, depth: 10);
            var high = AddBox(slide, 300, 100, depth: 20);
            low.ThreeD.Z = 0;
            high.ThreeD.Z = 3;
            Select(low, high);

            // low spans Z 0 to 10 (depth 10), so high, which starts at Z 3, must end at 10 or
            // above.
            Shape3DTransformService.StackTopToBottom(app);

            Assert.Equal(0f, low.ThreeD.Z, 3);
            Assert.True(high.ThreeD.Z >= 10f, "the upper shape sits above the lower one's height: " + high.ThreeD.Z);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void ZRegression_SetsZFromTheChosenReferenceHeight(int modeIndex)
        {
            // The theory passes the mode as an int and casts it, covering enum values 0, 1 and 2.
            var mode = (Shape3DZRegressionMode)modeIndex;
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100, depth: 20);
            a.ThreeD.Z = 77;
            Select(a);

            Shape3DTransformService.ApplyZRegression(app, mode);

            // The expected Z comes from the same service's target method, evaluated after the
            // call; the starting value of 77 shows the Z really changed.
            Assert.Equal(Shape3DTransformService.TryComputeZRegressionTarget(a, mode), a.ThreeD.Z, 2);
            Assert.NotEqual(77f, a.ThreeD.Z);
        }

        [Fact]
        public void SuperScale_ScalesSizeDepthAndBevelTogether()
        {
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100, 80, 60, depth: 20);
            a.ThreeD.BevelTopType = MsoBevelType.msoBevelCircle;
            a.ThreeD.BevelTopDepth = 6;
            a.ThreeD.BevelTopInset = 6;
            Select(a);

            // Scale 2 doubles each measure: 80x60 becomes 160x120, depth 20 becomes 40 and bevel
            // depth 6 becomes 12.
            Shape3DTransformService.SuperScale(app, 2f);

            Assert.Equal(160f, a.Width, 1);
            Assert.Equal(120f, a.Height, 1);
            Assert.Equal(40f, a.ThreeD.Depth, 1);
            Assert.Equal(12f, a.ThreeD.BevelTopDepth, 1);
        }

        [Fact]
        public void ZUp_WithNothingSelected_Refuses()
        {
            var app = TestSlide.NewApp();
            AddBox(TestSlide.Of(app), 100, 100);
            // A box exists but none is selected, so the call must throw rather than return 0.
            Assert.Throws<System.InvalidOperationException>(() => Shape3DTransformService.OffsetZ(app, 5f));
        }
    }
}
