/*
 * Renders a JournalTemplate as a read-only text report for display, with one key–value line per
 * field, grouped under bracketed section headings and separated by blank lines. The Kv overloads
 * choose a format by value type. Small helpers turn the border rule code, the nullable check
 * flags, lists and whitespace-sensitive strings into readable text. Numbers use the invariant
 * culture, so the output does not depend on the user's locale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EVNERIA.Services
{
    internal static class JournalTemplateDisplayText
    {
        public static string BuildDetailText(JournalTemplate t)
        {
            // A null template yields a fixed placeholder message instead of the report.
            if (t == null)
                return "（无选中的期刊模板）";

            var sb = new StringBuilder();
            sb.AppendLine("以下为当前模板在 JSON 中可提供的字段。数值为 0 或空行通常表示未在数据文件中设置。");
            sb.AppendLine();

            sb.AppendLine("【基础】");
            sb.AppendLine(Kv("模板名称", t.TemplateName));
            sb.AppendLine(Kv("出版社", t.Publisher));
            sb.AppendLine(Kv("学科", t.Discipline));
            sb.AppendLine(Kv("Id", t.Id));
            sb.AppendLine(Kv("作者指南", t.OfficialGuideUrl));
            sb.AppendLine(Kv("来自内置", t.IsFromBuiltIn ? "是" : "否"));
            sb.AppendLine(Kv("自定义标记", t.IsCustomTemplate ? "是" : "否"));
            sb.AppendLine(Kv("Schema 版本", t.SchemaVersion));
            sb.AppendLine();

            sb.AppendLine("【版面 cm】");
            sb.AppendLine(Kv("单栏宽", t.SingleColumnCm, "cm"));
            sb.AppendLine(Kv("双栏宽", t.DoubleColumnCm, "cm"));
            sb.AppendLine(Kv("图最大高", t.MaxFigureHeightCm, "cm"));
            sb.AppendLine(Kv("列间距", t.SubFigureColumnGapMm, "mm"));
            sb.AppendLine(Kv("行间距", t.SubFigureRowGapMm, "mm"));
            // The legacy unified gap is listed beside the split gaps. All three are shown as
            // stored, not as the Resolved spacing values used for layout.
            sb.AppendLine(Kv("子图间距（统一，兼容旧数据）", t.SubFigureGapMm, "mm"));
            sb.AppendLine(Kv("安全留白", t.SafeMarginCm, "cm"));
            sb.AppendLine();

            sb.AppendLine("【分辨率 DPI】");
            sb.AppendLine(Kv("线稿/矢量类", t.LineArtDpi, "DPI（整页导出同步为线稿时参考）"));
            sb.AppendLine(Kv("灰度图", t.GrayImageDpi, "DPI"));
            sb.AppendLine(Kv("彩色图", t.ColorImageDpi, "DPI"));
            sb.AppendLine();

            sb.AppendLine("【色彩与对比】");
            sb.AppendLine(Kv("色彩模式", t.ColorMode));
            sb.AppendLine(Kv("禁彩虹/渐变", t.ForbidGradientRainbow));
            sb.AppendLine(Kv("禁透明", t.ForbidTransparent));
            sb.AppendLine(Kv("黑白印刷兼容", t.MonochromePrintCompatible));
            sb.AppendLine(Kv("最低对比度", t.MinColorContrast));
            sb.AppendLine();

            sb.AppendLine("【图形】");
            sb.AppendLine(Kv("禁 3D", t.Forbid3DEffect));
            sb.AppendLine(Kv("禁阴影", t.ForbidShadowEffect));
            sb.AppendLine(Kv("外框规则", BorderRuleText(t.BorderRule)));
            sb.AppendLine();

            sb.AppendLine("【线宽 pt】");
            sb.AppendLine(Kv("最小线宽", t.MinLineWidthPt, "pt"));
            sb.AppendLine(Kv("推荐线宽", t.StandardLineWidthPt, "pt"));
            sb.AppendLine();

            sb.AppendLine("【字体】");
            sb.AppendLine(Kv("主字体", t.MainFont));
            sb.AppendLine(Kv("坐标轴/图例字体", t.AxisFont));
            sb.AppendLine(Kv("图内最小字号", t.MinFontSizePt, "pt"));
            sb.AppendLine(Kv("物理量斜体", t.ItalicPhysicalQuantity));
            sb.AppendLine(Kv("单位正体", t.SymbolUnitRegular));
            sb.AppendLine();

            sb.AppendLine("【子图标签】");
            sb.AppendLine(Kv("LabelCase", t.LabelCase));
            sb.AppendLine(Kv("前缀", ShowWhitespace(t.LabelPrefix)));
            sb.AppendLine(Kv("后缀", ShowWhitespace(t.LabelSuffix)));
            sb.AppendLine(Kv("示例", t.LabelDemo));
            sb.AppendLine();

            sb.AppendLine("【图题】");
            sb.AppendLine(Kv("图题前缀", t.CaptionPrefix));
            sb.AppendLine(Kv("图号加粗", t.CaptionNumberBold));
            sb.AppendLine();

            sb.AppendLine("【导出/命名】");
            sb.AppendLine(Kv("允许格式", ListOrDash(t.AllowExportFormats)));
            sb.AppendLine(Kv("矢量嵌入字体", t.NeedEmbedFont));
            sb.AppendLine(Kv("文字转曲", t.NeedTextOutline));
            sb.AppendLine(Kv("TIFF 需 LZW", t.NeedLzwCompress));
            sb.AppendLine(Kv("单文件最大", t.MaxFileSizeMB, "MB"));
            sb.AppendLine(Kv("文件命名规则", t.FileNameRule));
            sb.AppendLine();

            sb.AppendLine("【表征图】");
            sb.AppendLine(Kv("需比例尺", t.RequireScaleBar));
            sb.AppendLine();

            sb.AppendLine("【补充材料 SI】");
            sb.AppendLine(Kv("有独立 SI 规则", t.HasSISpecialRule));
            sb.AppendLine(Kv("SI DPI", t.SIDpi, "DPI"));
            sb.AppendLine(Kv("SI 单栏宽", t.SISingleColumnCm, "cm"));
            sb.AppendLine();

            sb.AppendLine("【投稿检查（自动）】");
            sb.AppendLine(Kv("检查嵌入位图线宽", TriStateHint(t.CheckBitmapStrokeWidth)));
            sb.AppendLine(Kv("检查子图间距（任意摆放推断）", TriStateGeneric(t.CheckSubfigureSpacing)));

            // TrimEnd drops the newline appended after the last line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Codes 1 and 2 have their own text; 0 and any other number, such as 3 or -1, are shown as
        /// the no-requirement text.
        /// </summary>
        private static string BorderRuleText(int rule)
        {
            switch (rule)
            {
                case 1: return "1 = 必须外框";
                case 2: return "2 = 禁止外框";
                default: return "0 = 无要求";
            }
        }

        /// <summary>
        /// A null or empty string shows a dash; a whitespace-only string is printed as it is.
        /// </summary>
        private static string Kv(string key, string value)
        {
            return key + "：" + (string.IsNullOrEmpty(value) ? "—" : value);
        }

        /// <summary>
        /// A zero is shown with a dash-or-zero marker, because the report cannot tell an unset
        /// field from an explicit 0.
        /// </summary>
        private static string Kv(string key, int value, string unit)
        {
            if (value == 0)
                return key + "：— 或 0 " + unit;
            return key + "：" + value.ToString(CultureInfo.InvariantCulture) + " " + unit;
        }

        /// <summary>
        /// Unlike the unit overload, this prints zero plainly; it is used for MinColorContrast and
        /// SchemaVersion.
        /// </summary>
        private static string Kv(string key, int value)
        {
            return key + "：" + value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Kv(string key, double value, string unit)
        {
            if (value == 0)
                return key + "：— 或 0 " + unit;
            // The "0.###" format keeps at most three decimals and drops trailing zeros: 2.5 prints
            // "2.5", 8.26666 prints "8.267" and 17.0 prints "17".
            return key + "：" + value.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit;
        }

        private static string Kv(string key, bool value)
        {
            return key + "：" + (value ? "是" : "否");
        }

        /// <summary>
        /// Prefix and suffix are wrapped in corner brackets so that leading, trailing or all-space
        /// values stay visible. Null and the empty string get distinct texts.
        /// </summary>
        private static string ShowWhitespace(string s)
        {
            if (s == null) return "（空）";
            if (s.Length == 0) return "（空串）";
            return "「" + s + "」";
        }

        /// <summary>
        /// Items are joined with a full-width comma; a null or empty list shows a dash.
        /// </summary>
        private static string ListOrDash(IList<string> list)
        {
            if (list == null || list.Count == 0) return "—";
            return string.Join("，", list);
        }

        /// <summary>
        /// Null means the key was absent from the JSON, and it is shown as on by default.
        /// </summary>
        private static string TriStateGeneric(bool? v)
        {
            if (!v.HasValue) return "默认开";
            return v.Value ? "开" : "关";
        }

        /// <summary>
        /// Same as TriStateGeneric, except that the null text notes the default applies only when
        /// MinLineWidthPt is above zero.
        /// </summary>
        private static string TriStateHint(bool? v)
        {
            if (!v.HasValue) return "默认开（需 MinLineWidthPt>0）";
            return v.Value ? "开" : "关";
        }
    }
}
