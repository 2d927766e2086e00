/*
 * Serialisable dialog state for the lathe revolve tool, stored through DataContract. It includes
 * shape and slide ids that bind a profile, an axis and a ring template, with 0 meaning unbound.
 * ToRevolveOptions builds a LatheRevolveOptions from its defaults plus these values.
 * ToTemplateCapture and ApplyTemplateCapture move the template fields to and from a
 * LatheTemplateRingCapture. MatchesProfileSlide and MatchesAxisSlide leniently check whether a
 * bound slide id belongs to a given slide.
 */
using System.Runtime.Serialization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 旋转赋型对话框的持久化选项：测厚参数、剖面扇区，以及截面 / 旋转轴 / 环模板的绑定（形状 Id + 幻灯片 Id，0 = 未绑定）。
    /// </summary>
    [DataContract]
    internal sealed class LatheRevolveMeasureOptions
    {
        [DataMember]
        public float MeasureBandHeightCm { get; set; } = LatheProfileShapeSlicer.DefaultMeasureBandHeightCm;

        [DataMember]
        public int MaxSliceCount { get; set; } = LatheRevolveOptions.DefaultMaxSliceCount;

        /// <summary>"Simple" 或 "Fine"。</summary>
        [DataMember]
        public string IntegralMode { get; set; } = "Simple";

        [DataMember]
        public bool EnableSection { get; set; }

        [DataMember]
        public float SectionStartAngleDeg { get; set; } = 180f;

        [DataMember]
        public float SectionEndAngleDeg { get; set; }

        [DataMember]
        public bool UseTemplateRing { get; set; }

        [DataMember]
        public int TemplateSourceShapeId { get; set; }

        [DataMember]
        public int TemplateSourceSlideId { get; set; }

        [DataMember]
        public float TemplateWidthPt { get; set; }

        [DataMember]
        public float TemplateHeightPt { get; set; }

        [DataMember]
        public float TemplateReferenceExtentPt { get; set; }

        [DataMember]
        public int ProfileSourceShapeId { get; set; }

        [DataMember]
        public int ProfileSourceSlideId { get; set; }

        [DataMember]
        public int AxisSourceShapeId { get; set; }

        [DataMember]
        public int AxisSourceSlideId { get; set; }

        /// <summary>旋转轴 X（幻灯片 pt）。</summary>
        [DataMember]
        public float BoundAxisXPt { get; set; }

        /// <summary>
        /// Binding is judged by the shape id alone; a positive id counts even when its slide id is
        /// 0.
        /// </summary>
        internal bool HasBoundProfile => ProfileSourceShapeId > 0;

        internal bool HasBoundAxis => AxisSourceShapeId > 0;

        /// <summary>
        /// Builds a new capture on each call and relies on its IsValid rule.
        /// </summary>
        internal bool HasStoredTemplateCapture => ToTemplateCapture().IsValid;

        internal bool MatchesProfileSlide(Slide slide) => MatchesSlide(slide, ProfileSourceSlideId);

        internal bool MatchesAxisSlide(Slide slide) => MatchesSlide(slide, AxisSourceSlideId);

        internal LatheTemplateRingCapture ToTemplateCapture()
        {
            return new LatheTemplateRingCapture
            {
                SourceShapeId = TemplateSourceShapeId,
                SourceSlideId = TemplateSourceSlideId,
                WidthPt = TemplateWidthPt,
                HeightPt = TemplateHeightPt,
                ReferenceExtentPt = TemplateReferenceExtentPt
            };
        }

        /// <summary>Copies only the template fields; a null capture clears them.</summary>
        internal void ApplyTemplateCapture(LatheTemplateRingCapture capture)
        {
            TemplateSourceShapeId = capture?.SourceShapeId ?? 0;
            TemplateSourceSlideId = capture?.SourceSlideId ?? 0;
            TemplateWidthPt = capture?.WidthPt ?? 0f;
            TemplateHeightPt = capture?.HeightPt ?? 0f;
            TemplateReferenceExtentPt = capture?.ReferenceExtentPt ?? 0f;
        }

        internal LatheRevolveMeasureOptions Clone()
        {
            // Shallow copy; every field is a value type or a string, so the copy is independent.
            return (LatheRevolveMeasureOptions)MemberwiseClone();
        }

        internal LatheRevolveOptions ToRevolveOptions()
        {
            var o = LatheRevolveOptions.CreateDefault();
            // Only the exact text Fine, compared ordinally and case-sensitively, selects fine
            // mode; fine, null or anything else gives Simple.
            o.Mode = string.Equals(IntegralMode, "Fine", System.StringComparison.Ordinal) ? LatheIntegralMode.Fine : LatheIntegralMode.Simple;
            // The stored count goes through SanitizeMaxSliceCount instead of being passed on raw.
            o.MaxSliceCount = LatheRevolveOptions.SanitizeMaxSliceCount(MaxSliceCount);
            o.EnableSection = EnableSection;
            o.SectionStartAngleDeg = SectionStartAngleDeg;
            o.SectionEndAngleDeg = SectionEndAngleDeg;
            o.UseTemplateRing = UseTemplateRing;
            // UseTemplateRing stays true on the result even when no valid capture is stored; the
            // capture is then null.
            o.TemplateRingCapture = UseTemplateRing && HasStoredTemplateCapture ? ToTemplateCapture() : null;
            o.BoundProfileShapeId = ProfileSourceShapeId;
            o.BoundProfileSlideId = ProfileSourceSlideId;
            o.BoundAxisShapeId = AxisSourceShapeId;
            o.BoundAxisSlideId = AxisSourceSlideId;
            o.BoundAxisXPt = BoundAxisXPt;
            return o;
        }

        /// <summary>No slide, no recorded slide id, or an unreadable slide id counts as a match.</summary>
        private static bool MatchesSlide(Slide slide, int slideId)
        {
            // No slide or an unbound id gives true, so callers treat the unknown case as matching.
            if (slide == null || slideId == 0)
                return true;
            try
            {
                return slide.SlideID == slideId;
            }
            catch
            {
                // A COM failure while reading SlideID is also treated as a match.
                return true;
            }
        }
    }
}
