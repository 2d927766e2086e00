/*
 * Two modal dialogs collect parameters for image adjustments: a lens blur (radius, polygon iris
 * sides, highlight spill) and a hue/saturation adjustment with per-channel values and a colorize
 * mode. Each dialog seeds its controls from a saved string dictionary through
 * SchematicAdjustStore. Each attaches a live preview that reruns the matching
 * SchematicProPictureOps operation on the preview image, sets its public properties when OK is
 * clicked, and writes its state back through CaptureParams with invariant-culture numbers so the
 * same keys can be read again. The hue/saturation dialog keeps a 7×3 table of per-channel H/S/L
 * values; the spin boxes show only the selected row, and the _syncing and _suppressPreset flags
 * stop programmatic control changes from re-entering the handlers.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;

namespace EVNERIA.UI
{
    /// <summary>镜头模糊：多边形光圈 + 高光溢出，近似 PS Lens Blur。</summary>
    internal sealed class SchematicLensBlurForm : Form
    {
        private readonly NumericUpDown _radius;
        private readonly ComboBox _iris;
        private readonly TrackBar _spec;

        /// <summary>
        /// These results are assigned only in the OK click handler, so they stay at their defaults
        /// (0) if the dialog is cancelled.
        /// </summary>
        public float RadiusPx { get; private set; }
        public int IrisSides { get; private set; }
        public float Specular { get; private set; }

        public SchematicLensBlurForm(System.Collections.Generic.IDictionary<string, string> saved = null, string previewPng = null)
        {
            Text = "FireLorvara · 镜头模糊";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");

            // Missing keys fall back to radius 8, iris index 0 (hexagon) and spill 45.
            var rSeed = SchematicAdjustStore.GetFloat(saved, "radius", 8f);
            var irSeed = SchematicAdjustStore.GetInt(saved, "iris", 0);
            var spSeed = SchematicAdjustStore.GetInt(saved, "spec", 45);

            // The saved radius is clamped into 0.5–80 before it is assigned, because NumericUpDown
            // rejects a Value outside its range; for example, a saved 120 becomes 80.
            _radius = new NumericUpDown { Minimum = 0.5M, Maximum = 80M, DecimalPlaces = 1, Increment = 0.5M, Value = (decimal)Math.Max(0.5f, Math.Min(80f, rSeed)), Width = 100 };
            _iris = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            _iris.Items.AddRange(new object[] { "六边形光圈", "八边形光圈", "五边形光圈", "圆形近似(12边)" });
            // The saved iris value is an item index, not a side count; it is clamped to 0–3, so a
            // saved 7 selects the 12-sided item.
            _iris.SelectedIndex = Math.Max(0, Math.Min(3, irSeed));
            _spec = new TrackBar { Minimum = 0, Maximum = 100, Value = Math.Max(0, Math.Min(100, spSeed)), Width = 240 };

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            ok.Click += (_, __) =>
            {
                RadiusPx = (float)_radius.Value;
                // Maps the item index to a side count: 0→6, 1→8, 2→5, 3→12, and anything else to
                // 6. The same mapping is repeated in SyncDiagram and in the preview callback, and
                // all three copies must match the item order.
                IrisSides = _iris.SelectedIndex == 1 ? 8 : _iris.SelectedIndex == 2 ? 5 : _iris.SelectedIndex == 3 ? 12 : 6;
                // Converts the 0–100 track bar to a 0–1 factor; for example, 45 becomes 0.45.
                Specular = _spec.Value / 100f;
            };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleNumericUpDown(_radius);
            UiTheme.StyleComboBox(_iris);

            var diagram = new LensBlurDiagramPanel();
            void SyncDiagram()
            {
                var sides = _iris.SelectedIndex == 1 ? 8 : _iris.SelectedIndex == 2 ? 5 : _iris.SelectedIndex == 3 ? 12 : 6;
                diagram.SetValues((float)_radius.Value, sides, _spec.Value / 100f);
            }

            _radius.ValueChanged += (_, __) => SyncDiagram();
            _iris.SelectedIndexChanged += (_, __) => SyncDiagram();
            _spec.ValueChanged += (_, __) => SyncDiagram();
            // The first call draws the diagram from the seeded values before any change event has
            // fired.
            SyncDiagram();

            PsFormUtil.MountModern(this, 480, 500,
                UiTheme.CreateTextDialogHeader("镜头模糊", "多边形光圈核 + 高光溢出——比单纯高斯景深更接近 PS 镜头模糊。"),
                diagram,
                PsFormUtil.LabelValue("半径 (像素)", _radius),
                PsFormUtil.LabelValue("光圈形状", _iris),
                new Label { Text = "高光溢出", AutoSize = true },
                _spec,
                PsFormUtil.OkCancel(ok, cancel));
            // The preview reads the controls directly, because the public properties are not
            // filled in until OK is clicked.
            SchematicLivePreview.Attach(this, previewPng, mat =>
            {
                var sides = _iris.SelectedIndex == 1 ? 8 : _iris.SelectedIndex == 2 ? 5 : _iris.SelectedIndex == 3 ? 12 : 6;
                SchematicProPictureOps.LensBlurInPlace(mat, (float)_radius.Value, sides, _spec.Value / 100f);
            });
        }

        /// <summary>
        /// The iris is stored as the item index, which is the form the constructor reads back under
        /// "iris".
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> CaptureParams()
        {
            return new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["radius"] = ((float)_radius.Value).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["iris"] = _iris.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["spec"] = _spec.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
        }
    }

    /// <summary>色相/饱和度（含信号源色卡与预设）。</summary>
    internal sealed class SchematicHueSaturationForm : Form
    {
        /// <summary>
        /// These parallel arrays are indexed by channel; index 0 is the whole image. The keys also
        /// form the suffixes of the stored parameter names, for example "hR" or "sY".
        /// </summary>
        private static readonly string[] ChannelKeys = { "Master", "R", "Y", "G", "C", "B", "M" };
        private static readonly string[] ChannelLabels = { "全图", "红色", "黄色", "绿色", "青色", "蓝色", "洋红" };

        private readonly ComboBox _preset;
        private readonly ComboBox _channel;
        private readonly NumericUpDown _hue;
        private readonly NumericUpDown _sat;
        private readonly NumericUpDown _light;
        private readonly CheckBox _colorize;
        private readonly HueSpectrumComparePanel _spectrumBars;
        private UiModernSlider _hueSlider;
        private UiModernSlider _satSlider;
        /// <summary>
        /// Holds one row per channel, with columns for hue offset, saturation and lightness. In
        /// colorize mode, row 0 holds an absolute hue (0–360) and a saturation of 0–100 instead.
        /// </summary>
        private readonly float[,] _hsl = new float[7, 3];
        /// <summary>
        /// While true, every handler and StoreCurrentChannel return early, so values that code
        /// writes into the controls are not copied back into the table.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// The table row that the three spin boxes are currently showing.
        /// </summary>
        private int _channelIndex;
        /// <summary>
        /// Prevents the preset box and the parameter handlers from triggering each other while one
        /// of them changes the other.
        /// </summary>
        private bool _suppressPreset;

        /// <summary>
        /// Set by Commit when OK is clicked; until then they keep their initial values.
        /// </summary>
        public float Hue { get; private set; }
        public float Saturation { get; private set; }
        public float Lightness { get; private set; }
        public bool Colorize { get; private set; }
        public string ChannelKey { get; private set; } = "Master";

        public SchematicHueSaturationForm(System.Collections.Generic.IDictionary<string, string> saved = null, string previewPng = null)
        {
            Text = "FireLorvara · 色相/饱和度";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_color_grade");

            // The whole-image row uses the unsuffixed keys "h", "s" and "l", while the other rows
            // add the channel key.
            _hsl[0, 0] = SchematicAdjustStore.GetFloat(saved, "h", 0f);
            _hsl[0, 1] = SchematicAdjustStore.GetFloat(saved, "s", 0f);
            _hsl[0, 2] = SchematicAdjustStore.GetFloat(saved, "l", 0f);
            for (var i = 1; i < 7; i++)
            {
                _hsl[i, 0] = SchematicAdjustStore.GetFloat(saved, "h" + ChannelKeys[i], 0f);
                _hsl[i, 1] = SchematicAdjustStore.GetFloat(saved, "s" + ChannelKeys[i], 0f);
                _hsl[i, 2] = SchematicAdjustStore.GetFloat(saved, "l" + ChannelKeys[i], 0f);
            }

            // An unknown or blank saved channel falls back to the whole image.
            _channelIndex = ChannelIndexFromKey(SchematicAdjustStore.GetString(saved, "ch", "Master"));
            var colorize = SchematicAdjustStore.GetBool(saved, "cz", false);

            _preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            _preset.Items.AddRange(new object[] { "默认值", "增加饱和度", "进一步增加饱和度", "强饱和度", "红色提升", "黄色提升", "深褐", "氰版照相", "旧样式", "自定义" });
            // Selecting the default preset here does not reset anything, because the change
            // handlers are attached only further down; the saved values therefore survive.
            _preset.SelectedIndex = 0;
            UiTheme.StyleComboBox(_preset);

            _channel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
            foreach (var lb in ChannelLabels)
                _channel.Items.Add(lb);
            _channel.SelectedIndex = _channelIndex;
            UiTheme.StyleComboBox(_channel);

            // A saved colorize state is converted into colorize ranges. For example, h = −30 wraps
            // to 330; s = −40 becomes (−40 + 100) × 0.5 = 30, while a non-negative s such as 60 is
            // only clamped and stays 60.
            if (colorize)
            {
                var colH = (_hsl[0, 0] % 360f + 360f) % 360f;
                var colS = _hsl[0, 1] < 0f
                    ? Math.Max(0f, Math.Min(100f, (_hsl[0, 1] + 100f) * 0.5f))
                    : Math.Max(0f, Math.Min(100f, _hsl[0, 1]));
                _hsl[0, 0] = colH;
                _hsl[0, 1] = colS;
                _hue = Num(0M, 360M, colH);
                _sat = Num(0M, 100M, colS);
            }
            else
            {
                // In normal mode, the boxes show the row of the restored channel, using the offset
                // ranges.
                _hue = Num(-180M, 180M, _hsl[_channelIndex, 0]);
                _sat = Num(-100M, 100M, _hsl[_channelIndex, 1]);
            }

            _light = Num(-100M, 100M, _hsl[_channelIndex, 2]);
            _colorize = new CheckBox { Text = "着色", AutoSize = true, Checked = colorize, Margin = new Padding(0, 10, 0, 0) };
            UiTheme.StyleCheckBox(_colorize);

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            ok.Click += (_, __) => Commit();
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);

            foreach (var nud in new[] { _hue, _sat, _light })
                UiTheme.StyleNumericUpDown(nud);

            // The spectrum bars read the current hue, channel and colorize state through callbacks
            // each time they refresh; the channel index is clamped to 0–6 first.
            _spectrumBars = PsFormUtil.HueSpectrumCompareBars(
                () => (float)_hue.Value,
                () => ChannelKeys[Math.Max(0, Math.Min(6, _channel.SelectedIndex))],
                () => _colorize.Checked);

            _preset.SelectedIndexChanged += (_, __) => ApplyPreset();
            _channel.SelectedIndexChanged += (_, __) => OnChannelChanged();
            _hue.ValueChanged += (_, __) => OnParamChanged();
            _sat.ValueChanged += (_, __) => OnParamChanged();
            _light.ValueChanged += (_, __) => OnParamChanged();
            _colorize.CheckedChanged += (_, __) => OnColorizeChanged();

            // The hue and saturation sliders are kept in fields because ApplyColorizeRanges
            // changes their ranges. The lightness range never changes, so its slider is only a
            // local.
            var hueRow = PsFormUtil.HueSatParamSlider("色相", _hue, UiSliderSpectrum.HueRainbow, out _hueSlider);
            var satRow = PsFormUtil.HueSatParamSlider("饱和度", _sat, UiSliderSpectrum.Saturation, out _satSlider);
            var lightRow = PsFormUtil.HueSatParamSlider("明度", _light, UiSliderSpectrum.Lightness, out var lightSlider);

            PsFormUtil.MountModern(this, 540, 620,
                UiTheme.CreateTextDialogHeader("色相/饱和度", "对齐 PS：非着色时色相为偏移（-180～180）；着色后为绝对色相（0～360），三角颜色即上色色相。"),
                PsFormUtil.LabelValue("预设", _preset),
                PsFormUtil.LabelValue("通道", _channel),
                hueRow,
                satRow,
                lightRow,
                _colorize,
                _spectrumBars,
                PsFormUtil.OkCancel(ok, cancel));
            // Colorize always works on the whole-image row, so the channel box is locked.
            if (_colorize.Checked)
                _channel.Enabled = false;
            // The current boxes are saved into the table first, so the preview matches what is on
            // screen. In colorize mode, row 0 is applied once as the whole image. Otherwise the
            // rows are applied in order, from the whole image through magenta, and a row is
            // skipped when all three of its values are under 0.5 in magnitude; for example, (0.3,
            // 0, 0) is skipped.
            SchematicLivePreview.Attach(this, previewPng, mat =>
            {
                StoreCurrentChannel();
                if (_colorize.Checked)
                {
                    SchematicProPictureOps.HueSaturationInPlace(mat, _hsl[0, 0], _hsl[0, 1], _hsl[0, 2], "Master", true);
                    return;
                }

                for (var ch = 0; ch < 7; ch++)
                {
                    if (Math.Abs(_hsl[ch, 0]) < 0.5f && Math.Abs(_hsl[ch, 1]) < 0.5f && Math.Abs(_hsl[ch, 2]) < 0.5f)
                        continue;
                    SchematicProPictureOps.HueSaturationInPlace(mat, _hsl[ch, 0], _hsl[ch, 1], _hsl[ch, 2], ChannelKeys[ch], false);
                }
            });
        }

        /// <summary>
        /// The table values come straight from _hsl, but the channel and colorize entries come from
        /// the properties that Commit sets. Called before OK, these report "Master" and "0".
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> CaptureParams()
        {
            var dict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["h"] = _hsl[0, 0].ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["s"] = _hsl[0, 1].ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["l"] = _hsl[0, 2].ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["ch"] = ChannelKey,
                ["cz"] = Colorize ? "1" : "0"
            };
            for (var i = 1; i < 7; i++)
            {
                var k = ChannelKeys[i];
                dict["h" + k] = _hsl[i, 0].ToString(System.Globalization.CultureInfo.InvariantCulture);
                dict["s" + k] = _hsl[i, 1].ToString(System.Globalization.CultureInfo.InvariantCulture);
                dict["l" + k] = _hsl[i, 2].ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return dict;
        }

        /// <summary>
        /// Turning colorize on first selects channel 0. That selection change runs
        /// OnChannelChanged, which saves the previous channel's boxes and loads the whole-image
        /// row, so the range conversion then works on the whole-image values.
        /// </summary>
        private void OnColorizeChanged()
        {
            if (_syncing)
                return;

            if (_colorize.Checked)
            {
                _channel.SelectedIndex = 0;
                _channel.Enabled = false;
                ApplyColorizeRanges(entering: true, convertValues: true);
            }
            else
            {
                _channel.Enabled = true;
                ApplyColorizeRanges(entering: false, convertValues: true);
            }

            MarkCustom();
            _spectrumBars.RefreshBars();
            SchematicLivePreview.RequestRefresh(this);
        }

        /// <summary>
        /// 与 PS 一致：着色模式色相 0～360、饱和度 0～100；进入时 -100～100 映射到正区间。
        /// </summary>
        private void ApplyColorizeRanges(bool entering, bool convertValues)
        {
            _syncing = true;
            try
            {
                var h = (float)_hue.Value;
                var s = (float)_sat.Value;

                if (convertValues)
                {
                    if (entering)
                    {
                        // A double modulo wraps negative hues into 0–360; for example, −30 % 360
                        // is −30, then (−30 + 360) % 360 = 330.
                        h = (h % 360f + 360f) % 360f;
                        s = Math.Max(0f, Math.Min(100f, (s + 100f) * 0.5f));
                    }
                    else
                    {
                        h = (h % 360f + 360f) % 360f;
                        // Hues above 180 are folded into the −180–180 offset range; for example,
                        // 330 becomes −30.
                        if (h > 180f)
                            h -= 360f;
                        s = Math.Max(-100f, Math.Min(100f, s * 2f - 100f));
                    }
                }

                if (entering)
                {
                    SetNumericRange(_hue, _hueSlider, 0M, 360M, h);
                    SetNumericRange(_sat, _satSlider, 0M, 100M, s);
                }
                else
                {
                    SetNumericRange(_hue, _hueSlider, -180M, 180M, h);
                    SetNumericRange(_sat, _satSlider, -100M, 100M, s);
                }

                // Row 0 now mirrors the converted boxes, because colorize and the preview both
                // read the whole-image row.
                _hsl[0, 0] = (float)_hue.Value;
                _hsl[0, 1] = (float)_sat.Value;
                _hsl[0, 2] = (float)_light.Value;
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Sets the range before the value, and clamps the value into the new range first, so the
        /// assignment always stays within bounds. The slider, if there is one, receives the same
        /// whole-number range and the rounded value.
        /// </summary>
        private static void SetNumericRange(NumericUpDown box, UiModernSlider slider, decimal min, decimal max, float value)
        {
            box.Minimum = min;
            box.Maximum = max;
            var clamped = Math.Max(min, Math.Min(max, (decimal)value));
            box.Value = clamped;
            if (slider != null)
            {
                slider.Minimum = (int)min;
                slider.Maximum = (int)max;
                slider.Value = (int)Math.Round(clamped);
            }
        }

        /// <summary>
        /// The outgoing channel's boxes are saved before the index changes, so each row keeps its
        /// own values. The incoming row is clamped into the boxes' current ranges.
        /// </summary>
        private void OnChannelChanged()
        {
            if (_syncing)
                return;

            StoreCurrentChannel();
            _channelIndex = Math.Max(0, Math.Min(6, _channel.SelectedIndex));
            _syncing = true;
            try
            {
                _hue.Value = ClampDec(_hue, _hsl[_channelIndex, 0]);
                _sat.Value = ClampDec(_sat, _hsl[_channelIndex, 1]);
                _light.Value = ClampDec(_light, _hsl[_channelIndex, 2]);
            }
            finally
            {
                _syncing = false;
            }

            MarkCustom();
            _spectrumBars.RefreshBars();
            SchematicLivePreview.RequestRefresh(this);
        }

        /// <summary>
        /// Each manual edit writes into the current row, marks the preset as custom, and redraws
        /// the spectrum bars.
        /// </summary>
        private void OnParamChanged()
        {
            if (_syncing)
                return;
            StoreCurrentChannel();
            MarkCustom();
            _spectrumBars.RefreshBars();
        }

        /// <summary>
        /// This is skipped while code is loading the boxes, so loading one row never overwrites
        /// another. When colorize is on and the selected channel is this row, row 0 receives the
        /// same values.
        /// </summary>
        private void StoreCurrentChannel()
        {
            if (_syncing)
                return;
            var i = Math.Max(0, Math.Min(6, _channelIndex));
            _hsl[i, 0] = (float)_hue.Value;
            _hsl[i, 1] = (float)_sat.Value;
            _hsl[i, 2] = (float)_light.Value;

            if (_colorize.Checked && _channel.SelectedIndex == i)
            {
                _hsl[0, 0] = _hsl[i, 0];
                _hsl[0, 1] = _hsl[i, 1];
                _hsl[0, 2] = _hsl[i, 2];
            }
        }

        /// <summary>
        /// In colorize mode, the results always come from row 0 and the channel is reported as the
        /// whole image, whatever row was selected.
        /// </summary>
        private void Commit()
        {
            StoreCurrentChannel();
            Hue = _hsl[_channelIndex, 0];
            Saturation = _hsl[_channelIndex, 1];
            Lightness = _hsl[_channelIndex, 2];
            ChannelKey = ChannelKeys[_channelIndex];
            Colorize = _colorize.Checked;
            if (Colorize)
            {
                Hue = _hsl[0, 0];
                Saturation = _hsl[0, 1];
                Lightness = _hsl[0, 2];
                ChannelKey = "Master";
            }
        }

        /// <summary>
        /// Switches the preset box to its last item, "自定义". The flag stops that selection change
        /// from running ApplyPreset, which would otherwise reset the table.
        /// </summary>
        private void MarkCustom()
        {
            if (_suppressPreset || _preset.SelectedIndex == _preset.Items.Count - 1)
                return;
            _suppressPreset = true;
            try
            {
                _preset.SelectedIndex = _preset.Items.Count - 1;
            }
            finally
            {
                _suppressPreset = false;
            }
        }

        /// <summary>
        /// Zeroes every row, leaves colorize mode if it is on, and then writes only the values the
        /// preset names. The last step loads the boxes from the preset's channel and redraws the
        /// bars and preview.
        /// </summary>
        private void ApplyPreset()
        {
            if (_suppressPreset || !(_preset.SelectedItem is string p) || p == "自定义")
                return;

            _suppressPreset = true;
            try
            {
                for (var i = 0; i < 7; i++)
                {
                    _hsl[i, 0] = 0f;
                    _hsl[i, 1] = 0f;
                    _hsl[i, 2] = 0f;
                }

                if (_colorize.Checked)
                {
                    // The ranges are switched back to offset ranges with conversion. That
                    // conversion also copies the box values into row 0, which is why row 0 is
                    // zeroed again just below.
                    ApplyColorizeRanges(entering: false, convertValues: true);
                    _syncing = true;
                    try
                    {
                        // The checkbox is changed under _syncing, so OnColorizeChanged does not
                        // run a second conversion.
                        _colorize.Checked = false;
                    }
                    finally
                    {
                        _syncing = false;
                    }

                    _hsl[0, 0] = 0f;
                    _hsl[0, 1] = 0f;
                    _hsl[0, 2] = 0f;
                }

                _channel.Enabled = true;
                _channelIndex = 0;

                switch (p)
                {
                    case "增加饱和度":
                        _hsl[0, 1] = 25f;
                        break;
                    case "进一步增加饱和度":
                        _hsl[0, 1] = 40f;
                        break;
                    case "强饱和度":
                        _hsl[0, 1] = 55f;
                        break;
                    case "红色提升":
                        // A channel preset selects that channel's row. For example, "红色提升" shows
                        // the red channel with saturation 35.
                        _channelIndex = 1;
                        _hsl[1, 1] = 35f;
                        break;
                    case "黄色提升":
                        _channelIndex = 2;
                        _hsl[2, 1] = 35f;
                        break;
                    case "深褐":
                        // Only the ranges switch here, without converting, because row 0 is then
                        // given an absolute colorize hue and saturation, such as 30 and 28.
                        ApplyColorizeRanges(entering: true, convertValues: false);
                        _syncing = true;
                        try
                        {
                            _colorize.Checked = true;
                        }
                        finally
                        {
                            _syncing = false;
                        }

                        _hsl[0, 0] = 30f;
                        _hsl[0, 1] = 28f;
                        _hsl[0, 2] = -8f;
                        break;
                    case "氰版照相":
                        ApplyColorizeRanges(entering: true, convertValues: false);
                        _syncing = true;
                        try
                        {
                            _colorize.Checked = true;
                        }
                        finally
                        {
                            _syncing = false;
                        }

                        _hsl[0, 0] = 210f;
                        _hsl[0, 1] = 35f;
                        _hsl[0, 2] = -5f;
                        break;
                    case "旧样式":
                        // This preset stays out of colorize mode, so −30 here lowers saturation as
                        // an offset.
                        _hsl[0, 1] = -30f;
                        _hsl[0, 2] = 5f;
                        break;
                }

                _syncing = true;
                try
                {
                    // Selecting the channel under _syncing stops OnChannelChanged from saving the
                    // old box values into the freshly reset table. The sliders are then set
                    // directly to the rounded box values.
                    _channel.SelectedIndex = _channelIndex;
                    _hue.Value = ClampDec(_hue, _hsl[_channelIndex, 0]);
                    _sat.Value = ClampDec(_sat, _hsl[_channelIndex, 1]);
                    _light.Value = ClampDec(_light, _hsl[_channelIndex, 2]);
                    if (_hueSlider != null)
                        _hueSlider.Value = (int)Math.Round(_hue.Value);
                    if (_satSlider != null)
                        _satSlider.Value = (int)Math.Round(_sat.Value);
                    _channel.Enabled = !_colorize.Checked;
                }
                finally
                {
                    _syncing = false;
                }

                _spectrumBars.RefreshBars();
                SchematicLivePreview.RequestRefresh(this);
            }
            finally
            {
                _suppressPreset = false;
            }
        }

        /// <summary>
        /// Matches either the key or the visible label, ignoring case; for example, "r" gives 1 and
        /// "蓝色" gives 5. Null, blank or unknown input gives 0.
        /// </summary>
        private static int ChannelIndexFromKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return 0;
            for (var i = 0; i < ChannelKeys.Length; i++)
            {
                if (string.Equals(ChannelKeys[i], key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ChannelLabels[i], key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Clamps a table value into the box's current range so that assigning it stays within
        /// bounds; for example, a hue of 250 in a −180–180 box becomes 180.
        /// </summary>
        private static decimal ClampDec(NumericUpDown box, float v)
        {
            return Math.Max(box.Minimum, Math.Min(box.Maximum, (decimal)v));
        }

        /// <summary>
        /// Creates a whole-number spin box whose initial value is clamped into its range before it
        /// is assigned.
        /// </summary>
        private static NumericUpDown Num(decimal min, decimal max, float val)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = 0,
                Increment = 1,
                Value = Math.Max(min, Math.Min(max, (decimal)val)),
                Width = 64
            };
        }
    }
}
