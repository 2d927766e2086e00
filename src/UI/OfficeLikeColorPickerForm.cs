using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// 仿 Office 颜色下拉的取色对话框：文档主题色十列（各带 5 级浅/深变化）+ 标准色 + “其他颜色…”。
    /// 单击色块即选定并以 OK 关闭；结果为 OLE RGB（与 PowerPoint 的 RGB 属性相同）。
    /// </summary>
    internal sealed class OfficeLikeColorPickerForm : Form
    {
        /// <summary>
        /// Edge length in pixels of one swatch; the current-colour preview is two swatches wide.
        /// </summary>
        private const int SwatchPx = 18;

        /// <summary>
        /// Ten entries, one per column of the ten-column grid made by CreateSwatchGrid.
        /// </summary>
        private static readonly Color[] StandardColors =
        {
            Color.FromArgb(192, 0, 0),
            Color.FromArgb(255, 0, 0),
            Color.FromArgb(255, 192, 0),
            Color.FromArgb(255, 255, 0),
            Color.FromArgb(146, 208, 80),
            Color.FromArgb(0, 176, 80),
            Color.FromArgb(0, 176, 240),
            Color.FromArgb(0, 112, 192),
            Color.FromArgb(0, 32, 96),
            Color.FromArgb(112, 48, 160)
        };

        private readonly ToolTip _tip = new ToolTip();

        public OfficeLikeColorPickerForm(Microsoft.Office.Interop.PowerPoint.Application app, int initialOleRgb)
        {
            // Set before anything else so that cancelling leaves the value the dialog was opened
            // with.
            SelectedOleRgb = initialOleRgb;
            Text = UiLanguageStore.UiText("颜色", "Color");
            UiTheme.ConfigureStandardDialog(this, true);

            // If the presentation theme cannot be read, built-in bases still fill the ten columns.
            if (!PresentationThemeColorReader.TryReadTenColumnBases(app, out Color[] bases))
            {
                bases = PresentationThemeColorReader.FallbackTenColumnBases();
            }

            // Six rows: the base colour in row 0, then the five variations returned by TintSteps.
            TableLayoutPanel themeGrid = CreateSwatchGrid(6);
            for (int col = 0; col < bases.Length; col++)
            {
                themeGrid.Controls.Add(CreateSwatch(bases[col]), col, 0);
                double[] steps = TintSteps(bases[col]);
                for (int row = 0; row < steps.Length; row++)
                {
                    themeGrid.Controls.Add(CreateSwatch(ApplyTint(bases[col], steps[row])), col, row + 1);
                }
            }

            TableLayoutPanel standardGrid = CreateSwatchGrid(1);
            for (int col = 0; col < StandardColors.Length; col++)
            {
                standardGrid.Controls.Add(CreateSwatch(StandardColors[col]), col, 0);
            }

            // Shows the opening colour only; choosing any colour closes the dialog, so it never
            // needs updating.
            var current = new Panel
            {
                Size = new Size(SwatchPx * 2, SwatchPx),
                BackColor = ColorTranslator.FromOle(initialOleRgb),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 6, 8, 0)
            };
            var more = new Button { Text = UiLanguageStore.UiText("其他颜色…", "More Colors…") };
            UiTheme.StyleSecondaryButton(more);
            UiTheme.FormatDialogButton(more);
            more.Click += (_, __) => PickMoreColors();
            var moreRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
            moreRow.Controls.Add(current);
            moreRow.Controls.Add(more);

            // The card and its contents are not docked: Mono's auto-size layout measures docked
            // children too narrow and cut the ten swatch columns; undocked ones keep their width.
            var card = UiTheme.CreateModernCard(true);
            card.Dock = DockStyle.None;
            var stack = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
            stack.Controls.Add(UiTheme.CreateSectionTitle(UiLanguageStore.UiText("主题颜色", "Theme Colors")));
            stack.Controls.Add(themeGrid);
            stack.Controls.Add(UiTheme.CreateSectionTitle(UiLanguageStore.UiText("标准色", "Standard Colors")));
            stack.Controls.Add(standardGrid);
            stack.Controls.Add(moreRow);
            card.Controls.Add(stack);

            var cancel = new Button { Text = UiLanguageStore.UiText("取消", "Cancel"), DialogResult = DialogResult.Cancel };
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(cancel);

            var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            root.Controls.Add(card);
            root.Controls.Add(cancel);
            cancel.Anchor = AnchorStyles.Right;
            Controls.Add(root);
            // Esc closes with Cancel and leaves SelectedOleRgb at its opening value.
            CancelButton = cancel;
        }

        /// <summary>选定的颜色（OLE RGB，即 0x00BBGGRR）；取消时仍为打开时的值。</summary>
        public int SelectedOleRgb { get; private set; }

        /// <summary>
        /// The column count is fixed at 10 for both grids, matching the theme bases and
        /// StandardColors.
        /// </summary>
        private static TableLayoutPanel CreateSwatchGrid(int rows)
        {
            return new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 10,
                RowCount = rows,
                Margin = new Padding(0, 2, 0, 8),
                BackColor = Color.Transparent
            };
        }

        private Control CreateSwatch(Color color)
        {
            var swatch = new Button
            {
                Size = new Size(SwatchPx, SwatchPx),
                Margin = new Padding(2),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = color,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            swatch.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            // Hover keeps the swatch's own colour, so the flat button does not tint it while
            // pointing.
            swatch.FlatAppearance.MouseOverBackColor = color;
            _tip.SetToolTip(swatch, string.Format("RGB({0}, {1}, {2})", color.R, color.G, color.B));
            // Each swatch captures its own colour; a click selects it and closes the dialog.
            swatch.Click += (_, __) => Choose(color);
            return swatch;
        }

        private void PickMoreColors()
        {
            // The system dialog opens on the current selection; FullOpen shows the custom-colour
            // part straight away.
            using (var dlg = new ColorDialog { Color = ColorTranslator.FromOle(SelectedOleRgb), FullOpen = true })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    Choose(dlg.Color);
                }
            }
        }

        private void Choose(Color color)
        {
            // Rebuilding from R, G and B drops alpha and any known-colour identity, so ToOle
            // yields a plain 0x00BBGGRR value.
            SelectedOleRgb = ColorTranslator.ToOle(Color.FromArgb(color.R, color.G, color.B));
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Office's five variation rows under each theme colour: positive steps lighten toward white,
        /// negative steps darken toward black, chosen by how light the base is.
        /// </summary>
        private static double[] TintSteps(Color baseColor)
        {
            // GetBrightness is HSL lightness from 0 to 1.
            float l = baseColor.GetBrightness();
            // Near-white bases can only get darker and near-black ones only lighter, so each gets
            // one-directional steps.
            if (l >= 0.99f) return new[] { -0.05, -0.15, -0.25, -0.35, -0.5 };
            if (l <= 0.01f) return new[] { 0.5, 0.35, 0.25, 0.15, 0.05 };
            if (l > 0.8f) return new[] { -0.1, -0.25, -0.5, -0.75, -0.9 };
            if (l < 0.2f) return new[] { 0.9, 0.75, 0.5, 0.25, 0.1 };
            // Mid-tone bases get three lighter rows above two darker ones.
            return new[] { 0.8, 0.6, 0.4, -0.25, -0.5 };
        }

        private static Color ApplyTint(Color c, double step)
        {
            double l = c.GetBrightness();
            // Positive steps move toward 1 and negative ones toward 0. At l = 0.5, step 0.8 gives
            // 0.9 and step -0.25 gives 0.375.
            l = step >= 0 ? l + (1 - l) * step : l * (1 + step);
            return FromHsl(c.GetHue(), c.GetSaturation(), l);
        }

        /// <summary>
        /// Standard HSL to RGB conversion: hue in degrees, s and l from 0 to 1. When s = 0, p = q =
        /// l, so grey stays grey.
        /// </summary>
        private static Color FromHsl(double hueDeg, double s, double l)
        {
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            double h = hueDeg / 360.0;
            // Red, green and blue sample the hue a third of the circle apart.
            return Color.FromArgb(HueToByte(p, q, h + 1 / 3.0), HueToByte(p, q, h), HueToByte(p, q, h - 1 / 3.0));
        }

        private static int HueToByte(double p, double q, double t)
        {
            // Wraps t back into 0..1 after the ±1/3 offsets.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            double v = t < 1 / 6.0 ? p + (q - p) * 6 * t
                : t < 0.5 ? q
                : t < 2 / 3.0 ? p + (q - p) * (2 / 3.0 - t) * 6
                : p;
            // Clamped so rounding can never push a channel outside 0..255.
            return Math.Max(0, Math.Min(255, (int)Math.Round(v * 255)));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The tooltip component belongs to this form and is released with it.
                _tip.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
