/*
 * Persists the category list as indented UTF-8 JSON, stores and reads an asset title as a named
 * tag on a late-bound shape, turns titles into usable shape names, and creates a one-slide
 * presentation file at a given path. Shape tag access goes through dynamic calls, and any failure
 * there is swallowed, so the reader returns null and the writer does nothing. The writer deletes
 * the tag before adding it, and the reader then finds it by case-insensitive name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        private static void SaveCategories(IList<SchematicAssetCategory> list)
        {
            var arr = new Newtonsoft.Json.Linq.JArray();
            foreach (var c in list)
            {
                arr.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["id"] = c.Id,
                    ["nameZh"] = c.DisplayName,
                    ["file"] = c.FileName,
                    ["builtin"] = c.IsBuiltin
                });
            }

            var root = new Newtonsoft.Json.Linq.JObject { ["categories"] = arr };
            File.WriteAllText(CategoriesJsonPath(), root.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
        }

        private static string TryReadAssetTitle(object shape)
        {
            try
            {
                dynamic tags = ((dynamic)shape).Tags;
                var count = (int)tags.Count;
                // Tags are indexed from 1 through Count inclusive; a blank value is skipped and
                // the search goes on to later tags.
                for (var i = 1; i <= count; i++)
                {
                    string name = tags.Name(i);
                    if (string.Equals(name, TagAssetTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        string val = tags.Value(i);
                        if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static void TryWriteAssetTitle(object shape, string title)
        {
            if (shape == null) return;
            if (string.IsNullOrWhiteSpace(title)) return;
            try
            {
                dynamic s = shape;
                dynamic tags = s.Tags;
                try
                {
                    // Deleting an absent tag may throw; this inner catch keeps that from skipping
                    // the Add below.
                    tags.Delete(TagAssetTitle);
                }
                catch
                {
                }

                tags.Add(TagAssetTitle, title.Trim());
            }
            catch
            {
            }
        }

        private static string SanitizeShapeName(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return "Asset";
            var sb = new StringBuilder();
            var t = title.Trim();
            foreach (var ch in t)
            {
                // Control characters and [ ] * : ? / \ become underscores, so "A/B:C" yields
                // "A_B_C".
                if (ch < 32 || "[]*:?/\\".IndexOf(ch) >= 0) sb.Append('_');
                else sb.Append(ch);
                // The check runs after appending, so the 48th character is kept and the loop then
                // stops.
                if (sb.Length >= 48) break;
            }

            return sb.Length > 0 ? sb.ToString() : "Asset";
        }

        private static void CreateEmptyLibraryFile(Microsoft.Office.Interop.PowerPoint.Application app, string path)
        {
            if (app == null || string.IsNullOrEmpty(path)) return;
            object pres = null;
            try
            {
                dynamic host = app;
                pres = host.Presentations.Add(0);
                dynamic p = pres;
                var n = (int)p.Slides.Count;
                // One blank slide is added at index 1 when the new presentation has none.
                if (n < 1) p.Slides.Add(1, PpLayoutBlank);

                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ResolveUserLibraryRoot());
                // Any existing file is removed first, so SaveAs writes to a path with no file.
                if (File.Exists(path)) File.Delete(path);

                p.SaveAs(path, PpSaveAsOpenXmlPresentation);
            }
            catch
            {
            }
            finally
            {
                // Runs even when creation or saving fails; pres is still null if Presentations.Add
                // threw.
                TryClose(pres);
            }
        }
    }
}
