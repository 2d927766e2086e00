/*
 * Manages the ribbon's journal-template module and its image-export controls for the presentation
 * add-in. The merged template list is cached in _journalMerged and loaded lazily. On load, the
 * previously chosen template is restored from the persisted LastJournalId, matched by Id first and
 * then by name. Choosing a template copies its defaults (DPI, format, columns, gaps, arrange mode,
 * width mode, label and title styling) into the text and index fields that the ribbon getter
 * callbacks return. After a change, the affected controls are invalidated so the ribbon reads them
 * again. Manage and import clear the cache and reload it, and most commands run inside
 * SafeExecute, showing service failures in message boxes.
 */
using System;
using System.Linq;
using NetOffice.Tools;
using System.Runtime.InteropServices;
using System.Threading;
using NetOffice;

using NetOffice.OfficeApi.Native;
using NetOffice.OfficeApi.Enums;
using NetOffice.OfficeApi;
using System.Runtime.InteropServices.Expando;

namespace EVNERIA
{
	public partial class Connect : NetOffice.Tools.Native.IDTExtensibility2, NetOffice.OfficeApi.Native.IRibbonExtensibility
	{
        #region Ribbon

        #region Ribbon

		/// <summary>
		/// 刷新期刊模块相关的功能区控件。
		/// </summary>
		private void InvalidateJournalModuleControls()
		{
			// Invalidating before the ribbon has been loaded would dereference null, so the method
			// returns quietly until RibbonUi exists.
			if (RibbonUi == null)
				return;
			RibbonUi.InvalidateControl("grpJournal");
			RibbonUi.InvalidateControl("bxJournalRoot");
			RibbonUi.InvalidateControl("bxJournalLead");
			RibbonUi.InvalidateControl("chkJournalEnable");
			RibbonUi.InvalidateControl("bxJournalFoot");
			RibbonUi.InvalidateControl("btnLayoutTpl");
			RibbonUi.InvalidateControl("ddJournal");
			RibbonUi.InvalidateControl("ddJournalWidth");
			RibbonUi.InvalidateControl("chkJournalCanvas");
			RibbonUi.InvalidateControl("bxJournalExtra");
			RibbonUi.InvalidateControl("splitJournalCompose");
			RibbonUi.InvalidateControl("menuJournalCompose");
			RibbonUi.InvalidateControl("btnJournalOneClick");
			RibbonUi.InvalidateControl("btnJournalApply");
			RibbonUi.InvalidateControl("btnJournalPreflight");
			RibbonUi.InvalidateControl("menuJournalLib");
			RibbonUi.InvalidateControl("btnJournalManage");
			RibbonUi.InvalidateControl("btnJournalImport");
			RibbonUi.InvalidateControl("btnJournalExport");
			RibbonUi.InvalidateControl("btnJournalCheck");
			// The arrange controls also depend on the journal state, so their invalidation is
			// delegated here to keep both groups in step.
			InvalidateArrangeLeadControls();
		}

		/// <summary>
		/// Loads the list only once; a non-null cache, even an empty one, counts as loaded. Callers
		/// clear _journalMerged to force a reload. Export defaults are skipped so a lazy load from
		/// a getter callback does not overwrite the user's export DPI or format, but arrange
		/// defaults are still applied.
		/// </summary>
		private void EnsureJournalList()
		{
			if (_journalMerged != null)
				return;
			RefreshJournalListFromStore(applyJournalExportDefaults: false);
		}

		private void RefreshJournalListFromStore(bool applyJournalExportDefaults = true, bool applyJournalArrangeDefaults = true)
		{
			// Each refresh replaces the whole cached list, so any index held into the old list
			// must be recomputed below.
			_journalMerged = Services.JournalTemplateStore.GetMergedTemplates()
				.ToList();
			if (_journalMerged.Count == 0)
			{
				// With no templates the index is reset to 0 and no defaults are applied; callers
				// treat an empty list as having no current journal.
				_journalSelectedIndex = 0;
				return;
			}

			var st = Services.JournalTemplateStateStore.Load();
			// The stored value may be a real Id or, for templates without one, a trimmed name
			// saved by JournalDD_OnAction, so both lookups are tried.
			var want = (st.LastJournalId ?? string.Empty).Trim();
			var idx = 0;
			if (want.Length > 0)
			{
				// The Id match is ordinal and case-sensitive. Entries that are null or have an
				// empty Id are skipped, so an empty stored value cannot match them.
				var byId = _journalMerged.FindIndex(j => j != null && !string.IsNullOrEmpty(j.Id) && string.Equals(j.Id, want, StringComparison.Ordinal));
				if (byId >= 0)
					idx = byId;
				else
				{
					// The name fallback ignores case. If neither lookup matches, idx stays 0 and
					// the first template is selected.
					var byName = _journalMerged.FindIndex(j => j != null && string.Equals(j.TemplateName, want, StringComparison.OrdinalIgnoreCase));
					if (byName >= 0)
						idx = byName;
				}
			}

			// Clamping keeps the index valid for the current list length, even if the store
			// returns a different set of templates than the one the last id came from.
			_journalSelectedIndex = ClampInt(idx, 0, _journalMerged.Count - 1);
			if (applyJournalExportDefaults || applyJournalArrangeDefaults)
				ApplyCurrentJournalRibbonDefaults(applyJournalExportDefaults, applyJournalArrangeDefaults);
		}

		/// <summary>
		/// Applies the selected template's defaults to the ribbon state. The width mode is applied
		/// only when arrange settings are, because applyArrangeSettings is passed for both
		/// parameters. An out-of-range index gives a null template, which the callee ignores.
		/// </summary>
		private void ApplyCurrentJournalRibbonDefaults(bool applyExportSettings, bool applyArrangeSettings)
		{
			if (_journalMerged == null || _journalMerged.Count == 0)
				return;
			var cur = (_journalSelectedIndex >= 0 && _journalSelectedIndex < _journalMerged.Count)
				? _journalMerged[_journalSelectedIndex]
				: null;
			ApplyJournalDefaultsToRibbonState(cur, applyArrangeSettings, applyExportSettings, applyArrangeSettings);
		}

		private void ApplyCurrentJournalLineDpiToExport()
		{
			// Despite its name, this also applies the arrange settings, because it requests both
			// groups.
			ApplyCurrentJournalRibbonDefaults(applyExportSettings: true, applyArrangeSettings: true);
		}

		/// <summary>
		/// Each default is copied only when the template gives a usable value (a positive number,
		/// or a string that maps to a known index), so missing fields leave the user's current
		/// ribbon values untouched. Label and title defaults are applied whatever the flags say.
		/// </summary>
		private void ApplyJournalDefaultsToRibbonState(Services.JournalTemplate journal, bool applyWidthMode = true, bool applyExportSettings = true,
			bool applyArrangeSettings = true)
		{
			if (journal == null)
				return;
			if (applyExportSettings)
			{
				// When both values are positive, DefaultExportDpi overrides LineArtDpi because it
				// is written second. For example, LineArtDpi 1200 and DefaultExportDpi 600 give
				// "600".
				if (journal.LineArtDpi > 0)
					_exportDpiText = journal.LineArtDpi.ToString(System.Globalization.CultureInfo.InvariantCulture);
				if (journal.DefaultExportDpi > 0)
					_exportDpiText = journal.DefaultExportDpi.ToString(System.Globalization.CultureInfo.InvariantCulture);
				int exportIdx = TryMapExportFormatIndex(journal.DefaultExportFormat);
				if (exportIdx >= 0)
					_exportFmtIndex = exportIdx;
			}
			if (applyArrangeSettings)
			{
				if (journal.DefaultColumns > 0)
					_colsText = journal.DefaultColumns.ToString(System.Globalization.CultureInfo.InvariantCulture);
				double resolvedGapMm = journal.ResolvedColumnSpacingMm;
				double resolvedRowGapMm = journal.ResolvedRowSpacingMm;
				// The 1e-9 threshold treats zero or negative resolved spacing as unset. The "0.##"
				// format keeps at most two decimals, so 2.5 becomes "2.5" and 3.0 becomes "3".
				if (resolvedGapMm > 1e-9)
					_colGapText = resolvedGapMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
				if (resolvedRowGapMm > 1e-9)
					_rowGapText = resolvedRowGapMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
				// The index from before the mapping is kept and passed on after _arrangeIndex may
				// have changed.
				int prevArrangeIndex = _arrangeIndex;
				int arrIdx = TryMapArrangeIndex(journal.DefaultArrangeMode);
				if (arrIdx >= 0)
					_arrangeIndex = arrIdx;
				TryUpdateImageWidthWhenArrangeIndexChanges(prevArrangeIndex);
			}
			if (applyWidthMode)
			{
				int widthModeIdx = TryMapWidthModeIndex(journal.DefaultWidthMode);
				if (widthModeIdx >= 0)
					_journalWidthModeIndex = widthModeIdx;
			}
			ApplyJournalLabelDefaultsToRibbonState(journal);
			ApplyJournalTitleDefaultsToRibbonState(journal);
		}

		/// <summary>
		/// Copies label size, font, boldness, template and anchor from the journal. Each field is
		/// set only when its source value is present and maps to a valid index.
		/// </summary>
		private void ApplyJournalLabelDefaultsToRibbonState(Services.JournalTemplate journal)
		{
			if (journal == null)
				return;
			if (journal.LabelFontSizePt > 0)
				_lblSizeText = ((float)journal.LabelFontSizePt).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
			// Font fallback order is LabelFontName, then MainFont, then AxisFont. The chosen name
			// is applied only if it is found among the installed fonts.
			string labelFontCandidate = !string.IsNullOrWhiteSpace(journal.LabelFontName)
				? journal.LabelFontName
				: (!string.IsNullOrWhiteSpace(journal.MainFont) ? journal.MainFont : journal.AxisFont);
			if (!string.IsNullOrWhiteSpace(labelFontCandidate))
				TryApplyInstalledFontIndex(labelFontCandidate, i => _lblFontIndex = i);
			if (journal.LabelBold.HasValue)
				_lblBold = journal.LabelBold.Value;
			int tplIdx = TryMapLabelTemplateIndex(journal.LabelCase, journal.LabelPrefix, journal.LabelSuffix);
			if (tplIdx >= 0)
				_lblTplIndex = tplIdx;
			int anchorIdx = TryMapLabelAnchorIndex(journal.LabelAnchor);
			if (anchorIdx >= 0)
				_lblAnchorIndex = anchorIdx;
		}

		/// <summary>
		/// Copies caption prefix, title size, title font and placement. Values that are absent or
		/// unrecognised keep the current ribbon state.
		/// </summary>
		private void ApplyJournalTitleDefaultsToRibbonState(Services.JournalTemplate journal)
		{
			if (journal == null)
				return;
			if (!string.IsNullOrWhiteSpace(journal.CaptionPrefix))
				_titEditText = journal.CaptionPrefix.Trim();
			if (journal.TitleFontSizePt > 0)
				_titSizeText = ((float)journal.TitleFontSizePt).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
			// Title font falls back from TitleFontName to MainFont. Unlike the label font, it has
			// no AxisFont step.
			string titleFontCandidate = !string.IsNullOrWhiteSpace(journal.TitleFontName)
				? journal.TitleFontName
				: journal.MainFont;
			if (!string.IsNullOrWhiteSpace(titleFontCandidate))
				TryApplyInstalledFontIndex(titleFontCandidate, i => _titFontIndex = i);
			if (!string.IsNullOrWhiteSpace(journal.TitlePlacement))
			{
				// Placement matching ignores case and surrounding spaces. "top"/"above" select
				// index 1 and "bottom"/"below" select index 0; any other text changes nothing.
				string p = journal.TitlePlacement.Trim().ToLowerInvariant();
				if (p == "top" || p == "above")
					_titPlacementIndex = 1;
				else if (p == "bottom" || p == "below")
					_titPlacementIndex = 0;
			}
		}

		/// <summary>
		/// Converts a font name to its position in the installed-font list and passes it to the
		/// setter. A name that is not installed, or a blank name, leaves the target index
		/// unchanged.
		/// </summary>
		private static void TryApplyInstalledFontIndex(string fontName, Action<int> setter)
		{
			if (setter == null || string.IsNullOrWhiteSpace(fontName))
				return;
			int idx = Services.InstalledFontNames.IndexOfName(fontName.Trim());
			if (idx >= 0)
				setter(idx);
		}

		/// <summary>
		/// Picks the allowed entry whose numeric value is nearest sizePt and passes its index to
		/// the setter. With allowed {"8","10","12"} and sizePt 11, the differences are 3, 1 and 1.
		/// The strict less-than keeps the first tie, so index 1 is chosen.
		/// </summary>
		private static void TryApplyDiscreteSizeToIndex(float sizePt, string[] allowedValues, Action<int> setter)
		{
			if (setter == null || allowedValues == null || allowedValues.Length == 0 || sizePt <= 0)
				return;
			int best = -1;
			double bestDiff = double.MaxValue;
			for (int i = 0; i < allowedValues.Length; i++)
			{
				// sizePt is passed as ParseFloat's fallback value for this entry.
				float cand = ParseFloat(allowedValues[i], sizePt);
				double d = Math.Abs(cand - sizePt);
				if (d < bestDiff)
				{
					bestDiff = d;
					best = i;
					}
				}
				if (best >= 0)
					setter(best);
			}

			/// <summary>
			/// Maps a template's arrange-mode string to the arrange dropdown index, accepting both
			/// compact and underscore spellings, case-insensitively. Unknown or null text returns
			/// -1, which callers treat as "no change".
			/// </summary>
			private static int TryMapArrangeIndex(string mode)
			{
				switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
				{
						case "uniformwidth":
						case "uniform_width":
							return 1;
						case "originalsizegrid":
						case "original_size_grid":
							return 2;
						case "positionrowfittotalwidth":
						case "position_row_fit_total_width":
							return 3;
						case "contentframeborderalign":
						case "content_frame_border_align":
						// All four spellings in this group select index 4.
						case "frame_align":
						case "plot_border":
							return 4;
						case "uniformheight":
						case "uniform_height":
							return 0;
						default:
							return -1;
				}
			}

			/// <summary>
			/// Maps the template's width mode to the width dropdown index, matching JournalWidthDD:
			/// 0 = any width, 1 = single column, 2 = double column. Unknown text returns -1.
			/// </summary>
			private static int TryMapWidthModeIndex(string mode)
			{
				switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
				{
						case "single":
						case "singlecolumn":
							return 1;
						case "double":
						case "doublecolumn":
							return 2;
						case "custom":
						case "none":
						case "unlimited":
							return 0;
						default:
							return -1;
				}
			}

			/// <summary>
			/// Index order matches GetExportFormatLabel and the nine export-format items: PNG 0
			/// through SVG 8. "jpg"/"jpeg" and "tif"/"tiff" are aliases.
			/// </summary>
			private static int TryMapExportFormatIndex(string format)
			{
				switch ((format ?? string.Empty).Trim().ToLowerInvariant())
				{
						case "png": return 0;
						case "jpg":
						case "jpeg":
							return 1;
						case "tif":
						case "tiff":
							return 2;
						case "bmp": return 3;
						case "gif": return 4;
						case "emf": return 5;
						case "wmf": return 6;
						case "pdf": return 7;
						case "svg": return 8;
						default:
							return -1;
				}
			}

			/// <summary>
			/// Chooses a label template index from the journal's case, prefix and suffix. Upper and
			/// lower case form adjacent pairs: "(a)" 0/1, bare "a" 4/5, "a)" 6/7. For example,
			/// labelCase "Lower" with "(" and ")" returns 1. Any other prefix/suffix combination
			/// returns -1.
			/// </summary>
			private static int TryMapLabelTemplateIndex(string labelCase, string prefix, string suffix)
			{
				bool lower = string.Equals((labelCase ?? string.Empty).Trim(), "lower", StringComparison.OrdinalIgnoreCase);
				prefix = prefix ?? string.Empty;
				suffix = suffix ?? string.Empty;
				if (prefix == "(" && suffix == ")")
					return lower ? 1 : 0;
				if (prefix.Length == 0 && suffix.Length == 0)
					return lower ? 5 : 4;
				if (prefix.Length == 0 && suffix == ")")
					return lower ? 7 : 6;
				return -1;
			}

			/// <summary>
			/// Maps anchor text, in either the snake-case or picture-prefixed spelling, to the
			/// anchor index: top-left 0, top-right 1, bottom-left 2, bottom-right 3. Unknown text
			/// returns -1.
			/// </summary>
			private static int TryMapLabelAnchorIndex(string anchorText)
			{
				switch ((anchorText ?? string.Empty).Trim().ToLowerInvariant())
				{
						case "top_right":
						case "picturetopright":
							return 1;
						case "bottom_left":
						case "picturebottomleft":
							return 2;
						case "bottom_right":
						case "picturebottomright":
							return 3;
						case "top_left":
						case "picturetopleft":
							return 0;
						default:
							return -1;
				}
			}

			private void InvalidateJournalAndRibbon()
        {
            // Clearing the cache makes the next EnsureJournalList reload from the store. Any
            // exception from the ribbon refresh is swallowed, so invalidation never interrupts the
            // caller.
            _journalMerged = null;
            try
            {
                RibbonUi?.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null while the journal module is disabled, when no templates exist, or when the
        /// index is out of range. Callers must handle null.
        /// </summary>
        private EVNERIA.Services.JournalTemplate GetCurrentJournalOrNull()
        {
            if (!_journalModuleEnabled)
                return null;
            EnsureJournalList();
            if (_journalMerged == null || _journalMerged.Count == 0)
                return null;
            return (_journalSelectedIndex >= 0 && _journalSelectedIndex < _journalMerged.Count) ? _journalMerged[_journalSelectedIndex] : null;
        }

        /// <summary>
        /// Three fixed items, in the same order as TryMapWidthModeIndex: 0 "Any", 1 single column,
        /// 2 double column.
        /// </summary>
        public int JournalWidthDD_GetItemCount(NetOffice.OfficeApi.IRibbonControl control) => 3;
        public string JournalWidthDD_GetItemLabel(NetOffice.OfficeApi.IRibbonControl control, int index)
        {
            switch (index)
            {
                case 1:
                    return EVNERIA.Services.UiLanguageStore.UiText("单栏", "1 col");
                case 2:
                    return EVNERIA.Services.UiLanguageStore.UiText("双栏", "2 col");
                default:
                    return EVNERIA.Services.UiLanguageStore.UiText("不限", "Any");
            }
        }
        public int JournalWidthDD_GetSelectedItemIndex(NetOffice.OfficeApi.IRibbonControl control) => _journalWidthModeIndex;
        public void JournalWidthDD_OnAction(NetOffice.OfficeApi.IRibbonControl control, string selectedId, int selectedIndex)
        {
            // Persisting uses load, modify and save, so the other fields already in the state file
            // are kept.
            _journalWidthModeIndex = ClampInt(selectedIndex, 0, 2);
            var st = EVNERIA.Services.JournalTemplateStateStore.Load();
            st.JournalWidthMode = _journalWidthModeIndex;
            EVNERIA.Services.JournalTemplateStateStore.Save(st);
        }

        public bool ChkJournalCanvas_GetPressed(NetOffice.OfficeApi.IRibbonControl control) => _journalShowCanvas;
        public void ChkJournalCanvas_OnAction(NetOffice.OfficeApi.IRibbonControl control, bool pressed)
        {
            // The checkbox value is saved to the state store at once, so it is restored in later
            // sessions.
            _journalShowCanvas = pressed;
            var st = EVNERIA.Services.JournalTemplateStateStore.Load();
            st.ShowJournalCanvasGuide = pressed;
            EVNERIA.Services.JournalTemplateStateStore.Save(st);
        }

        /// <summary>
        /// Fits the selected pictures to the template's single- or double-column width and then
        /// adds labels to them. Processing stops with a message box on the first failure.
        /// </summary>
        public void OnJournalApplyClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                var j = GetCurrentJournalOrNull();
                if (j == null)
                {
                    System.Windows.Forms.MessageBox.Show("请先选择一项期刊模板。", "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    return;
                }
                // A zero or negative column width would make the fit meaningless, so the user is
                // told which template field is missing before anything changes.
                if (_journalWidthModeIndex == 1 && j.SingleColumnCm <= 0)
                {
                    System.Windows.Forms.MessageBox.Show("当前模板的单栏宽（SingleCm）未设置或无效。", "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    return;
                }
                if (_journalWidthModeIndex == 2 && j.DoubleColumnCm <= 0)
                {
                    System.Windows.Forms.MessageBox.Show("当前模板的双栏宽（DoubleCm）未设置或无效。", "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    return;
                }
                // The label options are built from the ribbon and then overridden with the
                // journal's style, so the template takes priority over the current ribbon values.
                var lo = BuildLabelOptions(true);
                EVNERIA.Services.JournalStyleBridge.ApplyToLabelOptions(j, lo);
                // The left outset is computed from the label options before any label exists and
                // passed to the width fit, so that pictures and their labels together fit the
                // column width.
                double outsetBeforeLabels = EVNERIA.Services.LabelGroupBoundsHelper.ComputeLeftOutsetPoints(lo);
                if (_journalWidthModeIndex == 1)
                {
                    try
                    {
                        EVNERIA.Services.JournalLayoutApplyHelper.FitSelectedPicturesToMaxWidthCm(Application, j.SingleColumnCm, outsetBeforeLabels);
                    }
                    catch (System.Exception apx)
                    {
                        System.Windows.Forms.MessageBox.Show(apx.Message, "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                        return;
                    }
                }
                else if (_journalWidthModeIndex == 2)
                {
                    try
                    {
                        EVNERIA.Services.JournalLayoutApplyHelper.FitSelectedPicturesToMaxWidthCm(Application, j.DoubleColumnCm, outsetBeforeLabels);
                    }
                    catch (System.Exception apx2)
                    {
                        System.Windows.Forms.MessageBox.Show(apx2.Message, "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                        return;
                    }
                }
                // Width mode 0 skips fitting, so only labels are added.
                try
                {
                    EVNERIA.Services.ImageLabelService.AddLabelsForSelectedPicturesOnly(Application, lo);
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message, "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    return;
                }
                // This runs after the selected pictures are labelled. It is not wrapped in its own
                // try block, so any failure here is left to SafeExecute.
                EVNERIA.Services.ImageLabelService.TryRefreshAllLabelsIfAny(Application, lo);
                if (IsJournalCanvasGuideActive())
                    EVNERIA.Services.JournalCanvasGuideService.UpdateGuideForJournal(Application, j, _journalWidthModeIndex);
            }, true);
        }


        /// <summary>
        /// A null journal is passed through when none is selected, so the preflight runs even
        /// without a template.
        /// </summary>
        public void OnJournalSubmissionPreflightClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                var j = GetCurrentJournalOrNull();
                // DPI text that does not parse falls back to 900. The result is clamped to
                // 48–1200, so "2000" becomes 1200.
                int exportDpi = Math.Max(48, Math.Min(1200, ParseInt(_exportDpiText, 900)));
                var slideFmt = MapSlideExportFormat(_exportFmtIndex);
                // The index is clamped to 0–8 before looking up the label. GetExportFormatLabel
                // also returns "PNG" for anything out of range.
                var fmtName = GetExportFormatLabel(ClampInt(_exportFmtIndex, 0, 8));
                var rep = EVNERIA.Services.SubmissionPreflightService.Run(Application, j, exportDpi, slideFmt, fmtName, _journalWidthModeIndex);
                EVNERIA.UI.Wpf.SubmissionPreflightWindow.ShowReport(rep, null);
            }, true);
        }

        #region 期刊 / 版式 Ribbon
        /// <summary>
        /// Reports one item when the list is empty, so the dropdown can show the "(No journals)"
        /// placeholder.
        /// </summary>
        public int JournalDD_GetItemCount(NetOffice.OfficeApi.IRibbonControl control)
        {
            EnsureJournalList();
            return _journalMerged.Count == 0 ? 1 : _journalMerged.Count;
        }

        public string JournalDD_GetItemLabel(NetOffice.OfficeApi.IRibbonControl control, int index)
        {
            EnsureJournalList();
            if (_journalMerged.Count == 0)
                return EVNERIA.Services.UiLanguageStore.UiText("（无可用期刊）", "(No journals)");
            if (index < 0 || index >= _journalMerged.Count)
                return "—";
            var j = _journalMerged[index];
            // A null entry or a null name shows the unnamed placeholder. A trimmed, non-empty
            // publisher is appended after " · ".
            var name = j?.TemplateName ?? "（未命名）";
            var pub = (j?.Publisher ?? string.Empty).Trim();
            return pub.Length > 0 ? name + " · " + pub : name;
        }

        /// <summary>
        /// With no templates this returns 0, which points at the placeholder item.
        /// </summary>
        public int JournalDD_GetSelectedItemIndex(NetOffice.OfficeApi.IRibbonControl control)
        {
            EnsureJournalList();
            if (_journalMerged.Count == 0)
                return 0;
            return ClampInt(_journalSelectedIndex, 0, _journalMerged.Count - 1);
        }

        /// <summary>
        /// An empty list means only the placeholder is shown, so selecting it changes nothing.
        /// </summary>
        public void JournalDD_OnAction(NetOffice.OfficeApi.IRibbonControl control, string selectedId, int selectedIndex)
        {
            EnsureJournalList();
            if (_journalMerged.Count == 0)
                return;
            _journalSelectedIndex = ClampInt(selectedIndex, 0, _journalMerged.Count - 1);
            var cur = _journalMerged[_journalSelectedIndex];
            if (cur != null)
            {
                // Saves the Id when there is one, or else the trimmed template name.
                // RefreshJournalListFromStore accepts either kind of value on the next load.
                if (!string.IsNullOrEmpty(cur.Id))
                    Services.JournalTemplateStateStore.SaveLastJournalId(cur.Id);
                else
                {
                    var st = Services.JournalTemplateStateStore.Load();
                    st.LastJournalId = (cur.TemplateName ?? string.Empty).Trim();
                    Services.JournalTemplateStateStore.Save(st);
                }
            }
            // Applies both the export and the arrange defaults of the new template. The full
            // ribbon is then invalidated so every dependent control shows the new values.
            ApplyCurrentJournalLineDpiToExport();
            RibbonUi?.Invalidate();
        }

        public void OnJournalOneClickCompose(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                RunJournalCompose();
            }, true);
        }

        public void OnJournalManageClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                EnsureJournalList();
                string focus = null;
                // The manager opens focused on the current template's name, or on nothing if the
                // index is out of range.
                if (_journalMerged != null && _journalSelectedIndex >= 0 && _journalSelectedIndex < _journalMerged.Count)
                    focus = _journalMerged[_journalSelectedIndex].TemplateName;

                EVNERIA.UI.Wpf.JournalTemplateManageWindow.ShowManage(focus, null, out bool anyChanged);
                // The cache is rebuilt only when the dialog reports changes. Export defaults are
                // not reapplied, so the user's DPI and format stay as they are.
                if (anyChanged)
                {
                    InvalidateJournalAndRibbon();
                    RefreshJournalListFromStore(applyJournalExportDefaults: false);
                }
            }, true);
        }

        public void OnJournalSpecClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            OnJournalManageClick(control);
        }

        public void OnJournalImportClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                using (var dlg = new System.Windows.Forms.OpenFileDialog())
                {
                    dlg.Title = "导入期刊要求（JSON）";
                    dlg.Filter = "JSON (*.json)|*.json|所有文件|*.*";
                    dlg.CheckFileExists = true;
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;
                    try
                    {
                        // Merge import does not replace existing names. The count returned is
                        // shown to the user. On failure the cache is left as it was, because the
                        // reload below is never reached.
                        int add = Services.JournalTemplateStore.ImportFromFile(dlg.FileName, replaceExistingNames: false);
                        System.Windows.Forms.MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, "已合并导入 {0} 条。同名期刊以导入文件为准。", add), "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    }
                    catch (System.Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message, "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                        return;
                    }
                }
                // Reached after a successful import and also after a cancelled dialog, so the list
                // is reloaded in both cases.
                InvalidateJournalAndRibbon();
                RefreshJournalListFromStore(applyJournalExportDefaults: false);
            }, true);
        }

        public void OnJournalExportClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                using (var dlg = new System.Windows.Forms.SaveFileDialog())
                {
                    dlg.Title = "导出用户期刊库";
                    dlg.Filter = "JSON (*.json)|*.json";
                    dlg.AddExtension = true;
                    dlg.DefaultExt = "json";
                    // Only the user library is written. The default file name is a suggestion that
                    // the user can change.
                    dlg.FileName = "user_journal_templates.json";
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;
                    try
                    {
                        Services.JournalTemplateStore.ExportUserLibraryToFile(dlg.FileName);
                    }
                    catch (System.Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message, "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                        return;
                    }
                    System.Windows.Forms.MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, "已导出到：\n{0}", dlg.FileName), "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                }
            }, true);
        }

        public void OnJournalCheckUpdateClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                var st = Services.JournalTemplateStateStore.Load();
                // Without a URL there is nothing to check, so the state file path is shown and the
                // user can set VersionCheckUrl there.
                if (string.IsNullOrWhiteSpace(st.VersionCheckUrl))
                {
                    var p = Services.JournalTemplateStateStore.GetStateFilePath();
                    System.Windows.Forms.MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "请先在状态文件中设置 VersionCheckUrl（HTTP/HTTPS 的纯文本或 JSON 版本源）。\n{0}\n可填写 LocalLibraryVersion 与远程比对。", p),
                        "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    return;
                }
                var local = (st.LocalLibraryVersion ?? string.Empty).Trim();
                var url = st.VersionCheckUrl.Trim();
                // The network check runs on a thread-pool thread, so the ribbon is not blocked.
                // The result text and icon are built there and then handed to the UI context.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    var res = await Services.JournalTemplateStore.CheckRemoteLibraryVersionAsync(url, local, System.Threading.CancellationToken.None).ConfigureAwait(false);
                    // The remote version line is appended only when the check succeeded and
                    // returned a non-empty version.
                    var text = (res.Message ?? string.Empty) + (res.Success && !string.IsNullOrEmpty(res.RemoteVersion) ? "\n远程: " + res.RemoteVersion : string.Empty);
                    var ico = res.Success ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning;
                    PostToRibbonOrDirect(() =>
                    {
                        System.Windows.Forms.MessageBox.Show(text, EVNERIA.Services.ProductBrand.Caption("期刊库版本"),
                            System.Windows.Forms.MessageBoxButtons.OK, ico);
                    });
                });
            }, true);
        }

        /// <summary>
        /// Runs the action through the captured ribbon SynchronizationContext when there is one, so
        /// dialogs started from background threads are posted to it. Without a context the action
        /// runs at once on the calling thread.
        /// </summary>
        private void PostToRibbonOrDirect(Action action)
        {
            if (action == null)
                return;
            var sc = _ribbonSync;
            if (sc != null)
                sc.Post(_ => action(), null);
            else
                action();
        }
        #endregion
        #endregion
        #region Ribbon

        public string ExportDpi_GetText(NetOffice.OfficeApi.IRibbonControl control) => _exportDpiText;

        /// <summary>
        /// Blank text restores the default. Otherwise the text is parsed with the invariant culture
        /// and then the current culture, clamped to 48–1200 and stored in invariant form. For
        /// example, " 5000 " becomes "1200". Text that cannot be parsed restores the default.
        /// </summary>
        public void ExportDpi_OnChange(NetOffice.OfficeApi.IRibbonControl control, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                _exportDpiText = DefaultExportDpiText;
                return;
            }
            var t = text.Trim();
            if (int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ||
                int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out v))
            {
                v = Math.Max(48, Math.Min(1200, v));
                _exportDpiText = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
                _exportDpiText = DefaultExportDpiText;
        }

        #endregion
        #region Ribbon（导出图像格式）
        /// <summary>
        /// Nine items, in the order used by TryMapExportFormatIndex and GetExportFormatLabel.
        /// </summary>
        public int ExportFmt_GetItemCount(NetOffice.OfficeApi.IRibbonControl control) => 9;
        public string ExportFmt_GetItemLabel(NetOffice.OfficeApi.IRibbonControl control, int index)
        {
            return GetExportFormatLabel(index);
        }
/// <summary>
/// Index 0 and any out-of-range index give "PNG". Only the vector formats have localised labels.
/// </summary>
private static string GetExportFormatLabel(int index)
        {
            switch (index)
            {
                case 1: return "JPEG";
                case 2: return "TIFF";
                case 3: return "BMP";
                case 4: return "GIF";
                case 5: return EVNERIA.Services.UiLanguageStore.UiText("EMF（矢量）", "EMF (vector)");
                case 6: return EVNERIA.Services.UiLanguageStore.UiText("WMF（矢量）", "WMF (vector)");
                case 7: return "PDF";
                case 8: return "SVG";
                default: return "PNG";
            }
        }
        public int ExportFmt_GetSelectedItemIndex(NetOffice.OfficeApi.IRibbonControl control) => _exportFmtIndex;

        public void ExportFmt_OnAction(NetOffice.OfficeApi.IRibbonControl control, string selectedId, int selectedIndex)
        {
            // The index is stored as given. The transparency checkbox is invalidated because
            // whether it is visible depends on this index.
            _exportFmtIndex = selectedIndex;
            RibbonUi?.InvalidateControl("chkExportPngTransparent");
        }

        /// <summary>
        /// Transparent background is offered only for PNG, index 0.
        /// </summary>
        public bool ChkExportPngTransparent_GetVisible(NetOffice.OfficeApi.IRibbonControl control) => _exportFmtIndex == 0;

        public bool ChkExportPngTransparent_GetPressed(NetOffice.OfficeApi.IRibbonControl control) => _exportPngTransparent;

        public void ChkExportPngTransparent_OnAction(NetOffice.OfficeApi.IRibbonControl control, bool pressed)
        {
            _exportPngTransparent = pressed;
        }
        #endregion
        #region Ribbon（其他图像命令）
        public void OnExportOrigClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Both export commands build their options from the current DPI, format and
                // transparency fields at the moment of the click.
                EVNERIA.Services.ImageMiscService.ExportFigureRegionComposite(Application, BuildSlideExportOptions());
            }, true);
        }

        public void OnExportSlideClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                EVNERIA.Services.ImageMiscService.ExportCurrentSlideComposite(Application, BuildSlideExportOptions());
            }, true);
        }

        public void OnCopyLargeClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                EVNERIA.Services.ImageMiscService.CopyLargeImage(Application);
            }, true);
        }

        public void OnGroupScaleClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                EVNERIA.Services.ImageMiscService.GroupSelectionForScale(Application);
            }, true);
        }

        public void OnSmartSelectClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Keeps a single tool window. A form that was closed or disposed is recreated, and
                // the FormClosed handler clears the field so the next click builds a new one.
                if (_smartSelectionForm == null || _smartSelectionForm.IsDisposed)
                {
                    _smartSelectionForm = new EVNERIA.UI.SmartSelectionForm(Application);
                    _smartSelectionForm.FormClosed += (sender, e) => _smartSelectionForm = null;
                }
                _smartSelectionForm.Show();
                _smartSelectionForm.BringToFront();
            }, true);
        }

        public void OnHideShowClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The visibility mode is read from stored settings, not from the ribbon control,
                // and the number of shapes affected is returned.
                var mode = EVNERIA.Services.ShapeVisibilityService.ReadVisibilityMode();
                int n = EVNERIA.Services.ShapeVisibilityService.Apply(Application, mode);
                // The notice appears only in show-all mode when nothing was changed. Other modes
                // report nothing.
                if (n <= 0 && mode == EVNERIA.Services.ShapeVisibilityMode.ShowAllHidden)
                {
                    System.Windows.Forms.MessageBox.Show("当前幻灯片没有隐藏的对象。", "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                }
            }, true);
        }

        #endregion
        #endregion
    }
}
