/*
 * Turns a list of hex colour strings into export formats: a binary ASE swatch file, Python and R
 * plotting snippets, MATLAB and matplotlib colormap scripts, and rectangles drawn on a PowerPoint
 * slide. Each Export method throws InvalidOperationException on a null or empty list before
 * anything is written. File exporters build the whole content in memory and write it in one call.
 * The ASE path uses WriteAseColor and WriteBigEndian, and both slide paths use ParseOleRgb. The
 * Prompt methods only choose a path with a save dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.ColorScheme;

/// <summary>
/// 配色导出（ASE / Python / R / Colormap）+ PPT 幻灯片导出
/// </summary>
internal static class ColorSchemeExportService
{
    /// <summary>
    /// Shape type passed to Shapes.AddShape; 1 is the Office rectangle autoshape.
    /// </summary>
    private const int MsoShapeRectangle = 1;

    #region ASE (Adobe Swatch Exchange)

    internal static void ExportAse(IList<string> hexColors, string path)
    {
        if (hexColors == null || hexColors.Count == 0)
        {
            throw new InvalidOperationException("收藏夹为空，无法导出。");
        }

        // The file is built in a memory stream and written once at the end, so an exception
        // part-way through creates no file.
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        // ASE header: the "ASEF" signature, version 1.0 as two big-endian 16-bit parts, then the
        // block count.
        bw.Write(Encoding.ASCII.GetBytes("ASEF"));
        WriteBigEndian(bw, BitConverter.GetBytes((ushort)1));
        WriteBigEndian(bw, BitConverter.GetBytes((ushort)0));
        // No groups are written, so the block count equals the number of colours.
        WriteBigEndian(bw, BitConverter.GetBytes((uint)hexColors.Count));
        for (var i = 0; i < hexColors.Count; i++)
        {
            // Swatch names are 1-based, so the first entry is named "Color 1".
            WriteAseColor(bw, $"Color {i + 1}", hexColors[i]);
        }

        File.WriteAllBytes(path, ms.ToArray());
    }

    #endregion

    #region Python

    internal static void ExportPython(IList<string> hexColors, string path)
    {
        if (hexColors == null || hexColors.Count == 0)
        {
            throw new InvalidOperationException("收藏夹为空，无法导出。");
        }

        var sb = new StringBuilder();
        sb.AppendLine("# ALVOFEN-LORVARA Color Scheme");
        sb.AppendLine("colors = [");
        foreach (var h in hexColors)
        {
            // Each value is written exactly as given, without normalising or escaping, and the
            // trailing comma is valid in a Python list.
            sb.AppendLine($"    \"{h}\",");
        }

        sb.AppendLine("]");
        sb.AppendLine();
        sb.AppendLine("import matplotlib.pyplot as plt");
        sb.AppendLine("from cycler import cycler");
        sb.AppendLine("plt.rcParams['axes.prop_cycle'] = cycler(color=colors)");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    #endregion

    #region R

    internal static void ExportR(IList<string> hexColors, string path)
    {
        if (hexColors == null || hexColors.Count == 0)
        {
            throw new InvalidOperationException("收藏夹为空，无法导出。");
        }

        // The values are joined rather than written one per line because R's c() does not accept a
        // trailing comma.
        var quoted = string.Join(", ", hexColors.Select(h => $"\"{h}\""));
        var sb = new StringBuilder();
        sb.AppendLine("# ALVOFEN-LORVARA Color Scheme");
        sb.AppendLine($"cols <- c({quoted})");
        sb.AppendLine("scale_color_manual(values = cols)");
        sb.AppendLine("scale_fill_manual(values = cols)");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    #endregion

    #region Colormap (ColorMap 工具)

    internal static void ExportMatlabColormap(IList<string> hexColors, string path)
    {
        if (hexColors == null || hexColors.Count == 0)
        {
            throw new InvalidOperationException("Colormap 为空，无法导出。");
        }

        var sb = new StringBuilder();
        sb.AppendLine("% ALVOFEN-LORVARA Colormap (ColorMap tool)");
        sb.AppendLine("map = [");
        foreach (var h in hexColors)
        {
            var c = ElementPalette.ParseHex(h, System.Windows.Media.Colors.Gray);
            // Invariant formatting keeps '.' as the decimal separator in any culture. For example,
            // #FF8000 becomes "1.000000 0.501961 0.000000;".
            sb.AppendLine(FormattableString.Invariant($"    {c.R / 255.0:0.000000} {c.G / 255.0:0.000000} {c.B / 255.0:0.000000};"));
        }

        sb.AppendLine("];");
        sb.AppendLine("colormap(map);");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    internal static void ExportPythonColormap(IList<string> hexColors, string path)
    {
        if (hexColors == null || hexColors.Count == 0)
        {
            throw new InvalidOperationException("Colormap 为空，无法导出。");
        }

        var sb = new StringBuilder();
        sb.AppendLine("# ALVOFEN-LORVARA Colormap");
        sb.AppendLine("from matplotlib.colors import ListedColormap");
        sb.AppendLine("map_colors = [");
        foreach (var h in hexColors)
        {
            sb.AppendLine($"    \"{h}\",");
        }

        sb.AppendLine("]");
        sb.AppendLine("cmap = ListedColormap(map_colors)");
        // The registration line is emitted as a comment, so the script only defines cmap.
        sb.AppendLine("# plt.cm.register_cmap('evneria', cmap)  # optional");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    internal static void ExportColormapBarToSlide(Slide slide, IList<string> map)
    {
        if (slide == null)
        {
            throw new InvalidOperationException("未找到当前幻灯片。");
        }

        if (map == null || map.Count == 0)
        {
            throw new InvalidOperationException("Colormap 为空。");
        }

        float pageW;
        float pageH;
        try
        {
            // If reading the master size throws, the code falls back to 720 by 540 points.
            pageW = slide.Master.Width;
            pageH = slide.Master.Height;
        }
        catch
        {
            pageW = 720;
            pageH = 540;
        }

        // The bar takes 82% of the page width, capped at 620. For example, a 960-wide page gives
        // 787.2, which is capped to 620 with a left edge of 170.
        var barW = Math.Min(pageW * 0.82f, 620f);
        var barH = 36f;
        var barLeft = (pageW - barW) * 0.5f;
        var barTop = pageH * 0.42f;
        // At most 256 cells are drawn, and longer maps are sampled. cellW therefore shrinks as the
        // cell count grows.
        var sampleN = Math.Min(map.Count, 256);
        var cellW = barW / sampleN;

        dynamic sh = slide;
        for (var i = 0; i < sampleN; i++)
        {
            // This spreads sampleN cells evenly over the whole map, with both ends included. For a
            // 512-entry map, cell 1 maps to round(511/255) = 2 and cell 255 maps to 511. The Count
            // <= 1 check avoids dividing by zero, because sampleN - 1 is 0 only when the map has a
            // single entry.
            var idx = map.Count <= 1
                ? 0
                : (int)Math.Round(i / (double)(sampleN - 1) * (map.Count - 1));
            var ole = ParseOleRgb(map[idx]);
            // Each cell is 0.5 points wider than its step so that neighbours overlap and no gaps
            // show, and it is never narrower than 1 point.
            Shape box = sh.Shapes.AddShape(MsoShapeRectangle, barLeft + (i * cellW), barTop, Math.Max(1f, cellW + 0.5f), barH);
            try
            {
                dynamic b = box;
                // -1 and 0 are the Office tri-state true and false values.
                b.Fill.Visible = -1;
                b.Fill.ForeColor.RGB = ole;
                b.Line.Visible = 0;
            }
            catch
            {
                // single swatch skip
            }
        }
    }

    #endregion

    #region PPT Export

    internal static void ExportToSlide(Slide slide, IList<string> hexColors)
    {
        if (slide == null)
        {
            throw new InvalidOperationException("未找到当前幻灯片。");
        }

        if (hexColors == null || hexColors.Count == 0)
        {
            throw new InvalidOperationException("收藏夹为空，无法导出。");
        }

        float pageW;
        float pageH;
        try
        {
            pageW = slide.Master.Width;
            pageH = slide.Master.Height;
        }
        catch
        {
            pageW = 720;
            pageH = 540;
        }

        var n = hexColors.Count;
        const float cellGap = 6f;
        const float swatchH = 48f;
        const float labelH = 18f;
        // Each cell is 72 points wide plus 6-point gaps, with the total capped at 85% of the page.
        // On a 720-wide page, 5 colours give 384 points and cells of 72. Ten colours give 774,
        // capped to 612, so each cell is (612 - 54) / 10 = 55.8.
        var totalW = Math.Min(pageW * 0.85f, (n * 72f) + (cellGap * (n - 1)));
        var cellW = (totalW - (cellGap * (n - 1))) / n;
        var left0 = (pageW - totalW) * 0.5f;
        var top0 = pageH * 0.38f;

        dynamic sh = slide;
        for (var i = 0; i < n; i++)
        {
            // The label shows the normalised hex in upper case, while the fill uses the same
            // normalised value.
            var hex = ColorSchemeColorUtils.NormalizeHex(hexColors[i]);
            var oleRgb = ParseOleRgb(hex);
            var left = left0 + (i * (cellW + cellGap));

            Shape swatch = sh.Shapes.AddShape(MsoShapeRectangle, left, top0, cellW, swatchH);
            try
            {
                dynamic sw = swatch;
                sw.Fill.Visible = -1;
                sw.Fill.ForeColor.RGB = oleRgb;
                sw.Line.Visible = 0;
            }
            catch
            {
                // skip swatch fill
            }

            // Orientation 1 makes a horizontal text box placed 4 points below the swatch.
            Shape label = sh.Shapes.AddTextbox(1, left, top0 + swatchH + 4f, cellW, labelH);
            try
            {
                dynamic lb = label;
                lb.TextFrame.TextRange.Text = hex.ToUpperInvariant();
                lb.TextFrame.TextRange.Font.Size = 9;
                // Alignment 2 centres the text under the swatch.
                lb.TextFrame.TextRange.ParagraphFormat.Alignment = 2;
                lb.Fill.Visible = 0;
                lb.Line.Visible = 0;
            }
            catch
            {
                // skip label
            }
        }
    }

    #endregion

    #region Dialogs

    internal static void PromptExportAse(IList<string> hexColors)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "Adobe Swatch (*.ase)|*.ase",
            FileName = "FireLorvara-colors.ase",
            Title = "导出 ASE 色板",
        };
        // Cancelling returns without writing or reporting anything.
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        ExportAse(hexColors, dialog.FileName);
    }

    internal static void PromptExportPython(IList<string> hexColors)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "Python (*.py)|*.py",
            FileName = "evneria_colors.py",
            Title = "导出 Python 配色",
        };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        ExportPython(hexColors, dialog.FileName);
    }

    internal static void PromptExportR(IList<string> hexColors)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "R Script (*.R)|*.R",
            FileName = "evneria_colors.R",
            Title = "导出 R 配色",
        };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        ExportR(hexColors, dialog.FileName);
    }

    #endregion

    #region Helpers

    private static void WriteAseColor(BinaryWriter bw, string name, string hex)
    {
        var color = ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray);
        // The name is UTF-16 big-endian with a terminating null. "Color 1" gives 8 units or 16
        // bytes, so blockLen = 2 + 16 + 4 + 12 + 2 = 36.
        var nameBytes = Encoding.BigEndianUnicode.GetBytes(name + "\0");
        // The block length counts the name-length field, the name bytes, the colour-model tag,
        // three 4-byte floats and the 2-byte colour type.
        var blockLen = 2 + nameBytes.Length + 4 + 12 + 2;
        // Block type 0x0001 marks a colour entry.
        WriteBigEndian(bw, BitConverter.GetBytes((ushort)0x0001));
        WriteBigEndian(bw, BitConverter.GetBytes((uint)blockLen));
        // The name length counts UTF-16 units including the null, not bytes.
        WriteBigEndian(bw, BitConverter.GetBytes((ushort)(name.Length + 1)));
        bw.Write(nameBytes);
        bw.Write(Encoding.ASCII.GetBytes("RGB "));
        WriteBigEndian(bw, BitConverter.GetBytes((float)(color.R / 255.0)));
        WriteBigEndian(bw, BitConverter.GetBytes((float)(color.G / 255.0)));
        WriteBigEndian(bw, BitConverter.GetBytes((float)(color.B / 255.0)));
        // Colour type 2 marks a normal (non-global, non-spot) swatch.
        WriteBigEndian(bw, BitConverter.GetBytes((ushort)2));
    }

    private static void WriteBigEndian(BinaryWriter bw, byte[] bytes)
    {
        // BitConverter returns bytes in machine order, so they are reversed in place on
        // little-endian hosts to produce the big-endian order that ASE requires.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        bw.Write(bytes);
    }

    private static int ParseOleRgb(string hex)
    {
        var color = ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray);
        // OLE colours put red in the lowest byte. For example, #FF8000 packs to 0x0080FF, which is
        // 33023.
        return color.R | (color.G << 8) | (color.B << 16);
    }

    #endregion
}
