// Stand-in host (plays PowerPoint): the window with the add-in's ribbon, PowerPoint's own commands, the slide and its shapes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using PpApplication = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using View = System.Windows.Forms.View;

namespace PowerPointHost
{
    public sealed class HostForm : Form
    {
        readonly PpApplication _app = new PpApplication();
        readonly Queue<string> _clicks;
        readonly bool _exitAfter;
        readonly SplitContainer _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        readonly PictureBox _picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Gray };
        readonly ListView _shapes = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        readonly ToolStripLabel _slideLabel = new ToolStripLabel();
        readonly string _exportPath = Path.Combine(Path.GetTempPath(), "PowerPointHost-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".png");
        List<Shape> _rows = new List<Shape>();
        AddInLoader _addIn;
        RibbonHost _ribbon;
        bool _syncing, _refreshPosted, _selectPosted;

        public HostForm(Queue<string> clicks, bool exitAfter)
        {
            _clicks = clicks;
            _exitAfter = exitAfter;
            Text = "PowerPoint (stand-in host)";
            Size = new Size(1280, 860);

            var pres = _app.Presentations.Add(MsoTriState.msoTrue);
            pres.PageSetup.SlideWidth = 960;
            pres.PageSetup.SlideHeight = 540;
            pres.Slides.Add(1, PpSlideLayout.ppLayoutBlank);
            _app.WindowSelectionChange += sel => SyncSelection();
            _app.SlideSelectionChanged += range => RefreshLater();

            foreach (var c in new[] { "Name", "Type", "Left", "Top", "Width", "Height", "Rotation", "Fill", "Text", "3D rotation X/Y/Z" })
                _shapes.Columns.Add(c, c == "Text" || c == "Name" ? 130 : 70);
            // One selection change per click, as PowerPoint raises it, not one per row the list changes.
            _shapes.SelectedIndexChanged += (s, e) =>
            {
                if (_syncing || _selectPosted) return;
                _selectPosted = true;
                BeginInvoke((Action)(() => { _selectPosted = false; SelectFromList(); }));
            };
            var body = new SplitContainer { Dock = DockStyle.Fill };
            body.Panel1.Controls.Add(_picture);
            body.Panel2.Controls.Add(_shapes);
            _split.Panel2.Controls.Add(body);
            Controls.Add(_split);
            Controls.Add(Commands());
            Load += (s, e) => { body.SplitterDistance = Width * 3 / 5; _split.SplitterDistance = 240; };
        }

        // PowerPoint's own commands, as on its Home and Insert tabs.
        ToolStrip Commands()
        {
            // Only a few of PowerPoint's own commands are offered: three shape kinds, a text box,
            // a line, a picture, new and deleted slides, paging and select all.
            var bar = new ToolStrip { Dock = DockStyle.Top };
            var shape = new ToolStripDropDownButton("Shape");
            foreach (var t in new[] { MsoAutoShapeType.msoShapeRectangle, MsoAutoShapeType.msoShapeOval, MsoAutoShapeType.msoShapeRightArrow })
                shape.DropDownItems.Add(t.ToString().Substring(8), null, (s, e) => Insert(() => Slide.Shapes.AddShape(t, 380, 200, 200, 140)));
            bar.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripButton("Picture...", null, (s, e) => InsertPicture()),
                shape,
                new ToolStripButton("Text box", null, (s, e) => Insert(() =>
                {
                    // The new text box gets the text "Text" at once, where PowerPoint's command
                    // leaves a new text box empty with the cursor in it.
                    var box = Slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 380, 240, 200, 40);
                    box.TextFrame.TextRange.Text = "Text";
                    return box;
                })),
                new ToolStripButton("Line", null, (s, e) => Insert(() => Slide.Shapes.AddLine(380, 270, 580, 270))),
                new ToolStripSeparator(),
                new ToolStripButton("New slide", null, (s, e) => Command(() => _app.ActivePresentation.Slides.Add(Slide.SlideIndex + 1, PpSlideLayout.ppLayoutBlank).Select())),
                new ToolStripButton("Delete slide", null, (s, e) => Command(() => { if (_app.ActivePresentation.Slides.Count > 1) Slide.Delete(); })),
                new ToolStripButton("<", null, (s, e) => GoTo(-1)),
                _slideLabel,
                new ToolStripButton(">", null, (s, e) => GoTo(1)),
                new ToolStripSeparator(),
                new ToolStripButton("Select all", null, (s, e) => Command(() => Slide.Shapes.SelectAll())),
            });
            return bar;
        }

        Slide Slide => (Slide)_app.ActiveWindow.View.Slide;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _app.HWND = Handle.ToInt32();
            _app.ActiveWindow.HWND = _picture.Handle.ToInt32();
            _app.ActiveWindow.ScreenMapping = ToScreen;
            try
            {
                _addIn = AddInLoader.Load(_app);
                _ribbon = new RibbonHost(_addIn, () => _app.ActiveWindow);
                _ribbon.ActionDone += RefreshLater;
                _split.Panel1.Controls.Add(_ribbon.Tabs);
                _ribbon.Build(_addIn.RibbonXml);
            }
            catch (Exception ex)
            {
                HostLog.Error("loading the add-in", ex);
                _split.Panel1.Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = Color.DarkRed, Text = "The add-in could not be loaded: " + ex.Message + "\nSee " + HostLog.FilePath + "." });
            }
            RefreshView();
            new ScriptRunner(this, _ribbon, _clicks, _exitAfter).Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing runs the add-in's shutdown and ends without asking to save the presentation,
            // as PowerPoint would for unsaved changes.
            _addIn?.Shutdown();
            try { File.Delete(_exportPath); } catch (IOException) { }
            base.OnFormClosing(e);
        }

        // Where a slide point is drawn on screen inside the zoomed picture.
        int ToScreen(float points, bool horizontal)
        {
            var page = _app.ActivePresentation.PageSetup;
            float scale = Math.Min(_picture.Width / page.SlideWidth, _picture.Height / page.SlideHeight);
            var origin = _picture.PointToScreen(new Point((int)(_picture.Width - page.SlideWidth * scale) / 2, (int)(_picture.Height - page.SlideHeight * scale) / 2));
            return (horizontal ? origin.X : origin.Y) + (int)Math.Round(points * scale);
        }

        void Command(Action action)
        {
            try { action(); }
            catch (Exception ex) { HostLog.Error("PowerPoint command", ex); }
            RefreshView();
        }

        void Insert(Func<Shape> add) => Command(() => add().Select());

        void InsertPicture()
        {
            using (var dlg = new OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*" })
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    Insert(() =>
                    {
                        var pic = Slide.Shapes.AddPicture(dlg.FileName, MsoTriState.msoFalse, MsoTriState.msoTrue, 0, 0);
                        var page = _app.ActivePresentation.PageSetup;
                        pic.Left = (page.SlideWidth - pic.Width) / 2;
                        pic.Top = (page.SlideHeight - pic.Height) / 2;
                        return pic;
                    });
        }

        void GoTo(int step)
        {
            int i = Slide.SlideIndex + step;
            if (i >= 1 && i <= _app.ActivePresentation.Slides.Count) Command(() => _app.ActivePresentation.Slides[i].Select());
        }

        void RefreshLater()
        {
            if (_refreshPosted) return;
            _refreshPosted = true;
            BeginInvoke((Action)(() => { _refreshPosted = false; RefreshView(); }));
        }

        // The slide as Slide.Export draws it, and one row per shape.
        void RefreshView()
        {
            try
            {
                var slide = Slide;
                _slideLabel.Text = "Slide " + slide.SlideIndex + " / " + _app.ActivePresentation.Slides.Count;
                // The slide is redrawn only as a 960-pixel-wide PNG through Slide.Export after a
                // command, a slide change or a ribbon action, so a change made by any other path
                // shows only at the next refresh, unlike PowerPoint's live drawing.
                slide.Export(_exportPath, "PNG", 960);
                var old = _picture.Image;
                _picture.Image = new Bitmap(new MemoryStream(File.ReadAllBytes(_exportPath)));
                old?.Dispose();
                _syncing = true;
                _shapes.BeginUpdate();
                _shapes.Items.Clear();
                _rows = slide.Shapes.Cast<Shape>().ToList();
                foreach (var s in _rows)
                    _shapes.Items.Add(new ListViewItem(new[]
                    {
                        s.Name, s.Type.ToString().Replace("mso", ""), N(s.Left), N(s.Top), N(s.Width), N(s.Height), N(s.Rotation),
                        Try(() => s.Fill.Visible == MsoTriState.msoTrue ? "#" + s.Fill.ForeColor.RGB.ToString("X6") : "none"),
                        Try(() => s.HasTextFrame == MsoTriState.msoTrue ? s.TextFrame.TextRange.Text : ""),
                        Try(() => N(s.ThreeD.RotationX) + " / " + N(s.ThreeD.RotationY) + " / " + N(s.ThreeD.RotationZ)),
                    }));
                _shapes.EndUpdate();
                _syncing = false;
                SyncSelection();
            }
            catch (Exception ex)
            {
                _syncing = false;
                HostLog.Error("showing the slide", ex);
            }
        }

        // The window's selection shown in the list (PowerPoint raised WindowSelectionChange).
        void SyncSelection()
        {
            if (_syncing) return;
            _syncing = true;
            try
            {
                var sel = _app.ActiveWindow.Selection;
                var chosen = sel.Type == PpSelectionType.ppSelectionShapes || sel.Type == PpSelectionType.ppSelectionText
                    ? sel.ShapeRange.Cast<Shape>().ToList() : new List<Shape>();
                if (chosen.Any(s => !_rows.Contains(s))) RefreshLater();
                for (int i = 0; i < _rows.Count; i++)
                {
                    // Coloured too: Mono hardly marks the selected rows of a list without focus.
                    bool on = chosen.Contains(_rows[i]);
                    _shapes.Items[i].Selected = on;
                    _shapes.Items[i].BackColor = on ? SystemColors.Highlight : SystemColors.Window;
                    _shapes.Items[i].ForeColor = on ? SystemColors.HighlightText : SystemColors.WindowText;
                }
            }
            catch (Exception ex) { HostLog.Error("showing the selection", ex); }
            finally { _syncing = false; }
        }

        // The list's selection made the window's, as a click on the slide would.
        void SelectFromList()
        {
            if (_syncing) return;
            _syncing = true;
            try
            {
                var chosen = _shapes.SelectedIndices.Cast<int>().Select(i => _rows[i]).ToList();
                if (chosen.Count == 0) _app.ActiveWindow.Selection.Unselect();
                else _app.ActiveWindow.Selection.SelectShapes(chosen, true);
            }
            catch (Exception ex) { HostLog.Error("selecting", ex); }
            finally { _syncing = false; }
        }

        static string N(float v) => v.ToString("0.#");

        static string Try(Func<string> read)
        {
            try { return read(); } catch (Exception ex) { return ex.GetType().Name; }
        }
    }
}
