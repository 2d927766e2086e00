using System;
using System.Globalization;
using System.Windows.Forms;
using EVNERIA.Services;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI
{
    /// <summary>组合内移动：常开小窗，每次点击按步长移动当前选中的组内子对象（X/Y/Z）。</summary>
    internal sealed class GroupInnerMoveForm : Form
    {
        private static GroupInnerMoveForm _instance;
        private readonly Application _app;
        private readonly NumericUpDown _numStep;
        private readonly NumericUpDown _numZStep;
        private readonly Label _lblStatus;

        private GroupInnerMoveForm(Application app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            Text = UiLanguageStore.UiText("FireLorvara — 组合内移动", "FireLorvara — Move inside group");
            UiTheme.ConfigureStandardDialog(this);
            TopMost = true;

            _numStep = new NumericUpDown { Minimum = 0.01m, Maximum = 500, DecimalPlaces = 2, Increment = 0.5m, Value = 1m, Width = 100 };
            _numZStep = new NumericUpDown { Minimum = 0.01m, Maximum = 500, DecimalPlaces = 2, Increment = 0.5m, Value = 1m, Width = 100 };
            UiTheme.StyleNumericUpDown(_numStep);
            UiTheme.StyleNumericUpDown(_numZStep);
            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, UiLanguageStore.UiText("平移步长（磅）", "Step (pt)"), _numStep);
            UiTheme.AddFormGridRow(grid, UiLanguageStore.UiText("Z 步长（磅）", "Z step (pt)"), _numZStep);

            var pad = new TableLayoutPanel { AutoSize = true, ColumnCount = 4 };
            pad.Controls.Add(MoveButton("↑", 0, -1, 0), 1, 0);
            pad.Controls.Add(MoveButton("←", -1, 0, 0), 0, 1);
            pad.Controls.Add(MoveButton("→", 1, 0, 0), 2, 1);
            pad.Controls.Add(MoveButton("↓", 0, 1, 0), 1, 2);
            pad.Controls.Add(MoveButton("Z+", 0, 0, 1), 3, 0);
            pad.Controls.Add(MoveButton("Z−", 0, 0, -1), 3, 2);

            _lblStatus = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary };
            var card = UiTheme.CreateModernCard(true);
            var stack = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
            stack.Controls.Add(grid);
            stack.Controls.Add(pad);
            stack.Controls.Add(_lblStatus);
            card.Controls.Add(stack);

            var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            root.Controls.Add(UiTheme.CreateTextDialogHeader(
                UiLanguageStore.UiText("组合内移动", "Move inside group"),
                UiLanguageStore.UiText("双击进入组合并选中子对象，再点方向按钮。", "Select child shapes inside a group, then click a direction.")));
            root.Controls.Add(card);
            Controls.Add(root);
        }

        internal static void ShowForApp(IWin32Window owner, Application app)
        {
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new GroupInnerMoveForm(app);
                _instance.FormClosed += (_, __) => _instance = null;
            }
            if (!_instance.Visible)
                _instance.Show(owner);
            _instance.BringToFront();
        }

        private Button MoveButton(string text, int dx, int dy, int dz)
        {
            var b = new Button { Text = text, Width = 44, Height = 36 };
            UiTheme.StyleSecondaryButton(b);
            b.Click += (_, __) => MoveBy(dx, dy, dz);
            return b;
        }

        private void MoveBy(int dx, int dy, int dz)
        {
            float step = (float)_numStep.Value, zStep = (float)_numZStep.Value;
            try
            {
                int n = GroupInnerEditService.MoveSelection(_app, dx * step, dy * step, dz * zStep);
                _lblStatus.Text = string.Format(CultureInfo.CurrentCulture,
                    UiLanguageStore.UiText("已移动 {0} 个对象", "Moved {0} shape(s)"), n);
            }
            catch (InvalidOperationException ex)
            {
                _lblStatus.Text = ex.Message;
            }
        }
    }
}
