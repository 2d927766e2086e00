/*
 * Checks an EMF/WMF file before the real import by inserting it as a temporary picture far outside
 * the visible slide area. The picture is fully broken apart, the pieces are analysed for outlined
 * text, and every shape whose Id was not on the slide beforehand is then deleted. The Id snapshot
 * must be taken before the insert, because cleanup removes whatever appeared after it, including
 * regrouped or split pieces. ConfirmProceedAfterPreflight turns the resulting report into a Yes/No
 * warning dialog and asks only when outlined text was flagged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// EMF/WMF 全覆盖导入前：将原图插入隔离区，分解后分析是否检测到「以文字为底的阴影」，提示用户再决定是否继续导入。
    /// </summary>
    internal static class EmfImportPreflightService
    {
        private const int MsoTriStateFalse = 0;
        private const int MsoTriStateTrue = -1;
        /// <summary>
        /// These large negative coordinates place the probe far off the visible slide.
        /// </summary>
        private const float ProbeLeftPt = -12000f;
        private const float ProbeTopPt = -12000f;
        /// <summary>
        /// The probe is always this tall, and its width is this height times the factor from
        /// TryGetEmfLayoutSizePublic, or exactly this height when that call fails (factor 1.0). For
        /// example, a factor of 1.5 gives 108 × 72.
        /// </summary>
        private const float ProbeHeightPt = 72f;

        /// <returns>分析结果；若插入失败则 Summary 为失败原因</returns>
        public static OriginVectorToolsService.OutlinedTextReport? ProbeFileOnSlide(Slide slide, string filePath)
        {
            // Bad input yields a report carrying a message rather than null.
            if (slide == null || string.IsNullOrWhiteSpace(filePath))
            {
                return new OriginVectorToolsService.OutlinedTextReport { Summary = "无效文件或幻灯片。" };
            }

            var idsBefore = CollectShapeIds(slide);
            Shape? temp = null;
            try
            {
                if (!PictureImportService.TryGetEmfLayoutSizePublic(filePath, out double layoutPtPerPixel))
                {
                    layoutPtPerPixel = 1.0;
                }
                float h = ProbeHeightPt;
                double wProbe = h * layoutPtPerPixel;
                dynamic dynSlide = slide;
                // The picture is embedded rather than linked (LinkToFile false, SaveWithDocument
                // true).
                temp = (Shape)dynSlide.Shapes.AddPicture(
                    filePath,
                    MsoTriStateFalse,
                    MsoTriStateTrue,
                    ProbeLeftPt,
                    ProbeTopPt,
                    (float)wProbe,
                    (float)h);
            }
            catch (Exception ex)
            {
                // No cleanup runs on this path.
                return new OriginVectorToolsService.OutlinedTextReport
                {
                    Summary = "预检插入失败：" + ex.Message
                };
            }

            List<Shape> pieces;
            try
            {
                pieces = EmfBreakApartService.BreakApartToEditableShapes(temp);
            }
            catch
            {
                // If breaking apart throws, the unsplit probe picture is analysed on its own.
                pieces = new List<Shape> { temp };
            }

            var report = OriginVectorToolsService.AnalyzeOutlinedTextOnShapes(pieces);
            // Deletion waits until analysis has finished reading the pieces.
            DeleteShapesNotInSet(slide, idsBefore);
            return report;
        }

        public static bool ConfirmProceedAfterPreflight(
            OriginVectorToolsService.OutlinedTextReport report,
            string? fileHint)
        {
            // A missing report, or one that flags neither full nor partial outlining, proceeds
            // without showing a dialog.
            if (report == null)
            {
                return true;
            }

            if (!report.LikelyFullyOutlined && !report.LikelyPartiallyOutlined)
            {
                return true;
            }

            string hint = string.IsNullOrWhiteSpace(fileHint) ? "首个文件" : fileHint;
            string msg = string.Format(
                CultureInfo.CurrentCulture,
                "「{0}」导入预检：\n{1}\n\n仍要继续导入吗？\n（建议在 Origin 导出时保留可编辑文字。）",
                hint,
                report.Summary ?? string.Empty);
            // No is the default button, so only an explicit Yes continues the import.
            return MessageBox.Show(
                       msg,
                       "EMF/WMF 导入预检",
                       MessageBoxButtons.YesNo,
                       MessageBoxIcon.Warning,
                       MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// Ids that cannot be read are skipped, and a failure while enumerating returns whatever
        /// was collected so far.
        /// </summary>
        private static HashSet<int> CollectShapeIds(Slide slide)
        {
            var set = new HashSet<int>();
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    try
                    {
                        set.Add(slide.Shapes[i].Id);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch
            {
                // ignored
            }

            return set;
        }

        /// <summary>
        /// All targets are collected first and deleted afterwards in reverse order, so deletion
        /// never shifts the 1-based indices during the scan. If enumeration fails, nothing is
        /// deleted, and a shape whose Id cannot be read is kept.
        /// </summary>
        private static void DeleteShapesNotInSet(Slide slide, HashSet<int> keepIds)
        {
            if (slide == null || keepIds == null)
            {
                return;
            }

            var toDelete = new List<Shape>();
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    Shape sh = slide.Shapes[i];
                    try
                    {
                        if (!keepIds.Contains(sh.Id))
                        {
                            toDelete.Add(sh);
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch
            {
                return;
            }

            for (int j = toDelete.Count - 1; j >= 0; j--)
            {
                try
                {
                    toDelete[j].Delete();
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
