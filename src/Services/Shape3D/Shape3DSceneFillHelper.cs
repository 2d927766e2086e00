/*
 * Moves fill settings between live PowerPoint shapes and saved material entries. ReadFill and
 * CaptureFillInto read a shape's fill into plain values or an entry, and TryApplyFill and
 * TryApplyEntryFill write them back. For picture fills, capture duplicates the shape, strips the
 * duplicate down to a flat square, exports it as a PNG and imports that PNG into the texture store
 * under the entry's Id. Nearly every COM call is wrapped so that a failing property is skipped or
 * falls back to a solid fill instead of throwing.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 读取/应用 3D 形状的 PPT 实时填充。
    /// </summary>
    internal static class Shape3DSceneFillHelper
    {
        /// <summary>
        /// Tri-state and fill-type codes compared against values read through late-bound COM calls;
        /// CaptureFillInto matches fill.Type against the four fill codes.
        /// </summary>
        private const int MsoTriStateTrue = -1;
        private const int MsoTriStateFalse = 0;
        private const int MsoFillSolid = 1;
        private const int MsoFillPatterned = 2;
        private const int MsoFillTextured = 4;
        private const int MsoFillPicture = 6;
        private const int MsoShapeRectangle = 1;
        private const int PpShapeFormatPng = 2; // PpShapeFormat.ppShapeFormatPNG

        /// <summary>
        /// Color comes from the other helper; transparency is 0 when the fill is hidden or cannot
        /// be read.
        /// </summary>
        internal static void ReadFill(Shape shape, out int oleRgb, out float transparency)
        {
            oleRgb = ShapeThreeDFormatHelper.TryReadFillRgb(shape);
            transparency = TryReadTransparency(shape);
        }

        /// <summary>
        /// Forces a visible solid fill and clamps transparency to 0..1, so 1.5 is written as 1;
        /// returns false on a null shape or any COM failure.
        /// </summary>
        internal static bool TryApplyFill(Shape shape, int oleRgb, float transparency)
        {
            if (shape == null) return false;
            try
            {
                dynamic s = shape;
                s.Fill.Visible = MsoTriStateTrue;
                // The fill is switched to solid before the color is set, so the color lands on the
                // solid fill.
                s.Fill.Solid();
                s.Fill.ForeColor.RGB = oleRgb;
                s.Fill.Transparency = Math.Max(0f, Math.Min(1f, transparency));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 应用 v105 档案中的完整填充（支持实色 / 图片 / 预设纹理 / 图案）。
        /// overridePicturePath 非空时优先使用（例如「最近一次试用」预览层）。
        /// </summary>
        internal static bool TryApplyEntryFill(Shape shape, Shape3DSceneMaterialEntry entry, string overridePicturePath = null)
        {
            if (shape == null || entry == null) return false;
            float t = Math.Max(0f, Math.Min(1f, entry.FillTransparency));
            // A stored color of zero is replaced by a fixed default, so a zero color is never
            // applied from an entry.
            int rgb = entry.FillOleRgb == 0 ? 0x4472C4 : entry.FillOleRgb;
            Shape3DMaterialFillKind kind = entry.FillKind;

            try
            {
                dynamic fill = shape.Fill;
                fill.Visible = MsoTriStateTrue;

                if (kind == Shape3DMaterialFillKind.Picture)
                {
                    // An override path is used only if it exists on disk; otherwise the path comes
                    // from the texture store, and an empty result drops through to the solid
                    // fallback.
                    string picPath = !string.IsNullOrWhiteSpace(overridePicturePath) && File.Exists(overridePicturePath)
                        ? overridePicturePath
                        : Shape3DMaterialTextureStore.TryResolvePath(entry);
                    if (!string.IsNullOrEmpty(picPath))
                    {
                        fill.UserPicture(picPath);
                        TrySetTransparency(fill, t);
                        return true;
                    }
                }
                else if (kind == Shape3DMaterialFillKind.PresetTexture && entry.FillPresetTextureId > 0)
                {
                    fill.PresetTextured(entry.FillPresetTextureId);
                    TrySetTransparency(fill, t);
                    return true;
                }
                else if (kind == Shape3DMaterialFillKind.Pattern && entry.FillPatternId > 0)
                {
                    fill.Patterned(entry.FillPatternId);
                    try { fill.ForeColor.RGB = rgb; } catch { }
                    // The pattern's background is the foreground color lightened by Soften, so
                    // both pattern colors are derived from the one stored color.
                    try { fill.BackColor.RGB = Soften(rgb); } catch { }
                    TrySetTransparency(fill, t);
                    return true;
                }
            }
            catch
            {
                // 回退实色
            }

            // Reached for Solid, for unusable picture, preset or pattern data, and after any
            // exception above.
            return TryApplyFill(shape, rgb, t);
        }

        /// <summary>
        /// 根据样例形状的实时填充更新档案条目（实色 / 图片 / 预设纹理 / 图案）。
        /// </summary>
        internal static void CaptureFillInto(Shape shape, Shape3DSceneMaterialEntry entry)
        {
            if (shape == null || entry == null) return;
            try
            {
                dynamic fill = shape.Fill;
                if ((int)fill.Visible == MsoTriStateFalse) return;

                int fillType = (int)fill.Type;
                entry.FillTransparency = TryReadTransparency(shape);
                // The foreground color is stored for every fill kind, so a later pattern or solid
                // fallback has a color to use.
                try { entry.FillOleRgb = (int)fill.ForeColor.RGB; } catch { }

                if (fillType == MsoFillPicture)
                {
                    entry.FillKind = Shape3DMaterialFillKind.Picture;
                    // The success flag is ignored: on failure the entry stays Picture without a
                    // new texture file.
                    TryCapturePictureFillTexture(shape, entry);
                }
                else if (fillType == MsoFillTextured)
                {
                    entry.FillKind = Shape3DMaterialFillKind.PresetTexture;
                    try { entry.FillPresetTextureId = (int)fill.PresetTexture; } catch { }
                }
                else if (fillType == MsoFillPatterned)
                {
                    entry.FillKind = Shape3DMaterialFillKind.Pattern;
                    try { entry.FillPatternId = (int)fill.Pattern; } catch { }
                }
                else
                {
                    entry.FillKind = Shape3DMaterialFillKind.Solid;
                }
            }
            catch
            {
                // 保持档案中已有快照
            }
        }

        /// <summary>
        /// 将样例 PowerPoint 形状导出为小 PNG，写入 v105 可移植缓存（含图片填充内容）。
        /// </summary>
        internal static bool TryCapturePictureFillTexture(Shape shape, Shape3DSceneMaterialEntry entry)
        {
            if (shape == null || entry == null) return false;
            // The texture store is keyed by entry.Id, so a blank Id gets a new GUID before import.
            if (string.IsNullOrWhiteSpace(entry.Id))
                entry.Id = System.Guid.NewGuid().ToString("N");

            Shape probe = null;
            string tmpPng = null;
            try
            {
                dynamic ds = shape.Duplicate();
                if (ds == null || ds.Count < 1) return false;
                // Duplicate returns a collection indexed from 1.
                probe = ds[1];
                PrepareProbeForTextureExport(probe);

                tmpPng = Path.Combine(Path.GetTempPath(), "evneria_mat_tex_" + System.Guid.NewGuid().ToString("N") + ".png");
                const int px = 512;
                try
                {
                    ((dynamic)probe).Export(tmpPng, PpShapeFormatPng, px, px);
                }
                catch
                {
                    ((dynamic)probe).Export(tmpPng, PpShapeFormatPng);
                }

                // A missing file, or one under 64 bytes, counts as a failed export.
                if (!File.Exists(tmpPng) || new FileInfo(tmpPng).Length < 64L) return false;

                string stored = Shape3DMaterialTextureStore.Import(entry.Id, tmpPng);
                if (string.IsNullOrWhiteSpace(stored)) return false;

                entry.FillKind = Shape3DMaterialFillKind.Picture;
                entry.FillTextureFileName = stored;
                entry.PendingTexturePath = Shape3DMaterialTextureStore.TryResolvePath(entry);
                // The note is appended only when it lacks the export marker, so repeated captures
                // don't stack duplicate text.
                if (string.IsNullOrWhiteSpace(entry.Notes))
                    entry.Notes = "含导出纹理（近似）";
                else if (entry.Notes.IndexOf("导出纹理", StringComparison.Ordinal) < 0)
                    entry.Notes = entry.Notes.TrimEnd() + " · 含导出纹理（近似）";
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                try { if (probe != null) probe.Delete(); } catch { }
                try
                {
                    if (!string.IsNullOrEmpty(tmpPng) && File.Exists(tmpPng))
                        File.Delete(tmpPng);
                }
                catch { }
            }
        }

        /// <summary>
        /// 与试用 PNG 导出一致：无描边、无阴影、3D 预设/深度置零，再导出带图片填充的位图。
        /// </summary>
        private static void PrepareProbeForTextureExport(Shape probe)
        {
            if (probe == null) return;
            try
            {
                dynamic ps = probe;
                try
                {
                    ps.Line.Visible = MsoTriStateFalse;
                }
                catch { }
                try
                {
                    ps.Shadow.Visible = MsoTriStateFalse;
                }
                catch { }
                try
                {
                    dynamic td = ps.ThreeD;
                    td.Visible = MsoTriStateFalse;
                    try { td.BevelTopType = 0; } catch { }
                    try { td.BevelBottomType = 0; } catch { }
                    try { td.Depth = 0; } catch { }
                    try { td.ContourWidth = 0; } catch { }
                }
                catch { }

                try
                {
                    // Turned into a rectangle so the export covers a full square of fill rather
                    // than the original outline.
                    ps.AutoShapeType = MsoShapeRectangle;
                }
                catch { }
                try
                {
                    // Squares the probe on its longer side, with a minimum: 30 by 20 becomes 120
                    // by 120, and 200 by 80 becomes 200 by 200.
                    float side = Math.Max(probe.Width, probe.Height);
                    if (side < 40f) side = 120f;
                    ps.LockAspectRatio = MsoTriStateFalse;
                    probe.Width = side;
                    probe.Height = side;
                }
                catch { }

                try
                {
                    // Made opaque so the exported texture does not bake in transparency; the entry
                    // keeps its own transparency value.
                    ps.Fill.Transparency = 0f;
                }
                catch { }
            }
            catch
            {
                // 与实际几何不一致也尽量导出
            }
        }

        private static void TrySetTransparency(dynamic fill, float transparency)
        {
            try { fill.Transparency = transparency; } catch { }
        }

        /// <summary>
        /// Adds 40 to each byte of the color and caps it at 255; bytes run red low, green middle,
        /// blue high. Example: 0x102030 gives 48+40, 32+40, 16+40, which is 0x384858.
        /// </summary>
        private static int Soften(int oleRgb)
        {
            int r = oleRgb & 0xFF;
            int gv = (oleRgb >> 8) & 0xFF;
            int b = (oleRgb >> 16) & 0xFF;
            r = Math.Min(255, r + 40);
            gv = Math.Min(255, gv + 40);
            b = Math.Min(255, b + 40);
            return r | (gv << 8) | (b << 16);
        }

        /// <summary>
        /// Returns 0 for a hidden fill or when the read throws.
        /// </summary>
        private static float TryReadTransparency(Shape shape)
        {
            try
            {
                dynamic fill = shape.Fill;
                if ((int)fill.Visible != MsoTriStateFalse)
                    return (float)fill.Transparency;
            }
            catch
            {
                // 低版本默认不透明
            }

            return 0f;
        }
    }
}
