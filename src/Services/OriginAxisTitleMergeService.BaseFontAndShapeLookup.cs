/*
 * Applies a font profile to a PowerPoint text range, and removes a named shape from a slide. A
 * shape is looked up in three steps: by name among the slide's top-level shapes, then recursively
 * under the given roots, then recursively under every slide shape. If deleting the found shape
 * throws, the shape is blanked, shrunk and hidden instead. Most failures are swallowed silently.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static void ApplyFontProfileBaseOnly(dynamic textRange, FontProfile profile)
        {
            if (textRange == null || profile == null)
            {
                return;
            }

            try
            {
                dynamic font = textRange.Font;
                // A null or empty name leaves all font names unchanged; the ASCII and Far East
                // names each sit in their own try, so one failing does not stop the other.
                if (!string.IsNullOrEmpty(profile.Name))
                {
                    font.Name = profile.Name;
                    try { font.NameAscii = profile.Name; } catch { }
                    try { font.NameFarEast = profile.Name; } catch { }
                }

                // A size of 0.5 or less, including zero, counts as unset and keeps the current
                // size.
                if (profile.Size > 0.5f)
                {
                    font.Size = profile.Size;
                }

                // Italic and colour are always written; a failed colour write is ignored.
                font.Italic = profile.Italic;
                try { font.Color.RGB = profile.ColorRgb; } catch { }
            }
            catch
            {
            }
        }

        private static void TryDeleteShapeByName(Slide slide, string shapeName, IReadOnlyList<Shape> searchRoots)
        {
            if (slide == null || string.IsNullOrEmpty(shapeName)) return;
            try
            {
                Shape shape = TryFindShapeByName(slide, searchRoots, shapeName);
                if (shape == null)
                {
                    return;
                }

                try
                {
                    shape.Delete();
                    return;
                }
                catch
                {
                }

                // Runs only when Delete threw: clears any text, shrinks the shape to 0.1 points
                // and hides it, so it no longer shows.
                try
                {
                    dynamic dynamicShape = shape;
                    if ((int)dynamicShape.HasTextFrame != 0)
                    {
                        dynamicShape.TextFrame.TextRange.Text = string.Empty;
                    }
                    dynamicShape.Width = 0.1f;
                    dynamicShape.Height = 0.1f;
                    dynamicShape.Visible = 0;
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        private static Shape TryFindShapeByName(Slide slide, IReadOnlyList<Shape> searchRoots, string shapeName)
        {
            if (slide == null || string.IsNullOrEmpty(shapeName))
            {
                return null;
            }

            // The indexer throws when no top-level shape has this name; the catch falls through to
            // the recursive searches.
            try { return slide.Shapes[shapeName]; } catch { }

            // Null roots are treated as an empty list.
            foreach (Shape root in searchRoots ?? Array.Empty<Shape>())
            {
                Shape match = FindShapeByNameRecursive(root, shapeName);
                if (match != null)
                {
                    return match;
                }
            }

            // This last search walks every slide shape recursively and returns the first match, or
            // null if none is found.
            try
            {
                foreach (object shape in slide.Shapes)
                {
                    Shape match = FindShapeByNameRecursive((Shape)shape, shapeName);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
