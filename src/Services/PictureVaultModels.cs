/*
 * Holds the data types the picture vault passes around. The DataContract classes cover settings,
 * machine metadata and per-presentation manifests. The manifest groups asset records, shape
 * bindings that reference them by AssetId, and an event list. The plain classes are built in
 * memory for listing views, garbage collection and repair. Only the origin layout has logic: a
 * size check and a factory.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EVNERIA.Services
{
    /// <summary>
    /// Rectangle in points recording where an asset was placed. It is not marked DataContract.
    /// </summary>
    internal sealed class PictureVaultOriginLayout
    {
        public float LeftPt { get; set; }
        public float TopPt { get; set; }
        public float WidthPt { get; set; }
        public float HeightPt { get; set; }

        /// <summary>
        /// Requires more than half a point on both sides, the same threshold TryGetShapesBoundsPt
        /// uses. Position is not checked, so negative offsets remain valid.
        /// </summary>
        public bool IsValid
        {
            get { return WidthPt > 0.5f && HeightPt > 0.5f; }
        }

        /// <summary>
        /// Copies the values unchanged with no clamping, so a too-small size can be built and is
        /// only caught by IsValid.
        /// </summary>
        public static PictureVaultOriginLayout From(float leftPt, float topPt, float widthPt, float heightPt)
        {
            return new PictureVaultOriginLayout
            {
                LeftPt = leftPt,
                TopPt = topPt,
                WidthPt = widthPt,
                HeightPt = heightPt
            };
        }
    }

    [DataContract]
    internal sealed class PictureVaultSettingsFile
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public string BackupRootPath { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, an unset value is left out of the JSON and reads back as
        /// null, which IsBackupEnabled treats as on.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool? BackupEnabled { get; set; }
    }

    [DataContract]
    internal sealed class PictureVaultAssetEntry
    {
        /// <summary>
        /// Bindings and machine metadata refer back to assets through this id.
        /// </summary>
        [DataMember]
        public string AssetId { get; set; }

        [DataMember]
        public string Sha256 { get; set; }

        [DataMember]
        public string VaultRelativePath { get; set; }

        [DataMember]
        public string OriginKind { get; set; }

        [DataMember]
        public string SourcePath { get; set; }

        /// <summary>
        /// Kept as a string rather than a DateTime, so its format is whatever the writer produced.
        /// </summary>
        [DataMember]
        public string CreatedAt { get; set; }
    }

    [DataContract]
    internal sealed class PictureVaultBindingEntry
    {
        /// <summary>
        /// A binding points at a shape by slide index and shape id rather than by holding a shape
        /// reference.
        /// </summary>
        [DataMember]
        public int SlideIndex { get; set; }

        [DataMember]
        public int ShapeId { get; set; }

        [DataMember]
        public string AssetId { get; set; }

        [DataMember]
        public string BoundAt { get; set; }
    }

    [DataContract]
    internal sealed class PictureVaultEventEntry
    {
        [DataMember]
        public string At { get; set; }

        /// <summary>
        /// Op and Detail are free strings, so no fixed set of operations is enforced here.
        /// </summary>
        [DataMember]
        public string Op { get; set; }

        [DataMember]
        public string AssetId { get; set; }

        [DataMember]
        public string Detail { get; set; }
    }

    [DataContract]
    internal sealed class PictureVaultManifest
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 1;

        [DataMember]
        public string DocumentGuid { get; set; }

        [DataMember]
        public string PresentationPath { get; set; }

        /// <summary>
        /// DataContract deserialization skips property initializers, so a list absent from the
        /// input comes back null even though a newly built manifest starts with empty lists.
        /// </summary>
        [DataMember]
        public List<PictureVaultAssetEntry> Assets { get; set; } = new List<PictureVaultAssetEntry>();

        [DataMember]
        public List<PictureVaultBindingEntry> Bindings { get; set; } = new List<PictureVaultBindingEntry>();

        [DataMember]
        public List<PictureVaultEventEntry> Events { get; set; } = new List<PictureVaultEventEntry>();
    }

    /// <summary>
    /// One presentation's use of an asset: how many bindings it has, on which slides, and whether
    /// its path exists.
    /// </summary>
    internal sealed class PictureVaultPresentationUsage
    {
        public string DocumentGuid { get; set; }

        public string PresentationPath { get; set; }

        public int BindingCount { get; set; }

        public bool PathExists { get; set; }

        public List<int> SlideIndices { get; set; } = new List<int>();
    }

    /// <summary>
    /// Flattened row for listing that combines manifest fields, file status and machine metadata
    /// such as Starred and Note.
    /// </summary>
    internal sealed class PictureVaultAssetView
    {
        public string AssetId { get; set; }

        public string OriginKind { get; set; }

        public string SourcePath { get; set; }

        public string CreatedAt { get; set; }

        public string AbsolutePath { get; set; }

        public string DocumentGuid { get; set; }

        public string PresentationPath { get; set; }

        public int BindingCount { get; set; }

        public bool IntegrityOk { get; set; }

        public bool FileMissing { get; set; }

        public bool Starred { get; set; }

        /// <summary>逗号分隔标签，来自机器侧元数据文件。</summary>
        public string Tags { get; set; }

        public string Note { get; set; }

        /// <summary>链路角色：原图 / 派生。</summary>
        public string ChainRole { get; set; }

        public bool OnCurrentSlide { get; set; }

        public List<PictureVaultPresentationUsage> PresentationUsages { get; set; }
            = new List<PictureVaultPresentationUsage>();
    }

    /// <summary>
    /// Counters from a garbage-collection pass; FreedBytes is a long so large totals do not
    /// overflow an int.
    /// </summary>
    internal sealed class PictureVaultGcResult
    {
        public int DeletedBlobCount { get; set; }

        public int DeletedLegacyCount { get; set; }

        public long FreedBytes { get; set; }

        public int CandidateBlobCount { get; set; }
    }

    internal sealed class PictureVaultGcOptions
    {
        /// <summary>
        /// Defaults are legacy purge on, an age threshold of 0 days and estimate-only off.
        /// </summary>
        public bool PurgeLegacySchematicOrigins { get; set; } = true;

        public int OrphanOlderThanDays { get; set; }

        public bool EstimateOnly { get; set; }
    }

    internal sealed class PictureVaultRepairResult
    {
        /// <summary>
        /// Counts from a binding repair pass: how many bindings were examined and how many were
        /// dropped.
        /// </summary>
        public int RemovedBindings { get; set; }

        public int ScannedBindings { get; set; }
    }
}
