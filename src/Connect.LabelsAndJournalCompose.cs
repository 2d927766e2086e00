/*
 * Runs the add-in's picture label, title and journal-template features from the PowerPoint ribbon.
 * The journal compose path checks that the module is on and a journal is chosen, and applies the
 * journal width mode. It then arranges the target pictures through a previewed structure plan,
 * labels and renumbers them in plan order, and refreshes the canvas guide and ribbon controls.
 * Label and title settings are private fields of the partial class: ribbon getters read them, and
 * change handlers write them and then call TryAutoRefreshLabelsAfterRibbonChange, so labels
 * already on the slide are restyled. BuildLabelOptions and BuildTitleOptions turn those fields
 * into option objects and add journal rules when the module is enabled.
 */
using NetOffice.OfficeApi;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

using Microsoft.Office.Interop.PowerPoint;

using EVNERIA.UI.Wpf;
using UiLanguageStore = EVNERIA.Services.UiLanguageStore;

namespace EVNERIA
{
    using System.Windows.Forms;
    using Application = Microsoft.Office.Interop.PowerPoint.Application;

    public partial class Connect : NetOffice.Tools.Native.IDTExtensibility2, NetOffice.OfficeApi.Native.IRibbonExtensibility
    {
        /// <summary>
        /// The steps must run in this order: arrange first, then label, then renumber, then refit
        /// and update the guide. A disabled module, no chosen journal, or a failed or cancelled
        /// preview each return early and change nothing. If no arrange target picture is found, it
        /// throws InvalidOperationException with a message meant for the user.
        /// </summary>
        private void RunJournalCompose()
        {
            if (!_journalModuleEnabled)
            {
                MessageBox.Show(
                    "期刊模板模块已关闭。请开启「启用期刊模板」，或将组图模式改为「手动参数」/「排版模板」。",
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var journal = GetCurrentJournalOrNull();
            if (journal == null)
            {
                MessageBox.Show(
                    "请先选择一项期刊模板。",
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Only the width mode is taken from the journal here. The export and arrange settings
            // in the ribbon state stay as the user left them.
            ApplyJournalDefaultsToRibbonState(journal, applyWidthMode: true, applyExportSettings: false, applyArrangeSettings: false);

            // These IDs, taken before arranging, become the label order if the structure plan
            // yields none. Distinct drops repeated IDs, so no picture gets two labels.
            var beforeIds = Services.ShapePictureHelper.CollectTargetPictures(Application, true)
                .Where(Services.ShapePictureHelper.IsArrangeTargetPicture)
                .Select(p => p.Id)
                .Distinct()
                .ToList();
            // If there are no target pictures, there is nothing to arrange, so this stops before
            // the preview opens.
            if (beforeIds.Count == 0)
            {
                throw new InvalidOperationException("请先选中需要组图的图片，或确保当前幻灯片包含图片。");
            }

            // Starts from the ribbon arrange settings and forces the position-row mode that fits
            // the total width. For example, a maximum group width of 17.4 cm sets ImageWidthCm to
            // 17.4. A width of 0.01 cm or less counts as unset, and the ribbon image width is
            // kept.
            Services.ArrangeOptions arrangeOpt = BuildArrangeOptionsFromRibbon(null, null);
            arrangeOpt.ArrangeMode = Services.PictureArrangeMode.PositionRowFitTotalWidth;
            if (arrangeOpt.MaxGroupWidthCm > 0.01)
            {
                arrangeOpt.ImageWidthCm = arrangeOpt.MaxGroupWidthCm;
            }

            // A false result stops the compose before any label is added, so the slide keeps no
            // partial labels.
            if (!Services.ArrangeStructureWorkflow.TryRunWithPreview(Application, arrangeOpt, out var structurePlan))
            {
                return;
            }

            // AutoRenumber is switched off here. Numbering is then done once, explicitly, two
            // steps below, following the ID order taken from the structure plan.
            Services.LabelOptions labelOpt = BuildLabelOptions(applyJournalFigureRules: true);
            labelOpt.AutoRenumber = false;
            // If flattening the plan gives null or an empty list, the IDs collected before
            // arranging are used, so labeling still has a list to work on.
            IReadOnlyList<int> structureIds = Services.ImageLabelService.FlattenPictureIdsFromStructurePlan(structurePlan);
            if (structureIds == null || structureIds.Count == 0)
            {
                structureIds = beforeIds;
            }

            Services.ImageLabelService.AddLabelsForPictureIds(Application, structureIds, labelOpt);
            Services.ImageLabelService.RenumberAllLabelsByPictureIdOrder(Application, labelOpt, structureIds);
            // Refitting runs after labeling and renumbering, with the same ID list the labels were
            // placed on.
            TryRefitSelectedPicturesToJournalWidthAfterLabelChange(structureIds);
            // The guide is redrawn only if the module is on, the canvas display is switched on,
            // and the width mode index is above 0.
            if (IsJournalCanvasGuideActive())
            {
                Services.JournalCanvasGuideService.UpdateGuideForJournal(
                    Application,
                    journal,
                    _journalWidthModeIndex);
            }

            // Invalidating a control makes Office call its callbacks again, so the ribbon shows
            // the updated state.
            RibbonUi?.InvalidateControl("chkExportPngTransparent");
            InvalidateLayoutParameterControls();
            // The label-group refresh is wrapped in try/catch, so an error here cannot surface
            // after the slide has already been composed.
            try
            {
                RibbonUi?.InvalidateControl("btnAddLabel");
                RibbonUi?.InvalidateControl("splitLabel");
                RibbonUi?.InvalidateControl("grpLabel");
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>期刊布局组图完成后更新版心参考线（若已开启显示）。</summary>
        private void TryUpdateJournalCanvasGuideAfterArrange()
        {
            // The null-conditional chain covers a missing window, view or slide. In each of those
            // cases nothing is drawn.
            if (Application.ActiveWindow?.View?.Slide == null)
            {
                return;
            }

            if (!IsJournalCanvasGuideActive())
            {
                return;
            }

            var journal = GetCurrentJournalOrNull();
            if (journal == null)
            {
                return;
            }

            Services.JournalCanvasGuideService.UpdateGuideForJournal(Application, journal, _journalWidthModeIndex);
        }

        /// <summary>
        /// The ribbon button handlers hand the work to services through SafeExecute, and every call
        /// in this code passes true as its second argument.
        /// </summary>
        public void OnSwapPicturesClick(IRibbonControl control) =>
            SafeExecute(() => Services.ImageArrangeService.SwapTwoSelectedPictures(Application), true);

        public void OnReplacePictureClick(IRibbonControl control) =>
            SafeExecute(() => Services.PictureReplaceService.TryReplaceSelectedPictureFromDialog(Application), true);

        /// <summary>
        /// The dialog opens with the last title settings. On confirm, every value is copied back
        /// into the fields, so the next opening remembers them, and titles are then added.
        /// Cancelling leaves the fields untouched and adds nothing.
        /// </summary>
        public void OnInsertTitleDialogClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The WPF host is set up before any WPF window is created inside the Office
                // process.
                Services.WpfApplicationHost.Ensure();
                var wpf = new InsertTitleWindow(
                    Application,
                    _titPlacementIndex,
                    _titFontIndex,
                    _titSizeText,
                    _titGapText,
                    _titEditText,
                    _titBold,
                    _titCenter,
                    _titGroupWithPicture,
                    _titColorOle);
                if (WpfWindowHelper.ShowDialog(wpf, Application, null) != true)
                    return;

                // Only two placements exist. Index 0 means below, and any other clamped value means
                // above.
                _titPlacementIndex = ClampInt(wpf.PlacementIndex, 0, 1);
                _titFontIndex = wpf.FontIndex;
                _titSizeText = wpf.SizeText;
                _titGapText = wpf.GapText;
                _titEditText = wpf.TitleText;
                _titBold = wpf.Bold;
                _titCenter = wpf.Center;
                _titGroupWithPicture = wpf.GroupWithPicture;
                _titColorOle = wpf.FontColorOleRgb;

                Services.TitlePlacement place =
                    _titPlacementIndex <= 0 ? Services.TitlePlacement.Below : Services.TitlePlacement.Above;
                Services.ImageTitleService.AddTitles(Application, BuildTitleOptions(place));
            }, true);
        }

        /// <summary>
        /// The font index goes through ClampIndex before lookup, so a stored index always reaches
        /// GetAt clamped. The size text is parsed and limited to 1 to 400 pt. A gap that will not
        /// parse becomes 0 cm. Journal style rules are applied last, after all ribbon values have
        /// been set.
        /// </summary>
        private Services.TitleOptions BuildTitleOptions(Services.TitlePlacement placement)
        {
            string fontName = Services.InstalledFontNames.GetAt(Services.InstalledFontNames.ClampIndex(_titFontIndex));
            float sizePt = ParseTitleFontSizePt(_titSizeText);
            var opt = new Services.TitleOptions
            {
                FontName = fontName,
                FontSizePt = sizePt,
                GapCm = ParseDouble(_titGapText, 0),
                Text = _titEditText,
                Bold = _titBold,
                Center = _titCenter,
                Placement = placement,
                FontColorOleRgb = _titColorOle,
                GroupWithPicture = _titGroupWithPicture
            };
            if (_journalModuleEnabled)
            {
                Services.JournalStyleBridge.ApplyToTitleOptions(GetCurrentJournalOrNull(), opt);
            }

            return opt;
        }

        /// <summary>
        /// The pattern list loads lazily. Code that changes the stored patterns sets the field to
        /// null, and the next call reloads it.
        /// </summary>
        private void EnsureLabelCustomPatternsLoaded()
        {
            if (_labelCustomPatterns == null)
            {
                _labelCustomPatterns = Services.LabelCustomPatternStore.LoadPatterns();
            }
        }

        /// <summary>
        /// Returns the drop-down index of the "add custom pattern" item, which comes after the 13
        /// built-in templates and every custom pattern. With 2 custom patterns, the result is 15.
        /// </summary>
        private int LabelTemplateAddItemIndex()
        {
            EnsureLabelCustomPatternsLoaded();
            return 13 + _labelCustomPatterns.Count;
        }

        /// <summary>由当前标注参数反推模板下拉的稳定键（与 <see cref="Services.LabelTextFormatting.EncodeTemplateTag"/> 一致）。</summary>
        private string ComputeLblTemplateKeyFromRibbon()
        {
            return Services.LabelTextFormatting.EncodeTemplateTag(BuildLabelOptions(applyJournalFigureRules: true));
        }

        /// <summary>
        /// Turns a stable key back into a drop-down index. "b:N" selects built-in N when 0 ≤ N &lt;
        /// 13. "c:ID" selects the custom pattern whose Id matches exactly, at index 13 plus its
        /// list position. Any other key, an out-of-range number or an unknown ID falls back to
        /// index 1. For example, "b:4" gives 4, "b:20" gives 1, and "c:x" for the second pattern in
        /// the list gives 14.
        /// </summary>
        private void ResolveLblTemplateSelectionFromKey(string key)
        {
            EnsureLabelCustomPatternsLoaded();
            if (key.StartsWith("b:", StringComparison.Ordinal))
            {
                // A bare "b:" parses "0", so it selects built-in 0.
                if (int.TryParse(
                        key.Length > 2 ? key.Substring(2) : "0",
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int builtinIdx)
                    && builtinIdx >= 0
                    && builtinIdx < 13)
                {
                    _lblTplIndex = builtinIdx;
                    return;
                }
            }

            // "c:" with nothing after it searches for an empty Id.
            if (key.StartsWith("c:", StringComparison.Ordinal))
            {
                string id = key.Length > 2 ? key.Substring(2) : string.Empty;
                int ci = _labelCustomPatterns.FindIndex(p => string.Equals(p.Id, id, StringComparison.Ordinal));
                if (ci >= 0)
                {
                    _lblTplIndex = 13 + ci;
                    return;
                }
            }

            _lblTplIndex = 1;
        }

        #region Label size editable combo (editbox + drop-down list)

        /// <summary>
        /// The editable size combo takes its items from LblSizePresetValues. The typed text, not a
        /// preset index, is what gets stored.
        /// </summary>
        public int LblSize_GetItemCount(IRibbonControl control)
        {
            return LblSizePresetValues.Length;
        }

        public string LblSize_GetItemLabel(IRibbonControl control, int index)
        {
            // An index outside the presets gives "5", the same default that the size parser uses.
            if (index < 0 || index >= LblSizePresetValues.Length)
            {
                return "5";
            }

            return LblSizePresetValues[index];
        }

        public string LblSize_GetText(IRibbonControl control)
        {
            return _lblSizeText;
        }

        public void LblSize_OnChange(IRibbonControl control, string text)
        {
            // Blank input is ignored, so the previous size stays. Other text is stored trimmed and
            // only parsed when the options are built.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            _lblSizeText = text.Trim();
            TryAutoRefreshLabelsAfterRibbonChange();
        }

        /// <summary>
        /// Checks in this order: explicit size text, then "5" for null data, then the current
        /// preset at LblSizeIndex, then the older eight-entry table, and finally "5". For example,
        /// empty text with an index just past the end of the current presets, but inside the older
        /// table, reads from that table.
        /// </summary>
        private static string ResolveLblSizeTextFromTemplateData(Services.LayoutTemplateData d)
        {
            if (!string.IsNullOrWhiteSpace(d?.LblSizeText))
            {
                return d.LblSizeText.Trim();
            }

            if (d == null)
            {
                return "5";
            }

            if (d.LblSizeIndex >= 0 && d.LblSizeIndex < LblSizePresetValues.Length)
            {
                return LblSizePresetValues[d.LblSizeIndex];
            }

            // This table is reached only when the index is outside the current presets. Two of its
            // entries reuse the image-width text constants.
            string[] legacy =
            {
                "8", "9", StandardDefaultImageWidthText, "12", "14", "16", PositionRowDefaultImageWidthText, "20"
            };
            if (d.LblSizeIndex >= 0 && d.LblSizeIndex < legacy.Length)
            {
                return legacy[d.LblSizeIndex];
            }

            return "5";
        }

        /// <summary>
        /// Returns the preset position of the trimmed text, ignoring case. A typed value that
        /// matches no preset gives -1, and blank text gives 0.
        /// </summary>
        private static int ResolveLblSizePresetIndex(string sizeText)
        {
            if (string.IsNullOrWhiteSpace(sizeText))
            {
                return 0;
            }

            string t = sizeText.Trim();
            for (int i = 0; i < LblSizePresetValues.Length; i++)
            {
                if (string.Equals(LblSizePresetValues[i], t, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// 5 is passed to ParseFloatInv as the fallback, and the result is clamped to 1 to 400 pt.
        /// For example, "0.5" gives 1 and "500" gives 400.
        /// </summary>
        private static float ParseLabelFontSizePt(string sizeText)
        {
            float pt = ParseFloatInv(sizeText, 5f);
            if (pt < 1f)
            {
                return 1f;
            }

            if (pt > 400f)
            {
                return 400f;
            }

            return pt;
        }

        #endregion

        #region Title size editable combo (editbox + drop-down list)

        /// <summary>
        /// Works like the label version, but the default is "14" and there is no older index table.
        /// </summary>
        private static string ResolveTitSizeTextFromTemplateData(Services.LayoutTemplateData d)
        {
            if (!string.IsNullOrWhiteSpace(d?.TitSizeText))
            {
                return d.TitSizeText.Trim();
            }

            if (d == null)
            {
                return "14";
            }

            if (d.TitSizeIndex >= 0 && d.TitSizeIndex < TitSizes.Length)
            {
                return TitSizes[d.TitSizeIndex];
            }

            return "14";
        }

        /// <summary>
        /// Blank text maps to preset index 3, not 0. Text that matches no preset gives -1.
        /// </summary>
        private static int ResolveTitSizePresetIndex(string sizeText)
        {
            if (string.IsNullOrWhiteSpace(sizeText))
            {
                return 3;
            }

            string t = sizeText.Trim();
            for (int i = 0; i < TitSizes.Length; i++)
            {
                if (string.Equals(TitSizes[i], t, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// 14 is the fallback, and the same 1 to 400 pt clamp as for labels applies.
        /// </summary>
        private static float ParseTitleFontSizePt(string sizeText)
        {
            float pt = ParseFloatInv(sizeText, 14f);
            if (pt < 1f)
            {
                return 1f;
            }

            if (pt > 400f)
            {
                return 400f;
            }

            return pt;
        }

        #endregion

        #region Label ribbon (font / color / numbering)

        /// <summary>
        /// The font drop-down lists the installed font names. The selected index is passed through
        /// ClampIndex, so the raw stored index is not handed back unchecked.
        /// </summary>
        public int LblFont_GetItemCount(IRibbonControl control) => Services.InstalledFontNames.Count;

        public string LblFont_GetItemLabel(IRibbonControl control, int index) => Services.InstalledFontNames.GetAt(index);

        public int LblFont_GetSelectedItemIndex(IRibbonControl control) =>
            Services.InstalledFontNames.ClampIndex(_lblFontIndex);

        public void LblFont_OnAction(IRibbonControl control, string selectedId, int selectedIndex)
        {
            // The clamped index is stored, then existing labels are restyled.
            _lblFontIndex = Services.InstalledFontNames.ClampIndex(selectedIndex);
            TryAutoRefreshLabelsAfterRibbonChange();
        }

        /// <summary>
        /// On OK, the OLE colour is stored and this control is invalidated, so its supertip is read
        /// again showing the new RGB. The labels are then restyled. Cancelling changes nothing.
        /// </summary>
        public void LblPickColor_OnAction(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                using (var picker = new UI.OfficeLikeColorPickerForm(Application, _lblColorOle))
                {
                    if (UI.OfficeModalHelper.ShowDialog(picker, null) == DialogResult.OK)
                    {
                        _lblColorOle = picker.SelectedOleRgb;
                        RibbonUi?.InvalidateControl(control.Id);
                        TryAutoRefreshLabelsAfterRibbonChange();
                    }
                }
            }, true);
        }

        /// <summary>
        /// Turns the stored OLE value into a Color to show its RGB. If the conversion throws, a
        /// generic tip is shown instead. Both texts have a Chinese and an English version, and
        /// UiText picks between them.
        /// </summary>
        public string LblPickColor_GetSupertip(IRibbonControl control)
        {
            try
            {
                Color c = ColorTranslator.FromOle(_lblColorOle);
                return UiLanguageStore.UiText(
                    string.Format(CultureInfo.InvariantCulture, "当前 RGB({0},{1},{2})，单击选择颜色", c.R, c.G, c.B),
                    string.Format(CultureInfo.InvariantCulture, "Current RGB({0},{1},{2}); click to choose color", c.R, c.G, c.B));
            }
            catch
            {
                return UiLanguageStore.UiText(
                    "单击选择颜色（主题色、标准色、其他颜色、屏幕取色）",
                    "Click to pick theme/standard/other colors or eyedropper");
            }
        }

        /// <summary>
        /// The count is 13 built-in templates, plus the custom patterns, plus the trailing add
        /// item. With no custom patterns, that makes 14 items.
        /// </summary>
        public int LblTpl_GetItemCount(IRibbonControl control)
        {
            EnsureLabelCustomPatternsLoaded();
            return 13 + _labelCustomPatterns.Count + 1;
        }

        /// <summary>
        /// Built-in labels come from BuiltinLabelTplLabels, then the custom pattern names, then the
        /// add item. Any index not covered by these shows "—".
        /// </summary>
        public string LblTpl_GetItemLabel(IRibbonControl control, int index)
        {
            EnsureLabelCustomPatternsLoaded();
            if (index >= 0 && index < BuiltinLabelTplLabels.Length)
            {
                return BuiltinLabelTplLabels[index];
            }

            int customIndex = index - 13;
            if (customIndex >= 0 && customIndex < _labelCustomPatterns.Count)
            {
                return _labelCustomPatterns[customIndex].Name;
            }

            if (index == LabelTemplateAddItemIndex())
            {
                return UiLanguageStore.UiText("＋ 添加自定义模板…", "＋ Add custom pattern…");
            }

            return "—";
        }

        /// <summary>
        /// The clamp upper limit is the last custom pattern, so the add item is never reported as
        /// selected. With no custom patterns, the limit is 12.
        /// </summary>
        public int LblTpl_GetSelectedItemIndex(IRibbonControl control)
        {
            EnsureLabelCustomPatternsLoaded();
            int maxSelectable = 13 + _labelCustomPatterns.Count - 1;
            if (maxSelectable < 0)
            {
                maxSelectable = 0;
            }

            return ClampInt(_lblTplIndex, 0, maxSelectable);
        }

        /// <summary>
        /// Picking the add item opens the pattern dialog. On OK, the pattern is saved, the list is
        /// reloaded, and the last custom entry is selected. Any other index is stored as given.
        /// </summary>
        public void LblTpl_OnAction(IRibbonControl control, string selectedId, int selectedIndex)
        {
            EnsureLabelCustomPatternsLoaded();
            int addIdx = LabelTemplateAddItemIndex();
            if (selectedIndex == addIdx)
            {
                using (var dlg = new UI.CustomLabelPatternForm())
                {
                    if (UI.OfficeModalHelper.ShowDialog(dlg, null) == DialogResult.OK)
                    {
                        Services.LabelCustomPatternStore.AddPattern(dlg.PatternName, dlg.PatternText);
                        _labelCustomPatterns = null;
                        EnsureLabelCustomPatternsLoaded();
                        int newSel = 13 + _labelCustomPatterns.Count - 1;
                        _lblTplIndex = Math.Max(0, newSel);
                    }
                }

                // This invalidation also runs when the dialog is cancelled. The ribbon has already
                // shown the add item as picked, and calling the selection getter again restores
                // the real selection.
                RibbonUi?.InvalidateControl(control.Id);
                TryAutoRefreshLabelsAfterRibbonChange();
                return;
            }

            _lblTplIndex = selectedIndex;
            TryAutoRefreshLabelsAfterRibbonChange();
        }

        /// <summary>
        /// The item labels and MapLblAnchor share one order: 0 top-left, 1 top-right, 2
        /// bottom-left, 3 bottom-right.
        /// </summary>
        public int LblAnchor_GetItemCount(IRibbonControl control) => 4;

        public string LblAnchor_GetItemLabel(IRibbonControl control, int index)
        {
            switch (index)
            {
                case 1:
                    return UiLanguageStore.UiText("右上", "TR");
                case 2:
                    return UiLanguageStore.UiText("左下", "BL");
                case 3:
                    return UiLanguageStore.UiText("右下", "BR");
                default:
                    return UiLanguageStore.UiText("左上", "TL");
            }
        }

        public int LblAnchor_GetSelectedItemIndex(IRibbonControl control) => _lblAnchorIndex;

        public void LblAnchor_OnAction(IRibbonControl control, string selectedId, int selectedIndex)
        {
            // The index is stored unclamped. MapLblAnchor turns any value other than 1 to 3 into
            // top-left.
            _lblAnchorIndex = selectedIndex;
            TryAutoRefreshLabelsAfterRibbonChange();
        }

        public string EdLblOffX_GetText(IRibbonControl control) => _lblOffXText;

        public void EdLblOffX_OnChange(IRibbonControl control, string text)
        {
            // A blank offset is stored as "0". It is parsed in points with fallback 0 when the
            // options are built.
            _lblOffXText = string.IsNullOrWhiteSpace(text) ? "0" : text.Trim();
            TryAutoRefreshLabelsAfterRibbonChange();
        }

        public string EdLblOffY_GetText(IRibbonControl control) => _lblOffYText;

        public void EdLblOffY_OnChange(IRibbonControl control, string text)
        {
            _lblOffYText = string.IsNullOrWhiteSpace(text) ? "0" : text.Trim();
            TryAutoRefreshLabelsAfterRibbonChange();
        }

        public bool ChkLblBold_GetPressed(IRibbonControl control) => _lblBold;

        public void ChkLblBold_OnAction(IRibbonControl control, bool pressed)
        {
            _lblBold = pressed;
            TryAutoRefreshLabelsAfterRibbonChange();
        }

        public string EdLblNum_GetText(IRibbonControl control) => _lblStartText;

        public void EdLblNum_OnChange(IRibbonControl control, string text)
        {
            // Blank text keeps the previous start number, but a refresh still runs. Text that will
            // not parse becomes 1 at build time.
            if (!string.IsNullOrWhiteSpace(text))
            {
                _lblStartText = text.Trim();
            }

            TryAutoRefreshLabelsAfterRibbonChange();
        }

        public bool ChkLblAuto_GetPressed(IRibbonControl control) => _lblAuto;

        public void ChkLblAuto_OnAction(IRibbonControl control, bool pressed)
        {
            _lblAuto = pressed;
            TryAutoRefreshLabelsAfterRibbonChange();
        }

        /// <summary>
        /// There are three cases. If label anchors are selected, only those get labels. Otherwise,
        /// existing labels on the slide are refreshed. If the slide has none, AddLabels labels the
        /// slide. The IDs for refitting are collected before labeling and are null if the collector
        /// returns null.
        /// </summary>
        public void OnAddLabelClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                List<int> labeledPictureIds = Services.ShapePictureHelper
                    .CollectSelectedLabelAnchors(Application)
                    ?.Select(p => p.Id)
                    .ToList();
                var opt = BuildLabelOptions(applyJournalFigureRules: true);
                var selectedPics = Services.ShapePictureHelper.CollectSelectedLabelAnchors(Application);
                if (selectedPics != null && selectedPics.Count > 0)
                {
                    Services.ImageLabelService.AddLabelsForSelectedPicturesOnly(Application, opt);
                }
                else if (!Services.ImageLabelService.TryRefreshAllLabelsIfAny(Application, opt))
                {
                    Services.ImageLabelService.AddLabels(Application, opt);
                }

                TryRefitSelectedPicturesToJournalWidthAfterLabelChange(labeledPictureIds);
            }, true);
        }

        /// <summary>
        /// Updating uses the add path. With no selection and labels already present, this only
        /// refreshes them.
        /// </summary>
        public void OnUpdateLabelClick(IRibbonControl control) => OnAddLabelClick(control);

        /// <summary>
        /// The dialog opens with the current label fields. On confirm, they are copied back. Fill
        /// transparency and reading order are clamped, with reading order limited to 0 or 1. A
        /// blank start number keeps the old one.
        /// </summary>
        public void OnLabelOptionsClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                EnsureLabelCustomPatternsLoaded();
                var state = new UI.Wpf.LabelOptionsDialogState
                {
                    FontIndex = _lblFontIndex,
                    ColorOleRgb = _lblColorOle,
                    TemplateIndex = _lblTplIndex,
                    AnchorIndex = _lblAnchorIndex,
                    Bold = _lblBold,
                    Italic = _lblItalic,
                    HasFill = _lblHasFill,
                    FillColorOleRgb = _lblFillColorOle,
                    FillTransparency = _lblFillTransparency,
                    AutoRenumber = _lblAuto,
                    ReadingOrderIndex = _lblReadingOrderIndex,
                    StartNumberText = _lblStartText
                };
                if (!UI.Wpf.LabelOptionsWindow.TryShow(Application, state, out UI.Wpf.LabelOptionsDialogState outState))
                {
                    return;
                }

                _lblFontIndex = outState.FontIndex;
                _lblColorOle = outState.ColorOleRgb;
                _lblTplIndex = outState.TemplateIndex;
                _lblAnchorIndex = outState.AnchorIndex;
                _lblBold = outState.Bold;
                _lblItalic = outState.Italic;
                _lblHasFill = outState.HasFill;
                _lblFillColorOle = outState.FillColorOleRgb;
                _lblFillTransparency = ClampFillTransparency(outState.FillTransparency);
                _lblAuto = outState.AutoRenumber;
                _lblReadingOrderIndex = ClampInt(outState.ReadingOrderIndex, 0, 1);
                if (!string.IsNullOrWhiteSpace(outState.StartNumberText))
                {
                    _lblStartText = outState.StartNumberText.Trim();
                }

                // If the dialog changed the stored patterns, the cached list is dropped so the
                // next access reloads it.
                if (outState.CustomPatternsChanged)
                {
                    _labelCustomPatterns = null;
                }

                TryAutoRefreshLabelsAfterRibbonChange();
            }, true);
        }

        /// <summary>修改标注样式后若当前幻灯片已有序号标注，则只刷新样式，不新增标注。</summary>
        private void TryAutoRefreshLabelsAfterRibbonChange()
        {
            // Without an active slide there is nothing to restyle. Exceptions are swallowed, so
            // editing a ribbon value never shows an error. Journal rules apply because the default
            // argument is true.
            if (Application?.ActiveWindow?.View?.Slide == null)
            {
                return;
            }

            try
            {
                Services.ImageLabelService.TryRefreshAllLabelsIfAny(Application, BuildLabelOptions());
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Indexes 0 to 12 are cast straight to LabelTemplateKind, so enum values 0 to 12 line up
        /// with the built-in drop-down entries. A custom index supplies its Id and pattern on top
        /// of the LowerParen kind. An index past the custom list leaves LowerParen with no custom
        /// pattern. For example, index 14 with two custom patterns uses the second pattern.
        /// </summary>
        private Services.LabelOptions BuildLabelOptions(bool applyJournalFigureRules = true)
        {
            float pt = ParseLabelFontSizePt(_lblSizeText);
            string font = Services.InstalledFontNames.GetAt(Services.InstalledFontNames.ClampIndex(_lblFontIndex));
            EnsureLabelCustomPatternsLoaded();
            Services.LabelTemplateKind template = Services.LabelTemplateKind.LowerParen;
            string customId = null;
            string customPattern = null;
            if (_lblTplIndex >= 0 && _lblTplIndex < 13)
            {
                template = (Services.LabelTemplateKind)_lblTplIndex;
            }
            else
            {
                int ci = _lblTplIndex - 13;
                if (ci >= 0 && ci < _labelCustomPatterns.Count)
                {
                    customId = _labelCustomPatterns[ci].Id;
                    customPattern = _labelCustomPatterns[ci].Pattern;
                    template = Services.LabelTemplateKind.LowerParen;
                }
            }

            var opt = new Services.LabelOptions
            {
                FontSizePt = pt,
                FontName = font,
                Template = template,
                CustomTemplateId = customId,
                CustomTemplatePattern = customPattern,
                Anchor = MapLblAnchor(_lblAnchorIndex),
                OffsetYpt = ParseFloatInv(_lblOffYText, 0),
                OffsetXpt = ParseFloatInv(_lblOffXText, 0),
                Bold = _lblBold,
                Italic = _lblItalic,
                HasFill = _lblHasFill,
                FillColorOleRgb = _lblFillColorOle,
                FillTransparency = _lblFillTransparency,
                StartNumber = ParseInt(_lblStartText, 1),
                AutoRenumber = _lblAuto,
                ReadingOrder = _lblReadingOrderIndex == 1
                    ? Services.LabelReadingOrder.BottomRightToTopLeft
                    : Services.LabelReadingOrder.TopLeftToBottomRight,
                FontColorOleRgb = _lblColorOle
            };
            // Journal rules are added only when the caller asks for them and the module is
            // enabled.
            if (applyJournalFigureRules && _journalModuleEnabled)
            {
                Services.JournalStyleBridge.ApplyToLabelOptions(GetCurrentJournalOrNull(), opt);
            }

            return opt;
        }

        /// <summary>
        /// Labels only the selected pictures in the current style, with journal rules, and always
        /// with automatic renumbering.
        /// </summary>
        private void RunFloatingPanelBatchLabelsSameStyle()
        {
            List<int> labeledPictureIds = Services.ShapePictureHelper
                .CollectSelectedLabelAnchors(Application)
                ?.Select(p => p.Id)
                .ToList();
            var opt = BuildLabelOptions();
            opt.AutoRenumber = true;
            Services.ImageLabelService.AddLabelsForSelectedPicturesOnly(Application, opt);
            TryRefitSelectedPicturesToJournalWidthAfterLabelChange(labeledPictureIds);
        }

        /// <summary>
        /// Journal rules are skipped, and DigitParen numbering is forced. The custom Id and pattern
        /// are cleared because a custom template selection would otherwise carry its pattern into
        /// these labels.
        /// </summary>
        private void RunFloatingPanelSerialLabels()
        {
            List<int> labeledPictureIds = Services.ShapePictureHelper
                .CollectSelectedLabelAnchors(Application)
                ?.Select(p => p.Id)
                .ToList();
            var opt = BuildLabelOptions(applyJournalFigureRules: false);
            opt.Template = Services.LabelTemplateKind.DigitParen;
            opt.CustomTemplateId = null;
            opt.CustomTemplatePattern = null;
            opt.AutoRenumber = true;
            Services.ImageLabelService.AddLabelsForSelectedPicturesOnly(Application, opt);
            TryRefitSelectedPicturesToJournalWidthAfterLabelChange(labeledPictureIds);
        }

        private static Services.LabelAnchor MapLblAnchor(int idx)
        {
            switch (idx)
            {
                case 1:
                    return Services.LabelAnchor.PictureTopRight;
                case 2:
                    return Services.LabelAnchor.PictureBottomLeft;
                case 3:
                    return Services.LabelAnchor.PictureBottomRight;
                default:
                    return Services.LabelAnchor.PictureTopLeft;
            }
        }

        #endregion

        #region 期刊模板（可开关）

        public bool ChkJournalEnable_GetPressed(IRibbonControl control) => _journalModuleEnabled;

        /// <summary>
        /// The flag is saved to the stored state. Turning the module on also switches on the
        /// journal figure rules. Turning it off removes the guides on the current slide, ignoring
        /// errors such as a missing window, and then the dependent controls are refreshed.
        /// </summary>
        public void ChkJournalEnable_OnAction(IRibbonControl control, bool pressed)
        {
            _journalModuleEnabled = pressed;
            var st = Services.JournalTemplateStateStore.Load();
            st.EnableJournalModule = pressed;
            // 开启时自动打开「期刊图注规范」——否则期刊模块看起来开了，但标题/标注/组图不会套用期刊统一规范。
            if (pressed)
            {
                st.UseJournalFigureRules = true;
            }

            Services.JournalTemplateStateStore.Save(st);
            if (!pressed)
            {
                try
                {
                    Services.JournalCanvasGuideService.RemoveGuidesOnSlide(
                        Application.ActiveWindow?.View?.Slide as Slide);
                }
                catch
                {
                    // ignore
                }
            }

            InvalidateJournalModuleControls();
        }

        /// <summary>未使用期刊模块时隐藏「版式」按钮下拉中的期刊快捷项。</summary>
        public bool JournalModuleActive_GetVisible(IRibbonControl control) => _journalModuleEnabled;

        /// <summary>
        /// The group's visibility is read from the module settings. If loading fails, the group is
        /// shown.
        /// </summary>
        public bool GrpLayoutTpl_GetVisible(IRibbonControl control)
        {
            try
            {
                return Services.RibbonModuleSettingsStore.Load().IsVisible("grpArrange");
            }
            catch
            {
                return true;
            }
        }

        /// <summary>关闭期刊模块时显示；开启后改走「期刊模板」分组，按联动规则隐藏常规下拉/按钮。</summary>
        public bool LayoutTplJournal_GetVisible(IRibbonControl control)
        {
            try
            {
                // Hidden when the journal group is switched off in the settings. Otherwise it is
                // visible only while the module is off. If the settings fail to load, only the
                // module state decides.
                if (!Services.RibbonModuleSettingsStore.Load().IsVisible("grpJournal"))
                {
                    return false;
                }

                return !_journalModuleEnabled;
            }
            catch
            {
                return !_journalModuleEnabled;
            }
        }

        /// <summary>
        /// Child controls of the journal module are enabled only while the module is on.
        /// </summary>
        public bool JournalModuleChild_GetEnabled(IRibbonControl control) => _journalModuleEnabled;

        /// <summary>
        /// All three conditions must hold. A width mode index of 0 never draws a guide.
        /// </summary>
        private bool IsJournalCanvasGuideActive() =>
            _journalModuleEnabled && _journalShowCanvas && _journalWidthModeIndex > 0;

        #endregion
    }
}
