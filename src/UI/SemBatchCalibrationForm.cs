using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using EVNERIA.Services;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.UI
{
    /// <summary>多张电镜图标定：先快速分析每张图的比例尺与建议标度，再逐张进入交互标定。</summary>
    internal sealed class SemBatchCalibrationForm : Form
    {
        private readonly PowerPoint.Application _app;
        private readonly PowerPoint.Slide _slide;
        private readonly List<PowerPoint.Shape> _pictures;
        private readonly ListView _list;

        internal SemBatchCalibrationForm(PowerPoint.Application app, PowerPoint.Slide slide, IReadOnlyList<PowerPoint.Shape> pictures)
        {
            _app = app;
            _slide = slide;
            _pictures = new List<PowerPoint.Shape>(pictures);

            Text = ProductBrand.Caption("批量标定");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 320);

            _list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Location = new Point(12, 12),
                Size = new Size(536, 256)
            };
            _list.Columns.Add("图片", 150);
            _list.Columns.Add("建议标度", 110);
            _list.Columns.Add("置信度", 70);
            _list.Columns.Add("状态", 190);
            Button calibrate = new Button { Text = "标定所选", Location = new Point(368, 280), Width = 88 };
            Button close = new Button { Text = "关闭", DialogResult = DialogResult.Cancel, Location = new Point(460, 280), Width = 88 };
            calibrate.Click += (_, __) => CalibrateSelected();
            _list.DoubleClick += (_, __) => CalibrateSelected();
            Controls.Add(_list);
            Controls.Add(calibrate);
            Controls.Add(close);
            CancelButton = close;
            Shown += (_, __) => Analyze();
            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(calibrate);
            UiTheme.StyleSecondaryButton(close);
        }

        internal ListView Rows => _list;

        public static void Run(PowerPoint.Application app, PowerPoint.Slide slide, IReadOnlyList<PowerPoint.Shape> pictures)
        {
            if (app == null || slide == null || pictures == null || pictures.Count == 0)
                return;
            using (var form = new SemBatchCalibrationForm(app, slide, pictures))
                OfficeModalHelper.ShowDialog(form, null);
        }

        /// <summary>快速分析全部图片并填入列表，置信度最高的一行预先选中。</summary>
        internal void Analyze()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                _list.Items.Clear();
                List<SemCalibrationAnalyzeResult> results = SemImageCalibrationService.AnalyzePicturesQuick(_app, _slide, _pictures);
                ListViewItem best = null;
                double bestConfidence = -1;
                for (int i = 0; i < results.Count; i++)
                {
                    SemCalibrationAnalyzeResult r = results[i];
                    var item = new ListViewItem(new[]
                    {
                        r.DisplayName,
                        r.SuggestedScaleText,
                        r.Confidence.ToString("P0", CultureInfo.CurrentCulture),
                        r.StatusText
                    }) { Tag = r.ShapeId };
                    _list.Items.Add(item);
                    if (r.Confidence > bestConfidence)
                    {
                        bestConfidence = r.Confidence;
                        best = item;
                    }
                }

                if (best != null)
                    best.Selected = true;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void CalibrateSelected()
        {
            if (_list.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先在列表中选择一张图。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ListViewItem item = _list.SelectedItems[0];
            PowerPoint.Shape pic = _pictures.Find(p => p.Id == (int)item.Tag);
            if (pic == null)
                return;
            SemImageCalibrationService.CalibratePicture(_app, _slide, pic);
            item.SubItems[3].Text = "已进入标定";
        }
    }
}
