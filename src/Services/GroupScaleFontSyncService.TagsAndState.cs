/*
 * Scales a font object's Size by a ratio within fixed bounds, reads and writes shape tags by
 * case-insensitive name, and parses tag text as invariant-culture floats. It also holds static
 * dictionaries keyed by integer ids for per-group and per-shape sync state. The helpers catch
 * exceptions and return false, an empty string or zero instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        private static bool TryScaleFontSizeProperty(object font, float ratio)
        {
            dynamic f = font;
            if (f == null || ratio <= 0f) return false;
            try
            {
                float cur = (float)f.Size;
                // A size at or below 0.5 is not scaled.
                if (cur <= 0.5f) return false;
                float next = cur * ratio;
                if (float.IsNaN(next) || float.IsInfinity(next)) return false;

                // Example: 12 × 0.2 = 2.4 becomes 4, and 300 × 2 = 600 becomes 400.
                float clamped = Math.Max(4f, Math.Min(400f, next));
                // A font already at a bound, such as 400 with a ratio above 1, is not written and
                // returns false.
                if (Math.Abs(clamped - cur) < 0.001f) return false;

                f.Size = clamped;
                return true;
            }
            catch { return false; }
        }

        private static float ParseFloatTag(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0f;
            float v;
            // "1.5" parses as 1.5 in any locale; text that does not parse also yields 0, so it
            // cannot be told apart from a stored zero.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        private static string GetTagValue(Shape shape, string name)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name)) return string.Empty;
            try
            {
                // The Tags collection is indexed from 1 to Count.
                for (int i = 1; i <= shape.Tags.Count; i++)
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        return shape.Tags.Value(i) ?? string.Empty;
                }
            }
            catch { }
            return string.Empty;
        }

        private static void SetTagSafe(Shape shape, string tagName, string value)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(tagName)) return;
            for (int i = shape.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(shape.Tags.Name(i), tagName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Deleting by the stored name removes the tag even when its case differs
                        // from tagName, so the Add below writes it again under tagName.
                        shape.Tags.Delete(shape.Tags.Name(i));
                        break;
                    }
                }
                catch { }
            }

            try { shape.Tags.Add(tagName, value ?? string.Empty); }
            catch { }
        }

        private static readonly Dictionary<int, byte> s_fontSyncUndoSegmentByGroupId = new Dictionary<int, byte>();
        private static readonly Dictionary<int, FontSyncGestureState> s_gestureByShapeId = new Dictionary<int, FontSyncGestureState>();
        private static readonly Dictionary<int, int> s_lastSyncTickByShapeId = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_chartLinkAutoUpdateRestoreByShapeId = new Dictionary<int, int>();

        private sealed class FontSyncGestureState
        {
            public float LastScaleRefW;
            public float LastScaleRefH;
            public int UnchangedTicks;
        }
    }
}
