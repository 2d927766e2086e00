/*
 * Turns a picture selected on a PowerPoint slide into editable slide content by sending it to an
 * OpenAI-compatible vision model. Run checks for an API key, finds the selected picture and its
 * slide, exports the picture to a temporary PNG and runs the analyzer inside a progress dialog.
 * The returned analysis picks the output. A ring layout or a schematic with elements is rebuilt as
 * shapes. Panels are cropped into separate pictures by SplitPanelsToSlide. Anything else raises an
 * error. The exported PNG and every panel crop are deleted in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Schematic;
using EVNERIA.UI;

namespace EVNERIA.Services.Ai
{
    /// <summary>
    /// 文献图 → ① OpenAI 兼容大模型视觉分析 ② 读布局 JSON ③ 在 PPT 切分多联子图或重建示意图。
    /// </summary>
    internal static partial class LiteratureFigureToPptService
    {
        /// <summary>
        /// Office tri-state values, where true is -1 rather than 1; AddPicture below uses them for
        /// LinkToFile=false and SaveWithDocument=true.
        /// </summary>
        private const int MsoFalse = 0;
        private const int MsoTrue = -1;
        private const int MsoShapeRectangle = 1;
        private const int MsoShapeRoundedRectangle = 5;
        private const int MsoTextOrientationHorizontal = 1;
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
        private const int MaxImageEdgePx = 768;

        internal static void ShowSettingsDialog(IWin32Window owner = null)
        {
            using (var dlg = new AiSettingsForm())
                OfficeModalHelper.ShowDialog(dlg, owner);
        }

        internal static string Run(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null) throw new ArgumentNullException("app");

            if (!AiSettingsStore.HasApiKey())
            {
                if (MessageBox.Show("尚未配置大模型 API Key。是否现在打开 AI 设置？", ProductBrand.Caption("文献图"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    ShowSettingsDialog();
                // Checked again because the user may answer No or close the settings dialog
                // without entering a key.
                if (!AiSettingsStore.HasApiKey())
                    throw new InvalidOperationException("请先在「AI 设置」中填写 API Key（或设置环境变量 EVNERIA_AI_API_KEY / OPENAI_API_KEY）。");
            }

            var picShape = TryGetSelectedPicture(app);
            if (picShape == null)
                throw new InvalidOperationException("请先选中一张文献图（图片对象）。");

            // Falls back to the active window's slide; the `as` cast gives null when the view is
            // not a slide view, which leads to the error below.
            var slide = ShapePictureHelper.TryGetSlideFromShape(picShape)
                        ?? app.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
                throw new InvalidOperationException("无法定位当前幻灯片。");

            // Declared outside the try so the finally block can remove the exported PNG.
            string fullPath = null;
            try
            {
                string mime;
                fullPath = SchematicPictureIo.ExportPng(picShape);
                // The mime type is set by PrepareImageForApi and sent with the bytes.
                var imageBytes = PrepareImageForApi(fullPath, out mime);

                var cfg = AiSettingsStore.Load();
                var key = AiSettingsStore.TryGetApiKey();

                LiteratureFigureAnalysis analysis;
                using (var dlg = new LiteratureFigureProgressForm())
                {
                    dlg.SetStatusSafe("正在调用视觉模型…\n超时 " + cfg.TimeoutSeconds + " 秒，推理模型可能需要 1–4 分钟");
                    // The token passed in lets the dialog cancel the analysis; a new client is
                    // created and disposed for each run.
                    dlg.RunWork(token =>
                    {
                        using (var client = new OpenAiCompatibleChatClient(cfg, key))
                            return LiteratureFigureAnalyzer.Analyze(client, imageBytes, mime, token);
                    });
                    var raw = dlg.Result as LiteratureFigureAnalysis;
                    // A cancelled run becomes a plain message, any other stored error is rethrown,
                    // and a run that ends with no result and no error gets a generic message.
                    if (!dlg.CompletedOk || raw == null)
                    {
                        if (dlg.Error is OperationCanceledException)
                            throw new InvalidOperationException("已取消文献图分析。");
                        if (dlg.Error != null) throw dlg.Error;
                        throw new InvalidOperationException("文献图分析未完成。");
                    }
                    analysis = raw;
                }

                // When the result matches the ring heuristic, the model's output is replaced
                // entirely by a fixed template and then normalized again.
                if (LooksLikeAssembloidRing(analysis))
                {
                    analysis = AssembloidRingTemplate.Create();
                    LiteratureFigureAnalyzer.Normalize(analysis);
                }

                var figureType = analysis.FigureType ?? "other";
                var isRingLayout = IsRingLayout(analysis);
                var hasVectorElements =
                    (analysis.Boxes != null && analysis.Boxes.Count > 0)
                    || (analysis.Texts != null && analysis.Texts.Count > 0)
                    || (analysis.Arrows != null && analysis.Arrows.Count > 0);

                // A ring layout always takes this branch. A "schematic" takes it only with at
                // least one box, text or arrow, so a schematic with empty lists falls through to
                // the panel checks.
                if ((figureType == "schematic" || isRingLayout) && (isRingLayout || hasVectorElements))
                {
                    var placed = isRingLayout
                        ? LiteratureRingReplicaBuilder.Build(slide, picShape, fullPath, analysis)
                        : BuildSchematicOverlay(slide, picShape, analysis);
                    var ringNote = isRingLayout ? "（可编辑 Freeform 扇区 + 文本框 + 独立图标）" : string.Empty;
                    return "示意图重建完成：新建 " + placed + " 个形状/图片/文字" + ringNote
                        + "。类型=" + figureType + " layout=" + (analysis.Layout ?? "-")
                        + " 置信度=" + analysis.Confidence.ToString("0.00");
                }

                if (analysis.Panels != null && analysis.Panels.Count >= 2)
                {
                    var n = SplitPanelsToSlide(slide, picShape, fullPath, analysis.Panels);
                    return "多联图拆分完成：插入 " + n + " 个子图（含角标）。类型=" + figureType
                           + " 置信度=" + analysis.Confidence.ToString("0.00");
                }

                // Same call as the multi-panel case; only the report text differs. Null or empty
                // panels reach the throw below.
                if (analysis.Panels != null && analysis.Panels.Count == 1)
                {
                    var n = SplitPanelsToSlide(slide, picShape, fullPath, analysis.Panels);
                    return "检测到单面板：已裁切插入 " + n + " 张。可手动调整。类型=" + figureType;
                }

                throw new InvalidOperationException(
                    "模型未给出可用的 panels（≥2）、sectors 或 schematic 元素。"
                    + "\r\n类型=" + figureType + " 置信度=" + analysis.Confidence.ToString("0.00")
                    + "\r\n备注：" + (analysis.Notes ?? string.Empty)
                    + "\r\n可重试，或换更清晰的多联图/示意图。");
            }
            finally
            {
                // Runs whether the analysis succeeds, is cancelled or throws.
                TryDelete(fullPath);
            }
        }

        /// <summary>
        /// 将 panels 裁切为独立图片并插入 slide（与源图错开摆放）。
        /// </summary>
        internal static int SplitPanelsToSlide(Slide slide, Microsoft.Office.Interop.PowerPoint.Shape sourcePic,
            string fullImagePath, IList<LiteraturePanel> panels)
        {
            // Returns 0 before opening the file when there is nothing to place.
            if (slide == null || sourcePic == null || panels == null || panels.Count == 0) return 0;
            if (string.IsNullOrWhiteSpace(fullImagePath) || !File.Exists(fullImagePath))
                throw new InvalidOperationException("源图导出失败。");

            // The source bitmap stays open for the whole loop so each panel is cloned from it and
            // not reloaded.
            using (var srcBmp = new Bitmap(fullImagePath))
            {
                var iw = srcBmp.Width;
                var ih = srcBmp.Height;

                // 摆放在原形状右侧，避免盖住原图（用户可删原图）
                var baseLeft = sourcePic.Left + sourcePic.Width + 18f;
                var baseTop = sourcePic.Top;
                // Every panel gets the same width: 42% of the source width, but never under 80
                // points.
                var cellW = Math.Max(80f, sourcePic.Width * 0.42f);
                var pad = 12f;
                // One or two panels sit in a single row; more use ceil(sqrt(n)) columns, e.g. 5
                // panels give 3 columns and 2 rows.
                var cols = panels.Count <= 2 ? panels.Count : (int)Math.Ceiling(Math.Sqrt(panels.Count));
                var placed = 0;
                var tempFiles = new List<string>();
                try
                {
                    for (var i = 0; i < panels.Count; i++)
                    {
                        var p = panels[i];
                        // Panel coordinates are fractions of the image size. The start is floored
                        // and the end ceiled so partial pixels are kept, e.g. X=0.25, W=0.5 on 768
                        // px gives 192 to 576.
                        var px = (int)Math.Floor(Clamp01(p.X) * iw);
                        var py = (int)Math.Floor(Clamp01(p.Y) * ih);
                        var px2 = (int)Math.Ceiling(Clamp01(p.X + p.W) * iw);
                        var py2 = (int)Math.Ceiling(Clamp01(p.Y + p.H) * ih);
                        // Clamp the start into the image so a panel whose X or Y is at or past 1.0
                        // still yields a valid origin with room for a 2-px crop; e.g. X=1.0 on a
                        // 768-px-wide image gives px=768, clamped to 766.
                        px = Math.Max(0, Math.Min(iw - 2, px));
                        py = Math.Max(0, Math.Min(ih - 2, py));
                        // The end is kept at least 2 px past the start and within the image, so
                        // the Clone rectangle is never empty or out of bounds; e.g. W=0 gives a
                        // 2-px-wide crop.
                        px2 = Math.Min(iw, Math.Max(px + 2, px2));
                        py2 = Math.Min(ih, Math.Max(py + 2, py2));
                        var cw = px2 - px;
                        var ch = py2 - py;

                        // Each crop gets a unique temp name, so several panels from one run cannot
                        // collide.
                        var tmp = Path.Combine(Path.GetTempPath(), "evneria_lit_panel_" + Guid.NewGuid().ToString("N") + ".png");
                        using (var crop = srcBmp.Clone(new Rectangle(px, py, cw, ch), srcBmp.PixelFormat))
                            crop.Save(tmp, ImageFormat.Png);
                        tempFiles.Add(tmp);

                        int col = i % cols;
                        int row = i / cols;
                        // The width is fixed at cellW and the height follows the crop's aspect
                        // ratio. The row pitch is a fixed 0.75 × cellW plus pad, whatever each
                        // panel's height.
                        var aspect = (float)ch / cw;
                        var w = cellW;
                        var h = cellW * aspect;
                        var left = baseLeft + col * (cellW + pad);
                        var top = baseTop + row * (cellW * 0.75f + pad);

                        // Called through dynamic on the COM slide; with SaveWithDocument true the
                        // picture is embedded, which is why the temp file can be deleted
                        // afterwards.
                        var newPic = (Microsoft.Office.Interop.PowerPoint.Shape)((dynamic)slide).Shapes.AddPicture(tmp, MsoFalse, MsoTrue, left, top, w, h);
                        TryTagAsLiteraturePanel(newPic, p.Label);
                        // The index is passed along with the label, so the label is placed
                        // relative to the new picture.
                        PlacePanelLabel(slide, newPic, p.Label, i);
                        placed++;
                    }
                }
                finally
                {
                    // Temp crops are removed even when an insert throws partway through the loop.
                    foreach (var f in tempFiles) TryDelete(f);
                }

                // Counts inserted panel pictures only, not the labels placed beside them.
                return placed;
            }
        }
    }
}
