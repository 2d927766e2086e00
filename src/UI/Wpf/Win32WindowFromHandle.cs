using System;

namespace EVNERIA.UI.Wpf
{
    /// <summary>把原生窗口句柄（WPF 窗口或 PowerPoint 主窗口）包装成 WinForms 对话框可用的 owner。</summary>
    internal sealed class Win32WindowFromHandle : System.Windows.Forms.IWin32Window
    {
        internal Win32WindowFromHandle(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
