/*
 * Runs a dialog that gathers options for placing copies of a selected spike shape on a sphere,
 * optionally bound to a selected hub sphere. TryShow seeds the constructor with the stored
 * options, and the constructor fills each control from them. When the dialog closes with OK,
 * ReadOptions has already rebuilt Options from the controls and saved them to the options store.
 * SyncBindHubUi keeps hub binding and grouping from both being on, and ReadOptions repeats that
 * rule. Field-domain settings pass through ShapeFieldDomainPanel in both directions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EVNERIA.UI {
/// <summary>选中刺突（及实心球）后将刺突副本排布到球面。</summary>
internal sealed class Shape3DSphereDistributionForm : Form {
    private const string IconAssetKey = "array_3d";
    /// <summary>
    /// Mode switch: index 0 is Copy and index 1 is Distribute.
    /// </summary>
    private readonly SegmentedToggleBar _modeToggle;
    private readonly NumericUpDown _count;
    private readonly NumericUpDown _radius;
    /// <summary>
    /// Axis switch with three segments: 0 is X, 1 is Y and 2 is Z.
    /// </summary>
    private readonly SegmentedToggleBar _axisToggle;
    private readonly CheckBox _autoRotate;
    private readonly CheckBox _groupAfter;
    private readonly CheckBox _bindHub;
    private readonly ShapeFieldDomainPanel _fieldPanel;
    /// <summary>
    /// Set to the initial options at construction and replaced by ReadOptions when OK is clicked;
    /// TryShow reads it only after an OK result.
    /// </summary>
    internal EVNERIA.Services.Shape3D.SphereDistributionOptions Options { get; private set; }

        private Shape3DSphereDistributionForm(Microsoft.Office.Interop.PowerPoint.Application app,
            EVNERIA.Services.Shape3D.SphereDistributionOptions initial) {
            // A null argument falls back to the options held in the store.
            initial = initial ?? EVNERIA.Services.Shape3D.SphereDistributionOptions.FromStored(
                EVNERIA.Services.Shape3DArrayOptionsStore.LoadOrDefault());
            Options = initial;

            Text = "球面分布";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = true;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            MinimumSize = new Size(440, 0);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);
            DialogIconHelper.TryApplyFormIcon(this, IconAssetKey);

            _modeToggle = new SegmentedToggleBar(new[] { "复制", "分布" },
                initial.Mode == EVNERIA.Services.Shape3D.SphereDistributionMode.Distribute ? 1 : 0);
            // The stored count is raised to at least 2 so it is not below the control's minimum.
            _count = CreateNumeric(2, 200, Math.Max(2, initial.Count));
            // Radius is raised to at least 0.1 pt before it becomes the control value.
            _radius = CreateDecimal(0, 800, 1, (decimal)Math.Max(0.1f, initial.RadiusPt));
            // X maps to 0 and Y maps to 1; any other axis value lands on the Z segment (2).
            int axisIndex = initial.Axis == EVNERIA.Services.Shape3D.SphereDistributionAxis.X ? 0
                : initial.Axis == EVNERIA.Services.Shape3D.SphereDistributionAxis.Y ? 1 : 2;
            _axisToggle = new SegmentedToggleBar(new[] { "X 轴", "Y 轴", "Z 轴" }, axisIndex);
            _autoRotate = new CheckBox { Text = "自动旋转", AutoSize = true, Checked = initial.AutoRotate };
            // Grouping starts unchecked whenever hub binding is stored as on, because the two are
            // exclusive.
            _groupAfter = new CheckBox { Text = "完成后组合", AutoSize = true,
                Checked = initial.GroupAfter && !initial.BindHub };
            _bindHub = new CheckBox { Text = "绑到选中大球（树突跟随）", AutoSize = true, Checked = initial.BindHub };
            _bindHub.CheckedChanged += (_, __) => SyncBindHubUi();
            // Runs once here so the grouping box starts disabled when binding is already checked,
            // since CheckedChanged only fires on later changes.
            SyncBindHubUi();

            var cardWork = UiTheme.CreateModernCard(cardPadding: true);
            var grid = CreateFormGrid();
            AddFormRow(grid, "模式", _modeToggle);
            AddFormRow(grid, "半径 pt", _radius);
            AddFormRow(grid, "个数", _count);
            AddFormRow(grid, "对齐轴", _axisToggle);
            var gridStack = new TableLayoutPanel {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1
            };
            gridStack.Controls.Add(UiTheme.CreateSectionTitle("球面参数"));
            gridStack.Controls.Add(grid);
            cardWork.Controls.Add(gridStack);

            var cardOpts = UiTheme.CreateModernCard(cardPadding: true);
            var optsStack = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1 };
            optsStack.Controls.Add(UiTheme.CreateSectionTitle("选项"));
            optsStack.Controls.Add(_autoRotate);
            optsStack.Controls.Add(_bindHub);
            optsStack.Controls.Add(_groupAfter);
            cardOpts.Controls.Add(optsStack);

            var cardField = UiTheme.CreateModernCard(cardPadding: true);
            _fieldPanel = new ShapeFieldDomainPanel();
            _fieldPanel.WriteOptions(initial.Field);
            cardField.Controls.Add(_fieldPanel);

            var btnOk = new Button { Text = "生成", Width = 96, Height = 36, DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "取消", Width = 88, Height = 36, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // The OK button also serves as AcceptButton, so pressing Enter goes through this
            // handler too; the options are read and saved before the dialog closes.
            btnOk.Click += (_, __) => {
                ReadOptions();
                DialogResult = DialogResult.OK;
            };

            var buttonRow = new FlowLayoutPanel {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 4, 0, 0)
            };
            // In a right-to-left flow, the first control added sits at the far right, so Cancel
            // appears to the right of OK.
            buttonRow.Controls.Add(btnCancel);
            buttonRow.Controls.Add(btnOk);

            // The single column stacks the header, the three cards and the button row top to
            // bottom in the order they are added.
            var root = new TableLayoutPanel {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            root.Controls.Add(UiTheme.CreateDialogHeader(
                "球面分布",
                "选中刺突模板；勾选「绑到选中大球」时请同时选中参考球，生成后转球/切视角树突会跟随。不绑球时可只选刺突。叠放副本仅三维角不同；验收勿用前视。",
                IconAssetKey));
            root.Controls.Add(cardWork);
            root.Controls.Add(cardOpts);
            root.Controls.Add(cardField);
            root.Controls.Add(buttonRow);
            Controls.Add(root);
            // Runs after every control exists, because it styles the buttons, numeric boxes and
            // check boxes built above.
            ApplyStyles(btnOk, btnCancel);
        }

        /// <summary>
        /// Loads stored options, shows the form modally over the given owner, and returns true with
        /// the options only on an OK result; on any other result it returns false and options stays
        /// null.
        /// </summary>
        internal static bool TryShow(IWin32Window owner, Microsoft.Office.Interop.PowerPoint.Application app,
            out EVNERIA.Services.Shape3D.SphereDistributionOptions options) {
            options = null;
            var initial = EVNERIA.Services.Shape3D.SphereDistributionOptions.FromStored(
                EVNERIA.Services.Shape3DArrayOptionsStore.LoadOrDefault());
            using (var form = new Shape3DSphereDistributionForm(app, initial)) {
                if (OfficeModalHelper.ShowDialog(form, owner) != DialogResult.OK) return false;
                options = form.Options;
                return true;
            }
        }

    /// <summary>
    /// Rebuilds Options from the controls, then loads the stored settings, writes the new values
    /// into them and saves them back, so the next dialog starts from this choice.
    /// </summary>
    private void ReadOptions() {
        Options = new EVNERIA.Services.Shape3D.SphereDistributionOptions {
            Mode = _modeToggle.SelectedIndex == 1
                ? EVNERIA.Services.Shape3D.SphereDistributionMode.Distribute
                : EVNERIA.Services.Shape3D.SphereDistributionMode.Copy,
            RadiusPt = (float)_radius.Value,
            Count = (int)_count.Value,
            AutoRotate = _autoRotate.Checked,
            Axis = _axisToggle.SelectedIndex == 0
                ? EVNERIA.Services.Shape3D.SphereDistributionAxis.X
                : _axisToggle.SelectedIndex == 1
                    ? EVNERIA.Services.Shape3D.SphereDistributionAxis.Y
                    : EVNERIA.Services.Shape3D.SphereDistributionAxis.Z,
            BindHub = _bindHub.Checked,
            GroupAfter = !_bindHub.Checked && _groupAfter.Checked,
            Field = _fieldPanel.ReadOptions()
        };
        // The store is loaded again here rather than reusing an earlier copy, and SaveTo writes
        // this dialog's values into that freshly loaded object.
        var stored = EVNERIA.Services.Shape3DArrayOptionsStore.LoadOrDefault();
        Options.SaveTo(stored);
        EVNERIA.Services.Shape3DArrayOptionsStore.Save(stored);
    }

        /// <summary>
        /// Checking hub binding clears and disables grouping; unchecking it only re-enables the box
        /// and does not restore its earlier check.
        /// </summary>
        private void SyncBindHubUi() {
            if (_bindHub.Checked) {
                _groupAfter.Checked = false;
                _groupAfter.Enabled = false;
                return;
            }

            _groupAfter.Enabled = true;
        }

        private void ApplyStyles(Button btnOk, Button btnCancel) {
            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);
            UiTheme.StyleNumericUpDown(_count);
            UiTheme.StyleNumericUpDown(_radius);
            UiTheme.StyleCheckBox(_autoRotate);
            UiTheme.StyleCheckBox(_bindHub);
            UiTheme.StyleCheckBox(_groupAfter);
        }

        /// <summary>
        /// Minimum and Maximum are set before Value in the initializer, so the value is checked
        /// against the new range and not the control's default range.
        /// </summary>
        private static NumericUpDown CreateNumeric(int min, int max, decimal value) {
            return new NumericUpDown {
                Minimum = min,
                Maximum = max,
                Value = value,
                Width = 88
            };
        }

        /// <summary>
        /// Same as CreateNumeric but with a set number of decimal places; the radius uses one.
        /// </summary>
        private static NumericUpDown CreateDecimal(int min, int max, int decimals, decimal value) {
            return new NumericUpDown {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Value = value,
                Width = 88
            };
        }

        /// <summary>
        /// Two columns: a fixed 96 px label column and an editor column that takes the remaining
        /// width.
        /// </summary>
        private static TableLayoutPanel CreateFormGrid() {
            var grid = new TableLayoutPanel {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnStyles = {
                    new ColumnStyle(SizeType.Absolute, 96),
                    new ColumnStyle(SizeType.Percent, 100)
                }
            };
            return grid;
        }

        private static void AddFormRow(TableLayoutPanel grid, string label, Control editor) {
            // The post-increment gives the index of the new row, then grows the count; the first
            // call uses row 0 and leaves RowCount at 1.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The label's top margin is 4 px larger than the editor's 4 px top margin.
            grid.Controls.Add(new Label {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 4),
                ForeColor = UiTheme.TextPrimary
            }, 0, row);
            editor.Margin = new Padding(0, 4, 0, 4);
            editor.Anchor = AnchorStyles.Left;
            grid.Controls.Add(editor, 1, row);
        }
    }
}
