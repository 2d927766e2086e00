/*
 * Sends a reference image to a vision chat model and turns the reply into a
 * LiteratureFigureAnalysis. Analyze builds the prompt, calls the client and passes the raw text to
 * ParseOrThrow, which runs TryParse and then Normalize. TryParse accepts bare JSON, JSON inside a
 * fenced code block, or JSON embedded in prose. Normalize clamps every coordinate into the 0–1
 * figure space, drops elements too small or degenerate to draw, and replaces null lists with empty
 * ones, so consumers can iterate without null checks.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EVNERIA.Services.Ai
{
    /// <summary>
    /// 把参考图发给视觉模型，解析为 <see cref="LiteratureFigureAnalysis"/>。
    /// </summary>
    internal static class LiteratureFigureAnalyzer
    {
        /// <summary>
        /// Greedy match from the first '{' to the last '}', used to cut a JSON object out of
        /// surrounding prose.
        /// </summary>
        private static readonly Regex JsonBlockRegex = new Regex(
            @"\{[\s\S]*\}",
            RegexOptions.Compiled);

        /// <summary>
        /// The prompt defines the schema and conventions that Normalize and the model classes
        /// assume: 0–1 coordinates with a top-left origin, degrees clockwise from 12 o'clock, and
        /// ring radii relative to center.r. Change the prompt and the clamping together. Its 0.02
        /// minimum size matches the threshold ClampPanels and ClampBoxes enforce.
        /// </summary>
        internal static string BuildAnalyzePrompt()
        {
            var sb = new StringBuilder();
            sb.AppendLine("你是科研插图结构分析助手。请分析这张论文/文献中的图，只输出一个 JSON 对象，不要 Markdown，不要解释。");
            sb.AppendLine("坐标一律相对整图归一化到 0~1（左上为原点，x 向右，y 向下）。");
            sb.AppendLine("JSON schema:");
            sb.AppendLine("{");
            sb.AppendLine("  \"figureType\": \"multi_panel\" | \"schematic\" | \"photo_sem\" | \"other\",");
            sb.AppendLine("  \"layout\": \"ring\" | \"flat\" | null,");
            sb.AppendLine("  \"confidence\": 0.0-1.0,");
            sb.AppendLine("  \"center\": { \"cx\":0.5, \"cy\":0.5, \"r\":0.48 },");
            sb.AppendLine("  \"sectors\": [ { \"startDeg\":0, \"endDeg\":90, \"rInner\":0.35, \"rOuter\":0.72, \"fill\":\"#FEF0AC\", \"stroke\":\"#DDD\", \"label\":\"...\" } ],");
            sb.AppendLine("  \"panels\": [ { \"id\": \"a\", \"x\":0, \"y\":0, \"w\":0.5, \"h\":0.5, \"label\":\"a\" } ],");
            sb.AppendLine("  \"texts\": [ { \"text\":\"...\", \"x\":0, \"y\":0, \"w\":0.2, \"h\":0.05, \"fontScale\":0.03 } ],");
            sb.AppendLine("  \"arrows\": [ { \"x1\":0, \"y1\":0, \"x2\":0.2, \"y2\":0.1 } ],");
            sb.AppendLine("  \"boxes\": [ { \"x\":0, \"y\":0, \"w\":0.3, \"h\":0.2, \"fill\":\"#4472C4\", \"stroke\":\"#1F4E79\", \"rounded\":true } ],");
            sb.AppendLine("  \"notes\": \"optional\"");
            sb.AppendLine("}");
            sb.AppendLine("规则:");
            sb.AppendLine("- 多联组图（a/b/c 分图）用 multi_panel，尽量给出每个子图紧包围盒，含角标则写入 label。");
            sb.AppendLine("- 机理/流程示意图用 schematic。");
            sb.AppendLine("- 环形/同心圆/扇区综述图：layout=\"ring\"，必须填 center 与 sectors。");
            sb.AppendLine("  * startDeg/endDeg：自 12 点顺时针度数（0=正上，90=正右）。");
            sb.AppendLine("  * rInner/rOuter：相对 center.r 的 0~1（内环/外环）。");
            sb.AppendLine("  * 每个可见色块单独一条 sector：内层分类环、外层应用环、更内层细胞类型环都要分开写。");
            sb.AppendLine("  * 外环若一象限有两个应用文案，拆成两条扇区，不要用分号合并。");
            sb.AppendLine("  * 扇区 label 写该扇区主标题；不要用大矩形 boxes 代替扇区。");
            sb.AppendLine("  * center.cy/cx 对准图心（忽略底部色板/图注）。");
            sb.AppendLine("- 非环形示意用 layout=\"flat\"，填 boxes/texts/arrows。");
            sb.AppendLine("- 电镜/照片+标尺用 photo_sem；若有明显多联也填 panels。");
            sb.AppendLine("- panels/texts/arrows/boxes/sectors 可为 []；不要虚构。");
            sb.AppendLine("- w/h 必须 > 0.02；框不要超出 [0,1]。");
            return sb.ToString();
        }

        internal static LiteratureFigureAnalysis Analyze(
            OpenAiCompatibleChatClient client,
            byte[] imageBytes,
            string mimeType,
            CancellationToken cancellationToken = default)
        {
            // Only the client is checked here; the image bytes and MIME type go to the client as
            // given.
            if (client == null)
                throw new ArgumentNullException(nameof(client));
            string raw = client.ChatVision(
                imageBytes,
                mimeType,
                BuildAnalyzePrompt(),
                16000,
                cancellationToken);
            return ParseOrThrow(raw);
        }

        /// <summary>
        /// Throws InvalidOperationException when no JSON object can be recovered, and the message
        /// carries the first 800 characters of the reply. On success the result is already
        /// normalised.
        /// </summary>
        internal static LiteratureFigureAnalysis ParseOrThrow(string raw)
        {
            var parsed = TryParse(raw);
            if (parsed == null)
                throw new InvalidOperationException("无法解析模型 JSON。原始回复：\r\n" + Truncate(raw, 800));

            Normalize(parsed);
            return parsed;
        }

        /// <summary>
        /// Returns null instead of throwing and does not normalise. On success RawResponse holds
        /// the untouched reply, not the stripped text.
        /// </summary>
        internal static LiteratureFigureAnalysis TryParse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            string text = raw.Trim();

            // ```json ... ```
            if (text.StartsWith("```", StringComparison.Ordinal))
            {
                // Drops the opening fence line, including any language tag, then everything from
                // the last fence on, so "```json\n{...}\n```" leaves "{...}". A fence with no
                // newline after it is not stripped, and is left to the regex fallback.
                int firstNl = text.IndexOf('\n');
                if (firstNl > 0)
                    text = text.Substring(firstNl + 1);
                int tick = text.LastIndexOf("```", StringComparison.Ordinal);
                if (tick >= 0)
                    text = text.Substring(0, tick);
                text = text.Trim();
            }

            try
            {
                var obj = JsonConvert.DeserializeObject<LiteratureFigureAnalysis>(text);
                if (obj != null)
                {
                    obj.RawResponse = raw;
                    return obj;
                }
            }
            catch
            {
                // fall through to regex
            }

            // The fallback searches the original reply rather than the fence-stripped text, so
            // prose before or after the object is skipped. The match always spans from the first
            // brace to the last.
            var match = JsonBlockRegex.Match(raw);
            if (match.Success)
            {
                try
                {
                    var obj = JsonConvert.DeserializeObject<LiteratureFigureAnalysis>(match.Value);
                    if (obj != null)
                    {
                        obj.RawResponse = raw;
                        return obj;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return null;
        }

        internal static void Normalize(LiteratureFigureAnalysis a)
        {
            if (a == null)
                return;

            // A blank figure type becomes "other" and a blank layout becomes null; both are
            // otherwise trimmed and lower-cased.
            a.FigureType = string.IsNullOrWhiteSpace(a.FigureType) ? "other" : a.FigureType.Trim().ToLowerInvariant();
            a.Layout = string.IsNullOrWhiteSpace(a.Layout) ? null : a.Layout.Trim().ToLowerInvariant();
            if (a.Confidence < 0)
                a.Confidence = 0;
            if (a.Confidence > 1)
                a.Confidence = 1;

            // After this Center is never null, while Hub stays null when the reply had none.
            a.Center = NormalizeCenter(a.Center);
            a.Hub = NormalizeHub(a.Hub);

            a.Sectors = ClampSectors(a.Sectors);
            // Surviving sectors imply a ring, so a reply with sectors but no layout is treated as
            // "ring"; an explicit "flat" is kept.
            if (a.Sectors.Count > 0 && string.IsNullOrWhiteSpace(a.Layout))
                a.Layout = "ring";

            a.Swatches = ClampSwatches(a.Swatches);
            a.Panels = ClampPanels(a.Panels);
            a.Texts = ClampTexts(a.Texts);
            a.Arrows = ClampArrows(a.Arrows);
            a.Boxes = ClampBoxes(a.Boxes);
            a.Notes = a.Notes ?? string.Empty;
        }

        /// <summary>
        /// A NaN hub radius, or one below 0.08, resets to 0.28; anything above 0.55 is capped at
        /// 0.55.
        /// </summary>
        private static LiteratureRingHub NormalizeHub(LiteratureRingHub hub)
        {
            if (hub == null)
                return null;
            if (double.IsNaN(hub.R) || hub.R < 0.08)
                hub.R = 0.28;
            if (hub.R > 0.55)
                hub.R = 0.55;
            return hub;
        }

        /// <summary>
        /// Drops swatches with no colour and clamps positions into 0–1. The radius is forced into
        /// 0.01–0.08, and a value that is too small resets to 0.03 rather than rising to the
        /// minimum.
        /// </summary>
        private static List<LiteratureSwatch> ClampSwatches(List<LiteratureSwatch> list)
        {
            if (list == null)
                return new List<LiteratureSwatch>();

            var outList = new List<LiteratureSwatch>();
            foreach (var s in list)
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Hex))
                    continue;
                s.X = Clamp01(s.X);
                s.Y = Clamp01(s.Y);
                if (s.R < 0.01)
                    s.R = 0.03;
                if (s.R > 0.08)
                    s.R = 0.08;
                outList.Add(s);
            }
            return outList;
        }

        /// <summary>
        /// A missing center gets the class defaults (0.5, 0.5, 0.48). A radius of 0.05 or less, NaN
        /// or infinite becomes 0.48, and anything above 0.55 becomes 0.55.
        /// </summary>
        private static LiteratureRingCenter NormalizeCenter(LiteratureRingCenter c)
        {
            if (c == null)
                return new LiteratureRingCenter();
            c.Cx = Clamp01(c.Cx);
            c.Cy = Clamp01(c.Cy);
            if (double.IsNaN(c.R) || double.IsInfinity(c.R) || c.R <= 0.05)
                c.R = 0.48;
            if (c.R > 0.55)
                c.R = 0.55;
            return c;
        }

        /// <summary>
        /// Angles normalise into [0, 360), and the end moves one turn forward when it does not
        /// exceed the start, so a sector crossing 12 o'clock keeps its real span. Start 350 with
        /// end 10 gives span −340 + 360 = 20 and EndDeg 370. EndDeg can therefore exceed 360 but
        /// always lies in (StartDeg, StartDeg + 360]. Spans under 2° or over 359° are dropped, so a
        /// full 0–360 circle (span 360) or equal start and end is discarded.
        /// </summary>
        private static List<LiteratureRingSector> ClampSectors(List<LiteratureRingSector> list)
        {
            if (list == null)
                return new List<LiteratureRingSector>();

            var outList = new List<LiteratureRingSector>();
            foreach (var s in list)
            {
                if (s == null)
                    continue;
                double start = NormalizeDeg(s.StartDeg);
                double end = NormalizeDeg(s.EndDeg);
                double span = end - start;
                if (span <= 0)
                {
                    span += 360;
                    end = start + span;
                }
                if (span < 2 || span > 359)
                    continue;

                double rIn = Clamp01(s.RInner);
                double rOut = Clamp01(s.ROuter);
                // Reversed radii are swapped rather than rejected, and rings thinner than 0.04
                // after clamping are dropped.
                if (rOut < rIn)
                    (rIn, rOut) = (rOut, rIn);
                if (rOut - rIn < 0.04)
                    continue;

                s.StartDeg = start;
                s.EndDeg = end;
                s.RInner = rIn;
                s.ROuter = rOut;
                outList.Add(s);
            }
            return outList;
        }

        /// <summary>
        /// NaN or infinite angles become 0; otherwise −90 becomes 270 and 450 becomes 90.
        /// </summary>
        private static double NormalizeDeg(double deg)
        {
            if (double.IsNaN(deg) || double.IsInfinity(deg))
                return 0;
            deg %= 360;
            if (deg < 0)
                deg += 360;
            return deg;
        }

        private static List<LiteraturePanel> ClampPanels(List<LiteraturePanel> list)
        {
            if (list == null)
                return new List<LiteraturePanel>();

            var outList = new List<LiteraturePanel>();
            foreach (var p in list)
            {
                if (p == null)
                    continue;
                double x = p.X, y = p.Y, w = p.W, h = p.H;
                ClampRect(ref x, ref y, ref w, ref h);
                p.X = x;
                p.Y = y;
                p.W = w;
                p.H = h;
                // The size check runs after clamping, so a panel pushed past the edge is dropped:
                // x 0.99 with width 0.3 is trimmed to 0.01.
                if (p.W < 0.02 || p.H < 0.02)
                    continue;
                // The label falls back to Id, which may itself be null.
                if (string.IsNullOrWhiteSpace(p.Label))
                    p.Label = p.Id;
                outList.Add(p);
            }
            // Returns panels in reading order: top to bottom, then left to right.
            return outList.OrderBy(p => p.Y).ThenBy(p => p.X).ToList();
        }

        private static List<LiteratureText> ClampTexts(List<LiteratureText> list)
        {
            if (list == null)
                return new List<LiteratureText>();

            var outList = new List<LiteratureText>();
            foreach (var t in list)
            {
                if (t == null || string.IsNullOrWhiteSpace(t.Text))
                    continue;
                double x = t.X, y = t.Y, w = t.W, h = t.H;
                ClampRect(ref x, ref y, ref w, ref h);
                t.X = x;
                t.Y = y;
                // Widths or heights below 0.01 get defaults of 0.12 and 0.04 instead of being
                // dropped. These defaults are applied after the clamp to the figure edge.
                t.W = w < 0.01 ? 0.12 : w;
                t.H = h < 0.01 ? 0.04 : h;
                outList.Add(t);
            }
            return outList;
        }

        private static List<LiteratureArrow> ClampArrows(List<LiteratureArrow> list)
        {
            if (list == null)
                return new List<LiteratureArrow>();

            var outList = new List<LiteratureArrow>();
            foreach (var a in list)
            {
                if (a == null)
                    continue;
                a.X1 = Clamp01(a.X1);
                a.Y1 = Clamp01(a.Y1);
                a.X2 = Clamp01(a.X2);
                a.Y2 = Clamp01(a.Y2);
                // Arrows whose Manhattan length is under 0.01 after clamping are dropped as mere
                // points.
                if (Math.Abs(a.X2 - a.X1) + Math.Abs(a.Y2 - a.Y1) < 0.01)
                    continue;
                outList.Add(a);
            }
            return outList;
        }

        private static List<LiteratureBox> ClampBoxes(List<LiteratureBox> list)
        {
            if (list == null)
                return new List<LiteratureBox>();

            var outList = new List<LiteratureBox>();
            foreach (var b in list)
            {
                if (b == null)
                    continue;
                double x = b.X, y = b.Y, w = b.W, h = b.H;
                ClampRect(ref x, ref y, ref w, ref h);
                b.X = x;
                b.Y = y;
                b.W = w;
                b.H = h;
                if (b.W < 0.02 || b.H < 0.02)
                    continue;
                outList.Add(b);
            }
            return outList;
        }

        /// <summary>
        /// Clamps the origin into 0–1 and negative sizes to 0, then shrinks the size so the
        /// rectangle ends at the edge: x 0.9 with w 0.3 gives w 0.1. The rectangle is never moved,
        /// only shrunk.
        /// </summary>
        private static void ClampRect(ref double x, ref double y, ref double w, ref double h)
        {
            x = Clamp01(x);
            y = Clamp01(y);
            w = Math.Max(0, w);
            h = Math.Max(0, h);
            if (x + w > 1)
                w = 1 - x;
            if (y + h > 1)
                h = 1 - y;
        }

        /// <summary>
        /// NaN and infinities map to 0, not to the nearest bound.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
                return 0;
            if (v < 0)
                return 0;
            if (v > 1)
                return 1;
            return v;
        }

        /// <summary>
        /// Appends an ellipsis only when text was cut; null or empty input gives an empty string.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            if (s.Length <= max)
                return s;
            return s.Substring(0, max) + "…";
        }
    }
}
