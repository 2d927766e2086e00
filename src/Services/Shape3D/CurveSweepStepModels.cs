/*
 * Holds the state of a step-by-step curve sweep: the slide, the bound path and profile shapes, the
 * options, the prepared plan, the slices placed so far, the final group and any debug markers. It
 * also defines a serializable profile stop (position, thickness, scale) that can be copied with
 * Clone.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>分步曲线沿路径命令会话。</summary>
    internal sealed class CurveSweepStepSession
    {
        internal Slide Slide { get; set; }
        internal Shape PathShape { get; set; }
        internal Shape ProfileShape { get; set; }
        internal CurveSweepOptions Options { get; set; }
        internal CurveSweepPlan Plan { get; set; }
        /// <summary>
        /// Slices from steps ②–④ are appended here in placement order. The list has no setter, so
        /// only its contents change and the reference stays the same.
        /// </summary>
        internal List<Shape> CreatedSlices { get; } = new List<Shape>();
        internal Shape AssembledGroup { get; set; }
        /// <summary>诊断用：复制曲线路径着色形状（非圆形）。</summary>
        internal Shape DebugPathOverlay { get; set; }
        internal List<Shape> DebugMarkers { get; } = new List<Shape>();

        /// <summary>
        /// Options is not part of this check. The step service fills all four checked members
        /// together, and only after binding and plan preparation have both succeeded.
        /// </summary>
        internal bool IsInitialized =>
            Slide != null && Plan != null && PathShape != null && ProfileShape != null;
    }

    /// <summary>
    /// Only members marked DataMember take part in data-contract serialization. The initial values
    /// of 0.2 and 100 apply to stops created in code.
    /// </summary>
    [DataContract]
    internal sealed class CurveSweepProfileStop
    {
        [DataMember]
        public float Position01 { get; set; }

        [DataMember]
        public float ThicknessCm { get; set; } = 0.2f;

        /// <summary>各停靠点层叠缩放比例（%）。</summary>
        [DataMember]
        public float ScalePercent { get; set; } = 100f;

        /// <summary>
        /// Copies the three stored values into a new instance, so later edits to the copy leave the
        /// source stop unchanged.
        /// </summary>
        internal CurveSweepProfileStop Clone()
        {
            return new CurveSweepProfileStop
            {
                Position01 = Position01,
                ThicknessCm = ThicknessCm,
                ScalePercent = ScalePercent
            };
        }
    }
}
