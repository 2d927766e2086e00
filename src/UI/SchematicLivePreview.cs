/*
 * Turns a settings dialog into a two-column window with the settings on the left and a live
 * preview of a source image on the right, keeping any OK/Cancel button row at the bottom.
 * Value-change events from the settings controls restart a 140 ms timer. When the timer fires, the
 * source file is read again, shrunk so its longest edge is at most 1600, passed to the caller's
 * render callback, and the result is shown. A weak table maps each attached form to its debounce
 * trigger, so RequestRefresh can queue a refresh from outside the form. A separate in-place loupe
 * routine enlarges the image centre and can blend it in through a soft-edged circular mask.
 */
using System;
using System.IO;
using System.Windows.Forms;
using OpenCvSharp;
using EVNERIA.Services.Schematic;

namespace EVNERIA.UI
{
    /// <summary>高质量原理图的实时预览（走 <see cref="SchematicPictureIo.ReadForProcess"/> 高清底片）。</summary>
    internal static class SchematicLivePreview
    {
        /// <summary>把 Form 的内容改成「左侧设置 + 右侧预览」，并绑定实时刷新。</summary>
        internal static void Attach(Form form, string sourcePng, Action<Mat> render)
        {
            // A null argument, or a source path that is empty or missing on disk, leaves the form
            // unchanged.
            if (form == null || string.IsNullOrEmpty(sourcePng) || !File.Exists(sourcePng) || render == null)
                return;

            // The form's last control is treated as the existing settings content; a form with no
            // controls is left as it is.
            Control mountRoot = null;
            if (form.Controls.Count > 0)
                mountRoot = form.Controls[form.Controls.Count - 1];
            if (mountRoot == null)
                return;

            // The old content is detached first so it can be re-parented into the left column.
            // Form scrolling is turned off so the new split fills the client area instead of
            // scrolling.
            form.Controls.Remove(mountRoot);
            form.AutoScroll = false;

            form.MinimumSize = new System.Drawing.Size(1000, 640);
            // The client area grows to at least 1080×700, but a larger existing size is kept.
            form.ClientSize = new System.Drawing.Size(Math.Max(1080, form.ClientSize.Width), Math.Max(700, form.ClientSize.Height));

            // A table root with at least three rows and a percent-sized row is kept whole and
            // docked to fill. Any other root has its children restacked into a new column. The
            // left column is 480 wide for the first case and 440 for the second.
            bool useScrollLeft = IsFillLayoutRoot(mountRoot);
            int leftW = useScrollLeft ? 480 : 440;

            Control okBar = null;
            Control settingsHost;
            if (useScrollLeft)
            {
                // In this case neither the root nor leftScroll scrolls, so the table's own percent
                // row absorbs the height. Auto-size labels wrap at 480 - 36 = 444.
                if (mountRoot is ScrollableControl sc)
                    sc.AutoScroll = false;
                mountRoot.Dock = DockStyle.Fill;
                FitLabelWrap(mountRoot, leftW - 36);
                settingsHost = mountRoot;
            }
            else
            {
                // The button bar is pulled out before restacking so it lands in the bottom row
                // rather than the column. The old root, with anything still left inside it, is
                // then disposed, and any disposal error is ignored.
                okBar = TryExtractOkCancelBar(mountRoot);
                settingsHost = RebuildStackLeftColumn(mountRoot, leftW - 28);
                try { mountRoot.Dispose(); } catch { }
            }

            var livePreview = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = System.Drawing.Color.FromArgb(248, 248, 250),
                Margin = Padding.Empty,
            };
            var status = new Label
            {
                AutoSize = true,
                Text = "调整参数后自动刷新",
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 6, 0, 0)
            };
            var previewHeader = UiTheme.CreateSectionTitle("实时预览");
            // The header and status rows size to their content, and the picture takes all
            // remaining height. Zoom mode keeps the image's aspect ratio.
            var previewLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12),
            };
            previewLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            previewLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            previewLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            previewLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            previewLayout.Controls.Add(previewHeader, 0, 0);
            previewLayout.Controls.Add(livePreview, 0, 1);
            previewLayout.Controls.Add(status, 0, 2);

            var previewCard = UiTheme.CreateModernCard(interactive: true);
            previewCard.AutoSize = false;
            previewCard.Dock = DockStyle.Fill;
            previewCard.Margin = new Padding(10, 0, 0, 0);
            previewCard.Padding = Padding.Empty;
            previewCard.Controls.Add(previewLayout);

            // The left column scrolls only for the restacked layout; for a fill root it is off.
            var leftScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = !useScrollLeft,
                Padding = new Padding(0, 0, 8, 0)
            };
            leftScroll.Controls.Add(settingsHost);

            // The left column has a fixed width of leftW and the preview card takes the rest.
            // Bottom padding shrinks to 4 when a button bar sits below.
            var split = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(12, 12, 12, okBar == null ? 12 : 4),
                BackColor = System.Drawing.SystemColors.Window,
            };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, leftW));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            split.Controls.Add(leftScroll, 0, 0);
            split.Controls.Add(previewCard, 1, 0);

            if (okBar != null)
            {
                okBar.Dock = DockStyle.Fill;
                okBar.Padding = new Padding(12, 8, 16, 12);
                // Two rows: the split takes all remaining height and the button bar gets an
                // auto-sized row under it.
                var bottom = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    BackColor = System.Drawing.SystemColors.Window,
                };
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                bottom.Controls.Add(split, 0, 0);
                bottom.Controls.Add(okBar, 0, 1);
                form.Controls.Add(bottom);
            }
            else
                form.Controls.Add(split);

            // This is the WinForms timer, so Tick runs on the UI thread. The rendering flag stops
            // Refresh from running again while a render is in progress.
            var timer = new Timer { Interval = 140 };
            bool rendering = false;

            // Each call reads the source file again, so render always starts from fresh pixels and
            // earlier renders never build up.
            void Refresh()
            {
                // Skips when a render is already running or the form has been disposed.
                if (rendering || form.IsDisposed)
                    return;
                rendering = true;
                status.Text = "正在刷新…";
                try
                {
                    Mat hiBgr = null;
                    try
                    {
                        // Both images returned by ReadForProcess are owned here. srcBgr is
                        // disposed by the using block, and hiBgr by the outer finally, even on an
                        // early return.
                        using (Mat srcBgr = SchematicPictureIo.ReadForProcess(sourcePng, out hiBgr))
                        {
                            // An unreadable image returns early, so the success text below is
                            // skipped; the finally blocks still dispose hiBgr and clear the flag.
                            if (srcBgr == null || srcBgr.Empty())
                            {
                                status.Text = "无法读取预览图";
                                return;
                            }

                            Mat workFull = srcBgr;
                            Mat workHalf = hiBgr;
                            Mat shrinkFull = null, shrinkHalf = null;
                            try
                            {
                                const int maxEdge = 1600;
                                int edge = Math.Max(srcBgr.Width, srcBgr.Height);
                                // Example: a 4000×2500 source gives scale 0.4, so 1600×1000. hiBgr
                                // is resized to that same 1600×1000, whatever its own size is.
                                if (edge > maxEdge)
                                {
                                    double scale = maxEdge / (double)edge;
                                    int nw = Math.Max(1, (int)Math.Round(srcBgr.Width * scale));
                                    int nh = Math.Max(1, (int)Math.Round(srcBgr.Height * scale));
                                    shrinkFull = new Mat();
                                    Cv2.Resize(srcBgr, shrinkFull, new Size(nw, nh), 0, 0, InterpolationFlags.Area);
                                    workFull = shrinkFull;
                                    if (hiBgr != null && !hiBgr.Empty())
                                    {
                                        shrinkHalf = new Mat();
                                        Cv2.Resize(hiBgr, shrinkHalf, new Size(nw, nh), 0, 0, InterpolationFlags.Area);
                                        workHalf = shrinkHalf;
                                    }
                                }

                                // render gets only the full working image and may change it in
                                // place. workHalf goes only to the bitmap conversion.
                                render(workFull);
                                System.Drawing.Bitmap preview = SchematicPictureIo.MatToPreviewBitmap(workFull, workHalf);
                                // A null bitmap leaves the previous preview on screen.
                                if (preview != null)
                                {
                                    // The new image is assigned before the old one is disposed, so
                                    // the PictureBox never holds a disposed bitmap.
                                    var old = livePreview.Image;
                                    livePreview.Image = preview;
                                    old?.Dispose();
                                }
                            }
                            finally
                            {
                                // Only the shrunk copies are released here; the originals have
                                // their own owners above.
                                shrinkFull?.Dispose();
                                shrinkHalf?.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        hiBgr?.Dispose();
                    }
                    status.Text = "实时预览（处理走底片高清；预览最长边≤1600 加速）";
                }
                catch
                {
                    // Any exception from reading, rendering or converting only changes the status
                    // text; nothing is rethrown.
                    status.Text = "预览失败；参数仍可正常应用";
                }
                finally
                {
                    rendering = false;
                }
            }

            // Debounce: each change restarts the 140 ms countdown, so a burst of edits gives one
            // refresh 140 ms after the last edit.
            EventHandler queue = (_, __) =>
            {
                timer.Stop();
                timer.Start();
            };
            timer.Tick += (_, __) =>
            {
                // The timer is stopped first so it fires once per queued change instead of
                // repeating.
                timer.Stop();
                Refresh();
            };

            HookValueChanges(settingsHost, queue);

            // ConditionalWeakTable.Add throws if the key already exists, so the old entry is
            // removed first. Attaching the same form again replaces its trigger.
            RefreshMap.Remove(form);
            RefreshMap.Add(form, () => queue(null, EventArgs.Empty));

            // The first render runs right away when the form is shown, without the debounce delay.
            form.Shown += (_, __) => Refresh();
            // On close the timer is stopped and disposed, the table entry is dropped, and the last
            // preview bitmap is released.
            form.FormClosed += (_, __) =>
            {
                timer.Stop();
                timer.Dispose();
                RefreshMap.Remove(form);
                var oldPreview = livePreview.Image;
                livePreview.Image = null;
                oldPreview?.Dispose();
            };
        }

        /// <summary>外部请求重算预览。</summary>
        internal static void RequestRefresh(Form form)
        {
            // Forms that were never attached are ignored. The refresh goes through the same
            // debounce as user edits, so it is not immediate.
            if (form != null && RefreshMap.TryGetValue(form, out var action) && action != null)
                action();
        }

        /// <summary>
        /// Weak keys mean an entry does not keep its form alive once nothing else references it.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Form, System.Action> RefreshMap =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Form, System.Action>();

        /// <summary>放大镜的就地预览（无 Form，直接在传入 Mat 上铺放大）。</summary>
        internal static void ApplyLoupePreviewInPlace(Mat bgr, float zoom, float roiFraction, bool circular)
        {
            if (bgr == null || bgr.Empty())
                return;
            // Zoom is clamped to [1.1, 8] and the ROI fraction to [0.08, 0.8].
            zoom = Math.Max(1.1f, Math.Min(8f, zoom));
            roiFraction = Math.Max(0.08f, Math.Min(0.8f, roiFraction));
            int w = bgr.Width, h = bgr.Height;
            int minEdge = Math.Min(w, h);
            // A centred square of side min(w,h)·fraction/zoom is cropped, at least 8 and at most
            // the shorter edge. Example: 1000×800 with fraction 0.5 and zoom 2 gives side 200 at
            // (400, 300).
            int roi = Math.Max(8, (int)Math.Round(minEdge * roiFraction / zoom));
            roi = Math.Min(roi, Math.Min(w, h));
            int x0 = (w - roi) / 2, y0 = (h - roi) / 2;

            // crop is a view into bgr. snapshot keeps the original pixels, because the circular
            // blend needs them after bgr is overwritten.
            using (Mat crop = new Mat(bgr, new Rect(x0, y0, roi, roi)))
            using (Mat zoomed = new Mat())
            using (Mat snapshot = bgr.Clone())
            {
                // The square crop is stretched to the full w×h, so non-square images are scaled
                // unevenly.
                Cv2.Resize(crop, zoomed, new Size(w, h), 0, 0, InterpolationFlags.Cubic);
                if (!circular)
                {
                    // Without a circle, the whole image is replaced by the enlarged crop.
                    zoomed.CopyTo(bgr);
                    return;
                }
                using (Mat mask = new Mat(h, w, MatType.CV_8UC1, Scalar.All(0)))
                {
                    // The radius is half the shorter edge minus 4, with a floor of 8. Example:
                    // height 800 gives 396.
                    int r = Math.Max(8, Math.Min(w, h) / 2 - 4);
                    Cv2.Circle(mask, new OpenCvSharp.Point(w / 2, h / 2), r, Scalar.All(255), -1, LineTypes.AntiAlias);
                    // A Gaussian blur with sigma 2.5 softens the circle's edge, so the zoomed area
                    // fades into the original.
                    Cv2.GaussianBlur(mask, mask, new Size(0, 0), 2.5, 0, BorderTypes.Reflect101);
                    using (Mat maskF = new Mat())
                    using (Mat invF = new Mat())
                    using (Mat zF = new Mat())
                    using (Mat snapF = new Mat())
                    using (Mat maskN = new Mat())
                    {
                        // The mask is scaled to 0..1 floats and expanded to three channels, and
                        // invF is 1 - mask.
                        mask.ConvertTo(maskF, MatType.CV_32FC1, 1.0 / 255.0);
                        Cv2.CvtColor(maskF, maskN, ColorConversionCodes.GRAY2BGR);
                        Cv2.Subtract(new Scalar(1, 1, 1), maskN, invF);

                        zoomed.ConvertTo(zF, MatType.CV_32FC3, 1.0);
                        snapshot.ConvertTo(snapF, MatType.CV_32FC3, 1.0);
                        // Each pixel becomes zoomed·mask + original·(1 - mask), computed in float,
                        // then converted back to 8-bit.
                        Cv2.Multiply(zF, maskN, zF);
                        Cv2.Multiply(snapF, invF, snapF);
                        Cv2.Add(zF, snapF, zF);
                        zF.ConvertTo(bgr, MatType.CV_8UC3, 1.0);
                    }
                }
            }
        }

        // ---------- 左侧排版 ----------
        private static Control RebuildStackLeftColumn(Control mountRoot, int contentWidth)
        {
            // The width floor is 240. The first top-down flow panel found depth-first, which may
            // be the root itself, supplies the children; if none is found, the root's own children
            // are used.
            contentWidth = Math.Max(240, contentWidth);
            Control stackRoot = FindTopDownStack(mountRoot) ?? mountRoot;
            var children = new System.Collections.Generic.List<Control>();
            // Removing index 0 each time keeps the controls in their original order.
            while (stackRoot.Controls.Count > 0)
            {
                Control c = stackRoot.Controls[0];
                stackRoot.Controls.RemoveAt(0);
                children.Add(c);
            }

            // The host stacks its children vertically without wrapping, keeps a fixed width and
            // grows in height to fit them.
            var host = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Width = contentWidth,
                Padding = new Padding(4, 4, 4, 8),
                Margin = Padding.Empty,
            };

            foreach (Control c in children)
            {
                c.Dock = DockStyle.None;
                c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                c.Margin = new Padding(0, 0, 0, 10);
                // Children get the content width minus the host's 4 + 4 horizontal padding.
                // Example: 412 leaves 404.
                PrepareMovedChild(c, contentWidth - host.Padding.Horizontal);
                host.Controls.Add(c);
            }

            return host;
        }

        private static void PrepareMovedChild(Control c, int width)
        {
            // The width floor is 200. A MaximumSize height of 0 leaves the height unlimited, so
            // only the width is capped and labels and checkboxes wrap.
            width = Math.Max(200, width);
            if (c is Label lb)
            {
                lb.AutoSize = true;
                lb.MaximumSize = new System.Drawing.Size(width, 0);
                return;
            }
            if (c is CheckBox cb)
            {
                cb.AutoSize = true;
                cb.MaximumSize = new System.Drawing.Size(width, 0);
                return;
            }
            if (c is TableLayoutPanel tlp)
            {
                tlp.Dock = DockStyle.None;
                tlp.AutoSize = true;
                tlp.Width = width;
                tlp.MaximumSize = new System.Drawing.Size(width, 0);
                // Percent columns are each set to 100, and absolute columns wider than 130 are cut
                // to 110. Other column types are left as they are.
                for (int i = 0; i < tlp.ColumnStyles.Count; i++)
                {
                    ColumnStyle st = tlp.ColumnStyles[i];
                    if (st.SizeType == SizeType.Percent)
                    {
                        st.SizeType = SizeType.Percent;
                        st.Width = 100f;
                    }
                    else if (st.SizeType == SizeType.Absolute && st.Width > 130)
                        st.Width = 110;
                }
                return;
            }
            // This branch covers plain panels only; the two layout panel types have their own
            // branches.
            if (c is Panel pn && !(pn is TableLayoutPanel) && !(pn is FlowLayoutPanel))
            {
                pn.Dock = DockStyle.None;
                pn.AutoSize = true;
                pn.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                pn.Width = width;
                pn.MaximumSize = new System.Drawing.Size(width, 0);
                FitLabelWrap(pn, width - 8);
                return;
            }
            if (c is FlowLayoutPanel fl)
            {
                // A top-down flow stays unwrapped, while a flow in any other direction wraps
                // within the column width.
                fl.WrapContents = fl.FlowDirection != FlowDirection.TopDown;
                fl.Width = width;
                fl.MaximumSize = new System.Drawing.Size(width, 0);
            }
        }

        private static FlowLayoutPanel FindTopDownStack(Control root)
        {
            // Depth-first search that returns the first match in control order, or null.
            if (root is FlowLayoutPanel f && f.FlowDirection == FlowDirection.TopDown)
                return f;
            foreach (Control c in root.Controls)
            {
                FlowLayoutPanel hit = FindTopDownStack(c);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        private static bool IsFillLayoutRoot(Control root)
        {
            // Only the RowStyles present are checked, and there may be fewer of them than
            // RowCount.
            if (!(root is TableLayoutPanel t) || t.RowCount < 3)
                return false;
            for (int i = 0; i < t.RowStyles.Count; i++)
            {
                if (t.RowStyles[i].SizeType == SizeType.Percent)
                    return true;
            }
            return false;
        }

        private static Control TryExtractOkCancelBar(Control root)
        {
            // Returns null when no bar is found or the bar has no parent. The detached mount root
            // itself has no parent, so it is never returned.
            FlowLayoutPanel bar = FindOkCancelBar(root);
            if (bar?.Parent == null)
                return null;
            bar.Parent.Controls.Remove(bar);
            bar.Dock = DockStyle.None;
            bar.AutoSize = true;
            bar.WrapContents = false;
            // Right-to-left flow with auto-size keeps the buttons together at the right edge of
            // the bottom row.
            bar.FlowDirection = FlowDirection.RightToLeft;
            bar.MaximumSize = System.Drawing.Size.Empty;
            return bar;
        }

        private static FlowLayoutPanel FindOkCancelBar(Control root)
        {
            if (root == null)
                return null;
            // A bar is a right-to-left flow panel whose direct children include a dialog button.
            if (root is FlowLayoutPanel flow && flow.FlowDirection == FlowDirection.RightToLeft && ContainsDialogButton(flow))
                return flow;
            foreach (Control c in root.Controls)
            {
                FlowLayoutPanel hit = FindOkCancelBar(c);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        /// <summary>
        /// Only direct children are checked. A button matches by an OK or Cancel DialogResult, or
        /// by one of the four listed captions.
        /// </summary>
        private static bool ContainsDialogButton(Control root)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button b)
                {
                    if (b.DialogResult == DialogResult.OK || b.DialogResult == DialogResult.Cancel ||
                        b.Text == "确定" || b.Text == "取消" || b.Text == "应用" || b.Text == "生成")
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every auto-size label in the subtree is capped at maxWidth, with a floor of 80, so it
        /// wraps.
        /// </summary>
        private static void FitLabelWrap(Control root, int maxWidth)
        {
            if (root == null)
                return;
            if (root is Label lb && lb.AutoSize)
                lb.MaximumSize = new System.Drawing.Size(Math.Max(80, maxWidth), 0);
            foreach (Control c in root.Controls)
                FitLabelWrap(c, maxWidth);
        }

        private static void HookValueChanges(Control root, EventHandler handler)
        {
            if (root == null) return;
            // Subscribes the shared handler to the value event of each supported control type. The
            // recursion below still visits the children of a control that matched.
            if (root is NumericUpDown nud) nud.ValueChanged += handler;
            else if (root is TrackBar tb) tb.ValueChanged += handler;
            else if (root is UiModernSlider ms) ms.ValueChanged += handler;
            else if (root is ComboBox cb) cb.SelectedIndexChanged += handler;
            else if (root is CheckBox chk) chk.CheckedChanged += handler;
            else if (root is RadioButton rb) rb.CheckedChanged += handler;
            foreach (Control c in root.Controls)
                HookValueChanges(c, handler);
        }
    }
}
