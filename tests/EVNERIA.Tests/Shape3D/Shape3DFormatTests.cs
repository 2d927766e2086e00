/*
 * Exercises the quick 3D adjust actions, 3D format copy and paste, and in-place duplication on a
 * single selected shape. BevelledBox gives the top and bottom bevels different types, depths and
 * insets, plus a 20° X rotation. That way each action's result shows which side it read from and
 * whether rotation was kept. Copy then paste is a two-step sequence through state kept in
 * Shape3DMaterialService, which is why the refusal test clears that state first.
 */
using EVNERIA.Services.Shape3D;
using Microsoft.Office.Core;
using Xunit;
using static EVNERIA.Tests.Shape3D.Shape3DTestKit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Shape3D
{
    public class Shape3DFormatTests
    {
        private static Shape BevelledBox(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            var a = AddBox(TestSlide.Of(app), 100, 100, depth: 20);
            a.ThreeD.BevelTopType = MsoBevelType.msoBevelCircle;
            a.ThreeD.BevelTopDepth = 6;
            a.ThreeD.BevelTopInset = 8;
            a.ThreeD.BevelBottomType = MsoBevelType.msoBevelAngle;
            a.ThreeD.BevelBottomDepth = 3;
            a.ThreeD.BevelBottomInset = 4;
            a.ThreeD.RotationX = 20;
            return a;
        }

        /// <summary>
        /// Bevel types are MsoBevelType numbers: 1 none, 3 circle, 6 angle. The box starts with top
        /// (3, 6, 8) and bottom (6, 3, 4), so swapping, for instance, gives top (6, 3, 4) and
        /// bottom (3, 6, 8).
        /// </summary>
        [Theory]
        // action index, expected top (type, depth, inset), expected bottom (type, depth, inset)
        [InlineData(2, 1, 0f, 0f, 6, 3f, 4f)]   // ClearBevelTop
        [InlineData(3, 3, 6f, 8f, 1, 0f, 0f)]   // ClearBevelBottom
        [InlineData(4, 3, 6f, 8f, 3, 6f, 8f)]   // BevelTopToBottom
        [InlineData(5, 6, 3f, 4f, 6, 3f, 4f)]   // BevelBottomToTop
        [InlineData(6, 6, 3f, 4f, 3, 6f, 8f)]   // SwapBevelTopBottom
        public void QuickBevelActions_RewriteTopAndBottomBevels(int action, int tt, float td, float ti, int bt, float bd, float bi)
        {
            var app = TestSlide.NewApp();
            var a = BevelledBox(app);
            Select(a);

            // Apply returns the number of shapes changed, 1 for the single selection.
            Assert.Equal(1, Shape3DQuickAdjustService.Apply(app, (Shape3DQuickAdjustService.Action)action));

            Assert.Equal((MsoBevelType)tt, a.ThreeD.BevelTopType);
            Assert.Equal(td, a.ThreeD.BevelTopDepth, 3);
            Assert.Equal(ti, a.ThreeD.BevelTopInset, 3);
            Assert.Equal((MsoBevelType)bt, a.ThreeD.BevelBottomType);
            Assert.Equal(bd, a.ThreeD.BevelBottomDepth, 3);
            Assert.Equal(bi, a.ThreeD.BevelBottomInset, 3);
        }

        [Fact]
        public void QuickPerspective_TurnsOnAndOff()
        {
            var app = TestSlide.NewApp();
            var a = BevelledBox(app);
            Select(a);

            Shape3DQuickAdjustService.Apply(app, Shape3DQuickAdjustService.Action.ActivatePerspective);
            // Activating sets a perspective of 45; clearing returns it to 0.
            Assert.Equal(45, (int)a.ThreeD.Perspective);
            Shape3DQuickAdjustService.Apply(app, Shape3DQuickAdjustService.Action.ClearPerspective);
            Assert.Equal(0, (int)a.ThreeD.Perspective);
        }

        [Fact]
        public void QuickClears_KeepOrDropRotationAsNamed()
        {
            var app = TestSlide.NewApp();
            var a = BevelledBox(app);
            Select(a);

            // Clearing the 3D format leaves 3D on with no depth or bevel but keeps the 20° X
            // rotation; the rotation clear then zeroes it.
            Shape3DQuickAdjustService.Apply(app, Shape3DQuickAdjustService.Action.ClearThreeDFormat);
            Assert.Equal(MsoTriState.msoTrue, a.ThreeD.Visible);
            Assert.Equal(0f, a.ThreeD.Depth);
            Assert.Equal(MsoBevelType.msoBevelNone, a.ThreeD.BevelTopType);
            Assert.Equal(20f, a.ThreeD.RotationX, 3);

            Shape3DQuickAdjustService.Apply(app, Shape3DQuickAdjustService.Action.ClearThreeDRotation);
            Assert.Equal(0f, a.ThreeD.RotationX, 3);

            // Depth is set back to 10 so the full clear has something to remove, and the full
            // clear also switches 3D off.
            a.ThreeD.Depth = 10;
            Shape3DQuickAdjustService.Apply(app, Shape3DQuickAdjustService.Action.ClearAllThreeD);
            Assert.Equal(MsoTriState.msoFalse, a.ThreeD.Visible);
            Assert.Equal(0f, a.ThreeD.Depth);
        }

        [Fact]
        public void FormatCopyPaste_CarriesBevelsDepthMaterialLightingAndView()
        {
            var app = TestSlide.NewApp();
            var src = BevelledBox(app);
            src.ThreeD.PresetMaterial = MsoPresetMaterial.msoMaterialMetal;
            src.ThreeD.PresetLighting = MsoLightRigType.msoLightRigBalanced;
            src.ThreeD.RotationY = 30;
            // The target oval starts without 3D, so every checked property must come from the
            // paste.
            var dst = TestSlide.Of(app).Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 300, 100, 60, 60);
            Select(src);
            Shape3DMaterialService.CopyFormat(app);
            Select(dst);

            Assert.Equal(1, Shape3DMaterialService.PasteFormat(app));

            Assert.Equal(MsoTriState.msoTrue, dst.ThreeD.Visible);
            Assert.Equal(20f, dst.ThreeD.Depth, 3);
            Assert.Equal(MsoBevelType.msoBevelCircle, dst.ThreeD.BevelTopType);
            Assert.Equal(6f, dst.ThreeD.BevelTopDepth, 3);
            Assert.Equal(4f, dst.ThreeD.BevelBottomInset, 3);
            Assert.Equal(MsoPresetMaterial.msoMaterialMetal, dst.ThreeD.PresetMaterial);
            Assert.Equal(MsoLightRigType.msoLightRigBalanced, dst.ThreeD.PresetLighting);
            // RotationX 20 comes from BevelledBox, showing the view is carried too.
            Assert.Equal(20f, dst.ThreeD.RotationX, 2);
            Assert.Equal(30f, dst.ThreeD.RotationY, 2);
        }

        [Fact]
        public void FormatCopyPaste_CarriesLightAngle()
        {
            var app = TestSlide.NewApp();
            var src = BevelledBox(app);
            src.ThreeD.LightAngle = 30;
            var dst = TestSlide.Of(app).Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 300, 100, 60, 60);
            Select(src);
            Shape3DMaterialService.CopyFormat(app);
            Select(dst);

            Assert.Equal(1, Shape3DMaterialService.PasteFormat(app));

            Assert.Equal(30f, dst.ThreeD.LightAngle, 3);
        }

        [Fact]
        public void FormatPaste_BeforeAnyCopy_Refuses()
        {
            var app = TestSlide.NewApp();
            Select(AddBox(TestSlide.Of(app), 100, 100));
            // _copiedFormat is static and outlives other tests in the process, so it is cleared by
            // reflection to reach the state before any copy.
            typeof(Shape3DMaterialService).GetField("_copiedFormat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Assert.Throws<System.InvalidOperationException>(() => Shape3DMaterialService.PasteFormat(app));
        }

        [Fact]
        public void DuplicateInPlace_StacksCopiesOnTheOriginalAndSelectsThem()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = BevelledBox(app);
            Select(a);

            // One copy lands at the original's left and top and keeps its 6 pt top bevel.
            var once = Shape3DDuplicateService.DuplicateInPlaceOnce(app);
            Assert.Single(once);
            Assert.Equal(a.Left, once[0].Left, 2);
            Assert.Equal(a.Top, once[0].Top, 2);
            Assert.Equal(6f, once[0].ThreeD.BevelTopDepth, 3);

            Select(a);
            // Three more copies: the slide then holds the original, the single copy and these
            // three, 5 in all, with three shapes selected afterwards.
            var batch = Shape3DDuplicateService.DuplicateInPlace(app, 3, true);
            Assert.Equal(3, batch.Count);
            Assert.Equal(5, slide.Shapes.Count);
            Assert.Equal(3, app.ActiveWindow.Selection.ShapeRange.Count);
        }
    }
}
