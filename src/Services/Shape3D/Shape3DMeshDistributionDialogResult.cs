/*
 * Holds the choices made in the distribution dialog and converts them into the
 * MeshDistributionOptions used by the mesh code, with defaults of 12 copies, grouping and overlap
 * on.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.Shape3D
{
    internal sealed class Shape3DMeshDistributionDialogResult
    {
        internal int SlideId { get; set; }
        internal List<int> TemplateShapeIds { get; } = new List<int>();
        internal int ReferenceShapeId { get; set; }
        internal Shape3DMeshDistributionService.DistributionMode Mode { get; set; }
        internal Shape3DMeshDistributionService.DistributionPattern Pattern { get; set; }
        internal int Count { get; set; } = 12;
        internal bool GroupAfter { get; set; } = true;
        internal bool AllowOverlap { get; set; } = true;

        /// <summary>
        /// The template id list is copied, so later edits to this result leave the options
        /// unchanged. Volume maps to Volume and every other mode to Surface, and Random maps to
        /// Random and every other pattern to Uniform.
        /// </summary>
        internal MeshDistributionOptions ToOptions()
        {
            return new MeshDistributionOptions
            {
                SlideId = SlideId,
                TemplateShapeIds = new List<int>(TemplateShapeIds),
                ReferenceShapeId = ReferenceShapeId,
                Mode = Mode == Shape3DMeshDistributionService.DistributionMode.Volume
                    ? MeshDistributionMode.Volume
                    : MeshDistributionMode.Surface,
                Pattern = Pattern == Shape3DMeshDistributionService.DistributionPattern.Random
                    ? MeshDistributionPattern.Random
                    : MeshDistributionPattern.Uniform,
                Count = Count,
                GroupAfter = GroupAfter,
                AllowOverlap = AllowOverlap
            };
        }
    }
}
