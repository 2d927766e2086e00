using System.Collections.Generic;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>
    /// 幻灯片选取模式：对话框让出前台（最小化、禁用、取消置顶），用户在 PowerPoint 中选取后再恢复。
    /// </summary>
    internal static class FormSlidePickMode
    {
        // Forms currently in pick mode, with the TopMost value to restore on exit.
        private static readonly Dictionary<Form, bool> Active = new Dictionary<Form, bool>();

        internal static void Enter(Form form)
        {
            if (form == null || form.IsDisposed || Active.ContainsKey(form))
                return;
            Active[form] = form.TopMost;
            form.TopMost = false;
            form.Enabled = false;
            form.WindowState = FormWindowState.Minimized;
        }

        /// <summary>Does nothing for a form that is not in pick mode, so every close path may call it.</summary>
        internal static void Exit(Form form)
        {
            if (form == null || !Active.TryGetValue(form, out bool topMost))
                return;
            Active.Remove(form);
            if (form.IsDisposed)
                return;
            form.Enabled = true;
            form.TopMost = topMost;
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
        }
    }
}
