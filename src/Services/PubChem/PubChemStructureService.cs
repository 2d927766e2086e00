/*
 * Inserts a fetched compound into the active PowerPoint slide as a formula, a 2D circle-stick or
 * skeletal drawing, or a 3D ball-and-stick model. Each entry point first runs its checks, then
 * calls the undo-entry helper, then hands off to a builder, so a failed check throws before any
 * builder runs.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Mol;

namespace EVNERIA.Services.PubChem
{
    internal static class PubChemStructureService
    {
        /// <summary>
        /// Throws when the application, window, view or view's slide is missing, so callers always
        /// receive a non-null slide.
        /// </summary>
        internal static Slide RequireActiveSlide(Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");
            return app.ActiveWindow.View.Slide;
        }

        internal static void InsertFormula(Application app, PubChemCompoundInfo info, bool includeQuery, bool includeIupac)
        {
            var slide = RequireActiveSlide(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            MolFormulaPptBuilder.Insert(slide, info, includeQuery, includeIupac, 420f);
        }

        internal static void InsertCircle2D(Application app, PubChemCompoundInfo info, Mol2DRenderOptions options)
        {
            var slide = RequireActiveSlide(app);
            var structure = info.Structure2D;
            if (structure == null || structure.Atoms.Count == 0)
                throw new InvalidOperationException("未获取到二维结构。");
            options = options ?? new Mol2DRenderOptions();
            // This overwrites Mode on the caller's own options object when one is passed in, so
            // reusing that instance later carries CircleStick with it.
            options.Mode = Mol2DRenderMode.CircleStick;
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            // The compound info is passed only when a separate caption is requested; otherwise
            // null is passed in its place.
            Mol2DPptBuilder.Insert(slide, structure, options, options.InsertCaptionSeparately ? info : null);
        }

        internal static void InsertSkeletal2D(Application app, PubChemCompoundInfo info, Mol2DRenderOptions options)
        {
            var slide = RequireActiveSlide(app);
            var structure = info.Structure2D;
            if (structure == null || structure.Atoms.Count == 0)
                throw new InvalidOperationException("未获取到二维结构。");
            options = options ?? new Mol2DRenderOptions();
            options.Mode = Mol2DRenderMode.Skeletal;
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            Mol2DPptBuilder.Insert(slide, structure, options, options.InsertCaptionSeparately ? info : null);
        }

        internal static void InsertBallStick3D(Application app, PubChemCompoundInfo info,
                                               bool hideCarbon, bool hideHydrogen, bool insertCaptionSeparately,
                                               float widthCm = 10f)
        {
            // Falls back to the 2D structure when there is no 3D one.
            var structure = info.Structure3D ?? info.Structure2D;
            if (structure == null || structure.Atoms.Count == 0)
                throw new InvalidOperationException("未获取到三维结构。");
            // Filtering can leave no atoms, and that case is rejected here instead of being passed
            // to the builder.
            structure = MolStructureHelper.FilterVisibleAtoms(structure, hideCarbon, hideHydrogen);
            if (structure.Atoms.Count == 0)
                throw new InvalidOperationException("过滤后没有可见原子。");

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var shape = MolBallStickBuilder.Insert(app, structure, widthCm);
            if (insertCaptionSeparately)
            {
                // The active slide is looked up only here, after the model is inserted, and the
                // caption is placed relative to the returned shape.
                MolFormulaPptBuilder.InsertCaptionBelow(RequireActiveSlide(app), info, shape, 10f);
            }
        }
    }
}
