// Stand-in host (plays PowerPoint): builds a plain ribbon from the add-in's customUI XML and calls its callbacks as Office does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using NetOffice.OfficeApi.Native;

namespace PowerPointHost
{
    /// <summary>
    /// Turns the add-in's customUI XML into Windows Forms tabs and groups, and answers IRibbonUI
    /// invalidation as the ribbon would. Build registers a refresh action per control id that
    /// re-reads labels, images, state and visibility through the add-in's get callbacks. Invalidate
    /// and InvalidateControl only mark ids dirty; one posted Flush per batch runs the matching
    /// refreshers on the UI thread. Clicks and scripted Click calls go through Act, which passes a
    /// fresh RibbonControl plus the kind-specific arguments to onAction or onChange, then raises
    /// ActionDone.
    /// </summary>
    public sealed class RibbonHost : IRibbonUI
    {
        readonly AddInLoader _addIn;
        readonly Func<object> _context;
        readonly SynchronizationContext _sync;
        readonly ToolTip _tips = new ToolTip();
        readonly Dictionary<string, List<Action>> _refreshers = new Dictionary<string, List<Action>>();
        readonly Dictionary<string, XElement> _byId = new Dictionary<string, XElement>();
        readonly List<KeyValuePair<XElement, TabPage>> _pages = new List<KeyValuePair<XElement, TabPage>>();
        readonly HashSet<string> _dirty = new HashSet<string>();
        readonly HashSet<Control> _hidden = new HashSet<Control>();
        bool _dirtyAll, _posted;
        XElement _root;

        public TabControl Tabs { get; } = new TabControl { Dock = DockStyle.Fill, Multiline = true };

        /// <summary>Raised after each onAction/onChange callback (the add-in may have edited the slide).</summary>
        public event Action ActionDone;

        public RibbonHost(AddInLoader addIn, Func<object> context)
        {
            _addIn = addIn;
            _context = context;
            _sync = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        }

        /// <summary>Builds the tabs, calls onLoad with this IRibbonUI, then reads every control's callbacks.</summary>
        public void Build(string xml)
        {
            _root = XDocument.Parse(xml).Root;
            foreach (var e in _root.Descendants().Where(x => x.Attribute("id") != null))
                _byId[Attr(e, "id")] = e;
            // Contextual tabs are shown here as ordinary tabs at all times, while PowerPoint shows
            // them only when their context, such as a selected picture, is active. A tab with
            // idMso becomes a new page holding only the add-in's groups, whereas PowerPoint merges
            // those groups into its own built-in tab.
            foreach (var tab in _root.Descendants().Where(t => Kind(t) == "tab" && !t.Ancestors().Any(a => Kind(a) == "backstage")))
            {
                var page = new TabPage();
                var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
                page.Controls.Add(flow);
                foreach (var group in tab.Elements().Where(g => Kind(g) == "group"))
                {
                    var box = new GroupBox { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(2) };
                    var inner = new Panel { Location = new Point(3, 16) };
                    inner.Layout += (s, a) => Wrap(inner);
                    box.Controls.Add(inner);
                    foreach (var c in group.Elements()) AddControl(inner, c);
                    Register(group, () => { box.Text = Caption(group); box.Visible = Visible(group); });
                    flow.Controls.Add(box);
                }
                _pages.Add(new KeyValuePair<XElement, TabPage>(tab, page));
                Register(tab, () => page.Text = Caption(tab));
            }
            var onLoad = Attr(_root, "onLoad");
            if (onLoad != null) _addIn.Call(onLoad, this);
            RefreshAll();
        }

        public void Invalidate()
        {
            HostLog.Write("IRibbonUI.Invalidate()");
            lock (_dirty) _dirtyAll = true;
            Schedule();
        }

        public void InvalidateControl(string ControlID)
        {
            HostLog.Write("IRibbonUI.InvalidateControl(\"" + ControlID + "\")");
            lock (_dirty) _dirty.Add(ControlID ?? "");
            Schedule();
        }

        // Office re-reads invalidated controls lazily, on the ribbon's thread.
        void Schedule()
        {
            lock (_dirty)
            {
                if (_posted) return;
                _posted = true;
            }
            _sync.Post(_ => Flush(), null);
        }

        void Flush()
        {
            string[] ids;
            bool all;
            lock (_dirty)
            {
                ids = _dirty.ToArray();
                all = _dirtyAll;
                _dirty.Clear();
                _dirtyAll = _posted = false;
            }
            if (all) { RefreshAll(); return; }
            foreach (var id in ids)
                if (_refreshers.TryGetValue(id, out var list)) list.ForEach(Safe);
        }

        void RefreshAll()
        {
            foreach (var list in _refreshers.Values) list.ForEach(Safe);
            var shown = _pages.Where(p => Visible(p.Key)).Select(p => p.Value).ToList();
            if (!shown.SequenceEqual(Tabs.TabPages.Cast<TabPage>()))
            {
                var selected = Tabs.SelectedTab;
                Tabs.TabPages.Clear();
                Tabs.TabPages.AddRange(shown.ToArray());
                if (selected != null && shown.Contains(selected)) Tabs.SelectedTab = selected;
            }
        }

        static void Safe(Action a)
        {
            try { a(); } catch (Exception ex) { HostLog.Error("ribbon refresh", ex); }
        }

        /// <summary>Runs a control by id, or the control naming the callback, as a click would (for scripted runs).</summary>
        public bool Click(string idOrCallback)
        {
            if (_root == null) return false;
            _byId.TryGetValue(idOrCallback, out var e);
            var attr = e == null ? _root.DescendantsAndSelf().SelectMany(x => x.Attributes()).FirstOrDefault(a => a.Value == idOrCallback && (a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get"))) : null;
            e = e ?? attr?.Parent;
            if (e == null) return false;
            var name = attr?.Name.LocalName;
            if (name != null && name.StartsWith("get"))
                _addIn.Call(attr.Value, name.StartsWith("getItem") ? new object[] { Ctrl(e), 0 } : new object[] { Ctrl(e) });
            else if (name == "onLoad") _addIn.Call(attr.Value, this);
            else if (Kind(e) == "toggleButton" || Kind(e) == "checkBox") Act(e, !Pressed(e));
            else if (Kind(e) == "dropDown" || Kind(e) == "gallery")
            {
                var items = Items(e);
                int i = Math.Max(0, Selected(e, items));
                Act(e, i < items.Count ? items[i].Key : "", i);
            }
            else if (Kind(e) == "editBox" || Kind(e) == "comboBox") Act(e, Text(e));
            else Act(e);
            return true;
        }

        void AddControl(Control into, XElement e)
        {
            switch (Kind(e))
            {
                case "button":
                    // The size, showLabel and showImage attributes are ignored here, so every
                    // button gets the same small layout; PowerPoint draws size="large" buttons
                    // tall, with the label under the image.
                    var b = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, TextImageRelation = TextImageRelation.ImageBeforeText };
                    b.Click += (s, a) => Act(e);
                    Common(into, e, b, () => { b.Text = Label(e); b.Image = Img(e); });
                    break;
                case "toggleButton":
                case "checkBox":
                    var t = new CheckBox { AutoSize = true };
                    if (Kind(e) == "toggleButton") t.Appearance = Appearance.Button;
                    t.Click += (s, a) => Act(e, t.Checked);
                    Common(into, e, t, () => { t.Text = Label(e); t.Image = Img(e); t.Checked = Pressed(e); });
                    break;
                case "dropDown":
                case "comboBox":
                    var list = new ComboBox { DropDownStyle = Kind(e) == "dropDown" ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown, Width = Width(e) };
                    var items = new List<KeyValuePair<string, string>>();
                    if (Kind(e) == "comboBox") OnTextCommit(list, e);
                    else list.SelectionChangeCommitted += (s, a) =>
                    {
                        int i = list.SelectedIndex;
                        if (i >= 0 && i < items.Count) Act(e, items[i].Key, i);
                    };
                    Common(into, e, Pair(e, list), () =>
                    {
                        items = Items(e);
                        list.Items.Clear();
                        list.Items.AddRange(items.Select(x => (object)x.Value).ToArray());
                        if (Kind(e) == "comboBox") list.Text = Text(e);
                        else list.SelectedIndex = items.Count == 0 ? -1 : Math.Min(Math.Max(0, Selected(e, items)), items.Count - 1);
                    });
                    break;
                case "editBox":
                    var box = new TextBox { Width = Width(e) };
                    OnTextCommit(box, e);
                    Common(into, e, Pair(e, box), () => box.Text = Text(e));
                    break;
                case "labelControl":
                    var l = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
                    Common(into, e, l, () => l.Text = Label(e));
                    break;
                case "separator":
                    into.Controls.Add(new Label { BorderStyle = BorderStyle.Fixed3D, Width = 2, Height = 24 });
                    break;
                case "box":
                case "buttonGroup":
                    var inner = Flow();
                    foreach (var c in e.Elements()) AddControl(inner, c);
                    Common(into, e, inner, null);
                    break;
                case "splitButton":
                    var split = Flow();
                    var main = e.Elements().FirstOrDefault(c => Kind(c) != "menu");
                    if (main != null) AddControl(split, main);
                    var menu = e.Elements().FirstOrDefault(c => Kind(c) == "menu");
                    if (menu != null) split.Controls.Add(MenuButton(menu, "▾"));
                    Common(into, e, split, null);
                    break;
                case "menu":
                case "dynamicMenu":
                case "gallery":
                    var mb = MenuButton(e, "▾");
                    Common(into, e, mb, () => { mb.Text = Label(e) + " ▾"; mb.Image = Img(e); });
                    break;
                default:
                    // Elements such as dialogBoxLauncher are skipped and only logged here, while
                    // PowerPoint shows that one as a small launcher in the group's corner.
                    HostLog.Write("ribbon: <" + Kind(e) + "> not shown");
                    break;
            }
        }

        void Common(Control into, XElement e, Control c, Action refresh)
        {
            c.Margin = new Padding(1);
            into.Controls.Add(c);
            Register(e, () =>
            {
                refresh?.Invoke();
                if (c is ButtonBase bb && string.IsNullOrEmpty(bb.Text) && bb.Image == null) bb.Text = Id(e);
                bool shown = Visible(e);
                c.Visible = shown;
                if (shown) _hidden.Remove(c); else _hidden.Add(c);
                c.Enabled = Bool(e, "getEnabled", "enabled", true);
                _tips.SetToolTip(c, string.Join("\n", new[] { Str(e, "getScreentip", "screentip"), Str(e, "getSupertip", "supertip") }.Where(x => !string.IsNullOrEmpty(x))));
            });
        }

        void Register(XElement e, Action refresh)
        {
            var id = Id(e);
            if (!_refreshers.TryGetValue(id, out var list)) _refreshers[id] = list = new List<Action>();
            list.Add(refresh);
        }

        void OnTextCommit(Control c, XElement e)
        {
            string last = null;
            c.Enter += (s, a) => last = c.Text;
            c.KeyDown += (s, a) => { if (a.KeyCode == Keys.Enter) { last = c.Text; Act(e, c.Text); } };
            c.Leave += (s, a) => { if (last != null && last != c.Text) Act(e, c.Text); last = null; };
            if (c is ComboBox list) list.SelectionChangeCommitted += (s, a) => { last = (string)list.SelectedItem; Act(e, last); };
        }

        Button MenuButton(XElement e, string text)
        {
            var b = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Text = text, TextImageRelation = TextImageRelation.ImageBeforeText };
            var strip = new ContextMenuStrip();
            b.Click += (s, a) =>
            {
                strip.Items.Clear();
                strip.Items.AddRange(MenuItems(e).ToArray());
                strip.Show(b, new Point(0, b.Height));
            };
            return b;
        }

        // Menu contents are read afresh each time a menu opens, as Office does.
        List<ToolStripItem> MenuItems(XElement e)
        {
            var result = new List<ToolStripItem>();
            if (Kind(e) == "gallery")
            {
                var items = Items(e);
                for (int i = 0; i < items.Count; i++)
                {
                    int k = i;
                    result.Add(new ToolStripMenuItem(items[k].Value, null, (s, a) => Act(e, items[k].Key, k)));
                }
            }
            var children = e.Elements();
            if (Kind(e) == "dynamicMenu")
            {
                var content = Get(e, "getContent") as string;
                children = string.IsNullOrEmpty(content) ? Enumerable.Empty<XElement>() : XElement.Parse(content).Elements();
            }
            foreach (var c in children)
            {
                if (Kind(c) == "item") continue;
                ToolStripItem item;
                switch (Kind(c))
                {
                    case "menuSeparator":
                    case "separator":
                        var title = Str(c, "getTitle", "title");
                        item = string.IsNullOrEmpty(title) ? (ToolStripItem)new ToolStripSeparator() : new ToolStripLabel(title) { Font = new Font(SystemFonts.MenuFont, FontStyle.Bold) };
                        break;
                    case "labelControl":
                        item = new ToolStripLabel(Label(c));
                        break;
                    case "toggleButton":
                    case "checkBox":
                        bool pressed = Pressed(c);
                        item = new ToolStripMenuItem(Label(c), Img(c), (s, a) => Act(c, !pressed)) { Checked = pressed };
                        break;
                    case "menu":
                    case "dynamicMenu":
                    case "gallery":
                        var sub = new ToolStripMenuItem(Label(c), Img(c));
                        sub.DropDownItems.AddRange(MenuItems(c).ToArray());
                        item = sub;
                        break;
                    case "splitButton":
                        var main = c.Elements().FirstOrDefault(x => Kind(x) != "menu");
                        var split = new ToolStripMenuItem(main != null ? Label(main) : Id(c), main != null ? Img(main) : null, (s, a) => { if (main != null) Act(main); });
                        var menu = c.Elements().FirstOrDefault(x => Kind(x) == "menu");
                        if (menu != null) split.DropDownItems.AddRange(MenuItems(menu).ToArray());
                        item = split;
                        break;
                    default:
                        item = new ToolStripMenuItem(Label(c), Img(c), (s, a) => Act(c));
                        break;
                }
                item.Visible = Visible(c);
                item.Enabled = Bool(c, "getEnabled", "enabled", true);
                item.ToolTipText = Str(c, "getScreentip", "screentip");
                result.Add(item);
            }
            return result;
        }

        // onAction (onChange for edit and combo boxes) with the arguments Office passes for the control's kind.
        void Act(XElement e, params object[] extra)
        {
            var cb = Attr(e, Kind(e) == "editBox" || Kind(e) == "comboBox" ? "onChange" : "onAction");
            if (cb == null)
            {
                // For a control with idMso and no onAction, PowerPoint runs its own built-in
                // command; here the click does nothing beyond this log line.
                HostLog.Write("ribbon: " + Kind(e) + " " + Id(e) + " has no callback" + (Attr(e, "idMso") != null ? " (PowerPoint's own command)" : ""));
                return;
            }
            _addIn.Call(cb, new object[] { Ctrl(e) }.Concat(extra).ToArray());
            ActionDone?.Invoke();
        }

        object Get(XElement e, string attr, params object[] extra)
        {
            var cb = Attr(e, attr);
            return cb == null ? null : _addIn.Call(cb, new object[] { Ctrl(e) }.Concat(extra).ToArray());
        }

        RibbonControl Ctrl(XElement e) => new RibbonControl(Id(e), Attr(e, "tag"), _context());

        string Label(XElement e) => Str(e, "getLabel", "label");
        string Caption(XElement e) => Label(e) is var l && l.Length > 0 ? l : Id(e);
        string Text(XElement e) => Get(e, "getText") as string ?? "";
        bool Visible(XElement e) => Bool(e, "getVisible", "visible", true);
        bool Pressed(XElement e) => Get(e, "getPressed") is bool p && p;

        string Str(XElement e, string getter, string attr) => Attr(e, getter) != null ? Get(e, getter) as string ?? "" : Attr(e, attr) ?? "";

        bool Bool(XElement e, string getter, string attr, bool dflt)
        {
            if (Attr(e, getter) != null) return Get(e, getter) is bool b ? b : dflt;
            var s = Attr(e, attr);
            return s == null ? dflt : s == "true" || s == "1";
        }

        Image Img(XElement e)
        {
            var pic = Attr(e, "getImage") != null ? Get(e, "getImage")
                : Attr(e, "image") != null && Attr(_root, "loadImage") != null ? _addIn.Call(Attr(_root, "loadImage"), Attr(e, "image")) : null;
            // Every image is scaled to 16×16 here, even for size="large", where PowerPoint shows a
            // 32×32 image.
            return pic is Image img ? new Bitmap(img, 16, 16) : null;
        }

        // Static <item>s, then getItemCount items (getItemID / getItemLabel).
        List<KeyValuePair<string, string>> Items(XElement e)
        {
            // Item images, whether a static item's image or getItemImage, are never read here, so
            // dropdowns and galleries list text only; PowerPoint shows those images beside each
            // item.
            var items = e.Elements().Where(i => Kind(i) == "item")
                .Select(i => new KeyValuePair<string, string>(Attr(i, "id"), Attr(i, "label") ?? Attr(i, "id"))).ToList();
            if (Attr(e, "getItemCount") == null) return items;
            int n = Convert.ToInt32(Get(e, "getItemCount") ?? 0);
            for (int i = 0; i < n; i++)
            {
                var id = Attr(e, "getItemID") != null ? Get(e, "getItemID", i) as string : null;
                var label = Attr(e, "getItemLabel") != null ? Get(e, "getItemLabel", i) as string : null;
                items.Add(new KeyValuePair<string, string>(id ?? "item" + i, label ?? id ?? ""));
            }
            return items;
        }

        int Selected(XElement e, List<KeyValuePair<string, string>> items)
        {
            if (Attr(e, "getSelectedItemIndex") != null) return Convert.ToInt32(Get(e, "getSelectedItemIndex") ?? -1);
            if (Attr(e, "getSelectedItemID") != null) { var id = Get(e, "getSelectedItemID") as string; return items.FindIndex(i => i.Key == id); }
            return -1;
        }

        int Width(XElement e)
        {
            var s = Attr(e, "sizeString");
            return s == null ? 100 : TextRenderer.MeasureText(s, SystemFonts.DefaultFont).Width + 24;
        }

        Control Pair(XElement e, Control field)
        {
            var pair = Flow();
            var label = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            pair.Controls.Add(label);
            pair.Controls.Add(field);
            Register(e, () => label.Text = Label(e));
            return pair;
        }

        // A group's controls in rows of at most 440 pixels (FlowLayoutPanel does not size itself when it wraps, under Mono).
        void Wrap(Control p)
        {
            int x = 0, y = 0, rowH = 0, maxW = 0;
            foreach (Control c in p.Controls)
            {
                if (_hidden.Contains(c)) continue;
                if (x > 0 && x + c.Width > 440) { x = 0; y += rowH; rowH = 0; }
                c.Location = new Point(x + 1, y + 1);
                x += c.Width + 2;
                rowH = Math.Max(rowH, c.Height + 2);
                maxW = Math.Max(maxW, x);
            }
            var size = new Size(maxW, y + rowH);
            if (p.Size != size) p.Size = size;
        }

        static FlowLayoutPanel Flow() => new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };

        static string Kind(XElement e) => e.Name.LocalName;
        static string Id(XElement e) => Attr(e, "id") ?? Attr(e, "idQ") ?? Attr(e, "idMso") ?? "";
        static string Attr(XElement e, string attr) => (string)e.Attribute(attr);
    }
}
