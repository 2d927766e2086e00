using System;
using System.Linq;
using EVNERIA.Services.Spiral;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Builders
{
    [Collection("Builders")]
    public class SpiralTests
    {
        /// <summary>Spiral job with a 12 pt ball selected and the dialog confirmed on the stored style.</summary>
        private static Shape[] ArrayBall(SpiralToolOptions stored, out Shape template)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            SpiralToolStyleStore.Save(stored);
            template = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 100, 100, 12, 12);
            template.Select();

            using (new ModalAnswerer())
                SpiralToolService.RunWithDialog(app);

            Shape group = app.ActiveWindow.Selection.ShapeRange[1];
            Assert.Equal(MsoShapeType.msoGroup, group.Type);
            return group.GroupItems.Cast<Shape>().ToArray();
        }

        /// <summary>Two turns at density 1 give 73 copies of the selection, seen from the top on a circle of the 33 pt radius around it.</summary>
        [Fact]
        public void Spiral_SelectedShape_CopiesAlongHelixAroundIt()
        {
            var copies = ArrayBall(new SpiralToolOptions(), out var template);

            Assert.Equal(73, copies.Length);
            Assert.All(copies, c => Assert.Equal(33.0, Math.Sqrt(Math.Pow(c.Left + c.Width / 2 - 106, 2) + Math.Pow(c.Top + c.Height / 2 - 106, 2)), 0));
            Assert.Equal(100f, template.Left);
        }

        /// <summary>Copies shrink linearly from the start to the end size along the path.</summary>
        [Fact]
        public void Spiral_SizeDecay_ShrinksCopiesTowardsTheEnd()
        {
            var copies = ArrayBall(new SpiralToolOptions { Turns = 1f, EndSizePercent = 50f }, out _);

            Assert.Equal(37, copies.Length);
            Assert.Equal(12f, copies.First().Width, 1);
            Assert.Equal(9f, copies[18].Width, 1);
            Assert.Equal(6f, copies.Last().Width, 1);
        }
    }
}
