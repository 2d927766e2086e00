// Stand-in for HandyControl.Controls.TextBox: a WPF TextBox that shows InfoElement.Placeholder in grey while empty.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace HandyControl.Controls
{
    public class TextBox : System.Windows.Controls.TextBox
    {
        private PlaceholderAdorner _adorner;

        public TextBox()
        {
            Loaded += (s, e) =>
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
                // Without an adorner layer at load time the placeholder never shows, while
                // HandyControl draws it in the control template.
                if (layer == null || _adorner != null) return;
                _adorner = new PlaceholderAdorner(this);
                layer.Add(_adorner);
            };
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            RefreshPlaceholder();
        }

        internal void RefreshPlaceholder() => _adorner?.InvalidateVisual();

        private sealed class PlaceholderAdorner : Adorner
        {
            public PlaceholderAdorner(TextBox box) : base(box)
            {
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext dc)
            {
                var box = (TextBox)AdornedElement;
                string placeholder = InfoElement.GetPlaceholder(box);
                if (string.IsNullOrEmpty(placeholder) || !string.IsNullOrEmpty(box.Text)) return;
                var text = new FormattedText(placeholder, CultureInfo.CurrentUICulture, box.FlowDirection,
                    new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch), box.FontSize,
                    Brushes.Gray, VisualTreeHelper.GetDpi(box).PixelsPerDip);
                double x = box.BorderThickness.Left + box.Padding.Left + 2;
                dc.DrawText(text, new Point(x, (box.ActualHeight - text.Height) / 2));
            }
        }
    }
}
