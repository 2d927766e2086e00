/*
 * Drives each vector drawing job of the schematic tools end to end against a live PowerPoint
 * slide. A test builds shapes and a selection, runs the job's dialog entry point inside a
 * ModalAnswerer that fills and accepts whatever modal form appears, then reads the new shapes back
 * by name, tag, position or colour. TwoBoxes gives most tests the same start, two selected
 * rectangles, so added shapes are found by skipping the first two in the slide's shape list.
 * Dialog controls are reached by their place in a depth-first walk of the form or by private field
 * name, so reordering or renaming a dialog's controls changes what these tests set.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Schematic
{
    /// <summary>The vector jobs: arrows, callouts, frames, legends, badges, rings and connectors, each through its dialog's OK.</summary>
    [Collection("Schematic")]
    public class SchematicShapeJobTests
    {
        /// <summary>
        /// Makes two 80×60 pt rectangles on one row, the left at x 100 and the right at x 400, with
        /// distinct fills and both selected. Tests rely on them being shapes 0 and 1 of the slide,
        /// with a's centre at x 140 and b's at x 440.
        /// </summary>
        private static (Application app, Slide slide, Shape a, Shape b) TwoBoxes()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var a = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 100, 80, 60);
            var b = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 400, 100, 80, 60);
            a.Fill.ForeColor.RGB = 0x3050C0;
            b.Fill.ForeColor.RGB = 0x30A040;
            slide.Shapes.Range(new[] { a.Name, b.Name }).Select();
            return (app, slide, a, b);
        }

        [Fact]
        public void LoopArrow_AddsTwoHalvesGrouped()
        {
            var app = TestSlide.NewApp();
            // No fill action is given, so the dialog is accepted with its default settings.
            using (new ModalAnswerer())
                SchematicLoopArrowService.RunWithDialog(app);

            // Exactly one top-level shape must result, so both halves must have ended up in one
            // group rather than loose.
            var group = Assert.Single(SchematicTestKit.Shapes(TestSlide.Of(app)));
            Assert.Equal(MsoShapeType.msoGroup, group.Type);
            Assert.Equal(new[] { "LoopArrow_A", "LoopArrow_B" }, group.GroupItems.Cast<Shape>().Select(s => s.Name));
        }

        [Fact]
        public void ArcLineArrow_AddsTaggedLineWithChosenWeight()
        {
            var app = TestSlide.NewApp();
            // The third NumericUpDown in the dialog's depth-first control order is the one that
            // ends up as the line weight, as the assertion on 4 pt shows.
            using (new ModalAnswerer(f => SchematicTestKit.All<NumericUpDown>(f)[2].Value = 4m))
                SchematicArcLineArrowService.RunWithDialog(app);

            var arc = SchematicTestKit.Shapes(TestSlide.Of(app)).Single(s => s.Name == "ArcLineArrow");
            Assert.Equal("1", arc.Tags["EVNERIA_ARC_LINE_ARROW"]);
            Assert.Equal(4f, arc.Line.Weight);
        }

        [Fact]
        public void SmartArrow_AddsTaggedOutlineAtSlideCentre()
        {
            var app = TestSlide.NewApp();
            using (new ModalAnswerer())
                SchematicSmartArrowService.RunWithDialog(app);

            var shapes = SchematicTestKit.Shapes(TestSlide.Of(app));
            Assert.NotEmpty(shapes);
            var arrow = shapes[0];
            Assert.False(string.IsNullOrEmpty(arrow.Tags[SchematicSmartArrowTagStore.TagGid]));
            // The horizontal centre of the arrow's bounds, Left + Width / 2, must fall between 380
            // and 580 pt, which is within 100 pt of 480.
            Assert.InRange(arrow.Left + arrow.Width / 2, 380f, 580f);
        }

        [Fact]
        public void SmartArrow_EditingOneBuiltFromASelectedLine_RebuildsIt()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // A line from (100, 300) to (500, 200) is selected for the arrow to follow; the line
            // stays as shape 0, and the built arrow becomes shape 1.
            slide.Shapes.AddLine(100, 300, 500, 200).Select();
            using (new ModalAnswerer(f =>
            {
                var path = SchematicFormKit.Field<ComboBox>(f, "_cboPath");
                // The path item is picked by its display text rather than by index; if the text
                // were missing, FindIndex gives -1 and the combo is left with nothing selected.
                path.SelectedIndex = path.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "从选区路径");
            }))
                SchematicSmartArrowService.RunWithDialog(app);
            var arrow = SchematicTestKit.Shapes(slide)[1];
            // The group id tag is read before the rerun so that the rebuilt arrow can be matched
            // to it.
            string gid = arrow.Tags[SchematicSmartArrowTagStore.TagGid];
            arrow.Select();
            // Runs the job again with the arrow itself selected and the defaults accepted.
            using (new ModalAnswerer())
                SchematicSmartArrowService.RunWithDialog(app);

            // The old arrow gives way to one rebuilt along the selection, under the same id.
            var rebuilt = SchematicTestKit.Shapes(slide).Skip(1).Single();
            Assert.Equal(gid, rebuilt.Tags[SchematicSmartArrowTagStore.TagGid]);
        }

        [Fact]
        public void Callout_AddsLineAndBoxBesideTheHost()
        {
            var (app, slide, a, _) = TwoBoxes();
            // Only a is reselected, so the callout has a single host.
            a.Select();
            using (new ModalAnswerer())
                SchematicCalloutService.RunWithDialog(app);

            // The line and its box come grouped.
            var group = SchematicTestKit.Shapes(slide).Skip(2).Single();
            var added = group.GroupItems.Cast<Shape>().ToList();
            Assert.Contains(added, s => s.Tags[SchematicCalloutService.TagCalloutRole] == SchematicCalloutService.RoleLine);
            var box = added.Single(s => s.Tags[SchematicCalloutService.TagCalloutRole] == SchematicCalloutService.RoleBox);
            // The box ties itself to its host through the host's shape Id, stored as text.
            Assert.Equal(a.Id.ToString(), box.Tags[SchematicCalloutService.TagCalloutHostId]);
            // a's right edge is at 100 + 80 = 180 pt, so the box must start beyond it.
            Assert.True(box.Left > a.Left + a.Width, "the default direction is top-right");
        }

        [Fact]
        public void Callout_RunAgainOnSelectAll_SkipsTheGroupedCallout()
        {
            var (app, slide, a, _) = TwoBoxes();
            a.Select();
            using (new ModalAnswerer())
                SchematicCalloutService.RunWithDialog(app);
            // Select all now takes in a, b and the callout group from the first run.
            slide.Shapes.SelectAll();
            using (new ModalAnswerer())
                SchematicCalloutService.RunWithDialog(app);

            // Two new callouts, one per box; the first callout's group gets none.
            Assert.Equal(5, SchematicTestKit.Shapes(slide).Count);
        }

        [Fact]
        public void Legend_AddsASwatchPerSelectedFill()
        {
            var (app, slide, a, b) = TwoBoxes();
            // Outlines are switched off so each box shows only its fill.
            a.Line.Visible = b.Line.Visible = MsoTriState.msoFalse;
            using (new ModalAnswerer())
                SchematicLegendService.RunWithDialog(app);

            var added = SchematicTestKit.Shapes(slide).Skip(2)
                .SelectMany(s => s.Type == MsoShapeType.msoGroup ? s.GroupItems.Cast<Shape>() : new[] { s });
            // Groups are flattened first so swatches are found by tag whether the legend comes
            // grouped or loose.
            var swatches = added.Where(s => s.Tags[SchematicLegendService.TagLegend] == "swatch").ToList();
            // The swatches must come in selection order, a's fill first and then b's.
            Assert.Equal(new[] { 0x3050C0, 0x30A040 }, swatches.Select(s => s.Fill.ForeColor.RGB));
        }

        [Fact]
        public void StepBadge_NumbersEachSelectedShape()
        {
            var (app, slide, _, _) = TwoBoxes();
            // The first NumericUpDown is the starting number: with 3 and two selected shapes the
            // badges read 3 and 4.
            using (new ModalAnswerer(f => SchematicTestKit.All<NumericUpDown>(f)[0].Value = 3))
                SchematicStepBadgeService.RunWithDialog(app);

            // Everything after the two boxes counts as a badge, so the job must add exactly one
            // top-level shape per box.
            var badges = SchematicTestKit.Shapes(slide).Skip(2).ToList();
            Assert.Equal(new[] { "3", "4" }, badges.Select(s => s.TextFrame.TextRange.Text));
        }

        [Fact]
        public void HighlightRing_RingsEachSelectedShapeWithoutFill()
        {
            var (app, slide, a, _) = TwoBoxes();

            // Run is called directly, with no dialog, and returns the number of rings it added,
            // one per selected box.
            int n = SchematicHighlightRingService.Run(app, false);

            Assert.Equal(2, n);
            // Index 2 is the first shape after the boxes, the ring around a.
            var ring = SchematicTestKit.Shapes(slide)[2];
            Assert.Equal(MsoTriState.msoFalse, ring.Fill.Visible);
            // The ring's bounds must reach past both sides of a, whose edges are at x 100 and x
            // 180.
            Assert.True(ring.Left < a.Left && ring.Left + ring.Width > a.Left + a.Width);
        }

        [Fact]
        public void HighlightRing_NothingSelected_Throws()
        {
            var app = TestSlide.NewApp();
            // A fresh slide has no selection, and the job refuses with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => SchematicHighlightRingService.Run(app, false));
        }

        [Fact]
        public void Connector_ThinLine_GluesElbowConnectorBetweenTheTwo()
        {
            var (app, slide, a, b) = TwoBoxes();
            using (new ModalAnswerer(f =>
            {
                var style = SchematicTestKit.All<ComboBox>(f)[0];
                // The last style item is taken, the thin line this test is named for.
                style.SelectedIndex = style.Items.Count - 1;
            }))
                SchematicConnectorService.RunWithDialog(app);

            var line = SchematicTestKit.Shapes(slide).Skip(2).Single();
            Assert.Equal(MsoTriState.msoTrue, line.Connector);
            // PowerPoint reports no site positions, so both ends are glued to site 1, the top centre.
            Assert.Equal(a.Left + a.Width / 2, line.Left, 1);
            Assert.Equal(b.Left + b.Width / 2, line.Left + line.Width, 1);
            Assert.Equal(a.Top, line.Top, 1);
            // The default "research blue" is RGB 43,108,176, held in Office's BGR order.
            Assert.Equal(0xB06C2B, line.Line.ForeColor.RGB);
        }

        /// <summary>The arrow list of the connector dialog is cast to the arrow style, so its item order is the style's.</summary>
        [Theory]
        [InlineData(0, MsoArrowheadStyle.msoArrowheadNone, MsoArrowheadStyle.msoArrowheadNone)]
        [InlineData(1, MsoArrowheadStyle.msoArrowheadNone, MsoArrowheadStyle.msoArrowheadTriangle)]
        [InlineData(2, MsoArrowheadStyle.msoArrowheadNone, MsoArrowheadStyle.msoArrowheadStealth)]
        [InlineData(3, MsoArrowheadStyle.msoArrowheadTriangle, MsoArrowheadStyle.msoArrowheadTriangle)]
        public void Connector_ArrowChoice_GivesThoseHeads(int item, MsoArrowheadStyle begin, MsoArrowheadStyle end)
        {
            var (app, slide, _, _) = TwoBoxes();
            using (new ModalAnswerer(f =>
            {
                var style = SchematicFormKit.Field<ComboBox>(f, "_cbStyle");
                // As in the thin-line test, the last style is chosen before the arrow item is set.
                style.SelectedIndex = style.Items.Count - 1;
                SchematicFormKit.Field<ComboBox>(f, "_cbArrow").SelectedIndex = item;
            }))
                SchematicConnectorService.RunWithDialog(app);

            // Shape 2 is the connector, the first shape after the two boxes.
            var line = SchematicTestKit.Shapes(slide)[2].Line;
            Assert.Equal(begin, line.BeginArrowheadStyle);
            Assert.Equal(end, line.EndArrowheadStyle);
        }

        /// <summary>The layout list of the module frame dialog is cast to the layout: row, column, then grid.</summary>
        [Theory]
        [InlineData(0, 1, 4)]
        [InlineData(1, 4, 1)]
        [InlineData(2, 2, 2)]
        public void ModuleFrame_LayoutChoice_GivesRowsAndColumns(int item, int rows, int cols)
        {
            var app = TestSlide.NewApp();
            using (new ModalAnswerer(f =>
            {
                // The first NumericUpDown sets the card count to 4. Worked: row gives 1×4, column
                // gives 4×1, and grid with 2 columns gives 2×2.
                SchematicTestKit.All<NumericUpDown>(f)[0].Value = 4;
                SchematicFormKit.Field<ComboBox>(f, "_cbLayout").SelectedIndex = item;
                SchematicFormKit.Field<NumericUpDown>(f, "_numCols").Value = 2;
                // Grouping is turned off so the cards stay top-level and can be listed straight
                // from the slide.
                SchematicFormKit.Field<CheckBox>(f, "_chkGroup").Checked = false;
            }))
                SchematicModuleFrameService.RunWithDialog(app);

            // Only autoshapes are counted, so shapes of any other type the frame adds are left
            // out.
            var cards = SchematicTestKit.Shapes(TestSlide.Of(app)).Where(s => s.Type == MsoShapeType.msoAutoShape).ToList();
            // Rows and columns are counted as distinct rounded Top and Left values, so cards in
            // one row must share a top to within rounding.
            Assert.Equal(rows, cards.Select(c => Math.Round(c.Top)).Distinct().Count());
            Assert.Equal(cols, cards.Select(c => Math.Round(c.Left)).Distinct().Count());
        }

        [Fact]
        public void Connector_OneSelected_Throws()
        {
            var (app, _, a, _) = TwoBoxes();
            a.Select();
            // This runs with no answerer, so the refusal has to come before any modal dialog
            // opens, or the test would block.
            Assert.Throws<InvalidOperationException>(() => SchematicConnectorService.RunWithDialog(app));
        }
            [Fact]
        public void ArrowLibrary_StoresSelectionAndInsertsItBack()
        {
            // A new, unique temp folder serves as the library root, so the library starts empty.
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "schematic-lib-" + Guid.NewGuid().ToString("N"));
            // The current library settings are kept and written back in the outer finally.
            var saved = SchematicAssetLibrarySettingsStore.Load();
            SchematicAssetLibrarySettingsStore.Save(new LibraryRootSettingsFile { RootPath = root });
            try
            {
                var app = TestSlide.NewApp();
                var slide = TestSlide.Of(app);
                var arrow = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRightArrow, 100, 100, 120, 40);
                arrow.Select();

                // RunBrowse returns while its form is still open, so the form is found through
                // OpenForms and driven directly instead of through a ModalAnswerer.
                SchematicArrowLibraryService.RunBrowse(app);
                var form = System.Windows.Forms.Application.OpenForms.OfType<SchematicArrowLibraryForm>().Single();
                try
                {
                    var category = SchematicTestKit.All<ComboBox>(form)[0];
                    // The category for other items is chosen by its id rather than by its place in
                    // the list.
                    category.SelectedIndex = category.Items.Cast<SchematicAssetCategory>().ToList().FindIndex(c => c.Id == SchematicArrowLibrary.CategoryOther);
                    // Stores the selected arrow; the list must then hold exactly that one item.
                    SchematicTestKit.All<Button>(form).Single(b => b.Text == "存入选中对象").PerformClick();
                    var list = SchematicTestKit.Find<ListView>(form);
                    Assert.Equal(1, list.Items.Count);

                    list.Items[0].Selected = true;
                    // Inserts the selected library item onto the current slide.
                    SchematicTestKit.All<Button>(form).Single(b => b.Text == "插入到当前页").PerformClick();
                }
                finally
                {
                    // Closed in finally so that a failed assertion does not leave the form open
                    // for later tests.
                    form.Close();
                }

                // The original arrow is shape 0; the inserted copy must be the only other shape
                // and keep the right-arrow type.
                var copy = SchematicTestKit.Shapes(slide).Skip(1).Single();
                Assert.Equal(MsoAutoShapeType.msoShapeRightArrow, copy.AutoShapeType);
            }
            finally
            {
                SchematicAssetLibrarySettingsStore.Save(saved);
            }
        }
    }
}
