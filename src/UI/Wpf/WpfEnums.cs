/*
 * Window command codes and group QR kinds. Unlike the command enum, the QR kind is public.
 */
namespace EVNERIA.UI.Wpf
{
    internal enum LayoutTemplateWindowCommand
    {
        None,
        Save,
        Apply,
        Delete,
    }

    public enum WeChatGroupQrKind
    {
        Community,
        Member,
    }
}
