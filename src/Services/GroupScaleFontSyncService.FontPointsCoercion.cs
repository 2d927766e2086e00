/*
 * Converts a raw font-size value into a float in points, returning null when it is absent,
 * unconvertible, non-finite or outside the accepted range.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using NetOffice;
using NetOffice.OfficeApi.Enums;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using NoMsoTriState = NetOffice.OfficeApi.Enums.MsoTriState;
using MsoShapeType = NetOffice.OfficeApi.Enums.MsoShapeType;
using TextStyle = System.Drawing.FontStyle;

namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        /// <summary>框外采纳为样式基准的合法区间（内部为 PowerPnt 磅）。</summary>
        const float MinRootFontPts = 0.5f;

        const float MaxRootFontPts = 500f;

        static float? CoercePositiveFontPoints(object rawSize)
        {
            // Reflection's Missing marks an omitted COM argument, so it is handled like null.
            if (rawSize == null || rawSize is Missing) return null;
            float parsed;
            try
            {
                // Invariant culture makes a string such as "12.5" parse the same under any locale,
                // and any conversion exception yields null.
                parsed = Convert.ToSingle(rawSize, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
            // The lower bound is exclusive and the upper inclusive, so 0.5 is rejected while 500
            // is kept.
            if (float.IsNaN(parsed) || float.IsInfinity(parsed)
                || parsed <= MinRootFontPts || parsed > MaxRootFontPts)
                return null;
            return parsed;
        }
    }
}
