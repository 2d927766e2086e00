using System.Windows.Forms;
using EVNERIA.Services.Shape3D;
using EVNERIA.UI;

namespace EVNERIA
{
    /// <summary>沿线分布：先选路径、再选对象，按弧长均分排布到路径上。</summary>
    internal sealed class Shape3DPathDistributionForm : Form
    {
        private const string IconAssetKey = "array_3d";
        private readonly NumericUpDown _count;
        private readonly CheckBox _copyFill;
        private readonly CheckBox _rotateTangent;
        private readonly CheckBox _keepPath;
        private readonly CheckBox _groupAfter;
        private readonly ShapeFieldDomainPanel _fieldPanel;

        internal PathDistributionOptions Options { get; private set; }

        private Shape3DPathDistributionForm(PathDistributionOptions initial)
        {
            Options = initial;
            Text = "FireLorvara · 沿线分布";
            DialogIconHelper.TryApplyFormIcon(this, IconAssetKey);
            SchematicModernDialog.ApplyShell(this, 520, 560);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = UiTheme.FormBack;

            _count = DistributionFormRows.CreateNumber(2, 500, 0, initial.Count);
            var table = DistributionFormRows.CreateTable();
            DistributionFormRows.AddRow(table, "份数", _count);

            _copyFill = new CheckBox { Text = "复制补齐", AutoSize = true, Checked = initial.CopyFill };
            _rotateTangent = new CheckBox { Text = "沿切线旋转", AutoSize = true, Checked = initial.RotateAlongTangent };
            _keepPath = new CheckBox { Text = "保留路径", AutoSize = true, Checked = initial.KeepPath };
            _groupAfter = new CheckBox { Text = "完成后组合", AutoSize = true, Checked = initial.GroupAfter };
            var checks = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
            foreach (var check in new[] { _copyFill, _rotateTangent, _keepPath, _groupAfter })
            {
                UiTheme.StyleCheckBox(check);
                checks.Controls.Add(check);
            }
            _fieldPanel = new ShapeFieldDomainPanel();
            _fieldPanel.WriteOptions(initial.Field);

            var ok = DistributionFormRows.Build(this, "沿线分布", "先选中一条路径（线/曲线），再选中要分布的对象；首尾对象落在路径两端。",
                IconAssetKey, table, checks, _fieldPanel);
            ok.Click += (_, __) =>
            {
                Options = new PathDistributionOptions
                {
                    Count = (int)_count.Value,
                    CopyFill = _copyFill.Checked,
                    RotateAlongTangent = _rotateTangent.Checked,
                    KeepPath = _keepPath.Checked,
                    GroupAfter = _groupAfter.Checked,
                    Field = _fieldPanel.ReadOptions()
                };
                DialogResult = DialogResult.OK;
                Close();
            };
        }

        /// <summary>Returns false without showing the dialog when app is null or the user cancels.</summary>
        internal static bool TryShow(IWin32Window owner, Microsoft.Office.Interop.PowerPoint.Application app,
            out PathDistributionOptions options)
        {
            options = null;
            if (app == null)
                return false;
            using (var form = new Shape3DPathDistributionForm(new PathDistributionOptions()))
            {
                if (OfficeModalHelper.ShowDialog(form, owner) != DialogResult.OK)
                    return false;
                options = form.Options;
                return true;
            }
        }
    }
}
