/*
 * Sets superscript formatting on exponent runs inside an axis-title text range.
 * ApplySuperscriptToExponentRuns trims the text and captures a base font profile. If converting
 * Unicode exponents to ASCII changes the text and a base font exists, it passes the result to
 * TryNormalizeAxisTitleExponentText. It then superscripts each "-1" that
 * ShouldApplyUnitExponentSuperscript accepts, plus the trailing "+" of each ion-charge match.
 * Errors on one run are swallowed so later runs still get formatted.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;
using NetOfficeMso = NetOffice.OfficeApi;
using OpenCvSharp;
using Size = System.Windows.Size;
using ApplicationPowerPoint = Microsoft.Office.Interop.PowerPoint.Application;



namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static void ApplySuperscriptToExponentRuns(dynamic textRange, string text, FontProfile exponentFont = null, FontProfile baseFont = null)
{
    if (textRange == null)
        return;
    string s = (textRange.Text as string ?? text ?? string.Empty).Trim();
    if (s.Length == 0)
        return;
    baseFont = CaptureAxisTitleBodyFont(textRange, s, baseFont);
    // Falls back to reading the range's own font when no profile was found or its size is 0.5
    // points or less.
    if (baseFont == null || baseFont.Size <= 0.5f)
    {
        try
        {
            baseFont = CaptureFontProfileFromTextRange(textRange);
        }
        catch
        {
        }
    }
    string asciiText = ConvertUnicodeExponentsToComSuperscriptAscii(s);
    if (!string.Equals(asciiText, s, StringComparison.Ordinal) && baseFont != null)
    {
        s = TryNormalizeAxisTitleExponentText(textRange, asciiText, baseFont);
    }
    else
    {
        s = asciiText;
    }
    // Captured again because conversion may have rewritten the text that later offsets are
    // measured against.
    baseFont = CaptureAxisTitleBodyFont(textRange, s, baseFont);
    string[] exponentPatterns = new string[1] { "-1" };
    foreach (string pattern in exponentPatterns)
    {
        int searchFrom = 0;
        while (searchFrom < s.Length)
        {
            int hit = s.IndexOf(pattern, searchFrom, StringComparison.Ordinal);
            if (hit < 0)
            {
                break;
            }
            if (ShouldApplyUnitExponentSuperscript(s, hit, pattern.Length))
            {
                try
                {
                    ApplySuperscriptRunFont(textRange, hit, pattern, exponentFont, baseFont);
                }
                catch
                {
                }
            }
            // Continuing after the hit keeps one "-1" from being matched twice.
            searchFrom = hit + pattern.Length;
        }
    }
    MatchCollection chargeRuns = IonChargePlusRunRegex.Matches(s);
    foreach (Match match in chargeRuns)
    {
        if (!match.Success || match.Length < 2)
        {
            continue;
        }
        try
        {
            // Targets only the last character of the match, e.g. a 3-character match at index 4
            // gives offset 6.
            int start = match.Index + match.Length - 1;
            ApplySuperscriptRunFont(textRange, start, "+", exponentFont, baseFont);
        }
        catch
        {
        }
    }
}

        /// <summary>
        /// Accepts "-1" after m, g, G or a closing parenthesis, ASCII or full-width, or after "cm".
        /// Otherwise "s-1" in "Rate (s-1)" passes through the parenthesis fallback, while "x-1"
        /// alone fails.
        /// </summary>
        private static bool ShouldApplyUnitExponentSuperscript(string text, int index, int length)
        {
            if (string.IsNullOrEmpty(text) || index < 0 || length <= 0 || index + length > text.Length)
            {
                return false;
            }

            if (!string.Equals(text.Substring(index, length), "-1", StringComparison.Ordinal))
            {
                return false;
            }

            if (index > 0)
            {
                char prev = text[index - 1];
                if (prev == 'm' || prev == 'g' || prev == 'G' || prev == ')' || prev == '）')
                {
                    return true;
                }
            }

            if (index >= 2 && text.Substring(Math.Max(0, index - 2), Math.Min(2, index)).IndexOf("cm", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Checks the whole text, not the hit's position: the first '(' must come before the
            // first ')'.
            return text.IndexOf('(') >= 0 && text.IndexOf(')') > text.IndexOf('(');
        }
    }
}
