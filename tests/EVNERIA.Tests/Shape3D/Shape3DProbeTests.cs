/*
 * Covers the pose probe's numbers and text, and the vertex-break tool on a rectangle and on a
 * straight line. The probe reads the selected shape's 3D settings and formats one report per
 * shape. Vertex break replaces the selected shape with its pieces.
 */
using System.Linq;
using EVNERIA.Services.Shape3D;
using Microsoft.Office.Core;
using Xunit;
using static EVNERIA.Tests.Shape3D.Shape3DTestKit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Shape3D
{
    public class Shape3DProbeTests
    {
        [Fact]
        public void PoseProbe_ReportsAnglesHeightsAndLocalAxes()
        {
            var app = TestSlide.NewApp();
            var a = AddBox(TestSlide.Of(app), 100, 100, depth: 30);
            a.ThreeD.BevelTopDepth = 6;
            a.ThreeD.BevelBottomDepth = 4;
            // A quarter turn about Z and a 5 pt lift give the angle and the Z value the text must
            // show.
            a.ThreeD.RotationZ = 90;
            a.ThreeD.Z = 5;
            Select(a);

            var reports = Shape3DPoseProbe.ProbeSelection(app);
            var text = Shape3DPoseProbe.FormatReports(reports);

            var r = Assert.Single(reports);
            Assert.Equal(20f, r.HalfHeight3D, 2);   // (30 + 6 + 4) / 2
            // A quarter turn about Z takes the local X axis onto slide-down (+Y).
            Assert.Equal(0f, r.LocalAxisX.X, 3);
            Assert.Equal(1f, r.LocalAxisX.Y, 3);
            Assert.Contains("RZ=90°", text);
            Assert.Contains("距底边Z=5pt Depth=30", text);
        }

        [Fact]
        public void VertexBreak_SplitsARectangleIntoFourSeparateEdges()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var rect = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 100, 200, 100);
            Select(rect);

            // Each of the rectangle's four sides becomes its own shape, and the rectangle itself
            // is removed.
            Assert.True(LineScissorSession.TryExecuteVertexBreakOnSelection(app));

            var pieces = slide.Shapes.Cast<Shape>().ToList();
            Assert.Equal(4, pieces.Count);
            Assert.DoesNotContain(rect, pieces);
        }

        [Fact]
        public void VertexBreak_OnATwoPointLine_CutsItInTwoAtTheMiddle()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Select(slide.Shapes.AddLine(100, 100, 300, 100));

            // A line with only two points has no inner vertex, so it is cut at its midpoint, x =
            // 200.
            Assert.True(LineScissorSession.TryExecuteVertexBreakOnSelection(app));

            var pieces = slide.Shapes.Cast<Shape>().OrderBy(s => s.Left).ToList();
            Assert.Equal(2, pieces.Count);
            // Sorted by left, the 200 pt line splits into pieces from 100 to 200 and from 200 to
            // 300.
            Assert.Equal(100f, pieces[0].Width, 1);
            Assert.Equal(200f, pieces[1].Left, 1);
        }
    }
}
