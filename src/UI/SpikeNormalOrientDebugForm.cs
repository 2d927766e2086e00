/*
 * Collects the settings for spreading copies of a spike template over an existing sphere, and
 * creates no shape itself. Both objects are stored as shape IDs, along with a copy count and an
 * outward-normal flag. Picking either object hides the dialog behind a pick bar; when the bar
 * completes, the dialog is restored and the fresh slide selection is filtered and applied. The
 * constructor prefills from whatever is already selected. OK closes the dialog only after
 * TryCommit has checked both IDs and built Options, which TryShow returns to the caller.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.UI
{
    /// <summary>树突外法线球面铺放调试：绑定树突模板与大球，不新建球体。</summary>
    internal sealed class SpikeNormalOrientDebugForm : Form
    {
        /// <summary>
        /// May be null. Both pick buttons check it and show a warning instead of starting a pick.
        /// </summary>
        private readonly Microsoft.Office.Interop.PowerPoint.Application _app;
        private readonly Label _templateLabel;
        private readonly Label _hubLabel;
        private readonly NumericUpDown _count;
        private readonly CheckBox _outward;
        /// <summary>
        /// Zero means "not chosen", and TryCommit treats any value of 0 or less as missing.
        /// ApplyTemplate and ApplyHub each overwrite the slide ID with the active slide's.
        /// </summary>
        private int _slideId;
        private int _templateShapeId;
        private int _hubShapeId;
        /// <summary>
        /// At most one pick bar is tracked. It is closed before a new one opens, cleared after a
        /// pick finishes, and closed again when the form closes.
        /// </summary>
        private LatheSlidePickBarForm _pickBar;

        /// <summary>
        /// Starts as a default instance and is replaced only by a successful TryCommit.
        /// </summary>
        internal SpikeNormalOrientDebugService.Options Options { get; private set; }

        private SpikeNormalOrientDebugForm(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            _app = app;
            Options = new SpikeNormalOrientDebugService.Options();
            Text = "树突绑定大球调试";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            ClientSize = new System.Drawing.Size(460, 292);
            BackColor = UiTheme.Surface;

            var hint = new Label
            {
                AutoSize = false,
                Left = 16,
                Top = 10,
                Width = 420,
                Height = 56,
                ForeColor = UiTheme.TextSecondary,
                Text = "点「读取模板/球体」会暂时隐藏本窗，在幻灯片上选好对象后点「完成选取」。不自动建球；位置与大小以所选球为准。"
            };
            Controls.Add(hint);

            _templateLabel = new Label
            {
                Text = "① 模板：未选取",
                AutoSize = false,
                Left = 16,
                Top = 76,
                Width = 300,
                Height = 22,
                ForeColor = UiTheme.TextSecondary
            };
            var btnTemplate = new Button { Text = "读取模板", Left = 328, Top = 72, Width = 108, Height = 28 };
            btnTemplate.Click += delegate { BeginPickTemplate(); };

            _hubLabel = new Label
            {
                Text = "② 球体：未选取",
                AutoSize = false,
                Left = 16,
                Top = 112,
                Width = 300,
                Height = 22,
                ForeColor = UiTheme.TextSecondary
            };
            var btnHub = new Button { Text = "读取球体", Left = 328, Top = 108, Width = 108, Height = 28 };
            btnHub.Click += delegate { BeginPickHub(); };

            Controls.Add(_templateLabel);
            Controls.Add(btnTemplate);
            Controls.Add(_hubLabel);
            Controls.Add(btnHub);

            // Defaults to 12 copies, limited to whole numbers from 2 to 80.
            _count = NewNumeric(12, 2, 80, 0);
            AddLabeledRow("份数", _count, 152);

            _outward = new CheckBox { Text = "外法线（尖朝外）", Checked = true, AutoSize = true, Left = 16, Top = 188 };
            Controls.Add(_outward);

            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Left = 276, Top = 236, Width = 72, Height = 28 };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Left = 364, Top = 236, Width = 72, Height = 28 };
            // The OK button's DialogResult would close the form. Resetting it to None cancels that
            // close, so the dialog stays open after a validation message.
            ok.Click += delegate
            {
                if (!TryCommit())
                    DialogResult = DialogResult.None;
            };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // Closing the form while a pick is pending must not leave the pick bar open or the
            // form stuck in slide-pick mode.
            FormClosed += delegate
            {
                try
                {
                    _pickBar?.Close();
                }
                catch { /* ignore */ }
                FormSlidePickMode.Exit(this);
            };

            // Runs last because ApplyTemplate and ApplyHub write to the labels, which must already
            // exist.
            TryPrefill();
        }

        /// <summary>
        /// Returns true only when the user confirms with OK. Options is read before the using block
        /// disposes the form.
        /// </summary>
        internal static bool TryShow(IWin32Window owner, Microsoft.Office.Interop.PowerPoint.Application app,
            out SpikeNormalOrientDebugService.Options options)
        {
            options = null;
            using (var form = new SpikeNormalOrientDebugForm(app))
            {
                if (form.ShowDialog(owner) != DialogResult.OK)
                    return false;
                options = form.Options;
                return options != null;
            }
        }

        private void TryPrefill()
        {
            // With no slide in the active view, both fields stay unselected.
            var slide = _app?.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
                return;
            _slideId = slide.SlideID;

            var selection = ShapePictureHelper.CollectSelectedShapes(_app);
            if (selection is not { Count: > 0 })
                return;

            var templates = Shape3DMeshDistributionService.NormalizeMeshTemplateSelection(_app);
            var tmpl = SphereDistributionTemplateFilter.PickPrimaryTemplate(templates);
            if (tmpl != null)
                ApplyTemplate(tmpl);

            // Ranks the candidates for the hub. The chosen template and tagged spikes are
            // excluded. Sphere-like shapes come first, because descending order puts true before
            // false, then larger shapes by their bigger side. For example, if the template is
            // selected with two round shapes 100 and 150 wide, the 150-wide shape wins.
            var hub = selection
                .Where(s => s != null && (tmpl == null || s.Id != tmpl.Id))
                .Where(s => !SpikeMeshOrbitSync.IsTaggedSpike(s))
                .OrderByDescending(IsLikelySphere)
                .ThenByDescending(s => Math.Max(s.Width, s.Height))
                .FirstOrDefault();
            // Unlike the manual pick, prefill accepts the winner only if it is sphere-like;
            // otherwise the hub stays unset.
            if (hub != null && IsLikelySphere(hub))
                ApplyHub(hub);
        }

        private void BeginPickTemplate()
        {
            if (_app == null)
            {
                MessageBox.Show(this, "无法访问 PowerPoint。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            BeginSlidePick(
                "请在幻灯片上选中要复制的树突，然后点「完成选取」。",
                CommitTemplateFromSelection);
        }

        private void BeginPickHub()
        {
            if (_app == null)
            {
                MessageBox.Show(this, "无法访问 PowerPoint。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            BeginSlidePick(
                "请在幻灯片上选中要绑定的球体（不要选树突），然后点「完成选取」。",
                CommitHubFromSelection);
        }

        private void BeginSlidePick(string instruction, Action captureAction)
        {
            try
            {
                _pickBar?.Close();
            }
            catch { /* ignore */ }

            _pickBar = LatheSlidePickBarForm.BeginPick(_app, this, instruction,
                onComplete: () =>
                {
                    // The form can be disposed while it is hidden, and then the selection is
                    // ignored.
                    if (IsDisposed)
                        return;
                    // The dialog is restored before the capture so that any message box from the
                    // capture appears over a visible owner.
                    RestoreAfterSlidePick();
                    captureAction();
                },
                onCancel: () =>
                {
                    if (!IsDisposed)
                        RestoreAfterSlidePick();
                });
        }

        private void RestoreAfterSlidePick()
        {
            if (IsDisposed)
                return;

            FormSlidePickMode.Exit(this);
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            if (!Visible)
                Show();
            try
            {
                Activate();
                BringToFront();
            }
            catch { /* ignore */ }

            // The bar has already finished, so the reference is dropped rather than closed again.
            _pickBar = null;
        }

        private void CommitTemplateFromSelection()
        {
            var list = Shape3DMeshDistributionService.NormalizeMeshTemplateSelection(_app);
            if (list.Count == 0)
            {
                MessageBox.Show(this, "未选中树突模板，请重试「读取模板」。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // If the filter rejects every normalized shape, the first one is used anyway.
            var tmpl = SphereDistributionTemplateFilter.PickPrimaryTemplate(list) ?? list[0];
            ApplyTemplate(tmpl);
        }

        private void CommitHubFromSelection()
        {
            var list = ShapePictureHelper.CollectSelectedShapes(_app);
            if (list is not { Count: > 0 })
            {
                MessageBox.Show(this, "未选中球体，请重试「读取球体」。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Uses the same ranking as prefill, but against the stored template ID. The fallback
            // after ?? accepts any non-null shape that is not the template, even a tagged spike or
            // a non-round shape.
            var hub = list
                .Where(s => s != null && s.Id != _templateShapeId)
                .Where(s => !SpikeMeshOrbitSync.IsTaggedSpike(s))
                .OrderByDescending(IsLikelySphere)
                .ThenByDescending(s => Math.Max(s.Width, s.Height))
                .FirstOrDefault()
                ?? list.FirstOrDefault(s => s != null && s.Id != _templateShapeId);

            // Reached only when every selected shape is null or is the template itself.
            if (hub == null)
            {
                MessageBox.Show(this, "请选中与模板不同的球体。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ApplyHub(hub);
        }

        private void ApplyTemplate(Shape shape)
        {
            // Throws InvalidOperationException when no slide is active.
            var slide = RequireSlide();
            _slideId = slide.SlideID;
            _templateShapeId = shape.Id;
            _templateLabel.Text = $"① 模板：{shape.Name}";
            _templateLabel.ForeColor = UiTheme.TextPrimary;

            // If the newly chosen template is the shape currently held as the hub, the hub is
            // cleared so the two IDs never match.
            if (_hubShapeId == _templateShapeId)
            {
                _hubShapeId = 0;
                _hubLabel.Text = "② 球体：未选取";
                _hubLabel.ForeColor = UiTheme.TextSecondary;
            }
        }

        private void ApplyHub(Shape shape)
        {
            var slide = RequireSlide();
            _slideId = slide.SlideID;
            _hubShapeId = shape.Id;
            // The radius is half the larger side and is used only for display. For example,
            // 120×100 pt gives R≈60.
            var r = Math.Max(shape.Width, shape.Height) * 0.5f;
            _hubLabel.Text = $"② 球体：{shape.Name}（R≈{r:0.#} pt，不改大小）";
            _hubLabel.ForeColor = UiTheme.TextPrimary;
        }

        private bool TryCommit()
        {
            // The checks run in order: template, then hub, then the two being distinct. Only the
            // first failure is reported.
            if (_templateShapeId <= 0)
            {
                MessageBox.Show(this, "请先读取要复制的树突模板。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (_hubShapeId <= 0)
            {
                MessageBox.Show(this, "请再读取要绑定的球体（不会自动新建）。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (_hubShapeId == _templateShapeId)
            {
                MessageBox.Show(this, "模板与球体不能是同一对象。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // ForceSeedPlusZ is always true from this dialog. The count cast is exact because the
            // control has no decimal places.
            Options = new SpikeNormalOrientDebugService.Options
            {
                SlideId = _slideId,
                TemplateShapeId = _templateShapeId,
                HubShapeId = _hubShapeId,
                Count = (int)_count.Value,
                OutwardNormal = _outward.Checked,
                ForceSeedPlusZ = true
            };
            return true;
        }

        private Slide RequireSlide()
        {
            var slide = _app?.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");
            return slide;
        }

        /// <summary>
        /// A one-click sphere leaf always counts as sphere-like. Otherwise the width-to-height
        /// ratio must exceed 0.85: 100×90 gives 0.9, which passes, while 100×80 gives 0.8, which
        /// fails. Sizes under 1 are rejected, which also rules out dividing by zero. Any exception
        /// reading the shape yields false.
        /// </summary>
        private static bool IsLikelySphere(Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                if (ShapeThreeDFormatHelper.TryIsOneClickSphereLeaf(shape))
                    return true;
                var w = shape.Width;
                var h = shape.Height;
                if (w < 1 || h < 1)
                    return false;
                return Math.Min(w, h) / Math.Max(w, h) > 0.85f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The label is placed 4 px lower than the editor so their text lines up; the editor
        /// occupies the column from x=160.
        /// </summary>
        private void AddLabeledRow(string label, Control editor, int top)
        {
            var lbl = new Label
            {
                Text = label,
                AutoSize = true,
                Left = 16,
                Top = top + 4,
                ForeColor = UiTheme.TextPrimary
            };
            editor.Left = 160;
            editor.Top = top;
            editor.Width = 276;
            Controls.Add(lbl);
            Controls.Add(editor);
        }

        /// <summary>
        /// Minimum and Maximum are assigned before Value because NumericUpDown rejects a value
        /// outside its current range.
        /// </summary>
        private static NumericUpDown NewNumeric(decimal value, decimal min, decimal max, int decimals)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Increment = 1,
                Value = value,
                Width = 276
            };
        }
    }
}
