/*
 * Shows a dialog for changing only the preset material, light rig and fill transparency of a 3D
 * scene material entry. The constructor clones the source entry, fills two drop-down lists from
 * the catalog's options, preselects the items matching the entry's ids, and maps the 0–1
 * transparency onto a 0–100 slider. Both apply buttons call CommitTune, which takes a fresh clone
 * of the untouched source and writes the three chosen values into it. SaveBackToLibrary records
 * which apply button was used, and Cancel leaves TunedEntry as the constructor's clone.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.UI
{
    /// <summary>
    /// 材质微调表单：只改 预设材质 / 灯架 / 透明度，
    /// 不改棱台 / 深度 / 旋转，确保 3D 模型一致性。
    /// </summary>
    internal sealed class MaterialFineTuneForm : Form
    {
        private readonly ComboBox _materialBox;
        private readonly ComboBox _lightBox;
        private readonly TrackBar _transparency;
        private readonly Label _transparencyValue;
        /// <summary>
        /// Never modified, so every commit starts from a clean copy of the original entry and not
        /// from an earlier commit's result.
        /// </summary>
        private readonly Shape3DSceneMaterialEntry _source;

        /// <summary>微调完成后得到的新条目（克隆自源条目并改写材质字段）。</summary>
        public Shape3DSceneMaterialEntry TunedEntry { get; private set; }

        /// <summary>选择“赋予并写回库”时为 true（调用方会把 TunedEntry 写回当前库）。</summary>
        public bool SaveBackToLibrary { get; private set; }

        public MaterialFineTuneForm(Shape3DSceneMaterialEntry entry)
        {
            _source = entry ?? throw new ArgumentNullException(nameof(entry));
            // TunedEntry gets a value before any commit, and the controls below take their
            // starting ids and transparency from this copy.
            TunedEntry = entry.Clone();

            Text = "FireLorvara · 微调材质";
            Font = UiTheme.DefaultUiFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 280);
            BackColor = Color.White;
            DialogIconHelper.TryApplyFormIcon(this, "scene_render");

            var title = new Label { Text = "微调后赋予选区", AutoSize = true, Font = new Font(UiTheme.DefaultUiFont.FontFamily, 11f, FontStyle.Bold), Location = new Point(20, 16) };
            var tip = new Label { Text = "仅改材质 / 灯架 / 透明度；不改棱台、深度、旋转。", AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(20, 44) };

            // ---- 材质 ----
            var lbMat = new Label { Text = "材质", AutoSize = true, Location = new Point(20, 78) };
            _materialBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(90, 74), Width = 320 };
            UiTheme.StyleComboBox(_materialBox);
            foreach (var o in Shape3DPptNativeCatalog.GetMaterialOptions()) _materialBox.Items.Add(o);
            // If the entry's material id is missing from the catalog list, the first option gets
            // selected, and committing would then write that option's id.
            SelectById(_materialBox, TunedEntry.PresetMaterial);

            // ---- 灯架 ----
            var lbLit = new Label { Text = "灯架", AutoSize = true, Location = new Point(20, 118) };
            _lightBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(90, 114), Width = 320 };
            UiTheme.StyleComboBox(_lightBox);
            foreach (var o in Shape3DPptNativeCatalog.GetLightRigOptions()) _lightBox.Items.Add(o);
            SelectById(_lightBox, TunedEntry.PresetLighting);

            // ---- 透明度 ----
            var lbTrans = new Label { Text = "透明度", AutoSize = true, Location = new Point(20, 162) };
            // The stored transparency is clamped to 0..1 before scaling, so the value stays inside
            // the slider's range. For example, 0.347 becomes 34.7, which rounds to 35, and 1.4 is
            // clamped to 1, giving 100.
            _transparency = new TrackBar
            {
                Minimum = 0,
                Maximum = 100,
                TickFrequency = 10,
                Location = new Point(86, 152),
                Width = 260,
                AutoSize = false,
                Height = 40,
                Value = (int)Math.Round(Math.Max(0f, Math.Min(1f, TunedEntry.FillTransparency)) * 100f)
            };
            _transparencyValue = new Label { AutoSize = true, Location = new Point(350, 162), Text = _transparency.Value + "%" };
            _transparency.ValueChanged += (_, __) => _transparencyValue.Text = _transparency.Value + "%";

            // ---- 按钮 ----
            var btnApply = new Button { Text = "赋予选区", Width = 100, Height = 32, Location = new Point(120, 220), DialogResult = DialogResult.OK };
            var btnApplyAndSave = new Button { Text = "赋予并写回库", Width = 120, Height = 32, Location = new Point(228, 220) };
            var btnCancel = new Button { Text = "取消", Width = 80, Height = 32, Location = new Point(356, 220), DialogResult = DialogResult.Cancel };
            UiTheme.StylePrimaryButton(btnApply);
            UiTheme.StyleSecondaryButton(btnApplyAndSave);
            UiTheme.StyleSecondaryButton(btnCancel);

            btnApply.Click += (_, __) => { SaveBackToLibrary = false; CommitTune(); };
            // This button has no DialogResult of its own, so the handler sets OK and closes the
            // form explicitly after committing.
            btnApplyAndSave.Click += (_, __) => { SaveBackToLibrary = true; CommitTune(); DialogResult = DialogResult.OK; Close(); };

            Controls.Add(title);
            Controls.Add(tip);
            Controls.Add(lbMat);
            Controls.Add(_materialBox);
            Controls.Add(lbLit);
            Controls.Add(_lightBox);
            Controls.Add(lbTrans);
            Controls.Add(_transparency);
            Controls.Add(_transparencyValue);
            Controls.Add(btnApply);
            Controls.Add(btnApplyAndSave);
            Controls.Add(btnCancel);

            // Enter runs btnApply's click handler, so a commit happens with SaveBackToLibrary
            // false. Escape closes through Cancel without committing.
            AcceptButton = btnApply;
            CancelButton = btnCancel;
        }

        private void CommitTune()
        {
            TunedEntry = _source.Clone();

            // A selection can be null only if the list is empty, and in that case the source's id
            // is kept.
            var mat = _materialBox.SelectedItem as Shape3DPptNativeCatalog.NativeOption;
            var lit = _lightBox.SelectedItem as Shape3DPptNativeCatalog.NativeOption;
            if (mat != null) TunedEntry.PresetMaterial = mat.Id;
            if (lit != null) TunedEntry.PresetLighting = lit.Id;
            // Slider steps map back to a fraction, so 35 becomes 0.35. This also means any finer
            // transparency from the source is rounded to whole percent.
            TunedEntry.FillTransparency = _transparency.Value / 100f;
            // Called last, so it sees all three newly assigned values together.
            TunedEntry.Normalize();
        }

        /// <summary>
        /// Scans the items in order and selects the first NativeOption whose Id equals id, so with
        /// duplicate ids the first one wins. With no match it falls back to index 0, and on an
        /// empty list it leaves the selection unchanged.
        /// </summary>
        private static void SelectById(ComboBox box, int id)
        {
            for (int i = 0; i < box.Items.Count; i++)
            {
                var o = box.Items[i] as Shape3DPptNativeCatalog.NativeOption;
                if (o != null && o.Id == id)
                {
                    box.SelectedIndex = i;
                    return;
                }
            }
            if (box.Items.Count > 0) box.SelectedIndex = 0;
        }
    }
}
