/*
 * Computes how far a label reaches past its picture's left and top edges, from its anchor and its
 * offsets.
 */
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi.Enums;
using PowerPointNetOffice = NetOffice.PowerPointApi.Application;

namespace EVNERIA.Services
{
    internal static class LabelGroupBoundsHelper
    {
        /// <summary>
        /// Only left-side anchors with a negative OffsetXpt reach left, so an OffsetXpt of -6 gives
        /// 6. Null options and every other case give 0.
        /// </summary>
        internal static double ComputeLeftOutsetPoints(LabelOptions options)
        {
            if (options == null)
            {
                return 0;
            }

            if (options.Anchor == LabelAnchor.PictureTopLeft ||
                options.Anchor == LabelAnchor.PictureBottomLeft)
            {
                if (options.OffsetXpt < 0f)
                {
                    return -options.OffsetXpt;
                }
            }

            return 0;
        }

        /// <summary>
        /// Mirrors the left case for the top anchors and OffsetYpt, so an OffsetYpt of -4 gives 4.
        /// </summary>
        internal static double ComputeTopOutsetPoints(LabelOptions options)
        {
            if (options == null)
            {
                return 0;
            }

            if (options.Anchor == LabelAnchor.PictureTopLeft ||
                options.Anchor == LabelAnchor.PictureTopRight)
            {
                if (options.OffsetYpt < 0f)
                {
                    return -options.OffsetYpt;
                }
            }

            return 0;
        }
    }
}
