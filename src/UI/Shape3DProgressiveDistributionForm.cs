/*
 * Builds a modal dialog that collects settings for laying out selected shapes progressively in 3D
 * and keeps those settings between sessions. The settings are a target count, per-axis edge gaps,
 * a depth step, rotation and scale steps, a grouping flag and a field-domain panel. TryShow loads
 * the saved options and passes them to the private constructor, which seeds each editor and clamps
 * it to its range. When OK is clicked, the click handler calls ReadOptions to rebuild Options from
 * the controls, and TryShow then saves that object. ProgressiveDistributionOptionsStore reads and
 * writes a JSON file through a private DTO and falls back to a new default options object when the
 * file is missing, unreadable or fails to deserialize.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.UI
{
    /// <summary>
    /// Options holds the initial object until OK is clicked and is then replaced by values read
    /// from the controls. Closing any other way leaves it as the initial object.
    /// </summary>
    internal sealed class Shape3DProgressiveDistributionForm : Form
    {
        /// <summary>
        /// The same key sets both the window icon and the header icon, so the two match.
        /// </summary>
        private const string IconAssetKey = "array_3d";
        /// <summary>
        /// The editors below hold the dialog's whole state while it is open. Nothing is copied into
        /// Options until ReadOptions runs.
        /// </summary>
        private readonly NumericUpDown _count;
        private readonly CheckBox _copyFill;
        private readonly NumericUpDown _stepX;
        private readonly NumericUpDown _stepY;
        private readonly NumericUpDown _stepZ;
        private readonly CheckBox _enableX;
        private readonly CheckBox _enableY;
        private readonly CheckBox _enableZ;
        private readonly NumericUpDown _stepDepth;
        private readonly NumericUpDown _stepRx;
        private readonly NumericUpDown _stepRy;
        private readonly NumericUpDown _stepRz;
        private readonly NumericUpDown _stepScale;
        private readonly CheckBox _groupAfter;
        private readonly ShapeFieldDomainPanel _fieldPanel;

        /// <summary>
        /// Only ReadOptions and the constructor assign this. TryShow reads it only after the dialog
        /// returns OK.
        /// </summary>
        internal ProgressiveDistributionOptions Options { get; private set; }

        private Shape3DProgressiveDistributionForm(ProgressiveDistributionOptions initial)
        {
            // A null argument falls back to the stored or default settings, so the editor setup
            // below always has an object to read.
            initial = initial ?? ProgressiveDistributionOptionsStore.LoadOrDefault();
            Options = initial;

            Text = "FireLorvara · 三维递进";
            DialogIconHelper.TryApplyFormIcon(this, IconAssetKey);
            SchematicModernDialog.ApplyShell(this, 560, 720);
            // These are set after ApplyShell, so they override any border style or maximize
            // setting the shell applied.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = UiTheme.FormBack;

            // The count is raised to at least 1 here and then clamped again to 1..200 by
            // CreateInt. For example, a stored 0 opens as 1 and a stored 500 opens as 200.
            _count = CreateInt(1, 200, Math.Max(1, initial.Count));
            _copyFill = new CheckBox { Text = "复制补齐", AutoSize = true, Checked = initial.CopyFill };

            // Each stored float is cast to decimal and clamped by CreateSigned, so a stored gap of
            // 3000 opens as 2000 and one of -2500 opens as -2000.
            _stepX = CreateSigned(-2000m, 2000m, 1, (decimal)initial.StepXPt);
            _stepY = CreateSigned(-2000m, 2000m, 1, (decimal)initial.StepYPt);
            _stepZ = CreateSigned(-2000m, 2000m, 1, (decimal)initial.StepZPt);
            _enableX = new CheckBox { Text = "X 递进", AutoSize = true, Checked = initial.StepXEnabled };
            _enableY = new CheckBox { Text = "Y 递进", AutoSize = true, Checked = initial.StepYEnabled };
            _enableZ = new CheckBox { Text = "Z 递进", AutoSize = true, Checked = initial.StepZEnabled };
            _stepDepth = CreateSigned(-500m, 500m, 1, (decimal)initial.StepDepthPt);
            _stepRx = CreateSigned(-360m, 360m, 1, (decimal)initial.StepRotationXDeg);
            _stepRy = CreateSigned(-360m, 360m, 1, (decimal)initial.StepRotationYDeg);
            _stepRz = CreateSigned(-360m, 360m, 1, (decimal)initial.StepRotationZDeg);
            // The scale step shows two decimal places, but its spin increment is still 0.1 because
            // CreateSigned only checks whether decimals is above zero.
            _stepScale = CreateSigned(-5m, 5m, 2, (decimal)initial.StepScale);
            _groupAfter = new CheckBox { Text = "完成后组合", AutoSize = true, Checked = initial.GroupAfter };

            // This loop covers all nine numeric editors; the five check boxes are styled one by
            // one below.
            foreach (var num in new[] { _count, _stepX, _stepY, _stepZ, _stepDepth, _stepRx, _stepRy, _stepRz, _stepScale })
            {
                UiTheme.StyleNumericUpDown(num);
            }

            UiTheme.StyleCheckBox(_copyFill);
            UiTheme.StyleCheckBox(_groupAfter);
            UiTheme.StyleCheckBox(_enableX);
            UiTheme.StyleCheckBox(_enableY);
            UiTheme.StyleCheckBox(_enableZ);
            // Unchecking an axis only greys out its gap editor. ReadOptions still reads and saves
            // that editor's value together with the cleared flag.
            WireAxisEnable(_enableX, _stepX);
            WireAxisEnable(_enableY, _stepY);
            WireAxisEnable(_enableZ, _stepZ);

            // Each card holds a one-column stack, and the order of Controls.Add sets the
            // top-to-bottom order of rows within it.
            var countCard = UiTheme.CreateModernCard(true);
            var countStack = CreateCardStack();
            countStack.Controls.Add(UiTheme.CreateSectionTitle("数量"));
            countStack.Controls.Add(BuildHint("若选中少于目标数量，按最后一个对象复制补齐；多个对象时按选区顺序排布。"));
            var countTable = CreateTwoColTable(120);
            AddLabeledRow(countTable, "目标数量", _count);
            countStack.Controls.Add(countTable);
            countStack.Controls.Add(WrapCheck(_copyFill));
            countCard.Controls.Add(countStack);

            var gapCard = UiTheme.CreateModernCard(true);
            var gapStack = CreateCardStack();
            gapStack.Controls.Add(UiTheme.CreateSectionTitle("位置间隙"));
            gapStack.Controls.Add(BuildHint(
                "间隙 0 = 外边缘相切贴紧；非 0 = 相切后再留空隙（符号为方向）。\n" +
                "取消勾选「递进」则该轴完全不动。"));
            // BuildAxisGapRow places each axis check box in its own three-column row instead of
            // using WrapCheck.
            gapStack.Controls.Add(BuildAxisGapRow(_enableX, "X 间隙（pt）", _stepX));
            gapStack.Controls.Add(BuildAxisGapRow(_enableY, "Y 间隙（pt）", _stepY));
            gapStack.Controls.Add(BuildAxisGapRow(_enableZ, "Z 间隙（pt）", _stepZ));
            var depthTable = CreateTwoColTable(120);
            // The extra top margin separates the depth row from the three axis rows above it.
            depthTable.Margin = new Padding(0, 8, 0, 0);
            AddLabeledRow(depthTable, "深度步长（pt）", _stepDepth);
            gapStack.Controls.Add(depthTable);
            gapCard.Controls.Add(gapStack);

            var rotScaleCard = UiTheme.CreateModernCard(true);
            var rotStack = CreateCardStack();
            rotStack.Controls.Add(UiTheme.CreateSectionTitle("旋转与缩放"));
            rotStack.Controls.Add(BuildHint("每份相对上一份的增量；缩放步长 0.1 = 放大 10%，负值缩小。"));
            var rtTable = CreateTwoColTable(120);
            AddLabeledRow(rtTable, "X 旋转（°）", _stepRx);
            AddLabeledRow(rtTable, "Y 旋转（°）", _stepRy);
            AddLabeledRow(rtTable, "Z 旋转（°）", _stepRz);
            AddLabeledRow(rtTable, "缩放步长", _stepScale);
            rotStack.Controls.Add(rtTable);
            rotScaleCard.Controls.Add(rotStack);

            var optCard = UiTheme.CreateModernCard(true);
            var optStack = CreateCardStack();
            optStack.Controls.Add(UiTheme.CreateSectionTitle("选项"));
            optStack.Controls.Add(WrapCheck(_groupAfter));
            optCard.Controls.Add(optStack);

            var domainCard = UiTheme.CreateModernCard(true);
            _fieldPanel = new ShapeFieldDomainPanel();
            // The panel is seeded from initial.Field. ReadOptions later takes a new value back
            // through _fieldPanel.ReadOptions.
            _fieldPanel.WriteOptions(initial.Field);
            domainCard.Controls.Add(_fieldPanel);

            // The cards stack in the order they are added below: count, gaps, rotation and scale,
            // options, then the field domain.
            var inner = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.Transparent
            };
            inner.Controls.Add(countCard);
            inner.Controls.Add(gapCard);
            inner.Controls.Add(rotScaleCard);
            inner.Controls.Add(optCard);
            inner.Controls.Add(domainCard);

            var ok = new Button { Text = "生成", Width = 100, Height = 34 };
            // Cancel carries DialogResult.Cancel, so clicking it closes the modal dialog without a
            // handler. OK has no DialogResult, so its click handler sets one after reading the
            // values.
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 90, Height = 34 };
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
            var buttonBar = UiTheme.CreateDialogButtonBar(ok, cancel);

            var root = SchematicModernDialog.CreateRootLayout(
                UiTheme.CreateDialogHeader("三维递进", "按外边缘间隙、深度、旋转与缩放，将选中对象递进排布。", IconAssetKey),
                null,
                inner,
                buttonBar);
            root.BackColor = UiTheme.FormBack;
            root.Padding = new Padding(20, 16, 20, 16);
            Controls.Add(root);

            // AcceptButton makes Enter raise ok.Click, so the same read-then-close path runs.
            // CancelButton makes Escape act like Cancel.
            AcceptButton = ok;
            CancelButton = cancel;

            // ReadOptions must run before the dialog closes, because TryShow reads form.Options
            // only after ShowDialog returns OK.
            ok.Click += (_, __) =>
            {
                ReadOptions();
                DialogResult = DialogResult.OK;
                Close();
            };
        }

        /// <summary>
        /// Returns false with options set to null when app is null or the dialog is not confirmed.
        /// Settings are saved only when it returns true.
        /// </summary>
        internal static bool TryShow(IWin32Window owner, Microsoft.Office.Interop.PowerPoint.Application app, out ProgressiveDistributionOptions options)
        {
            options = null;
            if (app == null)
            {
                return false;
            }

            // Options is read inside the using block, before the form is disposed.
            using (var form = new Shape3DProgressiveDistributionForm(
                ProgressiveDistributionOptionsStore.LoadOrDefault()))
            {
                // Any result other than OK, such as Cancel, Escape or the close box, returns false
                // and saves nothing.
                if (OfficeModalHelper.ShowDialog(form, owner) != DialogResult.OK)
                {
                    return false;
                }

                options = form.Options;
                ProgressiveDistributionOptionsStore.Save(options);
                return true;
            }
        }

        /// <summary>
        /// Builds a new options object rather than changing the initial one. Decimal values are
        /// cast to float, and the count is cast to int, which is exact because that editor has no
        /// decimal places.
        /// </summary>
        private void ReadOptions()
        {
            Options = new ProgressiveDistributionOptions
            {
                Count = (int)_count.Value,
                CopyFill = _copyFill.Checked,
                StepXPt = (float)_stepX.Value,
                StepYPt = (float)_stepY.Value,
                StepZPt = (float)_stepZ.Value,
                StepXEnabled = _enableX.Checked,
                StepYEnabled = _enableY.Checked,
                StepZEnabled = _enableZ.Checked,
                StepDepthPt = (float)_stepDepth.Value,
                StepRotationXDeg = (float)_stepRx.Value,
                StepRotationYDeg = (float)_stepRy.Value,
                StepRotationZDeg = (float)_stepRz.Value,
                StepScale = (float)_stepScale.Value,
                GroupAfter = _groupAfter.Checked,
                Field = _fieldPanel.ReadOptions()
            };
        }

        /// <summary>
        /// apply runs once right away so the editor's enabled state matches the check box on open,
        /// and then again on every check change.
        /// </summary>
        private static void WireAxisEnable(CheckBox enable, NumericUpDown editor)
        {
            Action apply = () => editor.Enabled = enable.Checked;
            enable.CheckedChanged += (_, __) => apply();
            apply();
        }

        /// <summary>
        /// The stack is docked to the top and auto-sized, so each card grows to fit its rows
        /// instead of filling the dialog.
        /// </summary>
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
        /// A MaximumSize height of 0 leaves the height unlimited, so hint text wraps at 500 px and
        /// the label grows downward.
        /// </summary>
        private static Label BuildHint(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(500, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 6)
            };
        }

        /// <summary>
        /// The flow panel adds a 6 px top margin and keeps the check box at its auto size instead
        /// of stretching it across a table cell.
        /// </summary>
        private static Control WrapCheck(CheckBox check)
        {
            return new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0),
                Controls = { check }
            };
        }

        /// <summary>
        /// The first column is fixed at labelWidth and the second takes the rest of the width.
        /// </summary>
        private static TableLayoutPanel CreateTwoColTable(float labelWidth)
        {
            return new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 4, 0, 0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, labelWidth),
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };
        }

        /// <summary>
        /// RowCount++ returns the count before the increment, which becomes the new row index. The
        /// first call uses row 0 and leaves RowCount at 1, and every row is a fixed 36 px high.
        /// </summary>
        private static void AddLabeledRow(TableLayoutPanel table, string label, Control editor)
        {
            var row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            table.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextPrimary
            }, 0, row);
            // Docking the editor left keeps its 100 px width instead of stretching it across the
            // value column.
            editor.Dock = DockStyle.Left;
            editor.Margin = new Padding(0, 4, 0, 4);
            table.Controls.Add(editor, 1, row);
        }

        /// <summary>
        /// The columns are 88 px for the check box, 110 px for the label and the rest for the
        /// editor, all in one 36 px row.
        /// </summary>
        private static Control BuildAxisGapRow(CheckBox enable, string valueLabel, NumericUpDown editor)
        {
            var grid = new TableLayoutPanel
            {
                ColumnCount = 3,
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 2, 0, 2),
                Height = 36,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 88f),
                    new ColumnStyle(SizeType.Absolute, 110f),
                    new ColumnStyle(SizeType.Percent, 100f)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 36f)
                }
            };

            enable.Dock = DockStyle.Fill;
            enable.Margin = new Padding(0, 6, 4, 0);
            grid.Controls.Add(enable, 0, 0);

            grid.Controls.Add(new Label
            {
                Text = valueLabel,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextPrimary,
                Margin = new Padding(0, 0, 8, 0)
            }, 1, 0);

            editor.Dock = DockStyle.Left;
            editor.Margin = new Padding(0, 4, 0, 4);
            grid.Controls.Add(editor, 2, 0);

            return grid;
        }

        /// <summary>
        /// The value is clamped before assignment because NumericUpDown throws
        /// ArgumentOutOfRangeException for a Value outside Minimum..Maximum. The initializer sets
        /// Minimum, then Maximum, then Value in that order.
        /// </summary>
        private static NumericUpDown CreateInt(int min, int max, int value)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, value)),
                Width = 100
            };
        }

        /// <summary>
        /// Any nonzero decimals gives an increment of 0.1; zero decimals gives 1.
        /// </summary>
        private static NumericUpDown CreateSigned(decimal min, decimal max, int decimals, decimal value)
        {
            value = Math.Max(min, Math.Min(max, value));
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Increment = decimals > 0 ? 0.1m : 1m,
                Value = value,
                Width = 100
            };
        }
    }

    /// <summary>
    /// Stores the dialog's settings as one JSON file, converting them through a private DTO.
    /// </summary>
    internal static class ProgressiveDistributionOptionsStore
    {
        /// <summary>
        /// The path is rebuilt on every access from the ApplicationData folder, a fixed subfolder
        /// and a fixed file name.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FireLorvara",
            "shape-3d-progressive.json");

        /// <summary>
        /// A missing file, a deserialization result that is not the DTO, or any exception during
        /// reading all produce the default object instead of an error.
        /// </summary>
        internal static ProgressiveDistributionOptions LoadOrDefault()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return CreateDefault();
                }

                using (var stream = File.OpenRead(FilePath))
                {
                    var dto = new DataContractJsonSerializer(typeof(ProgressiveDistributionOptionsDto))
                        .ReadObject(stream) as ProgressiveDistributionOptionsDto;
                    return dto?.ToOptions() ?? CreateDefault();
                }
            }
            catch
            {
                return CreateDefault();
            }
        }

        /// <summary>
        /// A null argument writes nothing. Otherwise the whole file is replaced with the current
        /// settings.
        /// </summary>
        internal static void Save(ProgressiveDistributionOptions options)
        {
            if (options == null)
            {
                return;
            }

            try
            {
                // Creates the FireLorvara folder under the roaming AppData folder on first save.
                // GetDirectoryName is not null for this rooted path, so the "." fallback only
                // covers the API's nullable signature.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath) ?? ".");
                // File.Create truncates an existing file, so earlier settings are fully
                // overwritten rather than merged.
                using (var stream = File.Create(FilePath))
                {
                    new DataContractJsonSerializer(typeof(ProgressiveDistributionOptionsDto))
                        .WriteObject(stream, ProgressiveDistributionOptionsDto.From(options));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Defaults come from ProgressiveDistributionOptions itself, not from the DTO property
        /// initializers below.
        /// </summary>
        private static ProgressiveDistributionOptions CreateDefault()
        {
            return new ProgressiveDistributionOptions();
        }

        /// <summary>
        /// When loading, DataContractJsonSerializer does not run constructors or property
        /// initializers, so a member missing from the JSON keeps 0, false or null. For example, a
        /// missing Count loads as 0, which the dialog then raises to 1.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class ProgressiveDistributionOptionsDto
        {
            [System.Runtime.Serialization.DataMember]
            public int Count { get; set; } = 12;

            [System.Runtime.Serialization.DataMember]
            public bool CopyFill { get; set; } = true;

            [System.Runtime.Serialization.DataMember]
            public float StepXPt { get; set; } = 12f;

            [System.Runtime.Serialization.DataMember]
            public float StepYPt { get; set; } = -8f;

            [System.Runtime.Serialization.DataMember]
            public float StepZPt { get; set; } = 12f;

            /// <summary>
            /// These nullable flags are left out of the JSON only when null. From always assigns a
            /// bool, so saved files contain them, and ToOptions treats a missing flag as enabled.
            /// </summary>
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
            public bool? StepXEnabled { get; set; }

            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
            public bool? StepYEnabled { get; set; }

            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
            public bool? StepZEnabled { get; set; }

            [System.Runtime.Serialization.DataMember]
            public float StepDepthPt { get; set; }

            [System.Runtime.Serialization.DataMember]
            public float StepRotationXDeg { get; set; }

            [System.Runtime.Serialization.DataMember]
            public float StepRotationYDeg { get; set; }

            [System.Runtime.Serialization.DataMember]
            public float StepRotationZDeg { get; set; }

            [System.Runtime.Serialization.DataMember]
            public float StepScale { get; set; } = 0f;

            [System.Runtime.Serialization.DataMember]
            public bool GroupAfter { get; set; } = true;

            /// <summary>
            /// This holds the RandomizeDomainKind value as an int. ToOptions casts it back without
            /// checking that it is a defined member.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            public int FieldKind { get; set; }

            [System.Runtime.Serialization.DataMember]
            public bool FieldClamp { get; set; } = true;

            [System.Runtime.Serialization.DataMember]
            public bool FieldClampExtents { get; set; } = true;

            [System.Runtime.Serialization.DataMember]
            public bool FieldDrawGuide { get; set; } = true;

            internal static ProgressiveDistributionOptionsDto From(ProgressiveDistributionOptions o)
            {
                // When Field is null, a new ShapeFieldDomainOptions supplies the four field values
                // that are written.
                var fd = o.Field ?? new ShapeFieldDomainOptions();
                return new ProgressiveDistributionOptionsDto
                {
                    Count = o.Count,
                    CopyFill = o.CopyFill,
                    StepXPt = o.StepXPt,
                    StepYPt = o.StepYPt,
                    StepZPt = o.StepZPt,
                    StepXEnabled = o.StepXEnabled,
                    StepYEnabled = o.StepYEnabled,
                    StepZEnabled = o.StepZEnabled,
                    StepDepthPt = o.StepDepthPt,
                    StepRotationXDeg = o.StepRotationXDeg,
                    StepRotationYDeg = o.StepRotationYDeg,
                    StepRotationZDeg = o.StepRotationZDeg,
                    StepScale = o.StepScale,
                    GroupAfter = o.GroupAfter,
                    FieldKind = (int)fd.Kind,
                    FieldClamp = fd.Clamp,
                    FieldClampExtents = fd.ClampExtents,
                    FieldDrawGuide = fd.DrawGuide
                };
            }

            /// <summary>
            /// Channels is not stored in the file, so every loaded field domain gets
            /// DomainChannelMask.All whatever was set before saving.
            /// </summary>
            internal ProgressiveDistributionOptions ToOptions()
            {
                return new ProgressiveDistributionOptions
                {
                    Count = Count,
                    CopyFill = CopyFill,
                    StepXPt = StepXPt,
                    StepYPt = StepYPt,
                    StepZPt = StepZPt,
                    StepXEnabled = StepXEnabled ?? true,
                    StepYEnabled = StepYEnabled ?? true,
                    StepZEnabled = StepZEnabled ?? true,
                    StepDepthPt = StepDepthPt,
                    StepRotationXDeg = StepRotationXDeg,
                    StepRotationYDeg = StepRotationYDeg,
                    StepRotationZDeg = StepRotationZDeg,
                    StepScale = StepScale,
                    GroupAfter = GroupAfter,
                    Field = new ShapeFieldDomainOptions
                    {
                        Kind = (RandomizeDomainKind)FieldKind,
                        Clamp = FieldClamp,
                        ClampExtents = FieldClampExtents,
                        DrawGuide = FieldDrawGuide,
                        Channels = DomainChannelMask.All
                    }
                };
            }
        }
    }
}
