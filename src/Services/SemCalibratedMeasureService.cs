/*
 * Measures lengths, ellipse diameters and angles drawn over calibrated microscope pictures on a
 * PowerPoint slide, then inserts a tagged text label bound to the picture underneath. Each public
 * entry reads the active slide and selection. When a suitable shape is already selected it is
 * measured at once. For length and diameter with no such shape, a draft line or oval tagged
 * TagMeasureDraft is inserted and SemMeasureDraftForm is opened. A measurement takes the shape's
 * unrotated slide coordinates, picks the smallest calibrated picture containing the anchor point,
 * scales point distances to source pixels per axis, multiplies by nm per pixel and formats the
 * result. Rotation anywhere in a shape's parent chain stops the measurement, and problems are
 * reported through message boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    /// <summary>
    /// 基于图片上的 EVNERIA_PIC_NMPP 标定，将电镜幻灯片坐标换算为物理尺寸，生成矢量标注（长 / 直径 / 夹角）。
    /// 标注与底图绑定。
    /// </summary>
    internal static class SemCalibratedMeasureService
    {
        /// <summary>
        /// Numeric type codes compared against (int)Shape.Type and Convert.ToInt32(AutoShapeType);
        /// the Oval, Can and Donut values all count as ellipse-like in IsEllipseOrCircleLike.
        /// </summary>
        private const int MsoLineType = 9;
        private const int MsoAutoShape = 1;
        private const int MsoShapeGroup = 6;
        private const int MsoAutoShapeOval = 9;
        private const int MsoAutoShapeCan = 13;
        private const int MsoAutoShapeDonut = 18;
        /// <summary>
        /// Written on every label textbox: TagMeasure marks it as a measurement label, and
        /// TagMeasureKind records "length", "diameter" or "angle".
        /// </summary>
        public const string TagMeasure = "EVNERIA_MEAS";
        public const string TagMeasureKind = "EVNERIA_MEAS_KIND";
        public const string TagPicId = "EVNERIA_PIC_ID";
        // 测量绘制草稿：用户画线/圆后点「取消」可撤销，保存则去掉此标签（与 EVNERIA_MEAS 标注区分，避免误处理）
        public const string TagMeasureDraft = "EVNERIA_MEAS_DRAFT";
        /// <summary>
        /// Tolerance in degrees. A shape or any parent shape whose absolute Rotation exceeds it
        /// makes IsRotationFreeChain fail, which blocks both measuring and draft insertion.
        /// </summary>
        private const float EpsilonRot = 0.1f;

        /// <summary>
        /// 与主选、对话框无关的测量流程入口（可在任意可编辑幻灯片调用）。
        /// </summary>
        public static void MeasureLineLengthAndAnnotate(global::Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Without an active window whose view holds a slide, the method returns silently with
            // no message.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                return;
            var slide = (global::Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var selection = app.ActiveWindow.Selection;
            // 优先：若已选中直线/连接符则直接量（保留原有「先选线再测长」用法）
            if (selection.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes)
            {
                // ShapeRange is 1-based. The first line or connector in selection order is
                // measured and any others are ignored.
                for (var i = 1; i <= selection.ShapeRange.Count; i++)
                {
                    if (IsLineOrConnector(selection.ShapeRange[i], out var sel))
                    {
                        RunLineMeasureFromShape(app, slide, sel);
                        return;
                    }
                }
            }
            // 无线选中：插入草稿直线，再「保存 / 取消」
            BeginDraftLineMeasureUI(app, slide);
        }

        /// <summary>
        /// Length is computed in pixel space: the slide delta between endpoints is scaled per axis
        /// to source pixels, the hypotenuse is taken and then multiplied by nm per pixel. Example:
        /// a picture 1000 px wide shown at 500 pt with nmpp 2 and a horizontal 100 pt line gives
        /// 200 px, 400 nm, "400.0 nm".
        /// </summary>
        internal static void RunLineMeasureFromShape(global::Microsoft.Office.Interop.PowerPoint.Application app, global::Microsoft.Office.Interop.PowerPoint.Slide slide, global::Microsoft.Office.Interop.PowerPoint.Shape line)
        {
            if (app == null || slide == null || line == null) return;
            if (!TryGetLineSlideEndpointsUnrotated(line, out var x1, out var y1, out var x2, out var y2)) return;
            // The midpoint, not either endpoint, decides which calibrated picture applies, and it
            // is also where the label is anchored.
            float mx = (x1 + x2) * 0.5f, my = (y1 + y2) * 0.5f;
            if (!TryResolveCalibratedPictureForPoint(slide, mx, my, out var picObj, out var nmpp, out var srcW, out var srcH))
                return;
            if (!MapSlideDeltaToSamplePixels(picObj, x2 - x1, y2 - y1, out var dpx, out var dpy)) return;
            // Scaling x and y separately before the hypotenuse keeps the result right for a
            // picture stretched unevenly. Example: dpx 300 and dpy 400 give 500 px, and with nmpp
            // 0.5 that is 250 nm.
            double dNm = Math.Sqrt(dpx * dpx + dpy * dpy) * nmpp;
            string t = FormatPhysicalLengthNm(dNm);
            InsertMeasureLabel(slide, picObj, mx, my, "length", t);
            // Clears the draft tag so a draft line becomes a kept shape; for a line without the
            // tag nothing changes.
            RemoveMeasureDraftTag(line);
        }
        /// <summary>
        /// 直接使用幻灯片上当前选中的椭圆/圆测径。
        /// </summary>
        public static void MeasureEllipseDiametersAndAnnotate(global::Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                return;
            var slide = (global::Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var selection = app.ActiveWindow.Selection;
            if (selection.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes)
            {
                for (var i = 1; i <= selection.ShapeRange.Count; i++)
                {
                    if (IsEllipseOrCircleLike(selection.ShapeRange[i], out var el))
                    {
                        RunDiameterMeasureFromShape(app, slide, el);
                        return;
                    }
                }
            }
            // 无椭圆选中：插入草稿圆，再「保存 / 取消」
            BeginDraftOvalMeasureUI(app, slide);
        }

        /// <summary>
        /// The box centre picks the picture, and width and height are scaled to pixels and then nm.
        /// Sizes within 2% print their mean; otherwise width, height and the equal-area diameter
        /// 2·√(a·b) are printed. Example: 100 × 200 nm gives "100.0 nm  200.0 nm  141.4 nm".
        /// </summary>
        internal static void RunDiameterMeasureFromShape(global::Microsoft.Office.Interop.PowerPoint.Application app, global::Microsoft.Office.Interop.PowerPoint.Slide slide, global::Microsoft.Office.Interop.PowerPoint.Shape ell)
        {
            if (app == null || slide == null || ell == null) return;
            // The rotation check comes first because the diameter is read from the unrotated Width
            // and Height, which would not match a rotated outline.
            if (!IsRotationFreeChain(ell))
            {
                MessageBox.Show("该形状或上级组合存在旋转。请先「取消旋转」为 0° 再测径，以免坐标换算与显示不一致。", ProductBrand.Caption("测径"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // This internal method can be reached without the selection scan done in
            // MeasureEllipseDiametersAndAnnotate, so the shape type is checked again here.
            if (!IsEllipseOrCircleLike(ell, out var _)) { MessageBox.Show("选区中未找到椭圆/圆。", ProductBrand.Caption("测径"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            float cxW = GetSlideCumulativeLeft(ell) + ell.Width * 0.5f, cyW = GetSlideCumulativeTop(ell) + ell.Height * 0.5f;
            // The source pixel size from this call is discarded; MapSlideSizeToSamplePixels reads
            // it again from the picture's tags.
            if (!TryResolveCalibratedPictureForPoint(slide, cxW, cyW, out var picObj, out var nmpp, out _, out _)) return;
            if (!MapSlideSizeToSamplePixels(picObj, ell.Width, ell.Height, out var wpx, out var hpx)) return;
            // ar and br are the semi-axes in nm. Math.Max keeps the square root's argument
            // non-negative.
            double wNm = wpx * nmpp, hNm = hpx * nmpp, ar = wNm * 0.5, br = hNm * 0.5, dEll = 2.0 * Math.Sqrt(Math.Max(0, ar * br));
            string txt;
            // Relative difference against the width, with 1e-9 as the divisor floor when the width
            // maps to 0 nm. Example: 100 and 101 nm give 0.0099, under 0.02, so "100.5 nm" is
            // printed.
            if (Math.Abs(wNm - hNm) / Math.Max(1e-9, wNm) < 0.02) txt = FormatPhysicalLengthNm((wNm + hNm) * 0.5);
            else txt = FormatPhysicalLengthNm(wNm) + "  " + FormatPhysicalLengthNm(hNm) + "  " + FormatPhysicalLengthNm(dEll);
            InsertMeasureLabel(slide, picObj, cxW, cyW, "diameter", txt);
            RemoveMeasureDraftTag(ell);
        }

        /// <summary>
        /// The angle uses the first two lines or connectors in the selection. Their direction
        /// vectors are mapped to pixel space so uneven picture stretch is accounted for,
        /// normalised, and the arccosine of their dot product is taken. nm per pixel is not needed
        /// because uniform scale cancels. Example: directions (1,0) and (1,1) give cos 0.7071, then
        /// "45.0°  135.0°".
        /// </summary>
        public static void MeasureAngleBetweenTwoLinesAndAnnotate(global::Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null) return;
            var slide = (global::Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes)
            {
                MessageBox.Show("请同时选中两条直线（在已标定电镜图上；Ctrl+点击）。", ProductBrand.Caption("测角"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A range of two or more shapes may still hold fewer than two lines; that case is
            // caught after the scan below.
            if (sel.ShapeRange.Count < 2)
            {
                MessageBox.Show("请同时选中「两条」直线/连接符。", ProductBrand.Caption("测角"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var lines = new List<global::Microsoft.Office.Interop.PowerPoint.Shape>();
            for (var i = 1; i <= sel.ShapeRange.Count; i++)
            {
                if (IsLineOrConnector(sel.ShapeRange[i], out var ln))
                    lines.Add(ln);
            }
            if (lines.Count < 2) { MessageBox.Show("选区中需包含至少两条直线/连接符。", ProductBrand.Caption("测角"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var l1 = lines[0];
            var l2 = lines[1];
            if (!TryGetLineSlideEndpointsUnrotated(l1, out var x1, out var y1, out var x2, out var y2) || !TryGetLineSlideEndpointsUnrotated(l2, out var u1, out var v1, out var u2, out var v2))
                return;
            // The average of all four endpoints chooses the single picture both lines are mapped
            // against and anchors the label.
            float mx = (x1 + x2 + u1 + u2) * 0.25f, my = (y1 + y2 + v1 + v2) * 0.25f;
            if (!TryResolveCalibratedPictureForPoint(slide, mx, my, out var picObj, out var _, out _, out _)) return;
            if (!MapSlideDeltaToSamplePixels(picObj, x2 - x1, y2 - y1, out var d1x, out var d1y)) return;
            if (!MapSlideDeltaToSamplePixels(picObj, u2 - u1, v2 - v1, out var d2x, out var d2y)) return;
            double L1 = Math.Sqrt(d1x * d1x + d1y * d1y), L2 = Math.Sqrt(d2x * d2x + d2y * d2y);
            if (L1 < 1e-6 || L2 < 1e-6) { MessageBox.Show("某条直线的长度过短，无法计算夹角。", ProductBrand.Caption("测角"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // After the division both vectors have unit length, so their dot product is the cosine
            // of the angle between them.
            d1x /= L1; d1y /= L1; d2x /= L2; d2y /= L2;
            double c = d1x * d2x + d1y * d2y;
            // Rounding can push the dot product slightly past ±1, where Math.Acos returns NaN, so
            // it is clamped first.
            if (c > 1) c = 1;
            if (c < -1) c = -1;
            double deg = Math.Acos(c) * 180.0 / Math.PI;
            if (double.IsNaN(deg) || double.IsInfinity(deg)) { MessageBox.Show("无法计算夹角。", ProductBrand.Caption("测角"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Endpoint order depends on flips, so line direction carries no meaning. The smaller
            // angle and its supplement are both printed; 120° gives "60.0°  120.0°".
            double acute = Math.Min(deg, 180.0 - deg);
            string txt = acute.ToString("F1", System.Globalization.CultureInfo.CurrentCulture) + "°  " + (180.0 - acute).ToString("F1", System.Globalization.CultureInfo.CurrentCulture) + "°";
            InsertMeasureLabel(slide, picObj, mx, my, "angle", txt);
        }
        /// <summary>在底图中部插入草稿直线供拖动测量，并打开草稿测量窗。</summary>
        private static void BeginDraftLineMeasureUI(global::Microsoft.Office.Interop.PowerPoint.Application app, global::Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            // The draft line spans the middle 60% of the picture's width at its vertical centre.
            // Example: a picture at left 100, top 50, sized 500 × 300 gives a line from (200,200)
            // to (500,200).
            if (app == null || slide == null) return;
            if (!TryGetTargetCalibratedPictureForDraft(app, slide, out var picture))
                return;
            if (!GetSlideAabbUnrotated(picture, out var l, out var t, out var w, out var h))
            { MessageBox.Show("位图外接框无法解析或位图/上级组合存在非零旋转。请取消旋转为 0° 后再用本功能。", ProductBrand.Caption("测长"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            float cy = t + h * 0.5f;
            float x1 = l + w * 0.2f, y1 = cy, x2 = l + w * 0.8f, y2 = cy;
            // Late binding is used for the inserts and formatting. Each cosmetic step has its own
            // try so one failure does not stop the later steps or the draft form.
            dynamic d = slide;
            dynamic line;
            try
            {
                line = d.Shapes.AddLine((float)x1, (float)y1, (float)x2, (float)y2);
            }
            catch
            { MessageBox.Show("无法插入直线。", ProductBrand.Caption("测长"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try { line.Line.Weight = 1.5f; } catch { }
            try { line.Line.ForeColor.RGB = 0; } catch { }
            // The tag is set before the form opens, so the shape is already marked as a draft
            // while the form is up.
            SetOrAddTag((Microsoft.Office.Interop.PowerPoint.Shape)(object)line, TagMeasureDraft, "1");
            try
            {
                dynamic ld = line;
                ld.ZOrder(0);
            }
            catch { }
            try
            {
                line.Select();
            }
            catch { }
            try
            {
                // The form receives the slide index and shape Id rather than the COM object. The
                // flag is true here and false in the oval path.
                SemMeasureDraftForm.ShowForDraft(app, slide.SlideIndex, (int)line.Id, true);
            }
            catch { /* 测长草稿窗口失败不阻断 */ }
        }

        private static void BeginDraftOvalMeasureUI(global::Microsoft.Office.Interop.PowerPoint.Application app, global::Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            if (app == null || slide == null) return;
            if (!TryGetTargetCalibratedPictureForDraft(app, slide, out var picture))
                return;
            if (!GetSlideAabbUnrotated(picture, out var l, out var t, out var w, out var h))
            { MessageBox.Show("位图外接框无法解析或位图/上级组合存在非零旋转。请取消旋转为 0° 后再用本功能。", ProductBrand.Caption("测径"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The draft circle's diameter is 28% of the picture's shorter side, centred on the
            // picture. Example: 500 × 300 at (100,50) gives dia 84, left 308, top 158.
            float dia = Math.Min(w, h) * 0.28f;
            float left = l + 0.5f * (w - dia), top = t + 0.5f * (h - dia);
            dynamic d = slide;
            dynamic oval;
            try
            {
                oval = d.Shapes.AddShape(MsoAutoShapeOval, left, top, dia, dia);  // MsoAutoShapeOval = 9
            }
            catch
            { MessageBox.Show("无法插入椭圆。", ProductBrand.Caption("测径"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // A fully transparent fill leaves the picture visible inside the circle so its outline
            // can be fitted to a feature.
            try { oval.Fill.Transparency = 1f; } catch { }
            try { oval.Line.Weight = 1.2f; } catch { }
            try { oval.Line.ForeColor.RGB = 0; } catch { }
            SetOrAddTag((Microsoft.Office.Interop.PowerPoint.Shape)(object)oval, TagMeasureDraft, "1");
            try
            {
                dynamic ld = oval;
                ld.ZOrder(0);
            }
            catch { }
            try
            {
                oval.Select();
            }
            catch { }
            try
            {
                SemMeasureDraftForm.ShowForDraft(app, slide.SlideIndex, (int)oval.Id, false);
            }
            catch { /* 测径草稿失败不影响主流程 */ }
        }

        /// <summary>选区含已标定图则用其；否则取面积最大的已标定图为底图，例如只选中直线时本页有图即可画。</summary>
        private static bool TryGetTargetCalibratedPictureForDraft(global::Microsoft.Office.Interop.PowerPoint.Application? app, global::Microsoft.Office.Interop.PowerPoint.Slide slide, out global::Microsoft.Office.Interop.PowerPoint.Shape? picture)
        {
            picture = null;
            // A missing selection or slide returns false with no message. Only the no-picture case
            // below informs the user.
            if (app?.ActiveWindow?.Selection is not Microsoft.Office.Interop.PowerPoint.Selection sel || slide == null)
                return false;
            if (sel.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes)
            {
                for (var i = 1; i <= sel.ShapeRange.Count; i++)
                {
                    var p = sel.ShapeRange[i];
                    // The same three tests as CollectCalibratedPictureShapes. Rotation is not
                    // checked for a selected picture here; the caller's GetSlideAabbUnrotated
                    // rejects it afterwards.
                    if (ShapePictureHelper.IsArrangeTargetPicture(p)
                        && SemImageIntrinsicsTags.TryGetNmPerPixel(p, out _)
                        && SemImageIntrinsicsTags.TryGetSourcePixelSize(p, out _, out _))
                    {
                        picture = p;
                        return true;
                    }
                }
            }
            global::Microsoft.Office.Interop.PowerPoint.Shape? best = null;
            double bestA = 0;
            foreach (var p in CollectCalibratedPictureShapes(slide))
            {
                if (!GetSlideAabbUnrotated(p, out _, out var t0, out var w0, out var h0)) continue;
                var a = w0 * h0;
                // The strict comparison keeps the earliest picture among equal areas. Pictures
                // whose box fails GetSlideAabbUnrotated, such as rotated ones, were skipped above.
                if (a <= bestA) continue;
                bestA = a;
                best = p;
            }
            picture = best;
            if (picture == null)
            {
                MessageBox.Show("本页没有可用的已标定电镜位图。请先对目标图使用「标定图」，或选中一张已标定图后重试。", ProductBrand.Caption("测量"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        private static void RemoveMeasureDraftTag(global::Microsoft.Office.Interop.PowerPoint.Shape? sh)
        {
            if (sh?.Tags == null) return;
            // Tags are scanned from the last index down and the first case-insensitive match is
            // deleted. A failure reading any single tag is ignored.
            for (var i = sh.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(sh.Tags.Name(i), TagMeasureDraft, StringComparison.OrdinalIgnoreCase))
                    { sh.Tags.Delete(sh.Tags.Name(i)); break; }
                }
                catch { /* ignore */ }
            }
        }

        private static bool TryGetLineSlideEndpointsUnrotated(global::Microsoft.Office.Interop.PowerPoint.Shape? line, out float x1, out float y1, out float x2, out float y2)
        {
            x1 = y1 = x2 = y2 = 0;
            if (line == null) return false;
            // When the check fails the user is told here, so callers just return on false.
            if (!IsRotationFreeChain(line))
            {
                MessageBox.Show("该线或其上级组合存在旋转。请先将所有相关形状的旋转置为 0° 再测距。", ProductBrand.Caption("测量"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            var lx = GetSlideCumulativeLeft(line);
            var ty = GetSlideCumulativeTop(line);
            bool hf = false, vf = false;
            // Any nonzero flip value counts as flipped. If reading either flag throws, both flags
            // fall back to unflipped.
            try { hf = Convert.ToInt32(line.HorizontalFlip) != 0; vf = Convert.ToInt32(line.VerticalFlip) != 0; } catch { }
            x1 = hf ? lx + line.Width : lx;
            y1 = vf ? ty + line.Height : ty;
            // Endpoints are opposite corners of the line's box, chosen by its flip state, so a
            // length measured from them depends only on Width and Height. For example, a 30 by 40
            // pt box gives 50 pt before pixel scaling.
            x2 = hf ? lx : lx + line.Width;
            y2 = vf ? ty : ty + line.Height;
            return true;
        }

        private static bool IsLineOrConnector(global::Microsoft.Office.Interop.PowerPoint.Shape? sh, out global::Microsoft.Office.Interop.PowerPoint.Shape? line)
        {
            line = null;
            if (sh == null) return false;
            // A shape counts when its type equals MsoLineType or its Connector flag is nonzero.
            // Any COM error means "not a line".
            try { var t = (int)sh.Type; if (t == MsoLineType || Convert.ToInt32(sh.Connector) != 0) { line = sh; return true; } }
            catch { /* ignore */ }
            return false;
        }

        private static bool IsEllipseOrCircleLike(global::Microsoft.Office.Interop.PowerPoint.Shape? sh, out global::Microsoft.Office.Interop.PowerPoint.Shape? el)
        {
            el = null;
            if (sh == null) return false;
            try
            {
                // Only autoshapes pass. Since the measurement uses just the bounding box, Can and
                // Donut shapes are measured by their box like an oval.
                if ((int)sh.Type != MsoAutoShape) return false;
                var at = Convert.ToInt32(sh.AutoShapeType);
                if (at == MsoAutoShapeOval || at == MsoAutoShapeCan || at == MsoAutoShapeDonut) { el = sh; return true; }
            }
            catch { }
            return false;
        }

        private static float GetSlideCumulativeLeft(global::Microsoft.Office.Interop.PowerPoint.Shape sh)
        {
            float x = 0;
            object? o = sh;
            // Adds the Left of the shape and of each Shape reached through Parent, stopping at the
            // first parent that is not a Shape.
            while (o is global::Microsoft.Office.Interop.PowerPoint.Shape s) { x += s.Left; o = s.Parent; }
            return x;
        }

        private static float GetSlideCumulativeTop(global::Microsoft.Office.Interop.PowerPoint.Shape sh)
        {
            float y = 0;
            object? o = sh;
            while (o is global::Microsoft.Office.Interop.PowerPoint.Shape s) { y += s.Top; o = s.Parent; }
            return y;
        }

        /// <summary>宿主位图及其所有上级组合旋转均过小（近似 0°）时，才使用外接框换算，避免边框与量取点不对齐。</summary>
        private static bool IsRotationFreeChain(global::Microsoft.Office.Interop.PowerPoint.Shape sh)
        {
            object? o = sh;
            while (o is global::Microsoft.Office.Interop.PowerPoint.Shape s)
            {
                // A Rotation read that throws counts as rotated, so the chain check fails rather
                // than guessing.
                try { if (Math.Abs(s.Rotation) > EpsilonRot) return false; } catch { return false; }
                o = s.Parent;
            }
            return true;
        }

        /// <summary>
        /// Among calibrated pictures whose unrotated box contains the point (edges inclusive), the
        /// smallest by area wins, so a small picture over a larger one takes priority. Example: a
        /// point inside both 400 × 300 and 100 × 80 picks the 100 × 80. On equal areas the first
        /// one found is kept.
        /// </summary>
        private static bool TryResolveCalibratedPictureForPoint(
            global::Microsoft.Office.Interop.PowerPoint.Slide? slide,
            float x, float y,
            out global::Microsoft.Office.Interop.PowerPoint.Shape? pic,
            out double nmpp, out int srcW, out int srcH)
        {
            pic = null;
            nmpp = 0;
            srcW = srcH = 0;
            if (slide == null) return false;
            var hits = new List<(global::Microsoft.Office.Interop.PowerPoint.Shape shp, double area)>();
            foreach (var p in CollectCalibratedPictureShapes(slide))
            {
                if (!GetSlideAabbUnrotated(p, out var L, out var T, out var wpt, out var hpt)) continue;
                if (x < L || y < T || x > L + wpt || y > T + hpt) continue;
                var area = (double)(wpt * hpt);
                hits.Add((p, area));
            }
            if (hits.Count == 0)
            {
                MessageBox.Show("未在坐标处找到已标定（含 EVNERIA_PIC_NMPP）的电镜位图。请先执行「标定图」，将测量线/椭圆画在标定后图片范围内。", ProductBrand.Caption("测量"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            global::Microsoft.Office.Interop.PowerPoint.Shape? bestShp = null;
            var bestArea = double.MaxValue;
            foreach (var (shp, area) in hits)
            {
                if (area >= bestArea) continue;
                bestArea = area;
                bestShp = shp;
            }
            // The tags are read again for the chosen picture to fill nmpp and the source size, and
            // a separate message covers their absence.
            if (!SemImageIntrinsicsTags.TryGetNmPerPixel(bestShp, out nmpp) || !SemImageIntrinsicsTags.TryGetSourcePixelSize(bestShp, out srcW, out srcH))
            { MessageBox.Show("该图片缺少本征标定或像素尺寸标签。", ProductBrand.Caption("测量"), MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
            pic = bestShp;
            return true;
        }

        private static IEnumerable<global::Microsoft.Office.Interop.PowerPoint.Shape> CollectCalibratedPictureShapes(global::Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            var raw = new List<global::Microsoft.Office.Interop.PowerPoint.Shape>();
            // The slide is flattened up front, including shapes nested in groups, and the result
            // is then filtered lazily.
            AppendAllShapes(slide.Shapes, raw);
            foreach (var sh in raw)
            {
                if (ShapePictureHelper.IsArrangeTargetPicture(sh)
                    && SemImageIntrinsicsTags.TryGetNmPerPixel(sh, out _)
                    && SemImageIntrinsicsTags.TryGetSourcePixelSize(sh, out _, out _))
                    yield return sh;
            }
        }

        /// <summary>
        /// Depth-first: a group is added before its members and nested groups are recursed. Two
        /// overloads exist because Shapes and GroupShapes are separate collection types.
        /// </summary>
        private static void AppendAllShapes(global::Microsoft.Office.Interop.PowerPoint.Shapes? shapes, List<global::Microsoft.Office.Interop.PowerPoint.Shape> list)
        {
            if (shapes == null) return;
            for (var i = 1; i <= shapes.Count; i++)
            {
                var sh = shapes[i];
                list.Add(sh);
                try { if ((int)sh.Type == MsoShapeGroup) AppendAllShapes(sh.GroupItems, list); } catch { /* ignore */ }
            }
        }

        private static void AppendAllShapes(global::Microsoft.Office.Interop.PowerPoint.GroupShapes group, List<global::Microsoft.Office.Interop.PowerPoint.Shape> list)
        {
            for (var i = 1; i <= group.Count; i++)
            {
                var sh = group[i];
                list.Add(sh);
                try { if ((int)sh.Type == MsoShapeGroup) AppendAllShapes(sh.GroupItems, list); } catch { /* ignore */ }
            }
        }

        private static bool GetSlideAabbUnrotated(global::Microsoft.Office.Interop.PowerPoint.Shape? sh, out float l, out float t, out float w, out float h)
        {
            l = t = w = h = 0;
            if (sh == null) return false;
            if (!IsRotationFreeChain(sh))
            { l = t = w = h = 0; return false; }
            w = sh.Width;
            h = sh.Height;
            l = GetSlideCumulativeLeft(sh);
            t = GetSlideCumulativeTop(sh);
            // Returns false for a rotated chain or a side of 0.01 pt or less. The Map methods rely
            // on this to avoid dividing by a zero display size.
            return w > 0.01f && h > 0.01f;
        }

        private static bool MapSlideDeltaToSamplePixels(global::Microsoft.Office.Interop.PowerPoint.Shape? picture, float dxPt, float dyPt, out double dpx, out double dpy)
        {
            dpx = dpy = 0;
            if (!GetSlideAabbUnrotated(picture, out _, out _, out var wpt, out var hpt) || !SemImageIntrinsicsTags.TryGetSourcePixelSize(picture, out var w, out var h))
                return false;
            // The per-axis factor is source pixels per displayed point. Example: 2048 px shown at
            // 512 pt gives 4 px/pt, so dx 10 pt becomes 40 px. Signs are kept, so direction
            // survives for angles.
            dpx = dxPt * ((double)w / wpt);
            dpy = dyPt * ((double)h / hpt);
            return true;
        }

        private static bool MapSlideSizeToSamplePixels(global::Microsoft.Office.Interop.PowerPoint.Shape? picture, float wPt, float hPt, out double wpx, out double hpx)
        {
            wpx = hpx = 0;
            if (!GetSlideAabbUnrotated(picture, out _, out _, out var wpt, out var hpt) || !SemImageIntrinsicsTags.TryGetSourcePixelSize(picture, out var w, out var h))
                return false;
            // The same per-axis factor as MapSlideDeltaToSamplePixels, applied to a width and
            // height instead of a signed delta.
            wpx = wPt * ((double)w / wpt);
            hpx = hPt * ((double)h / hpt);
            return true;
        }

        private static void InsertMeasureLabel(global::Microsoft.Office.Interop.PowerPoint.Slide? slide, global::Microsoft.Office.Interop.PowerPoint.Shape? targetPicture, float anchorX, float anchorY, string kind, string text)
        {
            if (slide == null) return;
            try
            {
                dynamic d = slide;
                // 文本框宽 200、高 32，水平居中于锚点并置于其上方
                float tb = Math.Max(0f, anchorX - 100f);
                // Math.Max clamps the box to the slide's top-left. Example: anchor (300,200) gives
                // left 200, top 160, while anchor (50,20) gives (0,0).
                float to = Math.Max(0f, anchorY - 32f - 8f);
                var shp = d.Shapes.AddTextbox(1, tb, to, 200f, 32f);
                try
                {
                    shp.TextFrame.TextRange.Text = text;
                    try { shp.TextFrame.TextRange.Font.Size = 11f; } catch { }
                    try { shp.TextFrame.TextRange.Font.Name = "微软雅黑"; } catch { }
                }
                catch { }
                // Tags are applied even if setting the text or font failed. The binding below is
                // attempted only when a picture was resolved, and its errors are ignored.
                SetOrAddTag((Microsoft.Office.Interop.PowerPoint.Shape)shp, TagMeasure, "1");
                SetOrAddTag((Microsoft.Office.Interop.PowerPoint.Shape)shp, TagMeasureKind, kind);
                if (targetPicture != null)
                {
                    try { SemPictureBindIdService.BindCompanion((Microsoft.Office.Interop.PowerPoint.Shape)shp, targetPicture); }
                    catch { }
                }
            }
            catch
            {
                // Reached when the textbox cannot be added or tagging throws outside the inner try
                // blocks.
                MessageBox.Show("插入标注失败。请重试或确认幻灯片可编辑。", ProductBrand.Caption("测量"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static void SetOrAddTag(global::Microsoft.Office.Interop.PowerPoint.Shape? sh, string name, string value)
        {
                if (sh?.Tags == null) return;
                // Any existing tag with the same name (case-insensitive) is deleted before adding,
                // so each name holds a single value afterwards.
                for (var i = sh.Tags.Count; i >= 1; i--)
                    try { if (string.Equals(sh.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase)) { sh.Tags.Delete(sh.Tags.Name(i)); break; } } catch { }
                try { sh.Tags.Add(name, value); } catch { }
        }

        private static string FormatPhysicalLengthNm(double nm)
        {
            // Negative, NaN or infinite lengths print as an em dash. Otherwise values are shown in
            // nm below 1000, μm below 1e6, and mm above that, using the current culture's decimal
            // separator. Examples: 1234.5 → "1.23 μm", 2.5e6 → "2.50 mm".
            if (double.IsNaN(nm) || double.IsInfinity(nm) || nm < 0) return "—";
            if (nm < 1000) return nm.ToString("F1", CultureInfo.CurrentCulture) + " nm";
            if (nm < 1e6) return (nm * 1e-3).ToString("F2", CultureInfo.CurrentCulture) + " μm";
            return (nm * 1e-6).ToString("F2", CultureInfo.CurrentCulture) + " mm";
        }
    }
}
