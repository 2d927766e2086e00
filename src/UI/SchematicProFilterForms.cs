/*
 * Builds five modal WinForms dialogs that collect image-adjustment settings: unsharp-mask
 * sharpening, a five-slider colour grade, an inner glow, a one-click cover mood preset and an
 * outer glow. Each constructor seeds its controls from defaults or an optional saved string
 * dictionary, clamps those values into the controls' ranges, styles the controls through UiTheme
 * and lays them out with PsFormUtil.MountModern. Every form except the outer glow passes an
 * optional preview image path and a callback to SchematicLivePreview.Attach, and the callback
 * applies the matching SchematicProPictureOps or SchematicPictureIo operation using the current
 * control values. The public result properties are filled only when OK is clicked. The
 * CaptureParams methods read the controls directly and return an invariant-culture dictionary
 * whose keys match what the constructors read back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;

namespace EVNERIA.UI
{
    /// <summary>USM 锐化（PS 向）。</summary>
    internal sealed class SchematicSharpenForm : Form
    {
        private readonly NumericUpDown _amount;
        private readonly NumericUpDown _radius;
        private readonly NumericUpDown _threshold;
        private readonly CheckBox _hp;

        /// <summary>
        /// These properties are written only by the OK click handler; after Cancel or a close they
        /// keep their defaults (0 and false), so callers should read them only after
        /// DialogResult.OK, or use CaptureParams instead.
        /// </summary>
        public float Amount { get; private set; }
        public float RadiusPx { get; private set; }
        public int Threshold { get; private set; }
        public bool UseHighPass { get; private set; }

        /// <summary>
        /// saved is expected to be a dictionary from an earlier CaptureParams call; previewPng, if
        /// given, is passed to SchematicLivePreview.Attach.
        /// </summary>
        public SchematicSharpenForm(
            IDictionary<string, string> saved = null,
            string previewPng = null)
        {
            Text = "FireLorvara · USM 锐化";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");

            // Defaults are used when saved is null or when a key is missing or unparsable.
            float a = 1.2f, r = 1.5f;
            int th = 2;
            bool hp = false;
            if (saved != null)
            {
                a = TryF(saved, "amount", a);
                r = TryF(saved, "radius", r);
                th = TryI(saved, "thr", th);
                hp = TryB(saved, "hp", hp);
            }

            // Values are clamped before assigning Value because NumericUpDown throws when Value
            // falls outside Minimum..Maximum; for example, a saved amount of "7" becomes 5 and a
            // saved radius of "0.1" becomes 0.3.
            _amount = new NumericUpDown { Minimum = 0.1M, Maximum = 5, DecimalPlaces = 2, Increment = 0.1M, Value = (decimal)Clamp(a, 0.1f, 5f), Width = 100 };
            _radius = new NumericUpDown { Minimum = 0.3M, Maximum = 50, DecimalPlaces = 1, Increment = 0.1M, Value = (decimal)Clamp(r, 0.3f, 50f), Width = 100 };
            _threshold = new NumericUpDown { Minimum = 0, Maximum = 40, Value = (decimal)Math.Max(0, Math.Min(40, th)), Width = 100 };
            _hp = new CheckBox { Text = "高反差保留叠加（更像封面锐化）", AutoSize = true, Checked = hp };

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // A button with a DialogResult closes the dialog only after its Click handlers finish,
            // so the control values are copied while the controls still exist.
            ok.Click += (_, __) =>
            {
                Amount = (float)_amount.Value;
                RadiusPx = (float)_radius.Value;
                Threshold = (int)_threshold.Value;
                UseHighPass = _hp.Checked;
            };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleCheckBox(_hp);
            foreach (var n in new[] { _amount, _radius, _threshold })
                UiTheme.StyleNumericUpDown(n);

            PsFormUtil.MountModern(this, 480, 420,
                UiTheme.CreateTextDialogHeader("USM 锐化", "对齐 PS：再次打开恢复上次数量/半径/阈值。"),
                new Label { Text = "— USM 锐化 —", AutoSize = true, ForeColor = UiTheme.TextSecondary },
                PsFormUtil.LabelValue("数量", _amount),
                PsFormUtil.LabelValue("半径 (像素)", _radius),
                PsFormUtil.LabelValue("阈值", _threshold),
                new Label { Text = "— 或 —", AutoSize = true, ForeColor = UiTheme.TextSecondary },
                _hp,
                PsFormUtil.OkCancel(ok, cancel));

            // The callback reads the live controls rather than the result properties, so the
            // preview shows edits that are not yet confirmed. The high-pass branch ignores the
            // threshold, and its argument order (radius, amount) differs from UnsharpMaskInPlace
            // (amount, radius, threshold).
            SchematicLivePreview.Attach(this, previewPng, mat =>
            {
                if (_hp.Checked)
                    SchematicProPictureOps.HighPassOverlayInPlace(mat, (float)_radius.Value, (float)_amount.Value);
                else
                    SchematicProPictureOps.UnsharpMaskInPlace(mat, (float)_amount.Value, (float)_radius.Value, (int)_threshold.Value);
            });
        }

        /// <summary>
        /// Reads the controls, not the properties, so it returns the on-screen values even after
        /// Cancel. The keys must match those the constructor passes to TryF/TryI/TryB. Invariant
        /// culture makes "1.5" round-trip under any locale, and the comparer makes key lookups
        /// case-insensitive.
        /// </summary>
        public Dictionary<string, string> CaptureParams()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["amount"] = ((float)_amount.Value).ToString(CultureInfo.InvariantCulture),
                ["radius"] = ((float)_radius.Value).ToString(CultureInfo.InvariantCulture),
                ["thr"] = ((int)_threshold.Value).ToString(CultureInfo.InvariantCulture),
                ["hp"] = _hp.Checked ? "1" : "0"
            };
        }

        private static float Clamp(float v, float lo, float hi) => Math.Max(lo, Math.Min(hi, v));
        /// <summary>
        /// Returns the fallback when the dictionary is null, the key is absent or the text does not
        /// parse as an invariant-culture float; range checks happen later when the controls are
        /// built.
        /// </summary>
        private static float TryF(IDictionary<string, string> d, string k, float fb)
        { if (d == null || !d.TryGetValue(k, out var str)) return fb; return float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fb; }
        private static int TryI(IDictionary<string, string> d, string k, int fb)
        { if (d == null || !d.TryGetValue(k, out var str)) return fb; return int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fb; }
        /// <summary>
        /// Accepts exactly "1" or "0", or "true"/"false" in any case; any other text, such as "yes"
        /// or " 1", yields the fallback.
        /// </summary>
        private static bool TryB(IDictionary<string, string> d, string k, bool fb)
        { if (d == null || !d.TryGetValue(k, out var str)) return fb; if (str == "1" || string.Equals(str, "true", StringComparison.OrdinalIgnoreCase)) return true; if (str == "0" || string.Equals(str, "false", StringComparison.OrdinalIgnoreCase)) return false; return fb; }
    }

    /// <summary>统一色调 ColorGrade。</summary>
    internal sealed class SchematicColorGradeForm : Form
    {
        private readonly NumericUpDown _temp, _tint, _exp, _con, _sat;

        public float Temperature { get; private set; }
        public float Tint { get; private set; }
        public float Exposure { get; private set; }
        public float Contrast { get; private set; }
        public float Saturation { get; private set; }

        public SchematicColorGradeForm(
            IDictionary<string, string> saved = null,
            string previewPng = null)
        {
            Text = "FireLorvara · 统一色调";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_color_grade");

            // Defaults apply when saved is null or a key is missing; the keys t, ti, e, c and s
            // must match those written by CaptureParams.
            float t = -12f, ti = 4f, e = 2f, c = 10f, s = 8f;
            if (saved != null)
            {
                t = TryF(saved, "t", t);
                ti = TryF(saved, "ti", ti);
                e = TryF(saved, "e", e);
                c = TryF(saved, "c", c);
                s = TryF(saved, "s", s);
            }

            // Num clamps each value to -100..100, so a saved "t" of "-150" opens as -100.
            _temp = Num(-100, 100, (decimal)t);
            _tint = Num(-100, 100, (decimal)ti);
            _exp = Num(-100, 100, (decimal)e);
            _con = Num(-100, 100, (decimal)c);
            _sat = Num(-100, 100, (decimal)s);

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // Same pattern as the sharpen form: the properties are copied only on OK, and the
            // preview below reads the controls directly.
            ok.Click += (_, __) =>
            {
                Temperature = (float)_temp.Value;
                Tint = (float)_tint.Value;
                Exposure = (float)_exp.Value;
                Contrast = (float)_con.Value;
                Saturation = (float)_sat.Value;
            };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            foreach (var n in new[] { _temp, _tint, _exp, _con, _sat })
                UiTheme.StyleNumericUpDown(n);

            PsFormUtil.MountModern(this, 520, 520,
                UiTheme.CreateTextDialogHeader("统一色调", "对齐 PS/ACR：拖动滑杆即时预览；再次打开恢复上次色温/曝光等。"),
                new Label { Text = "— 白平衡 —", AutoSize = true, ForeColor = UiTheme.TextSecondary },
                PsFormUtil.SliderValue("色温", _temp),
                PsFormUtil.SliderValue("色调", _tint),
                new Label { Text = "— 曝光 —", AutoSize = true, ForeColor = UiTheme.TextSecondary },
                PsFormUtil.SliderValue("曝光", _exp),
                PsFormUtil.SliderValue("对比度", _con),
                new Label { Text = "— 存在感 —", AutoSize = true, ForeColor = UiTheme.TextSecondary },
                PsFormUtil.SliderValue("饱和度", _sat),
                PsFormUtil.OkCancel(ok, cancel));

            // The arguments are passed in the order temperature, tint, exposure, contrast,
            // saturation, which must match ColorGradeInPlace's parameter order.
            SchematicLivePreview.Attach(this, previewPng, mat =>
            {
                SchematicProPictureOps.ColorGradeInPlace(mat,
                    (float)_temp.Value, (float)_tint.Value, (float)_exp.Value,
                    (float)_con.Value, (float)_sat.Value);
            });
        }

        /// <summary>
        /// Keys mirror the constructor's TryF lookups, so a dictionary saved here restores the same
        /// five values on the next open.
        /// </summary>
        public Dictionary<string, string> CaptureParams()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["t"] = ((float)_temp.Value).ToString(CultureInfo.InvariantCulture),
                ["ti"] = ((float)_tint.Value).ToString(CultureInfo.InvariantCulture),
                ["e"] = ((float)_exp.Value).ToString(CultureInfo.InvariantCulture),
                ["c"] = ((float)_con.Value).ToString(CultureInfo.InvariantCulture),
                ["s"] = ((float)_sat.Value).ToString(CultureInfo.InvariantCulture)
            };
        }

        private static float TryF(IDictionary<string, string> d, string k, float fb)
        { if (d == null || !d.TryGetValue(k, out var str)) return fb; return float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fb; }

        /// <summary>
        /// Clamps v into min..max before assigning Value, which avoids NumericUpDown's out-of-range
        /// exception. DecimalPlaces is left at its default of 0.
        /// </summary>
        private static NumericUpDown Num(decimal min, decimal max, decimal v) =>
            new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, v)), Width = 100 };
    }

    /// <summary>
    /// 光晕类：内发光真写进图片像素；外发光见 <see cref="SchematicRasterOuterGlowForm"/>。
    /// </summary>
    internal sealed class SchematicRasterInnerGlowForm : Form
    {
        private readonly NumericUpDown _size;
        private readonly NumericUpDown _op;
        private readonly ComboBox _color;
        private readonly ComboBox _src;

        /// <summary>范围：0 图层边缘（默认）、1 自动主体轮廓。</summary>
        private readonly ComboBox _scope;

        /// <summary>
        /// SizePx is in pixels (1–120); Opacity is a fraction from 0.05 to 1, not a percentage; Rgb
        /// is packed as 0xRRGGBB.
        /// </summary>
        public float SizePx { get; private set; }
        public float Opacity { get; private set; }
        public int Rgb { get; private set; }
        public bool SourceEdge { get; private set; }
        public bool UseSubjectContour { get; private set; }

        /// <summary>
        /// Holds the last custom colour from the picker, packed as 0xRRGGBB. ResolveColor returns
        /// it only when the colour list is at index 4.
        /// </summary>
        private int _rgb = unchecked((int)0x66CCFF);

        public SchematicRasterInnerGlowForm(
            IDictionary<string, string> saved = null,
            string previewPng = null)
        {
            Text = "FireLorvara · 真内发光";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");

            // The third argument of each SchematicAdjustStore call is the default used for a new
            // dialog.
            var defSize = SchematicAdjustStore.GetFloat(saved, "size", 36f);
            var defOp = SchematicAdjustStore.GetFloat(saved, "op", 70f);
            var defEdge = SchematicAdjustStore.GetBool(saved, "edge", true);
            var defContour = SchematicAdjustStore.GetBool(saved, "subject", false);

            // The size is clamped to 1..120 before being assigned; for example, a saved 200 opens
            // as 120.
            _size = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 120,
                Value = (decimal)Math.Max(1, Math.Min(120, defSize)),
                Width = 100
            };
            _op = new NumericUpDown
            {
                Minimum = 5,
                Maximum = 100,
                Value = (decimal)Math.Max(5, Math.Min(100, defOp)),
                Width = 100
            };
            // The colour list opens on index 0 every time; the constructor reads no saved colour
            // value.
            _color = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            _color.Items.AddRange(new object[] { "科技青", "冷白", "暖橙", "荧光绿", "自定义…" });
            _color.SelectedIndex = 0;

            _src = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            _src.Items.AddRange(new object[] { "边缘", "居中" });
            // Index 0 means the glow comes from the edge, so a saved edge flag of true selects it.
            _src.SelectedIndex = defEdge ? 0 : 1;

            _scope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            _scope.Items.AddRange(new object[] { "图层边缘（推荐）", "自动主体轮廓" });
            _scope.SelectedIndex = defContour ? 1 : 0;

            var pick = new Button { Text = "拾取颜色…", Width = 110, Height = 28 };
            // Packs the chosen colour as R<<16 | G<<8 | B and drops alpha; for example, R=255,
            // G=128, B=0 gives 0xFF8000. It then selects index 4 so that ResolveColor returns the
            // picked value. Cancelling the picker leaves both _rgb and the selection unchanged.
            pick.Click += (_, __) =>
            {
                using var dlg = new ColorDialog();
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _rgb = (dlg.Color.R << 16) | (dlg.Color.G << 8) | dlg.Color.B;
                    _color.SelectedIndex = 4;
                }
            };

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // The percentage spinner is stored as a fraction: 70 becomes 0.7. The preview callback
            // applies the same conversions, so the preview and the accepted result agree.
            ok.Click += (_, __) =>
            {
                SizePx = (float)_size.Value;
                Opacity = (float)_op.Value / 100f;
                SourceEdge = _src.SelectedIndex == 0;
                UseSubjectContour = _scope.SelectedIndex == 1;
                Rgb = ResolveColor();
            };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleSecondaryButton(pick);
            UiTheme.StyleNumericUpDown(_size);
            UiTheme.StyleNumericUpDown(_op);
            UiTheme.StyleComboBox(_color);
            UiTheme.StyleComboBox(_src);
            UiTheme.StyleComboBox(_scope);

            PsFormUtil.MountModern(this, 500, 460,
                UiTheme.CreateTextDialogHeader("真内发光", "对齐 PS：默认从图片四边向内一圈彩色边光。大小按图幅自动缩放；黑底单粒子可选「自动主体」。"),
                PsFormUtil.LabelValue("范围", _scope),
                PsFormUtil.LabelValue("大小", _size),
                PsFormUtil.LabelValue("不透明度 (%)", _op),
                PsFormUtil.LabelValue("源", _src),
                PsFormUtil.LabelValue("颜色", _color),
                pick,
                PsFormUtil.OkCancel(ok, cancel));

            // Recomputed from the controls on every preview, including the colour from
            // ResolveColor, so a newly picked custom colour shows up at once.
            SchematicLivePreview.Attach(this, previewPng, mat =>
            {
                SchematicProPictureOps.InnerGlowInPlace(mat, ResolveColor(),
                    (float)_size.Value, (float)_op.Value / 100f, _src.SelectedIndex == 0,
                    _scope.SelectedIndex == 1);
            });
        }

        /// <summary>
        /// Stores op as the percentage shown in the spinner, not the fraction held in Opacity,
        /// which is the form GetFloat reads back in the constructor.
        /// </summary>
        public Dictionary<string, string> CaptureParams()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["size"] = ((float)_size.Value).ToString(CultureInfo.InvariantCulture),
                ["op"] = ((float)_op.Value).ToString(CultureInfo.InvariantCulture),
                ["edge"] = _src.SelectedIndex == 0 ? "1" : "0",
                ["subject"] = _scope.SelectedIndex == 1 ? "1" : "0",
                ["rgb"] = ResolveColor().ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Indices 1–3 map to fixed packed colours and index 4 to the picked colour. Index 0, or
        /// any other value such as -1, falls back to the same value _rgb starts with.
        /// </summary>
        private int ResolveColor() => _color.SelectedIndex switch
        {
            1 => unchecked((int)0xF0F6FF),
            2 => unchecked((int)0xED7D31),
            3 => unchecked((int)0x34D399),
            4 => _rgb,
            _ => unchecked((int)0x66CCFF)
        };
    }

    /// <summary>一键封面氛围组合。</summary>
    internal sealed class SchematicCoverMoodForm : Form
    {
        private readonly ComboBox _preset;
        private readonly CheckBox _noise, _sharpen;

        /// <summary>
        /// All of these are filled by Commit rather than read straight from controls, because the
        /// preset list determines five grade values plus the vignette.
        /// </summary>
        public float Temperature { get; private set; }
        public float Tint { get; private set; }
        public float Exposure { get; private set; }
        public float Contrast { get; private set; }
        public float Saturation { get; private set; }
        public float VignetteAmount { get; private set; }
        public bool AddNoise { get; private set; }
        public float NoiseAmount { get; private set; }
        public bool Sharpen { get; private set; }

        /// <summary>
        /// Takes no saved dictionary, so it always opens on the first preset with both check boxes
        /// ticked.
        /// </summary>
        public SchematicCoverMoodForm(string previewPng = null)
        {
            Text = "FireLorvara · 一键封面氛围";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");

            _preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            _preset.Items.AddRange(new object[]
            {
                "Nature 冷静蓝", "Adv. Mater. 青绿", "暖金封面", "赛博青", "柔和灰阶"
            });
            _preset.SelectedIndex = 0;
            _noise = new CheckBox { Text = "细微杂色（去塑料感）", AutoSize = true, Checked = true };
            _sharpen = new CheckBox { Text = "出图锐化", AutoSize = true, Checked = true };

            var ok = new Button { Text = "应用", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // Commit also runs inside the preview callback, so the OK result uses exactly the
            // values that were previewed.
            ok.Click += (_, __) => Commit();
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleComboBox(_preset);
            UiTheme.StyleCheckBox(_noise);
            UiTheme.StyleCheckBox(_sharpen);

            PsFormUtil.MountModern(this, 480, 340,
                UiTheme.CreateTextDialogHeader("一键封面氛围", "调色 + 暗角 + 可选杂色/锐化——OK/PS 没有的科研封面一键组合。"),
                PsFormUtil.LabelValue("氛围预设", _preset),
                _noise,
                _sharpen,
                PsFormUtil.OkCancel(ok, cancel));

            // Commit runs first so that the properties match the current controls. The steps then
            // run in a fixed order: grade, vignette, optional noise, then optional sharpening with
            // a fixed amount of 0.9, radius of 1.2 and threshold of 2, in the amount, radius,
            // threshold order UnsharpMaskInPlace takes.
            SchematicLivePreview.Attach(this, previewPng, mat =>
            {
                Commit();
                SchematicProPictureOps.ColorGradeInPlace(mat, Temperature, Tint, Exposure, Contrast, Saturation);
                SchematicPictureIo.ApplyVignetteInPlace(mat, VignetteAmount, 45f, 10f, 55f);
                if (AddNoise)
                    SchematicPictureIo.AddNoiseInPlace(mat, NoiseAmount, true, true);
                if (Sharpen)
                    SchematicProPictureOps.UnsharpMaskInPlace(mat, 0.9f, 1.2f, 2);
            });
        }

        /// <summary>
        /// NoiseAmount and VignetteAmount are reset before the switch, so preset 4's vignette of 28
        /// does not carry over after switching back to another preset, which uses 42. The case
        /// numbers follow the order of the preset list items; default covers index 0 and any
        /// unselected index.
        /// </summary>
        private void Commit()
        {
            AddNoise = _noise.Checked;
            Sharpen = _sharpen.Checked;
            NoiseAmount = 8f;
            VignetteAmount = 42f;
            switch (_preset.SelectedIndex)
            {
                case 1: // Adv Mater 青绿
                    Temperature = 8f; Tint = -10f; Exposure = 2f;
                    Contrast = 14f; Saturation = 16f; break;
                case 2: // 暖金
                    Temperature = 28f; Tint = -4f; Exposure = 6f;
                    Contrast = 10f; Saturation = 12f; break;
                case 3: // 赛博青
                    Temperature = -35f; Tint = 12f; Exposure = 0f;
                    Contrast = 16f; Saturation = 18f; break;
                case 4: // 柔和灰阶
                    Temperature = 0f; Tint = 0f; Exposure = 2f;
                    Contrast = 18f; Saturation = -100f; VignetteAmount = 28f; break;
                default: // Nature 冷静蓝
                    Temperature = -22f; Tint = 6f; Exposure = 4f;
                    Contrast = 12f; Saturation = 8f; break;
            }
        }
    }

    /// <summary>外发光：走 PPT 自带 Glow（非位图卷积）。大小按磅输入。</summary>
    internal sealed class SchematicRasterOuterGlowForm : Form
    {
        private readonly NumericUpDown _size;
        private readonly NumericUpDown _op;
        private readonly ComboBox _color;

        /// <summary>
        /// SizePt is in points, from 0.5 to 100; Opacity is a fraction from 0.05 to 1; Rgb is
        /// packed as 0xRRGGBB.
        /// </summary>
        public float SizePt { get; private set; }
        public float Opacity { get; private set; }
        public int Rgb { get; private set; }
        private int _rgb = unchecked((int)0x66CCFF);

        public SchematicRasterOuterGlowForm(
            IDictionary<string, string> saved = null)
        {
            Text = "FireLorvara · 外发光";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");

            // Only saved sizes above 40 are scaled by 0.75; for example, 60 becomes 45 and 120
            // becomes 90, while 40 stays 40. The result is then clamped to 0.5..100.
            var defSize = SchematicAdjustStore.GetFloat(saved, "size", 10f);
            if (defSize > 40f)
                defSize = defSize * 0.75f; // 旧版按 px 存储时折算为磅
            var defOp = SchematicAdjustStore.GetFloat(saved, "op", 75f);

            _size = new NumericUpDown
            {
                Minimum = 0.5M,
                Maximum = 100,
                DecimalPlaces = 1,
                Increment = 0.5M,
                Value = (decimal)Math.Max(0.5f, Math.Min(100f, defSize)),
                Width = 100
            };
            _op = new NumericUpDown
            {
                Minimum = 5,
                Maximum = 100,
                Value = (decimal)Math.Max(5, Math.Min(100, defOp)),
                Width = 100
            };
            // As in the inner glow form, the list opens on index 0 every time, and index 4 stands
            // for the colour held in _rgb.
            _color = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            _color.Items.AddRange(new object[] { "科技青", "冷白", "暖橙", "荧光绿", "自定义…" });
            _color.SelectedIndex = 0;

            var pick = new Button { Text = "拾取颜色…", Width = 110, Height = 28 };
            pick.Click += (_, __) =>
            {
                using var dlg = new ColorDialog();
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _rgb = (dlg.Color.R << 16) | (dlg.Color.G << 8) | dlg.Color.B;
                    _color.SelectedIndex = 4;
                }
            };

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // The colour mapping is written inline here; it must stay in step with the item order
            // of _color and matches SchematicRasterInnerGlowForm.ResolveColor.
            ok.Click += (_, __) =>
            {
                SizePt = (float)_size.Value;
                Opacity = (float)_op.Value / 100f;
                Rgb = _color.SelectedIndex switch
                {
                    1 => unchecked((int)0xF0F6FF),
                    2 => unchecked((int)0xED7D31),
                    3 => unchecked((int)0x34D399),
                    4 => _rgb,
                    _ => unchecked((int)0x66CCFF)
                };
            };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleSecondaryButton(pick);
            UiTheme.StyleNumericUpDown(_size);
            UiTheme.StyleNumericUpDown(_op);
            UiTheme.StyleComboBox(_color);

            // No live preview is attached, and the constructor takes no preview path.
            PsFormUtil.MountModern(this, 480, 380,
                UiTheme.CreateTextDialogHeader("外发光", "使用 PPT 自带 Glow：光晕只在形状外侧，不改图片像素。"),
                PsFormUtil.LabelValue("大小 (磅)", _size),
                PsFormUtil.LabelValue("不透明度 (%)", _op),
                PsFormUtil.LabelValue("颜色", _color),
                pick,
                PsFormUtil.OkCancel(ok, cancel));
        }

        /// <summary>
        /// Returns only size, as shown in points, and opacity, as a percentage; the colour choice
        /// is not included, so it resets to index 0 when the dialog is reopened.
        /// </summary>
        public Dictionary<string, string> CaptureParams()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["size"] = ((float)_size.Value).ToString(CultureInfo.InvariantCulture),
                ["op"] = ((float)_op.Value).ToString(CultureInfo.InvariantCulture)
            };
        }
    }
}
