/*
 * Connects PowerPoint ribbon buttons to license handling, metafile and picture import,
 * vector-shape tools and picture restore and export in the service layer. Most click handlers wrap
 * their work in SafeExecute with a requireLicense flag. Slide-changing commands first call
 * TryStartNewUndoEntryBeforeRibbonOperation, then a service, then show a message box built from
 * the counts the service returns. License code keeps three System.Threading.Timer fields: a
 * twelve-hourly label refresh, a background revalidation timed from the stored last-check time,
 * and a one-shot welcome prompt. Each timer callback hands its ribbon or UI work to
 * PostToRibbonOrDirect. The import paths share BuildOriginImportPostContext, so options saved in
 * PictureImportStore and the ribbon's arrange settings shape every import.
 */
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Win32;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;
using NetOffice.OfficeApi.Native;
using NetOffice.Tools;
using NetOffice.Tools.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PptApp = Microsoft.Office.Interop.PowerPoint.Application;
using PptList = Microsoft.Office.Interop.PowerPoint.Shape;
using PptSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA
{
    #region 插件主体
    public partial class Connect : NetOffice.Tools.Native.IDTExtensibility2, NetOffice.OfficeApi.Native.IRibbonExtensibility
    {
        /// <summary>Ribbon 左右/上下/尺寸 id → Service mode。</summary>
        private static bool TryMapLayerReorderSmartMode(string controlId, out Services.LayerReorderSmartMode mode)
        {
            // An out parameter must be assigned on every path, so it is set before the switch. An
            // unknown id returns false but leaves mode as PositionLeftToRight, so callers must
            // check the return value and not the mode.
            mode = Services.LayerReorderSmartMode.PositionLeftToRight;
            switch (controlId)
            {
                // Exactly four control ids are recognised, and the match is case-sensitive. Any
                // other id, including null, falls to the default branch.
                case "btnLayerReorderLeftRight":
                    mode = Services.LayerReorderSmartMode.PositionLeftToRight;
                    return true;
                case "btnLayerReorderTopBottom":
                    mode = Services.LayerReorderSmartMode.PositionTopToBottom;
                    return true;
                case "btnLayerReorderSizeAsc":
                    mode = Services.LayerReorderSmartMode.SizeSmallToLarge;
                    return true;
                case "btnLayerReorderSizeDesc":
                    mode = Services.LayerReorderSmartMode.SizeLargeToSmall;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>动态 Ribbon：授权状态文案。</summary>
        public string LicenseStatus_GetLabel(NetOffice.OfficeApi.IRibbonControl control)
        {
            // Nothing is cached here: each time the ribbon asks for this label, the text is read
            // from LicensePolicy again. Invalidating the control is what makes a new status
            // appear.
            return Services.LicensePolicy.GetRibbonStatusLabel();
        }

        public void OnLicenseRegisterClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            // Unlike most handlers, this one does not go through SafeExecute. An exception goes
            // only to the license diagnostic log and no message box is shown.
            try
            {
                Services.WpfApplicationHost.Ensure();
                // ShowDialog blocks until the registration window closes. Only after that are the
                // feature gate refreshed and the label invalidated.
                UI.Wpf.WpfWindowHelper.ShowDialog(new UI.Wpf.LicenseRegistrationWindow(), Application, null);
                // The feature gate is refreshed before the label is invalidated. When the ribbon
                // queries the label again, it then sees the state left by the registration window.
                Services.LicensePolicy.RefreshFeatureGate();
                RibbonUi?.InvalidateControl("lblLicenseStatus");
            }
            catch (Exception ex)
            {
                Services.LicenseDiagnosticLog.WriteException("open license window", ex);
            }
        }

        internal void ScheduleLicenseRibbonRefresh()
        {
            try
            {
                // Disposing the old timer before creating a new one keeps repeated calls from
                // stacking up several refresh timers.
                _licenseRibbonRefreshTimer?.Dispose();
                // The first tick comes twelve hours after scheduling and then every twelve hours.
                // System.Threading.Timer runs the callback on a thread-pool thread, which is why
                // the invalidation goes through PostToRibbonOrDirect.
                _licenseRibbonRefreshTimer = new System.Threading.Timer(_ =>
                {
                    // An exception thrown on a timer thread is swallowed here and cannot reach the
                    // host. The next tick simply tries again.
                    try
                    {
                        PostToRibbonOrDirect(delegate
                        {
                            RibbonUi?.InvalidateControl("lblLicenseStatus");
                        });
                    }
                    catch
                    {
                    }
                }, null, TimeSpan.FromHours(12), TimeSpan.FromHours(12));
            }
            catch
            {
            }

            // Background validation is always scheduled, even if creating the refresh timer
            // failed, because the empty catch above lets control reach this call.
            ScheduleBackgroundLicenseValidation();
        }

        /// <summary>按上次校验时间错开后台授权校验。</summary>
        private void ScheduleBackgroundLicenseValidation()
        {
            try
            {
                // In development-bypass mode no revalidation timer is created. A timer left from
                // an earlier call is not disposed on this path.
                if (Services.LicensePolicy.IsDevelopmentBypass)
                    return;

                _licenseBackgroundValidationTimer?.Dispose();
                // The first run is set by the stored last-check time, while later runs repeat at
                // the fixed interval computed on the next line.
                var delay = ComputeLicenseBackgroundDueDelay();
                // The interval is at least one day. A setting of zero or a negative number becomes
                // one day, so the timer never gets a zero period.
                var interval = TimeSpan.FromDays(Math.Max(1, Services.LicenseApiSettings.RevalidateAfterDays));
                // Each tick runs the periodic validation, then asks the ribbon to re-read the
                // status label. The label then reflects whatever the validation changed.
                _licenseBackgroundValidationTimer = new System.Threading.Timer(_ =>
                {
                    try
                    {
                        Services.LicensePolicy.TryBackgroundPeriodicValidation();
                        PostToRibbonOrDirect(delegate
                        {
                            RibbonUi?.InvalidateControl("lblLicenseStatus");
                        });
                    }
                    catch
                    {
                    }
                }, null, delay, interval);
            }
            catch
            {
            }
        }

        private static TimeSpan ComputeLicenseBackgroundDueDelay()
        {
            try
            {
                // The same floor of one day applies here. The first run and the repeat interval
                // therefore use the same number of days.
                var graceDays = Math.Max(1, Services.LicenseApiSettings.RevalidateAfterDays);
                var state = Services.LicenseStateStore.Load();
                DateTime? anchor = null;
                // LastValidatedUtc takes priority over LastTrialSyncUtc. The trial sync time is
                // used only when no full validation has ever been recorded.
                if (state.LastValidatedUtc.HasValue)
                    anchor = state.LastValidatedUtc;
                else if (state.LastTrialSyncUtc.HasValue)
                    anchor = state.LastTrialSyncUtc;

                if (anchor.HasValue)
                {
                    // Example: the last validation was two days ago and the grace period is seven
                    // days, so due is about five days and is returned as the first delay. If the
                    // grace period has already passed, due is zero or negative and is not
                    // returned.
                    var due = anchor.Value.AddDays(graceDays) - DateTime.UtcNow;
                    // Any delay of five minutes or less, including an overdue negative value,
                    // falls through to the five-minute default. The first check never fires sooner
                    // than five minutes after scheduling.
                    if (due > TimeSpan.FromMinutes(5))
                        return due;
                }
            }
            catch
            {
            }

            // This default also covers three other cases: no stored anchor time, a failure to load
            // the state, and a due time that is too near or already past.
            return TimeSpan.FromMinutes(5);
        }

        internal void ScheduleCommunityWelcomePrompt()
        {
            try
            {
                // The prompt is not scheduled at all once a shown time has been stored. The
                // TryShow…Once service call carries its own guard as well.
                if (Services.LicenseStateStore.Load().CommunityWelcomeShownUtc.HasValue)
                    return;

                _communityWelcomeTimer?.Dispose();
                // This is a one-shot timer: the due time is 2.5 seconds and the period is
                // Timeout.InfiniteTimeSpan, so it never repeats.
                _communityWelcomeTimer = new System.Threading.Timer(_ =>
                {
                    try
                    {
                        // The callback disposes its own timer and clears the field. A later
                        // ScheduleCommunityWelcomePrompt call therefore starts from a null field.
                        _communityWelcomeTimer?.Dispose();
                        _communityWelcomeTimer = null;
                        PostToRibbonOrDirect(delegate
                        {
                            Services.WeChatGroupQrPrompt.TryShowCommunityWelcomeOnce();
                        });
                    }
                    catch
                    {
                    }
                }, null, TimeSpan.FromSeconds(2.5), Timeout.InfiniteTimeSpan);
            }
            catch
            {
            }
        }

        public void OnLiteratureFigureToPptClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // The undo entry is started before the service edits the slide. The import then
                // forms a separate step in PowerPoint's undo history.
                Services.GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                // The service's Run returns the text shown in the message box. Its result is
                // therefore reported to the user as-is.
                System.Windows.Forms.MessageBox.Show(
                    Services.Ai.LiteratureFigureToPptService.Run(Application),
                    Services.ProductBrand.Caption("文献图"),
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }, requireLicense: true);
        }

        public void OnAiSettingsClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // Only the settings dialog opens here. The slide is not touched, so no undo entry
                // is started.
                Services.Ai.LiteratureFigureToPptService.ShowSettingsDialog(null);
            }, requireLicense: true);
        }

        public void On3DMaterialLibraryClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                Services.GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                Services.Shape3D.Shape3DMaterialLibraryService.RunWithDialog(Application);
            }, requireLicense: true);
        }

        public void On3DOfflineRenderClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                Services.GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                Services.Shape3D.Offline.OfflineRenderService.RunWithDialog(Application);
            }, requireLicense: true);
        }

        Services.OriginImportPostContext BuildOriginImportPostContext()
        {
            // Both arguments are null, so the arrange options come only from the ribbon's current
            // state. Every import path then shares the same width and margin values.
            var arrangeOpts = BuildArrangeOptionsFromRibbon(null, null);
            var optsEarly = Services.PictureImportStore.LoadOrDefault();
            // The journal width and left outset are always copied, whether or not arranging is
            // enabled. The EMF messages later use JournalMaxWidthCm > 0 to decide whether to
            // mention the width.
            var post = new Services.OriginImportPostContext
            {
                JournalMaxWidthCm = arrangeOpts.MaxGroupWidthCm,
                JournalLeftOutsetPt = arrangeOpts.MaxGroupWidthFitLeftMarginPt
            };

            // ArrangeAfter is set only when the general after-import flag or the one-click flag is
            // on. Otherwise it keeps the default from the initializer.
            if (optsEarly.ArrangeAfterImport || optsEarly.OriginOneClickArrangeAfter)
                post.ArrangeAfter = arrangeOpts;

            return post;
        }

        public void OnOriginOneClickClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // The one-click button and OnImportOriginPresetClick both run the same preset
                // import.
                RunOriginPresetEmfImport();
            }, requireLicense: true);
        }

        public void OnOriginSelectTextClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // SelectByKind returns the number of shapes selected and, through cnt, the number
                // that matched. ShowOriginSelectDone compares the two.
                int cnt;
                ShowOriginSelectDone(Services.OriginVectorToolsService.SelectByKind(Application, Services.OriginVectorToolsService.OriginSelectKind.TextOnly, out cnt), cnt);
            }, requireLicense: true);
        }

        public void OnOriginSelectLinesClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                int cnt;
                ShowOriginSelectDone(Services.OriginVectorToolsService.SelectByKind(Application, Services.OriginVectorToolsService.OriginSelectKind.LinesOnly, out cnt), cnt);
            }, requireLicense: true);
        }

        public void OnOriginSelectSameFillClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                int cnt;
                ShowOriginSelectDone(Services.OriginVectorToolsService.SelectByKind(Application, Services.OriginVectorToolsService.OriginSelectKind.SameFillColor, out cnt), cnt);
            }, requireLicense: true);
        }

        public void OnOriginSelectSameLineClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                int cnt;
                ShowOriginSelectDone(Services.OriginVectorToolsService.SelectByKind(Application, Services.OriginVectorToolsService.OriginSelectKind.SameLineColor, out cnt), cnt);
            }, requireLicense: true);
        }

        public void OnOriginStyleBatchClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // TryShow returning false, as when the dialog is cancelled, ends the command
                // without any change or message.
                if (!UI.OriginStyleBatchForm.TryShow(null, out var req))
                    return;

                // One text fragment is added for each enabled option, in the order font, size,
                // line width. If no option is ticked, the list stays empty and the message names
                // no changes.
                var parts = new System.Collections.Generic.List<string>();
                if (req.ApplyFont)
                {
                    // Each Apply… call returns the number of places it changed, and that number
                    // goes into the summary.
                    var n = Services.OriginVectorToolsService.ApplyFontToTextInSelection(Application, req.FontName);
                    parts.Add($"字体 {n} 处");
                }

                if (req.ApplyFontSize)
                {
                    var n = Services.OriginVectorToolsService.ApplyFontSizeToTextInSelection(Application, req.FontSizePt);
                    parts.Add($"字号 {n} 处");
                }

                if (req.ApplyLineWeight)
                {
                    var n = Services.OriginVectorToolsService.ApplyLineWidthToLinesInSelection(Application, req.LineWeightPt);
                    parts.Add($"线宽 {n} 处");
                }

                System.Windows.Forms.MessageBox.Show("已更新：" + string.Join("，", parts), "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }, requireLicense: true);
        }

        public void OnOriginReplaceFontClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            // This button has no behaviour of its own and opens the same batch style dialog.
            OnOriginStyleBatchClick(control);
        }

        public void OnOriginMergeAxisTitlesClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // The casts assume the active window's view holds a slide. Otherwise the cast
                // throws inside SafeExecute before anything is changed.
                var app = (PptApp)Application;
                var slide = (PptSlide)app.ActiveWindow.View.Slide;
                var ctx = Services.ShapePictureHelper.CollectSelectedShapes(Application);
                // Empty selection throws, so the message reaches the user through SafeExecute
                // rather than a result dialog.
                if (ctx.Count == 0)
                    throw new InvalidOperationException("请先选中 Origin 图或组合。");

                Services.GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);

                // The fragment count is read before merging, because merging changes the shapes.
                // The count is used only to choose the message when nothing merged.
                var peekCount = Services.OriginAxisTitleMergeService.PeekAxisTitleFragmentCount(ctx);
                var merged = Services.OriginAxisTitleMergeService.MergeAxisTitlesOnSlide(slide, ctx);
                // Layout finalisation runs after the merge, on the same shape list, so it works on
                // the merged titles.
                Services.OriginAxisTitleMergeService.FinalizeImportedAxisTitleLayoutOnShapes(slide, ctx);

                string msg;
                // Example: merged 0 and peekCount 3 gives the "could not merge" text showing 3.
                // Merged 0 and peekCount 1 gives the "nothing to merge" text. Any merged count of
                // 1 or more gives the success text.
                if (merged > 0)
                {
                    msg = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        "已合并 {0} 组坐标轴标题（横轴/纵轴各至多 1 组；仅碎裂的多文本框会合并）。请检查文字与上标是否正确。",
                        merged);
                }
                else if (peekCount >= 2)
                {
                    // The format string uses only placeholder {1}. merged fills slot {0} and does
                    // not appear in the text; the second argument, peekCount, is what is shown.
                    msg = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        "未能合并坐标轴标题（已识别 {1} 个标题相关文本框）。请尝试只选中横轴或纵轴标题碎片后重试。",
                        merged,
                        peekCount);
                }
                else
                {
                    msg = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        "未检测到可合并的坐标轴标题碎片（需至少 2 个可编辑文本框）。请使用「导入 EMF（打散）」或一键 Origin。若图已被打散，请按 Ctrl+Z 撤销后重试。当前识别到 {1} 个。",
                        merged,
                        peekCount);
                }

                // The icon follows the same test as the text: information when something merged,
                // warning otherwise.
                System.Windows.Forms.MessageBox.Show(
                    msg,
                    "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    merged > 0 ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
            }, requireLicense: true);
        }

        /// <summary>纵轴标题相对刻度列回中。</summary>
        public void OnOriginRepairYAxisTitleClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            // This uses the same active-slide and selection checks as the axis-title merge above.
            SafeExecute(delegate
            {
                var app = (PptApp)Application;
                var slide = (PptSlide)app.ActiveWindow.View.Slide;
                var ctx = Services.ShapePictureHelper.CollectSelectedShapes(Application);
                if (ctx.Count == 0)
                    throw new InvalidOperationException("请先选中 Origin 图或组合。");

                Services.GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);

                // The service returns a success flag and a detail string. Both branches of the
                // message append the detail.
                var (ok, detail) = Services.OriginAxisTitleMergeService.ForceRepairVerticalAxisTitleOnShapes(slide, ctx);
                System.Windows.Forms.MessageBox.Show(
                    ok ? "纵轴标题已按刻度列回中。\n" + detail : "未能完全对齐，请检查是否已合并纵轴标题。\n" + detail,
                    "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    ok ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
            }, requireLicense: true);
        }

        public void OnOriginOutlineTextCheckClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // This check runs with requireLicense false, unlike the other vector tools.
                Services.OriginVectorToolsService.ShowOutlinedTextCheckDialog(Application);
            }, requireLicense: false);
        }

        public void OnOriginPasteVectorClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                var opts = Services.PictureImportStore.LoadOrDefault();
                // The combine mode is the saved default. RunEmfFileImport writes that default, so
                // the last EMF import button used decides how pastes are split.
                var combine = opts.DefaultEmfCombineMode;
                var post = BuildOriginImportPostContext();
                // The kind is read before pasting and is used only for the message label.
                var kind = Services.PictureImportService.DetectClipboardPasteKind();
                var n = Services.PictureImportService.PasteSmartFromClipboard(Application, opts, combine, post);
                // Example: bitmap content gives "位图" whatever the combine mode. Vector content
                // gives the group or broken-apart label from DefaultEmfCombineMode.
                var hint = kind == Services.PictureImportService.ClipboardPasteKind.Bitmap
                    ? "位图"
                    : combine == Services.EmfImportCombineMode.Group ? "矢量·图元" : "矢量·打散";
                System.Windows.Forms.MessageBox.Show(
                    string.Format(System.Globalization.CultureInfo.CurrentCulture, "已从剪贴板粘贴（{0}），幻灯片上 {1} 个对象。", hint, n),
                    "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }, requireLicense: true);
        }

        static void ShowOriginSelectDone(int count, int matched = 0)
        {
            string msg;
            // The two-count text appears only when the matched count was given and differs from
            // the selected count. Example: 3 selected of 5 matched shows both numbers; 5 of 5, or
            // a matched count of 0, shows only the count.
            if (matched > 0 && matched != count)
                msg = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    "已选中 {0} 个形状（范围内匹配 {1} 个）。若少于匹配数，请确认已打散并在组合内操作。",
                    count, matched);
            else
                msg = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "已选中 {0} 个形状。",
                count);
            System.Windows.Forms.MessageBox.Show(
                msg,
                "FireLorvara",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }

        public void OnPictureBatchCropClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                Services.GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                // The two batch-crop buttons differ only in the useTialCategory flag passed to the
                // same dialog.
                Services.PictureBatchCropService.RunDialog(Application, useTialCategory: false);
            }, requireLicense: true);
        }

        public void OnSemPictureBatchCropClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                Services.GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                Services.PictureBatchCropService.RunDialog(Application, useTialCategory: true);
            }, requireLicense: true);
        }

        public void OnImportPicturesClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                RunPictureFileImport();
            }, requireLicense: true);
        }

        public void OnImportPictureFolderClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                RunPictureFolderImport();
            }, requireLicense: true);
        }

        public void OnImportPictureOptionsClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                var current = Services.PictureImportStore.LoadOrDefault();
                // The dialog result is discarded. Any saving of options is left to the window
                // itself.
                UI.Wpf.PictureImportOptionsWindow.TryShow(null, current, Application, out _);
            }, requireLicense: false);
        }

        public void OnImportOriginPresetClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                RunOriginPresetEmfImport();
            }, requireLicense: true);
        }

        public void OnImportEmfSeparateClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                RunEmfFileImport(Services.EmfImportCombineMode.Separate);
            }, requireLicense: true);
        }

        public void OnImportEmfGroupClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                RunEmfFileImport(Services.EmfImportCombineMode.Group);
            }, requireLicense: true);
        }

        internal void RunOriginPresetEmfImport()
        {
            var opts = Services.PictureImportStore.LoadOrDefault();
            // The preset is applied only to this loaded copy. Nothing here calls Save, so the
            // stored options stay unchanged.
            opts.ApplyOriginImportPreset();

            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Origin 预设导入（EMF/WMF）";
                dialog.Filter = Services.PictureImportService.GetVectorMetafileOpenFileFilter();
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;

                // A cancelled dialog or an empty file list ends the command silently.
                if (dialog.ShowDialog() != DialogResult.OK || dialog.FileNames == null || dialog.FileNames.Length == 0)
                    return;

                // The post context is built only after files are chosen, so it reflects the ribbon
                // settings at that moment.
                var post = BuildOriginImportPostContext();
                var count = Services.OriginImportWorkflowService.RunOneClickImportFromFiles(Application, dialog.FileNames, opts, post);
                // A zero or negative count ends the command without a completion message.
                if (count <= 0)
                    return;

                // The width uses the 0.## format. Example: 17.5 shows as "17.5" and 18 shows as
                // "18"; a width of zero or less adds no hint.
                var journalHint = post.JournalMaxWidthCm > 0
                    ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "；已收拢至版心宽约 {0:0.##} cm", post.JournalMaxWidthCm)
                    : string.Empty;

                System.Windows.Forms.MessageBox.Show(
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        "Origin 预设导入完成：{0} 个对象（打散+图文同缩{1}）。",
                        count,
                        journalHint),
                    "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        void RunPictureFileImport()
        {
            var opts = Services.PictureImportStore.LoadOrDefault();

            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "导入图片到当前幻灯片";
                dialog.Filter = Services.PictureImportService.GetOpenFileFilter();
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;

                if (dialog.ShowDialog() != DialogResult.OK || dialog.FileNames == null || dialog.FileNames.Length == 0)
                    return;

                // Selected files can mix bitmaps and metafiles. RunMixedImport sorts out which
                // count goes into which message.
                RunMixedImport(dialog.FileNames, opts);
            }
        }

        void RunPictureFolderImport()
        {
            var opts = Services.PictureImportStore.LoadOrDefault();

            using (var folderDialog = new FolderBrowserDialog())
            {
                // The dialog text states that subfolders are not scanned. Only the chosen folder's
                // own files are collected.
                folderDialog.Description = "选择包含图片或 EMF/WMF 的文件夹（不扫描子文件夹）";
                folderDialog.ShowNewFolderButton = false;

                if (folderDialog.ShowDialog() != DialogResult.OK || string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
                    return;

                // SortByFileName from the saved options decides the order of the collected paths,
                // and so the order of insertion.
                var paths = Services.PictureImportService.CollectImportPathsFromFolder(folderDialog.SelectedPath, opts.SortByFileName);

                // An empty result gets an explicit message, unlike the file-picker path, where a
                // cancelled dialog is silent.
                if (paths.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "该文件夹内未找到支持的图片或 EMF/WMF 文件。",
                        "FireLorvara",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                RunMixedImport(paths, opts);
            }
        }

        void RunMixedImport(IReadOnlyList<string> filePaths, Services.PictureImportOptions opts)
        {
            var post = BuildOriginImportPostContext();
            // Arrange options are passed only when ArrangeAfterImport is on; otherwise null is
            // passed. The post context built above carries its own ArrangeAfter setting.
            Services.ArrangeOptions arrangeOpts = opts.ArrangeAfterImport ? BuildArrangeOptionsFromRibbon(null, null) : null;

            // The service returns two counts, one for bitmaps and one for EMF/WMF vector objects.
            // These decide which completion message is shown.
            var (raster, emf) = Services.PictureImportService.ImportMixedFilesToActiveSlide(
                Application,
                filePaths,
                opts,
                arrangeOpts,
                opts.DefaultEmfCombineMode,
                post);
            // Only when both counts are positive does the combined message show. A vector-only
            // import goes to the EMF message and everything else to the bitmap message, including
            // zero of both, which reports zero images.
            if (raster > 0 && emf > 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    string.Format(System.Globalization.CultureInfo.CurrentCulture, "已成功导入 {0} 张位图、{1} 个矢量对象（EMF/WMF）。", raster, emf),
                    "FireLorvara",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            else if (emf > 0)
            {
                // A file count of 0 and a null shape list are passed because this path has no
                // top-level list.
                ShowEmfImportDoneMessage(emf, 0, null, opts.DefaultEmfCombineMode, opts.EmfGroupForScaleAfterBreakApart, post);
            }
            else
            {
                ShowImportDoneMessage(raster);
            }
        }

        void RunEmfFileImport(Services.EmfImportCombineMode combineMode)
        {
            var opts = Services.PictureImportStore.LoadOrDefault();
            // The chosen mode is saved before the file dialog opens, so it stays even if the user
            // cancels. Smart paste and mixed import later read this saved default.
            opts.DefaultEmfCombineMode = combineMode;
            Services.PictureImportStore.Save(opts);

            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = combineMode == Services.EmfImportCombineMode.Group
                    ? "导入 EMF（保持图元/组合）"
                    : "导入 EMF（打散为可编辑元素）";
                dialog.Filter = Services.PictureImportService.GetVectorMetafileOpenFileFilter();
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;

                if (dialog.ShowDialog() != DialogResult.OK || dialog.FileNames == null || dialog.FileNames.Length == 0)
                    return;

                var post = BuildOriginImportPostContext();
                // This list is handed to the workflow service. The completion message then reads
                // it to check whether each file ended up as one font-sync group.
                var topLevel = new System.Collections.Generic.List<PptList>();
                var importedCount = Services.OriginImportWorkflowService.RunFileImportWithPostProcess(
                    Application,
                    dialog.FileNames,
                    opts,
                    combineMode,
                    post,
                    topLevel);
                if (importedCount <= 0)
                    return;

                // The file count passed is the number of chosen files.
                // IsEmfSeparateImportFullyGrouped compares it with the number of top-level shapes.
                ShowEmfImportDoneMessage(importedCount, dialog.FileNames.Length, topLevel, combineMode, opts.EmfGroupForScaleAfterBreakApart, post);
            }
        }

        static void ShowImportDoneMessage(int count)
        {
            System.Windows.Forms.MessageBox.Show(
                string.Format(System.Globalization.CultureInfo.CurrentCulture, "已成功导入 {0} 张图片。", count),
                "FireLorvara",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }

        static void ShowEmfImportDoneMessage(
            int shapeCount,
            int fileCount,
            IReadOnlyList<PptList> topLevelShapes,
            Services.EmfImportCombineMode combineMode,
            bool emfGroupForScaleAfterBreakApart,
            Services.OriginImportPostContext postContext = null)
        {
            string modeText;
            // The checks run in order: group mode, then whether grouping after break-apart is off,
            // then whether grouping actually succeeded. The last branch reports that break-apart
            // grouping did not fully succeed.
            if (combineMode == Services.EmfImportCombineMode.Group)
                modeText = "图元（直接插入，未打散）";
            else if (!emfGroupForScaleAfterBreakApart)
                modeText = "可编辑元素（未组合，需手动选中后点「图文同缩」）";
            else if (IsEmfSeparateImportFullyGrouped(fileCount, topLevelShapes))
                modeText = "可编辑元素，已组合并启用图文同缩";
            else
                modeText = "可编辑元素（组合未成功，元素仍散落；请全选后点「图文同缩」，或改用「保持图元」导入）";

            // The width hint appears only for a separate (non-group) import with a positive
            // journal width and a fully grouped result. A group-mode import never shows it.
            var journalHint = combineMode != Services.EmfImportCombineMode.Group
                && postContext != null
                && postContext.JournalMaxWidthCm > 0
                && IsEmfSeparateImportFullyGrouped(fileCount, topLevelShapes)
                    ? string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        "；已按版心宽约 {0:0.##} cm 收拢",
                        postContext.JournalMaxWidthCm)
                    : string.Empty;

            System.Windows.Forms.MessageBox.Show(
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    "已成功导入 EMF（{0}{1}），幻灯片上 {2} 个对象。",
                    modeText,
                    journalHint,
                    shapeCount),
                "FireLorvara",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }

        static bool IsEmfSeparateImportFullyGrouped(int fileCount, IReadOnlyList<PptList> topLevelShapes)
        {
            // A null or empty shape list counts as not grouped. This is what happens when
            // RunMixedImport passes null.
            if (topLevelShapes == null || topLevelShapes.Count == 0)
                return false;

            // With no known file count, the result counts as grouped only if there is exactly one
            // top-level shape and it is a font-sync group.
            if (fileCount <= 0)
                return topLevelShapes.Count == 1 && Services.GroupScaleFontSyncService.IsFontSyncGroup(topLevelShapes[0]);

            // Example: three files must give exactly three top-level shapes. Two or four shapes
            // return false before any shape is checked.
            if (topLevelShapes.Count != fileCount)
                return false;

            // Every shape must be a font-sync group. One plain shape is enough to return false.
            for (var i = 0; i < topLevelShapes.Count; i++)
            {
                if (!Services.GroupScaleFontSyncService.IsFontSyncGroup(topLevelShapes[i]))
                    return false;
            }

            return true;
        }

        public void OnPictureVaultBrowseClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // Only one browser form is kept. A new one is made when none exists or the old one
                // has been disposed.
                if (_pictureVaultBrowserForm == null || _pictureVaultBrowserForm.IsDisposed)
                {
                    _pictureVaultBrowserForm = new UI.PictureVaultBrowserForm(Application);
                    // Clearing the field on close means the next click builds a fresh form instead
                    // of reusing a closed one.
                    _pictureVaultBrowserForm.FormClosed += delegate
                    {
                        _pictureVaultBrowserForm = null;
                    };
                }

                // Show followed by BringToFront raises a form that is already open instead of
                // opening a second one.
                _pictureVaultBrowserForm.Show();
                _pictureVaultBrowserForm.BringToFront();
                try
                {
                    // A failure to activate the form is ignored, because the form is already shown
                    // and raised by then.
                    _pictureVaultBrowserForm.Activate();
                }
                catch
                {
                }
            }, requireLicense: false);
        }

        public void OnPictureRestoreOriginClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // On success the hint is shown as information. On failure a non-empty hint is
                // shown as a warning. An empty hint shows nothing in either case.
                if (Services.PictureRestoreService.TryRestoreSelectedToOrigin(Application, out var hint))
                {
                    if (!string.IsNullOrEmpty(hint))
                        System.Windows.Forms.MessageBox.Show(hint, "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else if (!string.IsNullOrEmpty(hint))
                {
                    System.Windows.Forms.MessageBox.Show(hint, "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }, requireLicense: true);
        }

        public void OnPictureExportOriginClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(delegate
            {
                // This uses the same success, warning and empty-hint handling as the restore
                // command above.
                if (Services.PictureRestoreService.TryExportSelectedOrigin(Application, out var hint))
                {
                    if (!string.IsNullOrEmpty(hint))
                        System.Windows.Forms.MessageBox.Show(hint, "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else if (!string.IsNullOrEmpty(hint))
                {
                    System.Windows.Forms.MessageBox.Show(hint, "FireLorvara", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }, requireLicense: true);
        }
    }
    #endregion
}
