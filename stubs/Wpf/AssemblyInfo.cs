// Stand-in for the XAML namespace mappings of HandyControl and HelixToolkit.Wpf.
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]
[assembly: XmlnsDefinition("https://handycontrol.com/", "HandyControl.Controls")]
[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]
