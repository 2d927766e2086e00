/*
 * Checks the rules and refusals of the shape tools against live PowerPoint slides. Each slide test
 * builds shapes with TestSlide and the shared kit's Rect, Select, Selected and Shapes helpers,
 * then calls one service. It asserts on the count the service returns, on the shapes' resulting
 * properties, or on an InvalidOperationException for a selection that is too small. Some refusal
 * tests also check that the refused call left the slide unchanged. The option tests call Normalize
 * directly, without a slide, and pin down how out-of-range values are clamped or mapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Models;
using EVNERIA.Services;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using static EVNERIA.Tests.ShapeTools.ShapeToolsKit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.ShapeTools
{
    /// <summary>Rules and error paths the «shape_tools» jobs rest on.</summary>
    public class ShapeToolsRuleTests
    {
        /// <summary>
        /// Shape a spans 28 to 100 pt. With b at 172 the gap is 72 pt, one inch, so 25.4 mm. With b
        /// at 64 the overlap is 100 - 64 = 36 pt, so 12.7 mm. At 100 the edges meet. StartsWith
        /// lets the label carry more text after the part checked here.
        /// </summary>
        [Theory]
        [InlineData(172f, "横向间距 25.4 mm", "H-gap 25.4 mm")]
        [InlineData(64f, "横向重叠 12.7 mm", "H-overlap 12.7 mm")]
        [InlineData(100f, "横向接壤", "H-touch")]
        public void TwoShapeGap_TellsGapOverlapOrTouch(float leftOfB, string chinese, string english)
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 28, 100, 72, 72);
            var b = Rect(app, leftOfB, 100, 72, 72);

            Assert.True(ShapeSpacingHelper.TryRibbonLabelTwoShapes(a, b, out var text));

            Assert.StartsWith(UiLanguageStore.UiText(chinese, english), text);
        }

        /// <summary>
        /// The reference is 50 pt square. A 50.4 pt square, 0.4 pt off, still counts as the same
        /// size, so both shapes are selected. A 51 pt square, 1 pt off, does not, so only the
        /// reference is selected.
        /// </summary>
        [Theory]
        [InlineData(50.4f, 2)]
        [InlineData(51.0f, 1)]
        public void SmartSelect_SizeMatchesWithinHalfAPoint(float otherSide, int expected)
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 10, 10, 50, 50, 0x111111);
            var b = Rect(app, 100, 10, otherSide, otherSide, 0x222222);

            // The count returned includes the reference shape itself, which is why a match gives 2
            // and no match gives 1.
            Assert.Equal(expected, SmartSelectionService.SelectMatchingOnCurrentSlide(app, SmartSelectionCriterion.Size, new[] { a.Id }));
            Assert.Equal(expected == 2, Selected(app).Contains(b));
        }

        [Fact]
        public void SmartSelect_NoCriterionOrNoReferenceIsRefused()
        {
            var app = TestSlide.NewApp();
            Rect(app, 10, 10, 50, 50);

            // Both refusals are required: None is refused outright, and Size is refused when no
            // reference ids are passed.
            Assert.Throws<InvalidOperationException>(() => SmartSelectionService.SelectMatchingOnCurrentSlide(app, SmartSelectionCriterion.None));
            Assert.Throws<InvalidOperationException>(() => SmartSelectionService.SelectMatchingOnCurrentSlide(app, SmartSelectionCriterion.Size));
        }

        [Theory]
        [InlineData((int)ShapeVisibilityMode.HideSelection)]
        [InlineData((int)ShapeVisibilityMode.HideOthers)]
        public void HideShow_WithoutSelectionIsRefused(int mode)
        {
            var app = TestSlide.NewApp();
            Rect(app, 10, 10, 50, 50);

            // Both modes need a selection, and the shape is never selected here.
            Assert.Throws<InvalidOperationException>(() => ShapeVisibilityService.Apply(app, (ShapeVisibilityMode)mode));
            // The refused call must not have hidden anything.
            Assert.Equal(MsoTriState.msoTrue, Shapes(app)[0].Visible);
        }

        [Fact]
        public void EdgeAlign_NeedsTwoShapesAndDistributeThree()
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 10, 10, 50, 50);
            var b = Rect(app, 100, 10, 50, 50);
            Select(app, a);
            // Packing needs at least two shapes, so a single selected shape is refused.
            Assert.Throws<InvalidOperationException>(() => ShapeEdgeAlignService.Apply(app, ShapeEdgeAlignMode.PackLeft));
            Select(app, a, b);
            // Distributing needs at least three shapes, so two are still refused even though two
            // are enough for packing.
            Assert.Throws<InvalidOperationException>(() => ShapeEdgeAlignService.Apply(app, ShapeEdgeAlignMode.DistributeCenterHorizontal));
        }

        [Fact]
        public void LayerReorderAndUnify_NeedTwoShapes()
        {
            var app = TestSlide.NewApp();
            Select(app, Rect(app, 10, 10, 50, 50));

            // Each of the three tools needs two or more shapes, and here only one is selected.
            Assert.Throws<InvalidOperationException>(() => LayerReorderService.ApplySmartReorder(app, LayerReorderSmartMode.SizeSmallToLarge));
            Assert.Throws<InvalidOperationException>(() => LayerReorderService.ApplyQuickReorder(app, LayerReorderQuickMode.LayerOrder));
            Assert.Throws<InvalidOperationException>(() => ShapeUniformSizeService.ApplyUnify(app, ShapeUniformSizeService.ShapeUnifyKind.Size));
        }

        /// <summary>
        /// A radius of 1 cm is 72 / 2.54 ≈ 28.35 pt. With 0.5 cm the bevel is 14.17 pt, under the
        /// 100 pt short side. With 2 cm the radius would give 56.7 pt, but the 30 pt short side
        /// caps the bevel at the expected 14.4 pt.
        /// </summary>
        [Theory]
        [InlineData(0.5f, 100f, 14.17f)]
        [InlineData(2f, 30f, 14.4f)]
        public void Fillet_ThreeDShapeGetsBevelCappedByItsShorterSide(float radiusCm, float height, float bevel)
        {
            var app = TestSlide.NewApp();
            var oval = TestSlide.Of(app).Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 10, 10, 200, height);
            // Making the oval 3D is what gives it the bevel depth and inset that the test reads
            // back.
            oval.ThreeD.Visible = MsoTriState.msoTrue;
            Select(app, oval);

            // The return value counts the shapes the fillet changed.
            Assert.Equal(1, ShapeFilletService.Apply(app, radiusCm, ShapeFilletScope.PrimarySelectionOnly));

            Assert.Equal(bevel, oval.ThreeD.BevelTopDepth, 1);
            Assert.Equal(bevel, oval.ThreeD.BevelBottomInset, 1);
        }

        [Fact]
        public void Fillet_ZeroRadiusIsRefused()
        {
            var app = TestSlide.NewApp();
            Select(app, Rect(app, 10, 10, 50, 50));
            // A zero radius is refused before any shape is touched.
            Assert.Throws<InvalidOperationException>(() => ShapeFilletService.Apply(app, 0f, ShapeFilletScope.AllVertices));
        }

        [Fact]
        public void GroupInnerMove_ALoneGroupOrTopLevelShapesAreRefused()
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 10, 10, 20, 20);
            var b = Rect(app, 50, 10, 20, 20);
            var c = Rect(app, 90, 10, 20, 20);
            // Only a and b are grouped, so c stays a top-level shape on the slide.
            var group = TestSlide.Of(app).Shapes.Range(new object[] { a.Name, b.Name }).Group();

            Select(app, group);
            // Selecting the whole group is refused, because moving within a group needs shapes
            // picked inside it.
            Assert.Throws<InvalidOperationException>(() => GroupInnerEditService.MoveSelection(app, 5f, 0f));
            Select(app, c);
            // A top-level shape outside any group is refused as well.
            Assert.Throws<InvalidOperationException>(() => GroupInnerEditService.MoveSelection(app, 5f, 0f));
            // A zero offset returns 0 instead of throwing, even though the same top-level
            // selection is refused for a real move, and c stays where it was.
            Assert.Equal(0, GroupInnerEditService.MoveSelection(app, 0f, 0f));
            Assert.Equal(90f, c.Left);
        }

        [Fact]
        public void GroupInnerSelect_SizeComparesWidthAndHeight()
        {
            var app = TestSlide.NewApp();
            var a = Rect(app, 10, 10, 20, 20, 0x0000FF);
            var b = Rect(app, 50, 10, 20, 20, 0x00FF00);
            // c has the same colour as a but is 10 pt taller, so only its size tells them apart.
            var c = Rect(app, 90, 10, 20, 30, 0x0000FF);
            TestSlide.Of(app).Shapes.Range(new object[] { a.Name, b.Name, c.Name }).Group();
            // Selecting a child of the group makes it the reference for matching inside the group.
            a.Select();

            // Size mode picks a and b, both 20 × 20 pt, whatever their colours. It leaves out c,
            // whose height differs, so both width and height are compared.
            Assert.Equal(2, GroupInnerEditService.SelectMatching(app, GroupInnerSelectMode.Size));
            Assert.DoesNotContain(c, Selected(app));
        }

        [Fact]
        public void Trail_CometStyleAddsOneTaggedCometBehindTheShape()
        {
            var app = TestSlide.NewApp();
            var r = Rect(app, 300, 200, 60, 60);
            // With GroupWithOriginal off, the comet stays a separate shape, so Assert.Single below
            // can find it.
            var opt = new ShapeTrailOptions { Style = ShapeTrailStyle.CometBlob, GroupWithOriginal = false };

            Assert.Equal(1, ShapeTrailService.Apply(new[] { r }, opt));

            var comet = Assert.Single(Shapes(app), s => s.Id != r.Id);
            Assert.Equal("1", comet.Tags["EVNERIA_SHAPE_TRAIL"]);
            // The comet sits to the left of the shape, which is where the test expects the trail.
            Assert.True(comet.Left < r.Left);
            // The Shapes collection follows z-order, so the original being last means it is drawn
            // in front of the comet.
            Assert.Equal(r.Id, Shapes(app).Last().Id);
        }

        [Theory]
        [InlineData(-1, 0)]
        [InlineData(1, 1)]
        [InlineData(7, 0)]
        public void Trail_NormalizeKeepsOnlyKnownStyles(int style, int expected)
        {
            // Values outside the known styles fall back to style 0: both -1 and 7 become 0, while
            // 1 is kept.
            var opt = new ShapeTrailOptions { Style = (ShapeTrailStyle)style };
            opt.Normalize();
            Assert.Equal((ShapeTrailStyle)expected, opt.Style);
        }

        [Fact]
        public void MergeResult_FoundWhenNoDocumentWindowIsOpen()
        {
            // A fresh Application is used instead of TestSlide, and the presentation is added with
            // msoFalse, so no document window exists.
            var app = new Microsoft.Office.Interop.PowerPoint.Application();
            var slide = app.Presentations.Add(MsoTriState.msoFalse).Slides.Add(1, PpSlideLayout.ppLayoutBlank);
            var a = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 10, 10, 50, 50);
            var b = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 40, 10, 50, 50);
            var before = new HashSet<int> { a.Id, b.Id };
            a.Delete();   // the merge replaced both with a new shape
            b.Delete();
            // The new shape's Id is the only one on the slide that is not in before.
            var merged = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 10, 10, 80, 50);

            // TryResolve is expected to return the new shape even though both source shapes are
            // deleted and no window is open.
            Assert.Equal(merged.Id, ShapeMergeHostHelper.TryResolve(app, slide, null, before, a, b).Id);
        }

        [Theory]
        [InlineData(300f, 50f, 9f, 280f, 40f, 8f)]
        [InlineData(5f, 3f, -1f, 20f, 8f, 0f)]
        public void TaijiOptions_NormalizeClampsRadiusEyeAndLine(float r, float eye, float line, float er, float eeye, float eline)
        {
            // These cases bound the radius to 20–280 pt, the eye size to 8–40 percent and the line
            // width to 0–8 pt.
            var o = new TaijiOptions { RadiusPt = r, EyeSizePercent = eye, LineWidthPt = line };
            o.Normalize();
            Assert.Equal((er, eeye, eline), (o.RadiusPt, o.EyeSizePercent, o.LineWidthPt));
        }

        [Theory]
        [InlineData((int)RingArrowTipStyle.Sharp, true, (int)RingArrowTipStyle.Rounded)]
        [InlineData((int)RingArrowTipStyle.Flat, true, (int)RingArrowTipStyle.Flat)]
        [InlineData((int)RingArrowTipStyle.SemiCircle, false, (int)RingArrowTipStyle.Sharp)]
        [InlineData(9, true, (int)RingArrowTipStyle.Rounded)]
        public void RingArrowOptions_RoundedCornersAndNormalizeMapTipStyles(int style, bool rounded, int expected)
        {
            var o = new RingArrowOptions { TipStyle = (RingArrowTipStyle)style };
            // Normalize runs before RoundedCorners is set, so the asserted style is the one after
            // the setter's mapping. Rounded corners turn Sharp into Rounded and leave Flat alone.
            // Turning them off turns SemiCircle into Sharp. An unknown value such as 9 ends up
            // Rounded.
            o.Normalize();
            o.RoundedCorners = rounded;
            Assert.Equal((RingArrowTipStyle)expected, o.TipStyle);
        }

        [Theory]
        [InlineData((int)DomainBlendMode.Max, 2)]
        [InlineData((int)DomainBlendMode.None, 1)]
        public void FieldDomain_SecondaryGuideOnlyWithABlendMode(int blend, int guides)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var opt = new ShapeFieldDomainOptions
            {
                Kind = RandomizeDomainKind.Rect,
                SecondaryKind = RandomizeDomainKind.Ellipse,
                BlendMode = (DomainBlendMode)blend
            };
            // An empty shape list is enough to build the domain here.
            var domain = ShapeFieldDomainEngine.Build(opt, new List<Shape>(), 0, 0, 200, 100, 0, 0, 1);

            ShapeFieldDomainEngine.DrawGuides(slide, domain);

            Assert.True(domain.IsActive);
            // Guides are found by their name prefix. A blend mode adds a guide for the secondary
            // ellipse, so Max gives 2 guides and None gives only the primary one.
            Assert.Equal(guides, Shapes(app).Count(s => s.Name.StartsWith("EVNERIA_FIELD_GUIDE")));
        }
    }
}
