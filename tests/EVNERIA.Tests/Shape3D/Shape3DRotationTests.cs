/*
 * Checks the 3D rotation tools: stepping angles on one or more shapes, Euler view presets chosen
 * by ribbon button id, standard views, and copying angles from one shape to another. Each test
 * works on fresh boxes from AddBox. Angle asserts go through Signed, so readings such as 359.9 and
 * -0.1 compare as near zero.
 */
using EVNERIA.Services.Shape3D;
using Microsoft.Office.Core;
using Xunit;
using static EVNERIA.Tests.Shape3D.Shape3DTestKit;

namespace EVNERIA.Tests.Shape3D
{
    public class Shape3DRotationTests
    {
        [Theory]
        // A flat shape takes PowerPoint's own increment, an extruded or tilted one the local-axis matrix
        // path: both must turn the same way, so a step back lands where it started.
        [InlineData(0f, 15f, 0f, 0f, 15f, 0f, 0f)]
        [InlineData(0f, 0f, 20f, 0f, 0f, 20f, 0f)]
        [InlineData(20f, 15f, 0f, 0f, 15f, 0f, 0f)]
        [InlineData(20f, 0f, 20f, 0f, 0f, 20f, 0f)]
        [InlineData(20f, 0f, 0f, 30f, 0f, 0f, 30f)]
        public void RotPlusThenMinus_TurnsByTheStepAndBack(float depth, float dx, float dy, float dz, float ex, float ey, float ez)
        {
            // Depth 0 leaves the box flat, while 20 extrudes it and so sends the step down the
            // matrix path the comment above names.
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100, depth: depth);
            Select(a);

            Shape3DRotationService.IncrementRotation(app, dx, dy, dz);
            Assert.Equal(ex, Signed(a.ThreeD.RotationX), 1);
            Assert.Equal(ey, Signed(a.ThreeD.RotationY), 1);
            // A turn about Z may end up in the plane Rotation or in ThreeD.RotationZ, so their sum
            // is checked rather than either one alone.
            Assert.Equal(ez, Signed(a.ThreeD.RotationZ + a.Rotation), 1);

            // Stepping by the negated deltas must undo the first call; Signed turns a result such
            // as 359.96 into -0.04, which rounds to 0.
            Shape3DRotationService.IncrementRotation(app, -dx, -dy, -dz);
            Assert.Equal(0f, Signed(a.ThreeD.RotationX), 1);
            Assert.Equal(0f, Signed(a.ThreeD.RotationY), 1);
            Assert.Equal(0f, Signed(a.ThreeD.RotationZ + a.Rotation), 1);
        }

        [Fact]
        public void RotZPlus_OnTwoShapes_OrbitsThemAboutTheirCommonCentre()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = AddBox(slide, 100, 200, 40, 40);
            var b = AddBox(slide, 300, 200, 40, 40);
            Select(a, b);

            Shape3DRotationService.IncrementRotation(app, 0f, 0f, 90f);

            // Centres were (120,220) and (320,220) about (220,220): a quarter turn puts them above and below.
            Assert.Equal(220f, a.Left + a.Width / 2, 0);
            Assert.Equal(220f, b.Left + b.Width / 2, 0);
            // After the quarter turn both centres share x = 220 and sit at y 120 and 320, so the
            // tops of these two 40 pt boxes differ by 200.
            Assert.Equal(200f, System.Math.Abs((a.Top - b.Top)), 0);
        }

        [Theory]
        [InlineData("btn3DViewIso", 35.3f, 45f, 0f)]
        [InlineData("btn3DViewP05", 45f, 35f, 0f)]
        [InlineData("btn3DViewP07", 314.7f, 324.6f, 60.2f)]
        public void EulerViewPreset_WritesThePresetAnglesOfTheClickedButton(string ribbonId, float x, float y, float z)
        {
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100);
            // A prior RotationX of 10 lets the test show that the preset overwrites the angles
            // instead of adding to them.
            a.ThreeD.RotationX = 10;
            Select(a);

            Shape3DEulerViewPresets.ApplyFromRibbonId(app, ribbonId);

            Assert.Equal(x, a.ThreeD.RotationX, 1);
            Assert.Equal(y, a.ThreeD.RotationY, 1);
            Assert.Equal(z, a.ThreeD.RotationZ, 1);
            // All three presets are expected to leave the isometric left-down camera in place.
            Assert.Equal(MsoPresetCamera.msoCameraIsometricLeftDown, a.ThreeD.PresetCamera);
        }

        [Theory]
        // Office has no orthographic top or side camera: each view turns the orthographic front one to its own angles.
        [InlineData("Top", 90f, 0f)]
        [InlineData("OrthographicFront", 0f, 0f)]
        [InlineData("Front", 0f, 0f)]
        [InlineData("Left", 0f, 90f)]
        public void StandardView_TurnsTheOrthographicFrontCameraWithoutPerspective(string view, float x, float y)
        {
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100);
            a.ThreeD.RotationY = 40;
            // A nonzero perspective value is written first, so the test can see the view reset it
            // to 0.
            a.ThreeD.Perspective = (MsoTriState)30;
            Select(a);

            // The InlineData string is parsed into the Shape3DStandardView member of the same
            // name.
            Shape3DRotationService.ApplyStandardView(app, (Shape3DStandardView)System.Enum.Parse(typeof(Shape3DStandardView), view));

            Assert.Equal(MsoPresetCamera.msoCameraOrthographicFront, a.ThreeD.PresetCamera);
            Assert.Equal(0, (int)a.ThreeD.Perspective);
            Assert.Equal(x, a.ThreeD.RotationX, 1);
            Assert.Equal(y, a.ThreeD.RotationY, 1);
        }

        [Fact]
        public void StandardViewFront_WhereCameraPresetsDoNotStick_FacesTheFrontNotTheRight()
        {
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100);
            a.ThreeD.RotationY = 40;
            Select(a);
            // Host capabilities are swapped for the AssumedWps set, under which camera presets do
            // not stick. The finally block restores them so that later tests see the real host
            // again.
            EVNERIA.Services.OfficeThreeDHostCaps.SetForTests(EVNERIA.Services.OfficeThreeDCapabilities.AssumedWps());
            try
            {
                Shape3DRotationService.ApplyStandardView(app, Shape3DStandardView.Front);
            }
            finally
            {
                EVNERIA.Services.OfficeThreeDHostCaps.ResetForTests();
            }

            // The earlier 40° Y turn must be gone and both angles must read 0, the front view,
            // rather than a turn that shows the right side.
            Assert.Equal(0f, Signed(a.ThreeD.RotationX), 1);
            Assert.Equal(0f, Signed(a.ThreeD.RotationY), 1);
        }

        [Fact]
        public void RotationCopyPaste_GivesTheTargetTheSourceAngles()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var src = AddBox(slide, 100, 100);
            src.ThreeD.RotationX = 30;
            src.ThreeD.RotationY = 40;
            src.ThreeD.RotationZ = 50;
            var dst = AddBox(slide, 300, 100, depth: 5);
            Select(src);
            // CopyRotation keeps the source angles between calls, so the paste still works after
            // the selection has moved to dst.
            Shape3DMaterialService.CopyRotation(app);
            Select(dst);

            Assert.Equal(1, Shape3DMaterialService.PasteRotation(app));
            Assert.Equal(30f, dst.ThreeD.RotationX, 2);
            Assert.Equal(40f, dst.ThreeD.RotationY, 2);
            Assert.Equal(50f, dst.ThreeD.RotationZ, 2);
            // dst keeps its own depth of 5, because the paste carries only the angles.
            Assert.Equal(5f, dst.ThreeD.Depth, 2);
        }

        /// <summary>
        /// Maps any angle into the range -180 to 180. C#'s % keeps the sign of the dividend, so 540
        /// gives 180 and stays, 350 gives -10, and -190 gives 170.
        /// </summary>
        private static float Signed(float deg)
        {
            deg %= 360f;
            if (deg > 180f) deg -= 360f;
            if (deg < -180f) deg += 360f;
            return deg;
        }
    }
}
