// 목적: 다중 템플릿 분포(Grid/SpacingTarget/Surface/Volume) 옵션 모델.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>다중 템플릿 분포 파라미터를 담는 옵션 모델.</summary>
    [DataContract]
    internal sealed class MeshDistributionOptions
    {
        [DataMember] internal int SlideId { get; set; }
        /// <summary>
        /// This initializer and the defaults below apply when the object is constructed in code.
        /// </summary>
        [DataMember] internal List<int> TemplateShapeIds { get; set; } = new List<int>();
        [DataMember] internal int ReferenceShapeId { get; set; }
        [DataMember] internal ReferenceGeometryKind ReferenceKind { get; set; }
        [DataMember] internal string ExternalMeshPath { get; set; } = string.Empty;
        [DataMember] internal MeshDistributionMode Mode { get; set; }
        [DataMember] internal MeshDistributionPattern Pattern { get; set; }
        [DataMember] internal MeshDistributionRegion Region { get; set; }
        [DataMember] internal int Count { get; set; } = 12;
        [DataMember] internal int ShellLayers { get; set; } = 2;
        [DataMember] internal float CapLatitudeDeg { get; set; } = 60f;
        [DataMember] internal float DensityBias { get; set; } = 0.5f;
        [DataMember] internal bool AllowOverlap { get; set; } = true;
        [DataMember] internal bool PartialSuccess { get; set; } = true;
        [DataMember] internal bool AlignToNormal { get; set; } = true;
        [DataMember] internal MeshTemplateAlignmentMode TemplateAlignment { get; set; } = MeshTemplateAlignmentMode.FaceNormal;
        [DataMember] internal bool SurfaceOffset { get; set; } = true;
        [DataMember] internal bool GroupAfter { get; set; } = true;
        [DataMember] internal bool IncludeReferenceInGroup { get; set; } = true;
        /// <summary>그룹화 시 템플릿 원본 3D 도형도 그룹에 포함할지. 기본 false.</summary>
        [DataMember] internal bool IncludeTemplateInGroup { get; set; }
        [DataMember] internal int RandomSeed { get; set; }
        [DataMember] internal bool UseRandomSeed { get; set; }

        /// <summary>
        /// Builds a new list for TemplateShapeIds, so changes to the copy's list leave the original
        /// untouched. A null ExternalMeshPath becomes empty. If TemplateShapeIds is null, the List
        /// constructor throws ArgumentNullException.
        /// </summary>
        internal MeshDistributionOptions Clone()
        {
            return new MeshDistributionOptions
            {
                SlideId = SlideId,
                TemplateShapeIds = new List<int>(TemplateShapeIds),
                ReferenceShapeId = ReferenceShapeId,
                ReferenceKind = ReferenceKind,
                ExternalMeshPath = ExternalMeshPath ?? string.Empty,
                Mode = Mode,
                Pattern = Pattern,
                Region = Region,
                Count = Count,
                ShellLayers = ShellLayers,
                CapLatitudeDeg = CapLatitudeDeg,
                DensityBias = DensityBias,
                AllowOverlap = AllowOverlap,
                PartialSuccess = PartialSuccess,
                AlignToNormal = AlignToNormal,
                TemplateAlignment = TemplateAlignment,
                SurfaceOffset = SurfaceOffset,
                GroupAfter = GroupAfter,
                IncludeReferenceInGroup = IncludeReferenceInGroup,
                IncludeTemplateInGroup = IncludeTemplateInGroup,
                RandomSeed = RandomSeed,
                UseRandomSeed = UseRandomSeed
            };
        }

        /// <summary>
        /// Returns null whenever UseRandomSeed is false, whatever RandomSeed holds. When it is
        /// true, RandomSeed is returned as is, including 0.
        /// </summary>
        internal int? ResolveSeed()
        {
            if (!UseRandomSeed) return null;
            return RandomSeed;
        }

        /// <summary>
        /// Returns TemplateAlignment unchanged; AlignToNormal is not consulted here.
        /// </summary>
        internal MeshTemplateAlignmentMode ResolveAlignment()
        {
            return TemplateAlignment;
        }
    }
}
