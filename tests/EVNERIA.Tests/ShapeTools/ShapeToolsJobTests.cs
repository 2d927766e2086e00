/*
 * Ribbon-job tests for the shape tools, each on a new PowerPoint app. Most tests build rectangles
 * with Rect, set the selection, call one service or drive one form, and then check positions,
 * sizes, visibility, z-order or fill. Dialog jobs run inside a ModalOk scope, and the gap-label
 * test loads the add-in through Connect and a ribbon host to read a label's text.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using static EVNERIA.Tests.ShapeTools.ShapeToolsKit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.ShapeTools
{
    /// <summary>One test a ribbon job of «shape_tools»: what its callback calls, on a stand-in slide.</summary>
    public class ShapeToolsJobTests
    {
        [Fact]
        public void TwoShapeGapLabel_GivesGapAndCentreDistanceInMm()
        {
            var app = TestSlide.NewApp();
            // Both squares are 72 pt, one inch, wide. The gap of 244 - 172 = 72 pt is 25.4 mm, and
            // the centres at 136 and 280 are 144 pt apart, 50.8 mm.
            var a = Rect(app, 100, 100, 72, 72);
            var b = Rect(app, 244, 100, 72, 72);
            var connect = new Connect();
            Array custom = new object[0];
            connect.OnConnection(app, NetOffice.Tools.Native.ext_ConnectMode.ext_cm_Startup, null, ref custom);
            DesktopSession.ResumeFormAwaitsOnThisThread();
            var ribbon = new PowerPointHost.RibbonHost(new PowerPointHost.AddInLoader(connect), () => app.ActiveWindow);
            ribbon.Build("<customUI onLoad='Ribbon_OnLoad'><ribbon><tabs><tab id='t'><group id='g'>"
                + "<labelControl id='lblTwoShapeGap' getLabel='LblTwoShapeGap_GetLabel'/></group></tab></tabs></ribbon></customUI>");

            // The label follows the selection as the ribbon re-reads it.
            Select(app, a, b);
            System.Windows.Forms.Application.DoEvents();
            string text = string.Join(" ", All<Label>(ribbon.Tabs).Select(l => l.Text));
            // The add-in is disconnected before the asserts, so a failed check still leaves it
            // shut down.
            connect.OnDisconnection(NetOffice.Tools.Native.ext_DisconnectMode.ext_dm_HostShutdown, ref custom);

            Assert.Contains("25.4 mm", text);
            Assert.Contains("50.8 mm", text);
        }

        [Fact]
        public void SmartSelect_FormSelectsShapesWithTheReferenceFill()
        {
            var app = TestSlide.NewApp();
            // Office RGB keeps red in the low byte, so 0x0000FF is red and 0xFF0000 is blue. The
            // two red shapes differ in size, so only their fill can match.
            var red1 = Rect(app, 10, 10, 50, 50, 0x0000FF);
            var red2 = Rect(app, 100, 10, 80, 80, 0x0000FF);
            Rect(app, 200, 10, 50, 50, 0xFF0000);
            Select(app, red1);

            using (new ModalOk())
            using (var form = new SmartSelectionForm(app))
            {
                form.Show();
                // Every criterion is cleared and only solid fill is ticked, so size and position
                // play no part.
                foreach (var box in All<CheckBox>(form)) box.Checked = false;
                Field<CheckBox>(form, "_chkSolidFill").Checked = true;
                // The button is found by whichever of its two labels UiText returns for the
                // current language.
                All<Button>(form).Single(b => b.Text == UiLanguageStore.UiText("选中具有同样属性的形状", "Select matching shapes")).PerformClick();
            }

            Assert.Equal(new[] { red1.Id, red2.Id }, Selected(app).Select(s => s.Id).OrderBy(i => i));
        }

        [Theory]
        [InlineData((int)ShapeVisibilityMode.HideSelection, 1, "F T T")]
        [InlineData((int)ShapeVisibilityMode.HideOthers, 2, "T F F")]
        public void HideShow_HidesSelectionOrOthers(int modeValue, int changed, string visible)
        {
            var mode = (ShapeVisibilityMode)modeValue;
            var app = TestSlide.NewApp();
            var a = Rect(app, 10, 10, 20, 20);
            Rect(app, 40, 10, 20, 20);
            Rect(app, 70, 10, 20, 20);
            Select(app, a);

            Assert.Equal(changed, ShapeVisibilityService.Apply(app, mode));

            Assert.Equal(visible, string.Join(" ", Shapes(app).Select(s => s.Visible == MsoTriState.msoTrue ? "T" : "F")));
        }

        [Fact]
        public void HideShow_HideOthersKeepsTheSelectedGroupVisible()
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 10, 10, 20, 20);
            var b = Rect(app, 40, 10, 20, 20);
            var c = Rect(app, 70, 10, 20, 20);
            var group = TestSlide.Of(app).Shapes.Range(new object[] { a.Name, b.Name }).Group();
            // The group itself is selected, so both its members count as selected and only c is
            // hidden.
            Select(app, group);

            ShapeVisibilityService.Apply(app, ShapeVisibilityMode.HideOthers);

            Assert.Equal(new[] { MsoTriState.msoTrue, MsoTriState.msoTrue, MsoTriState.msoFalse }, new[] { a.Visible, b.Visible, c.Visible });
        }

        [Fact]
        public void HideShow_ShowAllHiddenShowsEveryHiddenShape()
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 10, 10, 20, 20);
            var b = Rect(app, 40, 10, 20, 20);
            a.Visible = MsoTriState.msoFalse;
            b.Visible = MsoTriState.msoFalse;

            Assert.Equal(2, ShapeVisibilityService.Apply(app, ShapeVisibilityMode.ShowAllHidden));
            Assert.All(Shapes(app), s => Assert.Equal(MsoTriState.msoTrue, s.Visible));
        }

        [Fact]
        public void GroupInnerMove_ArrowMovesOnlyTheSelectedChild()
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 10, 10, 20, 20);
            var b = Rect(app, 50, 10, 20, 20);
            var group = TestSlide.Of(app).Shapes.Range(new object[] { a.Name, b.Name }).Group();
            a.Select();

            // ShowForApp returns without waiting for the form to close, so the form is fetched
            // from OpenForms.
            GroupInnerMoveForm.ShowForApp(null, app);
            var form = System.Windows.Forms.Application.OpenForms.OfType<GroupInnerMoveForm>().Single();
            Field<NumericUpDown>(form, "_numStep").Value = 5m;
            // A step of 5 moves a from (10,10) to (15,15), while b stays at 50 and the group keeps
            // both members.
            All<Button>(form).Single(x => x.Text == "→").PerformClick();
            All<Button>(form).Single(x => x.Text == "↓").PerformClick();
            form.Close();

            Assert.Equal(15f, a.Left, 3);
            Assert.Equal(15f, a.Top, 3);
            Assert.Equal(50f, b.Left, 3);
            Assert.Equal(2, group.GroupItems.Count);
        }

        [Fact]
        public void Fillet_RoundsARectangleInPlace()
        {
            var app = TestSlide.NewApp();
            var r = Rect(app, 10, 10, 100, 50);
            Select(app, r);

            // Fillet 0.5 on all vertices is expected to turn the 100x50 rectangle into a rounded
            // one whose first adjustment lies between 0.2 and 0.35.
            Assert.Equal(1, ShapeFilletService.Apply(app, 0.5f, ShapeFilletScope.AllVertices));

            Assert.Equal(MsoAutoShapeType.msoShapeRoundedRectangle, r.AutoShapeType);
            Assert.InRange(r.Adjustments[1], 0.2f, 0.35f);
        }

        [Fact]
        public void Trail_DialogOkAddsGhostCopiesBehindTheShape()
        {
            var app = TestSlide.NewApp();
            var r = Rect(app, 300, 200, 60, 60);
            Select(app, r);

            using (new ModalOk())
                ShapeTrailService.RunWithDialog(app);

            var group = Assert.Single(Shapes(app));
            var items = group.GroupItems.Cast<Shape>().ToList();
            Assert.Contains(items, s => s.Id == r.Id);
            // Ghosts are told apart by the trail tag set to 1, and each is expected to lie left of
            // the shape and be narrower.
            var ghosts = items.Where(s => s.Tags["EVNERIA_SHAPE_TRAIL"] == "1").ToList();
            Assert.NotEmpty(ghosts);
            Assert.All(ghosts, g => Assert.True(g.Left < r.Left && g.Width < r.Width));
        }

        [Theory]
        [InlineData((int)ShapeUniformSizeService.ShapeUnifyKind.Size, 80f, 40f)]
        [InlineData((int)ShapeUniformSizeService.ShapeUnifyKind.Width, 80f, 20f)]
        [InlineData((int)ShapeUniformSizeService.ShapeUnifyKind.Height, 160f, 40f)]
        public void Unify_MatchesTheFirstSelectedShape(int kindValue, float w, float h)
        {
            var kind = (ShapeUniformSizeService.ShapeUnifyKind)kindValue;
            var app = TestSlide.NewApp();
            var template = Rect(app, 10, 10, 80, 40);
            var target = Rect(app, 200, 10, 40, 10);
            Select(app, template, target);

            // The template is the first selected shape and is not counted, so one shape changes.
            Assert.Equal(1, ShapeUniformSizeService.ApplyUnify(app, kind));

            Assert.Equal(w, target.Width, 2);
            Assert.Equal(h, target.Height, 2);
        }

        [Fact]
        public void Unify_FillCopiesTheTemplateColour()
        {
            var app = TestSlide.NewApp();
            var template = Rect(app, 10, 10, 80, 40, 0x00AA00);
            var target = Rect(app, 200, 10, 40, 10, 0x0000FF);
            Select(app, template, target);

            Assert.Equal(1, ShapeUniformSizeService.ApplyUnify(app, ShapeUniformSizeService.ShapeUnifyKind.Fill));

            // The colour is compared as an int against the template's 0x00AA00.
            Assert.Equal(0x00AA00, target.Fill.ForeColor.RGB);
        }

        [Fact]
        public void SquareSummary_DialogOkDrawsTheDiagram()
        {
            var app = TestSlide.NewApp();

            using (new ModalOk())
                SquareSummaryDiagramService.RunWithDialog(app);

            var group = Assert.Single(Shapes(app));
            Assert.Equal(MsoShapeType.msoGroup, group.Type);
            Assert.True(group.GroupItems.Count >= 4);
            // The diagram is expected as one group of at least four shapes, centred at x 480.
            Assert.Equal(480f, group.Left + group.Width / 2, 0);
        }

        [Fact]
        public void Taiji_DialogOkDrawsAGroupOfFishAndEyes()
        {
            var app = TestSlide.NewApp();

            using (new ModalOk(f =>
            {
                // The callback given to ModalOk sets radius 60 and grouping on; the group's 120 pt
                // width is twice that radius.
                Field<NumericUpDown>(f, "_numRadius").Value = 60m;
                Field<CheckBox>(f, "_chkGroup").Checked = true;
            }))
                TaijiDiagramService.RunWithDialog(app);

            var group = Assert.Single(Shapes(app));
            Assert.Equal(MsoShapeType.msoGroup, group.Type);
            Assert.Equal(120f, group.Width, 0);
            Assert.True(group.GroupItems.Count >= 4);
        }

        [Theory]
        [InlineData((int)ShapeEdgeAlignMode.PackLeft, "10,0 60,0 90,0")]
        [InlineData((int)ShapeEdgeAlignMode.PackTop, "10,0 200,50 400,70")]
        [InlineData((int)ShapeEdgeAlignMode.MiddleHorizontal, "10,0 35,0 50,0")]
        [InlineData((int)ShapeEdgeAlignMode.DistributeCenterHorizontal, "10,0 215,0 400,0")]
        public void EdgeAlign_MovesShapesAgainstTheirNeighbour(int modeValue, string expected)
        {
            var mode = (ShapeEdgeAlignMode)modeValue;
            var app = TestSlide.NewApp();
            var a = Rect(app, 10, 0, 50, 50);
            var b = Rect(app, 200, 30, 30, 20);
            var c = Rect(app, 400, 60, 50, 40);
            // All tops are reset to 0. PackTop instead staggers them at 0, 30 and 60, and the
            // distribute case moves b to x 100.
            b.Top = 0; c.Top = 0;
            if (mode == ShapeEdgeAlignMode.PackTop) { b.Top = 30; c.Top = 60; }
            if (mode == ShapeEdgeAlignMode.DistributeCenterHorizontal) { b.Left = 100; }
            Select(app, a, b, c);

            Assert.Equal(3, ShapeEdgeAlignService.Apply(app, mode));

            // Shapes a, b and c are 50, 30 and 50 wide. PackLeft butts b at 60 and c at 90.
            // PackTop puts b at a's bottom, 50, and c at 50 + 20 = 70. MiddleHorizontal puts each
            // left edge on the previous shape's centre, 35 and then 35 + 15 = 50. The distribute
            // case centres b midway between 35 and 425, at 230, which gives left 215.
            Assert.Equal(expected, string.Join(" ", new[] { a, b, c }.Select(s => $"{s.Left:0},{s.Top:0}")));
        }

        [Fact]
        public void LayerReorder_ByOrderInvertAndSmartRestackTheSelection()
        {
            var app = TestSlide.NewApp();
            var small = Rect(app, 300, 10, 10, 10);
            var big = Rect(app, 10, 10, 90, 90);
            var mid = Rect(app, 150, 10, 40, 40);
            Select(app, small, big, mid);

            Assert.Equal(3, LayerReorderService.ApplySmartReorder(app, LayerReorderSmartMode.PositionLeftToRight));
            // Shapes lists from back to front, so left to right puts big (x 10) at the back and
            // small (x 300) in front.
            Assert.Equal(new[] { big.Id, mid.Id, small.Id }, Shapes(app).Select(s => s.Id));

            Assert.Equal(3, LayerReorderService.ApplySmartReorder(app, LayerReorderSmartMode.SizeLargeToSmall));
            // By size, the expected order from the back is small, mid, big.
            Assert.Equal(new[] { small.Id, mid.Id, big.Id }, Shapes(app).Select(s => s.Id));

            Assert.Equal(3, LayerReorderService.ApplyQuickReorder(app, LayerReorderQuickMode.LayerOrder));
            // Quick reorder by layer order leaves that stacking as it is, yet still reports three
            // shapes.
            Assert.Equal(new[] { small.Id, mid.Id, big.Id }, Shapes(app).Select(s => s.Id));
        }

        [Fact]
        public void LayerReorder_DepthPutsTheHighestBodyInFrontOrBehindWhenInverted()
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 0, 0, 40, 40);
            var b = Rect(app, 50, 0, 40, 40);
            var c = Rect(app, 100, 0, 40, 40);
            a.ThreeD.Z = 30f; b.ThreeD.Z = 10f; c.ThreeD.Z = 20f;
            Select(app, a, b, c);

            Assert.Equal(3, LayerReorderService.ApplyQuickReorder(app, LayerReorderQuickMode.DepthCoordinate));
            // With Z values of 30, 10 and 20, the highest, a, ends in front, and inverting puts it
            // at the back.
            Assert.Equal(new[] { b.Id, c.Id, a.Id }, Shapes(app).Select(s => s.Id));
            Assert.Equal(3, LayerReorderService.ApplyQuickReorder(app, LayerReorderQuickMode.DepthCoordinateInverted));
            Assert.Equal(new[] { a.Id, c.Id, b.Id }, Shapes(app).Select(s => s.Id));
        }

        [Fact]
        public void LayerStep_FrontBackForwardBackward()
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 0, 0, 10, 10);
            var b = Rect(app, 0, 0, 10, 10);
            var c = Rect(app, 0, 0, 10, 10);
            // Order names each shape a, b or c from back to front.
            string Order() => string.Join("", Shapes(app).Select(s => s == a ? "a" : s == b ? "b" : "c"));

            Select(app, a);
            Assert.Equal(1, LayerReorderService.BringSelectionToFront(app));
            // Traced from a b c: moving a to the front gives b c a, and one step back gives b a c.
            // Moving c to the back gives c b a, and one step forward gives b c a.
            Assert.Equal("bca", Order());
            Assert.Equal(1, LayerReorderService.SendSelectionBackward(app));
            Assert.Equal("bac", Order());
            Select(app, c);
            Assert.Equal(1, LayerReorderService.SendSelectionToBack(app));
            Assert.Equal("cba", Order());
            Assert.Equal(1, LayerReorderService.BringSelectionForward(app));
            Assert.Equal("bca", Order());
        }

        [Fact]
        public void SuperConvert_LineToShapeAndBack()
        {
            var app = TestSlide.NewApp();
            var line = TestSlide.Of(app).Shapes.AddLine(10, 10, 200, 60);
            line.Line.Weight = 6f;
            Select(app, line);

            // The 190x50 line, 6 pt thick, becomes a filled shape. It then turns back into an
            // unfilled stroke whose weight and bounding box stay near the original.
            Assert.Equal(1, SuperConvertService.ConvertLinesToShapes(app));
            var shape = Assert.Single(Shapes(app));
            Assert.NotEqual(MsoShapeType.msoLine, shape.Type);

            Select(app, shape);
            Assert.Equal(1, SuperConvertService.ConvertShapesToLines(app));
            var stroke = Assert.Single(Shapes(app));
            Assert.Equal(MsoTriState.msoFalse, stroke.Fill.Visible);
            Assert.InRange(stroke.Line.Weight, 3f, 7f);
            Assert.InRange(stroke.Width, 180f, 200f);
            // The bar is turned along the line, and so is the stroke made from it.
            Assert.InRange(stroke.Height, 45f, 55f);
        }

        [Fact]
        public void GroupInnerSelect_SelectsGroupMembersWithTheSameFill()
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 10, 10, 20, 20, 0x0000FF);
            var b = Rect(app, 50, 10, 30, 30, 0x0000FF);
            var c = Rect(app, 90, 10, 20, 20, 0x00FF00);
            TestSlide.Of(app).Shapes.Range(new object[] { a.Name, b.Name, c.Name }).Group();
            a.Select();

            // Group members are matched by fill against a, the selected child; c's different fill
            // leaves two matches.
            Assert.Equal(2, GroupInnerEditService.SelectMatching(app, GroupInnerSelectMode.FillColor));

            Assert.Equal(new[] { a.Id, b.Id }, Selected(app).Select(s => s.Id).OrderBy(i => i));
        }

        [Fact]
        public void RingArrow_DialogOkDrawsTaggedSegments()
        {
            var app = TestSlide.NewApp();

            using (new ModalOk())
                RingArrowService.RunWithDialog(app);

            var group = Assert.Single(Shapes(app));
            Assert.Equal(MsoShapeType.msoGroup, group.Type);
            Assert.Equal(4, group.GroupItems.Count);
            // The width must lie between 220 pt and 8 cm in points, 8 × 72 / 2.54 ≈ 226.8, plus
            // 0.5 pt of slack.
            Assert.InRange(group.Width, 220f, 8f * 72f / 2.54f + 0.5f);
        }
    }
}
