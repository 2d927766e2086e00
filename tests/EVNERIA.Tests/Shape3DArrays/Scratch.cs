using System;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI;
using Xunit;
using Xunit.Abstractions;

namespace EVNERIA.Tests.Shape3DArrays
{
    [Collection("Shape3DArrays")]
    public class Scratch
    {
        private readonly ITestOutputHelper _out;
        public Scratch(ITestOutputHelper o) { _out = o; }

        static void AutoOk(Action<Form> before = null)
        {
            var t = new Timer { Interval = 300 }; int n = 0;
            t.Tick += (s, e) =>
            {
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                if (f == null) return;
                System.IO.File.AppendAllText("/tmp/s3a/scratch.txt", "modal: " + f.GetType().Name + " " + f.Text + "\n");
                t.Stop();
                var t2 = new Timer { Interval = 1500 };
                t2.Tick += (s2, e2) => { t2.Stop(); if (!f.IsDisposed && f.Visible) { System.IO.File.AppendAllText("/tmp/s3a/scratch.txt", "still open: " + f.Text + " " + string.Join("|", Application.OpenForms.Cast<Form>().Select(x => x.GetType().Name + ":" + x.Text)) + "\n"); foreach (var m in Application.OpenForms.Cast<Form>().Where(x => x.Modal && x != f).ToList()) m.Close(); f.DialogResult = DialogResult.Cancel; } };
                t2.Start();
                try { before?.Invoke(f); } catch (Exception ex) { Console.WriteLine("before: " + ex); }
                if (f.AcceptButton is Button b) b.PerformClick(); else { f.DialogResult = DialogResult.OK; }
            };
            t.Start();
        }

        void Try(string name, Func<object> run)
        {
            System.IO.File.AppendAllText("/tmp/s3a/scratch.txt", "start " + name + "\n");
            try { var r = run(); System.IO.File.AppendAllText("/tmp/s3a/scratch.txt", name + ": OK " + r + "\n"); }
            catch (Exception ex) { System.IO.File.AppendAllText("/tmp/s3a/scratch.txt", name + ": FAIL " + ex + "\n"); }
        }

        [Fact]
        public void Dialogs()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Func<Microsoft.Office.Interop.PowerPoint.Shape> box = () => Kit.Box(slide, 200, 200, 20);
            box().Select();
            AutoOk(); Try("orbit", () => { EVNERIA.Shape3DOrbitDistributionForm.TryShow(null, app, Shape3DArrayExtendedService.OrbitAxis.Y, out var o); return Shape3DArrayExtendedService.CreateOrbit(app, o); });
            var line = slide.Shapes.AddLine(50, 400, 600, 380); var b2 = box(); Kit.Select(slide, line, b2);
            AutoOk(); Try("path", () => { EVNERIA.Shape3DPathDistributionForm.TryShow(null, app, out var o); return Shape3DArrayExtendedService.CreateAlongLine(app, o); });
            box().Select();
            AutoOk(); Try("adv", () => { Shape3DArrayOptionsForm.TryShow(null, out var o); return Shape3DArrayService.CreateArray(app, o); });
            box().Select();
            AutoOk(); Try("quick", () => { Shape3DArrayQuickOptionsForm.TryShow(null, out var o); return Shape3DArrayService.CreateArray(app, o); });
            box().Select();
            AutoOk(); Try("prog", () => { Shape3DProgressiveDistributionForm.TryShow(null, app, out var o); return Shape3DArrayExtendedService.CreateProgressive(app, o); });
            var hub = Kit.Ball(slide, 300, 200, 120); var spike = Kit.Box(slide, 50, 50, 10); Kit.Select(slide, spike, hub);
            AutoOk(); Try("sphere", () => { Shape3DSphereDistributionForm.TryShow(null, app, out var o); return SphereDistributionService.CreateFromOptions(app, o) + " bind=" + o.BindHub; });
            hub.Select();
            AutoOk(); Try("spkgrow", () => { var ok = SphereSpikeGrowthExportForm.TryShow(null, app, out var o); return ok + " " + o?.Mode + " slides=" + o?.CreateSlides; });
            var hub2 = Kit.Ball(slide, 600, 200, 120); var spike2 = Kit.Box(slide, 50, 300, 10); Kit.Select(slide, spike2, hub2);
            AutoOk(); Try("mesh", () => { Shape3DMeshDistributionForm.TryShow(null, app, EVNERIA.Services.Shape3D.Mesh.MeshDistributionMode.Surface, 12, out var o); return Shape3DMeshDistributionService.CreateFromOptions(app, o); });
            var hub3 = Kit.Ball(slide, 600, 400, 80); var spike3 = Kit.Box(slide, 50, 450, 10); Kit.Select(slide, spike3, hub3);
            AutoOk(); Try("spikedbg", () => { SpikeNormalOrientDebugForm.TryShow(null, app, out var o); return o.TemplateShapeId + "/" + o.HubShapeId + " -> " + SpikeNormalOrientDebugService.Run(app, o); });
            var fb = slide.Shapes.BuildFreeform(Microsoft.Office.Core.MsoEditingType.msoEditingAuto, 100, 100);
            fb.AddNodes(Microsoft.Office.Core.MsoSegmentType.msoSegmentLine, Microsoft.Office.Core.MsoEditingType.msoEditingAuto, 250, 160);
            fb.AddNodes(Microsoft.Office.Core.MsoSegmentType.msoSegmentLine, Microsoft.Office.Core.MsoEditingType.msoEditingAuto, 400, 120);
            var path = fb.ConvertToShape(); path.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
            var prof = slide.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeOval, 20, 20, 30, 30);
            Kit.Select(slide, path, prof);
            AutoOk(); Try("sweep", () => { var ok = CurveSweepOptionsForm.TryShow(app, out var o); return ok + " " + o?.Mode + " -> " + (ok ? (o.Mode == CurveSweepMode.RodOnly ? CurveGeneratorService.SweepRodFromSelection(app, o.RodDiameterPt) : CurveGeneratorService.ProfileSweepFromOptions(app, o)) : -1); });
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        }
    }
}
