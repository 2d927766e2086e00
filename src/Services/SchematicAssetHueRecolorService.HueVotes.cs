/*
 * Walks a late-bound shape and feeds each visible fill colour and outline colour into VoteOle,
 * accumulating into three running sums that the caller passes by reference. Group shapes are
 * entered recursively, so nested children all add to the same totals. Fill colours are weighted by
 * their opacity, and outlines by a fixed lower weight.
 */
using System;

namespace EVNERIA.Services
{
    public static partial class SchematicAssetHueRecolorService
    {
        /// <summary>
        /// The sums are only ever added to here, never reset, so the caller must initialise them
        /// before the first call.
        /// </summary>
        private static void CollectHueVotes(dynamic shape, ref double sinSum, ref double cosSum, ref double weightSum)
        {
            // Any failure, such as an unreadable Type, is swallowed: the shape then adds nothing
            // beyond the votes already cast.
            try
            {
                // A type 6 shape votes only through its GroupItems; the return skips the group's
                // own fill and line.
                if ((int)shape.Type == 6)
                {
                    int itemCount = (int)shape.GroupItems.Count;
                    // The collection is indexed from 1 to Count inclusive.
                    for (int i = 1; i <= itemCount; i++)
                    {
                        CollectHueVotes(shape.GroupItems[i], ref sinSum, ref cosSum, ref weightSum);
                    }
                    return;
                }
                // Fill and outline have separate try blocks, so a failing fill read does not
                // cancel the outline vote.
                try
                {
                    dynamic fill = shape.Fill;
                    if ((int)fill.Visible != 0)
                    {
                        int fillType = (int)fill.Type;
                        if (fillType == 3)
                        {
                            dynamic stops = fill.GradientStops;
                            int stopCount = (int)stops.Count;
                            for (int j = 1; j <= stopCount; j++)
                            {
                                float stopOpacity = 1f;
                                try
                                {
                                    // A Transparency of 0.25 gives a weight of 0.75. If the read
                                    // fails, the weight stays 1. Math.Max clamps values above 1 to
                                    // weight 0.
                                    stopOpacity = 1f - (float)stops[j].Transparency;
                                }
                                catch
                                {
                                }
                                VoteOle((int)stops[j].Color.RGB, Math.Max(0f, stopOpacity), ref sinSum, ref cosSum, ref weightSum);
                            }
                        }
                        else if (fillType == 1)
                        {
                            float opacity = 1f;
                            try
                            {
                                opacity = 1f - (float)fill.Transparency;
                            }
                            catch
                            {
                            }
                            VoteOle((int)fill.ForeColor.RGB, Math.Max(0f, opacity), ref sinSum, ref cosSum, ref weightSum);
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    dynamic outline = shape.Line;
                    if ((int)outline.Visible != 0)
                    {
                        // Outlines ignore transparency and always vote with weight 0.35.
                        VoteOle((int)outline.ForeColor.RGB, 0.35f, ref sinSum, ref cosSum, ref weightSum);
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
    }
}
