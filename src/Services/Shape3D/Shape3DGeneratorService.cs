/*
 * Creates new 3D-styled content on the slide in the active PowerPoint window: a spiral chain of
 * rods, a polyhedron (solid or ball-and-stick), or a lathe (revolved) figure. Each entry point
 * first checks that a slide is present and starts a new undo entry, then clamps or derives its
 * inputs and hands the geometry to a builder. The spiral is turned into a list of points here, and
 * each pair of neighbouring points becomes one rod. The polyhedron and lathe work is done by other
 * builders, with parameters set up here.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using ppWindowState = Microsoft.Office.Interop.PowerPoint.PpWindowState;

namespace EVNERIA.Services.Shape3D
{
    internal static class Shape3DGeneratorService
    {
        private const int MsoShapeOval = 9;

        internal enum PolyhedronKind
        {
            Tetrahedron,
            Cube,
            Octahedron,
        }

        #region 结构 3D（螺旋球棍链 / 多面球棍 / 旋转式）

        internal static int InsertSpiral(
            Microsoft.Office.Interop.PowerPoint.Application app,
            float centerX,
            float centerY,
            float startRadius,
            float endRadius,
            int turns,
            int segments,
            float rodDiameter)
        {
            var slide = RequireSlide(app);
            // The segment count is clamped to 12 to 360: for example, 5 becomes 12 and 1000
            // becomes 360. This happens before the loop, so the divisor is never zero.
            segments = Math.Max(12, Math.Min(360, segments));
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var points = new List<(float X, float Y)>();
            // The loop gives segments + 1 points, from t = 0 to t = 1 inclusive, so both end radii
            // are reached. For example, with turns = 2 and segments = 12, each step moves π/3
            // radians and the radius changes by (endRadius − startRadius)/12.
            for (var i = 0; i <= segments; i++)
            {
                var t = (float)i / segments;
                var angle = t * turns * 2d * Math.PI;
                var radius = startRadius + (endRadius - startRadius) * t;
                points.Add((
                    centerX + (float)(radius * Math.Cos(angle)),
                    centerY + (float)(radius * Math.Sin(angle))));
            }

            const int rgb = 0x4472C4;
            return InsertRodChain(slide, points, rodDiameter, rgb);
        }

        internal static Microsoft.Office.Interop.PowerPoint.Shape InsertPolyhedron(
            Microsoft.Office.Interop.PowerPoint.Application app,
            PolyhedronKind kind,
            float centerX,
            float centerY,
            float sizePt = 100f,
            Polyhedron.PolyhedronDisplayMode mode = Polyhedron.PolyhedronDisplayMode.Solid)
        {
            var slide = RequireSlide(app);
            // Sizes below 10 pt are raised to 10 before any geometry is built.
            sizePt = Math.Max(10f, sizePt);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // Ball-stick mode builds a mesh first and places spheres and rods from it. Every other
            // mode goes to the bevelled solid builder.
            if (mode == Polyhedron.PolyhedronDisplayMode.BallStick)
            {
                var mesh = Polyhedron.PolyhedronGeometry.Build(kind, sizePt);
                return InsertPolyhedronBallStick(slide, mesh, centerX, centerY);
            }

            return InsertPolyhedronSolid(slide, kind, centerX, centerY, sizePt);
        }

        internal static int InsertLathe(
            Microsoft.Office.Interop.PowerPoint.Application app,
            float centerX,
            float centerY,
            float maxRadius = 50f,
            float height = 100f,
            int slices = 0,
            float sliceHeight = 0f)
        {
            var slide = RequireSlide(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // The density starts from the legacy slice count. A positive sliceHeight overrides it
            // with height/sliceHeight: height 100 with sliceHeight 20 gives 5. A sliceHeight below
            // 1 counts as 1, and the result is never below 0.5.
            var options = LatheRevolveOptions.FromLegacySliceCount(slices);
            if (sliceHeight > 0f)
            {
                options.Density = Math.Max(0.5f, height / Math.Max(1f, sliceHeight));
            }

            // Layer spacing comes from the stored transform step options. A zero or negative
            // stored step falls back to 1 pt.
            options.LayerZSpacing = Shape3DTransformStepOptionsStore.LoadOrDefault().ZStepPt;
            if (options.LayerZSpacing <= 0f)
            {
                options.LayerZSpacing = 1f;
            }

            return LatheRevolveBuilder.BuildSinPreset(
                slide,
                centerX,
                centerY,
                maxRadius,
                height,
                0xF2F2F2,
                options);
        }

        #endregion

        #region 多面体

        private static Microsoft.Office.Interop.PowerPoint.Shape InsertPolyhedronSolid(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            PolyhedronKind kind,
            float centerX,
            float centerY,
            float sizePt)
        {
            return Polyhedron.PolyhedronSolidBevelBuilder.Build(slide, kind, centerX, centerY, sizePt);
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape InsertPolyhedronBallStick(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Polyhedron.PolyhedronGeometry.Mesh mesh,
            float centerX,
            float centerY)
        {
            return Polyhedron.PolyhedronBallStickBuilder.Build(slide, mesh, centerX, centerY, null);
        }

        #endregion

        #region 螺旋球棍链

        /// <summary>
        /// Returns how many rods were actually created. n points try n − 1 rods, and a rod call
        /// that returns null is not counted. A null slide, null list or fewer than two points
        /// returns 0.
        /// </summary>
        private static int InsertRodChain(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IList<(float X, float Y)> pts,
            float rodDiameter,
            int rgb)
        {
            if (slide == null || pts == null || pts.Count < 2)
            {
                return 0;
            }

            // The diameter is raised to at least 0.5 pt, so a zero or negative input still gives
            // thin rods.
            rodDiameter = Math.Max(0.5f, rodDiameter);
            var count = 0;
            for (var i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                var rod = ShapeThreeDFormatHelper.InsertRod(
                    slide, a.X, a.Y, b.X, b.Y, rodDiameter,
                    rgb, 0d, 45d, 0.45, false);
                if (rod != null)
                {
                    count++;
                }
            }

            return count;
        }

        #endregion

        private static Microsoft.Office.Interop.PowerPoint.Slide RequireSlide(
            Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // The method throws when there is no application, active window, view or slide, so the
            // insert methods never work on a missing slide.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            return (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
        }
    }
}
