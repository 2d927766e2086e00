/*
 * Two WPF dialogs and a plain settings holder. The title dialog gets the caller's saved settings
 * in its constructor, fills the dropdowns, and puts the values into the controls. Once it closes
 * with a true DialogResult, the caller reads the values back through the internal properties,
 * which read the controls directly. The font color lives only in a field, as an OLE RGB integer.
 * The journal dialog shows built-in and user templates merged and sorted by name, in a list that
 * runs parallel to the list box. New, edit and delete go through JournalTemplateStore, and each
 * successful change reloads the list and raises a flag the caller can read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using EVNERIA.Services;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI.Wpf
{
    public partial class InsertTitleWindow : Window
    {
        /// <summary>
        /// Required, since the constructor throws on null; it is passed on to the color picker
        /// form.
        /// </summary>
        private readonly PowerPointApp _pptApp;
        /// <summary>
        /// Starts as the caller's value and changes only when the user confirms a color in the
        /// picker; FontColorOleRgb returns it as it stands.
        /// </summary>
        private int _fontColorOleRgb;

        internal InsertTitleWindow(
            PowerPointApp pptApp,
            int placementIndex,
            int fontIndex,
            string sizeText,
            string gapText,
            string titleText,
            bool bold,
            bool center,
            bool groupWithPicture,
            int fontColorOleRgb)
        {
            EVNERIA.Services.WpfApplicationHost.Ensure();
            InitializeComponent();
            _pptApp = pptApp ?? throw new ArgumentNullException(nameof(pptApp));
            _fontColorOleRgb = fontColorOleRgb;
            ApplyLocalizedChrome();
            // The lists are filled before the selection and text are set below, so
            // CmbFont.SelectedIndex points into a filled list.
            FillFontItems();
            FillSizeItems();
            FillGapItems();

            // Only 1 means Above, and any other value selects Below; PlacementIndex maps back to 1
            // or 0, so an incoming 2 comes back as 0.
            if (placementIndex == 1)
            {
                RdoPlacementAbove.IsChecked = true;
            }
            else
            {
                RdoPlacementBelow.IsChecked = true;
            }

            // The same ClampIndex call guards FontIndex, so the index goes through it both on the
            // way in and on the way out.
            CmbFont.SelectedIndex = EVNERIA.Services.InstalledFontNames.ClampIndex(fontIndex);
            // A blank size or gap becomes "14" or "0", the same defaults SizeText and GapText use,
            // so blank input returns the defaults. The values are not checked here; only the size
            // is checked, in BtnOk_OnClick.
            CmbSize.Text = string.IsNullOrWhiteSpace(sizeText) ? "14" : sizeText.Trim();
            CmbGap.Text = string.IsNullOrWhiteSpace(gapText) ? "0" : gapText.Trim();
            TxtTitle.Text = titleText ?? string.Empty;
            ChkBold.IsChecked = bold;
            ChkCenter.IsChecked = center;
            ChkGroup.IsChecked = groupWithPicture;
            // Draws the swatch and RGB hint for the starting color; without this call they stay
            // empty until a color is picked.
            RefreshColorUi();
        }

        /// <summary>
        /// Like the properties below, this reads the live controls, so it is meant to be read after
        /// the dialog has returned.
        /// </summary>
        internal int PlacementIndex => RdoPlacementAbove.IsChecked == true ? 1 : 0;

        internal int FontIndex => EVNERIA.Services.InstalledFontNames.ClampIndex(CmbFont.SelectedIndex);

        /// <summary>
        /// The Text is read, not a preset item, so a typed value such as "12.5" is returned. With a
        /// true DialogResult it has passed TryParseSizePt.
        /// </summary>
        internal string SizeText => string.IsNullOrWhiteSpace(CmbSize.Text) ? "14" : CmbSize.Text.Trim();

        /// <summary>
        /// This class never parses the gap, so any non-blank text comes back trimmed but unchecked.
        /// </summary>
        internal string GapText => string.IsNullOrWhiteSpace(CmbGap.Text) ? "0" : CmbGap.Text.Trim();

        /// <summary>
        /// Unlike size and gap, the title is not trimmed; only null becomes empty.
        /// </summary>
        internal string TitleText => TxtTitle.Text ?? string.Empty;

        internal bool Bold => ChkBold.IsChecked == true;

        internal bool Center => ChkCenter.IsChecked == true;

        internal bool GroupWithPicture => ChkGroup.IsChecked == true;

        internal int FontColorOleRgb => _fontColorOleRgb;

        /// <summary>
        /// Each label is set from a Chinese and English pair through UiText; the dialog title text
        /// also fills the header.
        /// </summary>
        private void ApplyLocalizedChrome()
        {
            var dialogTitle = EVNERIA.Services.UiLanguageStore.UiText("插入标题", "Insert titles");
            Title = dialogTitle;
            TxtHeaderTitle.Text = dialogTitle;
            TxtHint.Text = EVNERIA.Services.UiLanguageStore.UiText(
                "在选中图片、组合或形状的上方或下方插入一行标题，参数会随排版模板一起保存。",
                "Insert a title above or below each selected picture, group, or shape. Settings are saved with layout templates.");
            LblSectionLayout.Text = EVNERIA.Services.UiLanguageStore.UiText("排版", "LAYOUT");
            LblSectionLook.Text = EVNERIA.Services.UiLanguageStore.UiText("外观", "APPEARANCE");
            LblPlacement.Text = EVNERIA.Services.UiLanguageStore.UiText("插入位置", "Position");
            RdoPlacementBelow.Content = EVNERIA.Services.UiLanguageStore.UiText("标题在下方", "Below");
            RdoPlacementAbove.Content = EVNERIA.Services.UiLanguageStore.UiText("标题在上方", "Above");
            LblFont.Text = EVNERIA.Services.UiLanguageStore.UiText("字体", "Font");
            LblSize.Text = EVNERIA.Services.UiLanguageStore.UiText("字号", "Size");
            LblColor.Text = EVNERIA.Services.UiLanguageStore.UiText("颜色", "Color");
            BtnPickColor.Content = EVNERIA.Services.UiLanguageStore.UiText("选择颜色…", "Choose color…");
            LblGap.Text = EVNERIA.Services.UiLanguageStore.UiText("间距 (cm)", "Gap (cm)");
            LblDefaultText.Text = EVNERIA.Services.UiLanguageStore.UiText("默认文字", "Default text");
            LblStyle.Text = EVNERIA.Services.UiLanguageStore.UiText("样式", "Style");
            ChkBold.Content = EVNERIA.Services.UiLanguageStore.UiText("粗体", "Bold");
            ChkCenter.Content = EVNERIA.Services.UiLanguageStore.UiText("居中", "Center");
            LblGroup.Text = EVNERIA.Services.UiLanguageStore.UiText("编组", "Group");
            ChkGroup.Content = EVNERIA.Services.UiLanguageStore.UiText("将对象与标题组合", "Group object and title");
            BtnOk.Content = EVNERIA.Services.UiLanguageStore.UiText("确定", "OK");
            BtnCancel.Content = EVNERIA.Services.UiLanguageStore.UiText("取消", "Cancel");
        }

        /// <summary>
        /// FontIndex is a position in this list, in the order GetAll returns it. If that list
        /// changes between sessions, a saved index can point to a different font.
        /// </summary>
        private void FillFontItems()
        {
            CmbFont.Items.Clear();
            foreach (string name in EVNERIA.Services.InstalledFontNames.GetAll())
            {
                CmbFont.Items.Add(name);
            }
        }

        /// <summary>
        /// These are only suggestions for CmbSize; any text that TryParseSizePt accepts is also
        /// allowed.
        /// </summary>
        private static readonly string[] SizePresetItems = { "10", "11", "12", "14", "16", "18", "20", "24" };

        private void FillSizeItems()
        {
            CmbSize.Items.Clear();
            foreach (var s in SizePresetItems)
            {
                CmbSize.Items.Add(s);
            }
        }

        private void FillGapItems()
        {
            CmbGap.Items.Clear();
            // The gap values are in centimeters, as the Gap (cm) label says.
            foreach (var s in new[] { "0", "0.1", "0.2", "0.5", "1", "1.5" })
            {
                CmbGap.Items.Add(s);
            }
        }

        /// <summary>
        /// Wraps the WPF window handle as a WinForms owner for the color dialog. If the handle is
        /// zero or the lookup throws, owner stays null and the dialog opens without an owner.
        /// </summary>
        private void BtnPickColor_OnClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.IWin32Window owner = null;
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    owner = new Win32WindowFromHandle(hwnd);
                }
            }
            catch
            {
                // Dialog without owner centering is acceptable.
            }

            // The picker starts from the current color. Any result other than OK returns early, so
            // the field and the swatch keep their old values.
            using (var dlg = new OfficeLikeColorPickerForm(_pptApp, _fontColorOleRgb))
            {
                if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                _fontColorOleRgb = dlg.SelectedOleRgb;
                RefreshColorUi();
            }
        }

        /// <summary>
        /// The swatch is drawn fully opaque from the OLE value; if the conversion throws, it shows
        /// black instead. The RGB hint is set either way.
        /// </summary>
        private void RefreshColorUi()
        {
            try
            {
                var c = System.Drawing.ColorTranslator.FromOle(_fontColorOleRgb);
                SwatchBorder.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(255, c.R, c.G, c.B));
            }
            catch
            {
                SwatchBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            }

            TxtColorRgb.Text = FormatColorHint(_fontColorOleRgb);
        }

        /// <summary>
        /// Example: FromOle(255) gives R=255, G=0, B=0, so the hint reads "RGB (255,0,0)". A failed
        /// conversion gives an empty hint.
        /// </summary>
        private static string FormatColorHint(int oleRgb)
        {
            try
            {
                var c = System.Drawing.ColorTranslator.FromOle(oleRgb);
                return string.Format(CultureInfo.CurrentCulture, "RGB ({0},{1},{2})", c.R, c.G, c.B);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Only the size is checked. On bad input the window stays open and focus returns to the
        /// size box; on good input it closes with DialogResult true.
        /// </summary>
        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            if (!TryParseSizePt(SizeText, out _))
            {
                System.Windows.MessageBox.Show(
                    this,
                    EVNERIA.Services.UiLanguageStore.UiText(
                        "请输入有效的标题字号（pt），例如 10 或 12.5。",
                        "Enter a valid title size in points, e.g. 10 or 12.5."),
                    EVNERIA.Services.UiLanguageStore.UiText("插入标题", "Insert titles"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                CmbSize.Focus();
                return;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>解析标题字号（pt），接受当前区域或 invariant 小数。</summary>
        private static bool TryParseSizePt(string text, out float pt)
        {
            // This starting value is overwritten by TryParse, which writes 0 when it fails, so pt
            // means nothing on a false result; the callers here throw it away.
            pt = 14f;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Invariant culture is tried first, then the current culture. "12.5" parses
            // invariantly, while "12,5" fails there, because NumberStyles.Float allows no group
            // separator, and can then parse as 12.5 in a culture that uses a comma for decimals.
            if (!float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out pt))
            {
                if (!float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out pt))
                {
                    return false;
                }
            }

            // The range is inclusive: "1" and "400" pass, while "0.5" and "401" fail even though
            // they parse.
            return pt >= 1f && pt <= 400f;
        }

        /// <summary>
        /// Closes with false, so the caller should ignore the property values.
        /// </summary>
        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// WPF 期刊格式库管理（内置只读列表 + 用户库编辑）。
    /// </summary>
    internal partial class JournalTemplateManageWindow : Window
    {
        /// <summary>
        /// Runs parallel to ListJournals.Items: list-box index i is _mergedItems[i]. ReloadList
        /// rebuilds both together, so every index lookup depends on them staying the same length
        /// and order.
        /// </summary>
        private readonly List<JournalTemplate> _mergedItems = new List<JournalTemplate>();
        /// <summary>
        /// Trimmed here and compared case-insensitively against trimmed template names in
        /// SelectPreferredItem.
        /// </summary>
        private readonly string _preferSelectTemplateName;
        /// <summary>
        /// Set after each successful upsert or delete and never cleared while the window lives.
        /// </summary>
        private bool _userLibraryChanged;

        /// <summary>自上次对话框打开以来用户库是否可能发生变化（新建/编辑/删除）。</summary>
        public bool UserLibraryChanged => _userLibraryChanged;

        /// <summary>
        /// The list is loaded before SelectionChanged is hooked up, so ReloadList updates the
        /// buttons itself for the first selection.
        /// </summary>
        public JournalTemplateManageWindow(string preferSelectTemplateName = null)
        {
            _preferSelectTemplateName = (preferSelectTemplateName ?? string.Empty).Trim();
            WpfWindowHelper.EnsureDialogResources();
            InitializeComponent();
            ApplyLocalizedText();
            ReloadList();
            ListJournals.SelectionChanged += (_, __) => UpdateButtons();
        }

        /// <summary>
        /// The return value is always true; the only real result is the userLibraryChanged flag,
        /// read after the modal dialog closes.
        /// </summary>
        internal static bool ShowManage(
            string preferSelectTemplateName,
            System.Windows.Forms.IWin32Window owner,
            out bool userLibraryChanged)
        {
            userLibraryChanged = false;
            var win = new JournalTemplateManageWindow(preferSelectTemplateName);
            WpfWindowHelper.ShowDialog(win, owner);
            userLibraryChanged = win.UserLibraryChanged;
            return true;
        }

        private void ApplyLocalizedText()
        {
            Title = EVNERIA.Services.UiLanguageStore.UiText("管理期刊模板", "Manage journal templates");
            TxtHint.Text = EVNERIA.Services.UiLanguageStore.UiText(
                "列表含内置与用户期刊；编辑内置条目将保存为用户覆盖。删除仅适用于用户库条目。",
                "Built-in and user journals; editing built-in saves an override. Delete applies to user entries only.");
            BtnNew.Content = EVNERIA.Services.UiLanguageStore.UiText("新建", "New");
            BtnEdit.Content = EVNERIA.Services.UiLanguageStore.UiText("编辑", "Edit");
            BtnDelete.Content = EVNERIA.Services.UiLanguageStore.UiText("删除", "Delete");
            BtnClose.Content = EVNERIA.Services.UiLanguageStore.UiText("关闭", "Close");
        }

        /// <summary>
        /// Null entries are dropped and the rest are sorted by name with a current-culture,
        /// case-insensitive compare. The list-box strings are then built in the same order, so the
        /// indices stay aligned.
        /// </summary>
        private void ReloadList()
        {
            _mergedItems.Clear();
            _mergedItems.AddRange(
                EVNERIA.Services.JournalTemplateStore.GetMergedTemplates()
                    .Where(e => e != null)
                    .OrderBy(e => e.TemplateName, StringComparer.CurrentCultureIgnoreCase));
            ListJournals.Items.Clear();
            foreach (var entry in _mergedItems)
            {
                ListJournals.Items.Add(FormatListItem(entry));
            }

            SelectPreferredItem();
            UpdateButtons();
        }

        /// <summary>
        /// Example: a user template "J1" with publisher "P1" shows as "J1 — P1"; if built-in, it
        /// shows as "[Built-in] J1 — P1". A null name shows as the localized "(Untitled)".
        /// </summary>
        private static string FormatListItem(JournalTemplate e)
        {
            var name = e?.TemplateName ?? EVNERIA.Services.UiLanguageStore.UiText("（未命名）", "(Untitled)");
            var pub = string.IsNullOrEmpty(e?.Publisher) ? string.Empty : " — " + e.Publisher;
            return (e != null && e.IsFromBuiltIn
                       ? EVNERIA.Services.UiLanguageStore.UiText("[内置] ", "[Built-in] ")
                       : string.Empty)
                   + name + pub;
        }

        /// <summary>
        /// The preferred name is matched after trimming and ignoring case. With no match, an
        /// existing selection is kept, or else the first item is selected.
        /// </summary>
        private void SelectPreferredItem()
        {
            if (_mergedItems.Count == 0)
            {
                return;
            }

            if (!string.IsNullOrEmpty(_preferSelectTemplateName))
            {
                var idx = _mergedItems.FindIndex(t =>
                    string.Equals((t.TemplateName ?? string.Empty).Trim(), _preferSelectTemplateName, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    ListJournals.SelectedIndex = idx;
                    return;
                }
            }

            if (ListJournals.SelectedIndex < 0)
            {
                ListJournals.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Edit is enabled for any valid selection, built-in included. Delete also needs
        /// CanDeleteUserEntry to pass.
        /// </summary>
        private void UpdateButtons()
        {
            var idx = ListJournals.SelectedIndex;
            var has = idx >= 0 && idx < _mergedItems.Count;
            BtnEdit.IsEnabled = has;
            if (!has)
            {
                BtnDelete.IsEnabled = false;
                return;
            }

            BtnDelete.IsEnabled = CanDeleteUserEntry(_mergedItems[idx]);
        }

        /// <summary>
        /// An entry can be deleted only if it is not built-in, has an Id, and that Id (ignoring
        /// case) is still among the store's user templates. The store is queried on every call.
        /// </summary>
        private static bool CanDeleteUserEntry(JournalTemplate entry)
        {
            if (entry == null || entry.IsFromBuiltIn || string.IsNullOrEmpty(entry.Id))
            {
                return false;
            }

            return EVNERIA.Services.JournalTemplateStore.GetUserTemplatesOnly()
                .Any(u => u != null && string.Equals(u.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
        }

        private void BtnNew_OnClick(object sender, RoutedEventArgs e)
        {
            DoNew();
        }

        private void BtnEdit_OnClick(object sender, RoutedEventArgs e)
        {
            DoEdit();
        }

        private void ListJournals_OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DoEdit();
        }

        /// <summary>
        /// A null entry opens the editor for a new template. Cancel or a null result leaves the
        /// store untouched; otherwise the entry is saved, and the list is reloaded and reselected
        /// by name, because sorting can move it.
        /// </summary>
        private void DoNew()
        {
            using (var edit = new JournalTemplateEditorForm(null, false))
            {
                if (edit.ShowDialog() != System.Windows.Forms.DialogResult.OK || edit.ResultEntry == null)
                {
                    return;
                }

                EVNERIA.Services.JournalTemplateStore.UpsertUserTemplate(edit.ResultEntry);
                _userLibraryChanged = true;
                ReloadList();
                SelectByTemplateName(edit.ResultEntry.TemplateName);
            }
        }

        /// <summary>
        /// The editor works on a deep clone, so canceling leaves the cached entry in _mergedItems
        /// untouched. A built-in entry is saved through UpsertUserTemplate as a user entry, with
        /// the editor's own Id.
        /// </summary>
        private void DoEdit()
        {
            var idx = ListJournals.SelectedIndex;
            if (idx < 0 || idx >= _mergedItems.Count)
            {
                return;
            }

            var existing = _mergedItems[idx];
            var clone = existing.DeepClone();
            using (var edit = new JournalTemplateEditorForm(clone, existing.IsFromBuiltIn))
            {
                if (edit.ShowDialog() != System.Windows.Forms.DialogResult.OK || edit.ResultEntry == null)
                {
                    return;
                }

                // For a user entry whose trimmed name changed (ignoring case), the old entry is
                // removed by Id before the upsert, so a rename leaves no old copy behind.
                if (!existing.IsFromBuiltIn && !string.IsNullOrEmpty(clone.Id))
                {
                    var beforeName = (clone.TemplateName ?? string.Empty).Trim();
                    var afterName = (edit.ResultEntry.TemplateName ?? string.Empty).Trim();
                    if (!string.Equals(beforeName, afterName, StringComparison.OrdinalIgnoreCase))
                    {
                        EVNERIA.Services.JournalTemplateStore.RemoveUserTemplateById(clone.Id);
                    }
                }

                // If the name is the same, for example "Journal A" saved as "journal a ", the
                // result takes the old Id so the upsert updates that entry in place.
                if (!existing.IsFromBuiltIn && !string.IsNullOrEmpty(clone.Id))
                {
                    var beforeName = (clone.TemplateName ?? string.Empty).Trim();
                    var afterName = (edit.ResultEntry.TemplateName ?? string.Empty).Trim();
                    if (string.Equals(beforeName, afterName, StringComparison.OrdinalIgnoreCase))
                    {
                        edit.ResultEntry.Id = clone.Id;
                    }
                }

                EVNERIA.Services.JournalTemplateStore.UpsertUserTemplate(edit.ResultEntry);
                _userLibraryChanged = true;
                ReloadList();
                SelectByTemplateName(edit.ResultEntry.TemplateName);
            }
        }

        /// <summary>编辑/新建后按名称定位列表项（合并列表顺序稳定、不依赖 Id）。</summary>
        private void SelectByTemplateName(string templateName)
        {
            if (string.IsNullOrWhiteSpace(templateName))
            {
                return;
            }

            var idx = _mergedItems.FindIndex(t =>
                string.Equals(t.TemplateName, templateName, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                ListJournals.SelectedIndex = idx;
            }
        }

        private void BtnDelete_OnClick(object sender, RoutedEventArgs e)
        {
            var idx = ListJournals.SelectedIndex;
            if (idx < 0 || idx >= _mergedItems.Count)
            {
                return;
            }

            var entry = _mergedItems[idx];
            // The check runs again at click time because the store may differ from when the button
            // was enabled.
            if (!CanDeleteUserEntry(entry))
            {
                System.Windows.MessageBox.Show(
                    EVNERIA.Services.UiLanguageStore.UiText(
                        "内置期刊不可删除；若已保存为用户覆盖，请删除用户库中对应条目。",
                        "Built-in journals cannot be deleted; remove the user override instead."),
                    "FireLorvara",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The prompt falls back to the Id when the name is null; the Yes/No box defaults to
            // No.
            var name = entry.TemplateName ?? entry.Id;
            var r = System.Windows.MessageBox.Show(
                string.Format(
                    CultureInfo.CurrentCulture,
                    EVNERIA.Services.UiLanguageStore.UiText(
                        "确定从用户库删除「{0}」？内置同名覆盖取消后即恢复。",
                        "Delete user entry «{0}»? Built-in will restore if overridden."),
                    name),
                "FireLorvara",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (r != MessageBoxResult.Yes)
            {
                return;
            }

            // The flag is set and the list reloaded only if the store reports a removal.
            if (EVNERIA.Services.JournalTemplateStore.RemoveUserTemplateById(entry.Id))
            {
                _userLibraryChanged = true;
                ReloadList();
            }
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// A plain settings bag with no logic. Its colors are OLE RGB integers like those in the title
    /// dialog, and StartNumberText is kept as raw text.
    /// </summary>
    internal sealed class LabelOptionsDialogState
    {
        public int FontIndex { get; set; }
        public int ColorOleRgb { get; set; }
        public int TemplateIndex { get; set; }
        public int AnchorIndex { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool HasFill { get; set; }
        public int FillColorOleRgb { get; set; }
        public float FillTransparency { get; set; }
        public bool AutoRenumber { get; set; }
        public int ReadingOrderIndex { get; set; }
        public string StartNumberText { get; set; }
        public bool CustomPatternsChanged { get; set; }
    }
}
