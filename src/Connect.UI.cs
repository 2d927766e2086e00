/*
 * Routes the Connect add-in's Ribbon button clicks to feature services and answers the Ribbon's
 * image, label, tip, language-dropdown and visibility callbacks. Most click handlers run their
 * work inside SafeExecute. It checks that the host Application exists and that the license allows
 * use, runs the action, then shows any pending appearance hint, or turns a thrown exception into a
 * message box. Many handlers call
 * GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation before the service call.
 * Small parse helpers turn Ribbon text into numbers with fallbacks and clamping, and module
 * visibility settings decide which groups the Ribbon shows, re-queried now and again after a short
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;
using NetOffice.Tools.Native;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;
using EVNERIA.Services.Schematic;
using EVNERIA.Services.SemParticleLab;

namespace EVNERIA
{
    public partial class Connect : IDTExtensibility2, NetOffice.OfficeApi.Native.IRibbonExtensibility
    {
        #region Layout, SEM scale and inset Ribbon handlers

        /// <summary>
        /// Reads the stored blank-layout mode on every click rather than caching it, so a mode
        /// saved elsewhere takes effect on the next click.
        /// </summary>
        public void OnBlankLayoutClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                BlankSlideLayoutMode mode = BlankSlideLayoutService.ReadMode();
                BlankSlideLayoutService.Apply(Application, mode);
            });
        }

        public void OnSemAddScaleBarClick(IRibbonControl control)
        {
            // Runs through SafeExecute with the default requireLicense of true, so an unlicensed
            // user gets the activation message and the dialog never opens.
            SafeExecute(() => { QuickScaleBarService.InsertWithDialog(Application); });
        }

        public void OnSemScaleFormatSettingsClick(IRibbonControl control)
        {
            SafeExecute(() => { QuickScaleBarService.ShowFormatSettingsDialog(Application); });
        }

        /// <summary>
        /// Capture has to run before OnSemScaleApplyClick, which reuses the scale bar and crop
        /// template stored here; the confirmation box appears only if capture returned normally,
        /// because an exception jumps to SafeExecute's catch instead.
        /// </summary>
        public void OnSemScaleCaptureClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                SemScaleReplicationService.CaptureFromSelection(Application);
                System.Windows.Forms.MessageBox.Show("已保存标尺与裁剪模板。\n可「套用标尺」：选中图时套用到选中图，未选中图时套用到本页全部电镜图。", "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            });
        }

        public void OnSemScaleApplyClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The service sets wholeSlide and returns count, and wholeSlide picks the message
                // wording: false reports count selected pictures, true reports count pictures on
                // the current slide, e.g. 3 with wholeSlide true gives the slide-wide text with 3
                // in it.
                int count = SemScaleReplicationService.ApplyToSelectionOrWholeSlide(Application, out bool wholeSlide);
                string message = wholeSlide
                    ? string.Format(CultureInfo.CurrentCulture, "已为本页 {0} 张电镜图套用标尺与裁剪。", count)
                    : string.Format(CultureInfo.CurrentCulture, "已为 {0} 张选中图片套用标尺与裁剪。", count);
                System.Windows.Forms.MessageBox.Show(message, "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            });
        }

        public void OnSemSyncScaleClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // With no active window, view or slide the handler returns quietly with no
                // message; the null-conditional chain keeps a missing window from throwing.
                if (Application.ActiveWindow?.View?.Slide == null)
                {
                    return;
                }

                // The cast expects View.Slide to be a PowerPoint Slide; any other object throws
                // InvalidCastException, which SafeExecute shows as an error box.
                QuickScaleBarService.SyncQuickScaleBarsToPictures((Slide)Application.ActiveWindow.View.Slide);
            });
        }

        public void OnSemImageCalibrateClick(IRibbonControl control)
        {
            SafeExecute(() => { SemSmartCalibrationService.CalibrateFromRibbon(Application); });
        }

        public void OnSemCloudCalibrateClick(IRibbonControl control)
        {
            SafeExecute(() => { SemSmartCalibrationService.CalibrateFromRibbon(Application); });
        }

        public void OnSemParticleLabSettingsClick(IRibbonControl control)
        {
            SafeExecute(() => { SemCloudCalibrationService.OpenSettings(); });
        }

        public void OnSemCalBarRelengthClick(IRibbonControl control)
        {
            SafeExecute(() => { QuickScaleBarService.ApplyCalibratedScaleTextToLineLength(Application); });
        }

        public void OnSemMeasureLengthClick(IRibbonControl control)
        {
            SafeExecute(() => { SemCalibratedMeasureService.MeasureLineLengthAndAnnotate(Application); });
        }

        public void OnSemMeasureDiameterClick(IRibbonControl control)
        {
            SafeExecute(() => { SemCalibratedMeasureService.MeasureEllipseDiametersAndAnnotate(Application); });
        }

        public void OnSemMeasureAngleClick(IRibbonControl control)
        {
            SafeExecute(() => { SemCalibratedMeasureService.MeasureAngleBetweenTwoLinesAndAnnotate(Application); });
        }

        public void OnSemParticleAnalysisClick(IRibbonControl control)
        {
            SafeExecute(() => { SemParticleAnalysisService.RunFromRibbon(Application); });
        }

        public void OnSemCloudParticleAnalysisClick(IRibbonControl control)
        {
            SafeExecute(() => { SemCloudParticleAnalysisService.RunFromRibbon(Application); });
        }

        /// <summary>
        /// Shares InsetFigureService.RunWithDialog with OnInsetExternalImageClick; the only
        /// difference between the two buttons is the boolean argument, true here and false there.
        /// </summary>
        public void OnInsetLocalMagnifyClick(IRibbonControl control)
        {
            SafeExecute(() => { InsetFigureService.RunWithDialog(Application, true); });
        }

        public void OnInsetSideSameClick(IRibbonControl control)
        {
            // The undo-entry call sits inside the same lambda as the service call, so a missing
            // host or license stop in SafeExecute skips both; false is passed as
            // RunSidePanelSameSizeMagnify's second argument.
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); InsetFigureService.RunSidePanelSameSizeMagnify(Application, false); });
        }

        public void OnInsetSideResampleClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); InsetFigureService.RunSidePanelResample(Application); });
        }

        public void OnInsetExternalImageClick(IRibbonControl control)
        {
            SafeExecute(() => { InsetFigureService.RunWithDialog(Application, false); });
        }

        public void OnInsetToggleDecorClick(IRibbonControl control)
        {
            SafeExecute(() => { InsetFigureService.ToggleDecorations(Application); });
        }

        public void OnInsetStyleOptionsClick(IRibbonControl control)
        {
            SafeExecute(() => { InsetFigureService.ShowStyleOptionsDialog(Application); });
        }

        public void OnInsetApplyStyleToSlideClick(IRibbonControl control)
        {
            SafeExecute(() => { InsetFigureService.ApplyDefaultStyleToDecorationsOnSlide(Application); });
        }

        #endregion

        #region Slide export Ribbon options

        /// <summary>
        /// Builds export options from the Ribbon-backed fields. DPI text that fails integer parsing
        /// in the current culture becomes 900, e.g. an empty box or "1,200" gives 900 while "600"
        /// gives 600; the PNG transparency flag is copied as is whatever format is chosen.
        /// </summary>
        private SlideCompositeExportOptions BuildSlideExportOptions()
        {
            int dpi = ParseInt(_exportDpiText, 900);
            SlideCompositeExportFormat fmt = MapSlideExportFormat(_exportFmtIndex);
            return new SlideCompositeExportOptions
            {
                Dpi = dpi,
                Format = fmt,
                PngTransparentBackground = _exportPngTransparent
            };
        }

        /// <summary>
        /// Index follows the export-format dropdown order with PNG at 0; any index outside 1 to 8,
        /// including negatives, maps to PNG.
        /// </summary>
        private static SlideCompositeExportFormat MapSlideExportFormat(int index)
        {
            switch (index)
            {
                case 1: return SlideCompositeExportFormat.Jpeg;
                case 2: return SlideCompositeExportFormat.Tiff;
                case 3: return SlideCompositeExportFormat.Bmp;
                case 4: return SlideCompositeExportFormat.Gif;
                case 5: return SlideCompositeExportFormat.Emf;
                case 6: return SlideCompositeExportFormat.Wmf;
                case 7: return SlideCompositeExportFormat.Pdf;
                case 8: return SlideCompositeExportFormat.Svg;
                default: return SlideCompositeExportFormat.Png;
            }
        }

        #endregion

        /// <summary>
        /// Guard for Ribbon actions, in a fixed order: host application, license, the action, then
        /// a one-shot appearance hint. Passing requireLicense false lets an action run without
        /// activation; passing showErrorDialog false makes an exception end here with no message at
        /// all.
        /// </summary>
        private void SafeExecute(System.Action action, bool requireLicense = true, bool showErrorDialog = true)
        {
            try
            {
                // Checked before the license so that a missing host is reported as such instead of
                // as a license prompt.
                if (Application == null)
                {
                    System.Windows.Forms.MessageBox.Show(OfficeHostRuntime.MissingApplicationMessage, "FireLorvara",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // An empty message from the license check is replaced by a default text in the
                // current UI language via UiLanguageStore.UiText, so the box never appears blank.
                if (requireLicense && !LicensePolicy.CanUseFeatures(out var msg))
                {
                    System.Windows.Forms.MessageBox.Show(
                        string.IsNullOrEmpty(msg) ? UiLanguageStore.UiText("当前无法使用该功能，请先完成注册激活。", "Please register or activate to continue.") : msg, "FireLorvara",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                action();
                // Reached only when action returns without throwing, so a failed action never
                // shows the hint; a true result shows appearanceHint in its own information box.
                if (OfficeThreeDHostCaps.TryConsumeAppearanceHint(out string appearanceHint))
                {
                    System.Windows.Forms.MessageBox.Show(appearanceHint, "FireLorvara",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Shows the outer message and, when the inner exception has non-blank text,
                // appends a blank line plus the inner type name and message, e.g. "outer text"
                // then "COMException: inner text"; only one level of nesting is added.
                string msg = ex.Message;
                if (ex.InnerException != null && !string.IsNullOrWhiteSpace(ex.InnerException.Message))
                {
                    msg += "\n\n" + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
                }

                // With no braces, only the MessageBox call depends on showErrorDialog; the
                // exception is caught either way.
                if (showErrorDialog)
                System.Windows.Forms.MessageBox.Show(
                    msg,
                    "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Integer parse in the current culture: surrounding spaces and a leading sign are
        /// accepted, but "2.5", null or an empty string all return fallback.
        /// </summary>
        private static int ParseInt(string s, int fallback)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out int v) ? v : fallback;
        }

        /// <summary>
        /// Current culture only, so the decimal separator has to match the user's locale; null or
        /// unparsable text returns fallback.
        /// </summary>
        private static float ParseFloat(string s, float fallback)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out float v) ? v : fallback;
        }

        /// <summary>
        /// Tries the invariant culture first so "1.5" reads as 1.5 under any locale, then the
        /// current culture so that "1,5" can still parse under a comma-decimal locale;
        /// NumberStyles.Float allows no group separators, so "1,5" fails the invariant attempt.
        /// </summary>
        private static float ParseFloatInv(string s, float fallback)
        {
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                return v;
            }

            return float.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v) ? v : fallback;
        }

        /// <summary>
        /// Current-culture double parse used by ParseSubfigureGapMmToCm; null, blank or invalid
        /// text returns fallback.
        /// </summary>
        private static double ParseDouble(string s, double fallback)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : fallback;
        }

        /// <summary>行聚类相对阈值合法值，非法返回 fallback；过小的数会导致一图成多行。</summary>
        private static double ParseRowBandRelativeTolerance(string text, double fallback)
        {
            // Blank or auto text uses the fallback, still clamped to the range 1e-4 to 0.98, so
            // even a bad fallback cannot leave that range.
            if (IsAutoRowBandToleranceText(text))
            {
                return Math.Max(1e-4, Math.Min(0.98, fallback));
            }

            // text is non-null here, because IsAutoRowBandToleranceText treats null and whitespace
            // as automatic.
            string t = text.Trim();

            // Same invariant-then-current order as ParseFloatInv, so "0.25" parses the same way
            // under every locale.
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                && !double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            {
                v = fallback;
            }

            // NaN, infinities (the invariant culture parses both), zero and negatives all fall
            // back. With fallback 0.1: "-0.2" gives 0.1, "5" parses but is clamped to 0.98, and
            // "0.00001" is clamped up to 1e-4.
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0)
            {
                v = fallback;
            }

            return Math.Max(1e-4, Math.Min(0.98, v));
        }

        /// <summary>
        /// 自动（默认）时取 0.1；自定义值则原样解析。
        /// </summary>
        private static double ResolveRowBandToleranceFromRibbonText(string text)
        {
            // Worked values: null or "auto" gives 0.1, "0.25" gives 0.25, and "2" gives 0.98 after
            // clamping.
            return ParseRowBandRelativeTolerance(text, 0.1);
        }

        private static bool IsAutoRowBandToleranceText(string text)
        {
            // Null, empty and whitespace-only text count as automatic.
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            string t = text.Trim();
            // Compares the trimmed text case-insensitively against the two automatic keywords; any
            // other word goes on to numeric parsing.
            return t.Equals("自动", StringComparison.OrdinalIgnoreCase)
                   || t.Equals("auto", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a gap in millimetres with the current culture and returns centimetres. "3" gives
        /// 0.3, blank text gives fallbackMm / 10, and a negative such as "-2" is replaced by
        /// fallbackMm, so with a fallback of 2 the result is 0.2.
        /// </summary>
        private static double ParseSubfigureGapMmToCm(string text, double fallbackMm)
        {
            // Whitespace-only text becomes null, which ParseDouble turns into fallbackMm.
            string t = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            double mm = ParseDouble(t, fallbackMm);
            if (mm < 0)
            {
                mm = fallbackMm;
            }

            return mm / 10.0;
        }

        #region IRibbonExtensibility

        /// <summary>
        /// Returns null for a missing control id or for any exception from the image provider, so
        /// the callback never throws back into the host and the control is simply shown without a
        /// picture.
        /// </summary>
        public object Ribbon_GetImage(IRibbonControl control)
        {
            try
            {
                string controlId = control?.Id;
                if (string.IsNullOrEmpty(controlId))
                {
                    return null;
                }

                return EVNERIA.UI.RibbonImageProvider.GetPictureForControl(controlId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Label, screen tip and super tip all look up by control id in RibbonLocalizedUi; a null
        /// control passes a null id through to that lookup.
        /// </summary>
        public string Ribbon_GetLocalizedLabel(IRibbonControl control)
        {
            return RibbonLocalizedUi.GetLabel(control?.Id);
        }

        public string Ribbon_GetLocalizedScreenTip(IRibbonControl control)
        {
            return RibbonLocalizedUi.GetScreenTip(control?.Id);
        }

        public string Ribbon_GetLocalizedSuperTip(IRibbonControl control)
        {
            return RibbonLocalizedUi.GetSuperTip(control?.Id);
        }

        /// <summary>
        /// The language dropdown has exactly two entries, which is why UiLanguage_GetItemLabel only
        /// needs to tell index 0 apart from every higher index.
        /// </summary>
        public int UiLanguage_GetItemCount(IRibbonControl control)
        {
            return 2;
        }

        public string UiLanguage_GetItemLabel(IRibbonControl control, int index)
        {
            // Index 0 is labelled Chinese and any index of 1 or more is labelled English.
            return index >= 1 ? "英文" : "中文";
        }

        public int UiLanguage_GetSelectedItemIndex(IRibbonControl control)
        {
            return UiLanguageStore.RibbonLanguageSelectedIndex;
        }

        /// <summary>
        /// Order matters: the choice is saved, localized Ribbon strings are reloaded, and only then
        /// is the Ribbon invalidated so every callback re-queries its text in the new language. The
        /// floating panel is refreshed last, and its exceptions are ignored because the language is
        /// already saved by then.
        /// </summary>
        public void UiLanguage_OnAction(IRibbonControl control, string selectedId, int selectedIndex)
        {
            UiLanguageStore.Save(UiLanguageStore.ParseRibbonLanguageIndex(selectedIndex));
            RibbonLocalizedUi.EnsureLoaded();
            // RibbonUi can be null before the Ribbon has loaded; in that case the invalidation is
            // skipped.
            RibbonUi?.Invalidate();
            try
            {
                FloatingPanelNotifySelection(Application);
            }
            catch
            {
            }
        }

        public bool WpsHost_GetVisible(IRibbonControl control)
        {
            // These controls are visible only when OfficeHostRuntime.IsWps is true.
            return OfficeHostRuntime.IsWps;
        }

        /// <summary>
        /// A control that belongs to a known module group takes that group's visibility; otherwise
        /// its own id is looked up. Settings are loaded from the store on every call, and any
        /// exception shows the control, so a failing settings store never hides a feature.
        /// </summary>
        public bool RibbonModule_GetVisible(IRibbonControl control)
        {
            try
            {
                string id = control?.Id;
                string groupId = RibbonModuleCatalog.ResolveParentGroupId(id);
                if (!string.IsNullOrEmpty(groupId))
                {
                    return RibbonModuleSettingsStore.Load().IsVisible(groupId);
                }

                return RibbonModuleSettingsStore.Load().IsVisible(id);
            }
            catch
            {
                return true;
            }
        }

        public void OnRibbonModuleSettingsClick(IRibbonControl control)
        {
            // Passes false for requireLicense, so module visibility can be changed without
            // activation. A cancelled dialog or a null result (GetValueOrDefault gives false)
            // leaves the stored settings untouched.
            SafeExecute(() =>
            {
                var dlg = new EVNERIA.UI.Wpf.RibbonModuleSettingsWindow(RibbonModuleSettingsStore.Load());
                if (!EVNERIA.UI.Wpf.WpfWindowHelper.ShowDialog(dlg, null).GetValueOrDefault())
                {
                    return;
                }

                RibbonModuleSettingsStore.Save(dlg.UserSettings);
                // Under WPS the settings are saved but the Ribbon is not invalidated; the message
                // asks the user to restart the host instead.
                if (OfficeHostRuntime.IsWps)
                {
                    System.Windows.Forms.MessageBox.Show("WPS 不会即时按勾选隐藏分组。请完全退出 WPS 演示后重新打开，功能区才会只保留勾选的模块。", "FireLorvara",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                // Visibility is invalidated immediately and then once more after the timer delay.
                InvalidateRibbonModuleVisibility();
                ScheduleRibbonImageRefresh();
            }, false);
        }

        /// <summary>
        /// Invalidates each catalog group id so its getVisible callback runs again, then the listed
        /// journal controls one by one; null descriptors and empty ids are skipped. Exceptions are
        /// ignored so that one failing id does not interrupt the caller.
        /// </summary>
        private void InvalidateRibbonModuleVisibility()
        {
            if (RibbonUi == null)
            {
                return;
            }

            try
            {
                foreach (RibbonModuleCatalog.RibbonModuleDescriptor module in RibbonModuleCatalog.GetAllGroups())
                {
                    if (!string.IsNullOrEmpty(module?.GroupId))
                    {
                        RibbonUi.InvalidateControl(module.GroupId);
                    }
                }

                RibbonUi.InvalidateControl("btnLayoutTpl");
                RibbonUi.InvalidateControl("chkJournalEnable");
                RibbonUi.InvalidateControl("ddJournal");
                RibbonUi.InvalidateControl("ddJournalWidth");
                RibbonUi.InvalidateControl("chkJournalCanvas");
                RibbonUi.InvalidateControl("btnJournalPreflight");
                RibbonUi.InvalidateControl("menuJournalLib");
                RibbonUi.InvalidateControl("menuJournalCompose");
                RibbonUi.InvalidateControl("bxJournalExtra");
            }
            catch
            {
            }
        }

        /// <summary>
        /// 隐藏/显示分组后，延迟再刷新一次功能区（约 120ms）。
        /// </summary>
        private void ScheduleRibbonImageRefresh()
        {
            try
            {
                // A WinForms timer ticks on the thread whose message loop created it, so the
                // delayed invalidation runs on the same UI thread as the Ribbon callbacks. The
                // tick stops and disposes the timer before doing anything else, so it fires only
                // once.
                var timer = new System.Windows.Forms.Timer { Interval = 120 };
                timer.Tick += (_, __) =>
                {
                    try
                    {
                        timer.Stop();
                        timer.Dispose();

                        InvalidateRibbonModuleVisibility();
                    }
                    catch
                    {
                        // If anything in the tick throws, Dispose is tried again so the timer does
                        // not keep firing every 120 ms.
                        try
                        {
                            timer.Dispose();
                        }
                        catch
                        {
                        }
                    }
                };
                timer.Start();
            }
            catch
            {
                // If the timer cannot be created or started, the extra invalidation runs
                // immediately instead, so the second refresh still happens once.
                InvalidateRibbonModuleVisibility();
            }
        }

        #endregion

        #region Arrow Ribbon handlers

        /// <summary>
        /// Each arrow handler starts a new undo entry before opening its dialog; this.Application
        /// is the same property written as Application in the other handlers.
        /// </summary>
        public void OnRingArrowClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(this.Application);
                RingArrowService.RunWithDialog(this.Application);
            });
        }

        public void OnLoopArrowClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(this.Application);
                SchematicLoopArrowService.RunWithDialog(this.Application);
            });
        }

        public void OnArcLineArrowClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(this.Application);
                SchematicArcLineArrowService.RunWithDialog(this.Application);
            });
        }

        public void OnSmartArrowClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(this.Application);
                SchematicSmartArrowService.RunWithDialog(this.Application);
            });
        }

        #endregion

        #region Schematic Ribbon handlers

        public void OnSchematicBlurClick(IRibbonControl control)
        {
            // The schematic and effect handlers below share one shape: SafeExecute with license
            // checking, the undo-entry call, then a single service call.
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunBlurDialog(Application); });
        }

        public void OnSchematicDofClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunDofDialog(Application); });
        }

        public void OnSchematicMaskBlurClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunMaskBlurDialog(Application, null); });
        }

        /// <summary>
        /// Alias button: delegating to OnSchematicMaskBlurClick gives it the same guard, undo entry
        /// and dialog, with null passed as RunMaskBlurDialog's second argument.
        /// </summary>
        public void OnSchematicMaskClick(IRibbonControl control)
        {
            OnSchematicMaskBlurClick(control);
        }

        public void OnSchematicEraserClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunEraserDialog(Application); });
        }

        public void OnSchematicPaintToolsClick(IRibbonControl control)
        {
            // This button always passes SchematicPaintToolKind.Dodge; no other tool kind is passed
            // anywhere in these handlers.
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunPaintToolsDialog(Application, SchematicPaintToolKind.Dodge); });
        }

        public void OnSchematicCropClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunCropDialog(Application); });
        }

        public void OnSchematicHueSaturationClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicProService.RunHueSaturationDialog(Application); });
        }

        public void OnSchematicColorBalanceClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicProService.RunColorBalanceDialog(Application); });
        }

        public void OnSchematicCalloutClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicCalloutService.RunWithDialog(Application); });
        }

        public void OnSchematicModuleFrameClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicModuleFrameService.RunWithDialog(Application); });
        }

        public void OnSchematicLegendClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicLegendService.RunWithDialog(Application); });
        }

        public void OnSchematicStepBadgeClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicStepBadgeService.RunWithDialog(Application); });
        }

        public void OnSchematicHighlightRingClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                // Run returns the number of rings added; a result of zero or less is turned into
                // an InvalidOperationException so that SafeExecute shows a failure box instead of
                // nothing happening. false is passed as Run's second argument.
                int n = SchematicHighlightRingService.Run(Application, false);
                if (n <= 0)
                {
                    throw new InvalidOperationException("未能添加高亮圈。");
                }
            });
        }

        public void OnSchematicConnectorClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicConnectorService.RunWithDialog(Application); });
        }

        public void OnSchematicArrowLibraryClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                // Opens the arrow library browser after the undo entry; no dialog result is
                // checked here.
                SchematicArrowLibraryService.RunBrowse(Application);
            });
        }

        #endregion

        #region Visual effect Ribbon handlers

        public void OnSchematicLoupeClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunLoupeDialog(Application); });
        }

        public void OnSchematicInsetClick(IRibbonControl control)
        {
            // Calls InsetFigureService's callout magnify path rather than SchematicFxService,
            // unlike the neighbouring effect buttons, while keeping the same guard and undo-entry
            // step.
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); InsetFigureService.RunCalloutLocalMagnifyWithDialog(Application); });
        }

        public void OnSchematicEmphasisClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunEmphasisZoomDialog(Application); });
        }

        public void OnSchematicVignetteClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunVignetteDialog(Application); });
        }

        public void OnSchematicSoftFxClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunSoftFxDialog(Application); });
        }

        /// <summary>软焦点窗口功能已取消，功能区隐藏对应按钮。</summary>
        public bool SchematicSoftFx_GetVisible(IRibbonControl control) => false;

        public void OnSchematicMotionBlurClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunMotionBlurDialog(Application); });
        }

        public void OnSchematicNoiseClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunNoiseDialog(Application); });
        }

        public void OnSchematicLightPathClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicLightPathService.RunDialog(Application); });
        }

        public void OnSchematicCoverCanvasClick(IRibbonControl control)
        {
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicFxService.RunCoverCanvasDialog(Application); });
        }

        public void OnSchematicBlendInvertClick(IRibbonControl control)
        {
            // Invert runs directly, without opening a dialog as the surrounding handlers do.
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicBlendService.Invert(Application); });
        }

        public void OnSchematicBlendOpacityClick(IRibbonControl control)
        {
            // ShowBlendPanel receives null as its second argument.
            SafeExecute(() => { GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application); SchematicBlendService.ShowBlendPanel(Application, null); });
        }

        #endregion
    }
}
