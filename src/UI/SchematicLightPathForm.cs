/*
 * Builds a modal dialog that gathers light-path beam settings into a SchematicLightPathOptions
 * object. Every control is created and placed in the constructor, in a two-column table. The color
 * preset list and the color picker both write to the swatch panel, and the swatch's BackColor is
 * the beam color that gets saved. The profile list turns the focus controls on or off through
 * SyncFocusEnabled. Options is filled only when the generate button is clicked; on cancel it keeps
 * the defaults set in the constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;
using WinColor = System.Drawing.Color;
using WinLabel = System.Windows.Forms.Label;

namespace EVNERIA.UI
{
    internal sealed class SchematicLightPathForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Holds a fresh default instance until the OK handler copies the control values into it.
        /// </summary>
        public SchematicLightPathOptions Options { get; private set; }
        private readonly ComboBox _colorPreset, _profile;
        private readonly NumericUpDown _core, _bloom, _intensity, _focus;
        private readonly CheckBox _floor, _hideSrc;
        private readonly Panel _swatch;
        private readonly WinLabel _focusLabel;

        public SchematicLightPathForm()
        {
            Text = "FireLorvara · 光路效果";
            DialogIconHelper.TryApplyFormIcon(this, "schematic_motion_blur");
            SchematicModernDialog.ApplyShell(this, 520, 500); BackColor=WinColor.FromArgb(255,250,245);
            Options = new SchematicLightPathOptions();

            _colorPreset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            _colorPreset.Items.AddRange(new object[] {"青激光（默认）","绿激光","红激光","紫外紫","暖白探针光"});
            _colorPreset.SelectedIndex = 0;
            UiTheme.StyleComboBox(_colorPreset);
            _colorPreset.SelectedIndexChanged += (_,__)=>ApplyColorPreset();

            _profile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            _profile.Items.AddRange(new object[] {"平行束（恒定宽度）","汇聚（收到焦点成一点）","过透镜（收成一点再发散）"});
            _profile.SelectedIndex = 0;
            UiTheme.StyleComboBox(_profile);
            _profile.SelectedIndexChanged += (_,__)=>SyncFocusEnabled();

            _core = MkNum(0.8m, 8m, 4.2m, 1);
            _bloom = MkNum(2.5m, 12m, 4.2m, 1);
            _intensity = MkNum(0.30m, 2.0m, 1.25m, 2);
            _focus = MkNum(0.05m, 0.95m, 0.50m, 2);
            _focusLabel=new WinLabel { Text="焦点位置 (0–1)", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft, ForeColor = WinColor.FromArgb(28,25,23)};
            _floor = new CheckBox { Text="台面倒影（镜面反射）", AutoSize=true, Checked=false };
            _hideSrc = new CheckBox { Text="生成后隐藏原线条（关掉便于改路径后重生成）", AutoSize=true, Checked=false };
            UiTheme.StyleCheckBox(_floor);
            UiTheme.StyleCheckBox(_hideSrc);

            // The starting BackColor is replaced almost at once, because ApplyColorPreset runs at
            // the end of the constructor.
            _swatch = new Panel { Width=72, Height=28, BackColor=Options.BeamColor, BorderStyle=BorderStyle.FixedSingle };

            var root = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=10, Padding=new Padding(18,12,18,12) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Nine fixed 36-pixel rows hold the inputs, and the tenth row takes the remaining
            // height for the tip label.
            for(int i=0;i<9;i++) root.RowStyles.Add(new RowStyle(SizeType.Absolute,36)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            Row(0,"颜色预设",_colorPreset); var fp=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false}; fp.Controls.Add(_swatch);
            var pick=new Button{Text="选色…",AutoSize=true,Margin=new Padding(8,0,0,0)}; UiTheme.StyleSecondaryButton(pick);
            // The dialog opens on the current swatch color, and cancelling it leaves the swatch
            // unchanged. A custom color does not change the preset list, so choosing another
            // preset afterwards overwrites it.
            pick.Click+=(_,__)=>{ using(var dlg=new ColorDialog{Color=_swatch.BackColor,FullOpen=true}) if(dlg.ShowDialog(this)==DialogResult.OK)_swatch.BackColor=dlg.Color; };
            fp.Controls.Add(pick); Row(1,"光束色",fp);
            Row(2,"宽度剖面",_profile);
            root.Controls.Add(_focusLabel,0,3); root.Controls.Add(_focus,1,3);
            Row(4,"最大芯宽 (pt)",_core); Row(5,"光晕倍数",_bloom); Row(6,"强度",_intensity);
            root.Controls.Add(_floor,1,7);
            root.Controls.Add(_hideSrc,1,8);
            var tip=new WinLabel { Dock=DockStyle.Fill, ForeColor = WinColor.FromArgb(120,113,108), Text="剖面：平行=恒定宽；汇聚=收到焦点成一点；过透镜=焦点收束后再发散。改路径后可再次生成。" };
            root.SetColumnSpan(tip,2); root.Controls.Add(tip,0,9);

            var btns=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=52,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(18,8,18,8)};
            var ok=new Button{Text="生成光路",Width=120,Height=34}; UiTheme.StylePrimaryButton(ok);
            var cancel=new Button{Text="取消",Width=90,Height=34,DialogResult=DialogResult.Cancel}; UiTheme.StyleSecondaryButton(cancel);
            btns.Controls.Add(ok); btns.Controls.Add(cancel);
            // WinForms docks controls in reverse order of addition, so the bottom button strip is
            // placed before root fills the space that is left.
            Controls.Add(root); Controls.Add(btns);
            Controls.Add(UiTheme.CreateTextDialogHeader("光路效果", "加色发光 · 可变宽度剖面 · 硬芯薄晕"));
            AcceptButton=ok; CancelButton=cancel;
            ok.Click+=(_,__)=>{
                Options.CoreWidthPt=(float)_core.Value;
                Options.BloomScale=(float)_bloom.Value;
                Options.Intensity=(float)_intensity.Value;
                Options.FloorGlow=_floor.Checked;
                Options.HideSourceLines=_hideSrc.Checked;
                Options.BeamColor=_swatch.BackColor;
                Options.FocusT=(float)_focus.Value;
                // This value is fixed here and has no control in the dialog.
                Options.FocusCoreScale = 0.06f;
                // Index 0 and any other unmatched index fall to Parallel, which matches the order
                // of the profile list items.
                switch (_profile.SelectedIndex)
                {
                    case 1: Options.WidthProfile=SchematicLightPathWidthProfile.Converge; break;
                    case 2: Options.WidthProfile=SchematicLightPathWidthProfile.ThroughLens; break;
                    default: Options.WidthProfile=SchematicLightPathWidthProfile.Parallel; break;
                }
                // The OK button has no DialogResult of its own, so the result is set here only
                // after Options has been filled.
                DialogResult=DialogResult.OK; Close();
            };
            // These two calls make the swatch and the focus controls match the default selections
            // before the dialog is shown.
            ApplyColorPreset();
            SyncFocusEnabled();

            // A local function that captures root; the constructor may call it above this
            // declaration.
            void Row(int r, string label, Control c)
            {
                root.Controls.Add(new WinLabel{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft, ForeColor = WinColor.FromArgb(28,25,23)}, 0, r);
                root.Controls.Add(c, 1, r);
            }
        }

        private void SyncFocusEnabled()
        {
            // Focus only matters for the Converge and ThroughLens profiles (index 1 and up), so
            // Parallel disables it.
            var on = _profile.SelectedIndex > 0;
            _focus.Enabled = on;
            _focusLabel.Enabled = on;
            // With Converge, any focus above 0.9 is set to 0.92; for example, 0.95 becomes 0.92.
            if (_profile.SelectedIndex == 1 && _focus.Value > 0.9m) _focus.Value = 0.92m;
            // With ThroughLens, a focus within 0.02 of 0.92, such as the 0.92 left by the Converge
            // rule, goes back to the middle value 0.50.
            if (_profile.SelectedIndex == 2 && Math.Abs((double)_focus.Value - 0.92) < 0.02) _focus.Value = 0.50m;
        }

        private void ApplyColorPreset()
        {
            // Any index that is not matched, including 0, gives the default cyan color.
            switch (_colorPreset.SelectedIndex)
            {
                case 1: _swatch.BackColor=System.Drawing.Color.FromArgb(40,255,120); break;
                case 2: _swatch.BackColor=System.Drawing.Color.FromArgb(255,64,64); break;
                case 3: _swatch.BackColor=System.Drawing.Color.FromArgb(180,90,255); break;
                case 4: _swatch.BackColor=System.Drawing.Color.FromArgb(255,244,220); break;
                default: _swatch.BackColor=System.Drawing.Color.FromArgb(0,230,255); break;
            }
        }

        private static NumericUpDown MkNum(decimal min,decimal max,decimal val,int decimals)
        {
            var nud=new NumericUpDown{Minimum=min,Maximum=max,Value=val,DecimalPlaces=decimals};
            // Two-decimal fields step by 0.05, so intensity 1.25 goes to 1.30. One-decimal fields
            // step by 0.1.
            nud.Increment=decimals>=2?0.05m:0.1m; nud.Width=100; UiTheme.StyleNumericUpDown(nud); return nud;
        }
    }
}
