/*
 * Helpers that finish a merged axis title in PowerPoint: they move the merged shape onto the
 * center of its source fragments, tag it as an X or Y title, pick which fragment's shape name to
 * keep, build a preview string from merge segments and decide whether a merged string is
 * acceptable as an axis title. Shape access is late-bound through dynamic or Tags, and exceptions
 * there are swallowed, so a failed move or tag is silently ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
namespace EVNERIA.Services;

  /// <summary>
  /// Origin 坐标轴文字复制/PPT 粘贴后常被拆成多段；同文本、同字号、中心线接近的连续片段合并。
  /// </summary>
  internal static partial class OriginAxisTitleMergeService
  {
      /// <summary>
      /// Centers the merged shape on the combined bounds of the cluster. Example: fragments
      /// spanning left 100 to right 300 give a target center of 200; a merged shape with Left 150
      /// and Width 80 has center 190, so it is shifted right by 10.
      /// </summary>
      private static void TryRepositionMergedAxisTitleToClusterCenter(
          Shape? merged,
          IReadOnlyList<TextFragment> cluster,
          bool horizontal)
      {
          if (merged == null || cluster == null || cluster.Count == 0)
          {
              return;
          }

          if (!TryGetFragmentsBounds(cluster, out var minL, out var minT, out var maxR, out var maxB))
          {
              return;
          }

          double targetCx = (minL + maxR) * 0.5;
          double targetCy = (minT + maxB) * 0.5;

          try
          {
              dynamic dm = merged;
              double mw = (double)dm.Width;
              double mh = (double)dm.Height;
              // Shapes under 1 point in either dimension are left where they are.
              if (mw < 1 || mh < 1)
              {
                  return;
              }

              double mcx = (double)dm.Left + mw * 0.5;
              double mcy = (double)dm.Top + mh * 0.5;
              double dx = targetCx - mcx;
              double dy = targetCy - mcy;
              // Offsets below 1 point are skipped, so a shape that is already centered is not
              // nudged.
              if (Math.Abs(dx) >= 1.0)
              {
                  dm.IncrementLeft(dx);
              }

              if (Math.Abs(dy) >= 1.0)
              {
                  dm.IncrementTop(dy);
              }
          }
          catch
          {
          }
      }

      private static void TryAddOriginAxisTitleTag(Shape? shape, bool horizontal)
      {
          if (shape == null)
          {
              return;
          }

          try
          {
              string val = horizontal ? "X" : "Y";
              try
              {
                  // Deleting first makes the following Add set the value fresh; a delete that
                  // throws, as when the tag is absent, is ignored.
                  shape.Tags.Delete("EVNERIA_ORIGIN_AXIS_TITLE");
              }
              catch
              {
              }

              shape.Tags.Add("EVNERIA_ORIGIN_AXIS_TITLE", val);
          }
          catch
          {
          }
      }

      /// <summary>
      /// 锚点形状需承载「轴英文名」类文本（如 Raman shift、Ti (a.u.)），避免用数值刻度片段命名导出图层。
      /// </summary>
      private static string? PickMergeAnchorShapeName(IReadOnlyList<TextFragment> sorted, double medianFontPt)
      {
          if (sorted == null || sorted.Count == 0)
          {
              return null;
          }

          // Each non-exponent fragment is scored at 10 per letter plus its length, with 80 more
          // for an axis-label word. "Raman shift" scores 10*10+11 = 111 before that bonus, while a
          // tick like "500" scores only 3. The strict comparison keeps the earlier fragment on
          // ties.
          TextFragment? best = null;
          double bestScore = -1;
          foreach (TextFragment f in sorted)
          {
              string t = (f.Text ?? string.Empty).Trim();
              if (t.Length == 0 || IsExponentFragment(f, medianFontPt))
              {
                  continue;
              }

              double sc = t.Count(char.IsLetter) * 10.0 + t.Length;
              if (AxisTitleLabelWordRegex.IsMatch(t))
              {
                  sc += 80;
              }

              if (sc > bestScore)
              {
                  bestScore = sc;
                  best = f;
              }
          }

          // If the best fragment has no shape name, falls back to the first fragment that has one,
          // or null when none does.
          return best != null && !string.IsNullOrEmpty(best.ShapeName)
              ? best.ShapeName
              : sorted.FirstOrDefault(x => !string.IsNullOrEmpty(x.ShapeName))?.ShapeName;
      }

      private static string PreviewMergedTextFromSegments(IReadOnlyList<MergeSegment> segments)
      {
          if (segments == null || segments.Count == 0)
          {
              return string.Empty;
          }

          var sb = new StringBuilder();
          string? prev = null;
          foreach (MergeSegment part in segments)
          {
              string t = (part.Text ?? string.Empty).Trim();
              if (t.Length == 0)
              {
                  continue;
              }

              // Spacing is decided against the previous kept piece, so empty segments never cause
              // doubled spaces.
              if (sb.Length > 0 && NeedsSpaceBetween(prev, t))
              {
                  sb.Append(' ');
              }

              sb.Append(t);
              prev = t;
          }

          return FinalizeAxisTitleText(sb.ToString());
      }

      private static bool IsValidMergedAxisTitle(string? text, double medianFontPt)
      {
          string t = (text ?? string.Empty).Trim();
          // Rejection checks run before the acceptance checks, so a string with a label word is
          // still refused if it mixes opposite axis titles, holds tick numbers or looks corrupted.
          if (t.Length < 3 || t.Count(char.IsLetter) < 2)
          {
              return false;
          }

          if (MergedTextMixesOppositeAxisTitles(t))
          {
              return false;
          }

          if (MergedTextContainsAxisTickNumbers(t))
          {
              return false;
          }

          // Text naming both intensity and Raman and longer than 28 characters is refused.
          if (IsLikelyPlotInteriorAnnotationText(t)
              || (t.IndexOf("intensity", StringComparison.OrdinalIgnoreCase) >= 0
                  && t.IndexOf("raman", StringComparison.OrdinalIgnoreCase) >= 0
                  && t.Length > 28))
          {
              return false;
          }

          // 合并结果仅为「Raman shift」（无括号单位）时排除。
          if (Regex.IsMatch(t, @"^raman\s+shift\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
          {
              return false;
          }

          if (LooksLikeCorruptedAxisTitle(t))
          {
              return false;
          }

          // 括号内单位被拆到别片，坐标轴成对标题会在仅有标签或 mAh 的尾部上停下
          if (t.EndsWith("(", StringComparison.Ordinal)
              || t.EndsWith("（", StringComparison.Ordinal)
              || Regex.IsMatch(t, @"\)\s*\(\s*$", RegexOptions.CultureInvariant))
          {
              return false;
          }

          // A string containing mAh with neither bracket is refused, since its bracketed unit is
          // not present.
          if (t.IndexOf("mAh", StringComparison.OrdinalIgnoreCase) >= 0
              && t.IndexOf('(') < 0 && t.IndexOf(')') < 0)
          {
              return false;
          }

          // 轴标题关键词出现即为强信号（Origin 里纵/横轴真标题）
          if (AxisTitleLabelWordRegex.IsMatch(t) && t.Length <= 96)
          {
              return true;
          }

          // A closing bracket after an opening one, with letters and at most 96 characters, is
          // accepted as a titled unit.
          if (t.IndexOf('(') >= 0 && t.IndexOf(')') > t.IndexOf('('))
          {
              if (t.Any(char.IsLetter) && t.Length <= 96)
              {
                  return true;
              }
          }

          // Last resort: the text is wrapped in a temporary fragment at the median font size, so
          // it passes only if IsExponentFragment does not judge it an exponent.
          var u = new TextFragment { Text = t, FontSizePt = (float)medianFontPt };
          return t.Any(char.IsLetter) && !IsExponentFragment(u, medianFontPt);
      }
  }
