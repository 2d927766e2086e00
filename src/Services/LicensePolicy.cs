/*
 * Decides whether features are unlocked by combining a stored license code, a local or
 * server-issued trial window, and a clock-rollback flag, all kept in LicenseStateStore.
 * OnSessionStart records run times and then computes the gate. CanUseFeatures reads a cached
 * result that RefreshFeatureGate recomputes and InvalidateFeatureGateCache clears, both under
 * FeatureGateSync. TryBackgroundPeriodicValidation runs trial sync and online validation, each
 * throttled by timestamps in the stored state, and then refreshes the gate. A license counts only
 * if it has the server code format and either a verified offline token or a validation within the
 * offline grace period.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    internal static class LicensePolicy
    {
        /// <summary>
        /// Null means no result has been computed yet, which makes CanUseFeatures evaluate before
        /// answering.
        /// </summary>
        private static bool? _cachedCanUseFeatures;
        private static string _cachedDenyMessage;
        /// <summary>
        /// Counts the whole trimmed code, so after the four-character "YHS-" prefix at least 24
        /// more characters are needed.
        /// </summary>
        internal const int MinRegistrationCodeLength = 28;

        internal static bool IsDevelopmentBypass
        {
            get { return DevLicenseBypass.IsEnabled; }
        }

        internal static void OnSessionStart()
        {
            lock (SessionSync)
            {
                var s = LicenseStateStore.Load();
                var now = DateTime.UtcNow;
                // Set once and never overwritten here, so it anchors the local trial for every
                // later session.
                if (!s.FirstRunUtc.HasValue)
                {
                    s.FirstRunUtc = now;
                }

                // 允许出现小规模时间漂移；回退超过 12 小时才视为可疑
                var isSuspicious = s.LastRunUtc.HasValue && now < s.LastRunUtc.Value.AddHours(-12);
                // Once set, the flag is not cleared here. Example: LastRunUtc is 10:00; a clock
                // reading 21:00 the previous day is 13 hours back and is flagged, while 23:00 the
                // previous day (11 hours back) is not.
                if (isSuspicious)
                {
                    s.ClockRollbackSuspected = true;
                }

                // LastRunUtc only moves forward, so running once with a rolled-back clock cannot
                // lower the reference that later sessions compare against.
                if (!s.LastRunUtc.HasValue || now > s.LastRunUtc.Value)
                {
                    s.LastRunUtc = now;
                }

                if (s.TrialDays <= 0)
                {
                    s.TrialDays = 7;
                }

                LicenseStateStore.Save(s);
            }

            // Runs after the save and outside SessionSync, so the gate is evaluated against the
            // state just written.
            RefreshFeatureGate();
        }

        internal static bool TryBackgroundPeriodicValidation()
        {
            if (IsDevelopmentBypass)
            {
                return false;
            }

            // any becomes true whenever TrySyncServerTrial returns without throwing, which
            // includes its early returns and the failures it catches itself.
            var any = false;

            try
            {
                TrySyncServerTrial();
                any = true;
            }
            catch (Exception ex)
            {
                LicenseDiagnosticLog.WriteException("background trial sync", ex);
            }

            try
            {
                if (TryRefreshOnlineValidation())
                {
                    any = true;
                }
            }
            catch (Exception ex)
            {
                LicenseDiagnosticLog.WriteException("background license refresh", ex);
            }

            RefreshFeatureGate();

            return any;
        }

        internal static void RefreshFeatureGate()
        {
            bool ok;
            string denyMessage;
            if (IsDevelopmentBypass)
            {
                lock (FeatureGateSync)
                {
                    _cachedCanUseFeatures = true;
                    _cachedDenyMessage = null;
                }

                return;
            }

            ok = EvaluateCanUseFeatures(out denyMessage);
            lock (FeatureGateSync)
            {
                _cachedCanUseFeatures = ok;
                _cachedDenyMessage = denyMessage;
            }
        }

        internal static void InvalidateFeatureGateCache()
        {
            lock (FeatureGateSync)
            {
                _cachedCanUseFeatures = null;
                _cachedDenyMessage = null;
            }
        }

        /// <summary>
        /// Skipped when the machine holds a server-format code that currently counts as licensed.
        /// Otherwise the server is called at most once per TrialSyncAfterHours after
        /// LastTrialSyncUtc: a sync at hour 0 allows the next one at hour 168. The async call is
        /// blocked on synchronously, and errors are logged, not rethrown.
        /// </summary>
        internal static void TrySyncServerTrial()
        {
            var state = LicenseStateStore.Load();
            if (IsLicensedState(state) && IsLikelyServerLicense(state.RegistrationCode))
            {
                return;
            }

            if (state.LastTrialSyncUtc.HasValue)
            {
                var next = state.LastTrialSyncUtc.Value.AddHours(LicenseApiSettings.TrialSyncAfterHours);
                if (DateTime.UtcNow < next)
                {
                    return;
                }
            }

            try
            {
                var mid = MachineFingerprint.GetDisplayMachineId();
                var sync = ApiClient.SyncTrialAsync(mid).GetAwaiter().GetResult();
                var now = DateTime.UtcNow;

                if (sync.Licensed && !string.IsNullOrWhiteSpace(sync.License))
                {
                    // A license reported by the server is stored, and MarkValidatedUtc gets the
                    // current time and a null offline token.
                    LicenseStateStore.SaveRegistrationCode(sync.License.Trim());
                    LicenseStateStore.MarkValidatedUtc(now, null);
                    return;
                }

                if (sync.FirstSeenUtc.HasValue)
                {
                    LicenseStateStore.ApplyServerTrialSync(sync.FirstSeenUtc.Value, sync.TrialDays, now);
                }
            }
            catch (Exception ex)
            {
                LicenseDiagnosticLog.WriteException("trial sync", ex);
            }
        }

        /// <summary>
        /// Both the start and a positive day count must be present. Once they are, the server trial
        /// replaces FirstRunUtc in the end-date and days-since-install calculations.
        /// </summary>
        internal static bool HasAuthoritativeServerTrial(LicenseStateData s)
        {
            return s != null &&
                   s.ServerTrialStartUtc.HasValue &&
                   s.ServerTrialDays.HasValue &&
                   s.ServerTrialDays.Value > 0;
        }

        internal static DateTime? GetTrialEndUtc(LicenseStateData s)
        {
            if (s == null)
            {
                return null;
            }

            if (HasAuthoritativeServerTrial(s))
            {
                // Math.Max keeps the trial at least one day long; for example, a start plus 7 days
                // gives the end.
                return s.ServerTrialStartUtc.Value.AddDays(Math.Max(1, s.ServerTrialDays.Value));
            }

            if (!s.FirstRunUtc.HasValue)
            {
                return null;
            }

            return s.FirstRunUtc.Value.AddDays(Math.Max(1, s.TrialDays));
        }

        internal static bool IsLicensed()
        {
            return IsLicensedState(LicenseStateStore.Load());
        }

        internal static bool IsLicensedState(LicenseStateData s)
        {
            if (s == null)
            {
                return false;
            }

            // A null code is treated as empty and fails the format check.
            var code = (s.RegistrationCode ?? string.Empty).Trim();
            if (!IsLikelyServerLicense(code))
            {
                return false;
            }

            var mid = MachineFingerprint.GetDisplayMachineId();
            // The offline token is checked against the trimmed code and the current machine id
            // first. If it fails, only the LastValidatedUtc grace window below can still grant the
            // license.
            if (!string.IsNullOrWhiteSpace(s.OfflineToken) &&
                LicenseTokenVerifier.TryVerifyOfflineToken(s.OfflineToken, code, mid))
            {
                return true;
            }

            // 付费用户无 JWT 或校验失败时，只要最近成功验证过仍放行（默认 30 天）
            if (s.LastValidatedUtc.HasValue &&
                DateTime.UtcNow <= s.LastValidatedUtc.Value.AddDays(LicenseApiSettings.OfflineGraceDays))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true without any request when the last validation is under RevalidateAfterDays
        /// old and the offline token verifies: validated 3 days ago with a good token means no
        /// call, while 10 days ago means a call. The grace and token fallbacks run only inside the
        /// catch, so a server answer of Valid = false returns false even within the grace window.
        /// </summary>
        internal static bool TryRefreshOnlineValidation()
        {
            if (IsDevelopmentBypass)
            {
                return true;
            }

            var s = LicenseStateStore.Load();
            if (!IsLikelyServerLicense(s?.RegistrationCode))
            {
                return false;
            }

            if (s.LastValidatedUtc.HasValue &&
                DateTime.UtcNow < s.LastValidatedUtc.Value.AddDays(LicenseApiSettings.RevalidateAfterDays))
            {
                if (!string.IsNullOrWhiteSpace(s.OfflineToken) &&
                    LicenseTokenVerifier.TryVerifyOfflineToken(
                        s.OfflineToken,
                        s.RegistrationCode.Trim(),
                        MachineFingerprint.GetDisplayMachineId()))
                {
                    return true;
                }
            }

            try
            {
                var mid = MachineFingerprint.GetDisplayMachineId();
                var res = ApiClient.ValidateLicenseAsync(s.RegistrationCode.Trim(), mid).GetAwaiter().GetResult();
                if (res.Valid)
                {
                    LicenseStateStore.MarkValidatedUtc(DateTime.UtcNow, res.OfflineToken);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LicenseDiagnosticLog.WriteException("license validate", ex);
                if (s.LastValidatedUtc.HasValue &&
                    DateTime.UtcNow <= s.LastValidatedUtc.Value.AddDays(LicenseApiSettings.OfflineGraceDays))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(s.OfflineToken) &&
                    LicenseTokenVerifier.TryVerifyOfflineToken(
                        s.OfflineToken,
                        s.RegistrationCode.Trim(),
                        MachineFingerprint.GetDisplayMachineId()))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool IsLikelyServerLicense(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return false;
            }

            code = code.Trim();
            if (!code.StartsWith("YHS-", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // "YHS-" is matched case-insensitively, and the length test includes the prefix.
            return code.Length >= MinRegistrationCodeLength;
        }

        internal static bool CanUseModule(string moduleId)
        {
            if (IsDevelopmentBypass)
            {
                return true;
            }

            string _unused;
            if (!CanUseFeatures(out _unused))
            {
                return false;
            }

            return true;
        }

        internal static int GetDaysSinceInstall(LicenseStateData s)
        {
            if (s == null)
            {
                return 0;
            }

            DateTime? anchor = null;
            if (HasAuthoritativeServerTrial(s))
            {
                anchor = s.ServerTrialStartUtc;
            }
            else if (s.FirstRunUtc.HasValue)
            {
                anchor = s.FirstRunUtc;
            }

            if (!anchor.HasValue)
            {
                return 0;
            }

            // Floors to whole days and clamps at 0, so an anchor in the future (clock behind)
            // gives 0. For example, 3.9 days gives 3, which ResolveProductId maps to the
            // early-bird tier.
            var span = DateTime.UtcNow - anchor.Value;
            return Math.Max(0, (int)Math.Floor(span.TotalDays));
        }

        internal static string GetRecommendedProductId()
        {
            var days = GetDaysSinceInstall(LicenseStateStore.Load());
            return LicensePricing.ResolveProductId(days);
        }

        internal static int? GetRemainingTrialWholeDays()
        {
            var s = LicenseStateStore.Load();
            if (IsLicensedState(s))
            {
                return null;
            }

            var end = GetTrialEndUtc(s);
            if (!end.HasValue)
            {
                // With no trial anchor at all, the full default of 7 days is reported.
                return 7;
            }

            var remaining = (end.Value - DateTime.UtcNow).TotalDays;
            // Ceiling counts a partial day as a whole one: 2.1 days left shows 3. Once the end has
            // passed, the value is clamped to 0.
            var whole = (int)Math.Ceiling(remaining);
            return whole < 0 ? 0 : whole;
        }

        internal static bool CanUseFeatures(out string denyMessage)
        {
            denyMessage = null;
            if (IsDevelopmentBypass)
            {
                return true;
            }

            // Fast path under the lock. On a miss, RefreshFeatureGate evaluates outside the lock
            // and the cache is read again; GetValueOrDefault yields false if another thread
            // cleared the cache in between.
            lock (FeatureGateSync)
            {
                if (_cachedCanUseFeatures.HasValue)
                {
                    denyMessage = _cachedDenyMessage;
                    return _cachedCanUseFeatures.Value;
                }
            }

            RefreshFeatureGate();
            lock (FeatureGateSync)
            {
                denyMessage = _cachedDenyMessage;
                return _cachedCanUseFeatures.GetValueOrDefault();
            }
        }

        private static bool EvaluateCanUseFeatures(out string denyMessage)
        {
            denyMessage = null;
            var s = LicenseStateStore.Load();
            if (IsLicensedState(s))
            {
                return true;
            }

            // The rollback flag blocks trial use only, because a licensed state has already
            // returned true above.
            if (s.ClockRollbackSuspected)
            {
                denyMessage = UiLanguageStore.UiText(
                    "检测到系统时间异常或授权文件被篡改。请校准本机时间后重试，或使用注册码激活后再使用。",
                    "System clock rollback or tampered license file detected. Set correct time or activate with your code.");
                return false;
            }

            // A server trial takes precedence, and once present the local FirstRunUtc is ignored
            // for the decision.
            if (HasAuthoritativeServerTrial(s))
            {
                var endAuth = GetTrialEndUtc(s);
                if (endAuth.HasValue && DateTime.UtcNow <= endAuth.Value)
                {
                    return true;
                }

                denyMessage = UiLanguageStore.UiText(
                    "试用已结束。请点击「注册激活」输入注册码，或扫码购买后获取注册码。",
                    "Trial ended. Click «Register / Activate» to enter your code.");
                return false;
            }

            // With no first-run record yet, which can happen before OnSessionStart has run,
            // features are allowed.
            if (!s.FirstRunUtc.HasValue)
            {
                return true;
            }

            var end = GetTrialEndUtc(s);
            if (end.HasValue && DateTime.UtcNow <= end.Value)
            {
                return true;
            }

            denyMessage = UiLanguageStore.UiText(
                "试用已结束。请点击「注册激活」输入注册码，或扫码购买后获取注册码。",
                "Trial ended. Click «Register / Activate» to enter your code.");
            return false;
        }

        internal static string GetRibbonStatusLabel()
        {
            if (IsDevelopmentBypass)
            {
                return UiLanguageStore.UiText("授权：开发版", "License: dev build");
            }

            var s = LicenseStateStore.Load();
            if (IsLicensedState(s))
            {
                return UiLanguageStore.UiText("授权：已激活", "License: active");
            }

            if (s.ClockRollbackSuspected)
            {
                return UiLanguageStore.UiText("授权：时间异常", "License: time error");
            }

            // This reloads state and re-checks the license. A result of 0 falls through to the
            // "Trial ended" label.
            var remain = GetRemainingTrialWholeDays();
            if (remain.HasValue && remain.Value > 0)
            {
                return UiLanguageStore.UiText(
                    string.Format(CultureInfo.InvariantCulture, "试用剩{0}天", remain.Value),
                    string.Format(CultureInfo.InvariantCulture, "Trial · {0}d", remain.Value));
            }

            return UiLanguageStore.UiText("试用已结束", "Trial ended");
        }

        /// <summary>
        /// SessionSync serializes OnSessionStart's load-modify-save sequence, and FeatureGateSync
        /// guards the two cache fields.
        /// </summary>
        private static readonly object SessionSync = new object();
        private static readonly object FeatureGateSync = new object();
        private static readonly LicenseApiClient ApiClient = new LicenseApiClient();
    }
}
