/*
 * Formats each character of a pattern found in a late-bound text range with an exponent font
 * derived from the base font, then sets it as superscript.
 */
namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static void ApplySuperscriptRunFont(dynamic textRange, int zeroBasedIndex, string pattern, FontProfile exponentFont, FontProfile baseFont)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return;
            }

            FontProfile effectiveExponentFont = NormalizeExponentFontProfile(exponentFont, baseFont);
            if (effectiveExponentFont == null)
            {
                return;
            }

            for (int i = 0; i < pattern.Length; i++)
            {
                // Any error on one character is swallowed, so the remaining characters of the
                // pattern are still formatted.
                try
                {
                    // Characters takes one-based positions, so zeroBasedIndex 3 and i 0 select the
                    // fourth character.
                    dynamic run = textRange.Characters(zeroBasedIndex + 1 + i, 1);
                    run.Font.Superscript = 0;
                    run.Font.Subscript = 0;
                    ApplyFontProfileBaseOnly(run, effectiveExponentFont);
                    run.Font.Bold = effectiveExponentFont.Bold;
                    run.Font.Size = effectiveExponentFont.Size;
                    run.Font.Superscript = -1;
                    run.Font.Size = effectiveExponentFont.Size;
                }
                catch
                {
                }
            }
        }
    }
}
