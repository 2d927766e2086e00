/*
 * Marks and recognises ball-and-stick shapes through a PowerPoint shape's Tags collection: SetTag
 * writes a name/value pair, GetTag reads one back, and IsBallStick looks for the Kind tag on the
 * shape itself or the Role tag on any child of a group. Tag names are matched case-insensitively,
 * and COM failures are swallowed, so the readers return false or an empty string instead of
 * throwing.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Cif
{
    /// <summary>
    /// 球棍对象在 PowerPoint 形状 Tag 中的标识键。
    /// </summary>
    internal static class BallStickPptTags
    {
        internal const string Kind = "EVNERIA_BALLSTICK";
        internal const string Role = "EVNERIA_BS_ROLE";
        internal const string RoleAtom = "atom";
        internal const string RoleBond = "bond";
        /// <summary>
        /// Compared with the integer value of shape.Type; only a shape of this type has its
        /// GroupItems scanned for role tags.
        /// </summary>
        private const int MsoShapeGroup = 6;

        /// <summary>判断形状是否由我们的球棍渲染写入（整组，或分别标志为原子/键）。</summary>
        internal static bool IsBallStick(Shape shape)
        {
            if (shape == null) return false;
            // 组级 kind 标记
            if (HasTag(shape, BallStickPptTags.Kind)) return true;
            // 组内子形状带有角色标记时同样视为球棍对象
            try
            {
                if ((int)shape.Type == MsoShapeGroup)
                {
                    foreach (Shape child in shape.GroupItems)
                    {
                        if (HasTag(child, BallStickPptTags.Role)) return true;
                    }
                }
            }
            catch { /* GroupItems 不可访问时忽略 */ }
            return false;
        }

        internal static void SetTag(Shape shape, string name, string value)
        {
            if (shape == null || shape.Tags == null) { return; }
            // Deleting first means the later Add leaves a single entry holding the new value; a
            // null value is stored as an empty string.
            try { shape.Tags.Delete(name); } catch { }
            try { shape.Tags.Add(name, value ?? string.Empty); } catch { }
        }

        internal static string GetTag(Shape shape, string name)
        {
            if (shape == null || shape.Tags == null || string.IsNullOrEmpty(name)) { return string.Empty; }
            try
            {
                var tags = shape.Tags;
                // Tags is scanned by 1-based index from 1 to Count and the first name match wins;
                // a missing tag, null shape or empty name all give an empty string.
                for (int i = 1; i <= tags.Count; i++)
                {
                    if (string.Equals(tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    { return tags.Value(i) ?? string.Empty; }
                }
            }
            catch { }
            return string.Empty;
        }

        private static bool HasTag(Shape shape, string name)
        {
            try
            {
                var tags = shape.Tags;
                for (int i = 1; i <= tags.Count; i++)
                {
                    if (string.Equals(tags.Name(i), name, StringComparison.OrdinalIgnoreCase)) { return true; }
                }
            }
            catch { }
            return false;
        }
    }
}
