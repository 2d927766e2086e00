using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI;

namespace EVNERIA
{
    /// <summary>环绕分布：绕所选轴按份数、总角度与半径复制排布选中对象。</summary>
    internal sealed class Shape3DOrbitDistributionForm : Form
    {
        private const string IconAssetKey = "array_3d";
        private readonly ComboBox _axis;
        private readonly NumericUpDown _count;
        private readonly NumericUpDown _angle;
        private readonly NumericUpDown _radius;
        private readonly CheckBox _groupAfter;
        private readonly ShapeFieldDomainPanel _fieldPanel;

        internal OrbitDistributionOptions Options { get; private set; }

        private Shape3DOrbitDistributionForm(OrbitDistributionOptions initial)
        {
            Options = initial;
            Text = "FireLorvara · 环绕分布";
            DialogIconHelper.TryApplyFormIcon(this, IconAssetKey);
            SchematicModernDialog.ApplyShell(this, 520, 560);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = UiTheme.FormBack;

            // Item order follows Shape3DArrayExtendedService.OrbitAxis (X, Y, Z).
            _axis = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            _axis.Items.AddRange(new object[] { "X 轴", "Y 轴", "Z 轴" });
            _axis.SelectedIndex = (int)initial.Axis;
            _count = DistributionFormRows.CreateNumber(2, 200, 0, initial.Count);
            _angle = DistributionFormRows.CreateNumber(1, 360, 0, (decimal)initial.TotalAngleDeg);
            _radius = DistributionFormRows.CreateNumber(5, 2000, 1, (decimal)initial.RadiusPt);
            _groupAfter = new CheckBox { Text = "完成后组合", AutoSize = true, Checked = initial.GroupAfter };
            _axis.StyleComboBox();
            UiTheme.StyleCheckBox(_groupAfter);

            var table = DistributionFormRows.CreateTable();
            DistributionFormRows.AddRow(table, "旋转轴", _axis);
            DistributionFormRows.AddRow(table, "份数", _count);
            DistributionFormRows.AddRow(table, "总角度（°）", _angle);
            DistributionFormRows.AddRow(table, "半径（pt）", _radius);
            _fieldPanel = new ShapeFieldDomainPanel();
            _fieldPanel.WriteOptions(initial.Field);

            var ok = DistributionFormRows.Build(this, "环绕分布", "以第一个选中对象的中心为圆心，按总角度均分排布副本。",
                IconAssetKey, table, _groupAfter, _fieldPanel);
            ok.Click += (_, __) =>
            {
                Options = new OrbitDistributionOptions
                {
                    Axis = (Shape3DArrayExtendedService.OrbitAxis)_axis.SelectedIndex,
                    Count = (int)_count.Value,
                    TotalAngleDeg = (float)_angle.Value,
                    RadiusPt = (float)_radius.Value,
                    GroupAfter = _groupAfter.Checked,
                    Field = _fieldPanel.ReadOptions()
                };
                DialogResult = DialogResult.OK;
                Close();
            };
        }

        /// <summary>Returns false without showing the dialog when app is null or the user cancels.</summary>
        internal static bool TryShow(IWin32Window owner, Microsoft.Office.Interop.PowerPoint.Application app,
            Shape3DArrayExtendedService.OrbitAxis axis, out OrbitDistributionOptions options)
        {
            options = null;
            if (app == null)
                return false;
            using (var form = new Shape3DOrbitDistributionForm(new OrbitDistributionOptions { Axis = axis }))
            {
                if (OfficeModalHelper.ShowDialog(form, owner) != DialogResult.OK)
                    return false;
                options = form.Options;
                return true;
            }
        }
    }

    /// <summary>环绕 / 沿线分布对话框共用的行与外壳。</summary>
    internal static class DistributionFormRows
    {
        internal static NumericUpDown CreateNumber(decimal min, decimal max, int decimals, decimal value)
        {
            var num = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Value = Math.Max(min, Math.Min(max, value)),
                Width = 120
            };
            UiTheme.StyleNumericUpDown(num);
            return num;
        }

        internal static TableLayoutPanel CreateTable()
        {
            return new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnStyles = { new ColumnStyle(SizeType.Absolute, 120f), new ColumnStyle(SizeType.Percent, 100f) }
            };
        }

        internal static void AddRow(TableLayoutPanel table, string label, Control editor)
        {
            var row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            table.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextPrimary
            }, 0, row);
            editor.Dock = DockStyle.Left;
            editor.Margin = new Padding(0, 4, 0, 4);
            table.Controls.Add(editor, 1, row);
        }

        /// <summary>Lays out header, the settings card, the options card, the domain card and the buttons; returns the OK button.</summary>
        internal static Button Build(Form form, string title, string subtitle, string iconKey,
            Control settings, Control options, ShapeFieldDomainPanel fieldPanel)
        {
            var settingsCard = UiTheme.CreateModernCard(true);
            settingsCard.Controls.Add(settings);
            var optionsCard = UiTheme.CreateModernCard(true);
            optionsCard.Controls.Add(options);
            var domainCard = UiTheme.CreateModernCard(true);
            domainCard.Controls.Add(fieldPanel);
            var inner = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill, BackColor = Color.Transparent };
            inner.Controls.Add(settingsCard);
            inner.Controls.Add(optionsCard);
            inner.Controls.Add(domainCard);

            var ok = new Button { Text = "生成", Width = 100, Height = 34 };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 90, Height = 34 };
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
            var root = SchematicModernDialog.CreateRootLayout(
                UiTheme.CreateDialogHeader(title, subtitle, iconKey), null, inner, UiTheme.CreateDialogButtonBar(ok, cancel));
            root.BackColor = UiTheme.FormBack;
            root.Padding = new Padding(20, 16, 20, 16);
            form.Controls.Add(root);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            return ok;
        }
    }
}
