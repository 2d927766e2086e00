/*
 * Shows a modal dialog that asks for a fillet radius in centimetres and whether to round only the
 * selected object or all vertices. TryShow builds the form, shows it through OfficeModalHelper,
 * and reads the radius and scope back only when the result is OK. The last accepted radius is kept
 * in a static field and preloads the next dialog.
 */
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    internal sealed class ShapeFilletForm : Form
    {
        /// <summary>
        /// This is shared by every instance for the life of the process. It changes only after an
        /// OK result.
        /// </summary>
        private static float _lastRadiusCm = 0.5f;
        private readonly NumericUpDown _radiusCm;
        private ShapeFilletScope _scope = ShapeFilletScope.AllVertices;

        private ShapeFilletForm()
        {
            Text = "圆角工具";
            UiTheme.ConfigureStandardDialog(this, sizable: true);
            // The stored radius always comes from this control, so it stays within 0.01..50 and
            // can be assigned back to Value safely.
            _radiusCm = new NumericUpDown
            {
                Minimum = 0.01m,
                Maximum = 50,
                DecimalPlaces = 2,
                Increment = 0.05m,
                Value = (decimal)_lastRadiusCm,
                Width = 120
            };
            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "圆角大小 cm", _radiusCm);
            var gp = UiTheme.CreateModernCard(true);
            var gl = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
            gl.Controls.Add(UiTheme.CreateSectionTitle("圆角参数"));
            gl.Controls.Add(grid);
            gp.Controls.Add(gl);
            // Both scope buttons close the dialog with OK. The Click handler runs before
            // ShowDialog returns, so _scope is already set when TryShow reads it.
            var btnSelected = new Button { Text = "指定顶点圆角", DialogResult = DialogResult.OK };
            btnSelected.Click += (_, __) => _scope = ShapeFilletScope.SelectedOnly;
            var btnAll = new Button { Text = "全部顶点圆角", DialogResult = DialogResult.OK };
            btnAll.Click += (_, __) => _scope = ShapeFilletScope.AllVertices;
            var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            UiTheme.StylePrimaryButton(btnSelected);
            UiTheme.StylePrimaryButton(btnAll);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.FormatDialogButton(btnSelected);
            UiTheme.FormatDialogButton(btnAll);
            UiTheme.FormatDialogButton(btnCancel);
            var btnPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 4, 0, 0)
            };
            // With RightToLeft flow, the first control added sits rightmost. The buttons therefore
            // read left to right as selected, all, cancel.
            btnPanel.Controls.Add(btnCancel);
            btnPanel.Controls.Add(btnAll);
            btnPanel.Controls.Add(btnSelected);
            var root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            root.Controls.Add(UiTheme.CreateTextDialogHeader("圆角工具", "指定：仅当前选中对象；全部：展开组合后处理全部子形状。"));
            root.Controls.Add(gp);
            root.Controls.Add(btnPanel);
            Controls.Add(root);
            // Esc maps to cancel. No AcceptButton is set, so Enter does not pick a scope.
            CancelButton = btnCancel;
            UiTheme.StyleNumericUpDown(_radiusCm);
        }

        /// <summary>
        /// On cancel it returns false, and the outputs hold the remembered radius and AllVertices,
        /// which callers should ignore. On OK it returns the chosen values and remembers the
        /// radius.
        /// </summary>
        public static bool TryShow(IWin32Window owner, out float radiusCm, out ShapeFilletScope scope)
        {
            radiusCm = _lastRadiusCm;
            scope = ShapeFilletScope.AllVertices;
            using (var form = new ShapeFilletForm())
            {
                if (OfficeModalHelper.ShowDialog(form, owner) != DialogResult.OK)
                    return false;
                radiusCm = (float)form._radiusCm.Value;
                scope = form._scope;
                _lastRadiusCm = radiusCm;
                return true;
            }
        }
    }
}
