// Stand-in for HandyControl.Controls.InfoElement: attached properties for input controls (the placeholder text).
using System.Windows;

namespace HandyControl.Controls
{
    public static class InfoElement
    {
        /// <summary>
        /// Only the stub TextBox draws this, while HandyControl's styles also show it in other
        /// inputs such as ComboBox.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
            "Placeholder", typeof(string), typeof(InfoElement),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => (d as TextBox)?.RefreshPlaceholder()));

        public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);

        public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);
    }
}
