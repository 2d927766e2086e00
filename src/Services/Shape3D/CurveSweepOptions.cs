/*
 * Holds the settings for one curve sweep as a data-contract object. These include the fill colour,
 * the ids of the path and profile source shapes and their slides, the profile's reference size,
 * rotation and flips, the slicing limits and the list of profile stops. Callers can ask whether a
 * path or profile is bound and whether it sits on a given slide. Before changing settings they can
 * take a copy with its own stop list through Clone, and EnsureDefaultStops guarantees at least two
 * stops.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EVNERIA.Services.Shape3D
{
    [DataContract]
    internal sealed class CurveSweepOptions
    {
        private const Int32 DefaultFillRgb = 0xF2F2F2;

        [DataMember]
        public Int32 FillRgb { get; set; } = DefaultFillRgb;
        [DataMember]
        public Boolean KeepPath { get; set; } = true;
        [DataMember]
        public CurveSweepMode Mode { get; set; }
        [DataMember]
        public List<CurveSweepProfileStop> Stops { get; set; }
        [DataMember]
        public Int32 PathSourceShapeId { get; set; }
        [DataMember]
        public Int32 PathSourceSlideId { get; set; }
        [DataMember]
        public Int32 ProfileSourceShapeId { get; set; }
        [DataMember]
        public Int32 ProfileSourceSlideId { get; set; }
        [DataMember]
        public Single ProfileReferenceWidthPt { get; set; }
        [DataMember]
        public Single ProfileReferenceHeightPt { get; set; }
        [DataMember]
        public Single ProfileReferenceRotationDeg { get; set; }
        [DataMember]
        public Boolean ProfileReferenceVerticalFlip { get; set; }
        [DataMember]
        public Boolean ProfileReferenceHorizontalFlip { get; set; }
        [DataMember]
        public Boolean GroupAfter { get; set; }
        [DataMember]
        public Boolean RotateAlongTangent { get; set; } = true;
        [DataMember]
        public Int32 MaxSliceCount { get; set; } = 120;
        [DataMember]
        public Single SliceSamplingDensity { get; set; } = 3f;
        [DataMember]
        public Single RodDiameterPt { get; set; } = 3f;

        /// <summary>
        /// Zero or a negative shape id counts as unbound.
        /// </summary>
        internal Boolean HasBoundPath { get { return PathSourceShapeId > 0; } }
        internal Boolean HasBoundProfile { get { return ProfileSourceShapeId > 0; } }

        internal Boolean MatchesPathSlide(Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            return MatchesSlide(slide, PathSourceSlideId);
        }

        internal Boolean MatchesProfileSlide(Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            return MatchesSlide(slide, ProfileSourceSlideId);
        }

        /// <summary>
        /// Returns true whenever the check cannot be made: a null slide, a recorded slide id of 0,
        /// or any exception while reading SlideID from the interop object. So false only comes back
        /// when both ids are known and differ.
        /// </summary>
        private static Boolean MatchesSlide(Microsoft.Office.Interop.PowerPoint.Slide slide, Int32 slideId)
        {
            if (slide == null || slideId == 0) { return true; }

            try { return ((Microsoft.Office.Interop.PowerPoint._Slide)slide).SlideID == slideId; }
            catch { return true; }
        }

        /// <summary>
        /// Builds a new list on each call, so callers may change it freely. The profile is
        /// symmetric: thin at both ends and thickest at the midpoint.
        /// </summary>
        internal static IList<CurveSweepProfileStop> CreateDefaultStops()
        {
            return new List<CurveSweepProfileStop>
            {
                new CurveSweepProfileStop { Position01 = 0f, ThicknessCm = 0.2f, ScalePercent = 80f },
                new CurveSweepProfileStop { Position01 = 0.5f, ThicknessCm = 0.6f, ScalePercent = 100f },
                new CurveSweepProfileStop { Position01 = 1f, ThicknessCm = 0.2f, ScalePercent = 80f }
            };
        }

        /// <summary>
        /// Copies every serialized property. The stop list is rebuilt: each stop comes from its own
        /// Clone, and a null entry becomes a default-constructed stop. The copy therefore never
        /// shares the list, and a null Stops comes back as an empty list.
        /// </summary>
        internal CurveSweepOptions Clone()
        {
            var stops = new List<CurveSweepProfileStop>();
            if (Stops != null)
            {
                foreach (var s in Stops) { stops.Add(s?.Clone() ?? new CurveSweepProfileStop()); }
            }

            return new CurveSweepOptions
            {
                Mode = Mode,
                Stops = stops,
                PathSourceShapeId = PathSourceShapeId,
                PathSourceSlideId = PathSourceSlideId,
                ProfileSourceShapeId = ProfileSourceShapeId,
                ProfileSourceSlideId = ProfileSourceSlideId,
                ProfileReferenceWidthPt = ProfileReferenceWidthPt,
                ProfileReferenceHeightPt = ProfileReferenceHeightPt,
                ProfileReferenceRotationDeg = ProfileReferenceRotationDeg,
                ProfileReferenceVerticalFlip = ProfileReferenceVerticalFlip,
                ProfileReferenceHorizontalFlip = ProfileReferenceHorizontalFlip,
                FillRgb = FillRgb,
                KeepPath = KeepPath,
                GroupAfter = GroupAfter,
                RotateAlongTangent = RotateAlongTangent,
                MaxSliceCount = MaxSliceCount,
                SliceSamplingDensity = SliceSamplingDensity,
                RodDiameterPt = RodDiameterPt
            };
        }

        /// <summary>
        /// A null, empty or single-stop list is replaced wholesale by the defaults. Two or more
        /// stops are left exactly as they are, even if unsorted; NormalizeStops does the ordering
        /// later.
        /// </summary>
        internal void EnsureDefaultStops()
        {
            if (Stops == null || Stops.Count < 2)
            {
                Stops = new List<CurveSweepProfileStop>(CreateDefaultStops());
            }
        }
    }
}
