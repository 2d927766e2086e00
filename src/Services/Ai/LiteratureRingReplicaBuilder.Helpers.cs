using System.Text;
using EVNERIA.Services.Schematic;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureRingReplicaBuilder
    {
        private static bool TryParseHtmlColor(string html, out int oleRgb) =>
            LiteratureFigureToPptService.TryParseHtmlColor(html, out oleRgb);

        private static void TryDelete(string path) => SchematicPictureIo.TryDelete(path);

        /// <summary>Shape names keep letters, digits and '_' (other characters become '_'), at most 64 characters.</summary>
        private static string SanitizeName(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in name ?? string.Empty)
            {
                // The length is checked before appending, so at most 64 characters are kept and
                // longer names are cut.
                if (sb.Length >= 64)
                    break;
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            }
            // Only null or empty input reaches the default, because blanks and symbols already
            // became '_'.
            return sb.Length == 0 ? "EVNERIA_Ring" : sb.ToString();
        }
    }
}
