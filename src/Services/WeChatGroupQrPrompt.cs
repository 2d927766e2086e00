/*
 * Shows the WeChat group QR windows: the community welcome only until its shown time has been
 * saved in the license state, and the member group whenever it is requested after purchase.
 */
using System;
using System.Windows;
using EVNERIA.UI.Wpf;

namespace EVNERIA.Services
{
    /// <summary>
    /// 付费后会员微信群引导。社区欢迎请看 <see cref="TryShowCommunityWelcomeOnce"/>。
    /// </summary>
    internal static class WeChatGroupQrPrompt
    {
        /// <summary>
        /// 社区欢迎：首次加载后弹出一次；关闭后记录到本地，以后不再自动弹出。
        /// </summary>
        internal static void TryShowCommunityWelcomeOnce()
        {
            try
            {
                var d = LicenseStateStore.Load();
                if (d.CommunityWelcomeShownUtc != null)
                {
                    return;
                }
                WeChatGroupQrWindow.ShowModal(WeChatGroupQrKind.Community, null);
                // The state is loaded again after the modal closes, so the timestamp is set on the
                // freshly loaded state and not on the copy read before the window opened.
                d = LicenseStateStore.Load();
                d.CommunityWelcomeShownUtc = DateTime.UtcNow;
                LicenseStateStore.Save(d);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; if saving fails, no timestamp is stored and
                // the welcome is shown again next time.
                LicenseDiagnosticLog.WriteException("community welcome", ex);
            }
        }

        internal static void ShowMemberAfterPurchase(Window owner = null)
        {
            WeChatGroupQrWindow.ShowModal(WeChatGroupQrKind.Member, owner);
        }
    }
}
