/*
 * Inserts chosen shapes from a category's library presentation onto a target slide and returns how
 * many were placed. A single index is handed to TryInsertAsAsset. For several indices, the
 * category file is opened once and each shape is copied, pasted, given back its saved state and
 * soft edge, locked to its aspect ratio and laid out. The file is closed in finally. When a hue
 * family colour is set, one hue session spans the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Office.Interop.PowerPoint;
using Office = Microsoft.Office.Core;
using Newtonsoft.Json;
using OpenCvSharp;
using EVNERIA.Services;
using System.Net.Http;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
/// <summary>
/// Returns 0 when an argument is null, no index is valid, or the category path cannot be resolved.
/// </summary>
public static int TryInsertAssets(
    Application app,
    Slide targetSlide,
    string categoryId,
    IEnumerable<int> shapeIndices,
    SchematicAssetInsertOptions options)
{
    if (app == null || targetSlide == null || shapeIndices == null)
    {
        return 0;
    }

    options = options ?? SchematicAssetInsertOptions.Default;
    options.Normalize();

    // Indices are 1-based shape positions, so {0, 3, 3, 5} becomes [3, 5].
    var indexList = shapeIndices.Where(i => i >= 1).Distinct().ToList();
    if (indexList.Count == 0)
    {
        return 0;
    }

    if (indexList.Count == 1)
    {
        return TryInsertAsAsset(app, targetSlide, indexList[0], categoryId, options) != null ? 1 : 0;
    }

    EnsureUserLibrary(app);
    string catPath = ResolveCategoryPath(categoryId);
    if (string.IsNullOrEmpty(catPath)) return 0;

    dynamic src = null;
    var ok = 0;
    var hueGroup = options.HueFamilyOleRgb.HasValue;
    if (hueGroup)
        SchematicAssetHueOoxmlService.BeginSession(app);
    try
    {
        src = app.Presentations.Open(catPath, Office.MsoTriState.msoFalse, Office.MsoTriState.msoFalse, Office.MsoTriState.msoFalse);
        dynamic fromSlide = src.Slides[1];

        for (var k = 0; k < indexList.Count; k++)
        {
            var idx = indexList[k];
            try
            {
                // Indices past the source slide's shape count are skipped.
                if (idx > (int)fromSlide.Shapes.Count) continue;
                dynamic sh = fromSlide.Shapes[idx];

                float shapeW = (float)sh.Width;
                float shapeH = (float)sh.Height;
                float soft = 0f;
                // The soft edge radius is read before pasting so it can be applied again to the
                // copy; if it cannot be read it stays 0.
                try { soft = (float)sh.SoftEdge.Radius; } catch { }
                sh.Copy();
                System.Windows.Forms.Application.DoEvents();
                dynamic aft = targetSlide.Shapes.Paste();

                if (aft == null || aft.Count < 1) continue;
                Shape psShape = aft[1];
                var assetCat = categoryId;
                Schematic3DAssetStateService.TryRestore(assetCat, (Shape)sh, psShape);
                if (soft > 0.1f) EnsureSoftEdge(psShape, soft);
                try { psShape.LockAspectRatio = Office.MsoTriState.msoTrue; } catch { }
                // k is the shape's position within this batch.
                ApplyInsertLayout(app, psShape, targetSlide, shapeW, shapeH, options, k);
                SchematicAssetUsageStore.RecordRecent(categoryId, idx);
                // Errors are caught per shape, so one failed shape does not stop the rest.
                ok++;
            }
            catch
            {
            }
        }
    }
    catch
    {
    }
    finally
    {
        // This also runs when Open fails and src is still null.
        TryCloseWithoutSave(src);
        if (hueGroup)
            SchematicAssetHueOoxmlService.EndSession();
    }

    return ok;
}
    }
}
