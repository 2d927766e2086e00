/*
 * Stores a decoration shape's position and styling as string tags on the shape, relative to a
 * bound picture's frame, and reads them back so decorations can be re-fitted after the picture
 * changes. PersistSemDecorationLayoutTags writes the tags, TryReadSemDecorationLayoutTags parses
 * them into a DecorationSnapshot, and TryUpdateSemLayoutTagsFromCurrentGeometry rewrites only the
 * relative box after the decoration itself is moved. The two sync entry points flatten every shape
 * on a slide, including nested group members, pick the tagged decorations for a picture, and hand
 * them to a shared core that reapplies layout and then snaps the picture's scale bar. Every number
 * goes through the invariant culture, so tag text is the same under any user locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class SemScaleReplicationService
    {
        /// <summary>
        /// Marks sh as a decoration, records its relative frame, the picture's reference width and
        /// height, the shape type and rotation, then only the style fields that belong to that
        /// shape type. A null sh returns before any tag is written.
        /// </summary>
        private static void PersistSemDecorationLayoutTags(
            Shape sh,
            DecorationSnapshot snap,
            int picId,
            float refPicW,
            float refPicH)
        {
            if (sh == null)
                return;

            SetTagSafe(sh, TagSemDecor, "1");
            var slide = ShapePictureHelper.TryGetSlideFromShape(sh);
            // When the picture with picId is on the same slide, binding is handed to
            // BindCompanion; otherwise only the numeric id goes into TagSemPicId, the tag that
            // SyncAppliedDecorationsForPicture compares against.
            var picShape = ShapePictureHelper.FindShapeById(slide, picId);
            if (picShape != null)
                SemPictureBindIdService.BindCompanion(sh, picShape);
            else
                SetTagSafe(sh, TagSemPicId, picId.ToString(CultureInfo.InvariantCulture));
            // The layout flag "1" is the gate checked first by the reader, the geometry updater
            // and both sync methods.
            SetTagSafe(sh, TagSemLayout, "1");
            SetTagSafe(sh, TagSemRelL, snap.RelLeft.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(sh, TagSemRelT, snap.RelTop.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(sh, TagSemRelW, snap.RelWidth.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(sh, TagSemRelH, snap.RelHeight.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(sh, TagSemRefFw, refPicW.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(sh, TagSemRefFh, refPicH.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(sh, TagSemShapeT, snap.ShapeType.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(sh, TagSemRot, snap.Rotation.ToString(CultureInfo.InvariantCulture));

            // Line weight and colour are written only when the snapshot has them, while the dash
            // style is always written.
            if (snap.ShapeType == MsoLine)
            {
                if (snap.LineWeight.HasValue)
                    SetTagSafe(sh, TagSemLw, snap.LineWeight.Value.ToString(CultureInfo.InvariantCulture));
                if (snap.LineForeColorRgb.HasValue)
                    SetTagSafe(sh, TagSemLc, snap.LineForeColorRgb.Value.ToString(CultureInfo.InvariantCulture));
                SetTagSafe(sh, TagSemDash, snap.LineDashStyle.ToString(CultureInfo.InvariantCulture));
            }
            else if (snap.ShapeType == MsoTextBox)
            {
                SetTagSafe(sh, TagSemFz, snap.FontSize.ToString(CultureInfo.InvariantCulture));
                SetTagSafe(sh, TagSemPsb, snap.ParaSpaceBeforePt.ToString(CultureInfo.InvariantCulture));
                SetTagSafe(sh, TagSemPsa, snap.ParaSpaceAfterPt.ToString(CultureInfo.InvariantCulture));
                SetTagSafe(sh, TagSemLsr, snap.LineSpacingRule.ToString(CultureInfo.InvariantCulture));
                SetTagSafe(sh, TagSemLsv, snap.LineSpacing.ToString(CultureInfo.InvariantCulture));
            }
            else if (snap.ShapeType == MsoAutoShape && snap.AutoShapeType.HasValue)
            {
                SetTagSafe(sh, TagSemAst, snap.AutoShapeType.Value.ToString(CultureInfo.InvariantCulture));
                if (snap.FillForeColorRgb.HasValue)
                    SetTagSafe(sh, TagSemFill, snap.FillForeColorRgb.Value.ToString(CultureInfo.InvariantCulture));
                // A null LineVisible counts as false, so "0" is written and the reader later
                // treats the outline as hidden.
                if (snap.LineVisible.GetValueOrDefault())
                {
                    SetTagSafe(sh, TagSemAlv, "1");
                    if (snap.AutoShapeLineForeColorRgb.HasValue)
                        SetTagSafe(sh, TagSemAlc, snap.AutoShapeLineForeColorRgb.Value.ToString(CultureInfo.InvariantCulture));
                    if (snap.AutoShapeLineWeight.HasValue)
                        SetTagSafe(sh, TagSemAlw, snap.AutoShapeLineWeight.Value.ToString(CultureInfo.InvariantCulture));
                }
                else
                    SetTagSafe(sh, TagSemAlv, "0");
            }
        }

        /// <summary>
        /// Returns false unless the layout flag is exactly "1" and the four relative values, both
        /// reference sizes and the shape type are all present and parse; rotation and the per-type
        /// style tags are optional. On failure snap is a fresh default and both reference sizes may
        /// be 0 or partly parsed.
        /// </summary>
        private static bool TryReadSemDecorationLayoutTags(
            Shape sh,
            out DecorationSnapshot snap,
            out float refPicW,
            out float refPicH)
        {
            snap = new DecorationSnapshot();
            refPicW = 0f;
            refPicH = 0f;
            if (sh == null)
                return false;
            // The value match is ordinal and exact, while GetTag matches the tag name
            // case-insensitively.
            if (!string.Equals(GetTag(sh, TagSemLayout), "1", StringComparison.Ordinal))
                return false;

            var rl = GetTag(sh, TagSemRelL);
            var rt = GetTag(sh, TagSemRelT);
            var rw = GetTag(sh, TagSemRelW);
            var rh = GetTag(sh, TagSemRelH);
            var fw = GetTag(sh, TagSemRefFw);
            var fh = GetTag(sh, TagSemRefFh);
            var stStr = GetTag(sh, TagSemShapeT);
            var rotS = GetTag(sh, TagSemRot);
            if (string.IsNullOrEmpty(rl) || string.IsNullOrEmpty(rt) || string.IsNullOrEmpty(rw) ||
                string.IsNullOrEmpty(rh) || string.IsNullOrEmpty(fw) || string.IsNullOrEmpty(fh) ||
                string.IsNullOrEmpty(stStr))
                return false;

            if (!double.TryParse(rl, NumberStyles.Float, CultureInfo.InvariantCulture, out var relL) ||
                !double.TryParse(rt, NumberStyles.Float, CultureInfo.InvariantCulture, out var relT) ||
                !double.TryParse(rw, NumberStyles.Float, CultureInfo.InvariantCulture, out var relW) ||
                !double.TryParse(rh, NumberStyles.Float, CultureInfo.InvariantCulture, out var relH) ||
                !float.TryParse(fw, NumberStyles.Float, CultureInfo.InvariantCulture, out refPicW) ||
                !float.TryParse(fh, NumberStyles.Float, CultureInfo.InvariantCulture, out refPicH) ||
                !int.TryParse(stStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var st))
                return false;

            snap.RelLeft = relL;
            snap.RelTop = relT;
            snap.RelWidth = relW;
            snap.RelHeight = relH;
            snap.ShapeType = st;
            // A missing or unparsable rotation leaves the snapshot's default rotation.
            if (float.TryParse(rotS, NumberStyles.Float, CultureInfo.InvariantCulture, out var rot))
                snap.Rotation = rot;

            if (st == MsoLine)
            {
                var lw = GetTag(sh, TagSemLw);
                if (!string.IsNullOrEmpty(lw) &&
                    float.TryParse(lw, NumberStyles.Float, CultureInfo.InvariantCulture, out var lwf))
                    snap.LineWeight = lwf;
                var lc = GetTag(sh, TagSemLc);
                if (!string.IsNullOrEmpty(lc) &&
                    int.TryParse(lc, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lci))
                    snap.LineForeColorRgb = lci;
                var ds = GetTag(sh, TagSemDash);
                if (!string.IsNullOrEmpty(ds) &&
                    int.TryParse(ds, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dsi))
                    snap.LineDashStyle = dsi;
            }
            else if (st == MsoTextBox)
            {
                // TryParse of an empty or bad tag gives 0, so font size falls back to 10: absent
                // or "0" gives 10f, "14.5" gives 14.5f. Paragraph and line spacing fall back to 0
                // with no substitute.
                float.TryParse(GetTag(sh, TagSemFz), NumberStyles.Float, CultureInfo.InvariantCulture, out var fz);
                snap.FontSize = fz > 0 ? fz : 10f;
                float.TryParse(GetTag(sh, TagSemPsb), NumberStyles.Float, CultureInfo.InvariantCulture, out var psb);
                float.TryParse(GetTag(sh, TagSemPsa), NumberStyles.Float, CultureInfo.InvariantCulture, out var psa);
                snap.ParaSpaceBeforePt = psb;
                snap.ParaSpaceAfterPt = psa;
                int.TryParse(GetTag(sh, TagSemLsr), NumberStyles.Integer, CultureInfo.InvariantCulture, out var lsr);
                snap.LineSpacingRule = lsr;
                float.TryParse(GetTag(sh, TagSemLsv), NumberStyles.Float, CultureInfo.InvariantCulture, out var lsv);
                snap.LineSpacing = lsv;
            }
            else if (st == MsoAutoShape)
            {
                // A missing or non-positive value leaves AutoShapeType unset rather than 0.
                int.TryParse(GetTag(sh, TagSemAst), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ast);
                if (ast > 0)
                    snap.AutoShapeType = ast;
                var f = GetTag(sh, TagSemFill);
                if (!string.IsNullOrEmpty(f) &&
                    int.TryParse(f, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fi))
                    snap.FillForeColorRgb = fi;
                var alv = GetTag(sh, TagSemAlv);
                // Any value other than exactly "1", including a missing tag, sets LineVisible to
                // false instead of leaving it null.
                snap.LineVisible = string.Equals(alv, "1", StringComparison.Ordinal);
                if (snap.LineVisible.GetValueOrDefault())
                {
                    var alc = GetTag(sh, TagSemAlc);
                    if (!string.IsNullOrEmpty(alc) &&
                        int.TryParse(alc, NumberStyles.Integer, CultureInfo.InvariantCulture, out var aci))
                        snap.AutoShapeLineForeColorRgb = aci;
                    var alw = GetTag(sh, TagSemAlw);
                    if (!string.IsNullOrEmpty(alw) &&
                        float.TryParse(alw, NumberStyles.Float, CultureInfo.InvariantCulture, out var awf))
                        snap.AutoShapeLineWeight = awf;
                }
            }

            return true;
        }

        /// <summary>
        /// Scans tags by 1-based index and returns the first value whose name matches ignoring
        /// case. It returns an empty string when no tag matches, when the value is null, or when
        /// any access throws, so a null shape also yields an empty string.
        /// </summary>
        private static string GetTag(Shape sh, string name)
        {
            try
            {
                for (var i = 1; i <= sh.Tags.Count; i++)
                    if (string.Equals(sh.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        return sh.Tags.Value(i) ?? string.Empty;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes every tag with this name, ignoring case, and then adds one, so at most one copy
        /// remains. The scan counts down from Tags.Count so that a deletion never shifts an index
        /// not yet visited.
        /// </summary>
        private static void SetTagSafe(Shape shape, string name, string value)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name))
                return;

            // WPS 对象模型更容易在“重复 Add 同名标签”后只返回第一个命中。
            // 这里统一改成“先删同名，再重新 Add”，确保读写始终命中同一条标签。
            for (var i = shape.Tags.Count; i >= 1; i--)
            {
                // Each index has its own try so one failing read or delete does not stop the rest
                // of the scan.
                try
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        shape.Tags.Delete(shape.Tags.Name(i));
                    }
                }
                catch
                {
                }
            }

            try
            {
                // A null value is stored as an empty string, which every reader here treats as a
                // missing tag.
                shape.Tags.Add(name, value ?? string.Empty);
            }
            catch
            {
                // 标签写入失败不应再打断反注或迁移主流程。
                // 这里保留为弱保护，避免某些宿主版本的临时对象不支持写标签时直接抛异常。
            }
        }

        /// <summary>
        /// Adds each slide shape in 1-based order and, right after a group, all of its members
        /// depth-first, so groups appear in dest together with their children. If reading the type
        /// throws, the shape stays in the list without its members.
        /// </summary>
        private static void AppendSemShapesRecursive(Shapes shapes, List<Shape> dest)
        {
            if (shapes == null)
                return;
            for (var i = 1; i <= shapes.Count; i++)
            {
                var sh = shapes[i];
                dest.Add(sh);
                try
                {
                    // Type is read through dynamic late binding and cast to int before the
                    // comparison with MsoGroup.
                    if ((int)((dynamic)sh).Type == MsoGroup)
                        AppendSemGroupRecursive(sh.GroupItems, dest);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same walk as AppendSemShapesRecursive over a group's items, recursing for nested groups
        /// so members at any depth are collected.
        /// </summary>
        private static void AppendSemGroupRecursive(GroupShapes group, List<Shape> dest)
        {
            if (group == null)
                return;
            for (var i = 1; i <= group.Count; i++)
            {
                var sh = group[i];
                dest.Add(sh);
                try
                {
                    if ((int)((dynamic)sh).Type == MsoGroup)
                        AppendSemGroupRecursive(sh.GroupItems, dest);
                }
                catch
                {
                }
            }
        }

        /// <summary>在用户拖动/缩放装饰后，将当前几何写回相对参数（与 <see cref="PersistSemDecorationLayoutTags"/> 同一套 RL/RT/RW/RH 语义）。</summary>
        public static void TryUpdateSemLayoutTagsFromCurrentGeometry(Shape pic, Shape decor)
        {
            if (pic == null || decor == null)
                return;
            if (!string.Equals(GetTag(decor, TagSemLayout), "1", StringComparison.Ordinal))
                return;
            // Only the reference size is taken from the existing tags; if any required tag is
            // missing or bad, nothing is rewritten, so a partial set is never produced.
            if (!TryReadSemDecorationLayoutTags(decor, out _, out var refPicW, out var refPicH))
                return;

            // The 1e-6 floor keeps the divisions below from dividing by zero for a collapsed
            // picture.
            var picW = Math.Max(1e-6f, pic.Width);
            var picH = Math.Max(1e-6f, pic.Height);
            float l;
            float t;
            float w;
            float h;
            try
            {
                l = decor.Left;
                t = decor.Top;
                // Absolute value and a 0.01 floor keep the stored size positive for flipped or
                // collapsed decorations.
                w = Math.Max(0.01f, Math.Abs(decor.Width));
                h = Math.Max(0.01f, Math.Abs(decor.Height));
            }
            catch
            {
                return;
            }

            // Example: picture Left 100, Width 200 and decoration Left 150, Width 50 give relL
            // 0.25 and relW 0.25. Rotation and style tags are left as they were.
            var relL = (l - pic.Left) / picW;
            var relT = (t - pic.Top) / picH;
            var relW = w / picW;
            var relH = h / picH;

            SetTagSafe(decor, TagSemRelL, relL.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(decor, TagSemRelT, relT.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(decor, TagSemRelW, relW.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(decor, TagSemRelH, relH.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(decor, TagSemRefFw, refPicW.ToString(CultureInfo.InvariantCulture));
            SetTagSafe(decor, TagSemRefFh, refPicH.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// True only when every required layout tag exists and parses, exactly as
        /// TryReadSemDecorationLayoutTags decides.
        /// </summary>
        public static bool HasCompleteSemRelativeLayout(Shape sh)
        {
            return TryReadSemDecorationLayoutTags(sh, out _, out _, out _);
        }

        /// <summary>
        /// 在“缩放图片”之后调用：按图片当前外接框，把所有已反注装饰重新贴回当前图片几何。
        /// </summary>
        public static void SyncAppliedDecorationsToPictures(Slide slide)
        {
            if (slide == null)
                return;

            try
            {
                // Rebinding runs before any decoration is resolved, so the lookups below see what
                // it refreshed; a failure here is ignored and the sync still goes on.
                SemPictureBindIdService.RebindStaleOnSlide(slide);
            }
            catch
            {
            }

            var all = new List<Shape>();
            AppendSemShapesRecursive(slide.Shapes, all);

            // Grouping by picture Id makes the core, and its scale-bar snap, run once per picture
            // rather than once per decoration.
            var decorsByPic = new Dictionary<int, List<Shape>>();
            foreach (var sh in all)
            {
                if (!string.Equals(GetTag(sh, TagSemDecor), "1", StringComparison.Ordinal))
                    continue;
                if (!string.Equals(GetTag(sh, TagSemLayout), "1", StringComparison.Ordinal))
                    continue;
                var pic = SemPictureBindIdService.ResolveBoundPicture(slide, sh);
                if (pic == null)
                    continue;
                if (!decorsByPic.TryGetValue(pic.Id, out var list))
                {
                    list = new List<Shape>();
                    decorsByPic[pic.Id] = list;
                }

                list.Add(sh);
            }

            foreach (var pair in decorsByPic)
            {
                // The picture is looked up again by id and must be a picture shape; decorations
                // resolved to anything else are skipped.
                var pic = ShapePictureHelper.FindShapeById(slide, pair.Key);
                if (pic == null || !ShapePictureHelper.IsPictureShape(pic))
                    continue;
                SyncAppliedDecorationsForPictureCore(pic, pair.Value);
            }
        }

        /// <summary>
        /// Unlike the slide-wide sync, decorations are matched only by TagSemPicId text equal to
        /// this picture's Id, without rebinding or ResolveBoundPicture. If none match, the core
        /// returns early and the scale bar is not snapped.
        /// </summary>
        public static void SyncAppliedDecorationsForPicture(Slide slide, Shape picture)
        {
            if (slide == null || picture == null)
                return;

            var targetPictureId = picture.Id.ToString(CultureInfo.InvariantCulture);
            var all = new List<Shape>();
            AppendSemShapesRecursive(slide.Shapes, all);

            var samePicDecors = new List<Shape>();
            foreach (var sh in all)
            {
                if (!string.Equals(GetTag(sh, TagSemDecor), "1", StringComparison.Ordinal))
                    continue;
                if (!string.Equals(GetTag(sh, TagSemLayout), "1", StringComparison.Ordinal))
                    continue;
                if (!string.Equals(GetTag(sh, TagSemPicId), targetPictureId, StringComparison.Ordinal))
                    continue;
                samePicDecors.Add(sh);
            }

            SyncAppliedDecorationsForPictureCore(picture, samePicDecors);
        }

        /// <summary>
        /// Reapplies each decoration whose tags read completely and skips the others, then snaps
        /// the picture's scale bar once after all of them, so the snap sees the final layout. A
        /// null or empty list returns before the snap.
        /// </summary>
        private static void SyncAppliedDecorationsForPictureCore(Shape pic, List<Shape> decorations)
        {
            if (pic == null || decorations == null || decorations.Count == 0)
                return;

            foreach (var decor in decorations)
            {
                if (!TryReadSemDecorationLayoutTags(decor, out var snap, out var refPicW, out var refPicH))
                    continue;

                ApplyDecorationLayoutToExistingShape(decor, pic, snap, refPicW, refPicH);
            }

            // Scale-bar failures are swallowed so they cannot undo or interrupt the layout already
            // applied.
            try
            {
                var slide = ShapePictureHelper.TryGetSlideFromShape(pic);
                if (slide != null)
                    QuickScaleBarService.SnapPictureScaleBarToBottomRightLikeAuto(slide, pic);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first shape in the list, other than lineOrAny, that carries the calibration
        /// tag and is a text box; null when the list is null or nothing qualifies.
        /// </summary>
        private static Shape FindPairedCalTextBox(IReadOnlyList<Shape> samePicDecors, Shape lineOrAny)
        {
            if (samePicDecors == null)
                return null;
            foreach (var sh in samePicDecors)
            {
                if (sh == null || sh == lineOrAny)
                    continue;
                // Only shapes tagged EVNERIA_QSB_CAL with the value "1" qualify. The live shape type
                // is checked first; if reading it fails, the stored shape-type tag is used
                // instead.
                if (!string.Equals(GetTag(sh, "EVNERIA_QSB_CAL"), "1", StringComparison.Ordinal))
                    continue;
                try
                {
                    if ((int)((dynamic)sh).Type == MsoTextBox)
                        return sh;
                }
                catch
                {
                }

                // The fallback compares with MsoTextBox written in the invariant format, the same
                // text PersistSemDecorationLayoutTags stores in TagSemShapeT.
                if (string.Equals(GetTag(sh, TagSemShapeT), MsoTextBox.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    return sh;
            }

            return null;
        }
    }
}
