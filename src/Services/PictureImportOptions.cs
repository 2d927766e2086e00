/*
 * Holds the user's picture-import settings, which are saved and loaded through DataContract
 * serialization. Deserialization skips constructors and initializers, so a member missing from
 * stored data comes back as false or 0 rather than its default here. ApplyOriginImportPreset
 * switches on one fixed set of EMF and layout options.
 */
using System.Runtime.Serialization;

namespace EVNERIA.Services
{
    [DataContract]
    internal sealed class PictureImportOptions
    {
        /// <summary>旧版序列化字段；读入时若大于 0.1 则作为目标宽度。</summary>
        [DataMember(Name = "TargetHeightCm")]
        private double TargetHeightCmLegacy { get => 0; set { if (value > 0.1) TargetWidthCm = value; } }

        [DataMember]
        public double TargetWidthCm { get; set; } = 10;

        [DataMember]
        public EmfImportCombineMode DefaultEmfCombineMode { get; set; }

        [DataMember]
        public bool OriginOneClickArrangeAfter { get; set; }

        [DataMember]
        public bool DiscardImageEditData { get; set; }

        [DataMember]
        public bool UseUniformWidthOnImport { get; set; } = true;

        [DataMember]
        public bool ArrangeAfterImport { get; set; } = true;

        [DataMember]
        public bool SortByFileName { get; set; } = true;

        [DataMember]
        public bool PlaceBelowExistingPictures { get; set; } = true;

        [DataMember]
        public bool EmfGroupForScaleAfterBreakApart { get; set; } = true;

        [DataMember]
        public bool PreflightEmfBeforeImport { get; set; } = true;

        [DataMember]
        public bool FitToJournalWidthAfterImport { get; set; } = true;

        [DataMember]
        public bool MergeAxisTitlesAfterBreakApart { get; set; } = true;

        [DataMember]
        public bool DoNotCompressImagesInFile { get; set; } = true;

        [DataMember]
        public PictureImportDefaultResolution DefaultImageResolution { get; set; } = PictureImportDefaultResolution.HighFidelity;
        [DataMember]
        public bool ApplyImageQualityOnImport { get; set; } = true;

        /// <summary>
        /// Changes only the six options below and leaves width, sorting, placement and
        /// image-quality settings as they are.
        /// </summary>
        public void ApplyOriginImportPreset()
        {
            DefaultEmfCombineMode = EmfImportCombineMode.Separate;
            EmfGroupForScaleAfterBreakApart = true;
            MergeAxisTitlesAfterBreakApart = true;
            PreflightEmfBeforeImport = true;
            FitToJournalWidthAfterImport = true;
            ArrangeAfterImport = true;
        }
    }
}
