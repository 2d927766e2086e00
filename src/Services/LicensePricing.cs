/*
 * Maps days since install to one of three lifetime product IDs and gives each a price string and a
 * Chinese and English tier label. ResolveProductId picks the tier, and the label and amount
 * methods switch on the same constants. For an unknown id, the label methods echo the id (empty
 * for null) and GetAmountYuan returns a dash.
 */
using System;

namespace EVNERIA.Services
{
    internal static class LicensePricing
    {
        internal const string ProductEarlyBird = "lifetime_earlybird";
        internal const string ProductStandard = "lifetime_std";
        internal const string ProductLate = "lifetime_late";

        internal const int EarlyBirdMaxDays = 3;
        internal const int StandardMaxDays = 7;

        internal static string ResolveProductId(int daysSinceInstall)
        {
            // Negative counts clamp to 0. Days 0–3 map to early bird, days 4–7 to standard, and
            // day 8 onward to late.
            daysSinceInstall = Math.Max(0, daysSinceInstall);
            if (daysSinceInstall <= EarlyBirdMaxDays)
            {
                return ProductEarlyBird;
            }

            if (daysSinceInstall <= StandardMaxDays)
            {
                return ProductStandard;
            }

            return ProductLate;
        }

        internal static string GetTierLabelZh(string productId)
        {
            switch (productId)
            {
                case ProductEarlyBird:
                    return string.Format("安装 {0} 天内 · 早鸟价 ¥19.9", EarlyBirdMaxDays);
                case ProductStandard:
                    // {1} comes first in the text, so this reads "安装 7 天内 … 已过 3 天早鸟期" with the
                    // current constants.
                    return string.Format("安装 {1} 天内 · 标准价 ¥39.9（已过 {0} 天早鸟期）", EarlyBirdMaxDays, StandardMaxDays);
                case ProductLate:
                    // The 7 in this label is literal text and does not follow StandardMaxDays if
                    // that constant changes.
                    return "安装超过 7 天 · 全价 ¥99.9";
                default:
                    return productId ?? string.Empty;
            }
        }

        internal static string GetTierLabelEn(string productId)
        {
            switch (productId)
            {
                case ProductEarlyBird:
                    return string.Format("Within {0} days · early bird ¥19.9", EarlyBirdMaxDays);
                case ProductStandard:
                    return string.Format("Within {1} days · standard ¥39.9 (after day {0})", EarlyBirdMaxDays, StandardMaxDays);
                case ProductLate:
                    return "After 7 days · full price ¥99.9";
                default:
                    return productId ?? string.Empty;
            }
        }

        internal static string GetAmountYuan(string productId)
        {
            switch (productId)
            {
                case ProductEarlyBird:
                    return "19.9";
                case ProductStandard:
                    return "39.9";
                case ProductLate:
                    return "99.9";
                default:
                    return "—";
            }
        }
    }
}
