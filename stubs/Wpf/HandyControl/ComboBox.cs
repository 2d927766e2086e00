// Stand-in for HandyControl.Controls.ComboBox: the add-in uses it as a plain WPF ComboBox.
namespace HandyControl.Controls
{
    public class ComboBox : System.Windows.Controls.ComboBox
    {
    }
}
