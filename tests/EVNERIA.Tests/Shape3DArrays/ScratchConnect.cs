using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EVNERIA.Services.Shape3D;
using Microsoft.Office.Core;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace EVNERIA.Tests.Shape3DArrays
{
    [Collection("Shape3DArrays")]
    public class ScratchConnect
    {
        static void Log(string s) => System.IO.File.AppendAllText("/tmp/s3a/scratch2.txt", s + "\n");

        [Fact]
        public void Callbacks()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var connect = new Connect();
            Array custom = new object[0];
            connect.OnConnection(app, NetOffice.Tools.Native.ext_ConnectMode.ext_cm_Startup, null, ref custom);
            var t = new Timer { Interval = 200 };
            t.Tick += (_, __) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    var fi = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fi != null) { Log("  msg: " + fi.GetValue(f)); f.Close(); continue; }
                    Log("  dialog: " + f.GetType().Name);
                    if (f is FileDialog || f.GetType().Name.Contains("Dialog") && f.AcceptButton == null) { f.Close(); continue; }
                    if (f.AcceptButton is Button b) b.PerformClick();
                    if (f.Visible) f.DialogResult = DialogResult.OK;
                }
            };
            t.Start();
            Action<string, Action> run = (name, prep) =>
            {
                foreach (var s in slide.Shapes.Cast<Microsoft.Office.Interop.PowerPoint.Shape>().ToList()) s.Delete();
                prep();
                Log(name);
                try
                {
                    var m = typeof(Connect).GetMethod(name);
                    m.Invoke(connect, new object[] { new PowerPointHost.RibbonControl(name, null, null) });
                    Log("  shapes after: " + slide.Shapes.Count + " :: " + string.Join(", ", slide.Shapes.Cast<Microsoft.Office.Interop.PowerPoint.Shape>().GroupBy(x => x.Type + "/" + x.AutoShapeType + "/" + System.Text.RegularExpressions.Regex.Replace(x.Name, "[0-9]+", "#") + "/vis" + (int)x.Visible).Select(g => g.Key + " x" + g.Count())));
                }
                catch (Exception ex) { Log("  EX " + ex.InnerException); }
            };
            Action box = () => Kit.Box(slide, 200, 200, 20).Select();
            Action ballSpike = () => { var h = Kit.Ball(slide, 300, 200, 120); var sp = Kit.Box(slide, 50, 50, 10); sp.Height = 40; Kit.Select(slide, sp, h); };
            run("OnShape3DArrayClick", box);
            run("OnShape3DArrayAdvancedClick", box);
            run("On3DArrayAlongLineClick", () => { var l = slide.Shapes.AddLine(50, 400, 600, 380); var b = Kit.Box(slide, 10, 10, 20); Kit.Select(slide, l, b); });
            run("On3DArrayOrbitClick", box);
            run("On3DArrayRefSphereClick", ballSpike);
            run("On3DArraySphereClick", ballSpike);
            run("On3DSpikeNormalDebugClick", ballSpike);
            run("On3DArrayProgressiveClick", box);
            run("On3DGenLatheClick", () => { });
            run("On3DGenCurveLatheClick", () => { var p = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 320, 100, 60, 160); var a = slide.Shapes.AddLine(300, 80, 300, 280); Kit.Select(slide, p, a); });
            run("On3DGenCurveSweepClick", () => { var l = slide.Shapes.AddLine(50, 400, 600, 380); var pr = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 20, 20, 30, 30); Kit.Select(slide, l, pr); });
            run("On3DLineScissorClick", () => { var l = slide.Shapes.AddLine(50, 400, 600, 380); l.Select(); });
            run("On3DRotExportAnimClick", box);
            run("On3DSpikeGrowthAnimClick", ballSpike);
            run("OnVolumeSelectClick", box);
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            t.Stop();
        }
    }
}
