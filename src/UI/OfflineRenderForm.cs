/*
 * A settings dialog for an offline 3D render, with a live preview. Its controls are filled from a
 * normalized copy of the incoming options. Each edit restarts a 420 ms debounce timer; when the
 * timer fires, RunPreview builds options through ReadOptions, forces a single-view layout and
 * calls the optional preview delegate. It then converts the returned WPF BitmapSource into a GDI
 * Bitmap for the PictureBox. The OK button stores ReadOptions into ConfirmedOptions before
 * closing, and Dispose stops the timer and frees the last preview image.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Shape3D.Offline;

namespace EVNERIA.UI
{
    internal sealed class OfflineRenderForm : Form
    {
        private readonly ComboBox _cboScope;
        private readonly ComboBox _cboEngine;
        private readonly ComboBox _cboQuality;
        private readonly ComboBox _cboCamera;
        private readonly ComboBox _cboLayout;
        private readonly ComboBox _cboLighting;
        private readonly ComboBox _cboMaterial;
        private readonly NumericUpDown _numYaw;
        private readonly NumericUpDown _numPitch;
        private readonly NumericUpDown _numFraming;
        private readonly NumericUpDown _numExposure;
        private readonly NumericUpDown _numVignette;
        private readonly NumericUpDown _numGloss;
        private readonly NumericUpDown _numMetalness;
        private readonly NumericUpDown _numWidth;
        private readonly CheckBox _chkWhiteBg;
        private readonly CheckBox _chkGroundShadow;
        private readonly PictureBox _preview;
        private readonly Label _previewStatus;
        /// <summary>
        /// Optional renderer used only by RunPreview; when null, preview reports that it is
        /// unavailable instead of rendering.
        /// </summary>
        private readonly Func<OfflineRenderOptions, System.Windows.Media.Imaging.BitmapSource> _previewFn;
        /// <summary>
        /// Windows Forms timer, so Tick runs on the UI thread and RunPreview can touch controls
        /// directly.
        /// </summary>
        private readonly Timer _debounce;

        /// <summary>
        /// Assigned only in the OK button handler, so after Cancel or closing the window it keeps
        /// its default null.
        /// </summary>
        public OfflineRenderOptions ConfirmedOptions { get; private set; }

        public OfflineRenderForm(OfflineRenderOptions initial, Func<OfflineRenderOptions, System.Windows.Media.Imaging.BitmapSource>? previewFn = null)
        {
            _previewFn = previewFn;
            // A null initial value falls back to default options, and Normalize runs on the Clone
            // result rather than on the caller's object itself.
            var start = (initial ?? new OfflineRenderOptions()).Clone();
            start.Normalize();

            Text = "FireLorvara · 离线渲染";
            MinimumSize = new Size(880, 560);
            ClientSize = new Size(960, 640);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "scene_render");
            UiTheme.ConfigureStandardDialog(this, showInTaskbar: false);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;

            // Index 0 means selection only; ReadOptions maps it back with SelectedIndex == 0, so
            // the item order here must stay paired with that test.
            _cboScope = MkCombo(220, new[] { "仅当前选区", "当前幻灯片全部三维对象" },
                start.SelectionOnly ? 0 : 1);
            // Combo indices are cast straight from the enum values and back in ReadOptions, so
            // each item list must follow its enum's declaration order.
            _cboEngine = MkCombo(220, new[] { "Helix 光栅（快）", "路径追踪（真SSS试跑）" }, (int)start.Engine);
            _cboQuality = MkCombo(220, new[] { "草稿 512", "标准 1024", "高清 1536", "超清 2048" },
                (int)start.Quality);
            _cboCamera = MkCombo(220, new[] { "等轴测斜视", "正视", "顶视", "左侧视", "透视斜视" },
                (int)start.Camera);
            _cboLayout = MkCombo(220, new[] { "单视角", "四宫格多视角", "三视角横条" }, (int)start.Layout);
            _cboLighting = MkCombo(220, new[] { "柔和", "明亮", "戏剧", "棚拍" }, (int)start.Lighting);
            _cboMaterial = MkCombo(220, new[] { "哑光", "塑料", "金属", "跟随 PPT", "暖色哑光", "柔金属", "透明", "粉末半透明", "暗边缘", "柔边缘",
                "次表面SSS" },
                (int)start.Material);

            // MkNum clamps the start value into the spinner's range, so an out-of-range stored
            // value such as yaw 200 opens as 180.
            _numYaw = MkNum(-180, 180, 0, 5, start.OrbitYawDeg);
            _numPitch = MkNum(-80, 80, 0, 5, start.OrbitPitchDeg);
            _numFraming = MkNum(0.9m, 2.0m, 1, 0.05m, start.Framing);
            _numExposure = MkNum(0.6m, 1.8m, 2, 0.05m, start.Exposure);
            _numVignette = MkNum(0, 0.6m, 2, 0.05m, start.Vignette);
            _numGloss = MkNum(0, 1.0m, 2, 0.05m, start.Gloss);
            _numMetalness = MkNum(0, 1.0m, 2, 0.05m, start.Metalness);
            _numWidth = MkNum(4, 32, 1, 0.5m, start.InsertWidthCm);
            _numYaw.Width = _numPitch.Width = _numFraming.Width = _numExposure.Width = 110;
            _numVignette.Width = _numGloss.Width = _numMetalness.Width = _numWidth.Width = 110;

            _chkWhiteBg = new CheckBox { Text = "白色背景", AutoSize = true, Checked = start.WhiteBackground };
            _chkGroundShadow = new CheckBox { Text = "多层接触阴影", AutoSize = true, Checked = start.GroundShadow };

            _preview = new PictureBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                MinimumSize = new Size(240, 240)
            };
            _previewStatus = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                MaximumSize = new Size(420, 0),
                ForeColor = UiTheme.TextSecondary,
                Text = "参数变更后自动预览；也可点「预览」。"
            };

            _debounce = new Timer { Interval = 420 };
            // Stopping first makes the timer one-shot, so a burst of edits produces a single
            // silent preview.
            _debounce.Tick += (_, __) =>
            {
                _debounce.Stop();
                RunPreview(silent: true);
            };

            // Restarting the timer on every change pushes the preview back: three yaw clicks 100
            // ms apart yield one render about 420 ms after the last click.
            void SchedulePreview(object? _, EventArgs __)
            {
                _debounce.Stop();
                _debounce.Start();
            }

            // _numWidth is not in this list, so changing the insert width never schedules a
            // preview.
            foreach (var c in new Control[]
                     {
                         _cboScope, _cboEngine, _cboQuality, _cboCamera, _cboLayout, _cboLighting, _cboMaterial,
                         _numYaw, _numPitch, _numFraming, _numExposure, _numVignette, _numGloss,
                         _numMetalness, _chkWhiteBg, _chkGroundShadow
                     })
            {
                // Each control kind exposes a different change event, so the switch attaches
                // SchedulePreview to the matching one.
                switch (c)
                {
                    case ComboBox cb:
                        cb.SelectedIndexChanged += SchedulePreview;
                        break;
                    case NumericUpDown nud:
                        nud.ValueChanged += SchedulePreview;
                        break;
                    case CheckBox chk:
                        chk.CheckedChanged += SchedulePreview;
                        break;
                }
            }

            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "范围", _cboScope);
            UiTheme.AddFormGridRow(grid, "引擎", _cboEngine);
            UiTheme.AddFormGridRow(grid, "质量", _cboQuality);
            UiTheme.AddFormGridRow(grid, "相机", _cboCamera);
            UiTheme.AddFormGridRow(grid, "版式", _cboLayout);
            UiTheme.AddFormGridRow(grid, "光照", _cboLighting);
            UiTheme.AddFormGridRow(grid, "材质", _cboMaterial);
            UiTheme.AddFormGridRow(grid, "轨道偏航 °", _numYaw);
            UiTheme.AddFormGridRow(grid, "轨道俯仰 °", _numPitch);
            UiTheme.AddFormGridRow(grid, "取景留白", _numFraming);
            UiTheme.AddFormGridRow(grid, "曝光", _numExposure);
            UiTheme.AddFormGridRow(grid, "暗角", _numVignette);
            UiTheme.AddFormGridRow(grid, "光泽", _numGloss);
            UiTheme.AddFormGridRow(grid, "金属感", _numMetalness);
            UiTheme.AddFormGridRow(grid, "插入宽度 cm", _numWidth);

            var toggles = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0)
            };
            toggles.Controls.Add(_chkWhiteBg);
            toggles.Controls.Add(_chkGroundShadow);

            var btnPrev = new Button { Text = "预览", Width = 96, Height = 32, Dock = DockStyle.Top };
            btnPrev.Click += (_, __) => RunPreview(false);
            UiTheme.StyleSecondaryButton(btnPrev);
            UiTheme.FormatDialogButton(btnPrev);

            var leftFlow = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Top,
                Padding = new Padding(4)
            };
            leftFlow.Controls.Add(UiTheme.CreateSectionTitle("Helix 离屏出图 · 极致档"));
            leftFlow.Controls.Add(grid);
            leftFlow.Controls.Add(toggles);
            leftFlow.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0),
                Text = "Helix=快速光栅；路径追踪=自研 CPU 真引擎试跑（可 SSS，较慢）。球/棍/盒解析体。材质含次表面 SSS。"
            });

            var left = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(0)
            };
            left.Controls.Add(leftFlow);

            var leftCard = UiTheme.CreateFillCard();
            leftCard.Margin = new Padding(0, 0, 8, 0);
            leftCard.Controls.Add(left);

            var prevColumn = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(4),
                AutoSize = false
            };
            // Rows hold the title, the preview, the button and the status label; only the preview
            // row stretches, taking all height left after the three auto-sized rows.
            prevColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            prevColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            prevColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            prevColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            prevColumn.Controls.Add(UiTheme.CreateSectionTitle("预览"), 0, 0);
            prevColumn.Controls.Add(_preview, 0, 1);
            prevColumn.Controls.Add(btnPrev, 0, 2);
            prevColumn.Controls.Add(_previewStatus, 0, 3);

            var rightCard = UiTheme.CreateFillCard();
            rightCard.Margin = new Padding(8, 0, 0, 0);
            rightCard.Controls.Add(prevColumn);

            var split = new TableLayoutPanel
            {
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            // The settings column keeps a fixed 460 px and the preview column takes the rest of
            // the width when the form is resized.
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 460));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            split.Controls.Add(leftCard, 0, 0);
            split.Controls.Add(rightCard, 1, 0);

            var btnOk = new Button { Text = "渲染并插入", Width = 130, Height = 36 };
            // Cancel closes through its DialogResult alone; OK instead needs a handler because the
            // options must be captured first.
            var btnCancel = new Button { Text = "取消", Width = 96, Height = 36, DialogResult = DialogResult.Cancel };
            btnOk.Click += (_, __) =>
            {
                // Options are read while the controls still exist, so the caller can use
                // ConfirmedOptions after ShowDialog returns.
                ConfirmedOptions = ReadOptions();
                DialogResult = DialogResult.OK;
                Close();
            };

            var root = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(UiTheme.CreateTextDialogHeader("离线渲染", "Helix 或路径追踪 · SSS 试跑 · 多视角"), 0, 0);
            root.Controls.Add(split, 0, 1);
            root.Controls.Add(UiTheme.CreateDialogButtonBar(btnOk, btnCancel), 0, 2);
            Controls.Add(root);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);
            foreach (var n in new[] { _numYaw, _numPitch, _numFraming, _numExposure, _numVignette, _numGloss, _numMetalness, _numWidth })
            {
                UiTheme.StyleNumericUpDown(n);
            }

            UiTheme.StyleCheckBox(_chkWhiteBg);
            UiTheme.StyleCheckBox(_chkGroundShadow);

            // Renders an initial preview once the window is visible, without the "previewing"
            // status text.
            Shown += (_, __) => RunPreview(silent: true);
        }

        /// <summary>
        /// With silent set, only the "unavailable" and "previewing" messages are suppressed. Empty
        /// results, errors and the success summary still update the status label.
        /// </summary>
        private void RunPreview(bool silent)
        {
            if (_previewFn == null)
            {
                if (!silent) _previewStatus.Text = "当前环境不支持预览。";
                return;
            }

            try
            {
                if (!silent)
                {
                    _previewStatus.Text = "正在预览…";
                    // Refresh repaints the label immediately, because the preview call below runs
                    // synchronously and would otherwise block the message that paints it.
                    _previewStatus.Refresh();
                }

                var opt = ReadOptions();
                // The preview always shows one view, whatever layout is selected; the chosen
                // layout applies only to ConfirmedOptions.
                opt.Layout = OfflineRenderLayout.Single;
                var bmp = _previewFn(opt);
                if (bmp == null)
                {
                    _previewStatus.Text = "无可渲染对象。";
                    return;
                }

                var gdi = ToGdiBitmap(bmp);
                // The new image is assigned before the old one is disposed, so the PictureBox
                // never holds a disposed Bitmap.
                var old = _preview.Image;
                _preview.Image = gdi;
                old?.Dispose();
                _previewStatus.Text = $"预览 {bmp.PixelWidth}×{bmp.PixelHeight} · {opt.Camera} · {opt.Lighting}";
            }
            catch (Exception ex)
            {
                // Any render failure is shown as the status text and leaves the previous preview
                // image in place.
                _previewStatus.Text = ex.Message;
            }
        }

        /// <summary>
        /// Builds options from the current control state, clamping every combo index to its enum's
        /// range. Contrast is fixed at 0.12 and ShadowLayers at 3, since neither has a control, and
        /// Normalize runs last.
        /// </summary>
        private OfflineRenderOptions ReadOptions()
        {
            var o = new OfflineRenderOptions
            {
                SelectionOnly = _cboScope.SelectedIndex == 0,
                Engine = (OfflineRenderEngine)Clamp(_cboEngine.SelectedIndex, 0, 1),
                Quality = (OfflineRenderQuality)Clamp(_cboQuality.SelectedIndex, 0, 3),
                Camera = (OfflineRenderCamera)Clamp(_cboCamera.SelectedIndex, 0, 4),
                Layout = (OfflineRenderLayout)Clamp(_cboLayout.SelectedIndex, 0, 2),
                Lighting = (OfflineRenderLighting)Clamp(_cboLighting.SelectedIndex, 0, 3),
                Material = (OfflineRenderMaterial)Clamp(_cboMaterial.SelectedIndex, 0, 10),
                OrbitYawDeg = (float)_numYaw.Value,
                OrbitPitchDeg = (float)_numPitch.Value,
                Framing = (float)_numFraming.Value,
                Exposure = (float)_numExposure.Value,
                Vignette = (float)_numVignette.Value,
                Gloss = (float)_numGloss.Value,
                Metalness = (float)_numMetalness.Value,
                Contrast = 0.12f,
                ShadowLayers = 3,
                InsertWidthCm = (float)_numWidth.Value,
                WhiteBackground = _chkWhiteBg.Checked,
                GroundShadow = _chkGroundShadow.Checked
            };
            o.Normalize();
            return o;
        }

        /// <summary>
        /// DropDownList prevents free text, so SelectedIndex is always an index into items; an
        /// out-of-range request such as 7 with four items becomes 3.
        /// </summary>
        private static ComboBox MkCombo(int width, string[] items, int index)
        {
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width };
            cb.Items.AddRange(items);
            cb.SelectedIndex = Clamp(index, 0, items.Length - 1);
            return cb;
        }

        /// <summary>
        /// NumericUpDown.Value throws outside Minimum..Maximum, so the value is clamped after the
        /// float-to-decimal cast; framing 2.5 becomes 2.0. The initializer sets the bounds before
        /// Value, and the float must be finite for the decimal cast to succeed.
        /// </summary>
        private static NumericUpDown MkNum(decimal min, decimal max, int decimals, decimal inc, float value)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Increment = inc,
                Value = Math.Max(min, Math.Min(max, (decimal)value))
            };
        }

        /// <summary>
        /// Inclusive clamp: Clamp(5, 0, 3) gives 3 and Clamp(-1, 0, 3) gives 0.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        /// <summary>
        /// Converts a WPF bitmap by encoding it as PNG into memory and decoding that with GDI+. The
        /// stream-backed Bitmap is copied into a new Bitmap, because a GDI+ Bitmap loaded from a
        /// stream needs that stream for its whole lifetime, and the stream is disposed here.
        /// </summary>
        private static Bitmap ToGdiBitmap(System.Windows.Media.Imaging.BitmapSource src)
        {
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            using var ms = new System.IO.MemoryStream();
            enc.Save(ms);
            ms.Position = 0;
            using var tmp = new Bitmap(ms);
            return new Bitmap(tmp);
        }

        /// <summary>
        /// Stops the timer so no Tick can reach disposed controls, then disposes the last preview
        /// Bitmap, which RunPreview created and the PictureBox does not free itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _debounce?.Stop();
                _debounce?.Dispose();
                _preview.Image?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
