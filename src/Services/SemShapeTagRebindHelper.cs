/*
 * Rewrites shape tags on one slide that still hold an old picture Id so they hold the new Id
 * instead. Each shape's tag is read by name, compared with the old Id formatted as text, and
 * replaced by deleting the existing tag and adding it again with the new value.
 */
using System;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// SEM 缩放时若主图 <c>Shape.Id</c> 变更，须把 <c>EVNERIA_*_PIC_ID</c> 等 Tag 里的旧图片 Id 替换为新 Id。
    /// </summary>
    internal static class SemShapeTagRebindHelper
    {
        private const string TagPicId = "EVNERIA_PIC_ID";

        public static void RebindPictureIdInNamedTag(Slide slide, string tagName, int oldPictureId, int newPictureId)
        {
            if (slide == null || string.IsNullOrEmpty(tagName))
            {
                return;
            }

            // Equal Ids need no rewrite, so the slide is not scanned.
            if (oldPictureId == newPictureId)
            {
                return;
            }

            // Invariant culture keeps the digits in the same form as the values stored in the
            // tags, so the text comparison below matches.
            var oldStr = oldPictureId.ToString(CultureInfo.InvariantCulture);
            var newStr = newPictureId.ToString(CultureInfo.InvariantCulture);
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                Shape sh = slide.Shapes[i];
                // The shape that already carries the new Id is left unchanged.
                if (sh.Id == newPictureId)
                {
                    continue;
                }

                string v = GetTagValue(sh, tagName);
                // Values must match exactly: with old Id 12, a tag holding "120" is not rewritten.
                if (v == oldStr)
                {
                    SetTagValue(sh, tagName, newStr);
                }
            }
        }

        /// <summary>
        /// Runs the same rewrite for two tag names, one after the other.
        /// </summary>
        public static void RebindEvneriaPictureIdReferences(Slide slide, int oldPictureId, int newPictureId)
        {
            RebindPictureIdInNamedTag(slide, TagPicId, oldPictureId, newPictureId);
            RebindPictureIdInNamedTag(slide, "EVNERIA_INSET_MAIN_ID", oldPictureId, newPictureId);
        }

        private static string GetTagValue(Shape sh, string name)
        {
            if (sh?.Tags == null)
            {
                return null;
            }

            for (int i = 1; i <= sh.Tags.Count; i++)
            {
                // A tag that fails to read is skipped, and the scan goes on to the next index.
                try
                {
                    if (string.Equals(sh.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return sh.Tags.Value(i);
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        private static void SetTagValue(Shape sh, string name, string value)
        {
            if (sh?.Tags == null)
            {
                return;
            }

            // Scans from the end and stops at the first name that matches, ignoring case.
            for (int i = sh.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(sh.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Deletes by the name as it is stored, so a tag whose name differs only in
                        // case is also removed before the re-add.
                        sh.Tags.Delete(sh.Tags.Name(i));
                        break;
                    }
                }
                catch
                {
                }
            }

            sh.Tags.Add(name, value);
        }
    }
}
