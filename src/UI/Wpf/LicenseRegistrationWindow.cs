/*
 * Runs the license dialog, which shows the hardware-bound machine id, fetches the price tier from
 * the license server and then sells a license or accepts a key that is pasted in. On the purchase
 * path, pricing is synced after the window loads. A click creates an order, loads its QR image and
 * starts a two-second timer that polls the order until it reports a license. That license is then
 * saved, checked online, and the dialog closes. On the manual path, OK checks the key's length,
 * checks server-style keys online and saves the key. The current order, the pay URL and the timer
 * are shared window state, and polling stops on a new purchase, on activation and on close.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    public partial class LicenseRegistrationWindow : Window
    {
        /// <summary>
        /// Minimum trimmed key length that BtnOk_OnClick accepts. Shorter non-empty input is
        /// rejected, while empty input closes the dialog without saving anything.
        /// </summary>
        private const int MinCodeLength = 28;

        /// <summary>
        /// One client serves the window's whole life: the trial sync, order creation, status
        /// polling and validation.
        /// </summary>
        private readonly LicenseApiClient _api = new LicenseApiClient();
        /// <summary>
        /// Set only while an order is being polled. StartPolling and StopPolling are the only code
        /// that create or clear it.
        /// </summary>
        private DispatcherTimer _pollTimer;
        /// <summary>
        /// Order id from the latest CreateOrderAsync reply. Poll ticks do nothing while it is
        /// empty.
        /// </summary>
        private string _activeOrderId;
        private string _activeProductId = "lifetime_earlybird";
        /// <summary>
        /// The order's PayUrl, or its QR URL when the reply has no PayUrl. BtnOpenPayUrl_OnClick
        /// opens it.
        /// </summary>
        private string _activePayUrl;
        /// <summary>
        /// Day count shown by the last ApplyPricingDisplay call. It is reused when the order reply
        /// changes the price, because that reply carries no day count.
        /// </summary>
        private int _displayDaysSinceInstall;
        /// <summary>
        /// Becomes true once a server reply has supplied a product id. After that, a failed re-sync
        /// keeps the server's price instead of switching back to the local estimate.
        /// </summary>
        private bool _pricingReadyFromServer;

        /// <summary>
        /// True only after a key has been saved by OK or by a completed purchase. The caller reads
        /// it once the dialog ends, because DialogResult can also be true when nothing was saved.
        /// </summary>
        internal bool CommittedValidCode { get; private set; }

        public LicenseRegistrationWindow()
        {
            // The application host is ensured before InitializeComponent. ApplyLocalizedTexts must
            // run after it, because it writes to the named controls that InitializeComponent
            // creates.
            WpfApplicationHost.Ensure();
            InitializeComponent();
            ApplyLocalizedTexts();

            // Prefills any saved code (trimmed) so it can be checked again or replaced.
            var existing = LicenseStateStore.Load().RegistrationCode;
            if (!string.IsNullOrWhiteSpace(existing))
            {
                TxtCode.Text = existing.Trim();
            }
        }

        /// <summary>
        /// Each text is passed as a pair to UiLanguageStore.UiText. Besides the labels, this method
        /// fills both machine id boxes, sets the tab visibility for a licensed machine and
        /// schedules the pricing sync for Loaded.
        /// </summary>
        private void ApplyLocalizedTexts()
        {
            Title = UiLanguageStore.UiText("FireLorvara 注册激活", "FireLorvara registration");
            TxtHeaderTitle.Text = Title;
            TxtHint.Text = UiLanguageStore.UiText(
                "机器码已绑定本机 CPU、显卡与主板信息。价格按安装天数自动分档：3 天内 ¥19.9，7 天内 ¥39.9，超过 7 天 ¥99.9。发现新 Bug 或提出新功能且被采纳，可免费获赠本机终身使用权（联系作者并提供机器码）。",
                "Machine id binds CPU, GPU, and board. Price tiers: ¥19.9 within 3 days, ¥39.9 within 7 days, ¥99.9 after. Report a new bug or a feature we adopt to get a free lifetime license (contact the author with your machine id).");
            TabPurchase.Header = UiLanguageStore.UiText("扫码购买", "Purchase");
            TabManual.Header = UiLanguageStore.UiText("已有激活码", "Manual code");
            TabContact.Header = UiLanguageStore.UiText("联系作者", "Contact author");
            LblPurchaseMachine.Text = UiLanguageStore.UiText("本机机器码（绑定硬件）：", "Machine id (hardware-bound):");
            LblMachine.Text = LblPurchaseMachine.Text;
            BtnCopyPurchaseMachineId.Content = UiLanguageStore.UiText("复制", "Copy");
            BtnCopyMachineId.Content = BtnCopyPurchaseMachineId.Content;
            BtnStartPurchase.Content = UiLanguageStore.UiText("生成支付码", "Get QR code");
            // Stays disabled until the pricing refresh has a tier to show, so no order can be
            // created before a price is on screen.
            BtnStartPurchase.IsEnabled = false;
            BtnOpenPayUrl.Content = UiLanguageStore.UiText("打开支付页", "Open pay page");
            LblCode.Text = UiLanguageStore.UiText("激活码：", "License key:");
            BtnOk.Content = UiLanguageStore.UiText("确定", "OK");
            BtnCancel.Content = UiLanguageStore.UiText("取消", "Cancel");
            BtnOpenWebsite.Content = UiLanguageStore.UiText("访问官网 →", "Open website →");
            BtnContactAuthor.Content = UiLanguageStore.UiText("联系作者（微信）", "Contact author (WeChat)");
            BtnContactAuthor.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xE8, 0x5A, 0x24));
            TxtContactHint.Text = UiLanguageStore.UiText(
                "扫码添加 · Bug / 功能建议",
                "Scan to add · bugs & ideas");
            BtnJoinCommunity.Content = UiLanguageStore.UiText("加入交流群", "Join community");
            BtnJoinMember.Content = UiLanguageStore.UiText("加入会员群", "Join members");
            TxtContactTitle.Text = UiLanguageStore.UiText("联系作者", "Contact the author");
            TxtContactBody.Text = UiLanguageStore.UiText(
                "微信扫一扫下方二维码添加作者。反馈 Bug、功能建议或咨询激活时，请一并发送本机机器码。",
                "Scan the WeChat QR below to contact the author. When reporting bugs, suggesting features, or asking about activation, please include your machine id.");
            TxtContactWechatLabel.Text = UiLanguageStore.UiText("作者微信二维码", "Author WeChat QR");

            // Both tabs show the same id. Purchase, polling and activation send
            // TxtPurchaseMachineId, while manual validation sends TxtMachineId.
            var mid = MachineFingerprint.GetDisplayMachineId();
            TxtMachineId.Text = mid;
            TxtPurchaseMachineId.Text = mid;
            TxtHardwareSummary.Text = MachineFingerprint.GetHardwareSummaryForDisplay();
            TxtPurchaseStatus.Text = UiLanguageStore.UiText("正在同步安装天数与当前档位…", "Syncing install age and price tier…");
            ApplyLicensedPurchaseTabVisibility();
            // The network pricing sync waits for Loaded, so it runs after the window is up rather
            // than inside the constructor.
            Loaded += OnWindowLoadedForPricing;
        }

        /// <summary>
        /// An exception from IsLicensed counts as unlicensed. A licensed machine gets the member
        /// group button, and the purchase tab is hidden. If that tab was selected, or no tab was,
        /// selection moves to the manual tab. Nothing here ever shows the purchase tab again.
        /// </summary>
        private void ApplyLicensedPurchaseTabVisibility()
        {
            var licensed = false;
            try
            {
                licensed = LicensePolicy.IsLicensed();
            }
            catch
            {
            }

            BtnJoinMember.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
            if (!licensed)
            {
                return;
            }

            TabPurchase.Visibility = Visibility.Collapsed;
            if (MainTabs.SelectedItem == TabPurchase || MainTabs.SelectedItem == null)
            {
                MainTabs.SelectedItem = TabManual;
            }
        }

        private async void OnWindowLoadedForPricing(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first, so pricing is requested only once even if Loaded is raised
            // again.
            Loaded -= OnWindowLoadedForPricing;
            await RefreshPricingFromServerAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Offline estimate built from the locally stored install date and the local price table,
        /// with no server call.
        /// </summary>
        private void RefreshPricingUiLocal()
        {
            var productId = LicensePolicy.GetRecommendedProductId();
            var days = LicensePolicy.GetDaysSinceInstall(LicenseStateStore.Load());
            ApplyPricingDisplay(productId, days, LicensePricing.GetAmountYuan(productId));
        }

        /// <summary>
        /// Calls TrySyncServerTrial and then SyncTrialAsync, and re-checks the license afterwards.
        /// A licensed machine returns early with the purchase button still disabled. Otherwise the
        /// server's recommended tier is shown, or the local estimate when the reply has no product
        /// id. Any exception also falls back to the local estimate. Every unlicensed path enables
        /// the purchase button.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshPricingFromServerAsync()
        {
            try
            {
                LicensePolicy.TrySyncServerTrial();
                var sync = await _api.SyncTrialAsync(TxtPurchaseMachineId.Text).ConfigureAwait(true);
                ApplyLicensedPurchaseTabVisibility();
                if (LicensePolicy.IsLicensed())
                {
                    TxtPurchaseStatus.Text = UiLanguageStore.UiText("本机已激活，无需再次购买。", "This PC is already activated.");
                    return;
                }

                if (!string.IsNullOrWhiteSpace(sync.RecommendedProductId))
                {
                    // Days and amount fall back to local values one at a time. For example, a
                    // reply with a product id and days but no amount shows the server's days next
                    // to LicensePricing's amount for that product.
                    ApplyPricingDisplay(
                        sync.RecommendedProductId,
                        sync.DaysSinceInstall ?? LicensePolicy.GetDaysSinceInstall(LicenseStateStore.Load()),
                        sync.AmountYuan ?? LicensePricing.GetAmountYuan(sync.RecommendedProductId));
                    _pricingReadyFromServer = true;
                    BtnStartPurchase.IsEnabled = true;
                }
                else
                {
                    RefreshPricingUiLocal();
                    BtnStartPurchase.IsEnabled = true;
                }

                TxtPurchaseStatus.Text = UiLanguageStore.UiText(
                    "确认当前档位后点击「生成支付码」。",
                    "Confirm the tier, then click Get QR code.");
            }
            catch
            {
                RefreshPricingUiLocal();
                BtnStartPurchase.IsEnabled = true;
                TxtPurchaseStatus.Text = UiLanguageStore.UiText(
                    "未能联网同步档位，已按本机安装时间估算价格。",
                    "Could not sync pricing online; using local install age.");
            }
        }

        /// <summary>
        /// Quiet re-sync before an order is created. It shows no status text and does not touch the
        /// button. A reply without a product id leaves the current display as it is. On failure, it
        /// falls back to the local estimate only if no server pricing has arrived yet.
        /// </summary>
        private async System.Threading.Tasks.Task EnsurePricingSyncedFromServerAsync()
        {
            try
            {
                LicensePolicy.TrySyncServerTrial();
                var sync = await _api.SyncTrialAsync(TxtPurchaseMachineId.Text).ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(sync.RecommendedProductId))
                {
                    return;
                }

                ApplyPricingDisplay(
                    sync.RecommendedProductId,
                    sync.DaysSinceInstall ?? LicensePolicy.GetDaysSinceInstall(LicenseStateStore.Load()),
                    sync.AmountYuan ?? LicensePricing.GetAmountYuan(sync.RecommendedProductId));
                _pricingReadyFromServer = true;
            }
            catch
            {
                if (!_pricingReadyFromServer)
                {
                    RefreshPricingUiLocal();
                }
            }
        }

        /// <summary>
        /// Writes the tier label and detail line, then records the product and day count that were
        /// shown. The detail numbers are formatted with the invariant culture.
        /// </summary>
        private void ApplyPricingDisplay(string productId, int daysSinceInstall, string amountYuan)
        {
            var tier = UiLanguageStore.UiText(
                LicensePricing.GetTierLabelZh(productId),
                LicensePricing.GetTierLabelEn(productId));
            LblPricingTier.Text = string.Format(
                CultureInfo.CurrentCulture,
                UiLanguageStore.UiText("当前档位：{0}", "Current tier: {0}"),
                tier);
            LblPricingDetail.Text = UiLanguageStore.UiText(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "已安装 {0} 天 · 终身版 ¥{1} · 支付后激活码仅本机可用",
                    daysSinceInstall,
                    amountYuan),
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Day {0} since install · lifetime ¥{1} · license binds to this PC",
                    daysSinceInstall,
                    amountYuan));
            _activeProductId = productId;
            _displayDaysSinceInstall = daysSinceInstall;
        }

        /// <summary>
        /// StopPolling runs first, so an older order is no longer polled once a new one is
        /// requested. The button is disabled during the call and re-enabled in finally. A
        /// LicenseApiException's message is treated as a server error code, and any other exception
        /// as a connection failure.
        /// </summary>
        private async void BtnStartPurchase_OnClick(object sender, RoutedEventArgs e)
        {
            StopPolling();
            BtnStartPurchase.IsEnabled = false;
            try
            {
                await EnsurePricingSyncedFromServerAsync().ConfigureAwait(true);
                // "auto" is sent as the product. The reply's ProductId and AmountYuan, when both
                // are present, replace the tier that was displayed.
                var order = await _api.CreateOrderAsync(TxtPurchaseMachineId.Text, "auto").ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(order.ProductId) && !string.IsNullOrWhiteSpace(order.AmountYuan))
                {
                    // Keeps the displayed day count, because the order reply has no day field.
                    ApplyPricingDisplay(order.ProductId, _displayDaysSinceInstall, order.AmountYuan);
                }
                _activeOrderId = order.OrderId;
                _activePayUrl = order.PayUrl ?? order.QrCodeUrl;
                await LoadQrImageAsync(order.QrCodeUrl).ConfigureAwait(true);
                TxtPurchaseStatus.Text = UiLanguageStore.UiText(
                    string.Format(CultureInfo.InvariantCulture,
                        "请用微信扫描左侧二维码支付 ¥{0}。支付成功后约数秒内自动激活。",
                        order.AmountYuan),
                    string.Format(CultureInfo.InvariantCulture,
                        "Scan the QR with WeChat to pay ¥{0}. Activation follows in a few seconds.",
                        order.AmountYuan));
                // Polling starts only after the order id is stored, and even if the QR image could
                // not be embedded.
                StartPolling();
            }
            catch (LicenseApiException ex)
            {
                TxtPurchaseStatus.Text = FormatPurchaseError(ex.Message);
            }
            catch (Exception ex)
            {
                TxtPurchaseStatus.Text = FormatNetworkPurchaseError(ex);
            }
            finally
            {
                BtnStartPurchase.IsEnabled = true;
            }
        }

        /// <summary>
        /// The server code earlybird_sold_out gets its own message. Any other code is appended as
        /// it came.
        /// </summary>
        private string FormatPurchaseError(string code)
        {
            if (string.Equals(code, "earlybird_sold_out", StringComparison.OrdinalIgnoreCase))
            {
                return UiLanguageStore.UiText(
                    "早鸟名额已满，请次日再试或联系客服。",
                    "Early bird quota full. Try again later or contact support.");
            }

            return UiLanguageStore.UiText("下单失败：" + code, "Order failed: " + code);
        }

        private static string FormatNetworkPurchaseError(Exception ex)
        {
            // Prefers the inner exception's message, and falls back to the outer message and then
            // to empty, so the text never contains null.
            var message = ex.InnerException?.Message ?? ex.Message ?? string.Empty;
            return UiLanguageStore.UiText(
                "无法连接授权服务器（" + message + "）。请检查网络、防火墙或代理；也可稍后在「已有激活码」中手动粘贴 YHS- 激活码。试用期内无需购买即可使用功能。",
                "Cannot reach the license server (" + message + "). Check network, firewall, or proxy; or paste a YHS- key on the Manual tab later. Trial features work without purchase.");
        }

        /// <summary>
        /// Clears the previous QR first, so an order without a QR URL leaves the image blank. The
        /// image is downloaded to a temp file and loaded from there. If anything fails, the URL is
        /// handed to the browser and the status text points to the pay-page button.
        /// </summary>
        private async System.Threading.Tasks.Task LoadQrImageAsync(string qrUrl)
        {
            ImgQr.Source = null;
            if (string.IsNullOrWhiteSpace(qrUrl))
            {
                return;
            }

            try
            {
                // A GUID in the file name keeps repeated orders from writing to the same temp
                // file.
                var tmp = Path.Combine(Path.GetTempPath(), "evneria-qr-" + Guid.NewGuid().ToString("N") + ".png");
                using (var wc = new WebClient())
                {
                    await wc.DownloadFileTaskAsync(new Uri(qrUrl), tmp).ConfigureAwait(true);
                }

                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole image at EndInit, so the bitmap does not depend on the
                // temp file afterwards. Freeze then makes the bitmap immutable.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(tmp);
                bi.EndInit();
                bi.Freeze();
                ImgQr.Source = bi;
            }
            catch
            {
                try
                {
                    AppUpdateService.OpenUrlInBrowser(qrUrl);
                }
                catch
                {
                }

                TxtPurchaseStatus.Text = UiLanguageStore.UiText(
                    "无法内嵌显示二维码，请点击「打开支付页」完成付款。",
                    "Could not embed QR. Use Open pay page to complete payment.");
            }
        }

        private void BtnOpenWebsite_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure to open the browser is logged and not shown to the user.
                AppUpdateService.OpenUrlInBrowser(AppSiteSettings.OfficialWebsiteUrl);
            }
            catch (Exception ex)
            {
                LicenseDiagnosticLog.WriteException("open website", ex);
            }
        }

        private void BtnContactAuthor_OnClick(object sender, RoutedEventArgs e)
        {
            MainTabs.SelectedItem = TabContact;
        }

        private void BtnJoinCommunity_OnClick(object sender, RoutedEventArgs e)
        {
            WeChatGroupQrWindow.ShowModal(WeChatGroupQrKind.Community, this);
        }

        private void BtnJoinMember_OnClick(object sender, RoutedEventArgs e)
        {
            // Checks the license again at click time instead of relying on the button's
            // visibility.
            if (!LicensePolicy.IsLicensed())
            {
                return;
            }

            WeChatGroupQrWindow.ShowModal(WeChatGroupQrKind.Member, this);
        }

        private void BtnOpenPayUrl_OnClick(object sender, RoutedEventArgs e)
        {
            // Does nothing until an order has supplied a pay URL.
            if (string.IsNullOrWhiteSpace(_activePayUrl))
            {
                return;
            }

            try
            {
                AppUpdateService.OpenUrlInBrowser(_activePayUrl);
            }
            catch
            {
            }
        }

        private void StartPolling()
        {
            // Any existing timer is torn down first, so only one tick handler is ever subscribed.
            // Ticks run on the window's dispatcher thread every two seconds.
            StopPolling();
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _pollTimer.Tick += PollTimer_OnTick;
            _pollTimer.Start();
        }

        private void StopPolling()
        {
            if (_pollTimer == null)
            {
                return;
            }

            _pollTimer.Stop();
            // Unsubscribes so the released timer no longer calls back into this window.
            _pollTimer.Tick -= PollTimer_OnTick;
            _pollTimer = null;
        }

        /// <summary>
        /// Each tick asks for the active order's status. Any status other than paid or fulfilled,
        /// or a paid status with no license yet, returns and waits for the next tick. Exceptions
        /// are swallowed, so a network error just means another try on the next tick.
        /// </summary>
        private async void PollTimer_OnTick(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_activeOrderId))
            {
                return;
            }

            try
            {
                var status = await _api.GetOrderStatusAsync(_activeOrderId, TxtPurchaseMachineId.Text).ConfigureAwait(true);
                if (!string.Equals(status.Status, "paid", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(status.Status, "fulfilled", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(status.License))
                {
                    return;
                }

                await CompleteActivationAsync(status.License).ConfigureAwait(true);
            }
            catch
            {
            }
        }

        private async System.Threading.Tasks.Task CompleteActivationAsync(string license)
        {
            // Polling stops before the await, so later ticks cannot start a second activation for
            // the same order.
            StopPolling();
            // The code is saved before online validation. The validation time and offline token
            // are recorded only when the server reports the key valid.
            LicenseStateStore.SaveRegistrationCode(license);

            var validation = await _api.ValidateLicenseAsync(license, TxtPurchaseMachineId.Text).ConfigureAwait(true);
            if (validation.Valid)
            {
                LicenseStateStore.MarkValidatedUtc(DateTime.UtcNow, validation.OfflineToken);
            }

            // The rest runs whatever validation returned: it marks the key committed, fills the
            // code box, refreshes the tabs, shows the member prompt and closes with a true result.
            CommittedValidCode = true;
            TxtPurchaseStatus.Text = UiLanguageStore.UiText("支付成功，已激活！", "Payment received. License activated!");
            TxtCode.Text = license;
            ApplyLicensedPurchaseTabVisibility();
            WeChatGroupQrPrompt.ShowMemberAfterPurchase(this);
            DialogResult = true;
            Close();
        }

        private void BtnCopyMachineId_OnClick(object sender, RoutedEventArgs e)
        {
            CopyClipboard(TxtMachineId.Text);
        }

        private void BtnCopyPurchaseMachineId_OnClick(object sender, RoutedEventArgs e)
        {
            CopyClipboard(TxtPurchaseMachineId.Text);
        }

        private static void CopyClipboard(string text)
        {
            try
            {
                // Null becomes empty, and clipboard failures are ignored.
                Clipboard.SetText(text ?? string.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the trimmed input. Empty input closes with a true result and saves nothing.
        /// Lengths from 1 to 27 show a length message and keep the dialog open. At 28 or more, keys
        /// that look like server licenses are validated online with TxtMachineId, and other keys
        /// are saved without any online check.
        /// </summary>
        private async void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            var trimmed = (TxtCode.Text ?? string.Empty).Trim();
            if (trimmed.Length > 0 && trimmed.Length < MinCodeLength)
            {
                MessageBox.Show(
                    UiLanguageStore.UiText(
                        string.Format(CultureInfo.InvariantCulture, "激活码长度至少 {0} 个字符。", MinCodeLength),
                        string.Format(CultureInfo.InvariantCulture, "Enter at least {0} characters.", MinCodeLength)),
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (trimmed.Length >= MinCodeLength)
            {
                // Only keys that look like server licenses go to the server. If validation reports
                // invalid or throws, the method returns before anything is saved.
                if (LicensePolicy.IsLikelyServerLicense(trimmed))
                {
                    try
                    {
                        var validation = await _api.ValidateLicenseAsync(trimmed, TxtMachineId.Text).ConfigureAwait(true);
                        if (!validation.Valid)
                        {
                            MessageBox.Show(
                                UiLanguageStore.UiText("激活码无效或未绑定本机，请确认机器码与购买时一致。", "Invalid license or machine mismatch."),
                                Title,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        LicenseStateStore.MarkValidatedUtc(DateTime.UtcNow, validation.OfflineToken);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            UiLanguageStore.UiText("无法联网校验激活码：" + ex.Message, "Online validation failed: " + ex.Message),
                            Title,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }

                // Saved only once every check for this key has passed.
                LicenseStateStore.SaveRegistrationCode(trimmed);
                CommittedValidCode = true;
            }

            // Also reached for empty input, in which case CommittedValidCode stays false.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the poll timer when the window closes, so status requests do not continue with
            // no window to update.
            StopPolling();
            base.OnClosed(e);
        }
    }
}
