using System;
using System.Linq;
using EVNERIA.Services.CoreShell;
using Microsoft.Office.Core;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Builders
{
    [Collection("Builders")]
    public class CoreShellTests
    {
        /// <summary>The ribbon job with the dialog confirmed as it opens: shell body, both cut faces, the inner wall and the core, grouped at the slide centre and selected.</summary>
        [Fact]
        public void CoreShell_DialogConfirmed_GroupsBodyFacesWallAndCore()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // A main window, as the host gives PowerPoint's: the job raises it (user32) before adding shapes.
            app.HWND = 1;
            CoreShellStyleStore.Save(CoreShellStyleStore.CreateDefault());

            using (new ModalAnswerer(f => ModalAnswerer.Click(f, "生成")))
                CoreShellBuilderService.RunWithDialog(app);

            Shape icon = app.ActiveWindow.Selection.ShapeRange[1];
            Assert.Equal("ALVOFEN-CoreShell", icon.Name);
            Assert.Equal(MsoShapeType.msoGroup, icon.Type);
            Assert.Equal(new[] { "ALVOFEN-CS-Body", "ALVOFEN-CS-HeartL0", "ALVOFEN-CS-HeartR0", "ALVOFEN-CS-Orange", "ALVOFEN-CS-Core" },
                icon.GroupItems.Cast<Shape>().Select(s => s.Name));
            Assert.Equal(0xD59B5B, icon.GroupItems[1].Fill.ForeColor.RGB);
            Assert.Equal(slide.Master.Width / 2, icon.Left + icon.Width / 2, 0);
            Assert.Equal(200f, icon.Width, 0);
        }

        [Fact]
        public void CoreShell_ShellOnlyThreeLayers_HasAFacePairPerLayerAndNoCore()
        {
            var app = TestSlide.NewApp();
            var options = new CoreShellOptions { Content = CoreShellContentKind.ShellOnly, ShellLayerCount = 3, GroupAfterGenerate = false };

            CoreShellBuilderService.GenerateOnSlide(app, TestSlide.Of(app), options);

            var names = TestSlide.Of(app).Shapes.Cast<Shape>().Select(s => s.Name).ToArray();
            Assert.Equal(8, names.Length);
            Assert.Equal(3, names.Count(n => n.StartsWith("ALVOFEN-CS-HeartL", StringComparison.Ordinal)));
            Assert.DoesNotContain("ALVOFEN-CS-Core", names);
        }

        /// <summary>The notch runs from the top clockwise by the style's aperture (y grows downward).</summary>
        [Theory]
        [InlineData("Quarter", 90f)]
        [InlineData("Eighth", 45f)]
        [InlineData("Convex", 120f)]
        public void CoreShell_NotchFollowsStyleAperture(string style, float apertureDeg)
        {
            var options = new CoreShellOptions { Style = (CoreShellStyleKind)Enum.Parse(typeof(CoreShellStyleKind), style) };

            var g = CoreShellGeometry.Resolve(options, 0f, 0f);

            Assert.Equal(apertureDeg, CoreShellGeometry.ResolveApertureDeg(options), 1);
            AssertAtAngle(g.ShellBodyPoints[0], 100f, 0f);
            Assert.Equal((0f, 0f), g.ShellBodyPoints[1]);
            AssertAtAngle(g.ShellBodyPoints[2], 100f, apertureDeg);
        }

        private static void AssertAtAngle((float X, float Y) p, float r, float degClockwiseFromTop)
        {
            double rad = degClockwiseFromTop * Math.PI / 180;
            Assert.Equal(r * Math.Sin(rad), p.X, 1);
            Assert.Equal(-r * Math.Cos(rad), p.Y, 1);
        }
    }
}
