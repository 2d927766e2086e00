/*
 * Runs a modal dialog to edit the per-click step sizes, in points, for the Z, depth and bevel
 * adjustments. TryShow loads the stored steps and hands them to the constructor. Each value is
 * clamped into its numeric box. OK rebuilds Options, and TryShow then saves them and returns them
 * to the caller.
 */
using System;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI {
    internal sealed class Shape3DTransformStepOptionsForm : Form {
        private readonly NumericUpDown _zStep;
        private readonly NumericUpDown _depthStep;
        private readonly NumericUpDown _bevelStep;
        /// <summary>
        /// Stays null until OK is clicked; TryShow reads it only after an OK result.
        /// </summary>
        public Shape3DTransformStepOptions Options { get; private set; }

        private Shape3DTransformStepOptionsForm(Shape3DTransformStepOptions initial) {
            // A null argument gives a new default options object.
            initial = initial?.Clone() ?? new Shape3DTransformStepOptions();
            Text = "三维编辑步长";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            // Each stored value goes through CreateStep, which clamps it to 0.1–500.
            _zStep = CreateStep((decimal)initial.ZStepPt);
            _depthStep = CreateStep((decimal)initial.DepthStepPt);
            _bevelStep = CreateStep((decimal)initial.BevelStepPt);

            var help = new Label {
                Text = "用于「三维编辑」菜单中 Z±、深度±、棱台± 的每次调节量（磅）。",
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(300, 0)
            };

            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            AddRow(table, "Z 步长 (pt)", _zStep);
            AddRow(table, "深度步长 (pt)", _depthStep);
            AddRow(table, "棱台步长 (pt)", _bevelStep);

            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
            AcceptButton = ok;
            CancelButton = cancel;

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            // In a right-to-left flow, OK is added first and sits rightmost, with Cancel to its
            // left.
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true };
            root.Controls.Add(help, 0, 0);
            root.Controls.Add(table, 0, 1);
            root.Controls.Add(buttons, 0, 2);
            Controls.Add(root);

            // Runs on a click or an Enter press through AcceptButton, before the dialog closes, so
            // Options is set by the time ShowDialog returns OK.
            ok.Click += (_, __) => ReadOptions();
            UiTheme.ApplyFormChrome(this);
        }

        /// <summary>
        /// Returns false with null options on cancel; on OK it saves the new steps to the store
        /// before returning them.
        /// </summary>
        public static bool TryShow(IWin32Window owner, out Shape3DTransformStepOptions options) {
            options = null;
            using (var form = new Shape3DTransformStepOptionsForm(Shape3DTransformStepOptionsStore.LoadOrDefault())) {
                if (OfficeModalHelper.ShowDialog(form, owner) != DialogResult.OK) return false;
                options = form.Options;
                Shape3DTransformStepOptionsStore.Save(options);
                return true;
            }
        }

        private void ReadOptions() {
            Options = new Shape3DTransformStepOptions {
                ZStepPt = (float)_zStep.Value,
                DepthStepPt = (float)_depthStep.Value,
                BevelStepPt = (float)_bevelStep.Value
            };
        }

        /// <summary>
        /// The value is clamped to the range before assignment; for example 0 becomes 0.1 and 800
        /// becomes 500. Minimum and Maximum are set first, so the assignment is checked against
        /// this range.
        /// </summary>
        private static NumericUpDown CreateStep(decimal value) {
            return new NumericUpDown {
                Minimum = 0.1m,
                Maximum = 500m,
                DecimalPlaces = 1,
                Increment = 0.5m,
                Width = 72,
                Value = Math.Max(0.1m, Math.Min(500m, value))
            };
        }

        private static void AddRow(TableLayoutPanel table, string label, Control editor) {
            // The post-increment gives the index of the new row and then grows the count, so rows
            // fill from 0 downward.
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new Label {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 0)
            }, 0, row);
            editor.Margin = new Padding(0, 3, 0, 3);
            table.Controls.Add(editor, 1, row);
        }
    }
}
