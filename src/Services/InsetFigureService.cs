/*
 * Runs the inset-figure commands on the active PowerPoint slide. Each public entry point checks
 * that a slide is shown and opens an options dialog. It keeps the confirmed options in the static
 * _lastOptions, and often in InsetFigureStyleStore too, then passes the work to creation routines
 * such as RunLocalMagnify, RunExternalEmbed or RunCalloutLocalMagnifyCore. The side-panel path
 * gathers main pictures from the selection and decides per picture whether to replace an existing
 * panel. The style commands flatten the slide's shapes with AppendAllShapes, select those tagged
 * EVNERIA_INSET_GID and restyle their outlines. Because _lastOptions is shared, later commands
 * start from the last confirmed choices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class InsetFigureService
    {
        /// <summary>
        /// These values mirror Office enumerations: shape kinds (auto shape, group, line),
        /// auto-shape kinds (rectangle, oval) and the tri-state true. Equal numbers such as 1 and 9
        /// come from different enumerations, so they must only be compared against a value of the
        /// matching kind.
        /// </summary>
        private const int MsoAutoShape = 1;
        private const int MsoGroup = 6;
        private const int MsoRectShape = 1;
        private const int MsoLineType = 9;
        private const int MsoTriStateTrue = -1;
        private const int MsoOvalShape = 9;

        public static void RunWithDialog(Microsoft.Office.Interop.PowerPoint.Application app, bool isLocalMagnify)
        {
            // Returns without a message when there is no application, no active window, or a view
            // with no slide.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                return;
            }
            var slide = app.ActiveWindow.View.Slide;
            if (isLocalMagnify)
            {
                var style = InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
                using (var d = new UI.InsetFigureOptionsForm(InsetFigureOptionsFormMode.Create, style))
                {
                    if (d.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                    _lastOptions = d.UserOptions;
                    // Once the dialog is confirmed, these lines force a double-line connector and
                    // rectangular sample and magnify regions. The save below runs after them, so
                    // the stored default also holds these forced values.
                    _lastOptions.LocalConnectorStyle = LocalMagnifyConnectorStyle.DoubleLine;
                    _lastOptions.LocalSampleUseCircle = false;
                    _lastOptions.LocalMagnifyUseCircle = false;
                    InsetFigureStyleStore.Save(_lastOptions.ToStyleSnapshot());
                    RunLocalMagnify(app, slide, _lastOptions);
                }
            }
            else
            {
                // The external-embed dialog opens with its own defaults. Its result goes only to
                // _lastOptions and is not written to the style store.
                using (var d = new UI.InsetFigureOptionsForm())
                {
                    if (d.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                    _lastOptions = d.UserOptions;
                    RunExternalEmbed(app, slide, d.UserOptions);
                }
            }
        }

        public static void RunCalloutLocalMagnifyWithDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // The offer to save runs before any slide check. A false result cancels the whole
            // command.
            if (!EVNERIA.Services.Schematic.SchematicSlideVersionGuard.OfferSaveBeforeHeavyOp(app, "\x5916\x7F6E\x653E\x5927"))
            {
                return;
            }

            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                return;
            }
            var slide = app.ActiveWindow.View.Slide;
            var style = InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
            var win = new EVNERIA.UI.Wpf.LocalMagnifyOptionsWindow(app, style);
            // GetValueOrDefault turns a null dialog result into false, so only an explicit true
            // continues.
            if (!UI.OfficeModalHelper.ShowDialog(win, null).GetValueOrDefault())
            {
                return;
            }
            _lastOptions = win.UserOptions;
            InsetFigureStyleStore.Save(_lastOptions.ToStyleSnapshot());
            // win.UserOptions is the same object just stored in _lastOptions, so any changes made
            // during creation are also seen through _lastOptions.
            RunCalloutLocalMagnify(app, slide, win.UserOptions);
        }

        /// <summary>Side-by-side enlarged image panel (matches main aspect ratio).</summary>
        /// <param name="resampleOnly">仅刷新已有旁置放大（删除旧面板后按当前主图重建）。</param>
        public static void RunSidePanelSameSizeMagnify(Microsoft.Office.Interop.PowerPoint.Application app, bool resampleOnly = false)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                System.Windows.Forms.MessageBox.Show("请先打开演示文稿并选中一张幻灯片。", ProductBrand.Caption("图中图"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var slide = (Slide)app.ActiveWindow.View.Slide;
            var sel = app.ActiveWindow.Selection;
            // Only a shape selection counts. Text or slide selections, or an empty range, stop
            // here with a hint.
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 1)
            {
                System.Windows.Forms.MessageBox.Show("请先选中一张或多张主位图（不含已有旁置放大图）。", ProductBrand.Caption("图中图"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Inset pictures are left out, so a selected side panel or inset never becomes a main
            // picture.
            var mains = CollectSidePanelMainPictures(sel);
            if (mains.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("需要至少 1 张可排版主位图（不含图中图内嵌图）。", ProductBrand.Caption("图中图"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Resampling works on exactly one main. For example, two selected mains are rejected
            // even if both have panels.
            if (resampleOnly && mains.Count != 1)
            {
                System.Windows.Forms.MessageBox.Show("「再取样」请仅选中一张带旁置放大的主图。", ProductBrand.Caption("图中图"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Resampling needs a panel already tied to this main's shape Id.
            if (resampleOnly && !InsetSidePanelService.TryFindSidePanelForMain(slide, mains[0].Id, out var _,
                    out var _legacyPanel))
            {
                System.Windows.Forms.MessageBox.Show("当前主图尚无旁置同尺寸放大图。请先使用「旁置同尺寸」生成。",
                    ProductBrand.Caption("图中图"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Starts from a snapshot of the last confirmed options, or of the stored default when
            // there are none yet.
            var opt = _lastOptions != null
                ? InsetFigureUserOptions.FromSnapshot(_lastOptions.ToStyleSnapshot())
                : InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
            // For a resample, placement and gap are read back from the existing panel's tags, so
            // the rebuilt panel keeps its side and spacing. ReadSidePanelGapMm receives the
            // current gap as its fallback.
            if (resampleOnly && InsetSidePanelService.TryFindSidePanelForMain(slide, mains[0].Id, out var _,
                    out var resamplePanel) && resamplePanel != null)
            {
                opt.SidePanelPlacement = InsetFigureTags.ReadSidePanelPlacement(resamplePanel);
                opt.SidePanelGapMm = InsetFigureTags.ReadSidePanelGapMm(resamplePanel, opt.SidePanelGapMm);
            }
            // The preset is applied before the dialog so the dialog shows side-panel values. It is
            // applied again after the dialog so those fixed fields stay in force whatever the user
            // changed.
            ApplySidePanelDataFigurePreset(opt, opt.SidePanelPlacement);

            var dlg = new EVNERIA.UI.Wpf.SidePanelMagnifyOptionsWindow(mains[0], opt, mains.Count, resampleOnly);
            if (!EVNERIA.UI.Wpf.WpfWindowHelper.ShowDialog(dlg, app, null).GetValueOrDefault())
            {
                return;
            }

            opt = dlg.UserOptions;
            ApplySidePanelDataFigurePreset(opt, opt.SidePanelPlacement);
            _lastOptions = opt;
            InsetFigureStyleStore.Save(opt.ToStyleSnapshot());

            // created counts panels actually made. noCalibration counts mains without a positive
            // nm/px value; it is used only for the summary message.
            int created = 0, noCalibration = 0;
            foreach (var main in mains)
            {
                // A rotated main is skipped with a separate message each time, so three rotated
                // pictures give three messages.
                if (IsRotationNotZero(main))
                {
                    System.Windows.Forms.MessageBox.Show("主图须为 0° 旋转，已跳过部分形状。",
                        ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    continue;
                }

                // An existing panel is removed silently when resampling. Otherwise Yes replaces
                // it, No skips only this picture, and Cancel ends the loop while keeping panels
                // already made for earlier pictures.
                if (InsetSidePanelService.TryFindSidePanelForMain(slide, main.Id, out var sidePanelName, out var _sidePanel))
                {
                    if (resampleOnly)
                    {
                        InsetSidePanelService.RemoveGroup(slide, sidePanelName);
                    }
                    else
                    {
                        var rep = System.Windows.Forms.MessageBox.Show(
                            string.Format(CultureInfo.CurrentCulture,
                                "主图「{0}」已有旁置放大图。是否替换？\n「否」跳过该图；「取消」终止全部。",
                                string.IsNullOrWhiteSpace(main.Name) ? "ID " + main.Id : main.Name),
                            ProductBrand.Caption("图中图"),
                            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        if (rep == DialogResult.Cancel)
                        {
                            break;
                        }

                        if (rep == DialogResult.No)
                        {
                            continue;
                        }

                        InsetSidePanelService.RemoveGroup(slide, sidePanelName);
                    }
                }

                // A missing or non-positive scale is only counted here. Creation still goes ahead
                // for that picture.
                if (!SemImageIntrinsicsTags.TryGetNmPerPixel(main, out var npp) || npp <= 0)
                {
                    noCalibration++;
                }

                if (TryCreateSidePanelMagnifyForMain(app, slide, main, opt))
                {
                    created++;
                }
            }

            // The warning appears only when at least one panel was made, a scale bar was requested
            // and at least one main lacked calibration. For example, 3 mains with 2 created and 1
            // uncalibrated report 1.
            if (created > 0 && opt.LocalMagnifyAddScaleBar && noCalibration > 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture,
                        "已生成旁置放大图，但有 {0} 张主图未标定（无 nm/px），未插入比例尺。请先用「自动标定」或「画线标定」后再生成，或使用「旁置再取样」刷新。",
                        noCalibration),
                    ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        public static void RunSidePanelResample(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            RunSidePanelSameSizeMagnify(app, true);
        }

        /// <summary>
        /// Walks the 1-based COM ShapeRange. It keeps shapes that ShapePictureHelper accepts as
        /// arrangeable pictures and that are not tagged as inset pictures. A null selection gives
        /// an empty list.
        /// </summary>
        private static System.Collections.Generic.List<Microsoft.Office.Interop.PowerPoint.Shape> CollectSidePanelMainPictures(
            Microsoft.Office.Interop.PowerPoint.Selection sel)
        {
            var list = new System.Collections.Generic.List<Microsoft.Office.Interop.PowerPoint.Shape>();
            if (sel == null)
            {
                return list;
            }

            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                var sh = sel.ShapeRange[i];
                if (ShapePictureHelper.IsArrangeTargetPicture(sh) && !InsetFigureTags.IsInsetPicture(sh))
                {
                    list.Add(sh);
                }
            }

            return list;
        }

        /// <summary>
        /// Returns false on any null argument. Otherwise it returns whatever
        /// RunCalloutLocalMagnifyCore returns for this main.
        /// </summary>
        private static bool TryCreateSidePanelMagnifyForMain(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape main,
            InsetFigureUserOptions opt)
        {
            if (app == null || slide == null || main == null || opt == null)
            {
                return false;
            }

            // The same-size flag and gap sync are set again here, so callers that skipped the
            // preset still get a same-size panel with a synced margin.
            opt.LocalMagnifySameSizeAsMainRight = true;
            InsetSidePanelService.SyncGapToEdgeMarginPt(opt);
            return RunCalloutLocalMagnifyCore(app, slide, main, null, false, opt);
        }

        /// <summary>
        /// Right/left side panel: same size as main + mm gap.
        /// No rounded corners; the sampled region gets a dashed outline.
        /// </summary>
        internal static void ApplySidePanelDataFigurePreset(
            InsetFigureUserOptions opt,
            EVNERIA.Services.InsetSidePanelPlacement placement = EVNERIA.Services.InsetSidePanelPlacement.Right)
        {
            if (opt == null)
            {
                return;
            }

            // Overwrites layout, shape, connector, scale and outline choices regardless of what
            // the options held before.
            opt.LocalMagnifySameSizeAsMainRight = true;
            opt.SidePanelPlacement = placement;
            opt.LocalSampleUseCircle = false;
            opt.LocalMagnifyUseCircle = false;
            opt.LocalConnectorStyle = LocalMagnifyConnectorStyle.DoubleLine;
            opt.LocalMagnifyInnerImageScalePercent = 100f;
            opt.LocalMagnifyCornerRadiusPercent = 0f;
            opt.LocalMagnifyAddScaleBar = true;
            opt.DrawDashedBox = true;
            // Line weights outside 0.25 to 2.5 pt are reset to 0.75. For example, 3 pt becomes
            // 0.75 and 1 pt is kept.
            if (opt.DecorLineWeightPt < 0.25f || opt.DecorLineWeightPt > 2.5f)
            {
                opt.DecorLineWeightPt = 0.75f;
            }

            // A zero or negative dash style is replaced with 2, while any positive value is kept.
            if (opt.DecorDashStyle <= 0)
            {
                opt.DecorDashStyle = 2;
            }

            // Runs last, after placement and the other fields are set, so the synced margin
            // matches the final options.
            InsetSidePanelService.SyncGapToEdgeMarginPt(opt);
        }

        /// <summary>
        /// Shorthand for the side-panel preset with the panel on the right.
        /// </summary>
        internal static void ApplySameSizeAsMainRightPreset(InsetFigureUserOptions opt)
        {
            ApplySidePanelDataFigurePreset(opt, EVNERIA.Services.InsetSidePanelPlacement.Right);
        }


        /// <summary>
        /// Writes the last confirmed options as the stored default, then shows a confirmation.
        /// </summary>
        public static void SaveDefaultStyleFromLast()
        {
            InsetFigureStyleStore.Save(_lastOptions.ToStyleSnapshot());
            System.Windows.Forms.MessageBox.Show("\x5DF2\x4FDD\x5B58\x56FE\x4E2D\x56FE\x7EBF\x578B/\x951A\x70B9/\x8FB9\x8DDD/\x6BD4\x4F8B/\x865A\x7EBF\x6846" +
                                       "\x4E3A\x9ED8\x8BA4(\x4E0B\x6B21\x6253\x5F00\x9009\x9879\x65F6\x9884\x586B)\x3002",
                ProductBrand.Caption("\x56FE\x4E2D\x56FE"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// If the selection belongs to a single inset group, that group's style is edited.
        /// Otherwise the stored default is edited.
        /// </summary>
        public static void ShowStyleOptionsDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                return;
            }

            var slide = app.ActiveWindow.View.Slide;
            if (TryResolveSelectedInsetGroupId(app, out var gid))
            {
                ShowSelectedGroupStyleDialog(slide, gid);
                return;
            }

            ShowDefaultStyleDialog(app);
        }

        private static void ShowDefaultStyleDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            var current = InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
            using (var d = new EVNERIA.UI.InsetFigureOptionsForm(InsetFigureOptionsFormMode.DefaultStyle, current))
            {
                if (d.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                // The default is saved before the slide is examined, so it is kept even when no
                // slide can be restyled.
                PersistDefaultStyle(d.UserOptions);
                // Looks up the running PowerPoint instance only when no application is handed in. A
                // failed lookup returns null, and then only the default is saved.
                app = app ?? TryGetActivePowerPointApplication();
                if (app?.ActiveWindow?.View?.Slide != null)
                {
                    var slide = app.ActiveWindow.View.Slide;
                    var style = InsetDecorLineStyle.FromOptions(d.UserOptions);
                    var shapes = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
                    // Flattens the slide into a list with AppendAllShapes so tagged shapes can be
                    // checked one by one. n counts only shapes whose style was applied.
                    AppendAllShapes(slide.Shapes, shapes);
                    var n = 0;
                    foreach (var sh in shapes)
                    {
                        if (string.IsNullOrEmpty(InsetFigureTags.Get(sh, "EVNERIA_INSET_GID")))
                        {
                            continue;
                        }

                        if (TryApplyDecorLineStyleToShape(sh, style))
                        {
                            n++;
                        }
                    }

                    System.Windows.Forms.MessageBox.Show(
                        n > 0
                            ? "已更新默认样式，并同步到本页 " + n + " 个装饰（含引线）/边框。"
                            : "已更新图中图默认样式。",
                        ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                System.Windows.Forms.MessageBox.Show("已更新图中图默认样式。", ProductBrand.Caption("图中图"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Looks for a running PowerPoint through the COM running-object table. Any failure returns
        /// null instead of throwing.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Application TryGetActivePowerPointApplication()
        {
            try
            {
                return (Microsoft.Office.Interop.PowerPoint.Application)System.Runtime.InteropServices.Marshal.GetActiveObject(
                    "PowerPoint.Application");
            }
            catch
            {
                return null;
            }
        }

        private static void ShowSelectedGroupStyleDialog(Microsoft.Office.Interop.PowerPoint.Slide slide, string gid)
        {
            // The dialog starts from the stored default. Its line weight, dash and color are
            // replaced by the group's first readable decoration, if one is found.
            var baseOpt = BuildOptionsFromGroup(slide, gid);
            using (var d = new EVNERIA.UI.InsetFigureOptionsForm(InsetFigureOptionsFormMode.SelectedGroupStyle, baseOpt))
            {
                if (d.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                var style = InsetDecorLineStyle.FromOptions(d.UserOptions);
                var n = ApplyDecorStyleToGroup(slide, gid, style);
                // Saving as default is optional. The decoration fields are merged into
                // _lastOptions either way.
                if (d.SaveAlsoAsDefault)
                {
                    PersistDefaultStyle(d.UserOptions);
                }

                MergeDecorIntoLastOptions(d.UserOptions);
                System.Windows.Forms.MessageBox.Show(
                    "已更新该组 " + n + " 个装饰/内嵌图边框。",
                    ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private static void PersistDefaultStyle(InsetFigureUserOptions options)
        {
            // A null options value saves the defaults of a new options object. The merge below
            // then does nothing because its input is null.
            InsetFigureStyleStore.Save((options ?? new InsetFigureUserOptions()).ToStyleSnapshot());
            MergeDecorIntoLastOptions(options);
        }

        /// <summary>
        /// Copies only the decoration and layout fields into _lastOptions and leaves the others
        /// unchanged. Nothing happens before any options have been confirmed.
        /// </summary>
        private static void MergeDecorIntoLastOptions(InsetFigureUserOptions options)
        {
            if (options == null || _lastOptions == null)
            {
                return;
            }

            _lastOptions.DecorLineWeightPt = options.DecorLineWeightPt;
            _lastOptions.DecorDashStyle = options.DecorDashStyle;
            _lastOptions.DecorLineColorOleRgb = options.DecorLineColorOleRgb;
            _lastOptions.Anchor = options.Anchor;
            _lastOptions.EdgeMarginPt = options.EdgeMarginPt;
            _lastOptions.InsetToMainShortEdgeRatio = options.InsetToMainShortEdgeRatio;
            _lastOptions.DrawDashedBox = options.DrawDashedBox;
        }

        private static InsetFigureUserOptions BuildOptionsFromGroup(Microsoft.Office.Interop.PowerPoint.Slide slide, string gid)
        {
            var baseOpt = InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
            var fromGroup = TryReadGroupDecorLineStyle(slide, gid);
            if (fromGroup.HasValue)
            {
                baseOpt.DecorLineWeightPt = fromGroup.Value.WeightPt;
                baseOpt.DecorDashStyle = fromGroup.Value.DashStyle;
                baseOpt.DecorLineColorOleRgb = fromGroup.Value.ColorOleRgb;
            }

            return baseOpt;
        }

        /// <summary>
        /// Scans shapes in flattened order and compares group ids ignoring case. The first group
        /// shape that is a decoration with role "1", or an inset picture, and has a readable line
        /// style wins. With no match the result is null.
        /// </summary>
        private static InsetDecorLineStyle? TryReadGroupDecorLineStyle(Microsoft.Office.Interop.PowerPoint.Slide slide, string gid)
        {
            if (slide == null || string.IsNullOrEmpty(gid))
            {
                return null;
            }

            var shapes = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            AppendAllShapes(slide.Shapes, shapes);
            foreach (var sh in shapes)
            {
                var g = InsetFigureTags.Get(sh, "EVNERIA_INSET_GID");
                if (!string.Equals(g, gid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (InsetFigureTags.Get(sh, "EVNERIA_INSET_DECOR") == "1")
                {
                    var fromDecor = TryReadDecorLineStyle(sh);
                    if (fromDecor.HasValue)
                    {
                        return fromDecor;
                    }
                }

                if (InsetFigureTags.IsInsetPicture(sh))
                {
                    var fromFrame = TryReadDecorLineStyle(sh);
                    if (fromFrame.HasValue)
                    {
                        return fromFrame;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Restyles every shape carrying this group id, compared ignoring case. Returns how many
        /// shapes accepted the style, and 0 when the slide or id is missing.
        /// </summary>
        private static int ApplyDecorStyleToGroup(Microsoft.Office.Interop.PowerPoint.Slide slide, string gid, InsetDecorLineStyle style)
        {
            if (slide == null || string.IsNullOrEmpty(gid))
            {
                return 0;
            }

            var shapes = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            AppendAllShapes(slide.Shapes, shapes);
            var n = 0;
            foreach (var sh in shapes)
            {
                if (!string.Equals(InsetFigureTags.Get(sh, "EVNERIA_INSET_GID"), gid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (TryApplyDecorLineStyleToShape(sh, style))
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// Decorations with role "1", "2" or "3" get their Line restyled through late binding, and
        /// a COM error gives false. Inset pictures get a border instead. A rectangle with no role
        /// is also restyled; callers pass only shapes that carry a group id.
        /// </summary>
        private static bool TryApplyDecorLineStyleToShape(Microsoft.Office.Interop.PowerPoint.Shape sh, InsetDecorLineStyle style)
        {
            if (sh == null)
            {
                return false;
            }

            var role = InsetFigureTags.Get(sh, "EVNERIA_INSET_DECOR");
            if (string.Equals(role, "1", StringComparison.Ordinal)
                || string.Equals(role, "2", StringComparison.Ordinal)
                || string.Equals(role, "3", StringComparison.Ordinal))
            {
                try
                {
                    ApplyDecorLineStyle(((dynamic)sh).Line, style);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            if (InsetFigureTags.IsInsetPicture(sh))
            {
                return ApplyInsetPictureBorder(sh, style);
            }

            if (string.IsNullOrEmpty(role) && TryGetShapeType(sh, out var t) && t == MsoRectShape)
            {
                try
                {
                    ApplyDecorLineStyle(((dynamic)sh).Line, style);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Untagged shapes in the selection are ignored. All tagged shapes must share one group id,
        /// compared ignoring case. A mix shows a warning and returns false. For example, an inset
        /// picture selected together with a plain photo resolves to the inset's group. Any COM
        /// exception also returns false.
        /// </summary>
        private static bool TryResolveSelectedInsetGroupId(Microsoft.Office.Interop.PowerPoint.Application app, out string gid)
        {
            gid = null;
            try
            {
                var selection = app?.ActiveWindow?.Selection;
                if (selection == null || selection.Type != PpSelectionType.ppSelectionShapes
                    || selection.ShapeRange.Count < 1)
                {
                    return false;
                }

                string found = null;
                for (int i = 1; i <= selection.ShapeRange.Count; i++)
                {
                    var sh = selection.ShapeRange[i];
                    var candidate = TryGetInsetGroupIdFromShape(sh);
                    if (string.IsNullOrEmpty(candidate))
                    {
                        continue;
                    }

                    if (found == null)
                    {
                        found = candidate;
                    }
                    else if (!string.Equals(found, candidate, StringComparison.OrdinalIgnoreCase))
                    {
                        System.Windows.Forms.MessageBox.Show("请仅选中同一组图中图的形状。",
                            ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                }

                if (string.IsNullOrEmpty(found))
                {
                    return false;
                }

                gid = found;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string TryGetInsetGroupIdFromShape(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return null;
            }

            // Inset pictures and their tagged decorations (frames, leader lines, connectors)
            // identify a group.
            if (InsetFigureTags.IsInsetPicture(shape))
            {
                return InsetFigureTags.Get(shape, "EVNERIA_INSET_GID");
            }

            // Any non-empty decoration role is enough, even roles that
            // TryApplyDecorLineStyleToShape does not restyle.
            if (!string.IsNullOrEmpty(InsetFigureTags.Get(shape, "EVNERIA_INSET_DECOR")))
            {
                return InsetFigureTags.Get(shape, "EVNERIA_INSET_GID");
            }

            return null;
        }

        /// <summary>
        /// Uses the stored default style, not _lastOptions, and restyles every tagged shape on the
        /// current slide. The count is reported even when it is 0.
        /// </summary>
        public static void ApplyDefaultStyleToDecorationsOnSlide(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                return;
            }

            var style = InsetDecorLineStyle.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
            var slide = app.ActiveWindow.View.Slide;
            var shapes = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            AppendAllShapes(slide.Shapes, shapes);
            var n = 0;
            foreach (var sh in shapes)
            {
                if (string.IsNullOrEmpty(InsetFigureTags.Get(sh, "EVNERIA_INSET_GID")))
                {
                    continue;
                }

                if (TryApplyDecorLineStyleToShape(sh, style))
                {
                    n++;
                }
            }

            System.Windows.Forms.MessageBox.Show(
                "已按存储的默认样式更新本页 " + n + " 个装饰（含引线）/内嵌图边框。",
                ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
