/*
 * Reads MOL text from a file or a string into a MolStructure. Both entry points split the input
 * into lines and hand them to ParseFromLines. That method reads the title from the first line and
 * the atom and bond counts from the fourth, then reads that many atom lines followed by that many
 * bond lines. Fixed-width columns are tried first and whitespace splitting is the fallback.
 * Missing or malformed values are either skipped or become zero, but a result without any atoms
 * throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EVNERIA.Services.Mol;

internal static class MolFileParser
{
    internal static MolStructure Parse(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("找不到 MOL 文件。", path);

        return ParseFromLines(File.ReadAllLines(path));
    }

    internal static MolStructure ParseFromText(string molText)
    {
        if (string.IsNullOrWhiteSpace(molText))
            throw new InvalidOperationException("MOL 内容为空。");

        // Normalising CRLF first keeps a stray '\r' off every line.
        return ParseFromLines(molText.Replace("\r\n", "\n").Split('\n'));
    }

    private static MolStructure ParseFromLines(string[] lines)
    {
        if (lines.Length < 5)
            throw new InvalidOperationException("MOL 文件格式无效。");

        MolStructure mol = new MolStructure { Title = lines[0].Trim() };
        // For a counts line "  5  4  0", the fixed columns give "5" and "4". Whitespace splitting
        // is used only when the first two 3-wide fields are not integers.
        string[] counts = SplitFixedInts(lines[3], 2)
            ?? lines[3].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (counts.Length < 2)
            throw new InvalidOperationException("MOL 计数行无效。");

        int atomCount = int.Parse(counts[0], CultureInfo.InvariantCulture);
        int bondCount = int.Parse(counts[1], CultureInfo.InvariantCulture);
        int line = 4;

        // A line with fewer than four fields adds no atom but still advances the line counter. The
        // loop also stops early if the file runs out of lines.
        for (int i = 0; i < atomCount && line < lines.Length; i++, line++)
        {
            string raw = lines[line];
            System.Collections.Generic.List<string> parts = SplitFixedMolLine(raw);
            if (parts.Count >= 4)
            {
                mol.Atoms.Add(new MolAtom
                {
                    X = ParseFloat(parts[0]),
                    Y = ParseFloat(parts[1]),
                    Z = ParseFloat(parts[2]),
                    Element = NormalizeElement(parts[3])
                });
            }
        }

        for (int i = 0; i < bondCount && line < lines.Length; i++, line++)
        {
            // Fixed columns are tried first, so "  1  2  1" yields "1", "2", "1" even when the
            // numbers run together.
            var bondParts = SplitFixedInts(lines[line], 3)?.ToList() ?? SplitFixedMolLine(lines[line]);
            if (bondParts.Count < 3)
                continue;

            // File indices are one-based. "1 2" becomes atoms 0 and 1, and a bond naming an atom
            // that was not read is dropped.
            int a = int.Parse(bondParts[0], CultureInfo.InvariantCulture) - 1;
            int b = int.Parse(bondParts[1], CultureInfo.InvariantCulture) - 1;
            int order = int.Parse(bondParts[2], CultureInfo.InvariantCulture);
            if (a >= 0 && b >= 0 && a < mol.Atoms.Count && b < mol.Atoms.Count)
                mol.Bonds.Add(new MolBond { AtomA = a, AtomB = b, Order = order });
        }

        if (mol.Atoms.Count == 0)
            throw new InvalidOperationException("MOL 文件未包含原子。");

        return mol;
    }

    /// <summary>V2000 atom block is 10-character fixed width columns; plain split breaks negative coords.</summary>
    private static System.Collections.Generic.List<string> SplitFixedMolLine(string line)
    {
        if (string.IsNullOrEmpty(line))
            return new System.Collections.Generic.List<string>();

        // A 33-character line covers three 10-wide coordinate fields plus the 3-wide symbol field
        // at columns 30 to 32.
        if (line.Length >= 33)
        {
            return new System.Collections.Generic.List<string>
            {
                line.Substring(0, 10).Trim(),
                line.Substring(10, 10).Trim(),
                line.Substring(20, 10).Trim(),
                line.Substring(30, 3).Trim()
            };
        }

        return line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>Reads leading 3-wide integer columns; returns null if the line does not fit that layout.</summary>
    private static string[] SplitFixedInts(string line, int count)
    {
        // Returns null for a short line or any non-integer field, for example "abc".
        if (line == null || line.Length < count * 3)
            return null;

        string[] fields = new string[count];
        for (int i = 0; i < count; i++)
        {
            fields[i] = line.Substring(i * 3, 3).Trim();
            if (!int.TryParse(fields[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                return null;
        }

        return fields;
    }

    private static float ParseFloat(string text)
    {
        // Text that cannot be parsed leaves value at its default, so it reads as 0.
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value);
        return value;
    }

    private static string NormalizeElement(string raw)
    {
        // A blank element field is treated as carbon.
        if (string.IsNullOrWhiteSpace(raw))
            return "C";

        string s = raw.Trim();
        // Only the first two characters are kept, so "CL" and "cla" both become "Cl".
        if (s.Length >= 2)
            return char.ToUpperInvariant(s[0]) + s.Substring(1, 1).ToLowerInvariant();

        return s.ToUpperInvariant();
    }
}
