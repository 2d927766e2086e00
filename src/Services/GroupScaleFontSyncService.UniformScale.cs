/*
 * Shrinks the text fonts of registered picture groups to match the scale factors already applied
 * to their pictures. It returns how many groups had their fonts scaled. Each map entry goes
 * through a chain of filters: the shape must resolve to a known group with on-slide items, syncing
 * must be enabled, the group needs an id and the scale must shrink. Optionally, every picture in
 * the group must also appear in the map. A group that passes is resolved to a working slide and
 * items, its fonts are scaled, and it may then be scaled back up. A failure in one group is
 * swallowed so the remaining entries are still processed.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// 组内图片缩放后，按统一比例联动缩放组内文字字体（需先创建组合组并完成排版）。
    /// </summary>
    internal static partial class GroupScaleFontSyncService
    {
        public static int ApplyUniformScaleAndSyncFonts(
            Dictionary<int, float> scalesByShapeId,
            bool enabled,
            bool requireAllPictureScaled,
            bool allowManualGroupEdits)
        {
            // A null or empty map returns 0 before PowerPoint is touched.
            if (scalesByShapeId == null || scalesByShapeId.Count == 0)
                return 0;

            var ppApp = PowerPointHelper.GetPowerPointApplication();
            if (ppApp == null)
                return 0;

            Presentation presentation = null;
            try
            {
                // Any exception while reading ActivePresentation ends the call with 0, so nothing
                // is changed.
                presentation = ppApp.ActivePresentation;
            }
            catch
            {
                return 0;
            }

            int received = 0;
            int groupsMoved = 0;

            foreach (var kv in scalesByShapeId)
            {
                // Map keys are treated as shape ids. A key with no registered group is skipped and
                // is not counted as received.
                if (!KnownGroupRegistry.TryGetGroup(kv.Key, out var group) || group == null)
                    continue;

                if (!GroupFontScalingService.TryGetGroupItems(group, out var slide, out var groupItems))
                    continue;

                received++;

                if (!enabled)
                    continue;
                if (string.IsNullOrWhiteSpace(group.groupId))
                    continue;
                // Scales of 0.99 and above count as no shrink. For example, 0.995 is skipped and
                // 0.6 proceeds.
                if (kv.Value >= 0.99f)
                    continue;

                // 防止“组内部分图片未缩放却联动字体”导致字体被低估。
                if (requireAllPictureScaled)
                {
                    int totalPic = 0;
                    int scaledPic = 0;
                    foreach (var sid in GetPictureShapeIdList(presentation, group, slide, groupItems))
                    {
                        totalPic++;
                        if (scalesByShapeId.ContainsKey(sid))
                            scaledPic++;
                    }

                    // If a group holds 3 pictures and only 2 of their ids are keys in the map,
                    // then scaledPic is 2, which differs from 3, so the group is skipped. A group
                    // with no pictures found is skipped as well.
                    if (totalPic <= 0 || scaledPic != totalPic)
                        continue;
                }

                try
                {
                    if (!GroupFontScalingService.TryResolveGroupForFontMutation(
                            presentation,
                            group,
                            slide,
                            groupItems,
                            allowManualGroupEdits,
                            out var workingSlide,
                            out var workingGroupItems,
                            out var wasScaledDown,
                            out var upScaleFactor))
                        continue;

                    bool fontOk = GroupFontScalingService.ApplyFontScale(group, workingGroupItems, kv.Value);
                    // The group is scaled back up only when it was not reported as scaled down,
                    // the fonts were scaled, and the factor is positive and differs from 1 by more
                    // than 0.001. A factor of 1.0005 therefore leaves the group untouched.
                    if (!wasScaledDown && fontOk && upScaleFactor > 0f && Math.Abs(upScaleFactor - 1f) > 0.001f)
                    {
                        try
                        {
                            GroupFontScalingService.ScaleGroup(group, workingGroupItems, workingSlide, upScaleFactor);
                        }
                        catch
                        {
                            // 还原放大失败时保留联动字体结果
                        }
                    }

                    // The font result alone decides the count, so a group whose up-scaling threw
                    // is still counted.
                    if (fontOk)
                        groupsMoved++;
                }
                catch
                {
                    // 单个组失败不影响其它组
                }
            }

            return groupsMoved;

            // V1.0.26：仅当组内存在「真正的图片 Shape」时才返回图片 ID；不存在或类型不是图片则返回空列表
            List<int> GetPictureShapeIdList(Presentation pres, KnownGroup kg, Slide hostSlide, ShapeRangeAdapter groupItemsOnSlide)
            {
                var ids = new List<int>();
                // Pictures are first read from the group's on-slide items. The lookup by group id
                // runs only when that read returns none and a presentation, a group id and a slide
                // are all present. Either result is deduplicated, and if both are empty an empty
                // list is returned.
                var local = PictureShapeService.TryCollectPictureIdsInGroup(groupItemsOnSlide, true);
                if (local.Count > 0)
                    return DedupePreserveOrder(local);

                if (pres != null && !string.IsNullOrWhiteSpace(kg.groupId) && hostSlide != null)
                {
                    var bySid = PictureShapeService.TryCollectPictureIdsFromGroupIdSid(pres, kg.groupId, true);
                    if (bySid.Count > 0)
                        return DedupePreserveOrder(bySid);
                }

                return ids;
            }
        }

        /// <summary>
        /// Keeps the first occurrence of each id in its original order, so [5, 3, 5, 7] becomes [5,
        /// 3, 7]. Null yields a new empty list, and a list with 0 or 1 items is returned as the
        /// same instance.
        /// </summary>
        private static List<int> DedupePreserveOrder(List<int> ids)
        {
            if (ids == null || ids.Count <= 1)
                return ids ?? new List<int>();

            var seen = new HashSet<int>();
            var outIds = new List<int>(ids.Count);
            foreach (var id in ids)
            {
                if (seen.Add(id))
                    outIds.Add(id);
            }

            return outIds;
        }
    }
}
