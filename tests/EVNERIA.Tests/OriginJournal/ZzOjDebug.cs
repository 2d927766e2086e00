using System;
using System.Linq;
using EVNERIA.Services;
using Microsoft.Office.Core;
using Xunit;
using Xunit.Abstractions;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
namespace EVNERIA.Tests.OriginJournal
{
    public class ZzOjDebug
    {
        private readonly ITestOutputHelper _o;
        public ZzOjDebug(ITestOutputHelper o) { _o = o; }
        void Dump(Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            foreach (var s in OjKit.AllLeaves(slide))
                _o.WriteLine($"{s.Name} {s.Type} L{s.Left:0.#} T{s.Top:0.#} W{s.Width:0.#} H{s.Height:0.#} R{s.Rotation} '{(s.HasTextFrame == MsoTriState.msoTrue ? s.TextFrame.TextRange.Text : "")}' grp={(s.Type==MsoShapeType.msoGroup)}");
            foreach (Shape s in slide.Shapes) _o.WriteLine("TOP " + s.Name + " " + s.Type);
        }
        [Theory]
        [InlineData("Raman|shift|(cm|-1|)", "Intensity (a.u.)")]
        [InlineData("Raman|shift|(cm⁻¹)", "Raman intensity|(a.u.)")]
        [InlineData("Specific capacity|(mAh g|-1|)", "Voltage|(V)")]
        [InlineData("Time (h)", "Potential|(V vs. Li/Li)")]
        [InlineData("Time|(s)", "Intensity|(a.u.)")]
        public void Dbg2(string x, string y)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            OjKit.OriginGraph(slide, x.Split('|'), y.Split('|')).Select();
            var ctx = ShapePictureHelper.CollectSelectedShapes(app);
            _o.WriteLine("merged " + OriginAxisTitleMergeService.MergeAxisTitlesOnSlide(slide, ctx));
            OriginAxisTitleMergeService.FinalizeImportedAxisTitleLayoutOnShapes(slide, ctx);
            foreach (var s in OjKit.AllLeaves(slide).Where(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.HasText == MsoTriState.msoTrue && s.TextFrame.TextRange.Text.Length > 3))
            {
                var tr = s.TextFrame.TextRange;
                var sup = string.Concat(Enumerable.Range(1, tr.Text.Length).Select(i => tr.Characters(i, 1).Font.Superscript == MsoTriState.msoTrue ? "^" : "."));
                _o.WriteLine($"'{tr.Text}' {sup} size={tr.Font.Size}");
            }
        }
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Dbg(bool split)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            (split ? OjKit.OriginGraph(slide, new[] { "Time", "(s)" }, new[] { "Intensity", "(a.u.)" }) : OjKit.OriginGraph(slide, new[] { "Time (s)" }, new[] { "Intensity (a.u.)" })).Select();
            var ctx = ShapePictureHelper.CollectSelectedShapes(app);
            _o.WriteLine("ctx " + ctx.Count);
            Dump(slide);
            _o.WriteLine("peek " + OriginAxisTitleMergeService.PeekAxisTitleFragmentCount(ctx));
            _o.WriteLine("peekH " + OriginAxisTitleMergeService.PeekHorizontalAxisTitleFragmentCount(ctx));
            _o.WriteLine("peekV " + OriginAxisTitleMergeService.PeekVerticalAxisTitleFragmentCount(ctx));
            _o.WriteLine("merged " + OriginAxisTitleMergeService.MergeAxisTitlesOnSlide(slide, ctx));
            Dump(slide);
        }
    
        [Fact]
        public void DbgEmf()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dbg.emf");
            new EmfWriter()
                .Pen(0, 1).NullBrush().Rectangle(80, 20, 380, 220)
                .Line(80, 120, 86, 120)
                .Polyline16(90, 200, 150, 150, 250, 100, 370, 60)
                .Font(13, 0).TextAlign(24 + 6)
                .Text(80, 240, "0").Text(230, 240, "50").Text(380, 240, "100")
                .TextAlign(24 + 2).Text(72, 224, "0").Text(72, 124, "5").Text(72, 24, "10")
                .Font(16, 0).TextAlign(24).Text(190, 275, "Time").Text(232, 275, "(s)")
                .Font(16, 900).TextAlign(24 + 6).Text(30, 120, "Intensity (a.u.)")
                .Save(path, 400, 300);
            var pic = slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, 10, 10);
            _o.WriteLine($"pic {pic.Width}x{pic.Height}");
            var parts = EmfBreakApartService.BreakApartToEditableShapes(pic);
            _o.WriteLine("parts " + parts.Count);
            Dump(slide);
            var r = OriginAxisTitleMergeService.MergeAxisTitlesForImportedParts(slide, parts);
            _o.WriteLine("merged " + r.MergedCount + " shapes " + r.Shapes.Count);
            Dump(slide);
        }
    }
}
