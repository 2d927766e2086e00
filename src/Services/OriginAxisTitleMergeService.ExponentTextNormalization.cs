/*
 * Converts an axis title's exponent text with a helper, writes the result into the PowerPoint text
 * range and applies the base font to everything except exponent runs. The caller gets back the
 * text now in effect.
 */
using System;
using System.Windows;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        #region Post-process: PPT title exponent → Origin-like
        private static string TryNormalizeAxisTitleExponentText(
            dynamic textRange,
            string text,
            FontProfile baseFont)
        {
            if (textRange == null || string.IsNullOrEmpty(text) || baseFont == null)
                return text;

            string normalized = ConvertUnicodeExponentsToComSuperscriptAscii(text);
            // Identical text means there was nothing to convert, so the range is not touched.
            if (string.Equals(normalized, text, StringComparison.Ordinal))
                return text;

            try
            {
                // The base font is applied to the old text, then again after replacement.
                ApplyBaseFontExcludingExponentRuns(textRange, text, baseFont);

                textRange.Text = normalized;
                ApplyBaseFontExcludingExponentRuns(textRange, normalized, baseFont);
            }
            catch
            {
                // On any failure the original text is returned.
                return text;
            }

            return normalized;
        }
        #endregion

    }
}
