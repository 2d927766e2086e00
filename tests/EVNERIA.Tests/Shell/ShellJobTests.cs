/*
 * Drives the add-in's shell through its Connect entry points and the stores and services behind
 * them. This covers licence and trial dates, update checks and downloads against a local site
 * server, feedback gating, the floating and docked panels, ribbon language, module visibility and
 * numeric drop-downs. Several tests wrap their work in KeptFile, which snapshots a user settings
 * file, then restores it and resets the store's cache on dispose, so the machine's settings
 * survive the run. Private fields and the RibbonUi property are reached by reflection, and
 * RibbonUiRecorder catches ribbon invalidations. The update-check test installs PostedWork as the
 * context during Ribbon_OnLoad, then runs its queued work on the test thread while modal windows
 * are collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.StandInServers;
using EVNERIA.UI;
using Microsoft.Office.Core;
using NetOffice.OfficeApi.Native;
using Newtonsoft.Json;
using Xunit;

namespace EVNERIA.Tests.Shell
{
    /// <summary>Keeps a user settings file as it was, and clears its store's cache afterwards.</summary>
    internal sealed class KeptFile : IDisposable
    {
        private readonly string _path;
        private readonly byte[] _bytes;
        private readonly Action _resetCache;

        public KeptFile(string path, Action resetCache = null)
        {
            _path = path;
            // A null snapshot records that the file did not exist, so Dispose deletes it instead
            // of writing an empty file.
            _bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
            _resetCache = resetCache;
        }

        public void Dispose()
        {
            // Restoring the bytes alone is not enough. The optional reset afterwards makes the
            // store reread the restored file instead of serving values cached during the test.
            if (_bytes == null)
                File.Delete(_path);
            else
                File.WriteAllBytes(_path, _bytes);
            _resetCache?.Invoke();
        }
    }

    /// <summary>
    /// Stands in for the ribbon so tests can read which invalidations Connect requested, in order.
    /// </summary>
    internal sealed class RibbonUiRecorder : IRibbonUI
    {
        public readonly List<string> Invalidated = new List<string>();
        /// <summary>
        /// A full invalidation is recorded as "*", and a single-control invalidation as that
        /// control's id.
        /// </summary>
        public void Invalidate() => Invalidated.Add("*");
        public void InvalidateControl(string controlId) => Invalidated.Add(controlId);
    }

    /// <summary>
    /// xUnit runs tests in the same collection one after another, which keeps these tests from
    /// racing on the shared settings files, ports and ribbon state.
    /// </summary>
    [Collection("Shell")]
    public class ShellJobTests
    {
        [Fact]
        public void LicenseStatusLabel_ShowsTheWholeTrialDaysLeft()
        {
            using (new KeptFile(LicenseStateStore.GetFilePath()))
            {
                var s = LicenseStateStore.Load();
                // The first run is 2 days and 1 minute ago with a 7-day trial, so 4 days 23 h 59
                // min remain, and the label is expected to show 5 whole days.
                s.FirstRunUtc = DateTime.UtcNow.AddDays(-2).AddMinutes(-1);
                s.TrialDays = 7;
                // The server trial, registration code and rollback flag are cleared so that only
                // the local trial decides the label.
                s.ServerTrialStartUtc = null;
                s.ServerTrialDays = null;
                s.RegistrationCode = null;
                s.ClockRollbackSuspected = false;
                LicenseStateStore.Save(s);

                var connect = ShellKit.Connected(TestSlide.NewApp());
                Assert.Equal(UiLanguageStore.UiText("试用剩5天", "Trial · 5d"), connect.LicenseStatus_GetLabel(ShellKit.Ctl("lblLicenseStatus")));
            }
        }

        /// <summary>
        /// In the third case the server trial starts 3 days before the first run and lasts 14 days.
        /// It therefore ends 11 days after the first run, later than the local 7.
        /// </summary>
        [Theory]
        [InlineData(null, null, 7, 7)]        // local trial: first run + TrialDays
        [InlineData(null, null, 0, 1)]        // at least one day
        [InlineData(-3, 14, 7, 11)]           // a server trial wins over the local one
        public void TrialEnd_LocalOrServerStart(int? serverStartDaysAgo, int? serverDays, int trialDays, int daysFromFirstRun)
        {
            var firstRun = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var s = new LicenseStateData
            {
                FirstRunUtc = firstRun,
                TrialDays = trialDays,
                ServerTrialStartUtc = serverStartDaysAgo.HasValue ? firstRun.AddDays(serverStartDaysAgo.Value) : (DateTime?)null,
                ServerTrialDays = serverDays,
            };
            Assert.Equal(firstRun.AddDays(daysFromFirstRun), LicensePolicy.GetTrialEndUtc(s));
        }

        [Fact]
        public void Registration_LicenceServerRefusesValidationAndOrders()
        {
            // The server listens on ShellKit.LicensePort, the port the API client is expected to
            // reach. It refuses every request, and disposing it stops it.
            using (var server = new LicenseServer().Start(ShellKit.LicensePort))
            {
                var api = new LicenseApiClient();
                // "YHS-" plus 28 characters is 32 characters in all, and it still passes the
                // prefix-and-length check.
                string code = "YHS-" + new string('7', 28);
                Assert.True(LicensePolicy.IsLikelyServerLicense(code));

                // A refused validation comes back as Valid = false, not as an exception, unlike
                // the order and trial-sync calls below.
                Assert.False(api.ValidateLicenseAsync(code, MachineFingerprint.GetDisplayMachineId()).GetAwaiter().GetResult().Valid);
                var ex = Assert.Throws<LicenseApiException>(() => api.CreateOrderAsync("m", "lifetime_earlybird").GetAwaiter().GetResult());
                // The exception carries the server's refusal text unchanged.
                Assert.Equal("licence refused by the stand-in server", ex.Message);
                Assert.Throws<LicenseApiException>(() => api.SyncTrialAsync("m").GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// The prefix is matched without regard to case and surrounding spaces are ignored. A total
        /// of 28 characters passes and 27 fails, and the 32-character code in the registration test
        /// passes too.
        /// </summary>
        [Theory]
        [InlineData("YHS-ABCDEFGHIJKLMNOPQRSTUVWX", true)]
        [InlineData(" yhs-abcdefghijklmnopqrstuvwx ", true)]
        [InlineData("YHS-ABCDEFGHIJKLMNOPQRSTUVW", false)]   // 27 characters
        [InlineData("ABC-ABCDEFGHIJKLMNOPQRSTUVWX", false)]
        public void ServerLicenceCode_PrefixAndLength(string code, bool likely)
        {
            Assert.Equal(likely, LicensePolicy.IsLikelyServerLicense(code));
        }

        [Fact]
        public void UpdateCheck_AgainstTheSite_ReportsLatestOrPromptsForNewer()
        {
            // The site serves the manifest file from a temp directory, so the test can rewrite it
            // between the two clicks.
            string dir = ShellKit.TempDir();
            string manifest = Path.Combine(dir, "manifest.json");
            int port = FreePort();
            using (var site = new SiteServer(new[] { "site.manifest=" + manifest, "site.feedback=" + dir }).Start(port))
            using (new KeptFile(AppUpdateStore.GetFilePath()))
            {
                // The background check is turned off so that only the button clicks below query
                // the manifest.
                AppUpdateStore.Save(new AppUpdateState { UpdateManifestUrl = site.BaseUrl + SiteServer.ManifestPath, BackgroundCheckEnabled = false });
                var connect = ShellKit.Connected(TestSlide.NewApp());
                var context = SynchronizationContext.Current;
                var ribbonThread = new PostedWork();
                // PostedWork is current only while Ribbon_OnLoad runs, and then the previous
                // context comes back. Work posted later goes to PostedWork's queue, which
                // ClickAndCollect runs on this thread.
                SynchronizationContext.SetSynchronizationContext(ribbonThread);
                connect.Ribbon_OnLoad(new RibbonUiRecorder());
                SynchronizationContext.SetSynchronizationContext(context);
                string current = AppUpdateService.GetCurrentVersionString();

                // A manifest whose latest version equals the running version must produce the
                // "latest version" message.
                File.WriteAllText(manifest, JsonConvert.SerializeObject(new { latestVersion = current }));
                var latest = ClickAndCollect(connect, ribbonThread, 1);
                Assert.Contains(UiLanguageStore.UiText("当前已是最新版本", "You are on the latest version"), latest[0]);

                // 99.0.0 is newer than any current version, so the click must open the update
                // prompt instead of a message.
                File.WriteAllText(manifest, JsonConvert.SerializeObject(new { latestVersion = "99.0.0", pageUrl = site.BaseUrl + "/download", releaseNotes = "notes" }));
                var prompt = ClickAndCollect(connect, ribbonThread, 1);
                // The collected text for a form starts with its type name, which is how the prompt
                // is told apart from a message box.
                Assert.StartsWith("AppUpdatePromptForm", prompt[0]);
                Assert.Contains("99.0.0", prompt[0]);
                // A completed check records the time it ran in the update store.
                Assert.NotNull(AppUpdateStore.Load().LastCheckUtc);
                ShellKit.Disconnect(connect);
            }
        }

        /// <summary>The ribbon thread's context: work posted to it waits until this test's thread runs it.</summary>
        private sealed class PostedWork : SynchronizationContext
        {
            private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _queue = new System.Collections.Concurrent.ConcurrentQueue<Action>();

            /// <summary>
            /// Posted callbacks are queued instead of run, so they execute only when RunPosted is
            /// called.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue(() => d(state));

            /// <summary>
            /// Work queued while the loop runs is drained in the same call, because the loop stops
            /// only when the queue is empty.
            /// </summary>
            public void RunPosted()
            {
                while (_queue.TryDequeue(out var work)) work();
            }
        }

        /// <summary>Clicks "check for updates" and runs the posted work on this thread until n modal windows were shown and closed.</summary>
        private static List<string> ClickAndCollect(Connect connect, PostedWork ribbonThread, int n)
        {
            // MessageBoxes collects the text of each modal window shown while it is alive.
            using (var boxes = new MessageBoxes())
            {
                connect.OnCheckUpdateClick(ShellKit.Ctl("btnCheckUpdate"));
                // The loop polls every 20 ms and gives up after 30 seconds. DoEvents pumps window
                // messages so shown windows can appear and close. On a timeout the list comes back
                // short, and the caller's indexing fails instead of hanging.
                var until = DateTime.UtcNow.AddSeconds(30);
                while (boxes.Texts.Count < n && DateTime.UtcNow < until)
                {
                    ribbonThread.RunPosted();
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(20);
                }

                return boxes.Texts.ToList();
            }
        }

        /// <summary>
        /// Versions are compared part by part as numbers, so 1.10 is newer than 1.9, and missing
        /// parts count as 0. The test expects "1,3" to count as newer than 1.2.9, and text that is
        /// not a number never counts as newer.
        /// </summary>
        [Theory]
        [InlineData("1.10.0", "1.9.0", true)]
        [InlineData("1.2", "1.2.0.0", false)]
        [InlineData("1.0.0.0", "1.0.0", false)]          // missing parts count as 0
        [InlineData("1.0.0.1", "1.0", true)]
        [InlineData("1,3", "1.2.9", true)]
        [InlineData("latest", "1.0", false)]
        public void UpdateVersions_ComparedAsNumbers(string remote, string current, bool newer)
        {
            Assert.Equal(newer, AppUpdateService.IsRemoteNewerThanCurrent(remote, current));
        }

        [Fact]
        public void UpdateDownload_FromTheSite_ChecksTheSha256()
        {
            string dir = ShellKit.TempDir();
            File.WriteAllText(Path.Combine(dir, "manifest.json"), "{}");
            File.WriteAllText(Path.Combine(dir, "setup.bin"), "installer bytes");
            // The test expects this hash not to match the served bytes, so the second download
            // must fail the check.
            const string sha = "1f3b4e0b6a1d2ab1c1e5dc8d6f47b2cf5a3d0a9c9be21d5b22f0c40e42d6c0d0";
            using (var site = new SiteServer(new[] { "site.manifest=" + Path.Combine(dir, "manifest.json") }).Start(FreePort()))
            {
                string url = site.BaseUrl + "/download/setup.bin";
                // Listing the temp folder's update files first lets the test show later that a
                // failed download leaves none behind.
                var before = Directory.GetFiles(Path.GetTempPath(), "ALVOFEN-LORVARA-Update-*.bin");
                // With no hash given, the download is saved to a temp file without a hash check
                // and its path is returned.
                string saved = AppUpdateService.DownloadInstallerAsync(url, null, null, CancellationToken.None).GetAwaiter().GetResult();
                Assert.Equal("installer bytes", File.ReadAllText(saved));
                File.Delete(saved);

                // A hash mismatch is reported as an InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => AppUpdateService.DownloadInstallerAsync(url, sha, null, CancellationToken.None).GetAwaiter().GetResult());
                // The temp folder holds the same update files as before, so the mismatched file
                // was removed.
                Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "ALVOFEN-LORVARA-Update-*.bin"));
            }
        }

        [Fact]
        public void Feedback_Unlicensed_GetsThePurchaseNoticeInsteadOfTheForm()
        {
            // The test relies on this machine having no licence; otherwise the feedback form would
            // open.
            Assert.False(LicensePolicy.IsLicensed());
            var connect = ShellKit.Connected(TestSlide.NewApp());
            using (var boxes = new MessageBoxes())
            {
                connect.OnFeedbackClick(ShellKit.Ctl("btnFeedback"));
                Assert.Contains("反馈提交仅对已购用户开放", boxes.Texts.First());
                // Only the purchase notice is shown: no feedback form is opened behind it.
                Assert.DoesNotContain(boxes.Texts, t => t.StartsWith("FeedbackMiniForm", StringComparison.Ordinal));
            }
        }

        [Fact]
        public void FloatingPanel_TogglesShowAndHideThePanel_AndAreKept()
        {
            using (new KeptFile(FloatingToolPanelSettingsStore.GetPath(), FloatingToolPanelSettingsStore.ResetCache))
            {
                var app = TestSlide.NewApp();
                // A selected 3D shape makes the panel offer 3D commands such as threed_depth_plus.
                var cube = TestSlide.Of(app).Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 100, 80, 60);
                cube.ThreeD.Visible = MsoTriState.msoTrue;
                cube.Select();
                var connect = ShellKit.Connected(app);
                // Walks the panel's control tree and yields every control's Tag, since the panel's
                // commands are identified by their tags.
                IEnumerable<object> Commands(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x.Tag }.Concat(Commands(x)));

                // Turning the floating toolbar on both reports the box as pressed and shows the
                // panel for the current selection.
                connect.ChkFloatEnable_OnAction(ShellKit.Ctl("chkFloatEnable"), true);
                Assert.True(connect.ChkFloatEnable_GetPressed(ShellKit.Ctl("chkFloatEnable")));
                var panel = Panel(connect);
                Assert.True(panel.Visible);
                Assert.Contains("threed_depth_plus", Commands(panel));

                // Not specialized by type, a 3D shape gets the generic panel.
                connect.ChkFloatDyn_OnAction(ShellKit.Ctl("chkFloatDyn"), false);
                // The 3D command is gone once the panel stops switching by selection type.
                Assert.DoesNotContain("threed_depth_plus", Commands(panel));
                connect.ChkFloatFollow_OnAction(ShellKit.Ctl("chkFloatFollow"), false);
                connect.ChkFloatEnable_OnAction(ShellKit.Ctl("chkFloatEnable"), false);
                // Turning the toolbar off hides the panel that was shown.
                Assert.False(panel.Visible);

                // Clearing the cache forces Load to read the file, so the three switches are
                // checked as stored, not as cached.
                FloatingToolPanelSettingsStore.ResetCache();
                var kept = FloatingToolPanelSettingsStore.Load();
                Assert.Equal((false, false, false), (kept.EnableFloatingToolbar, kept.SmartDynamicSwitch, kept.AutoShowOnSelection));
                Assert.False(connect.ChkFloatDyn_GetPressed(ShellKit.Ctl("chkFloatDyn")));
                ShellKit.Disconnect(connect);
            }
        }

        [Fact]
        public void FloatingPanel_SettingsDialog_KeepsSwitchesAndFullGroupOrders()
        {
            using (new KeptFile(FloatingToolPanelSettingsStore.GetPath(), FloatingToolPanelSettingsStore.ResetCache))
            using (var dlg = new FloatingToolbarSettingsForm())
            {
                ((CheckBox)typeof(FloatingToolbarSettingsForm).GetField("_chkFollow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg)).Checked = false;
                // CommitToStore writes the dialog's state to the settings store without the dialog
                // being shown.
                dlg.CommitToStore();

                FloatingToolPanelSettingsStore.ResetCache();
                var kept = FloatingToolPanelSettingsStore.Load();
                // The follow checkbox is stored as AutoShowOnSelection.
                Assert.False(kept.AutoShowOnSelection);
                // The stored batch order keeps every default group, not just the ones the dialog
                // changed.
                Assert.Equal(FloatingToolbarGroupIds.Defaults.Batch.Length, kept.BatchGroupOrder.Count);
            }
        }

        [Fact]
        public void FloatingPanel_SettingsDialog_ButtonStripLeavesTheTabsWhole()
        {
            using (var dlg = new FloatingToolbarSettingsForm())
            {
                // The body is the single top-level control that holds a TabControl, and the button
                // strip is the single flow panel.
                var body = dlg.Controls.Cast<Control>().Single(c => c.Controls.OfType<TabControl>().Any());
                var strip = dlg.Controls.OfType<FlowLayoutPanel>().Single();
                // If the body reached below the top of the strip, the buttons would cover the
                // bottom of the tabs. The failure message shows both bounds.
                Assert.True(body.Bottom <= strip.Top, body.Bounds + " / " + strip.Bounds);
            }
        }

        private static FloatingToolPanelForm Panel(Connect connect)
        {
            // The panel form sits in Connect's private _floatingUi controller under its own
            // private _form field. Renaming either field breaks this lookup.
            object controller = typeof(Connect).GetField("_floatingUi", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connect);
            return (FloatingToolPanelForm)controller.GetType().GetField("_form", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
        }

        [Fact]
        public void FloatingPanel_AddCommand_PinsTheChosenCommand()
        {
            using (new KeptFile(FloatingToolPanelSettingsStore.GetPath(), FloatingToolPanelSettingsStore.ResetCache))
            using (var dlg = new FloatingAddCommandPickerForm())
            {
                var available = (ListView)typeof(FloatingAddCommandPickerForm).GetField("_available", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
                // Reading Handle creates the native list control before an item is selected in it.
                _ = available.Handle;
                var item = available.Items[0];
                item.Selected = true;
                // AddSelected is private, so it is invoked by reflection just as the dialog's
                // button would run it.
                typeof(FloatingAddCommandPickerForm).GetMethod("AddSelected", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dlg, null);
                dlg.CommitToStore();

                string cmd = ((PinnedFloatingCommand)item.Tag).CmdId;
                // A command added from the picker is pinned with VisibleIn null, which the
                // pinned-command test shows means it is visible in every context.
                Assert.Contains(FloatingToolPanelSettingsStore.Load().PinnedCommands, p => p.CmdId == cmd && p.VisibleIn == null);
            }
        }

        [Theory]
        [InlineData(new[] { "sns_text", "sns_z_order" }, new[] { "sns_text", "sns_z_order", "sns_rotate" })]  // stored first, then the defaults
        [InlineData(new[] { "gone", "sns_flip", "sns_flip" }, new[] { "sns_flip", "sns_rotate" })]            // unknown and repeated ids dropped
        public void FloatingGroupOrder_StoredOrderMergedWithDefaults(string[] stored, string[] expectedStart)
        {
            var order = FloatingToolbarGroupOrderNormalizer.MergeWithDefaults(stored, FloatingToolbarGroupIds.Defaults.SingleShape);
            Assert.Equal(expectedStart, order.Take(expectedStart.Length));
            // However the stored list looks, the result always holds each default group exactly
            // once.
            Assert.Equal(FloatingToolbarGroupIds.Defaults.SingleShape.Length, order.Count);
        }

        [Theory]
        [InlineData((int)FloatingSelectionCategory.SinglePicture, null, true)]
        [InlineData((int)FloatingSelectionCategory.SinglePicture, (int)PinnedFloatingVisibleContexts.MultiPictures, false)]
        [InlineData((int)FloatingSelectionCategory.MultiThreeD, (int)(PinnedFloatingVisibleContexts.MultiThreeD | PinnedFloatingVisibleContexts.Mixed), true)]
        [InlineData((int)FloatingSelectionCategory.Unknown, 0, true)]
        public void PinnedCommand_ShownOnlyInItsContexts(int category, int? visibleIn, bool shown)
        {
            // A null VisibleIn shows the command everywhere, and so does a category of Unknown.
            // Otherwise the command is shown only when its flags include the flag that matches the
            // selection's category.
            Assert.Equal(shown, new PinnedFloatingCommand { CmdId = "x", VisibleIn = visibleIn }.IsVisibleFor((FloatingSelectionCategory)category));
        }

        [Fact]
        public void DockPanel_ClickTurnsTheRetiredPanelOff()
        {
            using (new KeptFile(DockedQuickPanelSettingsStore.GetPath(), DockedQuickPanelSettingsStore.ResetCache))
            {
                // The stored setting starts as enabled, so the test can show that a click clears
                // it.
                DockedQuickPanelSettingsStore.Save(new DockedQuickPanelUserSettings { EnableDockedQuickPanel = true });
                var connect = ShellKit.Connected(TestSlide.NewApp());
                // Even when the click asks to turn the panel on, the stored setting and the ribbon
                // checkbox both end up off.
                connect.ChkDockPanel_OnAction(ShellKit.Ctl("chkDockPanel"), true);
                DockedQuickPanelSettingsStore.ResetCache();
                Assert.False(DockedQuickPanelSettingsStore.Load().EnableDockedQuickPanel);
                Assert.False(connect.ChkDockPanel_GetPressed(ShellKit.Ctl("chkDockPanel")));
            }
        }

        [Fact]
        public void DockPanel_PictureBrightness_FiftyIsTheNeutralHalf()
        {
            var app = TestSlide.NewApp();
            var pic = Figures.FiguresKit.Picture(TestSlide.Of(app), 100, 100, 8, 8);
            pic.Select();

            Assert.True(DockToolbarSelectionBinder.TryReadPictureBrightnessUi(app, out int ui));
            // A new picture reads as 50, the middle of the UI scale.
            Assert.Equal(50, ui);
            DockToolbarSelectionBinder.ApplyPictureBrightnessUiToSelection(app, 75);
            // A UI value of 75 becomes a brightness of 0.75, so the UI value is the brightness
            // times 100.
            Assert.Equal(0.75f, pic.PictureFormat.Brightness, 3);
        }

        [Fact]
        public void UiLanguage_SwitchesRibbonLabels()
        {
            var connect = ShellKit.Connected(TestSlide.NewApp());
            // The current language is saved first and put back in finally, because switching the
            // language writes it to the store.
            var before = UiLanguageStore.Effective;
            var ui = new RibbonUiRecorder();
            // RibbonUi is a private property, so the recorder is injected by reflection to catch
            // the invalidations.
            typeof(Connect).GetProperty("RibbonUi", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connect, ui);
            try
            {
                connect.UiLanguage_OnAction(ShellKit.Ctl("ddUiLanguage"), "", 1);
                Assert.Equal(1, connect.UiLanguage_GetSelectedItemIndex(ShellKit.Ctl("ddUiLanguage")));
                Assert.Equal("Check for updates", connect.Ribbon_GetLocalizedLabel(ShellKit.Ctl("btnCheckUpdate")));
                connect.UiLanguage_OnAction(ShellKit.Ctl("ddUiLanguage"), "", 0);
                Assert.Equal("检查更新", connect.Ribbon_GetLocalizedLabel(ShellKit.Ctl("btnCheckUpdate")));
                // Each language switch invalidates the whole ribbon once, so the two switches
                // leave exactly two entries.
                Assert.Equal(new[] { "*", "*" }, ui.Invalidated);
            }
            finally
            {
                UiLanguageStore.Save(before);
            }
        }

        [Fact]
        public void RibbonModules_HiddenModuleHidesItsSatelliteGroups()
        {
            // Connect is created before the module settings are changed, so the visibility getters
            // must read the saved settings when they are called.
            var connect = ShellKit.Connected(TestSlide.NewApp());
            using (new KeptFile(RibbonModuleSettingsStore.GetPath(), RibbonModuleSettingsStore.ResetCache))
            {
                var s = RibbonModuleSettingsStore.Load();
                s.SetVisible(RibbonModuleIds.ThreeD, false);
                RibbonModuleSettingsStore.Save(s);

                Assert.False(connect.RibbonModule_GetVisible(ShellKit.Ctl("grpThreeD")));
                // Hiding the 3D module also hides its satellite rotate group, while an unrelated
                // group stays visible.
                Assert.False(connect.RibbonModule_GetVisible(ShellKit.Ctl("grpThreeDRotate")));
                Assert.True(connect.RibbonModule_GetVisible(ShellKit.Ctl("grpArrange")));
                // The test also expects btnWpsToolbox to be hidden under this host.
                Assert.False(connect.WpsHost_GetVisible(ShellKit.Ctl("btnWpsToolbox")));
            }
        }

        [Fact]
        public void WpsNumericDropDown_ListsPresetsPlusTheCustomValue()
        {
            var connect = ShellKit.Connected(TestSlide.NewApp());
            var cols = ShellKit.Ctl("cbCols");
            // The list holds 10 preset items. Choosing index 4 then gives the text "5".
            Assert.Equal(10, connect.WpsNumeric_GetItemCount(cols));
            Assert.Equal(1, connect.WpsNumeric_GetSelectedItemIndex(cols));     // "2"

            connect.WpsNumeric_OnAction(cols, "", 4);
            Assert.Equal("5", connect.ArrCombo_GetText(cols));
            // 13 is not among the presets, so it is appended as an eleventh item at index 10,
            // which becomes the selected index.
            connect.ArrCombo_OnChange(cols, "13");
            Assert.Equal((11, 10, "13"), (connect.WpsNumeric_GetItemCount(cols), connect.WpsNumeric_GetSelectedItemIndex(cols), connect.WpsNumeric_GetItemLabel(cols, 10)));
        }

        [Fact]
        public void WpsGroupLead_RunsTheGroupsLeadCommand()
        {
            var viaLead = TestSlide.NewApp();
            var direct = TestSlide.NewApp();
            // Both apps get the same 3D box and selection, so their results can be compared.
            foreach (var app in new[] { viaLead, direct })
            {
                var box = TestSlide.Of(app).Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 100, 80, 60);
                box.ThreeD.Depth = 20;
                box.ThreeD.RotationX = 35;
                box.Select();
            }

            // The group lead of the rotate group should run the same command as the top-view
            // button.
            ShellKit.Connected(viaLead).OnWpsGroupLeadClick(ShellKit.Ctl("wpsLead_grpThreeDRotate"));
            ShellKit.Connected(direct).On3DViewTopClick(ShellKit.Ctl("btn3DViewTop"));

            var a = TestSlide.Of(viaLead).Shapes[1].ThreeD;
            var b = TestSlide.Of(direct).Shapes[1].ThreeD;
            // The rotation must actually change from the starting 35°, so two untouched boxes
            // cannot pass the equality check below.
            Assert.NotEqual(35f, a.RotationX);
            Assert.Equal((b.RotationX, b.RotationY, b.RotationZ), (a.RotationX, a.RotationY, a.RotationZ));
        }

        [Fact]
        public void LockToggle_FromThePanel_FlipsEachShapesOwnLock()
        {
            var app = TestSlide.NewApp();
            var shapes = TestSlide.Of(app).Shapes;
            var box = shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 100, 120, 80);
            var pic = Figures.FiguresKit.Picture(TestSlide.Of(app), 300, 100, 8, 8);
            var connect = ShellKit.Connected(app);

            box.Select();
            connect.DispatchFloatingPanelCommand("lock_toggle");
            // A single unlocked shape becomes locked.
            Assert.True(box.Locked);

            // Now the box is locked and the picture is not. Selecting both by index shows that the
            // toggle flips each shape's own lock instead of setting them all alike.
            shapes.Range(new object[] { 1, 2 }).Select();
            connect.DispatchFloatingPanelCommand("lock_toggle");
            // The box unlocks while the picture locks.
            Assert.Equal((false, true), (box.Locked, pic.Locked));
        }

        [Fact]
        public void RibbonTipsAndLanguageList_ComeFromTheEmbeddedData()
        {
            var connect = ShellKit.Connected(TestSlide.NewApp());
            // Both tips must resolve for a known button, since they are read from the embedded
            // data.
            Assert.NotNull(connect.Ribbon_GetLocalizedScreenTip(ShellKit.Ctl("btnCheckUpdate")));
            Assert.NotNull(connect.Ribbon_GetLocalizedSuperTip(ShellKit.Ctl("btnCheckUpdate")));
            Assert.Equal(2, connect.UiLanguage_GetItemCount(ShellKit.Ctl("ddUiLanguage")));
            // The language list has two entries. Item labels are read by index alone, so a null
            // control is passed.
            Assert.Equal(new[] { "中文", "英文" }, new[] { connect.UiLanguage_GetItemLabel(null, 0), connect.UiLanguage_GetItemLabel(null, 1) });
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system assign a free loopback port. The listener is
            // stopped at once so the site server can bind that port.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
