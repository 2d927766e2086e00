/*
 * Two dialogs for one slide's saved versions. The version manager shows the versions stored under
 * a document guid and slide id in a timeline, and its buttons call SchematicSlideVersionService.
 * After each change, Reload re-reads the index from SchematicSlideVersionStore, rebinds and
 * optionally reselects, then refreshes the storage status and the diff text. Changing the
 * selection rewrites the diff text and copies that version's note into the note box. The overlay
 * dialog has a slider that passes a transparency value to the service while a comparison is shown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI
{
    /// <summary>当前页版本管理：存版、恢复、删除、备注、叠加对比与导出。</summary>
    internal sealed class SchematicSlideVersionForm : Form
    {
        private readonly Application _app;
        /// <summary>
        /// _docGuid and _slideId are the keys for the stored version index.
        /// </summary>
        private readonly string _docGuid;
        private readonly int _slideId;
        /// <summary>
        /// The slide is used for the diff text and to reach its presentation for the status line.
        /// </summary>
        private readonly Slide _slide;
        private readonly SchematicSlideVersionTimeline _timeline;
        private readonly TextBox _txtNote;
        private readonly Label _diff;
        private readonly Label _status;

        public SchematicSlideVersionForm(Application app, string docGuid, int slideId, Slide slide)
        {
            _app = app;
            _docGuid = docGuid;
            _slideId = slideId;
            _slide = slide;
            Text = "FireLorvara · 页面版本";
            Font = UiTheme.DefaultUiFont;
            ClientSize = new Size(720, 420);
            MinimumSize = new Size(600, 380);
            ShowInTaskbar = true;

            _timeline = new SchematicSlideVersionTimeline { Dock = DockStyle.Top };
            _txtNote = new TextBox { Width = 260 };
            _diff = new Label { Dock = DockStyle.Fill, ForeColor = UiTheme.TextSecondary, Padding = new Padding(4) };
            _status = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = UiTheme.TextSecondary };

            var save = Btn("存当前版", () =>
            {
                // The note is trimmed. If the service returns null, Reload runs with no id to
                // reselect.
                var v = SchematicSlideVersionService.SaveCurrentVersion(_app, _txtNote.Text.Trim());
                Reload(v?.Id);
            });
            var restore = Btn("恢复此版", () =>
            {
                // Reload runs only when RestoreVersion reports success.
                if (Selected != null && SchematicSlideVersionService.RestoreVersion(_app, Selected.Id, this)) Reload(null);
            });
            var delete = Btn("删除", () =>
            {
                if (Selected == null) return;
                SchematicSlideVersionService.DeleteVersion(_app, Selected.Id);
                // Nothing is reselected because the deleted id is no longer in the index.
                Reload(null);
            });
            var note = Btn("改备注", () =>
            {
                if (Selected == null) return;
                SchematicSlideVersionService.UpdateNote(_app, Selected.Id, _txtNote.Text.Trim());
                // Selected.Id is evaluated before Reload rebinds the timeline, so the same version
                // is selected again with its new note.
                Reload(Selected.Id);
            });
            var overlay = Btn("叠加对比", () =>
            {
                if (Selected != null) SchematicSlideVersionService.RunOverlayCompare(_app, Selected, this);
            });
            var asSlide = Btn("导出为新页", () =>
            {
                if (Selected != null) SchematicSlideVersionService.ExportVersionAsNewSlide(_app, Selected.Id);
            });
            var png = Btn("导出 PNG…", () =>
            {
                if (Selected == null) return;
                // Cancelling the save dialog exports nothing. The dialog is disposed either way.
                using (var dlg = new SaveFileDialog { Filter = "PNG|*.png", FileName = "slide-version.png" })
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        SchematicSlideVersionService.ExportVersionAsPng(_app, Selected.Id, dlg.FileName);
            });

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 8, 0, 8) };
            bar.Controls.Add(new Label { Text = "备注", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            bar.Controls.Add(_txtNote);
            bar.Controls.AddRange(new Control[] { save, restore, delete, note, overlay, asSlide, png });

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            // Docking is laid out from the last-added control: the status line takes the bottom,
            // the timeline the top, the button bar sits below the timeline, and the diff label
            // fills the rest.
            body.Controls.Add(_diff);
            body.Controls.Add(bar);
            body.Controls.Add(_timeline);
            body.Controls.Add(_status);
            Controls.Add(body);

            // The diff is refreshed on every selection change, and Reload also calls ShowDiff at
            // its end.
            _timeline.SelectedIndexChanged += (_, __) => ShowDiff();
            Reload(null);
        }

        /// <summary>
        /// This is null when nothing is selected, which is why each button checks it first.
        /// </summary>
        private SchematicSlideVersionInfo Selected => _timeline.SelectedVersion;

        private Button Btn(string text, Action action)
        {
            var b = new Button { Text = text, AutoSize = true, Height = 30 };
            // Any exception from an action is shown as a warning with its message, so a failing
            // service call leaves the form open and usable.
            b.Click += (_, __) =>
            {
                try { action(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            UiTheme.StyleSecondaryButton(b);
            return b;
        }

        private void Reload(string selectId)
        {
            // The index is sorted oldest first by creation time before it is bound to the
            // timeline.
            var list = SchematicSlideVersionStore.LoadIndex(_docGuid, _slideId).OrderBy(v => v.CreatedUtc).ToList();
            _timeline.Bind(list);
            if (!string.IsNullOrEmpty(selectId)) _timeline.SelectVersionId(selectId);
            // The interop interface cast reaches Parent. If Parent is not a Presentation, `as`
            // passes null to the service.
            _status.Text = SchematicSlideVersionService.DescribeStorageStatus(((_Slide)_slide).Parent as Presentation, _docGuid, _slideId);
            ShowDiff();
        }

        private void ShowDiff()
        {
            var v = Selected;
            _diff.Text = v == null ? "选择一个版本以查看与当前页的差异。"
                : SchematicSlideVersionService.FormatVersionCaption(v) + "\r\n"
                  + SchematicSlideVersionService.DiffVersionAgainstCurrent(_slide, v).DetailText;
            // Each selection overwrites the note box, so text typed before switching versions is
            // replaced. A null note becomes an empty string.
            if (v != null) _txtNote.Text = v.Note ?? "";
        }
    }

    /// <summary>叠加对比：调节叠加在当前页上的旧版图片透明度；关闭即移除叠加。</summary>
    internal sealed class SchematicSlideVersionOverlayForm : Form
    {
        public SchematicSlideVersionOverlayForm(Application app, Slide slide, SchematicSlideVersionInfo version)
        {
            Text = "FireLorvara · 叠加对比";
            Font = UiTheme.DefaultUiFont;
            ClientSize = new Size(420, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var caption = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(12, 12, 12, 0),
                Text = "叠加版本：" + SchematicSlideVersionService.FormatVersionCaption(version),
            };
            // The slider runs from 5 to 90 and starts at 45, matching the label's initial text.
            var slider = new UiModernSlider { Minimum = 5, Maximum = 90, Value = 45, Dock = DockStyle.Top, Height = 36 };
            var value = new Label { Dock = DockStyle.Top, Height = 24, Padding = new Padding(12, 0, 0, 0), Text = "透明度 45%" };
            slider.ValueChanged += (_, __) =>
            {
                value.Text = "透明度 " + slider.Value + "%";
                // The percentage becomes a fraction, from 0.05 to 0.9. The service is first called
                // when the slider moves, not for the starting value.
                SchematicSlideVersionService.SetOverlayTransparency(slide, slider.Value / 100f);
            };
            // Both this button, through its DialogResult, and Esc, through CancelButton, close the
            // dialog.
            var close = new Button { Text = "结束对比", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
            UiTheme.StylePrimaryButton(close);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };
            bar.Controls.Add(close);
            CancelButton = close;
            // Because docking runs in reverse order of adding, the bar takes the bottom, and from
            // the top down come the caption, the value label, then the slider.
            Controls.Add(slider);
            Controls.Add(value);
            Controls.Add(caption);
            Controls.Add(bar);
        }
    }
}
