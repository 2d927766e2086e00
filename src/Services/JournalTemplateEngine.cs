/*
 * Defines the JSON model for one journal template in a library file and the envelope that holds a
 * list of them. Newtonsoft.Json attributes map the file keys, some of which differ from the
 * property names. ApplyDefaultsAfterLoad fills derived values and migrates the legacy gap fields
 * once a template has been read. After that, ResolvedColumnSpacingMm and ResolvedRowSpacingMm give
 * the layout gaps that JournalStyleBridge consumes. DeepClone copies a template through a JSON
 * round trip and runs the defaults again, so a clone comes out already normalised.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVNERIA.Services
{
    /// <summary>Journal / publisher override parsed from library file.</summary>
    public sealed class JournalTemplate
    {
        [JsonProperty("Id")]
        public string Id { get; set; }

        /// <summary>
        /// The file key is JournalName. Several other properties below also use keys that differ
        /// from their names (GuideUrl, SingleCm, DoubleCm, LineDpi, ColorDpi, FigurePrefix).
        /// Renaming a property therefore leaves the file format alone, but editing a key string
        /// changes it.
        /// </summary>
        [JsonProperty("JournalName")]
        public string TemplateName { get; set; }

        [JsonProperty("Publisher")]
        public string Publisher { get; set; }

        [JsonProperty("Discipline")]
        public string Discipline { get; set; }

        [JsonProperty("GuideUrl")]
        public string OfficialGuideUrl { get; set; }

        [JsonProperty("SingleCm")]
        public double SingleColumnCm { get; set; }

        [JsonProperty("DoubleCm")]
        public double DoubleColumnCm { get; set; }

        [JsonProperty("MaxFigureHeightCm")]
        public double MaxFigureHeightCm { get; set; }

        /// <summary>
        /// Legacy single gap. Prefer <see cref="SubFigureColumnGapMm"/> / <see cref="SubFigureRowGapMm"/>.
        /// Still accepted in library files (older releases).
        /// </summary>
        [JsonProperty("SubFigureGapMm")]
        public double SubFigureGapMm { get; set; }

        /// <summary>
        /// DefaultValueHandling.Ignore leaves a zero gap out when serializing, so an unset split
        /// gap is not written back as an explicit 0.
        /// </summary>
        [JsonProperty("SubFigureColumnGapMm", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double SubFigureColumnGapMm { get; set; }

        [JsonProperty("SubFigureRowGapMm", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double SubFigureRowGapMm { get; set; }

        /// <summary>Deprecated. cm migration; use mm fields above.</summary>
        [JsonProperty("SubFigureGapCm", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double SubFigureGapCm { get; set; }

        /// <summary>
        /// Json.NET calls ShouldSerialize plus the property name before writing that property.
        /// Returning false means SubFigureGapCm is read from old files but never written, including
        /// during DeepClone's round trip.
        /// </summary>
        public bool ShouldSerializeSubFigureGapCm()
        {
            return false;
        }

        [JsonProperty("SafeMarginCm")]
        public double SafeMarginCm { get; set; }

        [JsonProperty("DefaultWidthMode")]
        public string DefaultWidthMode { get; set; }

        /// <summary>Optional. E.g. uniform_height, uniform_width, original_size_grid. Sets the arrangement mode when set.</summary>
        [JsonProperty("DefaultArrangeMode")]
        public string DefaultArrangeMode { get; set; }

        /// <summary>Optional. Default grid column count when set.</summary>
        [JsonProperty("DefaultColumns")]
        public int DefaultColumns { get; set; }

        [JsonProperty("LineDpi")]
        public int LineArtDpi { get; set; }

        [JsonProperty("GrayImageDpi")]
        public int GrayImageDpi { get; set; }

        [JsonProperty("ColorDpi")]
        public int ColorImageDpi { get; set; }

        [JsonProperty("ColorMode")]
        public string ColorMode { get; set; }

        [JsonProperty("ForbidGradientRainbow")]
        public bool ForbidGradientRainbow { get; set; }

        [JsonProperty("ForbidTransparent")]
        public bool ForbidTransparent { get; set; }

        [JsonProperty("MonochromePrintCompatible")]
        public bool MonochromePrintCompatible { get; set; }

        [JsonProperty("MinColorContrast")]
        public int MinColorContrast { get; set; }

        [JsonProperty("Forbid3DEffect")]
        public bool Forbid3DEffect { get; set; }

        [JsonProperty("ForbidShadowEffect")]
        public bool ForbidShadowEffect { get; set; }

        [JsonProperty("BorderRule")]
        public int BorderRule { get; set; }

        [JsonProperty("MinLineWidthPt")]
        public double MinLineWidthPt { get; set; }

        [JsonProperty("StandardLineWidthPt")]
        public double StandardLineWidthPt { get; set; }

        [JsonProperty("MainFont")]
        public string MainFont { get; set; }

        [JsonProperty("AxisFont")]
        public string AxisFont { get; set; }

        [JsonProperty("MinFontSizePt")]
        public int MinFontSizePt { get; set; }

        [JsonProperty("ItalicPhysicalQuantity")]
        public bool ItalicPhysicalQuantity { get; set; }

        [JsonProperty("SymbolUnitRegular")]
        public bool SymbolUnitRegular { get; set; }

        /// <summary>JSON <c>LabelCase</c>: "lower" uses (a)/{a}; anything else uses (A)/{A}.</summary>
        [JsonProperty("LabelCase")]
        public string LabelCase { get; set; }

        /// <summary>Empty string = no prefix.</summary>
        [JsonProperty("LabelPrefix")]
        public string LabelPrefix { get; set; }

        /// <summary>Empty string = no suffix.</summary>
        [JsonProperty("LabelSuffix")]
        public string LabelSuffix { get; set; }

        [JsonProperty("LabelDemo")]
        public string LabelDemo { get; set; }

        /// <summary>Optional font for subpanel labels (e.g. Arial, Helvetica). Falls back to MainFont / AxisFont.</summary>
        [JsonProperty("LabelFontName")]
        public string LabelFontName { get; set; }

        /// <summary>&gt;0 overrides default subpanel label size after journal merge.</summary>
        [JsonProperty("LabelFontSizePt")]
        public double LabelFontSizePt { get; set; }

        /// <summary>
        /// Nullable so that an absent key stays null and the bridge keeps the current weight;
        /// Ignore also omits a null value on write.
        /// </summary>
        [JsonProperty("LabelBold", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? LabelBold { get; set; }

        [JsonProperty("LabelAnchor")]
        public string LabelAnchor { get; set; }

        /// <summary>JSON <c>FigurePrefix</c>: default title text when the title is empty.</summary>
        [JsonProperty("FigurePrefix")]
        public string CaptionPrefix { get; set; }

        [JsonProperty("CaptionNumberBold")]
        public bool CaptionNumberBold { get; set; }

        /// <summary>"top" or "above" = title above mosaic; "bottom" or "below" = title below.</summary>
        [JsonProperty("TitlePlacement")]
        public string TitlePlacement { get; set; }

        /// <summary>Separate from body/axis label face; if set, used for the suptitle after journal merge.</summary>
        [JsonProperty("TitleFontName")]
        public string TitleFontName { get; set; }

        /// <summary>&gt;0 overrides default suptitle size after journal merge.</summary>
        [JsonProperty("TitleFontSizePt")]
        public double TitleFontSizePt { get; set; }

        [JsonProperty("AllowExportFormats")]
        public List<string> AllowExportFormats { get; set; }

        [JsonProperty("NeedEmbedFont")]
        public bool NeedEmbedFont { get; set; }

        [JsonProperty("NeedTextOutline")]
        public bool NeedTextOutline { get; set; }

        [JsonProperty("NeedLzwCompress")]
        public bool NeedLzwCompress { get; set; }

        [JsonProperty("MaxFileSizeMB")]
        public int MaxFileSizeMB { get; set; }

        [JsonProperty("FileNameRule")]
        public string FileNameRule { get; set; }

        [JsonProperty("DefaultExportFormat")]
        public string DefaultExportFormat { get; set; }

        [JsonProperty("DefaultExportDpi")]
        public int DefaultExportDpi { get; set; }

        [JsonProperty("RequireScaleBar")]
        public bool RequireScaleBar { get; set; }

        [JsonProperty("HasSISpecialRule")]
        public bool HasSISpecialRule { get; set; }

        [JsonProperty("SIDpi")]
        public int SIDpi { get; set; }

        [JsonProperty("SISingleColumnCm")]
        public double SISingleColumnCm { get; set; }

        /// <summary>
        /// Null means the key was absent from the file, and DefaultValueHandling.Ignore keeps it
        /// absent when the template is written back.
        /// </summary>
        [JsonProperty("CheckTotalWidth", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? CheckTotalWidth { get; set; }

        [JsonProperty("CheckImageResolution", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? CheckImageResolution { get; set; }

        [JsonProperty("CheckLabelSequence", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? CheckLabelSequence { get; set; }

        [JsonProperty("CheckMissingLabels", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? CheckMissingLabels { get; set; }

        [JsonProperty("CheckScaleBarConsistency", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? CheckScaleBarConsistency { get; set; }

        [JsonProperty("CheckFontConsistency", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? CheckFontConsistency { get; set; }

        [JsonProperty("CheckSubfigureSpacing", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? CheckSubfigureSpacing { get; set; }

        /// <summary>Omit in JSON = enabled when MinLineWidthPt &gt; 0.</summary>
        [JsonProperty("CheckBitmapStrokeWidth", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? CheckBitmapStrokeWidth { get; set; }

        [JsonProperty("IsCustomTemplate")]
        public bool IsCustomTemplate { get; set; }

        /// <summary>
        /// A zero schema version is omitted on write.
        /// </summary>
        [JsonProperty("SchemaVersion", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int SchemaVersion { get; set; }

        /// <summary>
        /// Not part of the file format. Because it is JsonIgnore, DeepClone's round trip does not
        /// copy it, so a clone starts with false.
        /// </summary>
        [JsonIgnore]
        public bool IsFromBuiltIn { get; set; }

        /// <summary>
        /// Normalises a freshly deserialised template in place. Each step fills only values that
        /// are unset, and the cm field is zeroed at the end, so calling it a second time changes
        /// nothing.
        /// </summary>
        public void ApplyDefaultsAfterLoad()
        {
            // Later code can enumerate AllowExportFormats without a null check.
            if (AllowExportFormats == null)
                AllowExportFormats = new List<string>();

            if (GrayImageDpi <= 0)
            {
                // The gray DPI falls back to the colour DPI, then to half the line-art DPI clamped
                // to 300–1200, and finally to 600. Examples: LineArtDpi 1200 gives 600; 400 gives
                // 200, raised to 300; 3000 gives 1500, capped at 1200.
                if (ColorImageDpi > 0)
                    GrayImageDpi = ColorImageDpi;
                else
                    GrayImageDpi = LineArtDpi > 0 ? Math.Min(1200, Math.Max(300, LineArtDpi / 2)) : 600;
            }

            // Normalize to mm + split gaps (JSON may still use SubFigureGapMm or SubFigureGapCm).
            if (SubFigureGapMm <= 1e-9 && SubFigureGapCm > 1e-9)
                SubFigureGapMm = SubFigureGapCm * 10.0;

            // This step must follow the cm conversion, so that a file holding only SubFigureGapCm
            // 0.2 ends up with 2 mm in both split gaps. If either split gap is already set, the
            // unified value is not copied into the other one.
            if (SubFigureColumnGapMm <= 1e-9 && SubFigureRowGapMm <= 1e-9 && SubFigureGapMm > 1e-9)
            {
                SubFigureColumnGapMm = SubFigureGapMm;
                SubFigureRowGapMm = SubFigureGapMm;
            }

            // Zeroing the legacy cm value prevents a second conversion on later calls.
            SubFigureGapCm = 0;
        }

        /// <summary>Resolved horizontal gap for layout (mm). Prefer split fields; fall back to unified legacy value.</summary>
        [JsonIgnore]
        public double ResolvedColumnSpacingMm
        {
            get
            {
                // A set split gap wins. The unified legacy gap is used only when both split gaps
                // are unset. So with column 3, row 0 and unified 2, the resolved values are 3 and
                // 0, not 3 and 2.
                if (SubFigureColumnGapMm > 1e-9) return SubFigureColumnGapMm;
                if (SubFigureGapMm > 1e-9 && SubFigureColumnGapMm <= 1e-9 && SubFigureRowGapMm <= 1e-9)
                    return SubFigureGapMm;
                return 0;
            }
        }

        [JsonIgnore]
        public double ResolvedRowSpacingMm
        {
            get
            {
                // Same rule as ResolvedColumnSpacingMm, applied to rows.
                if (SubFigureRowGapMm > 1e-9) return SubFigureRowGapMm;
                if (SubFigureGapMm > 1e-9 && SubFigureColumnGapMm <= 1e-9 && SubFigureRowGapMm <= 1e-9)
                    return SubFigureGapMm;
                return 0;
            }
        }

        public JournalTemplate DeepClone()
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            // The round trip builds new objects, so the clone's AllowExportFormats list is not
            // shared with the source.
            string json = JsonConvert.SerializeObject(this, settings);
            // With metadata handling set to Ignore, keys such as $type or $id are not read as
            // Json.NET type or reference metadata.
            var clone = JsonConvert.DeserializeObject<JournalTemplate>(json, new JsonSerializerSettings
            {
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore
            });
            // A null result yields a blank template without any defaults applied.
            if (clone == null)
                return new JournalTemplate();
            clone.ApplyDefaultsAfterLoad();
            return clone;
        }
    }

    public sealed class JournalTemplateFileEnvelope
    {
        /// <summary>
        /// The initializer runs before deserialization fills the object, so a file without
        /// schemaVersion reads as 1. Envelope keys are camelCase, unlike the template keys.
        /// </summary>
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("libraryVersion")]
        public string LibraryVersion { get; set; }

        [JsonProperty("journals")]
        public List<JournalTemplate> Journals { get; set; }
    }
}
