/*
 * Builds a sphere-like model out of PowerPoint shapes at the centre of the current slide, in one
 * of three modes. RunWithDialog checks for a slide, reads options from a dialog, starts an undo
 * entry and calls GenerateOnSlide, which dispatches on Mode. Smooth adds one oval with sphere 3D
 * formatting, and Rough adds that oval plus smaller, darker ovals scattered around it at their own
 * Z depth. Relief builds a UV sphere mesh, pushes its vertices in and out along their directions,
 * and draws each triangle as a flat freeform shaded by its depth. Rough and Relief can group their
 * shapes and return the group.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Shape3D.Mesh;
using EVNERIA.UI;

namespace EVNERIA.Services.BuiltinModeler;

internal static class BuiltinModelerService
{
    /// <summary>
    /// Office enum values kept as plain ints and passed to the late-bound dynamic calls below.
    /// </summary>
    private const int MsoShapeOval = 9;
    private const int MsoEditingCorner = 1;
    private const int MsoSegmentLine = 0;
    private const int MsoMaterialMatte = 1;

    public static void RunWithDialog(Microsoft.Office.Interop.PowerPoint.Application app)
    {
        if (app == null)
        {
            throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
        }

        var win = ShapePictureHelper.TryGetUiDocumentWindow(app);
        // A slide in the window's view is required, because the model is placed on win.View.Slide.
        if (win == null || win.View?.Slide == null)
        {
            throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
        }

        using var dlg = new BuiltinModelerForm();
        if (OfficeModalHelper.ShowDialog(dlg, null) != DialogResult.OK)
        {
            return;
        }

        // When no options were confirmed, defaults are used and normalized the same way.
        var opts = dlg.ConfirmedOptions ?? new BuiltinModelerOptions();
        opts.Normalize();
        // Porous mode stops here with a notice; GenerateOnSlide has no Porous branch and would
        // fall through to Smooth.
        if (opts.Mode == BuiltinSphereMode.Porous)
        {
            MessageBox.Show("「多孔球」功能开发中，当前版本暂未开放。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
        var created = GenerateOnSlide((Slide)win.View.Slide, opts);
        if (created != null)
        {
            ShapeThreeDFormatHelper.TrySelectShape(created);
        }
    }

    /// <summary>
    /// Returns the new shape or group, or null when the slide or options are null or no shape could
    /// be added. Normalize runs on the clone, not on the caller's object.
    /// </summary>
    internal static Shape? GenerateOnSlide(Slide slide, BuiltinModelerOptions options)
    {
        if (slide == null || options == null)
        {
            return null;
        }

        options = options.Clone();
        options.Normalize();
        GetSlideCenter(slide, out var cx, out var cy);

        return options.Mode switch
        {
            BuiltinSphereMode.Smooth => BuildSmooth(slide, cx, cy, options),
            BuiltinSphereMode.Rough => BuildRough(slide, cx, cy, options),
            BuiltinSphereMode.Relief => BuildRelief(slide, cx, cy, options),
            _ => BuildSmooth(slide, cx, cy, options),
        };
    }

    private static Shape? BuildSmooth(Slide slide, float cx, float cy, BuiltinModelerOptions opt)
    {
        // Options hold a radius, but TryAddOvalSphere takes a diameter.
        var d = opt.RadiusPt * 2f;
        return TryAddOvalSphere(slide, cx, cy, d, opt.FillOleRgb);
    }

    private static Shape? BuildRough(Slide slide, float cx, float cy, BuiltinModelerOptions opt)
    {
        var members = new List<Shape>();
        var bodyD = opt.RadiusPt * 2f;
        var body = TryAddOvalSphere(slide, cx, cy, bodyD, opt.FillOleRgb);
        if (body != null)
        {
            members.Add(body);
        }

        // Unit-sphere directions, one per bump, BumpCount in all.
        var dirs = MeshDistributionSampler.SampleSurfaceFibonacci(1f, opt.BumpCount);
        // With RadiusPt 100 and Roughness 0.5 the base bump size is 100 * (0.06 + 0.11) = 17; it
        // never drops below 3.
        var bumpR = Math.Max(3f, opt.RadiusPt * (0.06f + 0.22f * opt.Roughness));
        var dark = DarkenRgb(opt.FillOleRgb, 0.12f);
        // A fixed Seed gives the same jitter and bump sizes on every run.
        var rnd = new Random(opt.Seed);
        foreach (var dir in dirs)
        {
            var u = dir.Normalized();
            var jitter = 0.85f + 0.30f * (float)rnd.NextDouble();
            // Jitter lies in [0.85, 1.15), so with RadiusPt 100, Roughness 0.5 and jitter 1 the
            // bump sits 100 * 1.175 = 117.5 pt from the centre.
            var dist = opt.RadiusPt * (1f + opt.Roughness * 0.35f * jitter);
            var x = cx + u.X * dist;
            // Slide Y grows downward, so mesh Y is subtracted; depth goes to TrySetAbsoluteZ
            // instead.
            var y = cy - u.Y * dist;
            var z = u.Z * dist;
            var r = bumpR * (0.7f + 0.6f * (float)rnd.NextDouble());
            var bump = TryAddOvalSphere(slide, x, y, r, dark);
            if (bump == null)
            {
                continue;
            }

            Shape3DArrayPlacement.TrySetAbsoluteZ(bump, z);
            Shape3DVisualCenterHelper.LockSlideVisualCenter(bump, x, y);
            members.Add(bump);
        }

        if (members.Count == 0)
        {
            return null;
        }

        // Ungrouped, only the first member (the body, when it was added) is returned; the bumps
        // still stay on the slide.
        if (!opt.GroupResult || members.Count == 1)
        {
            return members[0];
        }

        // If grouping fails, the first member is returned instead.
        return Shape3DArrayPlacement.TryGroupShapesReturningGroup(slide, members) ?? members[0];
    }

    private static Shape? BuildRelief(Slide slide, float cx, float cy, BuiltinModelerOptions opt)
    {
        var raw = ParametricSphereMeshBuilder.BuildUvSphere(opt.RadiusPt, opt.Segments, opt.Rings);
        var mesh = DisplaceRadial(raw, opt);
        var triCount = mesh.TriangleCount;
        // The triangle count is checked before any triangle is added, so too fine a mesh throws
        // without touching the slide.
        if (triCount > 2200)
        {
            throw new InvalidOperationException("起伏球面片过多，请减小分段或环数。");
        }

        var shapes = new List<Shape>(triCount);
        var idx = mesh.Indices;
        var verts = mesh.Vertices;
        for (var t = 0; t < triCount; t++)
        {
            var i0 = idx[t * 3];
            var i1 = idx[t * 3 + 1];
            var i2 = idx[t * 3 + 2];
            var v0 = verts[i0];
            var v1 = verts[i1];
            var v2 = verts[i2];
            // Average Z over the radius maps into 0.55..1.0: a face at Z = R gives 1.0, one at Z =
            // 0 gives 0.775, and one at Z = -R gives 0.55. Displaced faces can go past R, and
            // ScaleRgb clamps that.
            var lit = 0.55f + 0.45f * (((v0.Z + v1.Z + v2.Z) / (3f * Math.Max(1f, opt.RadiusPt)) * 0.5f) + 0.5f);
            var rgb = ScaleRgb(opt.FillOleRgb, lit);
            var shp = TryAddTriangle(
                slide,
                cx + v0.X, cy - v0.Y,
                cx + v1.X, cy - v1.Y,
                cx + v2.X, cy - v2.Y,
                rgb);
            if (shp == null)
            {
                continue;
            }

            var bulgeZ = (v0.Z + v1.Z + v2.Z) / 3f;
            // A failure here is ignored, and the triangle is kept without 3D settings.
            try
            {
                dynamic dynShape = shp;
                // -1 is Office's true value.
                dynShape.ThreeD.Visible = -1;
                dynShape.ThreeD.Depth = 0f;
                dynShape.ThreeD.Perspective = false;
                dynShape.ThreeD.PresetMaterial = MsoMaterialMatte;
            }
            catch
            {
            }

            Shape3DArrayPlacement.TrySetAbsoluteZ(shp, bulgeZ);
            shapes.Add(shp);
        }

        if (shapes.Count == 0)
        {
            return null;
        }

        if (!opt.GroupResult || shapes.Count == 1)
        {
            return shapes[0];
        }

        return Shape3DArrayPlacement.TryGroupShapesReturningGroup(slide, shapes) ?? shapes[0];
    }

    /// <summary>
    /// Moves each vertex along its own direction to RadiusPt + 0.65 * noise + wave, with a floor of
    /// 0.45 * RadiusPt. The index list is reused, so the triangles keep their topology. For
    /// example, RadiusPt 100 and Roughness 0.2 give amp 20, and a hash of 0.75 gives noise 10,
    /// which adds 6.5 pt.
    /// </summary>
    private static MeshData DisplaceRadial(MeshData mesh, BuiltinModelerOptions opt)
    {
        var rnd = new Random(opt.Seed);
        var amp = opt.RadiusPt * opt.Roughness;
        var verts = new List<MeshVector3>(mesh.Vertices.Count);
        foreach (var v in mesh.Vertices)
        {
            var u = v.Normalized();
            // Noise depends only on direction and seed, so vertices that share a position get the
            // same offset and shared edges stay joined.
            var n = (Hash01(u.X, u.Y, u.Z, opt.Seed) - 0.5f) * 2f * amp;
            // The wave term adds up to ±0.55 * amp of smooth variation on top of the hashed noise.
            var wave = (float)(Math.Sin(u.X * 3.1 + opt.Seed) * Math.Cos(u.Y * 2.7) * Math.Sin(u.Z * 2.3 + 0.4)) * amp * 0.55f;
            var dist = opt.RadiusPt + n * 0.65f + wave;
            dist = Math.Max(opt.RadiusPt * 0.45f, dist);
            verts.Add(new MeshVector3(u.X * dist, u.Y * dist, u.Z * dist));
        }

        _ = rnd.NextDouble();
        return new MeshData(verts, mesh.Indices);
    }

    /// <summary>
    /// Mixes scaled coordinates and seed with integer arithmetic that wraps on overflow, then
    /// clears the sign bit and divides by 2^31, giving a value in [0, 1).
    /// </summary>
    private static float Hash01(float x, float y, float z, int seed)
    {
        var n = (int)(x * 73856093f) ^ (int)(y * 19349663f) ^ (int)(z * 83492791f) ^ (seed * 9973);
        n = (n << 13) ^ n;
        return ((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 2147483648.0f;
    }

    /// <summary>
    /// Adds an oval centred on (cx, cy) with matte sphere 3D formatting and locks its visual centre
    /// at that point. Any failure returns null.
    /// </summary>
    private static Shape? TryAddOvalSphere(Slide slide, float cx, float cy, float diameter, int rgb)
    {
        try
        {
            dynamic dynSlide = slide;
            var shape = (Shape)dynSlide.Shapes.AddShape(
                MsoShapeOval,
                cx - diameter * 0.5f,
                cy - diameter * 0.5f,
                diameter,
                diameter);
            dynamic shp = shape;
            shp.Fill.Visible = -1;
            shp.Fill.ForeColor.RGB = rgb;
            shp.Line.Visible = 0;
            ShapeThreeDFormatHelper.ApplySphere(shape, 0d, 45d, 0.45, false);
            try
            {
                shp.ThreeD.PresetMaterial = MsoMaterialMatte;
            }
            catch
            {
            }

            Shape3DLocalRotationHelper.LockVisualCenter(shape, cx, cy);
            return shape;
        }
        catch
        {
            return null;
        }
    }

    private static Shape? TryAddTriangle(
        Slide slide,
        float x0,
        float y0,
        float x1,
        float y1,
        float x2,
        float y2,
        int rgb)
    {
        try
        {
            // This is twice the signed area, so faces under 0.2 pt² (thin slivers near the poles
            // or on the silhouette) are skipped.
            var area2 = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
            if (Math.Abs(area2) < 0.4f)
            {
                return null;
            }

            dynamic dynSlide = slide;
            var ff = dynSlide.Shapes.BuildFreeform(MsoEditingCorner, x0, y0);
            ff.AddNodes(MsoSegmentLine, MsoEditingCorner, x1, y1);
            ff.AddNodes(MsoSegmentLine, MsoEditingCorner, x2, y2);
            // Ending on the start point closes the outline so it can be filled.
            ff.AddNodes(MsoSegmentLine, MsoEditingCorner, x0, y0);
            var shape = (Shape)ff.ConvertToShape();
            dynamic shp = shape;
            shp.Fill.Visible = -1;
            shp.Fill.ForeColor.RGB = rgb;
            shp.Line.Visible = 0;
            return shape;
        }
        catch
        {
            return null;
        }
    }

    private static void GetSlideCenter(Slide slide, out float cx, out float cy)
    {
        try
        {
            // The master's size is the slide size, so this is the slide centre; the fallback is
            // the centre of a 720 by 540 slide.
            cx = slide.Master.Width / 2f;
            cy = slide.Master.Height / 2f;
        }
        catch
        {
            cx = 360f;
            cy = 270f;
        }
    }

    /// <summary>
    /// OLE colours keep red in the low byte and blue in bits 16–23. The amount is clamped to
    /// 0..0.8, so 0.12 turns a channel of 200 into 176.
    /// </summary>
    private static int DarkenRgb(int oleRgb, float amount)
    {
        amount = Math.Max(0f, Math.Min(0.8f, amount));
        var r = oleRgb & 0xFF;
        var g = (oleRgb >> 8) & 0xFF;
        var b = (oleRgb >> 16) & 0xFF;
        r = (int)(r * (1f - amount));
        g = (int)(g * (1f - amount));
        b = (int)(b * (1f - amount));
        return r | (g << 8) | (b << 16);
    }

    private static int ScaleRgb(int oleRgb, float factor)
    {
        // The factor is clamped to 0.25..1.2, and each channel is capped at 255: 230 * 1.2 = 276
        // becomes 255.
        factor = Math.Max(0.25f, Math.Min(1.2f, factor));
        var r = Math.Min(255, (int)((oleRgb & 0xFF) * factor));
        var g = Math.Min(255, (int)(((oleRgb >> 8) & 0xFF) * factor));
        var b = Math.Min(255, (int)(((oleRgb >> 16) & 0xFF) * factor));
        return r | (g << 8) | (b << 16);
    }
}
