/*
 * Lets the user reorder and remove the post-processing steps recorded for a picture, then rebuild
 * the picture from its original. The step order is loaded once from SchematicAdjustStackService
 * into a list, and the buttons edit only that list. Bind redraws the ListBox from it after each
 * change. Nothing is saved until the rebuild button runs ApplyOrder. ApplyOrder saves the order,
 * then either restores the original and closes when no steps remain, or rebuilds and keeps the new
 * picture for later applies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.UI;
using PptPicture = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Schematic
{
    /// <summary>调整栈：查看、排序、移除已做的后期处理，并从原图按栈重算。</summary>
    internal sealed class SchematicAdjustStackForm : Form
    {
        /// <summary>
        /// Not readonly: a rebuild can return a new shape, and later applies must target that one.
        /// </summary>
        private PptPicture _pic;
        /// <summary>
        /// Step ids in apply order; ListBox item i always shows _order[i].
        /// </summary>
        private readonly List<string> _order;
        private readonly ListBox _list;
        private readonly Label _status;

        public SchematicAdjustStackForm(PptPicture pic)
        {
            _pic = pic ?? throw new ArgumentNullException(nameof(pic));
            _order = SchematicAdjustStackService.LoadOrder(pic);
            Text = "FireLorvara · 调整栈";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_color_grade");
            ClientSize = new Size(420, 400);
            MinimumSize = new Size(380, 340);

            _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            _status = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 8, 0, 0) };
            var up = new Button { Text = "上移", Width = 90, Height = 30 };
            var down = new Button { Text = "下移", Width = 90, Height = 30 };
            var remove = new Button { Text = "移除", Width = 90, Height = 30 };
            var clear = new Button { Text = "清空", Width = 90, Height = 30 };
            up.Click += (_, __) => Move(-1);
            down.Click += (_, __) => Move(1);
            remove.Click += (_, __) =>
            {
                int i = _list.SelectedIndex;
                if (i < 0) return;
                _order.RemoveAt(i);
                // Keeps the selection at the same position or the new last item: removing index 2
                // of 3 selects 1, and removing the only item gives -1, meaning no selection.
                Bind(Math.Min(i, _order.Count - 1));
            };
            // Clears only the in-memory list; the saved order changes when the user applies.
            clear.Click += (_, __) => { _order.Clear(); Bind(-1); };
            foreach (var b in new[] { up, down, remove, clear }) UiTheme.StyleSecondaryButton(b);

            var side = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(8, 0, 0, 0) };
            side.Controls.AddRange(new Control[] { up, down, remove, clear });

            var apply = new Button { Text = "从原图重算", Width = 120, Height = 34 };
            var close = new Button { Text = "关闭", Width = 88, Height = 34, DialogResult = DialogResult.Cancel };
            apply.Click += (_, __) => ApplyOrder();
            UiTheme.StylePrimaryButton(apply);
            UiTheme.StyleSecondaryButton(close);
            CancelButton = close;

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            body.Controls.Add(_list);
            body.Controls.Add(side);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };
            // Right-to-left flow puts Close rightmost, then the rebuild button, then the status
            // text.
            bar.Controls.AddRange(new Control[] { close, apply, _status });
            Controls.Add(body);
            Controls.Add(UiTheme.CreateTextDialogHeader("调整栈", "按顺序在同一张原图上连续运算；调整顺序或移除后点「从原图重算」。"));
            Controls.Add(bar);
            // Bringing the fill panel to the front makes it dock last, so the header and button
            // bar claim their edges first and the list area takes the rest.
            body.BringToFront();
            Bind(_order.Count > 0 ? 0 : -1);
        }

        private void Bind(int select)
        {
            _list.Items.Clear();
            for (int i = 0; i < _order.Count; i++)
                _list.Items.Add((i + 1) + ". " + SchematicAdjustStackService.DisplayName(_order[i]));
            // -1 clears the selection.
            _list.SelectedIndex = select;
        }

        private void Move(int delta)
        {
            // Out-of-range targets do nothing, e.g. moving index 0 up gives j = -1 and moving the
            // last of 3 down gives j = 3.
            int i = _list.SelectedIndex, j = i + delta;
            if (i < 0 || j < 0 || j >= _order.Count) return;
            (_order[i], _order[j]) = (_order[j], _order[i]);
            // The selection follows the moved step.
            Bind(j);
        }

        private void ApplyOrder()
        {
            try
            {
                // Saved before branching, so an empty order is stored before the original is
                // restored.
                SchematicAdjustStackService.SaveOrder(_pic, _order);
                if (_order.Count == 0)
                {
                    // The restored picture replaces this one, so the editor closes with it.
                    SchematicOriginStore.RestoreOrigin(_pic);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                // A null rebuild result keeps the current reference.
                _pic = SchematicAdjustStackService.RebuildFromOrigin(_pic) ?? _pic;
                _status.Text = "已按 " + _order.Count + " 步重算。";
            }
            catch (Exception ex)
            {
                // Errors appear in the status label and the form stays open.
                _status.Text = ex.Message;
            }
        }
    }
}
