/*
 * Tests of turning a selected literature figure into slide shapes through a vision model, with an
 * AiChatServer on a free loopback port as the chat-completions endpoint. xUnit creates the class
 * once per test, so each test gets its own server and settings: a custom provider pointed at that
 * server's /v1, model "vision-test" and key "sk-test". The settings and key files are emptied
 * first and restored on Dispose. ResetCache runs at both ends, so the settings store reads what
 * this test wrote rather than values cached by an earlier test. The parser, ring and schematic
 * tests call their builders directly.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.Ai;
using EVNERIA.StandInServers;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.AiColor
{
    /// <summary>Literature figure → slides, against the chat-completions stand-in on a free 127.0.0.1 port.</summary>
    [Collection("AiColor")]
    public class LiteratureFigureTests : IDisposable
    {
        private readonly AiChatServer _server = new AiChatServer();
        private readonly UserFiles _files = new UserFiles("ai-settings.json", "ai-key.dpapi");

        public LiteratureFigureTests()
        {
            _server.Start(AiColorKit.FreePort());
            AiSettingsStore.ResetCache();
            AiSettingsStore.Save(new AiSettings { ProviderId = "custom", BaseUrl = _server.BaseUrl + "/v1", VisionModel = "vision-test" });
            AiSettingsStore.SaveApiKey("sk-test");
        }

        public void Dispose()
        {
            _server.Dispose();
            _files.Dispose();
            AiSettingsStore.ResetCache();
        }

        [Fact]
        public void AiSettings_DialogTestsTheConnectionAndSavesAddressAndKey()
        {
            // Clears the key and the settings, so the dialog opens with empty fields.
            AiSettingsStore.SaveApiKey(null);
            AiSettingsStore.Save(new AiSettings());
            // The test button's message box opens inside the fill, so a second answerer (its own timer) closes it.
            using (var boxes = new ModalAnswers())
            using (new ModalAnswers(f =>
            {
                if (!(f is EVNERIA.UI.AiSettingsForm)) return;
                // Only the text boxes placed directly on the form, in control order: address,
                // model, key.
                var text = AiColorKit.All<TextBox>(f).Where(t => t.Parent == f).ToList();
                // The address is typed with a trailing slash; the value checked after saving has
                // none.
                text[0].Text = _server.BaseUrl + "/v1/";
                text[1].Text = "vision-test";
                text[2].Text = "sk-other";
                // This click opens a message box while fill is still running; once fill returns,
                // the accept button is pressed.
                AiColorKit.All<Button>(f).Single(b => b.Text == "测试连通").PerformClick();
            }))
            {
                LiteratureFigureToPptService.ShowSettingsDialog(null);
                Assert.Contains(boxes.Messages, m => m.StartsWith("连通成功", StringComparison.Ordinal) && m.EndsWith("OK", StringComparison.Ordinal));
            }

            // Clears the cache, so Load reads the file the dialog wrote.
            AiSettingsStore.ResetCache();
            Assert.Equal(_server.BaseUrl + "/v1", AiSettingsStore.Load().BaseUrl);
            // Only checks that a key file exists, not which key it holds.
            Assert.True(AiSettingsStore.HasStoredApiKeyFile());
        }

        [Theory]
        [InlineData(4, "多联图拆分完成：插入 4 个子图")]
        [InlineData(1, "检测到单面板：已裁切插入 1 张")]
        [InlineData(0, null)]
        public void LiteratureFigure_PanelsFoundByTheModelBecomeLabelledCrops(int panels, string expected)
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // Four 170×120 px panels in a 2×2 grid inside the 400×300 picture, each a different
            // solid colour; panels sets how many are drawn, so 0 gives a plain white picture.
            var all = new[]
            {
                (new Rectangle(20, 20, 170, 120), Color.Red), (new Rectangle(210, 20, 170, 120), Color.Lime),
                (new Rectangle(20, 160, 170, 120), Color.Blue), (new Rectangle(210, 160, 170, 120), Color.Orange)
            };
            var pic = AiColorKit.Figure(slide, 400, 300, all.Take(panels).ToArray());
            pic.Select();
            DesktopSession.ResumeFormAwaitsOnThisThread();

            using (new ModalAnswers())
            {
                if (expected == null)
                {
                    var ex = Assert.Throws<InvalidOperationException>(() => LiteratureFigureToPptService.Run(app));
                    Assert.StartsWith("模型未给出可用的 panels", ex.Message);
                    // A failed run leaves only the original picture on the slide.
                    Assert.Single(AiColorKit.Shapes(slide));
                    return;
                }
                Assert.StartsWith(expected, LiteratureFigureToPptService.Run(app));
            }

            // PowerPoint returns an empty string for a tag a shape does not have, so this keeps
            // only the shapes tagged as panel crops.
            var crops = AiColorKit.Shapes(slide).Where(s => s.Tags["EVNERIA_LIT_PANEL"] != "").ToList();
            Assert.Equal(new[] { "a", "b", "c", "d" }.Take(panels), crops.Select(s => s.Tags["EVNERIA_LIT_PANEL"]));
            for (int i = 0; i < panels; i++)
            {
                Color c = AiColorKit.CentreColor(crops[i]);
                // Masking with 0xFFFFFF drops alpha and compares RGB only: Color.Red gives
                // 0xFF0000 either way, so the centre of each crop must show its own panel's
                // colour.
                Assert.Equal(all[i].Item2.ToArgb() & 0xFFFFFF, c.ToArgb() & 0xFFFFFF);
                Assert.True(crops[i].Left > pic.Left + pic.Width);
            }
            // Every text box on the slide is a crop label, one per crop and in the same order.
            var labels = AiColorKit.Shapes(slide).Where(s => s.Type == MsoShapeType.msoTextBox).Select(s => s.TextFrame.TextRange.Text);
            Assert.Equal(new[] { "a", "b", "c", "d" }.Take(panels), labels);
        }

        [Fact]
        public void LiteratureFigure_NoPictureSelected_AsksForOne()
        {
            var app = TestSlide.NewApp();
            TestSlide.Of(app).Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 10, 10, 50, 50).Select();
            var ex = Assert.Throws<InvalidOperationException>(() => LiteratureFigureToPptService.Run(app));
            Assert.Equal("请先选中一张文献图（图片对象）。", ex.Message);
        }

        /// <summary>
        /// Rows: a fenced block is unwrapped, figureType is trimmed and lower-cased and confidence
        /// 3 is capped at 1.0; JSON inside prose is found; a missing figureType becomes "other" and
        /// confidence -1 is raised to 0.0.
        /// </summary>
        [Theory]
        [InlineData("```json\n{\"figureType\":\" Multi_Panel \",\"confidence\":3}\n```", "multi_panel", 1.0)]
        [InlineData("Here it is: {\"figureType\":\"schematic\",\"confidence\":0.5} Hope it helps.", "schematic", 0.5)]
        [InlineData("{\"confidence\":-1}", "other", 0.0)]
        public void Analyzer_ReadsTheJsonOutOfTheReply(string reply, string figureType, double confidence)
        {
            var a = LiteratureFigureAnalyzer.ParseOrThrow(reply);
            Assert.Equal(figureType, a.FigureType);
            Assert.Equal(confidence, a.Confidence);
            Assert.Empty(a.Panels);
        }

        [Fact]
        public void Analyzer_ReplyWithoutJson_Throws()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => LiteratureFigureAnalyzer.ParseOrThrow("I cannot see the image."));
            Assert.Contains("I cannot see the image.", ex.Message);
        }

        [Fact]
        public void Analyzer_NormalizesSectorsPanelsAndTexts()
        {
            var a = LiteratureFigureAnalyzer.ParseOrThrow(@"{
              ""sectors"": [
                { ""startDeg"": 300, ""endDeg"": 30, ""rInner"": 0.8, ""rOuter"": 0.4 },
                { ""startDeg"": 0, ""endDeg"": 90, ""rInner"": 0.50, ""rOuter"": 0.52 },
                { ""startDeg"": 10, ""endDeg"": 11, ""rInner"": 0.2, ""rOuter"": 0.6 } ],
              ""panels"": [
                { ""id"": ""b"", ""x"": 0.5, ""y"": 0.0, ""w"": 0.5, ""h"": 0.5 },
                { ""id"": ""a"", ""x"": 0.0, ""y"": 0.0, ""w"": 0.5, ""h"": 0.5, ""label"": ""(a)"" },
                { ""id"": ""z"", ""x"": 0.99, ""y"": 0.5, ""w"": 0.3, ""h"": 0.5 } ],
              ""texts"": [ { ""text"": ""Cell"", ""x"": 0.9, ""y"": 0.2, ""w"": 0, ""h"": 0 } ] }");

            var s = Assert.Single(a.Sectors);
            // Only the first sector survives: end 30 is raised to 390 so it lies past start 300,
            // and the radii are swapped so the inner one is 0.4. The sectors only 0.02 thick and
            // only 1° wide are absent.
            Assert.Equal((300.0, 390.0, 0.4, 0.8), (s.StartDeg, s.EndDeg, s.RInner, s.ROuter));
            // This reply names no layout, yet it is reported as ring.
            Assert.Equal("ring", a.Layout);
            // a comes before b although listed second; a uses its label and b its id; z, whose x
            // 0.99 plus width 0.3 passes 1, is absent.
            Assert.Equal(new[] { "(a)", "b" }, a.Panels.Select(p => p.Label));
            var t = Assert.Single(a.Texts);
            // A text with zero size is given 0.12 × 0.04.
            Assert.Equal((0.12, 0.04), (t.W, t.H));
        }

        [Fact]
        public void RingReplica_DrawsEachSectorLayerHubAndSwatches()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var pic = AiColorKit.Figure(slide, 400, 400, (new Rectangle(100, 100, 200, 200), Color.SteelBlue));
            // The built-in ring template is normalised as a parsed reply would be, then built
            // beside a 400×400 px picture that holds a steel-blue square.
            var analysis = AssembloidRingTemplate.Create();
            LiteratureFigureAnalyzer.Normalize(analysis);

            int added = LiteratureRingReplicaBuilder.Build(slide, pic, null, analysis);

            var shapes = AiColorKit.Shapes(slide);
            // Build returns how many shapes it added, which is every shape but the picture.
            Assert.Equal(shapes.Count - 1, added);
            int Layer(string name) => shapes.Count(x => x.Tags["EVNERIA_RING_LAYER"] == name);
            // 8 outer, 4 category and 5 cell shapes, told apart by their ring-layer tag.
            Assert.Equal((8, 4, 5), (Layer("outer"), Layer("category"), Layer("cell")));
            Assert.Single(shapes, x => x.Name == "EVNERIA_Ring_Hub");
            Assert.Equal(5, shapes.Count(x => x.Name.StartsWith("EVNERIA_Swatch_", StringComparison.Ordinal)));
            Assert.Contains(shapes, x => x.Type == MsoShapeType.msoTextBox && x.TextFrame.TextRange.Text == "Drug Screening");
            Assert.All(shapes.Where(x => x.Tags["EVNERIA_RING_LAYER"] != ""), x => Assert.True(x.Left >= pic.Left + pic.Width));
        }

        [Fact]
        public void SchematicOverlay_RebuildsBoxesArrowsAndTextsOverAFadedCopy()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // A plain white 400×200 px picture, 300 pt wide at 0.75 pt per pixel.
            var pic = AiColorKit.Figure(slide, 400, 200);
            var analysis = LiteratureFigureAnalyzer.ParseOrThrow(@"{ ""figureType"": ""schematic"",
              ""boxes"": [ { ""x"": 0.1, ""y"": 0.1, ""w"": 0.3, ""h"": 0.2, ""fill"": ""#FF0000"", ""stroke"": ""none"", ""rounded"": true } ],
              ""arrows"": [ { ""x1"": 0.1, ""y1"": 0.5, ""x2"": 0.6, ""y2"": 0.5 } ],
              ""texts"": [ { ""text"": ""Cell"", ""x"": 0.5, ""y"": 0.8, ""w"": 0.2, ""h"": 0.05 } ] }");

            // Four shapes: the faded copy, the box, the arrow and the text.
            Assert.Equal(4, LiteratureFigureToPptService.BuildSchematicOverlay(slide, pic, analysis));

            float left = pic.Left + pic.Width + 18f;
            var shapes = AiColorKit.Shapes(slide);
            Assert.Equal(0.55f, shapes[1].Fill.Transparency, 3);
            Assert.Equal(left, shapes[1].Left, 2);
            var box = shapes[2];
            // The rounded box sits 0.1 × 300 pt = 30 pt in from the copy's left edge; #FF0000
            // reads back as 255 because red is the low byte.
            Assert.Equal((MsoAutoShapeType.msoShapeRoundedRectangle, left + 30f, 255), (box.AutoShapeType, box.Left, box.Fill.ForeColor.RGB));
            Assert.Equal(0x333333, box.Line.ForeColor.RGB);
            Assert.Equal(MsoArrowheadStyle.msoArrowheadTriangle, shapes[3].Line.EndArrowheadStyle);
            Assert.Equal("Cell", shapes[4].TextFrame.TextRange.Text);
        }
    }
}
