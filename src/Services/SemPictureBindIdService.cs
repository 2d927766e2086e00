/*
 * Links annotation ("companion") shapes to the picture they measure by storing two PowerPoint
 * tags. The picture-id tag holds the picture's shape Id as text. The bind-uid tag holds a GUID
 * shared by the picture and its companions. BindCompanion writes both tags, and
 * ResolveBoundPicture reads them back: the uid first, then the id. RebindStaleOnSlide collects
 * pictures and companions across the slide and nested groups. It repairs companion tags that point
 * at the wrong shape, then mints a fresh uid for each picture that was rebound or that shares a
 * uid with another picture. All tag access goes through GetTag and SetTag, which match names
 * case-insensitively and swallow COM exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 图片与配套标注的稳定绑定（BindUid），解决 tag 内 shape.Id 过时或变动后的误绑。
    /// </summary>
    internal static class SemPictureBindIdService
    {
        public const string TagPicId = "EVNERIA_PIC_ID";
        public const string TagBindUid = "EVNERIA_PIC_UID";

        // MsoShapeType.msoGroup
        private const int MsoGroup = 6;

        /// <summary>
        /// Returns the picture's existing uid trimmed, or writes and returns a new 32-character
        /// GUID in "N" format; a null picture yields an empty string.
        /// </summary>
        public static string EnsureBindUid(Shape picture)
        {
            if (picture == null) return string.Empty;
            string existing = GetTag(picture, TagBindUid);
            if (!string.IsNullOrWhiteSpace(existing))
                return existing.Trim();
            string uid = Guid.NewGuid().ToString("N");
            SetTag(picture, TagBindUid, uid);
            return uid;
        }

        public static void BindCompanion(Shape companion, Shape picture)
        {
            if (companion == null || picture == null) return;
            string uid = EnsureBindUid(picture);
            // The uid is ensured first so the check can see whether a shape nested inside this
            // group already carries the same uid, for example a child that keeps its own tag.
            // Matching by uid would then be ambiguous, so the group gets its own new uid.
            if (IsGroupShape(picture) && ChildHasBindUid(picture, uid))
            {
                // 组合内子图形已带相同 UID 时为组合另发新 UID
                uid = Guid.NewGuid().ToString("N");
                SetTag(picture, TagBindUid, uid);
            }
            // The picture Id is written as invariant text so int.TryParse with InvariantCulture
            // can read it back elsewhere.
            SetTag(companion, TagPicId, picture.Id.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(uid))
                SetTag(companion, TagBindUid, uid);
        }

        private static bool IsGroupShape(Shape shape)
        {
            // The Type value is cast and compared with 6; any COM failure counts as "not a group".
            try { return shape != null && (int)shape.Type == MsoGroup; }
            catch { return false; }
        }

        /// <summary>
        /// Searches nested groups depth-first for a matching uid, comparing the trimmed value
        /// case-insensitively. A child that cannot be fetched is skipped, and a failure while
        /// reading the group's items yields false.
        /// </summary>
        private static bool ChildHasBindUid(Shape group, string uid)
        {
            if (group == null || string.IsNullOrWhiteSpace(uid)) return false;
            try
            {
                GroupShapes items = group.GroupItems;
                for (int i = 1; i <= items.Count; i++)
                {
                    Shape child;
                    try { child = items[i]; } catch { continue; }
                    if (string.Equals(GetTag(child, TagBindUid), uid.Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (IsGroupShape(child) && ChildHasBindUid(child, uid))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 解析配套标注绑定的图片：优先 BindUid（多张时取最近），其次 PIC_ID 指向的图片；
        /// 都找不到时返回 null，不做空间兜底。
        /// </summary>
        public static Shape ResolveBoundPicture(Slide slide, Shape companion)
        {
            if (slide == null || companion == null) return null;

            var pictures = new List<Shape>();
            var companions = new List<Shape>();
            // The picture pool includes pictures nested in groups, because CollectShapes recurses
            // into them.
            CollectShapes(slide.Shapes, pictures, companions);

            string uid = GetTag(companion, TagBindUid);
            if (!string.IsNullOrWhiteSpace(uid))
            {
                string key = uid.Trim();
                List<Shape> exact = pictures.Where(p =>
                    string.Equals(GetTag(p, TagBindUid), key, StringComparison.OrdinalIgnoreCase)).ToList();
                if (exact.Count == 1) return exact[0];
                // When several pictures share the uid, the one whose centre is closest to the
                // companion's centre wins.
                if (exact.Count > 1) return PickNearest(exact, companion);
            }

            if (int.TryParse(GetTag(companion, TagPicId), NumberStyles.Integer, CultureInfo.InvariantCulture, out int picId))
            {
                // The id is looked up across the whole slide, not only in the collected pool, but
                // the result is kept only if it is a picture. Label anchors and other shapes give
                // null here, unlike in ResolveTargetPicture.
                Shape byId = ShapePictureHelper.FindShapeById(slide, picId);
                if (byId != null && ShapePictureHelper.IsPictureShape(byId))
                    return byId;
            }

            return null;
        }

        /// <summary>
        /// 校正页面上过时的 PIC_ID / BindUid，返回重新绑定的标注数。
        /// 同一 BindUid 下有多张图片时重新发放 UID。
        /// </summary>
        public static int RebindStaleOnSlide(Slide slide)
        {
            // Processing order: ensure uids on calibrated pictures; index pictures by uid and Id;
            // rebind each companion; finally re-mint uids for the marked pictures, once every
            // companion's picture-id tag is correct.
            if (slide?.Shapes == null) return 0;

            var pictures = new List<Shape>();
            var companions = new List<Shape>();
            CollectShapes(slide.Shapes, pictures, companions);

            int rebound = 0;
            var clusterPictureIds = new HashSet<int>();

            // 已有标尺比例的图片先补上 BindUid
            foreach (Shape sh in pictures)
            {
                // Only pictures that already carry a nm-per-pixel value get a uid here;
                // uncalibrated pictures keep whatever uid they had.
                if (!SemImageIntrinsicsTags.TryGetNmPerPixel(sh, out _))
                    continue;
                EnsureBindUid(sh);
            }

            // Uid keys are trimmed and compared case-insensitively. If two pictures report the
            // same Id, the later one overwrites the earlier one in byIdPic.
            var picsByUid = new Dictionary<string, List<Shape>>(StringComparer.OrdinalIgnoreCase);
            var byIdPic = new Dictionary<int, Shape>();
            foreach (Shape p in pictures)
            {
                byIdPic[p.Id] = p;
                string uid = GetTag(p, TagBindUid);
                if (!string.IsNullOrWhiteSpace(uid))
                {
                    string key = uid.Trim();
                    if (!picsByUid.TryGetValue(key, out List<Shape> list))
                    {
                        list = new List<Shape>();
                        picsByUid[key] = list;
                    }
                    list.Add(p);
                }
            }

            foreach (Shape sh in companions)
            {
                Shape pic = ResolveTargetPicture(slide, sh, pictures, picsByUid, byIdPic, out bool fromUidOrSpatial);
                if (pic == null) continue;

                string expectId = pic.Id.ToString(CultureInfo.InvariantCulture);
                string tagId = GetTag(sh, TagPicId);
                // The tag counts as stale if it differs from the resolved picture's Id. Even a
                // matching tag counts as stale when FindShapeById resolves it to a shape that is
                // neither a picture nor a label anchor.
                bool idStale = !string.Equals(tagId, expectId, StringComparison.Ordinal);
                if (!idStale && IsPicIdPointingAtNonPicture(slide, tagId))
                    idStale = true;

                // Covers a companion with the correct id but no uid, when its picture does have
                // one; BindCompanion then copies the uid over.
                bool newTagHasUid = string.IsNullOrWhiteSpace(GetTag(sh, TagBindUid))
                                  && !string.IsNullOrWhiteSpace(GetTag(pic, TagBindUid));
                if (idStale || newTagHasUid)
                {
                    BindCompanion(sh, pic);
                    rebound++;
                    // A picture reached through a stale id, a uid or the nearest-shape fallback is
                    // marked so that it gets a fresh uid below.
                    if (idStale || fromUidOrSpatial)
                        clusterPictureIds.Add(pic.Id);
                }
            }

            // 同一 UID 下有多张图 → 重新发放 BindUid
            foreach (KeyValuePair<string, List<Shape>> kv in picsByUid)
            {
                // Pictures that share one uid are all marked. Each one gets its own new GUID,
                // which separates them.
                if (kv.Value.Count > 1)
                {
                    foreach (Shape s in kv.Value)
                        clusterPictureIds.Add(s.Id);
                }
            }

            foreach (int picId in clusterPictureIds)
            {
                if (byIdPic.TryGetValue(picId, out Shape pic))
                    RemintUidForPictureCluster(pic, companions);
            }

            return rebound;
        }

        private static void RemintUidForPictureCluster(Shape picture, List<Shape> companions)
        {
            if (picture == null) return;
            // One new GUID is written to the picture and to every collected companion whose
            // picture-id text equals the picture's Id (ordinal comparison); companions bound only
            // by uid are not updated here.
            string newUid = Guid.NewGuid().ToString("N");
            SetTag(picture, TagBindUid, newUid);
            string picIdText = picture.Id.ToString(CultureInfo.InvariantCulture);
            foreach (Shape sh in companions)
            {
                if (string.Equals(GetTag(sh, TagPicId), picIdText, StringComparison.Ordinal))
                    SetTag(sh, TagBindUid, newUid);
            }
        }

        private static Shape ResolveTargetPicture(
            Slide slide,
            Shape companion,
            List<Shape> pictures,
            Dictionary<string, List<Shape>> picsByUid,
            Dictionary<int, Shape> picById,
            out bool fromUidOrSpatial)
        {
            // Resolution order: uid match in the pool; picture id found in the pool; picture id
            // pointing at a label anchor anywhere on the slide; otherwise the nearest picture, but
            // only when the id is treated as unusable.
            fromUidOrSpatial = false;
            string uid = GetTag(companion, TagBindUid);
            if (!string.IsNullOrWhiteSpace(uid) && picsByUid.TryGetValue(uid.Trim(), out List<Shape> byUid) && byUid.Count > 0)
            {
                fromUidOrSpatial = true;
                if (byUid.Count == 1) return byUid[0];
                // For duplicate uids, a group that sits directly in slide.Shapes is preferred over
                // nested copies; otherwise the nearest shape is used.
                Shape topGroup = byUid.FirstOrDefault(s => IsGroupShape(s) && IsTopLevelOnSlide(slide, s));
                if (topGroup != null) return topGroup;
                return PickNearest(byUid, companion);
            }

            string picIdText = GetTag(companion, TagPicId);
            if (int.TryParse(picIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int picId))
            {
                if (picById.TryGetValue(picId, out Shape direct))
                    return direct;
            }
            if (int.TryParse(picIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int legacyPicId))
            {
                // Reached when the id is valid but the shape is not in the picture pool.
                Shape legacy = ShapePictureHelper.FindShapeById(slide, legacyPicId);
                // PIC_ID 指向标注锚点图形时直接返回，不走空间兜底
                if (legacy != null && ShapePictureHelper.IsLabelAnchorShape(legacy))
                    return legacy;
            }

            // The nearest-shape fallback runs when the tag is empty, when it names a shape that is
            // neither a picture nor an anchor, or when the id cannot be found anywhere. Example: a
            // tag of "12" naming an existing picture outside the pool meets none of these, so the
            // method returns null.
            bool needSpatial = string.IsNullOrEmpty(picIdText)
                || IsPicIdPointingAtNonPicture(slide, picIdText)
                || (int.TryParse(picIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int stalePid)
                    && !picById.ContainsKey(stalePid)
                    && ShapePictureHelper.FindShapeById(slide, stalePid) == null);
            if (needSpatial)
            {
                List<Shape> pool = pictures.Where(p => SemImageIntrinsicsTags.TryGetNmPerPixel(p, out _)).ToList();
                // Calibrated pictures are preferred as fallback targets; if none exist, every
                // collected picture is eligible.
                if (pool.Count == 0) pool = pictures;
                Shape nearest = PickNearest(pool, companion);
                if (nearest != null)
                {
                    fromUidOrSpatial = true;
                    return nearest;
                }
            }

            return null;
        }

        private static bool IsPicIdPointingAtNonPicture(Slide slide, string picIdText)
        {
            // Returns true only when the text parses, a shape with that Id exists, and that shape
            // is neither a picture nor a label anchor; an unparsable or missing id gives false.
            if (slide == null || !int.TryParse(picIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                return false;
            Shape sh = ShapePictureHelper.FindShapeById(slide, id);
            if (sh == null) return false;
            if (ShapePictureHelper.IsPictureShape(sh)) return false;
            if (ShapePictureHelper.IsLabelAnchorShape(sh)) return false;
            return true;
        }

        private static bool IsTopLevelOnSlide(Slide slide, Shape shape)
        {
            if (slide?.Shapes == null || shape == null) return false;
            try
            {
                // Only direct members of slide.Shapes are enumerated, so a shape nested in a group
                // is not counted as top-level.
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    if (slide.Shapes[i].Id == shape.Id) return true;
                }
            }
            catch { }
            return false;
        }

        private static Shape PickNearest(IReadOnlyList<Shape> candidates, Shape anchor)
        {
            if (candidates == null || candidates.Count == 0 || anchor == null) return null;
            // Compares squared distances between centre points. Example: with the anchor centre at
            // (100,100), a centre at (103,104) scores 9+16=25 and beats one at (90,100), which
            // scores 100.
            double ax, ay;
            try
            {
                ax = anchor.Left + anchor.Width * 0.5;
                ay = anchor.Top + anchor.Height * 0.5;
            }
            catch { return candidates[0]; }

            Shape best = null;
            double bestD = double.MaxValue;
            foreach (Shape sh in candidates)
            {
                try
                {
                    double cx = sh.Left + sh.Width * 0.5;
                    double cy = sh.Top + sh.Height * 0.5;
                    double d = (cx - ax) * (cx - ax) + (cy - ay) * (cy - ay);
                    // The strict less-than keeps the earlier candidate on ties.
                    if (d < bestD) { bestD = d; best = sh; }
                }
                catch { }
            }
            return best;
        }

        private static void CollectShapes(Shapes shapes, List<Shape> pictures, List<Shape> companions)
        {
            if (shapes == null) return;
            for (int i = 1; i <= shapes.Count; i++)
            {
                Shape sh;
                try { sh = shapes[i]; } catch { continue; }

                try
                {
                    // A top-level group joins the picture pool only if it is a label anchor or an
                    // arrange target. Its members are still collected, and the group is also
                    // listed as a companion if it carries companion tags.
                    if ((int)sh.Type == MsoGroup)
                    {
                        // 顶层组合本身是标注锚点或排版目标时，也纳入图片池
                        if (ShapePictureHelper.IsLabelAnchorShape(sh) || ShapePictureHelper.IsArrangeTargetPicture(sh))
                            pictures.Add(sh);
                        // Failures while reading group members are swallowed, so whatever was
                        // collected before the failure is kept.
                        try { CollectGroup(sh.GroupItems, pictures, companions); } catch { }
                        if (HasCompanionTag(sh)) companions.Add(sh);
                        continue;
                    }
                }
                catch { }

                // Also reached when reading the Type fails, so such a shape is classified as if it
                // were not a group.
                if (ShapePictureHelper.IsPictureShape(sh) || ShapePictureHelper.IsArrangeTargetPicture(sh))
                    pictures.Add(sh);
                if (HasCompanionTag(sh)) companions.Add(sh);
            }
        }

        private static void CollectGroup(GroupShapes items, List<Shape> pictures, List<Shape> companions)
        {
            if (items == null) return;
            for (int i = 1; i <= items.Count; i++)
            {
                Shape sh;
                try { sh = items[i]; } catch { continue; }
                try
                {
                    // Nested groups are only recursed into and never added themselves. Nested
                    // shapes qualify as pictures only through IsPictureShape, not through the
                    // arrange-target test.
                    if ((int)sh.Type == MsoGroup)
                    {
                        CollectGroup(sh.GroupItems, pictures, companions);
                        continue;
                    }
                }
                catch { }
                if (ShapePictureHelper.IsPictureShape(sh)) pictures.Add(sh);
                if (HasCompanionTag(sh)) companions.Add(sh);
            }
        }

        private static bool HasCompanionTag(Shape sh)
        {
            if (!string.IsNullOrEmpty(GetTag(sh, TagPicId))) return true;
            // A shape carrying only a uid counts as a companion unless it is a picture, because
            // pictures carry the same uid tag themselves.
            return !string.IsNullOrEmpty(GetTag(sh, TagBindUid)) && !ShapePictureHelper.IsPictureShape(sh);
        }

        private static string GetTag(Shape sh, string name)
        {
            // COM tag collections are 1-based. The value of the first tag whose name matches
            // case-insensitively is returned, or null if no tag matches.
            if (sh?.Tags == null || string.IsNullOrEmpty(name)) return null;
            for (int i = 1; i <= sh.Tags.Count; i++)
            {
                try
                {
                    if (string.Equals(sh.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        return sh.Tags.Value(i);
                }
                catch { }
            }
            return null;
        }

        private static void SetTag(Shape sh, string name, string value)
        {
            if (sh?.Tags == null || string.IsNullOrEmpty(name)) return;
            // The scan runs from the end and removes at most one existing tag with a
            // case-insensitive name match before the add; a null value is stored as an empty
            // string.
            for (int i = sh.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(sh.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        sh.Tags.Delete(sh.Tags.Name(i));
                        break;
                    }
                }
                catch { }
            }
            try { sh.Tags.Add(name, value ?? string.Empty); } catch { }
        }
    }
}
