/*
 * Immutable bundle produced once a curve sweep has been planned. It carries the path and profile
 * shapes, the options, the sampled path points with their length in points, and the sweep
 * stations. It also holds each station's slide position and tangent angle, plus an optional label
 * for the path source and an optional alignment warning.
 */
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.Shape3D
{
    internal sealed class CurveSweepPlan
    {
        /// <summary>
        /// Station slide points and tangent angles fall back to empty lists when null, so readers
        /// can loop over them without checks. Path and stations are stored exactly as passed.
        /// </summary>
        internal CurveSweepPlan(
            Microsoft.Office.Interop.PowerPoint.Shape pathShape,
            Microsoft.Office.Interop.PowerPoint.Shape profileShape,
            CurveSweepOptions options,
            List<(Single X, Single Y)> path,
            Single pathLengthPt,
            List<CurveSweepBuilder.SweepStation> stations,
            List<(Single X, Single Y)> stationSlidePoints,
            List<Single> stationTangentDeg,
            String pathSourceLabel = null,
            String pathAlignmentWarning = null)
        {
            PathShape = pathShape;
            ProfileShape = profileShape;
            Options = options;
            Path = path;
            PathLengthPt = pathLengthPt;
            Stations = stations;
            StationSlidePoints = stationSlidePoints ?? new List<(Single X, Single Y)>();
            StationTangentDeg = stationTangentDeg ?? new List<Single>();
            PathSourceLabel = pathSourceLabel;
            PathAlignmentWarning = pathAlignmentWarning;
        }

        /// <summary>
        /// Getter-only properties fix the references, but the lists stay mutable and are shared
        /// with the caller that built the plan.
        /// </summary>
        internal Microsoft.Office.Interop.PowerPoint.Shape PathShape { get; }
        internal Microsoft.Office.Interop.PowerPoint.Shape ProfileShape { get; }
        internal CurveSweepOptions Options { get; }
        internal List<(Single X, Single Y)> Path { get; }
        internal Single PathLengthPt { get; }
        internal List<CurveSweepBuilder.SweepStation> Stations { get; }
        internal List<(Single X, Single Y)> StationSlidePoints { get; }
        internal List<Single> StationTangentDeg { get; }
        internal String PathSourceLabel { get; }
        internal String PathAlignmentWarning { get; }
    }
}
