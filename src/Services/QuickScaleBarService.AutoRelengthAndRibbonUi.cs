/*
 * Tracks text edits on calibrated scale-bar shapes, supplies localized ribbon strings, and
 * declares two layout value structs for the scale-bar service. The auto-relength service keeps one
 * static watched shape id and an in-edit flag. Poll starts watching when the selection is editing
 * a calibrated text shape. Once the selection leaves that shape, Poll or the selection-change
 * handler calls CommitWatchingShape, which clears the state and silently re-applies the calibrated
 * scale. The ribbon helper lazily loads an embedded JSON object keyed by control id, whose entries
 * hold label, screen-tip and supertip strings per language, and each getter falls back across
 * languages or to the control id.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// QuickScale — scale bars for calibrated pictures.
    /// </summary>
    internal static partial class QuickScaleBarService
    {
        /// <summary>
        /// Value holder for bottom-right bar placement: start X, line Y, text bottom and bar
        /// length.
        /// </summary>
        private struct BottomRightLayout
        {
            public float X1;
            public float LineY;
            public float TextBottom;
            public float LengthPt;
        }

        /// <summary>
        /// Value holder for a picture's position and size on the slide.
        /// </summary>
        private struct PictureSlideBounds
        {
            public float Left;
            public float Top;
            public float Width;
            public float Height;
        }
    }

    /// <summary>Watches edits of a calibrated scale-bar text and re-applies the scale when editing ends.</summary>
    internal static class QuickScaleCalBarAutoRelengthService
    {
        /// <summary>
        /// Watched shape id; 0 means none, and any value &lt;= 0 is treated as nothing to commit.
        /// </summary>
        private static int _watchTextShapeId;
        /// <summary>
        /// Set by Poll when an edit is seen and cleared on commit; being static, only one shape is
        /// watched at a time.
        /// </summary>
        private static bool _inTextEdit;

        internal static void Poll(Application app)
        {
            // The null-conditional chain returns quietly when no window or slide view is active,
            // instead of throwing.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                return;

            Selection sel = null;
            // Reading the selection can throw in some window states; the poll just skips this
            // tick.
            try
            {
                sel = app.ActiveWindow.Selection;
            }
            catch
            {
                return;
            }

            // If the watched shape is no longer being edited, the edit has ended: commit and
            // return without starting a new watch in the same tick.
            if (_inTextEdit && _watchTextShapeId > 0 &&
                !QuickScaleBarService.IsEditingCalibratedTextShape(sel, _watchTextShapeId))
            {
                CommitWatchingShape(app);
                return;
            }

            // Repeated polls while the same shape is edited just rewrite the same id.
            if (!QuickScaleBarService.TryGetEditingCalibratedTextShapeId(app, out var shapeId))
                return;

            _watchTextShapeId = shapeId;
            _inTextEdit = true;
        }

        /// <summary>
        /// Ends an edit without waiting for the next poll; it never starts a watch, which is left
        /// to Poll.
        /// </summary>
        internal static void OnWindowSelectionChange(Application app, Selection sel)
        {
            if (!_inTextEdit || _watchTextShapeId <= 0)
                return;

            if (QuickScaleBarService.IsEditingCalibratedTextShape(sel, _watchTextShapeId))
                return;

            CommitWatchingShape(app);
        }

        private static void CommitWatchingShape(Application app)
        {
            // State is cleared before applying, so a poll or selection event raised during the
            // apply finds no watch and cannot commit the same shape again.
            var shapeId = _watchTextShapeId;
            _watchTextShapeId = 0;
            _inTextEdit = false;
            if (shapeId <= 0 || app == null)
                return;
            QuickScaleBarService.TrySilentApplyCalibratedScaleForTextShapeId(app, shapeId);
        }
    }

    /// <summary>Optional JSON overlay: ribbon control id → label, screen tip, supertip.</summary>
    internal static class RibbonLocalizedUi
    {
        /// <summary>
        /// If this resource is missing, the map stays empty and getters fall back to the control
        /// id.
        /// </summary>
        private const string ResourceName = "EVNERIA.Data.RibbonUiStrings.json";
        /// <summary>
        /// Control id to its JSON entry; ordinal comparison makes ids case-sensitive.
        /// </summary>
        private static Dictionary<string, JObject> _byId;
        internal static void EnsureLoaded()
        {
            LoadCore();
        }
        /// <summary>
        /// Order: WPS short label, then the current language's label, then the id itself. With an
        /// English UI and an empty lEn, the result is the control id, not the Chinese label.
        /// </summary>
        internal static string GetLabel(string controlId)
        {
            LoadCore();
            if (TryGetWpsShortLabel(controlId, out var wpsShort))
            {
                return wpsShort;
            }
            if (TryGetStrings(controlId, out var zh, out var en))
            {
                var t = UiLanguageStore.IsEnglish ? en : zh;
                if (!string.IsNullOrEmpty(t))
                    return t.Replace("\\n", "\n");
            }

            return controlId ?? string.Empty;
        }

        /// <summary>
        /// WPS with Chinese UI: short labels for a few controls of the narrow ribbon.
        /// English labels unchanged; both paths can share the same ribbon Id.
        /// </summary>
        private static bool TryGetWpsShortLabel(string controlId, out string label)
        {
            label = null;
            if (string.IsNullOrEmpty(controlId) || UiLanguageStore.IsEnglish ||
                !OfficeHostRuntime.PeekIsWpsProcess())
                return false;

            // Matching on the primary id gives alternate ids for these controls the same short
            // label.
            var primary = RibbonXmlWpsCompactor.ResolvePrimaryId(controlId);
            switch (primary)
            {
                case "btnImportPictures":
                case "splitImportPictures":
                    label = "导入"; // Import
                    return true;
                case "menuSemAddScale":
                    label = "标定"; // Calibrate
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same as GetLabel without the WPS short labels; used as the last screen-tip fallback.
        /// </summary>
        private static string GetLabelUnwrapped(string controlId)
        {
            LoadCore();
            if (TryGetStrings(controlId, out var zh, out var en))
            {
                var t = UiLanguageStore.IsEnglish ? en : zh;
                if (!string.IsNullOrEmpty(t))
                    return t.Replace("\\n", "\n");
            }

            return controlId ?? string.Empty;
        }

        internal static string GetScreenTip(string controlId)
        {
            LoadCore();
            // Fallback chain: current-language tip, other-language tip, then label. With an
            // English UI, no sEn and an sZh present, the Chinese tip is returned.
            if (TryToken(controlId, UiLanguageStore.IsEnglish ? "sEn" : "sZh", out var s))
            {
                s = s?.Replace("\\n", "\n");
                if (!string.IsNullOrEmpty(s))
                    return s;
            }

            var fb = UiLanguageStore.IsEnglish ? TryRawToken(controlId, "sZh") : TryRawToken(controlId, "sEn");
            if (!string.IsNullOrEmpty(fb))
                return fb.Replace("\\n", "\n");
            return GetLabelUnwrapped(controlId);
        }

        /// <summary>
        /// Tries the other language if needed, but returns an empty string rather than the id when
        /// neither exists.
        /// </summary>
        internal static string GetSuperTip(string controlId)
        {
            LoadCore();
            var prop = UiLanguageStore.IsEnglish ? "uEn" : "uZh";
            if (!TryToken(controlId, prop, out var u))
            {
                var alt = UiLanguageStore.IsEnglish ? "uZh" : "uEn";
                TryToken(controlId, alt, out u);
            }

            if (string.IsNullOrEmpty(u))
                return string.Empty;
            return u.Replace("\\n", "\n");
        }

        /// <summary>First line of label (JSON `lZh`); false if unknown.</summary>
        internal static bool TryGetLabelZh(string controlId, out string labelZh)
        {
            labelZh = string.Empty;
            if (!TryGetLabels(controlId, out var zh, out _))
                return false;
            labelZh = zh;
            return true;
        }

        /// <summary>
        /// False when the entry is missing or both first lines are blank; the outs are then empty.
        /// </summary>
        internal static bool TryGetLabels(string controlId, out string labelZh, out string labelEn)
        {
            labelZh = labelEn = string.Empty;
            LoadCore();
            if (!TryGetStrings(controlId, out var zh, out var en))
                return false;
            labelZh = FirstLine(zh);
            labelEn = FirstLine(en);
            return labelZh.Length > 0 || labelEn.Length > 0;
        }

        private static string FirstLine(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;
            var t = raw.Replace("\\n", "\n");
            // A raw "A\\nB" becomes "A" after the escape is turned into a line break and the first
            // line is trimmed.
            return t.Split('\n')[0].Trim();
        }

        private static void LoadCore()
        {
            // Only a non-empty map counts as loaded, so a missing resource, bad JSON or no object
            // entries causes a reload attempt on every call.
            if (_byId != null && _byId.Count > 0)
                return;
            _byId = new Dictionary<string, JObject>(StringComparer.Ordinal);
            try
            {
                using (var s = typeof(RibbonLocalizedUi).Assembly.GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                        return;
                    using (var r = new System.IO.StreamReader(s))
                    {
                        var json = r.ReadToEnd();
                        foreach (var prop in JObject.Parse(json).Properties())
                        {
                            // Entries whose value is not a JSON object are skipped.
                            if (prop.Value is JObject o)
                                _byId[prop.Name] = o;
                        }
                    }
                }
            }
            catch
            {
                // A parse failure discards any partly filled map.
                _byId = new Dictionary<string, JObject>(StringComparer.Ordinal);
            }
        }

        private static bool TryGetStrings(string controlId, out string zh, out string en)
        {
            zh = en = string.Empty;
            if (string.IsNullOrEmpty(controlId) || _byId == null)
                return false;

            // Unknown ids are retried under their primary id; when the primary equals the id, the
            // second lookup is skipped.
            if (!_byId.TryGetValue(controlId, out var o))
            {
                var prim = RibbonXmlWpsCompactor.ResolvePrimaryId(controlId);
                if (prim == controlId || !_byId.TryGetValue(prim, out o))
                    return false;
            }

            zh = o["lZh"]?.Value<string>() ?? string.Empty;
            en = o["lEn"]?.Value<string>() ?? string.Empty;
            return true;
        }

        private static bool TryToken(string controlId, string prop, out string value)
        {
            value = TryRawToken(controlId, prop);
            // An empty string counts as absent, so callers move on to their next fallback.
            return !string.IsNullOrEmpty(value);
        }

        private static string TryRawToken(string controlId, string prop)
        {
            if (string.IsNullOrEmpty(controlId) || _byId == null)
                return null;
            if (!_byId.TryGetValue(controlId, out var o))
            {
                var prim = RibbonXmlWpsCompactor.ResolvePrimaryId(controlId);
                if (prim == controlId || !_byId.TryGetValue(prim, out o))
                    return null;
            }

            var t = o[prop];
            return t?.Value<string>();
        }
    }
}
