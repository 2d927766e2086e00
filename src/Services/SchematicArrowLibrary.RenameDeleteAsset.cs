/*
 * Renames or deletes one asset held as a shape on the first slide of a category's library
 * presentation. Renaming opens that file through PowerPoint, writes the title and shape name,
 * saves, clears the category cache and always closes the file; deleting hands one index to the
 * batch delete.
 */
using System;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        public static bool RenameAsset(Microsoft.Office.Interop.PowerPoint.Application app, string categoryId, int shapeIndex, string newTitle)
        {
            // Shape indexes are 1-based, as in the PowerPoint Shapes collection.
            if (app == null || shapeIndex < 1 || string.IsNullOrWhiteSpace(newTitle))
            {
                return false;
            }

            EnsureUserLibrary(app);
            var path = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            object presentation = null;
            try
            {
                // Opens writable, untitled false and without a window.
                presentation = ((dynamic)app).Presentations.Open(path, 0, 0, 0);
                var shape = ((dynamic)presentation).Slides[1].Shapes[shapeIndex];
                TryWriteAssetTitle(shape, newTitle.Trim());
                try
                {
                    // A rejected shape name is ignored, so the title alone still gets saved.
                    shape.Name = SanitizeShapeName(newTitle.Trim());
                }
                catch
                {
                }

                ((dynamic)presentation).Save();
                // Cache is cleared only after a successful save.
                InvalidateCache(categoryId);
                return true;
            }
            catch
            {
                // Any failure, such as an index past the shape count, returns false with nothing
                // saved.
                return false;
            }
            finally
            {
                TryClose(presentation);
            }
        }

        public static bool DeleteAsset(Microsoft.Office.Interop.PowerPoint.Application app, string categoryId, int shapeIndex)
        {
            // True when the batch call reports at least one removal.
            return DeleteAssets(app, categoryId, new[] { shapeIndex }) > 0;
        }
    }
}
