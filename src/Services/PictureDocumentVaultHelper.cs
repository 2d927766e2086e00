/*
 * Gives a PowerPoint presentation a stable identifier kept in its custom document properties, and
 * reports its file path only when it looks saved to disk. Both methods swallow any COM or binding
 * failure: the identifier falls back to a fresh GUID that is not stored, and the path falls back
 * to null.
 */
using System;
using PpPresentation = Microsoft.Office.Interop.PowerPoint.Presentation;

namespace EVNERIA.Services
{
    internal static class PictureDocumentVaultHelper
    {
        private const string DocGuidPropertyName = "EVNERIA_DOC_GUID";

        // MsoDocProperties: 4 = stringType
        private const int MsoPropertyTypeString = 4;

        /// <summary>
        /// Returns the first matching property whose value is not blank, trimmed. Otherwise it adds
        /// a new 32-hex-digit GUID ("N" format, no hyphens) as an unlinked string property and
        /// returns it.
        /// </summary>
        public static string GetOrCreateDocumentGuid(PpPresentation presentation)
        {
            if (presentation is null)
            {
                return Guid.NewGuid().ToString("N");
            }

            try
            {
                dynamic props = ((dynamic)presentation).CustomDocumentProperties;
                // COM collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= props.Count; i++)
                {
                    dynamic prop = props[i];
                    // Names match case-insensitively, and a match with a blank value is skipped
                    // while the search continues.
                    if (string.Equals(prop.Name as string, DocGuidPropertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        dynamic existing = prop.Value?.ToString();
                        if (!string.IsNullOrWhiteSpace(existing))
                        {
                            return (string)existing.Trim();
                        }
                    }
                }

                string guid = Guid.NewGuid().ToString("N");
                props.Add(DocGuidPropertyName, false, MsoPropertyTypeString, guid);
                return guid;
            }
            catch
            {
                // This GUID is not saved, so a later call returns a different one.
                return Guid.NewGuid().ToString("N");
            }
        }

        public static string? TryGetPresentationPath(PpPresentation presentation)
        {
            if (presentation is null)
            {
                return null;
            }

            try
            {
                string? path = presentation.FullName;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }

                // Unsaved documents are sometimes represented as a bare name like "Presentation1".
                if (path.IndexOf('\\') < 0 && path.IndexOf('/') < 0)
                {
                    return null;
                }

                return path;
            }
            catch
            {
                return null;
            }
        }
    }
}
