/*
 * Loads a list of hex color strings from a swatch file, either picked by the user in a dialog or
 * given by path. The path is routed by its extension: .ase files go through a big-endian binary
 * block parser, and every other file is read as JSON, first as a full style file and then as a
 * plain import file. Both routes end in NormalizeList, so every successful import returns a
 * non-empty, de-duplicated list, and any failure surfaces as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using System.Windows.Media;
using EVNERIA.Services.ColorTools;

namespace EVNERIA.Services.ColorScheme
{
    /// <summary>
    /// Plain JSON shape used as the fallback when the full style file yields nothing; Favorites is
    /// checked before Colors.
    /// </summary>
    [DataContract]
    internal sealed class ColorSchemeImportFile
    {
        [DataMember] public List<string> Favorites { get; set; }
        [DataMember] public List<string> Colors { get; set; } = new List<string>();
    }

    internal static class ColorSchemeImportService
    {
        /// <summary>
        /// Returns null when the dialog is cancelled, so callers must tell null (no choice made)
        /// apart from an exception (file missing, unreadable or without colors).
        /// </summary>
        internal static List<string> PromptImport()
        {
            using (OpenFileDialog dlg = new OpenFileDialog
                   {
                       Filter = "色板 (*.json;*.ase)|*.json;*.ase|JSON (*.json)|*.json|ASE (*.ase)|*.ase|所有文件 (*.*)|*.*",
                       Title = "导入色板"
                   })
            {
                if (dlg.ShowDialog() != DialogResult.OK)
                    return null;
                return ImportFile(dlg.FileName);
            }
        }

        internal static List<string> ImportFile(string path)
        {
            // Missing or blank paths are rejected up front, so both parsers can assume a readable
            // file.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new InvalidOperationException("找不到色板文件。");
            // The extension match is case-insensitive via ToLowerInvariant; any other extension,
            // including none, falls through to the JSON parser.
            if (string.Equals(Path.GetExtension(path)?.ToLowerInvariant(), ".ase", StringComparison.Ordinal))
                return ImportAse(path);
            return ImportJson(path);
        }

        private static List<string> ImportJson(string path)
        {
            // The text is read once, and each attempt wraps a fresh MemoryStream because
            // ReadObject consumes the stream it reads.
            string json = File.ReadAllText(path, Encoding.UTF8);
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // First attempt reads the full style file; any exception here, as well as a
                // favorites list that is absent or empty, simply moves on to the simpler shape.
                try
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ColorSchemeStyleFile));
                    ColorSchemeStyleFile full = (ColorSchemeStyleFile)ser.ReadObject(ms);
                    if (full?.Options?.Favorites != null && full.Options.Favorites.Count > 0)
                        return NormalizeList(full.Options.Favorites);
                }
                catch
                {
                    /* fall through */
                }
            }

            // This second attempt has no catch, so a deserialization error here reaches the
            // caller; Favorites wins over Colors when both are filled.
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ColorSchemeImportFile));
                ColorSchemeImportFile imp = (ColorSchemeImportFile)ser.ReadObject(ms);
                if (imp?.Favorites != null && imp.Favorites.Count > 0)
                    return NormalizeList(imp.Favorites);
                if (imp?.Colors != null && imp.Colors.Count > 0)
                    return NormalizeList(imp.Colors);
            }

            // Reached only when both lists are null or empty.
            throw new InvalidOperationException("JSON 中未找到 colors / favorites 字段。");
        }

        private static List<string> ImportAse(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            // The file must start with "ASEF" and hold the 12-byte header; parsing starts right
            // after it.
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "ASEF")
                throw new InvalidOperationException("不是有效的 ASE 色板文件。");

            List<string> colors = new List<string>();
            int pos = 12;
            // Each block starts with a 2-byte type and a 4-byte big-endian length, so at least 6
            // bytes must remain; a negative or overrunning length stops the loop but keeps the
            // colors found so far.
            while (pos + 6 <= data.Length)
            {
                ushort blockType = ReadUInt16Be(data, pos);
                pos += 2;
                int blockLen = ReadInt32Be(data, pos);
                pos += 4;
                if (blockLen < 0 || pos + blockLen > data.Length)
                    break;

                // Type 0x0001 blocks hold a name length in UTF-16 units, the name, then a
                // four-character color model; only "RGB " with room for the tag and three floats
                // is read, and other models are skipped.
                if (blockType == 0x0001)
                {
                    int o = pos;
                    ushort nameLen = ReadUInt16Be(data, o);
                    o += 2 + nameLen * 2;
                    if (o + 16 <= pos + blockLen && Encoding.ASCII.GetString(data, o, 4) == "RGB ")
                    {
                        o += 4;
                        float r = ReadFloatBe(data, o);
                        o += 4;
                        float g = ReadFloatBe(data, o);
                        o += 4;
                        float b = ReadFloatBe(data, o);
                        // Each channel is clamped to 0..1 before scaling; for example 0.5 gives
                        // 127.5, which Math.Round rounds to the even value 128.
                        byte rr = (byte)Math.Round(Math.Max(0, Math.Min(1, r)) * 255);
                        byte gg = (byte)Math.Round(Math.Max(0, Math.Min(1, g)) * 255);
                        byte bb = (byte)Math.Round(Math.Max(0, Math.Min(1, b)) * 255);
                        colors.Add(ColorCore.ToHex(Color.FromRgb(rr, gg, bb)));
                    }
                }

                // pos moves by the declared length whatever the block type, so unknown blocks are
                // skipped whole.
                pos += blockLen;
            }

            if (colors.Count == 0)
                throw new InvalidOperationException("ASE 文件中未解析到 RGB 颜色。");
            return NormalizeList(colors);
        }

        /// <summary>
        /// These big-endian readers return 0 instead of throwing when the value would run past the
        /// array.
        /// </summary>
        private static ushort ReadUInt16Be(byte[] bytes, int offset)
        {
            if (offset + 2 > bytes.Length)
                return 0;
            return (ushort)((bytes[offset] << 8) | bytes[offset + 1]);
        }

        private static int ReadInt32Be(byte[] bytes, int offset)
        {
            if (offset + 4 > bytes.Length)
                return 0;
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        private static float ReadFloatBe(byte[] bytes, int offset)
        {
            if (offset + 4 > bytes.Length)
                return 0;
            // The bytes are reversed so BitConverter reads the big-endian float in little-endian
            // order.
            byte[] be = { bytes[offset + 3], bytes[offset + 2], bytes[offset + 1], bytes[offset] };
            return BitConverter.ToSingle(be, 0);
        }

        /// <summary>
        /// Keeps the order of first occurrence; blank entries are dropped, and duplicates are
        /// compared after NormalizeHex and without regard to case, so an all-blank input throws.
        /// </summary>
        private static List<string> NormalizeList(IEnumerable<string> colors)
        {
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in colors)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                string hex = ColorSchemeColorUtils.NormalizeHex(raw);
                if (seen.Add(hex))
                    result.Add(hex);
            }

            if (result.Count == 0)
                throw new InvalidOperationException("色板中没有有效颜色。");
            return result;
        }
    }
}
