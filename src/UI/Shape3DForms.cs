/*
 * Two modal dialogs for editing selected 3D shapes. One gathers hue, saturation and brightness
 * offsets. The other gathers how many in-place copies to make per shape and whether to select them
 * afterwards. Each dialog is opened only through its static TryShow, which builds the form, shows
 * it via OfficeModalHelper.ShowDialog and hands back values through out parameters only when the
 * result is OK. The duplicate dialog keeps a slider and a number box in step through a shared
 * reentrancy flag, so that either control can drive the count.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace EVNERIA.UI {
    /// <summary>
    /// Collects three HSB offsets. The constructor is private, so callers go through TryShow and
    /// get plain floats rather than the controls.
    /// </summary>
    internal sealed class Shape3DColorAdjustForm : Form {
        private readonly NumericUpDown _hue, _sat, _light;

        private Shape3DColorAdjustForm() {
            Text = "整体调色";
            UiTheme.ConfigureStandardDialog(this, true);
            // All three start at 0, so pressing OK without changes returns zeros, which is the
            // same as no adjustment. Hue spans -180..180 degrees, a half turn each way; saturation
            // and brightness span -100..100 percent.
            _hue = new NumericUpDown { Minimum = -180, Maximum = 180, Value = 0, Width = 120 };
            _sat = new NumericUpDown { Minimum = -100, Maximum = 100, Value = 0, Width = 120 };
            _light = new NumericUpDown { Minimum = -100, Maximum = 100, Value = 0, Width = 120 };
            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "色相偏移 °", _hue);
            UiTheme.AddFormGridRow(grid, "饱和度 %", _sat);
            UiTheme.AddFormGridRow(grid, "亮度 %", _light);
            var card = UiTheme.CreateModernCard(true);
            var contentStack = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Top };
            contentStack.Controls.Add(UiTheme.CreateSectionTitle("色相 / 饱和度 / 亮度（HSB）"));
            contentStack.Controls.Add(grid);
            card.Controls.Add(contentStack);
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            var buttons = UiTheme.CreateDialogButtonBar(ok, cancel);
            var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            root.Controls.Add(UiTheme.CreateTextDialogHeader("整体调色", "对选中对象统一调整色相、饱和度与亮度（HSB Brightness，非 HSL Lightness）。"));
            root.Controls.Add(card);
            root.Controls.Add(buttons);
            Controls.Add(root);
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StyleNumericUpDown(_hue);
            UiTheme.StyleNumericUpDown(_sat);
            UiTheme.StyleNumericUpDown(_light);
        }

        /// <summary>
        /// The outputs are zeroed before showing, so a cancelled dialog returns false with 0, 0, 0.
        /// The decimal values are converted to float only after OK.
        /// </summary>
        public static bool TryShow(IWin32Window owner, out float hue, out float sat, out float light) {
            hue = sat = light = 0f;
            using (var form = new Shape3DColorAdjustForm()) {
                if (OfficeModalHelper.ShowDialog(form, owner) != DialogResult.OK) {
                    return false;
                }
                // Values are read inside the using block, while the form and its controls are not
                // yet disposed.
                hue = (float)form._hue.Value;
                sat = (float)form._sat.Value;
                light = (float)form._light.Value;
                return true;
            }
        }
    }

    /// <summary>
    /// Absolutely positioned dialog with fixed pixel layout. The results are exposed through
    /// CopiesPerShape and SelectCreated, which are filled only when the OK button is clicked.
    /// </summary>
    internal sealed class Shape3DDuplicateBatchForm : Form {
        private const int FormWidth = 440;
        private const int FormHeight = 380;

        private readonly TrackBar _track;
        private readonly NumericUpDown _count;
        private readonly Label _countDisplay;
        private readonly CheckBox _selectCreated;
        /// <summary>
        /// Set while one control is pushing its value into the other, so the ValueChanged that this
        /// raises doesn't push back and recurse.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Defaults match the controls' initial values (3 copies, checkbox ticked).
        /// </summary>
        internal int CopiesPerShape { get; private set; } = 3;

        internal bool SelectCreated { get; private set; } = true;

        private Shape3DDuplicateBatchForm(int selectedCount) {
            this.Text = "批量原位复制";
            UiTheme.ConfigureStandardDialog(this, false);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ClientSize = new Size(FormWidth, FormHeight);
            this.MinimumSize = new Size(FormWidth, FormHeight);
            this.MaximizeBox = false;
            this.AutoScroll = false;

            var headerCard = new Panel {
                Location = new Point(20, 16),
                Size = new Size(400, 88),
                BackColor = UiTheme.Surface
            };
            PaintCardBorder(headerCard);

            // Negative counts are shown as 0. For example, -2 displays "0".
            headerCard.Controls.Add(new Label {
                Text = string.Format(CultureInfo.CurrentCulture, "已选择 {0} 个对象", Math.Max(0, selectedCount)),
                AutoSize = false,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10f, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                Location = new Point(14, 12),
                Size = new Size(368, 24)
            });

            headerCard.Controls.Add(new Label {
                Text = "在原位置批量复制选中对象，适合后续逐层调整样式或做重复叠加。",
                AutoSize = false,
                ForeColor = UiTheme.TextSecondary,
                Location = new Point(14, 40),
                Size = new Size(368, 36)
            });

            var settingsCard = new Panel {
                Location = new Point(20, 116),
                Size = new Size(400, 168),
                BackColor = UiTheme.Surface
            };
            PaintCardBorder(settingsCard);

            settingsCard.Controls.Add(new Label {
                Text = "复制份数",
                AutoSize = true,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10f, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                Location = new Point(14, 12)
            });

            _countDisplay = new Label {
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Text = "当前：3 份",
                Location = new Point(14, 40)
            };

            // The slider and the number box share the 1..50 range, so copying a value from one to
            // the other can never fall outside the target's bounds and throw.
            _track = new TrackBar {
                Minimum = 1,
                Maximum = 50,
                Value = 3,
                TickFrequency = 5,
                TickStyle = TickStyle.BottomRight,
                AutoSize = false,
                Location = new Point(10, 68),
                Size = new Size(280, 45)
            };

            _count = new NumericUpDown {
                Minimum = 1,
                Maximum = 50,
                Value = 3,
                TextAlign = HorizontalAlignment.Center,
                InterceptArrowKeys = true,
                Location = new Point(300, 76),
                Size = new Size(72, 28)
            };

            _selectCreated = new CheckBox {
                Text = "完成后选中新复制对象",
                AutoSize = true,
                Checked = true,
                Location = new Point(14, 128)
            };

            // The slider's Scroll and ValueChanged can both fire for one drag. The second call
            // finds the values already equal and only rewrites the same label text.
            _track.ValueChanged += (_, __) => SyncFromTrack();
            _track.Scroll += (_, __) => SyncFromTrack();
            _count.ValueChanged += (_, __) => SyncFromCount();

            settingsCard.Controls.Add(_countDisplay);
            settingsCard.Controls.Add(_track);
            settingsCard.Controls.Add(_count);
            settingsCard.Controls.Add(_selectCreated);

            var ok = new Button {
                Text = "复制",
                DialogResult = DialogResult.OK,
                Location = new Point(188, 324),
                Size = new Size(112, 36)
            };
            var cancel = new Button {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Location = new Point(312, 324),
                Size = new Size(112, 36)
            };

            AcceptButton = ok;
            CancelButton = cancel;
            // Results are captured here, not in TryShow, because only this handler copies the
            // control values into the properties. Setting DialogResult closes the modal with OK.
            ok.Click += (_, __) => {
                CopiesPerShape = (int)_count.Value;
                SelectCreated = _selectCreated.Checked;
                DialogResult = DialogResult.OK;
            };

            Controls.Add(headerCard);
            Controls.Add(settingsCard);
            Controls.Add(ok);
            Controls.Add(cancel);

            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            // Turning AutoSize off after styling keeps the 112×36 sizes set above, so the buttons
            // stay at their absolute positions.
            ok.AutoSize = false;
            cancel.AutoSize = false;
            UiTheme.StyleNumericUpDown(_count);
            UiTheme.StyleCheckBox(_selectCreated);
            // Seeds the label from the number box, giving "当前：3 份" for the default of 3.
            UpdateCountDisplay((int)_count.Value);
        }

        /// <summary>
        /// Hooks a one-pixel border drawn on every repaint; a null panel is ignored. Width and
        /// height are reduced by 1 because DrawRectangle covers width+1 pixels. For a 400×88 panel,
        /// the border runs from x 0..399 and y 0..87, so it stays inside the client area.
        /// </summary>
        private static void PaintCardBorder(Panel card) {
            if (card == null) {
                return;
            }

            card.Paint += (_, e) => {
                using (var pen = new Pen(UiTheme.BorderSubtle)) {
                    var rect = card.ClientRectangle;
                    rect.Width -= 1;
                    rect.Height -= 1;
                    e.Graphics.DrawRectangle(pen, rect);
                }
            };
        }

        /// <summary>
        /// Example: dragging the slider to 10 sets the flag and assigns 10 to the number box. The
        /// number box's ValueChanged then calls SyncFromCount, which returns at once because the
        /// flag is set. The label then reads 10, and the flag is cleared.
        /// </summary>
        private void SyncFromTrack() {
            if (_syncing) {
                return;
            }

            _syncing = true;
            var value = _track.Value;
            // The equality check avoids assigning the same value and raising another change event.
            if (_count.Value != value) {
                _count.Value = value;
            }
            UpdateCountDisplay(value);
            _syncing = false;
        }

        /// <summary>
        /// The mirror of SyncFromTrack: typing or spinning in the number box moves the slider,
        /// guarded by the same flag.
        /// </summary>
        private void SyncFromCount() {
            if (_syncing) {
                return;
            }

            _syncing = true;
            var value = (int)_count.Value;
            if (_track.Value != value) {
                _track.Value = value;
            }
            UpdateCountDisplay(value);
            _syncing = false;
        }

        private void UpdateCountDisplay(int value) {
            _countDisplay.Text = string.Format(CultureInfo.CurrentCulture, "当前：{0} 份", value);
        }

        /// <summary>
        /// On cancel this returns false and leaves the outputs at the defaults of 3 copies and
        /// select-created true. On OK it returns what the click handler stored.
        /// </summary>
        internal static bool TryShow(
            IWin32Window owner,
            int selectedCount,
            out int copies,
            out bool selectCreated) {
            copies = 3;
            selectCreated = true;

            using (var form = new Shape3DDuplicateBatchForm(selectedCount)) {
                if (OfficeModalHelper.ShowDialog(form, owner) != DialogResult.OK) {
                    return false;
                }

                copies = form.CopiesPerShape;
                selectCreated = form.SelectCreated;
                return true;
            }
        }
    }
}
