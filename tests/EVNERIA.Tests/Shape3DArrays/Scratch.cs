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
            var t = new Timer { Interval = 300 };
            t.Tick += (s, e) =>
            {
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                if (f == null) return;
                t.Stop();
                try { before?.Invoke(f); } catch (Exception ex) { Console.WriteLine("before: " + ex); }
                if (f.AcceptButton is Button b) b.PerformClick(); else { f.DialogResult = DialogResult.OK; }
                if (f.Visible) f.DialogResult = DialogResult.Cancel;
            };
            t.Start();
        }

        void Try(string name, Func<object> run)
        {
            try { var r = run(); _out.WriteLine(name + ": OK " + r); }
            catch (Exception ex) { _out.WriteLine(name + ": FAIL " + ex); }
        }

        [Fact]
        public void Dialogs()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var hub = Kit.Ball(slide, 300, 200, 120);
            var spike = Kit.Box(slide, 50, 50, 10);
            Kit.Select(slide, spike, hub);
            AutoOk(); Try("orbit", () => { var ok = EVNERIA.Shape3DOrbitDistributionForm.TryShow(null, app, Shape3DArrayExtendedService.OrbitAxis.Y, out var o); return ok + " " + o?.Axis + " " + o?.Count; });
            AutoOk(); Try("path", () => { var ok = EVNERIA.Shape3DPathDistributionForm.TryShow(null, app, out var o); return ok + " " + o?.Count; });
            AutoOk(); Try("adv", () => { var ok = Shape3DArrayOptionsForm.TryShow(null, out var o); return ok + " " + o?.CountX; });
            AutoOk(); Try("quick", () => { var ok = Shape3DArrayQuickOptionsForm.TryShow(null, out var o); return ok + " " + o?.Scale; });
            AutoOk(); Try("prog", () => { var ok = Shape3DProgressiveDistributionForm.TryShow(null, app, out var o); return ok + " " + o?.Count; });
            AutoOk(); Try("sphere", () => { var ok = Shape3DSphereDistributionForm.TryShow(null, app, out var o); return ok + " " + o?.Count; });
            AutoOk(); Try("mesh", () => { var ok = Shape3DMeshDistributionForm.TryShow(null, app, EVNERIA.Services.Shape3D.Mesh.MeshDistributionMode.Surface, 12, out var o); return ok + " " + o?.Count; });
            AutoOk(); Try("spikedbg", () => { var ok = SpikeNormalOrientDebugForm.TryShow(null, app, out var o); return ok + " " + o?.Count; });
            AutoOk(); Try("rotexp", () => { var ok = Shape3DRotationExportForm.TryShow(null, app, out var o); return ok + " " + o?.FrameCount; });
            hub.Select();
            AutoOk(); Try("spkgrow", () => { var ok = SphereSpikeGrowthExportForm.TryShow(null, app, out var o); return ok + " " + o?.Mode; });
            AutoOk(); Try("sweep", () => { var ok = CurveSweepOptionsForm.TryShow(app, out var o); return ok + " " + o?.Mode; });
            Try("latheopts", () => { LatheRevolveOptionsForm.Open(app, (o, a) => { }); return Application.OpenForms.Count; });
            Try("lathestep", () => { LatheRevolveStepForm.Open(app); return Application.OpenForms.Count; });
            Try("sweepstep", () => { CurveSweepStepForm.Open(app, new CurveSweepOptions()); return Application.OpenForms.Count; });
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        }
    }
}
