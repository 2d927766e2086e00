using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.BuiltinModeler;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Builders
{
    [Collection("Builders")]
    public class BuiltinModelerTests
    {
        private static Slide RunWithMode(int modeIndex, out ModalAnswerer answers)
        {
            var app = TestSlide.NewApp();
            using (answers = new ModalAnswerer(f =>
            {
                ModalAnswerer.All<ComboBox>(f)[0].SelectedIndex = modeIndex;
                ModalAnswerer.Click(f, "生成");
            }))
                BuiltinModelerService.RunWithDialog(app);
            return TestSlide.Of(app);
        }

        /// <summary>Rough sphere (the dialog's default mode): the body sphere and 64 darker bumps around it, grouped.</summary>
        [Fact]
        public void BuiltinModeler_RoughSphere_GroupsBodyAndBumps()
        {
            var slide = RunWithMode(1, out _);

            var group = slide.Shapes.Cast<Shape>().Single();
            var ovals = group.GroupItems.Cast<Shape>().ToList();
            Assert.Equal(65, ovals.Count);
            Assert.Equal(144f, ovals[0].Width);
            Assert.All(ovals.Skip(1), b => Assert.NotEqual(0x5B9BD5, b.Fill.ForeColor.RGB));
        }

        /// <summary>Relief sphere: straight-edged triangles of a displaced UV sphere, shaded by depth.</summary>
        [Fact]
        public void BuiltinModeler_ReliefSphere_BuildsStraightTriangles()
        {
            var slide = RunWithMode(2, out _);

            var faces = slide.Shapes.Cast<Shape>().Single().GroupItems.Cast<Shape>().ToList();
            Assert.InRange(faces.Count, 100, 280);
            Assert.All(faces, f => Assert.Equal(4, f.Nodes.Count));
            Assert.All(faces, f => Assert.All(f.Nodes.Cast<ShapeNode>().Skip(1), n => Assert.Equal(MsoSegmentType.msoSegmentLine, n.SegmentType)));
            Assert.True(faces.Select(f => f.Fill.ForeColor.RGB).Distinct().Count() > 5);
        }

        [Fact]
        public void BuiltinModeler_PorousMode_IsRefusedWithoutShapes()
        {
            var slide = RunWithMode(3, out var answers);

            Assert.Equal(0, slide.Shapes.Count);
            Assert.Contains("多孔球", Assert.Single(answers.Messages));
        }
    }
}
