/*
 * Keeps one crosshair marker on the current slide as the probe point for line operations, and
 * sends cut, add-vertex and vertex-break commands to LineScissorService.Apply. Activate removes
 * any earlier marker, chooses a start point, draws the marker group and selects it so the user can
 * drag it. Each command first re-reads the marker's centre from the slide. It then tries the
 * single selected shape, or else picks a target under the marker. The probe is snapped to that
 * target, the marker is redrawn there, and held modifier keys may override the mode. The static
 * fields hold the session state that all methods share: the active flag, the marker's group and
 * slide IDs, and the marker centre.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using PowerPointSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 线条剪刀会话：十字探针标记 + 细虚线
    /// Shift 加顶点 / Ctrl 删端点 / Alt 暴力+最近；侧边「加顶点/顶点断开」= 当前选中对象
    /// </summary>
    internal static class LineScissorSession
    {
        /// <summary>
        /// Tag key stamped on each marker part and on the group. IsMarkerShape matches it
        /// case-insensitively, so any shape carrying it is treated as the marker and is deleted by
        /// RemoveMarkerFromSlide.
        /// </summary>
        private const string MarkerTag = "EVNERIA_LINE_SCISSOR_MARK";
        /// <summary>
        /// The cross spans twice this value, 36 pt horizontally and vertically, centred on the
        /// probe point.
        /// </summary>
        private const float CrossArmPt = 18f; // 每条臂长（幻灯片坐标 pt）
        private const int MarkerLineRgb = 0xFF4040; // 标记线色 (64,64,255) BGR
        private const int MarkerDotRgb = 0xFFFFFF;
        private static bool _active;
        /// <summary>
        /// Shape ID of the grouped marker, or -1 when there is none. IsMarkerShape pairs it with
        /// _markerSlideId, because it only matches on the slide where the group was made.
        /// </summary>
        private static int _markerGroupId = -1;
        private static int _markerSlideId = -1;
        /// <summary>
        /// Marker centre in slide points, used as the probe point. It is re-read from the slide
        /// before commands because the user may have dragged the marker.
        /// </summary>
        private static float _markerX;
        private static float _markerY;
        /// <summary>
        /// Set while Apply runs so that selection-change events raised by the operation do not
        /// overwrite the marker centre.
        /// </summary>
        private static bool _suppressSelection;
        private static int _ignoreSelectionUntilTick;

        internal static bool IsActive => _active;

        internal static void Activate(PowerPointApp app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            PowerPointSlide slide = (PowerPointSlide)app.ActiveWindow.View.Slide;
            // Clears any leftover marker on the current slide first, so only one marker group
            // exists after activation.
            Deactivate(app);
            _active = true;
            _ignoreSelectionUntilTick = 0;
            // The start position must be resolved before drawing, because CreateOrUpdateMarker
            // places the cross at these coordinates.
            ResolveInitialMarkerPosition(app, slide, out _markerX, out _markerY);
            CreateOrUpdateMarker(slide, _markerX, _markerY);
            TrySelectMarker(app);
        }

        /// <summary>会话中执行线条剪刀：优先选中对象，否则按标记位置拾取。</summary>
        internal static bool TryExecuteCutCommand(PowerPointApp app)
        {
            return TryExecuteCommand(app, LineScissorMode.Cut, true);
        }

        /// <summary>会话中执行顶点断开：优先选中对象，否则按标记位置拾取。</summary>
        internal static bool TryExecuteVertexBreakCommand(PowerPointApp app)
        {
            return TryExecuteCommand(app, LineScissorMode.BreakVertex, true);
        }

        /// <summary>
        /// 侧栏「顶点断开」：会话激活时走会话命令；否则对选中对象执行 BreakVertex。
        /// 多选时逐个对象执行。
        /// </summary>
        internal static bool TryExecuteVertexBreakOnSelection(PowerPointApp app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                return false;

            // With a session active, work goes through the session path, which handles only a
            // single selected shape or the marker pick, not a multi-selection.
            if (_active)
                return TryExecuteVertexBreakCommand(app);

            if (!TryCollectVertexBreakTargets(app, out List<Shape> targets) || targets.Count == 0)
                return false;

            bool executed = false;
            foreach (Shape target in targets)
            {
                // Each target gets its own probe. honorModifiers is false, so held keys cannot
                // change the mode on this path.
                ResolveVertexBreakProbe(target, out float probeX, out float probeY);
                if (ExecuteOperation(app, target, probeX, probeY, LineScissorMode.BreakVertex, false))
                    executed = true;
            }

            // True when at least one target succeeded. Failed targets have already shown a warning
            // box in ExecuteOperation.
            return executed;
        }

        /// <summary>
        /// The probe starts at the bounding-box centre. If snapping succeeds, or the shape is a
        /// scissor target, it stops there. Otherwise it moves to the topmost outline corner, with
        /// ties broken by the smaller x.
        /// </summary>
        private static void ResolveVertexBreakProbe(Shape target, out float probeX, out float probeY)
        {
            probeX = target.Left + target.Width * 0.5f;
            probeY = target.Top + target.Height * 0.5f;

            if (LineScissorService.TrySnapProbeToTarget(target, ref probeX, ref probeY, LineScissorMode.BreakVertex, true))
                return;

            if (LineScissorService.IsScissorTarget(target))
                return;

            if (!ShapeCurvePathSampler.TryReadOutlineCornerLoop(target, out var loop) || loop == null || loop.Count == 0)
                return;

            // Worked example with corners (10,5), (3,5.005) and (0,20): the second is within 0.01
            // of y=5 and has x 3 < 9.99, so it wins; (0,20) is lower and loses.
            int best = 0;
            float bestY = loop[0].Item2;
            float bestX = loop[0].Item1;
            for (int i = 1; i < loop.Count; i++)
            {
                (float x, float y) p = loop[i];
                if (p.y < bestY - 0.01f || (Math.Abs(p.y - bestY) <= 0.01f && p.x < bestX - 0.01f))
                {
                    best = i;
                    bestY = p.y;
                    bestX = p.x;
                }
            }

            probeX = loop[best].Item1;
            probeY = loop[best].Item2;
        }

        /// <summary>会话中选中空白或仅选中标记时结束会话。</summary>
        internal static bool TryDeactivateIfIdle(PowerPointApp app)
        {
            if (!_active || !IsIdleSelection(app))
                return false;
            Deactivate(app);
            return true;
        }

        private static bool TryExecuteCommand(PowerPointApp app, LineScissorMode mode, bool lenientPick)
        {
            if (!_active || app == null || app.ActiveWindow?.View?.Slide == null)
                return false;

            // Reads where the user dragged the marker before anything else uses _markerX/_markerY.
            RefreshMarkerPosition(app);

            // A selected non-marker shape takes precedence over picking under the marker.
            if (TryExecuteOnSelectedTarget(app, mode))
                return true;

            return TryExecuteAtMarker(app, mode, lenientPick);
        }

        private static bool IsIdleSelection(PowerPointApp app)
        {
            try
            {
                Selection sel = app.ActiveWindow.Selection;
                // Nothing selected, or slide thumbnails selected, counts as idle. So does a
                // selection of exactly the marker. Any other selection, or a COM failure, is not
                // idle.
                if (sel.Type == PpSelectionType.ppSelectionNone || sel.Type == PpSelectionType.ppSelectionSlides)
                    return true;
                if (sel.Type == PpSelectionType.ppSelectionShapes && sel.ShapeRange.Count == 1)
                    return IsMarkerShape(sel.ShapeRange[1]);
            }
            catch
            {
            }

            return false;
        }

        internal static void Deactivate(PowerPointApp app)
        {
            _active = false;
            RemoveMarker(app);
        }

        /// <summary>
        /// Entry point that takes the mode from the modifier keys, defaulting to Cut when none are
        /// held.
        /// </summary>
        internal static bool TryExecuteAtMarker(PowerPointApp app, bool lenientPick = false)
        {
            return TryExecuteAtMarker(app, ReadModifierMode(), lenientPick);
        }

        private static bool TryExecuteAtMarker(PowerPointApp app, LineScissorMode mode, bool lenientPick)
        {
            if (!_active || app == null || app.ActiveWindow?.View?.Slide == null)
                return false;

            RefreshMarkerPosition(app);

            PowerPointSlide slide = (PowerPointSlide)app.ActiveWindow.View.Slide;
            Shape target;
            if (!LineScissorService.TryPickTargetAtMarker(slide, _markerX, _markerY, mode, out target, lenientPick))
                return false;

            // The snap result is ignored here. If snapping fails, the raw marker point is still
            // used as the probe.
            LineScissorService.TrySnapProbeToTarget(target, ref _markerX, ref _markerY, mode, false);
            // Redraws the marker at the snapped point before the operation, so it sits where the
            // cut happens.
            UpdateMarkerOnSlide(app);
            return ExecuteOperation(app, target, _markerX, _markerY, mode, true);
        }

        private static bool TryExecuteOnSelectedTarget(PowerPointApp app, LineScissorMode mode)
        {
            if (!_active || app == null || app.ActiveWindow?.View?.Slide == null)
                return false;

            // When the marker itself is selected this returns false, and TryExecuteCommand falls
            // back to the marker pick.
            if (!TryGetSingleSelectedShape(app, out Shape selected) || IsMarkerShape(selected))
                return false;

            Shape target;
            if (mode == LineScissorMode.BreakVertex)
            {
                if (!LineScissorService.TryResolveVertexBreakTarget(selected, out target))
                    return false;
            }
            else if (!LineScissorService.TryResolveScissorTarget(selected, out target))
                return false;

            RefreshMarkerPosition(app);
            // Unlike the marker path, a failed snap aborts here, which sends TryExecuteCommand on
            // to TryExecuteAtMarker.
            if (!LineScissorService.TrySnapProbeToTarget(target, ref _markerX, ref _markerY, mode, false))
                return false;

            UpdateMarkerOnSlide(app);
            return ExecuteOperation(app, target, _markerX, _markerY, mode, true);
        }

        internal static void TryHandleSelectionChanged(PowerPointApp app)
        {
            if (!_active || _suppressSelection || app == null)
                return;
            if (app.ActiveWindow?.View?.Slide == null)
                return;

            // Only a lone selected marker updates the stored centre. This is how dragging the
            // marker moves the probe.
            if (!TryGetSingleSelectedShape(app, out Shape selected) || !IsMarkerShape(selected))
                return;

            ReadMarkerCenter(selected, out _markerX, out _markerY);
        }

        private static bool ExecuteOperation(
            PowerPointApp app,
            Shape shape,
            float probeX,
            float probeY,
            LineScissorMode mode,
            bool honorModifiers)
        {
            // The probe coordinates come from the parameters, so this refresh affects only the
            // stored centre. Modifiers are read at execution time, not when the command started.
            RefreshMarkerPosition(app);
            if (honorModifiers)
                mode = ReadModifierModeOr(mode);

            try
            {
                _suppressSelection = true;
                // The selection suppression is on for this call because Apply may change the
                // selection and the slide content.
                LineScissorService.Apply(app, shape, probeX, probeY, mode, true);
                _ignoreSelectionUntilTick = Environment.TickCount + 900;
                // Redraws the marker at the stored centre and reselects it, so the session can
                // continue after the slide changed.
                RestoreMarkerAfterOperation(app);
                return true;
            }
            catch (Exception ex)
            {
                // Errors are shown under a title taken from the effective mode and reported as
                // false, not rethrown.
                MessageBox.Show(ex.Message, DescribeModeTitle(mode), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally
            {
                // Cleared in finally so that a failed operation does not leave selection tracking
                // switched off.
                _suppressSelection = false;
            }
        }

        private static string DescribeModeTitle(LineScissorMode mode)
        {
            switch (mode)
            {
                case LineScissorMode.AddVertex:
                    return ProductBrand.Caption("加顶点");
                case LineScissorMode.BreakVertex:
                    return ProductBrand.Caption("顶点断开");
                default:
                    return ProductBrand.Caption("线条剪刀");
            }
        }

        /// <summary>Shift 优先于 Ctrl，其次 Alt。</summary>
        private static LineScissorMode ReadModifierModeOr(LineScissorMode fallback)
        {
            Keys keys = Control.ModifierKeys;
            // Checked in order. For example, Shift+Ctrl gives AddVertex because Shift is tested
            // first.
            if ((keys & Keys.Shift) != 0)
                return LineScissorMode.AddVertex;
            if ((keys & Keys.Control) != 0)
                return LineScissorMode.BreakVertex;
            if ((keys & Keys.Alt) != 0)
                return LineScissorMode.BruteForceNearest;
            return fallback;
        }

        private static LineScissorMode ReadModifierMode()
        {
            return ReadModifierModeOr(LineScissorMode.Cut);
        }

        private static void RestoreMarkerAfterOperation(PowerPointApp app)
        {
            if (!_active)
                return;

            try
            {
                PowerPointSlide slide = app?.ActiveWindow?.View?.Slide as PowerPointSlide;
                if (slide == null)
                    return;
                CreateOrUpdateMarker(slide, _markerX, _markerY);
                TrySelectMarker(app);
            }
            catch
            {
            }
        }

        private static bool TryGetSingleVertexBreakTarget(PowerPointApp app, out Shape target)
        {
            target = null;
            Shape selected;
            if (!TryGetSingleSelectedShape(app, out selected))
                return false;
            return LineScissorService.TryResolveVertexBreakTarget(selected, out target);
        }

        /// <summary>无剪刀会话时，采集可 BreakVertex 的选中形状（支持多选）。</summary>
        private static bool TryCollectVertexBreakTargets(PowerPointApp app, out List<Shape> targets)
        {
            targets = new List<Shape>();
            // Holds resolved target IDs, so a target reached from two selected shapes, or through
            // a group, is processed once.
            HashSet<int> seen = new HashSet<int>();

            Selection selection;
            try
            {
                selection = app.ActiveWindow.Selection;
            }
            catch
            {
                return false;
            }

            if (selection.Type != PpSelectionType.ppSelectionShapes || selection.ShapeRange.Count < 1)
                return false;

            // ShapeRange is 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= selection.ShapeRange.Count; i++)
                CollectVertexBreakTargetsRecursive(selection.ShapeRange[i], targets, seen);

            return targets.Count > 0;
        }

        private static void CollectVertexBreakTargetsRecursive(Shape shape, List<Shape> targets, HashSet<int> seen)
        {
            if (shape == null)
                return;

            try
            {
                // Shapes of Type 6 are expanded recursively through GroupItems and are not targets
                // themselves. If reading Type throws, the shape is treated as an ordinary shape.
                if ((int)((dynamic)shape).Type == 6)
                {
                    foreach (object childObj in shape.GroupItems)
                        CollectVertexBreakTargetsRecursive((Shape)childObj, targets, seen);
                    return;
                }
            }
            catch
            {
            }

            Shape target;
            if (!LineScissorService.TryResolveVertexBreakTarget(shape, out target) || target == null)
                return;

            // Deduplication uses the resolved target's ID, which may belong to a different shape
            // than the one selected.
            int id = target.Id;
            if (!seen.Add(id))
                return;

            targets.Add(target);
        }

        private static bool TryGetSingleSelectedShape(PowerPointApp app, out Shape shape)
        {
            shape = null;
            Selection selection;
            try
            {
                selection = app.ActiveWindow.Selection;
            }
            catch
            {
                return false;
            }

            // Anything other than exactly one selected shape gives false.
            if (selection.Type != PpSelectionType.ppSelectionShapes || selection.ShapeRange.Count != 1)
                return false;

            try
            {
                shape = selection.ShapeRange[1];
                return shape != null;
            }
            catch
            {
                return false;
            }
        }

        private static void ResolveInitialMarkerPosition(PowerPointApp app, PowerPointSlide slide, out float x, out float y)
        {
            // Fallback point of 200,200, used if the presentation's page setup cannot be read
            // through slide.Parent.
            x = 200f;
            y = 200f;
            try
            {
                dynamic ps = slide.Parent;
                x = (float)ps.PageSetup.SlideWidth * 0.5f;
                y = (float)ps.PageSetup.SlideHeight * 0.5f;
            }
            catch
            {
            }

            try
            {
                Selection selection = app.ActiveWindow.Selection;
                if (selection.Type == PpSelectionType.ppSelectionShapes && selection.ShapeRange.Count == 1)
                {
                    Shape target = selection.ShapeRange[1];
                    // A scissor target starts at its bounding-box centre. A vertex-break target
                    // uses the same probe as the sidebar command. Any other selection keeps the
                    // slide centre.
                    if (LineScissorService.IsScissorTarget(target))
                    {
                        x = target.Left + target.Width * 0.5f;
                        y = target.Top + target.Height * 0.5f;
                    }
                    else if (LineScissorService.IsVertexBreakTarget(target))
                    {
                        ResolveVertexBreakProbe(target, out x, out y);
                    }
                }
            }
            catch
            {
            }
        }

        private static void CreateOrUpdateMarker(PowerPointSlide slide, float cx, float cy)
        {
            // Updating means deleting every marker part on this slide and redrawing, so no stale
            // parts remain.
            RemoveMarkerFromSlide(slide);

            dynamic s = slide;
            // Horizontal arm from cx-18 to cx+18 at height cy. The next call adds the matching
            // vertical arm.
            Shape line1 = s.Shapes.AddLine(
                cx - CrossArmPt,
                cy,
                cx + CrossArmPt,
                cy);
            Shape line2 = s.Shapes.AddLine(
                cx,
                cy - CrossArmPt,
                cx,
                cy + CrossArmPt);

            StyleMarkerLine(line1);
            StyleMarkerLine(line2);
            TagShape(line1);
            TagShape(line2);

            // A 5 by 5 pt shape whose top-left is offset by 2.5, so it is centred on the cross.
            Shape dot = s.Shapes.AddShape(9, cx - 2.5f, cy - 2.5f, 5f, 5f);
            StyleMarkerDot(dot);
            TagShape(dot);

            // Range takes the shapes' names. Grouping the three parts lets one drag move the whole
            // marker. The group's ID and slide are remembered for IsMarkerShape.
            object[] grouped = { line1.Name, line2.Name, dot.Name };
            dynamic range = s.Shapes.Range(grouped);
            Shape combined = range.Group();
            TagShape(combined);
            _markerGroupId = combined.Id;
            _markerSlideId = slide.SlideID;
        }

        private static void TrySelectMarker(PowerPointApp app)
        {
            // An ID of zero or less means no marker has been drawn since the last removal.
            if (app?.ActiveWindow == null || _markerGroupId <= 0)
                return;
            try
            {
                PowerPointSlide slide = app.ActiveWindow.View.Slide as PowerPointSlide;
                if (slide == null)
                    return;
                // Selects the first marker shape found in slide order, which is the tagged group
                // after CreateOrUpdateMarker. A failing ZOrder call is ignored so the selection
                // still stands.
                for (int i = 1; i <= ((dynamic)slide).Shapes.Count; i++)
                {
                    dynamic shape = ((dynamic)slide).Shapes[i];
                    if (IsMarkerShape((Shape)shape))
                    {
                        shape.Select();
                        try
                        {
                            shape.ZOrder(0);
                        }
                        catch
                        {
                        }
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        private static void StyleMarkerLine(Shape line)
        {
            try
            {
                dynamic l = line;
                l.Line.Visible = -1;
                l.Line.Weight = 1.75f;
                l.Line.ForeColor.RGB = MarkerLineRgb;
                l.Line.DashStyle = 2;
            }
            catch
            {
            }
        }

        private static void StyleMarkerDot(Shape dot)
        {
            try
            {
                dynamic d = dot;
                d.Fill.Visible = -1;
                d.Fill.ForeColor.RGB = MarkerDotRgb;
                d.Fill.Transparency = 0.15f;
                d.Line.Visible = -1;
                d.Line.Weight = 1.25f;
                d.Line.ForeColor.RGB = MarkerLineRgb;
            }
            catch
            {
            }
        }

        private static void TagShape(Shape shape)
        {
            try
            {
                // If Add throws, the tag is deleted and added again. A second failure leaves the
                // shape untagged.
                shape.Tags.Add(MarkerTag, "1");
            }
            catch
            {
                try
                {
                    shape.Tags.Delete(MarkerTag);
                    shape.Tags.Add(MarkerTag, "1");
                }
                catch
                {
                }
            }
        }

        private static bool IsMarkerShape(Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                // The tag check comes first. The ID match also needs the same slide, so a shape
                // with the remembered ID on another slide is not matched.
                if (shape.Tags.Count > 0)
                {
                    for (int i = 1; i <= shape.Tags.Count; i++)
                    {
                        if (string.Equals(shape.Tags.Name(i), MarkerTag, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }

                if (_markerGroupId > 0 && shape.Id == _markerGroupId
                    && (int)((dynamic)shape).Parent.SlideID == _markerSlideId)
                    return true;
            }
            catch
            {
            }

            return false;
        }

        private static void ReadMarkerCenter(Shape marker, out float x, out float y)
        {
            // For the marker group this gives exactly cx,cy, since the arms extend equally each
            // way and the dot lies inside them.
            x = marker.Left + marker.Width * 0.5f;
            y = marker.Top + marker.Height * 0.5f;
        }

        private static void UpdateMarkerOnSlide(PowerPointApp app)
        {
            if (!_active)
                return;
            try
            {
                PowerPointSlide slide = app?.ActiveWindow?.View?.Slide as PowerPointSlide;
                if (slide == null)
                    return;
                CreateOrUpdateMarker(slide, _markerX, _markerY);
                TrySelectMarker(app);
            }
            catch
            {
            }
        }

        private static void RefreshMarkerPosition(PowerPointApp app)
        {
            try
            {
                PowerPointSlide slide = app?.ActiveWindow?.View?.Slide as PowerPointSlide;
                if (slide == null)
                    return;
                for (int i = 1; i <= ((dynamic)slide).Shapes.Count; i++)
                {
                    dynamic shape = ((dynamic)slide).Shapes[i];
                    Shape marker = (Shape)shape;
                    // Takes the first marker found. Its centre becomes the probe, and its ID and
                    // slide replace the remembered ones, so later ID matching follows the current
                    // group.
                    if (IsMarkerShape(marker))
                    {
                        ReadMarkerCenter(marker, out _markerX, out _markerY);
                        _markerGroupId = marker.Id;
                        _markerSlideId = slide.SlideID;
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        private static void RemoveMarker(PowerPointApp app)
        {
            // The ID is cleared first. Deletion below still finds the parts through their tag.
            _markerGroupId = -1;
            PowerPointSlide slide = null;
            try
            {
                slide = app?.ActiveWindow?.View?.Slide as PowerPointSlide;
            }
            catch
            {
            }
            RemoveMarkerFromSlide(slide);
        }

        private static void RemoveMarkerFromSlide(PowerPointSlide slide)
        {
            if (slide == null)
                return;
            // Iterates backwards because deleting a shape shifts the indexes of those after it. An
            // index that cannot be read is skipped.
            for (int i = ((dynamic)slide).Shapes.Count; i >= 1; i--)
            {
                Shape shape;
                try
                {
                    dynamic candidate = ((dynamic)slide).Shapes[i];
                    shape = (Shape)candidate;
                }
                catch
                {
                    continue;
                }

                if (IsMarkerShape(shape))
                {
                    try
                    {
                        shape.Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
