using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>
    /// 可滚动但不显示滚动条的容器：AutoScroll 照常记录滚动位置与范围（滚轮、AutoScrollPosition），
    /// 只是每次非客户区重算时把系统滚动条隐藏。
    /// </summary>
    internal sealed class NoScrollbarDockPanel : Panel
    {
        private const int WmNcCalcSize = 0x0083;
        private const int SbBoth = 3;

        /// <summary>Set once ShowScrollBar is found missing (no user32, e.g. Mono), so it is not tried again.</summary>
        private static bool _nativeUnavailable;

        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmNcCalcSize && !_nativeUnavailable)
            {
                try
                {
                    ShowScrollBar(Handle, SbBoth, false);
                }
                catch
                {
                    _nativeUnavailable = true;
                }
            }

            base.WndProc(ref m);
        }
    }
}
