/*
 * Collects settings for randomizing shapes (position, size, 2D and 3D rotation, fill colour, seed)
 * and for a strength domain that sets how strongly each channel is applied, then returns them as a
 * ShapeRandomizeService.Options. The constructor first creates every input control, then wires the
 * enable/disable handlers, then lays the controls out in cards below a row of preset buttons.
 * Presets and the Sync methods only write to those shared control fields, so the controls hold all
 * state until the apply button validates them and ReadOptions copies them into Options. Cancelling
 * closes the dialog without assigning Options.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// Options is meaningful only when the dialog ends with DialogResult.OK.
    /// </summary>
    internal sealed class ShapeRandomizeForm : Form
    {
        private readonly CheckBox _expand;
        private readonly CheckBox _pos;
        private readonly CheckBox _size;
        private readonly CheckBox _rot2;
        private readonly CheckBox _rot3;
        /// <summary>
        /// The axis boxes select the rotation axes and, through AxisCheckChanged, decide whether
        /// the matching amplitude box is editable.
        /// </summary>
        private readonly CheckBox _rot3X;
        private readonly CheckBox _rot3Y;
        private readonly CheckBox _rot3Z;
        private readonly CheckBox _color;
        private readonly NumericUpDown _posAmp;
        private readonly NumericUpDown _sizeMin;
        private readonly NumericUpDown _sizeMax;
        private readonly NumericUpDown _rot2Amp;
        private readonly NumericUpDown _rot3AmpX;
        private readonly NumericUpDown _rot3AmpY;
        private readonly NumericUpDown _rot3AmpZ;
        private readonly NumericUpDown _hue;
        private readonly NumericUpDown _seed;
        /// <summary>
        /// Both domain combos use the item list from MkDomainCombo and are converted with
        /// KindFromIndex, so the list order is part of the contract.
        /// </summary>
        private readonly ComboBox _domainKind;
        private readonly ComboBox _domainSecondary;
        private readonly ComboBox _blendMode;
        private readonly ComboBox _curve;
        private readonly ComboBox _linearAxis;
        private readonly NumericUpDown _domainMargin;
        private readonly NumericUpDown _noiseFreq;
        private readonly NumericUpDown _noiseContrast;
        private readonly NumericUpDown _cylRadius;
        private readonly NumericUpDown _cylHeight;
        private readonly NumericUpDown _cylOffX;
        private readonly NumericUpDown _cylOffY;
        private readonly CheckBox _domainClamp;
        private readonly CheckBox _domainClampExtents;
        private readonly CheckBox _useStrength;
        private readonly CheckBox _invert;
        private readonly CheckBox _drawGuide;
        private readonly CheckBox _drawHeat;
        /// <summary>
        /// The _ch* boxes become DomainChannelMask flags in ReadOptions; an unchecked box leaves
        /// its flag out of the mask.
        /// </summary>
        private readonly CheckBox _chPos;
        private readonly CheckBox _chSize;
        private readonly CheckBox _chR2;
        private readonly CheckBox _chR3;
        private readonly CheckBox _chColor;
        private readonly CheckBox _chZ;
        /// <summary>
        /// Holds the three axis cells, so disabling it in SyncAxisEnabled greys all of them out
        /// together.
        /// </summary>
        private readonly Panel _axisCard;

        /// <summary>
        /// Assigned only by the apply button's handler, and only after validation passes.
        /// </summary>
        public ShapeRandomizeService.Options Options { get; private set; }

        public ShapeRandomizeForm()
        {
            Text = "FireLorvara · 随机分布 · 极端域";
            DialogIconHelper.TryApplyFormIcon(this, "threed_quick");
            SchematicModernDialog.ApplyShell(this, 620, 860);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            BackColor = UiTheme.FormBack;

            // All controls must exist before BuildAxisPanel, the Sync methods and the card
            // builders run, because those read the fields directly.
            _expand = MkCheck("展开组合内子形状", true);
            _pos = MkCheck("随机位置", true);
            _size = MkCheck("随机大小", true);
            _rot2 = MkCheck("随机平面旋转", false);
            _rot3 = MkCheck("随机三维旋转", true);
            _rot3X = MkCheck("X", true);
            _rot3Y = MkCheck("Y", true);
            _rot3Z = MkCheck("Z", true);
            _color = MkCheck("随机填充颜色", false);
            _domainClamp = MkCheck("硬钳制", true);
            _domainClampExtents = MkCheck("最外端（限转角）", true);
            _useStrength = MkCheck("启用强度采样", true);
            _invert = MkCheck("反转强度", false);
            _drawGuide = MkCheck("绘制域线框", true);
            _drawHeat = MkCheck("绘制强度热力", false);
            _chPos = MkCheck("位置", true);
            _chSize = MkCheck("大小", true);
            _chR2 = MkCheck("平面旋转", true);
            _chR3 = MkCheck("三维旋转", true);
            _chColor = MkCheck("颜色", true);
            _chZ = MkCheck("底边高度", true);

            // MkNum takes minimum, maximum and initial value; for example, _sizeMin starts at 85
            // within 10..300.
            _posAmp = MkNum(0, 50, 12);
            _sizeMin = MkNum(10, 300, 85);
            _sizeMax = MkNum(10, 300, 115);
            _rot2Amp = MkNum(0, 180, 15);
            _rot3AmpX = MkNum(0, 180, 20);
            _rot3AmpY = MkNum(0, 180, 20);
            _rot3AmpZ = MkNum(0, 180, 20);
            _hue = MkNum(0, 180, 18);
            _seed = MkNum(0, 999999, 0);
            // These ranges allow negative whole numbers: margin -40..80, and centre offsets
            // -2000..2000.
            _domainMargin = MkSignedNum(-40, 80, 0);
            // MkDec adds a decimal-places count: noise frequency keeps one decimal and steps by
            // 0.1, and contrast keeps two and steps by 0.05.
            _noiseFreq = MkDec(0.5M, 12, 3, 1);
            _noiseContrast = MkDec(0, 1, 0.65M, 2);
            _cylRadius = MkDec(0, 2000, 0, 1);
            _cylHeight = MkDec(0, 2000, 0, 1);
            _cylOffX = MkSignedNum(-2000, 2000, 0);
            _cylOffY = MkSignedNum(-2000, 2000, 0);

            // Initial index 1 maps to RandomizeDomainKind.Rect through KindFromIndex, and index 0
            // maps to None.
            _domainKind = MkDomainCombo(1);
            _domainSecondary = MkDomainCombo(0);
            _blendMode = MkCombo(220, "仅主域", "最大", "最小", "相乘", "相加");
            _curve = MkCombo(220, "线性", "平滑", "阶跃", "平方", "开方");
            // Overrides MkCombo's default of 0, so the dialog opens on the same curve entry that
            // ApplyDefaultPreset selects.
            _curve.SelectedIndex = 1;
            _linearAxis = MkCombo(220, "左→右", "右→左", "上→下", "下→上");
            // Built only after the axis checkboxes and amplitude boxes exist, because it places
            // those controls into its grid.
            _axisCard = BuildAxisPanel();

            // Handlers are attached before the first Sync calls so later edits keep the enabled
            // states current. The two explicit calls set the starting state, because creating the
            // controls ran none of these handlers.
            _rot3.CheckedChanged += (_, __) => SyncAxisEnabled();
            _domainKind.SelectedIndexChanged += (_, __) => SyncDomainEnabled();
            _domainClamp.CheckedChanged += (_, __) => SyncDomainEnabled();
            // Besides setting enabled states, SyncAxisEnabled attaches AxisCheckChanged to the
            // three axis checkboxes.
            SyncAxisEnabled();
            SyncDomainEnabled();

            var ok = new Button { Text = "应用", Width = 110, Height = 34 };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };

            // On a failed check the handler returns without setting DialogResult, so the form
            // stays open. For example, min 120 with max 110 shows the warning and nothing is read.
            ok.Click += (_, __) =>
            {
                if (_sizeMin.Value > _sizeMax.Value)
                {
                    MessageBox.Show("缩放下限不能大于上限。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Checked only when 3D rotation is on; with it off, all three axes may be left
                // unchecked.
                if (_rot3.Checked && !_rot3X.Checked && !_rot3Y.Checked && !_rot3Z.Checked)
                {
                    MessageBox.Show("已开启三维旋转时，请至少勾选一个轴。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Options is read before DialogResult is set and the form closes.
                Options = ReadOptions();
                DialogResult = DialogResult.OK;
                Close();
            };

            // A single column; the cards stack in the order added below and scroll when the window
            // is shorter than their total height.
            var stack = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                AutoScroll = true
            };
            stack.Controls.Add(BuildBasicCard());
            stack.Controls.Add(BuildDomainCard());
            stack.Controls.Add(BuildChannelCard());
            stack.Controls.Add(BuildRotCard());
            stack.Controls.Add(BuildMoreCard());

            var actions = UiTheme.CreateDialogButtonBar(ok, cancel);
            // Header, preset bar, card stack and button bar are passed in top-to-bottom order.
            var root = SchematicModernDialog.CreateRootLayout(
                UiTheme.CreateDialogHeader("随机分布 · 极端域", "C4D 式域：形状 / 噪声 / 线性 / 参考形 / 叠加 / 曲线 / 通道 / 线框热力。", "threed_quick"),
                BuildPresetBar(),
                stack,
                actions);
            root.BackColor = UiTheme.FormBack;
            root.Padding = new Padding(20, 16, 20, 16);
            Controls.Add(root);
            // Enter raises ok's Click, so it runs the same validation. Esc uses cancel, whose
            // DialogResult.Cancel closes the dialog with Options unassigned.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private Control BuildPresetBar()
        {
            var bar = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                WrapContents = true,
                Padding = new Padding(0, 0, 0, 8)
            };

            // Local helper that captures bar: it builds a secondary-styled button, wires it to the
            // given preset and appends it, so the buttons appear in call order.
            void Pill(string t, Action apply)
            {
                var b = new Button { Text = t, Width = 88, Height = 30, Margin = new Padding(0, 0, 6, 4) };
                UiTheme.StyleSecondaryButton(b);
                UiTheme.FormatDialogButton(b);
                b.Click += (_, __) => apply();
                bar.Controls.Add(b);
            }

            // The first preset is built by hand rather than through Pill so that it can use the
            // primary button style.
            var fiber = new Button { Text = "纺丝", Width = 88, Height = 30, Margin = new Padding(0, 0, 6, 4) };
            UiTheme.StylePrimaryButton(fiber);
            UiTheme.FormatDialogButton(fiber);
            fiber.Click += (_, __) => ApplyFiberPreset();
            bar.Controls.Add(fiber);

            Pill("噪声垫", ApplyNoisePreset);
            Pill("球团", ApplySpherePreset);
            Pill("柱体积", ApplyCylinderPreset);
            Pill("线性扫", ApplyLinearPreset);
            Pill("反向域", ApplyInvertPreset);
            Pill("默认", ApplyDefaultPreset);
            return bar;
        }

        private Control BuildBasicCard()
        {
            var g = UiTheme.CreateModernCard(true);
            var p = CreateCardStack();
            p.Controls.Add(UiTheme.CreateSectionTitle("基础随机"));
            p.Controls.Add(_expand);
            p.Controls.Add(_pos);
            p.Controls.Add(LabeledRow("位置抖动 %", _posAmp));
            p.Controls.Add(_size);
            p.Controls.Add(LabeledRow("缩放最小 %", _sizeMin));
            p.Controls.Add(LabeledRow("缩放最大 %", _sizeMax));
            g.Controls.Add(p);
            return g;
        }

        private Control BuildDomainCard()
        {
            var g = UiTheme.CreateModernCard(true);
            var p = CreateCardStack();
            p.Controls.Add(UiTheme.CreateSectionTitle("极端域"));
            p.Controls.Add(BuildHint(
                "主域+副域可叠加。参考形=选区最后一枚。柱/盒/球：最后一枚罐形/立方(矩形)/正圆=自绘域。" +
                "硬钳制+最外端会限转角。"));
            p.Controls.Add(LabeledRow("主域", _domainKind));
            p.Controls.Add(LabeledRow("副域", _domainSecondary));
            p.Controls.Add(LabeledRow("叠加", _blendMode));
            p.Controls.Add(LabeledRow("强度曲线", _curve));
            p.Controls.Add(LabeledRow("线性方向", _linearAxis));
            p.Controls.Add(LabeledRow("扩边 %", _domainMargin));
            p.Controls.Add(LabeledRow("柱半径 pt(0=自动)", _cylRadius));
            p.Controls.Add(LabeledRow("柱高 pt(0=自动)", _cylHeight));
            p.Controls.Add(LabeledRow("中心偏移 X", _cylOffX));
            p.Controls.Add(LabeledRow("中心偏移 Y", _cylOffY));
            p.Controls.Add(LabeledRow("噪声频率", _noiseFreq));
            p.Controls.Add(LabeledRow("噪声对比", _noiseContrast));
            p.Controls.Add(_domainClamp);
            p.Controls.Add(_domainClampExtents);
            p.Controls.Add(_useStrength);
            p.Controls.Add(_invert);
            p.Controls.Add(_drawGuide);
            p.Controls.Add(_drawHeat);
            g.Controls.Add(p);
            return g;
        }

        private Control BuildChannelCard()
        {
            var g = UiTheme.CreateModernCard(true);
            var p = CreateCardStack();
            p.Controls.Add(UiTheme.CreateSectionTitle("强度通道（勾选才吃域强度）"));
            var wrap = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Top };
            wrap.Controls.Add(_chPos);
            wrap.Controls.Add(_chSize);
            wrap.Controls.Add(_chR2);
            wrap.Controls.Add(_chR3);
            wrap.Controls.Add(_chColor);
            wrap.Controls.Add(_chZ);
            p.Controls.Add(wrap);
            g.Controls.Add(p);
            return g;
        }

        private Control BuildRotCard()
        {
            var g = UiTheme.CreateModernCard(true);
            var p = CreateCardStack();
            p.Controls.Add(UiTheme.CreateSectionTitle("旋转"));
            p.Controls.Add(_rot2);
            p.Controls.Add(LabeledRow("平面旋转 ±°", _rot2Amp));
            p.Controls.Add(_rot3);
            p.Controls.Add(_axisCard);
            g.Controls.Add(p);
            return g;
        }

        private Control BuildMoreCard()
        {
            var g = UiTheme.CreateModernCard(true);
            var p = CreateCardStack();
            p.Controls.Add(UiTheme.CreateSectionTitle("颜色与种子"));
            p.Controls.Add(_color);
            p.Controls.Add(LabeledRow("色相抖动 °", _hue));
            p.Controls.Add(LabeledRow("随机种子 (0=自动)", _seed));
            g.Controls.Add(p);
            return g;
        }

        /// <summary>
        /// Starts from ApplyDefaultPreset and then overrides fields. Anything that neither this
        /// method nor the defaults set keeps its current value.
        /// </summary>
        private void ApplyFiberPreset()
        {
            ApplyDefaultPreset();
            _pos.Checked = true;
            _posAmp.Value = 10;
            _size.Checked = true;
            _sizeMin.Value = 92;
            _sizeMax.Value = 108;
            _rot2.Checked = true;
            _rot2Amp.Value = 90;
            _rot3.Checked = true;
            _rot3X.Checked = _rot3Y.Checked = _rot3Z.Checked = true;
            _rot3AmpX.Value = 8;
            _rot3AmpY.Value = 8;
            _rot3AmpZ.Value = 90;
            // Cylinder primary combined with a noise secondary. Blend index 3 is the fourth blend
            // entry and is cast directly to DomainBlendMode in ReadOptions.
            _domainKind.SelectedIndex = IndexOfKind(RandomizeDomainKind.Cylinder);
            _domainSecondary.SelectedIndex = IndexOfKind(RandomizeDomainKind.Noise);
            _blendMode.SelectedIndex = 3;
            _curve.SelectedIndex = 1;
            _useStrength.Checked = true;
            _domainClamp.Checked = true;
            _domainClampExtents.Checked = true;
            _drawGuide.Checked = true;
            _drawHeat.Checked = false;
            // Stays inside the 0.5..12 range of _noiseFreq; the NumericUpDown setter throws for a
            // value outside Minimum/Maximum.
            _noiseFreq.Value = 4;
            // The explicit Sync calls cover assignments above that changed nothing and therefore
            // raised no change events.
            SyncAxisEnabled();
            SyncDomainEnabled();
        }

        /// <summary>
        /// Noise as the only domain, with a heatmap; contrast 0.8 stays inside its 0..1 range.
        /// </summary>
        private void ApplyNoisePreset()
        {
            ApplyDefaultPreset();
            _domainKind.SelectedIndex = IndexOfKind(RandomizeDomainKind.Noise);
            _domainSecondary.SelectedIndex = 0;
            _useStrength.Checked = true;
            _curve.SelectedIndex = 1;
            _noiseFreq.Value = 5m;
            _noiseContrast.Value = 0.8m;
            _drawHeat.Checked = true;
            _rot2.Checked = true;
            _rot2Amp.Value = 60;
            SyncDomainEnabled();
        }

        private void ApplySpherePreset()
        {
            ApplyDefaultPreset();
            _domainKind.SelectedIndex = IndexOfKind(RandomizeDomainKind.Sphere);
            _domainClamp.Checked = true;
            _domainClampExtents.Checked = true;
            _drawGuide.Checked = true;
            SyncDomainEnabled();
        }

        /// <summary>
        /// Cylinder primary on top of the defaults. Radius, height and offsets keep their current
        /// values, and a radius or height of 0 is labelled as automatic.
        /// </summary>
        private void ApplyCylinderPreset()
        {
            ApplyDefaultPreset();
            _domainKind.SelectedIndex = IndexOfKind(RandomizeDomainKind.Cylinder);
            _domainClamp.Checked = true;
            _domainClampExtents.Checked = true;
            SyncDomainEnabled();
        }

        /// <summary>
        /// _linearAxis is not reset by ApplyDefaultPreset, so this preset sets it explicitly to the
        /// first direction entry.
        /// </summary>
        private void ApplyLinearPreset()
        {
            ApplyDefaultPreset();
            _domainKind.SelectedIndex = IndexOfKind(RandomizeDomainKind.Linear);
            _useStrength.Checked = true;
            _linearAxis.SelectedIndex = 0;
            _curve.SelectedIndex = 1;
            _drawHeat.Checked = true;
            SyncDomainEnabled();
        }

        /// <summary>
        /// Builds on the noise preset rather than the defaults. Unchecking _domainClamp raises
        /// CheckedChanged, whose handler runs SyncDomainEnabled and disables _domainClampExtents.
        /// </summary>
        private void ApplyInvertPreset()
        {
            ApplyNoisePreset();
            _invert.Checked = true;
            _domainClamp.Checked = false;
        }

        /// <summary>
        /// Resets the basic, rotation, domain-selection, flag and channel controls. It leaves _hue,
        /// _seed, _linearAxis, the noise fields and the cylinder fields as they are, so those carry
        /// over from earlier edits or presets.
        /// </summary>
        private void ApplyDefaultPreset()
        {
            _expand.Checked = true;
            _pos.Checked = true;
            _posAmp.Value = 12;
            _size.Checked = true;
            _sizeMin.Value = 85;
            _sizeMax.Value = 115;
            _color.Checked = false;
            _rot2.Checked = false;
            _rot2Amp.Value = 15;
            _rot3.Checked = true;
            // Axis boxes are set before the Sync calls so that SyncAxisEnabled sees their final
            // checked states.
            _rot3X.Checked = _rot3Y.Checked = _rot3Z.Checked = true;
            _rot3AmpX.Value = _rot3AmpY.Value = _rot3AmpZ.Value = 20;
            _domainKind.SelectedIndex = IndexOfKind(RandomizeDomainKind.Rect);
            _domainSecondary.SelectedIndex = 0;
            _blendMode.SelectedIndex = 0;
            _curve.SelectedIndex = 1;
            _domainMargin.Value = 0;
            _domainClamp.Checked = true;
            _domainClampExtents.Checked = true;
            _useStrength.Checked = true;
            _invert.Checked = false;
            _drawGuide.Checked = true;
            _drawHeat.Checked = false;
            // The chained assignment checks all six channel boxes.
            _chPos.Checked = _chSize.Checked = _chR2.Checked = _chR3.Checked = _chColor.Checked = _chZ.Checked = true;
            SyncAxisEnabled();
            SyncDomainEnabled();
        }

        /// <summary>
        /// Only reads the controls into a new Options and does no validation; the apply handler
        /// validates before calling it.
        /// </summary>
        private ShapeRandomizeService.Options ReadOptions()
        {
            // Builds the channel bitmask by OR-ing one flag per checked box; with every box
            // unchecked the result is DomainChannelMask.None.
            var channels = DomainChannelMask.None;
            if (_chPos.Checked) channels |= DomainChannelMask.Position;
            if (_chSize.Checked) channels |= DomainChannelMask.Size;
            if (_chR2.Checked) channels |= DomainChannelMask.Rotation2D;
            if (_chR3.Checked) channels |= DomainChannelMask.Rotation3D;
            if (_chColor.Checked) channels |= DomainChannelMask.Color;
            if (_chZ.Checked) channels |= DomainChannelMask.BottomZ;

            // Rotation3DDeg is the largest of the three per-axis amplitudes; for example, X 8, Y 8
            // and Z 90 gives 90. Each combo index is clamped into its enum's range before casting,
            // so -1 becomes 0. HeatmapResolution is a fixed 18 with no control. Decimals are
            // narrowed to float, and the seed to int, which its 0..999999 range fits.
            return new ShapeRandomizeService.Options
            {
                ExpandGroups = _expand.Checked,
                Position = _pos.Checked,
                PositionPercent = (float)_posAmp.Value,
                Size = _size.Checked,
                SizeMinPercent = (float)_sizeMin.Value,
                SizeMaxPercent = (float)_sizeMax.Value,
                Rotation2D = _rot2.Checked,
                Rotation2DDeg = (float)_rot2Amp.Value,
                Rotation3D = _rot3.Checked,
                Rotation3DDeg = (float)Math.Max(_rot3AmpX.Value, Math.Max(_rot3AmpY.Value, _rot3AmpZ.Value)),
                Rotation3DAxisX = _rot3X.Checked,
                Rotation3DAxisY = _rot3Y.Checked,
                Rotation3DAxisZ = _rot3Z.Checked,
                Rotation3DDegX = (float)_rot3AmpX.Value,
                Rotation3DDegY = (float)_rot3AmpY.Value,
                Rotation3DDegZ = (float)_rot3AmpZ.Value,
                Color = _color.Checked,
                HueJitter = (float)_hue.Value,
                Seed = (int)_seed.Value,
                Field = new ShapeFieldDomainOptions
                {
                    Kind = KindFromIndex(_domainKind.SelectedIndex),
                    SecondaryKind = KindFromIndex(_domainSecondary.SelectedIndex),
                    BlendMode = (DomainBlendMode)Math.Max(0, Math.Min(4, _blendMode.SelectedIndex)),
                    Curve = (DomainFalloffCurve)Math.Max(0, Math.Min(4, _curve.SelectedIndex)),
                    LinearAxis = (DomainLinearAxis)Math.Max(0, Math.Min(3, _linearAxis.SelectedIndex)),
                    MarginPercent = (float)_domainMargin.Value,
                    Clamp = _domainClamp.Checked,
                    ClampExtents = _domainClampExtents.Checked,
                    UseStrength = _useStrength.Checked,
                    Invert = _invert.Checked,
                    Channels = channels,
                    NoiseFrequency = (float)_noiseFreq.Value,
                    NoiseContrast = (float)_noiseContrast.Value,
                    DrawGuide = _drawGuide.Checked,
                    DrawHeatmap = _drawHeat.Checked,
                    HeatmapResolution = 18,
                    CylinderRadiusPt = (float)_cylRadius.Value,
                    CylinderHeightPt = (float)_cylHeight.Value,
                    CylinderCenterOffsetXPt = (float)_cylOffX.Value,
                    CylinderCenterOffsetYPt = (float)_cylOffY.Value
                }
            };
        }

        /// <summary>
        /// Maps a domain-combo index to a kind and must mirror both MkDomainCombo's item order and
        /// IndexOfKind. Index 0 and any out-of-range index, such as -1, give None.
        /// </summary>
        private static RandomizeDomainKind KindFromIndex(int index)
        {
            switch (index)
            {
                case 1: return RandomizeDomainKind.Rect;
                case 2: return RandomizeDomainKind.Ellipse;
                case 3: return RandomizeDomainKind.Box;
                case 4: return RandomizeDomainKind.Sphere;
                case 5: return RandomizeDomainKind.Cylinder;
                case 6: return RandomizeDomainKind.Linear;
                case 7: return RandomizeDomainKind.Radial;
                case 8: return RandomizeDomainKind.Noise;
                case 9: return RandomizeDomainKind.ReferenceShape;
                default: return RandomizeDomainKind.None;
            }
        }

        /// <summary>
        /// Inverse of KindFromIndex; None and any kind without a case map to index 0.
        /// </summary>
        private static int IndexOfKind(RandomizeDomainKind kind)
        {
            switch (kind)
            {
                case RandomizeDomainKind.Rect: return 1;
                case RandomizeDomainKind.Ellipse: return 2;
                case RandomizeDomainKind.Box: return 3;
                case RandomizeDomainKind.Sphere: return 4;
                case RandomizeDomainKind.Cylinder: return 5;
                case RandomizeDomainKind.Linear: return 6;
                case RandomizeDomainKind.Radial: return 7;
                case RandomizeDomainKind.Noise: return 8;
                case RandomizeDomainKind.ReferenceShape: return 9;
                default: return 0;
            }
        }

        /// <summary>
        /// Every domain control depends on a primary domain being chosen. The secondary kind is not
        /// consulted here, so a Linear secondary leaves the direction combo disabled.
        /// </summary>
        private void SyncDomainEnabled()
        {
            bool on = _domainKind.SelectedIndex > 0;
            _domainMargin.Enabled = on;
            _domainClamp.Enabled = on;
            // Extents can be edited only while hard clamp is checked, which is why
            // _domainClamp.CheckedChanged is also wired to this method.
            _domainClampExtents.Enabled = on && _domainClamp.Checked;
            _useStrength.Enabled = on;
            _invert.Enabled = on;
            _drawGuide.Enabled = on;
            _drawHeat.Enabled = on;
            _domainSecondary.Enabled = on;
            _blendMode.Enabled = on;
            _curve.Enabled = on;
            var primary = KindFromIndex(_domainKind.SelectedIndex);
            _linearAxis.Enabled = on && primary == RandomizeDomainKind.Linear;
            // Noise settings are enabled for any primary domain, not only Noise.
            _noiseFreq.Enabled = on;
            _noiseContrast.Enabled = on;
            // Radius, height and offsets are enabled only when the primary domain is Cylinder.
            bool cyl = on && primary == RandomizeDomainKind.Cylinder;
            _cylRadius.Enabled = cyl;
            _cylHeight.Enabled = cyl;
            _cylOffX.Enabled = cyl;
            _cylOffY.Enabled = cyl;
        }

        /// <summary>
        /// Runs from the constructor, from presets and on every _rot3 change. Removing and then
        /// re-adding AxisCheckChanged keeps exactly one subscription per axis box however often
        /// this runs, because removing a handler that is not attached does nothing.
        /// </summary>
        private void SyncAxisEnabled()
        {
            bool on = _rot3.Checked;
            // A disabled panel greys out its children; the per-control flags below are the states
            // those controls return to when the panel is enabled again.
            _axisCard.Enabled = on;
            _rot3X.Enabled = on;
            _rot3Y.Enabled = on;
            _rot3Z.Enabled = on;
            _rot3AmpX.Enabled = on && _rot3X.Checked;
            _rot3AmpY.Enabled = on && _rot3Y.Checked;
            _rot3AmpZ.Enabled = on && _rot3Z.Checked;
            _rot3X.CheckedChanged -= AxisCheckChanged;
            _rot3Y.CheckedChanged -= AxisCheckChanged;
            _rot3Z.CheckedChanged -= AxisCheckChanged;
            _rot3X.CheckedChanged += AxisCheckChanged;
            _rot3Y.CheckedChanged += AxisCheckChanged;
            _rot3Z.CheckedChanged += AxisCheckChanged;
        }

        /// <summary>
        /// Recomputes all three amplitude boxes whatever the sender; each is editable only when 3D
        /// rotation and its own axis are both checked.
        /// </summary>
        private void AxisCheckChanged(object sender, EventArgs e)
        {
            _rot3AmpX.Enabled = _rot3.Checked && _rot3X.Checked;
            _rot3AmpY.Enabled = _rot3.Checked && _rot3Y.Checked;
            _rot3AmpZ.Enabled = _rot3.Checked && _rot3Z.Checked;
        }

        /// <summary>
        /// Three columns of 33.3, 33.3 and 33.4 percent, summing to 100, with one column per axis.
        /// </summary>
        private Panel BuildAxisPanel()
        {
            var card = new Panel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 4, 0, 0),
                Padding = new Padding(8, 6, 8, 6),
                BackColor = Color.FromArgb(248, 250, 252)
            };
            var grid = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 3,
                Dock = DockStyle.Top
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.4f));
            grid.Controls.Add(BuildAxisCell(_rot3X, _rot3AmpX), 0, 0);
            grid.Controls.Add(BuildAxisCell(_rot3Y, _rot3AmpY), 1, 0);
            grid.Controls.Add(BuildAxisCell(_rot3Z, _rot3AmpZ), 2, 0);
            card.Controls.Add(grid);
            return card;
        }

        /// <summary>
        /// Sets the amplitude box to 72 wide, replacing MkNum's 100, and stacks checkbox, unit
        /// label and box in one column.
        /// </summary>
        private static Control BuildAxisCell(CheckBox axis, NumericUpDown amp)
        {
            var cell = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            amp.Width = 72;
            cell.Controls.Add(axis);
            cell.Controls.Add(new Label { Text = "±°", AutoSize = true, ForeColor = UiTheme.TextSecondary });
            cell.Controls.Add(amp);
            return cell;
        }

        /// <summary>
        /// The item order defines the index contract used by KindFromIndex and IndexOfKind, so
        /// inserting or reordering items means updating both. The requested index is clamped into
        /// the item range.
        /// </summary>
        private static ComboBox MkDomainCombo(int selected)
        {
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            cb.Items.AddRange(new object[]
            {
                "无域", "矩形（平面）", "椭圆（平面）", "长方体", "球", "柱（竖轴）",
                "线性", "径向", "噪声", "参考形状"
            });
            cb.SelectedIndex = Math.Max(0, Math.Min(cb.Items.Count - 1, selected));
            return cb;
        }

        /// <summary>
        /// DropDownList limits input to the listed items, and the first item starts selected.
        /// </summary>
        private static ComboBox MkCombo(int width, params string[] items)
        {
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width };
            cb.Items.AddRange(items);
            cb.SelectedIndex = 0;
            return cb;
        }

        private static TableLayoutPanel CreateCardStack()
        {
            return new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Height 0 in MaximumSize leaves the height unlimited while capping the width at 540, so
        /// long hints wrap.
        /// </summary>
        private static Label BuildHint(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(540, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 6)
            };
        }

        /// <summary>
        /// A fixed 120-pixel label column and an editor column with the remaining width. Docking
        /// the editor left keeps its own width instead of stretching it, and this overwrites the
        /// editor's Dock.
        /// </summary>
        private static Control LabeledRow(string label, Control editor)
        {
            var row = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 2, 0, 4),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 120),
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };
            row.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextPrimary
            }, 0, 0);
            editor.Dock = DockStyle.Left;
            row.Controls.Add(editor, 1, 0);
            return row;
        }

        /// <summary>
        /// Checked is set before any form handler is attached, so it triggers none of them.
        /// </summary>
        private static CheckBox MkCheck(string text, bool on)
        {
            var c = new CheckBox
            {
                Text = text,
                Checked = on,
                AutoSize = true,
                Margin = new Padding(0, 4, 8, 2)
            };
            UiTheme.StyleCheckBox(c);
            return c;
        }

        /// <summary>
        /// Minimum and Maximum are set first in the initializer, and Value is clamped into that
        /// range because NumericUpDown throws ArgumentOutOfRangeException for an out-of-range
        /// value. Only whole numbers are shown.
        /// </summary>
        private static NumericUpDown MkNum(decimal min, decimal max, decimal val)
        {
            var n = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, val)),
                Width = 100,
                DecimalPlaces = 0
            };
            UiTheme.StyleNumericUpDown(n);
            return n;
        }

        /// <summary>
        /// Forwards unchanged to MkNum; only the negative minimum makes the result signed.
        /// </summary>
        private static NumericUpDown MkSignedNum(decimal min, decimal max, decimal val)
        {
            return MkNum(min, max, val);
        }

        /// <summary>
        /// Increment is 0.05 for two or more places and 0.1 otherwise; for example, _noiseContrast
        /// (2 places) steps 0.65, 0.70, and _cylRadius (1 place) steps by 0.1. DecimalPlaces is set
        /// before Value, and Value is clamped as in MkNum.
        /// </summary>
        private static NumericUpDown MkDec(decimal min, decimal max, decimal val, int places)
        {
            var n = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = places,
                Increment = places > 1 ? 0.05M : 0.1M,
                Value = Math.Max(min, Math.Min(max, val)),
                Width = 100
            };
            UiTheme.StyleNumericUpDown(n);
            return n;
        }
    }
}
