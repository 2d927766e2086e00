using System;
using System.IO;
using System.Linq;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>
        /// Exports a temporary copy of the shape to path and reports success only when the copy's
        /// aspect matches srcW by srcH and the written file exceeds 200 bytes.
        /// </summary>
        private static bool TryExportShapeByDuplicate(dynamic shape, string path, float srcW, float srcH)
        {
            dynamic dup = null;
            try
            {
                dynamic duplicate = shape.Duplicate();
                if (duplicate == null || duplicate.Count < 1) return false;

                // Stored in dup before any check so that finally deletes the copy on every exit
                // path, including an aspect mismatch.
                dup = duplicate[1];
                float dupW = (float)dup.Width;
                float dupH = (float)dup.Height;
                if (!AspectRoughlyMatches(srcW, srcH, dupW, dupH)) return false;

                // Move the duplicate far off-screen before exporting
                try
                {
                    // Math.Max keeps the offset at least 4800, so Left = -6000 gives 4800 rather
                    // than -1200.
                    dup.Left = Math.Max((float)shape.Left + 4800f, 4800f);
                    dup.Top = Math.Max((float)shape.Top + 4800f, 4800f);
                }
                catch { }

                dup.Export(path, 2);
                // Files of 200 bytes or fewer count as a failed export.
                return File.Exists(path) && new FileInfo(path).Length > 200;
            }
            catch 
            { 
                return false; 
            }
            finally
            {
                if (dup != null)
                {
                    try { dup.Delete(); } catch { }
                }
            }
        }
    }
}
