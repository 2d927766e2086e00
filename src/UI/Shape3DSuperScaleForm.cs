/*
 * Provides a non-modal tool window that scales the selected 3D shapes up or down by a typed factor
 * without closing. Selected shape ids are cached on Load, on Shown and around each scale, because
 * the selection read from PowerPoint may be empty once this window has focus. The last non-empty
 * id list is what Shape3DTransformService.SuperScale receives. The factor is saved to the settings
 * store after each successful scale and again when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.UI {
    internal sealed class Shape3DSuperScaleForm : Form {
        private readonly Microsoft.Office.Interop.PowerPoint.Application _app;
        private readonly NumericUpDown _factor;
        private readonly Button _btnEnlarge;
        private readonly Button _btnShrink;
        /// <summary>
        /// Replaced only by a non-empty selection, so a read that returns nothing or throws keeps
        /// the previous ids.
        /// </summary>
        private List<int> _cachedRootShapeIds = new List<int>();

        public Shape3DSuperScaleForm(Microsoft.Office.Interop.PowerPoint.Application app) {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            float initial = Shape3DSuperScaleSettingsStore.LoadOrDefault().Factor;
            // Clamped to the control's range of 1.01 to 10, so assigning Value below cannot fall
            // outside Minimum and Maximum.
            initial = Math.Max(1.01f, Math.Min(10f, initial));

            Text = "三维缩放";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14, 12, 14, 12);
            // Lets the form's KeyDown handler see Enter before the focused control handles it.
            KeyPreview = true;

            _factor = new NumericUpDown {
                DecimalPlaces = 2,
                Minimum = 1.01m,
                Maximum = 10m,
                Increment = 0.05m,
                Value = (decimal)initial,
                Width = 88
            };
            UiTheme.StyleNumericUpDown(_factor);

            var factorRow = new FlowLayoutPanel {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 10)
            };
            factorRow.Controls.Add(new Label {
                Text = "倍率",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 10, 0)
            });
            factorRow.Controls.Add(_factor);

            _btnEnlarge = new Button {
                Text = "放大",
                AutoSize = false,
                Height = 36,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 4, 0)
            };
            _btnShrink = new Button {
                Text = "缩小",
                AutoSize = false,
                Height = 36,
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 0, 0)
            };
            UiTheme.StyleSuccessButton(_btnEnlarge);
            UiTheme.StyleSecondaryButton(_btnShrink);

            var buttonRow = new TableLayoutPanel {
                ColumnCount = 2,
                AutoSize = true,
                Width = 280,
                Margin = new Padding(0, 0, 0, 10)
            };
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            buttonRow.Controls.Add(_btnEnlarge, 0, 0);
            buttonRow.Controls.Add(_btnShrink, 1, 0);

            var hint = new Label {
                AutoSize = false,
                Width = 280,
                Padding = new Padding(10, 8, 10, 8),
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = UiTheme.TextSecondary,
                Text = "Enter：按当前倍率放大；三维组合会递归缩放组内对象、深度和 Z，不按整体外框拉伸。"
            };

            var root = new TableLayoutPanel {
                ColumnCount = 1,
                AutoSize = true
            };
            root.Controls.Add(factorRow, 0, 0);
            root.Controls.Add(buttonRow, 0, 1);
            root.Controls.Add(hint, 0, 2);
            Controls.Add(root);
            // Kept as AcceptButton; the KeyDown handler also catches plain Enter and marks the key
            // handled.
            AcceptButton = _btnEnlarge;

            _btnEnlarge.Click += (_, __) => ApplyScale(enlarge: true);
            _btnShrink.Click += (_, __) => ApplyScale(enlarge: false);
            FormClosing += (_, __) => PersistFactor();
            KeyDown += OnFormKeyDown;
            // The cache is refreshed both when the form loads and when it is first shown.
            Load += (_, __) => RefreshSelectionCache();
            Shown += (_, __) => RefreshSelectionCache();
            UiTheme.ApplyFormChrome(this);
        }

        /// <summary>
        /// Reads the current selection's shape ids; exceptions are swallowed so a failed read
        /// leaves the cache unchanged.
        /// </summary>
        private void RefreshSelectionCache() {
            try {
                var roots = ShapePictureHelper.CollectSelectedShapes(_app)
                    .Select(s => s.Id)
                    .ToList();
                if (roots.Count > 0) _cachedRootShapeIds = roots;
            } catch {
            }
        }

        private void OnFormKeyDown(object sender, KeyEventArgs e) {
            // Only Enter with no Ctrl, Alt or Shift triggers enlarging; other keys and
            // combinations pass through.
            if (e.KeyCode != Keys.Return || e.Control || e.Alt || e.Shift) return;
            ApplyScale(enlarge: true);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Shrinking uses the reciprocal of the factor; a factor of 2 enlarges by 2 or shrinks by
        /// 1/2 = 0.5.
        /// </summary>
        private void ApplyScale(bool enlarge) {
            float f = (float)_factor.Value;
            // Factors of 1 or less are ignored, because a reciprocal of them would not shrink.
            if (f <= 1f) return;
            float factor = enlarge ? f : 1f / f;
            try {
                // The host window is activated and the cache refreshed first, so a live selection
                // replaces the cached ids when there is one.
                TryActivateHost();
                RefreshSelectionCache();
                Shape3DTransformService.SuperScale(_app, factor, _cachedRootShapeIds);
                // Refreshed again after scaling so the next click uses the selection as it stands
                // after the operation.
                RefreshSelectionCache();
                PersistFactor();
            } catch (Exception ex) {
                // Any failure from scaling or saving is shown in a warning box, and the window
                // stays open.
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void TryActivateHost() {
            try {
                // ActiveWindow may be null, so the null-conditional skips activation; other errors
                // are ignored.
                _app.ActiveWindow?.Activate();
            } catch {
            }
        }

        /// <summary>
        /// Saves the factor exactly as the control holds it; it runs after each successful scale
        /// and on closing.
        /// </summary>
        private void PersistFactor() {
            Shape3DSuperScaleSettingsStore.Save(new Shape3DSuperScaleSettings {
                Factor = (float)_factor.Value
            });
        }
    }
}
