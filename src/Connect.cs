/*
 * Acts as the COM add-in entry point for PowerPoint. It binds the host application on connection,
 * wires host events by reflection at startup, and tears everything down on disconnection. Ribbon
 * callbacks start tool dialogs through SafeExecute and run an update check. That check fetches a
 * remote JSON manifest off the UI thread, compares versions, keeps check and skip state through
 * AppUpdateStore, and posts the prompt back through PostToRibbonOrDirect. The Application property
 * is the state most members share; wiring, unwiring and quitting do nothing once it is null.
 */
using HelixToolkit.Wpf;
using Microsoft.Win32;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Native;
using NetOffice.Tools;
using NetOffice.Tools.Native;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EVNERIA.Services;
using EVNERIA.Services.ColorScheme;
using EVNERIA.Services.SemParticleLab;
using EVNERIA.UI;
using EVNERIA.UI.Wpf;
using Path = System.IO.Path;
using StringComparison = System.StringComparison;

namespace EVNERIA
{
    [ComVisible(true)]
    [Guid("8d4e9c12-5f60-4a2b-bd81-9c0e7a4f2d11")]
    [ProgId("EVNERIA.Connect")]
    public partial class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Set to 1 by Interlocked.Exchange on the first background scheduling attempt that passes
        /// the enabled and URL checks. It is never reset, so only one attempt per process gets past
        /// that point, even when the interval check right after it returns early.
        /// </summary>
        private static int _backgroundUpdateCheckScheduled;

        #region 检查更新（后台拉取远程 JSON）
        /// <summary>工具栏「检查更新」：手动检查远程更新清单。</summary>
        public void OnCheckUpdateClick(IRibbonControl control)
        {
            // The flow runs on a thread-pool task so the ribbon callback returns at once. The flow
            // swallows its own exceptions and posts its own dialogs, so nothing is awaited here.
            try
            {
                _ = Task.Run(() =>
                    RunUpdateCheckFlowAsync(manual: true, CancellationToken.None))
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>打开反馈填写窗；失败时回退到浏览器反馈页。</summary>
        public void OnFeedbackClick(IRibbonControl control)
        {
            // Feedback opens in an in-host WPF window first; the browser path below runs only if
            // that throws.
            try
            {
                // 优先在 PPT 内弹出填写窗（WPF）
                FeedbackMiniForm.ShowForHost(null);
            }
            catch (Exception ex)
            {
                // 万一 WPF 窗口加载失败，再回退旧的浏览器路径（带 machineId/licenseKey）
                try
                {
                    var parts = new List<string>();
                    try
                    {
                        var asmVer = typeof(Connect).Assembly.GetName().Version;
                        if (asmVer != null)
                            parts.Add("version=" + Uri.EscapeDataString(asmVer.ToString()));
                    }
                    catch { }

                    try
                    {
                        var mid = MachineFingerprint.GetDisplayMachineId();
                        if (!string.IsNullOrWhiteSpace(mid))
                            parts.Add("machineId=" + Uri.EscapeDataString(mid.Trim()));
                    }
                    catch { }

                    try
                    {
                        // The licence key is added only when the session is licensed and the
                        // stored, trimmed registration code passes IsLikelyServerLicense;
                        // otherwise it is left out.
                        if (LicensePolicy.IsLicensed())
                        {
                            var state = LicenseStateStore.Load();
                            var code = (state.RegistrationCode ?? string.Empty).Trim();
                            if (LicensePolicy.IsLikelyServerLicense(code))
                                parts.Add("licenseKey=" + Uri.EscapeDataString(code));
                        }
                    }
                    catch { }

                    string url = AppSiteSettings.FeedbackPageUrl;
                    if (parts.Count > 0)
                        url = url + "?" + string.Join("&", parts);

                    AppUpdateService.OpenUrlInBrowser(url);
                }
                catch
                {
                    // ex is the WPF window failure caught above, not the browser failure, so its
                    // message is what the user sees.
                    MessageBox.Show(ex.Message, UiLanguageStore.UiText("无法打开反馈", "Cannot open feedback"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// 启动完成后调度：后台远程清单检查（与工具栏「检查更新」共用逻辑，数据来自远程 JSON）。
        /// 仅调度一次（_backgroundUpdateCheckScheduled）。
        /// </summary>
        internal void ScheduleBackgroundAppUpdateCheck()
        {
            // Gates run in order: background checks enabled, a manifest URL resolved, the
            // once-per-process flag claimed, then the interval. Any exception along the way is
            // swallowed so startup is not disturbed.
            try
            {
                var state = AppUpdateStore.Load();
                if (!state.BackgroundCheckEnabled)
                    return;
                var url = AppUpdateStore.ResolveManifestUrl(state);
                if (string.IsNullOrWhiteSpace(url))
                    return;
                // Exchange returns the previous value, so only the first caller to reach this line
                // sees 0 and goes on; every later call returns here.
                if (Interlocked.Exchange(ref _backgroundUpdateCheckScheduled, 1) != 0)
                    return;
                // Negative intervals clamp to 0, which turns throttling off. With 24 hours and a
                // last check 10 hours ago the method returns. With a last check 30 hours ago, or
                // none recorded, the delayed check is queued.
                int hours = Math.Max(0, state.BackgroundCheckIntervalHours);
                if (hours > 0 && state.LastCheckUtc.HasValue
                    && (DateTime.UtcNow - state.LastCheckUtc.Value) < TimeSpan.FromHours(hours))
                    return;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The background check waits 3.5 seconds, then runs as a non-manual check,
                        // so failures and up-to-date results stay silent.
                        await Task.Delay(3500).ConfigureAwait(false);
                        await RunUpdateCheckFlowAsync(manual: false, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch { }
                });
            }
            catch { }
        }

        // ── 远程更新检查 ──
        //
        // 流程：读 app_update_state.json 中的 updateManifestUrl → GET 远程 JSON →
        //   版本比对 → 弹窗 → 下载安装包 → 退出 PPT 拉起安装向导
        // 远程 JSON 必填：latestVersion
        // 可选：downloadUrl / pageUrl / releaseNotes / sha256Hex / minSupportedVersion

        /// <summary>检查 + 弹窗 + 下载流程的协调入口（fire-and-forget）。
        /// 此处吞掉所有异常，避免未观察到的异常影响 PPT。</summary>
        private async Task RunUpdateCheckFlowAsync(bool manual, CancellationToken cancellationToken)
        {
            try
            {
                await RunUpdateCheckFlowCoreAsync(manual, cancellationToken).ConfigureAwait(false);
            }
            catch { }
        }

        private async Task RunUpdateCheckFlowCoreAsync(bool manual, CancellationToken cancellationToken)
        {
            // State is loaded once here; only LastCheckUtc is written back from this copy.
            var st = AppUpdateStore.Load();
            var url = AppUpdateStore.ResolveManifestUrl(st);
            if (string.IsNullOrWhiteSpace(url))
            {
                // Only manual checks report problems to the user; on every failure path a
                // background check returns silently.
                if (manual)
                    PostToRibbonOrDirect(() => ShowUpdateMessage(UiLanguageStore.UiText("未配置更新清单地址。\n请在 %AppData%\\ALVOFEN-LORVARA\\app_update_state.json 中设置 updateManifestUrl。", "Update manifest URL is not configured.\nSet updateManifestUrl in %AppData%\\ALVOFEN-LORVARA\\app_update_state.json."), "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information));
                return;
            }

            AppUpdateManifest manifest = null;
            try
            {
                // A fetch exception leaves LastCheckUtc untouched, so a failed check does not hold
                // back the next background attempt.
                manifest = await AppUpdateService.FetchManifestAsync(url, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (manual)
                    PostToRibbonOrDirect(() => ShowUpdateMessage(UiLanguageStore.UiText("检查更新失败：", "Update check failed:") + "\n" + ex.Message + "\n\n" + UiLanguageStore.UiText("清单地址：", "Manifest:") + "\n" + url, UiLanguageStore.UiText("检查更新失败", "Update check failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            var cur = AppUpdateService.GetCurrentVersionString();
            // The check time is saved after any successful fetch, manual ones included, so a
            // manual check also pushes back the next background check.
            st.LastCheckUtc = DateTime.UtcNow;
            AppUpdateStore.Save(st);

            // A null manifest or a blank latestVersion ends the flow here, after the check time
            // has already been saved.
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.LatestVersion))
            {
                if (manual)
                    PostToRibbonOrDirect(() => ShowUpdateMessage(UiLanguageStore.UiText("清单中缺少 latestVersion。", "The manifest has no latestVersion."), "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information));
                return;
            }

            var latest = manifest.LatestVersion.Trim();
            // A prompt is due when the remote version is newer or the current version is below
            // minSupportedVersion; belowMin is passed on to the prompt form as forceByMin.
            var remoteNewer = AppUpdateService.IsRemoteNewerThanCurrent(latest, cur);
            var belowMin = AppUpdateService.IsCurrentBelowMinimum(manifest.MinSupportedVersion, cur);

            if (!remoteNewer && !belowMin)
            {
                if (manual)
                    PostToRibbonOrDirect(() => ShowUpdateMessage(
                        string.Format(CultureInfo.CurrentCulture, UiLanguageStore.UiText("当前已是最新版本。\n\n本地：{0}\n远程：{1}\n\n更新安装不会影响已激活授权。", "You are on the latest version.\n\nLocal: {0}\nRemote: {1}\n\nUpdating does not clear activation."), cur, latest),
                        "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information));
                return;
            }

            // Background prompts are dropped when latest equals the skipped version, even if the
            // current version is below the minimum; manual checks always reach the prompt.
            if (!manual && ShouldSuppressBackgroundPrompt(st, latest))
                return;

            // This method runs on a thread-pool thread, since it starts from Task.Run and awaits
            // with ConfigureAwait(false), so the prompt is posted rather than shown directly.
            PostToRibbonOrDirect(() => PromptUpdateCore(manual, cur, latest, manifest, belowMin));
        }

        /// <summary>檢查是否可以抑制後台彈窗。</summary>
        private static bool ShouldSuppressBackgroundPrompt(AppUpdateState st, string latest)
        {
            // Both values are trimmed and compared case-insensitively, so a skipped " V2.1 "
            // matches latest "v2.1". An empty latest or an empty skipped version never suppresses.
            if (string.IsNullOrWhiteSpace(latest))
                return false;
            if (string.IsNullOrWhiteSpace(st.SkippedVersion))
                return false;
            return string.Equals(st.SkippedVersion.Trim(), latest.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>在 UI 线程上弹窗并按用户选择下载 / 跳过 / 关闭（PPT 阻塞）。</summary>
        private void PromptUpdateCore(bool manual, string current, string latest,
            AppUpdateManifest manifest, bool forceByMin)
        {
            try
            {
                // Both URLs are trimmed. An empty pageUrl falls back to the site download page, so
                // the no-download message appears only when that setting is empty too.
                var downloadUrl = (manifest.DownloadUrl ?? string.Empty).Trim();
                var pageUrl = (manifest.PageUrl ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(pageUrl))
                    pageUrl = AppSiteSettings.DownloadPageUrl;

                // hasMsi only means a download URL is present; it is not checked to be an
                // installer file.
                var hasMsi = downloadUrl.Length > 0;
                var hasPage = pageUrl.Length > 0;
                if (!hasMsi && !hasPage)
                {
                    ShowUpdateMessage(
                        BuildUpdateUnavailableMessage(current, latest, manifest),
                        "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The PowerPoint main window owns the prompt and download forms; it is null when
                // the handle can't be obtained.
                var owner = TryGetPowerPointOwnerWindow();
                try { PowerPointFocusHelper.TryActivateApplication(Application); } catch { }

                var choice = UI.AppUpdatePromptForm.ShowPrompt(
                    owner, current, latest, manifest.ReleaseNotes, forceByMin);

                // Remind later changes no stored state, so the same version is offered again on
                // the next check. Skipping stores the version, so background checks stay quiet for
                // it.
                if (choice == UI.AppUpdatePromptChoice.RemindLater)
                    return;
                if (choice == UI.AppUpdatePromptChoice.SkipVersion)
                {
                    MarkSkippedVersion(latest);
                    return;
                }

                // Choosing to update clears any skip or notified marker equal to latest before the
                // download, whether the download later succeeds or not.
                ClearSkipIfMatches(latest);

                if (hasMsi)
                {
                    try
                    {
                        // TryDownload gets the manifest SHA-256 text with the URL. On failure it
                        // returns a message in cancelOrError; on success it returns the local
                        // installer path in localPath.
                        if (!UI.AppUpdateDownloadForm.TryDownload(owner, downloadUrl,
                                manifest.Sha256Hex, latest, out var localPath, out var cancelOrError))
                        {
                            // 用户取消时不再尝试打开浏览器
                            if (!string.IsNullOrWhiteSpace(cancelOrError)
                                && cancelOrError.IndexOf("取消", StringComparison.Ordinal) < 0
                                && cancelOrError.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                // Reached only for a non-empty message without either cancel word.
                                // "HTTP 404" opens the download page and shows the error, while
                                // "Download cancelled" never gets here.
                                if (hasPage)
                                {
                                    AppUpdateService.OpenUrlInBrowser(pageUrl);
                                    ShowUpdateMessage(
                                        UiLanguageStore.UiText("直接下载失败，已在浏览器打开下载页：", "Direct download failed; opened download page.") + "\n" + cancelOrError,
                                        "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                else
                                    ShowUpdateMessage(cancelOrError, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            // Every failed download returns here and leaves PowerPoint running.
                            return;
                        }

                        // The installer is handed off before quitting so that it starts once the
                        // host process has exited.
                        AppUpdateService.LaunchInstallerAfterHostExits(localPath);

                        // If the loaded add-in DLL can be found but not opened for writing, the
                        // user is warned before the quit. An empty path skips the probe.
                        var bin = AppUpdateService.TryGetLoadedAddInDllPath();
                        if (!string.IsNullOrEmpty(bin)
                            && !AppUpdateService.TryProbeDllWritable(bin))
                        {
                            ShowUpdateMessage(
                                UiLanguageStore.UiText("检测到插件 DLL 正被占用。即将关闭 PowerPoint 以完成覆盖安装；若提示失败请手动退出全部 POWERPNT 进程后再运行安装包。", "The add-in DLL is locked. PowerPoint will quit so the installer can overwrite it."),
                                "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        // A quit is tried after every successful download, whether or not the DLL
                        // was locked.
                        TryQuitPowerPointForUpdate();
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the download, hand-off or probe fall back like a
                        // reported failure, except that cancel wording is not filtered here.
                        if (hasPage)
                        {
                            AppUpdateService.OpenUrlInBrowser(pageUrl);
                            ShowUpdateMessage(
                                UiLanguageStore.UiText("直接下载失败，已在浏览器打开下载页：", "Direct download failed; opened download page.") + "\n" + ex.Message,
                                "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                            ShowUpdateMessage(ex.Message, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // Reached only when there is no download URL; pageUrl is non-empty here because of
                // the check above.
                AppUpdateService.OpenUrlInBrowser(pageUrl);
            }
            catch { }
        }

        /// <summary>清单未提供 downloadUrl/pageUrl 时的弹窗文本。</summary>
        private static string BuildUpdateUnavailableMessage(string current, string latest,
            AppUpdateManifest manifest)
        {
            // Blank release notes become a placeholder so the notes slot in the message is never
            // empty.
            var notes = (manifest.ReleaseNotes ?? string.Empty).Trim();
            if (notes.Length == 0)
                notes = UiLanguageStore.UiText("(无发行说明)", "(No release notes)");
            return string.Format(CultureInfo.CurrentCulture,
                UiLanguageStore.UiText("发现新版本\n\n本地：{0}\n最新：{1}\n\n本版更新内容：\n{2}\n\n清单未提供 downloadUrl 或 pageUrl，无法下载。", "Update available\n\nLocal: {0}\nLatest: {1}\n\nWhat's new:\n{2}\n\nNo downloadUrl or pageUrl in manifest."),
                current, latest, notes);
        }

        private void TryQuitPowerPointForUpdate()
        {
            try
            {
                // Application can already be null after OnDisconnection, in which case nothing is
                // quit.
                var app = Application;
                if (app == null)
                    return;
                // Alerts are set to ppAlertsAll through late binding so host alerts are not
                // suppressed during the quit. A failure here is ignored and Quit still runs.
                try { ((dynamic)app).DisplayAlerts = (int)Microsoft.Office.Interop.PowerPoint.PpAlertLevel.ppAlertsAll; } catch { }
                app.Quit();
            }
            catch
            {
                // If Quit throws, the user is asked to close PowerPoint by hand; the installer is
                // already scheduled to run after exit.
                try
                {
                    ShowUpdateMessage(UiLanguageStore.UiText("安装包已下载。请保存并关闭 PowerPoint，关闭后将自动打开安装向导。", "Installer downloaded. Save and close PowerPoint; the wizard will start afterward."),
                        "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch { }
            }
        }

        // 用一个离屏、1×1、不透明度=0、置顶的临时 Owner 弹出消息框。
        private DialogResult ShowUpdateMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // owner is declared outside the try so that the finally block can close and dispose it
            // on both the normal path and the fallback path.
            Form owner = null;
            try
            {
                try { PowerPointFocusHelper.TryActivateApplication(Application); } catch { }
                // At -32000,-32000 with size 1×1 and opacity 0 the form is not visible. TopMost
                // plus Activate lets the message box it owns show above other windows.
                owner = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    Location = new System.Drawing.Point(-32000, -32000),
                    Size = new System.Drawing.Size(1, 1),
                    Opacity = 0,
                    TopMost = true,
                };
                owner.Show();
                owner.BringToFront();
                owner.Activate();
                // A null caption falls back to "FireLorvara" only on this path; the fallback calls
                // below pass caption through unchanged.
                return MessageBox.Show(owner, text, caption ?? "FireLorvara", buttons, icon);
            }
            catch
            {
                // 退化：改挂 PPT 主窗口，再不行就不带 owner
                try
                {
                    // If the temporary owner fails, the box is parented to the PowerPoint main
                    // window; if that also fails, it is shown with no owner.
                    var psev = TryGetPowerPointOwnerWindow();
                    if (psev != null)
                        return MessageBox.Show(psev, text, caption, buttons, icon);
                }
                catch { }
                return MessageBox.Show(text, caption, buttons, icon);
            }
            finally
            {
                // The temporary owner is closed and disposed once the box returns, also when the
                // fallback path was taken.
                if (owner != null)
                {
                    try { owner.Close(); owner.Dispose(); } catch { }
                }
            }
        }

        private IWin32Window TryGetPowerPointOwnerWindow()
        {
            try
            {
                IntPtr hwnd;
                // The handle is wrapped only when lookup succeeds and is non-zero. Every failure
                // gives null, which callers pass on as a missing owner.
                if (WpfWindowHelper.TryGetPowerPointMainWindowHandle(Application, out hwnd) && hwnd != IntPtr.Zero)
                    return new Win32WindowFromHandle(hwnd);
            }
            catch { }
            return null;
        }

        private static void MarkSkippedVersion(string latest)
        {
            if (string.IsNullOrWhiteSpace(latest))
                return;
            // State is reloaded from the store rather than taken from the check flow, so the write
            // starts from the last saved state.
            var st = AppUpdateStore.Load();
            st.SkippedVersion = latest.Trim();
            // 选择「跳过此版本」时同步写 LastNotifiedVersion
            st.LastNotifiedVersion = latest.Trim();
            AppUpdateStore.Save(st);
        }

        private static void ClearSkipIfMatches(string latest)
        {
            if (string.IsNullOrWhiteSpace(latest))
                return;
            var st = AppUpdateStore.Load();
            // Save runs only when at least one marker matched latest, using the same trimmed,
            // case-insensitive comparison as the skip check.
            var dirty = false;
            if (!string.IsNullOrWhiteSpace(st.SkippedVersion)
                && string.Equals(st.SkippedVersion.Trim(), latest.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                st.SkippedVersion = null;
                dirty = true;
            }
            // 与 MarkSkippedVersion 对称：用户选择更新到 latest 时也清掉 LastNotifiedVersion。
            if (!string.IsNullOrWhiteSpace(st.LastNotifiedVersion)
                && string.Equals(st.LastNotifiedVersion.Trim(), latest.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                st.LastNotifiedVersion = null;
                dirty = true;
            }
            if (dirty)
                AppUpdateStore.Save(st);
        }

        #endregion

        #region 3D 模块快捷按钮

        public void On3DBuiltinModelerClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The modeler and core-shell actions start a new undo entry before running; the
                // CIF render and colour scheme actions do not.
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                EVNERIA.Services.BuiltinModeler.BuiltinModelerService.RunWithDialog(Application);
            }, true);
        }

        public void OnCifRenderClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                EVNERIA.Services.CifRenderService.RunWithWindow(Application);
            }, true);
        }

        public void OnColorSchemeClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                EVNERIA.Services.ColorScheme.ColorSchemeService.RunWithDialog(Application);
            }, true);
        }

        /// <summary>
        /// CoreShell：生成核壳结构。
        /// </summary>
        public void On3DGenCoreShellClick(IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                EVNERIA.Services.CoreShell.CoreShellBuilderService.RunWithDialog(Application);
            }, true);
        }

        #endregion

        static Connect()
        {
            // A static constructor runs once, before the first instance is created or any static
            // member is used, so this registration comes before OnConnection and every ribbon
            // callback.
            EVNERIA.Services.PluginAssemblyProbe.EnsureRegistered();
        }

        // ─── 宿主应用 ───────────────────────────────────────────────

        /// <summary>插件绑定的 PowerPoint 实例（OnConnection 时取得；OnDisconnection 时清空）。</summary>
        internal Microsoft.Office.Interop.PowerPoint.Application Application { get; private set; }

        /// <summary>Ribbon UI 引用，用来 <c>Invalidate()</c> 让按钮回调重读状态。</summary>
        internal NetOffice.OfficeApi.Native.IRibbonUI RibbonUi { get; private set; }

        private EVNERIA.Services.DockedQuickPanelController _dockedQuickPanel;
        private EVNERIA.Services.FloatingToolPanelController _floatingUi;
        private System.Threading.Timer _licenseRibbonRefreshTimer;
        private System.Threading.Timer _licenseBackgroundValidationTimer;
        private System.Threading.Timer _communityWelcomeTimer;
        private EVNERIA.UI.PictureVaultBrowserForm _pictureVaultBrowserForm;

        /// <summary>
        /// Ribbon selections for sort, arrange and title options; each instance holds its own,
        /// starting at zero or false.
        /// </summary>
        private int _sortIndex;
        private int _arrangeIndex;
        private int _titFontIndex;
        private bool _titBold;
        private bool _titGroupWithPicture;
        private int _titPlacementIndex;

        /// <summary>
        /// Label size presets kept as strings, ascending from 5 to 20.
        /// </summary>
        private static readonly string[] LblSizePresetValues = { "5", "8", "9", "10", "12", "14", "16", "18", "20" };
        private int _lblFontIndex;
        private int _lblAnchorIndex;
        private List<EVNERIA.Services.LabelCustomPatternEntry> _labelCustomPatterns;
        private bool _lblItalic;
        private bool _lblHasFill;
        private float _lblFillTransparency;
        private int _lblReadingOrderIndex;

        // ------------------------------------------------------------
        // 导出
        // ------------------------------------------------------------
        private const string DefaultExportDpiText = "900";
        private const int DefaultExportFmtIndex = 2; // TIFF

        // PNG 透明背景导出（独立于颜色方案/预设的透明度设置）
        private bool _exportPngTransparent;

        // ─── 排版模块状态 ───────────────────────────
        private List<EVNERIA.Services.LayoutTemplateEntry> _layoutTemplates;
        private int _layoutTplSelectedIndex;
        private bool _layoutTplAutoAddLabels;
        private List<EVNERIA.Services.JournalTemplate> _journalMerged;
        private int _journalSelectedIndex;
        private bool _journalModuleEnabled;
        private bool _journalShowCanvas;
        private SynchronizationContext _ribbonSync;

        /// <summary>
        /// Title font sizes kept as strings, ascending from 10 to 24.
        /// </summary>
        private static readonly string[] TitSizes = { "10", "11", "12", "14", "16", "18", "20", "24" };
        private const string PositionRowDefaultImageWidthText = "18";
        private const string UniformWidthDefaultImageWidthText = "8";
        private const string StandardDefaultImageWidthText = "10";
        /// <summary>
        /// Built-in label pattern texts, 13 entries.
        /// </summary>
        private static readonly string[] BuiltinLabelTplLabels = { "(A)", "(a)", "(1)", "1.", "A", "a", "A)", "a)", "1", "1)", "I", "I)", "①" };

        private EVNERIA.UI.SmartSelectionForm _smartSelectionForm;
        private EVNERIA.UI.VolumeSelectionForm _volumeSelectionForm;
        private EVNERIA.UI.Shape3DSuperScaleForm _superScaleForm;
        private dynamic _sceneRenderWindow;
        private dynamic _wpsWorkspace;

        #region IDTExtensibility2 实现

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            try
            {
                // If binding the host object fails, Application stays null and every wiring method
                // that checks it does nothing.
                Application = EVNERIA.Services.OfficeHostRuntime.BindApplication(application);
            }
            catch
            {
                Application = null;
            }
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            // Services are unbound and polls and events released before Application is cleared.
            // The unwire methods return early once Application is null and would then leave their
            // handlers attached.
            EVNERIA.Services.GroupScaleFontSyncService.BindHostApplication(null);
            EVNERIA.Services.OfficeCommandBarsHelper.BindHostApplication(null);
            ShutdownInsetManualGeometryFollowPoll();
            ShutdownMaterialWebImportPoll();
            ShutdownSemCloudCalibPrefetchPoll();
            TryUnwireWindowSelectionChangeEvent();
            TryUnwireAfterShapeSizeChangeEvent();
            TryUnwireSlideWindowPresentationEvents();
            DockedQuickPanelShutdown();
            FloatingPanelShutdown();
            WpsWorkspaceShutdown();
            Application = null;
            RibbonUi = null;
            EVNERIA.Services.OfficeHostRuntime.Reset();
        }

        /// <summary>
        /// The delegate is kept so the exact instance added to the host event can be removed later;
        /// null means not wired.
        /// </summary>
        private System.Delegate _windowSelectionChangeHandler;

        private System.Delegate _afterShapeSizeChangeHandler;

        private System.Delegate _slideSelectionChangedHandler;
        private System.Delegate _windowActivateHandler;
        private System.Delegate _presentationOpenHandler;
        private System.Delegate _newPresentationHandler;

        private System.Windows.Forms.Timer _insetManualGeometryFollowPoll;
        private System.Windows.Forms.Timer _materialWebImportPoll;
        private System.Windows.Forms.Timer _semCloudCalibPrefetchPoll;
        private int _selectionRelatedUiScheduleSeq;
        private int _floatingPanelNotifyDeferredSeq;

        private const int HResultRpcServercallRetryLater = -2147417846;
        private const int HResultRpcCallRejected = -2147418111;

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
            // Host events are wired first, then licence state is refreshed, services are bound to
            // the host, cached ribbon images are cleared and 3D quick settings are loaded, all
            // before the polls start.
            TryWireWindowSelectionChangeEvent();
            TryWireAfterShapeSizeChangeEvent();
            TryWireSlideWindowPresentationEvents();
            // 会话开始时刷新授权状态
            EVNERIA.Services.LicensePolicy.OnSessionStart();
            // 组合缩放字号同步：绑定宿主应用
            EVNERIA.Services.GroupScaleFontSyncService.BindHostApplication(Application);
            EVNERIA.Services.OfficeCommandBarsHelper.BindHostApplication(Application);
            // 清理功能区图标缓存
            EVNERIA.UI.RibbonImageProvider.ClearPictureCache();
            // 载入上次保存的 3D 功能区快捷设置
            Load3DRibbonQuickSettings();
            TryStartInsetManualGeometryFollowPoll();
            TryStartMaterialWebImportPoll();
            TryStartSemCloudCalibPrefetchPoll();
            // 非 WPS 宿主时确保悬浮面板已创建
            if (!EVNERIA.Services.OfficeHostRuntime.IsWps)
                FloatingPanelEnsure();
        }

        #region 幻灯片选择 / 窗口 / 演示文稿事件 → 选区相关 UI 刷新

        private void TryWireWindowSelectionChangeEvent()
        {
            if (Application == null)
                return;
            try
            {
                // The event is looked up by name on the runtime type of the host object, so a host
                // without it is skipped silently. The handler is bound by reflection to a
                // non-public instance method of this class.
                var appType = Application.GetType();
                var ev = appType.GetEvent("WindowSelectionChange");
                if (ev == null)
                    return;
                var m = typeof(Connect).GetMethod("Application_WindowSelectionChange",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (m == null)
                    return;
                _windowSelectionChangeHandler = Delegate.CreateDelegate(ev.EventHandlerType, this, m);
                ev.AddEventHandler(Application, _windowSelectionChangeHandler);
            }
            catch
            {
            }
        }

        private void TryUnwireWindowSelectionChangeEvent()
        {
            if (Application == null || _windowSelectionChangeHandler == null)
                return;
            try
            {
                var appType = Application.GetType();
                var ev = appType.GetEvent("WindowSelectionChange");
                ev?.RemoveEventHandler(Application, _windowSelectionChangeHandler);
            }
            catch
            {
            }
            finally
            {
                // The slot is cleared in finally, so a failed removal is not tried again later.
                _windowSelectionChangeHandler = null;
            }
        }

        private void TryWireAfterShapeSizeChangeEvent()
        {
            if (Application == null)
                return;
            try
            {
                var appType = Application.GetType();
                var ev = appType.GetEvent("AfterShapeSizeChange");
                if (ev == null)
                    return;
                var m = typeof(Connect).GetMethod(
                    "Application_AfterShapeSizeChange",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (m == null)
                    return;
                _afterShapeSizeChangeHandler = Delegate.CreateDelegate(ev.EventHandlerType, this, m);
                ev.AddEventHandler(Application, _afterShapeSizeChangeHandler);
            }
            catch
            {
            }
        }

        private void TryUnwireAfterShapeSizeChangeEvent()
        {
            if (Application == null || _afterShapeSizeChangeHandler == null)
                return;
            try
            {
                var appType = Application.GetType();
                var ev = appType.GetEvent("AfterShapeSizeChange");
                ev?.RemoveEventHandler(Application, _afterShapeSizeChangeHandler);
            }
            catch
            {
            }
            finally
            {
                _afterShapeSizeChangeHandler = null;
            }
        }

        /// <summary>
        /// 订阅 PowerPoint 原生 SlideSelectionChanged / WindowActivate / PresentationOpen / NewPresentation
        /// 事件，用于在切换当前幻灯片或打开演示文稿时刷新选区相关 UI。
        /// </summary>
        private void TryWireSlideWindowPresentationEvents()
        {
            // Each event is wired on its own through TryWireAppEvent, so a missing event or
            // handler affects only its own slot.
            TryWireAppEvent("SlideSelectionChanged", nameof(Application_SlideSelectionChanged),
                ref _slideSelectionChangedHandler);
            TryWireAppEvent("WindowActivate", nameof(Application_WindowActivate), ref _windowActivateHandler);
            TryWireAppEvent("PresentationOpen", nameof(Application_PresentationOpen), ref _presentationOpenHandler);
            TryWireAppEvent("NewPresentation", nameof(Application_NewPresentation), ref _newPresentationHandler);
        }

        /// <summary>
        /// 解绑幻灯片 / 窗口切换事件。
        /// </summary>
        private void TryUnwireSlideWindowPresentationEvents()
        {
            TryUnwireAppEvent("SlideSelectionChanged", ref _slideSelectionChangedHandler);
            TryUnwireAppEvent("WindowActivate", ref _windowActivateHandler);
            TryUnwireAppEvent("PresentationOpen", ref _presentationOpenHandler);
            TryUnwireAppEvent("NewPresentation", ref _newPresentationHandler);
        }

        private void TryWireAppEvent(string eventName, string handlerMethodName, ref Delegate slot)
        {
            // A filled slot blocks rewiring, so a second call does not add the handler twice.
            if (Application == null || slot != null)
                return;
            try
            {
                var appType = Application.GetType();
                var ev = appType.GetEvent(eventName);
                if (ev == null)
                    return;
                var m = typeof(Connect).GetMethod(handlerMethodName,
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (m == null)
                    return;
                slot = Delegate.CreateDelegate(ev.EventHandlerType, this, m);
                ev.AddEventHandler(Application, slot);
            }
            catch
            {
                // Any failure, including one in AddEventHandler after the delegate was created,
                // resets the slot so a later call can try again.
                slot = null;
            }
        }

        private void TryUnwireAppEvent(string eventName, ref Delegate slot)
        {
            if (Application == null || slot == null)
                return;
            try
            {
                var appType = Application.GetType();
                var ev = appType.GetEvent(eventName);
                ev?.RemoveEventHandler(Application, slot);
            }
            catch
            {
            }
            finally
            {
                slot = null;
            }
        }

        /// <summary>
        /// 当前选中的幻灯片页切换时触发：刷新选区相关 UI，并为当前幻灯片调度 SEM 标定预取。
        /// </summary>
        private void Application_SlideSelectionChanged(Microsoft.Office.Interop.PowerPoint.SlideRange slideRange)
        {
            try
            {
                // Every host event handler here does the same two steps and swallows exceptions,
                // so nothing propagates back into the host's event call.
                PostSelectionRelatedUiWork(Application);
                EVNERIA.Services.SemParticleLab.SemCloudCalibPrefetch.TryScheduleForCurrentSlide(Application);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 切换文档窗口时触发：刷新选区相关 UI，并为当前幻灯片调度 SEM 标定预取。
        /// </summary>
        private void Application_WindowActivate(
            Microsoft.Office.Interop.PowerPoint.Presentation presentation,
            Microsoft.Office.Interop.PowerPoint.DocumentWindow window)
        {
            try
            {
                // Same refresh and prefetch as on a slide change, run when a document window is
                // activated.
                PostSelectionRelatedUiWork(Application);
                EVNERIA.Services.SemParticleLab.SemCloudCalibPrefetch.TryScheduleForCurrentSlide(Application);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 打开演示文稿时触发：刷新选区相关 UI。
        /// </summary>
        private void Application_PresentationOpen(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
        {
            try
            {
                // Opening a presentation also schedules the SEM calibration prefetch, not only the
                // UI refresh.
                PostSelectionRelatedUiWork(Application);
                EVNERIA.Services.SemParticleLab.SemCloudCalibPrefetch.TryScheduleForCurrentSlide(Application);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 新建演示文稿时触发：刷新选区相关 UI。
        /// </summary>
        private void Application_NewPresentation(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
        {
            try
            {
                // A new presentation triggers the same refresh and prefetch as an opened one.
                PostSelectionRelatedUiWork(Application);
                EVNERIA.Services.SemParticleLab.SemCloudCalibPrefetch.TryScheduleForCurrentSlide(Application);
            }
            catch
            {
            }
        }

        #endregion

        #endregion
    }
}
