using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.UI
{
    /// <summary>
    /// 测量草稿窗（非模态）：用户在幻灯片上拖动草稿直线/圆后点「保存」生成测量标注，点「取消」或关闭窗口则删除草稿。
    /// </summary>
    internal sealed class SemMeasureDraftForm : Form
    {
        private static SemMeasureDraftForm _current;

        private readonly PowerPoint.Application _app;
        private readonly int _slideIndex;
        private readonly int _shapeId;
        private readonly bool _isLine;
        private bool _saved;

        private SemMeasureDraftForm(PowerPoint.Application app, int slideIndex, int shapeId, bool isLine)
        {
            _app = app;
            _slideIndex = slideIndex;
            _shapeId = shapeId;
            _isLine = isLine;

            Text = ProductBrand.Caption(isLine ? "测长" : "测径");
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(300, 96);

            Label hint = new Label
            {
                AutoSize = false,
                Location = new Point(12, 10),
                Size = new Size(276, 40),
                Text = isLine
                    ? "拖动草稿直线的两端到要测量的位置，然后点「保存」。"
                    : "调整草稿圆的位置与大小以贴合颗粒，然后点「保存」。"
            };
            Button save = new Button { Text = "保存", Location = new Point(116, 58), Width = 80 };
            Button cancel = new Button { Text = "取消", Location = new Point(208, 58), Width = 80 };
            save.Click += (_, __) => Save();
            cancel.Click += (_, __) => Close();
            Controls.Add(hint);
            Controls.Add(save);
            Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;
            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(save);
            UiTheme.StyleSecondaryButton(cancel);
        }

        /// <summary>为幻灯片 slideIndex 上 Id 为 shapeId 的草稿打开测量窗；已有草稿窗时先按取消关闭。</summary>
        public static void ShowForDraft(PowerPoint.Application app, int slideIndex, int shapeId, bool isLine)
        {
            _current?.Close();
            _current = new SemMeasureDraftForm(app, slideIndex, shapeId, isLine);
            OfficeModalHelper.PrepareWinFormsModal(_current);
            _current.Show();
        }

        private void Save()
        {
            PowerPoint.Slide slide;
            PowerPoint.Shape draft = FindDraft(out slide);
            if (draft == null)
            {
                MessageBox.Show("找不到草稿形状，可能已被删除。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }

            if (_isLine)
            {
                SemCalibratedMeasureService.RunLineMeasureFromShape(_app, slide, draft);
            }
            else
            {
                SemCalibratedMeasureService.RunDiameterMeasureFromShape(_app, slide, draft);
            }

            // A measurement that failed leaves the draft tag, so the window stays open for another try.
            _saved = !IsDraft(draft);
            if (_saved)
            {
                Close();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (!_saved)
            {
                PowerPoint.Shape draft = FindDraft(out _);
                if (draft != null && IsDraft(draft))
                {
                    try { draft.Delete(); } catch { }
                }
            }

            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }

            base.OnFormClosed(e);
        }

        private PowerPoint.Shape FindDraft(out PowerPoint.Slide slide)
        {
            slide = null;
            try
            {
                slide = _app.ActivePresentation.Slides[_slideIndex];
                return ShapePictureHelper.FindShapeById(slide, _shapeId);
            }
            catch
            {
                return null;
            }
        }

        private static bool IsDraft(PowerPoint.Shape shape)
        {
            try
            {
                return !string.IsNullOrEmpty(shape.Tags[SemCalibratedMeasureService.TagMeasureDraft]);
            }
            catch
            {
                return false;
            }
        }
    }
}
