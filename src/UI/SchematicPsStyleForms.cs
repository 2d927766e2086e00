/*
 * Six modal dialogs collect parameters for picture effects: lens blur, loupe, vignette, layer
 * style, motion blur and noise. Each constructor seeds its controls from the caller's values and
 * styles them through UiTheme. It then lays them out with PsFormUtil or SchematicModernDialog. The
 * public properties are filled from the controls only in the OK button's Click handler, so callers
 * should read them after ShowDialog returns OK. Every form except the layer-style one passes
 * previewPng and a callback to SchematicLivePreview.Attach. That callback reads the live control
 * values rather than the committed properties, so the preview tracks edits that have not been
 * confirmed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    internal sealed class SchematicDofForm : Form
    {
        private readonly NumericUpDown _radius;
        private readonly ComboBox _iris;
        private readonly CheckBox _chkOthers;

        /// <summary>
        /// Set in the constructor to the raw initialRadius and replaced on OK by the control value.
        /// The control is clamped to 0.5–250, so an initial 400 displays as 250 but stays 400 here
        /// until OK is clicked.
        /// </summary>
        public float RadiusPx { get; private set; }
        /// <summary>
        /// Alias of RadiusPx; it exposes the same number under a second name.
        /// </summary>
        public float Sigma => RadiusPx;
        /// <summary>
        /// Stays null until OK; after OK it holds the selected item's text.
        /// </summary>
        public string IrisShape { get; private set; }
        /// <summary>
        /// Holds the caller's value, with non-positive input replaced by 12, until OK recomputes it
        /// from the combo selection.
        /// </summary>
        public int IrisSides { get; private set; }
        public bool BlurOthersOnSlide { get; private set; }

        public SchematicDofForm(float initialRadius, bool blurOthers, string previewPng = null, int initialIrisSides = 12)
        {
            Text = "FireLorvara · 镜头模糊 / 景深";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_dof");
            RadiusPx = initialRadius;
            IrisSides = initialIrisSides <= 0 ? 12 : initialIrisSides;

            _radius = new NumericUpDown
            {
                Minimum = 0.5m,
                Maximum = 250,
                DecimalPlaces = 1,
                Increment = 0.5m,
                Value = (decimal)Math.Max(0.5f, Math.Min(250f, initialRadius)),
                Width = 120
            };
            _iris = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 160
            };
            _iris.Items.AddRange(new object[] { "圆形", "六边形", "八边形" });
            // Maps a side count to a combo index: up to 6 selects the hexagon (index 1), 7–8
            // selects the octagon (index 2), and anything larger selects the circle (index 0). For
            // example, 5 selects the hexagon and is committed back as 6, and 10 selects the circle
            // and comes back as 12.
            _iris.SelectedIndex = IrisSides <= 6 ? 1 : IrisSides <= 8 ? 2 : 0;
            _chkOthers = new CheckBox
            {
                Text = "模糊同页其它图片（选中为前景）",
                AutoSize = true,
                Checked = blurOthers
            };

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // Runs when OK is clicked, before ShowDialog returns, so the properties are populated
            // by the time the caller checks DialogResult.
            ok.Click += (_, _) =>
            {
                RadiusPx = (float)_radius.Value;
                BlurOthersOnSlide = _chkOthers.Checked;
                // Falls back to the circle label if nothing is selected; SelectedItem is null in
                // that case.
                IrisShape = _iris.SelectedItem?.ToString() ?? "圆形";
                // Turns the combo index back into sides: 1→6, 2→8, otherwise 12. The same table is
                // repeated in UpdateDiagram and the preview callback, so adding or reordering
                // combo items means editing all three places.
                IrisSides = _iris.SelectedIndex == 1 ? 6 : _iris.SelectedIndex == 2 ? 8 : 12;
            };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleCheckBox(_chkOthers);
            UiTheme.StyleNumericUpDown(_radius);
            UiTheme.StyleComboBox(_iris);

            var diagram = new LensBlurDiagramPanel();
            // Recomputes sides from the combo instead of reading IrisSides, because IrisSides
            // changes only on OK.
            void UpdateDiagram()
            {
                var sides = _iris.SelectedIndex == 1 ? 6 : _iris.SelectedIndex == 2 ? 8 : 12;
                diagram.SetValues((float)_radius.Value, sides, 0.15f);
            }

            _radius.ValueChanged += (_, _) => UpdateDiagram();
            _iris.SelectedIndexChanged += (_, _) => UpdateDiagram();
            // Called once directly so the diagram reflects the starting values before any control
            // raises ValueChanged.
            UpdateDiagram();
            PsFormUtil.MountModern(this, 480, 500,
                UiTheme.CreateTextDialogHeader("镜头模糊（景深）", "对齐 PS 镜头模糊常用项：半径、光圈形状；从原图重算，多次调参不叠糊。"),
                diagram,
                PsFormUtil.LabelValue("半径 (像素)", _radius),
                PsFormUtil.LabelValue("光圈形状", _iris),
                _chkOthers,
                PsFormUtil.OkCancel(ok, cancel));

            // The callback receives a picture matrix and blurs it in place with the current radius
            // and side count. The same constants passed to the diagram are used, so the preview
            // and the diagram agree.
            SchematicLivePreview.Attach(this, previewPng, mat =>
            {
                int sides = _iris.SelectedIndex == 1 ? 6 : _iris.SelectedIndex == 2 ? 8 : 12;
                EVNERIA.Services.Schematic.SchematicProPictureOps.LensBlurInPlace(
                    mat, (float)_radius.Value, sides, 0.15f);
            });
        }
    }

    internal sealed class SchematicLoupeForm : Form
    {
        private readonly NumericUpDown _zoom;
        private readonly NumericUpDown _roi;
        private readonly CheckBox _circular;

        /// <summary>
        /// Zoom, RoiFraction and Circular keep their default values (0, 0, false) unless OK is
        /// clicked.
        /// </summary>
        public float Zoom { get; private set; }
        public float RoiFraction { get; private set; }
        public bool Circular { get; private set; }

        public SchematicLoupeForm(float zoom, float roi, bool circular, string previewPng = null)
        {
            Text = "FireLorvara · 放大镜";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");
            // Value is assigned without clamping, so zoom must lie within 1.2–6 and roi within
            // 0.12–0.55. NumericUpDown throws ArgumentOutOfRangeException for a Value outside
            // Minimum/Maximum.
            _zoom = new NumericUpDown
            {
                Minimum = 1.2m,
                Maximum = 6m,
                DecimalPlaces = 1,
                Increment = 0.1m,
                Value = (decimal)zoom,
                Width = 100
            };
            _roi = new NumericUpDown
            {
                Minimum = 0.12m,
                Maximum = 0.55m,
                DecimalPlaces = 2,
                Increment = 0.02m,
                Value = (decimal)roi,
                Width = 100
            };
            _circular = new CheckBox { Text = "圆形透镜（否则矩形）", AutoSize = true, Checked = circular };

            var ok = new Button { Text = "生成", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            ok.Click += (_, _) =>
            {
                Zoom = (float)_zoom.Value;
                RoiFraction = (float)_roi.Value;
                Circular = _circular.Checked;
            };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleCheckBox(_circular);
            UiTheme.StyleNumericUpDown(_zoom);
            UiTheme.StyleNumericUpDown(_roi);

            PsFormUtil.MountModern(this, 460, 300,
                UiTheme.CreateTextDialogHeader("放大镜", "裁切放大 + 镜框，对标 PS 变换/裁切。"),
                PsFormUtil.LabelValue("放大倍率", _zoom),
                PsFormUtil.LabelValue("取样区比例", _roi),
                _circular,
                PsFormUtil.OkCancel(ok, cancel));

            // The preview runs the loupe effect with the unconfirmed zoom, sampling fraction and
            // lens shape.
            SchematicLivePreview.Attach(this, previewPng,
                mat => SchematicLivePreview.ApplyLoupePreviewInPlace(mat, (float)_zoom.Value, (float)_roi.Value, _circular.Checked));
        }
    }

    internal sealed class SchematicVignetteForm : Form
    {
        /// <summary>
        /// Four integer-step controls, all built by Num, which clamps each initial value into its
        /// range.
        /// </summary>
        private readonly NumericUpDown _amount, _mid, _round, _feather;

        /// <summary>
        /// Each of these stays 0 until OK, which makes Strength 0 as well.
        /// </summary>
        public float Amount { get; private set; }
        public float Midpoint { get; private set; }
        public float Roundness { get; private set; }
        public float Feather { get; private set; }

        /// <summary>
        /// Magnitude of Amount scaled to 0–1, with the sign dropped: both -60 and 60 give 0.6.
        /// </summary>
        public float Strength => Math.Abs(Amount) / 100f;

        public SchematicVignetteForm(float initialAmount = 50f, float midpoint = 50f, float roundness = 0f,
            float feather = 50f, string previewPng = null)
        {
            Text = "FireLorvara · 暗角";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_vignette");
            // An amount in (0, 1.01] is read as a fraction and scaled to percent. For example, 0.5
            // becomes 50, and 1 itself becomes 100. Negative values and values above 1.01 pass
            // through unchanged.
            if (initialAmount > 0f && initialAmount <= 1.01f)
                initialAmount *= 100f;
            // Num clamps the value, so an initial amount of 150 shows as 100 and -130 shows as
            // -100.
            _amount    = Num(-100, 100, 0, (decimal)initialAmount);
            _mid       = Num(0, 100, 0, (decimal)midpoint);
            _round     = Num(-100, 100, 0, (decimal)roundness);
            _feather   = Num(0, 100, 0, (decimal)feather);

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            ok.Click += (_, _) =>
            {
                Amount = (float)_amount.Value;
                Midpoint = (float)_mid.Value;
                Roundness = (float)_round.Value;
                Feather = (float)_feather.Value;
            };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            foreach (var nud in new[] { _amount, _mid, _round, _feather }) UiTheme.StyleNumericUpDown(nud);

            var vDiagram = new VignetteDiagramPanel();
            // The diagram receives all four current values on every change to any of the four
            // controls.
            void UpdateDiagram() =>
                vDiagram.SetValues((float)_amount.Value, (float)_mid.Value, (float)_round.Value, (float)_feather.Value);
            foreach (var n in new[] { _amount, _mid, _round, _feather })
                n.ValueChanged += (_, _) => UpdateDiagram();
            UpdateDiagram();
            PsFormUtil.MountModern(this, 500, 560,
                UiTheme.CreateTextDialogHeader("暗角", "对齐 PS/ACR：再次打开恢复上次数量/中点/圆度/羽化。"),
                vDiagram,
                PsFormUtil.LabelValue("数量 (-100～100)", _amount),
                PsFormUtil.LabelValue("中点", _mid),
                PsFormUtil.LabelValue("圆度", _round),
                PsFormUtil.LabelValue("羽化", _feather),
                PsFormUtil.OkCancel(ok, cancel));

            // Preview applies the vignette with the live amount, midpoint, roundness and feather.
            SchematicLivePreview.Attach(this, previewPng, mat =>
                EVNERIA.Services.Schematic.SchematicPictureIo.ApplyVignetteInPlace(mat,
                    (float)_amount.Value, (float)_mid.Value, (float)_round.Value, (float)_feather.Value));
        }

        /// <summary>
        /// Builds an integer-step control whose starting value is clamped into [min, max] before it
        /// is assigned.
        /// </summary>
        private static NumericUpDown Num(decimal min, decimal max, int decimals, decimal value) =>
            new() { Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = 1, Value = Math.Max(min, Math.Min(max, value)), Width = 120 };
    }

    internal sealed class SchematicSoftFxForm : Form
    {
        private readonly CheckBox _soft, _shadow, _outer, _inner;
        private readonly NumericUpDown _softR;
        private readonly NumericUpDown _shOpacity, _shAngle, _shDist, _shSize;
        private readonly NumericUpDown _glowOpacity, _glowSize, _glowSpread;
        private readonly NumericUpDown _innerOpacity, _innerSize;
        private readonly ComboBox _glowColor, _innerColor, _innerSource;
        private readonly Button _pickColor, _pickInnerColor;
        /// <summary>
        /// Custom glow colours are packed as 0xRRGGBB. The outer and inner glows each keep their
        /// own value, and both start from the caller's glowRgb.
        /// </summary>
        private int _customRgb;
        private int _innerCustomRgb;

        public bool ApplySoftEdge { get; private set; }
        public bool ApplyShadow { get; private set; }
        public bool ApplyOuterGlow { get; private set; }
        public bool ApplyInnerGlow { get; private set; }
        public float SoftEdgePt { get; private set; }
        public float ShadowOpacity { get; private set; }
        public float ShadowAngle { get; private set; }
        public float ShadowDistance { get; private set; }
        public float ShadowSize { get; private set; }
        public float GlowOpacity { get; private set; }
        public float GlowRadiusPt { get; private set; }
        public float GlowSpread { get; private set; }
        public int GlowRgb { get; private set; }
        public bool InnerFromCenter { get; private set; }

        public SchematicSoftFxForm(float radius, bool soft, bool shadow, bool outer, bool inner, float glowR, int glowRgb)
        {
            Text = "FireLorvara · 图层样式";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");
            // Sizes the shell before any controls are added. This form builds its own tab layout
            // through SchematicModernDialog instead of PsFormUtil.MountModern, and attaches no
            // live preview.
            SchematicModernDialog.ApplyShell(this, 520, 560);

            _customRgb = glowRgb;
            _innerCustomRgb = glowRgb;

            _soft = new CheckBox { Text = "启用柔化边缘", AutoSize = true, Checked = soft };
            _shadow = new CheckBox { Text = "启用投影", AutoSize = true, Checked = shadow };
            _outer = new CheckBox { Text = "启用外发光", AutoSize = true, Checked = outer };
            _inner = new CheckBox { Text = "启用内发光", AutoSize = true, Checked = inner };

            _softR = Num(0, 100, 1, (decimal)radius);
            // The shadow and glow opacity settings ignore the caller and always start at fixed
            // values: shadow 50%, 120°, distance 4, size 10, and glow opacity 65%.
            _shOpacity = Num(0, 100, 0, 50);
            _shAngle = Num(0, 360, 0, 120);
            _shDist = Num(0, 200, 1, 4);
            _shSize = Num(0, 250, 1, 10);
            _glowOpacity = Num(0, 100, 0, 65);
            // Both glow sizes start from glowR, clamped to 0–250.
            _glowSize = Num(0, 250, 1, (decimal)glowR);
            _glowSpread = Num(0, 100, 0, 0);
            _innerOpacity = Num(0, 100, 0, 65);
            _innerSize = Num(0, 250, 1, (decimal)glowR);

            // Both colour combos start at index 0. glowRgb therefore only matters if the user
            // selects the custom item; otherwise ResolveGlowRgb returns the index-0 colour.
            _glowColor = ColorCombo();
            _innerColor = ColorCombo();
            _innerSource = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            _innerSource.Items.AddRange(new object[] { "边缘", "居中" });
            _innerSource.SelectedIndex = 0;

            _pickColor = new Button { Text = "拾取颜色…", Width = 110, Height = 28, Margin = new Padding(0, 4, 0, 0) };
            _pickInnerColor = new Button { Text = "拾取颜色…", Width = 110, Height = 28, Margin = new Padding(0, 4, 0, 0) };

            // The field is passed by ref, so a confirmed pick updates the stored custom colour
            // that Commit later reads.
            _pickColor.Click += (_, _) => PickColor(ref _customRgb, _glowColor);
            _pickInnerColor.Click += (_, _) => PickColor(ref _innerCustomRgb, _innerColor);

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK, Margin = new Padding(8, 0, 0, 0) };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            ok.Click += (_, _) => Commit();
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleSecondaryButton(_pickColor);
            UiTheme.StyleSecondaryButton(_pickInnerColor);
            foreach (var cb in new[] { _soft, _shadow, _outer, _inner })
                UiTheme.StyleCheckBox(cb);
            foreach (var nud in new[] { _softR, _shOpacity, _shAngle, _shDist, _shSize, _glowOpacity, _glowSize, _glowSpread, _innerOpacity, _innerSize })
                UiTheme.StyleNumericUpDown(nud);
            UiTheme.StyleComboBox(_glowColor);
            UiTheme.StyleComboBox(_innerColor);
            UiTheme.StyleComboBox(_innerSource);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            var pageShadow = MakeScrollPage("投影",
                _shadow,
                PsFormUtil.LabelValue("不透明度 (%)", _shOpacity),
                PsFormUtil.LabelValue("角度 (°)", _shAngle),
                PsFormUtil.LabelValue("距离 (磅)", _shDist),
                PsFormUtil.LabelValue("大小 (磅)", _shSize));
            var pageOuter = MakeScrollPage("外发光",
                _outer,
                PsFormUtil.LabelValue("不透明度 (%)", _glowOpacity),
                PsFormUtil.LabelValue("大小 (磅)", _glowSize),
                PsFormUtil.LabelValue("扩展 (%)", _glowSpread),
                PsFormUtil.LabelValue("颜色", _glowColor),
                _pickColor);
            var pageInner = MakeScrollPage("内发光",
                _inner,
                PsFormUtil.LabelValue("源", _innerSource),
                PsFormUtil.LabelValue("不透明度 (%)", _innerOpacity),
                PsFormUtil.LabelValue("大小 (磅)", _innerSize),
                PsFormUtil.LabelValue("颜色", _innerColor),
                _pickInnerColor);
            var pageSoft = MakeScrollPage("柔化边缘", _soft, PsFormUtil.LabelValue("半径 (磅)", _softR));
            tabs.TabPages.Add(pageShadow);
            tabs.TabPages.Add(pageOuter);
            tabs.TabPages.Add(pageInner);
            tabs.TabPages.Add(pageSoft);
            var header = UiTheme.CreateTextDialogHeader("图层样式", "分页对齐 Photoshop：投影 / 外发光 / 内发光 / 柔化边缘。窗口可缩放，内容可滚动。");
            var footer = SchematicModernDialog.CreateFooter(ok, cancel);
            var root = SchematicModernDialog.CreateRootLayout(header, null, tabs, footer);
            Controls.Add(root);
        }

        private void PickColor(ref int rgb, ComboBox combo)
        {
            // Unpacks 0xRRGGBB into channels for the dialog. For example, 0x66CCFF gives R=0x66,
            // G=0xCC, B=0xFF.
            using var dlg = new ColorDialog { Color = Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF) };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // Repacks the chosen colour in the same 0xRRGGBB layout; any alpha from the dialog
                // is dropped.
                rgb = (dlg.Color.R << 16) | (dlg.Color.G << 8) | dlg.Color.B;
                // Index 5 is the custom item, so ResolveGlowRgb will return the picked colour.
                // Cancelling the colour dialog leaves both the colour and the selection untouched.
                combo.SelectedIndex = 5;
            }
        }

        private static ComboBox ColorCombo()
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            // Item order must match the indices in ResolveGlowRgb, where the last item (index 5)
            // means the custom colour.
            c.Items.AddRange(new object[] { "科技青", "冷白", "暖橙", "等离子紫", "荧光绿", "自定义…" });
            c.SelectedIndex = 0;
            return c;
        }

        /// <summary>
        /// The stack is docked to the top and auto-sized so it keeps its natural height. The page's
        /// AutoScroll then shows scrollbars when the resizable window is smaller than the stack.
        /// </summary>
        private static TabPage MakeScrollPage(string title, params Control[] controls)
        {
            var page = new TabPage(title) { Padding = new Padding(8), AutoScroll = true };
            var stack = PsFormUtil.Stack(controls);
            stack.Dock = DockStyle.Top;
            stack.AutoSize = true;
            page.Controls.Add(stack);
            return page;
        }

        /// <summary>
        /// Copies every control into the properties in one step; it is called only from the OK
        /// handler.
        /// </summary>
        private void Commit()
        {
            ApplySoftEdge = _soft.Checked;
            ApplyShadow = _shadow.Checked;
            ApplyOuterGlow = _outer.Checked;
            ApplyInnerGlow = _inner.Checked;
            SoftEdgePt = (float)_softR.Value;
            ShadowOpacity = (float)_shOpacity.Value;
            ShadowAngle = (float)_shAngle.Value;
            ShadowDistance = (float)_shDist.Value;
            ShadowSize = (float)_shSize.Value;

            // Outer and inner glow share one set of glow properties. Outer-glow values are used
            // when outer glow is on or when neither glow is on. Inner-glow values are used only
            // when inner glow is on and outer glow is off. With both enabled, the inner opacity,
            // size and colour are not used.
            if (ApplyOuterGlow || !ApplyInnerGlow)
            {
                GlowOpacity = (float)_glowOpacity.Value;
                GlowRadiusPt = (float)_glowSize.Value;
                GlowSpread = (float)_glowSpread.Value;
                GlowRgb = ResolveGlowRgb(_glowColor.SelectedIndex, _customRgb);
            }
            else
            {
                GlowOpacity = (float)_innerOpacity.Value;
                GlowRadiusPt = (float)_innerSize.Value;
                // The inner glow has no spread control, so spread is fixed at 0 on this path.
                GlowSpread = 0;
                GlowRgb = ResolveGlowRgb(_innerColor.SelectedIndex, _innerCustomRgb);
            }

            // Committed whether or not inner glow is enabled; index 1 is the centre source.
            InnerFromCenter = _innerSource.SelectedIndex == 1;
        }

        /// <summary>
        /// Index 0, or any unlisted index including -1 (no selection), falls through to 0x66CCFF.
        /// Index 5 returns the stored custom colour.
        /// </summary>
        private static int ResolveGlowRgb(int index, int custom) => index switch
        {
            1 => 0xF0F6FF,
            2 => 0xED7D31,
            3 => 0xA78BFA,
            4 => 0x34D399,
            5 => custom,
            _ => 0x66CCFF
        };

        /// <summary>
        /// Unlike the vignette helper, fields with decimal places step by 0.5 and whole-number
        /// fields step by 1. The starting value is clamped in both cases.
        /// </summary>
        private static NumericUpDown Num(decimal min, decimal max, int decimals, decimal value) =>
            new()
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Increment = decimals > 0 ? 0.5m : 1,
                Value = Math.Max(min, Math.Min(max, value)),
                Width = 120
            };
    }

    internal sealed class SchematicMotionBlurForm : Form
    {
        private readonly NumericUpDown _angle, _dist;
        public float AngleDeg { get; private set; }
        public int LengthPx { get; private set; }
        /// <summary>
        /// Alias of LengthPx under a second name.
        /// </summary>
        public int DistancePx => LengthPx;

        public SchematicMotionBlurForm(float angle, int distance, string previewPng = null)
        {
            Text = "FireLorvara · 动感模糊";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_motion_blur");
            // The angle is clamped to ±360 and the distance to 1–999 before assignment. For
            // example, 500° shows as 360 and a distance of 0 shows as 1.
            _angle = new NumericUpDown { Minimum = -360, Maximum = 360, DecimalPlaces = 0, Value = (decimal)Math.Max(-360f, Math.Min(360f, angle)), Width = 120 };
            _dist = new NumericUpDown { Minimum = 1, Maximum = 999, Value = Math.Max(1, Math.Min(999, distance)), Width = 120 };
            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // AngleDeg and LengthPx stay 0 until OK copies the control values.
            ok.Click += (_, _) => { AngleDeg = (float)_angle.Value; LengthPx = (int)_dist.Value; };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleNumericUpDown(_angle);
            UiTheme.StyleNumericUpDown(_dist);

            var dpDiagram = new MotionBlurDiagramPanel();
            // Sends the live angle and length to the diagram; it is called on each change and once
            // at startup.
            void UpdateDiagram() => dpDiagram.SetValues((float)_angle.Value, (int)_dist.Value);

            _angle.ValueChanged += (_, _) => UpdateDiagram();
            _dist.ValueChanged += (_, _) => UpdateDiagram();
            UpdateDiagram();
            PsFormUtil.MountModern(this, 460, 420,
                UiTheme.CreateTextDialogHeader("动感模糊", "对齐 PS：滤镜 → 模糊 → 动感模糊 → 角度 / 距离。"),
                dpDiagram,
                PsFormUtil.LabelValue("角度 (°)", _angle),
                PsFormUtil.LabelValue("距离 (像素)", _dist),
                PsFormUtil.OkCancel(ok, cancel));

            // Preview applies the motion blur with the current angle and integer distance.
            SchematicLivePreview.Attach(this, previewPng, mat =>
                EVNERIA.Services.Schematic.SchematicPictureIo.MotionBlurInPlace(mat, (float)_angle.Value, (int)_dist.Value));
        }
    }

    internal sealed class SchematicNoiseForm : Form
    {
        private readonly NumericUpDown _amount;
        private readonly ComboBox _dist;
        private readonly CheckBox _mono;
        /// <summary>
        /// These stay at their defaults (0, false, false) until OK is clicked.
        /// </summary>
        public float Amount { get; private set; }
        public bool GaussianDistribution { get; private set; }
        public bool Monochromatic { get; private set; }

        public SchematicNoiseForm(float initialAmount = 12f, string previewPng = null)
        {
            Text = "FireLorvara · 添加杂色";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_noise");
            // Amounts up to 40 are multiplied by 5, with a floor of 1. For example, 12 becomes 60,
            // and 0 or any negative value becomes 1. An amount of 41 and above is left unscaled.
            if (initialAmount <= 40f)
                initialAmount = Math.Max(1f, initialAmount * 5f);
            // Then clamped to 1–400, so a starting value of 500 displays as 400.
            _amount = new NumericUpDown { Minimum = 1, Maximum = 400, Value = (decimal)Math.Max(1f, Math.Min(400f, initialAmount)), Width = 120 };
            _dist = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            _dist.Items.AddRange(new object[] { "高斯", "平均" });
            // The distribution and the monochrome box always start at Gaussian and off; the
            // constructor takes no arguments for them.
            _dist.SelectedIndex = 0;
            _mono = new CheckBox { Text = "单色", AutoSize = true, Checked = false };
            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            ok.Click += (_, _) =>
            {
                Amount = (float)_amount.Value;
                // Index 0 is the Gaussian item, so any other selection commits false.
                GaussianDistribution = _dist.SelectedIndex == 0;
                Monochromatic = _mono.Checked;
            };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleNumericUpDown(_amount);
            UiTheme.StyleComboBox(_dist);
            UiTheme.StyleCheckBox(_mono);
            PsFormUtil.MountModern(this, 480, 380,
                UiTheme.CreateTextDialogHeader("添加杂色", "对齐 PS：滤镜 → 杂色 → 添加杂色。"),
                PsFormUtil.LabelValue("数量 (%)", _amount),
                PsFormUtil.LabelValue("分布", _dist),
                _mono,
                PsFormUtil.OkCancel(ok, cancel));

            // Preview adds noise using the live amount, distribution choice and monochrome flag.
            SchematicLivePreview.Attach(this, previewPng, mat =>
                EVNERIA.Services.Schematic.SchematicPictureIo.AddNoiseInPlace(
                    mat, (float)_amount.Value, _dist.SelectedIndex == 0, _mono.Checked));
        }
    }
}
