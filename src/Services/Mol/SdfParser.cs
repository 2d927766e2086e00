/*
 * Reads only the first record of SDF text, meaning everything before the first "$$$$" delimiter,
 * and passes it to MolFileParser.
 */
using System;
using System.IO;

namespace EVNERIA.Services.Mol
{
    internal static class SdfParser
    {
        internal static MolStructure ParseFirstRecord(string sdfText)
        {
            if (string.IsNullOrWhiteSpace(sdfText))
            {
                throw new InvalidOperationException("SDF 内容为空。");
            }

            var end = sdfText.IndexOf("$$$$", StringComparison.Ordinal);
            // With no delimiter, the whole text is treated as one record.
            var firstRecord = end >= 0 ? sdfText.Substring(0, end) : sdfText;
            return MolFileParser.ParseFromText(firstRecord);
        }

        internal static MolStructure ParseFirstRecordFromFile(string path)
        {
            // A blank path and a missing file both raise FileNotFoundException.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("找不到 SDF 文件。", path);
            }

            return ParseFirstRecord(File.ReadAllText(path));
        }
    }
}
