/*
 * Defines the tag names and values that mark inset pictures and their side-panel settings, and
 * reads, writes and removes those tags on PowerPoint shapes. Tag names are matched ignoring case.
 * Each per-index COM access is wrapped so that a failing tag is skipped rather than ending the
 * call. Side-panel placement and gap are stored as invariant-culture text and parsed back with
 * fallbacks, so a missing or malformed tag never throws.
 */
using System;
using System.Globalization;
using System.Windows;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    internal static class InsetFigureTags
    {
        public const string TagInset = "EVNERIA_INSET";

        public const string TagGroupId = "EVNERIA_INSET_GID";

        public const string TagMode = "EVNERIA_INSET_MODE";

        public const string TagDecor = "EVNERIA_INSET_DECOR";

        public const string DecorLine = "2";

        public const string DecorConcave = "3";

        /// <summary>2=源框由箭头替代隐藏；3=凹形线源框被裁剪隐藏；空=旧行为隐藏矩形。</summary>
        public const string TagDecorHidden = "EVNERIA_INSET_DECOR_HID";

        public const string TagDecorCropNorm = "EVNERIA_INSET_DECOR_NORM";

        public const string TagMainPicId = "EVNERIA_INSET_MAIN_ID";

        /// <summary>LaTeX 框放大预览主图（待确认）</summary>
        public const string TagPreviewSession = "EVNERIA_LMAG_PREVIEW_SID";

        public const string TagSidePanel = "EVNERIA_INSET_SIDE_PANEL";
        /// <summary>副图侧板：Right / Below / Left / Above</summary>
        public const string TagSidePanelPlacement = "EVNERIA_INSET_SIDE_PLACEMENT";
        /// <summary>主图与副图间距（毫米）</summary>
        public const string TagSidePanelGapMm = "EVNERIA_INSET_SIDE_GAP_MM";

        public const string ModeMagnify = "magnify";

        public const string ModeExternal = "external";

        /// <summary>
        /// Replaces a tag by deleting the first case-insensitive match found from the end and then
        /// adding the new pair. A null shape or tag collection does nothing, and errors are
        /// swallowed.
        /// </summary>
        public static void SetOrAdd(Microsoft.Office.Interop.PowerPoint.Shape sh, string name, string value)
        {
            if (sh?.Tags == null)
            {
                return;
            }

            // Counting down keeps the remaining indices valid after a delete. The break means only
            // one matching tag is removed.
            for (int i = sh.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(sh.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        sh.Tags.Delete(sh.Tags.Name(i));
                        break;
                    }
                }
                catch
                {
                }
            }

            // The add runs even when nothing matched or the delete failed.
            try
            {
                sh.Tags.Add(name, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the value of the first tag, from index 1, whose name matches ignoring case.
        /// Returns null when the shape, its tags or the tag are absent.
        /// </summary>
        public static string Get(Microsoft.Office.Interop.PowerPoint.Shape sh, string name)
        {
            if (sh?.Tags == null)
            {
                return null;
            }

            for (int i = 1; i <= sh.Tags.Count; i++)
            {
                try
                {
                    if (string.Equals(sh.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return sh.Tags.Value(i);
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same reverse search as SetOrAdd but without the add. An empty or null name is
        /// ignored.
        /// </summary>
        public static void Remove(Microsoft.Office.Interop.PowerPoint.Shape sh, string name)
        {
            if (sh?.Tags == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            for (int i = sh.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(sh.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        sh.Tags.Delete(sh.Tags.Name(i));
                        break;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// True only when the inset tag holds exactly "1". Other text, such as "true" or " 1",
        /// counts as not set.
        /// </summary>
        public static bool IsInsetPicture(Microsoft.Office.Interop.PowerPoint.Shape s)
        {
            return s != null
                && string.Equals(Get(s, TagInset), "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// A side panel must also carry the inset marker, so TagSidePanel alone is not enough.
        /// </summary>
        public static bool IsSidePanelInset(Microsoft.Office.Interop.PowerPoint.Shape s)
        {
            return IsInsetPicture(s)
                && string.Equals(Get(s, TagSidePanel), "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the stored gap in millimetres. It returns fallbackMm when the shape is null or
        /// the tag is missing, unparseable or negative. For example, "2.5" yields 2.5, while "-1"
        /// yields the fallback.
        /// </summary>
        internal static float ReadSidePanelGapMm(Microsoft.Office.Interop.PowerPoint.Shape inset, float fallbackMm)
        {
            if (inset == null)
            {
                return fallbackMm;
            }

            string g = Get(inset, TagSidePanelGapMm);
            if (float.TryParse(g, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v >= 0f)
            {
                return v;
            }

            return fallbackMm;
        }

        internal static InsetSidePanelPlacement ReadSidePanelPlacement(Microsoft.Office.Interop.PowerPoint.Shape inset)
        {
            if (inset == null)
            {
                return InsetSidePanelPlacement.Right;
            }

            string t = Get(inset, TagSidePanelPlacement);
            // The tag holds the enum's integer value. Non-numeric text, or a number that is not a
            // defined member, falls back to Right, the same as for a null shape.
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && Enum.IsDefined(typeof(InsetSidePanelPlacement), i))
            {
                return (InsetSidePanelPlacement)i;
            }

            return InsetSidePanelPlacement.Right;
        }

        /// <summary>
        /// Writes the side-panel marker, placement and gap together so the two Read methods can
        /// recover them. Does nothing when either argument is null.
        /// </summary>
        internal static void TagSidePanelMeta(Microsoft.Office.Interop.PowerPoint.Shape inset, InsetFigureUserOptions opt)
        {
            if (inset == null || opt == null)
            {
                return;
            }

            SetOrAdd(inset, TagSidePanel, "1");
            SetOrAdd(inset, TagSidePanelPlacement, ((int)opt.SidePanelPlacement).ToString(CultureInfo.InvariantCulture));
            // "0.###" keeps at most three decimals with a '.' separator, matching the invariant
            // parse on read. For example, 2.34567 is stored as "2.346", so a read returns the
            // rounded value.
            SetOrAdd(inset, TagSidePanelGapMm, opt.SidePanelGapMm.ToString("0.###", CultureInfo.InvariantCulture));
        }
    }
}
