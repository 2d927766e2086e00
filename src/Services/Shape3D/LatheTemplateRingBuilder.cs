/*
 * Builds lathe ring layers from scaled copies of a user-chosen filled closed shape instead of
 * drawn polygons. The template is picked from the selection, skipping the profile, the axis line
 * and any vertical-axis-like shape. It is then recorded as a LatheTemplateRingCapture holding the
 * source shape Id, slide ID, size, and half of its larger side as the reference extent.
 * InsertRingLayer either subtracts an inner copy from an outer copy through
 * ShapeThreeDFormatHelper, or falls back to the FreeForm annulus or sector helper. Captures refer
 * to the source by Id, so they work only while that shape stays on its slide.
 */
using System;
using System.Collections.Generic;
using PptApp = Microsoft.Office.Interop.PowerPoint.Application;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PptSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services.Shape3D;

/// <summary>
/// Ring can be null even when UsedTemplate is true, for example for a partial sector. Both scales
/// are 0 on the FreeForm path.
/// </summary>
internal readonly struct LatheRingLayerInsertResult(
    PptShape ring,
    bool usedTemplate,
    float outerScale,
    float innerScale)
{
    public PptShape Ring { get; } = ring;
    public bool UsedTemplate { get; } = usedTemplate;
    public float OuterScale { get; } = outerScale;
    public float InnerScale { get; } = innerScale;
}

/// <summary>
/// 环模板：PPT 内选中带填充的闭合形状（如椭圆）→ 绑定 → 按每层厚度缩放复制 → 大小两份布尔减运算。
/// </summary>
internal static class LatheTemplateRingBuilder
{
    /// <summary>选区内环模板（不含截面 FreeForm、不含轴线）。</summary>
    public static bool TryResolveTemplateFromSelection(
        IReadOnlyList<PptShape> selected,
        PptShape profile,
        PptShape axisLine,
        out LatheTemplateRingCapture capture,
        out string error)
    {
        capture = null;
        error = null;
        // A null pick with no error means the selection holds no candidate. Callers tell this
        // apart from a rejected candidate by checking whether error is set.
        var template = PickRingTemplateShape(selected, profile, axisLine);
        if (template == null)
        {
            return false;
        }

        if (!ShapeCurvePathSampler.IsFilledLatheProfileCandidate(template))
        {
            error = "环模板须为带填充的闭合形状。";
            return false;
        }

        // No slide is passed here, so no slide ID is attached. TryResolveTemplateForLathe attaches
        // it afterwards when it has a slide.
        return TryBuildCapture(template, null, out capture, out error);
    }

    /// <summary>步① 之前：仅捕获当前选区中的环模板（须无 FreeForm 截面）。</summary>
    public static bool TryCaptureStandaloneFromSelection(PptApp app, out LatheTemplateRingCapture capture, out string error)
    {
        capture = null;
        error = null;
        if (app == null || app.ActiveWindow?.View?.Slide is not PptSlide slide)
        {
            error = "请先打开幻灯片。";
            return false;
        }

        var selected = ShapePictureHelper.CollectSelectedShapes(app);
        // The axis is passed only when exactly one vertical-axis candidate exists.
        // PickRingTemplateShapePublic still skips every axis-like shape on its own.
        var axisCandidates = ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(selected);
        var axisLine = axisCandidates.Count == 1 ? axisCandidates[0] : null;
        var template = PickRingTemplateShape(selected, null, axisLine);
        if (template == null)
        {
            error = "请单独选中环截面模板（带填充的闭合形状）。";
            return false;
        }

        if (!ShapeCurvePathSampler.IsFilledLatheProfileCandidate(template))
        {
            error = "环模板须为带填充的闭合形状。";
            return false;
        }

        return TryBuildCapture(template, slide, out capture, out error);
    }

    /// <summary>单次车削：截面与模板一起选中即可用（不依赖旧绑定 / Tag）。</summary>
    public static bool HasTemplateInSelection(
        IReadOnlyList<PptShape> selected,
        PptShape profile,
        PptShape axisLine)
    {
        return PickRingTemplateShape(selected, profile, axisLine) != null;
    }

    /// <summary>
    /// 车削主流程：单次选区含模板（优先本次模板）→ 否则已绑定且幻灯片仍有源形状。
    /// </summary>
    public static bool TryResolveTemplateForLathe(
        PptSlide slide,
        IReadOnlyList<PptShape> selected,
        PptShape profile,
        PptShape axisLine,
        LatheTemplateRingCapture storedCapture,
        out LatheTemplateRingCapture capture,
        out string error)
    {
        capture = null;
        error = null;

        // A template in the current selection takes priority over the stored binding and is
        // returned without replacing it.
        if (TryResolveTemplateFromSelection(selected, profile, axisLine, out capture, out error))
        {
            if (slide != null && capture != null)
            {
                TryAttachSlideId(capture, slide);
            }

            return true;
        }

        // A set error means a candidate was found but rejected, so the stored binding is not
        // tried.
        if (!string.IsNullOrEmpty(error))
        {
            return false;
        }

        // The stored binding is used only on a matching slide and while its source shape still
        // exists. MatchesSlide treats an unrecorded slide ID as a match.
        if (storedCapture is { IsValid: true })
        {
            if (!storedCapture.MatchesSlide(slide))
            {
                error = "已绑定模板在其他幻灯片，请在本页单独选中模板后点「读取环模板」。";
                return false;
            }

            if (LatheTemplateRingCapture.TryResolveSourceShape(slide, storedCapture) != null)
            {
                capture = storedCapture;
                return true;
            }

            error = "已绑定模板已从幻灯片删除，请重新读取环模板。";
            return false;
        }

        error = "未绑定环模板。\r\n  · 每次换形：截面与模板一起选 → 一键车削（本次即用，不改默认绑定）\r\n  · 固定模板：单独选中模板 → 点「读取环模板」→ 之后只选截面即可";
        return false;
    }

    /// <summary>从当前选区读取模板并绑定到步⑥（不删除模板）。</summary>
    public static bool TryCaptureFromSelection(
        PptApp app,
        LatheRevolveStepSession session,
        out LatheTemplateRingCapture capture,
        out string error)
    {
        capture = null;
        error = null;
        // A session from step 1 is required so its profile and axis line can be excluded from the
        // selection.
        if (session == null || session.Slide == null)
        {
            error = "请先执行步① 识别截面与旋转轴。";
            return false;
        }

        var selected = ShapePictureHelper.CollectSelectedShapes(app);
        if (!TryResolveTemplateFromSelection(selected, session.Profile, session.AxisLineShape, out capture, out error))
        {
            // When nothing usable was found, a generic prompt replaces the empty error.
            if (string.IsNullOrEmpty(error))
            {
                error = "请单独选中环截面模板。";
            }

            return false;
        }

        TryAttachSlideId(capture, session.Slide);
        return true;
    }

    /// <summary>
    /// 车削层环：启用模板且模板有效时按模板缩放生成（非整圈扇区不生成）；否则走 FreeForm 多边形（可含扇区）。
    /// </summary>
    public static LatheRingLayerInsertResult InsertRingLayer(
        PptSlide slide,
        float axisX,
        float centerY,
        float innerRadiusPt,
        float outerRadiusPt,
        int fillRgb,
        bool enableSection,
        float sectionStartDegCw,
        float sectionEndDegCw,
        bool materialOnPositiveX,
        bool useTemplateRing,
        LatheTemplateRingCapture templateCapture)
    {
        // A partial sector with a valid template returns a null ring marked UsedTemplate rather
        // than falling back to FreeForm, so callers must check Ring.
        if (useTemplateRing && templateCapture is { IsValid: true })
        {
            if (enableSection && !LatheSectionGeometry.IsFullCircleSpan(sectionStartDegCw, sectionEndDegCw))
            {
                return new LatheRingLayerInsertResult(null, true, 0f, 0f);
            }

            // If the source shape can no longer be found, control falls through to the FreeForm
            // path.
            var template = LatheTemplateRingCapture.TryResolveSourceShape(slide, templateCapture);
            if (template != null)
            {
                // Each radius is divided by the template's half-extent. For example, reference 50
                // pt with outer 80 and inner 60 gives scales of 1.6 and 1.2.
                var outerScale = outerRadiusPt / templateCapture.ReferenceExtentPt;
                var innerScale = innerRadiusPt / templateCapture.ReferenceExtentPt;
                var ring = InsertTemplateRing(
                    slide,
                    template,
                    templateCapture,
                    axisX,
                    centerY,
                    innerRadiusPt,
                    outerRadiusPt,
                    fillRgb);
                return new LatheRingLayerInsertResult(ring, true, outerScale, innerScale);
            }
        }

        var freeFormRing = ShapeThreeDFormatHelper.InsertLatheAnnulusRingOrSector(
            slide,
            axisX,
            centerY,
            innerRadiusPt,
            outerRadiusPt,
            fillRgb,
            enableSection,
            sectionStartDegCw,
            sectionEndDegCw,
            materialOnPositiveX);
        return new LatheRingLayerInsertResult(freeFormRing, false, 0f, 0f);
    }

    /// <summary>已绑定模板时不支持定义扇区（须整圈扇区或清除模板）。</summary>
    public static bool IsTemplateSectionConflict(LatheRevolveOptions options)
    {
        // A conflict exists only when template use and sectioning are both on and the span is not
        // a full circle.
        if (options == null || !options.UseTemplateRing || !options.EnableSection)
        {
            return false;
        }

        return !LatheSectionGeometry.IsFullCircleSpan(options.SectionStartAngleDeg, options.SectionEndAngleDeg);
    }

    /// <summary>
    /// 按当前厚度生成环层：同一模板求大空心 − 小空心（PowerPoint 空心形状 MergeShapes）。
    /// 不使用「两次缩放 + 白填充假装 3D」：会露出轮廓线/三角块且杯壁不是真实体。
    /// </summary>
    /// <param name="axisX">旋转轴 X（模板应居中于此线）。</param>
    public static PptShape InsertTemplateRing(
        PptSlide slide,
        PptShape templateSource,
        LatheTemplateRingCapture capture,
        float axisX,
        float centerY,
        float innerRadiusPt,
        float outerRadiusPt,
        int fillRgb)
    {
        if (slide == null || templateSource == null || capture == null || !capture.IsValid || outerRadiusPt < 0.8f)
        {
            return null;
        }

        outerRadiusPt = Math.Max(0.8f, outerRadiusPt);
        // Radii are clamped the same way as in BuildAnnularSectorPoints. A hollow ring whose band
        // is under 0.08 pt yields null; for example, inner 10 and outer 10.05 give a band of 0.05.
        innerRadiusPt = Math.Max(0f, Math.Min(innerRadiusPt, outerRadiusPt - 0.25f));
        var band = outerRadiusPt - innerRadiusPt;
        if (innerRadiusPt >= 0.55f && band < 0.08f)
        {
            return null;
        }

        PptApp app = null;
        HashSet<int> mergeIdsBefore = null;
        PptShape outerShape = null;
        PptShape innerShape = null;
        PptShape result = null;
        try
        {
            try
            {
                // A failure to read Application leaves app null, and null is then passed to the
                // focus and merge helpers.
                app = ((Microsoft.Office.Interop.PowerPoint._Slide)slide).Application;
            }
            catch
            {
                // ignore
            }

            // Taken before any copy is made and later passed to TryMergeLatheSubtractPair.
            mergeIdsBefore = ShapeThreeDFormatHelper.SnapshotLatheMergeShapeIds(slide);
            // Every prepare here is matched by the restore call in finally, on every exit.
            LatheProfileShapeSlicer.MergeUiPrepare?.Invoke();
            PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);

            var scaleOuter = outerRadiusPt / capture.ReferenceExtentPt;
            outerShape = DuplicateAndScale(
                templateSource,
                capture,
                scaleOuter,
                axisX,
                centerY);
            if (outerShape == null)
            {
                return null;
            }

            ShapeThreeDFormatHelper.TryPrepareLatheMergeShape(outerShape, fillRgb);

            // An inner radius below 0.55 pt means no hole, so the scaled outer copy itself is
            // returned as a solid disc.
            if (innerRadiusPt < 0.55f)
            {
                return outerShape;
            }

            var scaleInner = innerRadiusPt / capture.ReferenceExtentPt;
            innerShape = DuplicateAndScale(
                templateSource,
                capture,
                scaleInner,
                axisX,
                centerY);
            if (innerShape == null)
            {
                return null;
            }

            ShapeThreeDFormatHelper.TryPrepareLatheMergeShape(innerShape, fillRgb);

            // The outer copy minus the inner copy.
            result = ShapeThreeDFormatHelper.TryMergeLatheSubtractPair(
                app,
                slide,
                outerShape,
                innerShape,
                mergeIdsBefore);
            if (result != null)
            {
                ShapeThreeDFormatHelper.TryPrepareLatheMergeShape(result, fillRgb);
            }

            return result;
        }
        catch
        {
            // Any exception while copying or merging yields null.
            return null;
        }
        finally
        {
            try
            {
                LatheProfileShapeSlicer.MergeUiRestore?.Invoke();
            }
            catch
            {
                // ignore
            }

            // Runs on every exit and receives both copies and the result, including when the outer
            // copy is itself the returned shape.
            ShapeThreeDFormatHelper.CleanupLatheMergeScratchShapes(outerShape, innerShape, result);
        }
    }

    /// <summary>从指定形状生成环模板绑定（不校验是否含 FreeForm 截面）。</summary>
    public static bool TryBuildCapture(
        PptShape template,
        PptSlide slide,
        out LatheTemplateRingCapture capture,
        out string error)
    {
        capture = null;
        error = null;
        if (template == null)
        {
            error = "未指定环模板。";
            return false;
        }

        float width;
        float height;
        try
        {
            width = (float)template.Width;
            height = (float)template.Height;
        }
        catch
        {
            error = "无法读取模板尺寸。";
            return false;
        }

        if (width < 0.5f || height < 0.5f)
        {
            error = "模板过小，无法作为环截面。";
            return false;
        }

        int sourceId;
        try
        {
            sourceId = template.Id;
        }
        catch
        {
            error = "无法读取模板 Id。";
            return false;
        }

        // For example, a 100 x 60 template gives a reference of 50, so scale = radius / 50 makes
        // the larger side equal to 2 * radius.
        var reference = Math.Max(width, height) * 0.5f;
        capture = new LatheTemplateRingCapture
        {
            SourceShapeId = sourceId,
            WidthPt = width,
            HeightPt = height,
            ReferenceExtentPt = reference
        };
        TryAttachSlideId(capture, slide);
        // Validity decides the result, so an Id of 0 returns false with no error text.
        return capture.IsValid;
    }

    private static void TryAttachSlideId(LatheTemplateRingCapture capture, PptSlide slide)
    {
        if (capture == null || slide == null)
        {
            return;
        }

        try
        {
            // On failure SourceSlideId keeps its value, which is 0 for a new capture, and
            // MatchesSlide then accepts any slide.
            capture.SourceSlideId = ((Microsoft.Office.Interop.PowerPoint._Slide)slide).SlideID;
        }
        catch
        {
            // ignore
        }
    }

    private static PptShape PickRingTemplateShape(
        IReadOnlyList<PptShape> selected,
        PptShape profile,
        PptShape axisLine)
    {
        return PickRingTemplateShapePublic(selected, profile, axisLine);
    }

    /// <summary>在一键车削前校验选区环模板（UI 用）。</summary>
    public static PptShape PickRingTemplateShapePublic(
        IReadOnlyList<PptShape> selected,
        PptShape profile,
        PptShape axisLine)
    {
        if (selected == null || selected.Count == 0)
        {
            return null;
        }

        // A null profile or axis leaves its Id at 0 for the exclusion test below.
        var profileId = 0;
        var axisId = 0;
        try
        {
            if (profile != null)
            {
                profileId = profile.Id;
            }

            if (axisLine != null)
            {
                axisId = axisLine.Id;
            }
        }
        catch
        {
            // ignore
        }

        PptShape fallback = null;
        // Returns the first shape in selection order that is not the profile or axis, is not
        // axis-like, and is a filled candidate. If none qualifies, the result is null.
        foreach (var shape in selected)
        {
            if (shape == null)
            {
                continue;
            }

            int id;
            try
            {
                id = shape.Id;
            }
            catch
            {
                continue;
            }

            if (id == profileId || id == axisId)
            {
                continue;
            }

            // The shape is wrapped in a one-element array so the axis detector can test it alone.
            if (ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(new[] { shape }).Count > 0)
            {
                continue;
            }

            if (ShapeCurvePathSampler.IsFilledLatheProfileCandidate(shape))
            {
                return shape;
            }
        }

        return fallback;
    }

    private static PptShape DuplicateAndScale(
        PptShape templateSource,
        LatheTemplateRingCapture capture,
        float scale,
        float axisX,
        float centerY)
    {
        if (templateSource == null || capture == null || scale <= 0.0001f)
        {
            return null;
        }

        // The copy is resized and centered on the axis at centerY. For example, 100 x 60 at scale
        // 1.6 becomes 160 x 96 with Left = axisX - 80 and Top = centerY - 48.
        var shape = Shape3DArrayPlacement.DuplicateShape(templateSource);
        if (shape == null)
        {
            return null;
        }

        try
        {
            var w = capture.WidthPt * scale;
            var h = capture.HeightPt * scale;
            shape.Width = w;
            shape.Height = h;
            shape.Left = axisX - w / 2f;
            shape.Top = centerY - h / 2f;
            System.Threading.Thread.Sleep(10);
            return shape;
        }
        catch
        {
            // A copy that failed mid-resize is deleted so it does not stay on the slide.
            TryDeleteShapeQuiet(shape);
            return null;
        }
    }


    private static void TryDeleteShapeQuiet(PptShape shape)
    {
        if (shape == null)
        {
            return;
        }

        try
        {
            shape.Delete();
        }
        catch
        {
            // ignore
        }
    }
}

/// <summary>已捕获的环层模板（记录源形状 Id、所在幻灯片与尺寸）。</summary>
internal sealed class LatheTemplateRingCapture
{
    public int SourceShapeId { get; set; }
    /// <summary>绑定时的幻灯片 ID，用于对比选区是否仍是同一张图。</summary>
    public int SourceSlideId { get; set; }
    public float WidthPt { get; set; }
    public float HeightPt { get; set; }
    public float ReferenceExtentPt { get; set; }

    /// <summary>
    /// Requires a positive Id and width, height and reference extent each of at least 0.5 pt.
    /// </summary>
    public bool IsValid =>
        SourceShapeId > 0
        && WidthPt >= 0.5f
        && HeightPt >= 0.5f
        && ReferenceExtentPt >= 0.5f;

    public bool MatchesSlide(PptSlide slide)
    {
        // A null slide, an unrecorded slide ID, or a failed read all count as a match.
        if (slide == null || SourceSlideId == 0)
        {
            return true;
        }

        try
        {
            return ((Microsoft.Office.Interop.PowerPoint._Slide)slide).SlideID == SourceSlideId;
        }
        catch
        {
            return true;
        }
    }

    public static PptShape TryResolveSourceShape(PptSlide slide, LatheTemplateRingCapture capture)
    {
        // The slide's shapes are scanned by Id using the collection's 1-based index. The result is
        // null on a slide mismatch, a missing shape or any read error.
        if (slide == null || capture == null || capture.SourceShapeId <= 0)
        {
            return null;
        }

        if (!capture.MatchesSlide(slide))
        {
            return null;
        }

        try
        {
            var count = ((Microsoft.Office.Interop.PowerPoint._Slide)slide).Shapes.Count;
            for (var i = 1; i <= count; i++)
            {
                var shape = ((Microsoft.Office.Interop.PowerPoint._Slide)slide).Shapes[i];
                if (shape != null && shape.Id == capture.SourceShapeId)
                {
                    return shape;
                }
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }
}
