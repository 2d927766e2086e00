/*
 * Reads and copies profile geometry between PowerPoint shapes through late-bound calls, and
 * swallows every failure so a missing member never stops the caller.
 * TryResolveProfileAutoShapeType yields the auto shape type, or MsoShape5pointStar as a fallback.
 * TryApplyProfileGeometryFromReference copies rotation, flips and adjustment values, pairing group
 * children recursively, and TryCopyShapeFlip copies each flip on its own.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class CurveSweepBuilder
    {
        private static int TryResolveProfileAutoShapeType(Shape profileShape)
        {
            if ((object)profileShape == null)
            {
                return MsoShape5pointStar;
            }

            try
            {
                object shape = profileShape;
                int t = (int)((dynamic)shape).Type;
                if (t == (int)NetOffice.OfficeApi.Enums.MsoShapeType.msoAutoShape)
                {
                    // Only auto shapes reach this read; groups, pictures and shapes whose Type
                    // read throws all get the fallback.
                    return (int)((dynamic)shape).AutoShapeType;
                }
            }
            catch
            {
            }

            return MsoShape5pointStar;
        }

        /// <summary>
        /// Some PowerPoint builds do not expose Rotation on the object returned across COM to C#; dynamic invokes the real member.
        /// Group children: geometry is not exposed on child shapes; copy recursively so 3D matches the display.
        /// </summary>
        private static void TryApplyProfileGeometryFromReference(Shape target, Shape reference)
        {
            if ((object)target == null || (object)reference == null)
            {
                return;
            }

            try
            {
                if ((int)((dynamic)target).Type == (int)NetOffice.OfficeApi.Enums.MsoShapeType.msoGroup
                    && (int)((dynamic)reference).Type == (int)NetOffice.OfficeApi.Enums.MsoShapeType.msoGroup)
                {
                    GroupShapes wg = reference.GroupItems;
                    GroupShapes sw = target.GroupItems;
                    // Children pair by 1-based index, so a 3-child reference against a 5-child
                    // target updates only the first 3 target children.
                    int n = Math.Min(wg.Count, sw.Count);
                    for (int i = 1; i <= n; i++)
                    {
                        TryApplyProfileGeometryFromReference(sw[i], wg[i]);
                    }

                    // Returning here keeps the group itself out of the rotation and adjustment
                    // copy below; if reading Type throws, the shapes are treated as plain shapes
                    // instead.
                    return;
                }
            }
            catch
            {
            }

            try
            {
                ((dynamic)target).Rotation = (float)((dynamic)reference).Rotation;
                // A failed flip does not abort this block, because TryCopyShapeFlip catches its
                // own errors.
                TryCopyShapeFlip((dynamic)reference, (dynamic)target);
                // The count comes from the reference, so a target with fewer adjustments keeps the
                // earlier values it got and then stops at the first index that throws.
                int n = (int)((dynamic)((dynamic)reference).Adjustments).Count;
                for (int i = 1; i <= n; i++)
                {
                    ((dynamic)target).Adjustments[i] = (float)((dynamic)reference).Adjustments[i];
                }
            }
            catch
            {
            }
        }

        private static void TryCopyShapeFlip(object source, object target)
        {
            try
            {
                ((dynamic)target).VerticalFlip = ((dynamic)source).VerticalFlip;
            }
            catch
            {
            }

            // A separate try lets the horizontal flip copy even when the vertical one fails.
            try
            {
                ((dynamic)target).HorizontalFlip = ((dynamic)source).HorizontalFlip;
            }
            catch
            {
            }
        }
    }
}
