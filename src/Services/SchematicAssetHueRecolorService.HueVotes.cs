using System;

namespace EVNERIA.Services
{
    public static partial class SchematicAssetHueRecolorService
    {
        /// <summary>
        /// Accumulates hue votes as weighted sine and cosine sums so the caller can average hue on
        /// the colour circle, where red near 0 and 360 degrees does not cancel out. Every failure
        /// is swallowed, so a shape that cannot be read adds no votes.
        /// </summary>
        private static void CollectHueVotes(dynamic shape, ref double sinSum, ref double cosSum, ref double weightSum)
        {
            try
            {
                // Type 6 is treated as a group: only its children vote, and the group's own fill
                // and line are skipped.
                if ((int)shape.Type == 6)
                {
                    int num = (int)shape.GroupItems.Count;
                    // Group items are indexed from 1.
                    for (int i = 1; i <= num; i++)
                    {
                        CollectHueVotes(shape.GroupItems[i], ref sinSum, ref cosSum, ref weightSum);
                    }
                    return;
                }
                try
                {
                    dynamic value = shape.Fill;
                    if ((int)value.Visible != 0)
                    {
                        int num2 = (int)value.Type;
                        if (num2 == 3)
                        {
                            dynamic value2 = value.GradientStops;
                            int num3 = (int)value2.Count;
                            for (int j = 1; j <= num3; j++)
                            {
                                float num4 = 1f;
                                try
                                {
                                    // Opacity is one minus transparency; if reading it throws, the
                                    // stop votes at full weight 1.
                                    num4 = 1f - (float)value2[j].Transparency;
                                }
                                catch
                                {
                                }
                                // Weights are clamped at zero so an out-of-range transparency
                                // cannot subtract votes.
                                VoteOle((int)value2[j].Color.RGB, (float)Math.Max(0f, num4), ref sinSum, ref cosSum, ref weightSum);
                            }
                        }
                        else if (num2 == 1)
                        {
                            float num5 = 1f;
                            try
                            {
                                num5 = 1f - (float)value.Transparency;
                            }
                            catch
                            {
                            }
                            VoteOle((int)value.ForeColor.RGB, (float)Math.Max(0f, num5), ref sinSum, ref cosSum, ref weightSum);
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    // Outline colour is read even when the fill failed, but it votes at a fixed
                    // weight of 0.35, so a line counts for about a third of an opaque fill.
                    dynamic value3 = shape.Line;
                    if ((int)value3.Visible != 0)
                    {
                        VoteOle((int)value3.ForeColor.RGB, 0.35f, ref sinSum, ref cosSum, ref weightSum);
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
