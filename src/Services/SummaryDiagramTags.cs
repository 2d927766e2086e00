/*
 * Defines the tag names used to mark summary diagram shapes, plus SetOrAdd, which replaces a named
 * tag on a PowerPoint shape.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static class SummaryDiagramTags
    {
        internal const string TagRoot = "EVNERIA_SUMMARY_ROOT";
        internal const string TagGroupId = "EVNERIA_SUMMARY_GID";
        internal const string TagLayer = "EVNERIA_SUMMARY_LAYER";
        internal const string TagSector = "EVNERIA_SUMMARY_SECTOR";

        internal static void SetOrAdd(Shape shape, string name, string value)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name))
                return;
            // Tags is 1-based. The loop deletes the first case-insensitive match found from the
            // end, and errors on single entries are skipped.
            for (var i = shape.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(shape.Tags.Name(i), name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        shape.Tags.Delete(shape.Tags.Name(i));
                        break;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                // A null value is stored as an empty string, and a failed add is ignored.
                shape.Tags.Add(name, value ?? string.Empty);
            }
            catch
            {
                // ignore
            }
        }
    }
}
