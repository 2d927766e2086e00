/*
 * Finds, checks and deletes the quick scale-bar decorations on a PowerPoint slide, which are a
 * line and a text box tied to one picture through shape tags. Decorations are found by scanning
 * the top-level slide shapes for the quick-scale tag and a picture-id tag equal to the picture's
 * Id. A tagged group found there stands in for the loose shapes. TryResolveQsbLineAndText then
 * picks the line and the text box, either from inside that single group or from the loose shapes.
 * The calibration readers then check the calibration and reference-nm tags on those two shapes.
 * Orphan cleanup first asks SemPictureBindIdService to rebind stale tags, then collects every
 * picture Id on the slide, including those inside groups, and deletes tagged decorations that
 * match none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 快速比例尺：直线 + 底部居中可编辑文本，成组写入当前版本的显微照片（由显微照片菜单嵌套设置驱动）。
    /// 不在「版本号」列展示；版本通过标记保持，删除换版本时同元素一并删除。
    /// </summary>
    internal static partial class QuickScaleBarService
    {
        /// <summary>
        /// The first match wins for each role. A shape counts as the line if it is tagged KindLine
        /// or has the line type, and as the box if it is tagged KindText or has the text-box type.
        /// The line test runs first, so a shape that qualifies for both becomes the line. A second
        /// line-like shape falls through to the box test and is taken only if it also passes that
        /// test.
        /// </summary>
        private static bool TryResolveQsbLineAndText(
            IReadOnlyList<Shape> decors,
            out Shape line,
            out Shape box)
        {
            // The outputs are cleared up front, so every false return leaves both of them null.
            line = null;
            box = null;
            if (decors == null || decors.Count == 0)
            {
                return false;
            }

            // A single decoration is treated as a group and searched through its 1-based
            // GroupItems. If that one shape is not a group, both outputs stay null and the result
            // is false, even when the shape is itself a line.
            if (decors.Count == 1)
            {
                var sh0 = decors[0];
                try
                {
                    if ((int)sh0.Type == MsoGroupType)
                    {
                        for (var i = 1; i <= sh0.GroupItems.Count; i++)
                        {
                            var c = sh0.GroupItems[i];
                            if (line == null
                                && (string.Equals(GetTag(c, TagKind), KindLine, StringComparison.Ordinal)
                                    || (int)c.Type == MsoLineType))
                            {
                                line = c;
                                continue;
                            }

                            // After the box is found, the remaining children are skipped for the
                            // box role, but the loop still runs so a later child can fill the line
                            // role.
                            if (box != null)
                            {
                                continue;
                            }

                            if (!string.Equals(GetTag(c, TagKind), KindText, StringComparison.Ordinal)
                                && (int)c.Type != MsoTextBoxType)
                            {
                                continue;
                            }

                            box = c;
                        }
                    }
                }
                catch
                {
                    // ignored
                }

                // An exception partway through the group keeps whatever was found before it, and
                // success still needs both roles filled.
                return line != null && box != null;
            }

            // With several loose shapes, the try sits inside the loop, so a null or failing shape
            // is skipped without ending the search.
            foreach (var sh in decors)
            {
                if (sh == null)
                {
                    continue;
                }

                try
                {
                    // The type is read once per shape. If reading it throws, the catch skips that
                    // shape.
                    var t = (int)sh.Type;
                    if (line == null)
                    {
                        if (string.Equals(GetTag(sh, TagKind), KindLine, StringComparison.Ordinal)
                            || t == MsoLineType)
                        {
                            line = sh;
                            continue;
                        }
                    }

                    if (box != null)
                    {
                        continue;
                    }

                    if (string.Equals(GetTag(sh, TagKind), KindText, StringComparison.Ordinal)
                        || t == MsoTextBoxType)
                    {
                        box = sh;
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return line != null && box != null;
        }

        /// <summary>
        /// 校验当前版本快速比例尺中「直线+文字框」是否存在，且直线或文字框带有标定写入的 <see cref="TagQsbCalBar"/>。
        /// </summary>
        internal static bool ShapeHasCalibratedQuickScaleDecoration(Slide slide, Shape pictureShape)
        {
            if (slide == null || pictureShape == null)
            {
                return false;
            }

            // Reading Id can throw for a shape that is no longer valid, and that counts as no
            // decoration.
            int pid;
            try
            {
                pid = pictureShape.Id;
            }
            catch
            {
                return false;
            }

            var decors = GetTopLevelQuickScaleDecorationsForPictureId(slide, pid);
            if (!TryResolveQsbLineAndText(decors, out var line, out var box))
            {
                return false;
            }

            // A shape counts as calibrated only if one of the two carries exactly "1" under an
            // ordinal comparison. Values such as "true" or " 1" do not count.
            return string.Equals(GetTag(line, TagQsbCalBar), "1", StringComparison.Ordinal)
                   || string.Equals(GetTag(box, TagQsbCalBar), "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// 已标定时读取 <b>REF_NM</b> 数值及标签文字框文本。
        /// 优先读 <b>文字框</b> Tag，为空时读直线 Tag。
        /// </summary>
        internal static bool TryGetCalibratedRefNm(
            Slide slide,
            Shape pictureShape,
            out double refNm,
            out string label)
        {
            // The outputs are reset first, so a false return gives refNm 0 and a null label,
            // except after a parse, where refNm keeps the parsed value.
            refNm = 0;
            label = null;
            if (slide == null || pictureShape == null)
            {
                return false;
            }

            int pid;
            try
            {
                pid = pictureShape.Id;
            }
            catch
            {
                return false;
            }

            var decors = GetTopLevelQuickScaleDecorationsForPictureId(slide, pid);
            if (!TryResolveQsbLineAndText(decors, out var line, out var box))
            {
                return false;
            }

            if (!string.Equals(GetTag(line, TagQsbCalBar), "1", StringComparison.Ordinal)
                && !string.Equals(GetTag(box, TagQsbCalBar), "1", StringComparison.Ordinal))
            {
                return false;
            }

            // The box tag is preferred, and the line tag is read only when the box has none or an
            // empty one.
            var s = GetTag(box, TagQsbRefNm);
            if (string.IsNullOrEmpty(s))
            {
                s = GetTag(line, TagQsbRefNm);
            }

            // The value is parsed with NumberStyles.Float and the invariant culture. "2.5e3"
            // parses to 2500, while "1,5" fails because thousands separators are not allowed. A
            // value of zero or below is rejected.
            if (string.IsNullOrEmpty(s)
                || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out refNm)
                || refNm <= 0)
            {
                return false;
            }

            try
            {
                // If the box has no text frame, the access throws and the label falls back below.
                label = (box.TextFrame.TextRange.Text ?? string.Empty).Trim();
            }
            catch
            {
                label = null;
            }

            // A blank label is replaced with the formatted value, so a true return always comes
            // with a non-empty label.
            if (string.IsNullOrWhiteSpace(label))
            {
                label = FormatRefNmLabel(refNm);
            }

            return true;
        }

        /// <summary>
        /// Picks nm, μm or mm by raw magnitude, rounds to a whole number and never goes below 1.
        /// For example, 250.4 gives "250 nm" and 0.3 gives "1 nm". The unit is chosen before
        /// rounding, so 999.6 gives "1000 nm". Math.Round rounds halves to even, so 2500 gives "2
        /// μm", 3500 gives "4 μm" and 1,000,000 gives "1 mm".
        /// </summary>
        internal static string FormatRefNmLabel(double refNm)
        {
            if (refNm < 1000.0)
            {
                return Math.Max(1.0, Math.Round(refNm)).ToString("F0", CultureInfo.InvariantCulture) + " nm";
            }

            if (refNm < 1000000.0)
            {
                return Math.Max(1.0, Math.Round(refNm * 0.001)).ToString("F0", CultureInfo.InvariantCulture) + " μm";
            }

            return Math.Max(1.0, Math.Round(refNm * 0.000001)).ToString("F0", CultureInfo.InvariantCulture) + " mm";
        }

        /// <summary>当前页全部与此配图绑定的快速比例尺元素。</summary>
        internal static List<Shape> GetTopLevelQuickScaleDecorationsForPictureId(Slide slide, int pictureId)
        {
            var result = new List<Shape>();
            if (slide == null)
            {
                return result;
            }

            // The Id is compared as an invariant decimal string, because tags store text.
            var pid = pictureId.ToString(CultureInfo.InvariantCulture);
            // Only top-level slide shapes are scanned, with 1-based indexes. The shape access here
            // is not wrapped in a try, so a COM failure reaches the caller.
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var sh = slide.Shapes[i];
                if (!string.Equals(GetTag(sh, TagQuickScale), "1", StringComparison.Ordinal))
                {
                    continue;
                }

                if (!string.Equals(GetTag(sh, TagPicId), pid, StringComparison.Ordinal))
                {
                    continue;
                }

                result.Add(sh);
            }

            if (result.Count == 0)
            {
                return result;
            }

            // If any match is tagged KindGroup, only the first such group is returned. This sends
            // TryResolveQsbLineAndText down its group path. Otherwise all matches are returned in
            // slide order.
            for (var i = 0; i < result.Count; i++)
            {
                if (string.Equals(GetTag(result[i], TagKind), KindGroup, StringComparison.Ordinal))
                {
                    return new List<Shape> { result[i] };
                }
            }

            return result;
        }

        public static void DeleteQuickScaleDecorationsForPicture(Slide slide, int pictureId)
        {
            // When a group is found, the list holds only that group. Deleting it removes its
            // children, while any loose shapes tagged for the same picture stay on the slide.
            var list = GetTopLevelQuickScaleDecorationsForPictureId(slide, pictureId);
            for (var i = 0; i < list.Count; i++)
            {
                try
                {
                    list[i].Delete();
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>删除页面上已无有效显微照片、但仍带快速比例尺标签的残留装饰（含 TAG 回绑后仍无图的情况）。</summary>
        public static void DeleteOrphanQuickScaleDecorationsOnSlide(Slide slide)
        {
            if (slide == null)
            {
                return;
            }

            // Rebinding runs first, so decorations whose picture-id tag is stale can be repointed
            // before they are judged orphans. If rebinding fails, the check goes on with the tags
            // as they stand.
            try
            {
                SemPictureBindIdService.RebindStaleOnSlide(slide);
            }
            catch
            {
                // ignored
            }

            var validPictureIds = new HashSet<string>(StringComparer.Ordinal);
            // Pictures nested inside groups count as valid targets.
            CollectPictureShapeIds(slide.Shapes, validPictureIds);

            // Deletions are collected first and applied afterwards. Deleting during the 1-based
            // index walk would shift the later shapes and skip one.
            var toDelete = new List<Shape>();
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                Shape sh;
                try
                {
                    sh = slide.Shapes[i];
                }
                catch
                {
                    continue;
                }

                if (!string.Equals(GetTag(sh, TagQuickScale), "1", StringComparison.Ordinal))
                {
                    continue;
                }

                // A decoration is kept if the bind service resolves a picture for it. Failing
                // that, it is kept if its picture-id tag matches any picture Id collected on the
                // slide. An empty tag means deletion.
                if (SemPictureBindIdService.ResolveBoundPicture(slide, sh) != null)
                {
                    continue;
                }

                var tagged = GetTag(sh, TagPicId);
                if (!string.IsNullOrEmpty(tagged) && validPictureIds.Contains(tagged))
                {
                    continue;
                }

                toDelete.Add(sh);
            }

            for (var i = 0; i < toDelete.Count; i++)
            {
                try
                {
                    toDelete[i].Delete();
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Walks the shape tree recursively. There are two overloads because Shapes and GroupShapes
        /// are separate collection types. The picture test and the group recursion are each in
        /// their own try, so a failed picture test still lets a group be searched.
        /// </summary>
        private static void CollectPictureShapeIds(Shapes shapes, ISet<string> ids)
        {
            if (shapes == null || ids == null)
            {
                return;
            }

            for (var i = 1; i <= shapes.Count; i++)
            {
                Shape sh;
                try
                {
                    sh = shapes[i];
                }
                catch
                {
                    continue;
                }

                try
                {
                    // The set removes duplicate Ids, and every Id is stored as an invariant
                    // decimal string to match the tag comparison.
                    if (ShapePictureHelper.IsPictureShape(sh))
                    {
                        ids.Add(sh.Id.ToString(CultureInfo.InvariantCulture));
                    }
                }
                catch
                {
                    // ignored
                }

                try
                {
                    if ((int)sh.Type == MsoGroupType)
                    {
                        CollectPictureShapeIds(sh.GroupItems, ids);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// This is the same walk as the Shapes overload, taken over a group's items so nested
        /// groups are also searched.
        /// </summary>
        private static void CollectPictureShapeIds(GroupShapes groupItems, ISet<string> ids)
        {
            if (groupItems == null || ids == null)
            {
                return;
            }

            for (var i = 1; i <= groupItems.Count; i++)
            {
                Shape sh;
                try
                {
                    sh = groupItems[i];
                }
                catch
                {
                    continue;
                }

                try
                {
                    if (ShapePictureHelper.IsPictureShape(sh))
                    {
                        ids.Add(sh.Id.ToString(CultureInfo.InvariantCulture));
                    }
                }
                catch
                {
                    // ignored
                }

                try
                {
                    if ((int)sh.Type == MsoGroupType)
                    {
                        CollectPictureShapeIds(sh.GroupItems, ids);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// This is the same recursive walk, but it adds every shape's Id rather than only pictures.
        /// A shape whose Id cannot be read is still searched for nested group items.
        /// </summary>
        private static void CollectAllShapeIds(Shapes shapes, ISet<string> ids)
        {
            if (shapes == null || ids == null)
            {
                return;
            }

            for (var i = 1; i <= shapes.Count; i++)
            {
                Shape sh;
                try
                {
                    sh = shapes[i];
                }
                catch
                {
                    continue;
                }

                try
                {
                    ids.Add(sh.Id.ToString(CultureInfo.InvariantCulture));
                }
                catch
                {
                    // ignored
                }

                try
                {
                    if ((int)sh.Type == MsoGroupType)
                    {
                        CollectAllShapeIds(sh.GroupItems, ids);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// This is the group-item counterpart of the walk above, with the same per-step try blocks.
        /// </summary>
        private static void CollectAllShapeIds(GroupShapes groupItems, ISet<string> ids)
        {
            if (groupItems == null || ids == null)
            {
                return;
            }

            for (var i = 1; i <= groupItems.Count; i++)
            {
                Shape sh;
                try
                {
                    sh = groupItems[i];
                }
                catch
                {
                    continue;
                }

                try
                {
                    ids.Add(sh.Id.ToString(CultureInfo.InvariantCulture));
                }
                catch
                {
                    // ignored
                }

                try
                {
                    if ((int)sh.Type == MsoGroupType)
                    {
                        CollectAllShapeIds(sh.GroupItems, ids);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// An immutable value holding eight floats, four for the box and four for the line. The
        /// constructor sets them once, and they are read-only afterwards.
        /// </summary>
        private readonly struct QuickScaleRelativeAnchor
        {
            public QuickScaleRelativeAnchor(
                float boxRl,
                float boxRt,
                float boxRw,
                float boxRh,
                float lineRl,
                float lineRt,
                float lineRw,
                float lineRh)
            {
                BoxRl = boxRl;
                BoxRt = boxRt;
                BoxRw = boxRw;
                BoxRh = boxRh;
                LineRl = lineRl;
                LineRt = lineRt;
                LineRw = lineRw;
                LineRh = lineRh;
            }

            public float BoxRl { get; }

            public float BoxRt { get; }

            public float BoxRw { get; }

            public float BoxRh { get; }

            public float LineRl { get; }

            public float LineRt { get; }

            public float LineRw { get; }

            public float LineRh { get; }
        }
    }
}
