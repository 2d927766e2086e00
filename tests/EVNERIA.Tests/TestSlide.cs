using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Tests
{
    /// <summary>A PowerPoint stand-in with one presentation of one blank 16:9 slide, as the host starts.</summary>
    internal static class TestSlide
    {
        public static Application NewApp()
        {
            var app = new Application();
            app.Presentations.Add().Slides.Add(1, PpSlideLayout.ppLayoutBlank);
            return app;
        }

        public static Slide Of(Application app) => app.ActiveWindow.View.Slide;
    }
}
