/*
 * Drives the Shape3D dialogs and tool windows end to end. Each DialogDriver is created around the
 * call that shows a dialog and given a callback that types values and clicks buttons on it, found
 * by type and caption. Tests then check both the effect on slide shapes and what the settings
 * store saved. Every test that writes settings loads the stored value first and restores it in
 * finally. The Shape3DSettings collection runs these classes one at a time so they don't overwrite
 * each other's files.
 */
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Shape3D.Polyhedron;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Xunit;
using static EVNERIA.Tests.Shape3D.Shape3DTestKit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Shape3D
{
    [Collection("Shape3DSettings")]
    public class Shape3DDialogTests
    {
        [Fact]
        public void RotationAxisDialogZ_ClockwiseButtonTurnsTheSelectionByTheTypedStep()
        {
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100);
            Select(a);
            var saved = Shape3DRotationStepSettingsStore.LoadOrDefault();
            try
            {
                using (new DialogDriver(f =>
                {
                    // The form's first NumericUpDown holds the step, and clicking the clockwise
                    // button turns by 12° before OK closes the dialog.
                    DialogDriver.Find<NumericUpDown>(f, n => true).Value = 12;
                    DialogDriver.Find<Button>(f, b => b.Text == "顺时针 +").PerformClick();
                    ((Button)f.AcceptButton).PerformClick();
                }))
                {
                    Shape3DRotationAxisForm.ShowForAxis(app, RotationAxis.Z);
                }

                // The turn may land in ThreeD.RotationZ or in the flat Rotation, so their sum is
                // checked.
                Assert.Equal(12f, a.ThreeD.RotationZ + a.Rotation, 1);
                Assert.Equal(12f, Shape3DRotationStepSettingsStore.LoadOrDefault().GetStep(RotationAxis.Z), 1);
            }
            finally
            {
                Shape3DRotationStepSettingsStore.Save(saved);
            }
        }

        [Fact]
        public void RandomDistribute_DialogApplyJittersPositionAndSizeOfTheSelection()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // A row: the selection's box is as tall as the shapes, so they have no room up or down.
            var row = Enumerable.Range(0, 4).Select(i => AddBox(slide, 100 + 130 * i, 220)).ToArray();
            Select(row);
            var before = row.Select(s => s.Left).ToArray();

            using (var form = new ShapeRandomizeForm())
            {
                // Clicking the apply button closes the dialog with OK; the options are then
                // applied separately below.
                using (new DialogDriver(f => DialogDriver.Find<Button>(f, x => x.Text == "应用").PerformClick()))
                    Assert.Equal(DialogResult.OK, form.ShowDialog());
                // A fixed seed makes the jitter repeatable; Apply returns how many shapes it
                // changed, here 4.
                form.Options.Seed = 7;
                Assert.Equal(4, ShapeRandomizeService.Apply(app, form.Options));
            }

            Assert.NotEqual(before, row.Select(s => s.Left).ToArray());
            // Width 80 may vary by ±15%, from 68 to 92, plus a small float tolerance.
            Assert.InRange(row[0].Width, 80 * 0.85f - 0.01f, 80 * 1.15f + 0.01f);
            // Spread along the row, not stacked on the domain's centre.
            Assert.True(row[3].Left - row[0].Left > 250, string.Join(" ", row.Select(s => s.Left)));
        }

        [Fact]
        public void TransformStepsDialog_OkSavesTheTypedSteps()
        {
            var saved = Shape3DTransformStepOptionsStore.LoadOrDefault();
            try
            {
                Shape3DTransformStepOptions result;
                using (new DialogDriver(f =>
                {
                    var steps = new[] { 7m, 3m, 2m };
                    // Boxes are collected depth-first in control order; the assertions read the
                    // first as the Z step and the second as the depth step.
                    var boxes = f.Controls.Cast<Control>().SelectMany(All).OfType<NumericUpDown>().ToList();
                    for (int i = 0; i < boxes.Count; i++) boxes[i].Value = steps[i];
                    ((Button)f.AcceptButton).PerformClick();
                }))
                {
                    // TryShow returns true after OK, and result carries the typed steps.
                    Assert.True(Shape3DTransformStepOptionsForm.TryShow(null, out result));
                }

                Assert.Equal(7f, result.ZStepPt);
                Assert.Equal(3f, Shape3DTransformStepOptionsStore.LoadOrDefault().DepthStepPt);
            }
            finally
            {
                Shape3DTransformStepOptionsStore.Save(saved);
            }
        }

        [Fact]
        public void PolyShapeDialog_GenerateHexagonInsertsItAtTheSlideCentreAndSelectsIt()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var saved = PolyhedronStyleStore.LoadDialogOrDefault();
            try
            {
                using (new DialogDriver(f =>
                {
                    // The sides box is told apart by its minimum of 3.
                    var sides = DialogDriver.Find<NumericUpDown>(f, n => n.Minimum == 3);
                    sides.Value = 6;
                    DialogDriver.Find<Button>(f, b => b.Text == "生成正多边形").PerformClick();
                }))
                {
                    PolyhedronBuilderService.RunWithDialog(app);
                }

                var hex = Assert.Single(slide.Shapes.Cast<Shape>());
                // The horizontal centre must equal half the slide width, to whole points.
                Assert.Equal(slide.Master.Width / 2, hex.Left + hex.Width / 2, 0);
                Assert.Same(hex, app.ActiveWindow.Selection.ShapeRange[1]);
                Assert.Equal(6, PolyhedronStyleStore.LoadDialogOrDefault().Polygon.Sides);
            }
            finally
            {
                PolyhedronStyleStore.SaveDialog(saved);
            }
        }

        /// <summary>
        /// Pre-order walk that yields c itself, then every descendant;
        /// TransformStepsDialog_OkSavesTheTypedSteps applies it to the form's direct children, so
        /// the form itself is left out.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> All(Control c)
            => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));
    }
}

namespace EVNERIA.Tests.Shape3D
{
    /// <summary>
    /// Tests a modeless tool window that keeps acting on the shapes it captured when it opened.
    /// </summary>
    [Collection("Shape3DSettings")]
    public class Shape3DToolWindowTests
    {
        [Fact]
        public void SuperScaleWindow_KeepsScalingTheLastSelectionAfterFocusClearsIt()
        {
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100, 80, 60, depth: 20);
            Select(a);
            var saved = Shape3DSuperScaleSettingsStore.LoadOrDefault();
            try
            {
                using (var form = new Shape3DSuperScaleForm(app))
                {
                    form.Show();
                    // DoEvents lets the shown window finish loading and take the current selection
                    // before that selection is cleared.
                    Application.DoEvents();
                    DialogDriver.Find<NumericUpDown>(form, n => true).Value = 2m;
                    // Clearing the selection checks that the window acts on the shapes it
                    // remembered, not on the live selection.
                    app.ActiveWindow.Selection.Unselect();

                    DialogDriver.Find<Button>(form, b => b == form.AcceptButton).PerformClick();
                    Assert.Equal(160f, a.Width, 1);
                    // Factor 2 doubles width 80 to 160 and depth 20 to 40.
                    Assert.Equal(40f, a.ThreeD.Depth, 1);

                    // The first button other than accept undoes the scale, bringing the width back
                    // to 80.
                    DialogDriver.Find<Button>(form, b => b != form.AcceptButton).PerformClick();
                    Assert.Equal(80f, a.Width, 1);
                }

                Assert.Equal(2f, Shape3DSuperScaleSettingsStore.LoadOrDefault().Factor, 2);
            }
            finally
            {
                Shape3DSuperScaleSettingsStore.Save(saved);
            }
        }

        [Fact]
        public void SuperScaleSettings_FileWithoutFactor_LoadsTheDefaultFactor()
        {
            var saved = Shape3DSuperScaleSettingsStore.LoadOrDefault();
            try
            {
                string path = Shape3DSuperScaleSettingsStore.GetPath();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // An empty JSON object lacks the factor, so loading falls back to 1.10; the
                // directory is created first in case the settings folder does not exist yet.
                System.IO.File.WriteAllText(path, "{}");

                Assert.Equal(1.10f, Shape3DSuperScaleSettingsStore.LoadOrDefault().Factor, 2);
            }
            finally
            {
                Shape3DSuperScaleSettingsStore.Save(saved);
            }
        }
    }
}
