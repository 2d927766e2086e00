/*
 * Persists smart-arrow settings as PowerPoint shape tags and reads them back. ToDict and FromDict
 * convert between the options object and a case-insensitive string map with invariant-culture
 * numbers and "1"/"0" booleans. SaveOnShape writes an identity marker, a group id and a center
 * point as plain tags, then hands the map to SchematicAdjustStore under TagKind. TryLoadFromShape
 * reverses this and accepts a shape that has only the identity tag, giving it default options.
 * Both directions run Normalize, so the values stored and the values returned are already clamped.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Globalization;
using SHP = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    internal static class SchematicSmartArrowTagStore
    {
        /// <summary>
        /// Kind key passed to SchematicAdjustStore for the option map; the four constants below are
        /// separate tag names read directly with TryGet.
        /// </summary>
        internal const string TagKind = "smart_arrow";
        internal const string TagIdentity = "EVNERIA_SMART_ARROW";
        internal const string TagGid = "EVNERIA_SMART_ARROW_GID";
        internal const string TagCx = "EVNERIA_SMART_ARROW_CX";
        internal const string TagCy = "EVNERIA_SMART_ARROW_CY";

        public static Dictionary<string, string> ToDict(SchematicSmartArrowOptions opt)
        {
            // A null argument becomes default options; Normalize runs on the Clone result, so the
            // strings written are clamped values.
            opt = opt?.Clone() ?? new SchematicSmartArrowOptions();
            opt.Normalize();
            // OrdinalIgnoreCase means a lookup for "pathkind" also finds "PathKind", matching how
            // TryGet compares tag names.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["PathKind"] = opt.PathKind.ToString(),
                ["HeadKind"] = opt.HeadKind.ToString(),
                ["TailKind"] = opt.TailKind.ToString(),
                ["LengthCm"] = F(opt.LengthCm),
                ["BendCm"] = F(opt.BendCm),
                ["SweepDeg"] = F(opt.SweepDeg),
                ["ThicknessPct"] = F(opt.ThicknessPct),
                ["HeadScale"] = F(opt.HeadScale),
                ["TailScale"] = F(opt.TailScale),
                ["Taper"] = F(opt.Taper),
                ["UseAbsoluteWidth"] = opt.UseAbsoluteWidth ? "1" : "0",
                ["StartWidthPt"] = F(opt.StartWidthPt),
                ["EndWidthPt"] = F(opt.EndWidthPt),
                ["ArrowWidenPt"] = F(opt.ArrowWidenPt),
                ["PathFineness"] = opt.PathFineness.ToString(CultureInfo.InvariantCulture),
                ["ReverseDirection"] = opt.ReverseDirection ? "1" : "0",
                ["FillOleRgb"] = opt.FillOleRgb.ToString(CultureInfo.InvariantCulture),
                ["FlowGradient"] = opt.FlowGradient ? "1" : "0",
                ["GroupResult"] = opt.GroupResult ? "1" : "0",
                ["DoubleHeaded"] = opt.DoubleHeaded ? "1" : "0",
                ["GradientKind"] = opt.GradientKind.ToString(),
                ["PathSegments"] = opt.PathSegments.ToString(CultureInfo.InvariantCulture),
                ["ControlBias"] = F(opt.ControlBias),
                ["RotationDeg"] = F(opt.RotationDeg),
                ["RingDivisions"] = opt.RingDivisions.ToString(CultureInfo.InvariantCulture),
                ["CenterHolePct"] = F(opt.CenterHolePct),
                ["GapWidthPt"] = F(opt.GapWidthPt),
                ["SmoothCorners"] = opt.SmoothCorners ? "1" : "0",
                ["CornerFilletPct"] = F(opt.CornerFilletPct),
                ["ClassicRingStyle"] = opt.ClassicRingStyle ? "1" : "0",
                ["RingCornerRadiusPt"] = F(opt.RingCornerRadiusPt),
            };
        }

        /// <summary>
        /// Each key that is missing keeps the constructor default, because the current property
        /// value is passed as the fallback.
        /// </summary>
        public static SchematicSmartArrowOptions FromDict(IDictionary<string, string> d)
        {
            var o = new SchematicSmartArrowOptions();
            // Null or empty input returns defaults without running Normalize.
            if (d == null || d.Count == 0) return o;

            // Enum parsing ignores case, and Enum.TryParse also accepts numeric strings such as
            // "2".
            if (TryEnum(d, "PathKind", out SmartArrowPathKind pk)) o.PathKind = pk;
            if (TryEnum(d, "HeadKind", out SmartArrowHeadKind hk)) o.HeadKind = hk;
            if (TryEnum(d, "TailKind", out SmartArrowTailKind tk)) o.TailKind = tk;
            if (TryEnum(d, "GradientKind", out SmartArrowGradientKind gk)) o.GradientKind = gk;

            o.LengthCm = GetF(d, "LengthCm", o.LengthCm);
            o.BendCm = GetF(d, "BendCm", o.BendCm);
            o.SweepDeg = GetF(d, "SweepDeg", o.SweepDeg);
            o.ThicknessPct = GetF(d, "ThicknessPct", o.ThicknessPct);
            o.HeadScale = GetF(d, "HeadScale", o.HeadScale);
            o.TailScale = GetF(d, "TailScale", o.TailScale);
            o.Taper = GetF(d, "Taper", o.Taper);
            o.UseAbsoluteWidth = GetB(d, "UseAbsoluteWidth", o.UseAbsoluteWidth);
            o.StartWidthPt = GetF(d, "StartWidthPt", o.StartWidthPt);
            o.EndWidthPt = GetF(d, "EndWidthPt", o.EndWidthPt);
            o.ArrowWidenPt = GetF(d, "ArrowWidenPt", o.ArrowWidenPt);
            o.PathFineness = GetI(d, "PathFineness", o.PathFineness);
            o.ReverseDirection = GetB(d, "ReverseDirection", o.ReverseDirection);
            o.FillOleRgb = GetI(d, "FillOleRgb", o.FillOleRgb);
            o.FlowGradient = GetB(d, "FlowGradient", o.FlowGradient);
            o.GroupResult = GetB(d, "GroupResult", o.GroupResult);
            o.DoubleHeaded = GetB(d, "DoubleHeaded", o.DoubleHeaded);
            o.PathSegments = GetI(d, "PathSegments", o.PathSegments);
            o.ControlBias = GetF(d, "ControlBias", o.ControlBias);
            o.RotationDeg = GetF(d, "RotationDeg", o.RotationDeg);
            o.RingDivisions = GetI(d, "RingDivisions", o.RingDivisions);
            o.CenterHolePct = GetF(d, "CenterHolePct", o.CenterHolePct);
            o.GapWidthPt = GetF(d, "GapWidthPt", o.GapWidthPt);
            o.SmoothCorners = GetB(d, "SmoothCorners", o.SmoothCorners);
            o.CornerFilletPct = GetF(d, "CornerFilletPct", o.CornerFilletPct);
            o.ClassicRingStyle = GetB(d, "ClassicRingStyle", o.ClassicRingStyle);
            o.RingCornerRadiusPt = GetF(d, "RingCornerRadiusPt", o.RingCornerRadiusPt);

            // Clamps whatever was read, so out-of-range stored values cannot reach callers.
            o.Normalize();
            return o;
        }

        /// <summary>
        /// A null gid is stored as an empty string, and the center is formatted with F, for example
        /// 120.45678 becomes "120.457".
        /// </summary>
        public static void SaveOnShape(SHP shape, SchematicSmartArrowOptions opt, string gid, float cx, float cy)
        {
            if (shape == null) return;
            // An exception at any step stops the remaining writes without reporting, so tags
            // already set stay on the shape.
            try
            {
                Schematic.SchematicPictureIo.SetTag(shape, TagIdentity, "1");
                Schematic.SchematicPictureIo.SetTag(shape, TagGid, gid ?? string.Empty);
                Schematic.SchematicPictureIo.SetTag(shape, TagCx, F(cx));
                Schematic.SchematicPictureIo.SetTag(shape, TagCy, F(cy));
                Schematic.SchematicAdjustStore.Save(shape, TagKind, ToDict(opt));
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when an option map or a non-empty identity tag is found; the out
        /// values are reset first so they have known values on every path.
        /// </summary>
        public static bool TryLoadFromShape(SHP shape, out SchematicSmartArrowOptions opt, out string gid, out float cx, out float cy)
        {
            opt = null;
            gid = null;
            cx = 0f;
            cy = 0f;
            if (shape == null) return false;

            try
            {
                var d = Schematic.SchematicAdjustStore.TryLoad(shape, TagKind);
                // No stored map: the identity tag alone still marks the shape as a smart arrow,
                // and it gets default options.
                if (d == null || d.Count == 0)
                {
                    string identityTag = TryGet(shape, TagIdentity);
                    if (string.IsNullOrEmpty(identityTag))
                        return false;

                    opt = new SchematicSmartArrowOptions();
                }
                else
                {
                    opt = FromDict(d);
                }

                gid = TryGet(shape, TagGid);
                // A missing or unparsable value makes TryParse set cx or cy to 0, which the check
                // below treats as absent.
                float.TryParse(TryGet(shape, TagCx), NumberStyles.Float, CultureInfo.InvariantCulture, out cx);
                float.TryParse(TryGet(shape, TagCy), NumberStyles.Float, CultureInfo.InvariantCulture, out cy);
                // If either coordinate is at or below zero, both are replaced by the shape's
                // center, for example Left 100 and Width 50 give cx 125.
                if (cx <= 0f || cy <= 0f)
                {
                    cx = shape.Left + shape.Width * 0.5f;
                    cy = shape.Top + shape.Height * 0.5f;
                }
                return true;
            }
            catch
            {
                // COM or parsing failures are reported as "not a smart arrow"; opt may already be
                // assigned at this point.
                return false;
            }
        }

        /// <summary>
        /// Reads a tag by a case-insensitive linear scan and returns null when it is absent or when
        /// the COM call throws.
        /// </summary>
        private static string TryGet(SHP shape, string name)
        {
            try
            {
                var tags = shape.Tags;
                // The Tags collection is indexed from 1 to Count, not from 0.
                for (int i = 1; i <= tags.Count; i++)
                {
                    if (string.Equals(tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        return tags.Value(i);
                }
            }
            catch { }
            return null;
        }

        // 小数占位符：使用非本地化的固定格式
        private static string F(float v)
            => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Thin wrappers that hand the current default to SchematicAdjustStore as the fallback
        /// value.
        /// </summary>
        private static float GetF(IDictionary<string, string> d, string k, float fb)
            => Schematic.SchematicAdjustStore.GetFloat(d, k, fb);

        private static int GetI(IDictionary<string, string> d, string k, int fb)
            => Schematic.SchematicAdjustStore.GetInt(d, k, fb);

        private static bool GetB(IDictionary<string, string> d, string k, bool fb)
            => Schematic.SchematicAdjustStore.GetBool(d, k, fb);

        /// <summary>
        /// Returns false and leaves value at default(T) when the key is missing or the text does
        /// not parse.
        /// </summary>
        private static bool TryEnum<T>(IDictionary<string, string> d, string k, out T value)
            where T : struct
        {
            value = default;
            if (d == null || !d.TryGetValue(k, out string s)) return false;
            return Enum.TryParse(s, true, out value);
        }
    }
}
