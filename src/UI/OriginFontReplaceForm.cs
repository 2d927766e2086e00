/*
 * A small dialog that asks for a target font name, either picked from a preset list or typed
 * freely. TryShow shows it modally through OfficeModalHelper against the given owner. It returns
 * true only when OK was pressed and the trimmed name is not blank.
 */
using System.Windows.Forms;

namespace EVNERIA.UI
{
    internal sealed class OriginFontReplaceForm : Form
    {
        private readonly ComboBox _font;

        public string? SelectedFontName { get; private set; }

        public OriginFontReplaceForm()
        {
            Text = "批量替换字体";
            UiTheme.ConfigureStandardDialog(this, true);

            // DropDown style allows typing a font name that is not among the presets.
            _font = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDown };
            _font.Items.AddRange(PresetFonts);
            // Preselects the second preset, so pressing OK at once yields that name.
            _font.SelectedIndex = 1;

            var fontCard = UiTheme.CreateModernCard(true);
            var fontPanel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
            fontPanel.Controls.Add(UiTheme.CreateSectionTitle("目标字体"));
            fontPanel.Controls.Add(_font);
            fontCard.Controls.Add(fontPanel);

            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            var buttonBar = UiTheme.CreateDialogButtonBar(ok, cancel);

            var root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            root.Controls.Add(UiTheme.CreateTextDialogHeader("批量替换字体", "作用于当前选区（含组合内）全部可编辑文本框。"));
            root.Controls.Add(fontCard);
            root.Controls.Add(buttonBar);
            Controls.Add(root);

            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StyleComboBox(_font);
            // Runs before the dialog closes through the button's DialogResult, storing the trimmed
            // text; empty text becomes an empty string.
            ok.Click += (_, __) => SelectedFontName = (_font.Text ?? string.Empty).Trim();
        }

        public static bool TryShow(IWin32Window owner, out string? fontName)
        {
            fontName = null;
            // The using declaration disposes the dialog when TryShow returns, after
            // SelectedFontName has been read.
            using var dlg = new OriginFontReplaceForm();
            if (OfficeModalHelper.ShowDialog(dlg, owner) != DialogResult.OK)
                return false;
            fontName = dlg.SelectedFontName;
            // A whitespace-only entry counts as a failed pick even after OK.
            return !string.IsNullOrWhiteSpace(fontName);
        }

        private static readonly string[] PresetFonts =
        {
            "Arial",
            "Times New Roman",
            "Calibri",
            "Helvetica",
            "Symbol",
            "Courier New"
        };
    }
}
