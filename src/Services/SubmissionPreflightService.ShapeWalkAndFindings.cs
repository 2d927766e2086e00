/*
 * Supports a preflight pass over PowerPoint slides by flattening shape trees, reading shape tags
 * and text, formatting readable shape references, and building and ordering findings.
 * AppendAllShapes walks a Shapes collection and hands any group to AppendAllGroupItems, which
 * recurses, so every group and all its nested members end up in one flat list. Tag and text reads
 * return an empty string when an exception is thrown. Findings are built through Mk and ordered by
 * SeverityRank so that Fail comes first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class SubmissionPreflightService
    {
        private static void AppendAllShapes(Shapes shapes, ICollection<Shape> list)
        {
            if (shapes == null || list == null)
            {
                return;
            }

            // Office COM collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= shapes.Count; i++)
            {
                Shape shape = shapes[i];
                // The group shape is added before its members, so the list comes out depth-first
                // with each group ahead of its children.
                list.Add(shape);
                try
                {
                    // Type is read late-bound and cast to int to compare with MsoGroup; if reading
                    // Type or GroupItems throws, the shape stays in the list without its children.
                    if ((int)((dynamic)shape).Type == MsoGroup)
                    {
                        AppendAllGroupItems(shape.GroupItems, list);
                    }
                }
                catch
                {
                }
            }
        }

        private static void AppendAllGroupItems(GroupShapes groupItems, ICollection<Shape> list)
        {
            if (groupItems == null || list == null)
            {
                return;
            }

            for (int i = 1; i <= groupItems.Count; i++)
            {
                Shape item = groupItems[i];
                list.Add(item);
                try
                {
                    if ((int)((dynamic)item).Type == MsoGroup)
                    {
                        // Groups nested inside groups recurse here with no depth limit.
                        AppendAllGroupItems(item.GroupItems, list);
                    }
                }
                catch
                {
                }
            }
        }

        private static string GetTagValue(Shape shape, string tagName)
        {
            if (shape == null || string.IsNullOrEmpty(tagName))
            {
                return string.Empty;
            }

            try
            {
                // Tag names are matched ignoring case, and the first match wins; a null value
                // comes back as an empty string.
                for (int i = 1; i <= shape.Tags.Count; i++)
                {
                    if (string.Equals(shape.Tags.Name(i), tagName, StringComparison.OrdinalIgnoreCase))
                    {
                        return shape.Tags.Value(i) ?? string.Empty;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private static string SafeGetShapeText(Shape shape)
        {
            try
            {
                if (shape == null)
                {
                    return string.Empty;
                }

                dynamic dynamicShape = shape;
                // Text is read only when both HasTextFrame and HasText equal MsoTrue; otherwise,
                // or if any property read throws, the result is empty.
                return (int)dynamicShape.HasTextFrame == MsoTrue && (int)dynamicShape.TextFrame.HasText == MsoTrue
                    ? dynamicShape.TextFrame.TextRange.Text ?? string.Empty
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ShapeRef(Shape shape)
        {
            if (shape == null)
            {
                return "未知形状";
            }

            Slide slide = ShapePictureHelper.TryGetSlideFromShape(shape);
            string slideText = slide != null
                ? string.Format(CultureInfo.CurrentCulture, "第 {0} 页", slide.SlideIndex)
                : "未知页";
            // A blank name falls back to the Id in invariant digits, so Id 12 gives "Shape 12" and
            // a reference such as "第 3 页 / Shape 12".
            string shapeName = string.IsNullOrWhiteSpace(shape.Name) ? "Shape " + shape.Id.ToString(CultureInfo.InvariantCulture) : shape.Name;
            return slideText + " / " + shapeName;
        }

        private static void AddLimited(ICollection<string> list, string text, int maxItems = 8)
        {
            if (list == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Items beyond maxItems (8 by default) are dropped without notice, and blank text is
            // never counted.
            if (list.Count < maxItems)
            {
                list.Add(text);
            }
        }

        private static double PointsToCm(double points)
        {
            // One inch is 72 points and 2.54 cm, so 72 pt gives 2.54 cm and 36 pt gives 1.27 cm.
            return points * 2.54 / 72.0;
        }

        private static bool IsEnabled(bool? value)
        {
            // A null setting counts as enabled, and only an explicit false turns a check off.
            return !value.HasValue || value.Value;
        }

        private static SubmissionPreflightFinding Mk(SubmissionPreflightSeverity severity, string category, string summary, string detail)
        {
            return new SubmissionPreflightFinding
            {
                Severity = severity,
                Category = category,
                Summary = summary,
                Detail = detail,
            };
        }

        private static void SortFindings(List<SubmissionPreflightFinding> findings)
        {
            // List.Sort is not a stable sort, so findings with the same severity may not keep
            // their insertion order.
            findings.Sort((a, b) => SeverityRank(a.Severity).CompareTo(SeverityRank(b.Severity)));
        }

        internal static int SeverityRank(SubmissionPreflightSeverity severity)
        {
            switch (severity)
            {
                case SubmissionPreflightSeverity.Fail:
                    return 0;
                case SubmissionPreflightSeverity.Warn:
                    return 1;
                case SubmissionPreflightSeverity.Info:
                    return 2;
                default:
                    // Severities not listed rank 3 and sort after Info.
                    return 3;
            }
        }
    }
}
