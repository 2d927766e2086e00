/*
 * Implements Ribbon callbacks for the add-in: the picture-vault and 3D commands, floating-toolbar
 * and docked-panel toggles, the two-shape gap label, and the layout-template dropdown, window and
 * buttons. Ribbon_OnLoad must run first. It loads the language, module, font and journal state and
 * stores RibbonUi, which the other callbacks later use to invalidate controls. Toggle callbacks
 * load the settings store on every query and save on every change, then invalidate their own
 * control so the Ribbon asks for the value again. Layout templates are cached in _layoutTemplates
 * with a selected index that every dropdown callback clamps. Save and delete reload the cache from
 * LayoutTemplateStore. Most commands run inside SafeExecute, and some of them pass requireLicense.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using SCIPPT = Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi;
using EVNERIA.Services;
using EVNERIA.Services.PlaneSubdivide;
using EVNERIA.Services.PorousSphere;
using EVNERIA.UI;
using EVNERIA.UI.Wpf;
using Office = NetOffice.OfficeApi;

namespace EVNERIA
{
    public partial class Connect
    {
        public void OnPictureOpenVaultClick(Office.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                PictureRestoreService.OpenVaultFolderInExplorer(Application);
            });
        }

        /// <summary>
        /// Loads the current vault settings and shows the editor on them. It saves only when
        /// TryShow succeeds and returns a non-null result, so cancelling leaves the stored file
        /// unchanged.
        /// </summary>
        public void OnPictureVaultSettingsClick(Office.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                PictureVaultSettingsFile s = PictureVaultSettingsStore.Load();
                PictureVaultSettingsFile edited;
                if (PictureVaultSettingsForm.TryShow(null, s, out edited) && edited != null)
                    PictureVaultSettingsStore.Save(edited);
            });
        }

        public void On3DGenPlaneSubdivideClick(Office.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                PlaneSubdivideBuilderService.RunWithDialog(Application);
            }, true);
        }

        /// <summary>3D 菜单：插入多孔球体。</summary>
        public void On3DGenPorousSphereClick(Office.IRibbonControl control)
        {
            SafeExecute(
                delegate
                {
                    GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                    PorousSphereBuilderService.RunWithDialog(Application);
                },
                requireLicense: true);
        }

        /// <summary>WPS 浮动工具栏优先固定中文，避免套壳把系统语言判成英文后显示 English 文案。</summary>
        private static string RibbonHostChoice(string wpsZh, string zh, string en)
        {
            // Returns the fixed WPS Chinese text only when the process is WPS and the stored
            // language is not English. An English setting therefore still wins inside WPS, and any
            // other host uses the normal zh/en choice.
            return OfficeHostRuntime.PeekIsWpsProcess() && !UiLanguageStore.IsEnglish
                ? wpsZh
                : UiLanguageStore.UiText(zh, en);
        }

        /// <summary>
        /// Text default per arrange mode: mode 1 gives "8", modes 3 and 4 share the position-row
        /// default, and every other index gets the standard default.
        /// TryUpdateImageWidthWhenArrangeIndexChanges compares against these strings.
        /// </summary>
        private static string GetDefaultImageWidthText(int arrangeIndex)
        {
            switch (arrangeIndex)
            {
                case 1:
                    return "8";
                case 3:
                case 4:
                    return PositionRowDefaultImageWidthText;
                default:
                    return StandardDefaultImageWidthText;
            }
        }

        /// <summary>
        /// Numeric counterpart for the same groups: mode 1 gives 8 cm, modes 3 and 4 give 18 cm,
        /// and all others give 10 cm.
        /// </summary>
        private static double GetDefaultImageWidthCm(int arrangeIndex)
        {
            switch (arrangeIndex)
            {
                case 1:
                    return 8d;
                case 3:
                case 4:
                    return 18d;
                default:
                    return 10d;
            }
        }

        /// <summary>切换排列方式时，若图片宽度仍是旧模式的默认值（或为空），改为新模式的默认宽度。</summary>
        private void TryUpdateImageWidthWhenArrangeIndexChanges(int previousArrangeIndex)
        {
            if (previousArrangeIndex == _arrangeIndex) return;
            string oldDefault = GetDefaultImageWidthText(previousArrangeIndex);
            string newDefault = GetDefaultImageWidthText(_arrangeIndex);
            // When both modes share one default text, the current width already fits the new mode,
            // so it is left alone.
            if (string.Equals(oldDefault, newDefault, StringComparison.Ordinal)) return;
            // A null width text is treated as empty, which counts as not customized.
            string current = (_imgWText ?? string.Empty).Trim();
            // Only values the user has not customized are replaced: empty, the old mode's default,
            // or the standard default when switching into mode 3. Example: switching from mode 1
            // to mode 3 with "8" gives the position-row default, while a typed "12" is kept.
            if (string.IsNullOrEmpty(current)
                || string.Equals(current, oldDefault, StringComparison.Ordinal)
                || (_arrangeIndex == 3 && string.Equals(current, StandardDefaultImageWidthText, StringComparison.Ordinal)))
            {
                _imgWText = newDefault;
                // Invalidating cbImgW makes the Ribbon re-query the combo box so it shows the new
                // text.
                RibbonUi?.InvalidateControl("cbImgW");
            }
        }

        // ── Ribbon 初始化 ──────────────────────────────────────────────────────────────

        public void Ribbon_OnLoad(Office.Native.IRibbonUI ribbonUi)
        {
            // Stores are loaded before RibbonUi is assigned and before any InvalidateControl call
            // below. Callbacks triggered by invalidation therefore read state that is already
            // loaded.
            UiLanguageStore.Load();
            RibbonLocalizedUi.EnsureLoaded();
            RibbonModuleSettingsStore.Load();
            LicensePolicy.OnSessionStart();
            RibbonUi = ribbonUi;

            // The template cache is reloaded and the selection is reset to the first entry on
            // every Ribbon load.
            _layoutTemplates = LayoutTemplateStore.LoadTemplates();
            _layoutTplSelectedIndex = 0;

            _labelCustomPatterns = null;

            // 字体框：题注优先 "微软雅黑"（或 Microsoft YaHei），标签优先 Arial。
            InstalledFontNames.GetAll();
            // IndexOfName returns a negative value when the font is not installed. In that case
            // the existing font index field is kept.
            int fTitle = InstalledFontNames.IndexOfName("微软雅黑");
            if (fTitle < 0) fTitle = InstalledFontNames.IndexOfName("Microsoft YaHei");
            if (fTitle >= 0) _titFontIndex = fTitle;

            int fLabel = InstalledFontNames.IndexOfName("Arial");
            if (fLabel >= 0) _lblFontIndex = fLabel;

            // Captures the synchronization context of the thread running Ribbon load. The value
            // can be null if that thread has none installed.
            _ribbonSync = SynchronizationContext.Current;
            _journalMerged = null;
            _journalSelectedIndex = 0;
            var js0 = JournalTemplateStateStore.Load();
            _journalModuleEnabled = JournalTemplateStateStore.IsModuleEnabled(js0);
            // A missing state file and a missing width mode both give 2. A stored value goes
            // through ClampInt with bounds 0 and 2.
            _journalWidthModeIndex = js0 != null
                ? ClampInt(js0.JournalWidthMode ?? 2, 0, 2)
                : 2;
            // The canvas guide is on only when the stored flag is explicitly true. A null flag or
            // missing state means off.
            _journalShowCanvas = js0 != null && js0.ShowJournalCanvasGuide == true;
            RefreshJournalListFromStore(applyJournalExportDefaults: false, applyJournalArrangeDefaults: false);
            // Each event is unwired before it is wired, so a second Ribbon_OnLoad does not attach
            // the same handler twice.
            TryUnwireWindowSelectionChangeEvent();
            TryWireWindowSelectionChangeEvent();
            TryUnwireAfterShapeSizeChangeEvent();
            TryWireAfterShapeSizeChangeEvent();
            TryUnwireSlideWindowPresentationEvents();
            TryWireSlideWindowPresentationEvents();
            // The floating panel is set up only when the host is not WPS.
            if (!OfficeHostRuntime.IsWps)
                FloatingPanelEnsure();
            RibbonUi?.InvalidateControl("lblLicenseStatus");
            ScheduleBackgroundAppUpdateCheck();
            ScheduleLicenseRibbonRefresh();
            ScheduleCommunityWelcomePrompt();
            DockedQuickPanelSyncFromStoreAfterLoad();
        }

        public void OnWpsToolboxClick(Office.IRibbonControl control)
        {
            SafeExecute(ShowWpsWorkspace);
        }

        public void OnWpsGroupLeadClick(Office.IRibbonControl control)
        {
            // Maps the clicked control's id to its primary group id, passing null when there is no
            // control. Each known group forwards to an existing handler, for example grpAbout
            // opens module settings. Unknown ids do nothing.
            string id = RibbonXmlWpsCompactor.ResolvePrimaryId(control != null ? control.Id : null);
            switch (id)
            {
                case "grpInset":
                    OnInsetLocalMagnifyClick(control);
                    break;
                case "grpAbout":
                    OnRibbonModuleSettingsClick(control);
                    break;
                case "grp3DQuickSettings":
                    On3DTransformStepsClick(control);
                    break;
                case "grpThreeDRotate":
                    On3DViewTopClick(control);
                    break;
                case "grpThreeDLayout":
                    On3DStackZClick(control);
                    break;
            }
        }

        /// <summary>
        /// Reads the store on every query rather than caching, so changes saved by the settings
        /// dialog appear once the control is invalidated.
        /// </summary>
        public bool ChkFloatEnable_GetPressed(Office.IRibbonControl control)
        {
            var s = FloatingToolPanelSettingsStore.Load();
            return s.EnableFloatingToolbar;
        }

        /// <summary>
        /// Persists the flag before showing or hiding the panel. It then invalidates the checkbox
        /// so the Ribbon reads the saved value back through ChkFloatEnable_GetPressed.
        /// </summary>
        public void ChkFloatEnable_OnAction(Office.IRibbonControl control, bool pressed)
        {
            var s = FloatingToolPanelSettingsStore.Load();
            s.EnableFloatingToolbar = pressed;
            FloatingToolPanelSettingsStore.Save(s);
            if (pressed)
                FloatingPanelShowNow();
            else
                FloatingPanelHideIfVisible();
            RibbonUi?.InvalidateControl("chkFloatEnable");
        }

        public void OnFloatPanelSettingsClick(Office.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // The dialog commits to the store only on OK. Cancelling returns from the delegate
                // before the Ribbon refresh below.
                using (var dlg = new FloatingToolbarSettingsForm())
                {
                    if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                        return;
                    dlg.CommitToStore();
                }

                // The dialog can change all three flags, so each checkbox is invalidated. Panel
                // visibility is then derived from freshly loaded settings rather than from the
                // dialog.
                RibbonUi?.InvalidateControl("chkFloatEnable");
                RibbonUi?.InvalidateControl("chkFloatDyn");
                RibbonUi?.InvalidateControl("chkFloatFollow");

                var sNow = FloatingToolPanelSettingsStore.Load();
                if (!sNow.EnableFloatingToolbar)
                    FloatingPanelHideIfVisible();
                else
                    FloatingPanelShowNow();
            }, true);
        }

        public void OnFloatAddCommandClick(Office.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // After a committed pick, the panel is shown even if it was hidden, so the added
                // command is visible.
                using (var dlg = new FloatingAddCommandPickerForm())
                {
                    if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                        return;
                    dlg.CommitToStore();
                }

                FloatingPanelShowNow();
            }, true);
        }

        public bool ChkFloatDyn_GetPressed(Office.IRibbonControl control)
        {
            return FloatingToolPanelSettingsStore.Load().SmartDynamicSwitch;
        }

        public void ChkFloatDyn_OnAction(Office.IRibbonControl control, bool pressed)
        {
            var s = FloatingToolPanelSettingsStore.Load();
            s.SmartDynamicSwitch = pressed;
            FloatingToolPanelSettingsStore.Save(s);
            // The panel is re-shown only while the toolbar is enabled. When the toolbar is
            // disabled the flag is just saved.
            if (s.EnableFloatingToolbar)
                FloatingPanelShowNow();
            RibbonUi?.InvalidateControl("chkFloatDyn");
        }

        public bool ChkFloatFollow_GetPressed(Office.IRibbonControl control)
        {
            return FloatingToolPanelSettingsStore.Load().AutoShowOnSelection;
        }

        public void ChkFloatFollow_OnAction(Office.IRibbonControl control, bool pressed)
        {
            var s = FloatingToolPanelSettingsStore.Load();
            s.AutoShowOnSelection = pressed;
            FloatingToolPanelSettingsStore.Save(s);
            // Turning follow-selection off does not hide a visible panel. Only turning it on with
            // the toolbar enabled shows it.
            if (pressed && s.EnableFloatingToolbar)
                FloatingPanelShowNow();
            RibbonUi?.InvalidateControl("chkFloatFollow");
        }

        /// <summary>停靠面板暂时下线：切换开关时强制关闭旧窗体缓存。</summary>
        public bool ChkDockPanel_GetPressed(Office.IRibbonControl control)
        {
            // Always reports unchecked, whatever the store holds.
            return false;
        }

        /// <summary>
        /// Any click disables the stored docked-panel flag and shuts the panel down, whether
        /// pressed is true or false.
        /// </summary>
        public void ChkDockPanel_OnAction(Office.IRibbonControl control, bool pressed)
        {
            SafeExecute(delegate
            {
                // Store errors are swallowed so DockedQuickPanelShutdown still runs.
                try
                {
                    var s = DockedQuickPanelSettingsStore.Load();
                    if (s.EnableDockedQuickPanel)
                    {
                        s.EnableDockedQuickPanel = false;
                        DockedQuickPanelSettingsStore.Save(s);
                    }
                }
                catch { }
                DockedQuickPanelShutdown();
            }, true);
        }

        /// <summary>
        /// Every failure returns the dash text instead of throwing into the Ribbon. That includes
        /// reading ActiveWindow or Selection, and any exception from the shape helper.
        /// </summary>
        public string LblTwoShapeGap_GetLabel(Office.IRibbonControl control)
        {
            try
            {
                var app = Application;
                SCIPPT.DocumentWindow win = null;
                try
                {
                    win = app != null ? app.ActiveWindow : null;
                }
                catch
                {
                    return UiLanguageStore.UiText("两对象间距：—", "Gap: —");
                }

                if (win == null)
                    return UiLanguageStore.UiText("两对象间距：—", "Gap: —");

                Microsoft.Office.Interop.PowerPoint.Selection sel = null;
                try
                {
                    sel = win.Selection;
                }
                catch
                {
                    return UiLanguageStore.UiText("两对象间距：—", "Gap: —");
                }

                if (sel == null || sel.Type != SCIPPT.PpSelectionType.ppSelectionShapes)
                    return UiLanguageStore.UiText("两对象间距：请选中形状", "Gap: select shapes");
                // Exactly two shapes are required. ShapeRange is 1-based, so items 1 and 2 are the
                // pair.
                if (sel.ShapeRange.Count != 2)
                    return UiLanguageStore.UiText("两对象间距：请同时选 2 个对象", "Gap: pick exactly two shapes");

                string text;
                // If the helper produces no text, control falls through to the dash fallback at
                // the end.
                if (ShapeSpacingHelper.TryRibbonLabelTwoShapes(sel.ShapeRange[1], sel.ShapeRange[2], out text))
                    return text;
            }
            catch { }

            return UiLanguageStore.UiText("两对象间距：—", "Gap: —");
        }

        /// <summary>
        /// An empty list still reports one item so the dropdown can show the placeholder label
        /// returned by LayoutTplDD_GetItemLabel.
        /// </summary>
        public int LayoutTplDD_GetItemCount(Office.IRibbonControl control)
        {
            EnsureLayoutTemplateCache();
            return _layoutTemplates.Count == 0 ? 1 : _layoutTemplates.Count;
        }

        public string LayoutTplDD_GetItemLabel(Office.IRibbonControl control, int index)
        {
            EnsureLayoutTemplateCache();
            if (_layoutTemplates.Count == 0)
                return UiLanguageStore.UiText("（暂无已存模板）", "(No saved presets)");
            // Out-of-range indexes show a dash instead of throwing.
            if (index < 0 || index >= _layoutTemplates.Count) return "—";
            return _layoutTemplates[index].GetDisplayLabel();
        }

        public int LayoutTplDD_GetSelectedItemIndex(Office.IRibbonControl control)
        {
            EnsureLayoutTemplateCache();
            // The index is clamped on read because the list can shrink after a delete. For
            // example, a stored index 4 with 3 templates reports 2.
            if (_layoutTemplates.Count == 0) return 0;
            return ClampInt(_layoutTplSelectedIndex, 0, _layoutTemplates.Count - 1);
        }

        /// <summary>
        /// 下拉框选择变化时记住选中索引，供应用 / 保存 / 删除按钮读取。
        /// </summary>
        public void LayoutTplDD_OnAction(Office.IRibbonControl control, string selectedId, int selectedIndex)
        {
            EnsureLayoutTemplateCache();
            // With no templates the stored index is left unchanged.
            if (_layoutTemplates.Count == 0) return;
            _layoutTplSelectedIndex = ClampInt(selectedIndex, 0, _layoutTemplates.Count - 1);
        }

        public void OnLayoutTplClick(Office.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                ShowLayoutTemplateWindowLoop();
            }, true);
        }

        /// <summary>
        /// 独立窗体内内置「应用 / 保存 / 删除」；保存或删除后重新打开窗体，无需返回 Ribbon。
        /// </summary>
        private void ShowLayoutTemplateWindowLoop()
        {
            WpfApplicationHost.Ensure();
            EnsureLayoutTemplateCache();
            // The loop reopens the window after Save or Delete so it shows the reloaded list.
            // Apply, a non-true dialog result, or any other command ends the loop.
            while (true)
            {
                var w = new LayoutTemplateWindow(
                    _layoutTemplates,
                    _layoutTplSelectedIndex,
                    _layoutTplAutoAddLabels,
                    Application,
                    _excludeNonPictures);
                bool? ok = WpfWindowHelper.ShowDialog(w);
                // Selection and the auto-label choice are copied before the result check, so they
                // are kept even when the window is cancelled.
                _layoutTplSelectedIndex = w.SelectedIndex;
                _layoutTplAutoAddLabels = w.AutoAddLabels;
                if (ok != true) return;
                switch (w.Command)
                {
                    case LayoutTemplateWindowCommand.Apply:
                        RunLayoutPresetCompose();
                        return;
                    case LayoutTemplateWindowCommand.Save:
                        RunLayoutTplSave();
                        _layoutTemplates = LayoutTemplateStore.LoadTemplates();
                        continue;
                    case LayoutTemplateWindowCommand.Delete:
                        // The cache is reloaded only when RunLayoutTplDelete reports that the user
                        // confirmed.
                        if (RunLayoutTplDelete()) _layoutTemplates = LayoutTemplateStore.LoadTemplates();
                        continue;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// 刷新排图入口按钮；部分宿主按 id 刷新会抛异常，直接忽略。
        /// </summary>
        private void InvalidateArrangeLeadControls()
        {
            if (RibbonUi == null) return;
            try
            {
                RibbonUi.InvalidateControl("btnLayoutTpl");
            }
            catch
            {
                /* 某些宿主按 id 失效报错就吞掉，不影响功能 */
            }
        }

        /// <summary>模板保存/删除后刷新排图与标注相关控件。</summary>
        private void InvalidateLayoutParameterControls()
        {
            if (RibbonUi == null) return;
            try
            {
                // One exception ends the loop, leaving the later ids in the list uninvalidated.
                foreach (var id in new[]
                {
                    "ddSort", "ddArrangeMode", "chkExclude",
                    "cbCols", "cbColGap", "cbRowGap", "cbImgW", "cbImgH", "cbRowBandTol",
                    "cbLblSize", "edLblOffX", "edLblOffY", "btnLayoutTpl"
                })
                {
                    RibbonUi.InvalidateControl(id);
                }
            }
            catch
            {
            }
        }

        public bool ChkTplAutoLabel_GetPressed(Office.IRibbonControl control)
        {
            return _layoutTplAutoAddLabels;
        }

        public void ChkTplAutoLabel_OnAction(Office.IRibbonControl control, bool pressed)
        {
            // Held only in memory. It is written into a template only when
            // CaptureLayoutDataFromRibbon runs during save.
            _layoutTplAutoAddLabels = pressed;
        }

        public void OnLayoutTplSaveClick(Office.IRibbonControl control)
        {
            SafeExecute(delegate { RunLayoutTplSave(); }, true);
        }

        private void RunLayoutTplSave()
        {
                EnsureLayoutTemplateCache();
                using (var dlg = new SaveLayoutTemplateForm(_layoutTemplates, _layoutTplSelectedIndex))
                {
                    if (OfficeModalHelper.ShowDialog(dlg) != DialogResult.OK)
                        return;
                    // Ribbon state is captured only after OK. The row pattern is then settled by
                    // name: side-pillar names clear it, a name parsing to at least two rows
                    // overrides it, and otherwise a blank pattern is inferred with the name.
                    LayoutTemplateData data = CaptureLayoutDataFromRibbon();
                    if (ImageArrangeService.IsSidePillarTemplateName(dlg.TemplateName))
                        data.RowPatternText = null;
                    else
                    {
                        List<int> fromName = ImageArrangeService.TryParseRowPatternFromLabel(dlg.TemplateName);
                        // A name that parses to only one row count is ignored here, and the
                        // captured or inferred pattern is used instead.
                        if (fromName.Count >= 2)
                            data.RowPatternText = ImageArrangeService.FormatRowPatternText(fromName);
                        else if (string.IsNullOrWhiteSpace(data.RowPatternText))
                            data.RowPatternText = InferRowPatternTextForTemplateSnapshot(dlg.TemplateName);
                    }

                    // Updating reloads from disk and matches by Id rather than by cached index, so
                    // the cached list order does not decide which entry changes.
                    if (dlg.Intent == LayoutTemplateSaveIntent.UpdateExisting && !string.IsNullOrEmpty(dlg.EntryIdToUpdate))
                    {
                        var allEx = LayoutTemplateStore.LoadTemplates();
                        int ix = allEx.FindIndex(t => string.Equals(t.Id, dlg.EntryIdToUpdate, StringComparison.Ordinal));
                        // If the entry is gone, nothing is saved and the cache is left as it was.
                        if (ix < 0)
                        {
                            MessageBox.Show(
                                "未找到要更新的模板（可能已被删除）。请改用「保存为新模板」。",
                                "FireLorvara",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                            return;
                        }
                        // Id and CreatedUtc are kept, and only the name and data are replaced.
                        allEx[ix].Name = dlg.TemplateName;
                        allEx[ix].Data = data;
                        LayoutTemplateStore.SaveAll(allEx);
                        _layoutTemplates = LayoutTemplateStore.LoadTemplates();
                        // Reselects the updated entry. Math.Max turns a not-found -1 into 0.
                        _layoutTplSelectedIndex = System.Math.Max(0, _layoutTemplates.FindIndex(t =>
                            string.Equals(t.Id, dlg.EntryIdToUpdate, StringComparison.Ordinal)));
                        InvalidateLayoutParameterControls();
                        MessageBox.Show(
                            string.Format(CultureInfo.CurrentCulture, "已更新模板「{0}」。", dlg.TemplateName),
                            "FireLorvara",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        return;
                    }

                    // A new entry gets a hyphen-free GUID id and a round-trip UTC timestamp. It is
                    // inserted at the front so index 0 selects it.
                    var entry = new LayoutTemplateEntry
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = dlg.TemplateName,
                        CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                        Data = data
                    };
                    var all = LayoutTemplateStore.LoadTemplates();
                    all.Insert(0, entry);
                    LayoutTemplateStore.SaveAll(all);
                    // The list just written becomes the cache directly, without another load.
                    _layoutTemplates = all;
                    _layoutTplSelectedIndex = 0;
                    InvalidateLayoutParameterControls();
                    MessageBox.Show(
                        string.Format(CultureInfo.CurrentCulture, "已保存新模板「{0}」。", entry.Name),
                        "FireLorvara",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
        }

        public void OnLayoutTplApplyClick(Office.IRibbonControl control)
        {
            SafeExecute(
                delegate
                {
                    RunLayoutPresetCompose();
                },
                requireLicense: true);
        }

        public void OnLayoutTplDeleteClick(Office.IRibbonControl control)
        {
            SafeExecute(delegate { RunLayoutTplDelete(); }, true);
        }

        /// <summary>
        /// Returns true once the user confirms, even if the entry is already missing from the
        /// store. An empty list or a No answer returns false without touching the store.
        /// </summary>
        private bool RunLayoutTplDelete()
        {
                EnsureLayoutTemplateCache();
                if (_layoutTemplates.Count == 0)
                {
                    MessageBox.Show(
                        "没有可删除的模板。",
                        "FireLorvara",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return false;
                }
                int si = ClampInt(_layoutTplSelectedIndex, 0, _layoutTemplates.Count - 1);
                LayoutTemplateEntry entry = _layoutTemplates[si];
                // Button2, which is No, is the default, so pressing Enter cancels the delete.
                if (MessageBox.Show(
                            string.Format(CultureInfo.CurrentCulture, "确定删除模板「{0}」？此操作不可撤销。", entry.Name),
                            "FireLorvara",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button2)
                        != DialogResult.Yes)
                    return false;

                var all = LayoutTemplateStore.LoadTemplates();
                // Removes by Id from a fresh load. If no entry with that Id remains, nothing is
                // written but the cache is still reloaded.
                int ri = all.FindIndex(t => string.Equals(t.Id, entry.Id, StringComparison.Ordinal));
                if (ri >= 0)
                {
                    all.RemoveAt(ri);
                    LayoutTemplateStore.SaveAll(all);
                }

                _layoutTemplates = LayoutTemplateStore.LoadTemplates();
                // The index is clamped into the shorter list. For example, deleting the last of 3
                // templates at index 2 moves the selection to 1.
                _layoutTplSelectedIndex = _layoutTemplates.Count == 0
                    ? 0
                    : ClampInt(_layoutTplSelectedIndex, 0, _layoutTemplates.Count - 1);
                InvalidateLayoutParameterControls();
                return true;
        }

        private void EnsureLayoutTemplateCache()
        {
            // Loads only when the cache is null. An empty list counts as loaded and is not
            // re-read.
            if (_layoutTemplates == null) _layoutTemplates = LayoutTemplateStore.LoadTemplates();
        }

        private LayoutTemplateData CaptureLayoutDataFromRibbon()
        {
            // Font names are looked up through clamped indexes, so an index beyond the
            // installed-font list does not throw. The raw indexes are stored alongside the names.
            int titF = InstalledFontNames.ClampIndex(_titFontIndex);
            int labF = InstalledFontNames.ClampIndex(_lblFontIndex);
            string[] __allFonts = InstalledFontNames.GetAll();
            var data = new LayoutTemplateData
            {
                SortIndex = _sortIndex,
                ArrangeIndex = _arrangeIndex,
                ExcludeNonPictures = _excludeNonPictures,
                ColsText = _colsText,
                ColGapText = _colGapText,
                RowGapText = _rowGapText,
                ImgWText = _imgWText,
                ImgHText = _imgHText,
                RowBandTolText = _rowBandTolText,
                SeedGridBeforePositionRow = false,
                RowPatternText = InferRowPatternTextForTemplateSnapshot(),
                TitFontIndex = _titFontIndex,
                TitSizeText = _titSizeText,
                TitSizeIndex = ResolveTitSizePresetIndex(_titSizeText),
                TitColorOle = _titColorOle,
                TitGapText = _titGapText,
                TitEditText = _titEditText,
                TitBold = _titBold,
                TitCenter = _titCenter,
                TitPlacementIndex = _titPlacementIndex,
                TitGroupWithPicture = _titGroupWithPicture,
                TitFontName = __allFonts[titF],
                LblSizeText = _lblSizeText,
                LblSizeIndex = ResolveLblSizePresetIndex(_lblSizeText),
                LblFontIndex = _lblFontIndex,
                LblColorOle = _lblColorOle,
                LblTplIndex = _lblTplIndex,
                LblTemplateKey = ComputeLblTemplateKeyFromRibbon(),
                LblAnchorIndex = _lblAnchorIndex,
                LblOffYText = _lblOffYText,
                LblOffXText = _lblOffXText,
                LblBold = _lblBold,
                LblItalic = _lblItalic,
                LblHasFill = _lblHasFill,
                LblFillColorOle = _lblFillColorOle,
                LblFillTransparency = _lblFillTransparency,
                LblStartText = _lblStartText,
                LblAuto = _lblAuto,
                LblReadingOrderIndex = _lblReadingOrderIndex,
                LblFontName = __allFonts[labF],
                ExportDpiText = _exportDpiText,
                ExportFmtIndex = _exportFmtIndex,
                ExportPngTransparent = _exportPngTransparent,
                ApplyTemplateAutoAddLabels = _layoutTplAutoAddLabels,
            };
            try
            {
                // Geometry uses the row tolerance, 0.1 when the text does not parse, and the
                // current picture sample. It is stored only when at least two figures come back,
                // and any exception leaves the template without geometry.
                double rr = ParseRowBandRelativeTolerance(_rowBandTolText, 0.1);
                var figGeom = LayoutTemplateGeometryService.Capture(
                    ShapePictureHelper.CollectPicturesForLayoutPatternInference(Application, _excludeNonPictures), rr,
                    out double refW, out double refH);
                if (figGeom != null && figGeom.Count >= 2)
                {
                    data.FigureGeometries = figGeom;
                    data.RefGroupWidthPt = refW;
                    data.RefGroupHeightPt = refH;
                }
            }
            catch { /* 无图或几何不可用 */ }

            return data;
        }

        /// <summary>
        /// 保存模板时根据模板名、排列方式、列数与当前选中图片推断行序文本。
        /// </summary>
        /// <param name="templateName">保存时填写的模板名，用于从名称中解析行序；可为 <c>null</c>。</param>
        private string InferRowPatternTextForTemplateSnapshot(string templateName = null)
        {
            // Falls back to 2 columns and a 0.1 relative tolerance when the texts do not parse.
            // Passing null as the explicit pattern lets resolution rely on the name, mode, columns
            // and current pictures.
            int cols = ParseInt(_colsText, 2);
            double tol = ParseRowBandRelativeTolerance(_rowBandTolText, 0.1);
            var sample = ShapePictureHelper.CollectPicturesForLayoutPatternInference(
                Application, _excludeNonPictures);
            return ImageArrangeService.ResolveRowPatternText(
                null, templateName, _arrangeIndex, cols, sample, tol);
        }

        private static void ApplyLegacyTemplateRowPatternFallback(
            ArrangeOptions o,
            LayoutTemplateData d,
            string templateName = null)
        {
            // Leaves any non-blank option pattern alone. Otherwise it resolves one from the stored
            // template fields only, passing no picture sample.
            if (o == null || d == null || !string.IsNullOrWhiteSpace(o.RowPatternText)) return;
            int mc = ParseInt(d.ColsText, 2);
            double tol = ParseRowBandRelativeTolerance(d.RowBandTolText, 0.1);
            o.RowPatternText = ImageArrangeService.ResolveRowPatternText(
                d.RowPatternText, templateName, d.ArrangeIndex, mc, null, tol);
        }
    }
}
