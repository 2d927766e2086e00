/*
 * Copies settings between saved layout templates, the ribbon's option fields and the arrangement
 * and labeling services. ApplyLayoutDataToRibbon loads a LayoutTemplateData into the fields,
 * clamping indexes and filling defaults. BuildArrangeOptionsFromRibbon turns the same fields back
 * into an ArrangeOptions, optionally overlaid by template data and a journal column width. The
 * ribbon dropdown, combo and WpsNumeric callbacks read and write those shared fields, so the
 * displayed values and the values used for arranging stay the same. The click handlers,
 * RunManualCompose and RunLayoutPresetCompose build options, arrange, then refresh labels and
 * finally update the journal canvas guide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using MessageBox = System.Windows.Forms.MessageBox;
namespace EVNERIA
{
	public partial class Connect : NetOffice.Tools.Native.IDTExtensibility2, NetOffice.OfficeApi.Native.IRibbonExtensibility
	{
        /// <summary>
        /// Overwrites every ribbon-backed setting with the template's values; a null template
        /// leaves all fields unchanged. Indexes are clamped to the ranges the dropdowns offer,
        /// blank texts get fixed defaults, and fonts prefer a name match over the stored index. It
        /// does not invalidate any ribbon control itself; RunLayoutPresetCompose calls
        /// InvalidateLayoutParameterControls after it.
        /// </summary>
        private void ApplyLayoutDataToRibbon(LayoutTemplateData d)
        {
            if (d == null)
            {
                return;
            }

            _sortIndex = ClampInt(d.SortIndex, 0, 1);
            // The old arrange index is kept so the width helper below can compare it with the
            // newly loaded one.
            int prevArrange = _arrangeIndex;
            _arrangeIndex = ClampInt(d.ArrangeIndex, 0, 4);
            _excludeNonPictures = d.ExcludeNonPictures;
            _colsText = string.IsNullOrWhiteSpace(d.ColsText) ? "2" : d.ColsText.Trim();
            _colGapText = string.IsNullOrWhiteSpace(d.ColGapText) ? "5" : d.ColGapText.Trim();
            _rowGapText = string.IsNullOrWhiteSpace(d.RowGapText) ? "5" : d.RowGapText.Trim();
            // The fallback width depends on the new _arrangeIndex, so this must follow its
            // assignment. The helper then runs after the template width is set, so any width it
            // writes replaces the template's value.
            _imgWText = string.IsNullOrWhiteSpace(d.ImgWText) ? GetDefaultImageWidthText(_arrangeIndex) : d.ImgWText.Trim();
            TryUpdateImageWidthWhenArrangeIndexChanges(prevArrange);
            // A blank height falls back to StandardDefaultImageWidthText, the same constant that
            // appears among the width and gap presets.
            _imgHText = string.IsNullOrWhiteSpace(d.ImgHText) ? StandardDefaultImageWidthText : d.ImgHText.Trim();
            // "自动" is also the first row-band tolerance preset, and it is the text that
            // ResolveRowBandToleranceFromRibbonText receives for that choice.
            _rowBandTolText = string.IsNullOrWhiteSpace(d.RowBandTolText) ? "自动" : d.RowBandTolText.Trim();
            // 旧模板中的「0.1」阈值按「自动」处理。
            if (string.Equals(_rowBandTolText, "0.1", StringComparison.Ordinal)
                || string.Equals(_rowBandTolText, "0.10", StringComparison.Ordinal))
            {
                _rowBandTolText = "自动";
            }

            if (!string.IsNullOrWhiteSpace(d.TitFontName))
            {
                // A negative result means the saved font name is not in the installed list; the
                // stored index is then clamped instead. The label font below follows the same
                // rule.
                int titFontMatch = EVNERIA.Services.InstalledFontNames.IndexOfName(d.TitFontName.Trim());
                _titFontIndex = titFontMatch >= 0 ? titFontMatch : EVNERIA.Services.InstalledFontNames.ClampIndex(d.TitFontIndex);
            }
            else
            {
                _titFontIndex = EVNERIA.Services.InstalledFontNames.ClampIndex(d.TitFontIndex);
            }

            _titSizeText = ResolveTitSizeTextFromTemplateData(d);
            _titColorOle = d.TitColorOle;
            _titGapText = string.IsNullOrWhiteSpace(d.TitGapText) ? "0" : d.TitGapText.Trim();
            // Unlike the other texts, the edit text is not trimmed, and a null value becomes empty
            // rather than getting a default.
            _titEditText = d.TitEditText ?? string.Empty;
            _titBold = d.TitBold;
            _titCenter = d.TitCenter;
            // Placement has two choices, so any stored value outside 0..1 is pulled to the nearest
            // end, for example 5 becomes 1.
            _titPlacementIndex = ClampInt(d.TitPlacementIndex, 0, 1);
            _titGroupWithPicture = d.TitGroupWithPicture;

            if (!string.IsNullOrWhiteSpace(d.LblFontName))
            {
                int lblFontMatch = EVNERIA.Services.InstalledFontNames.IndexOfName(d.LblFontName.Trim());
                _lblFontIndex = lblFontMatch >= 0 ? lblFontMatch : EVNERIA.Services.InstalledFontNames.ClampIndex(d.LblFontIndex);
            }
            else
            {
                _lblFontIndex = EVNERIA.Services.InstalledFontNames.ClampIndex(d.LblFontIndex);
            }

            _lblSizeText = ResolveLblSizeTextFromTemplateData(d);
            _lblColorOle = d.LblColorOle;
            // Called before either the key or the index is applied, so the pattern list is loaded
            // when the label template selection is resolved.
            EnsureLabelCustomPatternsLoaded();
            if (!string.IsNullOrWhiteSpace(d.LblTemplateKey))
            {
                ResolveLblTemplateSelectionFromKey(d.LblTemplateKey.Trim());
            }
            else
            {
                // Without a key, the stored index is clamped to 0..12, so -3 becomes 0 and 20
                // becomes 12.
                _lblTplIndex = ClampInt(d.LblTplIndex, 0, 12);
            }

            _lblAnchorIndex = ClampInt(d.LblAnchorIndex, 0, 3);
            _lblOffYText = string.IsNullOrWhiteSpace(d.LblOffYText) ? "0" : d.LblOffYText.Trim();
            _lblOffXText = string.IsNullOrWhiteSpace(d.LblOffXText) ? "0" : d.LblOffXText.Trim();
            _lblBold = d.LblBold;
            _lblItalic = d.LblItalic;
            _lblHasFill = d.LblHasFill;
            _lblFillColorOle = d.LblFillColorOle;
            // Keeps the fill transparency within 0..0.9 and replaces NaN or infinity with 0.
            _lblFillTransparency = ClampFillTransparency(d.LblFillTransparency);
            _lblStartText = string.IsNullOrWhiteSpace(d.LblStartText) ? "1" : d.LblStartText.Trim();
            _lblAuto = d.LblAuto;
            _lblReadingOrderIndex = ClampInt(d.LblReadingOrderIndex, 0, 1);

            _exportDpiText = string.IsNullOrWhiteSpace(d.ExportDpiText) ? DefaultExportDpiText : d.ExportDpiText.Trim();
            // Unlike the clamped indexes, an out-of-range format index resets to 2 rather than to
            // the nearest bound, so both 9 and -1 become 2.
            _exportFmtIndex = d.ExportFmtIndex >= 0 && d.ExportFmtIndex <= 8 ? d.ExportFmtIndex : 2;
            _exportPngTransparent = d.ExportPngTransparent;

            // RunLayoutPresetCompose saves this flag before calling this method and restores it
            // afterwards, so during a preset run the template's value is overwritten.
            _layoutTplAutoAddLabels = d.ApplyTemplateAutoAddLabels;
        }

        /// <summary>
        /// 按 Ribbon 当前选项构建排列参数；应用模板时传入 <paramref name="templateData"/> 与 <paramref name="templateName"/>。
        /// </summary>
        /// <param name="templateData">模板配置（可为 null）。</param>
        /// <param name="templateName">模板名（可为 null）。</param>
        private ArrangeOptions BuildArrangeOptionsFromRibbon(
            EVNERIA.Services.LayoutTemplateData templateData = null,
            string templateName = null)
        {
            // Only index 1 selects name order; every other value, including out-of-range ones,
            // sorts by position.
            EVNERIA.Services.PictureSortMode sort = _sortIndex == 1 ? EVNERIA.Services.PictureSortMode.ByName : EVNERIA.Services.PictureSortMode.ByPosition;
            EVNERIA.Services.PictureArrangeMode arrange;
            // Maps the dropdown index to a mode in the same order as DdArrange_GetItemLabel; 0 and
            // any unexpected value give UniformHeight.
            switch (_arrangeIndex)
            {
                case 1:
                    arrange = EVNERIA.Services.PictureArrangeMode.UniformWidth;
                    break;
                case 2:
                    arrange = EVNERIA.Services.PictureArrangeMode.OriginalSizeGrid;
                    break;
                case 3:
                    arrange = EVNERIA.Services.PictureArrangeMode.PositionRowFitTotalWidth;
                    break;
                case 4:
                    arrange = EVNERIA.Services.PictureArrangeMode.ContentFrameBorderAlign;
                    break;
                default:
                    arrange = EVNERIA.Services.PictureArrangeMode.UniformHeight;
                    break;
            }

            // The combo texts are parsed again on every build. Unparsable text falls back to 2
            // columns, 5 for each gap, the mode-dependent default width, or a height of 10. The
            // adaptive tolerance is always switched on.
            var opts = new EVNERIA.Services.ArrangeOptions
            {
                SortMode = sort,
                ArrangeMode = arrange,
                ExcludeNonPictureShapes = _excludeNonPictures,
                Columns = ParseInt(_colsText, 2),
                ColumnGapCm = ParseSubfigureGapMmToCm(_colGapText, 5),
                RowGapCm = ParseSubfigureGapMmToCm(_rowGapText, 5),
                ImageWidthCm = ParseDouble(_imgWText, GetDefaultImageWidthCm(_arrangeIndex)),
                ImageHeightCm = ParseDouble(_imgHText, 10),
                RowBandRelativeTolerance = ResolveRowBandToleranceFromRibbonText(_rowBandTolText),
                AdaptiveRowBandTolerance = true
            };
            // The template overlay only happens when a template is passed; ribbon-triggered
            // arranges pass none.
            if (templateData != null)
            {
                opts.SeedGridBeforePositionRow = templateData.SeedGridBeforePositionRow;
                opts.RowPatternText = templateData.RowPatternText;
                // Geometries and the reference group size are copied together, and only when the
                // geometry service judges them usable.
                if (EVNERIA.Services.LayoutTemplateGeometryService.HasUsableGeometries(templateData))
                {
                    opts.FigureGeometries = templateData.FigureGeometries;
                    opts.RefGroupWidthPt = templateData.RefGroupWidthPt;
                    opts.RefGroupHeightPt = templateData.RefGroupHeightPt;
                }

                // A side-pillar template name forces row fitting and clears the row pattern,
                // overriding both the dropdown mode and the template's pattern. The legacy
                // row-pattern fallback runs only for templates that are not side-pillar and have
                // no usable geometries.
                if (EVNERIA.Services.ImageArrangeService.IsSidePillarTemplateName(templateName))
                {
                    opts.ArrangeMode = EVNERIA.Services.PictureArrangeMode.PositionRowFitTotalWidth;
                    opts.RowPatternText = null;
                }
                else if (!EVNERIA.Services.LayoutTemplateGeometryService.HasUsableGeometries(templateData))
                {
                    ApplyLegacyTemplateRowPatternFallback(opts, templateData, templateName);
                }
            }

            // The journal bridge runs after the template overlay, so any option it sets takes
            // precedence over the template's values.
            if (_journalModuleEnabled)
            {
                EVNERIA.Services.JournalStyleBridge.ApplyToArrangeOptions(
                    GetCurrentJournalOrNull(), opts);
            }

            // The group width limit is reset after the bridge, so it comes only from the width
            // mode: 1 uses the single-column width, 2 the double-column width, and anything else
            // leaves 0 (no limit). For example, mode 2 with DoubleColumnCm 17.4 gives 17.4, while
            // mode 1 with SingleColumnCm 0 stays 0.
            opts.MaxGroupWidthCm = 0;
            if (_journalModuleEnabled)
            {
                JournalTemplate j = GetCurrentJournalOrNull();
                if (j != null)
                {
                    if (_journalWidthModeIndex == 1 && j.SingleColumnCm > 0.0)
                    {
                        opts.MaxGroupWidthCm = j.SingleColumnCm;
                    }
                    else if (_journalWidthModeIndex == 2 && j.DoubleColumnCm > 0.0)
                    {
                        opts.MaxGroupWidthCm = j.DoubleColumnCm;
                    }
                }
            }

            if (opts.MaxGroupWidthCm > 0.0)
            {
                // The left outset the labels need is computed only when a width limit is active,
                // so the fitting can allow for label space beside the group.
                opts.MaxGroupWidthFitLeftMarginPt =
                    EVNERIA.Services.LabelGroupBoundsHelper.ComputeLeftOutsetPoints(BuildLabelOptions(true));
            }

            return opts;
        }

        /// <summary>
        /// 角标变更后，按期刊栏宽重新适配图片宽度并刷新角标。
        /// </summary>
        private void TryRefitSelectedPicturesToJournalWidthAfterLabelChange(IReadOnlyList<int> preferredPictureIds = null)
        {
            // Uses the same width-mode rule as BuildArrangeOptionsFromRibbon, but does not check
            // _journalModuleEnabled. It returns quietly when no journal is current or no positive
            // width results.
            JournalTemplate j = GetCurrentJournalOrNull();
            if (j == null)
            {
                return;
            }

            double maxCm = 0;
            if (_journalWidthModeIndex == 1 && j.SingleColumnCm > 0.0)
            {
                maxCm = j.SingleColumnCm;
            }
            else if (_journalWidthModeIndex == 2 && j.DoubleColumnCm > 0.0)
            {
                maxCm = j.DoubleColumnCm;
            }

            if (maxCm <= 0.0)
            {
                return;
            }

            // One LabelOptions instance serves both the outset calculation and the label refresh
            // that follows, so both use the same settings.
            LabelOptions labelOpts = BuildLabelOptions(true);
            double sideOutsetPt = EVNERIA.Services.LabelGroupBoundsHelper.ComputeLeftOutsetPoints(labelOpts);

            // The preferred ids are de-duplicated with Distinct, which keeps first-seen order. Ids
            // that no longer resolve on the active slide, or that are not arrange-target pictures,
            // are dropped.
            if (preferredPictureIds != null
                && preferredPictureIds.Count > 0
                && Application.ActiveWindow?.View?.Slide is Slide slide)
            {
                var ordered = new List<Shape>();
                foreach (int pid in preferredPictureIds.Distinct())
                {
                    Shape s = EVNERIA.Services.ShapePictureHelper.FindShapeById(slide, pid);
                    if (s != null && EVNERIA.Services.ShapePictureHelper.IsArrangeTargetPicture(s))
                    {
                        ordered.Add(s);
                    }
                }

                if (ordered.Count > 0)
                {
                    EVNERIA.Services.JournalLayoutApplyHelper.FitTargetPicturesToMaxWidthCm(
                        Application, ordered, maxCm, sideOutsetPt);
                    EVNERIA.Services.ImageLabelService.TryRefreshAllLabelsIfAny(Application, labelOpts);
                    // Returning here skips the selection-based fit below; that fit is used only
                    // when no preferred picture survived.
                    return;
                }
            }

            // When the fit throws InvalidOperationException, the label refresh on the next line is
            // skipped as well, so both pictures and labels keep their current state.
            try
            {
                EVNERIA.Services.JournalLayoutApplyHelper.FitSelectedPicturesToMaxWidthCm(
                    Application, maxCm, sideOutsetPt);
                EVNERIA.Services.ImageLabelService.TryRefreshAllLabelsIfAny(Application, labelOpts);
            }
            catch (InvalidOperationException)
            {
                // 无可适配图片时保持当前排版.
            }
        }

        /// <summary>限制整数到指定区间。</summary>
        /// <param name="value">原始值。</param>
        /// <param name="min">最小值.</param>
        /// <param name="max">最大值.</param>
        private static int ClampInt(int value, int min, int max)
        {
            // Assumes min <= max; RunLayoutPresetCompose only calls it with a non-empty list, so
            // its range is 0..Count-1. For example, ClampInt(7, 0, 4) gives 4 and ClampInt(-1, 0,
            // 4) gives 0.
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }

        /// <summary>限制透明度范围（0~0.9）。</summary>
        private static float ClampFillTransparency(float value)
        {
            // NaN or infinity becomes 0, -0.2 becomes 0, 0.95 becomes 0.9, and 0.5 is returned
            // unchanged.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return 0f;
            }

            if (value < 0)
            {
                return 0f;
            }

            return value > 0.9f ? 0.9f : value;
        }
        /// <summary>
        /// Two items whose order matches the _sortIndex mapping in BuildArrangeOptionsFromRibbon: 0
        /// is position, 1 is name.
        /// </summary>
        public int DdSort_GetItemCount(NetOffice.OfficeApi.IRibbonControl control) { return 2; }
        public string DdSort_GetItemLabel(NetOffice.OfficeApi.IRibbonControl control, int index)
        {
            return index == 0
                ? RibbonHostChoice("位置", "根据位置排序", "By position")
                : RibbonHostChoice("名称", "根据名称排序", "By name");
        }
        public int DdSort_GetSelectedItemIndex(NetOffice.OfficeApi.IRibbonControl control) { return _sortIndex; }
        /// <summary>
        /// The selected index is stored without clamping; BuildArrangeOptionsFromRibbon treats any
        /// value other than 1 as position order.
        /// </summary>
        public void DdSort_OnAction(NetOffice.OfficeApi.IRibbonControl control, string selectedId, int selectedIndex) { _sortIndex = selectedIndex; }
        /// <summary>
        /// The five items match the five branches of the arrange-mode switch in
        /// BuildArrangeOptionsFromRibbon.
        /// </summary>
        public int DdArrange_GetItemCount(NetOffice.OfficeApi.IRibbonControl control) { return 5; }
        public string DdArrange_GetItemLabel(NetOffice.OfficeApi.IRibbonControl control, int index)
        {
            switch (index)
            {
                case 1:
                    return RibbonHostChoice("等宽", "统一宽度排列", "Equal W");
                case 2:
                    return RibbonHostChoice("原网格", "原始尺寸网格", "Native grid");
                case 3:
                    return RibbonHostChoice("分行", "位置分行·总宽适配", "Rows·fit W");
                case 4:
                    return RibbonHostChoice("线框", "矩形线框对齐", "Frame align");
                default:
                    return RibbonHostChoice("等高", "统一高度排列", "Equal H");
            }
        }
        public int DdArrange_GetSelectedItemIndex(NetOffice.OfficeApi.IRibbonControl control) { return _arrangeIndex; }
        /// <summary>
        /// The new index is stored before the early return, and the width helper runs only on an
        /// actual change, receiving the old index.
        /// </summary>
        public void DdArrange_OnAction(NetOffice.OfficeApi.IRibbonControl control, string selectedId, int selectedIndex)
        {
            int prev = _arrangeIndex;
            _arrangeIndex = selectedIndex;
            if (selectedIndex == prev)
            {
                return;
            }

            TryUpdateImageWidthWhenArrangeIndexChanges(prev);
        }
        public bool ChkExclude_GetPressed(NetOffice.OfficeApi.IRibbonControl control) { return _excludeNonPictures; }
        public void ChkExclude_OnAction(NetOffice.OfficeApi.IRibbonControl control, bool pressed) { _excludeNonPictures = pressed; }

        /// <summary>
        /// The labels are "1" to "10"; choosing one reaches ArrCombo_OnChange as text, which is
        /// what gets stored.
        /// </summary>
        public int ArrCols_GetItemCount(NetOffice.OfficeApi.IRibbonControl control) { return 10; }

        public string ArrCols_GetItemLabel(NetOffice.OfficeApi.IRibbonControl control, int index)
        {
            return (index + 1).ToString(CultureInfo.InvariantCulture);
        }

        public int ArrGap_GetItemCount(NetOffice.OfficeApi.IRibbonControl control) { return 8; }

        public string ArrGap_GetItemLabel(NetOffice.OfficeApi.IRibbonControl control, int index)
        {
            // Same gap list as WpsNumericPresets; an index outside 0..7 shows "5".
            string[] gaps = { "0", "2", "3", "5", "8", StandardDefaultImageWidthText, "15", "20" };
            return index >= 0 && index < gaps.Length ? gaps[index] : "5";
        }

        public int ArrDim_GetItemCount(NetOffice.OfficeApi.IRibbonControl control) { return 8; }

        public string ArrDim_GetItemLabel(NetOffice.OfficeApi.IRibbonControl control, int index)
        {
            // Same size list as WpsNumericPresets uses for width and height; an out-of-range index
            // shows "10".
            string[] dims = { "3", "5", "8", StandardDefaultImageWidthText, "12", "15", PositionRowDefaultImageWidthText, "20" };
            return index >= 0 && index < dims.Length ? dims[index] : "10";
        }

        public int ArrRowBandTol_GetItemCount(NetOffice.OfficeApi.IRibbonControl control) { return 5; }

        public string ArrRowBandTol_GetItemLabel(NetOffice.OfficeApi.IRibbonControl control, int index)
        {
            // Choosing "0.1" here stores it as typed. Only ApplyLayoutDataToRibbon rewrites "0.1"
            // to the automatic value.
            string[] rows = { "自动", "0.1", "0.2", "0.3", "0.5" };
            return index >= 0 && index < rows.Length ? rows[index] : "自动";
        }

        /// <summary>
        /// Returns the stored text for each combo id and empty text for any other id.
        /// </summary>
        public string ArrCombo_GetText(NetOffice.OfficeApi.IRibbonControl control)
        {
            switch (control.Id)
            {
                case "cbCols":
                    return _colsText;
                case "cbColGap":
                    return _colGapText;
                case "cbRowGap":
                    return _rowGapText;
                case "cbImgW":
                    return _imgWText;
                case "cbImgH":
                    return _imgHText;
                case "cbRowBandTol":
                    return _rowBandTolText;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Blank input is ignored, so the field keeps its last value. Only the two gap combos
        /// rearrange at once; the other values take effect on the next arrange.
        /// </summary>
        public void ArrCombo_OnChange(NetOffice.OfficeApi.IRibbonControl control, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            switch (control.Id)
            {
                case "cbCols":
                    _colsText = text.Trim();
                    break;
                case "cbColGap":
                    _colGapText = text.Trim();
                    TryLiveRearrangeAfterSpacingChange();
                    break;
                case "cbRowGap":
                    _rowGapText = text.Trim();
                    TryLiveRearrangeAfterSpacingChange();
                    break;
                case "cbImgW":
                    _imgWText = text.Trim();
                    break;
                case "cbImgH":
                    _imgHText = text.Trim();
                    break;
                case "cbRowBandTol":
                    _rowBandTolText = text.Trim();
                    break;
            }
        }

        /// <summary>
        /// WPS 数值下拉控件的预设项。
        /// </summary>
        private static string[] WpsNumericPresets(string controlId)
        {
            // Returns a fresh array on each call, except for the label-size case, which returns
            // the shared LblSizePresetValues. The default case still holds one item, so preset[0]
            // exists for unknown ids.
            switch (controlId)
            {
                case "cbCols":
                    return new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", StandardDefaultImageWidthText };
                case "cbColGap":
                case "cbRowGap":
                    return new[] { "0", "2", "3", "5", "8", StandardDefaultImageWidthText, "15", "20" };
                case "cbImgW":
                case "cbImgH":
                    return new[] { "3", "5", "8", StandardDefaultImageWidthText, "12", "15", PositionRowDefaultImageWidthText, "20" };
                case "cbRowBandTol":
                    return new[] { "自动", "0.1", "0.2", "0.3", "0.5" };
                case "cbLblSize":
                    return LblSizePresetValues;
                case "edLblOffX":
                case "edLblOffY":
                    return new[] { "0", "1", "2", "3", "5", "8", StandardDefaultImageWidthText, "-1", "-2", "-5" };
                default:
                    return new[] { "0" };
            }
        }

        /// <summary>
        /// Uses the same ids as WpsNumericPresets, plus the three label controls, so each preset
        /// list pairs with the field it edits.
        /// </summary>
        private string WpsNumericCurrentText(string controlId)
        {
            switch (controlId)
            {
                case "cbCols":
                    return _colsText;
                case "cbColGap":
                    return _colGapText;
                case "cbRowGap":
                    return _rowGapText;
                case "cbImgW":
                    return _imgWText;
                case "cbImgH":
                    return _imgHText;
                case "cbRowBandTol":
                    return _rowBandTolText;
                case "cbLblSize":
                    return _lblSizeText;
                case "edLblOffX":
                    return _lblOffXText;
                case "edLblOffY":
                    return _lblOffYText;
                default:
                    return string.Empty;
            }
        }

        private void WpsNumericApplyText(NetOffice.OfficeApi.IRibbonControl control, string text)
        {
            // The label controls go to their own handlers; every other id, including unknown ones,
            // goes to ArrCombo_OnChange, whose switch ignores ids it does not know.
            switch (control?.Id)
            {
                case "cbLblSize":
                    LblSize_OnChange(control, text);
                    break;
                case "edLblOffX":
                    EdLblOffX_OnChange(control, text);
                    break;
                case "edLblOffY":
                    EdLblOffY_OnChange(control, text);
                    break;
                default:
                    ArrCombo_OnChange(control, text);
                    break;
            }
        }

        public int WpsNumeric_GetItemCount(NetOffice.OfficeApi.IRibbonControl control)
        {
            // Adds one extra item when the current text is non-empty and matches no preset
            // (ignoring case). For example, cbCols with "12" gives 11 items, while "3" gives 10.
            string[] preset = WpsNumericPresets(control?.Id);
            string cur = (WpsNumericCurrentText(control?.Id) ?? string.Empty).Trim();
            for (int i = 0; i < preset.Length; i++)
            {
                if (string.Equals(preset[i], cur, StringComparison.OrdinalIgnoreCase))
                {
                    return preset.Length;
                }
            }

            return string.IsNullOrEmpty(cur) ? preset.Length : preset.Length + 1;
        }

        public string WpsNumeric_GetItemLabel(NetOffice.OfficeApi.IRibbonControl control, int index)
        {
            string[] preset = WpsNumericPresets(control?.Id);
            // Any index past the presets returns the current text, which is the extra item counted
            // by WpsNumeric_GetItemCount; when that text is empty the first preset is returned.
            if (index >= 0 && index < preset.Length)
            {
                return preset[index];
            }

            string cur = (WpsNumericCurrentText(control?.Id) ?? string.Empty).Trim();
            return string.IsNullOrEmpty(cur) ? preset[0] : cur;
        }

        public int WpsNumeric_GetSelectedItemIndex(NetOffice.OfficeApi.IRibbonControl control)
        {
            string[] preset = WpsNumericPresets(control?.Id);
            string cur = (WpsNumericCurrentText(control?.Id) ?? string.Empty).Trim();
            for (int i = 0; i < preset.Length; i++)
            {
                if (string.Equals(preset[i], cur, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            // A custom value selects the extra item at index preset.Length, and empty text selects
            // item 0, in line with the label and count callbacks.
            return string.IsNullOrEmpty(cur) ? 0 : preset.Length;
        }

        public void WpsNumeric_OnAction(NetOffice.OfficeApi.IRibbonControl control, string selectedId, int selectedIndex)
        {
            // The selection is turned back into its label text and applied as text, so choosing
            // the extra item re-applies the current custom value.
            WpsNumericApplyText(control, WpsNumeric_GetItemLabel(control, selectedIndex));
        }

        /// <summary>
        /// Rearranges at once after a gap edit, but only with an active slide and at least two
        /// target pictures. Any exception is swallowed so that typing is not interrupted.
        /// </summary>
        private void TryLiveRearrangeAfterSpacingChange()
        {
            try
            {
                if (Application?.ActiveWindow?.View?.Slide == null)
                {
                    return;
                }

                ArrangeOptions arrangeOpts = BuildArrangeOptionsFromRibbon();
                List<Shape> pictures = EVNERIA.Services.ShapePictureHelper.CollectTargetPictures(
                    Application, arrangeOpts.ExcludeNonPictureShapes);
                // When non-pictures are excluded, the collected shapes are filtered again with
                // IsArrangeTargetPicture before counting.
                if (arrangeOpts.ExcludeNonPictureShapes)
                {
                    pictures = pictures.Where(EVNERIA.Services.ShapePictureHelper.IsArrangeTargetPicture).ToList();
                }

                if (pictures == null || pictures.Count < 2)
                {
                    return;
                }

                // RunManualCompose builds its own options again, so the arrangeOpts built above
                // are used only for the picture check.
                RunManualCompose();
            }
            catch
            {
                // 切换选项时选区可能变化；忽略单次刷新失败，避免弹窗打断输入体验.
            }
        }

        public void OnArrangeClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                RunManualCompose();
            }, true);
        }

        public void OnArrangeStructurePreviewClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                try
                {
                    // The row-fitting mode is forced whatever the dropdown shows. Labels are
                    // refreshed only when the preview workflow returns true, but the guide is
                    // updated either way.
                    var opts = BuildArrangeOptionsFromRibbon();
                    opts.ArrangeMode = EVNERIA.Services.PictureArrangeMode.PositionRowFitTotalWidth;
                    if (EVNERIA.Services.ArrangeStructureWorkflow.TryRunWithPreview(Application, opts))
                    {
                        EVNERIA.Services.ImageLabelService.TryRefreshAllLabelsIfAny(Application, BuildLabelOptions(true));
                    }

                    TryUpdateJournalCanvasGuideAfterArrange();
                }
                catch (Exception ex)
                {
                    // Any failure is rethrown with a prefixed message; when the message is null,
                    // the exception type name is used instead.
                    throw new InvalidOperationException("结构预览失败：" + (ex.Message ?? ex.GetType().Name), ex);
                }
            }, true);
        }

        public void OnArrangeRoughAlignTopsClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Fewer than two target pictures ends the run with a message. Row tops are roughly
                // aligned before the preview workflow sees the pictures.
                ArrangeOptions opts = BuildArrangeOptionsFromRibbon();
                opts.ArrangeMode = EVNERIA.Services.PictureArrangeMode.PositionRowFitTotalWidth;
                List<Shape> pictures = EVNERIA.Services.ShapePictureHelper.CollectTargetPictures(
                    Application, opts.ExcludeNonPictureShapes);
                if (opts.ExcludeNonPictureShapes)
                {
                    pictures = pictures.Where(EVNERIA.Services.ShapePictureHelper.IsArrangeTargetPicture).ToList();
                }

                if (pictures == null || pictures.Count < 2)
                {
                    throw new InvalidOperationException("请至少选中 2 张图片。");
                }

                EVNERIA.Services.ImageArrangeService.RoughAlignRowTops(pictures, opts);

                if (EVNERIA.Services.ArrangeStructureWorkflow.TryRunWithPreview(Application, opts))
                {
                    EVNERIA.Services.ImageLabelService.TryRefreshAllLabelsIfAny(Application, BuildLabelOptions(true));
                }

                TryUpdateJournalCanvasGuideAfterArrange();
            }, true);
        }

        private void RunManualCompose()
        {
            // For row fitting, the best-match structure workflow is tried first and its plan is
            // discarded; an InvalidOperationException falls back to a plain Arrange. Every path
            // then refreshes labels before updating the guide.
            EVNERIA.Services.ArrangeOptions opts = BuildArrangeOptionsFromRibbon();
            if (opts.ArrangeMode == EVNERIA.Services.PictureArrangeMode.PositionRowFitTotalWidth)
            {
                try
                {
                    EVNERIA.Services.ArrangeStructurePlan _;
                    EVNERIA.Services.ArrangeStructureWorkflow.TryRunBestMatch(Application, opts, out _);
                }
                catch (InvalidOperationException)
                {
                    EVNERIA.Services.ImageArrangeService.Arrange(Application, opts);
                }
            }
            else
            {
                EVNERIA.Services.ImageArrangeService.Arrange(Application, opts);
            }

            EVNERIA.Services.ImageLabelService.TryRefreshAllLabelsIfAny(Application, BuildLabelOptions(true));
            TryUpdateJournalCanvasGuideAfterArrange();
        }

        /// <summary>按当前选中的已存模板做排列与标签，与手动排列共用 <see cref="EVNERIA.Services.ImageLabelService"/>.</summary>
        private void RunLayoutPresetCompose()
        {
            // The selected index is clamped to the cached list, so a stale index still picks an
            // existing template.
            EnsureLayoutTemplateCache();
            if (_layoutTemplates.Count == 0)
            {
                MessageBox.Show(
                    "当前没有已存模板。请先调整排列与标题、标签等参数后点击「保存模板」。",
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            int i = ClampInt(_layoutTplSelectedIndex, 0, _layoutTemplates.Count - 1);
            EVNERIA.Services.LayoutTemplateEntry entry = _layoutTemplates[i];
            // The ribbon's auto-add choice is saved because ApplyLayoutDataToRibbon overwrites it
            // with the template's value; restoring it lets the ribbon's choice govern this run.
            bool launchAutoAdd = _layoutTplAutoAddLabels;
            ApplyLayoutDataToRibbon(entry.Data);
            _layoutTplAutoAddLabels = launchAutoAdd;
            InvalidateLayoutParameterControls();

            // Ids are captured before arranging, so labels are added to the shapes chosen at
            // launch: first the selected label anchors, otherwise the target pictures collected
            // for pattern inference.
            List<int> preSelIdsForAutoAdd = null;
            if (launchAutoAdd)
            {
                IEnumerable<Shape> anchors = EVNERIA.Services.ShapePictureHelper.CollectSelectedLabelAnchors(Application);
                preSelIdsForAutoAdd = anchors.Select(s => s.Id).Distinct().ToList();
                if (preSelIdsForAutoAdd.Count == 0)
                {
                    preSelIdsForAutoAdd = EVNERIA.Services.ShapePictureHelper
                        .CollectPicturesForLayoutPatternInference(Application, _excludeNonPictures)
                        .Where(EVNERIA.Services.ShapePictureHelper.IsArrangeTargetPicture)
                        .Select(s => s.Id)
                        .Distinct()
                        .ToList();
                }
            }

            // Passing the template data and name applies the template overlay, on top of the
            // fields that ApplyLayoutDataToRibbon has already set.
            EVNERIA.Services.ImageArrangeService.Arrange(
                Application, BuildArrangeOptionsFromRibbon(entry.Data, entry.Name));
            EVNERIA.Services.ImageLabelService.TryRefreshAllLabelsIfAny(Application, BuildLabelOptions(true));
            // With auto-add on, an empty id list shows a notice. An InvalidOperationException from
            // adding labels is shown as a message, and other exceptions propagate.
            if (launchAutoAdd)
            {
                if (preSelIdsForAutoAdd == null || preSelIdsForAutoAdd.Count == 0)
                {
                    MessageBox.Show(
                        "已勾选「应用时补角标」，但当前没有可补角标的图片。",
                        "FireLorvara",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    try
                    {
                        EVNERIA.Services.ImageLabelService.AddLabelsForPictureIds(
                            Application, preSelIdsForAutoAdd, BuildLabelOptions(true));
                    }
                    catch (InvalidOperationException ex)
                    {
                        MessageBox.Show(ex.Message, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }

            // The guide is updated last, after both the arrangement and any added labels.
            TryUpdateJournalCanvasGuideAfterArrange();
        }
	}
}
