using EVNERIA.UI;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.ColorScheme
{
    /// <summary>配色系统入口：打开配色对话框（生成 / 导入 / 导出 / 应用），关闭时保存设置与当前色卡。</summary>
    internal static class ColorSchemeService
    {
        internal static void RunWithDialog(Application app)
        {
            // Settings are reloaded, or defaulted, each time the dialog opens. The form is
            // disposed once the modal dialog returns.
            using (var dlg = new ColorSchemeForm(app, ColorSchemeStore.LoadOrDefault()))
                OfficeModalHelper.ShowDialog(dlg);
        }
    }
}
