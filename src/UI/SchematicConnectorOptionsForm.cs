/*
 * A dialog for choosing how a schematic connector is drawn in the PowerPoint host: an
 * arrow-library shape, one of three built-in looks, a colour preset, a thickness, and, for thin
 * lines only, routing, arrowheads and dashing. The constructor seeds every control from a cloned,
 * normalized copy of the given options. It then wires the style box so that each change re-ranges
 * the thickness, toggles the thin-line-only controls and redraws the preview. The OK handler reads
 * the controls back into a fresh options object exposed as ConfirmedOptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI
{
    internal sealed class SchematicConnectorOptionsForm : Form
    {
        private readonly Application _app;
        private readonly ComboBox _cbStyle;
        private readonly ComboBox _cbRoute;
        private readonly ComboBox _cbArrow;
        private readonly ComboBox _cbColor;
        private readonly NumericUpDown _numThickness;
        private readonly CheckBox _chkFancy;
        private readonly CheckBox _chkDash;
        private readonly CheckBox _chkRecolor;
        private readonly Label _lblRoute;
        private readonly Label _lblArrow;
        private readonly Label _hint;
        private readonly PictureBox _preview;
        private readonly Label _previewCaption;
        /// <summary>
        /// Parallel to _cbStyle.Items: entry i here backs combo item i, so every index read from
        /// _cbStyle is used directly into this list.
        /// </summary>
        private readonly List<StyleItem> _styles = new List<StyleItem>();

        /// <summary>
        /// Stays null unless the OK button was clicked; cancelling leaves it unset.
        /// </summary>
        public SchematicConnectorOptions ConfirmedOptions { get; private set; }

        public SchematicConnectorOptionsForm(Application app, SchematicConnectorOptions initial)
        {
            _app = app;
            // Works on a copy so edits in the dialog never touch the caller's instance, and a null
            // argument falls back to default options.
            SchematicConnectorOptions opt = (initial ?? new SchematicConnectorOptions()).Clone();
            opt.Normalize();

            Text = "FireLorvara · 智能连接";
            MinimumSize = new Size(520, 560);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_connector");
            UiTheme.ConfigureStandardDialog(this, true);

            BuildStyleList(app, opt);
            _cbStyle = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
            foreach (StyleItem item in _styles)
            {
                _cbStyle.Items.Add(item.Label);
            }

            // FindStyleIndex can only return a valid index or 0, and Math.Max guards the list
            // against a negative result.
            _cbStyle.SelectedIndex = Math.Max(0, FindStyleIndex(opt));

            _cbRoute = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
            _cbRoute.Items.AddRange(new object[] { "直角折线（肘形）", "直线" });
            // Any route other than Straight, Elbow included, maps to the first item, matching the
            // reverse mapping in ReadOptions.
            _cbRoute.SelectedIndex = opt.Route == SchematicConnectorRoute.Straight ? 1 : 0;

            _cbArrow = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
            _cbArrow.Items.AddRange(new object[] { "无箭头", "末端三角", "末端燕尾", "双端三角" });
            // The arrow combo's item order is taken to follow the enum's numeric values;
            // ReadOptions casts the index back the same way.
            _cbArrow.SelectedIndex = (int)opt.ArrowStyle;

            _cbColor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
            _cbColor.Items.AddRange(new object[] { "科研蓝", "强调橙", "深灰", "青绿", "酒红", "合集金" });
            // Colours outside the six presets fall back to item 0, so an unlisted colour is
            // replaced by the first preset on OK.
            _cbColor.SelectedIndex = ColorToPresetIndex(opt.ColorOleRgb);

            _numThickness = new NumericUpDown { DecimalPlaces = 1, Width = 110 };
            // The range must be set before Value is assigned, because the thin-line and thick
            // ranges differ and the initial value is clamped into whichever applies to the
            // selected style.
            ApplyThicknessRange(CurrentLook() == SchematicConnectorLook.ThinLine);
            _numThickness.Value = ClampDec(_numThickness.Minimum, _numThickness.Maximum,
                (decimal)opt.ThicknessPt);

            _chkFancy = new CheckBox { Text = "轻微立体（投影等）", AutoSize = true, Checked = opt.FancyBevel };
            _chkDash = new CheckBox { Text = "虚线（仅细线）", AutoSize = true, Checked = opt.Dashed };
            _chkRecolor = new CheckBox
            {
                Text = "合集箭头套用上方颜色（会盖掉原版渐变，一般勿勾）",
                AutoSize = true,
                Checked = opt.RecolorLibraryArrow
            };

            _preview = new PictureBox
            {
                Width = 400,
                Height = 96,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 4, 0, 4)
            };
            _previewCaption = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary, Text = "样式预览" };

            // Disabled when the library is not available, so PickFromLibrary is reached only when
            // a library exists.
            Button btnPick = new Button { Text = "从素材库选…", Width = 120, Height = 32, Enabled = SchematicArrowLibrary.IsAvailable };
            btnPick.Click += delegate { PickFromLibrary(); };

            // An empty or null path selects the "template not found" hint; otherwise the hint
            // points the user to the library picker.
            string path = SchematicArrowLibrary.ResolveLibraryPath();
            _hint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0),
                Text = string.IsNullOrEmpty(path)
                    ? "未找到箭头合集模板，将使用内置粗箭头。请确认 Data/ArrowLibrary/箭头合集-附件.pptx 已随插件部署。"
                    : "已加载箭头合集。可点「从素材库选」看缩略图；细线仅建议流程图。"
            };

            FlowLayoutPanel styleRow = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0)
            };
            styleRow.Controls.Add(_cbStyle);
            styleRow.Controls.Add(btnPick);

            TableLayoutPanel form = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 4, 0, 4)
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            AddRow(form, "样式", styleRow);
            AddRow(form, "颜色", _cbColor);
            AddRow(form, "粗细（磅）", _numThickness);
            _lblRoute = AddRow(form, "路由", _cbRoute);
            _lblArrow = AddRow(form, "线箭头", _cbArrow);

            Panel card = UiTheme.CreateModernCard(true);

            TableLayoutPanel body = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1,
                Padding = new Padding(4)
            };
            body.Controls.Add(UiTheme.CreateSectionTitle("连接参数"));
            body.Controls.Add(form);
            body.Controls.Add(_previewCaption);
            body.Controls.Add(_preview);
            body.Controls.Add(_chkFancy);
            body.Controls.Add(_chkRecolor);
            body.Controls.Add(_chkDash);
            body.Controls.Add(_hint);

            card.Controls.Add(body);

            Button btnOk = new Button { Text = "连接", Width = 100, Height = 36 };
            Button btnCancel = new Button { Text = "取消", Width = 96, Height = 36, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // The OK button has no DialogResult of its own, so options are captured first and then
            // setting the form's DialogResult closes the dialog.
            btnOk.Click += delegate
            {
                ConfirmedOptions = ReadOptions();
                DialogResult = DialogResult.OK;
            };
            _cbStyle.SelectedIndexChanged += delegate
            {
                bool thinShaft = CurrentLook() == SchematicConnectorLook.ThinLine;
                // The current value is read before the range changes because assigning a new
                // Minimum or Maximum clamps Value, which would lose the original number.
                decimal cur = _numThickness.Value;
                ApplyThicknessRange(thinShaft);
                // Switching to thin line with a thick value, e.g. 22, requests 0.175, which the
                // clamp lifts to the 0.5 minimum. Switching to a thick look with a thin value,
                // e.g. 1.5, jumps to 22. A value of exactly 8 is kept either way.
                _numThickness.Value = thinShaft
                    ? ClampDec(_numThickness.Minimum, _numThickness.Maximum, cur > 8m ? 0.175m : cur)
                    : ClampDec(_numThickness.Minimum, _numThickness.Maximum, cur < 8m ? 22m : cur);
                UpdateThinOnlyEnabled();
                RefreshPreview();
            };

            // Brings the enabled states and preview in line with the style chosen in the
            // constructor, since the change handler was attached after that selection.
            UpdateThinOnlyEnabled();
            RefreshPreview();

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 10, 0, 0)
            };
            actions.Controls.Add(btnCancel);
            actions.Controls.Add(btnOk);

            TableLayoutPanel root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Top
            };
            root.Controls.Add(UiTheme.CreateTextDialogHeader("智能连接", "优先使用箭头合集中的炫箭头；也可选内置粗箭头或细线。"));
            root.Controls.Add(card);
            root.Controls.Add(actions);
            Controls.Add(root);

            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.StyleSecondaryButton(btnPick);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);
            UiTheme.FormatDialogButton(btnPick);
            UiTheme.StyleComboBox(_cbStyle);
            UiTheme.StyleComboBox(_cbRoute);
            UiTheme.StyleComboBox(_cbArrow);
            UiTheme.StyleComboBox(_cbColor);
            UiTheme.StyleNumericUpDown(_numThickness);
            UiTheme.StyleCheckBox(_chkFancy);
            UiTheme.StyleCheckBox(_chkRecolor);
            UiTheme.StyleCheckBox(_chkDash);
            // Places the dialog 24 px inside the right edge and 80 px below the top of the screen
            // under the mouse pointer. If that lookup throws, the dialog is centred on the screen
            // instead.
            StartPosition = FormStartPosition.Manual;
            try
            {
                Rectangle a = Screen.FromPoint(Cursor.Position).WorkingArea;
                Location = new Point(a.Right - Width - 24, a.Top + 80);
            }
            catch
            {
                StartPosition = FormStartPosition.CenterScreen;
            }
        }

        /// <summary>
        /// Builds the list in a fixed order: a slot 0 for the currently chosen library shape, then
        /// one entry per library shape, then the three built-in looks at the end.
        /// </summary>
        private void BuildStyleList(Application app, SchematicConnectorOptions opt)
        {
            _styles.Add(new StyleItem("合集优先 · 当前选中样式", SchematicConnectorLook.Library, opt.LibraryShapeIndex));

            IReadOnlyList<SchematicArrowLibraryEntry> entries = SchematicArrowLibrary.ListEntries(app, true);
            if (entries.Count > 0)
            {
                foreach (SchematicArrowLibraryEntry e in entries)
                {
                    _styles.Add(new StyleItem(e.DisplayName, SchematicConnectorLook.Library, e.ShapeIndex, e.ThumbnailPath));
                }
            }
            else
            {
                // With no library entries the slot-0 placeholder is dropped as well, so only the
                // three built-in looks remain and index 0 becomes the block arrow.
                _styles.Clear();
            }

            _styles.Add(new StyleItem("内置 · 示意粗箭头", SchematicConnectorLook.BlockArrow, 0));
            _styles.Add(new StyleItem("内置 · 双端粗箭头", SchematicConnectorLook.BlockDouble, 0));
            _styles.Add(new StyleItem("细线连接（流程图）", SchematicConnectorLook.ThinLine, 0));
        }

        /// <summary>
        /// Opens the library picker and, if the user picks a shape, selects it in the style box.
        /// Setting SelectedIndex raises the change handler that updates the thickness range and the
        /// preview.
        /// </summary>
        private void PickFromLibrary()
        {
            int shapeIndex;
            if (!SchematicArrowLibraryService.TryPickStyle(_app, out shapeIndex))
            {
                return;
            }

            // A shape already in the list is selected where it stands; the search stops at the
            // first match.
            for (int i = 0; i < _styles.Count; i++)
            {
                if (_styles[i].Look == SchematicConnectorLook.Library && _styles[i].LibraryIndex == shapeIndex)
                {
                    _cbStyle.SelectedIndex = i;
                    return;
                }
            }

            // A shape not in the list takes over slot 0, carrying its thumbnail when the library
            // lists one for that index.
            string thumb = null;
            foreach (SchematicArrowLibraryEntry e in SchematicArrowLibrary.ListEntries(_app, false))
            {
                if (e.ShapeIndex == shapeIndex)
                {
                    thumb = e.ThumbnailPath;
                    break;
                }
            }

            // The takeover happens only while slot 0 is still a library entry; when the list has
            // no library slot the pick is ignored.
            if (_styles.Count > 0 && _styles[0].Look == SchematicConnectorLook.Library)
            {
                _styles[0] = new StyleItem("合集优先 · 素材库 #" + shapeIndex, SchematicConnectorLook.Library, shapeIndex, thumb);
                _cbStyle.Items[0] = _styles[0].Label;
                _cbStyle.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shows a thumbnail for library looks and only a caption for built-in looks.
        /// </summary>
        private void RefreshPreview()
        {
            // The previous image is detached and disposed before a new one is loaded, so repeated
            // refreshes do not hold on to old bitmaps.
            if (_preview.Image != null)
            {
                Image old = _preview.Image;
                _preview.Image = null;
                old.Dispose();
            }

            StyleItem item = _cbStyle.SelectedIndex >= 0 && _cbStyle.SelectedIndex < _styles.Count
                ? _styles[_cbStyle.SelectedIndex]
                : null;
            if (item == null)
            {
                _previewCaption.Text = "样式预览";
                return;
            }

            if (item.Look == SchematicConnectorLook.Library)
            {
                string thumb = item.ThumbnailPath;
                // Slot 0 and replaced slots may carry no thumbnail path, so it is looked up from
                // the library by shape index.
                if (string.IsNullOrEmpty(thumb))
                {
                    foreach (SchematicArrowLibraryEntry e in SchematicArrowLibrary.ListEntries(_app, false))
                    {
                        if (e.ShapeIndex == item.LibraryIndex)
                        {
                            thumb = e.ThumbnailPath;
                            break;
                        }
                    }
                }

                Image img = SchematicArrowLibrary.LoadThumbnail(thumb, 400, 90, true);
                _preview.Image = img;
                // LoadThumbnail may return null, e.g. for a missing file, and the caption then
                // says no thumbnail is available.
                _previewCaption.Text = img != null ? ("合集预览 · " + item.Label) : ("合集样式（暂无缩略图）");
                return;
            }

            // Built-in looks leave the picture box empty; Invalidate repaints it after the image
            // was cleared above.
            _previewCaption.Text = item.Look == SchematicConnectorLook.ThinLine
                ? "细线连接（流程图线型，无合集预览）"
                : "内置粗箭头（无合集预览）";
            _preview.Invalidate();
        }

        /// <summary>
        /// Maps saved options to a combo index. For a library look it returns the first listed
        /// entry with the same shape index, or slot 0 if none matches. For other looks it returns
        /// the first entry of that look, or the last entry as a fallback.
        /// </summary>
        private int FindStyleIndex(SchematicConnectorOptions opt)
        {
            if (opt.Look == SchematicConnectorLook.Library)
            {
                for (int i = 0; i < _styles.Count; i++)
                {
                    // The i > 0 test skips slot 0, whose shape index copies the saved one and
                    // would otherwise always match first.
                    if (_styles[i].Look == SchematicConnectorLook.Library && _styles[i].LibraryIndex == opt.LibraryShapeIndex && i > 0)
                    {
                        return i;
                    }
                }

                return 0;
            }

            for (int i = 0; i < _styles.Count; i++)
            {
                if (_styles[i].Look == opt.Look && _styles[i].Look != SchematicConnectorLook.Library)
                {
                    return i;
                }
            }

            return Math.Max(0, _styles.Count - 1);
        }

        /// <summary>
        /// Falls back to BlockArrow when nothing valid is selected, which also gives the thick
        /// thickness range.
        /// </summary>
        private SchematicConnectorLook CurrentLook()
        {
            if (_cbStyle.SelectedIndex < 0 || _cbStyle.SelectedIndex >= _styles.Count)
            {
                return SchematicConnectorLook.BlockArrow;
            }

            return _styles[_cbStyle.SelectedIndex].Look;
        }

        /// <summary>
        /// Route, arrowheads and dashing apply only to thin lines, while the bevel option applies
        /// only to the other looks. The route and arrow labels are greyed to match their combos.
        /// </summary>
        private void UpdateThinOnlyEnabled()
        {
            bool look = CurrentLook() == SchematicConnectorLook.ThinLine;
            _cbRoute.Enabled = look;
            _cbArrow.Enabled = look;
            _chkDash.Enabled = look;
            _chkFancy.Enabled = !look;
            _lblRoute.ForeColor = look ? UiTheme.TextPrimary : UiTheme.TextSecondary;
            _lblArrow.ForeColor = look ? UiTheme.TextPrimary : UiTheme.TextSecondary;
        }

        /// <summary>
        /// Thin lines use 0.5 to 8 pt in steps of 0.25, and the other looks use 8 to 56 pt in steps
        /// of 1. The 8 pt value is the only one shared by both ranges.
        /// </summary>
        private void ApplyThicknessRange(bool thinLine)
        {
            if (thinLine)
            {
                _numThickness.Minimum = 0.5m;
                _numThickness.Maximum = 8m;
                _numThickness.Increment = 0.25m;
                return;
            }

            _numThickness.Minimum = 8m;
            _numThickness.Maximum = 56m;
            _numThickness.Increment = 1m;
        }

        /// <summary>
        /// Builds a new options object from the controls. Route, arrowhead and dash values are
        /// copied even when their controls are disabled for the chosen look.
        /// </summary>
        private SchematicConnectorOptions ReadOptions()
        {
            // A missing selection (index -1) reads entry 0.
            StyleItem entry = _styles[Math.Max(0, _cbStyle.SelectedIndex)];
            return new SchematicConnectorOptions
            {
                Look = entry.Look,
                LibraryShapeIndex = entry.LibraryIndex > 0 ? entry.LibraryIndex : 5,
                Route = _cbRoute.SelectedIndex == 1 ? SchematicConnectorRoute.Straight : SchematicConnectorRoute.Elbow,
                ArrowStyle = (SchematicConnectorArrowStyle)_cbArrow.SelectedIndex,
                ThicknessPt = (float)_numThickness.Value,
                ColorOleRgb = PresetIndexToColor(_cbColor.SelectedIndex),
                FancyBevel = _chkFancy.Checked,
                Dashed = _chkDash.Checked,
                RecolorLibraryArrow = _chkRecolor.Checked
            };
        }

        /// <summary>
        /// Returns the position of an OLE RGB value in the same six-item order as the colour combo,
        /// or 0 when the value is not one of them.
        /// </summary>
        private static int ColorToPresetIndex(int ole)
        {
            int[] presets =
            {
                0xB06C2B,
                0x227EE6,
                0x333333,
                0x88940D,
                0x1C1CB9,
                0x1DB2CA
            };
            for (int i = 0; i < presets.Length; i++)
            {
                if (presets[i] == ole)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// The inverse of ColorToPresetIndex: an index outside 1 to 5, including -1, yields the
        /// first preset.
        /// </summary>
        private static int PresetIndexToColor(int index)
        {
            switch (index)
            {
                case 1: return 0x227EE6;
                case 2: return 0x333333;
                case 3: return 0x88940D;
                case 4: return 0x1C1CB9;
                case 5: return 0x1DB2CA;
                default: return 0xB06C2B;
            }
        }

        /// <summary>
        /// Clamps v into [lo, hi]; lo is checked first, so lo wins if the bounds were ever
        /// reversed.
        /// </summary>
        private static decimal ClampDec(decimal lo, decimal hi, decimal v)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>
        /// Appends one auto-sized row holding a label in column 0 and the editor in column 1, and
        /// returns the label so callers can recolour it later.
        /// </summary>
        private static Label AddRow(TableLayoutPanel grid, string label, Control editor)
        {
            // The row index is read before RowCount is incremented, so the first call fills row 0.
            int r = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label lb = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 8, 4) };
            grid.Controls.Add(lb, 0, r);
            editor.Margin = new Padding(0, 4, 0, 4);
            grid.Controls.Add(editor, 1, r);
            return lb;
        }

        /// <summary>
        /// Immutable entry behind one style combo item. LibraryIndex is 0 for the built-in looks,
        /// and ThumbnailPath may be null.
        /// </summary>
        private sealed class StyleItem
        {
            public string Label { get; }
            public SchematicConnectorLook Look { get; }
            public int LibraryIndex { get; }
            public string ThumbnailPath { get; }

            public StyleItem(string label, SchematicConnectorLook look, int libraryIndex, string thumbnailPath = null)
            {
                Label = label;
                Look = look;
                LibraryIndex = libraryIndex;
                ThumbnailPath = thumbnailPath;
            }
        }
    }
}
