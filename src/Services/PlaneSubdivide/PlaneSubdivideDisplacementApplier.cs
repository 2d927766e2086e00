/*
 * Pushes recorded per-shape displacement poses back onto a PowerPoint shape tree. ApplyToAssembly
 * indexes the records by shape Id. ApplyRecursive then walks groups down to leaf shapes, and for
 * each leaf with a record it applies the rod pitch when a direction was recorded, then sets the
 * absolute Z to CenterZ.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services.PlaneSubdivide
{
    /// <summary>
    /// 对三角形装配应用位移位姿。
    /// </summary>
    internal static class PlaneSubdivideDisplacementApplier
    {
        private const int MsoShapeGroup = 6;

        /// <summary>按记录把 rod 方向/Z 应用到装配上。</summary>
        internal static void ApplyToAssembly(Shape root,
            IList<PlaneSubdivideDisplacementRecord> records)
        {
            if (root == null || records == null || records.Count == 0) return;
            var byId = new Dictionary<int, PlaneSubdivideDisplacementRecord>();
            foreach (var rec in records)
            {
                if (rec?.Shape == null) continue;
                // The map is keyed by Id, so a later record for the same shape replaces an earlier
                // one.
                byId[rec.Shape.Id] = rec;
            }
            ApplyRecursive(root, byId);
        }

        private static void ApplyRecursive(Shape shape, Dictionary<int, PlaneSubdivideDisplacementRecord> map)
        {
            if (shape == null) return;
            if (IsGroup(shape))
            {
                // An exception while enumerating GroupItems is swallowed, which leaves the rest of
                // that group's children unchanged.
                try
                {
                    foreach (Shape child in shape.GroupItems)
                        ApplyRecursive(child, map);
                }
                catch { }
                return;
            }

            // Shapes with no record are left untouched.
            if (!map.TryGetValue(shape.Id, out var rec)) return;
            if (rec.HasRodDirection)
            {
                Shape3DLocalRotationHelper.TryApplyOneClickCapsulePitch(shape,
                    rec.DirX, rec.DirY, rec.DirZ, rec.AnchorX, rec.AnchorY);
            }
            Shape3DArrayPlacement.TrySetAbsoluteZ(shape, rec.CenterZ);
        }

        private static bool IsGroup(Shape shape)
        {
            // Type is read through late binding, and any failure while reading it treats the shape
            // as a non-group.
            try { return (int)((dynamic)shape).Type == MsoShapeGroup; }
            catch { return false; }
        }
    }

    /// <summary>单根 rod 的位移位姿快照。</summary>
    internal sealed class PlaneSubdivideDisplacementRecord
    {
        internal Shape Shape { get; set; }
        internal float CenterZ { get; set; }
        internal bool HasRodDirection { get; set; }
        internal float DirX { get; set; }
        internal float DirY { get; set; }
        internal float DirZ { get; set; }
        internal float AnchorX { get; set; }
        internal float AnchorY { get; set; }
    }
}
